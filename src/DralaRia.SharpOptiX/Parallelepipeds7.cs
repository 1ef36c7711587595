using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Represents a collection of general type parallelepipeds (box with arbitrary orientation)
    /// Its main use is to canvas a detector object.
    /// </summary>
    public class Parallelepipeds7 : Geometry7PointSet
    {
        /// <summary>
        /// Default intersection CUDA source
        /// </summary>
        public static readonly string DefaultISecProgram = "isec7_parallelepipeds.cu::__intersection__parallelepipeds";

        private const uint bufferCount = 5;
        /// <summary>
        /// bufferTypes and bufferSizes are parallel arrays: entry k of one describes entry k of the
        /// other, and bufferCount must equal their length. Each element takes 12 bytes, three
        /// 4-byte components, so Colors matches the Vector3 buffers in size.
        /// </summary>
        private static readonly uint[] bufferTypes = new uint[] { (uint)GeometryBufferIndex.Positions, (uint)GeometryBufferIndex.U, (uint)GeometryBufferIndex.V, (uint)GeometryBufferIndex.W, (uint)GeometryBufferIndex.Colors };
        private static readonly uint[] bufferSizes = new uint[] { sizeof(float) * 3, sizeof(float) * 3, sizeof(float) * 3, sizeof(float) * 3, sizeof(int) * 3, };

        private static readonly Dictionary<Buffers, GeometryBufferIndex> bufferIndexMap = new Dictionary<Buffers, GeometryBufferIndex>
        {
            {Buffers.Positions,  GeometryBufferIndex.Positions},
            {Buffers.Colors,  GeometryBufferIndex.Colors},
            {Buffers.U,  GeometryBufferIndex.U},
            {Buffers.V,  GeometryBufferIndex.V},
            {Buffers.W,  GeometryBufferIndex.W},
        };

        /// <summary>
        /// Converts buffer type to buffer index
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public override GeometryBufferIndex BufferIndex(Buffers b)
        {
            // Only the five Buffers values in bufferIndexMap are accepted; any other flag, or a
            // combined mask, throws KeyNotFoundException from the dictionary indexer.
            return bufferIndexMap[b];
        }

        /// <summary>
        /// Creates a new instance and shifts into creation context (throws exception)
        /// </summary>
        /// <param name="context">OptiX context</param>
        /// <param name="name">name of collection</param>
        /// <param name="material">material</param>
        /// <param name="isecProgram">intersection CUDA source</param>
        /// <param name="materials">materials context</param>
        /// <param name="textures">textures context</param>
        /// <returns></returns>
        public static Parallelepipeds7 Create(uint context, string name, string material,
            string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new Parallelepipeds7(context, name, material, null, isecProgram, materials, textures);
        }

        /// <summary>
        /// Creates a new exactly one parallelepiped and shifts into creation context (throws exception)
        /// </summary>
        /// <param name="context">OptiX context</param>
        /// <param name="name">name of collection</param>
        /// <param name="material">material</param>
        /// <param name="isecProgram">intersection CUDA source</param>
        /// <param name="materials">materials context</param>
        /// <param name="textures">textures context</param>
        /// <returns></returns>
        public static Parallelepipeds7 CreateOne(uint context, string name, string material,
            string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            var tmp = new Parallelepipeds7(context, name, material, null, isecProgram, materials, textures);
            // Resize runs after Register, so the native geometry already exists when the CPU
            // arrays are allocated.
            tmp.Resize(1);
            return tmp;
        }

        /// <summary>
        /// Creates N parallelepipeds and shifts into creation context (throws exception)
        /// </summary>
        /// <param name="context">OptiX context</param>
        /// <param name="name">name of collection</param>
        /// <param name="material">material</param>
        /// <param name="isecProgram">intersection CUDA source</param>
        /// <param name="nPrimitives">number of parallelepipeds</param>
        /// <param name="materials">materials context</param>
        /// <param name="textures">textures context</param>
        /// <returns></returns>
        public static Parallelepipeds7 CreateN(uint context, string name, string material, 
            string isecProgram, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            var tmp = new Parallelepipeds7(context, name, material, null, isecProgram, materials, textures);
            tmp.Resize(nPrimitives);
            return tmp;
        }

        /// <summary>
        /// Uploaded created geometry to GPU memory
        /// </summary>
        /// <param name="context">context into which buffers are loaded</param>
        /// <param name="materials">all materials of the context (used when setting geometry instance)</param>
        /// <param name="textures">all textures of the context (reserved for the future)</param>
        /// <returns>success code</returns>
        /// <exception cref="ApplicationException">when loading failed</exception>
        public override bool Register(uint context, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            // A second Register on an already bound instance does nothing and reports false, so
            // one instance never owns two native geometries.
            if (Context != 0) return false;

            Context = context;

            // The material must already exist in the context's dictionary, because its handle is
            // passed to the native setup call below.
            if (!materials.TryGetValue(Material, out var primaryMat))
            {
                throw new ApplicationException($"Material {Material} not found.");
            }

            var log = new StringBuilder(1024 * 8);
            unsafe
            {
                // bufferTypes and bufferSizes are static managed arrays, so they are pinned only
                // for the length of the native call that reads them.
                fixed (uint* pBufferTypes = bufferTypes)
                {
                    fixed (uint* pBufferSizes = bufferSizes)
                    {
                        var handle = Dll7.ApiSetupPrimitivesGeometry(
                            context, (uint)GeometryType.Parallelepipeds,
                            0, ISecProgram,
                            pBufferTypes, pBufferSizes,
                            bufferCount,
                            (uint)primaryMat, log
                        );
                        // A non-positive handle means failure. The native log is appended only
                        // when it holds more than one character.
                        if (handle > 0)
                        {
                            Handle = (uint)handle;
                        }
                        else
                        {
                            string message = "Parallelepipeds construction failed.";
                            if (log.Length > 1)
                                message += Environment.NewLine + log.ToString();
                            throw new ApplicationException(message);
                        }

                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Constructs an instance and shifts into loading context
        /// </summary>
        /// <param name="context">OptiX context</param>
        /// <param name="name">name of the collection</param>
        /// <param name="material">material</param>
        /// <param name="displacement">displacement program</param>
        /// <param name="isecProgram">intersection program</param>
        /// <param name="materials">materials context</param>
        /// <param name="textures">textures context</param>
        protected Parallelepipeds7(uint context, string name, string material, string displacement,
            string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures
        ) : base(name, 0, material, displacement, isecProgram)
        {
            Type = GeometryType.Parallelepipeds;
            // Registration happens during construction, so Create, CreateOne and CreateN throw
            // when the material is missing or native setup fails.
            Register(context, materials, textures);
        }

        /// <summary>
        /// Constructs an empty uninitialized instance
        /// </summary>
        /// <param name="name">name of the collection</param>
        /// <param name="size">size of the collection</param>
        /// <param name="material">material</param>
        /// <param name="displacement">displacement program</param>
        /// <param name="isecProgram">intersection program</param>
        [JsonConstructor]
        public Parallelepipeds7(string name, long size, string material, string displacement, string isecProgram)
            : base(name, size, material, displacement, isecProgram)
        {
            Type = GeometryType.Parallelepipeds;
        }

        /// <summary>
        /// Constructs an empty uninitialized instance
        /// </summary>
        /// <param name="name">name of the collection</param>
        public static Parallelepipeds7 Create(string name)
        {
            return new Parallelepipeds7(name);
        }

        /// <summary>
        /// Constructs an empty uninitialized instance
        /// </summary>
        /// <param name="name">name of the collection</param>
        protected Parallelepipeds7(string name) : base(name)
        {
            Type = GeometryType.Parallelepipeds;
        }

        /// <summary>
        /// Resizes arrays
        /// </summary>
        /// <param name="size"></param>
        public override void Resize(long size)
        {
            // U, V and W are replaced by new zero-filled arrays, so any earlier edge vectors are
            // lost. Positions and colors are handled by the base.
            base.Resize(size);
            U = new Vector3[size];
            V = new Vector3[size];
            W = new Vector3[size];
        }

        /// <summary>
        /// Transfers data from GPU to CPU memory
        /// </summary>
        /// <returns>success code</returns>
        public override unsafe bool SyncToGpuData()
        {
            // Without a native copy there is nothing to download, and that counts as success.
            if (!IsUploaded) return true;

            // Only buffers flagged as changed on the GPU are read back. The flags are cleared
            // afterwards even if a download failed.
            Buffers b = (Buffers)GpuDataModified;

            var log = new StringBuilder(256);

            // ret is combined with &= so every flagged buffer is still attempted after an earlier
            // one fails.
            bool ret = true;
            if (b.HasFlag(Buffers.Positions))
            {
                fixed (Vector3* p = Positions)
                {
                    ret &= 1 == Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.Positions, p, log);
                }
            }
            if (b.HasFlag(Buffers.U))
            {
                fixed (Vector3* p = U)
                {
                    ret &= 1 == Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.U, p, log);
                }
            }
            if (b.HasFlag(Buffers.V))
            {
                fixed (Vector3* p = V)
                {
                    ret &= 1 == Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.V, p, log);
                }
            }
            if (b.HasFlag(Buffers.W))
            {
                fixed (Vector3* p = W)
                {
                    ret &= 1 == Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.W, p, log);
                }
            }
            if (b.HasFlag(Buffers.Colors))
            {
                fixed (Vector3* p = Colors)
                {
                    ret &= 1 == Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.Colors, p, log);
                }
            }
            GpuDataModified = 0;
            return ret;
        }

        /// <summary>
        /// Pins arrays down
        /// </summary>
        /// <param name="kind">buffer to be pinned</param>
        /// <returns>pins buffer</returns>
        protected override GCBuffer PinDataInternal(Buffers kind)
        {
            switch (kind)
            {
                case Buffers.U:
                    // Shape {3, n} describes n elements of three floats each. A pinned GCHandle
                    // keeps the array fixed until whoever receives the buffer frees it.
                    return new GCBuffer
                    {
                        BufferHandle = GCHandle.Alloc(U, GCHandleType.Pinned),
                        Shape = new uint[] { 3, (uint)U.Length },
                        Type = DataType.FloatType,
                    };
                case Buffers.V:
                    return new GCBuffer
                    {
                        BufferHandle = GCHandle.Alloc(V, GCHandleType.Pinned),
                        Shape = new uint[] { 3, (uint)V.Length },
                        Type = DataType.FloatType,
                    };
                case Buffers.W:
                    return new GCBuffer
                    {
                        BufferHandle = GCHandle.Alloc(W, GCHandleType.Pinned),
                        Shape = new uint[] { 3, (uint)W.Length },
                        Type = DataType.FloatType,
                    };
                default:
                    return base.PinDataInternal(kind);
            }
        }

        /// <summary>
        /// Sends positions, U, V, W and colors to the renderer
        /// </summary>
        /// <returns>success code</returns>
        public override bool Upload() => UploadAll(SendBuffers);

        /// <summary>
        /// Sends the buffers the <see cref="Buffers"/> mask names to the renderer
        /// </summary>
        /// <returns>success code</returns>
        public override bool Update(uint mask, bool updateAccel) => UpdateMasked(mask, SendBuffers);

        private bool SendBuffers(Buffers mask)
        {
            return UploadPointSet(mask, (Buffers.Positions, Positions), (Buffers.U, U), (Buffers.V, V), (Buffers.W, W));
        }

        /// <summary>
        /// Applies an operator to every primitive in parallel.
        /// </summary>
        /// <param name="op">operator taking the collection, primitive index and time step</param>
        /// <param name="dt">time step</param>
        public void ApplyOperator(Action<Parallelepipeds7, long, float> op, float dt)
        {
            // The operator runs concurrently for different indices, so it should write only to
            // primitive i. The collection is marked stale once every call has finished.
            Parallel.For(0L, Size, i => op(this, i, dt));
            IsUpToDate = false;
        }

        /// <summary>
        /// Applies an operator with extra parameters to every primitive in parallel.
        /// </summary>
        /// <param name="op">operator taking the collection, primitive index, time step and parameters</param>
        /// <param name="dt">time step</param>
        /// <param name="p">operator parameters</param>
        public void ApplyOperator(Action<Parallelepipeds7, long, float, float[]> op, float dt, params float[] p)
        {
            Parallel.For(0L, Size, i => op(this, i, dt, p));
            IsUpToDate = false;
        }


        /// <summary>
        /// Array of fourth points of parallelepipeds.
        /// </summary>
        [JsonIgnore]
        public  Vector3[] U { get; private set; }

        /// <summary>
        /// The setter passes the current Size when converting the flat float array, so Size needs
        /// to be set before U, V or W are assigned this way.
        /// </summary>
        public float[] UArray
        {
            get => U.ToArray(true);
            set => U = SerializeHelper.Vector3FromArray(value, Size);
        }
        
        [JsonIgnore]
        public  Vector3[] V { get; private set; }
        public float[] VArray
        {
            get => V.ToArray(true);
            set => V = SerializeHelper.Vector3FromArray(value, Size);
        }

        [JsonIgnore]
        public Vector3[] W { get; private set; }
        public float[] WArray
        {
            get => W.ToArray(true);
            set => W = SerializeHelper.Vector3FromArray(value, Size);
        }

        /// <summary>
        /// Gets the minimum corner of the bounding box of all parallelepipeds.
        /// u, v, w vectors defines parallelepiped for each primitive.
        /// </summary>
        [JsonIgnore] public override unsafe Vector3 Min
        {
            get
            {
                if (0 == Size) return new Vector3(0);
                // The start value is float.MaxValue in every component, so the first box always
                // replaces it. An empty collection returns the zero vector instead.
                Vector3 v = new Vector3(float.MaxValue);
                fixed (Vector3* p = Positions, pu = U, pv = V, pw = W)
                {
                    for (long i = 0; i < Size; ++i)
                    {
                        // The eight corners are p, p+u, p+v, p+w, p+u+v, p+u+w, p+v+w and p+u+v+w.
                        // Because the edges may point in any direction, all eight are needed for
                        // the extent. For example, p=(0,0,0), u=(1,0,0), v=(0,2,0), w=(0,0,-3)
                        // gives Min (0,0,-3) and Max (1,2,0).
                        Vector3 v1 = *(p + i);
                        Vector3 v2 = v1 + *(pu + i);
                        Vector3 v3 = v1 + *(pv + i);
                        Vector3 v4 = v1 + *(pw + i);
                        Vector3 v5 = v2 + *(pv + i);
                        Vector3 v6 = v2 + *(pw + i);
                        Vector3 v7 = v4 + *(pv + i);
                        Vector3 v8 = v5 + *(pw + i);

                        //get min point for current box.
                        Vector3 minV = Vector3.Min(Vector3.Min(Vector3.Min(v1, v4), Vector3.Min(v2, v6)), Vector3.Min(Vector3.Min(v3, v7), Vector3.Min(v5, v8)));
                        v = Vector3.Min(v, minV);
                    }
                }
                return v;
            }
        }

        /// <summary>
        /// Gets the maximum corner of the bounding box of all parallelepipeds.
        /// u, v, w vectors defines parallelepiped for each primitive.
        /// </summary>
        [JsonIgnore] public override unsafe Vector3 Max
        {
            get
            {
                if (0 == Size) return new Vector3(0);
                // The start value is float.MinValue in every component, so the first box always
                // replaces it. An empty collection returns the zero vector.
                Vector3 v = new Vector3(float.MinValue);
                fixed (Vector3* p = Positions, pu = U, pv = V, pw = W)
                {
                    for (long i = 0; i < Size; ++i)
                    {
                        Vector3 v1 = *(p + i);
                        Vector3 v2 = v1 + *(pu + i);
                        Vector3 v3 = v1 + *(pv + i);
                        Vector3 v4 = v1 + *(pw + i);
                        Vector3 v5 = v2 + *(pv + i);
                        Vector3 v6 = v2 + *(pw + i);
                        Vector3 v7 = v4 + *(pv + i);
                        Vector3 v8 = v5 + *(pw + i);

                        //get max point for current box.
                        Vector3 maxV = Vector3.Max(Vector3.Max(Vector3.Max(v1, v4), Vector3.Max(v2, v6)), Vector3.Max(Vector3.Max(v3, v7), Vector3.Max(v5, v8)));
                        v = Vector3.Max(v, maxV);
                    }
                }
                return v;
            }
        }

        /// <summary>
        /// Gets the geometric center of primitives.
        /// </summary>
        [JsonIgnore]
        public override unsafe Vector3 Center
        {
            get
            {
                Vector3 v = new Vector3(0);
                if (0 == Size) return v;

                fixed (Vector3* p = Positions, pu = U, pv = V, pw = W)
                {
                    for (long i = 0; i < Size; i++)
                    {
                        // A box's centre is p + (u+v+w)/2. The result is the plain mean of box
                        // centres, not weighted by volume. For example, p=(0,0,0) with edges of
                        // length 2 along each axis gives (1,1,1).
                        v += (*(p + i)) + 0.5f * ((*(pu + i)) + (*(pv + i)) + (*(pw + i)));
                    }
                }
                return v / (float)Size;
            }
        }

        /// <summary>
        /// Gets the center of the specified primitive.
        /// </summary>
        /// <param name="idx">Primitive index.</param>
        /// <returns>The primitive's center.</returns>
        public override Vector3 GetPrimitiveCenter(long idx)
        {
            // The centre is the origin corner plus half the edge sum, as in Center.
            return Positions[idx] + 0.5f * (U[idx] + V[idx] + W[idx]);
        }

        /// <summary>
        /// Rotates the points (positions, u, v, w) using a specified rotation matrix and a center point.
        /// </summary>
        /// <param name="m">The rotation matrix.</param>
        /// <param name="c">The center around which the points are rotated.</param>
        public override unsafe void RotateBy(Matrix4x4 m, Vector3 c)
        {
            Vector3* p, pu, pv, pw;
            if (0 == Size) return;
            // Partitioner.Create over longs yields (start, end) index ranges, so each task walks a
            // contiguous slice rather than calling a delegate per element.
            var rangePartitioner = Partitioner.Create(0, Size);
            fixed (Vector3* fixedPos = Positions, fixedU = U, fixedV = V, fixedW = W)
            {
                // Fixed locals cannot be captured by a lambda, so they are copied to ordinary
                // pointers first. Parallel.ForEach returns only when every range is done, so the
                // arrays stay pinned for the whole loop.
                p = fixedPos;
                pu = fixedU;
                pv = fixedV;
                pw = fixedW;
                Parallel.ForEach(rangePartitioner, range =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        // The corner points p, p+u, p+v and p+w are transformed, not the edge
                        // vectors, and the edges are then rebuilt as differences. Any translation
                        // in m therefore moves the position but cancels out of u, v and w. A pure
                        // translation by t shifts p by t and leaves every edge unchanged.
                        Vector3 v = *(p + i) - c;
                        Vector3 v2 = v + *(pu + i);
                        Vector3 v3 = v + *(pv + i);
                        Vector3 v4 = v + *(pw + i);

                        Vector3 tv = Vector3.Transform(v, m);
                        Vector3 tv2 = Vector3.Transform(v2, m);
                        Vector3 tv3 = Vector3.Transform(v3, m);
                        Vector3 tv4 = Vector3.Transform(v4, m);

                        *(p + i) = tv + c;
                        *(pu + i) = tv2 - tv;
                        *(pv + i) = tv3 - tv;
                        *(pw + i) = tv4 - tv;
                    }
                });
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Rotates the point (position, u, v, w) at the specified index using a specified rotation matrix and a center point.
        /// </summary>
        /// <param name="m">The rotation matrix.</param>
        /// <param name="c">The center around which the points are rotated.</param>
        /// <param name="idx">Primitive index.</param>
        public override void RotateBy(Matrix4x4 m, Vector3 c, long idx)
        {
            // This is the single-primitive form of the same corner-based transform, so a
            // translation in m moves only the position.
            Vector3 v = Positions[idx] - c;
            Vector3 v2 = v + U[idx];
            Vector3 v3 = v + V[idx];
            Vector3 v4 = v + W[idx];

            Vector3 tv = Vector3.Transform(v, m);
            Vector3 tv2 = Vector3.Transform(v2, m);
            Vector3 tv3 = Vector3.Transform(v3, m);
            Vector3 tv4 = Vector3.Transform(v4, m);

            Positions[idx] = tv + c;
            U[idx] = tv2 - tv;
            V[idx] = tv3 - tv;
            W[idx] = tv4 - tv;

            IsUpToDate = false;
        }

        /// <summary>
        /// Scales the extends of all primitives by a factor.
        /// </summary>
        /// <param name="s">The scale factor. Must not be 0.</param>
        /// <param name="c">The origin for rescaling.</param>
        public override unsafe void ScaleBy(float s, Vector3 c)
        {
            Vector3* posPtr, pu, pv, pw;
            // An empty collection or a zero factor leaves everything unchanged and does not mark
            // the data stale.
            if (0 == Size || s == 0) return;
            var rangePartitioner = Partitioner.Create(0, Size);
            fixed (Vector3* fixedPos = Positions, fixedU = U, fixedV = V, fixedW = W)
            {
                posPtr = fixedPos;
                pu = fixedU;
                pv = fixedV;
                pw = fixedW;
                Parallel.ForEach(rangePartitioner, range =>
                {
                    // The position moves along its offset from c, and every edge scales by s. For
                    // example, s=2 and c=(0,0,0) turn p=(1,1,1), u=(1,0,0) into p=(2,2,2),
                    // u=(2,0,0).
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        *(posPtr + i) = c + s * (*(posPtr + i) - c);
                        *(pu + i) *= s;
                        *(pv + i) *= s;
                        *(pw + i) *= s;
                    }
                });
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Scales the extends of the primitive at the given index by a factor.
        /// </summary>
        /// <param name="s">The scale factor. Must not be 0.</param>
        /// <param name="c">The origin for rescaling.</param>
        /// <param name="idx">The index of the primitive that will be scaled.</param>
        public override void ScaleBy(float s, Vector3 c, long idx)
        {
            if (s != 0)
            {
                Positions[idx] = c + s * (Positions[idx] - c);
                U[idx] *= s;
                V[idx] *= s;
                W[idx] *= s;
                IsUpToDate = false;
            }
        }

        /// <summary>
        /// Scales the extends of all primitives by a factor.
        /// </summary>
        /// <param name="s">The scale factors. X, Y and Z scales must not be 0. </param>
        /// <param name="c">The origin for rescaling.</param>
        public override unsafe void ScaleBy(Vector3 s, Vector3 c)
        {
            Vector3* posPtr, pu, pv, pw;
            // The guard rejects only vectors whose squared length is at most float.Epsilon. A
            // vector such as (1,0,1) has squared length 2 and is applied, so the per-axis rule in
            // the documentation is left to the caller.
            if (0 == Size || s.LengthSquared() <= float.Epsilon) return;
            var rangePartitioner = Partitioner.Create(0, Size);
            fixed (Vector3* fixedPos = Positions, fixedU = U, fixedV = V, fixedW = W)
            {
                posPtr = fixedPos;
                pu = fixedU;
                pv = fixedV;
                pw = fixedW;
                Parallel.ForEach(rangePartitioner, range =>
                {
                    // Components are multiplied separately, so unequal factors turn right angles
                    // between edges into other angles.
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        *(posPtr + i) = c + s * (*(posPtr + i) - c);
                        *(pu + i) *= s;
                        *(pv + i) *= s;
                        *(pw + i) *= s;
                    }
                });
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Scales the extends of the primitive at the given index by a factor.
        /// </summary>
        /// <param name="s">The scale factors. X, Y and Z scales must not be 0.</param>
        /// <param name="c">The origin for rescaling.</param>
        /// <param name="idx">The index of the primitive that will be scaled.</param>
        public override void ScaleBy(Vector3 s, Vector3 c, long idx)
        {
            // As in the bulk overload, only a near-zero vector as a whole is skipped, and the data
            // is marked stale only when scaling happens.
            if (s.LengthSquared() > float.Epsilon)
            {
                Positions[idx] = c + s * (Positions[idx] - c);
                U[idx] *= s;
                V[idx] *= s;
                W[idx] *= s;
                IsUpToDate = false;
            }
        }

        /// <summary>
        /// Completes the zero vectors b and c: perpendicular to a and to each other, as long as a.
        /// </summary>
        private unsafe void Complete2(Vector3* a, Vector3* b, Vector3* c, bool rnd)
        {
            if (0 == Size) return;

            var v1 = new Vector3(1, 0, 0);
            var v2 = new Vector3(0, 1, 0);
            var v3 = new Vector3(0, 0, 1);

            var rangePartitioner = Partitioner.Create(0, Size);

            Parallel.ForEach(rangePartitioner, range =>
            {

                for (long i = range.Item1; i < range.Item2; i++)
                {
                    // b and c are overwritten whatever they held. The result is b perpendicular to
                    // a, and c = a×b/|a|. Since a and b are perpendicular with |b|=|a|, c has
                    // length |a| and is perpendicular to both.
                    var a0 = *(a + i);
                    // The random branch crosses a with a randomly rotated x axis. Each primitive
                    // gets its own rotation around a.
                    if (rnd)
                    {
                        var az = 2 * (float)Math.PI * RandomGen.NextFloat();
                        var ax = 2 * (float)Math.PI * RandomGen.NextFloat();
                        var ay = 2 * (float)Math.PI * RandomGen.NextFloat();
                        var m = Matrix4x4.CreateFromYawPitchRoll(ax, az, ay);
                        *(b + i) = Vector3.Cross(a0, Vector3.Transform(v1, m));
                    }
                    else
                    {
                        *(b + i) = Vector3.Cross(a0, a0.X * a0.X < a0.Z * a0.Z ? v1 : v3);
                    }
                    *(b + i) = a0.Length() * Vector3.Normalize(*(b + i));
                    *(c + i) = Vector3.Cross(a0, *(b + i)) / a0.Length();
                }
            });

        }

        /// <summary>
        /// Completes U vector (other then in Completeu2 described case) for all primitives of a collection: 
        /// b and c must not be parallel.
        /// Does it by getting perpendicular to the plane defined by directions of Vector3 b and c.
        /// </summary>
        /// <param name="a">A vector of float.</param>
        /// <param name="b">A vector of float.</param>
        /// <param name="c">A vector of float.</param>
        private unsafe void Complete1(Vector3* a, Vector3* b, Vector3* c)
        {
            if (0 == Size) return;
            var rangePartitioner = Partitioner.Create(0, Size);

            Parallel.ForEach(rangePartitioner, range =>
            {
                for (long i = range.Item1; i < range.Item2; i++)
                {
                    // Together s3, s2 and s1 are the x, y and z of b×c, so a becomes perpendicular
                    // to b and c. Its length is |b||c|sinθ, not that of either input. For example,
                    // b=(2,0,0), c=(0,3,0) give a=(0,0,6). Parallel b and c give a zero a.
                    var s1 = (*(b + i)).X*(*(c + i)).Y - (*(b + i)).Y*(*(c + i)).X;
                    var s2 = (*(c + i)).X*(*(b + i)).Z - (*(c + i)).Z*(*(b + i)).X;
                    var s3 = (*(b + i)).Y*(*(c + i)).Z - (*(b + i)).Z*(*(c + i)).Y;
                    *(a + i) = new Vector3(s3, s2, s1);
                }
            });
        }

        /// <summary>
        /// Completes U, V or W vectors keeping them orthogonal to other two.
        /// </summary>
        /// <param name="rnd"></param>
        public unsafe void CompleteUVW(bool rnd)
        {
            if (0 == Size) return;

            // Only primitive 0 is inspected, and its exact-zero pattern decides which case is
            // applied to every primitive. When no vector at index 0 is zero, nothing changes.
            var isUZero = U[0].LengthSquared() == 0;
            var isVZero = V[0].LengthSquared() == 0;
            var isWZero = W[0].LengthSquared() == 0;

            fixed (Vector3* pu = U, pv = V, pw = W)
            {
                // The argument order keeps the cyclic rule: two zeros are rebuilt around the
                // remaining one, and a single zero becomes U=V×W, V=W×U or W=U×V.
                if (isUZero && isVZero) Complete2(pw, pu, pv, rnd);
                else if (isUZero && isWZero) Complete2(pv, pw, pu, rnd);
                else if (isVZero && isWZero) Complete2(pu, pv, pw, rnd);
                else if (isUZero) Complete1(pu, pv, pw);
                else if (isVZero) Complete1(pv, pw, pu);
                else if (isWZero) Complete1(pw, pu, pv);
            }
        }

        /// <summary>
        /// Completes U, V or W vectors keeping them orthogonal to other two.
        /// Keeps new vectors having radii length too.
        /// </summary>
        /// <param name="radii">Array of radii of floating point numbers.</param>
        public unsafe void CompleteUVW(IntPtr radii, bool rnd)
        {
            Vector3* pu, pv, pw;
            if (0 == Size) return;

            var v1 = new Vector3(1, 0, 0);
            var v2 = new Vector3(0, 1, 0);
            var v3 = new Vector3(0, 0, 1);

            var rangePartitioner = Partitioner.Create(0, Size);

            // radii must point to at least Size floats and stay valid for the whole call. This
            // method neither pins nor copies it.
            float* ptrArray = (float*)radii.ToPointer();

            fixed (Vector3* fixedU = U, fixedV = V, fixedW = W)
            {
                pu = fixedU;
                pv = fixedV;
                pw = fixedW;
                Parallel.ForEach(rangePartitioner, range =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        // All three edges are overwritten whatever they held. Each box becomes a
                        // cube with edge equal to its radius, either axis-aligned or randomly
                        // rotated. A radius of 2 gives U=(2,0,0), V=(0,2,0), W=(0,0,2) in the
                        // non-random case.
                        if (rnd)
                        {
                            var az = 2 * (float)Math.PI * RandomGen.NextFloat();
                            var ax = 2 * (float)Math.PI * RandomGen.NextFloat();
                            var ay = 2 * (float)Math.PI * RandomGen.NextFloat();
                            var m = Matrix4x4.CreateFromYawPitchRoll(ax, az, ay);

                            *(pu + i) = *(ptrArray + i) * Vector3.Transform(v1, m);
                            *(pv + i) = *(ptrArray + i) * Vector3.Transform(v2, m);
                            *(pw + i) = *(ptrArray + i) * Vector3.Transform(v3, m);
                        }
                        else
                        {
                            *(pu + i) = *(ptrArray + i) * v1;
                            *(pv + i) = *(ptrArray + i) * v2;
                            *(pw + i) = *(ptrArray + i) * v3;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Rescales parallelepipeds to a give length.
        /// </summary>
        /// <param name="radii"></param>
        public unsafe void RescaleTo(IntPtr radii)
        {
            Vector3* pu, pv, pw;
            if (0 == Size) return;

            var rangePartitioner = Partitioner.Create(0, Size);
            // radii must point to at least Size floats for the whole call. Each edge keeps its
            // direction and takes the given length. A zero edge has no direction, and normalising
            // it gives NaN components.
            float* ptrArray = (float*)radii.ToPointer();

            fixed (Vector3* fixedU = U, fixedV = V, fixedW = W)
            {
                pu = fixedU;
                pv = fixedV;
                pw = fixedW;
                Parallel.ForEach(rangePartitioner, range =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        *(pu + i) = *(ptrArray + i) * Vector3.Normalize(*(pu + i));
                        *(pv + i) = *(ptrArray + i) * Vector3.Normalize(*(pv + i));
                        *(pw + i) = *(ptrArray + i) * Vector3.Normalize(*(pw + i));
                    }
                });
            }
        }

        /// <summary>
        /// Validates consistency of parameters in derived class, shifts download context.
        /// </summary>
        /// <param name="message">return message</param>
        /// <returns>true if parameters are consistent</returns>
        protected override bool Validate(out string message)
        {
            // The base checks run first, and their message is returned unchanged when they fail.
            if (!base.Validate(out message)) return false;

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
            if (W.Length != Size)
            {
                message = "W array size does not match Size.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a formatted string describing the content of the given index of the collection (used mostly for report generator)
        /// </summary>
        /// <param name="index">polygon index</param>
        /// <returns>Formatted string</returns>
        public override string Description(long index)
        {
            // An out-of-range index returns a text instead of throwing, so report generation can
            // continue. Components are rounded to three decimals.
            if (index < 0 || index >= Size)
                return "primitive index out of range";
            return base.Description(index) + $"\nU:\t{System.Math.Round(U[index].X, 3)}, {System.Math.Round(U[index].Y, 3)}, {System.Math.Round(U[index].Z, 3)}" +
                $"\nV:\t{System.Math.Round(V[index].X, 3)}, {System.Math.Round(V[index].Y, 3)}, {System.Math.Round(V[index].Z, 3)}" +
                $"\nW:\t{System.Math.Round(W[index].X, 3)}, {System.Math.Round(W[index].Y, 3)}, {System.Math.Round(W[index].Z, 3)}";
        }
    }
}
