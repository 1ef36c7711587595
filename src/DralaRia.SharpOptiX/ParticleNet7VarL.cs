/*
 * Extends a particle set with a per-particle neighbour graph whose edges carry rest lengths, and
 * turns that graph into spring-like velocity changes. Connections[i] and Lengths[i] are parallel
 * lists, so the k-th neighbour of particle i has its rest length at position k. Connect and both
 * Disconnect overloads keep that alignment and keep each edge mirrored on both ends. ApplyStretch
 * reads positions and writes new velocities for the particles that are not fixed, then clears
 * IsUpToDate; it never moves positions itself. Resize must run before any connection call, because
 * it creates the lists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using System.Drawing;
using System.Threading.Tasks;
using System.Numerics;

namespace DralaRia.SharpOptiX
{
    public class ParticleNet7VarL : ParticleSet7
    {
        public static new ParticleNet7VarL Create(uint context, string name, string material, string isecProgram,
                                                  Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new ParticleNet7VarL(context, name, material, null, isecProgram, materials, textures);
        }

        /// <summary>
        /// Builds the geometry and sizes it to one particle, so that particle starts with empty
        /// connection lists.
        /// </summary>
        public static ParticleNet7VarL CreateOne(uint context, string name, string material, string isecProgram,
                                              Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            ParticleNet7VarL pnet = new ParticleNet7VarL(context, name, material, null, isecProgram, materials, textures);
            pnet.Resize(1);
            return pnet;
        }

        public static ParticleNet7VarL CreateN(uint context, string name, string material, string isecProgram, int nPrimitives,
                                               Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            ParticleNet7VarL pnet = new ParticleNet7VarL(context, name, material, null, isecProgram, materials, textures);
            pnet.Resize(nPrimitives);
            return pnet;
        }

        /// <summary>
        /// Each constructor sets Type to ParticleSetVarL after the base constructor has run,
        /// replacing whatever type the base assigned.
        /// </summary>
        protected ParticleNet7VarL(uint context, string name, string material, string displacement, string isecProgram,
                                  Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures) :
            base(context, name, material, displacement, isecProgram, materials, textures)
        {
            Type = GeometryType.ParticleSetVarL;
        }

        /// <summary>
        /// Used by Json.NET when deserializing; Connections and Lengths have public setters, so
        /// they can be filled from serialized data rather than through Resize.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public ParticleNet7VarL(string name, long size, string material, string displacement, string isecProgram) :
            base(name, size, material, displacement, isecProgram)
        {
            Type = GeometryType.ParticleSetVarL;
        }

        public static new ParticleNet7VarL Create(string name)
        {
            return new ParticleNet7VarL(name);
        }

        protected ParticleNet7VarL(string name) :
            base(name)
        {
            Type = GeometryType.ParticleSetVarL;
        }

        /// <summary>
        /// Calls the base resize first and then replaces both graph arrays, so every existing edge
        /// is dropped; each particle gets empty lists with room for four neighbours before they
        /// have to grow.
        /// </summary>
        public override void Resize(long size)
        {
            base.Resize(size);
            Connections = new List<long>[size];
            Lengths = new List<float>[size];
            for (long i = 0; i < size; i++)
            {
                Connections[i] = new List<long>(4);
                Lengths[i] = new List<float>(4);
            }
        }

        /// <summary>
        /// Neighbour indices per particle; an edge between i and j appears in both Connections[i]
        /// and Connections[j].
        /// </summary>
        public List<long>[] Connections { get; set; }
        /// <summary>
        /// Rest length per edge, index-aligned with Connections: Lengths[i][k] belongs to
        /// Connections[i][k].
        /// </summary>
        public List<float>[] Lengths { get; set; }

        /// <summary>
        /// Adds an undirected edge with rest length l. A self-edge is ignored, and each end is
        /// checked separately, so an existing edge is not duplicated and keeps its old rest length;
        /// for example Connect(2,5,1.5) after Connect(2,5,1.0) changes nothing.
        /// </summary>
        public void Connect(long idx0, long idx1, float l)
        {
            if (idx0 == idx1) return;
            List<long> list0 = Connections[idx0];
            if (!list0.Contains(idx1))
            {
                list0.Add(idx1);
                Lengths[idx0].Add(l);
            }
            List<long> list1 = Connections[idx1];
            if (!list1.Contains(idx0))
            {
                list1.Add(idx0);
                Lengths[idx1].Add(l);
            }
        }

        /// <summary>
        /// Removes the edge from both ends and deletes the rest length at the same list position,
        /// so the parallel lists stay aligned; a missing edge is a no-op.
        /// </summary>
        public void Disconnect(long idx0, long idx1)
        {
            List<long> list0 = Connections[idx0];
            int i = list0.IndexOf(idx1);
            if (i >= 0)
            {
                list0.RemoveAt(i);
                Lengths[idx0].RemoveAt(i);
            }
            List<long> list1 = Connections[idx1];
            i = list1.IndexOf(idx0);
            if (i >= 0)
            {
                list1.RemoveAt(i);
                Lengths[idx1].RemoveAt(i);
            }
        }

        /// <summary>
        /// Detaches a particle from every neighbour. It first removes its index from each
        /// neighbour's lists, then clears its own lists. The particle keeps its slot and can be
        /// reconnected later.
        /// </summary>
        public void Disconnect(long idx)
        {
            List<long> list0 = Connections[idx];
            for (int i = 0; i < list0.Count; i++)
            {
                long j = list0[i];
                List<long> list1 = Connections[j];
                int k = list1.IndexOf(idx);
                if (k >= 0)
                {
                    list1.RemoveAt(k);
                    Lengths[j].RemoveAt(k);
                }

            }
            list0.Clear();
            Lengths[idx].Clear();
        }

        /// <summary>
        /// After the base checks pass, requires exactly one connection list and one length list per
        /// particle.
        /// </summary>
        protected override bool Validate(out string message)
        {
            if (!base.Validate(out message)) return false;
            if (Connections.Length != Size)
            {
                message = "Connections array size does not match Size.";
                return false;
            }
            if (Lengths.Length != Size)
            {
                message = "Lengths array size does not match Size.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// For each edge, takes the extension (current distance minus rest length) along the unit
        /// direction to the neighbour and sums these per particle. The sum is scaled by dt*fconst/m
        /// and added to the velocity, and each component is then clamped to ±MaxVelocity. A
        /// positive extension pulls the particle toward its neighbour; a negative one pushes it
        /// away.
        /// </summary>
        public unsafe void ApplyStretch(float m, float dt, float fconst, float lmax = 10.0f)
        {
            float minv = 1.0f / m;
            fixed (Vector3* positions = Positions, velocities = Velocities)
            {
                Vector3* posPtr = positions;
                Vector3* velPtr = velocities;
                //// anti-flickering steps: compute velocities in parallel, then limit velocities and apply them in parallel
                if (HasFixedArray)
                {
                    fixed (bool* fixd = Fixed)
                    {
                        bool* fixedPtr = fixd;
                        // Each iteration writes only its own velocity and reads only positions,
                        // which this loop never changes, so the parallel iterations do not depend
                        // on one another's results.
                        _ = System.Threading.Tasks.Parallel.For(0, Size, i =>
                        {
                            // Particles flagged in Fixed keep their velocity unchanged.
                            if (*(fixedPtr + i) == true) return;

                            List<long> idxList = Connections[i];
                            List<float> l0List = Lengths[i];

                            Vector3 pos = *(posPtr + i);
                            Vector3 vel = *(velPtr + i);
                            // compute velocities due to stretching
                            Vector3 stretch = new Vector3(0.0f);
                            for (long k = 0; k < idxList.Count; k++)
                            {
                                long j = idxList[(int)k];
                                Vector3 d = *(posPtr + j) - pos;
                                float l0 = l0List[(int)k];
                                // The extension is capped at lmax times the rest length, and
                                // compression can reach at most -l0 because a distance is never
                                // negative. With l0 = 1 and lmax = 10, a distance of 15 gives 10
                                // rather than 14, and a distance of 0.4 gives -0.6.
                                float l = Math.Min(d.Length() - l0, lmax * l0); // cap for strongly compressed connections
                                // Skips edges at exactly their rest length and coincident
                                // particles, whose direction is undefined.
                                if (l != 0 && d != Vector3.Zero)
                                {
                                    Vector3 v = Vector3.Normalize(d);
                                    stretch += l * v;
                                }
                            }
                            // apply limited velocities
                            *(velPtr + i) = Vector3.Clamp(vel + dt * fconst * stretch * minv, -MaxVelocity, MaxVelocity);
                        }
                        );
                    }
                }
                else
                {
                    // Same computation without the fixed-particle check, used when there is no
                    // Fixed array.
                    _ = Parallel.For(0, Size, i =>
                    {
                        List<long> idxList = Connections[i];
                        List<float> l0List = Lengths[i];

                        Vector3 pos = *(posPtr + i);
                        Vector3 vel = *(velPtr + i);
                        // compute velocities due to stretching
                        Vector3 stretch = new Vector3(0.0f);
                        for (long k = 0; k < idxList.Count; k++)
                        {
                            long j = idxList[(int)k];
                            Vector3 d = *(posPtr + j) - pos;
                            float l0 = l0List[(int)k];
                            float l = Math.Min(d.Length() - l0, lmax * l0); // cap for strongly compressed connections
                            if (l != 0 && d != Vector3.Zero)
                            {
                                Vector3 v = Vector3.Normalize(d);
                                stretch += l * v;
                            }
                        }
                        // apply limited velocities
                        *(velPtr + i) = Vector3.Clamp(vel + dt * fconst * stretch * minv, -MaxVelocity, MaxVelocity);
                    });
                }
            }
            // Marks the data as changed, since velocities were rewritten.
            IsUpToDate = false;
        }
    }
}
