/*
 * Holds a point set whose vertices carry positions and radii, joined by an array of vertex index
 * pairs, and sets it up as a native graph geometry through Dll7. Construction with a context
 * registers it at once. Resize allocates vertex arrays and drops the edges, so ResizeIdx or an
 * edge builder must follow before the graph counts as initialized and passes Validate. Upload and
 * Update send vertices and edges through SendBuffers, while SyncToGpuData reads changed vertex
 * buffers back. The utility methods step a particle-style model in parallel by changing
 * Velocities, and the transform overrides keep Radii in step with scaling.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Numerics;
using System.Threading.Tasks;
using System.Drawing;
using BitMiracle.LibTiff.Classic;

namespace DralaRia.SharpOptiX
{
    public class Graph7 : Geometry7PointSet
    {
        /// <summary>
        /// Must equal the length of both parallel arrays below, since it is passed to the native
        /// setup as their element count.
        /// </summary>
        private const uint bufferCount = 5;
        /// <summary>
        /// The entry at each position pairs with the entry at the same position in bufferSizes;
        /// both arrays are pinned and handed to the native setup in Register.
        /// </summary>
        private static readonly uint[] bufferTypes = { 0u, 2u, 4u, 1u, 3u };
        private static readonly uint[] bufferSizes = { 12u, 4u, 4u, 12u, 8u };
        /// <summary>
        /// Maps a single Buffers flag to the native buffer slot. Only these four flags are listed,
        /// so BufferIndex throws KeyNotFoundException for any other value, including combined
        /// flags.
        /// </summary>
        private static readonly Dictionary<Buffers, GeometryBufferIndex> bufferIndexMap = new Dictionary<Buffers, GeometryBufferIndex>
        {
            { Buffers.Positions, GeometryBufferIndex.Positions },
            { Buffers.Radii, GeometryBufferIndex.R },
            { Buffers.Colors, GeometryBufferIndex.Colors },
            { Buffers.Edges, GeometryBufferIndex.Edges }
        };

        public override GeometryBufferIndex BufferIndex(Buffers b)
        {
            return bufferIndexMap[b];
        }

        /// <summary>
        /// Excluded from JSON, so a deserialized graph gets a fresh default SurfaceProperties.
        /// </summary>
        [JsonIgnore]
        public SurfaceProperties Surface { get; private set; } = new SurfaceProperties();

        /// <summary>
        /// Starts with size 0 and registers with the native context immediately, so Register's
        /// material lookup and native setup run inside construction and can throw from here.
        /// </summary>
        protected Graph7(uint context, string name, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
            : base(name, 0, material, null, null)
        {
            Type = GeometryType.Graph;
            Register(context, materials, textures);
        }

        /// <summary>
        /// Used by deserialization; it does not call Register, so the graph has no native handle
        /// until Register is called.
        /// </summary>
        [JsonConstructor]
        public Graph7(string name, long size, string material)
            : base(name, size, material, null, null)
        {
            Type = GeometryType.Graph;
        }

        public static Graph7 Create(uint context, string name, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new Graph7(context, name, material, materials, textures);
        }

        /// <summary>
        /// Resize allocates vertex arrays and clears Edges, so the caller still has to build the
        /// edges before the graph is initialized.
        /// </summary>
        public static Graph7 CreateN(uint context, string name, string material, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            var geometry = new Graph7(context, name, material, materials, textures);
            geometry.Resize(nPrimitives);
            return geometry;
        }

        /// <summary>
        /// Returns false without doing anything if a context is already set, so registering twice
        /// keeps the first handle. Otherwise it throws when Material is not a key in materials or
        /// when the native setup does not return a positive handle.
        /// </summary>
        public override bool Register(uint context, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            if (Context > 0)
                return false;

            Context = context;

            if (!materials.TryGetValue(Material, out var matId))
                throw new ApplicationException($"Material {Material} not found.");

            var log = new StringBuilder(8192);

            unsafe
            {
                // The arrays are pinned only for the duration of the native call.
                fixed (uint* buffer_types = bufferTypes, buffer_sizes = bufferSizes)
                {
                    int result = Dll7.ApiSetupBSplinesGeometry(
                        context,
                        (int)Type,
                        0,
                        buffer_types,
                        buffer_sizes,
                        bufferCount,
                        (uint)matId,
                        log);

                    // A positive result is the native geometry handle; zero or negative means
                    // failure.
                    if (result > 0)
                    {
                        Handle = (uint)result;
                    }
                    else
                    {
                        string message = "Graph construction failed.";
                        // The native log is appended only when it holds more than one character.
                        if (log.Length > 1)
                            message += Environment.NewLine + log.ToString();

                        throw new ApplicationException(message);
                    }
                }
            }

            return true;
        }

        protected Graph7(string name)
            : base(name)
        {
            Type = GeometryType.Graph;
        }

        public static Graph7 Create(string name)
        {
            return new Graph7(name);
        }

        #region Properties

        /// <summary>
        /// Serialized despite the private setter; set only through ResizeIdx.
        /// </summary>
        [JsonProperty]
        public UIntVector2[] Edges { get; private set; }

        public float[] Radii { get; set; }

        #endregion

        /// <summary>
        /// True once an edge array exists, even if its entries are still all (0,0).
        /// </summary>
        public override bool IsInitialized
        {
            get { return Edges != null; }
        }

        /// <summary>
        /// Radii is reallocated to the new vertex count and Edges is dropped, because old indices
        /// may point past the new size.
        /// </summary>
        public override void Resize(long size)
        {
            base.Resize(size);
            Radii = new float[size];

            Edges = null;
        }

        /// <summary>
        /// The new array is zero-filled. The uploaded and up-to-date flags are cleared so later
        /// upload or update logic treats the edges as changed.
        /// </summary>
        public void ResizeIdx(long edgeCount)
        {
            Edges = new UIntVector2[edgeCount];
            IsUploaded = false;
            IsUpToDate = false;
        }

        /// <summary>
        /// Connects a width by height grid row by row, then column by column. For width 3 and
        /// height 2 it makes 2*2+3*1=7 edges: (0,1),(1,2),(3,4),(4,5),(0,3),(1,4),(2,5). A nonzero
        /// even tail reserves extra slots after these, left as (0,0) for the caller. The return
        /// value is the number filled, which is the first tail index.
        /// </summary>
        public long InitEdgesFromPlane(long width, long height, long tail = 0)
        {
            // The vertex count check applies only when no tail is requested.
            if (tail == 0 && width * height != Size)
                throw new ArgumentException($"Plane width({width}) * height({height}) does not mach Vertices array size({Size}).");

            if (tail % 2 != 0)
                throw new ArgumentException("Tail is not multiplicity of 2.");

            // Horizontal edges number width-1 per row over height rows, and vertical edges width
            // per column over height-1 rows.
            ResizeIdx(width * (height - 1) + (width - 1) * height + tail);
            long c = 0;

            unsafe
            {
                // Edges is pinned so entries can be written through a raw pointer; c runs from 0
                // and ends at the count written.
                fixed (UIntVector2* edgesPtr = Edges)
                {
                    for (long y = 0; y < height; ++y)
                    {
                        long stride = y * width;

                        for (long x = 0; x < width - 1; ++x)
                        {
                            UIntVector2 e = new UIntVector2((uint)(stride + x), (uint)(stride + x + 1));
                            UIntVector2* ep = edgesPtr + c++;
                            *ep = e;
                        }
                    }

                    for (long y = 0; y < height - 1; ++y)
                    {
                        long stride0 = y * width;
                        long stride1 = (y + 1) * width;

                        for (long x = 0; x < width; ++x)
                        {
                            UIntVector2 e = new UIntVector2((uint)(stride0 + x), (uint)(stride1 + x));
                            UIntVector2* ep = edgesPtr + c++;
                            *ep = e;
                        }
                    }
                }
            }
            return c;
        }

        /// <summary>
        /// Same grid as InitEdgesFromPlane, but vertical edges are written column by column and
        /// optional wrap edges close the surface. For width 3, height 3, column 0 gives (0,3),(3,6)
        /// before column 1 starts. There is no check against Size and nothing is returned.
        /// </summary>
        public void InitIdxFromParamSurface(long width, long height, bool wrapU = false, bool wrapV = false)
        {
            long c = 0;

            // Wrapping in V adds one edge per column, wrapping in U one per row; c is reused as
            // the write index afterwards.
            if (wrapV)
                c += width;
            if (wrapU)
                c += height;

            ResizeIdx(width * (height - 1) + (width - 1) * height + c);
            c = 0;

            unsafe
            {
                fixed (UIntVector2* edgesPtr = Edges)
                {
                    for (long y = 0; y < height; ++y)
                    {
                        long stride = y * width;

                        for (long x = 0; x < width - 1; ++x)
                        {
                            UIntVector2 e = new UIntVector2((uint)(stride + x), (uint)(stride + x + 1));
                            UIntVector2* ep = edgesPtr + c++;
                            *ep = e;
                        }
                    }

                    for (long x = 0; x < width; ++x)
                    {
                        for (long y = 0; y < height - 1; ++y)
                        {
                            long stride0 = y * width;
                            long stride1 = (y + 1) * width;

                            UIntVector2 e = new UIntVector2((uint)(stride0 + x), (uint)(stride1 + x));
                            UIntVector2* ep = edgesPtr + c++;
                            *ep = e;
                        }
                    }

                    // Each row's last vertex links back to its first; for width 3, row 0 adds
                    // (2,0).
                    if (wrapU)
                        for (long y = 0; y < height; ++y)
                        {
                            long stride0 = y * width;

                            long last = stride0 + width - 1;
                            UIntVector2 e = new UIntVector2((uint)last, (uint)stride0);
                            UIntVector2* ep = edgesPtr + c++;
                            *ep = e;
                        }

                    // The last row links to the first; for width 3 and height 2 this adds
                    // (3,0),(4,1),(5,2).
                    if (wrapV)
                    {
                        long stride = (height - 1) * width;

                        for (long x = 0; x < width; ++x)
                        {
                            UIntVector2 e = new UIntVector2((uint)(stride + x), (uint)x);
                            UIntVector2* ep = edgesPtr + c++;
                            *ep = e;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the clone through the scene with the name-only factory, then copies data. Resize
        /// must come before the copies because it allocates Positions and Radii. ResizeIdx must
        /// come after Resize, which clears Edges.
        /// </summary>
        public static Graph7 CreateClone(string name, SceneRaytracer7 scene, Graph7 source, string material)
        {
            var geo = scene.SetupTriGeometry<Graph7>(name, material, Graph7.Create);
            geo.Resize(source.Size);

            source.Positions.CopyTo(geo.Positions, 0);
            source.Radii.CopyTo(geo.Radii, 0);

            geo.ResizeIdx(source.Edges.Length);
            source.Edges.CopyTo(geo.Edges, 0);

            // Fixed is copied only when the source has one; the clone's Fixed array must already
            // exist for CopyTo to succeed.
            if (source.HasFixedArray)
                source.Fixed.CopyTo(geo.Fixed, 0);

            // A constant color is set as such rather than copied, keeping the clone in
            // constant-color mode.
            if (source.IsConstantColor)
                geo.SetColor(source.ConstantColor);
            else
                source.Colors.CopyTo(geo.Colors, 0);

            geo.WorldRadius = source.WorldRadius;

            return geo;
        }

        /// <summary>
        /// Returns true with no work when nothing was uploaded. Otherwise it downloads each vertex
        /// buffer whose flag is set in GpuDataModified into the managed arrays; edges are never
        /// read back. The flags are cleared even if a download fails, and the result is true only
        /// if every download attempted returned 1.
        /// </summary>
        public override bool SyncToGpuData()
        {
            if (!IsUploaded)
                return true;

            Buffers buffers = (Buffers)GpuDataModified;
            System.Text.StringBuilder log = new System.Text.StringBuilder(256);
            bool r = true;

            unsafe
            {
                if (buffers.HasFlag(Buffers.Positions))
                    fixed (Vector3* vb = Positions)
                    {
                        r &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.Positions, vb, log) == 1;
                    }

                if (buffers.HasFlag(Buffers.Radii))
                    fixed (float* vb = Radii)
                    {
                        r &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.R, vb, log) == 1;
                    }

                if (buffers.HasFlag(Buffers.Colors))
                    fixed (Vector3* vb = Colors)
                    {
                        r &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.Colors, vb, log) == 1;
                    }
            }

            GpuDataModified = 0;

            return r;
        }

        /// <summary>
        /// Both paths hand SendBuffers to the base class, which decides which buffers the mask
        /// selects.
        /// </summary>
        public override bool Upload() => UploadAll(SendBuffers);

        public override bool Update(uint mask, bool updateAccel) => UpdateMasked(mask, SendBuffers);

        // Vertex data has Size elements, the edges their own count.
        private bool SendBuffers(Buffers mask)
        {
            // Radii are sent alongside positions through the point-set path, which uses the vertex
            // count.
            bool r = UploadPointSet(mask, (Buffers.Positions, Positions), (Buffers.Radii, Radii));
            r &= UploadBuffers(mask, (uint)Edges.Length, (Buffers.Edges, Edges));
            return r;
        }

        #region IPinable implementation
        /// <summary>
        /// Radii are pinned as a one-dimensional float buffer and Edges as a 2 by edge-count uint
        /// buffer. Any other kind falls through to the base class. A pinned GCHandle keeps the
        /// array fixed in memory until it is freed.
        /// </summary>
        protected override GCBuffer PinDataInternal(Buffers kind)
        {
            if (kind == Buffers.Radii)
                return new GCBuffer()
                {
                    BufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(Radii, System.Runtime.InteropServices.GCHandleType.Pinned),
                    Shape = new uint[] { (uint)Radii.Length },
                    Type = DataType.FloatType
                };
            else if (kind == Buffers.Edges)
                return new GCBuffer()
                {
                    BufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(Edges, System.Runtime.InteropServices.GCHandleType.Pinned),
                    Shape = new uint[] { 2, (uint)Edges.Length },
                    Type = DataType.UIntType
                };
            else
                return base.PinDataInternal(kind);
        }
        #endregion

        #region Utility

        /// <summary>
        /// Treats each edge as a spring of rest length l0. The stretch is length minus l0, capped
        /// above at lmax*l0. With l0=1 and lmax=10, length 3 gives s=2 and length 20 gives s=10;
        /// compression is not capped. The impulse along the edge direction from X to Y is added to
        /// X and subtracted from Y, so a stretched edge pulls its ends together.
        /// </summary>
        public unsafe void ApplyStretch(float m, float l0, float dt, float fconst, float lmax = 10)
        {
            Vector3* posPtr;
            Vector3* velPtr;
            float minv = 1f / m;

            // The raw pointers are used inside the parallel lambdas; this is valid because
            // Parallel.For returns only after all iterations finish, inside the fixed block.
            fixed (Vector3* pinnedPos = Positions, pinnedVel = Velocities)
            {
                posPtr = pinnedPos;
                velPtr = pinnedVel;

                if (HasFixedArray)
                {
                    fixed (bool* pinnedFixed = Fixed)
                    {
                        bool* fixedPtr = pinnedFixed;

                        Parallel.For(0, Edges.Length, i =>
                        {
                            UIntVector2 e = Edges[i];

                            var p0 = *(posPtr + e.X);
                            var p1 = *(posPtr + e.Y);

                            // Edges share vertices, so the read-modify-write of both endpoint
                            // velocities is serialized on one lock; this makes the loop
                            // effectively sequential in its updates.
                            lock (Velocities)
                            {
                                Vector3 dp = p1 - p0;
                                float s = Math.Min((dp).Length() - l0, lmax * l0);
                                Vector3 norm = Vector3.Normalize(dp);
                                var velv = dt * fconst * s * norm * minv;

                                // Fixed vertices keep their velocity, but the other endpoint still
                                // receives its half of the impulse.
                                if (!(*(fixedPtr + e.X)))
                                    *(velPtr + e.X) = Vector3.Clamp(*(velPtr + e.X) + velv, -MaxVelocity, MaxVelocity);

                                if (!(*(fixedPtr + e.Y)))
                                    *(velPtr + e.Y) = Vector3.Clamp(*(velPtr + e.Y) - velv, -MaxVelocity, MaxVelocity);
                            }
                        });
                    }
                }
                else
                {
                    Parallel.For(0, Edges.Length, i =>
                    {
                        UIntVector2 e = Edges[i];

                        var p0 = *(posPtr + e.X);
                        var p1 = *(posPtr + e.Y);

                        lock (Velocities)
                        {
                            Vector3 dp = p1 - p0;
                            float s = Math.Min((dp).Length() - l0, lmax * l0);

                            Vector3 norm = Vector3.Normalize(dp);
                            var velv = dt * fconst * s * norm * minv;

                            *(velPtr + e.X) = Vector3.Clamp(*(velPtr + e.X) + velv, -MaxVelocity, MaxVelocity);
                            *(velPtr + e.Y) = Vector3.Clamp(*(velPtr + e.Y) - velv, -MaxVelocity, MaxVelocity);
                        }
                    });
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// For each graph vertex, sums unit vectors toward every particle divided by the larger of
        /// squared distance and squared radius sum. This caps the pull at close range: with radii
        /// 0.5 and 0.5, a distance of 0.5 still divides by 1, while a distance of 2 divides by 4.
        /// Fixed vertices are left unchanged. Cost is Size times pset.Size.
        /// </summary>
        public unsafe void ApplyAttractionTo(ParticleSet7 pset, float m, float dt, float fconst)
        {
            Vector3* iposPtr;
            Vector3* ivelPtr;
            float* irPtr;
            Vector3* jposPtr;
            float* jrPtr;
            float minv = 1f / m;

            fixed (Vector3* pinnedIPos = Positions, pinnedIVel = Velocities, pinnedJPos = pset.Positions)
            {
                fixed (float* pinnedIR = Radii, pinnedJR = pset.Radii)
                {
                    iposPtr = pinnedIPos;
                    ivelPtr = pinnedIVel;
                    jposPtr = pinnedJPos;
                    irPtr = pinnedIR;
                    jrPtr = pinnedJR;

                    if (HasFixedArray)
                    {
                        fixed (bool* pinnedFixed = Fixed)
                        {
                            bool* fixedPtr = pinnedFixed;

                            Parallel.For(0, Size, i =>
                            {
                                if (*(fixedPtr + i))
                                    return;

                                Vector3 opos = *(iposPtr + i);
                                Vector3 ovel = *(ivelPtr + i);
                                float ori = *(irPtr + i);

                                var intv = new Vector3(0);

                                for (long j = 0; j < pset.Size; ++j)
                                {
                                    var p = *(jposPtr + j) - opos;
                                    float l = p.LengthSquared();
                                    // Particles at exactly the vertex position are skipped, which
                                    // also avoids normalizing a zero vector.
                                    if (l > 0)
                                    {
                                        Vector3 intf = Vector3.Normalize(p);
                                        float sr = ori + *(jrPtr + j);
                                        var rdenom = sr * sr;
                                        float denom = l > rdenom ? l : rdenom;
                                        intv += intf / denom;
                                    }
                                }

                                *(ivelPtr + i) = Vector3.Clamp(ovel + dt * fconst * intv * minv, -MaxVelocity, MaxVelocity);
                            });
                        }
                    }
                    else
                    {
                        Parallel.For(0, Size, i =>
                        {
                            Vector3 opos = *(iposPtr + i);
                            Vector3 ovel = *(ivelPtr + i);
                            float ori = *(irPtr + i);

                            var intv = new Vector3(0);

                            for (long j = 0; j < pset.Size; ++j)
                            {
                                var p = *(jposPtr + j) - opos;
                                float l = p.LengthSquared();
                                if (l > 0)
                                {
                                    Vector3 intf = Vector3.Normalize(p);
                                    float sr = ori + *(jrPtr + j);
                                    var rdenom = sr * sr;
                                    float denom = l > rdenom ? l : rdenom;
                                    intv += intf / denom;
                                }
                            }

                            *(ivelPtr + i) = Vector3.Clamp(ovel + dt * fconst * intv * minv, -MaxVelocity, MaxVelocity);
                        });
                    }
                }
            }

            IsUpToDate = false;
        }

        /// <summary>
        /// Same attraction rule as the particle overload, but every mesh node uses the single
        /// mesh.NodeRadius in the radius sum.
        /// </summary>
        public unsafe void ApplyAttractionTo(Mesh7 mesh, float m, float dt, float fconst)
        {
            Vector3* iposPtr;
            Vector3* ivelPtr;
            float* irPtr;
            Vector3* jposPtr;
            float minv = 1f / m;

            fixed (Vector3* pinnedIPos = Positions, pinnedIVel = Velocities, pinnedJPos = mesh.Positions)
            {
                fixed (float* pinnedIR = Radii)
                {
                    iposPtr = pinnedIPos;
                    ivelPtr = pinnedIVel;
                    jposPtr = pinnedJPos;
                    irPtr = pinnedIR;

                    if (HasFixedArray)
                    {
                        fixed (bool* pinnedFixed = Fixed)
                        {
                            bool* fixedPtr = pinnedFixed;

                            Parallel.For(0, Size, i =>
                            {
                                if (*(fixedPtr + i))
                                    return;

                                Vector3 opos = *(iposPtr + i);
                                Vector3 ovel = *(ivelPtr + i);
                                float ori = *(irPtr + i);

                                var intv = new Vector3(0);

                                for (long j = 0; j < mesh.Size; ++j)
                                {
                                    Vector3 p = *(jposPtr + j) - opos;
                                    float l = p.LengthSquared();

                                    if (l > 0)
                                    {
                                        float sr = ori + mesh.NodeRadius;
                                        var rdenom = sr * sr;
                                        Vector3 intf = Vector3.Normalize(p);
                                        float denom = l > rdenom ? l : rdenom;
                                        intv += intf / denom;
                                    }
                                }

                                *(ivelPtr + i) = Vector3.Clamp(ovel + dt * fconst * intv * minv, -MaxVelocity, MaxVelocity);
                            });
                        }
                    }
                    else
                    {
                        Parallel.For(0, Size, i =>
                        {
                            Vector3 opos = *(iposPtr + i);
                            Vector3 ovel = *(ivelPtr + i);
                            float ori = *(irPtr + i);

                            var intv = new Vector3(0);

                            for (long j = 0; j < mesh.Size; ++j)
                            {
                                Vector3 p = *(jposPtr + j) - opos;
                                float l = p.LengthSquared();

                                if (l > 0)
                                {
                                    float sr = ori + mesh.NodeRadius;
                                    var rdenom = sr * sr;
                                    Vector3 intf = Vector3.Normalize(p);
                                    float denom = l > rdenom ? l : rdenom;
                                    intv += intf / denom;
                                }
                            }

                            *(ivelPtr + i) = Vector3.Clamp(ovel + dt * fconst * intv * minv, -MaxVelocity, MaxVelocity);
                        });
                    }
                }
            }

            IsUpToDate = false;
        }

        /// <summary>
        /// Same attraction rule applied between all vertex pairs of this graph, connected or not,
        /// so the cost is Size squared. Positions are only read and each iteration writes only its
        /// own velocity.
        /// </summary>
        public unsafe void ApplySelfAttraction(float m, float dt, float fconst)
        {
            Vector3* iposPtr;
            Vector3* ivelPtr;
            float* rPtr;
            float minv = 1f / m;

            fixed (Vector3* pinnedPos = Positions, pinnedVel = Velocities)
            {
                fixed (float* pinnedR = Radii)
                {
                    iposPtr = pinnedPos;
                    ivelPtr = pinnedVel;
                    rPtr = pinnedR;

                    if (HasFixedArray)
                    {
                        fixed (bool* pinnedFixed = Fixed)
                        {
                            bool* fixedPtr = pinnedFixed;

                            Parallel.For(0, Size, i =>
                            {
                                if (*(fixedPtr + i))
                                    return;

                                var opos = *(iposPtr + i);
                                var ovel = *(ivelPtr + i);
                                var or = *(rPtr + i);

                                var intv = new Vector3(0);

                                for (long j = 0; j < Size; ++j)
                                {
                                    var p = *(iposPtr + j) - opos;
                                    var l = p.LengthSquared();

                                    // The l > 0 test skips the vertex itself and any vertex at the
                                    // same position.
                                    if (l > 0)
                                    {
                                        float r = or + *(rPtr + j);
                                        var rr = r * r;
                                        var intf = Vector3.Normalize(p);
                                        float denom = l > rr ? l : rr;
                                        intv += intf / denom;
                                    }
                                }
                                *(ivelPtr + i) = Vector3.Clamp(ovel + dt * fconst * intv * minv, -MaxVelocity, MaxVelocity);
                            });
                        }
                    }
                    else
                    {
                        Parallel.For(0, Size, i =>
                        {
                            var opos = *(iposPtr + i);
                            var ovel = *(ivelPtr + i);
                            var or = *(rPtr + i);

                            var intv = new Vector3(0);

                            for (long j = 0; j < Size; ++j)
                            {
                                var p = *(iposPtr + j) - opos;
                                var l = p.LengthSquared();
                                if (l > 0)
                                {
                                    float r = or + *(rPtr + j);
                                    var rr = r * r;
                                    Vector3 intf = Vector3.Normalize(p);
                                    float denom = l > rr ? l : rr;
                                    intv += intf / denom;
                                }
                            }

                            *(ivelPtr + i) = Vector3.Clamp(ovel + dt * fconst * intv * minv, -MaxVelocity, MaxVelocity);
                        });
                    }
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Splits 0..Size into ranges and calls op once per vertex index from parallel workers. op
        /// must tolerate concurrent calls for different indices. The arrays stay pinned for the
        /// whole loop.
        /// </summary>
        public unsafe void ApplyOperator(Action<Graph7, long, float> op, float dt)
        {
            var rangePartitioner = Partitioner.Create(0, Size);
            fixed (Vector3* posPtr = Positions, velPtr = Velocities)
            {
                fixed (UIntVector2* edgesPtr = Edges)
                {
                    Parallel.ForEach(rangePartitioner, (range, loopState) =>
                    {
                        for (long i = range.Item1; i < range.Item2; ++i)
                        {
                            op(this, i, dt);
                        }
                    });
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// The same p array instance is passed to every call, so op should not modify it.
        /// </summary>
        public unsafe void ApplyOperator(Action<Graph7, long, float, float[]> op, float dt, params float[] p)
        {
            var rangePartitioner = Partitioner.Create(0, Size);

            fixed (Vector3* posPtr = Positions, velPtr = Velocities)
            {
                fixed (UIntVector2* edgesPtr = Edges)
                {
                    Parallel.ForEach(rangePartitioner, (range, loopState) =>
                    {
                        for (long i = range.Item1; i < range.Item2; ++i)
                        {
                            op(this, i, dt, p);
                        }
                    });
                }
            }

            IsUpToDate = false;
        }

        #endregion

        #region Transform

        /// <summary>
        /// Zero is ignored. Only the radius is scaled; the position is untouched.
        /// </summary>
        public override void ScaleBy(float s, long idx)
        {
            if (s == 0)
                return;

            Radii[idx] *= s;
            IsUpToDate = false;
        }

        public override void ScaleBy(float s, Vector3 c, long idx)
        {
            if (s == 0)
                return;

            Positions[idx] = c + s * (Positions[idx] - c);
            Radii[idx] *= s;

            IsUpToDate = false;
        }

        /// <summary>
        /// The radius factor is the root mean square of the components, sqrt(|s|²/3). s=(2,2,2)
        /// gives sqrt(12/3)=2, and s=(1,1,4) gives sqrt(6)≈2.449. Near-zero vectors are ignored.
        /// </summary>
        public override void ScaleBy(Vector3 s, long idx)
        {
            float sr = s.LengthSquared();

            if (sr <= float.Epsilon)
                return;

            Radii[idx] *= (float)Math.Sqrt(sr / 3);
            IsUpToDate = false;
        }

        public override void ScaleBy(Vector3 s, Vector3 c, long idx)
        {
            float sr = s.LengthSquared();
            if (sr <= float.Epsilon)
                return;

            // Scales the offset from c component-wise, then applies the same root-mean-square
            // factor to the radius.
            Positions[idx] = c + s * (Positions[idx] - c);
            Radii[idx] *= (float)Math.Sqrt(sr / 3);

            IsUpToDate = false;
        }


        /// <summary>
        /// The base call runs first; radii are then multiplied by the root-mean-square factor in
        /// parallel ranges. The early return comes after the base call, so an empty or near-zero
        /// scale reaches only the base.
        /// </summary>
        public override unsafe void ScaleBy(Vector3 s, Vector3 c)
        {
            float* rPtr;
            base.ScaleBy(s, c);

            float sr = s.LengthSquared();
            if (Size == 0 || sr <= float.Epsilon)
                return;
            sr = (float)Math.Sqrt(sr / 3);

            var rangePartitioner = Partitioner.Create(0, Size);

            fixed (float* pinnedR = Radii)
            {
                rPtr = pinnedR;

                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (long i = range.Item1; i < range.Item2; ++i)
                    {
                        var ptr = rPtr + i;
                        *ptr *= sr;
                    }
                });
            }
        }

        /// <summary>
        /// Radii are multiplied by s directly in parallel ranges; a zero s returns after the base
        /// call without touching radii.
        /// </summary>
        public override unsafe void ScaleBy(float s, Vector3 c)
        {
            float* rPtr;
            base.ScaleBy(s, c);

            if (Size == 0 || s == 0f)
                return;

            var rangePartitioner = Partitioner.Create(0, Size);

            fixed (float* pinnedR = Radii)
            {
                rPtr = pinnedR;

                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (long i = range.Item1; i < range.Item2; ++i)
                    {
                        var ptr = rPtr + i;
                        *ptr *= s;
                    }
                });
            }
        }
        #endregion

        #region Validation

        /// <summary>
        /// Base checks run first. After that, Edges must exist and every endpoint index must be
        /// below the Positions length; the first bad edge found stops the check and sets the
        /// message.
        /// </summary>
        protected override bool Validate(out string message)
        {
            if (!base.Validate(out message))
                return false;

            if (Edges == null)
            {
                message = "Edges are not initialized.";
                return false;
            }

            for (long i = 0; i < Edges.Length; ++i)
            {
                if (Edges[i].X >= Positions.Length)
                {
                    message = "Edge vertex 0 index out of Positions array range.";
                    return false;
                }

                if (Edges[i].Y >= Positions.Length)
                {
                    message = "Edge vertex 1 index out of Positions array range.";
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region --- Obsolete ---

        /// <summary>
        /// Out-of-range indices get a message instead of reaching the base description.
        /// </summary>
        public override string Description(long index)
        {
            if (index < 0 || index >= Size)
                return "primitive index out of range";

            return base.Description(index);
        }

        #endregion
    }
}
