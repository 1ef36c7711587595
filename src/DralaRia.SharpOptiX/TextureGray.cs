/*
 * Grayscale texture that stores one float per texel, either read from an image file through
 * ImageFileIO or given directly. Its Data array doubles as the JSON DataArray with no conversion.
 * Loading, validation and pinning follow the same rules as in TextureUV, except that loaded values
 * are stored exactly as read.
 */
using System;
using System.IO;

namespace DralaRia.SharpOptiX
{
    public class TextureGray : Texture
    {
        [Newtonsoft.Json.JsonIgnore]
        public float[] Data { get; private set; }
        public override float[] DataArray
        {
            get => Data;
            set => Data = value;
        }

        public override void ReleaseHostCopy() => Data = null;

        /// <summary>
        /// Parameterless constructor used by JSON; the remaining properties are filled in
        /// afterwards and checked in OnDeserialized.
        /// </summary>
        public TextureGray()
        {
            Format = RTformat.RT_FORMAT_FLOAT;
        }

        /// <summary>
        /// Source and the adjustment values are set before LoadData because it reads them; a
        /// missing file throws ApplicationException.
        /// </summary>
        public TextureGray(string srcFileName, float prescale = 1, float baseline = 0, float exposure = 1, float gamma = 1)
        {
            Format = RTformat.RT_FORMAT_FLOAT;
            Source = srcFileName;
            Prescale = prescale;
            Baseline = baseline;
            Exposure = exposure;
            Gamma = gamma;
            if (!LoadData(out string message)) throw new ApplicationException(message);
            Dim = 2;
        }

        public TextureGray(int length)
        {
            Format = RTformat.RT_FORMAT_FLOAT;
            Width = length;
            Height = 1;
            Dim = 1;
        }

        /// <summary>
        /// Stores the given array itself as Data, so later writes to that array show up in this
        /// texture.
        /// </summary>
        public TextureGray(float[] texData)
        {
            Format = RTformat.RT_FORMAT_FLOAT;
            Width = texData.Length;
            Height = 1;
            Data = texData;
            Dim = 1;
        }

        public TextureGray(int width, int height)
        {
            Format = RTformat.RT_FORMAT_FLOAT;
            Width = width;
            Height = height;
            Dim = 2;
        }

        /// <summary>
        /// Rejects data whose length differs from width * height: 6 values for 3 x 2 pass, 5 throw
        /// ArgumentException.
        /// </summary>
        public TextureGray(float[] texData, int width, int height)
        {
            if ((long)width * height != texData.Length)
                throw new ArgumentException(dataLengthInconsistent);

            Format = RTformat.RT_FORMAT_FLOAT;
            Width = width;
            Height = height;
            Data = texData;
            Dim = 2;
        }

        /// <summary>
        /// Reads nothing when overwrite is false and Data exists. Otherwise it picks the TIFF or
        /// 8-bit reader by ImageFileIO.IsTiff and takes Width and Height from the image.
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
                if (ImageFileIO.IsTiff(Source))
                    Data = ImageFileIO.ReadNormalizedTextureGrayTiff(Source, out width, out height, Prescale, Baseline, Exposure, Gamma);
                else
                    Data = ImageFileIO.ReadNormalizedTextureGray8bpp(Source, out width, out height, Prescale, Baseline, Exposure, Gamma);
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
        /// If Data was released or never set, f receives IntPtr.Zero, because fixed on a null array
        /// yields a null pointer.
        /// </summary>
        public override bool ApplyToFixed(Func<IntPtr, bool> f)
        {
            unsafe
            {
                fixed (float* ptr = Data)
                {
                    return f(new IntPtr(ptr));
                }
            }
        }
    }
}
