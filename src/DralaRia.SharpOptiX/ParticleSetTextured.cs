using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Textured disc particles, each with its own radius and two in-plane vectors U and V. Five
    /// named GPU buffers carry them.
    /// </summary>
    public class ParticleSetTextured : GeometryPointSet
    {
        public static readonly string DefaultBBoxProgram = "particles_geometry.cu::particle_uvnorm_bounds";
        public static readonly string DefaultISecProgram = "particles_geometry.cu::particle_tx_intersect";
        public static readonly string ShadedISecProgram = "particles_geometry.cu::particle_shaded_intersect";
        public static readonly string BumpmapISecProgram = "particles_geometry.cu::particle_bumped_intersect";
        /// <summary>
        /// The order is fixed: Update picks entries 0 to 4 by position, and bufferTypes and
        /// bufferCount must match it one to one.
        /// </summary>
        private readonly string[] bufferNames = { "positions_buffer", "colors_buffer", "particle_u_buffer", "particle_v_buffer", "radii_buffer" };
        private readonly RTformat[] bufferTypes = { RTformat.RT_FORMAT_FLOAT3, RTformat.RT_FORMAT_FLOAT3,
            RTformat.RT_FORMAT_FLOAT3, RTformat.RT_FORMAT_FLOAT3, RTformat.RT_FORMAT_FLOAT, };
        private const uint bufferCount = 5;

        /// <summary>
        /// The minor segment texture vector.
        /// </summary>
        [JsonIgnore]
        public Vector3[] U { get; private set; }
        /// <summary>
        /// The minor segment texture vector.
        /// Array of length Size * 3.
        /// The only role of this property is for serialization.
        /// </summary>
        public float[] UArray
        {
            // The setter reshapes using Size, so Size must already hold its value when UArray is
            // assigned during deserialization. The JSON constructor takes size for this reason.
            get { return SerializeHelper.ToArray(U, true); }
            set { U = SerializeHelper.Vector3FromArray(value, Size); }
        }
        /// <summary>
        /// The second minor segment texture vector.
        /// </summary>
        [JsonIgnore]
        public Vector3[] V { get; private set; }
        /// <summary>
        /// The second minor segment texture vector.
        /// Array of length Size * 3.
        /// The only role of this property is for serialization.
        /// </summary>
        public float[] VArray
        {
            get { return SerializeHelper.ToArray(V, true); }
            set { V = SerializeHelper.Vector3FromArray(value, Size); }
        }
        /// <summary>
        /// The radii of the discs.
        /// </summary>
        public float[] Radii { get; set; }

        /// <summary>
        /// Creates a particle set.
        /// </summary>
        /// <param name="context">The handle to the Optix context.</param>
        /// <param name="name">The name of the renderable assigned to the instance in OptiX.</param>
        /// <param name="materials">Dictionary holding the names and properties of the materials for this shading group.</param>
        /// <param name="bboxProgram">Name of the bounding box program in the PTX module.</param>
        /// <param name="isecProgram">Name of the intersection program in the PTX module.</param>
        /// <returns>A bounded collection of vertices primitives.</returns>
        public static ParticleSetTextured Create(uint context, string name,
            Dictionary<string, Material> materials, string bboxProgram, string isecProgram)
        {
            return new ParticleSetTextured(context, name, materials, bboxProgram, isecProgram);
        }

        /// <summary>
        /// Creates a particle set.
        /// </summary>
        /// <param name="context">The handle to the Optix context.</param>
        /// <param name="name">The name of the renderable assigned to the instance in OptiX.</param>
        /// <param name="materials">Dictionary holding the names and properties of the materials for this shading group.</param>
        /// <param name="bboxProgram">Name of the bounding box program in the PTX module.</param>
        /// <param name="isecProgram">Name of the intersection program in the PTX module.</param>
        /// <returns>A bounded collection of vertices primitives.</returns>
        public static ParticleSetTextured CreateOne(uint context, string name,
            Dictionary<string, Material> materials, string bboxProgram, string isecProgram)
        {
            ParticleSetTextured geom = new ParticleSetTextured(context, name, materials, bboxProgram, isecProgram);
            geom.Resize(1);
            return geom;
        }

        /// <summary>
        /// Creates a particle set.
        /// </summary>
        /// <param name="context">The handle to the Optix context.</param>
        /// <param name="name">The name of the renderable assigned to the instance in OptiX.</param>
        /// <param name="materials">Dictionary holding the names and properties of the materials for this shading group.</param>
        /// <param name="bboxProgram">Name of the bounding box program in the PTX module.</param>
        /// <param name="isecProgram">Name of the intersection program in the PTX module.</param>
        /// <returns>A bounded collection of vertices primitives.</returns>
        public static ParticleSetTextured CreateN(uint context, string name,
            Dictionary<string, Material> materials, string bboxProgram, string isecProgram, int nPrimitives)
        {
            ParticleSetTextured geom = new ParticleSetTextured(context, name, materials, bboxProgram, isecProgram);
            geom.Resize(nPrimitives);
            return geom;
        }

        /// <summary>
        /// Registers the geometry with the specified context and material names.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="materials">The materials.</param>
        /// <returns></returns>
        public override bool Register(uint context, Dictionary<string, Material> materials)
        {
            // Registers only once. A set that already has a context returns false and leaves
            // materials unchanged.
            if (Context != 0)
            {
                return false;
            }
            else
            {
                Context = context;
                Materials.Clear();
                uint[] mats = new uint[materials.Count];
                int i = 0;
                // The native material list follows dictionary enumeration order, and Materials
                // records the names in that same order, so index i matches on both sides.
                foreach (KeyValuePair<string, Material> pair in materials)
                {
                    Materials.Add(pair.Key);
                    mats[i++] = (uint)pair.Value;
                }
                StringBuilder sb = new StringBuilder(8192);
                unsafe
                {
                    // The RTformat array is handed over as uint*, which relies on each RTformat
                    // element being 32 bits wide.
                    fixed (RTformat* pbt = bufferTypes)
                    {
                        fixed (uint* pm = mats)
                        {
                            Handle = Dll.SetupGeometry(context, pm, materials.Count,
                                BBoxProgram, ISecProgram, bufferNames, (uint*)pbt, bufferCount, sb);
                        }
                    }
                }
                // A zero handle means native setup failed; sb then holds the reason.
                if (Handle == 0)
                {
                    string message = "ParticleSetTextured construction failed.";
                    // The native text is added only when it holds more than one character.
                    if (sb.Length > 1)
                        message += Environment.NewLine + sb.ToString();
                    throw new ApplicationException(message);
                }
                return true;
            }
        }

        protected ParticleSetTextured(uint context, string name,
            Dictionary<string, Material> materials, string bboxProgram, string isecProgram)
            : base(name, 0, bboxProgram, isecProgram)
        {
            Type = GeometryType.ParticleSetTextured;
            Register(context, materials);
        }

        /// <summary>
        /// Deserialization path; nothing is registered with a context here.
        /// </summary>
        [JsonConstructor]
        public ParticleSetTextured(string name, long size, string bboxProgram, string isecProgram)
            : base(name, size, bboxProgram, isecProgram)
        {
            Type = GeometryType.ParticleSetTextured;
        }

        public static new ParticleSetTextured Create(string name)
        {
            return new ParticleSetTextured(name);
        }

        protected ParticleSetTextured(string name)
            : base(name)
        {
            Type = GeometryType.ParticleSetTextured;
        }

        /// <summary>
        /// Resize all vertex attribute arrays to the required length.
        /// </summary>
        /// <param name="size">The number of primitives / vertices.</param>
        public override void Resize(long size)
        {
            // U, V and Radii are replaced by zero-filled arrays, and their earlier contents are
            // not kept. Discs have zero radius until values are set.
            base.Resize(size);
            U = new Vector3[size];
            V = new Vector3[size];
            Radii = new float[size];
        }

        /// <summary>
        /// Updates all geometry attributes defined in the mask or updates the geometry if not yet known in OptiX.
        /// </summary>
        /// <param name="mask">The mask defining the attributes to update.</param>
        /// <param name="updateAccel">A flag indicating whether to update the acceleration structure after.</param>
        /// <returns>True if update call resulted in no error code, false otherwise or if geometry was not up to date.</returns>
        public override unsafe bool Update(uint mask, bool updateAccel)
        {
            // Before the first upload the whole geometry is sent, regardless of mask or
            // updateAccel.
            if (!IsUploaded)
            {
                return Upload();
            }
            // Selected buffers are packed from index 0 in the order positions, colors, U, V,
            // radii. bufferCount tells the native side how many entries are valid.
            string[] bufferNamesFiltered = new string[5];
            void* [] pointers = new void*[5];
            // The raw pointers stored in the pointers array are valid only while these blocks keep
            // the arrays pinned, so the native call must stay inside them.
            fixed (Vector3* p = Positions, c = Colors, u = U, v = V)
            {
                fixed (float* r = Radii)
                {
                    uint bufferCount = 0;
                    Buffers bufferMask = (Buffers)mask;
                    if (bufferMask.HasFlag(Buffers.Positions))
                    {
                        bufferNamesFiltered[bufferCount] = bufferNames[0];
                        pointers[bufferCount] = p;
                        bufferCount++;
                    }
                    if (bufferMask.HasAnyFlag(Buffers.Colors))
                    {
                        bufferNamesFiltered[bufferCount] = bufferNames[1];
                        pointers[bufferCount] = c;
                        bufferCount++;
                    }
                    if (bufferMask.HasFlag(Buffers.U))
                    {
                        bufferNamesFiltered[bufferCount] = bufferNames[2];
                        pointers[bufferCount] = u;
                        bufferCount++;
                    }
                    if (bufferMask.HasFlag(Buffers.V))
                    {
                        bufferNamesFiltered[bufferCount] = bufferNames[3];
                        pointers[bufferCount] = v;
                        bufferCount++;
                    }
                    if (bufferMask.HasFlag(Buffers.Radii))
                    {
                        bufferNamesFiltered[bufferCount] = bufferNames[4];
                        pointers[bufferCount] = r;
                        bufferCount++;
                    }
                    uint uac = updateAccel ? 1u : 0u;  // update acceleration

                    fixed (void** pk = pointers)
                    {
                        // IsUpToDate takes the native result, so a failed update leaves the set
                        // marked stale.
                        IsUpToDate = Dll.UpdateGeometryBuffers(Context, Handle,
                            (uint)Size, bufferNamesFiltered, pk, bufferCount, uac);
                    }
                }
            }
            return IsUpToDate;
        }

        /// <summary>
        /// Applies the supplied function to positions, velocities and times
        /// of this geometry in parallel. Then sets IsUpToDate to false.
        /// </summary>
        /// <param name="op">A function to apply to each position, indexed.</param>
        public void ApplyOperator(Action<ParticleSetTextured, int, float> op, float dt)
        {
            // The loop index is int, so Size must fit in an int.
            Parallel.For(0, (int)Size, i => { op(this, i, dt); });
            IsUpToDate = false;
        }

        /// <summary>
        /// Applies the supplied function to positions, velocities and times
        /// of this geometry in parallel. Then sets IsUpToDate to false.
        /// </summary>
        /// <param name="op">A function to apply to each position, indexed.</param>
        public void ApplyOperator(Action<ParticleSetTextured, int, float, float[]> op, float dt, params float[] p)
        {
            Parallel.For(0, (int)Size, i => { op(this, i, dt, p); });
            IsUpToDate = false;
        }

        /// <summary>
        /// Applies inter-particle gravitation of this set towards the specified particle set.
        /// Assumes massless bodies: F = sum(1 / r ^ 2).
        /// </summary>
        /// <param name="pset">The target point set.</param>
        public unsafe void ApplyAttractionTo(ParticleSetTextured pset, float m, float dt, float fconst)
        {
            // Same velocity rule as the constant-size set, without rscale and using each pair's
            // own radii. For example, r1 = 0.1 and r2 = 0.2 floor the squared distance at 0.09.
            // Positions are not changed.
            float minv = 1 / m;
            fixed (Vector3* ipos = Positions, ivel = Velocities, jpos = pset.Positions)
            {
                fixed (float* jr = pset.Radii)
                {
                    fixed (bool* pfixed = Fixed)
                    {
                        Vector3* iposPtr = ipos, ivelPtr = ivel, jposPtr = jpos;
                        float* jrPtr = jr;
                        bool* fixedPtr = pfixed;
                        Parallel.For(0, Size, i =>
                        {
                            if (fixedPtr[i])
                            {
                                return;
                            }
                            Vector3 p1 = iposPtr[i];
                            Vector3 v1 = ivelPtr[i];
                            float r1 = Radii[i];
                            Vector3 accel = new Vector3(0);
                            for (long j = 0; j < pset.Size; j++)
                            {
                                Vector3 p2 = jposPtr[j];
                                Vector3 dp = p2 - p1;
                                float sr = dp.LengthSquared();
                                // Coincident points are skipped because Normalize of a zero vector
                                // gives NaN.
                                if (sr > 0)
                                {
                                    Vector3 dir = Vector3.Normalize(dp);
                                    float ext = r1 + jrPtr[j];
                                    float d2 = ext * ext;
                                    float r2 = sr > d2 ? sr : d2;
                                    accel += dir / r2;
                                }
                            }
                            ivelPtr[i] = Vector3.Clamp(v1 + dt * fconst * accel * minv,
                                -MaxVelocity, MaxVelocity);
                        });
                    }
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Sets t[i] to the cross product of unit k[i] with the X axis. Its length is the sine of
        /// the angle between them, so it equals 1 only when k[i] is perpendicular to X.
        /// </summary>
        private unsafe void Complete1(Vector3* k, Vector3* t)
        {
            Parallel.ForEach(Partitioner.Create(0, Size), range =>
            {
                for (long i = range.Item1; i < range.Item2; i++)
                {
                    t[i] = Vector3.Cross(Vector3.Normalize(k[i]), new Vector3(1, 0, 0));
                }
            });
        }

        /// <summary>
        /// Only element 0 is checked. If U[0] is zero, every U is derived from V; otherwise, if
        /// V[0] is zero, every V is derived from U. Size must be at least 1.
        /// </summary>
        public unsafe void CompleteUV(bool rnd)
        {
            bool Ug = U[0].LengthSquared() == 0.0f;
            bool Vg = V[0].LengthSquared() == 0.0f;

            fixed (Vector3* u = U, v = V)
            {
                if (Ug)
                    Complete1(v, u);
                else if (Vg)
                    Complete1(u, v);
            }
        }
        
        /// <summary>
        /// radii must point to at least Size floats and stay valid for the whole call. Without rnd
        /// each disc lies in the YZ plane, with U = r·Y and V = r·Z. With rnd, U and V are turned
        /// by the same random rotation, so they stay perpendicular with length r.
        /// </summary>
        public unsafe void CompleteUV(IntPtr radii, bool rnd)
        {
            Vector3 uAxis = new Vector3(0.0f, 1.0f, 0.0f);
            Vector3 vAxis = new Vector3(0.0f, 0.0f, 1.0f);
            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);
            float* r = (float*)radii.ToPointer();
            fixed (Vector3* u = U, v = V)
            {
                Vector3* pu = u, pv = v;
                Parallel.ForEach(rangePartitioner, range =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        if (rnd)
                        {
                            float rotatePitch = (float)Math.PI * 2 * RandomGen.NextFloat();
                            float rotateYaw = (float)Math.PI * 2 * RandomGen.NextFloat();
                            float rotateRoll = (float)Math.PI * 2 * RandomGen.NextFloat();
                            Matrix4x4 rmat = Matrix4x4.CreateFromYawPitchRoll(rotateYaw, rotatePitch, rotateRoll);
                            pu[i] = r[i] * Vector3.Transform(uAxis, rmat);
                            pv[i] = r[i] * Vector3.Transform(vAxis, rmat);
                        }
                        else
                        {
                            pu[i] = r[i] * uAxis;
                            pv[i] = r[i] * vAxis;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Keeps the directions of U and V and sets their lengths to radii[i]. A zero U or V
        /// becomes NaN, and radii must hold at least Size floats.
        /// </summary>
        public unsafe void RescaleTo(IntPtr radii)
        {
            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);
            float* r = (float*)radii.ToPointer();
            fixed (Vector3* u = U, v = V)
            {
                Vector3* pu = u, pv = v;
                Parallel.ForEach(rangePartitioner, range =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        pu[i] = r[i] * Vector3.Normalize(pu[i]);
                        pv[i] = r[i] * Vector3.Normalize(pv[i]);
                    }
                });
            }
        }

        /// <summary>
        /// Rotates about Center, which is read once before the loop. U and V are treated as
        /// offsets: the endpoint p + U is transformed and the transformed p subtracted, so any
        /// translation in m moves positions but cancels out of U and V.
        /// </summary>
        public override unsafe void RotateBy(Matrix4x4 m)
        {
            if (Size == 0)
            {
                return;
            }
            Vector3 c = Center;
            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);
            fixed (Vector3* p = Positions, u = U, v = V)
            {
                Vector3* posPtr = p, Uptr = u, Vptr = v;
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        Vector3 prel = posPtr[i] - c;
                        Vector3 up = prel + Uptr[i], vp = prel + Vptr[i];
                        Vector3 pr = Vector3.Transform(prel, m);
                        Vector3 up2 = Vector3.Transform(up, m);
                        Vector3 vp2 = Vector3.Transform(vp, m);
                        posPtr[i] = pr + c;
                        Uptr[i] = up2 - pr;
                        Vptr[i] = vp2 - pr;
                    }
                });
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Turns one disc in place; its position is not moved.
        /// </summary>
        public override void RotateBy(Matrix4x4 m, long idx)
        {
            U[idx] = Vector3.Transform(U[idx], m);
            V[idx] = Vector3.Transform(V[idx], m);
            IsUpToDate = false;
        }

        public override unsafe void RotateBy(Matrix4x4 m, Vector3 c)
        {
            if (Size == 0)
            {
                return;
            }
            OrderablePartitioner<Tuple<long, long>> rangePartitioner =
                Partitioner.Create(0, Size);
            fixed (Vector3* p = Positions, u = U, v = V)
            {
                Vector3* posPtr = p, Uptr = u, Vptr = v;
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        Vector3 prel = posPtr[i] - c;
                        Vector3 up = prel + Uptr[i], vp = prel + Vptr[i];
                        Vector3 pr = Vector3.Transform(prel, m);
                        Vector3 up2 = Vector3.Transform(up, m);
                        Vector3 vp2 = Vector3.Transform(vp, m);
                        posPtr[i] = pr + c;
                        Uptr[i] = up2 - pr;
                        Vptr[i] = vp2 - pr;
                    }
                });
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Same endpoint method as the whole-set rotation, applied about c to one particle.
        /// </summary>
        public override void RotateBy(Matrix4x4 m, Vector3 c, long idx)
        {
            Vector3 pos = Positions[idx] - c;
            Vector3 p = Vector3.Transform(pos, m);
            U[idx] = Vector3.Transform(pos + U[idx], m) - p;
            V[idx] = Vector3.Transform(pos + V[idx], m) - p;
            Positions[idx] = p + c;
            IsUpToDate = false;
        }

        /// <summary>
        /// Scales positions about Center and multiplies every radius by s.
        /// </summary>
        public override unsafe void ScaleBy(float s)
        {
            if (Size == 0)
            {
                return;
            }
            Vector3 c = Center;
            OrderablePartitioner<Tuple<long, long>> rangePartitioner =
                Partitioner.Create(0, Size);
            fixed (Vector3* p = Positions)
            {
                fixed (float* r = Radii)
                {
                    Vector3* posPtr = p;
                    float* rPtr = r;
                    Parallel.ForEach(rangePartitioner, range =>
                    {
                        for (long i = range.Item1; i < range.Item2; i++)
                        {
                            posPtr[i] = c + s * (posPtr[i] - c);
                            rPtr[i] *= s;
                        }
                    });
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Changes only the radius of particle idx.
        /// </summary>
        public override void ScaleBy(float s, long idx)
        {
            Radii[idx] *= s;
            IsUpToDate = false;
        }

        protected override bool Validate(out string message)
        {
            if (!base.Validate(out message))
            {
                return false;
            }
            // Radii, U and V must each hold exactly Size entries.
            if (Radii.Length != Size)
            {
                message = "Radii array size does not match Size.";
                return false;
            }
            if (U.Length != Size)
            {
                message = "U array size does not match Size.";
                return false;
            }
            if (V.Length != Size)
            {
                message = "V array size does not match Size.";
                return false;
            }
            return true;
        }

        public override string Description(long index)
        {
            if (index >= 0 && index < Size)
            {
                string info = base.Description(index) +
                    string.Format("\nU:\t{0}, {1}, {2}\nV:\t{3}, {4}, {5}" +
                    "\nRadius:\t{6}", Math.Round(U[index].X, 3),
                    Math.Round(U[index].Y, 3), Math.Round(U[index].Z, 3),
                    Math.Round(V[index].X, 3), Math.Round(V[index].Y, 3),
                    Math.Round(V[index].Z, 3), Math.Round(Radii[index], 3));
                return info;
            }
            else
            {
                return "primitive index out of range";
            }
        }
    }
}
