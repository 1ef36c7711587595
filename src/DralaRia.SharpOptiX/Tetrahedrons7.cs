/*
 * Holds a set of tetrahedra and keeps them in step with a native geometry object reached through
 * Dll7. Each tetrahedron is stored as a position, which is its first vertex, plus three edge
 * vectors U, V and W. The context-taking factories register the geometry with a material and store
 * the native handle it returns. Upload expands every tetrahedron into four vertices and four
 * triangles, then sends them with either per-primitive or constant colors. Update resends only the
 * parts named in a mask, and SyncToGpuData reads vertices and colors back and rebuilds positions
 * and edges from them. The transform and operator methods edit the arrays in parallel and clear
 * IsUpToDate, so the next Update pushes the change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DralaRia.SharpOptiX
{
    public class Tetrahedrons7 : Geometry7PointSet
    {
        /// <summary>
        /// Only pointers to this array, bufferSizes and the count are passed to
        /// ApiSetupTrianglesGeometry, so both arrays must hold at least bufferCount entries,
        /// matched by position.
        /// </summary>
        private static readonly uint[] bufferTypes = new uint[] { 1, 0, 2 };
        private static readonly uint[] bufferSizes = new uint[] { 12, 12, 12 }; // { 3 * 4, 3 * 4, 3 * 4 }
        private const uint bufferCount = 3;
        /// <summary>
        /// Covers only Positions, Colors and VertexIdx; U, V and W have no native buffer of their
        /// own because they are folded into the uploaded vertices.
        /// </summary>
        private static readonly Dictionary<Buffers, GeometryBufferIndex> bufferIndexMap = new Dictionary<Buffers, GeometryBufferIndex>
        {
            { Buffers.Positions, GeometryBufferIndex.Positions},
            { Buffers.Colors, GeometryBufferIndex.Colors},
            { Buffers.VertexIdx, GeometryBufferIndex.Indices},
        };

        /// <summary>
        /// Uses the dictionary indexer, so any Buffers value missing from bufferIndexMap, U, V and
        /// W included, throws KeyNotFoundException.
        /// </summary>
        public override GeometryBufferIndex BufferIndex(Buffers b)
        {
            return bufferIndexMap[b];
        }

        /// <summary>
        /// Each context-taking factory goes through the protected constructor, which registers the
        /// geometry immediately and throws if the material is missing or native setup fails.
        /// </summary>
        public static Tetrahedrons7 Create(uint context, string name, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new Tetrahedrons7(context, name, material, materials, textures);
        }

        /// <summary>
        /// Resize(1) allocates the per-primitive arrays and the derived buffers for a single
        /// tetrahedron: 4 vertices and 12 indices.
        /// </summary>
        public static Tetrahedrons7 CreateOne(uint context, string name, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            Tetrahedrons7 G = new Tetrahedrons7(context, name, material, materials, textures);
            G.Resize(1);
            return G;
        }

        /// <summary>
        /// nPrimitives is widened to long for Resize; the arrays for U, V, W, Vertices and Indexes
        /// are all allocated from it.
        /// </summary>
        public static Tetrahedrons7 CreateN(uint context, string name, string material, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            Tetrahedrons7 G = new Tetrahedrons7(context, name, material, materials, textures);
            G.Resize(nPrimitives);
            return G;
        }

        #region Compute

        /// <summary>
        /// Returns false without doing anything when Context is already nonzero, so a geometry is
        /// bound to at most one context. Context is set before the material lookup, so a throw
        /// still leaves it set. On success, Handle holds the positive value returned by the native
        /// call.
        /// </summary>
        public override bool Register(uint context, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            if (Context != 0) return false;
            Context = context;
            // The material is looked up by the name given at construction; its Material7 value is
            // cast to uint and passed as the material id.
            if (!materials.TryGetValue(Material, out Material7 mat))
            {
                throw new ApplicationException(String.Format("Material {0} not found.", Material));
            }

            StringBuilder log = new StringBuilder(8192);

            unsafe
            {
                // Pins the static arrays so the native call receives stable addresses; they stay
                // pinned only for the duration of this block.
                fixed (uint* btp = bufferTypes,
                        bsp = bufferSizes)
                {
                    int handle = Dll7.ApiSetupTrianglesGeometry(context,
                            (uint)GeometryType.Tetrahedrons,
                            0,
                            btp,
                            bsp,
                            bufferCount,    // buffer count
                            (uint)mat,
                            null);
                    // Any handle that is zero or negative counts as failure and throws, so a
                    // returned object always has a positive Handle.
                    if (handle > 0)
                    {
                        Handle = (uint)handle;
                    }
                    else
                    {
                        string message = "Tetrahedrons construction failed.";
                        if (log.Length > 1) message += Environment.NewLine + log.ToString();
                        throw new ApplicationException(message);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Passes size 0 to the base class, so the geometry has no primitives until Resize is
        /// called; CreateOne and CreateN do that.
        /// </summary>
        protected Tetrahedrons7(uint context, string name, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures) : base(name, 0, material)
        {
            Type = GeometryType.Tetrahedrons;
            Register(context, materials, textures);
        }

        #endregion

        #region Init

        /// <summary>
        /// Used when deserializing: it allocates Vertices and Indexes for the serialized size but
        /// does not register with a context.
        /// </summary>
        [JsonConstructor]
        public Tetrahedrons7(string name, long size, string material) : base(name, size, material)
        {
            Type = GeometryType.Tetrahedrons;
            InitInternalBuffers(size);
        }

        public static Tetrahedrons7 Create(string name)
        {
            return new Tetrahedrons7(name);
        }

        /// <summary>
        /// Allocates neither the per-primitive arrays nor the derived buffers; Resize must run
        /// before Upload or the transforms can index into them.
        /// </summary>
        protected Tetrahedrons7(string name) : base(name)
        {
            Type = GeometryType.Tetrahedrons;
        }

        /// <summary>
        /// Vertices and Indexes are derived from Positions and U, V, W at upload time, so they are
        /// excluded from JSON.
        /// </summary>
        [JsonIgnore]
        private Vector3[] Vertices { get; set; }
        [JsonIgnore]
        private uint[] Indexes { get; set; }

        /// <summary>
        /// Each tetrahedron needs 4 vertices and 4 triangles of 3 indices. For size 2 this gives 8
        /// vertices and 24 indices.
        /// </summary>
        private void InitInternalBuffers(long size)
        {
            Vertices = new Vector3[4 * size];
            Indexes = new uint[12 * size];
        }

        /// <summary>
        /// Replaces U, V and W with new arrays of the new size, so all existing edge vectors become
        /// zero; call CompleteUVW or set them again afterwards.
        /// </summary>
        public override void Resize(long size)
        {
            base.Resize(size);
            U = new Vector3[size];
            V = new Vector3[size];
            W = new Vector3[size];
            InitInternalBuffers(size);
        }

        #endregion

        #region Upload

        /// <summary>
        /// Returns false without touching the native side when the geometry is not initialized.
        /// With Size 0, nothing is sent, success stays true, and the geometry is still marked
        /// uploaded.
        /// </summary>
        public override bool Upload()
        {
            if (!IsInitialized) return false;
            bool success = true;
            if (Size > 0)
            {
                // Splits 0..Size into ranges so each worker fills a contiguous block; every i
                // writes only its own 4 vertices and 12 indices, so the workers never overlap.
                var pParams = Partitioner.Create(0, Size);
                unsafe
                {
                    fixed (Vector3* pPos = Positions,
                            pU = U,
                            pV = V,
                            pW = W,
                            pVtx = Vertices)
                    fixed (uint* pIdx = Indexes)
                    {
                        // A fixed local cannot be used inside a lambda in C#, so each pinned
                        // pointer is copied into an ordinary local that the Parallel.ForEach body
                        // can capture.
                        uint* idx = pIdx;
                        Vector3* pos = pPos;
                        Vector3* u = pU;
                        Vector3* v = pV;
                        Vector3* w = pW;
                        Vector3* vtx = pVtx;
                        Parallel.ForEach(pParams, (range) =>
                        {
                            for (long i = range.Item1; i < range.Item2; ++i)
                            {
                                // Vertex j is the position and j+1..j+3 are the tip of each edge.
                                // For i = 1, j = 4 and the vertices are pos, pos+u, pos+v, pos+w.
                                long j = 4 * i;
                                var p0 = pos[i];
                                vtx[j + 0] = p0;
                                vtx[j + 1] = p0 + u[i];
                                vtx[j + 2] = p0 + v[i];
                                vtx[j + 3] = p0 + w[i];
                                // The four faces are (0,1,2), (0,3,1), (0,3,2) and (1,2,3), offset
                                // by j. For i = 1, l = 12 and indices 12..23 become 4,5,6, 4,7,5,
                                // 4,7,6, 5,6,7.
                                long l = 12 * i;
                                idx[l + 0] = (uint)(j + 0);
                                idx[l + 1] = (uint)(j + 1);
                                idx[l + 2] = (uint)(j + 2);
                                idx[l + 3] = (uint)(j + 0);
                                idx[l + 4] = (uint)(j + 3);
                                idx[l + 5] = (uint)(j + 1);
                                idx[l + 6] = (uint)(j + 0);
                                idx[l + 7] = (uint)(j + 3);
                                idx[l + 8] = (uint)(j + 2);
                                idx[l + 9] = (uint)(j + 1);
                                idx[l + 10] = (uint)(j + 2);
                                idx[l + 11] = (uint)(j + 3);
                            }
                        });
                    }
                }

                StringBuilder log = new StringBuilder(256);

                unsafe
                {
                    fixed (Vector3* vtx = Vertices)
                    fixed (uint* idx = Indexes)
                    {
                        // Indexes is reinterpreted as triples, so the triangle count is
                        // Indexes.Length / 3, which is 4 per tetrahedron.
                        success = Dll7.ApiUploadGeometryMeshFaces(Context, Handle, vtx, (uint)Vertices.Length, (UIntVector3*)idx, (uint)Indexes.Length / 3, log) == 1;
                    }
                }

                // Colors are per tetrahedron (Size entries), not per vertex. The constant-color
                // path sends one Vector3 instead of the array.
                if (IsConstantColor)
                {
                    success &= Dll7.ApiSetupConstColor(Context, Handle, ConstantColor) == 1;
                }
                else
                {
                    unsafe
                    {
                        fixed (Vector3* col = Colors)
                        {
                            void*[] p_in = { col };
                            uint[] elements = { (uint)GeometryBufferIndex.Colors };
                            fixed (uint* e = elements)
                            fixed (void** p = p_in)
                                success &= Dll7.ApiUploadGeometryBuffers(Context, Handle, (uint)Size, e, p, (uint)elements.Length, log) == 1;
                        }
                    }
                    // After per-primitive colors are uploaded, a constant color of (-1,-1,-1) is
                    // sent; this is the value this class pairs with the per-primitive color path.
                    success &= Dll7.ApiSetupConstColor(Context, Handle, new Vector3(-1)) == 1;
                }
            }
            IsUploaded = success;
            IsUpToDate = IsUploaded;
            return IsUploaded;
        }

        #endregion

        #region Update

        /// <summary>
        /// Falls back to a full Upload when nothing has been uploaded yet. Otherwise the mask, read
        /// as Buffers flags, selects what is resent. IsUploaded is left unchanged; only IsUpToDate
        /// reflects this call.
        /// </summary>
        public override bool Update(uint mask, bool updateAccel)
        {
            if (!IsUploaded) return Upload();
            bool success = true;
            if (Size > 0)
            {
                Buffers bufferMask = (Buffers)mask;
                StringBuilder log = new StringBuilder(256);
                // A change to either the positions or any edge vector moves vertices, so all four
                // vertices of every tetrahedron are rebuilt. Indexes depend only on the primitive
                // count and are not recomputed.
                if (bufferMask.HasAnyFlag(Buffers.Positions | Buffers.U | Buffers.V | Buffers.W))
                {
                    var pParams = Partitioner.Create(0, Size);
                    unsafe
                    {
                        fixed (Vector3* pPos = Positions,
                                pU = U,
                                pV = V,
                                pW = W,
                                pVtx = Vertices)
                        {
                            Vector3* pos = pPos;
                            Vector3* u = pU;
                            Vector3* v = pV;
                            Vector3* w = pW;
                            Vector3* vtx = pVtx;
                            Parallel.ForEach(pParams, (range) =>
                            {
                                for (long i = range.Item1; i < range.Item2; ++i)
                                {
                                    long j = 4 * i;
                                    var p0 = pos[i];
                                    vtx[j + 0] = p0;
                                    vtx[j + 1] = p0 + u[i];
                                    vtx[j + 2] = p0 + v[i];
                                    vtx[j + 3] = p0 + w[i];
                                }
                            });
                        }
                    }
                }

                unsafe
                {
                    fixed (Vector3* vtx = Vertices)
                    fixed (uint* idx = Indexes)
                    {
                        // A count of 0 is passed for whichever part was not flagged, so one native
                        // call can send vertices only, indices only, both or neither.
                        uint numVertices = bufferMask.HasAnyFlag(Buffers.Positions | Buffers.U | Buffers.V | Buffers.W) ? (uint)Vertices.Length : 0;
                        uint numIndices = bufferMask.HasFlag(Buffers.VertexIdx) ? (uint)Indexes.Length / 3 : 0;
                        success = Dll7.ApiUploadGeometryMeshFaces(Context, Handle, vtx, numVertices, (UIntVector3*)idx, numIndices, log) == 1;
                    }
                }

                // Colors are resent only when the Colors flag is set, using the same constant or
                // per-primitive paths as Upload.
                if (bufferMask.HasAnyFlag(Buffers.Colors))
                {
                    if (IsConstantColor)
                    {
                        success &= Dll7.ApiSetupConstColor(Context, Handle, ConstantColor) == 1;
                    }
                    else
                    {
                        unsafe
                        {
                            fixed (Vector3* col = Colors)
                            {
                                void*[] p_in = { col };
                                uint[] elements = { (uint)GeometryBufferIndex.Colors };
                                fixed (uint* e = elements)
                                fixed (void** p = p_in)
                                    success &= Dll7.ApiUploadGeometryBuffers(Context, Handle, (uint)Size, e, p, (uint)elements.Length, log) == 1;
                            }
                        }
                        success &= Dll7.ApiSetupConstColor(Context, Handle, new Vector3(-1)) == 1;
                    }
                }
            }
            IsUpToDate = success;
            return IsUpToDate;
        }

        #endregion

        #region Sync

        /// <summary>
        /// Returns true at once when nothing has been uploaded, since there is no native data to
        /// read. GpuDataModified says which native buffers changed and is cleared at the end
        /// whether or not the downloads succeed.
        /// </summary>
        public override bool SyncToGpuData()
        {
            if (!IsUploaded) return true;
            Buffers modified = (Buffers)GpuDataModified;
            StringBuilder log = new StringBuilder(256);
            bool success = true;
            if (modified.HasAnyFlag(Buffers.Positions | Buffers.U | Buffers.V | Buffers.W))
            {
                unsafe
                {
                    fixed (Vector3* pPos = Positions,
                                pU = U,
                                pV = V,
                                pW = W,
                                pVtx = Vertices)
                    {
                        Vector3* pos = pPos;
                        Vector3* u = pU;
                        Vector3* v = pV;
                        Vector3* w = pW;
                        Vector3* vtx = pVtx;
                        // Reads all 4 × Size vertices into Vertices, then recovers each
                        // tetrahedron's data from its own four vertices.
                        success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Vertices.Length, (uint)GeometryBufferIndex.Positions, vtx, log) == 1;
                        var rangePartitioner = Partitioner.Create(0, Size);
                        Parallel.ForEach(rangePartitioner, (range) =>
                        {
                            for (long i = range.Item1; i < range.Item2; ++i)
                            {
                                // This reverses the expansion in Upload. With vertices (1,0,0),
                                // (2,0,0), (1,3,0) and (1,0,5), the position is (1,0,0), U is
                                // (1,0,0), V is (0,3,0) and W is (0,0,5).
                                long j = 4 * i;
                                var v0 = vtx[j];
                                pos[i] = v0;
                                u[i] = vtx[j + 1] - v0;
                                v[i] = vtx[j + 2] - v0;
                                w[i] = vtx[j + 3] - v0;
                            }
                        });
                    }
                }
            }
            if (modified.HasFlag(Buffers.Colors))
            {
                unsafe
                {
                    fixed (Vector3* col = Colors)
                    {
                        // Downloads one color per tetrahedron straight into Colors.
                        success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.Colors, col, log) == 1;
                    }
                }

            }
            GpuDataModified = 0;
            return success;
        }

        #endregion

        #region Unsafe

        /// <summary>
        /// U, V and W are exposed as pinned arrays of float triples, with shape {3, count}. Any
        /// other kind goes to the base class. Each GCHandle stays pinned until the caller frees it.
        /// </summary>
        protected override GCBuffer PinDataInternal(Buffers kind)
        {
            switch (kind)
            {
                case Buffers.U:
                    return new GCBuffer
                    {
                        BufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(U, System.Runtime.InteropServices.GCHandleType.Pinned),
                        Shape = new uint[] { 3, (uint)U.Length },
                        Type = DataType.FloatType
                    };
                case Buffers.V:
                    return new GCBuffer
                    {
                        BufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(V, System.Runtime.InteropServices.GCHandleType.Pinned),
                        Shape = new uint[] { 3, (uint)V.Length },
                        Type = DataType.FloatType
                    };
                case Buffers.W:
                    return new GCBuffer
                    {
                        BufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(W, System.Runtime.InteropServices.GCHandleType.Pinned),
                        Shape = new uint[] { 3, (uint)W.Length },
                        Type = DataType.FloatType
                    };
                default:
                    return base.PinDataInternal(kind);
            }
        }

        #endregion

        #region Operators

        /// <summary>
        /// Calls op once for every index from 0 to Size - 1, in parallel and in no fixed order, so
        /// op must tolerate concurrent calls on different indices. IsUpToDate is cleared afterwards
        /// so the next Update resends the data.
        /// </summary>
        public void ApplyOperator(Action<Tetrahedrons7, long, float> op, float dt)
        {
            Parallel.For(0, Size, (i) =>
            {
                op(this, i, dt);
            });
            IsUpToDate = false;
        }

        /// <summary>
        /// The same params array p is passed to every call, so op should not write to it.
        /// </summary>
        public void ApplyOperator(Action<Tetrahedrons7, long, float, float[]> op, float dt, params float[] p)
        {
            Parallel.For(0, Size, (i) =>
            {
                op(this, i, dt, p);
            });
            IsUpToDate = false;
        }

        #endregion

        #region Properties

        [JsonIgnore]
        public Vector3[] U { get; private set; }
        /// <summary>
        /// The flat float form is the serialized form of U. The setter builds the Vector3 array
        /// using the current Size.
        /// </summary>
        public float[] UArray
        {
            get => U.ToArray(true);
            set => U = value.Vector3FromArray(Size);
        }
        [JsonIgnore]
        public Vector3[] V { get; private set; }
        public float[] VArray
        {
            get => V.ToArray(true);
            set => V = value.Vector3FromArray(Size);
        }
        [JsonIgnore]
        public Vector3[] W { get; private set; }
        public float[] WArray
        {
            get => W.ToArray(true);
            set => W = value.Vector3FromArray(Size);
        }
        /// <summary>
        /// Covers all four vertices of every tetrahedron, not only the positions. For position
        /// (0,0,0) with U = (-1,0,0), V = (0,2,0) and W = (0,0,3), the result is (-1,0,0). An empty
        /// set returns the zero vector.
        /// </summary>
        [JsonIgnore]
        public override Vector3 Min
        {
            get
            {
                if (Size == 0) return new Vector3(0);
                Vector3 min = new Vector3(float.MaxValue);
                unsafe
                {
                    fixed (Vector3* pos = Positions,
                                uu = U,
                                vv = V,
                                ww = W)
                    {
                        for (long i = 0; i < Size; i++)
                        {
                            var p0 = pos[i];
                            var p1 = p0 + uu[i];
                            var p2 = p0 + vv[i];
                            var p3 = p0 + ww[i];
                            min = Vector3.Min(min, Vector3.Min(Vector3.Min(p0, p1), Vector3.Min(p2, p3)));
                        }
                    }
                }
                return min;
            }
        }
        /// <summary>
        /// Mirrors Min over the same four vertices. For the example given for Min, the result is
        /// (0,2,3).
        /// </summary>
        [JsonIgnore]
        public override Vector3 Max
        {
            get
            {
                if (Size == 0) return new Vector3(0);
                Vector3 max = new Vector3(float.MinValue);
                unsafe
                {
                    fixed (Vector3* pos = Positions,
                                uu = U,
                                vv = V,
                                ww = W)
                    {
                        for (long i = 0; i < Size; i++)
                        {
                            var p0 = pos[i];
                            var p1 = p0 + uu[i];
                            var p2 = p0 + vv[i];
                            var p3 = p0 + ww[i];
                            max = Vector3.Max(max, Vector3.Max(Vector3.Max(p0, p1), Vector3.Max(p2, p3)));
                        }
                    }
                }
                return max;
            }
        }
        /// <summary>
        /// Averages the centroid of each tetrahedron, which is (4·pos + u + v + w) / 4 = pos +
        /// 0.25·(u + v + w). For pos 0 and edges (4,0,0), (0,4,0), (0,0,4), the centroid is
        /// (1,1,1).
        /// </summary>
        [JsonIgnore]
        public override Vector3 Center
        {
            get
            {
                Vector3 c = new Vector3(0);
                if (Size == 0) return c;
                unsafe
                {
                    fixed (Vector3* pos = Positions,
                                uu = U,
                                vv = V,
                                ww = W)
                    {
                        for (long i = 0; i < Size; i++)
                        {
                            c += pos[i] + 0.25f * (uu[i] + vv[i] + ww[i]);
                        }
                    }
                }
                return c / Size;
            }
        }

        #endregion

        /// <summary>
        /// Uses the same centroid formula as Center, for a single tetrahedron; idx is not
        /// range-checked here.
        /// </summary>
        public override Vector3 GetPrimitiveCenter(long idx)
        {
            return Positions[idx] + 0.25f * (U[idx] + V[idx] + W[idx]);
        }

        #region Transform

        #region Iterative

        /// <summary>
        /// Rotates all four vertices about c and then takes differences again. Because of that, any
        /// translation in m moves the position but cancels out of U, V and W.
        /// </summary>
        public override void RotateBy(Matrix4x4 m, Vector3 c)
        {
            if (Size == 0) return;
            var pParams = Partitioner.Create(0, Size);
            unsafe
            {
                fixed (Vector3* pPos = Positions,
                            pU = U,
                            pV = V,
                            pW = W)
                {
                    Vector3* pos = pPos;
                    Vector3* u = pU;
                    Vector3* v = pV;
                    Vector3* w = pW;
                    Parallel.ForEach(pParams, (range) =>
                    {
                        for (long i = range.Item1; i < range.Item2; ++i)
                        {
                            var p0 = pos[i] - c;
                            var p1 = p0 + u[i];
                            var p2 = p0 + v[i];
                            var p3 = p0 + w[i];
                            var pp0 = Vector3.Transform(p0, m);
                            var pp1 = Vector3.Transform(p1, m);
                            var pp2 = Vector3.Transform(p2, m);
                            var pp3 = Vector3.Transform(p3, m);
                            pos[i] = pp0 + c;
                            u[i] = pp1 - pp0;
                            v[i] = pp2 - pp0;
                            w[i] = pp3 - pp0;
                        }
                    });
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Single-tetrahedron form of the rotation above; it marks the whole geometry as out of
        /// date.
        /// </summary>
        public override void RotateBy(Matrix4x4 m, Vector3 c, long idx)
        {
            var p0 = Positions[idx] - c;
            var p1 = p0 + U[idx];
            var p2 = p0 + V[idx];
            var p3 = p0 + W[idx];
            var pp0 = Vector3.Transform(p0, m);
            var pp1 = Vector3.Transform(p1, m);
            var pp2 = Vector3.Transform(p2, m);
            var pp3 = Vector3.Transform(p3, m);
            Positions[idx] = pp0 + c;
            U[idx] = pp1 - pp0;
            V[idx] = pp2 - pp0;
            W[idx] = pp3 - pp0;
            IsUpToDate = false;
        }

        /// <summary>
        /// s = 0 is ignored rather than collapsing every tetrahedron to the point c. Negative s is
        /// applied as given. With c = 0 and s = 2, the position (1,0,0) becomes (2,0,0) and every
        /// edge doubles.
        /// </summary>
        public override void ScaleBy(float s, Vector3 c)
        {
            if (Size == 0 || s == 0) return;
            var pParams = Partitioner.Create(0, Size);
            unsafe
            {
                fixed (Vector3* pPos = Positions,
                            pU = U,
                            pV = V,
                            pW = W)
                {
                    Vector3* posPtr = pPos;
                    Vector3* u = pU;
                    Vector3* v = pV;
                    Vector3* w = pW;
                    Parallel.ForEach(pParams, (range) =>
                    {
                        for (long i = range.Item1; i < range.Item2; ++i)
                        {
                            posPtr[i] = c + s * (posPtr[i] - c);
                            u[i] *= s;
                            v[i] *= s;
                            w[i] *= s;

                        }
                    });
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Like the set-wide version, a zero factor leaves the tetrahedron and IsUpToDate
        /// untouched.
        /// </summary>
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
        /// Scales each axis separately. It is skipped only when the whole vector is near zero, so a
        /// single zero component still flattens every tetrahedron along that axis.
        /// </summary>
        public override void ScaleBy(Vector3 s, Vector3 c)
        {
            if (Size == 0 || s.LengthSquared() <= Single.Epsilon) return;
            var pParams = Partitioner.Create(0, Size);
            unsafe
            {
                fixed (Vector3* pPos = Positions,
                            pU = U,
                            pV = V,
                            pW = W)
                {
                    Vector3* posPtr = pPos;
                    Vector3* u = pU;
                    Vector3* v = pV;
                    Vector3* w = pW;
                    Parallel.ForEach(pParams, (range) =>
                    {
                        for (long i = range.Item1; i < range.Item2; ++i)
                        {
                            posPtr[i] = c + s * (posPtr[i] - c);
                            u[i] *= s;
                            v[i] *= s;
                            w[i] *= s;
                        }
                    });
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Uses the same near-zero test as the set-wide per-axis scale, applied to one tetrahedron.
        /// </summary>
        public override void ScaleBy(Vector3 s, Vector3 c, long idx)
        {
            if (s.LengthSquared() > Single.Epsilon)
            {
                Positions[idx] = c + s * (Positions[idx] - c);
                U[idx] *= s;
                V[idx] *= s;
                W[idx] *= s;
                IsUpToDate = false;
            }
        }

        #endregion

        #region RandomUVW

        /// <summary>
        /// Builds a regular tetrahedron with edge length 2 from the points (±1,0,-wz) and
        /// (0,±1,wz), where wz = 1/√2. p1, p2 and p3 are the unit edges from apex p4, so any two of
        /// them meet at 60 degrees. With rnd, each tetrahedron gets those edges under its own
        /// random yaw, pitch and roll.
        /// </summary>
        private unsafe void Complete2(Vector3* a, Vector3* b, Vector3* c, bool rnd)
        {
            if (Size == 0) return;
            float wz = 1 / (float)Math.Sqrt(2);
            Vector3 p4 = new Vector3(-1, 0, -wz);
            Vector3 p1 = Vector3.Normalize(new Vector3(1, 0, -wz) - p4);
            Vector3 p2 = Vector3.Normalize(new Vector3(0, 1, wz) - p4);
            Vector3 p3 = Vector3.Normalize(new Vector3(0, -1, wz) - p4);
            var pParams = Partitioner.Create(0, Size);
            Parallel.ForEach(pParams, (range) =>
            {
                if (rnd)
                {
                    for (long i = range.Item1; i < range.Item2; ++i)
                    {
                        var angle1 = (float)(2 * Math.PI * RandomGen.NextFloat());
                        var angle2 = (float)(2 * Math.PI * RandomGen.NextFloat());
                        var angle3 = (float)(2 * Math.PI * RandomGen.NextFloat());
                        var r = Matrix4x4.CreateFromYawPitchRoll(angle2, angle1, angle3);
                        a[i] = Vector3.Transform(p1, r);
                        b[i] = Vector3.Transform(p2, r);
                        c[i] = Vector3.Transform(p3, r);
                    }
                }
                else
                {
                    for (long i = range.Item1; i < range.Item2; ++i)
                    {
                        a[i] = p1;
                        b[i] = p2;
                        c[i] = p3;
                    }
                }
            });
        }

        /// <summary>
        /// Keeps a as given and writes b and c with the same length as a, directed from a frame
        /// built on a. The cross product with the z axis is replaced by one with the y axis when a
        /// lies within about 18 degrees of z. A zero vector in a produces NaN in b and c.
        /// </summary>
        private unsafe void Complete1(Vector3* a, Vector3* b, Vector3* c) // set a and compute b, c
        {
            if (Size == 0) return;
            var pParams = Partitioner.Create(0, Size);
            Parallel.ForEach(pParams, (range) =>
            {
                for (long i = range.Item1; i < range.Item2; ++i)
                {
                    var a1 = a[i];
                    var vn = Vector3.Normalize(a1);
                    var wn = Vector3.Cross(vn, new Vector3(0, 0, 1));
                    if (wn.LengthSquared() < 0.1)
                        wn = Vector3.Cross(vn, new Vector3(0, 1, 0));
                    else
                        wn = Vector3.Normalize(wn);
                    var un = Vector3.Cross(vn, wn);
                    var ao3 = Vector3.Normalize(a1 * 2 / 3);
                    b[i] = a1.Length() * Vector3.Normalize(un - ao3);
                    c[i] = a1.Length() * Vector3.Normalize(Vector3.Cross(un, wn) - ao3);
                }
            });
        }

        /// <summary>
        /// Decides which arrays are empty from element 0 alone and applies that choice to every
        /// tetrahedron. With two empty arrays, the remaining one is the source. With only one empty
        /// array, a non-empty array is the source and the other two are rewritten; for example, an
        /// empty U uses V and overwrites both W and U. rnd is not read.
        /// </summary>
        public void CompleteUVW(bool rnd)
        {
            if (Size == 0) return;
            bool setu = U[0].LengthSquared() == 0;
            bool setv = V[0].LengthSquared() == 0;
            bool setw = W[0].LengthSquared() == 0;
            unsafe
            {
                fixed (Vector3* uptr = U,
                        vptr = V,
                        wptr = W)
                {
                    if (setu && setv) Complete1(wptr, uptr, vptr);
                    else if (setu && setw) Complete1(vptr, uptr, wptr);
                    else if (setv && setw) Complete1(uptr, vptr, wptr);
                    else if (setu) Complete1(vptr, wptr, uptr);
                    else if (setv) Complete1(uptr, wptr, vptr);
                    else if (setw) Complete1(uptr, vptr, wptr);
                }
            }
        }

        /// <summary>
        /// radii must point to at least Size floats. Each tetrahedron gets the regular reference
        /// edges scaled by its own radius, optionally with a random rotation, so a radius of 2
        /// gives a regular tetrahedron with edge length 2.
        /// </summary>
        public void CompleteUVW(IntPtr radii, bool rnd)
        {
            if (Size == 0) return;
            var wz = 1 / (float)Math.Sqrt(2);
            var p4 = new Vector3(-1, 0, -wz);
            var p1 = Vector3.Normalize(new Vector3(1, 0, -wz) - p4);
            var p2 = Vector3.Normalize(new Vector3(0, 1, wz) - p4);
            var p3 = Vector3.Normalize(new Vector3(0, -1, wz) - p4);

            var pParams = Partitioner.Create(0, Size);
            unsafe
            {
                float* rd = (float*)radii.ToPointer();
                fixed (Vector3* pU = U,
                        pV = V,
                        pW = W)
                {
                    Vector3* uptr = pU;
                    Vector3* vptr = pV;
                    Vector3* wptr = pW;
                    Parallel.ForEach(pParams, (range) =>
                    {
                        if (rnd)
                            for (long i = range.Item1; i < range.Item2; ++i)
                            {
                                var alpha1 = (float)(2 * Math.PI * RandomGen.NextFloat());
                                var alpha2 = (float)(2 * Math.PI * RandomGen.NextFloat());
                                var alpha3 = (float)(2 * Math.PI * RandomGen.NextFloat());
                                var r = Matrix4x4.CreateFromYawPitchRoll(alpha2, alpha1, alpha3);
                                uptr[i] = rd[i] * Vector3.Transform(p1, r);
                                vptr[i] = rd[i] * Vector3.Transform(p2, r);
                                wptr[i] = rd[i] * Vector3.Transform(p3, r);
                            }
                        else
                            for (long i = range.Item1; i < range.Item2; ++i)
                            {
                                uptr[i] = rd[i] * p1;
                                vptr[i] = rd[i] * p2;
                                wptr[i] = rd[i] * p3;
                            }
                    });
                }
            }
        }
        #endregion

        /// <summary>
        /// Keeps each edge's direction and sets its length to the tetrahedron's radius; radii must
        /// point to at least Size floats. A zero edge normalizes to NaN. IsUpToDate is not cleared
        /// here.
        /// </summary>
        public unsafe void RescaleTo(IntPtr radii)
        {
            if (Size == 0) return;
            var pParams = Partitioner.Create(0, Size);
            unsafe
            {
                float* rd = (float*)radii.ToPointer();
                fixed (Vector3* pU = U,
                        pV = V,
                        pW = W)
                {
                    Vector3* uptr = pU;
                    Vector3* vptr = pV;
                    Vector3* wptr = pW;
                    Parallel.ForEach(pParams, (range) =>
                    {
                        for (long i = range.Item1; i < range.Item2; ++i)
                        {
                            uptr[i] = rd[i] * Vector3.Normalize(uptr[i]);
                            vptr[i] = rd[i] * Vector3.Normalize(vptr[i]);
                            wptr[i] = rd[i] * Vector3.Normalize(wptr[i]);
                        }
                    });
                }
            }
        }
        #endregion

        #region ToString Validate Clone

        /// <summary>
        /// After the base checks, U, V and W must each hold Size entries, Vertices 4 × Size and
        /// Indexes 12 × Size. Each failure sets a message and returns false.
        /// </summary>
        protected override bool Validate(out string message)
        {
            if (!base.Validate(out message)) return false;
            if (U == null || V == null || W == null)
            {
                message = "Vector array(s) not initialized.";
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

            if (W.Length != Size)
            {
                message = "W array size does not match Size.";
                return false;
            }

            if (Vertices.Length != 4 * Size)
            {
                message = "Vertices array size does not match Size.";
                return false;
            }

            if (Indexes.Length != 12 * Size)
            {
                message = "Indexes array size does not match Size.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds U, V and W rounded to three decimals to the base description. An index outside
        /// 0..Size-1 returns a fixed message instead of throwing.
        /// </summary>
        public override string Description(long index)
        {
            if (index >= 0 && index < Size)
            {
                var sb = new StringBuilder(base.Description(index));
                sb.AppendFormat("\nU:\t{0}, {1}, {2}\nV:\t{3}, {4}, {5}\nW:\t{6}, {7}, {8}", Math.Round(U[index].X, 3), Math.Round(U[index].Y, 3), Math.Round(U[index].Z, 3), Math.Round(V[index].X, 3), Math.Round(V[index].Y, 3), Math.Round(V[index].Z, 3), Math.Round(W[index].X, 3), Math.Round(W[index].Y, 3), Math.Round(W[index].Z, 3));
                return sb.ToString();
            }
            return "primitive index out of range";
        }

        #endregion
    }
}
