/*
 * Holds a set of cubic Bezier curve segments on the host and mirrors them into a native
 * ray-tracing geometry through Dll7 calls. Each segment has four control points (V0..V3), a pair
 * of radii and either per-segment colors or one constant color, plus per-endpoint velocities,
 * fixed flags and a rest length used by a simple physics step. Resize or deserialization allocates
 * the host arrays, and Register creates the native handle. SendBuffers pushes host arrays to the
 * device, and SyncToGpuData pulls flagged buffers back. Transform, physics and smoothing methods
 * edit the arrays in place and mark the object as out of date so the next update resends them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace DralaRia.SharpOptiX
{
    public class BezierCurves7 : Geometry7, IDescribablePrimitives
    {
        /// <summary>
        /// Intersection program identifiers in file::entry form, offered as values for the
        /// isecProgram argument of the factory methods; the second selects the entry without
        /// endpoint handling.
        /// </summary>
        public static readonly string DefaultISecProgram = @"isec7_bezier.cu::__intersection__bezier";
        public static readonly string NoEndpointISecProgram = @"isec7_bezier_noendpt.cu::__intersection__bezier_noendpt";

        /// <summary>
        /// Must equal the length of bufferTypes and bufferSizes, because Register passes both
        /// arrays together with this count to the native setup call.
        /// </summary>
        const uint bufferCount = 7;

        #region geometry buffers and their types
        /// <summary>
        /// The entries are paired by position with bufferSizes, so reordering one array without the
        /// other hands the native side mismatched type/size pairs.
        /// </summary>
        readonly static uint[] bufferTypes = new uint[] { 0, 3, 5, 6, 1, 2, 4 };   // order acc to CBufPosType
        /// <summary>
        /// Element sizes in bytes: 12 fits a three-float element such as Vector3, and 8 fits a
        /// two-float element such as the Vector2 radii.
        /// </summary>
        readonly static uint[] bufferSizes = new uint[] { 12, 12, 12, 12, 12, 12, 8 };   // order acc to CBufPosType

        /// <summary>
        /// Maps this geometry's logical buffers onto the shared slot enum, reusing generic slot
        /// names for curve data, so code that works with slots reaches the right array.
        /// </summary>
        readonly static Dictionary<Buffers, GeometryBufferIndex> bufferIndexMap = new Dictionary<Buffers, GeometryBufferIndex>
        {
            { Buffers.V0, GeometryBufferIndex.Positions },        // V0 <==> POSITIONS
            { Buffers.V1, GeometryBufferIndex.Edges },            // V1 <==> EDGES
            { Buffers.V2, GeometryBufferIndex.TexCoords },        // V2 <==> TEXCOORDS
            { Buffers.V3, GeometryBufferIndex.TexCoordsIdx  },    // V3 <==> TEXCOORDS_IDX
            { Buffers.Radii, GeometryBufferIndex.NormalsIdx  },   // Radii <==> NORMALS_IDX!!!
            { Buffers.Colors0, GeometryBufferIndex.Colors  },     // Colors0 <==> COLORS
            { Buffers.Colors1, GeometryBufferIndex.Indices  },    // Colors1 <==> INDICES
        };

        /// <summary>
        /// A Buffers value missing from the map makes the dictionary indexer throw
        /// KeyNotFoundException.
        /// </summary>
        public override GeometryBufferIndex BufferIndex(Buffers b) => bufferIndexMap[b];
        #endregion

        #region constructors

        /// <summary>
        /// Registers immediately but does not call Resize, so the data arrays stay unallocated
        /// until Resize or deserialization fills them.
        /// </summary>
        public static BezierCurves7 Create(uint context, string name, string material, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new BezierCurves7(context, name, material, null, isecProgram, materials, textures);
        }

        /// <summary>
        /// Same as Create, followed by allocation of every per-segment array for exactly one
        /// segment.
        /// </summary>
        public static BezierCurves7 CreateOne(uint context, string name, string material, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            var p = new BezierCurves7(context, name, material, null, isecProgram, materials, textures);
            p.Resize(1);
            return p;
        }

        /// <summary>
        /// nPrimitives must be at least 1, or Resize throws ArgumentOutOfRangeException after the
        /// native geometry already exists.
        /// </summary>
        public static BezierCurves7 CreateN(uint context, string name, string material, string isecProgram, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            var p = new BezierCurves7(context, name, material, null, isecProgram, materials, textures);
            p.Resize(nPrimitives);
            return p;
        }

        /// <summary>
        /// Creates the native geometry once per instance: a non-zero Context means it was already
        /// registered, and the call returns false without touching the native side.
        /// </summary>
        public override unsafe bool Register(uint context, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            // Context is assigned before the material lookup, so if the lookup throws the object
            // still counts as registered for later calls.
            if (Context != 0) return false;

            Context = context;

            // get material record 
            Material7 rayTypeMaterial;
            // The material name comes from the base class, and a missing entry aborts registration
            // with an ApplicationException.
            if (!materials.TryGetValue(Material, out rayTypeMaterial))
                throw new ApplicationException(string.Format("Material {0} not found.", Material));

            // NB: we assume the intersect-program has been succesfully compiled and therefore is valid.

            // construct new geometry object.
            StringBuilder fbComments = new StringBuilder(8192);
            // The static arrays are pinned only for the duration of the native call, so the native
            // side must copy them instead of keeping the pointers.
            fixed (uint* pBufTypes = bufferTypes, pBufSizes = bufferSizes)
            {
                // A positive return value is the new geometry handle, and zero or negative signals
                // failure with text written into fbComments.
                int geomHandle = Dll7.ApiSetupPrimitivesGeometry(context,
                    (uint)GeometryType.BezierCurves,          // primitive type
                    0,                                      // handle (0 : create new instance)
                    ISecProgram,                            // intersection program
                    pBufTypes,                              // buffer types
                    pBufSizes,                              // buffer sizes
                    bufferCount,                        // amount of buffers created
                    rayTypeMaterial,
                    fbComments);                            // feedback/error output

                // The int handle is cast to uint only after the positivity check, so a negative
                // error code never becomes a large handle value.
                if (geomHandle > 0)
                {
                    Handle = (uint)geomHandle;
                }
                else
                {
                    string msg = "BezierCurves construction failed.";
                    // Native feedback text is appended only when more than one character came
                    // back.
                    if (fbComments.Length > 1)
                        msg += Environment.NewLine + fbComments.ToString();

                    throw new ApplicationException(msg);
                }
            }

            return true;
        }
        #endregion 

        #region properties
        /// <summary>
        /// Velocity cap. Control points within the world move with a speed, but will not move faster than
        /// this value.
        /// </summary>
        [JsonConverter(typeof(Vector3Converter))]
        public Vector3 MaxVelocity { get; set; } = new Vector3(1000);
        /// <summary>
        /// Radius of the sphere around the origin that MoveForward keeps curve endpoints inside.
        /// </summary>
        public float WorldRadius { get; set; } = 10;

        /// <summary>
        /// Used by SendBuffers as the single color for all segments while neither per-segment color
        /// array exists.
        /// </summary>
        [JsonConverter(typeof(Vector3Converter))]
        public Vector3 ConstantColor { get; set; } = new Vector3(0.94f);

        /// <summary>
        /// Registration runs inside the constructor, so the object holds a native handle before the
        /// factory methods call Resize.
        /// </summary>
        protected BezierCurves7(uint context, string name, string material, string displacement, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
            : base(name, material, displacement, isecProgram)
        {
            Type = GeometryType.BezierCurves;
            Register(context, materials, textures);
        }

        /// <summary>
        /// Used by Newtonsoft.Json during deserialization: Size is set here so the array property
        /// setters that run afterwards know the element count, and no native registration happens
        /// on this path.
        /// </summary>
        [JsonConstructor]
        public BezierCurves7(string name, long size, string material, string displacement, string isecProgram) : base(name, material, displacement, isecProgram)
        {
            Type = GeometryType.BezierCurves;

            Size = size;
        }
        #endregion

        #region creation using reflection
        /// <summary>
        /// Builds an object with only a name, with no context, arrays or native handle.
        /// </summary>
        public static BezierCurves7 Create(string name)
        {
            return new BezierCurves7(name);
        }

        protected BezierCurves7(string name) : base(name)
        {
            Type = GeometryType.BezierCurves;
        }
        #endregion

        #region override resize, deal with Velocity etc too
        /// <summary>
        /// Number of segments. Every per-segment array is expected to have this length, and
        /// Validate checks it.
        /// </summary>
        public override long Size { get; protected set; }

        /// <summary>
        /// Resize the amount of primitives in this structure.
        /// </summary>
        /// <param name="size"></param>
        public void Resize(long size)
        {
            // Resizing allocates fresh zeroed arrays instead of copying, so all control points,
            // radii, rest lengths, velocities and fixed flags are lost; passing the current size
            // does nothing and keeps the data.
            if (size == Size)
                return;
            else if (size < 1)
                throw new ArgumentOutOfRangeException(nameof(size), "BeizerCurve needs min 1 segment.");

            // update all parameters in all data buffers 

            //≈ all buffers sizes for given primitve type (geom_base.h)
            V0 = new Vector3[size];
            // Only the four control-point arrays and L are replaced here; the colors and radii
            // follow below.
            V1 = new Vector3[size];
            V2 = new Vector3[size];
            V3 = new Vector3[size];
            L = new float[size];
            // The test reads the backing fields, so an object in constant-color mode stays in that
            // mode, while one with per-segment colors gets both arrays reallocated at the new
            // size.
            if (!IsConstantColor)
            {
                Colors0 = new Vector3[size];
                Colors1 = new Vector3[size];
            }
            // Radii hold two values per segment, one for each end.
            Radii = new Vector2[size];

            // extra physics
            VelocitiesStart = new Vector3[size];
            // The velocity and fixed-flag arrays are not sent to the device; only the physics
            // methods on the host read them.
            VelocitiesEnd = new Vector3[size];
            FixedStart = new bool[size];
            FixedEnd = new bool[size];

            // Size is updated only after all arrays exist, so the lazy color getters allocate at
            // the new length.
            Size = size;

            // Clearing IsUploaded forces a full upload next time, because the device buffers still
            // have the old length.
            IsUploaded = false;
        }
        #endregion

        #region syncing
        /// <summary>
        /// Copies device buffers back into the host arrays. GpuDataModified is read as a Buffers
        /// bit set, and only the flagged arrays are refreshed. Before the first upload there is
        /// nothing on the device, so the method returns true without work.
        /// </summary>
        public override unsafe bool SyncToGpuData()
        {
            if (!IsUploaded) return true;

            // Each flagged buffer is pinned and downloaded on its own, and the results are
            // AND-combined so that one failure makes the whole call return false while the other
            // downloads still run.
            Buffers buffs = (Buffers)GpuDataModified;

            StringBuilder fbComments = new StringBuilder(256);
            bool success = true;

            if (buffs.HasFlag(Buffers.V0))
            {
                // The host array must already hold Size elements, because the native call writes
                // Size entries through the pinned pointer.
                fixed (Vector3* pDevV0 = V0)
                    success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.V0, pDevV0, fbComments) == 1;
            }
            if (buffs.HasFlag(Buffers.V1))
            {
                fixed (Vector3* pDevV1 = V1)
                    success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.V1, pDevV1, fbComments) == 1;
            }

            if (buffs.HasFlag(Buffers.V2))
            {
                fixed (Vector3* pDevV2 = V2)
                    success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.V2, pDevV2, fbComments) == 1;
            }

            if (buffs.HasFlag(Buffers.V3))
            {
                fixed (Vector3* pDevV3 = V3)
                    success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.V3, pDevV3, fbComments) == 1;
            }

            if (buffs.HasFlag(Buffers.Radii))
            {
                fixed (Vector2* pDevRadii = Radii)
                    success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.R, pDevRadii, fbComments) == 1;
            }

            // Reading Colors0 here allocates it if absent, so a download into a constant-color
            // object switches it to per-segment colors.
            if (buffs.HasFlag(Buffers.Colors0))
            {
                fixed (Vector3* pDevColors0 = Colors0)
                    success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.Colors0, pDevColors0, fbComments) == 1;
            }
            if (buffs.HasFlag(Buffers.Colors1))
            {
                fixed (Vector3* pDevColors1 = Colors1)
                    success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.Colors1, pDevColors1, fbComments) == 1;
            }

            // The modification flags are cleared even when a download failed, so a failed buffer
            // is not retried automatically.
            GpuDataModified = 0;

            return success;
        }
        #endregion

        #region pin to pinnable struct
        /// <summary>
        /// Pins one host array and describes it to the caller as a float matrix of shape
        /// {components, count}. The pinned GCHandle keeps the array in place until Free is called
        /// on it, so whoever receives the GCBuffer owns the release.
        /// </summary>
        protected override GCBuffer PinDataInternal(Buffers kind)
        {
            switch (kind)
            {
                case Buffers.V0:
                    return new GCBuffer
                    {
                        BufferHandle = GCHandle.Alloc(V0, GCHandleType.Pinned),
                        Shape = new uint[] { 3, (uint)V0.Length },
                        Type = DataType.FloatType
                    };
                case Buffers.V1:
                    return new GCBuffer
                    {
                        BufferHandle = GCHandle.Alloc(V1, GCHandleType.Pinned),
                        Shape = new uint[] { 3, (uint)V1.Length },
                        Type = DataType.FloatType
                    };
                case Buffers.V2:
                    return new GCBuffer
                    {
                        BufferHandle = GCHandle.Alloc(V2, GCHandleType.Pinned),
                        Shape = new uint[] { 3, (uint)V2.Length },
                        Type = DataType.FloatType
                    };
                case Buffers.V3:
                    return new GCBuffer
                    {
                        BufferHandle = GCHandle.Alloc(V3, GCHandleType.Pinned),
                        Shape = new uint[] { 3, (uint)V3.Length },
                        Type = DataType.FloatType
                    };
                // Pinning either color buffer goes through the lazy getter and allocates the array
                // if needed, which leaves constant-color mode.
                case Buffers.Colors0:
                    return new GCBuffer
                    {
                        BufferHandle = GCHandle.Alloc(Colors0, GCHandleType.Pinned),
                        Shape = new uint[] { 3, (uint)Colors0.Length },
                        Type = DataType.FloatType
                    };
                case Buffers.Colors1:
                    return new GCBuffer
                    {
                        BufferHandle = GCHandle.Alloc(Colors1, GCHandleType.Pinned),
                        Shape = new uint[] { 3, (uint)Colors1.Length },
                        Type = DataType.FloatType
                    };
                // Radii are Vector2, so the first dimension is 2 instead of 3.
                case Buffers.Radii:
                    return new GCBuffer
                    {
                        BufferHandle = GCHandle.Alloc(Radii, GCHandleType.Pinned),
                        Shape = new uint[] { 2, (uint)Radii.Length },
                        Type = DataType.FloatType
                    };
            }
            // Reached by any Buffers value without a case above, including combined flags.
            throw new ArgumentException(string.Format("Buffer {0} not available in this geometry.", kind.ToString()));
        }
        #endregion

        #region upload
        /// <summary>
        /// Both paths pass SendBuffers as the callback that decides what each buffer contains;
        /// UploadAll presumably sends everything and UpdateMasked only what the mask names.
        /// </summary>
        public override bool Upload() => UploadAll(SendBuffers);

        public override bool Update(uint mask, bool updateAccel) => UpdateMasked(mask, SendBuffers);

        /// <summary>
        /// Send the control points, radii and colors (or the constant color) the mask names.
        /// </summary>
        private bool SendBuffers(Buffers mask)
        {
            // Sends control points and radii in one call, restricted to the flags set in mask.
            bool success = UploadBuffers(mask, (uint)Size, (Buffers.V0, V0), (Buffers.V1, V1), (Buffers.V2, V2), (Buffers.V3, V3), (Buffers.Radii, Radii));

            // The color branch runs when any color flag is set, and in per-segment mode it then
            // uploads both color arrays whichever one was named.
            if (mask.HasAnyFlag(Buffers.Colors))
            {
                if (IsConstantColor)
                {
                    // In constant-color mode no color array is touched, so neither is allocated by
                    // this call.
                    success &= Dll7.ApiSetupConstColor(Context, Handle, ConstantColor) == 1;
                }
                else
                {
                    success &= UploadBuffers(Buffers.Colors, (uint)Size, (Buffers.Colors0, Colors0), (Buffers.Colors1, Colors1));
                    // After the per-segment colors are uploaded, the constant-color slot is set to
                    // a vector of all -1 components instead of ConstantColor.
                    success &= Dll7.ApiSetupConstColor(Context, Handle, new Vector3(-1)) == 1;
                }
            }

            return success;
        }
        #endregion

        #region transformations
        /// <summary>
        /// Mean of the four control points. For example V0=(0,0,0), V1=(1,0,0), V2=(2,0,0),
        /// V3=(3,0,0) gives (1.5,0,0).
        /// </summary>
        public override Vector3 GetPrimitiveCenter(long idx) => 0.25f * (V0[idx] + V1[idx] + V2[idx] + V3[idx]);

        /// <summary>
        /// Translates every control point of every segment by v; radii and velocities are
        /// unchanged.
        /// </summary>
        public override unsafe void MoveBy(Vector3 v)
        {
            if (Size == 0)
                return;

            // The range partitioner splits 0..Size into contiguous chunks, so each worker writes a
            // disjoint set of indices and no locking is needed.
            var partitioner = Partitioner.Create(0, Size);

            fixed (Vector3* fV0 = V0, fV1 = V1, fV2 = V2, fV3 = V3)
            {
                // C# does not allow a fixed local inside a lambda, so the pinned pointers are
                // copied into plain locals that the lambda can capture; the arrays stay pinned
                // until the fixed block ends, which is after Parallel.ForEach returns.
                Vector3* pV0 = fV0, pV1 = fV1, pV2 = fV2, pV3 = fV3;
                Parallel.ForEach(partitioner, range =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        *(pV0 + i) += v;
                        *(pV1 + i) += v;
                        *(pV2 + i) += v;
                        *(pV3 + i) += v;
                    }
                });
            }

            // Marks the host data as newer than the device copy.
            IsUpToDate = false;
        }

        /// <summary>
        /// Index idx must lie in 0..Size-1, or the array access throws IndexOutOfRangeException.
        /// </summary>
        public override void MoveBy(Vector3 v, long idx)
        {
            V0[idx] += v;
            V1[idx] += v;
            V2[idx] += v;
            V3[idx] += v;

            IsUpToDate = false;
        }

        /// <summary>
        /// Rotates about the pivot c by moving each point into pivot-relative coordinates, applying
        /// m, then moving back; any translation part of m is also applied. Radii are not changed.
        /// </summary>
        public override unsafe void RotateBy(Matrix4x4 m, Vector3 c)
        {
            if (Size == 0)
                return;

            var partitioner = Partitioner.Create(0, Size);

            // The same pointer-copy pattern as MoveBy lets the parallel lambda write through
            // pinned arrays.
            fixed (Vector3* fV0 = V0, fV1 = V1, fV2 = V2, fV3 = V3)
            {
                Vector3* pV0 = fV0, pV1 = fV1, pV2 = fV2, pV3 = fV3;
                Parallel.ForEach(partitioner, range =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        *(pV0 + i) = Vector3.Transform((*(pV0 + i) - c), m) + c;
                        *(pV1 + i) = Vector3.Transform((*(pV1 + i) - c), m) + c;
                        *(pV2 + i) = Vector3.Transform((*(pV2 + i) - c), m) + c;
                        *(pV3 + i) = Vector3.Transform((*(pV3 + i) - c), m) + c;
                    }
                });
            }

            IsUpToDate = false;
        }

        public override void RotateBy(Matrix4x4 m, Vector3 c, long idx)
        {
            V0[idx] = Vector3.Transform((V0[idx] - c), m) + c;
            V1[idx] = Vector3.Transform((V1[idx] - c), m) + c;
            V2[idx] = Vector3.Transform((V2[idx] - c), m) + c;
            V3[idx] = Vector3.Transform((V3[idx] - c), m) + c;

            IsUpToDate = false;
        }

        /// <summary>
        /// A uniform factor of zero is ignored, so the curves are never collapsed onto c.
        /// </summary>
        public override unsafe void ScaleBy(float s, Vector3 c)
        {
            if (Size == 0 || s == 0.0f)
                return;

            var partitioner = Partitioner.Create(0, Size);

            // Radii are scaled by the same factor as the distances from c. For example with c at
            // the origin and s=2, a point (1,2,3) becomes (2,4,6) and radii (0.1,0.2) become
            // (0.2,0.4).
            fixed (Vector3* fV0 = V0, fV1 = V1, fV2 = V2, fV3 = V3)
            fixed (Vector2* f_r = Radii)
            {
                Vector3* pV0 = fV0, pV1 = fV1, pV2 = fV2, pV3 = fV3;
                Vector2* p_r = f_r;
                Parallel.ForEach(partitioner, range =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        *(pV0 + i) = c + s * (*(pV0 + i) - c);
                        *(pV1 + i) = c + s * (*(pV1 + i) - c);
                        *(pV2 + i) = c + s * (*(pV2 + i) - c);
                        *(pV3 + i) = c + s * (*(pV3 + i) - c);
                        *(p_r + i) *= s;
                    }
                });
            }

            IsUpToDate = false;
        }

        /// <summary>
        /// Single-segment version of the uniform scale, with the same zero guard.
        /// </summary>
        public override void ScaleBy(float s, Vector3 c, long idx)
        {
            if (s != 0.0f) // do not scale to oblivion...
            {
                V0[idx] = c + s * (V0[idx] - c);
                V1[idx] = c + s * (V1[idx] - c);
                V2[idx] = c + s * (V2[idx] - c);
                V3[idx] = c + s * (V3[idx] - c);
                Radii[idx] *= s;

                IsUpToDate = false;
            }
        }

        /// <summary>
        /// Scales each axis separately about c. Radii have no direction, so they get one factor,
        /// the root mean square of the components.
        /// </summary>
        public override unsafe void ScaleBy(Vector3 s, Vector3 c)
        {
            // A factor whose squared length is at or below float.Epsilon is treated as zero and
            // ignored.
            float r2 = s.LengthSquared();

            if (Size == 0 || r2 <= float.Epsilon)
                return;

            // sqrt(|s|^2/3) equals the uniform factor when all components match: s=(2,2,2) gives
            // sqrt(12/3)=2, while s=(1,1,4) gives sqrt(18/3), about 2.449.
            r2 = (float)Math.Sqrt(r2 / 3);

            var partitioner = Partitioner.Create(0, Size);

            fixed (Vector3* fV0 = V0, fV1 = V1, fV2 = V2, fV3 = V3)
            fixed (Vector2* f_r = Radii)
            {
                Vector3* pV0 = fV0, pV1 = fV1, pV2 = fV2, pV3 = fV3;
                Vector2* p_r = f_r;
                Parallel.ForEach(partitioner, range =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        *(pV0 + i) = c + s * (*(pV0 + i) - c);
                        *(pV1 + i) = c + s * (*(pV1 + i) - c);
                        *(pV2 + i) = c + s * (*(pV2 + i) - c);
                        *(pV3 + i) = c + s * (*(pV3 + i) - c);
                        *(p_r + i) *= r2;
                    }
                });
            }

            IsUpToDate = false;
        }

        /// <summary>
        /// Single-segment version of the per-axis scale, using the same root-mean-square radius
        /// factor.
        /// </summary>
        public override void ScaleBy(Vector3 s, Vector3 c, long idx)
        {
            float r2 = s.LengthSquared();
            if (r2 > float.Epsilon) // do not scale to oblivion...
            {
                V0[idx] = c + s * (V0[idx] - c);
                V1[idx] = c + s * (V1[idx] - c);
                V2[idx] = c + s * (V2[idx] - c);
                V3[idx] = c + s * (V3[idx] - c);
                Radii[idx] *= (float)Math.Sqrt(r2 / 3);

                IsUpToDate = false;
            }
        }

        /// <summary>
        /// Apply physics to control points stored in velocity buffers. This call adds accelerations to
        /// current positions and directly updates the positions. It does not affect the control points
        /// themselves.
        /// 
        /// Notes: this is a dumb version. The friction parameters scales with dt.; can easily be
        /// adjusted for MoveBy, or refined to inlude accelerations instead of velocities.
        /// </summary>
        /// <param name="dt"></param>
        public virtual void MoveForward(float dt, float worldFriction = 0.0f)
        {
            // The squared radius is compared against squared positions, so no square root is taken
            // on the common path.
            float rmax2 = WorldRadius * WorldRadius;

            // Each iteration reads and writes only index i, so segments can run in parallel. Only
            // the endpoints V0 and V3 move, and the inner control points V1 and V2 stay put.
            Parallel.For(0, Size, i =>
            {
                // Velocities are copied out, changed locally and written back at the end of the
                // iteration, including for fixed endpoints, whose values stay unchanged.
                Vector3 vStart = VelocitiesStart[i];
                Vector3 vEnd = VelocitiesEnd[i];

                Vector3 p0 = V0[i];
                Vector3 p1 = V3[i];

                float r = (p0 - p1).Length();
                if (!FixedStart[i])
                {
                    // The step uses the velocity from before friction and clamping. Friction then
                    // removes worldFriction*dt of the velocity, and the clamp caps each component
                    // separately to +/-MaxVelocity.
                    Vector3 u0 = dt * vStart;
                    vStart = Vector3.Clamp(vStart - (worldFriction * u0), -MaxVelocity, MaxVelocity);
                    p0 += u0;

                    // if the distance from origin is larger than the radius then flip the 
                    // velocity vector depending on its location and turn it away from the
                    // origin. Position is updated. This is just a dumb first version, better
                    // criteria should be used.
                    if (p0.LengthSquared() > rmax2)
                    {
                        // An endpoint that left the sphere is pulled back onto its surface, and
                        // its velocity is mirrored across the surface so the radial part reverses.
                        // For example, with WorldRadius 10, p0=(12,0,0) becomes (10,0,0) and
                        // velocity (5,1,0) becomes (-5,1,0); the sign of the normal does not
                        // affect Reflect.
                        Vector3 p0Norm = Vector3.Normalize(p0);
                        p0 = WorldRadius * p0Norm;
                        vStart = Vector3.Reflect(vStart, -p0Norm);
                    }

                    V0[i] = p0;
                }
                if (!FixedEnd[i])
                {
                    var u1 = dt * vEnd;
                    vEnd = Vector3.Clamp(vEnd - (worldFriction * u1), -MaxVelocity, MaxVelocity);
                    p1 += u1;

                    // Same sphere containment for the end point as for the start point.
                    if (p1.LengthSquared() > rmax2)
                    {
                        Vector3 p1Norm = Vector3.Normalize(p1);
                        p1 = WorldRadius * p1Norm;
                        vEnd = Vector3.Reflect(vEnd, -p1Norm);
                    }

                    V3[i] = p1;
                }

                VelocitiesStart[i] = vStart;
                VelocitiesEnd[i] = vEnd;
            });

            IsUpToDate = false;
        }

        /// <summary>
        /// Add desired stretch to a section of control points stored in velocity buffers. This call adds 
        /// accelerations to current positions and directly updates the positions. It does not affect the 
        /// control points themselves.
        /// 
        /// N.B. this is a simple, approximate version.
        /// </summary>
        /// <param name="dt">time step</param>
        /// <param name="m">mass of the control point</param>
        /// <param name="flong">Constant controlling strength which the curve wants to keep its current length</param>
        /// <param name="ftrans">Constant controlling strength which the curve wants to straigten again</param>
        public virtual void ApplyStretch(float dt, float m, float flong, float ftrans)
        {
            // dt/m turns a force-like term into a velocity change, so m must be non-zero.
            float invm = dt / m;

            // Only the velocities are changed here, and the positions move on the next
            // MoveForward. The rest length L must be set first, for example with SetL(); otherwise
            // L is zero after Resize and stretch pulls the ends together with strength flong times
            // the chord length.
            Parallel.For(0, Size, i =>
            {
                Vector3 vStart = VelocitiesStart[i];
                Vector3 vEnd = VelocitiesEnd[i];

                Vector3 t = V3[i] - V0[i];

                Vector3 tangent = Vector3.Normalize(t);

                // Both tangents point outward from the curve ends, V1 to V0 at the start and V2 to
                // V3 at the end, so a straight curve with inner points between its ends gives a
                // dot product of -1.
                Vector3 tangentStart = Vector3.Normalize(V0[i] - V1[i]);
                Vector3 tangentEnd = Vector3.Normalize(V3[i] - V2[i]);

                float pTot = Vector3.Dot(tangentStart, tangentEnd);
                // Maps the dot product from [-1,1] to [0,1]: a straight segment gets 0 and no
                // straightening push, and a fully folded hairpin with parallel outward tangents
                // gets 1.
                float pTotClamp = 0.5f * (1 + pTot);

                // Calculate the dirsplacement of the length of the curve
                float l = t.Length();
                // A positive stretch means the chord is longer than the rest length, and
                // subtracting stretch*tangent then pushes each free end inward to shorten it.
                float stretch = flong * (l - L[i]);

                if (!FixedStart[i])
                {
                    // tangentStart*pTot - tangentEnd is minus the part of tangentEnd orthogonal to
                    // tangentStart, so the push is perpendicular to the start tangent.
                    Vector3 ortho = tangentStart * pTot - tangentEnd;
                    ortho.NormalizeSafe();

                    var u0 = ftrans * pTotClamp * ortho - stretch * tangentStart;
                    VelocitiesStart[i] = Vector3.Clamp(vStart + invm * u0, -MaxVelocity, MaxVelocity);
                }
                if (!FixedEnd[i])
                {
                    // Mirror of the start case: the part of tangentStart orthogonal to tangentEnd,
                    // negated, gives the sideways direction for the end point.
                    Vector3 ortho = tangentEnd * pTot - tangentStart;
                    ortho.NormalizeSafe();

                    var u1 = ftrans * pTotClamp * ortho - stretch * tangentEnd;
                    VelocitiesEnd[i] = Vector3.Clamp(vEnd + invm * u1, -MaxVelocity, MaxVelocity);
                }
            });
        }

        /// <summary>
        /// Apply constant force to the control points (the velocities of both endpoints change). If this method will work
        /// depends on the type of curve endpoint primitive which is used.
        /// </summary>
        /// <param name="f"></param>
        /// <param name="dt"></param>
        /// <param name="m"></param>
        public void ApplyForceVector(Vector3 f, float dt, float m)
        {
            // Every free endpoint gets the same velocity change f*dt/m. For example f=(0,-9.8,0),
            // dt=0.1 and m=1 add (0,-0.98,0), then each component is clamped to MaxVelocity.
            float invm = dt / m;

            Parallel.For(0, Size, i =>
            {
                Vector3 u = invm * f;
                if (!FixedStart[i])
                {
                    VelocitiesStart[i] = Vector3.Clamp(VelocitiesStart[i] + u, -MaxVelocity, MaxVelocity);
                }
                if (!FixedEnd[i])
                {
                    VelocitiesEnd[i] = Vector3.Clamp(VelocitiesEnd[i] + u, -MaxVelocity, MaxVelocity);
                }
            });

            IsUpToDate = false;
        }

        /// <summary>
        /// Apply a custom operator in parallel to every primitive.
        /// </summary>
        /// <param name="op"></param>
        public void ApplyOperator(Action<BezierCurves7, long> op)
        {
            // op runs concurrently for different indices, so it should only write data belonging
            // to the index it receives.
            Parallel.For(0, Size, i =>
            {
                op(this, i);
            });

            IsUpToDate = false;
        }
        /// <summary>
        /// Variant that also hands the time step to the operator, with the same concurrency rule.
        /// </summary>
        public void ApplyOperator(Action<BezierCurves7, long, float> op, float dt)
        {
            Parallel.For(0, Size, i =>
            {
                op(this, i, dt);
            });

            IsUpToDate = false;
        }

        /// <summary>
        /// Evaluate primitive idx at parameter t.
        /// </summary>
        /// <param name="idx"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        public Vector3 Eval(long idx, float t)
        {
            // De Casteljau evaluation: three rounds of linear interpolation give the cubic point.
            // t=0 yields V0 and t=1 yields V3, and for evenly spaced points
            // (0,0,0),(1,0,0),(2,0,0),(3,0,0) and t=0.5 the result is (1.5,0,0).
            var a0 = Vector3.Lerp(V0[idx], V1[idx], t);
            var a1 = Vector3.Lerp(V1[idx], V2[idx], t);
            var a2 = Vector3.Lerp(V2[idx], V3[idx], t);

            var b0 = Vector3.Lerp(a0, a1, t);
            var b1 = Vector3.Lerp(a1, a2, t);

            return Vector3.Lerp(b0, b1, t);
        }

        /// <summary>
        /// Evaluate primtiive idx at parameter t to get both positions and tangent.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="pos"></param>
        /// <param name="tg"></param>
        public void Eval(long idx, float t, out Vector3 pos, out Vector3 tg)
        {
            // Same de Casteljau steps as the single-result Eval, keeping the second-level points
            // for the tangent.
            var a0 = Vector3.Lerp(V0[idx], V1[idx], t);
            var a1 = Vector3.Lerp(V1[idx], V2[idx], t);
            var a2 = Vector3.Lerp(V2[idx], V3[idx], t);

            var b0 = Vector3.Lerp(a0, a1, t);
            var b1 = Vector3.Lerp(a1, a2, t);

            pos = Vector3.Lerp(b0, b1, t);
            // 3*(b1-b0) is the derivative of the cubic at t, so at t=0 it equals 3*(V1-V0); it is
            // not normalized.
            tg = 3 * (b1 - b0);
        }
        #endregion

        #region stretch parameters

        /// <summary>
        /// Rest length per segment, compared with the current V0-V3 chord length in ApplyStretch.
        /// </summary>
        [JsonIgnore]
        public float[] L { get; private set; }

        /// <summary>
        /// Sum of the rest lengths
        /// </summary>
        [JsonIgnore]
        public float TotLength
        {
            // Sums the stored rest lengths, not the current curve lengths.
            get
            {
                float l = 0;
                for (var idx = 0; idx < Size; ++idx)
                    l += L[idx];
                return l;
            }
        }


        /// <summary>
        /// Put all the rest length params to l0
        /// </summary>
        /// <param name="l0"></param>
        public void SetL(float l0)
        {
            // Gives every segment the same rest length l0.
            for (long idx = 0; idx < Size; ++idx)
                L[idx] = l0;
        }

        /// <summary>
        /// Sets each rest length to the straight distance between the endpoints, not the arc
        /// length: V0=(0,0,0), V3=(3,4,0) gives 5 whatever V1 and V2 are.
        /// </summary>
        public void SetL()
        {
            for (long idx = 0; idx < Size; ++idx)
            {
                L[idx] = (V3[idx] - V0[idx]).Length();
            }
        }


        /// <summary>
        /// Smoothen out the control points of the sectionextend from index i0..i1-1. The two first
        /// and two last control points are dealt with separately. There values are set to preserve the
        /// shape of the first and the last bezier curve segment, and if a wholly different geometric
        /// shape is preferred, then those first and last control points should be adapted.
        /// </summary>
        /// <param name="i0"></param>
        /// <param name="i1"></param>
        /// <param name="f"></param>
        public void Smoothen(long i0 = 0, long i1 = -1, float f=1.0f)
        {
            // A negative i1, including the default -1, means up to the last segment, so the
            // default smooths all segments.
            if (i0 < 0) i0 = 0;
            if (i1 < 0) i1 = Size;

            // The first segment's start handle lies one third (0.33) along its own chord, which
            // leaves its start direction unchanged.
            V1[i0] = V0[i0] + 0.33f * (V3[i0] - V0[i0]);

            for (long i = i0 + 1; i < i1; ++i)
            {
                // s spans from the start of the previous segment to the end of the current one,
                // and f blends each handle between the segment's own one-third chord handle (f=0)
                // and this shared direction (f=1). With f=1 and a shared junction point, both
                // handles at the junction lie on one line.
                var s = 0.2f * (V3[i] - V0[i - 1]);

                var d1 = 0.33f * (V3[i - 1] - V0[i - 1]);
                // Example with f=1, segments (0,0,0)-(1,0,0) and (1,0,0)-(2,1,0): s=(0.4,0.2,0),
                // so V2[0] becomes (0.6,-0.2,0) and V1[1] becomes (1.4,0.2,0).
                V2[i - 1] = V3[i - 1] - Vector3.Lerp(d1, s, f);

                var d2 = 0.33f * (V3[i] - V0[i]);
                V1[i] = V0[i] + Vector3.Lerp(d2, s, f);
            }

            // The last segment's end handle is set one third back along its own chord, the same
            // way as the first start handle.
            V2[i1 - 1] = V3[i1 - 1] - 0.33f * (V3[i1 - 1] - V0[i1 - 1]);
            IsUpToDate = false;
        }
        #endregion

        #region buffer properties
        // ============ begin buffer using property methods of PointCurves
        [JsonIgnore] public Vector3[] V0 { get; private set; }
        /// <summary>
        /// Flat float form of V0 used for JSON, since V0 itself is ignored by the serializer.
        /// </summary>
        public float[] V0Array { get => SerializeHelper.ToArray(V0, false); set => V0 = SerializeHelper.Vector3FromArray(value, 0); }

        [JsonIgnore] public Vector3[] V1 { get; private set; }
        public float[] V1Array { get => SerializeHelper.ToArray(V1, false); set => V1 = SerializeHelper.Vector3FromArray(value, 0); }

        [JsonIgnore] public Vector3[] V2 { get; private set; }
        public float[] V2Array { get => SerializeHelper.ToArray(V2, false); set => V2 = SerializeHelper.Vector3FromArray(value, 0); }

        [JsonIgnore] public Vector3[] V3 { get; private set; }
        public float[] V3Array { get => SerializeHelper.ToArray(V3, false); set => V3 = SerializeHelper.Vector3FromArray(value, 0); }

        /// <summary>
        /// Constant-color mode holds only while neither backing array exists. Any read of Colors0
        /// or Colors1 allocates one and ends that mode.
        /// </summary>
        [JsonIgnore] public bool IsConstantColor => _colors0 == null && _colors1 == null;
        /// <summary>
        /// Newtonsoft.Json calls ShouldSerialize methods by naming convention, so ConstantColor is
        /// written only in constant-color mode.
        /// </summary>
        public bool ShouldSerializeConstantColor() => IsConstantColor;

        // colors arrays are allocated only if needed
        Vector3[] _colors0; Vector3[] _colors1;

        /// <summary>
        /// Colors0 is allocated on-the-fly.
        /// </summary>
        [JsonIgnore] public Vector3[] Colors0 { get { if (_colors0 == null) _colors0 = new Vector3[Size]; return _colors0; } private set { _colors0 = value; } }
        /// <summary>
        /// The getter reads Colors0 and so allocates it. ShouldSerializeColors0Array checks the
        /// backing field directly so that deciding whether to write never triggers allocation.
        /// </summary>
        public float[] Colors0Array { get => SerializeHelper.ToArray(Colors0, true); set => Colors0 = SerializeHelper.Vector3FromArray(value, Size); }
        public bool ShouldSerializeColors0Array() => Size > 0 && _colors0 != null;

        /// <summary>
        /// Colors1 is allocated on-the-fly.
        /// </summary>
        [JsonIgnore] public Vector3[] Colors1 { get { if (_colors1 == null) _colors1 = new Vector3[Size]; return _colors1; } private set { _colors1 = value; } }
        public float[] Colors1Array { get => SerializeHelper.ToArray(Colors1, true); set => Colors1 = SerializeHelper.Vector3FromArray(value, Size); }
        public bool ShouldSerializeColors1Array() => Size > 0 && _colors1 != null;

        /// <summary>
        /// Radii is a single vector specifying the radii at bezier ends (e.g. linear tapering).
        /// </summary>
        [JsonIgnore] public Vector2[] Radii { get; private set; }
        /// <summary>
        /// Two floats per segment, one radius for each end, as SetRadius writes them.
        /// </summary>
        public float[] RadiiArray { get => SerializeHelper.ToArray<Vector2>(Radii, true); set => Radii = SerializeHelper.Vector2FromArray(value, Size); }

        // Velocity buffers are needed when the curves are used for dynamics. In that case the positions
        // of the control points in V0-V3 are constantly updated (see method MoveForward). These velocities
        // are only temporary, but may be stored to generate nicer phsyical effects, e.g. smooth parameter
        // transition after control points have been modified.

        [JsonIgnore] public Vector3[] VelocitiesStart { get; private set; }
        /// <summary>
        /// Velocity arrays are written to JSON only when at least one entry is non-zero.
        /// FinalizeDeserialization fills an omitted array with zeros.
        /// </summary>
        public float[] VelStartArray { get => SerializeHelper.ToArray(VelocitiesStart, false); set => VelocitiesStart = SerializeHelper.Vector3FromArray(value, 0); }
        /// <summary>
        /// Scans until the first non-zero velocity and returns false for an empty or unallocated
        /// array.
        /// </summary>
        public bool ShouldSerializeVelStartArray()
        {
            if (Size == 0 || VelocitiesStart == null)
                return false;

            for (long j = 0; j < VelocitiesStart.Length; ++j)
            {
                if (VelocitiesStart[j].LengthSquared() > 0)
                    return true;
            }

            return false;
        }


        [JsonIgnore] public Vector3[] VelocitiesEnd { get; private set; }
        public float[] VelEndArray { get => SerializeHelper.ToArray(VelocitiesEnd, false); set => VelocitiesEnd = SerializeHelper.Vector3FromArray(value, 0); }
        /// <summary>
        /// Same rule as for the start velocities.
        /// </summary>
        public bool ShouldSerializeVelEndArray()
        {
            if (Size == 0 || VelocitiesEnd == null)
                return false;

            for (long j = 0; j < VelocitiesEnd.Length; ++j)
            {
                if (VelocitiesEnd[j].LengthSquared() > 0)
                    return true;
            }

            return false;
        }


        /// Indicate to the movement functions if the curve primitive is fixed or not.
        [JsonIgnore] public bool[] FixedStart { get; private set; }
        /// <summary>
        /// Fixed flags are serialized as bytes and written only if some flag is set. An omitted
        /// array comes back all false.
        /// </summary>
        public byte[] FixedStartArray { get => SerializeHelper.ToByteArray(FixedStart); set => FixedStart = SerializeHelper.BoolFromArray(value); }
        public bool ShouldSerializeFixedStartArray()
        {
            if (Size == 0 || FixedStart == null)
                return false;

            for (long j = 0; j < FixedStart.Length; ++j)
            {
                if (FixedStart[j])
                    return true;
            }

            return false;
        }

        [JsonIgnore] public bool[] FixedEnd { get; private set; }
        public byte[] FixedEndArray { get => SerializeHelper.ToByteArray(FixedEnd); set => FixedEnd = SerializeHelper.BoolFromArray(value); }
        /// <summary>
        /// Same rule as for FixedStart.
        /// </summary>
        public bool ShouldSerializeFixedEndArray()
        {
            if (Size == 0 || FixedEnd == null)
                return false;

            for (long j = 0; j < FixedEnd.Length; ++j)
            {
                if (FixedEnd[j])
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Runs after JSON properties are applied and supplies default arrays of length Size for
        /// anything the file omitted, so the physics methods can index them without null checks.
        /// </summary>
        protected override void FinalizeDeserialization()
        {
            // if velocities were not specified, then fill with zeros.
            if (VelocitiesStart == null)
                VelocitiesStart = new Vector3[Size];

            if (VelocitiesEnd == null)
                VelocitiesEnd = new Vector3[Size];

            // if fixed pos/vel. elements are not specied, fill with false
            if (FixedStart == null)
                FixedStart = new bool[Size];

            if (FixedEnd == null)
                FixedEnd = new bool[Size];

            if (L == null)
                L = new float[Size];
        }


        /// <summary>
        /// Checks that each allocated array matches Size and returns the first mismatch as the
        /// message. Colors are checked only outside constant-color mode, so validation does not
        /// allocate them.
        /// </summary>
        protected override bool Validate(out string message)
        {
            message = string.Empty;

            if (V0.Length != Size) { message = @"V0 array size does not match Size."; return false; }
            if (V1.Length != Size) { message = @"V1 array size does not match Size."; return false; }
            if (V2.Length != Size) { message = @"V2 array size does not match Size."; return false; }
            if (V3.Length != Size) { message = @"V3 array size does not match Size."; return false; }

            if (!IsConstantColor)
            {
                if (Colors0.Length != Size) { message = @"Colors0 array size does not match Size."; return false; }
                if (Colors1.Length != Size) { message = @"Colors1 array size does not match Size."; return false; }
            }

            if (VelocitiesStart.Length != Size) { message = @"VelocitiesStart array size does not match Size."; return false; }
            if (VelocitiesEnd.Length != Size) { message = @"VelocitiesEnd array size does not match Size."; return false; }
            if (FixedStart.Length != Size) { message = @"FixedStart array size does not match Size."; return false; }
            if (FixedEnd.Length != Size) { message = @"FixedEnd array size does not match Size."; return false; }

            return true;
        }
        #endregion

        #region Geometry Specific Operations
        /// <summary>
        /// Update the radii at the two control points such that the interpolation between them will be smooth and linear.
        /// </summary>
        /// <param name="r0"></param>
        /// <param name="r1"></param>
        public void SetRadius(float r0, float r1)
        {
            // Each segment gets r0 at one end (X) and r1 at the other (Y). Array elements are
            // variables, so the fields can be assigned in place.
            for (long j = 0; j < Size; ++j)
            {
                Radii[j].X = r0;
                Radii[j].Y = r1;
            }

            IsUpToDate = false;
        }


        /// <summary>
        /// Set both color parameters to the same color. (Color interpolation is only supported for primitives 
        /// with length 1.)
        /// </summary>
        /// <param name="c0"></param>
        /// <param name="c1"></param>
        public void SetColor(Vector3 c0, Vector3 c1)
        {
            // Equal colors on a constant-color object only change ConstantColor. Otherwise writing
            // Colors0 and Colors1 allocates both arrays, and later calls take the per-segment
            // branch.
            if (IsConstantColor && c0 == c1)
            {
                ConstantColor = c0;
            }
            else
            {
                for (long j = 0; j < Size; ++j)
                {
                    Colors0[j] = c0;
                    Colors1[j] = c1;
                }
            }

            IsUpToDate = false;
        }
        #endregion

        #region Dynamic properties from buffers
        /// <summary>
        /// Average of all 4*Size control points rather than of the curve surfaces, and zero for an
        /// empty set.
        /// </summary>
        [JsonIgnore]
        public override Vector3 Center
        {
            get
            {
                Vector3 center = new Vector3(0);
                if (Size == 0)
                    return center;

                for (long j = 0; j < Size; ++j)
                {
                    center += V0[j];
                    center += V1[j];
                    center += V2[j];
                    center += V3[j];
                }
                return center / (4 * Size);
            }
        }

        /// <summary>
        /// Box corner taken over the control points. A cubic Bezier lies inside the hull of its
        /// control points, so this box contains the curve but not its radii.
        /// </summary>
        [JsonIgnore]
        public override Vector3 Min
        {
            get
            {
                if (Size == 0)
                    return new Vector3(0);

                // Starting at float.MaxValue lets the first Vector3.Min take the first point's
                // components.
                Vector3 min = new Vector3(float.MaxValue);
                for (long j = 0; j < Size; ++j)
                {
                    min = Vector3.Min(min, V0[j]);
                    min = Vector3.Min(min, V1[j]);
                    min = Vector3.Min(min, V2[j]);
                    min = Vector3.Min(min, V3[j]);
                }
                return min;
            }
        }

        /// <summary>
        /// Upper box corner over the control points, with the same empty-set rule as Min.
        /// </summary>
        [JsonIgnore]
        public override Vector3 Max
        {
            get
            {
                if (Size == 0)
                    return new Vector3(0);

                // float.MinValue is the most negative float, so any real coordinate replaces it.
                Vector3 max = new Vector3(float.MinValue);
                for (long j = 0; j < Size; ++j)
                {
                    max = Vector3.Max(max, V0[j]);
                    max = Vector3.Max(max, V1[j]);
                    max = Vector3.Max(max, V2[j]);
                    max = Vector3.Max(max, V3[j]);
                }
                return max;
            }
        }
        #endregion 

        #region description
        /// <summary>
        /// Adds the segment count to the base description.
        /// </summary>
        public override string Description()
        {
            return base.Description() + string.Format("\nSize:\t{0}", Size);
        }

        /// <summary>
        /// Lists the four control points of one segment rounded to three decimals, or a fixed
        /// message for an index outside 0..Size-1.
        /// </summary>
        public virtual string Description(long index)
        {
            if (index >= 0 && index < Size)
            {
                return string.Format("V0:\t{0}, {1}, {2}\nV1:\t{3}, {4}, {5}\nV2:\t{6}, {7}, {8}\nV3:\t{9}, {10}, {11}",
                    Math.Round(V0[index].X, 3), Math.Round(V0[index].Y, 3), Math.Round(V0[index].Z, 3),
                    Math.Round(V1[index].X, 3), Math.Round(V1[index].Y, 3), Math.Round(V1[index].Z, 3),
                    Math.Round(V2[index].X, 3), Math.Round(V2[index].Y, 3), Math.Round(V2[index].Z, 3),
                    Math.Round(V3[index].X, 3), Math.Round(V3[index].Y, 3), Math.Round(V3[index].Z, 3));
            }
            else
            {
                return "primitive index out of range";
            }

        }
        #endregion

    }
}
