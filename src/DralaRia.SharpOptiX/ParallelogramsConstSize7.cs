/*
 * Models a set of parallelograms that all share one pair of edge vectors, U and V, while each
 * primitive has its own corner position and color. The factory methods and the protected
 * constructor register the set with a native context through Dll7 and keep the returned handle.
 * Upload and Update send positions, colors and the single-entry U and V buffers through
 * SendBuffers. SyncToGpuData copies dirty buffers back into the managed arrays. The transform and
 * bounds members treat primitive i as the corners Positions[i], +U, +V and +U+V, and each edit
 * clears IsUpToDate.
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
    public class ParallelogramsConstSize7 : Geometry7PointSet
    {
        /// <summary>
        /// Names of intersection programs that can be passed as isecProgram to the factories and
        /// constructors.
        /// </summary>
        public static readonly string DefaultISecProgram = "isec7_parallelograms.cu::__intersection__parallelograms";
        public static readonly string FrontISecProgram = "isec7_parallelograms_front.cu::__intersection__parallelograms_front";
        /// <summary>
        /// Must equal the number of entries in bufferTypes and bufferSizes, because it is passed to
        /// the native setup call alongside pointers to those arrays.
        /// </summary>
        private const uint bufferCount = 4;
        private static readonly uint[] bufferTypes = { 0u, 2u, 3u, 1u };
        private static readonly uint[] bufferSizes = { 12u, 12u, 12u, 12u };
        /// <summary>
        /// Lookup behind BufferIndex; a Buffers value missing here makes the indexer throw
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<Buffers, GeometryBufferIndex> bufferIndexMap = new Dictionary<Buffers, GeometryBufferIndex>
        {
            {Buffers.Positions, GeometryBufferIndex.Positions},
            {Buffers.Colors, GeometryBufferIndex.Colors},
            {Buffers.U, GeometryBufferIndex.U},
            {Buffers.V, GeometryBufferIndex.V}
        };
        
        public override GeometryBufferIndex BufferIndex(Buffers b) { return bufferIndexMap[b]; }
        
        /// <summary>
        /// Registers immediately but leaves the primitive count at the base constructor's size
        /// argument of 0, so Resize must be called before data is added.
        /// </summary>
        public static ParallelogramsConstSize7 Create(uint context, string name, string material, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new ParallelogramsConstSize7(
                context,
                name,
                material,
                null,
                isecProgram,
                materials,
                textures);
        }
        
        /// <summary>
        /// Same as Create, then resizes to exactly one parallelogram.
        /// </summary>
        public static ParallelogramsConstSize7 CreateOne(uint context, string name, string material, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            ParallelogramsConstSize7 p = new ParallelogramsConstSize7(
                context,
                name,
                material,
                null,
                isecProgram,
                materials,
                textures);
            p.Resize(1);
            return p;
        }

        public static ParallelogramsConstSize7 CreateN(uint context, string name, string material, string isecProgram, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            ParallelogramsConstSize7 p = new ParallelogramsConstSize7(
                context,
                name,
                material,
                null,
                isecProgram,
                materials,
                textures);
            p.Resize(nPrimitives);
            return p;
        }

        /// <summary>
        /// Returns false without doing anything if a context is already set, so a second call
        /// cannot replace the handle. Throws if the material name is not in materials, and throws
        /// with any native error text if setup returns a non-positive handle. textures is not read
        /// here.
        /// </summary>
        public override bool Register(uint context, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            if (Context != 0)
            {
                return false;
            }
            Context = context;
            if (!materials.TryGetValue(Material, out var mtl))
            {
                throw new ApplicationException($"Material {Material} not found.");
            }
            StringBuilder error = new StringBuilder(8192);
            // The two static arrays are pinned only for the duration of the native call.
            unsafe
            {
                fixed (uint* pbTypes = bufferTypes)
                fixed (uint* pbSizes = bufferSizes)
                {
                    int geom = Dll7.ApiSetupPrimitivesGeometry(
                        context,
                        (uint)GeometryType.ParallelogramsConstSize,
                        (uint)GeometryFlags.FLAG_CONST_SIZE,
                        ISecProgram,
                        pbTypes,
                        pbSizes,
                        bufferCount,
                        (uint)mtl,
                        error);
                    if (geom > 0)
                    {
                        Handle = (uint)geom;
                        return true;
                    }
                    string msg = "Parallelograms construction failed.";
                    // The native error text is appended only when it holds more than one
                    // character.
                    if (error.Length > 1) { msg += Environment.NewLine + error; }
                    throw new ApplicationException(msg);
                }
            }
        }

        /// <summary>
        /// One shared edge vector for every parallelogram; Validate requires length 1, and the
        /// bounds, center and transform code read only index 0. Excluded from JSON and serialized
        /// through UArray instead.
        /// </summary>
        [JsonIgnore] public Vector3[] U { get; private set; }
            = new[] {new Vector3(1, 0, 0)};
        [JsonIgnore] public Vector3[] V { get; private set; }
            = new[] {new Vector3(0, 0, 1)};
        
        /// <summary>
        /// Passes size 0 to the base and registers at once, so an instance built this way has a
        /// native handle before any data is set.
        /// </summary>
        protected ParallelogramsConstSize7(uint context, string name, string material, string displacement, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures) : base(name, 0, material, displacement, isecProgram)
        {
            Type = GeometryType.ParallelogramsConstSize;
            Register(context, materials, textures);
        }

        /// <summary>
        /// Used by JSON deserialization; it does not register, so Register must be called before
        /// uploading.
        /// </summary>
        [JsonConstructor]
        public ParallelogramsConstSize7(string name, long size, string material, string displacement, string isecProgram) : base(name, size, material, displacement, isecProgram)
        {
            Type = GeometryType.ParallelogramsConstSize;
        }

        public static ParallelogramsConstSize7 Create(string name)
        {
            return new ParallelogramsConstSize7(name);
        }

        protected ParallelogramsConstSize7(string name)
            : base(name)
        {
            Type = GeometryType.ParallelogramsConstSize;
        }

        /// <summary>
        /// Copies native data into the managed arrays, but only for buffers flagged in
        /// GpuDataModified. Positions and colors transfer Size elements, while U and V transfer a
        /// single element. Returns true at once when nothing was uploaded.
        /// </summary>
        public override unsafe bool SyncToGpuData()
        {

            if (!IsUploaded)
            {
                return true;
            }

            Buffers gpuDataDirtyFlags = (Buffers)GpuDataModified;
            StringBuilder error = new StringBuilder(256);
            bool success = true;
            if (gpuDataDirtyFlags.HasFlag(Buffers.Positions))
            {
                fixed (Vector3* p = Positions)
                {
                    success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.Positions, p, error) == 1;
                }
            }
            if (gpuDataDirtyFlags.HasFlag(Buffers.U))
            {
                fixed (Vector3* p = U)
                {
                    success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, 1, (uint)GeometryBufferIndex.U, p, error) == 1;
                }
            }
            if (gpuDataDirtyFlags.HasFlag(Buffers.V))
            {
                fixed (Vector3* p = V)
                {
                    success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, 1, (uint)GeometryBufferIndex.V, p, error) == 1;
                }
            }
            if (gpuDataDirtyFlags.HasFlag(Buffers.Colors))
            {
                fixed (Vector3* p = Colors)
                {
                    success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.Colors, p, error) == 1;
                }
            }
            // Flags are cleared even if a download failed; the failure is reported only through
            // the return value.
            GpuDataModified = 0;
            return success;
        }

        /// <summary>
        /// Pins U or V so native code can read them in place, with a shape of 3 floats by the array
        /// length. The GCHandle stays allocated until its holder frees it. All other buffer kinds
        /// are handled by the base class.
        /// </summary>
        protected override GCBuffer PinDataInternal(Buffers kind)
        {
            switch (kind)
            {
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
        /// Both paths share SendBuffers, so a change in which buffers are sent applies to full
        /// uploads and masked updates alike.
        /// </summary>
        public override bool Upload() => UploadAll(SendBuffers);

        public override bool Update(uint mask, bool updateAccel) => UpdateMasked(mask, SendBuffers);

        // U and V are one for all parallelograms.
        private bool SendBuffers(Buffers mask)
        {
            // Per-primitive positions go through the point-set path, while U and V go out with an
            // element count of 1.
            bool success = UploadPointSet(mask, (Buffers.Positions, Positions));
            success &= UploadBuffers(mask, 1, (Buffers.U, U), (Buffers.V, V));
            return success;
        }

        /// <summary>
        /// Runs op once per index in parallel, so op must tolerate concurrent calls for different
        /// indices. IsUpToDate is cleared only after every call has finished.
        /// </summary>
        public void ApplyOperator(Action<ParallelogramsConstSize7, long, float> op, float dt)
        {
            Parallel.For(0, Size, i => { op(this, i, dt); });
            IsUpToDate = false;
        }

        /// <summary>
        /// Same as the overload above, but each call also receives the same params array p.
        /// </summary>
        public void ApplyOperator(Action<ParallelogramsConstSize7, long, float, float[]> op, float dt, params float[] p)
        {
            Parallel.For(0, Size, i => { op(this, i, dt, p); });
            IsUpToDate = false;
        }

        /// <summary>
        /// Takes the minimum over all four corners of each parallelogram. For example, position
        /// (0,0,0) with U=(1,0,0) and V=(0,0,1) gives corners (0,0,0), (1,0,0), (0,0,1) and
        /// (1,0,1), so the minimum is (0,0,0). An empty set returns the zero vector.
        /// </summary>
        [JsonIgnore]
        public override unsafe Vector3 Min
        {
            get
            {
                if (Size == 0)
                {
                    return new Vector3(0.0f);
                }

                Vector3 min = new Vector3(float.MaxValue);
                Vector3 u = U[0];
                Vector3 v = V[0];
                fixed (Vector3* posPtr = Positions)
                {
                    for (long i = 0; i < Size; ++i)
                    {
                        Vector3 p0 = posPtr[i];
                        Vector3 p1 = p0 + u;
                        Vector3 p2 = p0 + v;
                        Vector3 p3 = p1 + v;
                        min = Vector3.Min(min, Vector3.Min(Vector3.Min(p0, p1), Vector3.Min(p2, p3)));
                    }
                }
                return min;
            }
        }
        /// <summary>
        /// Mirrors Min over the same four corners; for the example above the maximum is (1,0,1). An
        /// empty set returns the zero vector.
        /// </summary>
        [JsonIgnore]
        public override unsafe Vector3 Max
        {
            get
            {
                if (Size == 0)
                {
                    return new Vector3(0.0f);
                }

                Vector3 max = new Vector3(float.MinValue);
                Vector3 u = U[0];
                Vector3 v = V[0];
                fixed (Vector3* posPtr = Positions)
                {
                    for (long i = 0; i < Size; ++i)
                    {
                        Vector3 p0 = posPtr[i];
                        Vector3 p1 = p0 + u;
                        Vector3 p2 = p0 + v;
                        Vector3 p3 = p1 + v;
                        max = Vector3.Max(max, Vector3.Max(Vector3.Max(p0, p1), Vector3.Max(p2, p3)));
                    }
                }
                return max;
            }
        }
        /// <summary>
        /// Averages the corner positions and then shifts by half the diagonal U+V. For example,
        /// positions (0,0,0) and (2,0,0) with the default edges average to (1,0,0), and adding
        /// (0.5,0,0.5) gives (1.5,0,0.5).
        /// </summary>
        [JsonIgnore]
        public override unsafe Vector3 Center
        {
            get
            {
                Vector3 center = new Vector3(0.0f);
                if (Size == 0)
                {
                    return center;
                }
                fixed (Vector3* posPtr = Positions)
                {
                    Vector3* p = posPtr;
                    for (long i = 0; i < Size; ++i, ++p)
                    {
                        center += *p;
                    }
                }
                return center / Size + 0.5f * (U[0] + V[0]);
            }
        }

        /// <summary>
        /// The center of a parallelogram is its corner plus half of U+V.
        /// </summary>
        public override Vector3 GetPrimitiveCenter(long idx)
        {
            return Positions[idx] + 0.5f * (U[0] + V[0]);
        }

        /// <summary>
        /// Rotates the whole set about c. The shared edges are rotated by transforming the corner
        /// and its two neighbours of primitive 0 and taking differences, so any translation in m
        /// cancels out of U and V. The positions are then rotated in parallel ranges.
        /// </summary>
        public override unsafe void RotateBy(Matrix4x4 m, Vector3 c)
        {
            if (Size == 0)
            {
                return;
            }

            Vector3 A = Positions[0] - c;
            Vector3 B = A + U[0];
            Vector3 C = A + V[0];
            Vector3 A1 = Vector3.Transform(A, m);
            Vector3 B1 = Vector3.Transform(B, m);
            Vector3 C1 = Vector3.Transform(C, m);
            U[0] = B1 - A1;
            V[0] = C1 - A1;

            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);
            // The pointer stays valid inside the lambdas because Parallel.ForEach returns only
            // after every range has finished, which keeps the fixed block open.
            fixed (Vector3* pinned = Positions)
            {
                Vector3* posPtr = pinned;
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    long i = range.Item1;
                    for (; i < range.Item2; ++i)
                    {
                        Vector3 p = Vector3.Transform(posPtr[i] - c, m);
                        posPtr[i] = p + c;
                    }
                });
            }

            IsUpToDate = false;
        }

        /// <summary>
        /// Moves only this primitive's corner about c. U and V are shared by all primitives, so its
        /// edges keep their orientation.
        /// </summary>
        public override void RotateBy(Matrix4x4 m, Vector3 c, long idx)
        {
            Vector3 prim = Vector3.Transform(Positions[idx] - c, m);
            Positions[idx] = prim + c;
            
            IsUpToDate = false;
        }
        
        /// <summary>
        /// A zero factor is ignored. Otherwise each corner moves about c and both edges scale. For
        /// example, with c at the origin and s=2, corner (1,1,1) becomes (2,2,2) and U=(1,0,0)
        /// becomes (2,0,0).
        /// </summary>
        public override unsafe void ScaleBy(float s, Vector3 c)
        {
            if ((Size == 0) || (s == 0.0f))
            {
                return;
            }

            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);
            fixed (Vector3* pinned = Positions)
            {
                Vector3* posPtr = pinned;
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    long i = range.Item1;
                    for (; i < range.Item2; ++i)
                    {
                        posPtr[i] = c + s * (posPtr[i] - c);
                    }
                });
            }
            U[0] *= s;
            V[0] *= s;

            IsUpToDate = false;
        }
        
        /// <summary>
        /// Scales only the corner position about c; the edge lengths, being shared, stay the same.
        /// </summary>
        public override void ScaleBy(float s, Vector3 c, long idx)
        {
            if (s != 0.0f)
            {
                Positions[idx] = c + s * (Positions[idx] - c);
                IsUpToDate = false;
            }
        }
        
        /// <summary>
        /// Skipped when the squared length is at or below float.Epsilon. Scaling is per component,
        /// so a factor such as (1,0,1) is still applied and collapses the Y extent.
        /// </summary>
        public override unsafe void ScaleBy(Vector3 s, Vector3 c)
        {
            if ((Size == 0) || (s.LengthSquared() <= float.Epsilon))
            {
                return;
            }

            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);
            fixed (Vector3* pinned = Positions)
            {
                Vector3* posPtr = pinned;
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    long i = range.Item1;
                    for (; i < range.Item2; ++i)
                    {
                        posPtr[i] = c + s * (posPtr[i] - c);
                    }
                });
            }
            U[0] *= s;
            V[0] *= s;

            IsUpToDate = false;
        }
        
        /// <summary>
        /// Per-primitive form of the component-wise scale; only the corner moves.
        /// </summary>
        public override void ScaleBy(Vector3 s, Vector3 c, long idx)
        {
            if (s.LengthSquared() > float.Epsilon)
            {
                Positions[idx] = c + s * (Positions[idx] - c);
                IsUpToDate = false;
            }
        }

        /// <summary>
        /// Keeps the directions of U and V but sets both edge lengths to radii, for example
        /// U=(3,0,0) with radii 2 becomes (2,0,0).
        /// </summary>
        public void RescaleTo(float radii)
        {
            U[0] = radii * Vector3.Normalize(U[0]);
            V[0] = radii * Vector3.Normalize(V[0]);
            IsUpToDate = false;
        }

        #region Serialization helpers

        /// <summary>
        /// Flat float form of U used for JSON, since U itself is excluded from serialization;
        /// assigning it replaces the whole array.
        /// </summary>
        public float[] UArray
        {
            get => SerializeHelper.ToArray(U, false);
            set => U = SerializeHelper.Vector3FromArray(value);
        }

        public float[] VArray
        {
            get => SerializeHelper.ToArray(V, false);
            set => V = SerializeHelper.Vector3FromArray(value);
        }

        /// <summary>
        /// Runs the base checks first, then requires exactly one U and one V, because the getters
        /// and transforms index element 0 of each.
        /// </summary>
        protected override bool Validate(out string message)
        {
            if (!base.Validate(out message))
            {
                return false;
            }

            if (U.Length != 1)
            {
                message = "U array size has to be 1.";
                return false;
            }
            if (V.Length != 1)
            {
                message = "V array size has to be 1.";
                return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Adds the shared U and V, rounded to three decimals, to the base description, since every
        /// primitive reports the same edges. An index outside 0 to Size-1 yields a fixed message
        /// instead of throwing.
        /// </summary>
        public override string Description(long index)
        {
            if ((index >= 0) && (index < Size))
            {
                return 
                    base.Description(index)
                    + $"\nU:\t{Math.Round(U[0].X, 3)}, {Math.Round(U[0].Y, 3)}, {Math.Round(U[0].Z, 3)}"
                    + $"\nV:\t{Math.Round(V[0].X, 3)}, {Math.Round(V[0].Y, 3)}, {Math.Round(V[0].Z, 3)}";
            }
            return "primitive index out of range";
        }
    }
}
