/*
 * Builds a 320 by 240 scene through PyOptiX7, adds a camera, a spherical light and 100 randomly
 * placed spheres, then starts ray tracing and blocks until a native callback reports that
 * accumulation finished. That callback sets a shared event that Main waits on for up to 30
 * seconds. The image is saved only if the wait succeeds, and once creation succeeds the scene is
 * always destroyed, with exit code 0 meaning saved.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using DralaRia.SharpOptiX.Py;

namespace RenderParticles
{
    /// <summary>
    /// Does the Python host's part: a scene with a camera, a light and a particle set,
    /// ray traced until the accumulation is done, then saved to a PNG file.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Starts unset and is set only by OnAccumDone, so Wait returns true only after the host
        /// signals completion.
        /// </summary>
        static readonly ManualResetEventSlim accumDone = new ManualResetEventSlim(false);

        /// <summary>
        /// The accumulation-done callback, a native function pointer as the host hands it in.
        /// </summary>
        [UnmanagedCallersOnly]
        static void OnAccumDone() => accumDone.Set();

        static unsafe int Main(string[] args)
        {
            string output = args.Length > 0 ? args[0] : "particles.png";

            if (!PyOptiX7.create_empty_scene(320, 240, null, 0, 0))
            {
                return 1;
            }
            Console.WriteLine("scene created, 320 x 240");

            // A function pointer to the UnmanagedCallersOnly method, registered before start_rt so
            // the event can be set once tracing runs.
            delegate* unmanaged<void> onAccumDone = &OnAccumDone;
            PyOptiX7.register_accum_done_callback(onAccumDone);

            float[] eye = { 0f, 1f, 6f }, target = { 0f, 0f, 0f }, up = { 0f, 1f, 0f };
            // Pinning keeps the raw pointers valid for the duration of the native call.
            fixed (float* e = eye, t = target, u = up)
            {
                PyOptiX7.setup_camera("cam1", 0, 0, e, t, u, 0.1f, 0.15f, 1f, 0f, 0f, 0f, 0f, 35f, 1f, 0f, 0f, 24f, 0.5f, false, "", true);
            }
            Console.WriteLine("camera set up");

            float[] lightPos = { 4f, 6f, 4f }, lightColor = { 10f, 10f, 10f };
            fixed (float* p = lightPos, c = lightColor)
            {
                PyOptiX7.setup_spherical_light("light1", p, c, 1f, true);
            }
            Console.WriteLine("light set up");

            const int n = 100;
            var random = new Random(1);
            float[] pos = new float[3 * n], color = new float[3 * n], radii = new float[n];
            for (int i = 0; i < n; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    // NextDouble lies in [0, 1), so each coordinate falls in [-2, 2); seed 1
                    // yields the same particles every run.
                    pos[3 * i + k] = 4f * (float)random.NextDouble() - 2f;
                    color[3 * i + k] = (float)random.NextDouble();
                }
                // Radii fall in [0.05, 0.15).
                radii[i] = 0.05f + 0.1f * (float)random.NextDouble();
            }
            fixed (float* p = pos, c = color, r = radii)
            {
                uint handle = PyOptiX7.setup_geometry(1, 0, "particles", "diffuse", false, n, p, null, c, r, null, null, null);
                Console.WriteLine("particle set of {0} spheres set up: handle {1}", n, handle);
            }

            PyOptiX7.set_max_accumulation_frames(4);
            PyOptiX7.start_rt();
            bool done = accumDone.Wait(TimeSpan.FromSeconds(30));
            Console.WriteLine(done ? "accumulation done" : "accumulation timed out");

            // Short-circuit evaluation skips the save entirely after a timeout.
            bool saved = done && PyOptiX7.save_image_to_file(output);
            Console.WriteLine(saved ? "image saved to " + output : "image not saved");

            PyOptiX7.destroy_scene();
            return saved ? 0 : 1;
        }
    }
}
