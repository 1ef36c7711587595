/*
 * Tests image files, textures, displacement and normal tilt through the static PyOptiX7 scene.
 * Read pins a buffer of the expected size and asserts whether the call succeeds or refuses, and
 * WithData pins an input array for a call. Files are made in fresh temporary directories: a tiny
 * PNG with known pixels, and TIFF files saved from a frame whose pixel values follow from their
 * position. Scene tests run inside InScene, which destroys the scene even when an assertion fails.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DralaRia.SharpOptiX.Py;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DralaRia.SharpOptiX.Tests
{
    // Jobs 5 (16/32-bit files), 8 (textures), 9 (displacement and normal tilt) and 21 (image files)
    // through PyOptiX7, with the renderer stand-in, on files made here.
    public class ImageFileTests
    {
        const int W = 32, H = 24;
        const uint Float = 0x101, Float4 = 0x104, UByte = 0x109, UByte4 = 0x10C; // RTformat
        const int Flat = 1, Spherical = 2; // TextureMapping

        static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("imagefile").FullName, name);

        // 3 x 2 RGB image, pixel (x, y) = (10 x, 100 y, 200).
        static string MakePng()
        {
            // Each pixel's value is fixed by its position, so the bytes read back can be checked
            // one by one.
            string file = TempFile("rgb.png");
            using (var bmp = new Bitmap(3, 2, PixelFormat.Format24bppRgb))
            {
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 3; x++)
                        bmp.SetPixel(x, y, Color.FromArgb(10 * x, 100 * y, 200));
                bmp.Save(file, ImageFormat.Png);
            }
            return file;
        }

        static T[] Read<T>(Func<IntPtr, bool> read, int n, bool expected = true) where T : unmanaged
        {
            // The pin keeps buf in place while native code writes to the address; with expected
            // false, the same helper checks that a call refuses.
            var buf = new T[n];
            var h = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try { Assert.Equal(expected, read(h.AddrOfPinnedObject())); }
            finally { h.Free(); }
            return buf;
        }

        static bool WithData<T>(T[] data, Func<IntPtr, bool> f) where T : unmanaged
        {
            var h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { return f(h.AddrOfPinnedObject()); }
            finally { h.Free(); }
        }

        /// <summary>
        /// The four ints sit at byte offsets 0, 4, 8 and 12 and read as width, height, channels and
        /// bits per channel, e.g. 3, 2, 3, 8 for the PNG.
        /// </summary>
        static int[] Meta(string file) => Read<int>(p => PyOptiX7.get_image_meta_ptr(file, p, p + 4, p + 8, p + 12), 4);

        static void InScene(Action test)
        {
            Assert.True(PyOptiX7.create_empty_scene_ptr(W, H, IntPtr.Zero, 0, 0));
            try { test(); }
            finally { PyOptiX7.destroy_scene(); }
        }

        // One frame of the stand-in: pixel (x, y) = ((x + 0.5) / W, (y + 0.5) / H, 0.5, 1).
        static void RenderFrame()
        {
            Assert.NotEqual(0u, PyOptiX7.setup_camera_ptr("cam", 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                0.1f, 0.5f, 1.0f, 0.0f, 0.0f, 0.0f, 0.0f, 35.0f, 1.0f, 0.0f, 0.0f, 24.0f, 0.0f, false, "", true));
            Assert.True(PyOptiX7.set_max_accumulation_frames(1));
            Assert.True(PyOptiX7.start_rt());
            // W * H * 4 floats; get_output_ptr is given the size in bytes, 4 per float, 12288 in
            // all.
            var rgba = new float[W * H * 4];
            // Pixel (0, 0) should have red 0.5 / 32 = 0.015625, so a red of 0 means no frame has
            // arrived yet; the wait gives up after 10 s.
            Assert.True(SpinWait.SpinUntil(() => WithData(rgba, p => PyOptiX7.get_output_ptr(p, rgba.Length * 4, 3, 3)) && rgba[0] > 0f, 10000));
            Assert.True(PyOptiX7.stop_rt());
            Thread.Sleep(100); // the launch loop under way ends
        }

        [Fact]
        public void ReadsImageFiles()
        {
            string png = MakePng();
            Assert.Equal(new[] { 3, 2, 3, 8 }, Meta(png));

            // 18 bytes = 3 x 2 pixels x 3 channels, row after row in RGB order: the first row is
            // (0, 0, 200), (10, 0, 200), (20, 0, 200), and the second row has green 100.
            byte[] rgb = Read<byte>(p => PyOptiX7.read_image_ptr(png, p, 3, 2, 3, 8), 18);
            Assert.Equal(new byte[] { 0, 0, 200, 10, 0, 200, 20, 0, 200, 0, 100, 200, 10, 100, 200, 20, 100, 200 }, rgb);

            // The normalized read gives each byte divided by 255, e.g. 200 becomes about 0.784.
            float[] norm = Read<float>(p => PyOptiX7.read_image_normalized_ptr(png, p, 3, 2, 3), 18);
            Assert.Equal(rgb.Select(b => b / 255f), norm);
        }

        [Fact]
        public void ReadImageRefusesAnotherShapeOrAMissingFile()
        {
            string png = MakePng();
            // Refused shapes: 4 channels (24 bytes), 16 bits per channel (18 samples of 2 bytes,
            // 36 bytes), and width and height swapped; then meta for missing TIFF and PNG files.
            Read<byte>(p => PyOptiX7.read_image_ptr(png, p, 3, 2, 4, 8), 24, false);
            Read<byte>(p => PyOptiX7.read_image_ptr(png, p, 3, 2, 3, 16), 36, false);
            Read<float>(p => PyOptiX7.read_image_normalized_ptr(png, p, 2, 3, 3), 18, false);
            Read<int>(p => PyOptiX7.get_image_meta_ptr(png + ".none.tif", p, p + 4, p + 8, p + 12), 4, false);
            Read<int>(p => PyOptiX7.get_image_meta_ptr(png + ".none.png", p, p + 4, p + 8, p + 12), 4, false);
        }

        [Fact]
        public void SavesImageAs16And32BitTiff()
        {
            InScene(() =>
            {
                RenderFrame();
                string tif16 = TempFile("image16.tif"), tif32 = TempFile("image32.tif");
                Assert.True(PyOptiX7.save_image_to_file_16bps(tif16));
                Assert.True(PyOptiX7.save_image_to_file_32bps(tif32));

                Assert.Equal(new[] { W, H, 4, 16 }, Meta(tif16));
                Assert.Equal(new[] { W, H, 4, 32 }, Meta(tif32));

                ushort[] px16 = Read<ushort>(p => PyOptiX7.read_image_ptr(tif16, p, W, H, 4, 16), W * H * 4);
                float[] px32 = Read<float>(p => PyOptiX7.read_image_normalized_ptr(tif32, p, W, H, 4), W * H * 4);
                Assert.All(Enumerable.Range(0, W * H), i =>
                {
                    // Pixel i sits at x = i % W, y = i / W, e.g. i = 33 gives (1.5 / 32, 1.5 / 24,
                    // 0.5, 1). 16-bit samples are divided by 65535 and checked to 4 decimals,
                    // 32-bit floats to 6.
                    float[] rgba = { (i % W + 0.5f) / W, (i / W + 0.5f) / H, 0.5f, 1f };
                    for (int k = 0; k < 4; k++)
                    {
                        Assert.Equal(rgba[k], px16[4 * i + k] / 65535f, 4);
                        Assert.Equal(rgba[k], px32[4 * i + k], 6);
                    }
                });
            });
        }

        [Fact]
        public void SetsAndLoadsTextures()
        {
            InScene(() =>
            {
                string png = MakePng();
                string tif = TempFile("image16.tif");
                // Saved without a rendered frame, so this TIFF holds whatever the output contains;
                // only loading it is checked.
                Assert.True(PyOptiX7.save_image_to_file_16bps(tif));

                Assert.False(PyOptiX7.has_texture("lut"));
                // A 1D texture of 8 floats and a 2D RGBA texture of 4 x 2 texels, 32 floats.
                Assert.True(WithData(new float[8], p => PyOptiX7.set_texture_1d_ptr("lut", p, false, 8, Float, 1, 1, true, false)));
                Assert.True(WithData(new float[4 * 4 * 2], p => PyOptiX7.set_texture_2d_ptr("rgba", p, false, 4, 2, Float4, 0, 1, true, false)));
                Assert.True(PyOptiX7.has_texture("lut"));
                Assert.True(PyOptiX7.has_texture("rgba"));

                // Each file is loaded in four formats under a name made of extension plus format
                // value, giving eight distinct names; one of them becomes the background.
                foreach (string file in new[] { png, tif })
                    foreach (uint format in new[] { Float, Float4, UByte, UByte4 })
                        Assert.True(PyOptiX7.load_texture_2d($"{Path.GetExtension(file)}{format}", file, 1f, 0f, 1f, 2.2f, format, 0, 1, false));

                Assert.True(PyOptiX7.set_bg_texture(".png" + Float4, true));
                // A missing file must make load_texture_2d return false.
                Assert.False(PyOptiX7.load_texture_2d("none", png + ".none.png", 1f, 0f, 1f, 1f, Float4, 0, 1, false));
            });
        }

        [Fact]
        public void SetsDisplacementAndNormalTilt()
        {
            InScene(() =>
            {
                string png = MakePng();
                float[] pos = { 0, 0, 0 }, r = { 1 };
                // One particle of radius 1 at the origin, named balls, which receives the
                // displacement.
                Assert.True(WithData(pos, pp => WithData(r, pr => PyOptiX7.setup_geometry_ptr(1, 0, "balls", "diffuse", false, 1,
                    pp, IntPtr.Zero, IntPtr.Zero, pr, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)));

                float[] height = new float[4 * 3];
                // The 4 x 3 all-zero height map is set first, then replaced by one loaded from the
                // PNG.
                Assert.True(WithData(height, p => PyOptiX7.set_displacement_ptr("balls", p, false, 4, 3, 0, 1, true, false)));
                Assert.True(PyOptiX7.load_displacement("balls", png, 0.5f, 0.1f, 0, 1, true));

                Assert.True(WithData(height, p => PyOptiX7.set_normal_tilt_ptr("diffuse", p, 4, 3, Flat, 0, 1, true, false)));
                Assert.True(PyOptiX7.load_normal_tilt("diffuse", png, Spherical, 0, 1, 1f, 0f, true));
                // The material text is expected to name the tilt texture diffuse_normaltilt_0.
                Assert.Contains("diffuse_normaltilt_0", PyOptiX7.get_material("diffuse"));
            });
        }

        // The tilt map holds the slopes of the height map: along u for a ramp along the rows,
        // along v for a ramp along the columns (also with the spherical mapping, which wraps u).
        [Fact]
        public void NormalTiltFollowsTheRampDirection()
        {
            InScene(() =>
            {
                const int w = 4, h = 3;
                // alongRows rises by 0.1 per texel along x (0, 0.1, 0.2, 0.3 in every row);
                // alongColumns rises by 0.1 per row.
                float[] alongRows = Enumerable.Range(0, w * h).Select(i => 0.1f * (i % w)).ToArray();
                float[] alongColumns = Enumerable.Range(0, w * h).Select(i => 0.1f * (i / w)).ToArray();

                float[] Tilt(float[] height, int mapping)
                {
                    // Sets the tilt from the height map, then reads two floats per texel, u then
                    // v, from the texture's DataArray in the saved scene. Both calls use the same
                    // texture name, so the second map is expected to take the first one's place.
                    Assert.True(WithData(height, p => PyOptiX7.set_normal_tilt_ptr("diffuse", p, w, h, mapping, 0, 1, true, false)));
                    var tex = JObject.Parse(PyOptiX7.save_scene_to_json())["Textures"]["diffuse_normaltilt_0"];
                    return tex["DataArray"].Select(t => (float)t).ToArray();
                }

                float[] flat = Tilt(alongRows, Flat);
                // A ramp of 0.1 per texel has the same slope one-sided at an edge, (0.1 - 0) / 1,
                // and central inside, (0.2 - 0) / 2, so every u equals flat[0] and every v is 0.
                Assert.True(flat[0] > 0f);
                Assert.All(Enumerable.Range(0, w * h), i => { Assert.Equal(flat[0], flat[2 * i], 5); Assert.Equal(0f, flat[2 * i + 1]); });

                float[] sph = Tilt(alongColumns, Spherical);
                // Each row of alongColumns is constant, so the wrapped u slope is 0, while v is
                // positive everywhere.
                Assert.All(Enumerable.Range(0, w * h), i => { Assert.Equal(0f, sph[2 * i]); Assert.True(sph[2 * i + 1] > 0f); });
            });
        }
    }
}
