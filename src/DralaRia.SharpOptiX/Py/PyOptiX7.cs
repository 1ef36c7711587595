/*
 * Exposes a flat, static set of functions that a foreign caller can invoke to drive one ray-traced
 * scene, which is held in the shared _image field. The functions turn raw pointers, integers and
 * wide strings into calls on PyImageOptiX7 and its SceneRaytracer7. A scene must first be built by
 * one of the create_scene functions; until then the scene functions check _image and return a
 * failure value such as false, 0, -1, an empty string or "{}". Functions that take typed pointers
 * forward to a twin ending in _ptr, which takes IntPtr, reads its inputs through unsafe casts and
 * writes results back through the caller's pointers. Most functions catch exceptions, print them
 * with the _logStr prefix and return the same failure value. Setters with a refresh flag follow
 * the change with UpdateCoordinatesGeometry and then ClearAccumulation, and fold the clear's
 * result into the status they return.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json; // To parse materials dictionary.
using Newtonsoft.Json.Linq; // To parse materials dictionary.
using DralaRia.SharpEncoder;

namespace DralaRia.SharpOptiX.Py
{
    public partial class PyOptiX7
    {
        /// <summary>
        /// Prefix written before every caught exception message, so console output from this layer
        /// is marked as coming from the interop side. It ends with a newline, so the message itself
        /// starts on a line of its own.
        /// </summary>
        private static readonly string _logStr = string.Concat(
            "[Py-C# interop]", Environment.NewLine);

        /// <summary>
        /// The one scene that every scene function works on. It is null until a create_scene
        /// function succeeds. Each successful create replaces the reference, so only the most
        /// recently created scene can be reached through these functions.
        /// </summary>
        private static PyImageOptiX7 _image = null;

        /// <summary>
        /// Win32 GDI call, used only by get_display_scaling to read screen heights from the desktop
        /// device context.
        /// </summary>
        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        /// <summary>
        /// Index values passed to GetDeviceCaps. VERTRES asks for the logical vertical resolution
        /// and DESKTOPVERTRES for the physical one; get_display_scaling divides the second by the
        /// first.
        /// </summary>
        enum DeviceCap : int
        {
            VERTRES = 10,
            DESKTOPVERTRES = 117
        }

        #region General interface methods.

        /// <summary>
        /// Handshake that lets the caller confirm the library loads and that calls reach it. It
        /// returns true only for the argument 123 and false for every other value.
        /// </summary>
        public static bool test_library(int test)
        {
            if (test == 123)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Reads the architecture of device 0 and turns its enum name into a number. The bool that
        /// GetGpuArchitecture returns is not consulted, and nothing here catches exceptions, so a
        /// failing query surfaces in the caller.
        /// </summary>
        public static int get_gpu_architecture()
        {
            SceneRaytracer7.GetGpuArchitecture(0, out GpuArchitecture arch);
            var str = arch.ToString();
            // Substring(8) drops exactly the eight characters of "compute_". For example,
            // "compute_75" gives "75" and the method returns 75. TryParse rejects a tail that is
            // not a number, and such a name falls through to the final -1; the name "auto" gives
            // 0.
            if (str.StartsWith("compute_") && int.TryParse(str.Substring(8), out int val))
                return val;
            else if (str == "auto")
                return 0;
            else
                return -1;
        }

        /// <summary>
        /// Unlike get_gpu_architecture, this queries the device at index ord and returns the raw
        /// integer value of the enum instead of parsing its name. It returns -1 when the query
        /// reports failure or throws.
        /// </summary>
        public static int get_n_gpu_architecture(uint ord)
        {
            try
            {
                if (!SceneRaytracer7.GetGpuArchitecture(ord, out GpuArchitecture arch))
                    return -1;

                return (int)arch;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Casts the caller's integer straight to GpuArchitecture without a range check. The value
        /// should therefore be one of that enum's numeric values, such as one returned by
        /// get_n_gpu_architecture.
        /// </summary>
        public static void set_gpu_architecture(int arch)
        {
            SceneRaytracer7.SetupGpuArchitecture((GpuArchitecture)arch);
        }

        /// <summary>
        /// Forwards the directory to a static setup call on SceneRaytracer7. It does not touch
        /// _image, so it can run before any scene exists.
        /// </summary>
        public static void set_include_dir([MarshalAs(UnmanagedType.LPWStr)] string dir)
        {
            SceneRaytracer7.SetupIncludeDir(dir);
        }

        /// <summary>
        /// Library-directory counterpart of set_include_dir. The path reaches SetupLibraryDir
        /// exactly as given, with no null or existence check here.
        /// </summary>
        public static void set_library_dir([MarshalAs(UnmanagedType.LPWStr)] string dir)
        {
            SceneRaytracer7.SetupLibraryDir(dir);
        }

        #endregion

        #region Scene interface methods.

        /// <summary>
        /// Copies dev_count ints from native memory into a new array of device ordinals. A count of
        /// zero or less returns an empty array and never reads the pointer. Each int is cast to
        /// uint, so -1 would become 4294967295. Example: a pointer to {0, 1} with a count of 2
        /// gives [0, 1].
        /// </summary>
        private static unsafe uint[] getDeviceList(IntPtr devices_ptr, int dev_count)
        {
            uint[] devices = new uint[0];
            if (dev_count > 0)
            {
                devices = new uint[dev_count];
                int* dev_list = (int*)devices_ptr.ToPointer();
                for (int i = 0; i < dev_count; i++)
                    devices[i] = (uint)*(dev_list + i);
            }
            return devices;
        }

        /// <summary>
        /// Pointer-typed entry point. It wraps the device pointer in an IntPtr and leaves all work
        /// to create_empty_scene_ptr.
        /// </summary>
        public static unsafe bool create_empty_scene(int width, int height,
            int* devices_ptr,
            int dev_count, int log_level)
        {
            return create_empty_scene_ptr(width, height, new IntPtr(devices_ptr), dev_count, log_level);
        }

        /// <summary>
        /// Builds an empty scene of width by height pixels on the listed devices, using the given
        /// log level, and stores it in _image. If the constructor throws, the assignment never
        /// happens, so _image keeps its earlier value and false is returned.
        /// </summary>
        public static bool create_empty_scene_ptr(int width, int height,
            IntPtr devices_ptr,
            int dev_count, int log_level)
        {
            try
            {
                _image = new PyImageOptiX7(width, height,
                    getDeviceList(devices_ptr, dev_count), log_level);

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reverse of set_miss_program. It compares the program name in slot 0 of the scene's miss
        /// programs with each of the five known names and returns the matching MissProgramAlgorithm
        /// as an int. It returns -1 when no scene exists or the name matches none of them. There is
        /// no try block here, so an exception from reading MissPrograms reaches the caller.
        /// </summary>
        public static int get_miss_program()
        {
            if (_image == null)
            {
                return -1;
            }
            
            string currentProg = _image.Scene.MissPrograms[0];
            if (currentProg == Miss7Program.DefaultRadiance)
                return (int)MissProgramAlgorithm.Default;
            if (currentProg == Miss7Program.AmbientRadiance)
                return (int)MissProgramAlgorithm.AmbientLight;
            if (currentProg == Miss7Program.VolumeRadiance)
                return (int)MissProgramAlgorithm.AmbientAndVolume;
            if (currentProg == Miss7Program.TextureFixedRadiance)
                return (int)MissProgramAlgorithm.TextureFixed;
            if (currentProg == Miss7Program.TextureEnvRadiance)
                return (int)MissProgramAlgorithm.TextureEnvironment;

            return -1;
        }

        /// <summary>
        /// Maps an algorithm number to a miss program name and installs it in slot 0. An unknown
        /// number throws ArgumentException, which the catch turns into false. With refresh set, the
        /// scene is rebuilt and accumulation cleared; if the clear fails, false is returned even
        /// though the program was already changed.
        /// </summary>
        public static bool set_miss_program(int algorithm, bool refresh)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                string algoName;
                switch ((MissProgramAlgorithm)algorithm)
                {
                    case MissProgramAlgorithm.Default:
                        algoName = Miss7Program.DefaultRadiance;
                        break;
                    case MissProgramAlgorithm.AmbientLight:
                        algoName = Miss7Program.AmbientRadiance;
                        break;
                    case MissProgramAlgorithm.AmbientAndVolume:
                        algoName = Miss7Program.VolumeRadiance;
                        break;
                    case MissProgramAlgorithm.TextureFixed:
                        algoName = Miss7Program.TextureFixedRadiance;
                        break;
                    case MissProgramAlgorithm.TextureEnvironment:
                        algoName = Miss7Program.TextureEnvRadiance;
                        break;
                    default:
                        throw new ArgumentException("Miss algorithm not supported.");
                }

                // The program is set before any refresh step, so a later failure in the refresh
                // does not undo the change.
                _image.SetMissProgram(0, algoName);
                if (refresh)
                {
                    _image.UpdateCoordinatesGeometry();
                    if (!_image.Scene.ClearAccumulation())
                        return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of create_scene_from_json_ptr. It only wraps the device pointer.
        /// </summary>
        public static unsafe bool create_scene_from_json([MarshalAs(UnmanagedType.LPWStr)] string json,
            int width, int height,
            int* devices_ptr,
            int dev_count)
        {
            return create_scene_from_json_ptr(json, width, height, new IntPtr(devices_ptr), dev_count);
        }

        /// <summary>
        /// Creates a scene from JSON text rather than from a path. The SceneSource.JsonString tag
        /// tells PyImageOptiX7 how to treat the first argument. Unlike create_empty_scene, no log
        /// level is passed. On failure _image keeps its previous value.
        /// </summary>
        public static bool create_scene_from_json_ptr([MarshalAs(UnmanagedType.LPWStr)] string json,
            int width, int height,
            IntPtr devices_ptr,
            int dev_count)
        {
            try
            {
                _image = new PyImageOptiX7(json, width, height,
                    getDeviceList(devices_ptr, dev_count),
                    SceneSource.JsonString);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of create_scene_from_file_ptr.
        /// </summary>
        public static unsafe bool create_scene_from_file([MarshalAs(UnmanagedType.LPWStr)] string fname,
            int width, int height,
            int* devices_ptr,
            int dev_count)
        {
            return create_scene_from_file_ptr(fname, width, height, new IntPtr(devices_ptr), dev_count);
        }

        /// <summary>
        /// Accepts only names ending in .json, compared after ToLower, so "Scene.JSON" also passes.
        /// Any other name prints a message and returns false without touching _image. An accepted
        /// path goes on with the JsonFile tag. A null fname throws inside the try and returns
        /// false.
        /// </summary>
        public static bool create_scene_from_file_ptr([MarshalAs(UnmanagedType.LPWStr)] string fname,
            int width, int height,
            IntPtr devices_ptr,
            int dev_count)
        {
            try
            {
                if (fname.ToLower().EndsWith(".json"))
                {
                    _image = new PyImageOptiX7(fname, width, height,
                        getDeviceList(devices_ptr, dev_count),
                        SceneSource.JsonFile);
                }
                else
                {
                    Console.WriteLine("Scene format not supported.");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads JSON text into the existing scene instead of creating a new one, and returns
        /// LoadSceneStr's own status. By contrast, create_scene_from_json replaces _image entirely.
        /// </summary>
        public static bool load_scene_from_json([MarshalAs(UnmanagedType.LPWStr)] string json)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                return _image.LoadSceneStr(json);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// File-path counterpart of load_scene_from_json, working on the existing scene. Unlike
        /// create_scene_from_file_ptr, the extension is not checked here; that is left to
        /// LoadSceneFile.
        /// </summary>
        public static bool load_scene_from_file([MarshalAs(UnmanagedType.LPWStr)] string fileName)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                return _image.LoadSceneFile(fileName);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the scene's metadata as JSON. It returns an empty string both when no scene
        /// exists and when serialization throws, so the string alone does not tell those two cases
        /// apart.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static string get_scene_metadata()
        {
            if (_image == null)
            {
                return string.Empty;
            }
            try
            {
                return _image.Scene.SerializeToJsonMetadata();
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the full scene serialized as a JSON string. It returns an empty string when no
        /// scene exists or serialization throws.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static string save_scene_to_json()
        {
            if (_image == null)
            {
                return string.Empty;
            }
            try
            {
                return _image.Scene.SerializeToJsonString();
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes the scene JSON to fileName. SerializeToJsonFile returns no status, so success
        /// here only means that it did not throw.
        /// </summary>
        public static bool save_scene_to_file([MarshalAs(UnmanagedType.LPWStr)] string fileName)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.Scene.SerializeToJsonFile(fileName);
                
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Saves the current image through SaveImageToFile8bps and returns that method's status.
        /// The _16bps and _32bps variants below differ only in which PyImageOptiX7 method they
        /// call.
        /// </summary>
        public static bool save_image_to_file([MarshalAs(UnmanagedType.LPWStr)] string fileName)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                return _image.SaveImageToFile8bps(fileName);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Same pattern as save_image_to_file, calling SaveImageToFile16bps.
        /// </summary>
        public static bool save_image_to_file_16bps([MarshalAs(UnmanagedType.LPWStr)] string fileName)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                return _image.SaveImageToFile16bps(fileName);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Same pattern as save_image_to_file, calling SaveImageToFile32bps.
        /// </summary>
        public static bool save_image_to_file_32bps([MarshalAs(UnmanagedType.LPWStr)] string fileName)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                return _image.SaveImageToFile32bps(fileName);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_output_ptr.
        /// </summary>
        public static unsafe bool get_output(byte* buffer_ptr, int buffer_size, int depth, int channels)
        {
            return get_output_ptr(new IntPtr(buffer_ptr), buffer_size, depth, channels);
        }

        /// <summary>
        /// Copies the current image into a caller buffer of buffer_size bytes, with a ReadbackMode
        /// chosen from channels and depth. A depth of 1, 2 or 3 selects the 8, 16 or 32 variant.
        /// One and three channels use the RGBA modes; two and four use the BGRA modes. The one- and
        /// two-channel layouts also set useAlpha. Example: 4 channels at depth 2 gives BGRA16 with
        /// useAlpha false.
        /// </summary>
        public static bool get_output_ptr(IntPtr buffer_ptr, int buffer_size, int depth, int channels)
        {
            if (_image == null)
            {
                return false;
            }
            bool useAlpha = false;
            // The mode stays Unknown unless both channels and depth match a case below, and in
            // that case Unknown is what GetImageData receives.
            ReadbackMode mode = ReadbackMode.Unknown;
            switch (channels)
            {
                case 1: // monochrome.
                    useAlpha = true; // replace by luminance, set alpha to 1.
                    switch (depth)
                    {
                        case 1:
                            mode = ReadbackMode.RGBA8;
                            break;
                        case 2:
                            mode = ReadbackMode.RGBA16;
                            break;
                        case 3:
                            mode = ReadbackMode.RGBA32;
                            break;
                    }
                    break;
                case 2: // monochrome, alpha.
                    useAlpha = true; // copy alpha channel.
                    switch (depth)
                    {
                        case 1:
                            mode = ReadbackMode.BGRA8;
                            break;
                        case 2:
                            mode = ReadbackMode.BGRA16;
                            break;
                        case 3:
                            mode = ReadbackMode.BGRA32;
                            break;
                    }
                    break;
                case 3: // RGB
                    switch (depth)
                    {
                        case 1:
                            mode = ReadbackMode.RGBA8;
                            break;
                        case 2:
                            mode = ReadbackMode.RGBA16;
                            break;
                        case 3:
                            mode = ReadbackMode.RGBA32;
                            break;
                    }
                    break;
                case 4: // RGBA
                    switch (depth)
                    {
                        case 1:
                            mode = ReadbackMode.BGRA8;
                            break;
                        case 2:
                            mode = ReadbackMode.BGRA16;
                            break;
                        case 3:
                            mode = ReadbackMode.BGRA32;
                            break;
                    }
                    break;
            }
            try
            {
                // The buffer size is passed on unchecked, so GetImageData is the call that decides
                // whether the buffer is big enough for the chosen mode.
                return _image.GetImageData(buffer_ptr, buffer_size, mode, useAlpha);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the image's MaxFps as a float, or 0 when no scene exists or the read throws.
        /// </summary>
        public static float get_fps()
        {
            if (_image == null)
            {
                return 0f;
            }
            try
            {
                return (float)_image.MaxFps;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0f;
            }
        }

        /// <summary>
        /// Sets TimerEnabled on the image to start rendering, and stop_rt clears it. The true
        /// result means the property was set, not that a frame has been produced.
        /// </summary>
        public static bool start_rt()
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.TimerEnabled = true;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Counterpart of start_rt. It sets TimerEnabled to false and returns true if that does not
        /// throw.
        /// </summary>
        public static bool stop_rt()
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.TimerEnabled = false;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Asks the scene to break the launch in progress. It returns true only when BreakLaunch
        /// returns a positive number; zero or a negative value gives false.
        /// </summary>
        public static bool break_launch()
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                return _image.Scene.BreakLaunch() > 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the pause flag and returns true only when the state actually changed. Pausing a
        /// scene that is already paused returns false even though nothing failed.
        /// </summary>
        public static bool set_compute_paused(bool paused)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                if (_image.IsPaused != paused)
                {
                    _image.IsPaused = paused;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of resize_scene_ptr. Each of the six buffers has a 64-bit address
        /// slot and a size slot.
        /// </summary>
        public static unsafe bool resize_scene(int width, int height,
            long* img_addr, int* img_size,
            long* raw_addr, int* raw_size,
            long* hit_addr, int* hit_size,
            long* geo_addr, int* geo_size,
            long* albedo_addr, int* albedo_size,
            long* normal_addr, int* normal_size)
        {
            return resize_scene_ptr(width, height,
                new IntPtr(img_addr), new IntPtr(img_size),
                new IntPtr(raw_addr), new IntPtr(raw_size),
                new IntPtr(hit_addr), new IntPtr(hit_size),
                new IntPtr(geo_addr), new IntPtr(geo_size),
                new IntPtr(albedo_addr), new IntPtr(albedo_size),
                new IntPtr(normal_addr), new IntPtr(normal_size));
        }

        /// <summary>
        /// Resizes the output and reports six device buffers back to the caller: image, raw, hit,
        /// geometry, albedo and normal, each as a handle and a size. Handles are written as 64-bit
        /// values. Sizes come back as uint and are written as uint into slots declared as int,
        /// which have the same width. The returned value is Resize's own status, and every slot is
        /// written even when that status is false.
        /// </summary>
        public static unsafe bool resize_scene_ptr(int width, int height,
            IntPtr img_addr, IntPtr img_size,
            IntPtr raw_addr, IntPtr raw_size,
            IntPtr hit_addr, IntPtr hit_size,
            IntPtr geo_addr, IntPtr geo_size,
            IntPtr albedo_addr, IntPtr albedo_size,
            IntPtr normal_addr, IntPtr normal_size)
        {
            if (_image == null || img_addr == IntPtr.Zero || img_size == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                bool res = _image.Resize(width, height,
                    out long image_handle, out uint image_size,
                    out long raw_handle, out uint raw_buf_size,
                    out long hit_handle, out uint hit_buf_size,
                    out long geo_handle, out uint geo_buf_size,
                    out long albedo_handle, out uint albedo_buf_size,
                    out long normal_handle, out uint normal_buf_size);

                long* _img_a = (long*)img_addr.ToPointer();
                uint* _img_s = (uint*)img_size.ToPointer();
                *_img_a = image_handle;
                *_img_s = image_size;

                long* _raw_a = (long*)raw_addr.ToPointer();
                uint* _raw_s = (uint*)raw_size.ToPointer();
                *_raw_a = raw_handle;
                *_raw_s = raw_buf_size;

                long* _hit_a = (long*)hit_addr.ToPointer();
                uint* _hit_s = (uint*)hit_size.ToPointer();
                *_hit_a = hit_handle;
                *_hit_s = hit_buf_size;

                long* _geo_a = (long*)geo_addr.ToPointer();
                uint* _geo_s = (uint*)geo_size.ToPointer();
                *_geo_a = geo_handle;
                *_geo_s = geo_buf_size;

                long* _albedo_a = (long*)albedo_addr.ToPointer();
                uint* _albedo_s = (uint*)albedo_size.ToPointer();
                *_albedo_a = albedo_handle;
                *_albedo_s = albedo_buf_size;

                long* _normal_a = (long*)normal_addr.ToPointer();
                uint* _normal_s = (uint*)normal_size.ToPointer();
                *_normal_a = normal_handle;
                *_normal_s = normal_buf_size;
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_device_buffers_ptr, with the same six address and size slots
        /// as resize_scene.
        /// </summary>
        public static unsafe bool get_device_buffers(
            long* img_addr, int* img_size,
            long* raw_addr, int* raw_size,
            long* hit_addr, int* hit_size,
            long* geo_addr, int* geo_size,
            long* albedo_addr, int* albedo_size,
            long* normal_addr, int* normal_size)
        {
            return get_device_buffers_ptr(
                new IntPtr(img_addr), new IntPtr(img_size),
                new IntPtr(raw_addr), new IntPtr(raw_size),
                new IntPtr(hit_addr), new IntPtr(hit_size),
                new IntPtr(geo_addr), new IntPtr(geo_size),
                new IntPtr(albedo_addr), new IntPtr(albedo_size),
                new IntPtr(normal_addr), new IntPtr(normal_size));
        }

        /// <summary>
        /// Uses the same six-slot output layout as resize_scene_ptr, but reads the current buffers
        /// with GetBuffers and leaves the size unchanged. The slots are written whatever status
        /// GetBuffers returns.
        /// </summary>
        public static unsafe bool get_device_buffers_ptr(
            IntPtr img_addr, IntPtr img_size,
            IntPtr raw_addr, IntPtr raw_size,
            IntPtr hit_addr, IntPtr hit_size,
            IntPtr geo_addr, IntPtr geo_size,
            IntPtr albedo_addr, IntPtr albedo_size,
            IntPtr normal_addr, IntPtr normal_size)
        {
            if (_image == null || img_addr == IntPtr.Zero || img_size == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                bool res = _image.GetBuffers(out long image_handle, out uint image_size,
                    out long raw_handle, out uint raw_buf_size,
                    out long hit_handle, out uint hit_buf_size,
                    out long geo_handle, out uint geo_buf_size,
                    out long albedo_handle, out uint albedo_buf_size,
                    out long normal_handle, out uint normal_buf_size);

                long* _img_a = (long*)img_addr.ToPointer();
                uint* _img_s = (uint*)img_size.ToPointer();
                *_img_a = image_handle;
                *_img_s = image_size;

                long* _raw_a = (long*)raw_addr.ToPointer();
                uint* _raw_s = (uint*)raw_size.ToPointer();
                *_raw_a = raw_handle;
                *_raw_s = raw_buf_size;

                long* _hit_a = (long*)hit_addr.ToPointer();
                uint* _hit_s = (uint*)hit_size.ToPointer();
                *_hit_a = hit_handle;
                *_hit_s = hit_buf_size;

                long* _geo_a = (long*)geo_addr.ToPointer();
                uint* _geo_s = (uint*)geo_size.ToPointer();
                *_geo_a = geo_handle;
                *_geo_s = geo_buf_size;

                long* _albedo_a = (long*)albedo_addr.ToPointer();
                uint* _albedo_s = (uint*)albedo_size.ToPointer();
                *_albedo_a = albedo_handle;
                *_albedo_s = albedo_buf_size;

                long* _normal_a = (long*)normal_addr.ToPointer();
                uint* _normal_s = (uint*)normal_size.ToPointer();
                *_normal_a = normal_handle;
                *_normal_s = normal_buf_size;
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_device_buf_ptr.
        /// </summary>
        public static unsafe bool get_device_buf(long* addr, int* size)
        {
            return get_device_buf_ptr(new IntPtr(addr), new IntPtr(size));
        }

        /// <summary>
        /// Reports only the scene's main output buffer as one handle and size from GetBufferPtr, a
        /// lighter form of get_device_buffers_ptr. Both slots are written whatever the returned
        /// status.
        /// </summary>
        public static unsafe bool get_device_buf_ptr(IntPtr addr, IntPtr size)
        {
            if (_image == null || addr == IntPtr.Zero || size == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                bool res = _image.Scene.GetBufferPtr(out long handle, out uint s);

                long* _img_a = (long*)addr.ToPointer();
                uint* _img_s = (uint*)size.ToPointer();
                *_img_a = handle;
                *_img_s = s;
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of register_launch_finished_callback_ptr. The function pointer is
        /// wrapped in an IntPtr unchanged.
        /// </summary>
        public static unsafe bool register_launch_finished_callback(void* ptr)
        {
            return register_launch_finished_callback_ptr(new IntPtr(ptr));
        }

        /// <summary>
        /// Hands a raw native function pointer to the image as the launch-finished callback.
        /// Because the pointer is kept for later calls, the function it points to must stay valid
        /// while the scene can still invoke it.
        /// </summary>
        public static bool register_launch_finished_callback_ptr(IntPtr ptr)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.RegisterLaunchFinishedCallback(ptr);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of register_accum_done_callback_ptr.
        /// </summary>
        public static unsafe bool register_accum_done_callback(void* ptr)
        {
            return register_accum_done_callback_ptr(new IntPtr(ptr));
        }

        /// <summary>
        /// Registers the accumulation-done callback, following the same pattern as the
        /// launch-finished one. It returns true once RegisterAccumDoneCallback returns without
        /// throwing.
        /// </summary>
        public static bool register_accum_done_callback_ptr(IntPtr ptr)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.RegisterAccumDoneCallback(ptr);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of register_scene_rt_starting_callback_ptr.
        /// </summary>
        public static unsafe bool register_scene_rt_starting_callback(void* ptr)
        {
            return register_scene_rt_starting_callback_ptr(new IntPtr(ptr));
        }

        /// <summary>
        /// Registers the callback for the scene-starting event through
        /// RegisterSceneRtStartingCallback, with the same validity rule for the pointer.
        /// </summary>
        public static bool register_scene_rt_starting_callback_ptr(IntPtr ptr)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.RegisterSceneRtStartingCallback(ptr);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of register_start_scene_compute_callback_ptr.
        /// </summary>
        public static unsafe bool register_start_scene_compute_callback(void* ptr)
        {
            return register_start_scene_compute_callback_ptr(new IntPtr(ptr));
        }

        /// <summary>
        /// Registers the start-scene-compute callback through RegisterStartSceneComputeCallback,
        /// with the same pattern and return rule.
        /// </summary>
        public static bool register_start_scene_compute_callback_ptr(IntPtr ptr)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.RegisterStartSceneComputeCallback(ptr);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of register_scene_rt_completed_callback_ptr.
        /// </summary>
        public static unsafe bool register_scene_rt_completed_callback(void* ptr)
        {
            return register_scene_rt_completed_callback_ptr(new IntPtr(ptr));
        }

        /// <summary>
        /// Registers the completion callback through RegisterSceneRtCompletedCallback, with the
        /// same pattern and return rule.
        /// </summary>
        public static bool register_scene_rt_completed_callback_ptr(IntPtr ptr)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.RegisterSceneRtCompletedCallback(ptr);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads ComputeAndUploadTimeout from the image. A return of 0 can mean no scene, a failed
        /// read or a stored value of 0.
        /// </summary>
        public static int get_compute_timeout()
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                return _image.ComputeAndUploadTimeout;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Stores n as the compute-and-upload timeout with no range check, so negative or zero
        /// values reach the image unchanged.
        /// </summary>
        public static bool set_compute_timeout(int n)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.ComputeAndUploadTimeout = n;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads RtTimeout from the image. As with get_compute_timeout, 0 covers the no-scene and
        /// error cases.
        /// </summary>
        public static int get_rt_timeout()
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                return _image.RtTimeout;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Stores n as the render timeout on the image, passed on unchecked.
        /// </summary>
        public static bool set_rt_timeout(int n)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.RtTimeout = n;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the scene's SaveAlbedo flag. A false result also stands for no scene and for a
        /// failed read.
        /// </summary>
        public static bool get_save_albedo()
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                return _image.Scene.SaveAlbedo;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets SaveAlbedo on the scene. No refresh or accumulation reset is triggered here.
        /// </summary>
        public static bool set_save_albedo(bool state)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.Scene.SaveAlbedo = state;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the scene's SaveNormals flag, with false doubling as the no-scene and error
        /// result.
        /// </summary>
        public static bool get_save_normals()
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                return _image.Scene.SaveNormals;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets SaveNormals on the scene, with no refresh.
        /// </summary>
        public static bool set_save_normals(bool state)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.Scene.SaveNormals = state;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads MinAccumulationStep from the image, or 0 for no scene or failure.
        /// </summary>
        public static int get_min_accumulation_step()
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                return _image.MinAccumulationStep;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Stores n as the minimum accumulation step on the image, without validation here.
        /// </summary>
        public static bool set_min_accumulation_step(int n)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.MinAccumulationStep = n;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads MaxAccumulationFrames from the image, or 0 for no scene or failure.
        /// </summary>
        public static int get_max_accumulation_frames()
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                return _image.MaxAccumulationFrames;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Stores n as the maximum number of accumulation frames on the image, without validation
        /// here.
        /// </summary>
        public static bool set_max_accumulation_frames(int n)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.MaxAccumulationFrames = n;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads CurrentNoiseLevel from the image, or -1 when no scene exists or the read throws.
        /// </summary>
        public static float get_current_noise_level()
        {
            if (_image == null)
            {
                return -1f;
            }
            try
            {
                return _image.CurrentNoiseLevel;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return -1f;
            }
        }

        /// <summary>
        /// Calls CloseRequest on the image when a scene exists. It returns no status and catches
        /// nothing.
        /// </summary>
        public static void destroy_scene()
        {
            _image?.CloseRequest();
        }

        /// <summary>
        /// Runs the same pair of calls that refresh=true triggers in the setters, for callers that
        /// made several changes with refresh off. Errors are only logged, since the method returns
        /// nothing, and ClearAccumulation's result is not reported.
        /// </summary>
        public static void refresh_scene()
        {
            if (_image == null)
            {
                return;
            }
            try
            {
                _image.UpdateCoordinatesGeometry(); // invalidates traversable as well.
                _image.Scene.ClearAccumulation();   // recalculate from the beginning.
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
            }
        }

        /// <summary>
        /// Creates the video encoder on the image. codec, profile and preset are cast straight to
        /// the NvEnc enums, so they must be valid numeric values of those enums.
        /// </summary>
        public static bool encoder_create(int fps,
            int bitRate,
            int idrRate,
            int codec, int profile, int preset)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.EncoderCreate(fps, bitRate, idrRate,
                    (NvEncCodec)codec,
                    (NvEncProfile)profile,
                    (NvEncPreset)preset);
                return true;
            }
            catch (System.DllNotFoundException ex)
            {
                // A DllNotFoundException whose message carries this code gets a hint about adding
                // the ffmpeg DLL folder to PATH. Any other message is printed with the usual
                // prefix. Both cases return false.
                if (ex.Message.Contains("0x8007007E"))
                {
                    Console.WriteLine("Video encoding library not found. Make sure the path" +
                        " to ffmpeg dll files is in your PATH environment variable.");
                }
                else
                {
                    Console.WriteLine(_logStr + ex.Message);
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Starts encoding nFrames frames into outputName.
        /// </summary>
        public static bool encoder_start(
            [MarshalAs(UnmanagedType.LPWStr)] string outputName,
            uint nFrames)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                // A null, empty or whitespace-only name throws before EncoderStart is reached, and
                // the catch turns that into false.
                if (string.IsNullOrWhiteSpace(outputName))
                    throw new ApplicationException("Invalid file name.");

                _image.EncoderStart(outputName, nFrames);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops the encoder through EncoderStop and returns true if that does not throw.
        /// </summary>
        public static bool encoder_stop()
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.EncoderStop();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when an encoder exists and reports IsOpen. The null-conditional turns
        /// a missing encoder into null, and null does not equal true, so the result is false.
        /// </summary>
        public static bool encoder_is_open()
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                return _image.Encoder?.IsOpen == true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Returns the number of frames encoded so far, or -1 when no scene or no encoder exists.
        /// </summary>
        public static int encoded_frames()
        {
            if (_image == null)
            {
                return -1;
            }
            try
            {
                return _image.Encoder?.FramesEncoded ?? -1;
            }
            catch(Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return -1;
            }
        }
        /// <summary>
        /// The cast to int? lets ?? map a missing encoder to -1. When an encoder exists, its
        /// FramesToEncode value is returned as an int.
        /// </summary>
        public static int encoding_frames()
        {
            if (_image == null)
            {
                return -1;
            }
            try
            {
                return (int?)_image.Encoder?.FramesToEncode ?? -1;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return -1;
            }
        }

        #endregion

        #region Scene elements

        /// <summary>
        /// Reports whether name exists in any of the scene's six typed variable tables: int, uint,
        /// uint2, float, float2 and float3. The || chain stops at the first table that holds it.
        /// Textures are checked by has_texture instead.
        /// </summary>
        public static bool is_defined([MarshalAs(UnmanagedType.LPWStr)] string name)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                SceneRaytracer7 sc = _image.Scene;
                return sc.VarInt.ContainsKey(name) || sc.VarUInt.ContainsKey(name) ||
                    sc.VarUInt2.ContainsKey(name) || sc.VarFloat.ContainsKey(name) ||
                    sc.VarFloat2.ContainsKey(name) || sc.VarFloat3.ContainsKey(name);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Looks name up only in the scene's texture table. Variables of the same name are not
        /// considered.
        /// </summary>
        public static bool has_texture([MarshalAs(UnmanagedType.LPWStr)] string name)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                SceneRaytracer7 sc = _image.Scene;
                return sc.Textures.ContainsKey(name);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_int_ptr.
        /// </summary>
        public static unsafe bool get_int([MarshalAs(UnmanagedType.LPWStr)] string name, int* x)
        {
            return get_int_ptr(name, new IntPtr(x));
        }

        /// <summary>
        /// Writes the value through x only when GetInt finds the variable. On a miss the caller's
        /// memory is left untouched and false is returned.
        /// </summary>
        public static unsafe bool get_int_ptr([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr x)
        {
            if (_image == null || x == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                if (_image.Scene.GetInt(name, out int v))
                {
                    int* xPtr = (int*)x.ToPointer();
                    *xPtr = v;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets an int variable in the scene. The refresh step runs only when SetInt succeeded.
        /// </summary>
        public static bool set_int([MarshalAs(UnmanagedType.LPWStr)] string name, int x, bool refresh)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                bool res;
                res = _image.Scene.SetInt(name, x);
                // On bools, & evaluates both operands without short-circuiting. Both operands here
                // are plain values, so it behaves like &&.
                if (res & refresh)
                {
                    _image.UpdateCoordinatesGeometry();
                    // Folding the clear's result into res means a failed accumulation reset
                    // reports false even though the variable was already changed.
                    res = res & _image.Scene.ClearAccumulation();
                }
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_uint_ptr.
        /// </summary>
        public static unsafe bool get_uint([MarshalAs(UnmanagedType.LPWStr)] string name, uint* x)
        {
            return get_uint_ptr(name, new IntPtr(x));
        }

        /// <summary>
        /// Unsigned counterpart of get_int_ptr. It writes through x only on a successful lookup.
        /// </summary>
        public static unsafe bool get_uint_ptr([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr x)
        {
            if (_image == null || x == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                if (_image.Scene.GetUInt(name, out uint v))
                {
                    uint* xPtr = (uint*)x.ToPointer();
                    *xPtr = v;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Unsigned setter with the same refresh and status rules as set_int.
        /// </summary>
        public static bool set_uint([MarshalAs(UnmanagedType.LPWStr)] string name, uint x, bool refresh)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                bool res;
                res = _image.Scene.SetUInt(name, x);
                if (res & refresh)
                {
                    _image.UpdateCoordinatesGeometry();
                    res = res & _image.Scene.ClearAccumulation();
                }
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_uint2_ptr, taking one pointer per component.
        /// </summary>
        public static unsafe bool get_uint2([MarshalAs(UnmanagedType.LPWStr)] string name, uint* x, uint* y)
        {
            return get_uint2_ptr(name, new IntPtr(x), new IntPtr(y));
        }

        /// <summary>
        /// Both output pointers must be non-zero. X and Y are written only when the variable is
        /// found.
        /// </summary>
        public static unsafe bool get_uint2_ptr([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr x, IntPtr y)
        {
            if (_image == null || x == IntPtr.Zero || y == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                // The UIntVector2 out argument selects the two-component overload of GetUInt.
                if (_image.Scene.GetUInt(name, out UIntVector2 v))
                {
                    uint* xPtr = (uint*)x.ToPointer();
                    uint* yPtr = (uint*)y.ToPointer();
                    *xPtr = v.X;
                    *yPtr = v.Y;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets a two-component unsigned variable from x and y, with the same refresh rules as
        /// set_int.
        /// </summary>
        public static bool set_uint2([MarshalAs(UnmanagedType.LPWStr)] string name, uint x, uint y, bool refresh)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                bool res;
                res = _image.Scene.SetUInt(name, x, y);
                if (res & refresh)
                {
                    _image.UpdateCoordinatesGeometry();
                    res = res & _image.Scene.ClearAccumulation();
                }
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_float_ptr.
        /// </summary>
        public static unsafe bool get_float([MarshalAs(UnmanagedType.LPWStr)] string name, float* x)
        {
            return get_float_ptr(name, new IntPtr(x));
        }

        /// <summary>
        /// Float counterpart of get_int_ptr. The value is written through x only when GetFloat
        /// finds it.
        /// </summary>
        public static unsafe bool get_float_ptr([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr x)
        {
            if (_image == null || x == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                if (_image.Scene.GetFloat(name, out float v))
                {
                    float* xPtr = (float*)x.ToPointer();
                    *xPtr = v;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets a float variable, refreshing only after a successful set.
        /// </summary>
        public static bool set_float([MarshalAs(UnmanagedType.LPWStr)] string name, float x, bool refresh)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                bool res;
                res = _image.Scene.SetFloat(name, x);
                if (res & refresh)
                {
                    _image.UpdateCoordinatesGeometry();
                    res = res & _image.Scene.ClearAccumulation();
                }
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_float2_ptr.
        /// </summary>
        public static unsafe bool get_float2([MarshalAs(UnmanagedType.LPWStr)] string name, float* x, float* y)
        {
            return get_float2_ptr(name, new IntPtr(x), new IntPtr(y));
        }

        /// <summary>
        /// The Vector2 out argument selects the two-component overload of GetFloat. Its X and Y go
        /// to the two caller pointers.
        /// </summary>
        public static unsafe bool get_float2_ptr([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr x, IntPtr y)
        {
            if (_image == null || x == IntPtr.Zero || y == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                if (_image.Scene.GetFloat(name, out Vector2 v))
                {
                    float* xPtr = (float*)x.ToPointer();
                    float* yPtr = (float*)y.ToPointer();
                    *xPtr = v.X;
                    *yPtr = v.Y;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets a two-component float variable from x and y, using the usual refresh pattern.
        /// </summary>
        public static bool set_float2([MarshalAs(UnmanagedType.LPWStr)] string name, float x, float y, bool refresh)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                bool res;
                res = _image.Scene.SetFloat(name, x, y);
                if (res & refresh)
                {
                    _image.UpdateCoordinatesGeometry();
                    res = res & _image.Scene.ClearAccumulation();
                }
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_float3_ptr, with one pointer per component.
        /// </summary>
        public static unsafe bool get_float3([MarshalAs(UnmanagedType.LPWStr)] string name, float* x, float* y, float* z)
        {
            return get_float3_ptr(name, new IntPtr(x), new IntPtr(y), new IntPtr(z));
        }

        /// <summary>
        /// All three output pointers must be non-zero. The Vector3 out argument selects the
        /// three-component GetFloat.
        /// </summary>
        public static unsafe bool get_float3_ptr([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr x, IntPtr y, IntPtr z)
        {
            if (_image == null || x == IntPtr.Zero || y == IntPtr.Zero || z == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                if (_image.Scene.GetFloat(name, out Vector3 v))
                {
                    float* xPtr = (float*)x.ToPointer();
                    float* yPtr = (float*)y.ToPointer();
                    float* zPtr = (float*)z.ToPointer();
                    *xPtr = v.X;
                    *yPtr = v.Y;
                    *zPtr = v.Z;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets a three-component float variable from x, y and z, using the usual refresh pattern.
        /// </summary>
        public static bool set_float3([MarshalAs(UnmanagedType.LPWStr)] string name, float x, float y, float z, bool refresh)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                bool res;
                res = _image.Scene.SetFloat(name, x, y, z);
                if (res & refresh)
                {
                    _image.UpdateCoordinatesGeometry();
                    res = res & _image.Scene.ClearAccumulation();
                }
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Selects a texture by name as the scene background. When SetBackgroundTexture returns
        /// false, no refresh runs and false is returned.
        /// </summary>
        public static bool set_bg_texture([MarshalAs(UnmanagedType.LPWStr)] string name, bool refresh)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                bool res;
                res = _image.Scene.SetBackgroundTexture(name);
                if (res & refresh)
                {
                    _image.UpdateCoordinatesGeometry();
                    res = res & _image.Scene.ClearAccumulation();
                }
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of set_texture_1d_ptr.
        /// </summary>
        public static unsafe bool set_texture_1d([MarshalAs(UnmanagedType.LPWStr)] string name, float* data,
            bool is_gpu, int length, uint format, int addr_mode, int filter_mode, bool keep_on_host, bool refresh)
        {
            return set_texture_1d_ptr(name, new IntPtr(data), is_gpu, length, format, addr_mode, filter_mode, keep_on_host, refresh);
        }

        /// <summary>
        /// Creates or updates a one-dimensional texture of length elements from data. format,
        /// addr_mode and filter_mode are cast straight to their enums, and is_gpu and keep_on_host
        /// are forwarded unchanged to SetTexture.
        /// </summary>
        public static bool set_texture_1d_ptr([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr data,
            bool is_gpu, int length, uint format, int addr_mode, int filter_mode, bool keep_on_host, bool refresh)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                bool res;
                res = _image.Scene.SetTexture(name, data, is_gpu, length, (RTformat)format,
                     (TextureAddressMode)addr_mode, (TextureFilterMode)filter_mode, keep_on_host);

                if (res & refresh)
                {
                    _image.UpdateCoordinatesGeometry();
                    res = res & _image.Scene.ClearAccumulation();
                }
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of set_texture_2d_ptr.
        /// </summary>
        public static unsafe bool set_texture_2d([MarshalAs(UnmanagedType.LPWStr)] string name, float* data,
            bool is_gpu, int width, int height, uint format, int addr_mode, int filter_mode, bool keep_on_host, bool refresh)
        {
            return set_texture_2d_ptr(name, new IntPtr(data), is_gpu, width, height, format, addr_mode, filter_mode, keep_on_host, refresh);
        }

        /// <summary>
        /// Two-dimensional form of set_texture_1d_ptr, taking width by height elements and
        /// following the same cast and refresh rules.
        /// </summary>
        public static bool set_texture_2d_ptr([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr data,
            bool is_gpu, int width, int height, uint format, int addr_mode, int filter_mode, bool keep_on_host, bool refresh)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                bool res;
                res = _image.Scene.SetTexture(name, data, is_gpu, width, height, (RTformat)format,
                     (TextureAddressMode)addr_mode, (TextureFilterMode)filter_mode, keep_on_host);
                if (res & refresh)
                {
                    _image.UpdateCoordinatesGeometry();
                    res = res & _image.Scene.ClearAccumulation();
                }
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads a texture from an image file. prescale, baseline, exposure and gamma are handed to
        /// SetTexture with the file name. For file textures keep_on_host is fixed to false.
        /// </summary>
        public static bool load_texture_2d([MarshalAs(UnmanagedType.LPWStr)] string tex_name,
            [MarshalAs(UnmanagedType.LPWStr)] string file_name, // in
            float prescale, float baseline, float exposure, float gamma,
            uint format, int addr_mode, int filter_mode, bool refresh)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                bool res;
                res = _image.Scene.SetTexture(tex_name, file_name, (RTformat)format,
                    prescale, baseline, exposure, gamma,
                    (TextureAddressMode)addr_mode, (TextureFilterMode)filter_mode,
                    false); // keep_on_host = false
                if (res & refresh)
                {
                    _image.UpdateCoordinatesGeometry();
                    res = res & _image.Scene.ClearAccumulation();
                }
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of set_displacement_ptr.
        /// </summary>
        public static unsafe bool set_displacement([MarshalAs(UnmanagedType.LPWStr)] string obj_name, float* data,
            bool is_gpu, int width, int height, int addr_mode, int filter_mode, bool keep_on_host, bool refresh)
        {
            return set_displacement_ptr(obj_name, new IntPtr(data), is_gpu, width, height, addr_mode, filter_mode, keep_on_host, refresh);
        }

        /// <summary>
        /// Attaches a width by height displacement map to the geometry obj_name rather than to a
        /// named texture. Unlike set_texture_2d_ptr, it takes no format argument.
        /// </summary>
        public static bool set_displacement_ptr([MarshalAs(UnmanagedType.LPWStr)] string obj_name, IntPtr data,
            bool is_gpu, int width, int height, int addr_mode, int filter_mode, bool keep_on_host, bool refresh)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                bool res;
                res = _image.Scene.SetDisplacementMap(obj_name, data, is_gpu, width, height,
                    (TextureAddressMode)addr_mode, (TextureFilterMode)filter_mode, keep_on_host);

                if (res & refresh)
                {
                    _image.UpdateCoordinatesGeometry();
                    res = res & _image.Scene.ClearAccumulation();
                }
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// File-based form of set_displacement_ptr, with prescale and baseline applied while
        /// loading and keep_on_host fixed to false.
        /// </summary>
        public static bool load_displacement([MarshalAs(UnmanagedType.LPWStr)] string obj_name,
            [MarshalAs(UnmanagedType.LPWStr)] string file_name, float prescale, float baseline, int addr_mode, int filter_mode, bool refresh)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                bool res;
                res = _image.Scene.SetDisplacementMap(obj_name, file_name,
                    prescale, baseline, (TextureAddressMode)addr_mode, (TextureFilterMode)filter_mode, false);

                if (res & refresh)
                {
                    _image.UpdateCoordinatesGeometry();
                    res = res & _image.Scene.ClearAccumulation();
                }
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the JSON of the primary variant only, which setup_material stores under name +
        /// "_pri". A null, empty or blank result is returned as the empty string.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static string get_material([MarshalAs(UnmanagedType.LPWStr)] string name)
        {
            if (_image == null)
            {
                return "";
            }
            try
            {
                string json = _image.Scene.GetMaterialJson(name + "_pri");
                if (!string.IsNullOrWhiteSpace(json))
                {
                    return json;
                }
                return "";
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Registers three variants of one material JSON in a single SetupMaterials call. name_pri
        /// keeps the text unchanged. name_mesh has its radiance and occlusion program names
        /// rewritten to the mesh forms. name_curve has its radiance names rewritten to the curve
        /// forms. The rewrites are plain substring replacements, so JSON without those exact
        /// strings gives three identical variants. Example: name "gold" yields the keys gold_pri,
        /// gold_mesh and gold_curve.
        /// </summary>
        public static bool setup_material([MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string json)
        {
            {
                if (_image == null)
                {
                    return false;
                }
                try
                {
                    // Capacity 3 matches the three variant keys added below.
                    Dictionary<string, string> all_materials = new Dictionary<string, string>(3);
                    // primary - curves.
                    all_materials[name + "_pri"] = json;
                    // mesh.
                    all_materials[name + "_mesh"] = json.Replace("materials7_radiance", "materials7_mesh_radiance")
                        .Replace("__closesthit__radiance__", "__closesthit__mesh_radiance__")
                        .Replace("chit7_occlusion_transp.ptx::__closesthit__occlusion_transparency", "chit7_mesh_occlusion_transp.ptx::__closesthit__mesh_occlusion_transparency");
                    // curves.
                    all_materials[name + "_curve"] = json.Replace("materials7_radiance", "materials7_curve_radiance")
                        .Replace("__closesthit__radiance__", "__closesthit__curve_radiance__");

                    return _image.Scene.SetupMaterials(all_materials);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(_logStr + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Pointer-typed twin of set_normal_tilt_ptr.
        /// </summary>
        public static unsafe bool set_normal_tilt([MarshalAs(UnmanagedType.LPWStr)] string mat_name, float* data,
            int width, int height, int mapping, int addr_mode, int filter_mode, bool keep_on_host, bool refresh)
        {
            return set_normal_tilt_ptr(mat_name, new IntPtr(data), width, height, mapping, addr_mode, filter_mode, keep_on_host, refresh);
        }

        /// <summary>
        /// Builds or updates the normal tilt map in slot 0 and binds it to all three material
        /// variants. A material without a _pri variant returns false. A texture already stored
        /// under the chosen name must be a Texture7UV; it receives the new data in place, and any
        /// other texture type throws. The three SetNormalTiltMap calls are combined with
        /// non-short-circuit &amp;, so every variant is bound even after one of them fails.
        /// </summary>
        public static bool set_normal_tilt_ptr([MarshalAs(UnmanagedType.LPWStr)] string mat_name, IntPtr data,
            int width, int height, int mapping, int addr_mode, int filter_mode, bool keep_on_host, bool refresh)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                int pos = 0; // Only 1 support for now.
                TextureMapping tm = (TextureMapping)mapping;
                Material7 mat;
                // Default name, used when the material has no normal texture yet. Example:
                // mat_name "brick" gives "brick_normaltilt_0".
                string texName = mat_name + "_normaltilt_" + pos.ToString();
                if (_image.Scene.Materials.TryGetValue(mat_name + "_pri", out mat))
                {
                    // Not changing existing texture.
                    int nTex = mat.NormalTextures.Count;
                    // When the material already lists a normal texture for this slot, its name is
                    // reused, so the existing texture is updated rather than a second one created.
                    if (pos < nTex)
                        texName = mat.NormalTextures[pos];
                    // Adding new texture.
                    else if (pos > nTex)
                        return false;
                }
                else
                    return false;

                // Create new or update existing normal tilt map.
                Texture7UV nm = Texture7UV.CreateNormalTiltMap(data, width, height, tm);
                nm.AddressMode = (TextureAddressMode)addr_mode;
                nm.FilterMode = (TextureFilterMode)filter_mode;

                // Reusing the stored texture object keeps the same instance in the scene. The
                // SetTexture call below then registers whichever object nm refers to.
                if (_image.Scene.Textures.TryGetValue(texName, out Texture7 srctex))
                {
                    Texture7UV tex = srctex as Texture7UV;
                    if (tex != null)
                    {
                        tex.SetData(nm.Data, nm.Width, nm.Height);
                        tex.Update();
                        nm = tex;
                    }
                    else
                    {
                        throw new ApplicationException("Texture format should be UV.");
                    }
                }

                bool res = _image.Scene.SetTexture(texName, nm);
                // For all different geometry types.
                res = res & _image.Scene.SetNormalTiltMap(mat_name + "_pri", texName, pos, keep_on_host);
                res = res & _image.Scene.SetNormalTiltMap(mat_name + "_mesh", texName, pos, keep_on_host);
                res = res & _image.Scene.SetNormalTiltMap(mat_name + "_curve", texName, pos, keep_on_host);
                if (res & refresh)
                {
                    _image.UpdateCoordinatesGeometry();
                    res = res & _image.Scene.ClearAccumulation();
                }
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// File-based form of set_normal_tilt_ptr, with the same naming, lookup and in-place update
        /// rules. The file is read into a Texture7UV with prescale and baseline and with two
        /// further constructor arguments fixed at 1. keep_on_host is false for all three bindings.
        /// </summary>
        public static bool load_normal_tilt([MarshalAs(UnmanagedType.LPWStr)] string mat_name,
            [MarshalAs(UnmanagedType.LPWStr)] string file_name, int mapping, int addr_mode, int filter_mode,
            float prescale, float baseline, bool refresh)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                int pos = 0; // Only 1 support for now.
                TextureMapping tm = (TextureMapping)mapping;
                Material7 mat;
                string texName = mat_name + "_normaltilt_" + pos.ToString();
                if (_image.Scene.Materials.TryGetValue(mat_name + "_pri", out mat))
                {
                    // Not changing existing texture.
                    int nTex = mat.NormalTextures.Count;
                    if (pos < nTex)
                        texName = mat.NormalTextures[pos];
                    // Adding new texture.
                    else if (pos > nTex)
                        return false;
                }
                else
                    return false;

                // Create new or update existing normal tilt map.
                Texture7UV nm = new Texture7UV(file_name, prescale, baseline, 1f, 1f, tm);
                nm.AddressMode = (TextureAddressMode)addr_mode;
                nm.FilterMode = (TextureFilterMode)filter_mode;

                if (_image.Scene.Textures.TryGetValue(texName, out Texture7 srctex))
                {
                    Texture7UV tex = srctex as Texture7UV;
                    if (tex != null)
                    {
                        tex.SetData(nm.Data, nm.Width, nm.Height);
                        tex.Update();
                        nm = tex;
                    }
                    else
                    {
                        throw new ApplicationException("Texture format should be UV.");
                    }
                }

                bool res = _image.Scene.SetTexture(texName, nm);
                // For all different geometry types.
                res = res & _image.Scene.SetNormalTiltMap(mat_name + "_pri", texName, pos, false); // keep_on_host = false.
                res = res & _image.Scene.SetNormalTiltMap(mat_name + "_mesh", texName, pos, false);
                res = res & _image.Scene.SetNormalTiltMap(mat_name + "_curve", texName, pos, false);
                if (res & refresh)
                {
                    _image.UpdateCoordinatesGeometry();
                    res = res & _image.Scene.ClearAccumulation();
                }
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of set_correction_curve_ptr.
        /// </summary>
        public static unsafe bool set_correction_curve(float* data, int nCtrlPoints,
            int nCurvePoints, int channel,
            float range, bool refresh)
        {
            return set_correction_curve_ptr(new IntPtr(data), nCtrlPoints, nCurvePoints, channel, range, refresh);
        }

        /// <summary>
        /// Turns nCtrlPoints control points into a tone curve of nCurvePoints values and uploads it
        /// under one of four fixed texture names chosen by channel. Those names, tone_curve_gray,
        /// tone_curve_r, tone_curve_g and tone_curve_b, are exactly the ones add_postproc requires
        /// for its tonemap algorithms, so this call must come before that one.
        /// </summary>
        public static unsafe bool set_correction_curve_ptr(IntPtr data, int nCtrlPoints,
            int nCurvePoints, int channel,
            float range, bool refresh)
        {
            if (_image == null || data == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                bool res = false;

                // Convert from raw to Vector2[] of Nctrl elements.
                Vector2[] inputPoints = new Vector2[nCtrlPoints];
                float* ptr = (float*)data.ToPointer();
                // data holds interleaved x, y floats, so 3 control points occupy 6 floats and are
                // read as (d0, d1), (d2, d3) and (d4, d5). The long index keeps 2 * i + 1 from
                // overflowing int.
                for (long i = 0; i < nCtrlPoints; i++)
                    inputPoints[i] = new Vector2(*(ptr + 2 * i), *(ptr + 2 * i + 1));

                // Call for the conversion.
                float[] curve = Colors.CorrectionCurve(inputPoints, nCurvePoints, range);

                // Upload.
                switch ((ColorChannel)channel)
                {
                    case ColorChannel.Gray:
                        // Every channel is uploaded with Clamp addressing and Trilinear filtering.
                        // An unknown channel throws before any upload, and the catch turns that
                        // into false.
                        res = _image.Scene.SetTexture("tone_curve_gray", curve,
                            TextureAddressMode.Clamp, TextureFilterMode.Trilinear);
                        break;
                    case ColorChannel.Red:
                        res = _image.Scene.SetTexture("tone_curve_r", curve,
                            TextureAddressMode.Clamp, TextureFilterMode.Trilinear);
                        break;
                    case ColorChannel.Green:
                        res = _image.Scene.SetTexture("tone_curve_g", curve,
                            TextureAddressMode.Clamp, TextureFilterMode.Trilinear);
                        break;
                    case ColorChannel.Blue:
                        res = _image.Scene.SetTexture("tone_curve_b", curve,
                            TextureAddressMode.Clamp, TextureFilterMode.Trilinear);
                        break;
                    default:
                        throw new ArgumentException("Color channel not supported.");
                }
                if (res & refresh)
                {
                    _image.UpdateCoordinatesGeometry();
                    res = res & _image.Scene.ClearAccumulation();
                }
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Enables one postprocessing step. Texture-based algorithms first check that their
        /// fixed-name texture exists and throw otherwise, which returns false. They then bind the
        /// texture and jump with goto case into the shared branch. That branch calls
        /// AddPostprocessing with the original algorithm t, not with Levels. TonemapRgb needs all
        /// three colour textures; if one is missing it stops partway, after the earlier channels
        /// were already bound.
        /// </summary>
        public static bool add_postproc(int alg, bool refresh)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                bool res = true;
                PostprocAlgorithm t = (PostprocAlgorithm)alg;
                switch (t)
                {
                    case PostprocAlgorithm.TonemapGray:
                        if (!_image.Scene.Textures.ContainsKey("tone_curve_gray"))
                            throw new ApplicationException("Texture tone_curve_gray not defined.");

                        res = res & _image.Scene.SetTonemapGrayTexture("tone_curve_gray");
                        // goto case reuses the shared tail below, so the registration and refresh
                        // code exists once for every algorithm.
                        goto case PostprocAlgorithm.Levels;
                    case PostprocAlgorithm.TonemapRgb:
                        if (!_image.Scene.Textures.ContainsKey("tone_curve_r"))
                            throw new ApplicationException("Texture tone_curve_r not defined.");

                        res = res & _image.Scene.SetTonemapRedTexture("tone_curve_r");

                        if (!_image.Scene.Textures.ContainsKey("tone_curve_g"))
                            throw new ApplicationException("Texture tone_curve_g not defined.");

                        res = res & _image.Scene.SetTonemapGreenTexture("tone_curve_g");

                        if (!_image.Scene.Textures.ContainsKey("tone_curve_b"))
                            throw new ApplicationException("Texture tone_curve_b not defined.");

                        res = res & _image.Scene.SetTonemapBlueTexture("tone_curve_b");
                        goto case PostprocAlgorithm.Levels;
                    case PostprocAlgorithm.TextureMul:
                        if (!_image.Scene.Textures.ContainsKey("frame_mask"))
                            throw new ApplicationException("Texture frame_mask not defined.");

                        res = res & _image.Scene.SetOverlayMulTexture("frame_mask");
                        goto case PostprocAlgorithm.Levels;
                    case PostprocAlgorithm.TextureAdd:
                        if (!_image.Scene.Textures.ContainsKey("frame_overlay"))
                            throw new ApplicationException("Texture frame_overlay not defined.");

                        res = res & _image.Scene.SetOverlayAddTexture("frame_overlay");
                        goto case PostprocAlgorithm.Levels;
                    case PostprocAlgorithm.Levels:
                    case PostprocAlgorithm.Gamma:
                    case PostprocAlgorithm.DenoiserHDR:
                    case PostprocAlgorithm.DenoiserUp2:
                    case PostprocAlgorithm.OIDenoiserLDR:
                    case PostprocAlgorithm.OIDenoiserHDR:
                        res = res & _image.Scene.AddPostprocessing(t);
                        if (res & refresh)
                        {
                            _image.UpdateCoordinatesGeometry();
                            // Inside this branch res is already true, so a plain assignment gives
                            // the same result as folding with &: the clear's status alone.
                            res = _image.Scene.ClearAccumulation();
                        }
                        break;
                    default:
                        throw new ArgumentException("Postprocessing algorithm not supported.");
                }
                return res;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of setup_geometry_ptr. It wraps all seven data pointers.
        /// </summary>
        public static unsafe uint setup_geometry(int geomType, int attrProg,
            [MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material, bool dralariaMissing,
            int nPrimitives,
            float* pos, float* cconst, float* c, float* r, float* u, float* v, float* w)
        {
            return setup_geometry_ptr(geomType, attrProg,
                name, material, dralariaMissing,
                nPrimitives,
                new IntPtr(pos), new IntPtr(cconst), new IntPtr(c), new IntPtr(r), new IntPtr(u), new IntPtr(v), new IntPtr(w));
        }

        /// <summary>
        /// Creates a geometry object of type geomType from up to seven caller arrays and returns
        /// its handle, or 0 when no scene exists or creation fails. The remaining pointers go to
        /// SetupGeometry unchanged, so that method decides which of them may be zero.
        /// </summary>
        public static unsafe uint setup_geometry_ptr(int geomType, int attrProg,
            [MarshalAs(UnmanagedType.LPWStr)]  string name,
            [MarshalAs(UnmanagedType.LPWStr)]  string material, bool dralariaMissing,
            int nPrimitives,
            IntPtr pos, IntPtr cconst, IntPtr c, IntPtr r, IntPtr u, IntPtr v, IntPtr w)
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                // Default constant colour: 0.94 in each channel, replaced by three floats from
                // cconst when that pointer is non-zero.
                Vector3 cc = new Vector3(0.94f);
                if (cconst != IntPtr.Zero)
                {
                    float* cc_raw = (float*)cconst.ToPointer();
                    cc.X = *cc_raw; cc.Y = *(cc_raw + 1); cc.Z = *(cc_raw + 2);
                }

                return _image.SetupGeometry(geomType, attrProg,
                    name, material, dralariaMissing,
                    nPrimitives,
                    cc, pos, c, r, u, v, w);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Pointer-typed twin of update_geometry_ptr.
        /// </summary>
        public static unsafe uint update_geometry([MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int nPrimitives,
            float* pos, float* cconst, float* c, float* r, float* u, float* v, float* w)
        {
            return update_geometry_ptr(name, material,
                nPrimitives,
                new IntPtr(pos), new IntPtr(cconst), new IntPtr(c), new IntPtr(r), new IntPtr(u), new IntPtr(v), new IntPtr(w));
        }

        /// <summary>
        /// Update form of setup_geometry_ptr. A zero cconst leaves cc null instead of filling in
        /// the grey default, so UpdateGeometry receives no new constant colour.
        /// </summary>
        public static unsafe uint update_geometry_ptr([MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int nPrimitives,
            IntPtr pos, IntPtr cconst, IntPtr c, IntPtr r, IntPtr u, IntPtr v, IntPtr w)
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                Vector3? cc = null;
                if (cconst != IntPtr.Zero)
                {
                    float* cc_raw = (float*)cconst.ToPointer();
                    cc = new Vector3(*cc_raw, *(cc_raw + 1), *(cc_raw + 2));
                }

                return _image.UpdateGeometry(name,
                    material,
                    nPrimitives,
                    cc, // a new color.
                    pos, c, r, u, v, w);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Pointer-typed twin of update_geometry_raw_ptr. Each data pointer travels with its own
        /// flag.
        /// </summary>
        public static unsafe uint update_geometry_raw([MarshalAs(UnmanagedType.LPWStr)] string name,
            int nPrimitives,
            float* pos, bool isPosGpu, float* c, bool isCGpu, float* r, bool isRGpu,
            float* u, bool isUGpu, float* v, bool isVGpu, float* w, bool isWGpu)
        {
            return update_geometry_raw_ptr(name,
             nPrimitives,
             new IntPtr(pos), isPosGpu, new IntPtr(c), isCGpu, new IntPtr(r), isRGpu,
             new IntPtr(u), isUGpu, new IntPtr(v), isVGpu, new IntPtr(w), isWGpu);
        }

        /// <summary>
        /// Raw update in which each of the six pointers is paired with its is...Gpu flag. All of
        /// them go to UpdateGeometryRawData unchanged, and its handle result is returned, or 0 on
        /// failure.
        /// </summary>
        public static uint update_geometry_raw_ptr([MarshalAs(UnmanagedType.LPWStr)] string name,
            int nPrimitives,
            IntPtr pos, bool isPosGpu, IntPtr c, bool isCGpu, IntPtr r, bool isRGpu,
            IntPtr u, bool isUGpu, IntPtr v, bool isVGpu, IntPtr w, bool isWGpu)
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                return _image.UpdateGeometryRawData(name, nPrimitives,
                    pos, isPosGpu, c, isCGpu, r, isRGpu, u, isUGpu, v, isVGpu, w, isWGpu);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Calls SyncToGpuData on the named geometry. An unknown name throws inside the try and
        /// returns false, the same result as a failed sync.
        /// </summary>
        public static bool sync_geometry_data([MarshalAs(UnmanagedType.LPWStr)] string name)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Geometry7 geom;
                if (!_image.Scene.GeometryObjects.TryGetValue(name, out geom))
                    throw new ApplicationException(string.Format("Geometry {0} not found.", name));
                else
                    return geom.SyncToGpuData();
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of pin_geometry_buffer_ptr.
        /// </summary>
        public static unsafe bool pin_geometry_buffer([MarshalAs(UnmanagedType.LPWStr)] string name,
            int kind, long* buffer_addr, long* shape_addr, int* shape_size, uint* data_type)
        {
            return pin_geometry_buffer_ptr(name,
                kind, new IntPtr(buffer_addr), new IntPtr(shape_addr),
                new IntPtr(shape_size), new IntPtr(data_type));
        }

        /// <summary>
        /// Pins one buffer of the named geometry, chosen by kind cast to Buffers, and writes four
        /// results: the address of the pinned data, the address of the pinned shape array, the
        /// shape length and the element type as a uint. The addresses come from
        /// GCHandle.AddrOfPinnedObject and point into managed memory, so the caller may use them
        /// only while the pin is held. unpin_geometry_buffer with the same kind is the matching
        /// call.
        /// </summary>
        public static unsafe bool pin_geometry_buffer_ptr([MarshalAs(UnmanagedType.LPWStr)] string name,
            int kind, IntPtr buffer_addr, IntPtr shape_addr,
            IntPtr shape_size, IntPtr data_type)
        {
            if (_image == null ||
                buffer_addr == IntPtr.Zero ||
                shape_addr == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                Geometry7 geom;
                if (!_image.Scene.GeometryObjects.TryGetValue(name, out geom))
                    throw new ApplicationException(string.Format("Geometry {0} not found.", name));

                GCBuffer pinned = geom.PinData((Buffers)kind);

                long* _addr = (long*)buffer_addr.ToPointer();
                *_addr = pinned.BufferHandle.AddrOfPinnedObject().ToInt64();

                _addr = (long*)shape_addr.ToPointer();
                *_addr = pinned.ShapeHandle.AddrOfPinnedObject().ToInt64();

                int* _size = (int*)shape_size.ToPointer();
                *_size = pinned.Shape.Length;

                uint* _type = (uint*)data_type.ToPointer();
                *_type = (uint)pinned.Type;

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Counterpart of pin_geometry_buffer_ptr. It returns UnpinData's status for the given
        /// kind, or false for an unknown name.
        /// </summary>
        public static bool unpin_geometry_buffer([MarshalAs(UnmanagedType.LPWStr)] string name,
            int kind)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Geometry7 geom;
                if (!_image.Scene.GeometryObjects.TryGetValue(name, out geom))
                    throw new ApplicationException(string.Format("Geometry {0} not found.", name));
                else
                    return geom.UnpinData((Buffers)kind);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the named geometry's Size, or -1 when no scene exists, the name is unknown or
        /// the read fails.
        /// </summary>
        public static long get_geometry_size([MarshalAs(UnmanagedType.LPWStr)] string name)
        {
            if (_image == null)
            {
                return -1;
            }
            try
            {
                if (!_image.Scene.GeometryObjects.TryGetValue(name, out Geometry7 geom))
                    throw new ApplicationException(string.Format("Geometry {0} not found.", name));
                else
                    return geom.Size;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Returns the triangle count of a mesh, computed as its index count divided by 3; for
        /// example, 36 indices give 12. Any geometry that is not a mesh returns 0, and an unknown
        /// name returns -1.
        /// </summary>
        public static long get_faces_count([MarshalAs(UnmanagedType.LPWStr)] string name)
        {
            if (_image == null)
            {
                return -1;
            }
            try
            {
                if (!_image.Scene.GeometryObjects.TryGetValue(name, out Geometry7 geom))
                    throw new ApplicationException(string.Format("Geometry {0} not found.", name));
                else if (geom is Mesh7 mesh)
                    return mesh.Indexes.Length / 3;
                else
                    return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_surface_size_ptr.
        /// </summary>
        public static unsafe bool get_surface_size([MarshalAs(UnmanagedType.LPWStr)] string name,
            uint* xSize, uint* zSize)
        {
            return get_surface_size_ptr(name, new IntPtr(xSize), new IntPtr(zSize));
        }

        /// <summary>
        /// Writes the surface grid size of a Mesh7 or a Graph7: Size.X goes to xSize and Size.Y to
        /// zSize. Any other geometry type throws and returns false.
        /// </summary>
        public static unsafe bool get_surface_size_ptr([MarshalAs(UnmanagedType.LPWStr)] string name,
            IntPtr xSize, IntPtr zSize)
        {
            if (_image == null || xSize == IntPtr.Zero || zSize == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                if (!_image.Scene.GeometryObjects.TryGetValue(name, out Geometry7 geom))
                    throw new ApplicationException(string.Format("Geometry {0} not found.", name));

                uint* x = (uint*)xSize.ToPointer();
                uint* y = (uint*)zSize.ToPointer();

                if (geom is Mesh7 m7)
                {
                    *x = m7.Surface.Size.X;
                    *y = m7.Surface.Size.Y;
                }
                else if (geom is Graph7 g7)
                {
                    *x = g7.Surface.Size.X;
                    *y = g7.Surface.Size.Y;
                }
                else
                    throw new ApplicationException(string.Format("Geometry {0} is not supported.", name));

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of update_surface_ptr.
        /// </summary>
        public static unsafe uint update_surface([MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int xSize, int zSize,
            float* pos, float* radii, float* norm, float* csurf, float* cfloor,
            float xMin, float xMax, float zMin, float zMax, float floorLevel)
        {
            return update_surface_ptr(name, material,
                xSize, zSize,
                new IntPtr(pos), new IntPtr(radii), new IntPtr(norm),
                new IntPtr(csurf), new IntPtr(cfloor),
                xMin, xMax, zMin, zMax, floorLevel);
        }

        /// <summary>
        /// Updates an existing surface by looking up the geometry and dispatching on its stored
        /// type. Meshes receive pos, norm and the surface and floor colours; graphs receive pos,
        /// radii and the same colours. As a result, norm is ignored for graphs and radii for
        /// meshes.
        /// </summary>
        public static uint update_surface_ptr( [MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int xSize, int zSize,
            IntPtr pos, IntPtr radii, IntPtr norm, IntPtr csurf, IntPtr cfloor,
            float xMin, float xMax, float zMin, float zMax, float floorLevel)
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                var g = _image.GetGeometry(name);
                switch (g.Type)
                {
                    case GeometryType.Mesh:
                        return _image.UpdateSurfaceGeometry(name, material, xSize, zSize, pos, norm, csurf, cfloor,
                            xMin, xMax, zMin, zMax, floorLevel);
                    case GeometryType.Graph:
                        return _image.UpdateWireframeGeometry(name, material, xSize, zSize, pos, radii, csurf, cfloor,
                            xMin, xMax, zMin, zMax, floorLevel);
                    default:
                        throw new ArgumentException(g.Type.ToString() + " not supported.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }
        /// <summary>
        /// Pointer-typed twin of setup_surface_ptr.
        /// </summary>
        public static unsafe uint setup_surface(int geomType, [MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int xSize, int zSize,
            float* pos, float* radii, float* norm, float* csurf, float* cfloor,
            float xMin, float xMax, float zMin, float zMax, float floorLevel, bool makeNormals)
        {
            return setup_surface_ptr(geomType, name, material,
                xSize, zSize,
                new IntPtr(pos), new IntPtr(radii), new IntPtr(norm), new IntPtr(csurf), new IntPtr(cfloor),
                xMin, xMax, zMin, zMax, floorLevel, makeNormals);
        }

        /// <summary>
        /// Creates a new surface and dispatches on the requested geomType, since no object exists
        /// yet. Only the Mesh path receives makeNormals, and any other type throws and returns 0.
        /// </summary>
        public static uint setup_surface_ptr(int geomType, [MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int xSize, int zSize,
            IntPtr pos, IntPtr radii, IntPtr norm, IntPtr csurf, IntPtr cfloor,
            float xMin, float xMax, float zMin, float zMax, float floorLevel,
            bool makeNormals)
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                var gt = (GeometryType)geomType;
                switch (gt)
                {
                    case GeometryType.Mesh:
                        return _image.SetupSurfaceGeometry(name, material,
                            xSize, zSize,
                            pos, norm, csurf, cfloor,
                            xMin, xMax, zMin, zMax, floorLevel, makeNormals);
                    case GeometryType.Graph:
                        return _image.SetupWireframeGeometry(name, material,
                            xSize, zSize,
                            pos, radii, csurf, cfloor,
                            xMin, xMax, zMin, zMax, floorLevel);
                    default:
                        throw new ArgumentException(gt.ToString() + " not supported.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Pointer-typed twin of update_psurface_ptr.
        /// </summary>
        public static unsafe uint update_psurface([MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int uSize, int vSize,
            float* pos, float* radii, float* norm, float* cconst, float* c)
        {
            return update_psurface_ptr(name, material,
                uSize, vSize,
                new IntPtr(pos), new IntPtr(radii), new IntPtr(norm), new IntPtr(cconst), new IntPtr(c));
        }

        /// <summary>
        /// Parametric-surface update. Like update_surface_ptr it dispatches on the stored geometry
        /// type, but it takes a u by v grid, an optional constant colour and one colour array
        /// instead of separate surface and floor colours. A zero cconst passes null, so no new
        /// constant colour is sent.
        /// </summary>
        public static unsafe uint update_psurface_ptr([MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int uSize, int vSize,
            IntPtr pos, IntPtr radii, IntPtr norm, IntPtr cconst, IntPtr c)
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                Vector3? cc = null;
                if (cconst != IntPtr.Zero)
                {
                    float* cc_raw = (float*)cconst.ToPointer();
                    cc = new Vector3(*cc_raw, *(cc_raw + 1), *(cc_raw + 2));
                }

                var g = _image.GetGeometry(name);
                switch (g.Type)
                {
                    case GeometryType.Mesh:
                        return _image.UpdateSurfaceGeometry(name, material, uSize, vSize,
                            cc, pos, norm, c);
                    case GeometryType.Graph:
                        return _image.UpdateWireframeGeometry(name, material, uSize, vSize,
                            cc, pos, radii, c);
                    default:
                        throw new ArgumentException(g.Type.ToString() + " not supported.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Pointer-typed twin of setup_psurface_ptr.
        /// </summary>
        public static unsafe uint setup_psurface(int geomType, [MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int uSize, int vSize,
            float* pos, float* radii, float* norm, float* cconst, float* c,
            bool wrapU, bool wrapV, bool makeNormals)
        {
            return setup_psurface_ptr(geomType, name, material,
                uSize, vSize,
                new IntPtr(pos), new IntPtr(radii), new IntPtr(norm), new IntPtr(cconst), new IntPtr(c),
                wrapU, wrapV, makeNormals);
        }

        /// <summary>
        /// Creates a parametric surface whose constant colour defaults to 0.94 grey. wrapU and
        /// wrapV go to both geometry paths, while makeNormals goes only to the mesh path.
        /// </summary>
        public static unsafe uint setup_psurface_ptr(int geomType, [MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int uSize, int vSize,
            IntPtr pos, IntPtr radii, IntPtr norm, IntPtr cconst, IntPtr c,
            bool wrapU, bool wrapV, bool makeNormals)
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                Vector3 cc = new Vector3(0.94f);
                if (cconst != IntPtr.Zero)
                {
                    float* cc_raw = (float*)cconst.ToPointer();
                    cc.X = *cc_raw; cc.Y = *(cc_raw + 1); cc.Z = *(cc_raw + 2);
                }

                var gt = (GeometryType)geomType;
                switch (gt)
                {
                    case GeometryType.Mesh:
                        return _image.SetupSurfaceGeometry(name, material,
                            uSize, vSize,
                            cc, pos, norm, c,
                            wrapU, wrapV, makeNormals);
                    case GeometryType.Graph:
                        return _image.SetupWireframeGeometry(name, material,
                            uSize, vSize,
                            cc, pos, radii, c,
                            wrapU, wrapV);
                    default:
                        throw new ArgumentException(gt.ToString() + " not supported.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Pointer-typed twin of setup_graph_ptr.
        /// </summary>
        public static unsafe uint setup_graph([MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int nVertices, int nEdges,
            float* pos, float* radii, int* edges, float* cconst, float* c)
        {
            return setup_graph_ptr(name, material,
                nVertices, nEdges,
                new IntPtr(pos), new IntPtr(radii), new IntPtr(edges), new IntPtr(cconst), new IntPtr(c));
        }

        /// <summary>
        /// Creates a graph from nVertices positions with their radii and nEdges edges read from an
        /// int array. The constant colour defaults to 0.94 grey unless cconst gives three floats.
        /// </summary>
        public static unsafe uint setup_graph_ptr([MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int nVertices, int nEdges,
            IntPtr pos, IntPtr radii, IntPtr edges, IntPtr cconst, IntPtr c)
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                Vector3 cc = new Vector3(0.94f);
                if (cconst != IntPtr.Zero)
                {
                    float* cc_raw = (float*)cconst.ToPointer();
                    cc.X = *cc_raw; cc.Y = *(cc_raw + 1); cc.Z = *(cc_raw + 2);
                }

                return _image.SetupGraphGeometry(name, material,
                    nVertices, nEdges,
                    cc, pos, radii, edges, c);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Pointer-typed twin of update_graph_ptr.
        /// </summary>
        public static unsafe uint update_graph([MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int nVertices, int nEdges,
            float* pos, float* radii, int* edges, float* cconst, float* c)
        {
            return update_graph_ptr(name, material,
                nVertices, nEdges,
                new IntPtr(pos), new IntPtr(radii), new IntPtr(edges), new IntPtr(cconst), new IntPtr(c));
        }

        /// <summary>
        /// Update form of setup_graph_ptr. The constant colour stays null when cconst is zero.
        /// </summary>
        public static unsafe uint update_graph_ptr([MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int nVertices, int nEdges,
            IntPtr pos, IntPtr radii, IntPtr edges, IntPtr cconst, IntPtr c)
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                Vector3? cc = null;
                if (cconst != IntPtr.Zero)
                {
                    float* cc_raw = (float*)cconst.ToPointer();
                    cc = new Vector3(*cc_raw, *(cc_raw + 1), *(cc_raw + 2));
                }

                return _image.UpdateGraphGeometry(name, material,
                    nVertices, nEdges,
                    cc, pos, radii, edges, c);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Pointer-typed twin of setup_mesh_ptr.
        /// </summary>
        public static unsafe uint setup_mesh([MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int nVertices, int nTriangles, int nColors, int nNormals, int nUV,
            float* pos, int* vidx, float* cconst, float* c,
            float* norm, int* nidx, float* uvmap, int* uvidx, bool makeNormals)
        {
            return setup_mesh_ptr(name, material,
            nVertices, nTriangles, nColors, nNormals, nUV,
            new IntPtr(pos), new IntPtr(vidx), new IntPtr(cconst), new IntPtr(c),
            new IntPtr(norm), new IntPtr(nidx), new IntPtr(uvmap), new IntPtr(uvidx), makeNormals);
        }

        /// <summary>
        /// Creates an indexed triangle mesh. Positions, normals and UVs each have their own count
        /// and index array, nColors gives the size of the colour array, and the constant colour
        /// defaults to 0.94 grey.
        /// </summary>
        public static unsafe uint setup_mesh_ptr([MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int nVertices, int nTriangles, int nColors, int nNormals, int nUV,
            IntPtr pos, IntPtr vidx, IntPtr cconst, IntPtr c,
            IntPtr norm, IntPtr nidx, IntPtr uvmap, IntPtr uvidx, bool makeNormals)
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                Vector3 cc = new Vector3(0.94f);
                if (cconst != IntPtr.Zero)
                {
                    float* cc_raw = (float*)cconst.ToPointer();
                    cc.X = *cc_raw; cc.Y = *(cc_raw + 1); cc.Z = *(cc_raw + 2);
                }

                return _image.SetupMeshGeometry(name, material,
                    nVertices, nTriangles, nColors, nNormals, nUV,
                    cc, pos, vidx, c, norm, nidx, uvmap, uvidx, makeNormals);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Pointer-typed twin of update_mesh_ptr.
        /// </summary>
        public static unsafe uint update_mesh([MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int nVertices, int nTriangles, int nNormals, int nUV,
            float* pos, int* vidx, float* cconst, float* c,
            float* norm, int* nidx, float* uvmap, int* uvidx)
        {
            return update_mesh_ptr(name, material,
            nVertices, nTriangles, nNormals, nUV,
            new IntPtr(pos), new IntPtr(vidx), new IntPtr(cconst), new IntPtr(c),
            new IntPtr(norm), new IntPtr(nidx), new IntPtr(uvmap), new IntPtr(uvidx));
        }

        /// <summary>
        /// Update form of setup_mesh_ptr with no nColors parameter. The constant colour is null
        /// when cconst is zero.
        /// </summary>
        public static unsafe uint update_mesh_ptr([MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            int nVertices, int nTriangles, int nNormals, int nUV,
            IntPtr pos, IntPtr vidx, IntPtr cconst, IntPtr c,
            IntPtr norm, IntPtr nidx, IntPtr uvmap, IntPtr uvidx)
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                Vector3? cc = null;
                if (cconst != IntPtr.Zero)
                {
                    float* cc_raw = (float*)cconst.ToPointer();
                    cc = new Vector3(*cc_raw, *(cc_raw + 1), *(cc_raw + 2));
                }

                return _image.UpdateMeshGeometry(name, material,
                    nVertices, nTriangles, nVertices, nNormals, nUV,
                    cc, pos, vidx, c, norm, nidx, uvmap, uvidx);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Pointer-typed twin of load_mesh_obj_ptr. It returns the same JSON string.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static unsafe string load_mesh_obj([MarshalAs(UnmanagedType.LPWStr)] string fileName,
            [MarshalAs(UnmanagedType.LPWStr)] string meshName,
            [MarshalAs(UnmanagedType.LPWStr)] string parentMesh,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            float* color, bool makeNormals)
        {
            return load_mesh_obj_ptr(fileName, meshName, parentMesh, material, new IntPtr(color), makeNormals);
        }

        /// <summary>
        /// Loads meshes from a file using the _mesh variant of the material, sets their colour,
        /// uploads them and returns a JSON object keyed by mesh name with handle, size and type.
        /// With an empty meshName every object in the file is kept. With a name, only the first
        /// mesh returned is kept and the rest are deleted from the scene. Any failure, including no
        /// scene, returns "{}".
        /// </summary>
        public static unsafe string load_mesh_obj_ptr([MarshalAs(UnmanagedType.LPWStr)] string fileName,
            [MarshalAs(UnmanagedType.LPWStr)] string meshName,
            [MarshalAs(UnmanagedType.LPWStr)] string parentMesh,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            IntPtr color, bool makeNormals)
        {
            if (_image == null)
            {
                return "{}";
            }
            try
            {
                // The colour defaults to 0.94 grey and is replaced by three floats when the color
                // pointer is non-zero.
                Vector3 cc = new Vector3(0.94f);
                if (color != IntPtr.Zero)
                {
                    float* cc_raw = (float*)color.ToPointer();
                    cc = new Vector3(*cc_raw, *(cc_raw + 1), *(cc_raw + 2));
                }
                if (string.IsNullOrEmpty(meshName))
                {
                    // A null filter loads every object. This call passes an empty dictionary where
                    // load_multiple_mesh_obj_ptr passes its material map.
                    var meshes = Mesh7.LoadObjects(_image.Scene, fileName, new Dictionary<string, string>(),
                        null, "", material + "_mesh", makeNormals);

                    if (!string.IsNullOrEmpty(parentMesh))
                    {
                        // Single throws when no mesh or more than one mesh has that name. The
                        // catch below then makes the whole call return "{}".
                        var pMesh = meshes.Single(m => m.Name.Equals(parentMesh));
                        // Every other mesh becomes a child of the parent, linked both ways through
                        // Children and Parent.
                        foreach (var child in meshes)
                        {
                            if (pMesh != child)
                            {
                                pMesh.Children.Add(child);
                                child.Parent = pMesh;
                            }
                        }
                    }

                    int i = 0;
                    string objects = "{";
                    foreach (var mesh in meshes)
                    {
                        mesh.SetColor(cc);
                        // Each mesh is uploaded only after its colour is set, so the uploaded data
                        // already carries the colour.
                        _image.Scene.UploadGeometry(mesh.Name);
                        if (i > 0)
                            objects = objects + ", ";
                        // JsonConvert.ToString quotes and escapes the name so that it is a valid
                        // JSON key. The numbers are written unquoted, giving entries like "body":
                        // { "Handle": 5, "Size": 120, "Type": 2 }, joined by ", " inside the outer
                        // braces.
                        objects += string.Format("{0}: {{ \"Handle\": {1}, \"Size\": {2}, \"Type\": {3} }}",
                            JsonConvert.ToString(mesh.Name), mesh.Handle, mesh.Size, (int)mesh.Type);
                        i++;
                    }
                    objects += "}";
                    return objects;
                }
                else
                {
                    // A one-name filter is passed here, yet the result is still treated as a list,
                    // because it may hold more than one mesh.
                    var meshes = Mesh7.LoadObjects(_image.Scene,
                        fileName, new Dictionary<string, string>(),
                        new string[] { meshName },
                        "", material + "_mesh", makeNormals);

                    if (meshes.Length > 0)
                    {
                        Mesh7 first = meshes[0];
                        first.SetColor(cc);
                        _image.Scene.UploadGeometry(first.Name);

                        // Only the first mesh is kept; every other mesh returned for the filter is
                        // removed from the scene by name.
                        for (int i = 1; i < meshes.Length; i++)
                            _image.Scene.DeleteGeometry(meshes[i].Name);

                        return string.Format("{{ {0}: {{ \"Handle\": {1}, \"Size\": {2}, \"Type\": {3} }} }}",
                            JsonConvert.ToString(meshName), first.Handle, first.Size, (int)first.Type);
                    }
                    return "{}";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return "{}";
            }
        }

        /// <summary>
        /// String-only entry point that forwards to load_multiple_mesh_obj_ptr unchanged.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static string load_multiple_mesh_obj([MarshalAs(UnmanagedType.LPWStr)] string fileName,
            [MarshalAs(UnmanagedType.LPWStr)] string materialsJson,
            [MarshalAs(UnmanagedType.LPWStr)] string defaultMaterial,
            [MarshalAs(UnmanagedType.LPWStr)] string parentMesh)
        {
            return load_multiple_mesh_obj_ptr(fileName, materialsJson, defaultMaterial, parentMesh);
        }

        /// <summary>
        /// Multi-material form of load_mesh_obj_ptr. materialsJson is a JSON object whose values
        /// are base material names, and each value gets "_mesh" appended; for example, {"wheel":
        /// "metal"} maps wheel to metal_mesh. defaultMaterial gets the same suffix. Normals are not
        /// generated and no colour is set. Parent linking and the returned JSON follow
        /// load_mesh_obj_ptr.
        /// </summary>
        public static string load_multiple_mesh_obj_ptr([MarshalAs(UnmanagedType.LPWStr)] string fileName,
            [MarshalAs(UnmanagedType.LPWStr)] string materialsJson,
            [MarshalAs(UnmanagedType.LPWStr)] string defaultMaterial,
            [MarshalAs(UnmanagedType.LPWStr)] string parentMesh)
        {
            if (_image == null)
            {
                return "{}";
            }
            try
            {
                Dictionary<string, string> materials = new Dictionary<string, string>();
                foreach (var kv in JObject.Parse(materialsJson))
                    materials[kv.Key] = kv.Value.Value<string>() + "_mesh";

                var meshes = Mesh7.LoadObjects(_image.Scene, fileName, materials,
                     null, "", defaultMaterial + "_mesh", false);

                if (!string.IsNullOrEmpty(parentMesh))
                {
                    var pMesh = meshes.Single(m => m.Name.Equals(parentMesh));
                    foreach (var child in meshes)
                    {
                        if (pMesh != child)
                        {
                            pMesh.Children.Add(child);
                            child.Parent = pMesh;
                        }
                    }
                }

                int i = 0;
                string objects = "{";
                foreach (var mesh in meshes)
                {
                    _image.Scene.UploadGeometry(mesh.Name);
                    if (i > 0)
                        objects = objects + ", ";
                    objects += string.Format("{0}: {{ \"Handle\": {1}, \"Size\": {2}, \"Type\": {3} }}",
                        JsonConvert.ToString(mesh.Name), mesh.Handle, mesh.Size, (int)mesh.Type);
                    i++;
                }
                objects += "}";
                return objects;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return "{}";
            }
        }

        /// <summary>
        /// Pointer-typed twin of load_merged_mesh_obj_ptr.
        /// </summary>
        public static unsafe uint load_merged_mesh_obj([MarshalAs(UnmanagedType.LPWStr)] string fileName,
            [MarshalAs(UnmanagedType.LPWStr)] string meshName,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            float* color, bool makeNormals)
        {
            return load_merged_mesh_obj_ptr(fileName, meshName, material, new IntPtr(color), makeNormals);
        }

        /// <summary>
        /// Loads the file's objects merged into a single mesh named meshName. It sets the colour
        /// from three floats at color, or 0.94 grey, uploads the mesh and returns it converted to
        /// uint. It returns 0 when no mesh was produced or on failure.
        /// </summary>
        public static unsafe uint load_merged_mesh_obj_ptr([MarshalAs(UnmanagedType.LPWStr)] string fileName,
            [MarshalAs(UnmanagedType.LPWStr)] string meshName,
            [MarshalAs(UnmanagedType.LPWStr)] string material,
            IntPtr color, bool makeNormals)
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                Mesh7 mesh = Mesh7.LoadMergedObjects(_image.Scene, fileName, meshName,
                    material + "_mesh", makeNormals);

                if (mesh != null)
                {
                    if (color != IntPtr.Zero)
                    {
                        float* cc_raw = (float*)color.ToPointer();
                        Vector3 cc = new Vector3(*cc_raw, *(cc_raw + 1), *(cc_raw + 2));
                        mesh.SetColor(cc);
                    }
                    else
                    {
                        mesh.SetColor(new Vector3(0.94f));
                    }
                    _image.Scene.UploadGeometry(mesh.Name);
                    return (uint)mesh;
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Moves a geometry by (x, y, z) in scene coordinates. update goes to MoveGeometryBy and,
        /// when true, also triggers UpdateCoordinatesGeometry. Accumulation is not cleared here,
        /// unlike the refresh path of the setters.
        /// </summary>
        public static bool move_geometry([MarshalAs(UnmanagedType.LPWStr)] string name,
            float x, float y, float z, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.MoveGeometryBy(name, new Vector3(x, y, z), update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Per-primitive form of move_geometry, where idx selects one primitive of the named
        /// geometry.
        /// </summary>
        public static bool move_primitive([MarshalAs(UnmanagedType.LPWStr)] string name,
            long idx, float x, float y, float z, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.MoveGeometryBy(name, new Vector3(x, y, z), idx, update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Turns a shift given in camera units into a world-space vector. The camera frame is
        /// rebuilt as orthonormal axes: dz points from target to eye, dx is Up × dz, and dy is
        /// recomputed as dz × dx, so a slightly tilted Up still gives right angles. With FoV read
        /// in degrees, x and y are scaled by 2·sin(FoV/2)·dist and z by cos(FoV/2)·dist. Example:
        /// FoV 60 at distance 10 gives step 10 and dolly about 8.66, so x = 0.1 moves 1 unit along
        /// dx.
        /// </summary>
        private static Vector3 GetShiftInView(Vector3 pos, float x, float y, float z)
        {
            // Get camera axes in absolute coordinates.
            Vector3 dy = Vector3.Normalize(_image.Scene.CurrentCamera.Up);
            Vector3 dz = Vector3.Normalize(_image.Scene.CurrentCamera.Eye -
                _image.Scene.CurrentCamera.Target);
            Vector3 dx = Vector3.Normalize(Vector3.Cross(dy, dz));
            dy = Vector3.Normalize(Vector3.Cross(dz, dx));

            // Get approximate dolly distance from center view to object.
            float dolly_dist = (pos - _image.Scene.CurrentCamera.Eye).Length();
            float step_val = 2.0f * (float)Math.Sin(Math.PI *
                _image.Scene.CurrentCamera.FoV / 360.0) * dolly_dist;
            float dolly_val = (float)Math.Cos(Math.PI *
                _image.Scene.CurrentCamera.FoV / 360.0) * dolly_dist;

            return dx * x * step_val + dy * y * step_val + dz * z * dolly_val;
        }

        /// <summary>
        /// Measures the shift from the named geometry's centre. An unknown name yields a zero
        /// vector instead of throwing.
        /// </summary>
        private static Vector3 GetShiftInView(string name, float x, float y, float z)
        {
            if (_image.Scene.GeometryObjects.TryGetValue(name, out Geometry7 geom))
            {
                return GetShiftInView(geom.Center, x, y, z);
            }
            return new Vector3(0f);
        }

        /// <summary>
        /// Same as above, measured from the centre of primitive idx of the named geometry.
        /// </summary>
        private static Vector3 GetShiftInView(string name, long idx, float x, float y, float z)
        {
            if (_image.Scene.GeometryObjects.TryGetValue(name, out Geometry7 geom))
            {
                return GetShiftInView(geom.GetPrimitiveCenter(idx), x, y, z);
            }
            return new Vector3(0f);
        }

        /// <summary>
        /// Moves a geometry in camera-relative units computed by GetShiftInView, so a unit step
        /// covers more world distance the further the object is from the eye. update has the same
        /// two roles as in move_geometry.
        /// </summary>
        public static bool move_geometry_in_view([MarshalAs(UnmanagedType.LPWStr)] string name,
            float x, float y, float z, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Vector3 mov = GetShiftInView(name, x, y, z);
                _image.MoveGeometryBy(name, mov, update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Per-primitive form of move_geometry_in_view. The shift is measured from the primitive's
        /// own centre and applied to that primitive.
        /// </summary>
        public static bool move_primitive_in_view([MarshalAs(UnmanagedType.LPWStr)] string name,
            long idx, float x, float y, float z, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Vector3 mov = GetShiftInView(name, idx, x, y, z);
                _image.MoveGeometryBy(name, mov, idx, update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Rotates by Euler angles in radians about the world axes. With System.Numerics row
        /// vectors, mx * my * mz applies the X rotation first, then Y, then Z. The pivot is left to
        /// RotateGeometryBy.
        /// </summary>
        public static bool rotate_geometry([MarshalAs(UnmanagedType.LPWStr)] string name,
            float x, float y, float z, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Matrix4x4 mx = Matrix4x4.CreateRotationX(x);
                Matrix4x4 my = Matrix4x4.CreateRotationY(y);
                Matrix4x4 mz = Matrix4x4.CreateRotationZ(z);
                _image.RotateGeometryBy(name, mx * my * mz, update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Per-primitive form of rotate_geometry, with the same angle order and update rule.
        /// </summary>
        public static bool rotate_primitive([MarshalAs(UnmanagedType.LPWStr)] string name,
            long idx, float x, float y, float z, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Matrix4x4 mx = Matrix4x4.CreateRotationX(x);
                Matrix4x4 my = Matrix4x4.CreateRotationY(y);
                Matrix4x4 mz = Matrix4x4.CreateRotationZ(z);
                _image.RotateGeometryBy(name, mx * my * mz, idx, update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a rotation about the camera's own axes: roll about the view direction dz, then y
        /// about Up, then x about the right axis Up × dz, applied in that order under the
        /// row-vector convention. Unlike GetShiftInView, Up is only normalized here and not
        /// re-orthogonalized against dz.
        /// </summary>
        private static Matrix4x4 GetRotationInView(float x, float y, float z)
        {
            // Get camera axes in absolute coordinates.
            Vector3 dy = Vector3.Normalize(_image.Scene.CurrentCamera.Up);
            Vector3 dz = Vector3.Normalize(_image.Scene.CurrentCamera.Eye -
                _image.Scene.CurrentCamera.Target);

            Matrix4x4 mx = Matrix4x4.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(dy, dz)), x);
            Matrix4x4 my = Matrix4x4.CreateFromAxisAngle(dy, y);

            // Apply rotations.
            return Matrix4x4.CreateFromAxisAngle(dz, z) * my * mx;
        }

        /// <summary>
        /// Rotates a geometry about camera-relative axes built by GetRotationInView, with update
        /// controlling the coordinates rebuild.
        /// </summary>
        public static bool rotate_geometry_in_view([MarshalAs(UnmanagedType.LPWStr)] string name,
            float x, float y, float z, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Matrix4x4 rot = GetRotationInView(x, y, z);
                _image.RotateGeometryBy(name, rot, update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Per-primitive form of rotate_geometry_in_view.
        /// </summary>
        public static bool rotate_primitive_in_view([MarshalAs(UnmanagedType.LPWStr)] string name,
            long idx, float x, float y, float z, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Matrix4x4 rot = GetRotationInView(x, y, z);
                _image.RotateGeometryBy(name, rot, idx, update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Like rotate_geometry, but rotates about the point (cx, cy, cz) passed to
        /// RotateGeometryBy, instead of the pivot that the overload without a centre uses.
        /// </summary>
        public static bool rotate_geometry_about([MarshalAs(UnmanagedType.LPWStr)] string name,
            float x, float y, float z, float cx, float cy, float cz, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Matrix4x4 mx = Matrix4x4.CreateRotationX(x);
                Matrix4x4 my = Matrix4x4.CreateRotationY(y);
                Matrix4x4 mz = Matrix4x4.CreateRotationZ(z);
                _image.RotateGeometryBy(name, mx * my * mz, new Vector3(cx, cy, cz), update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Per-primitive form of rotate_geometry_about, with the centre given in scene coordinates.
        /// </summary>
        public static bool rotate_primitive_about([MarshalAs(UnmanagedType.LPWStr)] string name,
            long idx, float x, float y, float z, float cx, float cy, float cz, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Matrix4x4 mx = Matrix4x4.CreateRotationX(x);
                Matrix4x4 my = Matrix4x4.CreateRotationY(y);
                Matrix4x4 mz = Matrix4x4.CreateRotationZ(z);
                _image.RotateGeometryBy(name, mx * my * mz, new Vector3(cx, cy, cz), idx, update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uniform scale by s. The _c, _xyz and _xyz_c variants below add a centre point, per-axis
        /// factors, or both, and each _primitive form acts on primitive idx only.
        /// </summary>
        public static bool scale_geometry([MarshalAs(UnmanagedType.LPWStr)] string name,
            float s, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.ScaleGeometryBy(name, s, update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uniform scale of one primitive, with idx selecting it.
        /// </summary>
        public static bool scale_primitive([MarshalAs(UnmanagedType.LPWStr)] string name,
            long idx, float s, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.ScaleGeometryBy(name, s, idx, update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uniform scale about the point (cx, cy, cz).
        /// </summary>
        public static bool scale_geometry_c([MarshalAs(UnmanagedType.LPWStr)] string name,
            float s, float cx, float cy, float cz, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.ScaleGeometryBy(name, s, new Vector3(cx, cy, cz), update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uniform scale of primitive idx about the point (cx, cy, cz).
        /// </summary>
        public static bool scale_primitive_c([MarshalAs(UnmanagedType.LPWStr)] string name,
            long idx, float s, float cx, float cy, float cz, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.ScaleGeometryBy(name, s, new Vector3(cx, cy, cz), idx, update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Scales each axis by its own factor (x, y, z); for example, (1, 2, 1) doubles only the Y
        /// extent.
        /// </summary>
        public static bool scale_geometry_xyz([MarshalAs(UnmanagedType.LPWStr)] string name,
            float x, float y, float z, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.ScaleGeometryBy(name, new Vector3(x, y, z), update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Per-axis scale of primitive idx.
        /// </summary>
        public static bool scale_primitive_xyz([MarshalAs(UnmanagedType.LPWStr)] string name,
            long idx, float x, float y, float z, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.ScaleGeometryBy(name, new Vector3(x, y, z), idx, update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Per-axis scale about the point (cx, cy, cz).
        /// </summary>
        public static bool scale_geometry_xyz_c([MarshalAs(UnmanagedType.LPWStr)] string name,
            float x, float y, float z, float cx, float cy, float cz, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.ScaleGeometryBy(name, new Vector3(x, y, z), new Vector3(cx, cy, cz), update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Per-axis scale of primitive idx about the point (cx, cy, cz).
        /// </summary>
        public static bool scale_primitive_xyz_c([MarshalAs(UnmanagedType.LPWStr)] string name,
            long idx, float x, float y, float z, float cx, float cy, float cz, bool update)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.ScaleGeometryBy(name, new Vector3(x, y, z), new Vector3(cx, cy, cz), idx, update);
                if (update)
                    _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pushes the geometry buffers selected by mask to the scene, with forced passed on. It
        /// then always rebuilds the coordinates geometry, whereas in the transform calls that step
        /// is optional.
        /// </summary>
        public static bool update_geom_buffers([MarshalAs(UnmanagedType.LPWStr)] string name, uint mask, bool forced)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.UpdateGeometryBuffers(name, mask, forced);
                _image.UpdateCoordinatesGeometry();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes the named geometry and returns DeleteGeometry's status.
        /// </summary>
        public static bool delete_geometry([MarshalAs(UnmanagedType.LPWStr)] string name)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                return _image.Scene.DeleteGeometry(name);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_object_at_ptr.
        /// </summary>
        public static unsafe bool get_object_at(int x, int y, uint* handle, uint* index, uint* prim)
        {
            return get_object_at_ptr(x, y, new IntPtr(handle), new IntPtr(index), new IntPtr(prim));
        }

        /// <summary>
        /// Reads the geometry ID at pixel (x, y) and writes three of its four components: X as the
        /// handle, Z as the index and W as the primitive. Y is not reported. Example: (7, 0, 3, 12)
        /// gives handle 7, index 3 and primitive 12.
        /// </summary>
        public static unsafe bool get_object_at_ptr(int x, int y, IntPtr handle, IntPtr index, IntPtr prim)
        {
            if (_image == null || handle == IntPtr.Zero || index == IntPtr.Zero || prim == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                UIntVector4 res = _image.Scene.GetGeomId(x, y);

                uint* h = (uint*)handle.ToPointer();
                uint* id = (uint*)index.ToPointer();
                uint* pr = (uint*)prim.ToPointer();
                *h = res.X; *id = res.Z; *pr = res.W;

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_hit_at_ptr.
        /// </summary>
        public static unsafe bool get_hit_at(int x, int y, float* posx, float* posy, float* posz, float* dist)
        {
            return get_hit_at_ptr(x, y, new IntPtr(posx), new IntPtr(posy), new IntPtr(posz), new IntPtr(dist));
        }

        /// <summary>
        /// Writes the hit position at pixel (x, y) from the X, Y and Z components and the distance
        /// from the W component.
        /// </summary>
        public static unsafe bool get_hit_at_ptr(int x, int y, IntPtr posx, IntPtr posy, IntPtr posz, IntPtr dist)
        {
            if (_image == null || posx == IntPtr.Zero || posy == IntPtr.Zero ||
                posz == IntPtr.Zero || dist == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                Vector4 res = _image.Scene.GetHitPosition(x, y);

                float* px = (float*)posx.ToPointer();
                float* py = (float*)posy.ToPointer();
                float* pz = (float*)posz.ToPointer();
                float* d = (float*)dist.ToPointer();
                *px = res.X; *py = res.Y; *pz = res.Z; *d = res.W;

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Casts mode to Coordinates and sets it with the line thickness. No accumulation reset
        /// follows here.
        /// </summary>
        public static bool set_coordinates_geom(int mode, float thickness)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.SetCoordinatesGeometry((Coordinates)mode, thickness);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the scene's NoiseThreshold, or -1 when no scene exists or the read fails.
        /// </summary>
        public static float get_noise_threshold()
        {
            if (_image == null)
            {
                return -1f;
            }
            try
            {
                return _image.Scene.NoiseThreshold;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return -1f;
            }
        }

        /// <summary>
        /// Sets the scene's NoiseThreshold without validation here.
        /// </summary>
        public static bool set_noise_threshold(float thr)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.Scene.NoiseThreshold = thr;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of setup_camera_ptr. The three vector pointers may be zero.
        /// </summary>
        public static unsafe uint setup_camera([MarshalAs(UnmanagedType.LPWStr)] string name,
            int cameraType, int workDistribution,
            float* eye, float* target, float* up,
            float apertureRadius,
            float apertureFract, float focalScale, float swirlScale, float bokehVignette,
            float chromaL, float chromaT, float fov,
            float rxy, float cx, float cy, float sensorH, float blur, bool glock,
            [MarshalAs(UnmanagedType.LPWStr)] string textures, bool makeCurrent)
        {
            return setup_camera_ptr(name, cameraType, workDistribution,
              new IntPtr(eye), new IntPtr(target), new IntPtr(up),
              apertureRadius,
              apertureFract, focalScale, swirlScale, bokehVignette,
              chromaL, chromaT, fov, rxy, cx, cy, sensorH, blur, glock, textures, makeCurrent);
        }

        /// <summary>
        /// Creates a camera and returns its handle as a uint, or 0 when no scene exists or creation
        /// fails. cameraType picks the camera program. A non-uniform work distribution selects the
        /// NoiseLim variant where one exists, while the custom-projection and test types force
        /// Uniform. A missing target falls back to the scene's geometry centre and a missing eye to
        /// 10 units along +Z from the target, after which the camera is fitted with scale 2.5.
        /// Example: centre (1, 2, 3) gives eye (1, 2, 13) before fitting.
        /// </summary>
        public static unsafe uint setup_camera_ptr([MarshalAs(UnmanagedType.LPWStr)] string name,
           int cameraType, int workDistribution,
           IntPtr eye, IntPtr target, IntPtr up,
           float apertureRadius,
           float apertureFract, float focalScale, float swirlScale, float bokehVignette,
           float chromaL, float chromaT, float fov,
           float rxy, float cx, float cy, float sensorH, float blur, bool glock,
            [MarshalAs(UnmanagedType.LPWStr)] string textures, bool makeCurrent)
        {
            if (_image == null)
            {
                return 0;
            }

            // Defaults kept when a pointer is zero or the camera type does not use that vector.
            Vector3 _target = new Vector3(0.0f);
            Vector3 _eye = new Vector3(0.0f, 0.0f, 1.0f);
            Vector3 _up = new Vector3(0.0f, 1.0f, 0.0f);
            // The custom XYZ projection types clear these flags, so their target or eye pointers
            // are never read.
            bool useCenter = true;
            bool makeEye = true;

            string progName;
            WorkDistribution distrib = (WorkDistribution)workDistribution;

            CameraType ct = (CameraType)cameraType;
            switch (ct)
            {
                // default shares the Pinhole branch, so an unknown cameraType value gets the
                // pinhole program.
                case CameraType.Pinhole:
                default:
                    if (distrib != WorkDistribution.Uniform)
                        progName = Camera7Program.PinholeNoiseLim;
                    else
                        progName = Camera7Program.Pinhole;
                    break;
                case CameraType.DoF:
                    if (distrib != WorkDistribution.Uniform)
                        progName = Camera7Program.DoFNoiseLim;
                    else
                        progName = Camera7Program.DoF;
                    break;
                // ThinLensFast has a single program and keeps the requested distribution.
                case CameraType.ThinLensFast:
                    progName = Camera7Program.ThinLensFast;
                    break;
                case CameraType.ThinLensChroma:
                    if (distrib != WorkDistribution.Uniform)
                        progName = Camera7Program.ThinLensChromaNoiseLim;
                    else
                        progName = Camera7Program.ThinLensChroma;
                    break;
                case CameraType.Fisheye:
                    if (distrib != WorkDistribution.Uniform)
                        progName = Camera7Program.FisheyeNoiseLim;
                    else
                        progName = Camera7Program.Fisheye;
                    break;
                case CameraType.FisheyeChroma:
                    if (distrib != WorkDistribution.Uniform)
                        progName = Camera7Program.FisheyeChromaNoiseLim;
                    else
                        progName = Camera7Program.FisheyeChroma;
                    break;
                case CameraType.Panoramic:
                    if (distrib != WorkDistribution.Uniform)
                        progName = Camera7Program.PanoramicNoiseLim;
                    else
                        progName = Camera7Program.Panoramic;
                    break;
                case CameraType.Ortho:
                    if (distrib != WorkDistribution.Uniform)
                        progName = Camera7Program.OrthoNoiseLim;
                    else
                        progName = Camera7Program.Ortho;
                    break;
                case CameraType.CustomProj:// this one does not send extra data to geometry.
                    progName = Camera7Program.CustomProj;
                    // distrib is overwritten, so SetupCamera receives Uniform whatever the caller
                    // asked for.
                    distrib = WorkDistribution.Uniform;
                    break;
                case CameraType.CustomProjXYZ:// this one does not send extra data to geometry.
                    progName = Camera7Program.CustomProjXYZ;
                    distrib = WorkDistribution.Uniform;
                    makeEye = false;
                    break;
                case CameraType.CustomProjXYZtoXYZ:// this one does not send extra data to geometry.
                    progName = Camera7Program.CustomProjXYZtoXYZ;
                    distrib = WorkDistribution.Uniform;
                    makeEye = false;
                    useCenter = false;
                    break;
                case CameraType.CustomProjXYZtoDir:// this one does not send extra data to geometry.
                    progName = Camera7Program.CustomProjXYZtoDir;
                    distrib = WorkDistribution.Uniform;
                    makeEye = false;
                    useCenter = false;
                    break;
                case CameraType.TexTest: // main: don't use
                    progName = Camera7Program.TexTest;
                    distrib = WorkDistribution.Uniform;
                    break;
            }

            // The target is read only for types that use a centre; otherwise _target stays at the
            // origin.
            bool useCenterPtr = target != IntPtr.Zero;
            if (useCenter)
            {
                if (useCenterPtr)
                {
                    float* xt = (float*)target;
                    _target.X = *xt; _target.Y = *(xt + 1); _target.Z = *(xt + 2);
                }
                else
                    _target = _image.Scene.GeometryCenter();
            }

            // Same pattern for the eye. When no eye is given, it is placed 10 units along +Z from
            // the resolved target.
            bool makeEyePtr = eye != IntPtr.Zero;
            if (makeEye)
            {
                if (makeEyePtr)
                {
                    float* eye_r = (float*)eye;
                    _eye.X = *eye_r; _eye.Y = *(eye_r + 1); _eye.Z = *(eye_r + 2);
                }
                else
                    _eye = _target + new Vector3(0, 0, 10);
            }

            // Up is read whenever the eye or the target is in use. For the type that uses neither,
            // the default +Y up is kept.
            if (up != IntPtr.Zero && (makeEye || useCenter))
            {
                float* u_r = (float*)up;
                _up = new Vector3(*u_r, *(u_r + 1), *(u_r + 2));
            }

            // Textures splitting.
            string[] Textures = textures.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            try
            {
                // The textures argument was split on ';' with empty entries dropped, so "a;;b"
                // arrives as two names, a and b.
                var cam = _image.Scene.SetupCamera(name, progName, distrib,
                  _eye, _target, _up,
                  apertureRadius,
                  apertureFract, focalScale, swirlScale, bokehVignette,
                  chromaL, chromaT, fov, rxy, cx, cy, sensorH, blur, glock,
                  Textures, makeCurrent);

                // Fitting runs only when the eye was generated here. An eye supplied by the
                // caller, or a type without an eye, is left as is.
                if (!makeEyePtr && makeEye)
                    _image.FitCamera(cam, null, 2.5f);

                return (uint)cam;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Pointer-typed twin of update_camera_ptr.
        /// </summary>
        public static unsafe bool update_camera([MarshalAs(UnmanagedType.LPWStr)] string name,
            float* eye, float* target, float* up,
            float apertureRadius,
            float focalScale, float swirlScale, float bokehVignette,
            float fov, float rxy, float cx, float cy, float sensorH)
        {
            return update_camera_ptr(name, new IntPtr(eye), new IntPtr(target), new IntPtr(up),
             apertureRadius, focalScale, swirlScale, bokehVignette, fov, rxy, cx, cy, sensorH);
        }

        /// <summary>
        /// Changes only what the caller supplies. Zero pointers are skipped. Aperture, sensor
        /// height, focal scale, FoV and rxy apply only when positive, and swirl and bokeh vignette
        /// only when zero or more, so -1 keeps the current value for every one of these scalars. An
        /// unknown camera name returns false.
        /// </summary>
        public static unsafe bool update_camera_ptr([MarshalAs(UnmanagedType.LPWStr)] string name,
            IntPtr eye, IntPtr target, IntPtr up,
            float apertureRadius,
            float focalScale, float swirlScale, float bokehVignette,
            float fov, float rxy, float cx, float cy, float sensorH)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                if (!_image.Scene.Cameras.TryGetValue(name, out var cam))
                    return false;

                if (eye != IntPtr.Zero)
                {
                    float* eye_r = (float*)eye;
                    Vector3 _eye = new Vector3(*eye_r, *(eye_r + 1), *(eye_r + 2));
                    _image.Scene.SetCameraEye(cam, _eye);
                }
                if (target != IntPtr.Zero)
                {
                    float* tgt_r = (float*)target;
                    Vector3 _tgt = new Vector3(*tgt_r, *(tgt_r + 1), *(tgt_r + 2));
                    _image.Scene.SetCameraTarget(cam, _tgt);
                }
                if (up != IntPtr.Zero)
                {
                    float* up_r = (float*)up;
                    Vector3 _up = new Vector3(*up_r, *(up_r + 1), *(up_r + 2));
                    _image.Scene.SetCameraUp(cam, _up);
                }
                if (apertureRadius > 0f)
                {
                    _image.Scene.SetCameraAperture(cam, apertureRadius);
                }
                if (sensorH > 0f)
                {
                    _image.Scene.SetCameraSensorHeight(cam, sensorH);
                }
                if (focalScale > 0f)
                {
                    _image.Scene.SetCameraFocusRelative(cam, focalScale);
                }
                if (swirlScale >= 0f)
                {
                    _image.Scene.SetCameraSwirl(cam, swirlScale);
                }
                if (bokehVignette >= 0f)
                {
                    _image.Scene.SetCameraBokehVignette(cam, bokehVignette);
                }
                if (fov > 0f)
                {
                    _image.Scene.SetCameraFoV(cam, fov);
                }
                if (rxy > 0f)
                {
                    _image.Scene.SetCameraRxy(cam, rxy);
                }

                // cx and cy have no skip value and are always applied, so a caller who wants to
                // keep them must pass the current values.
                _image.Scene.SetCameraCxy(cam, new Vector2(cx, cy));

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Fits a camera to a geometry using the given scale. camHandle 0 means the current camera.
        /// A non-zero handle is found with First, which throws when no camera has it, giving false.
        /// A blank or unknown geomName leaves geom null for FitCamera.
        /// </summary>
        public static bool fit_camera(uint camHandle, [MarshalAs(UnmanagedType.LPWStr)] string geomName, float scale)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = null;
                if (camHandle > 0)
                {
                    cam = _image.Scene.Cameras.First(c => c.Value.Handle == camHandle).Value;
                }
                else
                {
                    cam = _image.Scene.CurrentCamera;
                }
                if (cam == null)
                {
                    return false;
                }
                Geometry7 geom = null;
                if (!string.IsNullOrWhiteSpace(geomName))
                    _image.Scene.GeometryObjects.TryGetValue(geomName, out geom);

                _image.FitCamera(cam, geom, scale);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the current camera converted to uint, or 0 when there is none.
        /// </summary>
        public static uint get_current_camera()
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                Camera7 cam = _image.Scene.CurrentCamera;
                if (cam == null)
                {
                    return 0;
                }
                return (uint)cam;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Makes the named camera current. An unknown name returns false and leaves the current
        /// camera unchanged.
        /// </summary>
        public static bool set_current_camera([MarshalAs(UnmanagedType.LPWStr)] string name)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                if (!_image.Scene.Cameras.TryGetValue(name, out var cam))
                    return false;

                _image.Scene.CurrentCamera = cam;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the focal scale of the camera selected by handle, with 0 meaning the current
        /// one. If there is no current camera or the handle is unknown, the access throws and -1 is
        /// returned. The same lookup is used by the other camera getters below and by fit_light.
        /// </summary>
        public static float get_camera_focal_scale(uint camHandle)
        {
            if (_image == null)
            {
                return -1f;
            }
            try
            {
                Camera7 cam = null;
                if (camHandle > 0)
                {
                    cam = _image.Scene.Cameras.First(c => c.Value.Handle == camHandle).Value;
                }
                else
                {
                    cam = _image.Scene.CurrentCamera;
                }
                return cam.FocalScale;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return -1f;
            }
        }

        /// <summary>
        /// The setters in this group take no handle and always act on the current camera, returning
        /// the scene setter's status.
        /// </summary>
        public static bool set_camera_focal_scale(float dist)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = _image.Scene.CurrentCamera;
                return _image.Scene.SetCameraFocusRelative(cam, dist);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets an absolute focus distance through SetCameraFocusAbsolute, unlike
        /// set_camera_focal_scale, which uses the relative form.
        /// </summary>
        public static bool set_camera_focal_length(float dist)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = _image.Scene.CurrentCamera;
                return _image.Scene.SetCameraFocusAbsolute(cam, dist);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the FoV of the camera selected by handle, or -1 for no scene, an unknown handle
        /// or no current camera.
        /// </summary>
        public static float get_camera_fov(uint camHandle)
        {
            if (_image == null)
            {
                return -1f;
            }
            try
            {
                Camera7 cam = null;
                if (camHandle > 0)
                {
                    cam = _image.Scene.Cameras.First(c => c.Value.Handle == camHandle).Value;
                }
                else
                {
                    cam = _image.Scene.CurrentCamera;
                }
                return cam.FoV;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return -1f;
            }
        }

        /// <summary>
        /// Sets the FoV of the current camera and returns SetCameraFoV's status.
        /// </summary>
        public static bool set_camera_fov(float fov)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = _image.Scene.CurrentCamera;
                return _image.Scene.SetCameraFoV(cam, fov);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the sensor height of the camera selected by handle, with -1 for every failure
        /// case.
        /// </summary>
        public static float get_camera_sensor_h(uint camHandle)
        {
            if (_image == null)
            {
                return -1F;
            }
            try
            {
                Camera7 cam = null;
                if (camHandle > 0)
                {
                    cam = _image.Scene.Cameras.First(c => c.Value.Handle == camHandle).Value;
                }
                else
                {
                    cam = _image.Scene.CurrentCamera;
                }
                return cam.SensorHeight;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Sets the current camera's sensor height through SetCameraSensorHeight.
        /// </summary>
        public static bool set_camera_sensor_h(float h)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = _image.Scene.CurrentCamera;
                return _image.Scene.SetCameraSensorHeight(cam, h);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the aperture radius of the camera selected by handle, or -1 on failure.
        /// </summary>
        public static float get_camera_aperture(uint camHandle)
        {
            if (_image == null)
            {
                return -1f;
            }
            try
            {
                Camera7 cam = null;
                if (camHandle > 0)
                {
                    cam = _image.Scene.Cameras.First(c => c.Value.Handle == camHandle).Value;
                }
                else
                {
                    cam = _image.Scene.CurrentCamera;
                }
                return cam.ApertureRadius;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return -1f;
            }
        }

        /// <summary>
        /// Sets the current camera's aperture radius and returns the scene setter's status.
        /// </summary>
        public static bool set_camera_aperture(float radius)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = _image.Scene.CurrentCamera;
                return _image.Scene.SetCameraAperture(cam, radius);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_camera_eye_ptr.
        /// </summary>
        public static unsafe bool get_camera_eye(uint camHandle, float* eye)
        {
            return get_camera_eye_ptr(camHandle, new IntPtr(eye));
        }

        /// <summary>
        /// Writes the eye position of the camera selected by handle as three consecutive floats, so
        /// the caller's buffer must hold at least three.
        /// </summary>
        public static unsafe bool get_camera_eye_ptr(uint camHandle, IntPtr eye)
        {
            if (_image == null || eye == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                Camera7 cam = null;
                if (camHandle > 0)
                {
                    cam = _image.Scene.Cameras.First(c => c.Value.Handle == camHandle).Value;
                }
                else
                {
                    cam = _image.Scene.CurrentCamera;
                }
                float* pos = (float*)eye.ToPointer();
                *pos = cam.Eye.X;
                *(pos + 1) = cam.Eye.Y;
                *(pos + 2) = cam.Eye.Z;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of set_camera_eye_ptr.
        /// </summary>
        public static unsafe bool set_camera_eye(float* eye)
        {
            return set_camera_eye_ptr(new IntPtr(eye));
        }

        /// <summary>
        /// Reads three floats and passes them to SetCameraEye for the current camera. It returns
        /// true whenever that call does not throw.
        /// </summary>
        public static unsafe bool set_camera_eye_ptr(IntPtr eye)
        {
            if (_image == null || eye == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                float* _eye = (float*)eye;
                Vector3 pos = new Vector3(*_eye, *(_eye + 1), *(_eye + 2));
                Camera7 cam = _image.Scene.CurrentCamera;
                _image.Scene.SetCameraEye(cam, pos);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_camera_target_ptr.
        /// </summary>
        public static unsafe bool get_camera_target(uint camHandle, float* target)
        {
            return get_camera_target_ptr(camHandle, new IntPtr(target));
        }

        /// <summary>
        /// Writes the target of the camera selected by handle as three consecutive floats.
        /// </summary>
        public static unsafe bool get_camera_target_ptr(uint camHandle, IntPtr target)
        {
            if (_image == null || target == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                Camera7 cam = null;
                if (camHandle > 0)
                {
                    cam = _image.Scene.Cameras.First(c => c.Value.Handle == camHandle).Value;
                }
                else
                {
                    cam = _image.Scene.CurrentCamera;
                }
                float* tgt = (float*)target.ToPointer();
                *tgt = cam.Target.X;
                *(tgt + 1) = cam.Target.Y;
                *(tgt + 2) = cam.Target.Z;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of set_camera_target_ptr.
        /// </summary>
        public static unsafe bool set_camera_target(float* target)
        {
            return set_camera_target_ptr(new IntPtr(target));
        }

        /// <summary>
        /// Reads three floats and sets them as the current camera's target through SetCameraTarget.
        /// </summary>
        public static unsafe bool set_camera_target_ptr(IntPtr target)
        {
            if (_image == null || target == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                float* _tgt = (float*)target;
                Vector3 tgt = new Vector3(*_tgt, *(_tgt + 1), *(_tgt + 2));
                Camera7 cam = _image.Scene.CurrentCamera;
                _image.Scene.SetCameraTarget(cam, tgt);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the GimbalLock flag of the camera selected by handle. false also covers every
        /// failure case.
        /// </summary>
        public static bool get_camera_glock(uint camHandle)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = null;
                if (camHandle > 0)
                {
                    cam = _image.Scene.Cameras.First(c => c.Value.Handle == camHandle).Value;
                }
                else
                {
                    cam = _image.Scene.CurrentCamera;
                }
                return cam.GimbalLock;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the current camera's gimbal lock and returns SetCameraGLock's status.
        /// </summary>
        public static bool set_camera_glock(bool state)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = _image.Scene.CurrentCamera;
                return _image.Scene.SetCameraGLock(cam, state);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the camera selected by handle as the JSON from GetJson, or an empty string on
        /// failure.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static string get_camera(uint camHandle)
        {
            if (_image == null)
            {
                return "";
            }
            try
            {
                Camera7 cam = null;
                if (camHandle > 0)
                {
                    cam = _image.Scene.Cameras.First(c => c.Value.Handle == camHandle).Value;
                }
                else
                {
                    cam = _image.Scene.CurrentCamera;
                }
                return cam.GetJson();
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Moves the current camera by a world-space vector through MoveCameraBy.
        /// </summary>
        public static bool move_camera_by(float dx, float dy, float dz)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = _image.Scene.CurrentCamera;
                _image.Scene.MoveCameraBy(cam, new Vector3(dx, dy, dz));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Same move, passed to MoveCameraByLocal, which takes the offset in the camera's local
        /// terms.
        /// </summary>
        public static bool move_camera_by_local(float dx, float dy, float dz)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = _image.Scene.CurrentCamera;
                _image.Scene.MoveCameraByLocal(cam, new Vector3(dx, dy, dz));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Rotates the current camera about the point (cx, cy, cz). CreateFromYawPitchRoll takes
        /// yaw, pitch and roll in that order, so ry becomes the yaw about Y, rx the pitch about X
        /// and rz the roll about Z.
        /// </summary>
        public static bool rotate_camera_by(float rx, float ry, float rz, float cx, float cy, float cz)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = _image.Scene.CurrentCamera;
                _image.Scene.RotateCameraBy(cam, Matrix4x4.CreateFromYawPitchRoll(ry, rx, rz), new Vector3(cx, cy, cz));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Local form of rotate_camera_by. It passes the three angles as a vector to
        /// RotateCameraByLocal instead of building a matrix here.
        /// </summary>
        public static bool rotate_camera_by_local(float rx, float ry, float rz, float cx, float cy, float cz)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = _image.Scene.CurrentCamera;
                _image.Scene.RotateCameraByLocal(cam, new Vector3(rx, ry, rz), new Vector3(cx, cy, cz));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Rotates the eye between two screen positions, with the integer coordinates converted to
        /// Vector2 for RotateCameraEye.
        /// </summary>
        public static bool rotate_camera_eye(int from_x, int from_y, int to_x, int to_y)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = _image.Scene.CurrentCamera;
                _image.Scene.RotateCameraEye(cam, new Vector2(from_x, from_y), new Vector2(to_x, to_y));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Rotates the eye by angles, with the same rx, ry, rz to pitch, yaw, roll mapping as
        /// rotate_camera_by.
        /// </summary>
        public static bool rotate_camera_eye_by(float rx, float ry, float rz)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = _image.Scene.CurrentCamera;
                _image.Scene.RotateCameraEye(cam, Matrix4x4.CreateFromYawPitchRoll(ry, rx, rz));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Local form of rotate_camera_eye_by. The raw angles go to RotateCameraEyeLocal as a
        /// vector.
        /// </summary>
        public static bool rotate_camera_eye_by_local(float rx, float ry, float rz)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = _image.Scene.CurrentCamera;
                _image.Scene.RotateCameraEyeLocal(cam, new Vector3(rx, ry, rz));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Target counterpart of rotate_camera_eye, taking two screen positions for
        /// RotateCameraTarget.
        /// </summary>
        public static bool rotate_camera_tgt(int from_x, int from_y, int to_x, int to_y)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = _image.Scene.CurrentCamera;
                _image.Scene.RotateCameraTarget(cam, new Vector2(from_x, from_y), new Vector2(to_x, to_y));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Rotates the target by angles, using the same yaw-pitch-roll mapping.
        /// </summary>
        public static bool rotate_camera_tgt_by(float rx, float ry, float rz)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = _image.Scene.CurrentCamera;
                _image.Scene.RotateCameraTarget(cam, Matrix4x4.CreateFromYawPitchRoll(ry, rx, rz));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Local form of rotate_camera_tgt_by. The raw angles go to RotateCameraTargetLocal.
        /// </summary>
        public static bool rotate_camera_tgt_by_local(float rx, float ry, float rz)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = _image.Scene.CurrentCamera;
                _image.Scene.RotateCameraTargetLocal(cam, new Vector3(rx, ry, rz));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the scene's LightShading as an int, or -1 when no scene exists or the read
        /// fails.
        /// </summary>
        public static int get_light_shading()
        {
            if (_image == null)
            {
                return -1;
            }
            try
            {
                return (int)_image.Scene.LightShading;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Casts mode to LightShading without range checking and stores it on the scene.
        /// </summary>
        public static bool set_light_shading(int mode)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                LightShading m = (LightShading)mode;
                _image.Scene.LightShading = m;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns GetLightNameHash for a handle and primitive pair, or 0 when no scene exists or
        /// the call throws.
        /// </summary>
        public static int get_light_handle(int handle, int primitive)
        {
            if (_image == null)
            {
                return 0;
            }
            try
            {
                return _image.Scene.GetLightNameHash(handle, primitive);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_light_pos_ptr.
        /// </summary>
        public static unsafe bool get_light_pos([MarshalAs(UnmanagedType.LPWStr)] string name, float* pos)
        {
            return get_light_pos_ptr(name, new IntPtr(pos));
        }

        /// <summary>
        /// Copies the named light's position into three floats. If the Lights lookup throws for the
        /// name, false is returned.
        /// </summary>
        public static unsafe bool get_light_pos_ptr([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr pos)
        {
            if (_image == null || pos == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                LightDefinition light = _image.Scene.Lights[name];
                float* p = (float*)pos.ToPointer();
                *p = light.Position.X;
                *(p + 1) = light.Position.Y;
                *(p + 2) = light.Position.Z;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_light_color_ptr.
        /// </summary>
        public static unsafe bool get_light_color([MarshalAs(UnmanagedType.LPWStr)] string name, float* color)
        {
            return get_light_color_ptr(name, new IntPtr(color));
        }

        /// <summary>
        /// Copies the light's colour into three floats, with the same lookup rule.
        /// </summary>
        public static unsafe bool get_light_color_ptr([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr color)
        {
            if (_image == null || color == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                LightDefinition light = _image.Scene.Lights[name];
                float* c = (float*)color.ToPointer();
                *c = light.Color.X;
                *(c + 1) = light.Color.Y;
                *(c + 2) = light.Color.Z;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_light_u_ptr.
        /// </summary>
        public static unsafe bool get_light_u([MarshalAs(UnmanagedType.LPWStr)] string name, float* u)
        {
            return get_light_u_ptr(name, new IntPtr(u));
        }

        /// <summary>
        /// Copies the light's U vector into three floats.
        /// </summary>
        public static unsafe bool get_light_u_ptr([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr u)
        {
            if (_image == null || u == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                LightDefinition light = _image.Scene.Lights[name];
                float* U = (float*)u.ToPointer();
                *U = light.U.X;
                *(U + 1) = light.U.Y;
                *(U + 2) = light.U.Z;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of get_light_v_ptr.
        /// </summary>
        public static unsafe bool get_light_v([MarshalAs(UnmanagedType.LPWStr)] string name, float* v)
        {
            return get_light_v_ptr(name, new IntPtr(v));
        }

        /// <summary>
        /// Copies the light's V vector into three floats.
        /// </summary>
        public static unsafe bool get_light_v_ptr([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr v)
        {
            if (_image == null || v == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                LightDefinition light = _image.Scene.Lights[name];
                float* V = (float*)v.ToPointer();
                *V = light.V.X;
                *(V + 1) = light.V.Y;
                *(V + 2) = light.V.Z;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the light's Radius, or -1 when no scene exists or the lookup fails.
        /// </summary>
        public static float get_light_r([MarshalAs(UnmanagedType.LPWStr)] string name)
        {
            if (_image == null)
            {
                return -1f;
            }
            try
            {
                return _image.Scene.Lights[name].Radius;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return -1f;
            }
        }

        /// <summary>
        /// Returns the light as the JSON from GetLightJson. A null, empty or blank result becomes
        /// the empty string.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static string get_light([MarshalAs(UnmanagedType.LPWStr)] string name)
        {
            if (_image == null)
            {
                return "";
            }
            try
            {
                string lightParams = _image.Scene.GetLightJson(name);
                if (!string.IsNullOrWhiteSpace(lightParams))
                {
                    return lightParams;
                }
                return "";
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Pointer-typed twin of setup_spherical_light_ptr.
        /// </summary>
        public static unsafe int setup_spherical_light([MarshalAs(UnmanagedType.LPWStr)] string name, float* pos, float* color, float r, bool inGeometry)
        {
            return setup_spherical_light_ptr(name, new IntPtr(pos), new IntPtr(color), r, inGeometry);
        }

        /// <summary>
        /// Adds a spherical light at pos with the given colour and radius r, then runs SetupLights
        /// so that it takes effect. It returns AddSphericalLight's int result, or 0 when there is
        /// no scene, a zero pointer or a failure.
        /// </summary>
        public static unsafe int setup_spherical_light_ptr([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr pos, IntPtr color, float r, bool inGeometry)
        {
            if (_image == null || pos == IntPtr.Zero || color == IntPtr.Zero)
            {
                return 0;
            }
            float* p = (float*)pos.ToPointer();
            float* c = (float*)color.ToPointer();
            Vector3 pp = new Vector3(*p, *(p + 1), *(p + 2));
            Vector3 cc = new Vector3(*c, *(c + 1), *(c + 2));
            try
            {
                int retval = _image.Scene.AddSphericalLight(name, pp, cc, r, inGeometry);
                _image.Scene.SetupLights();
                return retval;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Pointer-typed twin of setup_parallelogram_light_ptr.
        /// </summary>
        public static unsafe int setup_parallelogram_light([MarshalAs(UnmanagedType.LPWStr)] string name, float* pos, float* color, float* u, float* v, bool inGeometry)
        {
            return setup_parallelogram_light_ptr(name, new IntPtr(pos), new IntPtr(color), new IntPtr(u), new IntPtr(v), inGeometry);
        }

        /// <summary>
        /// Like setup_spherical_light_ptr, but takes two further three-float vectors, u and v,
        /// instead of a radius. All four pointers must be non-zero.
        /// </summary>
        public static unsafe int setup_parallelogram_light_ptr([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr pos, IntPtr color, IntPtr u, IntPtr v, bool inGeometry)
        {
            if (_image == null || pos == IntPtr.Zero || color == IntPtr.Zero || u == IntPtr.Zero || v == IntPtr.Zero)
            {
                return 0;
            }
            float* p = (float*)pos.ToPointer();
            float* c = (float*)color.ToPointer();
            float* _u = (float*)u.ToPointer();
            float* _v = (float*)v.ToPointer();
            Vector3 pp = new Vector3(*p, *(p + 1), *(p + 2));
            Vector3 cc = new Vector3(*c, *(c + 1), *(c + 2));
            Vector3 uu = new Vector3(*_u, *(_u + 1), *(_u + 2));
            Vector3 vv = new Vector3(*_v, *(_v + 1), *(_v + 2));
            try
            {
                int retval = _image.Scene.AddParallelogramLight(name,
                    pp, cc, uu, vv, inGeometry);
                _image.Scene.SetupLights();
                return retval;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Pointer-typed twin of update_light_ptr.
        /// </summary>
        public static unsafe bool update_light([MarshalAs(UnmanagedType.LPWStr)] string name,
            float* pos, float* color, float r, float* u, float* v)
        {
            return update_light_ptr(name, new IntPtr(pos), new IntPtr(color), r, new IntPtr(u), new IntPtr(v));
        }

        /// <summary>
        /// Edits a stored light. Position and colour change only when their pointers are non-zero.
        /// u and v apply only to parallelogram lights, and r only to spherical lights when r &gt;
        /// 0. The edited definition is then written back with SetLight, and SetupLights rebuilds
        /// all lights.
        /// </summary>
        public static unsafe bool update_light_ptr([MarshalAs(UnmanagedType.LPWStr)] string name,
            IntPtr pos, IntPtr color, float r, IntPtr u, IntPtr v)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                LightDefinition def = _image.Scene.Lights[name];

                if (pos != IntPtr.Zero)
                {
                    float* _p = (float*)pos.ToPointer();
                    def.Position = new Vector3(*_p, *(_p + 1), *(_p + 2));
                }
                if (color != IntPtr.Zero)
                {
                    float* _c = (float*)color.ToPointer();
                    def.Color = new Vector3(*_c, *(_c + 1), *(_c + 2));
                }

                switch (def.Type)
                {
                    case LightType.Parallelogram:
                        if (u != IntPtr.Zero)
                        {
                            float* _u = (float*)u.ToPointer();
                            def.U = new Vector3(*_u, *(_u + 1), *(_u + 2));
                        }
                        if (v != IntPtr.Zero)
                        {
                            float* _v = (float*)v.ToPointer();
                            def.V = new Vector3(*_v, *(_v + 1), *(_v + 2));
                        }
                        break;
                    case LightType.Spherical:
                        if (r > 0f)
                        {
                            def.Radius = r;
                        }
                        break;
                }

                // Writing the definition back and running SetupLights is what makes the edits
                // reach the scene, whichever fields changed.
                _image.Scene.SetLight(name, def);
                _image.Scene.SetupLights();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Places a light using the camera selected by handle, with 0 meaning the current camera,
        /// plus two rotation angles and a distance scale. An unknown handle makes First throw and
        /// returns false.
        /// </summary>
        public static bool fit_light([MarshalAs(UnmanagedType.LPWStr)] string lightName, uint camHandle, float horizontal_rot, float vertical_rot, float dist_scale)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Camera7 cam = null;
                if (camHandle > 0)
                {
                    cam = _image.Scene.Cameras.First(c => c.Value.Handle == camHandle).Value;
                }
                else
                {
                    cam = _image.Scene.CurrentCamera;
                }

                _image.FitLight(lightName, cam, horizontal_rot, vertical_rot, dist_scale);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Moves a light in camera-relative units, with the same scaling as move_geometry_in_view,
        /// measured from the light's own position.
        /// </summary>
        public static bool move_light_in_view([MarshalAs(UnmanagedType.LPWStr)] string name,
            float x, float y, float z)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Vector3  mov = GetShiftInView(_image.Scene.Lights[name].Position, x, y, z);
                _image.MoveLightBy(name, mov);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Moves a light along its N vector by 2·x·sin(FoV/2)·dist, where dist is the light's
        /// distance from the current eye. Example: FoV 60, dist 10 and x = 0.5 give a move of 5
        /// units along N.
        /// </summary>
        public static bool dolly_light([MarshalAs(UnmanagedType.LPWStr)] string name, float x)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                LightDefinition light = _image.Scene.Lights[name];
                Vector3 nn = light.N;

                // Get approximate dolly distance from center view to object.
                float dolly_dist = (light.Position - _image.Scene.CurrentCamera.Eye).Length();
                float step_val = 2.0f * x * (float)Math.Sin(Math.PI *
                    _image.Scene.CurrentCamera.FoV / 360.0) * dolly_dist;

                _image.MoveLightBy(name, step_val * nn);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Rotates a light about camera-relative axes built by GetRotationInView.
        /// </summary>
        public static bool rotate_light_in_view([MarshalAs(UnmanagedType.LPWStr)] string name,
            float x, float y, float z)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                Matrix4x4 rot = GetRotationInView(x, y, z);
                _image.RotateLightBy(name, rot);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Scales a light by s through ScaleLightBy.
        /// </summary>
        public static bool scale_light([MarshalAs(UnmanagedType.LPWStr)] string name,
            float s)
        {
            if (_image == null)
            {
                return false;
            }
            try
            {
                _image.ScaleLightBy(name, s);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        #endregion

        #region Open Simplex noise and randomizations.

        /// <summary>
        /// Calculates the 2d noise from a list of 2d coordinates.
        /// </summary>
        public static unsafe void open_simplex_2d(float* noise, float* inputs, int length)
        {
            open_simplex_2d_ptr(new IntPtr(noise), new IntPtr(inputs), length);
        }

        /// <summary>
        /// Calculates the 2d noise from a list of 2d coordinates.
        /// </summary>
        public static unsafe void open_simplex_2d_ptr(IntPtr noise, IntPtr inputs, int length)
        {
            // Unlike the scene functions, the noise functions need no scene and throw on zero
            // pointers instead of returning a status.
            if (noise == IntPtr.Zero || inputs == IntPtr.Zero)
                throw new ArgumentException("noise, inputs", "Pointers cannot be null.");

            // Gets the arrays from the pointers.
            float* n_ptr = (float*)noise.ToPointer();
            float* inp_ptr = (float*)inputs.ToPointer();

            // Executes the main logic in a multi-thread approach.
            Parallel.ForEach(Partitioner.Create(0L, length), (range) =>
            {
                // Partitioner splits [0, length) into contiguous ranges, and each worker writes
                // only its own output slots, so no locking is needed. Inputs are interleaved
                // pairs: point i reads floats 2i and 2i + 1, so i = 3 reads floats 6 and 7. A
                // length of zero or less makes Partitioner.Create throw.
                for (long i = range.Item1; i < range.Item2; i++)
                {
                    Vector2 val = new Vector2(*(inp_ptr + 2 * i), *(inp_ptr + 2 * i + 1));
                    *(n_ptr + i) = RandomGen.Simplex(val);
                }
            });
        }

        /// <summary>
        /// Calculates the 3d noise from a list of 3d coordinates.
        /// </summary>
        public static unsafe void open_simplex_3d(float* noise, float* inputs, int length)
        {
            open_simplex_3d_ptr(new IntPtr(noise), new IntPtr(inputs), length);
        }

        /// <summary>
        /// Calculates the 3d noise from a list of 3d coordinates.
        /// </summary>
        public static unsafe void open_simplex_3d_ptr(IntPtr noise, IntPtr inputs, int length)
        {
            // Same null rule as the 2D form. The caller's inputs buffer holds 3 × length floats
            // and noise holds length floats.
            if (noise == IntPtr.Zero || inputs == IntPtr.Zero)
                throw new ArgumentException("noise, inputs", "Pointers cannot be null.");

            // Gets the arrays from the pointers.
            float* n_ptr = (float*)noise.ToPointer();
            float* inp_ptr = (float*)inputs.ToPointer();

            // Executes the main logic in a multi-thread approach.
            Parallel.ForEach(Partitioner.Create(0L, length), (range) =>
            {
                // Each point takes three consecutive floats, so i = 3 reads floats 9, 10 and 11.
                // Its noise value goes to slot i.
                for (long i = range.Item1; i < range.Item2; i++)
                {
                    Vector3 val = new Vector3(*(inp_ptr + 3 * i),
                        *(inp_ptr + 3 * i + 1), *(inp_ptr + 3 * i + 2));
                    *(n_ptr + i) = RandomGen.Simplex(val);
                }
            });
        }

        /// <summary>
        /// Calculates the 4d noise from a list of 4d coordinates.
        /// </summary>
        public static unsafe void open_simplex_4d(float* noise, float* inputs, int length)
        {
            open_simplex_4d_ptr(new IntPtr(noise), new IntPtr(inputs), length);
        }

        /// <summary>
        /// Calculates the 4d noise from a list of 4d coordinates.
        /// </summary>
        public static unsafe void open_simplex_4d_ptr(IntPtr noise, IntPtr inputs, int length)
        {
            // Same null rule. Inputs hold 4 × length floats.
            if (noise == IntPtr.Zero || inputs == IntPtr.Zero)
                throw new ArgumentException("noise, inputs", "Pointers cannot be null.");

            // Gets the arrays from the pointers.
            float* n_ptr = (float*)noise.ToPointer();
            float* inp_ptr = (float*)inputs.ToPointer();

            // Executes the main logic in a multi-thread approach.
            Parallel.ForEach(Partitioner.Create(0L, length), (range) =>
            {
                // Each point takes four consecutive floats, so i = 2 reads floats 8 to 11.
                for (long i = range.Item1; i < range.Item2; i++)
                {
                    Vector4 val = new Vector4(*(inp_ptr + 4 * i),
                        *(inp_ptr + 4 * i + 1),
                        *(inp_ptr + 4 * i + 2), *(inp_ptr + 4 * i + 3));
                    *(n_ptr + i) = RandomGen.Simplex(val);
                }
            });
        }

        #endregion

        #region Image file IO

        /// <summary>
        /// Pointer-typed twin of get_image_meta_ptr.
        /// </summary>
        public static unsafe bool get_image_meta([MarshalAs(UnmanagedType.LPWStr)] string fname,
            int* width, int* height, int* spp, int* bps)
        {
            return get_image_meta_ptr(fname,
                    new IntPtr(width), new IntPtr(height), new IntPtr(spp), new IntPtr(bps));
        }

        /// <summary>
        /// Reads width, height, spp and bps of an image file and writes them through the four
        /// pointers. If any of the four values is zero or less, nothing is written and false is
        /// returned. The values written are the ones read_image_ptr expects.
        /// </summary>
        public static unsafe bool get_image_meta_ptr([MarshalAs(UnmanagedType.LPWStr)] string fname,
           IntPtr width, IntPtr height, IntPtr spp, IntPtr bps)
        {
            if (width == IntPtr.Zero || height == IntPtr.Zero ||
                spp == IntPtr.Zero || bps == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                var meta = ImageFileIO.GetImageMetadata(fname);
                if (meta.width <= 0 || meta.height <= 0 ||
                    meta.spp <= 0 || meta.bps <= 0)
                {
                    return false;
                }
                int* w = (int*)width.ToPointer();
                *w = meta.width;
                int* h = (int*)height.ToPointer();
                *h = meta.height;
                int* sp = (int*)spp.ToPointer();
                *sp = meta.spp;
                int* bp = (int*)bps.ToPointer();
                *bp = meta.bps;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of read_image_ptr.
        /// </summary>
        public static unsafe bool read_image([MarshalAs(UnmanagedType.LPWStr)] string fname,
             void* data, int width, int height, int spp, int bps)
        {
            return read_image_ptr(fname, new IntPtr(data), width, height, spp, bps);
        }

        /// <summary>
        /// Reads the file into the caller's buffer at data. width, height, spp and bps are passed
        /// unchanged to ReadImage, whose status is returned. Only the data pointer is checked here.
        /// </summary>
        public static bool read_image_ptr([MarshalAs(UnmanagedType.LPWStr)] string fname,
             IntPtr data, int width, int height, int spp, int bps)
        {
            if (data == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                return ImageFileIO.ReadImage(fname, data, width, height, spp, bps);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pointer-typed twin of read_image_normalized_ptr.
        /// </summary>
        public static unsafe bool read_image_normalized([MarshalAs(UnmanagedType.LPWStr)] string fname,
            void* data, int width, int height, int spp)
        {
            return read_image_normalized_ptr(fname, new IntPtr(data), width, height, spp);
        }

        /// <summary>
        /// Normalized form of read_image_ptr. It takes no bps, since ReadImageNormalized chooses
        /// the output representation itself.
        /// </summary>
        public static bool read_image_normalized_ptr([MarshalAs(UnmanagedType.LPWStr)] string fname,
           IntPtr data, int width, int height, int spp)
        {
            if (data == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                return ImageFileIO.ReadImageNormalized(fname, data, width, height, spp);
            }
            catch (Exception ex)
            {
                Console.WriteLine(_logStr + ex.Message);
                return false;
            }
        }

        #endregion

        #region Miscellaneous

        /// <summary>
        /// Returns the ratio of physical to logical desktop height on Win32NT platforms and 1
        /// everywhere else. Example: a physical height of 2160 with a logical height of 1440 gives
        /// 1.5.
        /// </summary>
        public static float get_display_scaling()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                using System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
                IntPtr desktop = g.GetHdc();
                // Both heights come from the same desktop device context, and the using
                // declaration disposes the Graphics object when the if block ends.
                int logicalScreenHeight = GetDeviceCaps(desktop, (int)DeviceCap.VERTRES);
                int physicalScreenHeight = GetDeviceCaps(desktop, (int)DeviceCap.DESKTOPVERTRES);
                return (float)physicalScreenHeight / (float)logicalScreenHeight;
            }
            return 1f;
        }

        #endregion
    }
}
