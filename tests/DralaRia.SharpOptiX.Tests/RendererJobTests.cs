/*
 * Drives the PyOptiX7 static entry points through the jobs a host runs: each test opens a W x H
 * scene with InScene, acts on it and destroys it in a finally, so the scene is process-wide state
 * that every test builds from scratch. Render connects the renderer's launch thread to the test
 * thread through two unmanaged callbacks and static counters, then polls until accumulation ends
 * and stops the launch loop. Vectors cross the boundary as pointers to stack memory, read back
 * through Read3 and checked with Near. The must-fail calls sit in a name-keyed dictionary that a
 * theory runs one by one, each in a fresh scene except "no scene".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using DralaRia.SharpOptiX.Py;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DralaRia.SharpOptiX.Tests
{
    // Jobs 1-5, 10, 16-19 and 22 through PyOptiX7 as the Python host calls it, with the renderer stand-in:
    // a launch adds the min accumulation step up to the max frames, pixel (x, y) is
    // ((x + 0.5) / W, (y + 0.5) / H, 0.5, 1), and nothing is ever hit.
    public unsafe class RendererJobTests
    {
        /// <summary>
        /// The whole test class uses this 4 x 2 image, so expected sizes follow from it: the 8-bit
        /// image buffer is W * H * 4 = 32 bytes, and each 16-byte-per-pixel buffer is W * H * 16 =
        /// 128 bytes.
        /// </summary>
        const int W = 4, H = 2;
        /// <summary>
        /// Module and entry point joined by "::"; Job10 compares the material read back against
        /// this exact string.
        /// </summary>
        const string Diffuse = "materials7_radiance__diffuse.cu::__closesthit__radiance__diffuse";
        /// <summary>
        /// Job10 updates the base colour by replacing the text "0.5,0.25,0.125", so that literal
        /// must stay exactly as written here, with no spaces.
        /// </summary>
        static readonly string MaterialJson = "{\"RadianceProgram\":\"" + Diffuse + "\",\"OcclusionProgram\":\"" +
            ShadowClosestHitProgram7.PriDefault + "\",\"VarUint\":{\"flags\":2},\"VarFloat3\":{\"base_color\":[0.5,0.25,0.125]}}";

        // Native callbacks, as the host hands them (a pointer made by GetFunctionPointerForDelegate would turn back
        // into its own managed delegate, which the product cannot cast to its delegate types).
        static int _launches, _done, _launchesAtDone;
        /// <summary>
        /// Runs on the renderer's thread once per launch, so the count is kept with Interlocked;
        /// the launch result is not used.
        /// </summary>
        [UnmanagedCallersOnly] static void OnLaunch(int result) => Interlocked.Increment(ref _launches);
        /// <summary>
        /// Copies the launch count before the increment, and Interlocked.Increment is a full fence,
        /// so once Render sees _done &gt; 0 the snapshot is already visible to it.
        /// </summary>
        [UnmanagedCallersOnly] static void OnDone() { _launchesAtDone = _launches; Interlocked.Increment(ref _done); }

        /// <summary>
        /// Creates the scene with no device list (IntPtr.Zero, count 0), and the finally destroys
        /// it even when an assertion throws, so the next test never finds a scene left behind.
        /// </summary>
        static void InScene(Action test)
        {
            Assert.True(PyOptiX7.create_empty_scene_ptr(W, H, IntPtr.Zero, 0, 0));
            try { test(); }
            finally { PyOptiX7.destroy_scene(); }
        }

        // Pinhole camera looking from (0, 0, 10) at the origin, y up.
        static uint Camera(string name, bool current = true, float apertureFract = 0.15f)
        {
            // Stack buffers of three floats each, passed as raw pointers because the entry point
            // takes float*.
            float* eye = stackalloc float[] { 0, 0, 10 }, target = stackalloc float[] { 0, 0, 0 }, up = stackalloc float[] { 0, 1, 0 };
            // Returns the new camera's handle, or 0 when it fails: with no scene, or when the name
            // is taken (see Failing). With current false the camera is made but not selected, as
            // Job18 checks.
            return PyOptiX7.setup_camera(name, (int)CameraType.Pinhole, (int)WorkDistribution.Uniform, eye, target, up,
                0.1f, apertureFract, 1f, 0f, 0f, 0f, 0f, 35f, 1f, 0.5f, 0.5f, 24f, 1f, false, "", current);
        }

        /// <summary>
        /// Fills the vector with NaN first, so a getter that reports true but writes nothing fails
        /// every later Near check instead of passing on zeros.
        /// </summary>
        static Vector3 Read3(Func<IntPtr, bool> get) { var v = new Vector3(float.NaN); Assert.True(get(new IntPtr(&v))); return v; }
        /// <summary>
        /// Passes the address of the parameter copy and returns the result without asserting, so
        /// callers can chain setters with &amp;&amp;.
        /// </summary>
        static bool Call3(Vector3 v, Func<IntPtr, bool> call) => call(new IntPtr(&v));

        /// <summary>
        /// White light of radius r, not shown as scene geometry (last argument false). Returns a
        /// nonzero handle on success and 0 when the name is already used.
        /// </summary>
        static int Sphere(string name, Vector3 pos = default, float r = 1f)
        { var col = Vector3.One; return PyOptiX7.setup_spherical_light(name, &pos.X, &col.X, r, false); }
        /// <summary>
        /// Compares by Euclidean distance, so the 1e-4 tolerance covers all three components
        /// together.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-4f, $"expected {expected}, got {actual}");

        // Sizes of the image, raw, hit, id, albedo and normal buffers (get_device_buffers).
        static int[] BufferSizes(bool expected = true)
        {
            // Six address slots and six size slots; each call argument pair (a + i, s + i) belongs
            // to buffer i in the order listed above.
            long* a = stackalloc long[6]; int* s = stackalloc int[6];
            // After destroy_scene the call must return false, which is how Job02 checks that the
            // buffers are gone.
            Assert.Equal(expected, PyOptiX7.get_device_buffers(a, s, a + 1, s + 1, a + 2, s + 2, a + 3, s + 3, a + 4, s + 4, a + 5, s + 5));
            return new[] { s[0], s[1], s[2], s[3], s[4], s[5] };
        }

        // Starts the ray tracing and waits for the accumulation-done callback; returns the launches until then.
        static int Render(int maxFrames = 1)
        {
            // Counters are reset before the callbacks are registered; -1 marks "done never
            // reported its count".
            _launches = _done = 0;
            _launchesAtDone = -1;
            // Accumulation stops after this many frames, which is what makes the done callback
            // fire.
            Assert.True(PyOptiX7.set_max_accumulation_frames(maxFrames));
            Assert.True(PyOptiX7.register_launch_finished_callback_ptr((IntPtr)(delegate* unmanaged<int, void>)&OnLaunch));
            Assert.True(PyOptiX7.register_accum_done_callback((delegate* unmanaged<void>)&OnDone));
            // Spins for up to 10 s, reading _done with Volatile so the value written by the other
            // thread is seen.
            Assert.True(PyOptiX7.start_rt());
            try { Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref _done) > 0, 10000), "accumulation not done"); }
            finally { Assert.True(PyOptiX7.stop_rt()); Thread.Sleep(100); } // the launch loop under way ends
            // Returns the snapshot taken in OnDone and not _launches, which can still grow until
            // stop_rt takes effect.
            return _launchesAtDone;
        }

        [Fact]
        public void Job01_LibraryCheckAndGpuSetup()
        {
            // The library answers true only for the value 123; 1 must be refused.
            Assert.True(PyOptiX7.test_library(123) && !PyOptiX7.test_library(1));
            Assert.Equal(86, PyOptiX7.get_gpu_architecture()); // the stand-in's one device is compute_86
            Assert.Equal((int)GpuArchitecture.compute_86, PyOptiX7.get_n_gpu_architecture(0));
            Assert.Equal(-1, PyOptiX7.get_n_gpu_architecture(1)); // no second device
            // These setters return nothing, so the test only requires that they don't throw before
            // the scene is made.
            PyOptiX7.set_gpu_architecture((int)GpuArchitecture.compute_86);
            PyOptiX7.set_include_dir(Path.GetTempPath());
            PyOptiX7.set_library_dir(Path.GetTempPath());
            InScene(() => { }); // a scene is still made
        }

        [Fact]
        public void Job02_SceneLifeCycle()
        {
            int device = 0;
            // One device, index 0, passed as a pointer and a count of 1.
            Assert.True(PyOptiX7.create_empty_scene(16, 8, &device, 1, 0));
            try
            {
                // For 16 x 8: image 16 * 8 * 4 = 512 bytes, raw, hit and id 16 * 8 * 16 = 2048
                // bytes each, and albedo and normals 0 because neither is switched on.
                Assert.Equal(new[] { 16 * 8 * 4, 16 * 8 * 16, 16 * 8 * 16, 16 * 8 * 16, 0, 0 }, BufferSizes());
                long* a = stackalloc long[6]; int* s = stackalloc int[6];
                // resize_scene hands back the new addresses and sizes through the same pointer
                // layout as get_device_buffers.
                Assert.True(PyOptiX7.resize_scene(32, 16, a, s, a + 1, s + 1, a + 2, s + 2, a + 3, s + 3, a + 4, s + 4, a + 5, s + 5));
                Assert.True(s[0] == 32 * 16 * 4 && a[0] != 0);
                // A later get_device_buffers sees the resized raw buffer, 32 * 16 * 16 = 8192
                // bytes.
                Assert.Equal(32 * 16 * 16, BufferSizes()[1]);
                PyOptiX7.refresh_scene();
                // The metadata JSON carries the new size and the material names, which include
                // diffuse_pri in a new scene.
                var meta = JObject.Parse(PyOptiX7.get_scene_metadata());
                Assert.Equal((32, 16), ((int)meta["Width"], (int)meta["Height"]));
                Assert.Contains("diffuse_pri", meta["Materials"].Values<string>());
            }
            finally { PyOptiX7.destroy_scene(); }
            BufferSizes(expected: false); // the scene's buffers are gone
        }

        [Fact]
        public void Job03_SceneAsJson()
        {
            // A Guid in the name keeps runs and parallel processes from sharing the file.
            string file = Path.Combine(Path.GetTempPath(), $"rjt_{Guid.NewGuid():N}.json");
            string json = null;
            try
            {
                InScene(() =>
                {
                    // Aperture 0.3 instead of the default 0.15, so the JSON check below proves the
                    // value was saved.
                    Camera("cam", apertureFract: 0.3f);
                    Vector3 pos = new Vector3(1, 2, 3), col = new Vector3(1), u = Vector3.UnitX, v = Vector3.UnitY;
                    Assert.NotEqual(0, Sphere("s", pos, 0.5f));
                    // This light is shown in the scene (true), which adds system geometry that the
                    // saved JSON leaves out.
                    Assert.NotEqual(0, PyOptiX7.setup_parallelogram_light("p", &pos.X, &col.X, &u.X, &v.X, true));
                    Assert.True(PyOptiX7.setup_material("m", MaterialJson));
                    // Both settings must survive the reload checked a few lines below.
                    Assert.True(PyOptiX7.set_noise_threshold(0.02f) && PyOptiX7.set_save_albedo(true));
                    // json is captured by the lambda so it can still be read after InScene has
                    // destroyed the scene.
                    json = PyOptiX7.save_scene_to_json();
                    Assert.True(PyOptiX7.save_scene_to_file(file));
                    // Reloading the saved JSON must give back identical JSON, noise threshold and
                    // albedo flag, and the albedo buffer must be allocated again.
                    Assert.True(PyOptiX7.load_scene_from_json(json));
                    Assert.Equal(json, PyOptiX7.save_scene_to_json());
                    Assert.True(PyOptiX7.get_noise_threshold() == 0.02f && PyOptiX7.get_save_albedo() && BufferSizes()[4] > 0);
                    Assert.True(PyOptiX7.load_scene_from_file(file));
                    Assert.Equal(json, PyOptiX7.save_scene_to_json());
                });
                Assert.Equal(0.3f, (float)JObject.Parse(json)["Cameras"]["cam"]["ApertureFract"]);
                Assert.DoesNotContain("sys_parallelogram_lights", json); // system geometry is not saved

                int device = 0;
                // Builds a new scene straight from the JSON, with the W x H size given here.
                Assert.True(PyOptiX7.create_scene_from_json(json, W, H, &device, 1));
                try { Assert.Equal(json, PyOptiX7.save_scene_to_json()); }
                finally { PyOptiX7.destroy_scene(); }
                // The file variant with no devices must restore the same JSON, a current camera
                // and the sphere's radius 0.5.
                Assert.True(PyOptiX7.create_scene_from_file_ptr(file, W, H, IntPtr.Zero, 0));
                try { Assert.True(PyOptiX7.save_scene_to_json() == json && PyOptiX7.get_current_camera() != 0 && PyOptiX7.get_light_r("s") == 0.5f); }
                finally { PyOptiX7.destroy_scene(); }
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void Job04_RayTracingControl() => InScene(() =>
        {
            Camera("cam");
            // With a minimum step of 2, each launch accumulates 2 frames, so 6 frames take 3
            // launches.
            Assert.True(PyOptiX7.set_min_accumulation_step(2) && PyOptiX7.get_min_accumulation_step() == 2);
            Assert.True(PyOptiX7.set_compute_timeout(5000) && PyOptiX7.get_compute_timeout() == 5000);
            Assert.True(PyOptiX7.set_rt_timeout(8000) && PyOptiX7.get_rt_timeout() == 8000);
            Assert.True(PyOptiX7.set_noise_threshold(0.05f) && PyOptiX7.get_noise_threshold() == 0.05f);
            // Switching on albedo and normals allocates both buffers: W * H * 16 = 128 bytes each.
            Assert.True(PyOptiX7.set_save_albedo(true) && PyOptiX7.get_save_albedo() && PyOptiX7.set_save_normals(true) && PyOptiX7.get_save_normals());
            Assert.Equal(new[] { W * H * 16, W * H * 16 }, BufferSizes()[4..]);

            Assert.Equal(3, Render(maxFrames: 6)); // 2 + 2 + 2 frames
            Assert.Equal(6, PyOptiX7.get_max_accumulation_frames());
            // The noise level after 6 frames equals 1 / sqrt(6) ≈ 0.4082, checked to 4 decimals.
            Assert.Equal(1f / MathF.Sqrt(6f), PyOptiX7.get_current_noise_level(), 4);
            Assert.True(PyOptiX7.get_fps() > 0f);

            Assert.True(PyOptiX7.set_camera_fov(50f)); // a change starts the accumulation again
            // Again 3 launches for 6 frames: the count starts from zero after the change.
            Assert.Equal(3, Render(maxFrames: 6));
            // break_launch reports true even though the launch loop has already been stopped.
            Assert.True(PyOptiX7.break_launch());
            // set_compute_paused returns true only when the state changes: pausing gives true,
            // pausing again false, resuming true.
            Assert.Equal((true, false, true), (PyOptiX7.set_compute_paused(true), PyOptiX7.set_compute_paused(true), // no change
                PyOptiX7.set_compute_paused(false)));
        });

        [Fact]
        public void Job05_ImageOutput8Bit() => InScene(() =>
        {
            Camera("cam");
            Render();
            long addr; int size;
            // get_device_buf returns only the 8-bit image buffer, W * H * 4 = 32 bytes.
            Assert.True(PyOptiX7.get_device_buf(&addr, &size) && addr != 0 && size == W * H * 4);
            Assert.Equal(new[] { W * H * 4, W * H * 16, W * H * 16, W * H * 16, 0, 0 }, BufferSizes());

            // depth 1, 2, 3: 8, 16, 32 bits; channels 1, 2, 3, 4: RGB, BGR, RGBA, BGRA
            float[] rgb = { 1.5f / W, 1.5f / H, 0.5f }; // pixel (1, 1)
            for (int depth = 1; depth <= 3; depth++)
                for (int channels = 1; channels <= 4; channels++)
                {
                    // n is 3 for RGB and BGR and 4 with alpha; bytes is the size of one channel:
                    // 1, 2 or 4 (float).
                    int n = channels <= 2 ? 3 : 4, bytes = depth == 1 ? 1 : depth == 2 ? 2 : 4;
                    var buf = new byte[W * H * n * bytes];
                    fixed (byte* b = buf)
                    {
                        Assert.True(PyOptiX7.get_output(b, buf.Length, depth, channels), $"depth {depth}, channels {channels}");
                        for (int k = 0; k < n; k++)
                        {
                            // Pixel (1, 1) lies one row of W pixels plus one pixel from the start:
                            // ((W + 1) * n + k) * bytes. For n = 4, k = 0 and 16 bits that is (5 *
                            // 4 + 0) * 2 = 40.
                            byte* p = b + ((W + 1) * n + k) * bytes;
                            // Integer channels are scaled back to 0..1 by their largest value;
                            // float channels are read as they are.
                            double value = depth == 1 ? *p / 255.0 : depth == 2 ? *(ushort*)p / 65535.0 : *(float*)p;
                            // Alpha is always 1; odd channel codes (RGB, RGBA) keep the order,
                            // even ones (BGR, BGRA) reverse the first three, so k maps to 2 - k.
                            float expected = k == 3 ? 1f : rgb[channels % 2 == 1 ? k : 2 - k];
                            // One 8-bit step of tolerance, which is enough for the rounding of the
                            // 8- and 16-bit output.
                            Assert.True(Math.Abs(value - expected) < 1.0 / 255, $"depth {depth}, channels {channels}, channel {k}: {value}");
                        }
                    }
                }

            string dir = Directory.CreateTempSubdirectory("rjt").FullName;
            foreach (var ext in new[] { "bmp", "png", "jpg" })
            {
                string file = Path.Combine(dir, "image." + ext);
                Assert.True(PyOptiX7.save_image_to_file(file), ext);
                // using var disposes each bitmap at the end of its loop pass, which releases the
                // file before Directory.Delete.
                using var img = new Bitmap(file);
                Assert.Equal((W, H), (img.Width, img.Height));
                if (ext != "jpg") // lossy
                    Assert.Equal(Color.FromArgb(255, 96, 191, 128).ToArgb(), img.GetPixel(1, 1).ToArgb()); // pixel (1, 1)
            }
            Directory.Delete(dir, true);
        });

        [Fact]
        public void Job10_Materials() => InScene(() =>
        {
            Assert.True(PyOptiX7.setup_material("m", MaterialJson));
            var m = JObject.Parse(PyOptiX7.get_material("m"));
            // Program name and uint variable come back as they were given in MaterialJson.
            Assert.Equal((Diffuse, 2u), ((string)m["RadianceProgram"], (uint)m["VarUint"]["flags"]));
            Assert.Equal(new[] { 0.5f, 0.25f, 0.125f }, m["VarFloat3"]["base_color"].Values<float>());
            var all = JObject.Parse(PyOptiX7.save_scene_to_json())["Materials"];
            // Setting up "m" also adds the materials m_mesh and m_curve, with the mesh and curve
            // diffuse programs, to the scene JSON.
            Assert.Equal(RadianceClosestHitProgram7.MeshDiffuse, (string)all["m_mesh"]["RadianceProgram"]);
            Assert.Equal(RadianceClosestHitProgram7.CurveDiffuse, (string)all["m_curve"]["RadianceProgram"]);

            // setup_material on a name that is already used replaces its values instead of
            // failing.
            Assert.True(PyOptiX7.setup_material("m", MaterialJson.Replace("0.5,0.25,0.125", "0.1,0.2,0.3"))); // update
            Assert.Equal(new[] { 0.1f, 0.2f, 0.3f }, JObject.Parse(PyOptiX7.get_material("m"))["VarFloat3"]["base_color"].Values<float>());
        });

        [Fact]
        public void Job16_PickingReportsNothingHit() => InScene(() =>
        {
            Camera("cam");
            Render();
            // Starting values that differ from the expected answers, so the test fails if the
            // calls don't write them.
            uint handle = 0, index = 0, prim = 0;
            float x = float.NaN, y = float.NaN, z = float.NaN, d = float.NaN;
            foreach (var (px, py) in new[] { (1, 1), (-5, 1000) }) // out of the image: clamped to its edge
            {
                // Even with nothing hit the call succeeds; "no object" is uint.MaxValue in all
                // three outputs.
                Assert.True(PyOptiX7.get_object_at(px, py, &handle, &index, &prim));
                Assert.Equal((uint.MaxValue, uint.MaxValue, uint.MaxValue), (handle, index, prim));
                // A miss returns all zeros for the hit position and distance.
                Assert.True(PyOptiX7.get_hit_at(px, py, &x, &y, &z, &d));
                Assert.Equal((0f, 0f, 0f, 0f), (x, y, z, d));
            }
        });

        [Fact]
        public void Job17_CoordinateAxesAndBackground() => InScene(() =>
        {
            Assert.Equal((int)MissProgramAlgorithm.AmbientLight, PyOptiX7.get_miss_program()); // at creation
            // Every algorithm from 0 to TextureEnvironment can be set and read back; the second
            // argument alternates true and false.
            for (int alg = 0; alg <= (int)MissProgramAlgorithm.TextureEnvironment; alg++)
            {
                Assert.True(PyOptiX7.set_miss_program(alg, alg % 2 == 0));
                Assert.Equal(alg, PyOptiX7.get_miss_program());
            }
            // These corners match the particle box (0, 0, 0) - (10, 20, 40) grown by the radius
            // 0.1 and then by a tenth of each side: for x, -0.1 - 0.1 * 10.2 = -1.12 and 10.1 +
            // 1.02 = 11.12.
            float[] data = { 0, 0, 0, 10, 20, 40 }, r = { 0.1f, 0.1f }; // with the margin, the box is (-1.12, -2.12, -4.12) - (11.12, 22.12, 44.12)
            fixed (float* p = data, pr = r)
                Assert.NotEqual(0u, PyOptiX7.setup_geometry((int)GeometryType.ParticleSet, 0, "d", "diffuse", false, 2, p, null, null, pr, null, null, null));
            Assert.True(PyOptiX7.set_coordinates_geom(1, 2f)); // Coordinates.Box
            // The coordinate geometry is system geometry and is not saved, although
            // get_geometry_size reports 24 for the box.
            Assert.DoesNotContain("sys_coordinates", PyOptiX7.save_scene_to_json());
            Assert.Equal(24, PyOptiX7.get_geometry_size("sys_coordinates"));
            Assert.True(PyOptiX7.set_coordinates_geom(2, 2f)); // Coordinates.Axes: the box's edges from its min corner
            float[] pos = GeometryTests.HostArray("sys_coordinates", Buffers.Positions);
            float[] u = GeometryTests.HostArray("sys_coordinates", Buffers.U), v = GeometryTests.HostArray("sys_coordinates", Buffers.V);
            var sides = new List<Vector3>();
            // Each axis primitive starts at the box's min x and y; its z is not checked, and its
            // side is the longer of U and V, taken as an absolute value.
            for (int i = 0; i < pos.Length; i += 3)
            {
                Vector3 a = new Vector3(u[i], u[i + 1], u[i + 2]), b = new Vector3(v[i], v[i + 1], v[i + 2]);
                sides.Add(Vector3.Abs(a.Length() > b.Length() ? a : b));
                Near(new Vector3(-1.12f, -2.12f, pos[i + 2]), new Vector3(pos[i], pos[i + 1], pos[i + 2]));
            }
            // Sorted by length the sides pair up as x, y and z: 11.12 + 1.12 = 12.24, 22.12 + 2.12
            // = 24.24 and 44.12 + 4.12 = 48.24, two of each.
            sides.Sort((a, b) => a.Length().CompareTo(b.Length()));
            Vector3[] expected = { new Vector3(12.24f, 0, 0), new Vector3(12.24f, 0, 0), new Vector3(0, 24.24f, 0), new Vector3(0, 24.24f, 0), new Vector3(0, 0, 48.24f), new Vector3(0, 0, 48.24f) };
            Assert.Equal(6, sides.Count);
            for (int i = 0; i < 6; i++)
                Near(expected[i], sides[i]);
            Assert.True(PyOptiX7.set_coordinates_geom(0, 1f)); // Coordinates.Hidden
            // Hidden coordinates leave the system geometry empty (size 0), not removed.
            Assert.Equal(0, PyOptiX7.get_geometry_size("sys_coordinates"));
            Assert.True(PyOptiX7.set_coordinates_geom(2, 2f) && PyOptiX7.get_geometry_size("sys_coordinates") == 6);
            // The coordinates setting survives the save and load even though the geometry itself
            // is not saved.
            Assert.True(PyOptiX7.load_scene_from_json(PyOptiX7.save_scene_to_json())); // the loaded scene has the axes too
            Assert.Equal(6, PyOptiX7.get_geometry_size("sys_coordinates"));
        });

        [Fact]
        public void Job18_Cameras() => InScene(() =>
        {
            // c1 is current because it was made first with current true; c2 is made without
            // becoming current.
            uint c1 = Camera("c1"), c2 = Camera("c2", current: false);
            Assert.True(c1 > 0 && c2 > 0 && c1 != c2 && PyOptiX7.get_current_camera() == c1);
            Assert.True(PyOptiX7.set_current_camera("c2") && PyOptiX7.get_current_camera() == c2);

            Vector3 eye = new Vector3(0, 5, 5), target = new Vector3(1, 0, 0);
            // Only the eye, target and fov (50) are checked after this update.
            Assert.True(PyOptiX7.update_camera("c1", &eye.X, &target.X, null, -1f, -1f, -1f, -1f, 50f, -1f, 0.5f, 0.5f, -1f));
            Near(eye, Read3(p => PyOptiX7.get_camera_eye_ptr(c1, p)));
            Near(target, Read3(p => PyOptiX7.get_camera_target_ptr(c1, p)));
            Assert.Equal(50f, PyOptiX7.get_camera_fov(c1));

            Assert.True(PyOptiX7.set_current_camera("c1"));
            // Handle 0 reads the current camera: after set_current_camera("c1") these values
            // belong to c1, as the JSON of c1 confirms below.
            Assert.True(PyOptiX7.set_camera_fov(40f) && PyOptiX7.get_camera_fov(0) == 40f);
            Assert.True(PyOptiX7.set_camera_aperture(0.2f) && PyOptiX7.get_camera_aperture(0) == 0.2f);
            Assert.True(PyOptiX7.set_camera_sensor_h(30f) && PyOptiX7.get_camera_sensor_h(0) == 30f);
            Assert.True(PyOptiX7.set_camera_focal_scale(2f) && PyOptiX7.get_camera_focal_scale(0) == 2f);
            // The eye to target distance is sqrt(1 + 25 + 25) ≈ 7.14, so a focal length of half of
            // it reads back as focal scale 0.5.
            Assert.True(PyOptiX7.set_camera_focal_length(0.5f * (eye - target).Length()));
            Assert.Equal(0.5f, PyOptiX7.get_camera_focal_scale(c1), 5);
            // glock is kept per camera: setting it on the current c1 leaves c2 unchanged.
            Assert.True(PyOptiX7.set_camera_glock(true) && PyOptiX7.get_camera_glock(c1) && !PyOptiX7.get_camera_glock(c2));
            Assert.Equal(40f, (float)JObject.Parse(PyOptiX7.get_camera(c1))["FoV"]);

            eye = new Vector3(0, 0, 10); target = Vector3.Zero;
            Assert.True(Call3(eye, PyOptiX7.set_camera_eye_ptr) && Call3(target, PyOptiX7.set_camera_target_ptr));
            // Both eye and target move by (1, 2, 3), as the next two checks show.
            Assert.True(PyOptiX7.move_camera_by(1, 2, 3));
            Near(eye + new Vector3(1, 2, 3), Read3(p => PyOptiX7.get_camera_eye_ptr(0, p)));
            Near(new Vector3(1, 2, 3), Read3(p => PyOptiX7.get_camera_target_ptr(0, p)));
            Assert.True(PyOptiX7.fit_camera(c1, "", 1f)); // no geometry: fits the box (-1, -1, -1) - (1, 1, 1)
            Near(Vector3.Zero, Read3(p => PyOptiX7.get_camera_target_ptr(0, p)));
            // The 2 x 2 x 2 box has diagonal sqrt(12) ≈ 3.464, so at 40 degrees the eye lies 3.464
            // / (2 * tan 20°) ≈ 4.76 from the target at the origin.
            Assert.Equal(Math.Sqrt(12) / (2 * Math.Tan(Math.PI * 40 / 360)), Read3(p => PyOptiX7.get_camera_eye_ptr(0, p)).Length(), 3); // the box diagonal fills the 40 degrees
            float[] tetra = { 0, 0, 0, 4, 0, 0, -4, 4, 0, -4, 0, 4 }; // base, U, V, W: the box of its corners is (-4, 0, 0) - (4, 4, 4)
            fixed (float* t = tetra)
                Assert.NotEqual(0u, PyOptiX7.setup_geometry((int)GeometryType.Tetrahedrons, 0, "t", "diffuse", false, 1, t, null, null, null, t + 3, t + 6, t + 9));
            Assert.True(PyOptiX7.fit_camera(c1, "t", 1f));
            // Fitting to "t" targets the centre of (-4, 0, 0) - (4, 4, 4), which is (0, 2, 2).
            Near(new Vector3(0, 2, 2), Read3(p => PyOptiX7.get_camera_target_ptr(0, p)));
            Assert.True(Call3(eye, PyOptiX7.set_camera_eye_ptr) && Call3(target, PyOptiX7.set_camera_target_ptr));

            // the eye turns about the target and the target about the eye: distances stay
            float dist = Read3(p => PyOptiX7.get_camera_eye_ptr(0, p)).Length();
            // A drag from (0, 0) to (W / 2, 0), half of the 4-pixel width, turns the eye a quarter
            // turn, which moves it from the z axis into the plane z = 0.
            Assert.True(PyOptiX7.rotate_camera_eye(0, 0, W / 2, 0)); // mouse drag: a quarter turn
            Vector3 e = Read3(p => PyOptiX7.get_camera_eye_ptr(0, p));
            Assert.True(Math.Abs(e.Length() - dist) < 1e-3f && Math.Abs(e.Z) < 1e-3f, $"eye {e}");
            Assert.True(PyOptiX7.rotate_camera_eye_by(0.3f, 0.2f, 0f));
            Assert.Equal(dist, Read3(p => PyOptiX7.get_camera_eye_ptr(0, p)).Length(), 3);
            Assert.True(PyOptiX7.rotate_camera_tgt(0, 0, 1, 1));
            Assert.Equal(dist, (Read3(p => PyOptiX7.get_camera_target_ptr(0, p)) - Read3(p => PyOptiX7.get_camera_eye_ptr(0, p))).Length(), 3);
        });

        [Fact]
        public void Job19_Lights() => InScene(() =>
        {
            Camera("cam");
            Vector3 pos = new Vector3(1, 2, 3), col = new Vector3(1, 0.5f, 0.25f), u = Vector3.UnitX, v = Vector3.UnitY;
            // The handle equals the name's string hash in this process; String.GetHashCode is the
            // same within one process.
            Assert.Equal("s".GetHashCode(), PyOptiX7.setup_spherical_light("s", &pos.X, &col.X, 0.5f, false));
            Assert.Equal("p".GetHashCode(), PyOptiX7.setup_parallelogram_light("p", &pos.X, &col.X, &u.X, &v.X, true));
            Near(pos, Read3(p => PyOptiX7.get_light_pos_ptr("s", p)));
            Near(col, Read3(p => PyOptiX7.get_light_color_ptr("p", p)));
            Near(u, Read3(p => PyOptiX7.get_light_u_ptr("p", p)));
            Near(v, Read3(p => PyOptiX7.get_light_v_ptr("p", p)));
            Assert.Equal(0.5f, PyOptiX7.get_light_r("s"));
            var json = JObject.Parse(PyOptiX7.get_light("p")); // in geometry: primitive 0 of the light geometry
            Assert.Equal(((int)LightType.Parallelogram, 0), ((int)json["Type"], (int)json["GeomIdx"]));
            // A spherical light that is not shown has no primitive in the light geometry, so
            // GeomIdx is -1.
            Assert.Equal(-1, (int)JObject.Parse(PyOptiX7.get_light("s"))["GeomIdx"]);

            Vector3 pos2 = new Vector3(-1, 0, 1);
            // Only position and radius are given; the null colour keeps the old one, as the check
            // two lines down shows.
            Assert.True(PyOptiX7.update_light("s", &pos2.X, null, 2f, null, null));
            Near(pos2, Read3(p => PyOptiX7.get_light_pos_ptr("s", p)));
            Near(col, Read3(p => PyOptiX7.get_light_color_ptr("s", p)));
            Assert.Equal(2f, PyOptiX7.get_light_r("s"));
            // Scaling by 0.5 halves the radius from 2 to 1.
            Assert.True(PyOptiX7.scale_light("s", 0.5f) && PyOptiX7.get_light_r("s") == 1f);
            Assert.True(PyOptiX7.fit_light("s", 0, 0f, 0f, 1f)); // no turn, at the camera distance: at the eye
            Near(new Vector3(0, 0, 10), Read3(p => PyOptiX7.get_light_pos_ptr("s", p)));

            Assert.True(PyOptiX7.scale_light("p", 2f)); // about its centre (1.5, 2.5, 3)
            // Scaling keeps the centre: (1.5, 2.5, 3) - (2u + 2v) / 2 = (0.5, 1.5, 3), and u
            // doubles in length.
            Near(new Vector3(0.5f, 1.5f, 3), Read3(p => PyOptiX7.get_light_pos_ptr("p", p)));
            Near(2 * u, Read3(p => PyOptiX7.get_light_u_ptr("p", p)));
            Assert.True(PyOptiX7.move_light_in_view("p", 0.1f, 0f, 0f)); // along the camera's x axis
            Vector3 moved = Read3(p => PyOptiX7.get_light_pos_ptr("p", p));
            // The camera looks along -z, so its x axis is world x: only X may change.
            Assert.True(moved.X > 0.5f && Math.Abs(moved.Y - 1.5f) < 1e-4f && Math.Abs(moved.Z - 3) < 1e-4f, $"{moved}");
            Assert.True(PyOptiX7.dolly_light("p", 0.1f)); // along its normal, z
            Vector3 dolly = Read3(p => PyOptiX7.get_light_pos_ptr("p", p)) - moved;
            // The normal is u × v = z, so x and y must stay exactly the same.
            Assert.True(dolly.Z != 0 && dolly.X == 0 && dolly.Y == 0, $"{dolly}");
            Assert.True(PyOptiX7.rotate_light_in_view("p", 0f, 0f, MathF.PI / 2));
            // Rotating keeps the length of u, which is 2 after the scaling above.
            Assert.Equal(2f, Read3(p => PyOptiX7.get_light_u_ptr("p", p)).Length(), 4);

            // lights shown in the scene take their new colour there too
            Vector3 col2 = new Vector3(6, 6, 5);
            // Shown in the scene (true), so this light has a primitive in the system sphere
            // geometry.
            Assert.NotEqual(0, PyOptiX7.setup_spherical_light("k", &pos.X, &col.X, 0.5f, true));
            // -1 as the radius together with a null position leaves those values, and only the
            // colour is changed, on both kinds of light.
            Assert.True(PyOptiX7.update_light("k", null, &col2.X, -1f, null, null) && PyOptiX7.update_light("p", null, &col2.X, -1f, null, null));
            // The colour of the shown lights also reaches the host copies of the system geometry.
            Assert.Equal(new[] { 6f, 6, 5 }, GeometryTests.HostArray("sys_spherical_lights", Buffers.Colors));
            Assert.Equal(new[] { 6f, 6, 5 }, GeometryTests.HostArray("sys_parallelogram_lights", Buffers.Colors));

            Assert.Equal((int)LightShading.Soft, PyOptiX7.get_light_shading());
            Assert.True(PyOptiX7.set_light_shading((int)LightShading.Hard) && PyOptiX7.get_light_shading() == (int)LightShading.Hard);
            // The handle 12345 matches no light geometry, so the result is 0.
            Assert.Equal(0, PyOptiX7.get_light_handle(12345, 0)); // no light geometry with this handle
        });

        [Fact]
        public void Job22_DisplayScaling() => Assert.Equal(1f, PyOptiX7.get_display_scaling()); // not Windows

        // Calls that must fail, each in a fresh scene; "no scene" as in a newly loaded assembly.
        static readonly Dictionary<string, Func<bool>> Failing = new Dictionary<string, Func<bool>>
        {
            ["no scene"] = () =>
            {
                // Clears the private static _image by reflection, so every call sees no scene;
                // this depends on that field's name and type.
                typeof(PyOptiX7).GetField("_image", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                byte b = 0;
                // The && chain stops at the first false; each call must report failure in its own
                // way: -1, false, "", 0 or -1f.
                return PyOptiX7.get_miss_program() == -1 && !PyOptiX7.start_rt() && !PyOptiX7.get_output(&b, 1, 1, 4) &&
                    PyOptiX7.save_scene_to_json() == "" && !PyOptiX7.load_scene_from_json("{}") &&
                    Camera("cam") == 0 && PyOptiX7.get_light_r("s") == -1f && !PyOptiX7.setup_material("m", MaterialJson);
            },
            ["scene too small"] = () => !PyOptiX7.create_empty_scene_ptr(0, 0, IntPtr.Zero, 0, 0),
            ["scene from bad json"] = () => !PyOptiX7.create_scene_from_json_ptr("{", W, H, IntPtr.Zero, 0) &&
                !PyOptiX7.create_scene_from_file_ptr("scene.txt", W, H, IntPtr.Zero, 0),
            ["load bad json keeps an empty scene"] = () => Camera("cam") > 0 && !PyOptiX7.load_scene_from_json("{") &&
                PyOptiX7.get_current_camera() == 0 && PyOptiX7.get_miss_program() >= 0,
            ["camera name unknown or taken"] = () => !PyOptiX7.set_current_camera("none") &&
                !PyOptiX7.update_camera("none", null, null, null, -1f, -1f, -1f, -1f, -1f, -1f, 0.5f, 0.5f, -1f) &&
                Camera("cam") > 0 && Camera("cam") == 0,
            ["light name unknown or taken"] = () => PyOptiX7.get_light_r("none") == -1f && PyOptiX7.get_light("none") == "" &&
                !PyOptiX7.update_light("none", null, null, 1f, null, null) && !PyOptiX7.scale_light("none", 2f) &&
                Sphere("s") != 0 && Sphere("s") == 0,
            ["unknown material"] = () => PyOptiX7.get_material("none") == "" && !PyOptiX7.setup_material("m", "{"),
            ["unknown miss program"] = () => !PyOptiX7.set_miss_program(7, true) && PyOptiX7.get_miss_program() == 1,
            ["unknown image format"] = () => !PyOptiX7.save_image_to_file(Path.Combine(Path.GetTempPath(), "image.xyz")),
            ["output buffer of wrong size"] = () =>
            {
                // 32 bytes fit 8-bit BGRA; 28 bytes are too few, and the full 32 fail for RGB,
                // which needs 4 * 2 * 3 = 24, so the size must be exact.
                var buf = new byte[W * H * 4];
                fixed (byte* b = buf)
                    return !PyOptiX7.get_output(b, buf.Length - 4, 1, 4) && !PyOptiX7.get_output(b, buf.Length, 1, 1);
            },
        };

        /// <summary>
        /// One theory case per dictionary key.
        /// </summary>
        public static TheoryData<string> FailingCalls() => new TheoryData<string>(Failing.Keys);

        [Theory]
        [MemberData(nameof(FailingCalls))]
        public void CallsThatMustFail(string name)
        {
            // "no scene" must not run inside InScene because it clears the scene itself; each
            // other case gets a fresh scene.
            if (name == "no scene")
                Assert.True(Failing[name]());
            else
                InScene(() => Assert.True(Failing[name](), name));
        }
    }
}
