/*
 * Manages a particle set in which each particle carries a radius and two tangent vectors, U and V,
 * and is backed by a native geometry with five device buffers: positions, colours, U, V and
 * radius. Register creates the native geometry and its handle. Upload and Update send the managed
 * arrays through SendBuffers, and SyncToGpuData copies back whichever buffers the GpuDataModified
 * flags mark. The remaining methods edit the managed arrays in place, mostly with parallel loops
 * over index ranges. The motion, rotation and scaling methods clear IsUpToDate, while CompleteUV
 * and RescaleTo do not; Resize must run before U, V or Radii are used, because it allocates them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Numerics;

namespace DralaRia.SharpOptiX
{
    public class ParticleSet7Textured : Geometry7PointSet
    {
        /// <summary>
        /// Number of native buffers; it must equal the length of bufferTypes and bufferSizes,
        /// because those are passed as raw pointers together with this count.
        /// </summary>
        const uint bufferCount = 5;

        /// <summary>
        /// Buffer kinds declared to the native setup, in the same order as bufferSizes.
        /// </summary>
        private static readonly uint[] bufferTypes = new uint[]
          { (uint)GeometryBufferIndex.Positions, (uint)GeometryBufferIndex.Colors, (uint)GeometryBufferIndex.U, (uint)GeometryBufferIndex.V, (uint)GeometryBufferIndex.R };
        /// <summary>
        /// Bytes per element for each buffer above: 12 for the Vector3-shaped positions, colours, U
        /// and V, and 4 for the radius.
        /// </summary>
        private static readonly uint[] bufferSizes = new uint[]
        { 3 * sizeof(float), 3 * sizeof(float), 3 * sizeof(float), 3 * sizeof(float), sizeof(float) };

        /// <summary>
        /// Translates a managed buffer flag to its native buffer slot; BufferIndex throws
        /// KeyNotFoundException for any flag not listed here.
        /// </summary>
        private static readonly Dictionary<Buffers, GeometryBufferIndex> bufferIndexMap =
            new Dictionary<Buffers, GeometryBufferIndex>()
        {
            { Buffers.Positions,GeometryBufferIndex.Positions},
            { Buffers.Radii,    GeometryBufferIndex.R},
            { Buffers.Colors,   GeometryBufferIndex.Colors},
            { Buffers.U,        GeometryBufferIndex.U},
            { Buffers.V,        GeometryBufferIndex.V}
        };

        public override GeometryBufferIndex BufferIndex(Buffers b)
        {
            return bufferIndexMap[b];
        }

        /// <summary>
        /// Each value names a .cu source file and an entry point, separated by "::".
        /// </summary>
        public static readonly string DefaultISecProgram = "isec7_particle_set_tex.cu::__intersection__particles_tex";
        public static readonly string DisplacedISecProgram = "isec7_particle_set_displaced.cu::__intersection__particles_displaced";

        public static new ParticleSet7Textured Create(uint context, string name, string material, string isecProgram,
                                                      Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new ParticleSet7Textured(context, name, material, null, isecProgram, materials, textures);
        }

        /// <summary>
        /// The constructor registers the native geometry, and the set is then sized to one
        /// particle.
        /// </summary>
        public static ParticleSet7Textured CreateOne(uint context, string name, string material, string isecProgram,
                                              Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            ParticleSet7Textured pset = new ParticleSet7Textured(context, name, material, null, isecProgram, materials, textures);
            pset.Resize(1);
            return pset;
        }

        public static ParticleSet7Textured CreateN(uint context, string name, string material, string isecProgram, int nPrimitives,
                                               Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            ParticleSet7Textured pset = new ParticleSet7Textured(context, name, material, null, isecProgram, materials, textures);
            pset.Resize(nPrimitives);
            return pset;
        }

        /// <summary>
        /// Creates the native geometry only once: a nonzero Context means it is already registered,
        /// and the call returns false. The native setup returns a positive handle on success. On
        /// failure, its text is appended to the exception message when longer than one character.
        /// The result is true when no displacement texture is named; otherwise it is the result of
        /// attaching that texture.
        /// </summary>
        public override bool Register(uint context, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            if (Context != 0) return false;
            Context = context;
            if (!materials.TryGetValue(Material, out Material7 m))
            {
                throw new ApplicationException(string.Format("Material {0} not found.", Material));
            }
            // Receives any error text written by the native call.
            StringBuilder sb = new StringBuilder(8192);
            unsafe
            {
                // The static buffer tables are pinned so their addresses stay fixed during the
                // native call.
                fixed (uint* bufferEntries = bufferTypes, bufferEntrySizes = bufferSizes)
                {
                    int p = Dll7.ApiSetupPrimitivesGeometry(context, (uint)GeometryType.ParticleSetTextured, 0,
                                                            ISecProgram, bufferEntries, bufferEntrySizes, bufferCount, (uint)m, sb);
                    if (p > 0)
                    {
                        Handle = (uint)p;
                    }
                    else
                    {
                        string message = "ParticleSet construction failed.";
                        if (sb.Length > 1) message += Environment.NewLine + sb.ToString();
                        throw new ApplicationException(message);
                    }
                }
            }
            return string.IsNullOrEmpty(DisplacementTexture) || SetDisplacementTexture(DisplacementTexture, textures);
        }

        /// <summary>
        /// Starts the base at size 0 and registers immediately, so the factories return a set that
        /// already has a native handle; a registration failure throws out of the constructor.
        /// </summary>
        protected ParticleSet7Textured(uint context, string name, string material, string displacement, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures) :
            base(name, 0, material, displacement, isecProgram)
        {
            Type = GeometryType.ParticleSetTextured;
            Register(context, materials, textures);
        }

        /// <summary>
        /// Deserialization path: sets the type but does not call Register, so no native geometry is
        /// created here.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public ParticleSet7Textured(string name, long size, string material, string displacement, string isecProgram) :
            base(name, size, material, displacement, isecProgram)
        {
            Type = GeometryType.ParticleSetTextured;
        }

        public static new ParticleSet7Textured Create(string name)
        {
            return new ParticleSet7Textured(name);
        }

        protected ParticleSet7Textured(string name) :
            base(name)
        {
            Type = GeometryType.ParticleSetTextured;
        }

        /// <summary>
        /// Allocates new U, V and Radii arrays after the base resize and discards the old values.
        /// Every entry starts at zero, which CompleteUV reads as not yet computed.
        /// </summary>
        public override void Resize(long size)
        {
            base.Resize(size);
            U = new Vector3[size];
            V = new Vector3[size];
            Radii = new float[size];
        }

        /// <summary>
        /// For each buffer flagged in GpuDataModified, copies Size elements from the device into
        /// the managed array. Results are combined with &amp;=, so every flagged buffer is still
        /// attempted after a failure. Returns true without doing anything when nothing has been
        /// uploaded.
        /// </summary>
        public override bool SyncToGpuData()
        {
            if (!IsUploaded) return true;
            Buffers buffers = (Buffers)GpuDataModified;
            StringBuilder message = new StringBuilder(256);
            bool success = true;
            unsafe
            {
                if (buffers.HasFlag(Buffers.Positions))
                {
                    // Pinning keeps the array from moving while the native side writes into it.
                    fixed (Vector3* buf = Positions)
                    {
                        success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size,
                          (uint)GeometryBufferIndex.Positions, buf, message) == 1;
                    }
                }
                if (buffers.HasFlag(Buffers.U))
                {
                    fixed (Vector3* buf = U)
                    {
                        success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size,
                          (uint)GeometryBufferIndex.U, buf, message) == 1;
                    }
                }
                if (buffers.HasFlag(Buffers.V))
                {
                    fixed (Vector3* buf = V)
                    {
                        success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size,
                          (uint)GeometryBufferIndex.V, buf, message) == 1;
                    }
                }
                if (buffers.HasFlag(Buffers.Radii))
                {
                    fixed (float* buf = Radii)
                    {
                        success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size,
                          (uint)GeometryBufferIndex.R, buf, message) == 1;
                    }
                }
                if (buffers.HasFlag(Buffers.Colors))
                {
                    fixed (Vector3* buf = Colors)
                    {
                        success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size,
                          (uint)GeometryBufferIndex.Colors, buf, message) == 1;
                    }
                }
            }
            // The flags are cleared even when a download failed, so a later call retries nothing
            // unless the flags are set again.
            GpuDataModified = 0;
            return success;
        }

        /// <summary>
        /// Pins the extra arrays for native access; the returned GCHandle keeps its array pinned
        /// until it is freed. Vector3 arrays are described as floats of shape {3, n} and the radius
        /// array as {n}, and any other kind falls through to the base.
        /// </summary>
        protected override GCBuffer PinDataInternal(Buffers kind)
        {
            switch (kind)
            {
                case Buffers.Radii:
                    return new GCBuffer
                    {
                        BufferHandle = GCHandle.Alloc(Radii, GCHandleType.Pinned),
                        Shape = new uint[] { (uint)Radii.Length },
                        Type = DataType.FloatType
                    };
                case Buffers.U:
                    return new GCBuffer
                    {
                        BufferHandle = GCHandle.Alloc(U, GCHandleType.Pinned),
                        Shape = new uint[] { 3, (uint)U.Length },
                        Type = DataType.FloatType
                    };
                case Buffers.V:
                    return new GCBuffer
                    {
                        BufferHandle = GCHandle.Alloc(V, GCHandleType.Pinned),
                        Shape = new uint[] { 3, (uint)V.Length },
                        Type = DataType.FloatType
                    };
                default:
                    return base.PinDataInternal(kind);
            }
        }

        /// <summary>
        /// Both delegate to base helpers, with SendBuffers as the callback that sends the buffers
        /// selected by its mask.
        /// </summary>
        public override bool Upload() => UploadAll(SendBuffers);

        public override bool Update(uint mask, bool updateAccel) => UpdateMasked(mask, SendBuffers);

        /// <summary>
        /// Pairs each buffer flag with its managed array for the point-set upload: positions,
        /// radii, U and V.
        /// </summary>
        private bool SendBuffers(Buffers mask)
        {
            return UploadPointSet(mask, (Buffers.Positions, Positions), (Buffers.Radii, Radii), (Buffers.U, U), (Buffers.V, V));
        }

        /// <summary>
        /// Calls op once per particle index in parallel, so op must tolerate concurrent calls on
        /// different indices; dt is passed through unchanged.
        /// </summary>
        public void ApplyOperator(Action<ParticleSet7Textured, int, float> op, float dt)
        {
            _ = Parallel.For(0, (int)Size, i =>
            {
                op(this, i, dt);
            });
            IsUpToDate = false;
        }

        /// <summary>
        /// Same as above, with one extra parameter array shared by every call.
        /// </summary>
        public void ApplyOperator(Action<ParticleSet7Textured, int, float, float[]> op, float dt, params float[] p)
        {
            _ = Parallel.For(0, (int)Size, i =>
            {
                op(this, i, dt, p);
            });
            IsUpToDate = false;
        }

        /// <summary>
        /// Pulls each particle of this set toward every particle of pset with strength 1/max(d²,
        /// (ri+rj)²) along the unit direction, where d is their distance. The summed pull is scaled
        /// by dt*fconst/m, added to the velocity and clamped per component to ±MaxVelocity. The
        /// work grows with the product of the two set sizes.
        /// </summary>
        public unsafe void ApplyAttractionTo(ParticleSet7Textured pset, float m, float dt, float fconst)
        {
            float minv = 1.0f / m;
            // pset may be this same set; a particle's own term drops out because its distance to
            // itself is zero.
            fixed (Vector3* iposition = Positions, ivelocity = Velocities, jposition = pset.Positions)
            {
                fixed (float* jradius = pset.Radii)
                {

                    Vector3* iposPtr = iposition;
                    Vector3* ivelPtr = ivelocity;
                    Vector3* jposPtr = jposition;
                    float* jrPtr = jradius;
                    //// anti-flickering steps: compute velocities in parallel, then limit velocities and apply them in parallel
                    if (HasFixedArray)
                    {
                        fixed (bool* fixd = Fixed)
                        {
                            bool* fixedPtr = fixd;
                            _ = System.Threading.Tasks.Parallel.For(0, Size, i =>
                                {
                                    if (*(fixedPtr + i) == true) return;

                                    Vector3 iPos = *(iposPtr + i);
                                    Vector3 iVel = *(ivelPtr + i);
                                    // The radius comes from this set's Radii, while the partner's
                                    // radius comes from pset.
                                    float ir = Radii[i];

                                    // compute velocities due to attraction
                                    Vector3 v0 = new Vector3(0.0f);
                                    for (long j = 0; j < pset.Size; j++)
                                    {
                                        Vector3 d = *(jposPtr + j) - iPos;
                                        float l = d.LengthSquared();
                                        if (l > 0.0f)
                                        {
                                            Vector3 v = Vector3.Normalize(d);
                                            float r = ir + *(jrPtr + j);
                                            float rSqr = r * r;
                                            // Inside contact distance the divisor stops shrinking.
                                            // With ri = rj = 1, a distance of 1 gives l = 1 and lm
                                            // = 4, while a distance of 3 gives l = lm = 9.
                                            float lm = l > rSqr ? l : rSqr;  // caps the 1/lm like ln(r) for r -> 0 
                                            v0 += v / lm;
                                        }
                                    }
                                    // apply limited velocities
                                    *(ivelPtr + i) = Vector3.Clamp(iVel + dt * fconst * v0 * minv, -MaxVelocity, MaxVelocity);
                                }
                            );
                        }
                    }
                    else
                    {
                        // Same loop without the fixed-particle check.
                        _ = Parallel.For(0, Size, i =>
                        {
                            Vector3 iPos = *(iposPtr + i);
                            Vector3 iVel = *(ivelPtr + i);
                            float ir = Radii[i];

                            // compute velocities due to attraction
                            Vector3 v0 = new Vector3(0.0f);
                            for (long j = 0; j < pset.Size; j++)
                            {
                                Vector3 d = *(jposPtr + j) - iPos;
                                float l = d.LengthSquared();
                                if (l > 0.0f)
                                {
                                    Vector3 v = Vector3.Normalize(d);
                                    float r = ir + *(jrPtr + j);
                                    float rSqr = r * r;
                                    float lm = l > rSqr ? l : rSqr;  // caps the 1/lm like ln(r) for r -> 0 
                                    v0 += v / lm;
                                }
                            }
                            // apply limited velocities
                            *(ivelPtr + i) = Vector3.Clamp(iVel + dt * fconst * v0 * minv, -MaxVelocity, MaxVelocity);
                        });
                    }
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Normalizes the second array in place and replaces the first with unit vectors
        /// perpendicular to it. The parameters shadow the U and V properties, and CompleteUV passes
        /// them in either order. Partitioner splits the index range so each task handles a
        /// contiguous block.
        /// </summary>
        unsafe private void Complete1(Vector3* U, Vector3* V)
        {
            if (Size == 0) return;
            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);
            _ = Parallel.ForEach(rangePartitioner, range =>
            {
                for (long i = range.Item1; i < range.Item2; i++)
                {
                    V[i] = Vector3.Normalize(V[i]);
                    // Normal case: U becomes the normalized cross product, which is perpendicular
                    // to both the old U and V.
                    Vector3 tmp = Vector3.Cross(U[i], V[i]);
                    float l = tmp.Length();
                    if (l == 0) // u and v are parallel
                    {
                        // try y-axis cross product
                        tmp = Vector3.Cross(U[i], Vector3.UnitY);
                        l = tmp.Length();
                        if (l == 0) // u and v are both in y-Axis
                        {
                            tmp = Vector3.Cross(U[i], Vector3.UnitX);
                            l = tmp.Length();
                            if (l == 0) //u and v are both in x-Axis: return the z-axis
                            {
                                // A zero U gives a zero cross product with every axis and ends up
                                // here as the unit Z vector.
                                U[i] = Vector3.UnitZ;
                            }
                            else
                            {
                                tmp /= l;
                                // U and V both lie along y here, so the normalized U×X is already
                                // perpendicular to V.
                                U[i] = tmp;
                            }
                        }
                        else
                        {
                            tmp /= l;
                            // Example: U = V = (1,0,0) gives tmp = (0,0,1), so U becomes
                            // (0,0,1)×(1,0,0) = (0,1,0), perpendicular to V.
                            U[i] = Vector3.Cross(tmp, V[i]);
                        }
                    }
                    else
                    {
                        U[i] = tmp / l;
                    }
                }
            });
        }


        /// <summary>
        /// Decides from element 0 alone. If U[0] is zero, every U is computed from V; otherwise, if
        /// V[0] is zero, every V is computed from U. If neither is zero, nothing changes.
        /// </summary>
        public unsafe void CompleteUV(bool rnd)
        {
            if (Size == 0) return;
            bool eu = U[0].LengthSquared() == 0;
            bool ev = V[0].LengthSquared() == 0;
            fixed (Vector3* u = U, v = V)
            {
                // tangential vectors are complementary: either they need to be computed all or none
                if (eu)
                {
                    Complete1(u, v);
                }
                else if (ev)
                {
                    Complete1(v, u);
                }
                // else do nothing
            }
        }

        /// <summary>
        /// Update the U and V vectors based on radius by: carefully ignoring existing
        /// U and V vectors and computing new ones that are orthogonal.
        /// </summary>
        unsafe public void CompleteUV(IntPtr radii, bool rnd)
        {
            // radii must point to at least Size floats. Without rnd, U = r·(0,1,0) and V =
            // r·(0,0,1). With rnd, both base vectors go through the same rotation built from three
            // random angles, so they stay orthogonal and each keeps length r.
            if (Size == 0) return;
            Vector3 xp = new Vector3(0, 1, 0);
            Vector3 yp = new Vector3(0, 0, 1);
            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);
            float* r = (float*)radii.ToPointer();
            fixed (Vector3* u = U, v = V)
            {
                Vector3* uPtr = u;
                Vector3* vPtr = v;
                _ = Parallel.ForEach(rangePartitioner, (range) =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        if (rnd) // random orientation about radial axis
                        {
                            float x = 2.0f * (float)Math.PI * RandomGen.NextFloat();
                            float y = 2.0f * (float)Math.PI * RandomGen.NextFloat();
                            float z = 2.0f * (float)Math.PI * RandomGen.NextFloat();
                            // The arguments are yaw, pitch and roll, so y supplies the yaw and x
                            // the pitch.
                            Matrix4x4 q = Matrix4x4.CreateFromYawPitchRoll(y, x, z);
                            *(uPtr + i) = r[i] * Vector3.Transform(xp, q);
                            *(vPtr + i) = r[i] * Vector3.Transform(yp, q);
                        }
                        else  // zero orientation about radial axis
                        {
                            *(uPtr + i) = r[i] * xp;
                            *(vPtr + i) = r[i] * yp;
                        }
                    }
                }
            );
            }
        }

        /// <summary>
        /// Keeps the direction of each U and V but sets its length to r[i]; radii must point to at
        /// least Size floats. For U = (3,0,0) and r = 2, U becomes (2,0,0).
        /// </summary>
        unsafe public void RescaleTo(IntPtr radii)
        {
            if (Size == 0) return;
            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);
            float* r = (float*)radii.ToPointer();
            fixed (Vector3* u = U, v = V)
            {
                Vector3* uPtr = u;
                Vector3* vPtr = v;
                _ = Parallel.ForEach(rangePartitioner, (range) =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        // although we trust the length of U,V to be equal, we normalized separately, so we don't have to assume that.
                        *(uPtr + i) = r[i] * Vector3.Normalize(*(uPtr + i));
                        *(vPtr + i) = r[i] * Vector3.Normalize(*(vPtr + i));
                    }
                });
            }
        }

        /// <summary>
        /// U and V are hidden from JSON; UArray and VArray carry them as flat float arrays instead.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Vector3[] U { get; private set; }

        /// <summary>
        /// The setter rebuilds U using Size, so Size must already be known when this property is
        /// assigned.
        /// </summary>
        public float[] UArray
        {
            get
            {
                return SerializeHelper.ToArray(U, true);
            }
            set
            {
                U = SerializeHelper.Vector3FromArray(value, Size);
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public Vector3[] V { get; private set; }

        public float[] VArray
        {
            get
            {
                return SerializeHelper.ToArray(V, true);
            }
            set
            {
                V = SerializeHelper.Vector3FromArray(value, Size);
            }
        }

        /// <summary>
        /// Radius per particle, mapped to the R buffer.
        /// </summary>
        public float[] Radii { get; set; }

        /// <summary>
        /// Rotates every position about c and turns U and V with it. Each tangent is transformed as
        /// the endpoint pos+U, and the transformed pos is then subtracted, so any translation in m
        /// cancels and only its linear part acts on U and V.
        /// </summary>
        public override unsafe void RotateBy(Matrix4x4 m, Vector3 c)
        {
            if (Size == 0) return;
            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);
            fixed (Vector3* positions = Positions, uArr = U, vArr = V)
            {
                Vector3* posPtr = positions;
                Vector3* uu = uArr;
                Vector3* vv = vArr;
                _ = Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        Vector3 pos = *(posPtr + i) - c;
                        Vector3 uu1 = pos + *(uu + i);
                        Vector3 vv1 = pos + *(vv + i);
                        Vector3 p = Vector3.Transform(pos, m);
                        Vector3 u1 = Vector3.Transform(uu1, m);
                        Vector3 v1 = Vector3.Transform(vv1, m);
                        *(posPtr + i) = p + c;
                        *(uu + i) = u1 - p;
                        *(vv + i) = v1 - p;
                    }
                });
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Single-particle form; U and V are computed from the old position before Positions[idx]
        /// is replaced.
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
        /// Scales only this particle's radius; position, U and V stay unchanged, and s = 0 is
        /// ignored.
        /// </summary>
        public override void ScaleBy(float s, long idx)
        {
            if (s != 0.0f)
            {
                Radii[idx] *= s;
                IsUpToDate = false;
            }
        }

        /// <summary>
        /// Moves every position toward or away from c by the factor s and multiplies every radius
        /// by s, leaving U and V unchanged. A zero s or an empty set returns without clearing
        /// IsUpToDate.
        /// </summary>
        public override unsafe void ScaleBy(float s, Vector3 c)
        {
            if (Size == 0 || s == 0.0f) return;
            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);
            fixed (Vector3* positions = Positions)
            {
                fixed (float* radii = Radii)
                {
                    Vector3* posPtr = positions;
                    float* rPtr = radii;
                    _ = Parallel.ForEach(rangePartitioner, range =>
                    {
                        for (long i = range.Item1; i < range.Item2; i++)
                        {
                            *(posPtr + i) = c + s * (*(posPtr + i) - c);
                            *(rPtr + i) *= s;
                        }
                    });
                }
            }
            IsUpToDate = false;
        }

        public override void ScaleBy(float s, Vector3 c, long idx)
        {
            if (s != 0.0f)
            {
                Positions[idx] = c + s * (Positions[idx] - c);
                Radii[idx] *= s;
                IsUpToDate = false;
            }
        }

        /// <summary>
        /// A vector factor changes the radius by the root mean square of its components,
        /// sqrt(|s|²/3). For example, s = (2,2,2) gives 2 and s = (1,1,4) gives sqrt(6) ≈ 2.45.
        /// Factors whose squared length is at or below float.Epsilon are ignored.
        /// </summary>
        public override void ScaleBy(Vector3 s, long idx)
        {
            float sl = s.LengthSquared();
            if (sl > float.Epsilon)
            {
                Radii[idx] *= (float)Math.Sqrt(sl / 3);
                IsUpToDate = false;
            }
        }

        /// <summary>
        /// Positions are scaled per component about c, and radii by the same root-mean-square
        /// factor, which is computed once before the loop.
        /// </summary>
        public override unsafe void ScaleBy(Vector3 s, Vector3 c)
        {
            float sl = s.LengthSquared();
            if (Size == 0 || sl <= float.Epsilon) return;
            sl = (float)Math.Sqrt(sl / 3);
            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);
            fixed (Vector3* positions = Positions)
            {
                fixed (float* radii = Radii)
                {
                    Vector3* posPtr = positions;
                    float* rPtr = radii;
                    _ = Parallel.ForEach(rangePartitioner, range =>
                    {
                        for (long i = range.Item1; i < range.Item2; i++)
                        {
                            *(posPtr + i) = c + s * (*(posPtr + i) - c);
                            *(rPtr + i) *= sl;
                        }
                    });
                }
            }
            IsUpToDate = false;
        }

        public override void ScaleBy(Vector3 s, Vector3 c, long idx)
        {
            float sl = s.LengthSquared();
            if (sl > float.Epsilon)
            {
                Positions[idx] = c + s * (Positions[idx] - c);
                Radii[idx] *= (float)Math.Sqrt(sl / 3);
                IsUpToDate = false;
            }
        }

        /// <summary>
        /// After the base checks, requires Radii, U and V to hold exactly Size elements each.
        /// </summary>
        protected override bool Validate(out string message)
        {
            if (!base.Validate(out message)) return false;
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

        /// <summary>
        /// Appends U, V and the radius, each rounded to three decimals, to the base description; an
        /// index outside 0..Size-1 yields a fixed message instead.
        /// </summary>
        public override string Description(long index)
        {
            if (index >= 0 && index < Size)
            {
                return base.Description(index) +
                    $"\nU:\t{Math.Round(U[index].X, 3)}, {Math.Round(U[index].Y, 3)}, {Math.Round(U[index].Z, 3)}" +
                    $"\nV:\t{Math.Round(V[index].X, 3)}, {Math.Round(V[index].Y, 3)}, {Math.Round(V[index].Z, 3)}" +
                    $"\nRadius:\t{Math.Round(Radii[index], 3)}";
            }
            return $"primitive index out of range";
        }

    }
}
