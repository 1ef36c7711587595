using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using System.Text;
using System.Runtime.InteropServices;
using System.Numerics;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Parallelepipeds geometry provided by extending the OptiX custom primitives.
    /// </summary>
    
    public class ParallelepipedsConstSize7 : Geometry7PointSet
    {
        /// <summary>
        /// Number of GPU upload buffers.
        /// </summary>
        private const uint bufferCount = 5u;

        /// <summary>
        /// Helper map for fixed allocation of the GPU buffer types and sizes in the <see cref="bufferSizes"/> and <see cref="bufferTypes"/> arrays.
        /// </summary>
        private static readonly System.UInt32[] bufferTypes = { 0u, 2u, 3u, 4u, 1u };

        /// <summary>
        /// Helper map of the GPU buffer element sizes corresponding to the <see cref="bufferTypes"/> mapping.
        /// </summary>
        private static readonly System.UInt32[] bufferSizes = { 12u, 12u, 12u, 12u, 12u };

        /// <summary>
        /// Helper dictionary for easy mapping from class <see cref="Buffers"/> to unified <see cref="GeometryBufferIndex"/> calls.
        /// </summary>
        private static readonly Dictionary<Buffers, GeometryBufferIndex> bufferIndexMap = new Dictionary<Buffers, GeometryBufferIndex>()
        {
            { Buffers.Positions, GeometryBufferIndex.Positions },
            { Buffers.Colors, GeometryBufferIndex.Colors },
            { Buffers.U, GeometryBufferIndex.U },
            { Buffers.V, GeometryBufferIndex.V },
            { Buffers.W, GeometryBufferIndex.W },
        };

        /// <summary>
        /// The default OptiX PTX program filename of the intersector program for the parallelepipeds primitives.
        /// </summary>
        public static readonly string DefaultISecProgram = @"isec7_parallelepipeds.cu::__intersection__parallelepipeds";

        /// <summary>
        /// Source of the <see cref="Buffers.U"/> array data.
        /// </summary> 
        [JsonIgnore]
        public Vector3[] U { get; private set; } = new Vector3[] { new Vector3(1.0f, 0.0f, 0.0f) };

        /// <summary>
        /// Source of the <see cref="Buffers.V"/> array data.
        /// </summary> 
        [JsonIgnore]
        public Vector3[] V { get; private set; } = new Vector3[] { new Vector3(0.0f, 1.0f, 0.0f) };

        /// <summary>
        /// Source of the <see cref="Buffers.W"/> array data.
        /// </summary> 
        [JsonIgnore]
        public Vector3[] W { get; private set; } = new Vector3[] { new Vector3(0.0f, 0.0f, 1.0f) };

        /// <inheritdoc />
        public override GeometryBufferIndex BufferIndex(Buffers b) {
            // The indexer accepts only the five single flags mapped above. A combined or unmapped
            // value throws KeyNotFoundException.
            return bufferIndexMap[b];
        }

        /// <summary>
        /// Factory method creating the PrallelepipedsConstSize7 geometry instance complete with stitching in the OptiX context and the corresponding material <see cref="Material7"/>.
        /// </summary>
        /// <param name="context">The OptiX Context handle.</param>
        /// <param name="name">The geometry instance name in the scene.</param>
        /// <param name="material">The material name in the scene</param>
        /// <param name="isecProgram">Name of the intersection PTX program. Default corresponds to <see cref="DefaultISecProgram"/>.</param>
        /// <param name="materials">The scene material pool</param>
        /// <param name="textures">The scene texture pool</param>
        /// <returns>The created parallelepipeds7 geometry.</returns>
        public static ParallelepipedsConstSize7 Create(UInt32 context, string name, string material, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures) {
            // construct the geometry from the factory
            return new ParallelepipedsConstSize7(context, name, material, null, isecProgram, materials, textures);
        }

        /// <summary>
        /// Factory method creating the PrallelepipedsConstSize7 geometry instance complete with stitching in the OptiX context, the corresponding material <see cref="Material7"/>, and initialized to 1 primitive.
        /// </summary>
        /// <param name="context">The OptiX Context handle.</param>
        /// <param name="name">The geometry instance name in the scene.</param>
        /// <param name="material">The material name in the scene</param>
        /// <param name="isecProgram">Name of the intersection PTX program. Default corresponds to <see cref="DefaultISecProgram"/>.</param>
        /// <param name="materials">The scene material pool</param>
        /// <param name="textures">The scene texture pool</param>
        /// <returns>The created parallelepipeds7 geometry.</returns>
        public static ParallelepipedsConstSize7 CreateOne(uint context, string name, string material, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures) {
            // create a prallelepipeds geometry instance
            var geom = new ParallelepipedsConstSize7(context, name, material, null, isecProgram, materials, textures);
            // set size to 1
            geom.Resize(1);
            // return the constructed geometry
            return geom;
        }

        /// <summary>
        /// Factory method creating the PrallelepipedsConstSize7 geometry instance complete with stitching in the OptiX context, the corresponding material <see cref="Material7"/>, and initialized to <paramref name="nPrimitives"/> primitive(s).
        /// </summary>
        /// <param name="context">The OptiX Context handle.</param>
        /// <param name="name">The geometry instance name in the scene.</param>
        /// <param name="material">The material name in the scene</param>
        /// <param name="isecProgram">Name of the intersection PTX program. Default corresponds to <see cref="DefaultISecProgram"/>.</param>
        /// <param name="materials">The scene material pool</param>
        /// <param name="textures">The scene texture pool</param>
        /// <returns>The created parallelepipeds7 geometry.</returns>
        public static ParallelepipedsConstSize7 CreateN(uint context, string name, string material, string isecProgram, Int32 nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures) {
            // create a prallelepipeds geometry instance
            var geom = new ParallelepipedsConstSize7(context, name, material, null, isecProgram, materials, textures);
            // set size to nPrimitives
            geom.Resize(nPrimitives);
            // return the constructed geometry
            return geom;
        }

        /// <summary>
        /// Factory method registering this geometry instance in the OptiX context, the corresponding <see cref="Material7"/>, and handling resizing the GPU buffers.
        /// </summary>
        /// <param name="context">The OptiX Context handle.</param>
        /// <param name="materials">The scene material pool</param>
        /// <param name="textures">The scene texture pool</param>
        /// <returns><c>True</c> if this geometry <see cref="Geometry7.Handle"/> was successfully initialized.</returns>
        /// <exception cref="ApplicationException">Throws when the geometry registration in the provided OptiX context fails for any reason.</exception>
        public unsafe override bool Register(UInt32 context, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures) {
            // if the handle exists -> we were already registered
            if (this.Context > 0) { return false; }
            // set the context in the geometry
            this.Context = context;
            // get the material
            if (!materials.TryGetValue(Material, out Material7 mat)) {
                // Context is already assigned at this point, so after this throw a later Register
                // call sees Context > 0 and returns false.
                throw new ApplicationException(String.Format("Material {0} not found.", Material));
            }
            // or create the geometry and get a handle
            StringBuilder messageBuffer = new StringBuilder(8192);
            // Both static arrays are pinned only for the native call. Entry i of bufferTypes pairs
            // with entry i of bufferSizes. Each element is 12 bytes, which is one Vector3 of three
            // floats. bufferCount must equal the length of both arrays.
            fixed (UInt32* pTypes = bufferTypes, pSizes = bufferSizes) {
                int ret = Dll7.ApiSetupPrimitivesGeometry(
                    context,                    // OptiX context
                    (uint)GeometryType.ParallelepipedsConstSize, // primitive type
                    (uint)GeometryFlags.FLAG_CONST_SIZE, // geometry flags
                    this.ISecProgram,           // default program filename
                    pTypes,        // GPU upload buffer types
                    pSizes,        // GPU upload buffer sizes
                    bufferCount,   // number of GPU upload buffers                
                    (System.UInt32)mat,         // material handle
                    messageBuffer               // message in case of error
                    );
                // A positive return value is the geometry handle; zero or a negative value means
                // failure.
                if (ret > 0) {
                    // assign the geometry handle if everything was OK
                    this.Handle = (UInt32)ret;
                }
                else {
                    string message = "Parallelepipeds construction failed.";
                    // Native text is appended only when the buffer holds more than one character.
                    if (messageBuffer.Length > 1) { message += Environment.NewLine + messageBuffer.ToString(); }
                    throw new ApplicationException(message);
                }
            }
            // return this registration exit state
            return true;
        }

        /// <summary>
        /// Normal protected constructor           
        /// </summary>
        /// <param name="context">The OptiX Context handle.</param>
        /// <param name="name">The geometry instance name in the scene.</param>
        /// <param name="material">The material name in the scene</param>
        /// <param name="isecProgram">Name of the intersection PTX program. Default corresponds to <see cref="DefaultISecProgram"/>.</param>
        /// <param name="materials">The scene material pool</param>
        /// <param name="textures">The scene texture pool</param>
        protected ParallelepipedsConstSize7(uint context, string name, string material, string displacement, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures) : base(name, 0u, material, displacement, isecProgram) {
            // Type is assigned before Register runs inside this constructor.
            Type = GeometryType.ParallelepipedsConstSize;
            // register the geometry                   
            Register(context, materials, textures);
        }

        /// <summary>
        /// Used for Newtonsoft JSON deserialization
        /// </summary>
        /// <param name="name"></param>
        /// <param name="size"></param>
        /// <param name="material"></param>
        [JsonConstructor]
        public ParallelepipedsConstSize7(string name, long size, string material, string displacement, string isecProgram) : base(name, size, material, displacement, isecProgram)
        {
            // This constructor does not touch the OptiX context; the geometry has no handle until
            // Register is called.
            Type = GeometryType.ParallelepipedsConstSize;
        }

        public static ParallelepipedsConstSize7 Create(string name)
        {
            // The instance is not registered in any context and has no handle until Register is
            // called.
            return new ParallelepipedsConstSize7(name);
        }

        /// <summary>used for creation from <see cref="Create(string)"/></summary>
        /// <param name="name"></param>
        protected ParallelepipedsConstSize7(string name) : base(name)
        {
            Type = GeometryType.ParallelepipedsConstSize;
        }

        /// <summary>
        /// Ensures the consistency of the current <see cref="ParallelepipedsConstSize7"/> by testing the consistency of the direction vectors orientations.
        /// </summary>
        private void ValidateUVW() {
            // This is the scalar triple product of the shared directions. Its sign gives the
            // handedness and it is zero when the three vectors are coplanar. The default unit
            // vectors give 1.
            float det = Vector3.Dot(Vector3.Cross(U[0], V[0]), W[0]);
            // Swapping U and V flips the sign of the triple product but spans the same solid. The
            // geometry stays the same and only the order sent to the GPU changes.
            if (det < 0) {
                // if the vector order is not right handed -> fix it
                var aux = U[0]; U[0] = V[0]; V[0] = aux;
            }
            else if (det == 0) {
                throw new ApplicationException("Parallelepipeds vectors degenerated.");
            }             
        }

        /// <inheritdoc />
        public unsafe override bool SyncToGpuData() {
            // do not proceed if we were not uploaded
            if (!IsUploaded) { return true; }
            // get a reference to the geometry handles
            UInt32 context = Context, geomHandle = Handle;
            // what are we doing
            Buffers modified = (Buffers)GpuDataModified;
            StringBuilder message = new StringBuilder(256);
            // Results are combined with &=, which always evaluates the right side. Every modified
            // buffer is still sent after an earlier failure.
            bool success = true;
            // do the positions first
            if (modified.HasFlag(Buffers.Positions)) {
                fixed (Vector3* ptr = Positions) {
                    // Positions and Colors carry one Vector3 per primitive, so Size elements are
                    // sent.
                    success &= Dll7.ApiDownloadGeometryBuffer(context, geomHandle, (UInt32)this.Size, (uint)GeometryBufferIndex.Positions, ptr, message) == 1;
                }
            }                         
            // pass the parallelepipeds directions -> they are not sized with the <see cref="Size"/> so YMMV
            if (modified.HasFlag(Buffers.U))
            {
                fixed (Vector3* ptr = U)
                {
                    // U holds one vector shared by all primitives, so the count is 1 and not Size.
                    success &= Dll7.ApiDownloadGeometryBuffer(context, geomHandle, 1, (uint)GeometryBufferIndex.U, ptr, message) == 1;
                }
            }
            if (modified.HasFlag(Buffers.V))
            {
                fixed (Vector3* ptr = V)
                {
                    success &= Dll7.ApiDownloadGeometryBuffer(context, geomHandle, 1, (uint)GeometryBufferIndex.V, ptr, message) == 1;
                }
            }
            if (modified.HasFlag(Buffers.W))
            {
                fixed (Vector3* ptr = W)
                {
                    success &= Dll7.ApiDownloadGeometryBuffer(context, geomHandle, 1, (uint)GeometryBufferIndex.W, ptr, message) == 1;
                }
            }
            // lastly pass the new colors
            if (modified.HasFlag(Buffers.Colors)) {
                fixed (Vector3* ptr = Colors) {
                    // Colors are sized by Size, like Positions.
                    success &= Dll7.ApiDownloadGeometryBuffer(context, geomHandle, (UInt32)this.Size, (uint)GeometryBufferIndex.Colors, ptr, message) == 1;
                }
            }
            // All pending flags are cleared even when some downloads failed, so a failed buffer is
            // not retried by the next call.
            GpuDataModified = 0u;
            return success;
        }

        /// <inheritdoc />
        protected override GCBuffer PinDataInternal(Buffers kind) {
            // Only the direction buffers are handled here; positions, colors and anything else go
            // to the base class.
            switch (kind)
            {
                case Buffers.U:
                    // The pinned handle keeps the array fixed in memory until it is freed. Shape
                    // is {3, Length}, which is {3, 1} for the single shared vector.
                    return new GCBuffer()
                    {
                        BufferHandle = GCHandle.Alloc(U, GCHandleType.Pinned),
                        Shape = new UInt32[2] { 3, (UInt32)U.Length },
                        Type = DataType.FloatType
                    };
                case Buffers.V:
                    return new GCBuffer()
                    {
                        BufferHandle = GCHandle.Alloc(V, GCHandleType.Pinned),
                        Shape = new UInt32[2] { 3, (UInt32)V.Length },
                        Type = DataType.FloatType
                    };
                case Buffers.W:
                    return new GCBuffer()
                    {
                        BufferHandle = GCHandle.Alloc(W, GCHandleType.Pinned),
                        Shape = new UInt32[2] { 3, (UInt32)W.Length },
                        Type = DataType.FloatType
                    };
            }
            // pass on the rest
            return base.PinDataInternal(kind);                       
        }

        /// <inheritdoc />
        public override bool Upload() => UploadAll(SendBuffers);

        /// <inheritdoc />
        public override bool Update(uint mask, bool updateAccel) => UpdateMasked(mask, SendBuffers);

        /// <summary>
        /// Sends the buffers the mask names; U, V and W are one for all primitives.
        /// </summary>
        private bool SendBuffers(Buffers mask) {
            // direction vectors go right handed to the GPU
            if (mask.HasAnyFlag(Buffers.Vectors)) { ValidateUVW(); }
            bool success = UploadPointSet(mask, (Buffers.Positions, Positions));
            // The direction buffers are sent with a count of 1 because one vector serves every
            // primitive. ValidateUVW has already run if any of them is in the mask.
            success &= UploadBuffers(mask, 1, (Buffers.U, U), (Buffers.V, V), (Buffers.W, W));
            return success;
        }

        /// <summary>
        /// Apply an external operator function to all primitives <see cref="Size"/> in parallel.
        /// </summary>
        /// <param name="op">The operator function <c>transformation(<see cref="ParallelepipedsConstSize7"/>, primitive_index, dt)</c>.</param>
        /// <param name="dt">An additional parameter used by the operator function.</param>
        public void ApplyOperator(Action<ParallelepipedsConstSize7, long, float> op, float dt) {
            // loop over primitives in parallel
            Parallel.For(0, Size, (i) => op(this, i, dt));
            // primitive geometry data was modified
            IsUpToDate = false;
        }

        /// <summary>
        /// Apply an external operator function to all primitives <see cref="Size"/> in parallel.
        /// </summary>
        /// <param name="op">The operator function <c>transformation(<see cref="ParallelepipedsConstSize7"/>, primitive_index, dt, p)</c>.</param>
        /// <param name="dt">An additional parameter used by the operator function.</param>
        /// <param name="p">An array of multiple additional parameters used by the operator function.</param>
        public void ApplyOperator(Action<ParallelepipedsConstSize7, long, float, float[]> op, float dt, params float[] p) {
            // loop over primitives in parallel
            Parallel.For(0, Size, (i) => op(this, i, dt, p));
            // primitive geometry data was modified
            IsUpToDate = false;
        }

        /// <summary>
        /// Provides access to the current <see cref="U"/> array linear representation, where 3 successive values X, Y, Z represent an individual vector.
        /// </summary>
        public float[] UArray {
            get {
                // Three successive floats make one vector; the default U flattens to [1, 0, 0].
                return SerializeHelper.ToArray(U);
            }
            set {
                // Validate accepts only one vector, so the array should carry exactly three
                // values.
                U = SerializeHelper.Vector3FromArray(value);
            }
        }

        /// <summary>
        /// Provides access to the current <see cref="V"/> array linear representation, where 3 successive values X, Y, Z represent an individual vector.
        /// </summary>
        public float[] VArray {
            get {
                return SerializeHelper.ToArray(V);
            }
            set {
                V = SerializeHelper.Vector3FromArray(value);
            }
        }

        /// <summary>
        /// Provides access to the current <see cref="W"/> array linear representation, where 3 successive values X, Y, Z represent an individual vector.
        /// </summary>
        public float[] WArray {
            get {
                return SerializeHelper.ToArray(W);
            }
            set {
                W = SerializeHelper.Vector3FromArray(value);
            }
        }

        /// <inheritdoc />
        [JsonIgnore]
        public unsafe override Vector3 Min {
            get {
                // if we are empty -> exit
                if (this.Size == 0) { return new Vector3(0.0f); }
                // else do the min
                Vector3 min = new Vector3(Single.MaxValue);
                // Every primitive shares the direction vectors at index 0, so only the positions
                // differ per primitive.
                Vector3 u = U[0], v = V[0], w = W[0];
                fixed (Vector3* positionsPtr = this.Positions) {
                    for (long i = 0; i < Size; i++) {
                        // These are all eight corners: b, c and d step along one direction each,
                        // e, f and g along two, and h along all three. For a = (0,0,0) and unit U,
                        // V, W, h is (1,1,1). The box is exact only when every corner is visited.
                        Vector3 a = *(positionsPtr + i), b = a + u, c = a + v, d = a + w, e = b + v, f = b + w, g = d + v, h = e + w;
                        min = Vector3.Min(min, Vector3.Min(Vector3.Min(Vector3.Min(a, d), Vector3.Min(b, f)), Vector3.Min(Vector3.Min(c, g), Vector3.Min(e, h))));
                    }
                }
                return min;
            }
        }

        /// <inheritdoc />
        [JsonIgnore]
        public unsafe override Vector3 Max {
            get {
                // if we are empty -> exit
                if (this.Size == 0) { return new Vector3(0.0f); }
                // else do the max
                Vector3 max = new Vector3(Single.MinValue);
                Vector3 u = U[0], v = V[0], w = W[0];
                fixed (Vector3* positionsPtr = this.Positions) {
                    for (long i = 0; i < Size; i++) {
                        Vector3 a = *(positionsPtr + i), b = a + u, c = a + v, d = a + w, e = b + v, f = b + w, g = d + v, h = e + w;
                        max = Vector3.Max(max, Vector3.Max(Vector3.Max(Vector3.Max(a, d), Vector3.Max(b, f)), Vector3.Max(Vector3.Max(c, g), Vector3.Max(e, h))));
                    }
                }
                return max;
            }
        }

        /// <inheritdoc />
        [JsonIgnore]
        public unsafe override Vector3 Center {
            get {
                // if we are empty -> exit
                Vector3 r = new Vector3(0.0f);
                if (this.Size == 0) { return r; }
                // else
                fixed (Vector3* positionsPtr = this.Positions) {
                    for (long i = 0; i < Size; i++) {
                        r += *(positionsPtr + i);
                    }
                }
                // This is the mean of the origin corners plus half of the shared diagonal. With
                // positions (0,0,0) and (2,0,0) and unit directions, the result is (1,0,0) +
                // (0.5,0.5,0.5) = (1.5,0.5,0.5).
                return r/Size + 0.5f*(U[0]+V[0]+W[0]);
            }
        }

        /// <inheritdoc />
        public override Vector3 GetPrimitiveCenter(long idx) {
            // No range check is done here; an index outside Positions throws.
            return Positions[idx] + 0.5f*(U[0] + V[0] + W[0]);
        }

        /// <inheritdoc />
        public unsafe override void RotateBy(Matrix4x4 m, Vector3 c) {
            // if we are empty -> exit
            if (this.Size == 0) { return; }
            // else do the rotation around a point c
            Vector3 A = Positions[0]-c, B = A + U[0], C = A + V[0], D = A + W[0];
            // transform corners
            Vector3 tA = Vector3.Transform(A, m), tB = Vector3.Transform(B, m), tC = Vector3.Transform(C, m), tD = Vector3.Transform(D, m);
            // from corners to new directions
            U[0] = tB - tA;
            // Taking differences of transformed corners cancels any translation in m, so the
            // directions keep only its linear part. A is not written back here; the loop below
            // moves Positions[0] along with every other position.
            V[0] = tC - tA;
            W[0] = tD - tA;
            // rotate each
            var part = Partitioner.Create(0L, Size);
            fixed (Vector3* posPtr = Positions)
            {
                // A fixed local cannot be captured by a lambda, so the pointer is copied first.
                // Parallel.ForEach returns before the fixed block ends, so the pointer stays valid
                // for every range.
                var ptr = posPtr;
                // The partitioner hands out disjoint index ranges, so no two threads write the
                // same element.
                Parallel.ForEach(part, range => {
                    for (Int64 i = range.Item1; i < range.Item2; i++) {
                        // The point is rotated about c by shifting it to the origin, transforming
                        // it and shifting it back.
                        var pt = Vector3.Transform((*(ptr + i)) - c, m);
                        *(ptr + i) = pt + c;
                    }
                });
            }
            // primitive geometry data was modified
            IsUpToDate = false;
        }

        /// <inheritdoc />
        public override void RotateBy(Matrix4x4 m, Vector3 c, long idx) {
            // Only this primitive's position moves. The shared directions stay unchanged, so its
            // orientation does not follow m.
            Vector3 pt = Vector3.Transform(Positions[idx] - c, m);
            Positions[idx] = pt + c;
            // primitive geometry data was modified
            IsUpToDate = false;
        }

        /// <inheritdoc />
        public unsafe override void ScaleBy(float s, Vector3 c) {
            // if we are empty or no scaling -> exit
            if (this.Size == 0 || s == 0) { return; }
            // do parallel scaling
            var part = System.Collections.Concurrent.Partitioner.Create(0L, Size);
            fixed (Vector3* posPtr = Positions)
            {
                // The pointer is copied for lambda capture, as in RotateBy. Positions stay pinned
                // until every range has finished.
                var ptr = posPtr;
                System.Threading.Tasks.Parallel.ForEach(part, range => {
                    for (Int64 i = range.Item1; i < range.Item2; i++)
                    {
                        *(ptr + i) = c + (s * ((*(ptr + i)) - c));
                    }
                });
            }
            // transform the directions as well
            U[0] *= s;
            // A negative s flips all three directions and makes the triple product negative.
            // ValidateUVW swaps U and V again before the next vector upload.
            V[0] *= s;
            W[0] *= s;
            // primitive geometry data was modified
            IsUpToDate = false;
        }

        /// <inheritdoc />
        public override void ScaleBy(float s, Vector3 c, long idx) {
            // Only the position is scaled. The shared directions keep their size, so this
            // primitive's extent is unchanged.
            if (s != 0) {
                Positions[idx] = c + (s * (Positions[idx] - c));
                // primitive geometry data was modified
                IsUpToDate = false;
            }
        }
        /// <inheritdoc />
        public unsafe override void ScaleBy(Vector3 s, Vector3 c) {
            // if we are empty or no scaling -> exit
            if (this.Size == 0 || s.LengthSquared() <= Single.Epsilon) { return; }
            // do parallel scaling
            var part = System.Collections.Concurrent.Partitioner.Create(0L, Size);
            fixed (Vector3* posPtr = Positions)
            {
                // The pointer is copied for lambda capture; the scaling is component-wise, so each
                // axis of s scales that axis only.
                var ptr = posPtr;
                System.Threading.Tasks.Parallel.ForEach(part, range => {
                    for (Int64 i = range.Item1; i < range.Item2; i++)
                    {
                        *(ptr + i) = c + (s * ((*(ptr + i)) - c));
                    }
                });
            }
            // transform the directions as well
            U[0] *= s;
            V[0] *= s;
            W[0] *= s;
            // primitive geometry data was modified
            IsUpToDate = false;
        }

        /// <inheritdoc />
        public override void ScaleBy(Vector3 s, Vector3 c, long idx) {
            if (s.LengthSquared() > Single.Epsilon) {
                // The same rule applies here: the position moves, but the size stays with the
                // shared U, V and W.
                Positions[idx] = c + (s * (Positions[idx] - c));
                // primitive geometry data was modified
                IsUpToDate = false;
            }
        }

        /// <summary>
        /// Set the direction vectors of the parallelepipeds to size <paramref name="radii"/>, i.e. unit length if the radii==1.0f.
        /// </summary>
        /// <param name="radii">The new direction vectors size.</param>
        public void RescaleTo(float radii) {
            // Each direction keeps its orientation and gets length radii; for example, radii 2
            // turns (3,0,0) into (2,0,0). A zero vector normalizes to NaN components.
            U[0] = radii * Vector3.Normalize(U[0]);
            V[0] = radii * Vector3.Normalize(V[0]);
            W[0] = radii * Vector3.Normalize(W[0]);
            IsUpToDate = false;
        }

        /// <inheritdoc />
        protected override bool Validate(out string message) {
            if (!base.Validate(out message)) { return false; }
            // Every consumer reads index 0 and uploads U, V and W with a count of 1. A longer or
            // empty array breaks that, so exactly one vector is required for each direction.
            if (U.Length != 1) {
                message = "U array size has to be 1.";
                return false;
            }
            if (V.Length != 1) {
                message = "V array size has to be 1.";
                return false;
            }
            if (W.Length != 1) {
                message = "W array size has to be 1.";
                return false;
            }
            return true;
        }

        /// <inheritdoc />
        public override string Description(long index) {
            // An out-of-range index returns a text instead of throwing.
            if (index < 0 || index >= Size) { return "primitive index out of range"; }
            return base.Description(index) + String.Format("\nU:\t{0}, {1}, {2}\nV:\t{3}, {4}, {5}\nW:\t{6}, {7}, {8}",
                Math.Round(U[0].X, 3), Math.Round(U[0].Y, 3), Math.Round(U[0].Z, 3),
                Math.Round(V[0].X, 3), Math.Round(V[0].Y, 3), Math.Round(V[0].Z, 3),
                Math.Round(W[0].X, 3), Math.Round(W[0].Y, 3), Math.Round(W[0].Z, 3));
        }
    }
}
