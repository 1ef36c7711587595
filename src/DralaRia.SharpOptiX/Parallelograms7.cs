/*
 * Keeps a set of parallelograms for an OptiX 7 renderer reached through Dll7, each stored as a
 * corner in Positions plus two edge vectors in U and V. The factory methods and the context
 * constructor register the geometry natively, which sets Handle; the JSON and name-only
 * constructors leave it unregistered. The parallel rotate, scale and completion methods edit the
 * host arrays in place, and the rotate, scale and operator methods also clear IsUpToDate so a
 * later Upload or Update sends the data. SyncToGpuData works the other way, reading modified
 * buffers back into the arrays. Bounds and centers come from each element's four corners p, p+U,
 * p+V and p+U+V.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// 7.0 version of Parallelogram Geometry
    /// </summary>
    public class Parallelograms7 : Geometry7PointSet
    {
        /// <summary>
        /// Passed to the native setup as the element count of bufferTypes and bufferSizes, so it
        /// must match their length.
        /// </summary>
        private const uint bufferCount = 4;

        /// <summary>
        /// Read together with bufferSizes: element i of each array describes the same buffer, in
        /// the same order.
        /// </summary>
        private static readonly uint[] bufferTypes = new uint[] { 0, 2, 3, 1 };
        private static readonly uint[] bufferSizes = new uint[] { 12, 12, 12, 12 };

        /// <summary>
        /// Holds only the four single-flag keys, so a combined or other Buffers value makes
        /// BufferIndex throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<Buffers, GeometryBufferIndex> bufferIndexMap = new Dictionary<Buffers, GeometryBufferIndex>() { { Buffers.Positions, GeometryBufferIndex.Positions }, { Buffers.Colors, GeometryBufferIndex.Colors }, { Buffers.U, GeometryBufferIndex.U }, { Buffers.V, GeometryBufferIndex.V } };

        /// <summary>
        /// Each string names a .cu source and, after "::", an OptiX intersection program in it;
        /// either one can be passed as isecProgram to the factories.
        /// </summary>
        public static readonly string DefaultISecProgram = "isec7_parallelograms.cu::__intersection__parallelograms";
        public static readonly string FrontISecProgram = "isec7_parallelograms_front.cu::__intersection__parallelograms_front";

        /// <summary>
        /// Converts Buffers to GeometryBufferIndex
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public override GeometryBufferIndex BufferIndex(Buffers b)
        {
            return bufferIndexMap[b];
        }

        /// <summary>
        /// Creates and registers a new Parallelograms7 geometry object.
        /// </summary>
        /// <param name="context">Context handle.</param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="isecProgram"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns>New Parallelograms7 geometry object.</returns>
        public static Parallelograms7 Create(uint context, string name, string material, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new Parallelograms7(context, name, material, null, isecProgram, materials, textures);
        }

        /// <summary>
        /// Creates and registers a new Parallelograms7 geometry object with one element.
        /// </summary>
        /// <param name="context">Context handle.</param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="isecProgram"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns>New instance.</returns>
        public static Parallelograms7 CreateOne(uint context, string name, string material, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            // Resize runs after registration has already set Handle, and it replaces U and V with
            // zero-filled arrays of the new size.
            Parallelograms7 g = new Parallelograms7(context, name, material, null, isecProgram, materials, textures);
            g.Resize(1);
            return g;
        }

        /// <summary>
        /// Creates and registers a new Parallelograms7 geometry object with N elements.
        /// </summary>
        /// <param name="context">Context handle.</param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="isecProgram"></param>
        /// <param name="nPrimitives">Number of parallelogram.</param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns>New instance.</returns>
        public static Parallelograms7 CreateN(uint context, string name, string material, string isecProgram, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            Parallelograms7 g =  new Parallelograms7(context, name, material, null, isecProgram, materials, textures);
            g.Resize(nPrimitives);
            return g;
        }

        /// <summary>
        ///  Registration requires material definition for native side to find related properties.
        /// </summary>
        /// <param name="context">OptiX context.</param>
        /// <param name="materials">Collection of scene materials.</param>
        /// <param name="textures">Collection of scene textures.</param>
        /// <returns>True if registration is successfull, false otherwise.</returns>
        public override bool Register(uint context, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            // A nonzero Context means the geometry is already registered, so a second call does
            // nothing and returns false.
            if (Context != 0)
            {
                return false;
            }

            // Context is assigned before the material lookup, so it stays set even when that
            // lookup throws.
            Context = context;

            if (!materials.TryGetValue(Material, out Material7 material))
            {
                throw new System.ApplicationException($"Material {Material} not found.");
            }

            // The native call writes any error text into this buffer, and that text is added to
            // the exception message only when it holds more than one character.
            StringBuilder errorMessage = new StringBuilder(8192);
            unsafe
            {
                // Pins the static descriptor arrays so the native side gets stable pointers for
                // the length of the call.
                fixed (uint* hBufferTypes = bufferTypes, hBufferSizes = bufferSizes)
                {
                    int geometry = Dll7.ApiSetupPrimitivesGeometry(context, (uint)GeometryType.Parallelograms, 0, ISecProgram,
                        hBufferTypes, hBufferSizes, bufferCount, (uint)material, errorMessage);
                    // Only a positive return is a valid geometry handle; zero or a negative value
                    // is reported by throwing.
                    if (geometry > 0)
                    {
                        Handle = (uint)geometry;
                    }
                    else
                    {
                        string message = "Parallelograms construction failed.";
                        if (errorMessage.Length > 1)
                        {
                            message += Environment.NewLine + errorMessage.ToString();
                        }
                        throw new System.ApplicationException(message);
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// Unlike the JSON and name-only constructors, this one registers immediately, so a missing
        /// material or a failed native setup throws from the constructor.
        /// </summary>
        protected Parallelograms7(uint context, string name, string material, string displacement, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
            : base(name, 0, material, displacement, isecProgram)
        {
            Type = GeometryType.Parallelograms;
            Register(context, materials, textures);
        }

        /// <summary>
        /// Newtonsoft calls this and then assigns UArray and VArray, so Size from the size argument
        /// is already known when those setters run. Nothing is registered here.
        /// </summary>
        [JsonConstructor]
        public Parallelograms7(string name, long size, string material, string displacement, string isecProgram)
            : base(name, size, material, displacement, isecProgram)
        {
            Type = GeometryType.Parallelograms;
        }

        public static Parallelograms7 Create(string name)
        {
            return new Parallelograms7(name);
        }

        protected Parallelograms7(string name) : base(name)
        {
            Type = GeometryType.Parallelograms;
        }

        /// <summary>
        /// New arrays are zero-filled, so any existing U and V data is discarded whether the size
        /// grows or shrinks.
        /// </summary>
        public override void Resize(long size)
        {
            base.Resize(size);
            U = new Vector3[size];
            V = new Vector3[size];
        }

        /// <summary>
        /// Synchs host and device data.
        /// </summary>
        /// <returns></returns>
        public override bool SyncToGpuData()
        {
            // Returns true when the data has never been uploaded, since there is no device copy to
            // read back.
            if (!IsUploaded)
            {
                return true;
            }

            // GpuDataModified is read as a Buffers flag set, and each set flag copies Size
            // elements from the device buffer into the matching host array.
            Buffers modified = (Buffers)GpuDataModified;
            StringBuilder errorMessage = new StringBuilder(256);
            bool result = true;
            unsafe
            {
                if (modified.HasFlag(Buffers.Positions))
                {
                    fixed (Vector3* positionsPtr = Positions)
                    {
                        // result is ANDed with each call's success, so one failed download makes
                        // the whole method return false while the other downloads still run.
                        result &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.Positions, positionsPtr, errorMessage) == 1;
                    }
                }
                if (modified.HasFlag(Buffers.U))
                {
                    fixed (Vector3* uPtr = U)
                    {
                        result &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.U, uPtr, errorMessage) == 1;
                    }
                }
                if (modified.HasFlag(Buffers.V))
                {
                    fixed (Vector3* vPtr = V)
                    {
                        result &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.V, vPtr, errorMessage) == 1;
                    }
                }
                if (modified.HasFlag(Buffers.Colors))
                {
                    fixed (Vector3* cPtr = Colors)
                    {
                        result &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.Colors, cPtr, errorMessage) == 1;
                    }
                }
            }
            // The flags are cleared after the downloads, whatever their results.
            GpuDataModified = 0u;
            return result;
        }

        protected override GCBuffer PinDataInternal(Buffers kind)
        {
            switch (kind)
            {
                case (Buffers.U):
                    // Pins the array so it cannot move while the handle is held; the shape {3,
                    // Length} describes it as Length rows of three floats.
                    return new GCBuffer()
                    {
                        BufferHandle = GCHandle.Alloc(U, GCHandleType.Pinned),
                        Shape = new uint[2] { 3, (uint)U.Length },
                        Type = DataType.FloatType
                    };
                case (Buffers.V):
                    return new GCBuffer()
                    {
                        BufferHandle = GCHandle.Alloc(V, GCHandleType.Pinned),
                        Shape = new uint[2] { 3, (uint)V.Length },
                        Type = DataType.FloatType
                    };
                default:
                    // Positions, Colors and any other kinds are pinned by the base class.
                    return base.PinDataInternal(kind);
            }
        }

        /// <summary>
        /// Sends positions, U, V and colors to the renderer.
        /// </summary>
        public override bool Upload() => UploadAll(SendBuffers);

        /// <summary>
        /// Sends the buffers the <see cref="Buffers"/> mask names to the renderer.
        /// </summary>
        public override bool Update(uint mask, bool updateAccel) => UpdateMasked(mask, SendBuffers);

        private bool SendBuffers(Buffers mask)
        {
            // Pairs each flag with its host array so UploadPointSet can send only the buffers
            // named in mask.
            return UploadPointSet(mask, (Buffers.Positions, Positions), (Buffers.U, U), (Buffers.V, V));
        }

        /// <summary>
        /// Applies operation to pallelograms incrementally by using dt (Useful for applying animations, via operator callback with additional parameters.).
        /// </summary>
        /// <param name="op">Operator callback.</param>
        /// <param name="dt">Time dependant multiplier.</param>
        public void ApplyOperator(Action<Parallelograms7, long, float> op, float dt)
        {
            // op runs concurrently for different indices, so it should write only element i's
            // data. IsUpToDate is cleared only after every call has finished.
            Parallel.For(0, Size, i =>
            {
                op(this, i, dt);
            });

            IsUpToDate = false;
        }

        /// <summary>
        /// Applies operation to pallelograms incrementally by using dt (Useful for applying animations, via operator callback with additional parameters.).
        /// </summary>
        /// <param name="op">Operator callback.</param>
        /// <param name="dt">Time dependant multiplier.</param>
        /// <param name="p">Array of float parameters.</param>
        public void ApplyOperator(Action<Parallelograms7, long, float, float[]> op, float dt, params float[] p)
        {
            // The same p array is shared by every concurrent call to op.
            Parallel.For(0, Size, i =>
            {
                op(this, i, dt, p);
            });

            IsUpToDate = false;
        }

        [JsonIgnore]
        public override Vector3 Min
        {
            get
            {
                // With no elements this returns the origin rather than a float.MaxValue sentinel.
                if (Size == 0)
                {
                    return new Vector3(0);
                }

                unsafe
                {
                    Vector3 result = new Vector3(float.MaxValue);
                    // The Min check covers all four corners because U or V may have negative
                    // components. Example: p=(0,0,0), U=(1,0,0), V=(0,2,0) gives corners (0,0,0),
                    // (1,0,0), (0,2,0) and (1,2,0), so the minimum is (0,0,0).
                    fixed (Vector3 * pPtr = Positions, uPtr = U, vPtr = V)
                    {
                        for (long i = 0; i < Size; i++)
                        {
                            Vector3 p = pPtr[i];
                            Vector3 pu = p + uPtr[i];
                            Vector3 pv = p + vPtr[i];
                            Vector3 puv = pu + vPtr[i];

                            result = Vector3.Min(result, Vector3.Min(Vector3.Min(p, pu), Vector3.Min(pv, puv)));
                        }
                    }
                    return result;
                }
            }
        }

        [JsonIgnore]
        public override Vector3 Max
        {
            get
            {
                if (Size == 0)
                {
                    return new Vector3(0);
                }
                unsafe
                {
                    // Starting at float.MinValue lets the first element's corners replace every
                    // component. For the same example as Min, the maximum is (1,2,0).
                    Vector3 result = new Vector3(float.MinValue);
                    fixed (Vector3* pPtr = Positions, uPtr = U, vPtr = V)
                    {
                        for (long i = 0; i < Size; i++)
                        {
                            Vector3 p = pPtr[i];
                            Vector3 pu = p + uPtr[i];
                            Vector3 pv = p + vPtr[i];
                            Vector3 puv = pu + vPtr[i];

                            result = Vector3.Max(result, Vector3.Max(Vector3.Max(p, pu), Vector3.Max(pv, puv)));
                        }
                    }
                    return result;
                }
            }
        }

        [JsonIgnore]
        public override Vector3 Center
        {
            get
            {
                Vector3 result = new Vector3(0);
                if (Size == 0)
                {
                    return result;
                }

                unsafe
                {
                    fixed (Vector3* pPtr = Positions, uPtr = U, vPtr = V)
                    {
                        for (long i = 0; i < Size; i++)
                        {
                            // Adds each element's own center p + 0.5(U+V) and divides by Size, so
                            // the result is the plain mean of element centers, not weighted by
                            // area. The example element gives (0.5,1,0).
                            result += pPtr[i] + 0.5f * (uPtr[i] + vPtr[i]);
                        }
                    }
                }

                return result / Size;
            }
        }

        public override Vector3 GetPrimitiveCenter(long idx)
        {
            return Positions[idx] + 0.5f * (U[idx] + V[idx]);
        }

        public override void RotateBy(Matrix4x4 m, Vector3 c)
        {
            if (Size == 0)
            {
                return;
            }

            // Splits 0..Size into contiguous ranges, so each worker loops over its own block of
            // indices.
            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);

            unsafe
            {
                fixed (Vector3* pPos = Positions, pU = U, pV = V)
                {
                    // Fixed locals cannot be captured by a lambda in C#, so the pointers are
                    // copied to ordinary locals for the parallel body.
                    Vector3* posPtr = pPos;
                    Vector3* uPtr = pU;
                    Vector3* vPtr = pV;
                    Parallel.ForEach(rangePartitioner, (range) =>
                    {
                        for (long i = range.Item1; i < range.Item2; i++)
                        {
                            // Transforms the corner and both edge endpoints relative to c, then
                            // takes differences to get the new edges. Any translation in m cancels
                            // out of U and V, and the rotation turns about c.
                            Vector3 p0 = posPtr[i] - c;
                            Vector3 pu = p0 + uPtr[i];
                            Vector3 pv = p0 + vPtr[i];

                            Vector3 mp0 = Vector3.Transform(p0, m);
                            Vector3 mpu = Vector3.Transform(pu, m);
                            Vector3 mpv = Vector3.Transform(pv, m);

                            posPtr[i] = mp0 + c;
                            uPtr[i] = mpu - mp0;
                            vPtr[i] = mpv - mp0;
                        }
                    });

                }
            }

            IsUpToDate = false;
        }

        public override void RotateBy(Matrix4x4 m, Vector3 c, long idx)
        {
            Vector3 p0 = Positions[idx] - c;
            Vector3 pu = p0 + U[idx];
            Vector3 pv = p0 + V[idx];

            Vector3 mp0 = Vector3.Transform(p0, m);
            Vector3 mpu = Vector3.Transform(pu, m);
            Vector3 mpv = Vector3.Transform(pv, m);

            Positions[idx] = mp0 + c;
            U[idx] = mpu - mp0;
            V[idx] = mpv - mp0;

            IsUpToDate = false;
        }

        public override void ScaleBy(float s, Vector3 c)
        {
            // A zero factor is ignored rather than collapsing every element onto c.
            if (Size == 0 || s == 0f)
            {
                return;
            }

            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);

            unsafe
            {
                fixed (Vector3* pPos = Positions, pU = U, pV = V)
                {
                    Vector3* posPtr = pPos;
                    Vector3* uPtr = pU;
                    Vector3* vPtr = pV;
                    Parallel.ForEach(rangePartitioner, (range) =>
                    {
                        for (long i = range.Item1; i < range.Item2; i++)
                        {
                            // The corner is scaled about c, while U and V are scaled without c
                            // because they are edge offsets, not points. Example: c=(1,0,0),
                            // p=(3,0,0), s=2 gives p=(5,0,0).
                            posPtr[i] = c + s * (posPtr[i] - c);
                            uPtr[i] *= s;
                            vPtr[i] *= s;

                        }
                    });

                }
            }

            IsUpToDate = false;
        }

        public override void ScaleBy(float s, Vector3 c, long idx)
        {
            if (s != 0f)
            {
                Positions[idx] = c + s * (Positions[idx] - c);
                U[idx] = s * U[idx];
                V[idx] = s * V[idx];

                IsUpToDate = false;
            }
        }

        public override void ScaleBy(Vector3 s, Vector3 c)
        {
            // Skips only when the whole vector is near zero, so a factor with some zero
            // components, such as (0,1,1), is still applied.
            if (Size == 0 || s.LengthSquared() <= float.Epsilon)
            {
                return;
            }

            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);

            unsafe
            {
                fixed (Vector3* pPos = Positions, pU = U, pV = V)
                {
                    Vector3* posPtr = pPos;
                    Vector3* uPtr = pU;
                    Vector3* vPtr = pV;
                    Parallel.ForEach(rangePartitioner, (range) =>
                    {
                        for (long i = range.Item1; i < range.Item2; i++)
                        {
                            posPtr[i] = c + s * (posPtr[i] - c);
                            uPtr[i] *= s;
                            vPtr[i] *= s;
                        }
                    });

                }
            }

            IsUpToDate = false;
        }

        public override void ScaleBy(Vector3 s, Vector3 c, long idx)
        {
            if (s.LengthSquared() > float.Epsilon)
            {
                Positions[idx] = c + s * (Positions[idx] - c);
                U[idx] = s * U[idx];
                V[idx] = s * V[idx];

                IsUpToDate = false;
            }
        }

        /// <summary>
        /// For each i, b[i] becomes the cross product of a[i] with a random vector k, so b[i] is
        /// perpendicular to a[i]. k is dir expressed in the basis (w, v, u) built around a[i].
        /// </summary>
        unsafe private void Complete1(Vector3* a, Vector3* b)
        {
            if (Size == 0)
            {
                return;
            }

            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);

            Parallel.ForEach(rangePartitioner, (range) =>
            {
                for (long i = range.Item1; i < range.Item2; i++)
                {
                    Vector3 dir = RandomGen.NextUnit3D();
                    float t = 1f; ;
                    // When |a.X| < |a.Z|, a[i] is crossed with the X axis to build v; otherwise it
                    // is crossed with -Z. The two branches also reverse the order of the final
                    // cross product.
                    if (a[i].X * a[i].X < a[i].Z * a[i].Z)
                    {
                        Vector3 u = Vector3.Normalize(a[i]);
                        Vector3 v = Vector3.Normalize(Vector3.Cross(u, new Vector3(1f, 0f, 0f)));
                        Vector3 w = Vector3.Cross(u, v);
                        Vector3 k = t * new Vector3(dir.X * w.X + dir.Y * v.X + dir.Z * u.X, dir.X * w.Y + dir.Y * v.Y + dir.Z * u.Y, dir.X * w.Z + dir.Y * v.Z + dir.Z * u.Z);

                        b[i] = Vector3.Cross(a[i], k);
                    }
                    else
                    {
                        Vector3 u = Vector3.Normalize(a[i]);
                        Vector3 v = Vector3.Normalize(Vector3.Cross(u, new Vector3(0f, 0f, -1f)));
                        Vector3 w = Vector3.Cross(u, v);
                        Vector3 k = t * new Vector3(dir.X * w.X + dir.Y * v.X + dir.Z * u.X, dir.X * w.Y + dir.Y * v.Y + dir.Z * u.Y, dir.X * w.Z + dir.Y * v.Z + dir.Z * u.Z);

                        b[i] = Vector3.Cross(k, a[i]);
                    }
                }
            });
        }

        /// <summary>
        /// If U, or V array is all zero, randomly computes their values to be perpendicular to each other. Useful for non Emissive methods.
        /// </summary>
        public void CompleteUV(bool rnd)
        {
            // Only element 0 is tested, and its result decides for the whole array. The method
            // needs at least one element, since U[0] is read before any size check.
            bool hasZeroU = U[0].LengthSquared() == 0f;
            bool hasZeroV = V[0].LengthSquared() == 0f;
            unsafe
            {
                fixed (Vector3* uPtr = U, vPtr = V)
                {
                    if (hasZeroU)
                    {
                        // U is zero, so every U is rebuilt perpendicular to V. V is checked only
                        // when U is nonzero.
                        Complete1(vPtr, uPtr);
                    }
                    else if (hasZeroV)
                    {
                        Complete1(uPtr, vPtr);
                    }
                }
            }
        }
        /// <summary>
        /// If U, or V array is all zero, computes their values to be perpendicular to each other according the radii
        /// Useful for non Emissive methods.
        /// </summary>
        unsafe public void CompleteUV(IntPtr radii, bool rnd)
        {
            if (Size == 0)
            {
                return;
            }

            Vector3 vi = new Vector3(1f, 0f, 0f);
            Vector3 vj = new Vector3(0f, 0f, 1f);
            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);
            // radii must point at no fewer than Size floats, one radius per element.
            float* rPtr = (float*)radii.ToPointer();
            fixed (Vector3* pU = U, pV = V)
            {
                Vector3* uPtr = pU;
                Vector3* vPtr = pV;
                Parallel.ForEach(rangePartitioner, (range) =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        if (rnd)
                        {
                            // Each angle is 2π times RandomGen.NextFloat(). Yaw takes angleY,
                            // pitch angleX and roll angleZ, and the same rotation applied to both
                            // axes keeps U perpendicular to V.
                            float angleX = 2f * ((float)Math.PI * RandomGen.NextFloat());
                            float angleY = 2f * ((float)Math.PI * RandomGen.NextFloat());
                            float angleZ = 2f * ((float)Math.PI * RandomGen.NextFloat());
                            Matrix4x4 m = Matrix4x4.CreateFromYawPitchRoll(angleY, angleX, angleZ);
                            uPtr[i] = rPtr[i] * Vector3.Transform(vi, m);
                            vPtr[i] = rPtr[i] * Vector3.Transform(vj, m);
                        }
                        else
                        {
                            // Without rnd, U lies on X and V on Z, each scaled by the radius.
                            // Example: r=2 gives U=(2,0,0) and V=(0,0,2).
                            uPtr[i] = rPtr[i] * vi;
                            vPtr[i] = rPtr[i] * vj;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// If U, and V are normalized, rescales their values to be by the radii values. Useful for Emissive lights.
        /// </summary>
        /// <param name="radii"></param>
        unsafe public void RescaleTo(IntPtr radii)
        {
            if (Size == 0)
            {
                return;
            }

            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);
            float* rPtr = (float*)radii.ToPointer();
            fixed (Vector3* pU = U, pV = V)
            {
                Vector3* uPtr = pU;
                Vector3* vPtr = pV;
                Parallel.ForEach(rangePartitioner, (range) =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        // Keeps each edge's direction and sets its length to the radius. Example:
                        // U=(3,4,0) with r=10 becomes (6,8,0).
                        uPtr[i] = rPtr[i] * Vector3.Normalize(uPtr[i]);
                        vPtr[i] = rPtr[i] * Vector3.Normalize(vPtr[i]);
                    }
                });
            }
        }

        /// <summary>
        /// Excluded from JSON; the data is written and read through UArray instead.
        /// </summary>
        [JsonIgnore]
        public Vector3[] U { get; private set; }

        public float[] UArray
        {
            get
            {
                return SerializeHelper.ToArray(U, true);
            }
            set
            {
                // Rebuilds U from a flat float array using the current Size, so Size must already
                // be set when this runs.
                U = SerializeHelper.Vector3FromArray(value, Size);
            }
        }

        [JsonIgnore]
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

        protected override bool Validate(out string message)
        {
            if (!base.Validate(out message))
            {
                return false;
            }

            // U and V must both hold exactly Size elements after the base checks pass.
            if (U.Length != Size)
            {
                message = "U array size does not match Size."; return false;
            }

            if (V.Length != Size)
            {
                message = "V array size does not match Size."; return false;
            }

            return true;
        }

        public override string Description(long index)
        {
            if (index >= 0 && index < Size)
            {
                // Adds U and V rounded to three decimals to the base text, and only for an index
                // in 0..Size-1.
                return base.Description(index) + string.Format("\nU:\t{0}, {1}, {2}\nV:\t{3}, {4}, {5}",
                             Math.Round(U[index].X, 3), Math.Round(U[index].Y, 3), Math.Round(U[index].Z, 3),
                             Math.Round(V[index].X, 3), Math.Round(V[index].Y, 3), Math.Round(V[index].Z, 3));
            }
            return "primitive index out of range";

        }
    }
}
