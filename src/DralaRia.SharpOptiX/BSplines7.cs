using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using System.Numerics;

using Newtonsoft.Json;

namespace DralaRia.SharpOptiX
{

    /// <summary>
    /// P R I V A T E: Class BSplines7
    /// </summary>
    public class BSplines7 : Geometry7PointSet
    {
        private const uint bufferCount = 4;
        /// <summary>
        /// See Geometry.BufferIndex
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public override GeometryBufferIndex BufferIndex(Buffers b)
        {
            // The Dictionary indexer throws KeyNotFoundException for a buffer not listed in
            // bufferIndexMap.
            return bufferIndexMap[b];
        }

        /// <summary>
        /// C O N S T R U C T O R S
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateLin(uint context, string name, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new BSplines7(context, name, 1, material, materials, textures);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateQuad(uint context, string name, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new BSplines7(context, name, 2, material, materials, textures);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateQuadRocaps(uint context, string name, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new BSplines7(context, name, 12, material, materials, textures);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateCube(uint context, string name, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new BSplines7(context, name, 3, material, materials, textures);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateCubeRocaps(uint context, string name, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new BSplines7(context, name, 13, material, materials, textures);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateCRom(uint context, string name, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new BSplines7(context, name, 4, material, materials, textures);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateCRomRocaps(uint context, string name, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new BSplines7(context, name, 14, material, materials, textures);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateBezier(uint context, string name, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new BSplines7(context, name, 5, material, materials, textures);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateBezierRocaps(uint context, string name, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new BSplines7(context, name, 15, material, materials, textures);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateRibbon(uint context, string name, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new BSplines7(context, name, 6, material, materials, textures);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="nPrimitives"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateLinN(uint context, string name, string material, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            // Registration happens in the constructor, before the arrays are sized by Resize.
            BSplines7 bs = new BSplines7(context, name, 1, material, materials, textures);
            bs.Resize(nPrimitives);
            return bs;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="nPrimitives"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateQuadN(uint context, string name, string material, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            BSplines7 bs = new BSplines7(context, name, 2, material, materials, textures);
            bs.Resize(nPrimitives);
            return bs;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="nPrimitives"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateQuadRocapsN(uint context, string name, string material, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            BSplines7 bs = new BSplines7(context, name, 12, material, materials, textures);
            bs.Resize(nPrimitives);
            return bs;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="nPrimitives"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateCubeN(uint context, string name, string material, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            BSplines7 bs = new BSplines7(context, name, 3, material, materials, textures);
            bs.Resize(nPrimitives);
            return bs;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="nPrimitives"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateCubeRocapsN(uint context, string name, string material, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            BSplines7 bs = new BSplines7(context, name, 13, material, materials, textures);
            bs.Resize(nPrimitives);
            return bs;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="nPrimitives"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateCRomN(uint context, string name, string material, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            BSplines7 bs = new BSplines7(context, name, 4, material, materials, textures);
            bs.Resize(nPrimitives);
            return bs;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="nPrimitives"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateCRomRocapsN(uint context, string name, string material, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            BSplines7 bs = new BSplines7(context, name, 14, material, materials, textures);
            bs.Resize(nPrimitives);
            return bs;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="nPrimitives"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateBezierN(uint context, string name, string material, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            BSplines7 bs = new BSplines7(context, name, 5, material, materials, textures);
            bs.Resize(nPrimitives);
            return bs;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="nPrimitives"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateBezierRocapsN(uint context, string name, string material, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            BSplines7 bs = new BSplines7(context, name, 15, material, materials, textures);
            bs.Resize(nPrimitives);
            return bs;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="material"></param>
        /// <param name="nPrimitives"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public static BSplines7 CreateRibbonN(uint context, string name, string material, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            BSplines7 bs = new BSplines7(context, name, 6, material, materials, textures);
            bs.Resize(nPrimitives);
            return bs;
        }
        private static readonly uint[] bufferTypes
            = new uint[] { 0U, 2U, 4U, 1U };

        private static readonly uint[] bufferSizes
            = new[] { 12U, 4U, 4U, 12U };

        private static readonly Dictionary<Buffers, GeometryBufferIndex> bufferIndexMap
            = new Dictionary<Buffers, GeometryBufferIndex>()
            {
                { Buffers.Positions, GeometryBufferIndex.Positions },
                { Buffers.VertexIdx, GeometryBufferIndex.Indices },
                { Buffers.Radii, GeometryBufferIndex.R},
                { Buffers.Colors, GeometryBufferIndex.Colors }
            };
        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        /// <returns></returns>
        public unsafe override bool Register(uint context, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            // Registration happens at most once per instance. An already registered object reports
            // false.
            if (Context != 0) return false;

            // Context is set before the native call. After a failed setup it stays nonzero, and
            // any later Register returns false without retrying.
            Context = context;

            Material7 mat;
            if (!materials.TryGetValue(Material, out mat))
            {
                throw new ApplicationException(string.Format("Material {0} not found.", Material));
            }

            StringBuilder sb = new StringBuilder(8192);

            // bufferTypes and bufferSizes are parallel arrays read through pointers. The native
            // side reads bufferCount entries from each, so both must keep exactly bufferCount
            // elements, in the same order.
            fixed (uint* t = &bufferTypes[0], s = &bufferSizes[0])
            {
                int handle = Dll7.ApiSetupBSplinesGeometry(context, (int)Type, 0U, t, s, bufferCount, (uint)mat, sb);

                // A handle of zero or below means the native construction failed.
                if (handle <= 0)
                {
                    string msg = "BSplines construction failed.";
                    // Native error text is appended only when more than one character was written.
                    if (sb.Length > 1)
                    {
                        msg += Environment.NewLine + sb.ToString();
                    }
                    throw new ApplicationException(msg);
                }

                Handle = (uint)handle;
            }

            return true;
        }
        /// <summary>
        /// Maps a curve order to its geometry type
        /// </summary>
        /// <param name="curveOrder"></param>
        /// <returns></returns>
        private static GeometryType CurveOrder2GeomType(int curveOrder)
        {
            // Codes 1 to 6 select the plain curve types. 12 to 15 select the "Rocaps" variant of
            // codes 2 to 5. Any other value gives Unknown.
            switch (curveOrder)
            {
                case 1: return GeometryType.BSplineLin;
                case 2: return GeometryType.BSplineQuad;
                case 12: return GeometryType.BSplineQuadRocaps;
                case 3: return GeometryType.BSplineCube;
                case 13: return GeometryType.BSplineCubeRocaps;
                case 4: return GeometryType.CatmullRom;
                case 14: return GeometryType.CatmullRomRocaps;
                case 5: return GeometryType.OptixBezier;
                case 15: return GeometryType.OptixBezierRocaps;
                case 6: return GeometryType.Ribbon;
                default: return GeometryType.Unknown;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="curveOrder"></param>
        /// <param name="material"></param>
        /// <param name="materials"></param>
        /// <param name="textures"></param>
        protected BSplines7(uint context, string name, int curveOrder, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
            : base(name, 0, material)
        {
            // Type must be set before Register, because Register passes (int)Type to the native
            // setup call.
            Type = CurveOrder2GeomType(curveOrder);
            Register(context, materials, textures);
        }

        /// <summary>
        /// C O N S T R U C T O R
        /// </summary>
        /// <param name="name">Name of the new <see cref="BSplines7"/> primitive</param>
        /// <param name="curveOrder">Order of the curve</param>
        /// <param name="size">Size of the primitive</param>
        /// <param name="material">Name of the material</param>
        [JsonConstructor]
        public BSplines7(string name, int curveOrder, long size, string material)
            : base(name, size, material)
        {
            Type = CurveOrder2GeomType(curveOrder);
        }

        /// <summary>
        /// C O N S T R U C T O R
        /// </summary>
        /// <param name="name">Name of the new <see cref="BSplines7"/> primitive</param>
        /// <returns>New <see cref="BSplines7"/> primitive</returns>
        public static BSplines7 CreateLin(string name)
        {
            return new BSplines7(name, 1);
        }

        /// <summary>
        /// C O N S T R U C T O R
        /// </summary>
        /// <param name="name">Name of the new <see cref="BSplines7"/> primitive</param>
        /// <returns>New <see cref="BSplines7"/> primitive</returns>
        public static BSplines7 CreateQuad(string name)
        {
            return new BSplines7(name, 2);
        }

        /// <summary>
        /// C O N S T R U C T O R
        /// </summary>
        /// <param name="name">Name of the new <see cref="BSplines7"/> primitive</param>
        /// <returns>New <see cref="BSplines7"/> primitive</returns>
        public static BSplines7 CreateQuadRocaps(string name)
        {
            return new BSplines7(name, 12);
        }

        /// <summary>
        /// C O N S T R U C T O R
        /// </summary>
        /// <param name="name">Name of the new <see cref="BSplines7"/> primitive</param>
        /// <returns>New <see cref="BSplines7"/> primitive</returns>
        public static BSplines7 CreateCube(string name)
        {
            return new BSplines7(name, 3);
        }

        /// <summary>
        /// C O N S T R U C T O R
        /// </summary>
        /// <param name="name">Name of the new <see cref="BSplines7"/> primitive</param>
        /// <returns>New <see cref="BSplines7"/> primitive</returns>
        public static BSplines7 CreateCubeRocaps(string name)
        {
            return new BSplines7(name, 13);
        }

        /// <summary>
        /// C O N S T R U C T O R
        /// </summary>
        /// <param name="name">Name of the new <see cref="BSplines7"/> primitive</param>
        /// <returns>New <see cref="BSplines7"/> primitive</returns>
        public static BSplines7 CreateCRom(string name)
        {
            return new BSplines7(name, 4);
        }

        /// <summary>
        /// C O N S T R U C T O R
        /// </summary>
        /// <param name="name">Name of the new <see cref="BSplines7"/> primitive</param>
        /// <returns>New <see cref="BSplines7"/> primitive</returns>
        public static BSplines7 CreateCRomRocaps(string name)
        {
            return new BSplines7(name, 14);
        }

        /// <summary>
        /// C O N S T R U C T O R
        /// </summary>
        /// <param name="name">Name of the new <see cref="BSplines7"/> primitive</param>
        /// <returns>New <see cref="BSplines7"/> primitive</returns>
        public static BSplines7 CreateBezier(string name)
        {
            return new BSplines7(name, 5);
        }

        /// <summary>
        /// C O N S T R U C T O R
        /// </summary>
        /// <param name="name">Name of the new <see cref="BSplines7"/> primitive</param>
        /// <returns>New <see cref="BSplines7"/> primitive</returns>
        public static BSplines7 CreateBezierRocaps(string name)
        {
            return new BSplines7(name, 15);
        }

        /// <summary>
        /// C O N S T R U C T O R
        /// </summary>
        /// <param name="name">Name of the new <see cref="BSplines7"/> primitive</param>
        /// <returns>New <see cref="BSplines7"/> primitive</returns>
        public static BSplines7 CreateRibbon(string name)
        {
            return new BSplines7(name, 6);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="name">Name of the new <see cref="BSplines7"/> primitive</param>
        /// <param name="curveOrder"></param>
        protected BSplines7(string name, int curveOrder)
            : base(name)
        {
            Type = CurveOrder2GeomType(curveOrder);
        }

        /// <summary>
        /// Resize the primitive
        /// </summary>
        /// <param name="size">new size of the primitive</param>
        public override void Resize(long size)
        {
            base.Resize(size);
            // Resizing replaces Radii with a zeroed array, so earlier radii are lost even when the
            // size grows.
            this.Radii = new float[size];
        }

        /// <summary>
        /// Update the primitive's GpuDataModified buffers on the GPU
        /// </summary>
        /// <returns>True if 'Download' was succesfull</returns>
        public override unsafe bool SyncToGpuData()
        {
            // Before upload there is nothing on the GPU to update, so this counts as success.
            if (!IsUploaded) return true;

            // GpuDataModified is read as Buffers flags. Only Positions, Radii and Colors are sent
            // here, and each transfer must return 1 to count as success.
            Buffers buffers = (Buffers)GpuDataModified;

            StringBuilder sb = new StringBuilder(256);

            bool success = true;

            if (buffers.HasFlag(Buffers.Positions))
            {
                fixed (Vector3* posPtr = Positions)
                {
                    success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.Positions, posPtr, sb) == 1;
                }
            }

            if (buffers.HasFlag(Buffers.Radii))
            {
                fixed (float* attrPtr = Radii)
                {
                    success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.R, attrPtr, sb) == 1;
                }
            }

            if (buffers.HasFlag(Buffers.Colors))
            {
                fixed (Vector3* colorPtr = Colors)
                {
                    success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.Colors, colorPtr, sb) == 1;
                }
            }

            // The flags are cleared whatever the outcome. A transfer that failed is therefore not
            // repeated by the next call unless its flag is set again.
            GpuDataModified = 0;
            return success;
        }

        /// <summary>
        /// Pins a data buffer in memory, for exchange with the GPU.
        /// </summary>
        /// <param name="kind">The type of data buffer Positions, VertexIdx, Normals, NormalIdx, TexCoords or UVWIdx</param>
        /// <returns><see cref="GCBuffer"/></returns>
        protected override GCBuffer PinDataInternal(Buffers kind)
        {
            switch (kind)
            {
                case Buffers.Radii:
                    // The pinned handle keeps Radii fixed in memory until its owner frees it.
                    // Replacing Radii meanwhile leaves the handle on the old array.
                    return new GCBuffer()
                    {
                        BufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(Radii, System.Runtime.InteropServices.GCHandleType.Pinned),
                        Shape = new uint[] { (uint)Radii.Length },
                        Type = DataType.FloatType
                    };
                default:
                    return base.PinDataInternal(kind);
            }
        }

        /// <summary>
        /// Sends control points, radii and colors to the renderer.
        /// </summary>
        public override bool Upload() => UploadAll(SendBuffers);

        /// <summary>
        /// Sends the buffers the <see cref="Buffers"/> mask names to the renderer.
        /// </summary>
        public override bool Update(uint mask, bool updateAccel) => UpdateMasked(mask, SendBuffers);

        private bool SendBuffers(Buffers mask)
        {
            // Only Positions and Radii are paired with arrays for upload.
            return UploadPointSet(mask, (Buffers.Positions, Positions), (Buffers.Radii, Radii));
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="op"></param>
        /// <param name="dt"></param>
        public unsafe void ApplyOperator(Action<BSplines7, long, float> op, float dt)
        {
            fixed (Vector3* posPtr = Positions, velPtr = Velocities)
            fixed (float* rPtr = Radii)
            {
                // op runs once per index, concurrently. It should write only the entry for its own
                // index i.
                Parallel.For(0, Size, (i) =>
                {
                    op(this, i, dt);
                });
            }
            // Marks the data stale after the operator has changed it.
            IsUpToDate = false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="op"></param>
        /// <param name="dt"></param>
        /// <param name="p"></param>
        public unsafe void ApplyOperator(Action<BSplines7, long, float, float[]> op, float dt, params float[] p)
        {
            fixed (Vector3* posPtr = Positions, velPtr = Velocities)
            fixed (float* rPtr = Radii)
            {
                Parallel.For(0, Size, (i) =>
                {
                    op(this, i, dt, p);
                });
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pset"></param>
        /// <param name="m"></param>
        /// <param name="dt"></param>
        /// <param name="fconst"></param>
        public unsafe void ApplyAttractionTo(ParticleSet7 pset, float m, float dt, float fconst)
        {
            // m must be nonzero. For m = 0 this gives infinity, which then reaches the clamp.
            var minv = 1 / m;

            fixed (Vector3* iposFixed = this.Positions, ivelFixed = this.Velocities, jposFixed = pset.Positions)
            fixed (float* jrFixed = pset.Radii)
            {
                Vector3* iposPtr = iposFixed, ivelPtr = ivelFixed, jposPtr = jposFixed;
                float* jrPtr = jrFixed;
                // Points flagged in Fixed keep their velocity unchanged.
                if (this.HasFixedArray)
                {
                    fixed (bool* fixedFixed = this.Fixed)
                    {
                        bool* fixedPtr = fixedFixed;
                        Parallel.For(0, Size, (i) =>
                        {
                            if (fixedPtr[i]) return;

                            Vector3 ipos = iposPtr[i];
                            Vector3 ivel = ivelPtr[i];
                            var irad = Radii[i];

                            Vector3 fsum = new Vector3(0);
                            for (long j = 0; j < pset.Size; j++)
                            {
                                Vector3 a = (jposPtr[j] - ipos);
                                float dist2 = a.LengthSquared();
                                // Zero-distance pairs, such as a point with itself when both sets
                                // are the same, are skipped. Normalize of a zero vector would give
                                // NaN.
                                if (dist2 > 0)
                                {
                                    Vector3 na = Vector3.Normalize(a);
                                    float r = (irad + jrPtr[j]);
                                    float r2 = r * r;
                                    // The denominator is max(dist², (ri+rj)²), so the pull cannot
                                    // grow once the spheres overlap. Example: radii 1 and 1 give
                                    // r² = 4. At distance 1 the term is 1/4 instead of 1/1, and at
                                    // distance 3 it is 1/9.
                                    float r3 = dist2 > r2 ? dist2 : r2;
                                    fsum += na / r3;
                                }
                            }

                            // Only velocities change, by dt * fconst * fsum / m, clamped per
                            // component between -MaxVelocity and MaxVelocity. Each iteration
                            // writes only its own index i, so the parallel loop has no shared
                            // writes.
                            ivelPtr[i] = Vector3.Clamp(ivel + dt * fconst * fsum * minv, -MaxVelocity, MaxVelocity);
                        });
                    }
                }
                else
                {
                    Parallel.For(0, Size, (i) =>
                    {
                        Vector3 ipos = iposPtr[i];
                        Vector3 ivel = ivelPtr[i];
                        var irad = Radii[i];

                        Vector3 fsum = new Vector3(0);
                        for (long j = 0; j < pset.Size; j++)
                        {
                            Vector3 a = (jposPtr[j] - ipos);
                            float dist2 = a.LengthSquared();
                            if (dist2 > 0)
                            {
                                Vector3 na = Vector3.Normalize(a);
                                float r = (irad + jrPtr[j]);
                                float r2 = r * r;
                                float r3 = dist2 > r2 ? dist2 : r2;
                                fsum += na / r3;
                            }
                        }

                        ivelPtr[i] = Vector3.Clamp(ivel + dt * fconst * fsum * minv, -MaxVelocity, MaxVelocity);
                    });
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="bspline"></param>
        /// <param name="m"></param>
        /// <param name="dt"></param>
        /// <param name="fconst"></param>
        public unsafe void ApplyAttractionTo(BSplines7 bspline, float m, float dt, float fconst)
        {
            var minv = 1 / m;

            fixed (Vector3* iposFixed = this.Positions, ivelFixed = this.Velocities, jposFixed = bspline.Positions)
            fixed (float* jrFixed = bspline.Radii)
            {
                Vector3* iposPtr = iposFixed, ivelPtr = ivelFixed, jposPtr = jposFixed;
                float* jrPtr = jrFixed;
                if (this.HasFixedArray)
                {
                    fixed (bool* fixedFixed = this.Fixed)
                    {
                        bool* fixedPtr = fixedFixed;
                        Parallel.For(0, Size, (i) =>
                        {
                            if (fixedPtr[i]) return;

                            Vector3 ipos = iposPtr[i];
                            Vector3 ivel = ivelPtr[i];
                            var irad = Radii[i];

                            Vector3 fsum = new Vector3(0);
                            for (long j = 0; j < bspline.Size; j++)
                            {
                                Vector3 a = (jposPtr[j] - ipos);
                                float dist2 = a.LengthSquared();
                                if (dist2 > 0)
                                {
                                    Vector3 na = Vector3.Normalize(a);
                                    float r = (irad + jrPtr[j]);
                                    float r2 = r * r;
                                    float r3 = dist2 > r2 ? dist2 : r2;
                                    fsum += na / r3;
                                }
                            }

                            ivelPtr[i] = Vector3.Clamp(ivel + dt * fconst * fsum * minv, -MaxVelocity, MaxVelocity);
                        });
                    }
                }
                else
                {
                    Parallel.For(0, Size, (i) =>
                    {
                        Vector3 ipos = iposPtr[i];
                        Vector3 ivel = ivelPtr[i];
                        var irad = Radii[i];

                        Vector3 fsum = new Vector3(0);
                        for (long j = 0; j < bspline.Size; j++)
                        {
                            Vector3 a = (jposPtr[j] - ipos);
                            float dist2 = a.LengthSquared();
                            if (dist2 > 0)
                            {
                                Vector3 na = Vector3.Normalize(a);
                                float r = (irad + jrPtr[j]);
                                float r2 = r * r;
                                float r3 = dist2 > r2 ? dist2 : r2;
                                fsum += na / r3;
                            }
                        }

                        ivelPtr[i] = Vector3.Clamp(ivel + dt * fconst * fsum * minv, -MaxVelocity, MaxVelocity);
                    });
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// 
        /// </summary>
        public float[] Radii { get; set; }

        /// <summary>
        /// 
        /// </summary>
        [JsonIgnore]
        public unsafe override System.Numerics.Vector3 Min
        {
            get
            {
                // An empty set reports the origin rather than float.MaxValue.
                if (Size == 0) return new Vector3();
                Vector3 minV = new Vector3(float.MaxValue);

                fixed (Vector3* posPtr = this.Positions)
                fixed (float* attrPtr = Radii)
                {
                    for (long i = 0; i < Size; i++)
                    {
                        // The box is widened by each point's radius. Example: position (1,2,3)
                        // with radius 0.5 contributes (0.5,1.5,2.5).
                        minV = Vector3.Min(minV, posPtr[i] - new Vector3(attrPtr[i]));
                    }
                }
                return minV;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        [JsonIgnore]
        public unsafe override System.Numerics.Vector3 Max
        {
            get
            {
                if (Size == 0) return new Vector3();
                Vector3 maxV = new Vector3(float.MinValue);

                fixed (Vector3* posPtr = this.Positions)
                fixed (float* attrPtr = Radii)
                {
                    for (long i = 0; i < Size; i++)
                    {
                        // The box is widened by each point's radius on the upper side, mirroring
                        // Min.
                        maxV = Vector3.Max(maxV, posPtr[i] + new Vector3(attrPtr[i]));
                    }
                }
                return maxV;
            }
        }

        /// <summary>
        /// Scale the radius of element 'idx' by factor 's'
        /// </summary>
        /// <param name="s">scaling factor</param>
        /// <param name="idx">index of the element to scale</param>
        public override void ScaleBy(float s, long idx)
        {
            // A zero factor is ignored, so a radius cannot be collapsed to 0 this way. Only the
            // radius is scaled; the position stays put.
            if (s == 0) return;

            this.Radii[idx] *= s;

            IsUpToDate = false;
        }

        /// <summary>
        /// Scale the primitive's 'Positions' and 'RValues' by factor 's' wrt the given center
        /// </summary>
        /// <param name="s">scaling factor</param>
        /// <param name="c">center</param>
        public override unsafe void ScaleBy(float s, Vector3 c)
        {
            // Positions are scaled by the base call. This override only scales the radii, in
            // parallel ranges of indices.
            base.ScaleBy(s, c);

            if (Size == 0 || s == 0) return;

            var rangePartitioner = System.Collections.Concurrent.Partitioner.Create(0L, Size);

            fixed (float* rFixed = Radii)
            {
                float* rPtr = rFixed;
                Parallel.ForEach(rangePartitioner, (range, state) =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        rPtr[i] *= s;
                    }
                });
            }
        }

        /// <summary>
        /// Scale the primitive's 'Positions' and 'RValues' by factor 's' wrt the given center
        /// </summary>
        /// <param name="s">scaling factor</param>
        /// <param name="c">center</param>
        public override void ScaleBy(float s, Vector3 c, long idx)
        {
            if (s == 0) return;

            Positions[idx] = c + s * (Positions[idx] - c);
            this.Radii[idx] *= s;

            IsUpToDate = false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="s"></param>
        /// <param name="idx"></param>
        public override void ScaleBy(Vector3 s, long idx)
        {
            var l2s = s.LengthSquared();
            if (l2s <= float.Epsilon) return;
            // A vector factor scales the radius by the root mean square of its components,
            // sqrt(|s|²/3). Example: s = (1,2,2) gives sqrt(3) ≈ 1.732, and a uniform (k,k,k)
            // gives k.
            this.Radii[idx] *= (float)Math.Sqrt(l2s / 3);

            IsUpToDate = false;
        }

        /// <summary>
        /// Scale the primitive's 'Positions' and 'RValues' by 's' as the scaling factor wrt the origin
        /// as wrt the <see cref="Geometry7Renderable" > object center </see>.
        /// </summary>
        /// <param name="s">Scaling vector as the scaling factor</param>
        /// <param name="c">Scale center</param>
        public override unsafe void ScaleBy(Vector3 s, Vector3 c)
        {
            base.ScaleBy(s, c);

            float sr = s.LengthSquared();

            // A zero vector, or one within float.Epsilon in squared length, leaves the radii
            // untouched.
            if (Size == 0 || sr <= float.Epsilon) return;

            sr = (float)Math.Sqrt(sr / 3);

            var rangePartitioner = System.Collections.Concurrent.Partitioner.Create(0L, Size);

            fixed (float* rFixed = Radii)
            {
                float* rPtr = rFixed;
                Parallel.ForEach(rangePartitioner, (range, state) =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        rPtr[i] *= sr;
                    }
                });
            }
        }

        /// <summary>
        /// Scale the primitive's 'Positions' and 'RValues' by 's' as the scaling factor wrt the origin
        /// as wrt the <see cref="Geometry7Renderable" > object center </see>.
        /// </summary>
        /// <param name="s">Scaling vector as the scaling factor</param>
        /// <param name="c">Scale center</param>
        /// <param name="idx"></param>
        public override void ScaleBy(Vector3 s, Vector3 c, long idx)
        {
            var l2s = s.LengthSquared();
            if (l2s <= float.Epsilon) return;

            // Position scales per axis about c, while the radius takes the single RMS factor,
            // since a sphere radius cannot scale anisotropically.
            Positions[idx] = c + s * (Positions[idx] - c);
            this.Radii[idx] *= (float)Math.Sqrt(l2s / 3);

            IsUpToDate = false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        protected override bool Validate(out string message)
        {
            if (!base.Validate(out message)) return false;

            // An empty Radii array is replaced by Size zero radii. Any other length must equal
            // Size.
            if (this.Radii.Length == 0) this.Radii = new float[Size];

            if (this.Radii.Length != this.Size)
            {
                message = "Radii array size does not match Size.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public override string Description(long index)
        {
            if (index < 0 || index >= Size)
                return "primitive index out of range";
            // The radius is rounded to 3 decimals for display only.
            return base.Description(index) +
                string.Format("\nRadius:\t{0}", Math.Round(Radii[index], 3));
        }
    }
}
