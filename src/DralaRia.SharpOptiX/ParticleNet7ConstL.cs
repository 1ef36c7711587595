/*
 * Adds an undirected neighbour graph to a particle set and uses it to move particles like springs.
 * Resize rebuilds one empty neighbour list per particle. Connect and the two Disconnect methods
 * always change both endpoints' lists together, so if a appears in b's list then b appears in a's.
 * ApplyStretch reads those lists to push each particle's velocity toward or away from its
 * neighbours, and Validate adds a check that there is one list per particle. Links can only be
 * made after Resize, and any later Resize drops every link.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Extends <see cref="ParticleSet7"/> with topological information. The additional
    /// abstraction level enables manipulation of particle-based geometries similar to
    /// (non-embedded) meshes or polygraphs.
    /// </summary>
    public class ParticleNet7ConstL : ParticleSet7
    {
        #region Creation methods

        /// <summary>
        /// Builds and registers an empty set. Within this class Connections is assigned only in
        /// Resize, so call Resize, as CreateOne and CreateN do, before Connect or ApplyStretch.
        /// </summary>
        public static ParticleNet7ConstL Create(uint context, string name, string material, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new ParticleNet7ConstL(context, name, material, null, isecProgram, materials, textures);
        }

        public static ParticleNet7ConstL CreateOne(uint context, string name, string material, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            var p = new ParticleNet7ConstL(context, name, material, null, isecProgram, materials, textures);
            p.Resize(1);
            return p;
        }

        public static ParticleNet7ConstL CreateN(uint context, string name, string material, string isecProgram, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            var p = new ParticleNet7ConstL(context, name, material, null, isecProgram, materials, textures);
            p.Resize(nPrimitives);
            return p;
        }

        /// <summary>
        /// The base constructor registers with the native context and sets Type to ParticleSet; the
        /// next step then replaces Type. ParticleSet7.Register passes the ParticleSet constant to
        /// the native setup rather than Type, so this class is set up natively the same way as a
        /// plain particle set.
        /// </summary>
        protected ParticleNet7ConstL(uint context, string name, string material, string displacement, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
            : base(context, name, material, displacement, isecProgram, materials, textures)
        {
            Type = GeometryType.ParticleNetConstL;
        }
        #endregion

        #region Stream (de)serialization
        /// <summary>
        /// Geometry7Converter calls this constructor when Type is ParticleNetConstL. Unlike the
        /// context constructor, it does not register anything.
        /// </summary>
        [JsonConstructor]
        public ParticleNet7ConstL(string name, long size, string material, string displacement, string isecProgram)
            : base(name, size, material, displacement, isecProgram)
        {
            Type = GeometryType.ParticleNetConstL;
        }

        public static ParticleNet7ConstL Create(string name)
        {
            return new ParticleNet7ConstL(name);
        }

        protected ParticleNet7ConstL(string name) : base(name)
        {
            Type = GeometryType.ParticleNetConstL;
        }
        #endregion

        #region Implementation
        /// <summary>
        /// Calls base.Resize first so Size matches the new length. Every neighbour list is then
        /// replaced with an empty one of initial capacity 4, so existing links are lost even when
        /// the size does not change.
        /// </summary>
        public override void Resize(long size)
        {
            base.Resize(size);
            Connections = new List<long>[size];
            for (var i = 0; i < size; i++)
            {
                Connections[i] = new List<long>(4);
            }
        }

        /// <summary>
        /// Lists current connections for each vertex.
        /// </summary>
        public List<long>[] Connections { get; set; }

        /// <summary>
        /// This function establishes an undirected link between two vertices.
        /// </summary>
        public void Connect(long idx0, long idx1)
        {
            // A self-link is ignored, so no particle ever appears in its own list; Disconnect(idx)
            // relies on this when it walks that list.
            if (idx0 == idx1)
            {
                return;
            }

            var connList0 = Connections[idx0];
            // The Contains checks keep each list free of duplicates. Calling Connect(2, 5) twice
            // leaves one 5 in list 2 and one 2 in list 5. Each check is a linear scan of the list.
            if (!connList0.Contains(idx1))
            {
                connList0.Add(idx1);
            }

            var connList1 = Connections[idx1];
            if (!connList1.Contains(idx0))
            {
                connList1.Add(idx0);
            }
        }

        /// <summary>
        /// Disconnects two vertices.
        /// </summary>
        public void Disconnect(long idx0, long idx1)
        {
            // Removes a single occurrence from each side, which is enough because Connect never
            // stores duplicates. If the two particles are not linked, nothing changes. An index
            // outside the array throws.
            var cn = Connections[idx0];
            var i = cn.IndexOf(idx1);
            if (i >= 0)
            {
                cn.RemoveAt(i);
            }

            cn = Connections[idx1];
            i = cn.IndexOf(idx0);
            if (i >= 0)
            {
                cn.RemoveAt(i);
            }
        }

        /// <summary>
        /// Disconnects all connections at the specified index.
        /// </summary>
        public void Disconnect(long idx)
        {
            // Removes idx from every neighbour's list and then clears its own list. Only the other
            // particles' lists change inside the loop, which is why iterating cn is not disturbed.
            var cn = Connections[idx];
            for (var i = 0; i < cn.Count; i++)
            {
                var cIdx = cn[i];
                var oppCn = Connections[cIdx];
                var j = oppCn.IndexOf(idx);
                if (j >= 0)
                {
                    oppCn.RemoveAt(j);
                }
            }
            cn.Clear();
        }

        /// <summary>
        /// Runs the base checks first, then requires exactly one neighbour list per particle.
        /// </summary>
        protected override bool Validate(out string message)
        {
            if (!base.Validate(out message))
            {
                return false;
            }

            if (Connections.Length != Size)
            {
                message = "Connections array size does not match Size.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// A spring step. For each particle that is not fixed, the code sums min(|d| - l0, lmax*l0)
        /// times the unit vector of d over its neighbours, where d runs from the particle to the
        /// neighbour. The velocity then gains dt*fconst*sum/m, clamped per component to
        /// ±MaxVelocity. For example, with l0=1, a neighbour 3 away along x gives dl=2. With m=2,
        /// dt=0.1 and fconst=1 the velocity gains 0.1 in x. A neighbour 25 away is capped at dl=10,
        /// and one 0.5 away gives dl=-0.5, which pushes the particle away.
        /// </summary>
        public unsafe void ApplyStretch(float m, float l0, float dt, float fconst, float lmax = 10.0f)
        {
            // m must be nonzero; with m = 0 the reciprocal is infinite.
            var minv = 1 / m;
            // Pinning gives raw pointers that stay valid for the whole Parallel.For, which returns
            // only after every iteration finishes. Positions are only read, and each iteration
            // writes only its own velocity, so iterations do not write to the same element.
            fixed (Vector3* posPinned = Positions,
                            velPinned = Velocities)
            {
                Vector3* posPtr = posPinned;
                Vector3* velPtr = velPinned;
                if (HasFixedArray)
                {
                    fixed (bool* fixedPinned = Fixed)
                    {
                        bool* fixedPtr = fixedPinned;
                        Parallel.For(0, Size, i =>
                        {
                            // A fixed particle keeps its velocity unchanged, although it still
                            // pulls on its neighbours through their own iterations.
                            if (*(fixedPtr + i)) return;

                            var conn = Connections[i];
                            var pos = posPtr[i];
                            var vel = velPtr[i];

                            var velChange = new Vector3(0.0f);
                            for (var j = 0; j < conn.Count; j++)
                            {
                                var cIdx = conn[j];
                                var diff = posPtr[cIdx] - pos;
                                var dl = Math.Min(diff.Length() - l0, lmax * l0);
                                // Skips a neighbour at exactly the rest length, and a neighbour in
                                // the same position, where normalizing a zero vector would give
                                // NaN.
                                if (dl != 0 && diff != Vector3.Zero)
                                {
                                    var dir = Vector3.Normalize(diff);
                                    velChange += dl * dir;
                                }
                            }
                            velPtr[i] = Vector3.Clamp(vel + dt * fconst * velChange * minv, -MaxVelocity, MaxVelocity);
                        });
                    }
                }
                else
                {
                    // Same update as the branch above, except that every particle is moved because
                    // there is no Fixed array to consult.
                    Parallel.For(0, Size, i =>
                    {
                        var conn = Connections[i];
                        var pos = posPtr[i];
                        var vel = velPtr[i];

                        var velChange = new Vector3(0.0f);
                        for (var j = 0; j < conn.Count; j++)
                        {
                            var cIdx = conn[j];
                            var diff = posPtr[cIdx] - pos;
                            var dl = Math.Min(diff.Length() - l0, lmax * l0);
                            if (dl != 0 && diff != Vector3.Zero)
                            {
                                var dir = Vector3.Normalize(diff);
                                velChange += dl * dir;
                            }
                        }
                        velPtr[i] = Vector3.Clamp(vel + dt * fconst * velChange * minv, -MaxVelocity, MaxVelocity);
                    });
                }
            }
            // Only velocities changed here, but the flag still marks the geometry as needing a
            // refresh.
            IsUpToDate = false;
        }

        #endregion
    }
}
