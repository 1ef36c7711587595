using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Text;
using Newtonsoft.Json;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Particle set geometry represents geometry consisting of particles.
    /// </summary>
    public class ParticleSet : GeometryPointSet
    {
        #region Static Members

        /// <summary>
        /// Default bounding box program.
        /// </summary>
        public static readonly string DefaultBBoxProgram = "particles_geometry.cu::particle_bounds";

        /// <summary>
        /// Default intersection program.
        /// </summary>
        public static readonly string DefaultISecProgram = "particles_geometry.cu::particle_intersect";

        /// <summary>
        /// Factory method for creating new particle set.
        /// </summary>
        /// <param name="context">OptiX context handle.</param>
        /// <param name="name">Semantic name of the geometry.</param>
        /// <param name="materials">Materials dictionary.</param>
        /// <param name="bboxProgram">Optional user defined bounding box program.</param>
        /// <param name="isecProgram">Optional user defined intersection program.</param>
        /// <returns>Newly created particle set.</returns>
        public static ParticleSet Create(uint context, string name, Dictionary<string, Material> materials,
            string bboxProgram, string isecProgram)
        {
            // The constructor calls Register, so the returned set already owns an OptiX geometry
            // node but holds no primitives until Resize is called.
            return new ParticleSet(context, name, materials, bboxProgram, isecProgram);
        }

        /// <summary>
        /// Factory method for creating new particle set with one primitive.
        /// </summary>
        /// <param name="context">OptiX context handle.</param>
        /// <param name="name">Semantic name of the geometry.</param>
        /// <param name="materials">Materials dictionary.</param>
        /// <param name="bboxProgram">Optional user defined bounding box program.</param>
        /// <param name="isecProgram">Optional user defined intersection program.</param>
        /// <returns>Newly created particle set.</returns>
        public static ParticleSet CreateOne(uint context, string name, Dictionary<string, Material> materials,
            string bboxProgram, string isecProgram)
        {
            var cls = new ParticleSet(context, name, materials, bboxProgram, isecProgram);
            cls.Resize(1);
            return cls;
        }

        /// <summary>
        /// Factory method for creating new particle set and assigning a specific amount of primitives.
        /// </summary>
        /// <param name="context">OptiX context handle.</param>
        /// <param name="name">Semantic name of the geometry.</param>
        /// <param name="materials">Materials dictionary.</param>
        /// <param name="bboxProgram">Optional user defined bounding box program.</param>
        /// <param name="isecProgram">Optional user defined intersection program.</param>
        /// <returns>Newly created particle set.</returns>
        public static ParticleSet CreateN(uint context, string name, Dictionary<string, Material> materials,
            string bboxProgram, string isecProgram, int nPrimitives)
        {
            var cls = new ParticleSet(context, name, materials, bboxProgram, isecProgram);
            // Resize allocates every per-primitive array, Radii included, to nPrimitives entries.
            cls.Resize(nPrimitives);
            return cls;
        }

        #endregion

        #region Protected Members

        /// <summary>
        /// Number of buffers.
        /// </summary>
        private const uint bufferCount = 3;

        /// <summary>
        /// Buffer names.
        /// </summary>
        private readonly string[] bufferNames = { "positions_buffer", "colors_buffer", "radii_buffer" };

        /// <summary>
        /// Buffer data types.
        /// </summary>
        private readonly RTformat[] bufferTypes =
        {
            RTformat.RT_FORMAT_FLOAT3, RTformat.RT_FORMAT_FLOAT3, RTformat.RT_FORMAT_FLOAT
        };

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ParticleSet"/> class.
        /// </summary>
        /// <param name="context">OptiX context handle.</param>
        /// <param name="name">Semantic name of the geometry.</param>
        /// <param name="materials">Materials dictionary.</param>
        /// <param name="bboxProgram">Optional user defined bounding box program.</param>
        /// <param name="isecProgram">Optional user defined intersection program.</param>
        protected ParticleSet(uint context, string name, Dictionary<string, Material> materials, string bboxProgram, string isecProgram)
            : base(name, 0, bboxProgram, isecProgram)
        {
            // The base receives size 0 here, so a fresh registered set is empty.
            Type = GeometryType.ParticleSet;

            // If native setup fails, Register throws ApplicationException and the constructor
            // fails with it.
            Register(context, materials);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParticleSet"/> class based on the default geom. names.
        /// </summary>
        /// <param name="name">Semantic name of the geometry and materials dictionary.</param>
        [JsonConstructor]
        public ParticleSet(string name, long size, string bboxProgram, string isecProgram)
            : base(name, size, bboxProgram, isecProgram)
        {
            // No OptiX node is created here; Register has to be called before buffers can be sent
            // to the GPU.
            Type = GeometryType.ParticleSet;
        }

        /// <summary>
        /// Factory method for creating new particle set.
        /// </summary>
        /// <param name="name">Semantic name of the geometry.</param>
        /// <returns>Newly created particle set.</returns>
        public static ParticleSet Create(string name)
        {
            return new ParticleSet(name);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParticleSet"/> class based on the default geom. names.
        /// </summary>
        /// <param name="name">Semantic name of the geometry and materials dictionary.</param>
        protected ParticleSet(string name)
             : base(name)
        {
            Type = GeometryType.ParticleSet;
        }

        /// <summary>
        /// Resizes this instance by allocating a primitives array.
        /// </summary>
        /// <param name="size">Number of primitives to allocate.</param>
        public override void Resize(long size)
        {
            base.Resize(size);

            // Radii always becomes a new zero-filled array, so existing radii are discarded even
            // when the size is unchanged.
            Radii = new float[size];
        }

        /// <summary>
        /// Registers the specified geometry by creating OptiX geometry node.
        /// </summary>
        /// <param name="context">OptiX context handle.</param>
        /// <param name="materials">Materials dictionary.</param>
        /// <returns>True if registration was successfull, false otherwise.</returns>
        /// <exception cref="ApplicationException">Thrown when error occured during geometry creation.</exception>
        public override unsafe bool Register(uint context, Dictionary<string, Material> materials)
        {
            // already register
            if (Context != 0)
                return false;

            // register context
            Context = context;

            // register materials
            Materials.Clear();
            // Names go into Materials and handles into mats in the same enumeration order, so
            // index i in one matches index i in the other.
            uint[] mats = new uint[materials.Count];
            int i = 0;

            foreach (var kvp in materials)
            {
                Materials.Add(kvp.Key);
                mats[i++] = (uint)kvp.Value;
            }

            // setup geom node
            StringBuilder errorText = new StringBuilder(8192);

            // Formats and material handles stay pinned only for this call. bufferTypes is passed
            // as uint*, so its order and length must match bufferNames and bufferCount.
            fixed (RTformat* types = bufferTypes)
            fixed (uint* mptr = mats)
                Handle = Dll.SetupGeometry(context, mptr, materials.Count, BBoxProgram, ISecProgram, bufferNames, (uint*)types, bufferCount, errorText);

            // check if setup was successfull
            if (Handle == 0)
            {
                string msg = "ParticleSet construction failed.";

                // Native error text is appended only when more than one character was written.
                if (errorText.Length > 1)
                    msg += Environment.NewLine + errorText.ToString();
                
                // Context was assigned before setup, so after this throw a repeated Register call
                // returns false without retrying.
                throw new ApplicationException(msg);
            }

            // success
            return true;
        }

        /// <summary>
        /// Copies data to the GPU and creates acceleration structure.
        /// </summary>
        /// <returns>True if update was successfull, false otherwise.</returns>
        /// <exception cref="ApplicationException">Thrown when the internal buffers could not be filled.</exception>
        public override unsafe bool Update(uint mask, bool updateAccel)
        {
            // if not yet uploaded
            if (!IsUploaded)
                return Upload();

            // setup buffer pointers with data
            string[] bufPaths = new string[bufferCount];
            // Both arrays are sized for all three buffers. Only the first ibuf entries are filled,
            // in positions, colors, radii order, and ibuf tells the native side how many to read.
            void*[] bufPtrs = new void*[bufferCount];

            // Arrays stay pinned until the native call returns, so the stored pointers remain
            // valid during it.
            fixed (Vector3* posPtr = this.Positions)
            fixed (Vector3* colPtr = this.Colors)
            fixed (float* radPtr = this.Radii)
            {
                uint ibuf = 0;
                // The mask bits are read as Buffers flags to choose which buffers to send.
                var buffers = (Buffers)mask;

                if (buffers.HasFlag(Buffers.Positions))
                {
                    bufPaths[ibuf] = bufferNames[0];
                    bufPtrs[ibuf] = posPtr;
                    ibuf++;
                }

                if (buffers.HasAnyFlag(Buffers.Colors))
                {
                    bufPaths[ibuf] = bufferNames[1];
                    bufPtrs[ibuf] = colPtr;
                    ibuf++;
                }

                if (buffers.HasFlag(Buffers.Radii))
                {
                    bufPaths[ibuf] = bufferNames[2];
                    bufPtrs[ibuf] = radPtr;
                    ibuf++;
                }


                // update accel if requested; for example on structural changes
                uint updateAccelFlag = (uint)(updateAccel ? 1 : 0);

                // update geometry data
                fixed (void** bufferPtrs = bufPtrs)
                    IsUpToDate = Dll.UpdateGeometryBuffers(Context, Handle, (uint)Size, bufPaths, bufferPtrs, ibuf, updateAccelFlag);
            }

            // Reports the native result, so a failed copy leaves IsUpToDate false.
            return IsUpToDate;
        }

        /// <summary>
        /// Applies the operator on the each primitive.
        /// </summary>
        /// <param name="op">Operator to apply.</param>
        /// <param name="dt">Timestep.</param>
        public void ApplyOperator(Action<ParticleSet, int, float> op, float dt)
        {
            // op runs concurrently for each index, so it must touch only primitive i's data or
            // synchronize itself. Parallel.For blocks until all calls finish.
            Parallel.For(0, (int)Size, i => op(this, i, dt));

            IsUpToDate = false;
        }

        /// <summary>
        /// Applies the operator on the each primitive.
        /// </summary>
        /// <param name="op">Operator to apply.</param>
        /// <param name="dt">Timestep.</param>
        public void ApplyOperator(Action<ParticleSet, int, float, float[]> op, float dt, params float[] p)
        {
            // Every call receives the same p array.
            Parallel.For(0, (int)Size, i => op(this, i, dt, p));

            IsUpToDate = false;
        }

        /// <summary>
        /// Moves both set of particles closer of farther away (depending on the sign of fconst).
        /// </summary>
        /// <param name="pset">The pset.</param>
        /// <param name="m">Particle's mass.</param>
        /// <param name="dt">dt.</param>
        /// <param name="fconst">Const.</param>
        public unsafe void ApplyAttractionTo(ParticleSet pset, float m, float dt, float fconst)
        {
            // A mass of zero makes minv infinite.
            float minv = 1.0f / m;

            Vector3* iposPtr;
            Vector3* ivelPtr;
            Vector3* jposPtr;
            float* jrPtr;
            bool* fixedPtr;

            // Fixed locals cannot be captured by a lambda, so the pins are copied into plain
            // pointers. Parallel.For returns before the fixed block ends, so the pointers stay
            // valid.
            fixed (Vector3* iposPin = this.Positions)
            fixed (Vector3* ivelPin = this.Velocities)
            fixed (Vector3* jposPin = pset.Positions)
            fixed (float* jrPin = pset.Radii)
            fixed (bool* fixedPin = this.Fixed)
            {
                iposPtr = iposPin;
                ivelPtr = ivelPin;
                jposPtr = jposPin;
                jrPtr = jrPin;
                fixedPtr = fixedPin;

                // Each iteration writes only velocity i and reads positions, so iterations do not
                // race. The new velocity is clamped per component to plus or minus MaxVelocity.
                Parallel.For(0, this.Size, i =>
                {
                    // Fixed particles keep their current velocity.
                    if (fixedPtr[i])
                        return;

                    var ipos = iposPtr[i];
                    var ivel = ivelPtr[i];
                    var ir = Radii[i];
                    var f = new Vector3(0f);

                    // over all other particles
                    for (long j = 0; j < pset.Size; j++)
                    {
                        // vector from particle i to particle j
                        var d = jposPtr[j] - ipos;
                        float l2 = d.LengthSquared();
                        
                        // A zero distance is skipped, including a particle paired with itself when
                        // pset is this set.
                        if (l2 > 0)
                        {
                            var dir = Vector3.Normalize(d);
                            float jr = ir + jrPtr[j];

                            // what is the minimal value of "l2"
                            float sum = jr * jr;
                            // The pull falls off as 1 over distance squared, with distance floored
                            // at the sum of the radii. For radii 0.5 and 1.5 the sum is 2, so
                            // l2min is at least 4, and a pair at distance 1 adds dir/4 rather than
                            // dir/1.
                            float l2min = l2 > sum ? l2 : sum;

                            // add to the total
                            f += dir / l2min;
                        }
                    }

                    // add to particle velocity
                    ivelPtr[i] = Vector3.Clamp(ivel + dt * fconst * f * minv, -MaxVelocity, MaxVelocity);
                });

                IsUpToDate = false;
            }
        }

        /// <summary>
        /// Gets or sets the radii.
        /// </summary>
        /// <value>
        /// The radii.
        /// </value>
        public float[] Radii { get; set; }

        /// <summary>
        /// Gets the minimal corner of particle axis-aligned bounding box.
        /// </summary>
        [JsonIgnore]
        public override unsafe Vector3 Min
        {
            // An empty set reports the origin. Otherwise each axis takes the minimum of position
            // minus radius, so position (1,2,3) with r 0.5 gives (0.5,1.5,2.5).
            get
            {
                // empty geometry
                if (Size == 0)
                    return new Vector3(0);

                // greatest corner is this
                Vector3 min = new Vector3(float.MaxValue);

                // iterate over all the positions to get min. and max.
                fixed (Vector3* posPtr = this.Positions)
                fixed (float* rPtr = this.Radii)
                {
                    for (long i = 0; i < Size; i++)
                    {
                        var pos = posPtr[i];
                        var r = rPtr[i];

                        min = Vector3.Min(min, pos - new Vector3(r));
                    }
                }

                return min;
            }
        }

        /// <summary>
        /// Gets the maximal corner of particle axis-aligned bounding box.
        /// </summary>
        [JsonIgnore]
        public override unsafe Vector3 Max
        {
            // An empty set reports the origin. Otherwise each axis takes the maximum of position
            // plus radius, so position (1,2,3) with r 0.5 gives (1.5,2.5,3.5).
            get
            {
                // empty geometry
                if (Size == 0)
                    return new Vector3(0);

                // least corner is this
                Vector3 max = new Vector3(float.MinValue);

                // iterate over all the positions to get min. and max.
                fixed (Vector3* posPtr = this.Positions)
                fixed (float* rPtr = this.Radii)
                {
                    for (long i = 0; i < Size; i++)
                    {
                        var pos = posPtr[i];
                        var r = rPtr[i];

                        max = Vector3.Max(max, pos + new Vector3(r));
                    }
                }

                return max;
            }
        }

        /// <summary>
        /// Applies the scaling to the primitives representation.
        /// </summary>
        /// <param name="s">Scalar.</param>
        public override unsafe void ScaleBy(float s)
        {
            // A zero or negative scale is ignored.
            if (Size == 0 || s <= 0)
                return;

            // scale from the center
            var mid = Center;

            // Each worker gets a contiguous index range, and each index is written by exactly one
            // worker.
            var rangeptnr = Partitioner.Create(0, Size);

            Vector3* posPtr;
            float* rPtr;

            fixed (Vector3* posPin = this.Positions)
            fixed (float* rPin = this.Radii)
            {
                posPtr = posPin;
                rPtr = rPin;

                Parallel.ForEach(rangeptnr, range =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        // Center is read once before anything moves. With mid (0,0,0) and s 2,
                        // point (1,0,0) becomes (2,0,0) and radius 0.5 becomes 1.
                        posPtr[i] = mid + s * (posPtr[i] - mid);
                        rPtr[i] = s * rPtr[i];
                    }
                });
            }

            IsUpToDate = false;
        }

        /// <summary>
        /// Applies the scaling to the primitive representation.
        /// </summary>
        /// <param name="s">Scalar.</param>
        /// <param name="idx">The primitive index.</param>
        public override void ScaleBy(float s, long idx)
        {
            // The single-primitive variant scales only the radius and leaves the position where it
            // is.
            if (s <= 0)
                return;

            Radii[idx] *= s;

            IsUpToDate = false;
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

            // An empty Radii array is replaced by Size zero radii, so the length check below
            // passes.
            if (Radii.Length == 0)
                Radii = new float[Size];

            if (Radii.Length != Size)
            {
                message = "Radii array size does not match Size.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the description of a primitive with the given index.
        /// </summary>
        /// <param name="index">Primitive index.</param>
        /// <returns>Description of the primitive.</returns>
        public override string Description(long index)
        {
            if (index < 0 || index >= Size)
                return "primitive index out of range";

            // The radius is rounded to three decimals, so 0.12345 prints as 0.123.
            return base.Description(index) + $"\nRadius:\t{Math.Round(Radii[index], 3)}";
        }
    }
}
