/*
 * Checks video encoding driven through the static PyOptiX7 scene. Each test builds a small scene,
 * starts an encoder on a file in a fresh temporary directory, and keeps frames coming by
 * refreshing the scene. It then compares the frame count with the file length, since every encoded
 * frame adds exactly FrameBytes bytes. Every test calls destroy_scene in a finally block, so the
 * shared scene is gone before the next test runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DralaRia.SharpOptiX.Py;
using Xunit;

namespace DralaRia.SharpOptiX.Tests
{
    // Job 6: video encoding through PyOptiX7, with the renderer and encoder stand-ins
    // (the encoder stand-in writes the raw 4-byte pixels of each frame).
    public class EncoderTests
    {
        /// <summary>
        /// 64 x 48 pixels at 4 bytes each make 12288 bytes per frame, so three frames fill 36864
        /// bytes.
        /// </summary>
        const int W = 64, H = 48, FrameBytes = W * H * 4;

        /// <summary>
        /// Builds the W x H scene with one camera and asks for an accumulation step and a frame
        /// limit of one. Each call is asserted, so a failed setup stops the test before any
        /// encoding starts.
        /// </summary>
        static void CreateScene()
        {
            Assert.True(PyOptiX7.create_empty_scene_ptr(W, H, IntPtr.Zero, 0, 0));
            Assert.NotEqual(0u, PyOptiX7.setup_camera_ptr("cam1", 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                0.1f, 0.5f, 1.0f, 0.0f, 0.0f, 0.0f, 0.0f, 35.0f, 1.0f, 0.0f, 0.0f, 24.0f, 0.0f, false, "", true));
            Assert.True(PyOptiX7.set_min_accumulation_step(1));
            Assert.True(PyOptiX7.set_max_accumulation_frames(1));
        }

        // Renders new frames, as a host changing the scene does, until done or 10 s passed.
        static bool RenderUntil(Func<bool> done)
        {
            // Polls every 20 ms. The final call to done() after the loop lets a condition met
            // right at the timeout still count; false means the 10 s ran out.
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < 10000)
            {
                PyOptiX7.refresh_scene();
                Thread.Sleep(20);
            }
            return done();
        }

        /// <summary>
        /// Each call makes a new temporary directory, so no test sees a file left by another.
        /// </summary>
        static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("encoder7").FullName, name);

        [Fact]
        public void EncodesTheRequestedFramesIntoTheFile()
        {
            string file = TempFile("video.mp4");
            CreateScene();
            try
            {
                Assert.True(PyOptiX7.encoder_create(30, 2000000, 30, 1, 3, 4));
                // Asks for three frames. The encoder is expected to close by itself after the
                // third, which the RenderUntil call below waits for.
                Assert.True(PyOptiX7.encoder_start(file, 3));
                Assert.True(PyOptiX7.encoder_is_open());
                Assert.Equal(3, PyOptiX7.encoding_frames());
                Assert.True(PyOptiX7.start_rt());

                Assert.True(RenderUntil(() => !PyOptiX7.encoder_is_open()));
                Thread.Sleep(200); // no frame after the last
                Assert.Equal(3, PyOptiX7.encoded_frames());
                Assert.Equal(3 * FrameBytes, new FileInfo(file).Length);
                // encoder_stop is still expected to succeed after the encoder has closed on its
                // own.
                Assert.True(PyOptiX7.encoder_stop());
            }
            finally
            {
                // Runs even when an assertion fails, so the static scene does not carry over into
                // the next test.
                PyOptiX7.destroy_scene();
            }
        }

        [Fact]
        public void RejectedOrFailedStartLeavesTheEncoderClosedAndReusable()
        {
            string file = TempFile("video.mp4");
            CreateScene();
            try
            {
                Assert.True(PyOptiX7.encoder_create(30, 2000000, 30, 0, 0, 0));
                // A start refused for an .avi name, or for a path whose directory does not exist,
                // must leave the encoder closed. The valid start that follows shows it is still
                // usable.
                Assert.False(PyOptiX7.encoder_start(Path.ChangeExtension(file, ".avi"), 1));
                Assert.False(PyOptiX7.encoder_is_open());
                Assert.False(PyOptiX7.encoder_start(Path.Combine(file, "no_dir", "video.mp4"), 1));
                Assert.False(PyOptiX7.encoder_is_open());

                Assert.True(PyOptiX7.encoder_start(file, 1));
                Assert.True(PyOptiX7.start_rt());
                Assert.True(RenderUntil(() => !PyOptiX7.encoder_is_open()));
                Assert.Equal(1, PyOptiX7.encoded_frames());
                Assert.Equal(FrameBytes, new FileInfo(file).Length);
            }
            finally
            {
                PyOptiX7.destroy_scene();
            }

            // the encoder itself: a start the native side refuses leaves it closed
            using var encoder = new SharpEncoder.NvEncoder(0, SharpEncoder.NvEncBufferFormat.ARGB);
            // Unmanaged buffer of one frame, handed to Start as the frame source and freed in
            // finally whether Start throws or not.
            IntPtr frame = System.Runtime.InteropServices.Marshal.AllocHGlobal(FrameBytes);
            try
            {
                // Start throws for the missing directory and IsOpen stays false. The second Start
                // then reuses the same encoder on the file written above.
                Assert.Throws<ApplicationException>(() => encoder.Start(W, H, frame, Path.Combine(file, "no_dir", "video.mp4")));
                Assert.False(encoder.IsOpen);
                encoder.Start(W, H, frame, file);
                Assert.True(encoder.IsOpen);
                encoder.Stop();
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(frame);
            }
        }

        [Fact]
        public void WithoutFrameCountEncodesUntilStopResizeOrDestroy()
        {
            string file = TempFile("video.mp4");
            CreateScene();
            try
            {
                // A frame count of 0 sets no limit, so each video below ends only by encoder_stop,
                // a resize or destroy_scene, all on the same file.
                Assert.True(PyOptiX7.encoder_create(30, 2000000, 30, 0, 0, 0));
                Assert.True(PyOptiX7.start_rt());

                // encoder_stop
                Assert.True(PyOptiX7.encoder_start(file, 0));
                Assert.True(RenderUntil(() => PyOptiX7.encoded_frames() >= 2));
                Assert.True(PyOptiX7.encoder_stop());
                Assert.False(PyOptiX7.encoder_is_open());
                // After each restart, encoded_frames counts the frames of the current file only,
                // so the length must be that count times FrameBytes.
                Assert.Equal(PyOptiX7.encoded_frames() * (long)FrameBytes, new FileInfo(file).Length);

                // resize: the readback buffer changes, the video ends
                Assert.True(PyOptiX7.encoder_start(file, 0));
                Assert.True(RenderUntil(() => PyOptiX7.encoded_frames() >= 1));
                // resize_scene hands back six output buffers as address and size pairs. The arrays
                // are pinned with fixed, so the pointers a + i and s + i stay valid during the
                // call.
                long[] addr = new long[6];
                int[] size = new int[6];
                unsafe
                {
                    fixed (long* a = addr)
                    fixed (int* s = size)
                    {
                        Assert.True(PyOptiX7.resize_scene(2 * W, 2 * H, a, s, a + 1, s + 1, a + 2, s + 2,
                            a + 3, s + 3, a + 4, s + 4, a + 5, s + 5));
                    }
                }
                // The resize is expected to close the encoder, leaving only whole frames of the
                // old size in the file.
                Assert.False(PyOptiX7.encoder_is_open());
                Assert.Equal(PyOptiX7.encoded_frames() * (long)FrameBytes, new FileInfo(file).Length);

                // destroy_scene closes the file
                Assert.True(PyOptiX7.encoder_start(file, 0));
                Assert.True(RenderUntil(() => PyOptiX7.encoded_frames() >= 1));
            }
            finally
            {
                PyOptiX7.destroy_scene();
            }
            Assert.False(PyOptiX7.encoder_is_open());
            // The last video was recorded after the resize to 128 x 96, four times the pixels, so
            // each frame there is 4 * 12288 = 49152 bytes. The test relies on encoder_is_open and
            // encoded_frames still answering after destroy_scene.
            Assert.Equal(PyOptiX7.encoded_frames() * 4L * FrameBytes, new FileInfo(file).Length);
        }
    }
}
