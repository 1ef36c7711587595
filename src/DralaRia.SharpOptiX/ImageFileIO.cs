using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Numerics;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Image file reading and writing: TIFF files through LibTiff, other formats (png, jpg, bmp, gif...) through System.Drawing.
    /// Pixel data is stored row by row, top row first, with interleaved samples in R, G, B(, A) order.
    /// </summary>
    public static class ImageFileIO
    {
        #region texture readers

        /// <summary>
        /// Reads a TIFF file as grayscale values (NTSC weights for color images), normalized to [0, 1] and transformed
        /// with <see cref="Transform"/>.
        /// </summary>
        public static float[] ReadNormalizedTextureGrayTiff(string file, out int width, out int height,
            float prescale, float baseline, float exposure, float gamma)
        {
            float[] samples = ReadTiffNormalized(file, out width, out height, out int spp);
            return ToGray(samples, spp, prescale, baseline, exposure, gamma);
        }

        /// <summary>
        /// Reads an 8 bits per channel image file as grayscale values (NTSC weights for color images), normalized
        /// to [0, 1] and transformed with <see cref="Transform"/>.
        /// </summary>
        public static float[] ReadNormalizedTextureGray8bpp(string file, out int width, out int height,
            float prescale, float baseline, float exposure, float gamma)
        {
            float[] samples = ReadBitmapNormalized(file, out width, out height, out int spp);
            return ToGray(samples, spp, prescale, baseline, exposure, gamma);
        }

        /// <summary>
        /// Reads a TIFF file as RGBA values normalized to [0, 1]; RGB transformed with <see cref="Transform"/>,
        /// alpha is 1 if the file has none.
        /// </summary>
        public static Vector4[] ReadNormalizedTextureRgbTiff(string file, out int width, out int height,
            float prescale, float baseline, float exposure, float gamma)
        {
            float[] samples = ReadTiffNormalized(file, out width, out height, out int spp);
            return ToRgba(samples, spp, prescale, baseline, exposure, gamma);
        }

        /// <summary>
        /// Reads an 8 bits per channel image file as RGBA values normalized to [0, 1]; RGB transformed with
        /// <see cref="Transform"/>, alpha is 1 if the file has none.
        /// </summary>
        public static Vector4[] ReadNormalizedTextureRgb24bpp(string file, out int width, out int height,
            float prescale, float baseline, float exposure, float gamma)
        {
            float[] samples = ReadBitmapNormalized(file, out width, out height, out int spp);
            return ToRgba(samples, spp, prescale, baseline, exposure, gamma);
        }

        /// <summary>
        /// As <see cref="ReadNormalizedTextureGrayTiff"/>, with values stored as bytes (1 = 255).
        /// </summary>
        public static byte[] ReadByteTextureGrayTiff(string file, out int width, out int height,
            float prescale, float baseline, float exposure, float gamma)
        {
            return ToBytes(ReadNormalizedTextureGrayTiff(file, out width, out height, prescale, baseline, exposure, gamma));
        }

        /// <summary>
        /// As <see cref="ReadNormalizedTextureGray8bpp"/>, with values stored as bytes (1 = 255).
        /// </summary>
        public static byte[] ReadByteTextureGray8bpp(string file, out int width, out int height,
            float prescale, float baseline, float exposure, float gamma)
        {
            return ToBytes(ReadNormalizedTextureGray8bpp(file, out width, out height, prescale, baseline, exposure, gamma));
        }

        /// <summary>
        /// As <see cref="ReadNormalizedTextureRgbTiff"/>, with values stored as bytes (1 = 255).
        /// </summary>
        public static UByteVector4[] ReadByteTextureRgbTiff(string file, out int width, out int height,
            float prescale, float baseline, float exposure, float gamma)
        {
            return ToBytes(ReadNormalizedTextureRgbTiff(file, out width, out height, prescale, baseline, exposure, gamma));
        }

        /// <summary>
        /// As <see cref="ReadNormalizedTextureRgb24bpp"/>, with values stored as bytes (1 = 255).
        /// </summary>
        public static UByteVector4[] ReadByteTextureRgb24bpp(string file, out int width, out int height,
            float prescale, float baseline, float exposure, float gamma)
        {
            return ToBytes(ReadNormalizedTextureRgb24bpp(file, out width, out height, prescale, baseline, exposure, gamma));
        }

        /// <summary>
        /// Texture value transformation: baseline is subtracted and the result is multiplied by prescale (source data),
        /// then exposure and gamma are applied (display): <c>(exposure * v)^gamma</c>, negative values going to 0 if gamma is not 1.
        /// </summary>
        private static float Transform(float v, float prescale, float baseline, float exposure, float gamma)
        {
            // Order matters: the baseline is removed before scaling. Example: v 0.6, baseline 0.1,
            // prescale 2, exposure 1 gives 1.0, and any gamma leaves 1.0 unchanged.
            v = exposure * prescale * (v - baseline);
            if (gamma != 1f)
            {
                // A fractional power of a negative number is NaN, so values at or below zero
                // become 0. With gamma 1 negative values pass through unchanged.
                v = v > 0f ? MathF.Pow(v, gamma) : 0f;
            }
            return v;
        }

        private static float[] ToGray(float[] samples, int spp, float prescale, float baseline, float exposure, float gamma)
        {
            // spp must be at least 1. Trailing samples that do not fill a whole pixel are dropped.
            float[] gray = new float[samples.Length / spp];
            for (int i = 0; i < gray.Length; i++)
            {
                int k = i * spp;
                // The weights sum to 1, so white stays 1. With 1 or 2 samples the first one is the
                // gray value. Alpha is never used.
                float v = spp >= 3 ? 0.299f * samples[k] + 0.587f * samples[k + 1] + 0.114f * samples[k + 2] : samples[k];
                gray[i] = Transform(v, prescale, baseline, exposure, gamma);
            }
            return gray;
        }

        private static Vector4[] ToRgba(float[] samples, int spp, float prescale, float baseline, float exposure, float gamma)
        {
            // 1: gray, 2: gray and alpha, 3: RGB, 4: RGBA.
            int g = spp >= 3 ? 1 : 0;
            int b = spp >= 3 ? 2 : 0;
            int a = spp == 2 ? 1 : 3;

            Vector4[] rgba = new Vector4[samples.Length / spp];
            for (int i = 0; i < rgba.Length; i++)
            {
                int k = i * spp;
                // Alpha is kept as read, without Transform, so it stays a plain coverage value.
                rgba[i] = new Vector4(
                    Transform(samples[k], prescale, baseline, exposure, gamma),
                    Transform(samples[k + g], prescale, baseline, exposure, gamma),
                    Transform(samples[k + b], prescale, baseline, exposure, gamma),
                    (spp == 2 || spp >= 4) ? samples[k + a] : 1f);
            }
            return rgba;
        }

        /// <summary>
        /// Scaling, then rounding, then clamping makes values above 1 saturate at 255 and negatives
        /// at 0. Example: 0.5 gives 127.5, which MathF.Round takes to the even 128.
        /// </summary>
        private static byte ToByte(float v) => (byte)Math.Clamp(MathF.Round(255f * v), 0f, 255f);

        private static byte[] ToBytes(float[] values)
        {
            byte[] bytes = new byte[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                bytes[i] = ToByte(values[i]);
            }
            return bytes;
        }

        private static UByteVector4[] ToBytes(Vector4[] values)
        {
            UByteVector4[] bytes = new UByteVector4[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                bytes[i].X = ToByte(values[i].X);
                bytes[i].Y = ToByte(values[i].Y);
                bytes[i].Z = ToByte(values[i].Z);
                bytes[i].W = ToByte(values[i].W);
            }
            return bytes;
        }
        #endregion

        #region file access

        internal static bool IsTiff(string file)
        {
            // The format is chosen by extension, ignoring case. A TIFF under any other name goes
            // through System.Drawing.
            string f = file.ToLowerInvariant();
            return f.EndsWith(".tif") || f.EndsWith(".tiff");
        }

        private static Tiff OpenTiff(string file)
        {
            // Tiff.Open signals failure with null, so the failure becomes an exception here for
            // the texture readers.
            Tiff tif = Tiff.Open(file, "r");
            if (tif == null)
            {
                throw new ApplicationException(string.Format("Cannot read TIFF file {0}.", file));
            }
            return tif;
        }

        /// <summary>
        /// Reads all samples of a TIFF file (8, 16 bits unsigned or 32 bits float per sample), normalized to [0, 1]
        /// (32-bit values as they are).
        /// </summary>
        private static float[] ReadTiffNormalized(string file, out int width, out int height, out int spp)
        {
            using (Tiff tif = OpenTiff(file))
            {
                width = tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                height = tif.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                // Width and length are read as required tags. Samples per pixel and bits per
                // sample fall back to the TIFF defaults when absent.
                spp = tif.GetFieldDefaulted(TiffTag.SAMPLESPERPIXEL)[0].ToInt();
                int bps = tif.GetFieldDefaulted(TiffTag.BITSPERSAMPLE)[0].ToInt();
                if (bps != 8 && bps != 16 && bps != 32)
                {
                    throw new NotSupportedException(string.Format("{0} bits per sample not supported.", bps));
                }

                // Each row is taken as width * spp interleaved samples, which requires contiguous
                // planar configuration.
                int n = width * spp;
                float[] samples = new float[n * height];
                // The scanline size is in bytes, for example width * spp * 2 for 16-bit samples.
                // It is large enough for the n samples read below.
                byte[] line = new byte[tif.ScanlineSize()];
                for (int y = 0; y < height; y++)
                {
                    if (!tif.ReadScanline(line, y))
                    {
                        throw new ApplicationException(string.Format("Cannot read TIFF file {0}.", file));
                    }
                    for (int i = 0; i < n; i++)
                    {
                        switch (bps)
                        {
                            case 8: samples[y * n + i] = line[i] / 255f; break;
                            // A sample of 65535 gives 1.0, and 32768 gives about 0.5.
                            case 16: samples[y * n + i] = BitConverter.ToUInt16(line, 2 * i) / 65535f; break;
                            // Every 32-bit sample is read as an IEEE float and kept unscaled, so
                            // values outside [0, 1] reach Transform.
                            default: samples[y * n + i] = BitConverter.ToSingle(line, 4 * i); break;
                        }
                    }
                }
                return samples;
            }
        }

        /// <summary>
        /// Samples per pixel of an image read through System.Drawing: RGBA if it has alpha, RGB otherwise.
        /// </summary>
        private static int BitmapSpp(Bitmap bmp) => (bmp.Flags & (int)ImageFlags.HasAlpha) != 0 ? 4 : 3;

        /// <summary>
        /// Reads an image file through System.Drawing as 8-bit RGB or RGBA samples.
        /// </summary>
        private static unsafe byte[] ReadBitmapBytes(string file, out int width, out int height, out int spp)
        {
            using (Bitmap bmp = new Bitmap(file))
            {
                width = bmp.Width;
                height = bmp.Height;
                spp = BitmapSpp(bmp);

                byte[] samples = new byte[width * height * spp];
                // Format32bppArgb makes every source format arrive as 4 bytes per pixel, in B, G,
                // R, A order in memory.
                BitmapData bd = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    int k = 0;
                    for (int y = 0; y < height; y++)
                    {
                        // Rows can be padded, so each row starts at Stride rather than width * 4.
                        // The long cast keeps y * Stride from overflowing int.
                        byte* bgra = (byte*)bd.Scan0 + (long)y * bd.Stride;
                        for (int x = 0; x < width; x++, bgra += 4)
                        {
                            // The BGRA bytes are reordered to R, G, B(, A). Alpha is copied only
                            // when the image flags report it.
                            samples[k++] = bgra[2];
                            samples[k++] = bgra[1];
                            samples[k++] = bgra[0];
                            if (spp == 4)
                            {
                                samples[k++] = bgra[3];
                            }
                        }
                    }
                }
                finally
                {
                    // Unlocking runs even if copying throws, so the bitmap is never disposed while
                    // locked.
                    bmp.UnlockBits(bd);
                }
                return samples;
            }
        }

        private static float[] ReadBitmapNormalized(string file, out int width, out int height, out int spp)
        {
            byte[] bytes = ReadBitmapBytes(file, out width, out height, out spp);
            float[] samples = new float[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
            {
                samples[i] = bytes[i] / 255f;
            }
            return samples;
        }
        #endregion

        #region image files

        /// <summary>
        /// Reads the image size, samples per pixel and bits per sample of a file (8 bits RGB or RGBA for other than TIFF).
        /// </summary>
        /// <returns>Metadata; all zero if the TIFF file cannot be read.</returns>
        public static ImageMetadata GetImageMetadata(string file)
        {
            if (IsTiff(file))
            {
                using (Tiff tif = Tiff.Open(file, "r"))
                {
                    if (tif == null)
                    {
                        return default;
                    }
                    return new ImageMetadata(
                        tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(),
                        tif.GetField(TiffTag.IMAGELENGTH)[0].ToInt(),
                        tif.GetFieldDefaulted(TiffTag.SAMPLESPERPIXEL)[0].ToInt(),
                        tif.GetFieldDefaulted(TiffTag.BITSPERSAMPLE)[0].ToInt());
                }
            }

            // Unlike the TIFF branch, an unreadable file here throws from the Bitmap constructor
            // instead of returning zeros.
            using (Bitmap bmp = new Bitmap(file))
            {
                return new ImageMetadata(bmp.Width, bmp.Height, BitmapSpp(bmp), 8);
            }
        }

        /// <summary>
        /// Copies the image samples as they are in the file (bps bits each) to data, which holds width * height * spp samples.
        /// </summary>
        /// <returns><c>false</c> if the image does not have the given size, spp and bps.</returns>
        public static bool ReadImage(string file, IntPtr data, int width, int height, int spp, int bps)
        {
            if (IsTiff(file))
            {
                using (Tiff tif = OpenTiff(file))
                {
                    // The caller sized data from these four values, so any mismatch is rejected
                    // before a byte is copied.
                    if (tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt() != width ||
                        tif.GetField(TiffTag.IMAGELENGTH)[0].ToInt() != height ||
                        tif.GetFieldDefaulted(TiffTag.SAMPLESPERPIXEL)[0].ToInt() != spp ||
                        tif.GetFieldDefaulted(TiffTag.BITSPERSAMPLE)[0].ToInt() != bps)
                    {
                        return false;
                    }

                    byte[] line = new byte[tif.ScanlineSize()];
                    for (int y = 0; y < height; y++)
                    {
                        if (!tif.ReadScanline(line, y))
                        {
                            return false;
                        }
                        // Rows land ScanlineSize bytes apart. For 8, 16 or 32 bits that equals
                        // width * spp * bps / 8, so data needs height * ScanlineSize bytes.
                        Marshal.Copy(line, 0, data + y * line.Length, line.Length);
                    }
                    return true;
                }
            }

            byte[] samples = ReadBitmapBytes(file, out int w, out int h, out int n);
            // Non-TIFF images are always read as 8-bit samples, so any other bps is a mismatch.
            if (w != width || h != height || n != spp || bps != 8)
            {
                return false;
            }
            Marshal.Copy(samples, 0, data, samples.Length);
            return true;
        }

        /// <summary>
        /// Copies the image samples as floats to data, which holds width * height * spp values: 8 and 16-bit samples
        /// normalized to [0, 1], 32-bit samples as they are.
        /// </summary>
        /// <returns><c>false</c> if the image does not have the given size and spp.</returns>
        public static bool ReadImageNormalized(string file, IntPtr data, int width, int height, int spp)
        {
            int w, h, n;
            // The whole image is decoded before the size check, so a mismatch still costs a full
            // read.
            float[] samples = IsTiff(file) ?
                ReadTiffNormalized(file, out w, out h, out n) :
                ReadBitmapNormalized(file, out w, out h, out n);

            if (w != width || h != height || n != spp)
            {
                return false;
            }
            // samples.Length floats are copied, 4 bytes each. data must hold width * height * spp
            // * 4 bytes.
            Marshal.Copy(samples, 0, data, samples.Length);
            return true;
        }

        /// <summary>
        /// Writes RGBA data (16-bit unsigned or 32-bit float samples, top row first) to a TIFF file.
        /// </summary>
        /// <param name="file">TIFF file name.</param>
        /// <param name="data">RGBA samples, width * height * 4.</param>
        /// <param name="width">Image width.</param>
        /// <param name="height">Image height.</param>
        /// <param name="photometric">Color space of the data as the caller names it (4: sRGB); the file is RGB with alpha.</param>
        /// <param name="bitsPerSample">16 (unsigned) or 32 (float).</param>
        /// <param name="dpi">Resolution, dots per inch.</param>
        /// <param name="software">Software tag.</param>
        /// <returns><c>true</c> if the file was written.</returns>
        public static bool WriteImage(string file, IntPtr data, int width, int height, ushort photometric, int bitsPerSample, float dpi, string software)
        {
            using (Tiff tif = Tiff.Open(file, "w"))
            {
                if (tif == null)
                {
                    return false;
                }

                tif.SetField(TiffTag.IMAGEWIDTH, width);
                tif.SetField(TiffTag.IMAGELENGTH, height);
                // The file always holds 4 samples per pixel. data must therefore be RGBA whatever
                // color space the caller names.
                tif.SetField(TiffTag.SAMPLESPERPIXEL, 4);
                tif.SetField(TiffTag.BITSPERSAMPLE, bitsPerSample);
                // The float sample format is what tells readers to take 32-bit samples as floats
                // and not integers.
                tif.SetField(TiffTag.SAMPLEFORMAT, bitsPerSample == 32 ? SampleFormat.IEEEFP : SampleFormat.UINT);
                tif.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                // The fourth sample is declared unassociated alpha, so readers do not treat the
                // color as premultiplied.
                tif.SetField(TiffTag.EXTRASAMPLES, 1, new short[] { (short)ExtraSample.UNASSALPHA });
                tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                tif.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
                tif.SetField(TiffTag.COMPRESSION, Compression.LZW);
                // DefaultStripSize depends on the scanline size. It must stay after width, samples
                // per pixel and bits per sample are set.
                tif.SetField(TiffTag.ROWSPERSTRIP, tif.DefaultStripSize(0));
                tif.SetField(TiffTag.XRESOLUTION, dpi);
                tif.SetField(TiffTag.YRESOLUTION, dpi);
                tif.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                tif.SetField(TiffTag.SOFTWARE, software);

                // This is the bytes per row. Example: width 1920 with 16-bit samples gives 1920 *
                // 4 * 2 = 15360.
                int stride = width * 4 * (bitsPerSample >> 3);
                byte[] line = new byte[stride];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(data + y * stride, line, 0, stride);
                    if (!tif.WriteScanline(line, y))
                    {
                        // On a failed row the using block still closes the file, which is left
                        // partly written.
                        return false;
                    }
                }
                return true;
            }
        }
        #endregion
    }
}
