using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Particle net geometry represents geometry consisting of connected particles representing a net.
    /// All the connections are constant.
    /// </summary>
    public class ParticleNetConstL : ParticleSet
    {
        #region Static Members

        /// <summary>
        /// Factory method for creating new particle net.
        /// </summary>
        /// <param name="context">OptiX context handle.</param>
        /// <param name="name">Semantic name of the geometry.</param>
        /// <param name="materials">Materials dictionary.</param>
        /// <param name="bboxProgram">Optional user defined bounding box program.</param>
        /// <param name="isecProgram">Optional user defined intersection program.</param>
        /// <returns>Newly created particle net.</returns>
        public static ParticleNetConstL Create(uint context, string name, Dictionary<string, Material> materials,
            string bboxProgram, string isecProgram)
        {
            // Connections is allocated only by Resize, so Resize has to run before any vertices
            // are linked.
            return new ParticleNetConstL(context, name, materials, bboxProgram, isecProgram);
        }

        /// <summary>
        /// Factory method for creating new particle net with one primitive.
        /// </summary>
        /// <param name="context">OptiX context handle.</param>
        /// <param name="name">Semantic name of the geometry.</param>
        /// <param name="materials">Materials dictionary.</param>
        /// <param name="bboxProgram">Optional user defined bounding box program.</param>
        /// <param name="isecProgram">Optional user defined intersection program.</param>
        /// <returns>Newly created particle net.</returns>
        public static ParticleNetConstL CreateOne(uint context, string name, Dictionary<string, Material> materials,
            string bboxProgram, string isecProgram)
        {
            // Resize(1) allocates the single vertex's empty connection list.
            var cls = new ParticleNetConstL(context, name, materials, bboxProgram, isecProgram);
            cls.Resize(1);
            return cls;
        }

        /// <summary>
        /// Factory method for creating new particle net and assigning a specific amount of primitives.
        /// </summary>
        /// <param name="context">OptiX context handle.</param>
        /// <param name="name">Semantic name of the geometry.</param>
        /// <param name="materials">Materials dictionary.</param>
        /// <param name="bboxProgram">Optional user defined bounding box program.</param>
        /// <param name="isecProgram">Optional user defined intersection program.</param>
        /// <returns>Newly created particle net.</returns>
        public static ParticleNetConstL CreateN(uint context, string name, Dictionary<string, Material> materials,
            string bboxProgram, string isecProgram, int nPrimitives)
        {
            // Resize allocates an empty connection list for each of the nPrimitives vertices.
            var cls = new ParticleNetConstL(context, name, materials, bboxProgram, isecProgram);
            cls.Resize(nPrimitives);
            return cls;
        }


        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ParticleNetConstL" /> class.
        /// </summary>
        /// <param name="context">OptiX context handle.</param>
        /// <param name="name">Semantic name of the geometry.</param>
        /// <param name="materials">Materials dictionary.</param>
        /// <param name="bboxProgram">Optional user defined bounding box program.</param>
        /// <param name="isecProgram">Optional user defined intersection program.</param>
        protected ParticleNetConstL(uint context, string name, Dictionary<string, Material> materials, string bboxProgram, string isecProgram)
            : base(context, name, materials, bboxProgram, isecProgram)
        {
            // This is set after the base constructor, so this type tag replaces whatever the base
            // assigned.
            Type = GeometryType.ParticleNetConstL;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParticleNetConstL" /> class.
        /// </summary>
        /// <param name="name">Semantic name of the geometry and materials dictionary.</param>
        [JsonConstructor]
        public ParticleNetConstL(string name, long size, string bboxProgram, string isecProgram)
            : base(name, size, bboxProgram, isecProgram)
        {
            // Newtonsoft uses this constructor when deserializing and matches its parameters by
            // name.
            Type = GeometryType.ParticleNetConstL;
        }

        /// <summary>
        /// Factory method for creating new particle net.
        /// </summary>
        /// <param name="name">Semantic name of the geometry.</param>
        /// <returns>Newly created particle net.</returns>
        public static ParticleNetConstL Create(string name)
        {
            return new ParticleNetConstL(name);
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="ParticleNetConstL"/> class based on the default geom. names.
        /// </summary>
        /// <param name="name">Semantic name of the geometry and materials dictionary.</param>
        protected ParticleNetConstL(string name)
            : base(name)
        {
            Type = GeometryType.ParticleNetConstL;
        }

        /// <summary>
        /// Resizes this instance by allocating a primitives array.
        /// </summary>
        /// <param name="size">Number of primitives to allocate.</param>
        public override void Resize(long size)
        {
            base.Resize(size);

            // This replaces the lists outright, so every existing link is lost, even for indices
            // still in range. Each list has room for four neighbours before it grows.
            Connections = new List<long>[size];
            for (int i = 0; i < size; i++)
                Connections[i] = new List<long>(4);
        }

        /// <summary>
        /// Gets or sets the map of indices of connected vertices to vertex of the given index.
        /// </summary>
        /// <value>
        /// Dictionary of indices of connected vertices.
        /// </value>
        public List<long>[] Connections { get; set; }

        /// <summary>
        /// Connects the specified smaller indices.
        /// </summary>
        /// <param name="idx0">Index of particle 0.</param>
        /// <param name="idx1">Index of particle 1.</param>
        public void Connect(long idx0, long idx1)
        {
            // vertex 0 connection map
            var con0 = Connections[idx0];

            // vertex 1 connection map
            var con1 = Connections[idx1];

            // connect vertex 0 to vertex 1
            if (!con0.Contains(idx1))
                con0.Add(idx1);

            // connect vertex 1 to vertex 0
            if (!con1.Contains(idx0))
                con1.Add(idx0);
        }

        /// <summary>
        /// Disconnects the specified indices.
        /// </summary>
        /// <param name="idx0">Index of particle 0.</param>
        /// <param name="idx1">Index of particle 1.</param>
        public void Disconnect(long idx0, long idx1)
        {
            // vertex 0 connection map
            var con0 = Connections[idx0];

            // vertex 1 connection map
            var con1 = Connections[idx1];

            // disconnect con0 from con1
            int idx = con0.IndexOf(idx1);
            // A missing link is a no-op. Only the first match is removed, which is enough because
            // Connect never adds an index that is already present.
            if (idx >= 0)
                con0.RemoveAt(idx);


            // disconnect con1 from con0
            idx = con1.IndexOf(idx0);
            // This is checked independently of the first side, so a link present in only one list
            // is still removed.
            if (idx >= 0)
                con1.RemoveAt(idx);
        }

        /// <summary>
        /// Disconnects all from vertex with index idx.
        /// </summary>
        /// <param name="idx">The index.</param>
        public void Disconnect(long idx)
        {
            // vertex  connection map
            var con = Connections[idx];

            // disconnect others
            for (int i = 0; i < con.Count; i++)
            {
                // oi is a neighbour of idx. Removing idx from its list makes the link disappear on
                // both sides once con is cleared.
                var oi = con[i];
                var ocon = Connections[oi];

                int j = ocon.IndexOf(idx);
                if (j >= 0)
                    ocon.RemoveAt(j);
            }

            // disconnect all
            con.Clear();
        }

        /// <summary>
        /// Checks if this instance is valid.
        /// </summary>
        /// <param name="message">Error message if validation failed.</param>
        /// <returns>
        /// True if data are valid, false otherwise.
        /// </returns>
        protected override bool Validate(out string message)
        {
            if (!base.Validate(out message))
                return false;

            // This catches a Connections array assigned through the public setter with a different
            // length from Size.
            if (Connections.Length != Size)
            {
                message = "Connections array size does not match Size.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Updates the forces of stretching on the particle net.
        /// </summary>
        /// <param name="m">Mass of each particle.</param>
        /// <param name="l0">Spring length.</param>
        /// <param name="dt">Time delta.</param>
        /// <param name="fconst">Spring constant.</param>
        /// <param name="lmax">Maximal extend as a multiple of a rest length.</param>
        public unsafe void ApplyStretch(float m, float l0, float dt, float fconst, float lmax = 10.0f)
        {
            // This is an explicit spring step. Each free vertex sums (distance - l0) times the
            // unit vector to each neighbour, scales the sum by dt*fconst/m, adds it to its
            // velocity and clamps each component to ±MaxVelocity. Example: m=0.5, l0=1, dt=0.02,
            // fconst=50, neighbours at distance 2 along +x and 1.5 along -y; f is (1,-0.5,0), the
            // factor is 2, and the velocity change is (2,-1,0).
            float minv = 1.0f / m;

            Vector3* posPtr;
            Vector3* velPtr;
            bool* fixedPtr;

            // All three arrays stay pinned while Parallel.For runs. It blocks until every
            // iteration ends, so the pointers never outlive the pins.
            fixed (Vector3* posPin = this.Positions)
            fixed (Vector3* velPin = this.Velocities)
            fixed (bool* fixedPin = this.Fixed)
            {
                posPtr = posPin;
                velPtr = velPin;
                fixedPtr = fixedPin;

                // Each iteration reads positions and writes only velPtr[i], so the loop needs no
                // locking.
                Parallel.For(0, this.Size, i =>
                {
                    // Fixed vertices keep their velocity unchanged.
                    if (fixedPtr[i])
                        return;
                    
                    // for all the connections of the current node
                    var con0 = Connections[i];
                    var p0 = posPtr[i];
                    var v0 = velPtr[i];
                    var f = new Vector3(0f);

                    for (long icon = 0; icon < con0.Count; icon++)
                    {
                        var ci = con0[(int)icon];

                        // vector from p0 to p1
                        var d = posPtr[ci] - p0;
                        float l = d.Length() - l0;
                        // Only elongation is capped. With l0=0.5 and lmax=10 the cap is 5, so a
                        // neighbour at distance 8 contributes 5, not 7.5. A negative value pushes
                        // the pair apart.
                        float l1 = Math.Min(l, lmax * l0);

                        // Coincident vertices are skipped, because normalizing a zero vector
                        // yields NaN. Links exactly at rest length add nothing.
                        if (l1 != 0 && d != Vector3.Zero)
                        {
                            // normalize the connection vector
                            var n = Vector3.Normalize(d);

                            // add force from stretched spring
                            f += l1 * n;
                        }
                    }

                    // add f to its velocity
                    velPtr[i] = Vector3.Clamp(v0 + dt * fconst * f * minv, -MaxVelocity, MaxVelocity);
                });

                // This is set only after every iteration has completed, because the instance's
                // velocities have changed.
                IsUpToDate = false;
            }
        }
    }
}
