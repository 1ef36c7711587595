/*
 * Defines the textures a Material uploads: an abstract Texture that holds size, format and
 * image-adjustment values, plus TextureUV, which stores one Vector2 per texel. Data either comes
 * from an image file named by Source, read through ImageFileIO with Prescale, Baseline, Exposure
 * and Gamma, or is supplied directly. In JSON, a texture with a Source omits its size and data,
 * and OnDeserialized reloads them from the file and checks that Width * Height matches the data
 * length. Create picks the subclass from the requested format, and ApplyToFixed pins the data so
 * native code can read it through a pointer.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace DralaRia.SharpOptiX
{
    public abstract class Texture
    {
        /// <summary>
        /// Shared message for the subclass constructors' length checks and for Validate.
        /// </summary>
        protected static readonly string dataLengthInconsistent = "Texture data length not equal to width * height.";

        /// <summary>
        /// Texture data source filename.
        /// </summary>
        private string _source = String.Empty;

        /// <summary>
        /// Adjustment values handed to the ImageFileIO readers when data is loaded from Source.
        /// Each is written to JSON only when it differs from its default, which is 0 for Baseline
        /// and 1 for the others.
        /// </summary>
        public float Baseline { get; set; } = 0;
        public bool ShouldSerializeBaseline() => Baseline != 0;

        public float Prescale { get; set; } = 1;
        public bool ShouldSerializePrescale() => Prescale != 1;

        public float Exposure { get; set; } = 1;
        public bool ShouldSerializeExposure() => Exposure != 1;

        public float Gamma { get; set; } = 1;
        public bool ShouldSerializeGamma() => Gamma != 1;

        /// <summary>
        /// Texture data source filename.
        /// </summary>
        public string Source
        {
            // The setter turns a pair of backslashes into one slash and each single backslash into
            // a slash, so maps\img.tif becomes maps/img.tif. A null value throws, because Replace
            // is called on it.
            get => _source;
            set => _source = value.Replace("\\\\", "/").Replace('\\', '/');
        }
        public bool ShouldSerializeSource() => !String.IsNullOrWhiteSpace(Source);

        /// <summary>
        /// Width, Height, Dim and DataArray go into JSON only when Source is empty, since with a
        /// Source they are reloaded from the file.
        /// </summary>
        public int Width { get; set; }
        public bool ShouldSerializeWidth() => String.IsNullOrWhiteSpace(Source);
        public int Height { get; set; }
        public bool ShouldSerializeHeight() => String.IsNullOrWhiteSpace(Source);

        /// <summary>
        /// Dim is 1 for the single-length constructors, which also set Height to 1, and 2 for the
        /// others.
        /// </summary>
        public int Dim { get; set; } = 2;
        public bool ShouldSerializeDim() => String.IsNullOrWhiteSpace(Source);

        public RTformat Format { get; set; }

        /// <summary>
        /// Flat float view of the data used for JSON; each subclass converts between it and its own
        /// Data array.
        /// </summary>
        public abstract float[] DataArray { get; set; }
        public bool ShouldSerializeDataArray() => String.IsNullOrWhiteSpace(Source);

        protected Texture() { }

        public abstract void ReleaseHostCopy();

        /// <summary>
        /// Runs after JSON deserialization. LoadData with overwrite false reads the file only if no
        /// data array was present, and Validate then checks the size, so JSON whose data length
        /// differs from Width * Height throws ApplicationException.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            if (!LoadData(out string message, false) || !Validate(out message))
                throw new ApplicationException(message);
        }

        protected abstract bool LoadData(out string message, bool overwrite = true);
        protected abstract bool Validate(out string message);
        /// <summary>
        /// ApplyToFixed calls f with the address of the pinned data and returns f's result; the
        /// address is valid only during that call.
        /// </summary>
        public abstract bool ApplyToFixed(Func<IntPtr, bool> f);

        /// <summary>
        /// Maps dstFormat to a subclass: RT_FORMAT_FLOAT gives TextureGray, FLOAT2 gives TextureUV
        /// and FLOAT4 gives TextureRGBA, while any other format throws NotSupportedException. The
        /// chosen constructor loads the file immediately.
        /// </summary>
        public static Texture Create(string srcFileName, RTformat dstFormat, float prescale = 1, float baseline = 0, float exposure = 1, float gamma = 1)
        {
            switch (dstFormat)
            {
                case RTformat.RT_FORMAT_FLOAT:
                    return new TextureGray(srcFileName, prescale, baseline, exposure, gamma);
                case RTformat.RT_FORMAT_FLOAT2:
                    return new TextureUV(srcFileName, prescale, baseline, exposure, gamma);
                case RTformat.RT_FORMAT_FLOAT4:
                    return new TextureRGBA(srcFileName, prescale, baseline, exposure, gamma);
                default:
                    throw new NotSupportedException("Texture format not supported.");
            }
        }
    }

    public partial class TextureUV : Texture
    {
        /// <summary>
        /// Data is kept out of JSON and written through DataArray instead, which SerializeHelper
        /// converts to and from a flat float array.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public System.Numerics.Vector2[] Data { get; private set; }
        public override float[] DataArray
        {
            get => SerializeHelper.ToArray(Data);
            set => Data = SerializeHelper.Vector2FromArray(value, 0);
        }

        public override void ReleaseHostCopy() => Data = null;

        /// <summary>
        /// Checks that the grayscale array holds exactly width * height values, then pins it and
        /// passes its address to the pointer overload of the same name, which returns the Vector2
        /// map.
        /// </summary>
        static System.Numerics.Vector2[] CreateSphericalNormalTiltMap_internal(float[] texData, int width, int height)
        {
            if ((long)width * height != texData.Length)
                throw new ArgumentException(dataLengthInconsistent);

            unsafe
            {
                fixed (float* ptr = texData)
                {
                    return CreateSphericalNormalTiltMap_internal(new IntPtr(ptr), width, height);
                }
            }
        }

        static System.Numerics.Vector2[] CreateFlatNormalTiltMap_internal(float[] texData, int width, int height)
        {
            if ((long)width * height != texData.Length)
                throw new ArgumentException(dataLengthInconsistent);

            unsafe
            {
                fixed (float* ptr = texData)
                {
                    return CreateFlatNormalTiltMap_internal(new IntPtr(ptr), width, height);
                }
            }
        }

        /// <summary>
        /// Builds a TextureUV from grayscale values using the chosen mapping and records that
        /// mapping on the result. Only Flat and Spherical are handled; any other value throws
        /// NotImplementedException.
        /// </summary>
        public static TextureUV CreateNormalTiltMap(float[] texData, int width, int height, TextureMapping mapping)
        {
            System.Numerics.Vector2[] normalTiltMap;
            switch (mapping)
            {
                case TextureMapping.Flat:
                    normalTiltMap = CreateFlatNormalTiltMap_internal(texData, width, height);
                    break;
                case TextureMapping.Spherical:
                    normalTiltMap = CreateSphericalNormalTiltMap_internal(texData, width, height);
                    break;
                default:
                    throw new NotImplementedException("Mapping not implemented.");
            }

            return new TextureUV(normalTiltMap, width, height) { Mapping = mapping };
        }

        /// <summary>
        /// Works like the array overload, but the pointer is passed on with no length check, so it
        /// must address width * height floats.
        /// </summary>
        public static TextureUV CreateNormalTiltMap(IntPtr texData, int width, int height, TextureMapping mapping)
        {
            System.Numerics.Vector2[] normalTiltMap;
            switch (mapping)
            {
                case TextureMapping.Flat:
                    normalTiltMap = CreateFlatNormalTiltMap_internal(texData, width, height);
                    break;
                case TextureMapping.Spherical:
                    normalTiltMap = CreateSphericalNormalTiltMap_internal(texData, width, height);
                    break;
                default:
                    throw new NotImplementedException("Mapping not implemented.");
            }

            return new TextureUV(normalTiltMap, width, height) { Mapping = mapping };
        }

        public TextureMapping Mapping { get; set; } = TextureMapping.Flat;

        public TextureUV()
        {
            Format = RTformat.RT_FORMAT_FLOAT2;
        }

        /// <summary>
        /// Mapping and the adjustment values are set before LoadData because LoadData reads them. A
        /// missing file makes this constructor throw ApplicationException.
        /// </summary>
        public TextureUV(string srcFileName, float prescale = 1, float baseline = 0, float exposure = 1, float gamma = 1, TextureMapping mapping = TextureMapping.Flat)
        {
            Format = RTformat.RT_FORMAT_FLOAT2;
            Source = srcFileName;
            Prescale = prescale;
            Baseline = baseline;
            Exposure = exposure;
            Gamma = gamma;
            Mapping = mapping;
            if (!LoadData(out string message)) throw new ApplicationException(message);
            Dim = 2;
        }

        /// <summary>
        /// The dimension-only constructors leave Data null, so Width and Height describe a size
        /// that has no host data behind it.
        /// </summary>
        public TextureUV(int length)
        {
            Format = RTformat.RT_FORMAT_FLOAT2;
            Width = length;
            Height = 1;
            Dim = 1;
        }

        public TextureUV(System.Numerics.Vector2[] texData)
        {
            Format = RTformat.RT_FORMAT_FLOAT2;
            Width = texData.Length;
            Height = 1;
            Data = texData;
            Dim = 1;
        }

        public TextureUV(int width, int height)
        {
            Format = RTformat.RT_FORMAT_FLOAT2;
            Width = width;
            Height = height;
            Dim = 2;
        }

        /// <summary>
        /// Rejects data whose length differs from width * height: 12 vectors for 4 x 3 pass, while
        /// 10 throw ArgumentException. The long product avoids int overflow.
        /// </summary>
        public TextureUV(System.Numerics.Vector2[] texData, int width, int height)
        {
            if ((long)width * height != texData.Length)
                throw new ArgumentException(dataLengthInconsistent);

            Format = RTformat.RT_FORMAT_FLOAT2;
            Width = width;
            Height = height;
            Data = texData;
            Dim = 2;
        }

        /// <summary>
        /// With overwrite false and Data already set, nothing is read. Otherwise the file at Source
        /// is read as grayscale (TIFF or 8-bit, as ImageFileIO.IsTiff decides) and converted to a
        /// Vector2 map according to Mapping, and Width and Height are taken from the image. A
        /// missing file returns false with a message rather than throwing.
        /// </summary>
        protected override bool LoadData(out string message, bool overwrite = true)
        {
            message = String.Empty;
            if (overwrite || Data == null)
            {
                if (!File.Exists(Source))
                {
                    message = String.Format("Texture file {0} not found.", Source);
                    return false;
                }

                int width, height;
                float[] normalTiltMap;
                if (ImageFileIO.IsTiff(Source))
                    normalTiltMap = ImageFileIO.ReadNormalizedTextureGrayTiff(Source, out width, out height, Prescale, Baseline, Exposure, Gamma);
                else
                    normalTiltMap = ImageFileIO.ReadNormalizedTextureGray8bpp(Source, out width, out height, Prescale, Baseline, Exposure, Gamma);


                switch (Mapping)
                {
                    case TextureMapping.Flat:
                        Data = CreateFlatNormalTiltMap_internal(normalTiltMap, width, height);
                        break;
                    case TextureMapping.Spherical:
                        Data = CreateSphericalNormalTiltMap_internal(normalTiltMap, width, height);
                        break;
                    default:
                        throw new NotImplementedException("Mapping not implemented.");
                }
                Width = width;
                Height = height;
            }
            return true;
        }

        protected override bool Validate(out string message)
        {
            message = String.Empty;
            if ((long)Width * Height != Data.Length)
            {
                message = dataLengthInconsistent;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Data is pinned only while f runs. If Data is null, fixed yields a null pointer, so f
        /// receives IntPtr.Zero.
        /// </summary>
        public override bool ApplyToFixed(Func<IntPtr, bool> f)
        {
            unsafe
            {
                fixed (System.Numerics.Vector2* ptr = Data)
                {
                    return f(new IntPtr(ptr));
                }
            }
        }
    }
}
