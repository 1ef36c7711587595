/*
 * Wraps a ray-traced scene (SceneRaytracer7) behind a flat API of plain values and raw pointers,
 * so a host can drive it through native callbacks. The constructors and the scene loaders build or
 * load the scene, then fill in default variables, materials and a background texture. The geometry
 * methods copy caller memory into geometry objects and send the changed buffers to the scene as a
 * bit mask. A System.Timers timer runs Timer_Tick, which launches frames in a loop until
 * accumulation finishes, while a chained task makes the host's recompute and upload steps run one
 * after the other. _rtSyncPadlock guards pause, update and teardown state, and _timerEvent lets
 * reloads and shutdown wait for a running frame loop.
 */
using System;
using System.Runtime.InteropServices;
using System.Numerics;
using Drawing = System.Drawing;
using System.Linq;
using System.Timers;
using DralaRia.SharpEncoder;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;


namespace DralaRia.SharpOptiX.Py
{
    partial class PyImageOptiX7 : IOptix7Output
    {
        /// <summary>
        /// Release tag added to the software text that the 16-bit and 32-bit TIFF savers write into
        /// their files.
        /// </summary>
        static readonly string _releaseTag = "v0.18.0";

        #region assemblies

        /// <summary>
        /// Bare file names, not full assembly names, that the resolver below agrees to load. A
        /// request for any other assembly gets null from the resolver, and the runtime's usual
        /// failure follows.
        /// </summary>
        private static readonly string[] LOAD_ASSEMBLIES = {
            "DralaRia.SharpEncoder.dll",
            "Newtonsoft.Json.dll",
            "BitMiracle.LibTiff.NET.dll",
            "System.ValueTuple.dll"
        };

        /// <summary>
        /// Solves cyclical library dependencies
        /// </summary>
        private static void InitializeAssembly()
        {
            // Added once per AppDomain from the static constructor. AssemblyResolve fires only
            // after normal probing fails, so these files are loaded from here only when the
            // runtime cannot find them by itself.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                // Cuts the display name at its first comma, removing version, culture and key
                // parts: "Newtonsoft.Json, Culture=neutral" becomes "Newtonsoft.Json". A name
                // without a comma is used as it is.
                var assemblyName = args.Name.Contains(',')
                    ? args.Name.Substring(0, args.Name.IndexOf(','))
                    : args.Name;

                // Adds ".dll" so the name can be compared with the LOAD_ASSEMBLIES entries and
                // joined to the folder path. For example, "System.ValueTuple" becomes
                // "System.ValueTuple.dll".
                assemblyName += ".dll";

                // Returning null means this handler does not supply the assembly. Any other
                // resolve handlers, or the runtime's normal load error, then decide what happens.
                if (!LOAD_ASSEMBLIES.Contains(assemblyName))
                {
                    return null;
                }

                // Looks for the file in OS.AssemblyFolder, not in the process working directory,
                // so the result does not depend on where the host was started.
                string codeBase = System.IO.Path.Combine(OS.AssemblyFolder, assemblyName);

                try
                {
                    // LoadFile loads the exact path. Any failure, such as a missing or unreadable
                    // file, becomes null below, so the resolve event itself never throws.
                    return System.Reflection.Assembly.LoadFile(codeBase);
                }
                catch
                {
                    return null;
                }
            };
        }

        /// <summary>
        /// Runs once, before the first instance is built or a static member is used, so the
        /// resolver is in place before either constructor touches the listed libraries.
        /// </summary>
        static PyImageOptiX7()
        {
            InitializeAssembly();
        }

        #endregion assemblies

        #region constructor, destructor

        /// <summary>
        /// Creates the frame timer only once; later calls do nothing while _timer exists. The
        /// interval comes from TargetFps: 15 fps gives (int)(1000 / 15) = 66 ms. AutoReset keeps
        /// the timer firing, and Timer_Tick skips ticks that arrive while a frame loop is still
        /// running. The timer starts disabled unless start is true.
        /// </summary>
        private void CreateTimer(bool start = false)
        {
            if (_timer == null)
            {
                _timer = new System.Timers.Timer((int)(1000.0 / TargetFps));
                _timer.Elapsed += Timer_Tick;
                _timer.AutoReset = true;
                _timer.Enabled = start;
            }
        }

        /// <summary>
        /// Reads and writes the timer directly, so CreateTimer must have run first. Both
        /// constructors call it as their last step.
        /// </summary>
        public bool TimerEnabled { get => _timer.Enabled; set => _timer.Enabled = value; }

        /// <summary>
        /// Milliseconds: 2 * 60 * 1000 = 120000, two minutes. Timer_Tick uses it as the limit for
        /// one launch. The scene loaders and CloseRequest use it as the longest wait for a running
        /// frame loop to end.
        /// </summary>
        public int RtTimeout { get; set; } = 2 * 60 * 1000;

        /// <summary>
        /// Milliseconds (10 seconds) that SceneRtCompletedActions waits for the compute and upload
        /// steps. Zero or a negative value skips the timed wait entirely.
        /// </summary>
        public int ComputeAndUploadTimeout { get; set; } = 10 * 1000;

        // first frames accumulation step
        private int _minAccumulationStep = 1;
        /// <summary>
        /// Used when the first constructor builds the scene: its MinAccumulationStep and
        /// MaxAccumulationFrames getters read these fields before Scene exists. The JSON
        /// constructor and both scene loaders overwrite them with the loaded scene's values.
        /// </summary>
        private int _maxAccumulationFrames = 4;

        // run in the separrate thread while computing new scene data
        // for fast multi-GPU - racing host implementation expected
        // should be atomic
        Task<RecomputeState> _rtSyncedTask = Task.Factory.StartNew(() => RecomputeState.UploadDone);
        /// <summary>
        /// Only DestroyScene cancels it. Every continuation added to _rtSyncedTask takes this
        /// token, so after teardown any queued compute or upload step is cancelled instead of run.
        /// </summary>
        CancellationTokenSource _rtSyncedCts = new CancellationTokenSource();
        /// <summary>
        /// Guards IsPaused, IsUpdating, NFrames and each extension of _rtSyncedTask. The start and
        /// completion handlers and DestroyScene therefore never see these halfway through a change.
        /// </summary>
        private readonly object _rtSyncPadlock = new object();

        public bool LiveUpdate { get; set; } = true;


        /// <summary>
        /// Read only when the timer is created. Changing it later does not change the interval of
        /// an existing timer.
        /// </summary>
        public double TargetFps { get; set; } = 15;

        /// <summary>
        /// Restarted for each launch in Timer_Tick. Its elapsed time becomes _frameTime and MaxFps.
        /// </summary>
        protected Stopwatch _stopwatch = new Stopwatch();

        /// <summary>
        /// Starts signalled, so waits made before any tick return at once. Timer_Tick resets it
        /// when its loop starts and sets it when the loop ends, which lets the scene loaders and
        /// CloseRequest wait for a running loop to finish.
        /// </summary>
        private ManualResetEvent _timerEvent = new ManualResetEvent(true);

        /// <summary>
        /// Last status text from Timer_Tick. It holds a success or no-update note, the launch
        /// result's name, or an exception message, and a failed completion step appends its own
        /// result.
        /// </summary>
        private string _frameErrorMsg = "";

        /// <summary>
        /// Smallest allowed width and height. The first constructor rejects smaller sizes; the JSON
        /// constructor raises them to this value.
        /// </summary>
        private const int minPixelSize = 1;
        
        /// <summary>
        /// Thickness factor set through SetCoordinatesGeometry. It is multiplied by the scale below
        /// and by one side length of the overlay box to get the bar width.
        /// </summary>
        private float _coordinatesGeomThickness = 1.0f;
        /// <summary>
        /// Example: thickness 1.0, scale 0.0025 and a box side of 12 give bars 0.03 wide.
        /// </summary>
        private float _coordinatesGeomThicknessScale = 0.0025f;
        /// <summary>
        /// The coordinate box is this many times the geometry bounds, grown around their centre.
        /// Bounds 0..10 have centre 5 and half-extent 6, so the box becomes -1..11.
        /// </summary>
        private float _coordinatesGeomSizeMargin = 1.2f;

        /// <summary>
        /// ctor with Context inside
        /// SceneRenderer has to be Disposed by end of life.
        /// </summary>

        public PyImageOptiX7(int width, int height, uint[] devices, int logLevel)
        {
            // Rejects sizes below one pixel, such as a width of 0, before any scene or GPU
            // resource is created.
            if ((width < minPixelSize) || (height < minPixelSize))
            {
                throw new ApplicationException($"Use min {minPixelSize} pixel size.");
            }

            // No exception programs are set. Ray type 0 gets the ambient-radiance miss program,
            // and no other ray type gets one.
            var exceptions = new Dictionary<uint, string>();
            var misses = new Dictionary<uint, string>{ {0u, Miss7Program.AmbientRadiance} };
            // Runs before Scene is assigned, so MinAccumulationStep and MaxAccumulationFrames
            // still return the field defaults of 1 and 4.
            Scene = new SceneRaytracer7(MinAccumulationStep, MaxAccumulationFrames, exceptions, misses, ReadbackMode.RGBA8, devices, logLevel);
            
            try
            {
                // Resize allocates the output buffers and PredefineVariables then fills in
                // defaults. If either throws, the partly built scene is disposed below instead of
                // being kept.
                Scene.Resize(width, height);
                PredefineVariables();
            }
            catch (Exception e)
            {
                // Keeps the original error text. If disposing also throws, that message is added
                // on a new line, so both errors reach the caller in one ApplicationException.
                string message = e.Message;
                try
                {
                    Scene.Dispose();
                }
                catch (Exception d)
                {
                    message += Environment.NewLine + d.Message;
                }
                throw new ApplicationException(message);
            }

            // Handlers are attached only after construction has succeeded. WindowClosingActions
            // later detaches the first four of them.
            OptixLaunchFinished += LaunchFinishedActions;
            OptixAccumDone += AccumDoneActions;
            SceneRtStarting += SceneRtStartingActions;
            SceneRtCompleted += SceneRtCompletedActions;
            WindowClosing += WindowClosingActions;

            // The timer is created stopped, so nothing renders until TimerEnabled is set to true.
            CreateTimer();
        }
        
        /// <summary>
        /// Create context from json string or file
        /// </summary>
        /// <param name="src"></param>
        public PyImageOptiX7(string str, int width, int height, uint[] devices, SceneSource src)
        {
            // Unlike the other constructor, sizes below one pixel are raised to one instead of
            // being rejected.
            if (width < minPixelSize) width = minPixelSize;
            if (height < minPixelSize) height = minPixelSize;

            // str is a file path for JsonFile and the JSON text itself for JsonString. Any other
            // SceneSource throws before a scene is created.
            switch (src)
            {
                case SceneSource.JsonFile:
                    Scene = SceneRaytracer7.CreateFromFile(str, width, height, ReadbackMode.RGBA8, devices);
                    break;

                case SceneSource.JsonString:
                    Scene = SceneRaytracer7.CreateFromStr(str, width, height, ReadbackMode.RGBA8, devices);
                    break;

                default:
                    throw new NotSupportedException("Sorce format not supported.");
            }

            // Adds only the variables, materials and background texture that the JSON did not
            // define; values from the JSON are kept.
            PredefineVariables();

            // The accumulation settings come from the loaded scene and replace the field defaults.
            _minAccumulationStep = Scene.MinAccumulationStep;
            _maxAccumulationFrames = Scene.MaxAccumulationFrames;

            OptixLaunchFinished += LaunchFinishedActions;
            OptixAccumDone += AccumDoneActions;
            SceneRtStarting += SceneRtStartingActions;
            SceneRtCompleted += SceneRtCompletedActions;
            WindowClosing += WindowClosingActions;

            CreateTimer();
        }

        /// <summary>
        /// Each default is set only if its key is missing, so running this again, or after a JSON
        /// load, keeps existing values. Every missing variable is tried and the results are
        /// combined, so one failing setter still lets the others run before the exception below.
        /// </summary>
        private void PredefineVariables()
        {
            // Starts true. Each "&=" leaves it true only if that setter reported success.
            bool done = true;
            if (!Scene.VarUInt2.ContainsKey("path_seg_range"))
            {
                // Sets two unsigned values, 2 and 6, under one name.
                done &= Scene.SetUInt("path_seg_range", 2u, 6u);
            }
            if (!Scene.VarFloat.ContainsKey("scene_epsilon"))
            {
                done &= Scene.SetFloat("scene_epsilon", 2e-3f);
            }
            if (!Scene.VarFloat.ContainsKey("marching_step"))
            {
                done &= Scene.SetFloat("marching_step", 5e-3f);
            }
            if (!Scene.VarFloat.ContainsKey("marching_step_eps"))
            {
                done &= Scene.SetFloat("marching_step_eps", 1e-4f);
            }
            if (!Scene.VarFloat.ContainsKey("tonemap_exposure"))
            {
                done &= Scene.SetFloat("tonemap_exposure", 1.0f);
            }
            if (!Scene.VarFloat.ContainsKey("tonemap_gamma"))
            {
                done &= Scene.SetFloat("tonemap_gamma", 1.0f);
            }
            if (!Scene.VarFloat.ContainsKey("denoiser_blend"))
            {
                done &= Scene.SetFloat("denoiser_blend", 0.0f);
            }
            if (!Scene.VarFloat3.ContainsKey("ambient_color"))
            {
                // 0.5 times (0.86, 0.89, 0.94) gives (0.43, 0.445, 0.47).
                done &= Scene.SetFloat("ambient_color", 0.5f * new Vector3(0.86f, 0.89f, 0.94f));
            }
            if (!Scene.VarFloat3.ContainsKey("bg_color"))
            {
                done &= Scene.SetFloat("bg_color", new Vector3(0.01f));
            }
            if (!Scene.VarFloat3.ContainsKey("bad_color"))
            {
                done &= Scene.SetFloat("bad_color", new Vector3(1.0f, 0.0f, 1.0f));
            }
            if (!Scene.VarFloat3.ContainsKey("levels_low_range"))
            {
                done &= Scene.SetFloat("levels_low_range", new Vector3(0.0f));
            }
            if (!Scene.VarFloat3.ContainsKey("levels_high_range"))
            {
                done &= Scene.SetFloat("levels_high_range", new Vector3(1.0f));
            }
            if (!Scene.VarInt.ContainsKey("denoiser_kind"))
            {
                done &= Scene.SetInt("denoiser_kind", 3);
            }
            // Checked after every variable setter has run; one false result ends construction or
            // loading here.
            if (!done)
            {
                throw new ApplicationException("Default variables not initialized");
            }

            // Three default materials, one for each closest-hit family: primitives, meshes and
            // curves. The geometry methods add "_pri", "_mesh" or "_curve" to the caller's
            // material name, so the name "diffuse" selects these three.
            if (!Scene.Materials.ContainsKey("diffuse_pri"))
            {
                // SetupMaterial returns null on failure. The seven trailing default arguments
                // leave its optional settings at their type defaults.
                if (Scene.SetupMaterial("diffuse_pri",
                    RadianceClosestHitProgram7.PriDiffuse,
                    ShadowClosestHitProgram7.PriDefault,
                    new Dictionary<string, uint> { { "flags", (uint)MaterialFlags.FLAG_DIFFUSE } },
                    default, default, default, default, default, default, default
                    ) == null)
                {
                    throw new ApplicationException("Default material not initialized");
                }
            }
            if (!Scene.Materials.ContainsKey("diffuse_mesh"))
            {
                if (Scene.SetupMaterial("diffuse_mesh",
                    RadianceClosestHitProgram7.MeshDiffuse,
                    ShadowClosestHitProgram7.MeshDefault,
                    new Dictionary<string, uint> { { "flags", (uint)MaterialFlags.FLAG_DIFFUSE } },
                    default, default, default, default, default, default, default
                    ) == null)
                {
                    throw new ApplicationException("Default mesh material not initialized");
                }
            }
            if (!Scene.Materials.ContainsKey("diffuse_curve"))
            {
                if (Scene.SetupMaterial("diffuse_curve",
                    RadianceClosestHitProgram7.CurveDiffuse,
                    ShadowClosestHitProgram7.CurveDefault,
                    new Dictionary<string, uint> { { "flags", (uint)MaterialFlags.FLAG_DIFFUSE } },
                    default, default, default, default, default, default, default
                    ) == null)
                {
                    throw new ApplicationException("Default bspline material not initialized");
                }
            }
            // Skipped if either background texture name already exists, such as one loaded from
            // JSON.
            if (!Scene.Textures.ContainsKey("bg_texture") && !Scene.Textures.ContainsKey("bg_texture8"))
            {
                // A 2×2 texture: four texels, all components zero.
                var data = new Vector4[4];
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = new Vector4(0.0f);
                }
                // The texture must be created and then bound as background. The || operator stops
                // at the first failure, so the binding is not tried when creation failed, and
                // either failure throws.
                if (!Scene.SetTexture("bg_texture", data, 2, 2,
                        TextureAddressMode.Mirror, TextureFilterMode.Trilinear) ||
                    !Scene.SetBackgroundTexture("bg_texture"))
                {
                    throw new ApplicationException("Background texture not initialized");
                }
            }
        }
        #endregion constructor, destructor
        #region PyImageOptiX_IOOhandling

        /// <summary>
        /// not actual for now;
        /// </summary>
        public void SetExceptionProgram(UInt32 rayType, String program)
        {
            // Always throws, because exception programs are fixed when the scene is built. Set
            // them through the constructor instead.
            throw new ApplicationException("Exception program has to be set before SceneRenderer is created");
        }

        public void SetMissProgram(UInt32 rayType, string program)
        {
            // Only ray type 0 can be changed; calls for any other ray type have no effect.
            if (rayType == 0u)
            {
                Scene.SetRadianceMissProgram(program);
            }
        }
        #endregion PyImageOptiX_IOOhandling
        #region PyImageOptiX_SceneHandling

        /// <summary>
        /// Replaced by the constructors and by both scene loaders. DestroyScene disposes the scene
        /// but keeps the reference.
        /// </summary>
        public SceneRaytracer7 Scene { get; private set; }

        /// <summary>
        /// Replaces the scene with one built from JSON text, keeping the size, devices and
        /// programs. Returns true on success. On any failure it builds an empty scene with defaults
        /// and returns false, throwing only if that empty scene cannot be built either.
        /// </summary>
        public bool LoadSceneStr(string json)
        {
            // Remembers whether rendering was on, so it can be restarted whichever way the load
            // ends.
            bool timer = _timer.Enabled;
            _timer.Stop();
            // _closeRequest ends the Timer_Tick loop after its current launch. The wait returns
            // when that tick sets _timerEvent, or after RtTimeout. The flag is then cleared so
            // later ticks run normally.
            _closeRequest = true;
            _timerEvent.WaitOne(RtTimeout);
            _closeRequest = false;

            int width = Scene.Width;
            int height = Scene.Height;
            // Read before Dispose so the empty replacement scene can be rebuilt with the same
            // programs and devices.
            var exceptions = Scene.ExceptionPrograms;
            var misses = Scene.MissPrograms;
            uint[] devices = Scene.GetDeviceList();

            Scene.Dispose();
            // The old overlay belonged to the disposed scene. Setting it to null makes
            // SetCoordinatesGeometry build a new one in the new scene.
            _coordinatesGeometry = null;

            try
            {
                // An exception anywhere in this block, including PredefineVariables or the overlay
                // setup, skips to the code after the catch, which builds an empty scene.
                Scene = SceneRaytracer7.CreateFromStr(json, width, height, ReadbackMode.RGBA8, devices);
                _minAccumulationStep = Scene.MinAccumulationStep;
                _maxAccumulationFrames = Scene.MaxAccumulationFrames;
                PredefineVariables();
                // Restores the overlay mode the caller had chosen before the reload.
                if (_coordinates != DralaRia.SharpOptiX.Py.Coordinates.Hidden)
                {
                    SetCoordinatesGeometry(_coordinates, _coordinatesGeomThickness);
                }
                // Rendering is restarted only if the timer was running when the load began.
                if (timer)
                {
                    _timer.Start();
                }
                return true;
            }
            catch
            {

            }
            // Builds an empty scene the same way as the first constructor, with the saved programs
            // and devices and log level 0.
            Scene = new SceneRaytracer7(MinAccumulationStep, MaxAccumulationFrames, exceptions, misses, ReadbackMode.RGBA8, devices,0);
            try
            {
                // As in the constructor, a failure here disposes the new scene and throws its
                // message, with any dispose message added on a new line.
                Scene.Resize(width, height);
                PredefineVariables();
            }
            catch (Exception e)
            {
                string message = e.Message;
                try
                {
                    Scene.Dispose();
                }
                catch (Exception d)
                {
                    message += Environment.NewLine + d.Message;
                }
                throw new ApplicationException(message);
            }

            if (_coordinates != DralaRia.SharpOptiX.Py.Coordinates.Hidden)
            {
                SetCoordinatesGeometry(_coordinates, _coordinatesGeomThickness);
            }
            if (timer)
            {
                _timer.Start();
            }
            // False tells the caller the JSON was not loaded, although a usable empty scene with
            // defaults is now in place.
            return false;
        }

        /// <summary>
        /// Same sequence as LoadSceneStr, but reads the JSON from a file: stop and wait, rebuild,
        /// refit the overlay, restart. The result and the empty-scene path are also the same.
        /// </summary>
        public bool LoadSceneFile(string fileName)
        {
            bool timer = _timer.Enabled;
            _timer.Stop();
            _closeRequest = true;
            _timerEvent.WaitOne(RtTimeout);
            _closeRequest = false;

            int width = Scene.Width;
            int height = Scene.Height;

            var exceptions = Scene.ExceptionPrograms;
            var misses = Scene.MissPrograms;
            uint[] devices = Scene.GetDeviceList();

            Scene.Dispose();
            // The overlay belonged to the disposed scene; null makes the next
            // SetCoordinatesGeometry rebuild it.
            _coordinatesGeometry = null;

            try
            {
                Scene = SceneRaytracer7.CreateFromFile(fileName, width, height, ReadbackMode.RGBA8, devices);
                _minAccumulationStep = Scene.MinAccumulationStep;
                _maxAccumulationFrames = Scene.MaxAccumulationFrames;
                PredefineVariables();
                if (_coordinates != DralaRia.SharpOptiX.Py.Coordinates.Hidden)
                {
                    SetCoordinatesGeometry(_coordinates, _coordinatesGeomThickness);
                }
                if (timer)
                {
                    _timer.Start();
                }
                return true;
            }
            catch
            {

            }
            // Empty scene built with the saved programs and devices and log level 0, as in
            // LoadSceneStr.
            Scene = new SceneRaytracer7(MinAccumulationStep, MaxAccumulationFrames, exceptions, misses, ReadbackMode.RGBA8, devices, 0);
            try
            {
                Scene.Resize(width, height);
                PredefineVariables();
            }
            catch (Exception e)
            {
                string message = e.Message;
                try
                {
                    Scene.Dispose();
                }
                catch (Exception d)
                {
                    message += Environment.NewLine + d.Message;
                }
                throw new ApplicationException(message);
            }
            
            if (_coordinates != DralaRia.SharpOptiX.Py.Coordinates.Hidden)
            {
                SetCoordinatesGeometry(_coordinates, _coordinatesGeomThickness);
            }
            if (timer)
            {
                _timer.Start();
            }
            return false;
        }

        /// <summary>
        /// Searches the installed GDI+ encoders in order by MIME type and returns the first match,
        /// or null, which both callers turn into an exception.
        /// </summary>
        private static Drawing.Imaging.ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            Drawing.Imaging.ImageCodecInfo[] encoders = Drawing.Imaging.ImageCodecInfo.GetImageEncoders();

            for (int j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }

            return null;
        }

        /// <summary>
        /// Saves the 8-bit image as BMP, PNG, GIF, TIFF or JPEG, chosen by the file extension,
        /// which is matched case-sensitively. Returns false for a blank name or an unknown
        /// extension, and throws when the TIFF or JPEG encoder is missing.
        /// </summary>
        public bool SaveImageToFile8bps(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            // Four bytes per pixel: a 640×480 image needs 1,228,800 bytes.
            byte[] bufRgb = new byte[4 * Scene.Width * Scene.Height];
            unsafe
            {
                // Pins the managed array so its address stays fixed for both the copy and the
                // Bitmap that uses it as pixel memory.
                fixed (byte* rgb = bufRgb)
                {
                    byte* dst = rgb;
                    // The callback copies only when the scene buffer has exactly the expected byte
                    // count. The result of GetBuffer is not checked, so after a mismatch the array
                    // keeps its zero bytes.
                    Scene.GetBuffer(delegate (IntPtr ptr, UInt32 size) {
                        if (bufRgb.Length == size)
                        {
                            byte* bgr = (byte*)ptr.ToPointer();
                            // For each pixel, bytes 0 and 2 swap places, byte 1 stays and byte 3
                            // becomes 255. A source pixel (10, 20, 30, x) becomes (30, 20, 10,
                            // 255).
                            for (long i = 0; i < bufRgb.Length; i += 4)
                            {
                                *(dst + i) = *(bgr + i + 2);
                                *(dst + i + 1) = *(bgr + i + 1);
                                *(dst + i + 2) = *(bgr + i);
                                *(dst + i + 3) = unchecked((byte)255);
                            }
                            return true;
                        }
                        return false;
                    });

                    using Drawing.Bitmap img = new Drawing.Bitmap(
                        Scene.Width, Scene.Height, 4 * Scene.Width,
                        System.Drawing.Imaging.PixelFormat.Format32bppPArgb,
                        new IntPtr(rgb));
                    // The Bitmap above uses the pinned array as its pixel memory, with a stride of
                    // 4 × width, so it is saved inside the fixed block. The extension tests are
                    // case-sensitive, so ".PNG" falls through to the final false.
                    if (fileName.EndsWith(".bmp"))
                    {
                        img.Save(fileName, System.Drawing.Imaging.ImageFormat.Bmp);
                    }
                    else if (fileName.EndsWith(".png"))
                    {
                        img.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    else if (fileName.EndsWith(".gif"))
                    {
                        img.Save(fileName, System.Drawing.Imaging.ImageFormat.Gif);
                    }
                    else if (fileName.EndsWith(".tif") || fileName.EndsWith(".tiff"))
                    {
                        var imageEncoder = GetEncoderInfo("image/tiff");
                        if (imageEncoder != null)
                        {
                            // A 24-bit colour depth leaves out the alpha byte. The compression
                            // parameter is passed as a fixed value.
                            var prms = new System.Drawing.Imaging.EncoderParameters(2);
                            prms.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                                System.Drawing.Imaging.Encoder.ColorDepth, (long)24);
                            prms.Param[1] = new System.Drawing.Imaging.EncoderParameter(
                                System.Drawing.Imaging.Encoder.Compression, (long)2);
                            img.Save(fileName, imageEncoder, prms);
                        }
                        else
                        {
                            throw new ApplicationException("Tiff encoder not available.");
                        }
                    }
                    else if (fileName.EndsWith(".jpg"))
                    {
                        var imageEncoder = GetEncoderInfo("image/jpeg");
                        if (imageEncoder != null)
                        {
                            // JPEG quality 90 on the 0–100 scale.
                            var prms = new System.Drawing.Imaging.EncoderParameters(1);
                            prms.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                                System.Drawing.Imaging.Encoder.Quality, (long)90);
                            img.Save(fileName, imageEncoder, prms);
                        }
                        else
                        {
                            throw new ApplicationException("Jpeg encoder not available.");
                        }
                    }
                    else
                    {
                        // An unknown extension writes nothing and returns false; the using
                        // declaration still disposes the bitmap.
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Saves 16 bits per channel. PNG goes through GDI+ from a BGRA16 readback, TIFF through
        /// ImageFileIO from an RGBA16 readback, and any other extension returns false. The
        /// callback's result is the method's result.
        /// </summary>
        public bool SaveImageToFile16bps(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            if (fileName.EndsWith(".png"))
            {
                return 
                    Scene.GetBuffer2(delegate (IntPtr ptr, UInt32 size) {
                        // size is in bytes. Shifting it right by one gives the number of 16-bit
                        // values: a 2×1 image has 16 bytes and 8 values, with alpha at indexes 3
                        // and 7.
                        long n = size >> 1;
                        unsafe 
                        {
                            ushort* bgr = (ushort*)ptr.ToPointer();
                            // Every fourth value, starting at index 3, is alpha. Each is set to
                            // 65535 so the saved image is fully opaque.
                            for (long i = 3; i < n; i += 4)
                            {
                                *(bgr + i) = unchecked((ushort)65535);
                            }
                        }
                        // The bitmap uses the readback memory directly, 8 bytes per pixel, and is
                        // saved and disposed before the callback returns.
                        Drawing.Bitmap img = new Drawing.Bitmap(
                            Scene.Width, Scene.Height, 8 * Scene.Width,
                            System.Drawing.Imaging.PixelFormat.Format64bppPArgb,
                            ptr);
                        img.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
                        img.Dispose();
                        return true;
                    }, ReadbackMode.BGRA16);
            }
            else if (fileName.EndsWith(".tif") || fileName.EndsWith(".tiff"))
            {
                return
                    Scene.GetBuffer2(delegate (IntPtr ptr, UInt32 size) {
                        long n = size >> 1;
                        unsafe
                        {
                            ushort* bgr = (ushort*)ptr.ToPointer();
                            for (long i = 3; i < n; i += 4)
                            {
                                *(bgr + i) = unchecked((ushort)65535);
                            }
                        }
                        // Passed to the writer together with a bit depth of 16, 96 dpi, and a
                        // software string that ends with the release tag.
                        const ushort Srgb = 4;
                        return ImageFileIO.WriteImage(fileName, ptr, Scene.Width, Scene.Height, Srgb, 16, 96f, "Sample Lab PlotOptiX " + _releaseTag);
                    }, ReadbackMode.RGBA16);
            }
            return false;
        }

        /// <summary>
        /// Writes TIFF only, and only for the ".tif" spelling. The float channels come from an
        /// RGBA32 readback, with alpha forced to 1.
        /// </summary>
        public bool SaveImageToFile32bps(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            if (fileName.EndsWith(".tif"))
            {
                return Scene.GetBuffer2(delegate (IntPtr ptr, UInt32 size)
                {
                    // Byte count to float count: the size divided by 4.
                    long n = size >> 2;
                    unsafe
                    {
                        float* bgr = (float*)ptr.ToPointer();
                        for (long i = 3; i < n; i += 4)
                        {
                            *(bgr + i) = 1.0f;
                        }
                    }
                    const ushort Srgb = 4;
                    return ImageFileIO.WriteImage(fileName, ptr, Scene.Width, Scene.Height, Srgb, 32, 96f,
                        "Sample Lab PlotOptiX " + _releaseTag);
                }, ReadbackMode.RGBA32);
            }
            return false;
        }

        /// <summary>
        /// Copies the current image, in the requested readback mode, into caller memory. With
        /// skipAlpha the caller's buffer holds three channels and must be exactly three quarters of
        /// the readback size. Otherwise the two sizes must match, and alpha is made opaque after
        /// the copy. Returns false on a size mismatch, an unsupported mode or a failed readback.
        /// </summary>
        public bool GetImageData(IntPtr bufferPtr, Int32 bufferSize, ReadbackMode mode, bool skipAlpha)
        {
            if (!Scene.GetBuffer2(delegate (IntPtr ptr, UInt32 size) {
                //external 4-channel buffer; alpha is written in any case by different APIs
                if (skipAlpha)
                {
                    // Example: an 8-bit 2×2 readback is 16 bytes, so the caller's buffer must be
                    // exactly 12 bytes (integer division).
                    if (bufferSize != (3 * size / 4))
                    {
                        return false;
                    }
                    unsafe
                    {
                        switch (mode) {
                        case ReadbackMode.RGBA8:
                        case ReadbackMode.BGRA8:
                            byte* src = (byte*)ptr.ToPointer();
                            byte* dst = (byte*)bufferPtr.ToPointer();
                            long j = 0;
                            // Reads the source in steps of four and writes the destination in
                            // steps of three, dropping every fourth element, which is alpha.
                            for (long i = 0; i < size; i += 4, j += 3)
                            {
                                *(dst + j) = *(src + i);
                                *(dst + j + 1) = *(src + i + 1);
                                *(dst + j + 2) = *(src + i + 2);
                            }
                            break;
                        case ReadbackMode.RGBA16:
                        case ReadbackMode.BGRA16:
                            // The 16-bit and 32-bit loops count elements, not bytes: size >> 1
                            // values of 16 bits, size >> 2 floats.
                            long n = size >> 1;
                            ushort* src2 = (ushort*)ptr.ToPointer();
                            ushort* dst2 = (ushort*)bufferPtr.ToPointer();
                            long k = 0;
                            for (long i = 0; i < n; i += 4, k += 3)
                            {
                                *(dst2 + k) = *(src2 + i);
                                *(dst2 + k + 1) = *(src2 + i + 1);
                                *(dst2 + k + 2) = *(src2 + i + 2);
                            }
                            break;
                        case ReadbackMode.RGBA32:
                        case ReadbackMode.BGRA32:
                            long m = size >> 2;
                            float* src3 = (float*)ptr.ToPointer();
                            float* dst3 = (float*)bufferPtr.ToPointer();
                            long s = 0;
                            for (long i = 0; i < m; i += 4, s += 3)
                            {
                                *(dst3 + s) = *(src3 + i);
                                *(dst3 + s + 1) = *(src3 + i + 1);
                                *(dst3 + s + 2) = *(src3 + i + 2);
                            }
                            break;
                        default:
                            return false;
                        }
                    }
                }
                else
                {
                    if (size != bufferSize)
                    {
                        return false;
                    }
                    // Sizes match, so the whole buffer is copied at once, alpha included; alpha is
                    // overwritten after the readback returns.
                    OS.MemCpy(bufferPtr, ptr, bufferSize);
                }
                return true; 
            }, mode))
            {
                return false;
            }

            //expected to be out of loop
            if (!skipAlpha)
            {
                // Runs on the caller's buffer after GetBuffer2 has returned, so bufferSize sets
                // the element counts here.
                unsafe
                {
                    switch (mode)
                    {
                    case ReadbackMode.RGBA8:
                    case ReadbackMode.BGRA8:
                        byte* aptr = (byte*)bufferPtr.ToPointer();
                        // Bytes 3, 7, 11 and so on are alpha and are set to 255.
                        for (long i = 3; i < bufferSize; i += 4)
                        {
                            *(aptr + i) = unchecked((byte)255);
                        }
                        break;
                    case ReadbackMode.RGBA16:
                    case ReadbackMode.BGRA16:
                        long n = bufferSize >> 1;
                        ushort* aptr2 = (ushort*)bufferPtr.ToPointer();
                        for (long i = 3; i < n; i += 4)
                        {
                            *(aptr2 + i) = unchecked((ushort)65535);
                        }
                        break;
                    case ReadbackMode.RGBA32:
                    case ReadbackMode.BGRA32:
                        long m = bufferSize >> 2;
                        float* aptr3 = (float*)bufferPtr.ToPointer();
                        for (long i = 3; i < m; i += 4)
                        {
                            *(aptr3 + i) = 1.0f;
                        }
                        break;
                    default:
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Stops rendering and frees the scene while holding the lock the frame handlers use, so no
        /// start or completion handler can run halfway through teardown. The timer, pause and
        /// task-token steps come first so that nothing new is queued while the closing handlers
        /// run.
        /// </summary>
        public void DestroyScene()
        {
            lock (_rtSyncPadlock)
            {
                _timer.Enabled = false;
                // Detaching Timer_Tick as well as disabling the timer keeps a tick that is already
                // scheduled from starting a new loop.
                _timer.Elapsed -= Timer_Tick;
                IsPaused = true;
                // Clearing the native delegate stops the launch-finished handler from calling back
                // into the host after teardown.
                LaunchFinishedCallback = null;
                // Cancels the token that every queued continuation carries, so waiting compute and
                // upload steps do not start.
                _rtSyncedCts.Cancel();

                // Raises WindowClosing. Its handler calls the host's closing callback and detaches
                // the four frame handlers.
                OnWindowClosing(new EventArgs());
                if (Scene != null)
                {
                    Scene.Dispose();
                }

                _closeRequest = false;
            }
        }

        /// <summary>
        /// Points the camera at the centre of geom, or of all geometry not named "sys_" when geom
        /// is null, and moves the eye to a distance at which the bounding-box diagonal fills the
        /// field of view. The viewing direction stays the same.
        /// </summary>
        public void FitCamera(Camera7 cam, Geometry7 geom, float scale)
        {
            Vector3 min;
            Vector3 max;
            if (geom == null)
            {
                // Counts the objects that contribute, so a scene with none uses the cube from -1
                // to 1.
                int n = 0;
                min = new Vector3(float.MaxValue);
                max = new Vector3(float.MinValue);
                foreach (var item in Scene.GeometryObjects.Values)
                {
                    // Names starting with "sys_", such as the coordinate overlay, are skipped so
                    // the overlay does not enlarge the fit.
                    if (!item.Name.StartsWith("sys_"))
                    {
                        min = Vector3.Min(min, item.Min);
                        max = Vector3.Max(max, item.Max);
                        ++n;
                    }
                }
                if (n == 0)
                {
                    min = new Vector3(-1);
                    max = new Vector3(1);
                }
            }
            else
            {
                min = geom.Min;
                max = geom.Max;
            }

            // Example: bounds -1..1 give centre 0 and diagonal √12 ≈ 3.46. A FoV of 60 gives tan
            // 30° ≈ 0.577, so with scale 1 the distance is 3.46 / 1.155 ≈ 3.0.
            Vector3 t = 0.5f * (min + max);
            double d = scale * (max - min).Length() /
                (2 * Math.Tan(Math.PI * cam.FoV / 360.0));
            // Puts the eye on the line from the target through the old eye, at distance d from the
            // target.
            Vector3 e = t - (float)d * Vector3.Normalize(t - cam.Eye);

            // Sets the target first, then the eye, both through the scene so the change reaches
            // rendering.
            Scene.SetCameraTarget(cam, t);
            Scene.SetCameraEye(cam, e);
        }

        /// <summary>
        /// Places light "name" around the camera target. It starts from the eye offset, turns it
        /// horizontalRot radians toward the camera's side, then verticalRot radians toward its up,
        /// and scales the distance by distScale. A parallelogram light also gets its edges re-aimed
        /// and recentred.
        /// </summary>
        public void FitLight(string name, Camera7 cam,
            float horizontalRot, float verticalRot, float distScale)
        {
            LightDefinition lig = Scene.Lights[name];
            // c is the offset from target to eye and r its length. r scales the up and side
            // vectors too, so both turns keep the same radius.
            var c = cam.Eye - cam.Target;
            float r = c.Length();
            var u = Vector3.Normalize(cam.Up);
            var vUp = r * u;
            var vRight = Vector3.Normalize(Vector3.Cross(-c, cam.Up));
            var vSide = r * vRight;
            // With horizontalRot 0 this point is the eye itself. With π/2 it is target + vSide: a
            // quarter turn to the side at the same distance.
            var cd = cam.Target + (float)Math.Sin(horizontalRot) * vSide + (float)Math.Cos(horizontalRot) * c;
            c = cd - cam.Target;
            // Same mix, using vUp and the already-turned offset. A verticalRot of π/2 puts the
            // point straight above the target at distance r.
            var cdd = cam.Target + (float)Math.Sin(verticalRot) * vUp + (float)Math.Cos(verticalRot) * c;
            // Example: r = 5 and distScale = 2 put the light 10 units from the target in the
            // turned direction.
            var ld = cam.Target + distScale * r * Vector3.Normalize(cdd - cam.Target);
            lig.Position = ld;
            if (lig.Type == LightType.Parallelogram)
            {
                // Two quaternions repeat the same turns: about camera up by horizontalRot, then
                // about the turned side axis by -verticalRot.
                var qUp = System.Numerics.Quaternion.CreateFromAxisAngle(Vector3.Normalize(cam.Up), horizontalRot);
                var qRight = System.Numerics.Quaternion.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(cam.Target - cd, cam.Up)), -verticalRot);
                // U is rebuilt along camera up and V along camera side, each keeping its old
                // length, and both are then turned. The light's old edge directions are discarded.
                var v = lig.U.Length() * u;
                lig.U = Vector3.Transform(Vector3.Transform(v, qUp), qRight);
                v = lig.V.Length() * vRight;
                lig.V = Vector3.Transform(Vector3.Transform(v, qUp), qRight);
                // Moves the corner back by half of U + V so the parallelogram is centred on the
                // computed position.
                lig.Position = lig.Position - 0.5f * (lig.U + lig.V);
            }

            // The light is written back and the light data rebuilt; both steps are needed for the
            // change to show in rendering.
            Scene.SetLight(name, lig);
            Scene.SetupLights();
        }
        #endregion PyImageOptiX_SceneHandling
        #region PyImageOptiX_ContextSetup
        /// <summary>
        /// Read-only in practice: the setter throws, because size changes must go through Resize,
        /// which also returns the new buffer pointers.
        /// </summary>
        public UInt32? RtPixelWidth
        {
            get => (uint)Scene.Width;

            set => throw new ApplicationException("Use Resize(), external buffer is required.");
        }

        public UInt32? RtPixelHeight
        {
            get => (uint)Scene.Height;

            set => throw new ApplicationException("Use Resize(), external buffer is required.");
        }

        public void SetRtPixelSize(UInt32? width, UInt32? height)
        {
            throw new ApplicationException("Use Resize(), external buffer is required.");
        }

        public void SetRtPixelSize(RtPixelSize size)
        {
            throw new ApplicationException("Use Resize(), external buffer is required.");
        }

        /// <summary>
        /// Resizes only when the scene is not yet initialized or the size differs, then returns the
        /// six output buffer addresses and byte sizes. SceneResized is raised only when a resize
        /// happened, and the result is that of GetBuffers.
        /// </summary>
        public bool Resize(int width, int height,
            out long imgAddr, out uint imgSize, out long rawAddr, out uint rawSize,
            out long hitAddr, out uint hitSize, out long geoAddr, out uint geoSize,
            out long albedoAddr, out uint albedoSize, out long normalAddr, out uint normalSize)
        {
            bool res;
            if (!Scene.IsInitialized || width != Scene.Width || height != Scene.Height)
            {
                Scene.Resize(width, height);
                res = GetBuffers(out imgAddr, out imgSize, out rawAddr, out rawSize,
                    out hitAddr, out hitSize, out geoAddr, out geoSize, 
                    out albedoAddr, out albedoSize, out normalAddr, out normalSize);
                OnSceneResized(new EventArgs());
            }
            else 
            {
                res = GetBuffers(out imgAddr, out imgSize, out rawAddr, out rawSize,
                   out hitAddr, out hitSize, out geoAddr, out geoSize, 
                   out albedoAddr, out albedoSize, out normalAddr, out normalSize);
            }
            return res;
        }

        /// <summary>
        /// Feed python wrapper with GPU-accessible output buffers.
        /// </summary>
        public bool GetBuffers(
            out long imgAddr, out uint imgSize, out long rawAddr, out uint rawSize,
            out long hitAddr, out uint hitSize, out long geoAddr, out uint geoSize,
            out long albedoAddr, out uint albedoSize, out long normalAddr, out uint normalSize)
        {
            // Starts true and ANDs in each buffer query, so one failure gives false while the
            // remaining out values are still filled.
            bool res = true;

            if (Scene.IsInitialized)
            {
                res &= Scene.GetBufferPtr(out imgAddr, out imgSize);

                res &= Scene.GetRawOutputBufferPtr(out rawAddr, out rawSize);

                res &= Scene.GetHitPosBufferPtr(out hitAddr, out hitSize);
                
                res &= Scene.GetGeoIdBufferPtr(out geoAddr, out geoSize);

                res &= Scene.GetAlbedoBufferPtr(out albedoAddr, out albedoSize);

                res &= Scene.GetNormalBufferPtr(out normalAddr, out normalSize);
            } 
            else
            {
                // Before initialization every address and size is zero and the result is false.
                imgAddr = 0;
                imgSize = 0;
                rawAddr = 0;
                rawSize = 0;
                hitAddr = 0;
                hitSize = 0;
                geoAddr = 0;
                geoSize = 0;
                albedoAddr = 0;
                albedoSize = 0;
                normalAddr = 0;
                normalSize = 0;
                res = false;
            }
            
            return res;
        }
        #endregion PyImageOptiX_ContextSetup
        #region PyImageOptiX_EventHandlers

        public event EventHandler SceneInitialize;

        protected virtual void OnSceneInitialize(EventArgs e)
        {
            SceneInitialize?.Invoke(this, e);
        }

        public event EventHandler WindowClosing;

        protected virtual void OnWindowClosing(EventArgs e)
        {
            WindowClosing?.Invoke(this, e);
        }

        public event EventHandler SceneResized;

        protected virtual void OnSceneResized(EventArgs e)
        {
            SceneResized?.Invoke(this, e);
        }

        /// <summary>
        /// Native callbacks set by the Register…Callback methods from function pointers. Each is
        /// null until registered, which the ?.Invoke calls allow for.
        /// </summary>
        private VoidRetParamNoneCallbackDelegate WindowClosingCallback;
        
        /// <summary>
        /// The delegate wraps the raw function pointer, so the native function must stay valid for
        /// as long as it can be called.
        /// </summary>
        public void RegisterWindowClosingCallback(IntPtr ptr)
        {
            WindowClosingCallback = Marshal.GetDelegateForFunctionPointer<VoidRetParamNoneCallbackDelegate>(ptr);
        }

        /// <summary>
        /// Runs once when DestroyScene raises WindowClosing. It calls the host and then detaches
        /// the four frame handlers, so later launches raise no host callbacks.
        /// </summary>
        protected void WindowClosingActions(Object sender, EventArgs e)
        {
            WindowClosingCallback?.Invoke();
            OptixLaunchFinished -= LaunchFinishedActions;
            OptixAccumDone -= AccumDoneActions;
            SceneRtStarting -= SceneRtStartingActions;
            SceneRtCompleted -= SceneRtCompletedActions;
        }

        public event EventHandler SceneRtStarting;

        protected virtual void OnSceneRtStarting(EventArgs e)
        {
            SceneRtStarting?.Invoke(this, e);
        }

        // launch and compute on gpu is launched in separate task to allow internal callbacks to use rt scene
        public event RtFinishedHandler SceneRtCompleted;
        protected virtual void OnSceneRtCompleted(RTResultEventArgs e)
        {
            SceneRtCompleted?.Invoke(this, e);
        }

        public event RtFinishedHandler OptixLaunchFinished;
        protected virtual void OnOptixLaunchFinished(RTResultEventArgs e)
        {
            OptixLaunchFinished?.Invoke(this, e);
        }

        private VoidRetParamIntCallbackDelegate LaunchFinishedCallback;
        
        public void RegisterLaunchFinishedCallback(IntPtr ptr)
        {
            LaunchFinishedCallback = Marshal.GetDelegateForFunctionPointer<VoidRetParamIntCallbackDelegate>(ptr);
        }

        /// <summary>
        /// Passes the launch result to the host, cast to int, only when none of the RT_ERROR_MASK
        /// bits are set.
        /// </summary>
        protected void LaunchFinishedActions(Object sender, RTResultEventArgs e)
        {
            if ((e.Result & RTresult.RT_ERROR_MASK) == 0)
            {
                LaunchFinishedCallback?.Invoke((int)e.Result);
            }
        }

        public event RtFinishedHandler OptixAccumDone;
        protected virtual void OnOptixAccumDone(RTResultEventArgs e)
        {
            OptixAccumDone?.Invoke(this, e);
        }

        private VoidRetParamNoneCallbackDelegate AccumDoneCallback;

        public void RegisterAccumDoneCallback(IntPtr ptr)
        {
            AccumDoneCallback = Marshal.GetDelegateForFunctionPointer<VoidRetParamNoneCallbackDelegate>(ptr);
        }

        /// <summary>
        /// Calls the host's no-argument callback only when the result has none of the RT_ERROR_MASK
        /// bits set.
        /// </summary>
        protected void AccumDoneActions(Object sender, RTResultEventArgs e)
        {
            if ((e.Result & RTresult.RT_ERROR_MASK) == 0)
            {
                AccumDoneCallback?.Invoke();
            }
        }
        #endregion PyImageOptiX_EventHandlers
        #region PyImageOptiX_ContextLaunch

        /// <summary>
        /// True from when SceneRtStartingActions queues a compute step until the upload
        /// continuation clears it. While it is true, no new compute step is queued.
        /// </summary>
        public bool IsUpdating { get; private set; }

        /// <summary>
        /// Frame count recorded at the previous start event. Its difference from FramesRendered is
        /// the frame count passed to the compute callback.
        /// </summary>
        public int NFrames { get; private set; }

        bool _isPaused;

        public bool IsPaused
        {
            get => _isPaused;
            set
            {
                // Changed under the lock. Going from paused to running clears the accumulation, so
                // the resumed image does not blend in frames from before the pause.
                lock (_rtSyncPadlock)
                {
                    if (_isPaused && !value)
                    {
                        Scene.ClearAccumulation();
                    }
                    _isPaused = value;
                }
            }
        }

        private VoidRetParamNoneCallbackDelegate SceneRtStartingCallback;

        public void RegisterSceneRtStartingCallback(IntPtr ptr)
        {
            SceneRtStartingCallback = Marshal.GetDelegateForFunctionPointer<VoidRetParamNoneCallbackDelegate>(ptr);
        }

        private VoidRetParamIntCallbackDelegate StartSceneComputeCallback;


        /// <summary>
        /// The callback receives how many frames were rendered since the previous compute request.
        /// </summary>
        public void RegisterStartSceneComputeCallback(IntPtr ptr)
        {
            StartSceneComputeCallback = Marshal.GetDelegateForFunctionPointer<VoidRetParamIntCallbackDelegate>(ptr);
        }

        /// <summary>
        /// Runs at the start of each launch in the timer loop. It calls the host's starting
        /// callback, then, under the lock, queues one compute step only if no update is pending,
        /// the scene is not disposed, new frames were rendered and rendering is not paused.
        /// </summary>
        protected void SceneRtStartingActions(Object sender, EventArgs e)
        {
            SceneRtStartingCallback?.Invoke();

            int dframe;
            lock (_rtSyncPadlock)
            {
                if (IsUpdating || Scene.IsDisposed)
                {
                    return;
                }
                else
                {
                    // Example: FramesRendered 10 and NFrames 7 give dframe 3. NFrames becomes 10
                    // even when the checks below return early.
                    dframe = FramesRendered - NFrames;
                    NFrames = FramesRendered;
                    // No new frames since the last start means there is nothing new to compute.
                    if (dframe < 1)
                    {
                        return;
                    }
                    if (IsPaused) //since the previous update launch
                    {
                        return;
                    }

                    // Set before queueing, so a second start event cannot queue another compute
                    // before this one has been uploaded.
                    IsUpdating = true;
                    // Chains onto the previous task, so compute and upload steps run one at a time
                    // in order, never side by side. The WorldUpdated result tells the upload step
                    // that there is new data.
                    _rtSyncedTask = _rtSyncedTask.ContinueWith(t => //update to data synced
                    {
                        //always a thread from a pool;
                        StartSceneComputeCallback?.Invoke(dframe);
                        //no exception
                        return RecomputeState.WorldUpdated;
                    }, _rtSyncedCts.Token);
                }
            }
        }

        private VoidRetParamIntCallbackDelegate SceneRtCompletedCallback;

        public void RegisterSceneRtCompletedCallback(IntPtr ptr)
        {
            SceneRtCompletedCallback = Marshal.GetDelegateForFunctionPointer<VoidRetParamIntCallbackDelegate>(ptr);
        }

        /// <summary>
        /// Runs after each launch. When a compute step is pending and accumulation is done, it
        /// queues the upload step after it and waits up to ComputeAndUploadTimeout. A timeout
        /// throws TimeoutException, which Timer_Tick reports as a callback timeout.
        /// </summary>
        protected void SceneRtCompletedActions(Object sender, RTResultEventArgs e)
        {
            Task<RecomputeState> wait;
            lock (_rtSyncPadlock)
            {
                // Only RT_ACCUM_DONE completes an update, so the host applies new data only
                // between finished accumulations.
                if (!IsUpdating || (e.Result != RTresult.RT_ACCUM_DONE)
                    || Scene.IsDisposed)
                {
                    return;
                }
                else
                {
                    // Stored both as the new chain head and as the task to wait for. The host's
                    // completion callback runs only if the previous step reported WorldUpdated.
                    // IsUpdating is cleared either way, so the next start event can queue a new
                    // compute step.
                    _rtSyncedTask = wait = _rtSyncedTask.ContinueWith(t => //update to data synced
                    {
                        if (t.Result == RecomputeState.WorldUpdated)
                        {
                            SceneRtCompletedCallback?.Invoke((int)e.Result);
                        }
                        IsUpdating = false;
                        return RecomputeState.UploadDone;
                    }, _rtSyncedCts.Token);
                }
            }
            try
            {
                // Wait throws AggregateException if the chain faulted or was cancelled. The
                // TimeoutException thrown here is not caught by this method and reaches the
                // caller.
                if (ComputeAndUploadTimeout > 0 && wait.Wait(ComputeAndUploadTimeout) == false)
                {
                    throw new TimeoutException("Scene computation or upload to GPU takes too long.");
                }
            }
            catch (AggregateException e2)
            {
                foreach (var innerE in e2.InnerExceptions)
                {
                    // Cancellations from DestroyScene are expected and not printed. Other inner
                    // exceptions are written to the console, and the method then returns normally.
                    if (innerE.GetType() != typeof(TaskCanceledException))
                    {
                        Console.WriteLine("Compute/upload thread exception: {0}: {1}",innerE.GetType().Name, innerE.Message);
                    }
                }
            }
        }
        #endregion PyImageOptiX_ContextLaunch
        #region PyImageOptiX_Encoder

        public Encoder7 Encoder { get; private set; }

        /// <summary>
        /// Creates the encoder only once; later calls keep the existing encoder and ignore their
        /// arguments. The buffer format and trailing settings are fixed here.
        /// </summary>
        public void EncoderCreate(int fps, int bitRate, int idrRate, NvEncCodec codec, NvEncProfile profile, NvEncPreset preset)
        {
            if (Encoder == null)
            {
                Encoder = new Encoder7(this, fps, bitRate, idrRate, codec, profile, preset, NvEncBufferFormat.ARGB10, false, 500); //ARGB10 - because of the frame buffer content
            }
        }

        public void EncoderStart(String outputName, UInt32 nFrames)
        {
            // The extension check is case-sensitive and comes before the encoder check. With a
            // valid name but no encoder, the call does nothing.
            if (!outputName.EndsWith(".mp4"))
            {
                throw new ApplicationException("Python interface accepts MP4 output format only.");
            }
            Encoder?.Start(outputName, nFrames);
        }

        public void EncoderStop()
        {
            Encoder?.Stop();
        }
        #endregion PyImageOptiX_Encoder
        #region PyImageOptiX_InteractiveOptions

        public int MinAccumulationStep
        {
            get => _minAccumulationStep;
            set
            {
                // Zero or negative values become 1. The value is passed to the scene if it exists;
                // MaxAccumulationFrames is not re-clamped.
                _minAccumulationStep = Math.Max(1, value);
                if (Scene != null)
                {
                    Scene.MinAccumulationStep = _minAccumulationStep;
                }
            }
        }

        public int MaxAccumulationFrames
        {
            get => _maxAccumulationFrames;
            set
            {
                // Never below the current minimum step: with a minimum of 4, setting 2 stores 4.
                _maxAccumulationFrames = Math.Max(_minAccumulationStep, value);
                if (Scene != null)
                {
                    Scene.MaxAccumulationFrames = _maxAccumulationFrames;
                }
            }
        }

        public float CurrentNoiseLevel
        {
            get
            {
                // -1 tells the caller that no scene exists.
                if (Scene == null)
                {
                    return -1.0f;
                }
                else
                {                    
                    return Scene.CurrentNoiseLevel;
                }
            }
        }

        /// <summary>
        /// Timer_Tick adds one for each launch that returns success or accumulation done.
        /// </summary>
        public int FramesRendered { get; protected set; }

        public int FramesLost { get; protected set; }

        /// <summary>
        /// One second divided by the last launch time: a 40 ms frame gives 25.
        /// </summary>
        public double MaxFps { get; protected set; } = 0.0f;

        /// <summary>
        /// Asks the frame loop to stop, waits up to RtTimeout for it to end, then destroys the
        /// scene. A timeout is only logged and teardown continues anyway.
        /// </summary>
        public void CloseRequest()
        {
            _closeRequest = true;
            if (!_timerEvent.WaitOne(RtTimeout))
            {
                Console.WriteLine("Timeout while destroying scene.");
            }
            DestroyScene();
        }
        #endregion PyImageOptiX_InteractiveOptions
        #region RayTracing

        /// <summary>
        /// Timer is multithreaded and event-driven;
        /// Each tick event handler should be finished before the next tick
        /// </summary>
        private volatile bool _closeRequest;

        /// <summary>
        /// Milliseconds of the last launch, measured from just after the start event until the
        /// finally block in Timer_Tick.
        /// </summary>
        protected double _frameTime;

        /// <summary>
        /// Made by CreateTimer. With no synchronizing object, Elapsed runs Timer_Tick on a
        /// thread-pool thread.
        /// </summary>
        private System.Timers.Timer _timer;

        /// <summary>
        /// Set while a tick's frame loop runs; a tick that arrives meanwhile returns at once.
        /// </summary>
        private bool _frameRtRunning;

        /// <summary>
        /// One tick can launch several frames. An RT_SUCCESS launch, meaning accumulation is still
        /// running, goes straight on to the next launch. Accumulation done, no updates, errors,
        /// exceptions or a failed completion step end the loop until the next tick. _closeRequest
        /// also stops it between launches.
        /// </summary>
        async void Timer_Tick(Object source, ElapsedEventArgs e)
        {
            if (_frameRtRunning)
            {
                return;
            }
            _frameRtRunning = true;
            // Reset so that the scene loaders and CloseRequest wait until this loop has ended.
            _timerEvent.Reset();

            bool loopRunning = true;
            while (loopRunning && !_closeRequest)
            {
                // This default stays if the launch task throws, so the completion handler still
                // receives a result.
                RTresult launchResult = RTresult.RT_ERROR_UNKNOWN;
                // Raised on the timer thread before the launch; its handler may queue a compute
                // step for the host.
                OnSceneRtStarting(e);

                _stopwatch.Restart();
                try
                {
                    // The launch and its result events run on a pool thread, so the wait below can
                    // time out on its own.
                    Task<RTresult> rtTask = Task.Run(() =>
                    {
                        RTresult res = Scene.Launch();
                        var rtRes = new RTResultEventArgs(res);
                        OnOptixLaunchFinished(rtRes);
                        if (res == RTresult.RT_ACCUM_DONE)
                        {
                            OnOptixAccumDone(rtRes);
                        }
                        return res;
                    });
                    // Whichever task finishes first wins. A launch longer than RtTimeout (two
                    // minutes by default) is reported as timed out and the timer is switched off;
                    // the launch task itself is not stopped.
                    if (await Task.WhenAny(rtTask, Task.Delay(RtTimeout)) == rtTask)
                    {
                        launchResult = rtTask.Result;
                    }
                    else
                    {
                        Console.WriteLine("RT launch timed out.");
                        launchResult = RTresult.RT_LAUNCH_TIMEOUT;
                        TimerEnabled = false;
                    }

                    // RT_SUCCESS means accumulation is not finished. continue still runs the
                    // finally block below before the loop condition is tested again.
                    if (launchResult == RTresult.RT_SUCCESS)
                    {
                        //if accumulation in process;
                        FramesRendered++; //for statistics
                        _frameErrorMsg = "no rt errors";
                        continue;
                    }
                    else if (launchResult == RTresult.RT_ACCUM_DONE)
                    {
                        FramesRendered++; //one more successfull rt launch
                        _frameErrorMsg = "no rt errors";
                    }
                    else if (launchResult == RTresult.RT_NO_UPDATES)
                    {
                        _frameErrorMsg = "no rt updates";
                    }
                    else
                    {
                        // ToString gives the enum member's name, for example RT_LAUNCH_TIMEOUT
                        // after a timed-out launch.
                        _frameErrorMsg = launchResult.ToString();
                    }
                    loopRunning = false;
                }
                catch (Exception err)
                {
                    // An exception from the launch arrives here through Result; its message is
                    // kept and the loop is marked to stop.
                    _frameErrorMsg = err.Message; //last in queue
                    loopRunning = false;
                }
                finally
                {
                    // Runs on every pass, including the continue path, so timing and completion
                    // handling happen once per launch.
                    _stopwatch.Stop();
                    _frameTime = _stopwatch.Elapsed.TotalMilliseconds;
                    // A zero frame time would divide by zero, so it gives 0 instead.
                    MaxFps = _frameTime > 0.0 ? 1000.0 / _frameTime : 0.0;
                    // The completion event runs on a pool thread. If it succeeds, the scene's
                    // accumulation state decides whether the loop goes on.
                    RTresult syncResult = await Task.Run(() => {
                        try
                        {
                            OnSceneRtCompleted(new RTResultEventArgs(launchResult));
                            // This replaces the loopRunning value set in the try block. After
                            // RT_SUCCESS the loop stops once accumulation is done, and after
                            // another result it can keep going while accumulation is not done.
                            loopRunning = !Scene.IsAccumulationDone;
                            return RTresult.RT_SUCCESS;
                        }
                        catch (TimeoutException)
                        {
                            // Comes from SceneRtCompletedActions when the compute and upload steps
                            // took longer than ComputeAndUploadTimeout.
                            return RTresult.RT_CALLBACK_TIMEOUT;
                        }
                        catch
                        {
                            return RTresult.RT_ERROR_UNKNOWN;
                        }
                    });
                    if (syncResult != RTresult.RT_SUCCESS)
                    {
                        // Added to the launch status text; a failed completion step always ends
                        // the loop.
                        _frameErrorMsg = _frameErrorMsg + " compute/upload: " + syncResult.ToString();
                        loopRunning = false;
                    }
                }
            }
            // Signals any waiting loader or CloseRequest first, then lets the next tick start a
            // new loop.
            _timerEvent.Set();
            _frameRtRunning = false;
        }

        #endregion RayTracing
        #region Geometry

        /// <summary>
        /// Throws ArgumentException for an unknown name instead of returning null, so the callers
        /// below use the result directly.
        /// </summary>
        public Geometry7 GetGeometry(string name)
        {
            Geometry7 geom;
            if (Scene.GeometryObjects.TryGetValue(name, out geom))
            {
                return geom;
            }
            else
            {
                throw new ArgumentException($"Geometry instance {name} does not exist.");
            }
        }

        /// <summary>
        /// Feeds new data for existing primitives from caller pointers, each on the host or the GPU
        /// according to its flag, without resizing anything. nPrimitives must equal the current
        /// size. A mismatch, an unsupported type or a failed update returns 0; on success the
        /// geometry is returned as UInt32.
        /// </summary>
        public unsafe UInt32 UpdateGeometryRawData(String name, int nPrimitives,
            IntPtr pos, bool isPosGpu,
            IntPtr c, bool isCGpu,
            IntPtr r, bool isRGpu,
            IntPtr u, bool isUGpu,
            IntPtr v, bool isVGpu,
            IntPtr w, bool isWGpu
            )
        {
            Geometry7 geom = GetGeometry(name);

            if (nPrimitives != geom.Size)
            {
                return 0;
            }

            // Two sets of lists: per-primitive buffers updated with nPrimitives elements, and
            // buffers shared by all primitives updated with a count of 1.
            List<IntPtr> ptrs = new List<IntPtr>();
            List<Buffers> buffers = new List<Buffers>();
            List<bool> isGpu = new List<bool>();
            List<IntPtr> ptrs2 = new List<IntPtr>();
            List<Buffers> buffers2 = new List<Buffers>();
            List<bool> isGpu2 = new List<bool>();

            switch (geom.Type)
            {
                case GeometryType.ParticleSet:
                    ParticleSet7 ps = geom as ParticleSet7;
                    if (ps == null) return 0;
                    // A null pointer leaves that buffer unchanged. Colors are taken only when the
                    // set does not use one constant color.
                    if (pos != IntPtr.Zero)
                    {
                        ptrs.Add(pos);
                        buffers.Add(Buffers.Positions);
                        isGpu.Add(isPosGpu);
                    }
                    if (!ps.IsConstantColor && (c != IntPtr.Zero))
                    {
                        ptrs.Add(c);
                        buffers.Add(Buffers.Colors);
                        isGpu.Add(isCGpu);
                    }
                    if (r != IntPtr.Zero)
                    {
                        ptrs.Add(r);
                        buffers.Add(Buffers.Radii);
                        isGpu.Add(isRGpu);
                    }
                    break;

                case GeometryType.ParticleSetTextured:
                    ParticleSet7Textured pst = geom as ParticleSet7Textured;
                    if (pst == null) return 0;
                    if (pos != IntPtr.Zero)
                    {
                        ptrs.Add(pos);
                        buffers.Add(Buffers.Positions);
                        isGpu.Add(isPosGpu);
                    }
                    if (!pst.IsConstantColor && (c != IntPtr.Zero))
                    {
                        ptrs.Add(c);
                        buffers.Add(Buffers.Colors);
                        isGpu.Add(isCGpu);
                    }
                    if (r != IntPtr.Zero)
                    {
                        ptrs.Add(r);
                        buffers.Add(Buffers.Radii);
                        isGpu.Add(isRGpu);
                    }
                    if (u != IntPtr.Zero)
                    {
                        ptrs.Add(u);
                        buffers.Add(Buffers.U);
                        isGpu.Add(isUGpu);
                    }
                    if (v != IntPtr.Zero)
                    {
                        ptrs.Add(v);
                        buffers.Add(Buffers.V);
                        isGpu.Add(isVGpu);
                    }
                    break;

                // The radius goes to the shared lists because all particles in this set use one
                // radius.
                case GeometryType.ParticleSetConstSize:
                    ParticleSetConstSize7 pscs = geom as ParticleSetConstSize7;
                    if (pscs == null) return 0;
                    if (pos != IntPtr.Zero)
                    {
                        ptrs.Add(pos);
                        buffers.Add(Buffers.Positions);
                        isGpu.Add(isPosGpu);
                    }
                    if (!pscs.IsConstantColor && (c != IntPtr.Zero))
                    {
                        ptrs.Add(c);
                        buffers.Add(Buffers.Colors);
                        isGpu.Add(isCGpu);
                    }
                    if (r != IntPtr.Zero)
                    {
                        ptrs2.Add(r);
                        buffers2.Add(Buffers.Radii);
                        isGpu2.Add(isRGpu);
                    }
                    break;

                case GeometryType.Parallelograms:
                    Parallelograms7 pars = geom as Parallelograms7;
                    if (pars == null) return 0;
                    if (pos != IntPtr.Zero)
                    {
                        ptrs.Add(pos);
                        buffers.Add(Buffers.Positions);
                        isGpu.Add(isPosGpu);
                    }
                    if (!pars.IsConstantColor && (c != IntPtr.Zero))
                    {
                        ptrs.Add(c);
                        buffers.Add(Buffers.Colors);
                        isGpu.Add(isCGpu);
                    }
                    if (u != IntPtr.Zero)
                    {
                        ptrs.Add(u);
                        buffers.Add(Buffers.U);
                        isGpu.Add(isUGpu);
                    }
                    if (v != IntPtr.Zero)
                    {
                        ptrs.Add(v);
                        buffers.Add(Buffers.V);
                        isGpu.Add(isVGpu);
                    }
                    break;

                // For this type U and V are shared by all parallelograms, so they go to the
                // count-1 lists.
                case GeometryType.ParallelogramsConstSize:
                    ParallelogramsConstSize7 parscs = geom as ParallelogramsConstSize7;
                    if (parscs == null) return 0;
                    if (pos != IntPtr.Zero)
                    {
                        ptrs.Add(pos);
                        buffers.Add(Buffers.Positions);
                        isGpu.Add(isPosGpu);
                    }
                    if (!parscs.IsConstantColor && (c != IntPtr.Zero))
                    {
                        ptrs.Add(c);
                        buffers.Add(Buffers.Colors);
                        isGpu.Add(isCGpu);
                    }
                    // Only positions and colors are per primitive for this type.
                    if (u != IntPtr.Zero)
                    {
                        ptrs2.Add(u);
                        buffers2.Add(Buffers.U);
                        isGpu2.Add(isUGpu);
                    }
                    if (v != IntPtr.Zero)
                    {
                        ptrs2.Add(v);
                        buffers2.Add(Buffers.V);
                        isGpu2.Add(isVGpu);
                    }
                    break;

                case GeometryType.Parallelepipeds:
                    Parallelepipeds7 pzs = geom as Parallelepipeds7;
                    if (pzs == null) return 0;
                    if (pos != IntPtr.Zero)
                    {
                        ptrs.Add(pos);
                        buffers.Add(Buffers.Positions);
                        isGpu.Add(isPosGpu);
                    }
                    if (!pzs.IsConstantColor && (c != IntPtr.Zero))
                    {
                        ptrs.Add(c);
                        buffers.Add(Buffers.Colors);
                        isGpu.Add(isCGpu);
                    }
                    if (u != IntPtr.Zero)
                    {
                        ptrs.Add(u);
                        buffers.Add(Buffers.U);
                        isGpu.Add(isUGpu);
                    }
                    if (v != IntPtr.Zero)
                    {
                        ptrs.Add(v);
                        buffers.Add(Buffers.V);
                        isGpu.Add(isVGpu);
                    }
                    if (w != IntPtr.Zero)
                    {
                        ptrs.Add(w);
                        buffers.Add(Buffers.W);
                        isGpu.Add(isWGpu);
                    }
                    break;

                // U, V and W are shared by all parallelepipeds of this type, so they go to the
                // count-1 lists.
                case GeometryType.ParallelepipedsConstSize:
                    ParallelepipedsConstSize7 pzscs = geom as ParallelepipedsConstSize7;
                    if (pzscs == null) return 0;
                    if (pos != IntPtr.Zero)
                    {
                        ptrs.Add(pos);
                        buffers.Add(Buffers.Positions);
                        isGpu.Add(isPosGpu);
                    }
                    if (!pzscs.IsConstantColor && (c != IntPtr.Zero))
                    {
                        ptrs.Add(c);
                        buffers.Add(Buffers.Colors);
                        isGpu.Add(isCGpu);
                    }
                    if (u != IntPtr.Zero)
                    {
                        ptrs2.Add(u);
                        buffers2.Add(Buffers.U);
                        isGpu2.Add(isUGpu);
                    }
                    if (v != IntPtr.Zero)
                    {
                        ptrs2.Add(v);
                        buffers2.Add(Buffers.V);
                        isGpu2.Add(isVGpu);
                    }
                    if (w != IntPtr.Zero)
                    {
                        ptrs2.Add(w);
                        buffers2.Add(Buffers.W);
                        isGpu2.Add(isWGpu);
                    }
                    break;

                // Only colors can be replaced for tetrahedrons through this path.
                case GeometryType.Tetrahedrons:
                    Tetrahedrons7 ts = geom as Tetrahedrons7;
                    if (ts == null) return 0;
                    if (!ts.IsConstantColor && (c != IntPtr.Zero))
                    {
                        ptrs.Add(c);
                        buffers.Add(Buffers.Colors);
                        isGpu.Add(isCGpu);
                    }
                    break;

                // Bezier chains are not supported here and always return 0.
                case GeometryType.BezierChain:
                    return 0;

                case GeometryType.BSplineLin:
                case GeometryType.BSplineQuad:
                case GeometryType.BSplineCube:
                case GeometryType.CatmullRom:
                case GeometryType.OptixBezier:
                case GeometryType.Ribbon:
                case GeometryType.BSplineQuadRocaps:
                case GeometryType.BSplineCubeRocaps:
                case GeometryType.CatmullRomRocaps:
                case GeometryType.OptixBezierRocaps:
                    BSplines7 bs = geom as BSplines7;
                    if (bs == null) return 0;
                    if (pos != IntPtr.Zero)
                    {
                        ptrs.Add(pos);
                        buffers.Add(Buffers.Positions);
                        isGpu.Add(isPosGpu);
                    }
                    if (!bs.IsConstantColor && (c != IntPtr.Zero))
                    {
                        ptrs.Add(c);
                        buffers.Add(Buffers.Colors);
                        isGpu.Add(isCGpu);
                    }
                    if (r != IntPtr.Zero)
                    {
                        ptrs.Add(r);
                        buffers.Add(Buffers.Radii);
                        isGpu.Add(isRGpu);
                    }
                    break;

                case GeometryType.Mesh:
                    Mesh7 me = geom as Mesh7;
                    if (me == null) return 0;
                    // Each mesh buffer is taken only if its current length equals nPrimitives, so
                    // a mesh whose positions, normals and colors differ in count updates only the
                    // matching ones. Normals arrive through u and are marked as vectors.
                    if ((me.Positions.Length == nPrimitives) && (pos != IntPtr.Zero))
                    {
                        ptrs.Add(pos);
                        buffers.Add(Buffers.Positions);
                        isGpu.Add(isPosGpu);
                    }
                    if ((me.Normals != null) && (me.Normals.Length == nPrimitives) && (u != IntPtr.Zero))
                    {
                        ptrs.Add(u);
                        buffers.Add(Buffers.Vectors);
                        isGpu.Add(isUGpu);
                    }
                    if (!me.IsConstantColor && (me.Colors.Length == nPrimitives) && (c != IntPtr.Zero))
                    {
                        ptrs.Add(c);
                        buffers.Add(Buffers.Colors);
                        isGpu.Add(isCGpu);
                    }
                    break;

                default:
                    return 0; //error
            }

            // The shared lists are updated only if the per-primitive update succeeded. An empty
            // list still goes through its call.
            if (!geom.UpdateRawData(ptrs, buffers, isGpu, nPrimitives)
                || 
                !geom.UpdateRawData(ptrs2, buffers2, isGpu2, 1)
                )
            {
                return 0;
            }

            return geom;
        }

        /// <summary>
        /// Updates an existing geometry from host pointers. It can switch the material, adding the
        /// suffix for the type, resizes to nPrimitives and copies each non-null buffer. The bits of
        /// the touched buffers are collected and sent with Scene.UpdateGeometry, and on success the
        /// overlay is refitted. Returns the geometry as UInt32, or 0.
        /// </summary>
        public unsafe UInt32 UpdateGeometry(String name, String material, int nPrimitives,
            Vector3? cConst, IntPtr pos, IntPtr c, IntPtr r, 
            IntPtr u, IntPtr v, IntPtr w)
        {
            Geometry7 geom = GetGeometry(name);
            UInt32 mask = 0;
            switch (geom.Type)
            {
                case GeometryType.ParticleSet:
                    ParticleSet7 ps = geom as ParticleSet7;
                    if (ps == null) return 0;
                    if(!String.IsNullOrEmpty(material))
                    {
                        // The material "diffuse" becomes "diffuse_pri", the default material
                        // created by PredefineVariables.
                        Scene.SetGeometryMaterial(ps.Name, material + "_pri");
                    }
                    if (nPrimitives != ps.Size)
                    {
                        // Resizes before copying so each array holds exactly nPrimitives elements.
                        ps.Resize(nPrimitives);
                    }
                    if (pos != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = ps.Positions)
                        {
                            // Three floats per Vector3: 1000 particles copy 12,000 bytes. 3L makes
                            // the product a long.
                            OS.MemCpy(new IntPtr(arr), pos, 3L * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Positions;
                    }
                    // The constant color is applied first. Per-primitive colors, if also given,
                    // then overwrite it. Both set the Colors bit.
                    if (cConst.HasValue)
                    {
                        ps.SetColor(cConst.Value);
                        mask |= (uint)Buffers.Colors;
                    }
                    if (c != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = ps.Colors)
                        {
                            OS.MemCpy(new IntPtr(arr), c, 3L * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Colors;
                    }
                    if (r != IntPtr.Zero)
                    {
                        fixed (Single* arr = ps.Radii)
                        {
                            OS.MemCpy(new IntPtr(arr), r, nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Radii;
                    }
                    // Marks the geometry as changed before the scene reads the mask.
                    ps.TagOutdated();
                    if (Scene.UpdateGeometry(ps.Name, mask))
                    {
                        UpdateCoordinatesGeometry();
                        return ps;
                    }
                    return 0u;

                case GeometryType.ParticleSetTextured:
                {
                    ParticleSet7Textured pst = geom as ParticleSet7Textured;
                    if (pst == null) return 0;
                    if (!String.IsNullOrEmpty(material))
                    {
                        Scene.SetGeometryMaterial(pst.Name, material + "_pri");
                    }
                    if (nPrimitives != pst.Size)
                    {
                        pst.Resize(nPrimitives);
                    }
                    if (pos != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pst.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3L * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Positions;
                    }
                    if (cConst.HasValue)
                    {
                        pst.SetColor(cConst.Value);
                        mask |= (uint)Buffers.Colors;
                    }
                    if (c != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pst.Colors)
                        {
                            OS.MemCpy(new IntPtr(arr), c, 3L * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Colors;
                    }
                    if (r != IntPtr.Zero)
                    {
                        fixed (float* arr = pst.Radii)
                        {
                            OS.MemCpy(new IntPtr(arr), r, nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Radii;
                    }
                    // completeU and completeV record which edge vectors were not supplied, so they
                    // can be filled in below.
                    bool completeU = false;
                    if (u != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pst.U)
                        {
                            OS.MemCpy(new IntPtr(arr), u, 3L * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.U;
                    }
                    else
                    {
                        completeU = true;
                    }
                    bool completeV = false;
                    if (v != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pst.V)
                        {
                            OS.MemCpy(new IntPtr(arr), v, 3L * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.V;
                    }
                    else
                    {
                        completeV = true;
                    }
                    // Before the first upload: if both are missing they are built from the radii,
                    // and without radii the update returns 0; if only one is missing, CompleteUV
                    // is called without radii. After upload, only the case with both missing and
                    // radii given rescales the vectors and marks U and V.
                    if (!pst.IsUploaded)
                    {
                        if (completeU && completeV)
                        {
                            if (r != IntPtr.Zero)
                            {
                                pst.CompleteUV(r, true);
                            }
                            else
                            {
                                return 0;
                            }
                        }
                        else if (completeU || completeV)
                        {
                            pst.CompleteUV(true);
                        }
                    }
                    else
                    {
                        if (completeU && completeV)
                        {
                            if (r != IntPtr.Zero)
                            {
                                pst.RescaleTo(r);
                                mask |= (uint)(Buffers.U | Buffers.V);
                            }
                        }
                    }
                    pst.TagOutdated();
                    if (Scene.UpdateGeometry(pst.Name, mask))
                    {
                        UpdateCoordinatesGeometry();
                        return pst;
                    }
                    return 0u;
                }

                case GeometryType.ParticleSetConstSize:
                    ParticleSetConstSize7 pscs = geom as ParticleSetConstSize7;
                    if (pscs == null) return 0;
                    if (!String.IsNullOrEmpty(material))
                    {
                        Scene.SetGeometryMaterial(pscs.Name, material + "_pri");
                    }
                    if (nPrimitives != pscs.Size)
                    {
                        pscs.Resize(nPrimitives);
                    }
                    if (pos != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pscs.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Positions;
                    }
                    if (cConst.HasValue)
                    {
                        pscs.SetColor(cConst.Value);
                        mask |= (uint)Buffers.Colors;
                    }
                    if (c != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pscs.Colors)
                        {
                            OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Colors;
                    }
                    // Copies one radius only, because this set shares a single value.
                    if (r != IntPtr.Zero)
                    {
                        fixed (float* arr = pscs.Radii)
                        {
                            OS.MemCpy(new IntPtr(arr), r, sizeof(float));
                        }
                        mask |= (uint)Buffers.Radii;
                    }
                    pscs.TagOutdated();
                    if (Scene.UpdateGeometry(pscs.Name, mask))
                    {
                        UpdateCoordinatesGeometry();
                        return pscs;
                    }
                    return 0u;

                case GeometryType.Parallelograms:
                {
                    Parallelograms7 pars = geom as Parallelograms7;
                    if (pars == null) return 0;
                    if (!String.IsNullOrEmpty(material))
                    {
                        Scene.SetGeometryMaterial(pars.Name, material + "_pri");
                    }
                    if (nPrimitives != pars.Size)
                    {
                        pars.Resize(nPrimitives);
                    }
                    if (pos != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pars.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Positions;
                    }
                    if (cConst.HasValue)
                    {
                        pars.SetColor(cConst.Value);
                        mask |= (uint)Buffers.Colors;
                    }
                    if (c != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pars.Colors)
                        {
                            OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives  * sizeof(float));
                        }
                        mask |= (uint)Buffers.Colors;
                    }
                    bool completeU = false;
                    if (u != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pars.U)
                        {
                            OS.MemCpy(new IntPtr(arr), u, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.U;
                    }
                    else
                    {
                        completeU = true;
                    }
                    bool completeV = false;
                    if (v != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pars.V)
                        {
                            OS.MemCpy(new IntPtr(arr), v, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.V;
                    }
                    else
                    {
                        completeV = true;
                    }
                    if (!pars.IsUploaded)
                    {
                        if (completeU && completeV)
                        {
                            if (r != IntPtr.Zero)
                            {
                                pars.CompleteUV(r, true);
                            }
                            else
                            {
                                return 0;
                            }
                        }
                        else if (completeU || completeV)
                        {
                            pars.CompleteUV(true);
                        }
                    }
                    else
                    {
                        if (completeU && completeV)
                        {
                            if (r != IntPtr.Zero)
                            {
                                pars.RescaleTo(r);
                                mask |= (uint)(Buffers.U | Buffers.V);
                            }
                        }
                    }
                    pars.TagOutdated();
                    if (Scene.UpdateGeometry(pars.Name, mask))
                    {
                        UpdateCoordinatesGeometry();
                        return pars;
                    }
                    return 0u;
                }

                case GeometryType.ParallelogramsConstSize:
                    ParallelogramsConstSize7 parscs = geom as ParallelogramsConstSize7;
                    if (parscs == null) return 0;
                    if (!String.IsNullOrEmpty(material))
                    {
                        Scene.SetGeometryMaterial(parscs.Name, material + "_pri");
                    }
                    if (nPrimitives != parscs.Size)
                    {
                        parscs.Resize(nPrimitives);
                    }
                    if (pos != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = parscs.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Positions;
                    }
                    if (cConst.HasValue)
                    {
                        parscs.SetColor(cConst.Value);
                        mask |= (uint)Buffers.Colors;
                    }
                    if (c != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = parscs.Colors)
                        {
                            OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Colors;
                    }
                    // U and V are each one shared vector of 12 bytes. A given radius then rescales
                    // them and marks both.
                    if (u != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = parscs.U)
                        {
                            OS.MemCpy(new IntPtr(arr), u, 3 * sizeof(float));
                        }
                        mask |= (uint)Buffers.U;
                    }
                    if (v != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = parscs.V)
                        {
                            OS.MemCpy(new IntPtr(arr), v, 3 * sizeof(float));
                        }
                        mask |= (uint)Buffers.V;
                    }
                    if (r != IntPtr.Zero)
                    {
                        // Reads a single float from r as the new size.
                        parscs.RescaleTo(*(float*)r.ToPointer());
                        mask |= (uint)(Buffers.U | Buffers.V);
                    }
                    parscs.TagOutdated();
                    if (Scene.UpdateGeometry(parscs.Name, mask))
                    {
                        UpdateCoordinatesGeometry();
                        return parscs;
                    }
                    return 0u;

                case GeometryType.Parallelepipeds:
                {
                    Parallelepipeds7 pzs = geom as Parallelepipeds7;
                    if (pzs == null) return 0;
                    if (!String.IsNullOrEmpty(material))
                    {
                        Scene.SetGeometryMaterial(pzs.Name, material + "_pri");
                    }
                    if (nPrimitives != pzs.Size)
                    {
                        pzs.Resize(nPrimitives);
                    }
                    if (pos != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pzs.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Positions;
                    }
                    if (cConst.HasValue)
                    {
                        pzs.SetColor(cConst.Value);
                        mask |= (uint)Buffers.Colors;
                    }
                    if (c != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pzs.Colors)
                        {
                            OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Colors;
                    }
                    bool completeU = false;
                    if (u != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pzs.U)
                        {
                            OS.MemCpy(new IntPtr(arr), u, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.U;
                    }
                    else
                    {
                        completeU = true;
                    }
                    bool completeV = false;
                    if (v != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pzs.V)
                        {
                            OS.MemCpy(new IntPtr(arr), v, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.V;
                    }
                    else
                    {
                        completeV = true;
                    }
                    // W follows the same rule as U and V: a missing edge is filled in below.
                    bool completeW = false;
                    if (w != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pzs.W)
                        {
                            OS.MemCpy(new IntPtr(arr), w, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.W;
                    }
                    else
                    {
                        completeW = true;
                    }
                    // Same rules as for parallelograms, with all three edges: all missing needs
                    // radii before the first upload, and after upload radii rescale the edges.
                    if (!pzs.IsUploaded)
                    {
                        if (completeU && completeV && completeW)
                        {
                            if (r != IntPtr.Zero)
                            {
                                pzs.CompleteUVW(r, true);
                            }
                            else
                            {
                                return 0;
                            }
                        }
                        else if (completeU || completeV || completeW)
                        {
                            pzs.CompleteUVW(true);
                        }
                    }
                    else
                    {
                        if (completeU && completeV && completeW)
                        {
                            if (r != IntPtr.Zero)
                            {
                                pzs.RescaleTo(r);
                                mask |= (uint)(Buffers.U | Buffers.V | Buffers.W);
                            }
                        }
                    }
                    pzs.TagOutdated();
                    if (Scene.UpdateGeometry(pzs.Name, mask))
                    {
                        UpdateCoordinatesGeometry();
                        return pzs;
                    }
                    return 0u;
                }

                case GeometryType.ParallelepipedsConstSize:
                    ParallelepipedsConstSize7 pzscs = geom as ParallelepipedsConstSize7;
                    if (pzscs == null) return 0;
                    if (!String.IsNullOrEmpty(material))
                    {
                        Scene.SetGeometryMaterial(pzscs.Name, material + "_pri");
                    }
                    if (nPrimitives != pzscs.Size)
                    {
                        pzscs.Resize(nPrimitives);
                    }
                    if (pos != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pzscs.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Positions;
                    }
                    if (cConst.HasValue)
                    {
                        pzscs.SetColor(cConst.Value);
                        mask |= (uint)Buffers.Colors;
                    }
                    if (c != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pzscs.Colors)
                        {
                            OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Colors;
                    }
                    if (u != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pzscs.U)
                        {
                            OS.MemCpy(new IntPtr(arr), u, 3*sizeof(float));
                        }
                        mask |= (uint)Buffers.U;
                    }
                    if (v != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pzscs.V)
                        {
                            OS.MemCpy(new IntPtr(arr), v, 3 * sizeof(float));
                        }
                        mask |= (uint)Buffers.V;
                    }
                    if (w != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = pzscs.W)
                        {
                            OS.MemCpy(new IntPtr(arr), w, 3 * sizeof(float));
                        }
                        mask |= (uint)Buffers.W;
                    }
                    if (r != IntPtr.Zero)
                    {
                        pzscs.RescaleTo(*(float*)r.ToPointer());
                        mask |= (uint)(Buffers.U | Buffers.V | Buffers.W);
                    }
                    pzscs.TagOutdated();
                    if (Scene.UpdateGeometry(pzscs.Name, mask))
                    {
                        UpdateCoordinatesGeometry();
                        return pzscs;
                    }
                    return 0u;

                // Tetrahedrons use the mesh material suffix and the same three-edge rules as
                // parallelepipeds.
                case GeometryType.Tetrahedrons:
                {
                    Tetrahedrons7 ts = geom as Tetrahedrons7;
                    if (ts == null) return 0;
                    if (!String.IsNullOrEmpty(material))
                    {
                        // Tetrahedrons take the "_mesh" material, matching SetupTriGeometry in
                        // SetupGeometry.
                        Scene.SetGeometryMaterial(ts.Name, material + "_mesh");
                    }
                    if (nPrimitives != ts.Size)
                    {
                        ts.Resize(nPrimitives);
                    }
                    if (pos != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = ts.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Positions;
                    }
                    if (cConst.HasValue)
                    {
                        ts.SetColor(cConst.Value);
                        mask |= (uint)Buffers.Colors;
                    }
                    if (c != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = ts.Colors)
                        {
                            OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Colors;
                    }
                    bool completeU = false;
                    if (u != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = ts.U)
                        {
                            OS.MemCpy(new IntPtr(arr), u, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.U;
                    }
                    else
                    {
                        completeU = true;
                    }
                    bool completeV = false;
                    if (v != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = ts.V)
                        {
                            OS.MemCpy(new IntPtr(arr), v, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.V;
                    }
                    else
                    {
                        completeV = true;
                    }
                    bool completeW = false;
                    if (w != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = ts.W)
                        {
                            OS.MemCpy(new IntPtr(arr), w, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.W;
                    }
                    else
                    {
                        completeW = true;
                    }
                    if (!ts.IsUploaded)
                    {
                        if (completeU && completeV && completeW)
                        {
                            if (r != IntPtr.Zero)
                            {
                                ts.CompleteUVW(r, true);
                            }
                            else
                            {
                                return 0;
                            }
                        }
                        else if (completeU || completeV || completeW)
                        {
                            ts.CompleteUVW(true);
                        }
                    }
                    else
                    {
                        if (completeU && completeV && completeW)
                        {
                            if (r != IntPtr.Zero)
                            {
                                ts.RescaleTo(r);
                                mask |= (uint)(Buffers.U | Buffers.V);
                            }
                        }
                    }
                    ts.TagOutdated();
                    if (Scene.UpdateGeometry(ts.Name, mask))
                    {
                        UpdateCoordinatesGeometry();
                        return ts;
                    }
                    return 0u;
                }

                case GeometryType.BezierChain:
                    BezierChain7 bc = geom as BezierChain7;
                    if (bc == null) return 0;
                    if (!String.IsNullOrEmpty(material))
                    {
                        Scene.SetGeometryMaterial(bc.Name, material + "_pri");
                    }
                    // A chain of n vertices has n - 1 segments: 5 vertices give 4, and 0 or 1
                    // vertex gives 0.
                    int sz = nPrimitives > 1 ? nPrimitives - 1 : 0;
                    if (sz != bc.Size)
                    {
                        bc.Resize(sz);
                    }
                    if (pos != IntPtr.Zero)
                    {
                        // Vertices and per-vertex data go through setter methods that take
                        // nPrimitives values instead of a direct copy. New positions set the
                        // VNodes bit.
                        bc.SetVertices((Vector3*)pos.ToPointer(), (long)nPrimitives);
                        mask |= (uint)Buffers.VNodes;
                    }
                    if (cConst.HasValue)
                    {
                        // The same color is passed for both parameters, so every segment gets the
                        // constant color.
                        bc.SetColor(cConst.Value, cConst.Value);
                        mask |= (uint)Buffers.Colors;
                    }
                    if (c != IntPtr.Zero)
                    {
                        bc.SetColors((Vector3*)c.ToPointer(), (long)nPrimitives);
                        mask |= (uint)Buffers.Colors;
                    }
                    if (r != IntPtr.Zero)
                    {
                        bc.SetRadii((Single*)r.ToPointer(), (long)nPrimitives);
                        mask |= (uint)Buffers.Radii;
                    }
                    bc.TagOutdated();
                    if (Scene.UpdateGeometry(bc.Name, mask))
                    {
                        UpdateCoordinatesGeometry();
                        return bc;
                    }
                    return 0u;

                // All curve variants share BSplines7 and the "_curve" material suffix.
                case GeometryType.BSplineLin:
                case GeometryType.BSplineQuad:
                case GeometryType.BSplineCube:
                case GeometryType.CatmullRom:
                case GeometryType.OptixBezier:
                case GeometryType.Ribbon:
                case GeometryType.BSplineQuadRocaps:
                case GeometryType.BSplineCubeRocaps:
                case GeometryType.CatmullRomRocaps:
                case GeometryType.OptixBezierRocaps:
                    BSplines7 bs = geom as BSplines7;
                    if (bs == null) return 0;
                    if (!String.IsNullOrEmpty(material))
                    {
                        Scene.SetGeometryMaterial(bs.Name, material + "_curve");
                    }
                    if (nPrimitives != bs.Size)
                    {
                        bs.Resize(nPrimitives);
                    }
                    if (pos != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = bs.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Positions;
                    }
                    if (cConst.HasValue)
                    {
                        bs.SetColor(cConst.Value);
                        mask |= (uint)Buffers.Colors;
                    }
                    if (c != IntPtr.Zero)
                    {
                        fixed (Vector3* arr = bs.Colors)
                        {
                            OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Colors;
                    }
                    if (r != IntPtr.Zero)
                    {
                        fixed (float* arr = bs.Radii)
                        {
                            OS.MemCpy(new IntPtr(arr), r, nPrimitives * sizeof(float));
                        }
                        mask |= (uint)Buffers.Radii;
                    }
                    bs.TagOutdated();
                    if (Scene.UpdateGeometry(bs.Name, mask))
                    {
                        UpdateCoordinatesGeometry();
                        return bs;
                    }
                    return 0u;

                default:
                    return 0u;
            }
        }

        /// <summary>
        /// Creates or updates a primitive geometry by name. An existing geometry of the same type
        /// goes to UpdateGeometry, and a different type throws. A new geometry is set up with the
        /// type's intersection program and the material name plus suffix, filled from the pointers
        /// and uploaded. Returns the geometry as UInt32, or 0.
        /// </summary>
        public UInt32 SetupGeometry(int geomType, int attrProg, string name, string material, bool rndMissing, int nPrimitives,
            Vector3 cConst, IntPtr pos, IntPtr c, IntPtr r, IntPtr u, IntPtr v, IntPtr w)
        {
            // geomType and attrProg arrive as plain ints and are cast to their enums.
            GeometryType type = (GeometryType)geomType;
            Geometry7 geom;
            if (Scene.GeometryObjects.TryGetValue(name, out geom))
            {
                if (geom.Type == type)
                {
                    // cConst always has a value here, so the update also applies it as a constant
                    // color before any per-primitive colors.
                    return UpdateGeometry(name, material, nPrimitives,
                        cConst, pos, c, r, u, v, w);
                }
                throw new ArgumentException($"Provided geometry type {type.ToString()} does not match existing {geom.Type.ToString()} instance.");
            }
            else
            {
                unsafe {
                    switch (type) 
                    {
                    case GeometryType.ParticleSet:
                        string pisName = ParticleSet7.DefaultISecProgram;
                        ParticleSet7 ps = Scene.SetupGeometry<ParticleSet7>(name, material + "_pri",
                            pisName, ParticleSet7.CreateN, nPrimitives);
                        if (ps == null) return 0;
                        // Positions and radii are read without null checks, so callers must supply
                        // both for a new set.
                        fixed (Vector3* arr = ps.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        if (c != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = ps.Colors)
                            {
                                OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        { 
                            // Without per-particle colors, the constant color fills the set.
                            ps.SetColor(cConst); 
                        }
                        fixed (float* arr = ps.Radii)
                        {
                            OS.MemCpy(new IntPtr(arr), r, nPrimitives * sizeof(float));
                        }
                        if (Scene.UploadGeometry(ps.Name))
                        {
                            UpdateCoordinatesGeometry();
                            return ps;
                        }
                        return 0u;

                    case GeometryType.ParticleSetTextured:
                    {
                        string pistName;
                        // Only DisplacedSurface selects a different intersection program; any
                        // other value uses the default one.
                        switch ((GeometryAttributesProgram)attrProg)
                        {
                        case GeometryAttributesProgram.DisplacedSurface:
                            pistName = ParticleSet7Textured.DisplacedISecProgram;
                            break;
                        default:
                            pistName = ParticleSet7Textured.DefaultISecProgram;
                            break;
                        }
                        ParticleSet7Textured pst = Scene.SetupGeometry<ParticleSet7Textured>(name, material + "_pri",
                            pistName, ParticleSet7Textured.CreateN, nPrimitives);
                        if (pst == null) return 0;

                        fixed (Vector3* arr = pst.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        if (c != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = pst.Colors)
                            {
                                OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            pst.SetColor(cConst);
                        }
                        fixed (float* arr = pst.Radii)
                        {
                            OS.MemCpy(new IntPtr(arr), r, nPrimitives * sizeof(float));
                        }

                        bool completeU = false;
                        if (u != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = pst.U)
                            {
                                OS.MemCpy(new IntPtr(arr), u, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            completeU = true;
                        }
                        bool completeV = false;
                        if (v != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = pst.V)
                            {
                                OS.MemCpy(new IntPtr(arr), v, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            completeV = true;
                        }

                        if (completeU && completeV)
                        {
                            if (r != IntPtr.Zero)
                            {
                                // rndMissing is passed through here; the update path always passes
                                // true.
                                pst.CompleteUV(r, rndMissing);
                            }
                            else
                            {
                                return 0;
                            }
                        }
                        else if (completeU || completeV)
                        {
                            pst.CompleteUV(rndMissing);
                        }
                        if (Scene.UploadGeometry(pst.Name))
                        {
                            UpdateCoordinatesGeometry();
                            // The displacement map starts as a flat 2×2 map of ones. It is set
                            // only after a successful upload, and only for displaced surfaces.
                            float[] dispMap = new float[] { 1.0f, 1.0f, 1.0f, 1.0f };
                            switch ((GeometryAttributesProgram)attrProg)
                            {
                            case GeometryAttributesProgram.DisplacedSurface:
                                Scene.SetDisplacementMap(name, dispMap, 2, 2, TextureAddressMode.Wrap);
                                break;
                            default:
                                break;
                            }
                            return pst;
                        }
                        return 0u;
                    }

                    case GeometryType.ParticleSetConstSize:
                        string piscsName = ParticleSetConstSize7.DefaultISecProgram;
                        ParticleSetConstSize7 pscs = Scene.SetupGeometry<ParticleSetConstSize7>(name, material + "_pri",
                            piscsName, ParticleSetConstSize7.CreateN, nPrimitives);
                        if (pscs == null) return 0;
                        fixed (Vector3* arr = pscs.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        if (c != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = pscs.Colors)
                            {
                                OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            pscs.SetColor(cConst);
                        }
                        fixed (float* arr = pscs.Radii)
                        {
                            // Copies one radius, shared by every particle.
                            OS.MemCpy(new IntPtr(arr), r, sizeof(float));
                        }
                        if (Scene.UploadGeometry(pscs.Name))
                        {
                            UpdateCoordinatesGeometry();
                            return pscs;
                        }
                        return 0u;

                    case GeometryType.Parallelograms:
                    {
                        string parsName = Parallelograms7.DefaultISecProgram;
                        Parallelograms7 pars = Scene.SetupGeometry<Parallelograms7>(name, material + "_pri",
                            parsName, Parallelograms7.CreateN, nPrimitives);
                        if (pars == null) return 0;

                        fixed (Vector3* arr = pars.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        if (c != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = pars.Colors)
                            {
                                OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            pars.SetColor(cConst);
                        }
                        bool completeU = false;
                        if (u != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = pars.U)
                            {
                                OS.MemCpy(new IntPtr(arr), u, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            completeU = true;
                        }
                        bool completeV = false;
                        if (v != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = pars.V)
                            {
                                OS.MemCpy(new IntPtr(arr), v, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            completeV = true;
                        }
                        if (completeU && completeV)
                        {
                            if (r != IntPtr.Zero)
                            {
                                pars.CompleteUV(r, rndMissing);
                            }
                            else
                            {
                                return 0;
                            }
                        }
                        else if (completeU || completeV)
                        {
                            pars.CompleteUV(rndMissing);
                        }
                        if (Scene.UploadGeometry(pars.Name))
                        {
                            UpdateCoordinatesGeometry();
                            return pars;
                        }
                        return 0u;
                    }

                    case GeometryType.ParallelogramsConstSize:
                        string parscsName = ParallelogramsConstSize7.DefaultISecProgram;
                        ParallelogramsConstSize7 parscs = Scene.SetupGeometry<ParallelogramsConstSize7>(name, material + "_pri",
                            parscsName, ParallelogramsConstSize7.CreateN, nPrimitives);
                        if (parscs == null) return 0;
                        fixed (Vector3* arr = parscs.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        if (c != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = parscs.Colors)
                            {
                                OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            parscs.SetColor(cConst);
                        }
                        // U and V are single shared vectors; a null pointer leaves its vector at
                        // the value from creation.
                        if (u != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = parscs.U)
                            {
                                OS.MemCpy(new IntPtr(arr), u, 3 * sizeof(float));
                            }
                        }
                        if (v != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = parscs.V)
                            {
                                OS.MemCpy(new IntPtr(arr), v, 3 * sizeof(float));
                            }
                        }
                        // A radius rescales the shared U and V to that size.
                        if (r != IntPtr.Zero)
                        {
                            parscs.RescaleTo(*(float*)r.ToPointer());
                        }
                        if (Scene.UploadGeometry(parscs.Name))
                        {
                            UpdateCoordinatesGeometry();
                            return parscs;
                        }
                        return 0u;

                    case GeometryType.Parallelepipeds:
                    {
                        string pzsName = Parallelepipeds7.DefaultISecProgram;
                        Parallelepipeds7 pzs = Scene.SetupGeometry<Parallelepipeds7>(name, material + "_pri",
                            pzsName, Parallelepipeds7.CreateN, nPrimitives);
                        if (pzs == null) return 0;

                        fixed (Vector3* arr = pzs.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        if (c != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = pzs.Colors)
                            {
                                OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            pzs.SetColor(cConst);
                        }
                        bool completeU = false;
                        if (u != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = pzs.U)
                            {
                                OS.MemCpy(new IntPtr(arr), u, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            completeU = true;
                        }
                        bool completeV = false;
                        if (v != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = pzs.V)
                            {
                                OS.MemCpy(new IntPtr(arr), v, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            completeV = true;
                        }
                        bool completeW = false;
                        if (w != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = pzs.W)
                            {
                                OS.MemCpy(new IntPtr(arr), w, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            completeW = true;
                        }
                        if (completeU && completeV && completeW)
                        {
                            if (r != IntPtr.Zero)
                            {
                                pzs.CompleteUVW(r, rndMissing);
                            }
                            else
                            {
                                return 0;
                            }
                        }
                        else if (completeU || completeV || completeW)
                        {
                            pzs.CompleteUVW(rndMissing);
                        }
                        if (Scene.UploadGeometry(pzs.Name))
                        {
                            UpdateCoordinatesGeometry();
                            return pzs;
                        }
                        return 0u;
                    }

                    case GeometryType.ParallelepipedsConstSize:
                        string pzscsName = ParallelepipedsConstSize7.DefaultISecProgram;
                        ParallelepipedsConstSize7 pzscs = Scene.SetupGeometry<ParallelepipedsConstSize7>(name, material + "_pri",
                            pzscsName, ParallelepipedsConstSize7.CreateN, nPrimitives);
                        if (pzscs == null) return 0;
                        fixed (Vector3* arr = pzscs.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        if (c != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = pzscs.Colors)
                            {
                                OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            pzscs.SetColor(cConst);
                        }
                        if (u != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = pzscs.U)
                            {
                                OS.MemCpy(new IntPtr(arr), u, 3 * sizeof(float));
                            }
                        }
                        if (v != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = pzscs.V)
                            {
                                OS.MemCpy(new IntPtr(arr), v, 3 * sizeof(float));
                            }
                        }
                        if (w != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = pzscs.W)
                            {
                                OS.MemCpy(new IntPtr(arr), w, 3 * sizeof(float));
                            }
                        }
                        if (r != IntPtr.Zero)
                        {
                            pzscs.RescaleTo(*(float*)r.ToPointer());
                        }
                        if (Scene.UploadGeometry(pzscs.Name))
                        {
                            UpdateCoordinatesGeometry();
                            return pzscs;
                        }
                        return 0u;

                    case GeometryType.Tetrahedrons:
                    {
                        // Tetrahedrons are built with SetupTriGeometry, without an intersection
                        // program name, and use the mesh material.
                        Tetrahedrons7 ts = Scene.SetupTriGeometry<Tetrahedrons7>(name, material + "_mesh",
                            Tetrahedrons7.CreateN, nPrimitives);
                        if (ts == null) return 0;

                        fixed (Vector3* arr = ts.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        if (c != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = ts.Colors)
                            {
                                OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            ts.SetColor(cConst);
                        }
                        bool completeU = false;
                        if (u != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = ts.U)
                            {
                                OS.MemCpy(new IntPtr(arr), u, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            completeU = true;
                        }
                        bool completeV = false;
                        if (v != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = ts.V)
                            {
                                OS.MemCpy(new IntPtr(arr), v, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            completeV = true;
                        }
                        bool completeW = false;
                        if (w != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = ts.W)
                            {
                                OS.MemCpy(new IntPtr(arr), w, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            completeW = true;
                        }
                        if (completeU && completeV && completeW)
                        {
                            if (r != IntPtr.Zero)
                            {
                                ts.CompleteUVW(r, rndMissing);
                            }
                            else
                            {
                                return 0;
                            }
                        }
                        else if (completeU || completeV || completeW)
                        {
                            ts.CompleteUVW(rndMissing);
                        }
                        if (Scene.UploadGeometry(ts.Name))
                        {
                            UpdateCoordinatesGeometry();
                            return ts;
                        }
                        return 0u;
                    }

                    case GeometryType.BezierChain:
                        string bcName = BezierChain7.DefaultISecProgram;
                        // Vertex count to segment count: 5 vertices give 4 segments, and 0 or 1
                        // vertex gives 0.
                        int cvSize = nPrimitives > 1 ? nPrimitives - 1 : 0;
                        BezierChain7 bc = Scene.SetupGeometry<BezierChain7>(name, material + "_pri",
                            bcName, BezierChain7.CreateN, cvSize);
                        if (bc == null) return 0;
                        // Positions and radii pointers are read without null checks, so both must
                        // be given.
                        bc.SetVertices((Vector3*)pos.ToPointer(), (long)nPrimitives);
                        if (c != IntPtr.Zero)
                        {
                            bc.SetColors((Vector3*)c.ToPointer(), (long)nPrimitives);
                        }
                        else
                        {
                            bc.SetColor(cConst, cConst);
                        }
                        bc.SetRadii((Single*)r.ToPointer(), (long)nPrimitives);
                        if (Scene.UploadGeometry(bc.Name))
                        {
                            UpdateCoordinatesGeometry();
                            return bc;
                        }
                        return 0u;

                    case GeometryType.BSplineLin:
                        BSplines7 bsl = Scene.SetupTriGeometry<BSplines7>(name, material + "_curve",
                            BSplines7.CreateLinN, nPrimitives);
                        if (bsl == null) return 0;

                        fixed (Vector3* arr = bsl.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        if (c != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = bsl.Colors)
                            {
                                OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            bsl.SetColor(cConst);
                        }
                        fixed (float* arr = bsl.Radii)
                        {
                            OS.MemCpy(new IntPtr(arr), r, nPrimitives * sizeof(float));
                        }
                        if (Scene.UploadGeometry(bsl.Name))
                        {
                            UpdateCoordinatesGeometry();
                            return bsl;
                        }
                        return 0u;
                    
                    case GeometryType.BSplineQuad:
                    case GeometryType.BSplineQuadRocaps:
                        // The plain and Rocaps variants differ only in the factory passed to
                        // SetupTriGeometry; the copying is the same.
                        BSplines7 bsq = type == GeometryType.BSplineQuad ?
                            Scene.SetupTriGeometry<BSplines7>(name, material + "_curve",
                            BSplines7.CreateQuadN, nPrimitives) :
                            Scene.SetupTriGeometry<BSplines7>(name, material + "_curve",
                            BSplines7.CreateQuadRocapsN, nPrimitives);
                        if (bsq == null) return 0;

                        fixed (Vector3* arr = bsq.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        if (c != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = bsq.Colors)
                            {
                                OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            bsq.SetColor(cConst);
                        }
                        fixed (float* arr = bsq.Radii)
                        {
                            OS.MemCpy(new IntPtr(arr), r, nPrimitives * sizeof(float));
                        }
                        if (Scene.UploadGeometry(bsq.Name))
                        {
                            UpdateCoordinatesGeometry();
                            return bsq;
                        }
                        return 0u;

                    case GeometryType.BSplineCube:
                    case GeometryType.BSplineCubeRocaps:
                        BSplines7 bsc = type == GeometryType.BSplineCube ?
                            Scene.SetupTriGeometry<BSplines7>(name, material + "_curve",
                            BSplines7.CreateCubeN, nPrimitives) :
                            Scene.SetupTriGeometry<BSplines7>(name, material + "_curve",
                            BSplines7.CreateCubeRocapsN, nPrimitives);
                        if (bsc == null) return 0;

                        fixed (Vector3* arr = bsc.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        if (c != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = bsc.Colors)
                            {
                                OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            bsc.SetColor(cConst);
                        }
                        fixed (float* arr = bsc.Radii)
                        {
                            OS.MemCpy(new IntPtr(arr), r, nPrimitives * sizeof(float));
                        }
                        if (Scene.UploadGeometry(bsc.Name))
                        {
                            UpdateCoordinatesGeometry();
                            return bsc;
                        }
                        return 0u;

                    case GeometryType.CatmullRom:
                    case GeometryType.CatmullRomRocaps:
                        BSplines7 crom = type == GeometryType.CatmullRom ?
                            Scene.SetupTriGeometry<BSplines7>(name, material + "_curve",
                            BSplines7.CreateCRomN, nPrimitives) :
                            Scene.SetupTriGeometry<BSplines7>(name, material + "_curve",
                            BSplines7.CreateCRomRocapsN, nPrimitives);
                        if (crom == null) return 0;

                        fixed (Vector3* arr = crom.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        if (c != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = crom.Colors)
                            {
                                OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            crom.SetColor(cConst);
                        }
                        fixed (float* arr = crom.Radii)
                        {
                            OS.MemCpy(new IntPtr(arr), r, nPrimitives * sizeof(float));
                        }
                        if (Scene.UploadGeometry(crom.Name))
                        {
                            UpdateCoordinatesGeometry();
                            return crom;
                        }
                        return 0u;

                    case GeometryType.OptixBezier:
                    case GeometryType.OptixBezierRocaps:
                        BSplines7 obez = type == GeometryType.OptixBezier ?
                            Scene.SetupTriGeometry<BSplines7>(name, material + "_curve",
                            BSplines7.CreateBezierN, nPrimitives) : Scene.SetupTriGeometry<BSplines7>(name, material + "_curve",
                            BSplines7.CreateBezierRocapsN, nPrimitives);
                        if (obez == null) return 0;

                        fixed (Vector3* arr = obez.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        if (c != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = obez.Colors)
                            {
                                OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            obez.SetColor(cConst);
                        }
                        fixed (float* arr = obez.Radii)
                        {
                            OS.MemCpy(new IntPtr(arr), r, nPrimitives * sizeof(float));
                        }
                        if (Scene.UploadGeometry(obez.Name))
                        {
                            UpdateCoordinatesGeometry();
                            return obez;
                        }
                        return 0u;

                    case GeometryType.Ribbon:
                        BSplines7 rbbn = Scene.SetupTriGeometry<BSplines7>(name, material + "_curve",
                            BSplines7.CreateRibbonN, nPrimitives);
                        if (rbbn == null) return 0;

                        fixed (Vector3* arr = rbbn.Positions)
                        {
                            OS.MemCpy(new IntPtr(arr), pos, 3 * nPrimitives * sizeof(float));
                        }
                        if (c != IntPtr.Zero)
                        {
                            fixed (Vector3* arr = rbbn.Colors)
                            {
                                OS.MemCpy(new IntPtr(arr), c, 3 * nPrimitives * sizeof(float));
                            }
                        }
                        else
                        {
                            rbbn.SetColor(cConst);
                        }
                        fixed (float* arr = rbbn.Radii)
                        {
                            OS.MemCpy(new IntPtr(arr), r, nPrimitives * sizeof(float));
                        }
                        if (Scene.UploadGeometry(rbbn.Name))
                        {
                            UpdateCoordinatesGeometry();
                            return rbbn;
                        }
                        return 0u;

                    default:
                        return 0u;
                    }
                }
            }
        }

        /// <summary>
        /// Updates a height-field mesh y(x, z). It can switch the material, resolves the floor
        /// level, then PrepareSurfaceGeometry builds the mask of changed buffers for
        /// UpdateGeometry. A NaN or MinValue floor keeps the stored level, and a mesh without a
        /// floor is forced to MinValue.
        /// </summary>
        public UInt32 UpdateSurfaceGeometry(String name, String material, int xSize, int zSize,
            IntPtr vPos, IntPtr nVec, IntPtr vColor, IntPtr fColor, float xMin, float xMax, float zMin, float zMax, float floorLevel)
        {
            Mesh7 mesh = GetGeometry(name) as Mesh7;
            if (mesh == null)
            {
                throw new ArgumentException($"Geometry instance {name} is not a mesh.");
            }
            if (!String.IsNullOrEmpty(material))
            {
                Scene.SetGeometryMaterial(mesh.Name, material + "_mesh");
            }
            if (mesh.Surface.HasFloor)
            {
                if (Single.IsNaN(floorLevel) || floorLevel == Single.MinValue)
                {
                    floorLevel = mesh.Surface.FloorLevel;
                }
            }
            else
            {
                floorLevel = Single.MinValue;
            }

            // Normals are recomputed when the mesh already has normals, new heights arrive, and no
            // normals are given.
            bool makeNormals = mesh.HasNormals && (vPos != IntPtr.Zero) && (nVec == IntPtr.Zero);
            var mask = PrepareSurfaceGeometry(mesh, xSize, zSize,
                vPos, nVec, vColor, fColor, xMin, xMax, zMin, zMax, floorLevel, makeNormals);
            mesh.TagOutdated();
            if (Scene.UpdateGeometry(mesh.Name, mask))
            {
                UpdateCoordinatesGeometry();
                return mesh;
            }
            return 0;
        }

        /// <summary>
        /// Creates a height-field mesh, or updates an existing mesh with that name; another
        /// geometry type under the name throws. The new mesh is filled by PrepareSurfaceGeometry
        /// and then uploaded.
        /// </summary>
        public UInt32 SetupSurfaceGeometry(String name, String material, int xSize, int zSize,
            IntPtr vPos, IntPtr nVec, IntPtr vColor, IntPtr fColor, float xMin, float xMax, float zMin, float zMax, float floorLevel, bool makeNormals)
        {
            Geometry7 geom;
            if (Scene.GeometryObjects.TryGetValue(name, out geom))
            {
                if (geom.Type == GeometryType.Mesh)
                {
                    return UpdateSurfaceGeometry(name, material, xSize, zSize,
                        vPos, nVec, vColor, fColor, xMin, xMax, zMin, zMax, floorLevel);
                }
                throw new ArgumentException($"Geometry instance {name} is not a mesh.");
            }

            Mesh7 mesh = Scene.SetupTriGeometry<Mesh7>(name, material + "_mesh", Mesh7.Create);
            if (mesh == null) return 0;
            var mask = PrepareSurfaceGeometry(mesh, xSize, zSize,
                vPos, nVec, vColor, fColor, xMin, xMax, zMin, zMax, floorLevel, makeNormals);
            if (Scene.UploadGeometry(mesh.Name))
            {
                UpdateCoordinatesGeometry();
                return mesh;
            }
            return 0;
        }

        /// <summary>
        /// Wireframe version of the height-field update: same floor rules, with the curve material
        /// and PrepareWireframeGeometry.
        /// </summary>
        public UInt32 UpdateWireframeGeometry(String name, String material, 
            int xSize, int zSize, IntPtr vPos, IntPtr vRadii, IntPtr vColor, IntPtr fColor,
            float xMin, float xMax, float zMin, float zMax, float floorLevel)
        {
            Graph7 graph = GetGeometry(name) as Graph7;
            if (graph == null)
            {
                throw new ArgumentException($"Geometry instance {name} is not a graph.");
            }
            if (!String.IsNullOrEmpty(material))
            {
                Scene.SetGeometryMaterial(graph.Name, material + "_curve");
            }
            if (graph.Surface.HasFloor)
            {
                if (Single.IsNaN(floorLevel) || floorLevel == Single.MinValue)
                {
                    floorLevel = graph.Surface.FloorLevel;
                }
            }
            else
            {
                floorLevel = Single.MinValue;
            }
            var mask = PrepareWireframeGeometry(graph, xSize, zSize,
                vPos, vRadii, vColor, fColor, xMin, xMax, zMin, zMax, floorLevel);
            graph.TagOutdated();
            if (Scene.UpdateGeometry(graph.Name, mask))
            {
                UpdateCoordinatesGeometry();
                return graph;
            }
            return 0;
        }

        /// <summary>
        /// Creates a height-field wireframe graph, or updates an existing graph of that name; any
        /// other type throws.
        /// </summary>
        public UInt32 SetupWireframeGeometry(String name, String material,
            int xSize, int zSize, IntPtr vPos, IntPtr vRadii, IntPtr vColor, IntPtr fColor,
            float xMin, float xMax, float zMin, float zMax, float floorLevel)
        {
            Geometry7 geom;
            if (Scene.GeometryObjects.TryGetValue(name, out geom))
            {
                if (geom.Type == GeometryType.Graph)
                {
                    return UpdateWireframeGeometry(name, material, xSize, zSize, vPos, vRadii, vColor, fColor,
                        xMin, xMax, zMin, zMax, floorLevel);
                }
                throw new ArgumentException($"Geometry instance {name} is not a graph.");
            }

            Graph7 graph = Scene.SetupTriGeometry<Graph7>(name, material + "_curve", Graph7.Create);
            if (graph == null) return 0;
            var mask = PrepareWireframeGeometry(graph, xSize, zSize,
                vPos, vRadii, vColor, fColor, xMin, xMax, zMin, zMax, floorLevel);
            if (Scene.UploadGeometry(graph.Name))
            {
                UpdateCoordinatesGeometry();
                return graph;
            }
            return 0;
        }

        // Grid indexes along the x/z surface border, side by side (z = zMin, x = xMax, z = zMax, x = xMin),
        // each side from its first to its last corner.
        private static long[][] SurfaceBorder(int xSize, int zSize)
        {
            // last is the index of the far corner. Example with xSize 3 and zSize 2: last is 5,
            // and the sides are {0,1,2}, {2,5}, {5,4,3} and {3,0}, with each pair of neighbouring
            // sides sharing a corner.
            long last = (long)xSize * zSize - 1;
            long[][] sides = { new long[xSize], new long[zSize], new long[xSize], new long[zSize] };
            for (long i = 0; i < xSize; i++)
            {
                sides[0][i] = i;
                sides[2][i] = last - i;
            }
            for (long i = 0; i < zSize; i++)
            {
                // Right column: the last vertex of each row, (i + 1) * xSize - 1.
                sides[1][i] = (i + 1) * xSize - 1;
                // Left column from far to near: last + 1 - (i + 1) * xSize.
                sides[3][i] = last + 1 - (i + 1) * xSize;
            }
            return sides;
        }

        // Grid vertices: heights (y) from vPos, x and z from the ranges; a NaN range keeps the previous one.
        // Returns true if the grid was changed.
        private static unsafe bool PrepareSurfaceGrid(Vector3[] positions, SurfaceProperties surface,
            int xSize, int zSize, IntPtr vPos, float xMin, float xMax, float zMin, float zMax, bool update)
        {
            // A NaN in either bound keeps the stored range. Both ranges are written back to
            // surface even when the grid is not rebuilt.
            Vector2 xRange = (Single.IsNaN(xMin) || Single.IsNaN(xMax)) ? surface.XRange : new Vector2(xMin, xMax);
            Vector2 zRange = (Single.IsNaN(zMin) || Single.IsNaN(zMax)) ? surface.ZRange : new Vector2(zMin, zMax);
            // The grid is rebuilt when the size changed, new heights were given or a range moved.
            // Otherwise the existing positions stay untouched.
            bool changed = update || (vPos != IntPtr.Zero) || (xRange != surface.XRange) || (zRange != surface.ZRange);
            surface.XRange = xRange;
            surface.ZRange = zRange;
            if (!changed)
            {
                return false;
            }
            // Even spacing: an x range of 0..2 with 3 columns gives dx = 1.
            float dx = (xRange.Y - xRange.X) / (xSize - 1);
            float dz = (zRange.Y - zRange.X) / (zSize - 1);
            // A null vPos gives a null pointer here, and the heights are then taken from the
            // current positions.
            float* y = (float*)vPos.ToPointer();
            fixed (Vector3* p = positions)
            {
                for (long iz = 0; iz < zSize; iz++)
                {
                    for (long ix = 0; ix < xSize; ix++)
                    {
                        // Row-major layout: the vertex at (ix, iz) has index iz * xSize + ix.
                        long i = iz * xSize + ix;
                        p[i] = new Vector3(xRange.X + ix * dx, y != null ? y[i] : p[i].Y, zRange.X + iz * dz);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Copies sz colors from vColor to the start of Colors, leaving any floor vertices after sz
        /// untouched. Returns the Colors bit, or 0 when no pointer was given.
        /// </summary>
        private static unsafe UInt32 CopySurfaceColors(Geometry7PointSet geom, long sz, IntPtr vColor)
        {
            if (vColor == IntPtr.Zero)
            {
                return 0;
            }
            fixed (Vector3* arr = geom.Colors)
            {
                OS.MemCpy(new IntPtr(arr), vColor, 3 * sz * sizeof(float));
            }
            return (uint)Buffers.Colors;
        }

        // Floor vertices (those after the grid): fColor, or the constant color in new buffers.
        private static unsafe UInt32 PrepareFloorColors(Geometry7PointSet geom, long sz, IntPtr fColor, bool update)
        {
            // Nothing to do without a floor color, unless the buffers were resized and the colors
            // are per vertex.
            if ((fColor == IntPtr.Zero) && (!update || geom.IsConstantColor))
            {
                return 0;
            }
            // With a constant color, the whole array is refilled first, so the grid vertices keep
            // that color after a resize.
            if (geom.IsConstantColor)
            {
                Array.Fill(geom.Colors, geom.ConstantColor);
            }
            // One color for the whole floor: the first Vector3 at fColor, or else the constant
            // color. It fills indexes sz through Size - 1.
            Vector3 c = (fColor != IntPtr.Zero) ? *(Vector3*)fColor.ToPointer() : geom.ConstantColor;
            Array.Fill(geom.Colors, c, (int)sz, (int)(geom.Size - sz));
            return (uint)Buffers.Colors;
        }

        /// <summary>
        /// Returns the Vectors bit when normals were computed or copied.
        /// </summary>
        private static unsafe UInt32 PrepareSurfaceNormals(Mesh7 mesh, long sz, IntPtr nVec, bool update, bool makeNormals)
        {
            UInt32 mask = 0;
            // Given normals on a size change, or on a mesh that had none, first get a normals
            // array of mesh size, with the vertex indexes copied as the normal indexes.
            if ((nVec != IntPtr.Zero) && (update || !mesh.HasNormals))
            {
                mesh.ResizeNormals(mesh.Size);
                mesh.Indexes.CopyTo(mesh.NormalsIndexes, 0);
            }
            else if (makeNormals)
            {
                mesh.MakeNormals();
                mask |= (uint)Buffers.Vectors;
            }

            // Only the first sz normals come from nVec. Wall and base normals are set by the
            // caller.
            if (nVec != IntPtr.Zero)
            {
                fixed (Vector3* arr = mesh.Normals)
                {
                    OS.MemCpy(new IntPtr(arr), nVec, 3 * sz * sizeof(float));
                }
                mask |= (uint)Buffers.Vectors;
            }
            return mask;
        }

        // Surface y(x, z) on the x/z grid; with a floor level, the walls from the border down to the floor
        // (each side: its border vertices, then the same at the floor level) and the base (four corners)
        // follow the grid vertices.
        private static unsafe UInt32 PrepareSurfaceGeometry(
            Mesh7 mesh, int xSize, int zSize,
            IntPtr vPos, IntPtr nVec, IntPtr vColor, IntPtr fColor,
            float xMin, float xMax, float zMin, float zMax, float floorLevel, bool makeNormals)
        {
            UInt32 mask = 0;
            // A change of grid size means new vertex and index buffers, so positions are then
            // required.
            bool update = (xSize != mesh.Surface.Size.X) || (zSize != mesh.Surface.Size.Y);
            if (update && (vPos == IntPtr.Zero))
            {
                throw new ArgumentNullException("Vertex positions are required on mesh size changes.");
            }
            mesh.Surface.Size = new UIntVector2((uint)xSize, (uint)zSize);
            // Compared before storing, so a new floor level alone still rebuilds the wall
            // positions.
            bool floorChanged = floorLevel != mesh.Surface.FloorLevel;
            mesh.Surface.FloorLevel = floorLevel;
            // Border lists exist only when there is a floor; null means a plain grid.
            long[][] border = mesh.Surface.HasFloor ? SurfaceBorder(xSize, zSize) : null;
            long sz = (long)xSize * (long)zSize;
            if (update)
            {
                // Example, 3×2 with a floor: 6 grid vertices, 4 * (3 + 2) = 20 wall vertices (two
                // per border entry) and 4 base corners, 30 in all.
                mesh.Resize(border != null ? sz + 4L * (xSize + zSize) + 4 : sz);
            }
            if (PrepareSurfaceGrid(mesh.Positions, mesh.Surface, xSize, zSize, vPos, xMin, xMax, zMin, zMax, update) || floorChanged)
            {
                if (border != null)
                {
                    fixed (Vector3* p = mesh.Positions)
                    {
                        // The walls start right after the grid. Each side's border copies take n
                        // slots and their floor copies the next n, so v skips past both before the
                        // next side.
                        long v = sz;
                        foreach (long[] side in border)
                        {
                            foreach (long i in side)
                            {
                                p[v] = p[i];
                                p[v + side.Length] = new Vector3(p[i].X, floorLevel, p[i].Z);
                                v++;
                            }
                            v += side.Length;
                        }
                        // Base corners: the first entry of each side, dropped to the floor level,
                        // in side order.
                        foreach (long[] side in border)
                        {
                            p[v++] = new Vector3(p[side[0]].X, floorLevel, p[side[0]].Z);
                        }
                    }
                }
                mask |= (uint)Buffers.Positions;
            }
            if (update)
            {
                // Extra index room: each side of n entries gives 2(n - 1) triangles and the base
                // gives 2. For 3×2 that is 12 + 2 = 14 triangles, or 3 * (4 * 5 - 6) = 42 indexes.
                // The returned value is where the plane's own indexes end.
                long m = mesh.InitIdxFromPlane(xSize, zSize, border != null ? 3 * (4L * (xSize + zSize) - 6) : 0);
                if (border != null)
                {
                    fixed (uint* idx = mesh.Indexes)
                    {
                        uint v = (uint)sz;
                        foreach (long[] side in border)
                        {
                            uint n = (uint)side.Length;
                            // Each border segment j..j+1 and the floor vertices j+n..j+n+1 below
                            // it form a quad split into two triangles.
                            for (uint j = v; j < v + n - 1; j++)
                            {
                                idx[m++] = j; idx[m++] = j + 1; idx[m++] = j + n + 1;
                                idx[m++] = j; idx[m++] = j + n + 1; idx[m++] = j + n;
                            }
                            // Skips this side's border block and floor block, each n long.
                            v += 2 * n;
                        }
                        // The base quad from the four floor corners.
                        idx[m++] = v; idx[m++] = v + 1; idx[m++] = v + 2;
                        idx[m++] = v; idx[m++] = v + 2; idx[m++] = v + 3;
                    }
                }
                mask |= (uint)Buffers.VertexIdx;
            }
            mask |= CopySurfaceColors(mesh, sz, vColor);
            if (border != null)
            {
                mask |= PrepareFloorColors(mesh, sz, fColor, update);
            }
            mask |= PrepareSurfaceNormals(mesh, sz, nVec, update, makeNormals);
            if ((nVec != IntPtr.Zero) && (border != null))
            {
                // walls and base take the normals of their faces
                fixed (Vector3* p = mesh.Positions, nrm = mesh.Normals)
                fixed (uint* idx = mesh.Indexes)
                {
                    // Wall triangles start after the grid's 6 * (xSize - 1) * (zSize - 1) indexes,
                    // which is 12 for 3×2. Each triangle's vertices get its face normal, and a
                    // later triangle overwrites the vertices it shares.
                    for (long t = 6L * (xSize - 1) * (zSize - 1); t < mesh.Indexes.Length; t += 3)
                    {
                        Vector3 f = Vector3.Cross(p[idx[t + 1]] - p[idx[t]], p[idx[t + 2]] - p[idx[t]]);
                        // Near-zero cross products are skipped, as happens when a border vertex
                        // lies at the floor level.
                        if (f.LengthSquared() > Single.Epsilon)
                        {
                            f = Vector3.Normalize(f);
                            nrm[idx[t]] = f; nrm[idx[t + 1]] = f; nrm[idx[t + 2]] = f;
                        }
                    }
                }
            }
            return mask;
        }

        // Wireframe of y(x, z) on the x/z grid; with a floor level, a vertex below each border vertex
        // follows the grid vertices, linked to the border vertex and to the next floor vertex.
        private static unsafe UInt32 PrepareWireframeGeometry(
            Graph7 graph, int xSize, int zSize,
            IntPtr vPos, IntPtr vRadii, IntPtr vColor, IntPtr fColor,
            float xMin, float xMax, float zMin, float zMax, float floorLevel)
        {
            UInt32 mask = 0;
            // A change of grid size needs both positions and radii, since the buffers are rebuilt.
            bool update = (xSize != graph.Surface.Size.X) || (zSize != graph.Surface.Size.Y);
            if (update)
            {
                if ((vPos == IntPtr.Zero) || (vRadii == IntPtr.Zero))
                {
                    throw new ArgumentNullException("Vertex and radii positions are required on graph size changes.");
                }
            }
            graph.Surface.Size = new UIntVector2((uint)xSize, (uint)zSize);
            bool floorChanged = floorLevel != graph.Surface.FloorLevel;
            graph.Surface.FloorLevel = floorLevel;
            long[] ring = null;
            if (graph.Surface.HasFloor)
            {
                // Each side drops its last entry, which is the next side's first. For 3×2 that
                // gives 2 * 5 - 4 = 6 entries: 0, 1, 2, 5, 4, 3.
                ring = new long[2L * (xSize + zSize) - 4];
                long k = 0;
                foreach (long[] side in SurfaceBorder(xSize, zSize))
                {
                    for (long j = 0; j < side.Length - 1; j++)
                    {
                        ring[k++] = side[j];
                    }
                }
            }
            long sz = (long)xSize * (long)zSize;
            if (update)
            {
                // One floor vertex per ring entry, placed after the grid.
                graph.Resize(ring != null ? sz + ring.Length : sz);
            }
            if (PrepareSurfaceGrid(graph.Positions, graph.Surface, xSize, zSize, vPos, xMin, xMax, zMin, zMax, update) || floorChanged)
            {
                if (ring != null)
                {
                    fixed (Vector3* p = graph.Positions)
                    {
                        for (long k = 0; k < ring.Length; k++)
                        {
                            // Floor vertex k sits under ring entry k, at the floor level.
                            p[sz + k] = new Vector3(p[ring[k]].X, floorLevel, p[ring[k]].Z);
                        }
                    }
                }
                mask |= (uint)Buffers.Positions;
            }
            if (vRadii != IntPtr.Zero)
            {
                fixed (Single* arr = graph.Radii)
                {
                    OS.MemCpy(new IntPtr(arr), vRadii, sz * sizeof(float));
                    // Each floor vertex takes the radius of the border vertex above it.
                    for (long k = 0; ring != null && k < ring.Length; k++)
                    {
                        arr[sz + k] = arr[ring[k]];
                    }
                }
                mask |= (uint)Buffers.Radii;
            }
            if (update)
            {
                // Reserves two edges per ring entry after the plane's edges and returns the next
                // free edge index.
                long c = graph.InitEdgesFromPlane(xSize, zSize, ring != null ? 2 * ring.Length : 0);
                if (ring != null)
                {
                    fixed (UIntVector2* e = graph.Edges)
                    {
                        for (long k = 0; k < ring.Length; k++)
                        {
                            // A vertical edge from the border vertex down to its floor vertex.
                            e[c++] = new UIntVector2((uint)ring[k], (uint)(sz + k));
                            // The modulo closes the floor loop: the last floor vertex links back
                            // to the first.
                            e[c++] = new UIntVector2((uint)(sz + k), (uint)(sz + (k + 1) % ring.Length));
                        }
                    }
                }
                mask |= (uint)Buffers.Edges;
            }
            mask |= CopySurfaceColors(graph, sz, vColor);
            if (ring != null)
            {
                mask |= PrepareFloorColors(graph, sz, fColor, update);
            }
            return mask;
        }

        /// <summary>
        /// Parametric-surface version: positions come in full from vPos (uSize * vSize vertices),
        /// indexes come from InitIdxFromParamSurface using the stored wrap flags, and there is no
        /// floor.
        /// </summary>
        private static unsafe UInt32 PrepareSurfaceGeometry(
            Mesh7 mesh, int uSize, int vSize,
            Vector3? cConst, IntPtr vPos, IntPtr nVec, IntPtr vColor, bool makeNormals)
        {
            UInt32 mask = 0;
            // A change in grid size resizes the buffers and rebuilds the indexes, so positions are
            // then required.
            bool update = (uSize != mesh.Surface.Size.X) || (vSize != mesh.Surface.Size.Y);
            if (update && (vPos == IntPtr.Zero))
            {
                throw new ArgumentNullException("Vertex positions are required on mesh size changes.");
            }
            mesh.Surface.Size = new UIntVector2((uint)uSize, (uint)vSize);
            long sz = (long)uSize * (long)vSize;
            if (update)
            {
                mesh.Resize(sz);
            }
            if (vPos != IntPtr.Zero)
            {
                fixed (Vector3* arr = mesh.Positions)
                {
                    OS.MemCpy(new IntPtr(arr), vPos, 3 * sz * sizeof(float));
                }
                mask |= (uint)Buffers.Positions;
            }
            if (update)
            {
                mesh.InitIdxFromParamSurface(uSize, vSize, mesh.Surface.WrapU, mesh.Surface.WrapV);
                mask |= (uint)Buffers.VertexIdx;
            }
            // The constant color is applied before any per-vertex colors, which then overwrite it.
            if (cConst.HasValue)
            {
                mesh.SetColor(cConst.Value);
                mask |= (uint)Buffers.Colors;
            }
            mask |= CopySurfaceColors(mesh, sz, vColor);
            mask |= PrepareSurfaceNormals(mesh, sz, nVec, update, makeNormals);
            return mask;
        }

        public UInt32 UpdateSurfaceGeometry(String name, String material, int uSize, int vSize, Vector3? cConst,
            IntPtr vPos, IntPtr nVec, IntPtr vColor)
        {
            Mesh7 mesh = GetGeometry(name) as Mesh7;
            if (mesh == null)
            {
                throw new ArgumentException($"Geometry instance {name} is not a mesh.");
            }
            if (!String.IsNullOrEmpty(material))
            {
                Scene.SetGeometryMaterial(mesh.Name, material + "_mesh");
            }
            // Normals are recomputed when the mesh has them, new positions arrive and none are
            // given.
            bool makeNormals = mesh.HasNormals && (vPos != IntPtr.Zero) && (nVec == IntPtr.Zero);
            var mask = PrepareSurfaceGeometry(mesh, uSize, vSize, cConst,
                vPos, nVec, vColor, makeNormals);
            mesh.TagOutdated();
            if (Scene.UpdateGeometry(mesh.Name, mask))
            {
                UpdateCoordinatesGeometry();
                return mesh;
            }
            return 0;
        }

        /// <summary>
        /// The wrap flags are set only when the mesh is created; updates through this method keep
        /// the stored ones.
        /// </summary>
        public UInt32 SetupSurfaceGeometry(String name, String material, int uSize, int vSize, Vector3 cConst,
                 IntPtr vPos, IntPtr nVec, IntPtr vColor, bool wrapU, bool wrapV, bool makeNormals)
        {
            Geometry7 geom;
            if (Scene.GeometryObjects.TryGetValue(name, out geom))
            {
                if (geom.Type == GeometryType.Mesh)
                {
                    return UpdateSurfaceGeometry(name, material, uSize, vSize, cConst,
                        vPos, nVec, vColor);
                }
                throw new ArgumentException($"Geometry instance {name} is not a mesh.");
            }

            Mesh7 mesh = Scene.SetupTriGeometry<Mesh7>(name, material + "_mesh", Mesh7.Create);
            if (mesh == null) return 0;
            mesh.Surface.WrapU = wrapU;
            mesh.Surface.WrapV = wrapV;
            var mask = PrepareSurfaceGeometry(mesh, uSize, vSize, cConst,
                vPos, nVec, vColor, makeNormals);
            if (Scene.UploadGeometry(mesh.Name))
            {
                UpdateCoordinatesGeometry();
                return mesh;
            }
            return 0;
        }

        /// <summary>
        /// Parametric wireframe: positions and radii for uSize * vSize vertices, with edges from
        /// InitIdxFromParamSurface and the stored wrap flags.
        /// </summary>
        private static unsafe UInt32 PrepareWireframeGeometry(
            Graph7 graph, int uSize, int vSize, Vector3? cConst,
            IntPtr vPos, IntPtr vRadii, IntPtr vColor)
        {
            UInt32 mask = 0;
            bool update = (uSize != graph.Surface.Size.X) || (vSize != graph.Surface.Size.Y);
            if (update)
            {
                if ((vPos == IntPtr.Zero) || (vRadii == IntPtr.Zero))
                {
                    throw new ArgumentNullException("Vertex and radii positions are required on graph size changes.");
                }
            }
            graph.Surface.Size = new UIntVector2((uint)uSize, (uint)vSize);
            long sz = (long)uSize * (long)vSize;
            if (update)
            {
                graph.Resize(sz);
            }
            if (vPos != IntPtr.Zero)
            {
                fixed (Vector3* arr = graph.Positions)
                {
                    OS.MemCpy(new IntPtr(arr), vPos, 3 * sz * sizeof(float));
                }
                mask |= (uint)Buffers.Positions;
            }
            if (vRadii != IntPtr.Zero)
            {
                fixed (Single* arr = graph.Radii)
                {
                    OS.MemCpy(new IntPtr(arr), vRadii, sz * sizeof(float));
                }
                mask |= (uint)Buffers.Radii;
            }
            if (update)
            {
                graph.InitIdxFromParamSurface(uSize, vSize, graph.Surface.WrapU, graph.Surface.WrapV);
                mask |= (uint)Buffers.Edges; //because wireframe
            }
            if (cConst.HasValue)
            {
                graph.SetColor(cConst.Value);
                mask |= (uint)Buffers.Colors;
            }
            mask |= CopySurfaceColors(graph, sz, vColor);
            return mask;
        }

        public UInt32 UpdateWireframeGeometry(String name, String material, int uSize, int vSize, Vector3? cConst,
            IntPtr vPos, IntPtr vRadii, IntPtr vColor)
        {
            Graph7 graph = GetGeometry(name) as Graph7;
            if (graph == null)
            {
                throw new ArgumentException($"Geometry instance {name} is not a graph.");
            }
            if (!String.IsNullOrEmpty(material))
            {
                Scene.SetGeometryMaterial(graph.Name, material + "_curve");
            }

            var mask = PrepareWireframeGeometry(graph, uSize, vSize, cConst,
                vPos, vRadii, vColor);
            graph.TagOutdated();
            if (Scene.UpdateGeometry(graph.Name, mask))
            {
                UpdateCoordinatesGeometry();
                return graph;
            }
            return 0;
        }

        public UInt32 SetupWireframeGeometry(String name, String material, int uSize, int vSize,
            Vector3 cConst, IntPtr vPos, IntPtr vRadii, IntPtr vColor, bool wrapU, bool wrapV)
        {
            Geometry7 geom;
            if (Scene.GeometryObjects.TryGetValue(name, out geom))
            {
                if (geom.Type == GeometryType.Graph)
                {
                    return UpdateWireframeGeometry(name, material, uSize, vSize, cConst,
                        vPos, vRadii, vColor);
                }
                throw new ArgumentException($"Geometry instance {name} is not a graph.");
            }

            Graph7 graph = Scene.SetupTriGeometry<Graph7>(name, material + "_curve", Graph7.Create);
            if (graph == null) return 0;
            // Stored before PrepareWireframeGeometry, which reads them when it builds the edges.
            graph.Surface.WrapU = wrapU;
            graph.Surface.WrapV = wrapV;
            var mask = PrepareWireframeGeometry(graph, uSize, vSize, cConst,
                vPos, vRadii, vColor);
            if (Scene.UploadGeometry(graph.Name))
            {
                UpdateCoordinatesGeometry();
                return graph;
            }
            return 0;
        }

        /// <summary>
        /// Updates a general graph. The vertex count follows nVertices when it is positive and
        /// positions are given. Edges are resized when missing or when a positive count differs.
        /// Returns 0 when the name is not a graph, while the surface methods throw instead.
        /// </summary>
        public unsafe UInt32 UpdateGraphGeometry(String name, String material,
            int nVertices, int nEdges,
            Vector3? cConst, IntPtr vPos, IntPtr vRadii, IntPtr vEdges, IntPtr vColor)
        {
            Graph7 graph = GetGeometry(name) as Graph7;
            if (graph == null)
            {
                return 0;
            }
            if (!String.IsNullOrEmpty(material))
            {
                Scene.SetGeometryMaterial(graph.Name, material + "_curve");
            }
            UInt32 mask = 0;
            if (vPos != IntPtr.Zero)
            {
                // With nVertices 0 the size is kept, but the copy then moves zero bytes.
                if ((nVertices > 0) && (nVertices != graph.Size))
                {
                    graph.Resize(nVertices);
                }
                fixed (Vector3* arr = graph.Positions)
                {
                    OS.MemCpy(new IntPtr(arr), vPos, 3L * nVertices * sizeof(float));
                }
                mask |= (uint)Buffers.Positions;
            }
            if (vRadii != IntPtr.Zero)
            {
                fixed (float* arr = graph.Radii)
                {
                    OS.MemCpy(new IntPtr(arr), vRadii, nVertices * sizeof(float));
                }
                mask |= (uint)Buffers.Radii;
            }
            if (vEdges != IntPtr.Zero)
            {
                if ((graph.Edges == null) || ((nEdges > 0) && (nEdges != graph.Edges.Length)))
                {
                    graph.ResizeIdx(nEdges);
                }
                fixed (UIntVector2* arr = graph.Edges)
                {
                    // Each edge is two 32-bit indexes: 2 * nEdges * 4 bytes, so 100 edges copy 800
                    // bytes.
                    OS.MemCpy(new IntPtr(arr), vEdges, 2L * nEdges * sizeof(float));
                }
                mask |= (uint)Buffers.Edges;
            }
            if (cConst.HasValue)
            {
                graph.SetColor(cConst.Value);
                mask |= (uint)Buffers.Colors;
            }
            if (vColor != IntPtr.Zero)
            {
                fixed (Vector3* arr = graph.Colors)
                {
                    // The color count uses the graph's current size, not nVertices.
                    OS.MemCpy(new IntPtr(arr), vColor, 3 * graph.Size * sizeof(float));
                }
                mask |= (uint)Buffers.Colors;
            }
            graph.TagOutdated();
            if (Scene.UpdateGeometry(graph.Name, mask))
            {
                UpdateCoordinatesGeometry();
                return graph;
            }
            return 0;
        }

        public unsafe UInt32 SetupGraphGeometry(String name, String material,
            int nVertices, int nEdges,
            Vector3? cConst, IntPtr vPos, IntPtr vRadii, IntPtr vEdges, IntPtr vColor)
        {
            Geometry7 geom;
            if (Scene.GeometryObjects.TryGetValue(name, out geom))
            {
                if (geom.Type == GeometryType.Graph)
                {
                    return UpdateGraphGeometry(name, material, nVertices, nEdges, cConst,
                        vPos, vRadii, vEdges, vColor);
                }
                throw new ArgumentException($"Geometry instance {name} is not graph.");
            }

            // A new graph reads positions, radii and edges for nVertices and nEdges without null
            // checks; colors are optional.
            Graph7 graph = Scene.SetupTriGeometry<Graph7>(name, material + "_curve", Graph7.CreateN, nVertices);
            if (graph == null) return 0;

            fixed (Vector3* arr = graph.Positions)
            {
                OS.MemCpy(new IntPtr(arr), vPos, 3L * nVertices * sizeof(float));
            }
            fixed (float* arr = graph.Radii)
            {
                OS.MemCpy(new IntPtr(arr), vRadii, nVertices * sizeof(float));
            }
            if (cConst.HasValue)
            {
                graph.SetColor(cConst.Value);
            }
            if (vColor != IntPtr.Zero)
            {
                fixed (Vector3* arr = graph.Colors)
                {
                    OS.MemCpy(new IntPtr(arr), vColor, 3L * nVertices * sizeof(float));
                }
            }
            graph.ResizeIdx(nEdges);
            fixed (UIntVector2* arr = graph.Edges)
            {
                OS.MemCpy(new IntPtr(arr), vEdges, 2L * nEdges * sizeof(float));
            }
            if (Scene.UploadGeometry(graph.Name))
            {
                UpdateCoordinatesGeometry();
                return graph;
            }
            return 0;
        }

        /// <summary>
        /// Updates a triangle mesh. Each buffer is replaced only when its pointer or count is
        /// given. Newly sized normal and texture index arrays copy the vertex indexes when no
        /// indexes of their own are supplied.
        /// </summary>
        public unsafe UInt32 UpdateMeshGeometry(String name, String material,
            int nVertices, int nTriangles, int nColors, int nNormals, int nUV,
            Vector3? cConst, IntPtr vPos, IntPtr vIdx, IntPtr vColor,
            IntPtr nVec, IntPtr nIdx, IntPtr uvMap, IntPtr uvIdx)
        {
            Mesh7 mesh = GetGeometry(name) as Mesh7;
            if (mesh == null)
            {
                return 0;
            }
            if (!String.IsNullOrEmpty(material))
            {
                Scene.SetGeometryMaterial(mesh.Name, material + "_mesh");
            }
            UInt32 mask = 0;
            // Decided before any change: normals are recomputed when the mesh has them and new
            // vertices or triangles arrive without normals.
            bool makeNormals = mesh.HasNormals && (nNormals == 0) && ((nVertices > 0) || (nTriangles > 0));
            if (vPos != IntPtr.Zero)
            {
                if ((nVertices > 0) && (nVertices != mesh.Size))
                {
                    mesh.Resize(nVertices);
                }
                fixed (Vector3* arr = mesh.Positions)
                {
                    OS.MemCpy(new IntPtr(arr), vPos, 3L * nVertices * sizeof(float));
                }
                mask |= (uint)Buffers.Positions;
            }
            if (vIdx != IntPtr.Zero)
            {
                // Index storage is resized when missing or when a positive triangle count differs:
                // 10 triangles need 30 indexes.
                if (mesh.Indexes == null || ((nTriangles > 0) && (3 * nTriangles != mesh.Indexes.Length)))
                {
                    mesh.ResizeIdx(3 * nTriangles);
                }
                fixed (uint* arr = mesh.Indexes)
                {
                    // uint and float are both 4 bytes, so 3 * nTriangles * 4 bytes are copied.
                    OS.MemCpy(new IntPtr(arr), vIdx, 3L * nTriangles * sizeof(float));
                }
                mask |= (uint)Buffers.VertexIdx;
            }
            if (cConst.HasValue)
            {
                mesh.SetColor(cConst.Value);
                mask |= (uint)Buffers.Colors;
            }
            if ((vColor != IntPtr.Zero) && (nColors > 0))
            {
                fixed (Vector3* arr = mesh.Colors)
                {
                    OS.MemCpy(new IntPtr(arr), vColor, 3L * nColors * sizeof(float));
                }
                mask |= (uint)Buffers.Colors;
            }
            if (nNormals > 0)
            {
                bool setNormalsIdx = false;
                // A new normals count resizes the array and marks that the normal indexes need
                // filling.
                if (mesh.Normals == null || (nNormals != mesh.Normals.Length))
                {
                    mesh.ResizeNormals(nNormals);
                    setNormalsIdx = true;
                }
                if (nVec != IntPtr.Zero)
                {
                    fixed (Vector3* arr = mesh.Normals)
                    {
                        OS.MemCpy(new IntPtr(arr), nVec, 3L * nNormals * sizeof(float));
                    }
                    mask |= (uint)Buffers.Vectors;
                }
                if (nIdx != IntPtr.Zero)
                {
                    fixed (uint* arr1 = mesh.NormalsIndexes)
                    {
                        // Normal indexes match the vertex indexes one to one, so their count is
                        // mesh.Indexes.Length.
                        OS.MemCpy(new IntPtr(arr1), nIdx, mesh.Indexes.Length * sizeof(uint));
                    }
                    mask |= (uint)Buffers.NormalIdx;
                }
                else if (setNormalsIdx)
                {
                    // Without given indexes, freshly sized normals reuse the vertex indexes, so
                    // each vertex takes the normal at its own index.
                    fixed (uint* arr1 = mesh.NormalsIndexes, arr2 = mesh.Indexes)
                    {
                        OS.MemCpy(new IntPtr(arr1), new IntPtr(arr2), mesh.Indexes.Length * sizeof(uint));
                    }
                    mask |= (uint)Buffers.NormalIdx;
                }
            }
            if (makeNormals)
            {
                mesh.MakeNormals();
            }

            if (nUV > 0)
            {
                bool setIdx = false;
                // A new UV count resizes the map and marks that the texture indexes need filling.
                if (mesh.TextureMap == null || (nUV != mesh.TextureMap.Length))
                {
                    mesh.ResizeTextureMap(nUV);
                    setIdx = true;
                }
                fixed (Vector2* arr = mesh.TextureMap)
                {
                    OS.MemCpy(new IntPtr(arr), uvMap, 2L * nUV * sizeof(float));
                }
                mask |= (uint)Buffers.TextureMap;

                if (uvIdx != IntPtr.Zero)
                {
                    fixed (uint* arr = mesh.TextureMapIndexes)
                    {
                        OS.MemCpy(new IntPtr(arr), uvIdx, mesh.Indexes.Length * sizeof(uint));
                    }
                }
                else if (setIdx)
                {
                    // Freshly sized texture coordinates reuse the vertex indexes when none are
                    // given.
                    fixed (uint* arr1 = mesh.TextureMapIndexes, arr2 = mesh.Indexes)
                    {
                        OS.MemCpy(new IntPtr(arr1), new IntPtr(arr2), mesh.Indexes.Length * sizeof(uint));
                    }
                }
            }
            mesh.TagOutdated();
            if (Scene.UpdateGeometry(mesh.Name, mask))
            {
                UpdateCoordinatesGeometry();
                return mesh;
            }
            return 0;
        }

        /// <summary>
        /// Creates a mesh, or updates an existing mesh of that name; any other type throws.
        /// Positions, vertex indexes and, when counts are positive, normals and UV maps are read
        /// without null checks.
        /// </summary>
        public unsafe UInt32 SetupMeshGeometry(String name, String material,
            int nVertices, int nTriangles, int nColors, int nNormals, int nUV,
            Vector3? cConst, IntPtr vPos, IntPtr vIdx, IntPtr vColor,
            IntPtr nVec, IntPtr nIdx, IntPtr uvMap, IntPtr uvIdx, bool makeNormals)
        {
            Geometry7 geom;
            if (Scene.GeometryObjects.TryGetValue(name, out geom))
            {
                if (geom.Type == GeometryType.Mesh)
                {
                    return UpdateMeshGeometry(name, material, nVertices, nTriangles, nColors, nNormals, nUV,
                        cConst, vPos, vIdx, vColor, nVec, nIdx, uvMap, uvIdx);
                }
                throw new ArgumentException($"Geometry instance {name} is not mesh.");
            }

            Mesh7 mesh = Scene.SetupTriGeometry<Mesh7>(name, material + "_mesh", Mesh7.CreateN, nVertices);
            if (mesh == null) return 0;

            fixed (Vector3* arr = mesh.Positions)
            {
                OS.MemCpy(new IntPtr(arr), vPos, 3L * nVertices * sizeof(float));
            }
            if (cConst.HasValue)
            {
                mesh.SetColor(cConst.Value);
            }
            if ((vColor != IntPtr.Zero) && (nColors > 0))
            {
                fixed (Vector3* arr = mesh.Colors)
                {
                    OS.MemCpy(new IntPtr(arr), vColor, 3L * nColors * sizeof(float));
                }
            }
            // Three indexes per triangle.
            mesh.ResizeIdx(3 * nTriangles);
            fixed (uint* arr = mesh.Indexes)
            {
                OS.MemCpy(new IntPtr(arr), vIdx, 3L * nTriangles * sizeof(float));
            }
            if (nNormals > 0)
            {
                mesh.ResizeNormals(nNormals);
                fixed (Vector3* arr = mesh.Normals)
                {
                    OS.MemCpy(new IntPtr(arr), nVec, 3L * nNormals * sizeof(float));
                }
                if (nIdx != IntPtr.Zero)
                {
                    fixed (uint* arr = mesh.NormalsIndexes)
                    {
                        OS.MemCpy(new IntPtr(arr), nIdx, 3L * nTriangles * sizeof(float));
                    }
                }
                else
                {
                    // Without normal indexes, the vertex indexes are used, so each vertex uses the
                    // normal at its own index.
                    fixed (uint* arr = mesh.NormalsIndexes)
                    {
                        OS.MemCpy(new IntPtr(arr), vIdx, 3L * nTriangles * sizeof(float));
                    }
                }
            }
            else if (makeNormals)
            {
                // Used only when no normals were given.
                mesh.MakeNormals();
            }

            if (nUV > 0)
            {
                mesh.ResizeTextureMap(nUV);
                fixed (Vector2* arr = mesh.TextureMap)
                {
                    OS.MemCpy(new IntPtr(arr), uvMap, 2L * nUV * sizeof(float));
                }
                if (uvIdx != IntPtr.Zero)
                {
                    fixed (uint* arr = mesh.TextureMapIndexes)
                    {
                        OS.MemCpy(new IntPtr(arr), uvIdx, 3L * nTriangles * sizeof(float));
                    }
                }
                else
                {
                    // Without UV indexes, the vertex indexes are used.
                    fixed (uint* arr = mesh.TextureMapIndexes)
                    {
                        OS.MemCpy(new IntPtr(arr), vIdx, 3L * nTriangles * sizeof(float));
                    }
                }
            }
            if (Scene.UploadGeometry(mesh.Name))
            {
                UpdateCoordinatesGeometry();
                return mesh;
            }
            return 0;
        }
        #endregion Geometry
        #region Manipulations

        /// <summary>
        /// Changes a light in three steps: read it, change it, then write it back and rebuild the
        /// lights. All three are needed for the change to render.
        /// </summary>
        public void MoveLightBy(String name, Vector3 shift)
        {
            LightDefinition lig = Scene.Lights[name];
            lig.Position = lig.Position + shift;
            Scene.SetLight(name, lig);
            Scene.SetupLights();
        }

        /// <summary>
        /// Same read, change, write-back sequence, with RotateBy applied to the light.
        /// </summary>
        public void RotateLightBy(String name, Matrix4x4 m)
        {
            LightDefinition lig = Scene.Lights[name];
            lig.RotateBy(m);
            Scene.SetLight(name, lig);
            Scene.SetupLights();
        }

        /// <summary>
        /// Same read, change, write-back sequence, with ScaleBy applied to the light.
        /// </summary>
        public void ScaleLightBy(String name, Single s)
        {
            LightDefinition lig = Scene.Lights[name];
            lig.ScaleBy(s);
            Scene.SetLight(name, lig);
            Scene.SetupLights();
        }

        /// <summary>
        /// With update false, only the geometry data in memory changes. UpdateGeometryBuffers can
        /// send it later.
        /// </summary>
        public void MoveGeometryBy(String name, Vector3 v, bool update)
        {
            Geometry7 geom = GetGeometry(name);
            geom.MoveBy(v);
            if (update)
            {
                // A fixed buffer mask shared by every move and rotate overload; the scale
                // overloads use a different one.
                Scene.UpdateGeometry(name, 4065u, false);
            }
        }

        /// <summary>
        /// idx selects one primitive to move; the rest stay in place.
        /// </summary>
        public void MoveGeometryBy(String name, Vector3 v, Int64 idx, bool update)
        {
            Geometry7 geom = GetGeometry(name);
            geom.MoveBy(v, idx);
            if (update)
            {
                Scene.UpdateGeometry(name, 4065u, false);
            }
        }

        /// <summary>
        /// Rotation uses the same fixed mask as moving.
        /// </summary>
        public void RotateGeometryBy(String name, Matrix4x4 m, bool update)
        {
            Geometry7 geom = GetGeometry(name);
            geom.RotateBy(m);
            if (update)
            {
                Scene.UpdateGeometry(name, 4065u, false);
            }
        }

        public void RotateGeometryBy(String name, Matrix4x4 m, Int64 idx, bool update)
        {
            Geometry7 geom = GetGeometry(name);
            geom.RotateBy(m, idx);
            if (update)
            {
                Scene.UpdateGeometry(name, 4065u, false);
            }
        }

        public void RotateGeometryBy(String name, Matrix4x4 m, Vector3 c, bool update)
        {
            Geometry7 geom = GetGeometry(name);
            geom.RotateBy(m, c);
            if (update)
            {
                Scene.UpdateGeometry(name, 4065u, false);
            }
        }

        public void RotateGeometryBy(String name, Matrix4x4 m, Vector3 c, Int64 idx, bool update)
        {
            Geometry7 geom = GetGeometry(name);
            geom.RotateBy(m, c, idx);
            if (update)
            {
                Scene.UpdateGeometry(name, 4065u, false);
            }
        }

        /// <summary>
        /// Scaling sends a fixed mask different from the move and rotate mask.
        /// </summary>
        public void ScaleGeometryBy(String name, Single s, bool update)
        {
            Geometry7 geom = GetGeometry(name);
            geom.ScaleBy(s);
            if (update)
            {
                Scene.UpdateGeometry(name, 4081u, false);
            }
        }

        public void ScaleGeometryBy(String name, Single s, Int64 idx, bool update)
        {
            Geometry7 geom = GetGeometry(name);
            geom.ScaleBy(s, idx);
            if (update)
            {
                Scene.UpdateGeometry(name, 4081u, false);
            }
        }

        public void ScaleGeometryBy(String name, Single s, Vector3 c, bool update)
        {
            Geometry7 geom = GetGeometry(name);
            geom.ScaleBy(s, c);
            if (update)
            {
                Scene.UpdateGeometry(name, 4081u, false);
            }
        }

        public void ScaleGeometryBy(String name, Single s, Vector3 c, Int64 idx, bool update)
        {
            Geometry7 geom = GetGeometry(name);
            geom.ScaleBy(s, c, idx);
            if (update)
            {
                Scene.UpdateGeometry(name, 4081u, false);
            }
        }

        /// <summary>
        /// Per-axis scale version; same mask as the uniform scale.
        /// </summary>
        public void ScaleGeometryBy(String name, Vector3 s, bool update)
        {
            Geometry7 geom = GetGeometry(name);
            geom.ScaleBy(s);
            if (update)
            {
                Scene.UpdateGeometry(name, 4081u, false);
            }
        }

        public void ScaleGeometryBy(String name, Vector3 s, Int64 idx, bool update)
        {
            Geometry7 geom = GetGeometry(name);
            geom.ScaleBy(s, idx);
            if (update)
            {
                Scene.UpdateGeometry(name, 4081u, false);
            }
        }

        public void ScaleGeometryBy(String name, Vector3 s, Vector3 c, bool update)
        {
            Geometry7 geom = GetGeometry(name);
            geom.ScaleBy(s, c);
            if (update)
            {
                Scene.UpdateGeometry(name, 4081u, false);
            }
        }

        public void ScaleGeometryBy(String name, Vector3 s, Vector3 c, Int64 idx, bool update)
        {
            Geometry7 geom = GetGeometry(name);
            geom.ScaleBy(s, c, idx);
            if (update)
            {
                Scene.UpdateGeometry(name, 4081u, false);
            }
        }

        /// <summary>
        /// Sends a caller-chosen mask; forced is passed straight through to the scene.
        /// </summary>
        public void UpdateGeometryBuffers(String name, UInt32 mask, bool forced)
        {
            Scene.UpdateGeometry(name, mask, forced);
        }
        #endregion Manipulations
        #region Coordinates

        /// <summary>
        /// Overlay geometry named "sys_coordinates". It is null until SetCoordinatesGeometry runs
        /// and is reset to null when a scene is reloaded.
        /// </summary>
        private Parallelograms7 _coordinatesGeometry;
        private Coordinates _coordinates;

        /// <summary>
        /// Reserved for coordinate system geometry
        /// </summary>
        public void SetCoordinatesGeometry(Coordinates mode, float thickness)
        {
            // Built once per scene: a flat material and a parallelogram set with a front-face
            // intersection program, uploaded empty and filled below.
            if (_coordinatesGeometry == null)
            {
                if (!Scene.Materials.ContainsKey("sys_flat_pri"))
                {
                    Scene.SetupMaterial("sys_flat_pri",
                        RadianceClosestHitProgram7.PriFlat, ShadowClosestHitProgram7.Default,
                        null, default, default, default, default, default, default, default);
                }
                _coordinatesGeometry = Scene.SetupGeometry<Parallelograms7>("sys_coordinates", "sys_flat_pri",
                                    Parallelograms7.FrontISecProgram, Parallelograms7.Create);
                Scene.UploadGeometry(_coordinatesGeometry.Name);
            }
            // The mode and thickness are stored first so the refit below uses them.
            _coordinates = mode;
            _coordinatesGeomThickness = thickness;
            UpdateCoordinatesGeometry();
        }

        /// <summary>
        /// Refits the overlay to the bounds of all geometry not named "sys_". Every successful
        /// geometry change calls it, and Hidden mode empties the overlay.
        /// </summary>
        public void UpdateCoordinatesGeometry()
        {
            Vector3 c = new Vector3(0.0f);
            Vector3 min = new Vector3(float.MaxValue);
            Vector3 max = new Vector3(float.MinValue);
            UInt32 changeMask;
            if (_coordinates != DralaRia.SharpOptiX.Py.Coordinates.Hidden)
            {
                // Luminance with weights 0.3, 0.59 and 0.11. A bright background gets near-black
                // bars, a dark one near-white bars. The default bg_color of 0.01 gives 0.01, so
                // the bars are 0.99.
                if (Vector3.Dot(Scene.VarFloat3["bg_color"], new Vector3(0.3f, 0.59f, 0.11f)) > 0.5f)
                {
                    c = new Vector3(0.01f);
                }
                else
                {
                    c = new Vector3(0.99f);
                }

                foreach (var item in Scene.GeometryObjects.Values)
                {
                    if (!item.Name.StartsWith("sys_"))
                    {
                        min = Vector3.Min(min, item.Min);
                        max = Vector3.Max(max, item.Max);
                    }
                }
                // The box grows around its centre by the margin: half-extent times 1.2.
                var t = 0.5f * (min + max);
                var d = 0.5f * _coordinatesGeomSizeMargin * (max - min);
                min = t - d;
                max = t + d;
            }
            switch (_coordinates)
            {
                case DralaRia.SharpOptiX.Py.Coordinates.Axes:
                    changeMask = UpdateCoordinatesAxesGeometry(min, max, c);   
                    break;
                case DralaRia.SharpOptiX.Py.Coordinates.Box:
                    changeMask = UpdateCoordinatesBoxGeometry(min, max, c);
                    break;
                case DralaRia.SharpOptiX.Py.Coordinates.Hidden:
                default:
                    changeMask = ClearCoordinatesGeometry();
                    break;
            }
            // Does nothing to the scene until the overlay exists.
            if (_coordinatesGeometry != null)
            {
                _coordinatesGeometry.TagOutdated();
                Scene.UpdateGeometry(_coordinatesGeometry.Name, changeMask);
            }
        }

        /// <summary>
        /// Builds 24 flat bars, four on each face of the box. Each bar is a parallelogram with
        /// corner Positions[i] and edges U[i] and V[i]: one edge runs the length of the box side
        /// and the other is the bar width.
        /// </summary>
        private UInt32 UpdateCoordinatesBoxGeometry(Vector3 min, Vector3 max, Vector3 c)
        {
            // The positions, U, V and colors flags, added and ORed together into one mask.
            UInt32 changeMask = (uint)Buffers.Positions + //VerticesFlag | UVectorsFlag | VVectorsFlag
                (uint)Buffers.U + (uint)Buffers.V 
                + (uint)Buffers.Colors | (uint)(Buffers.U | Buffers.V);
            // Resized only when the count differs from 24.
            if (_coordinatesGeometry.Size != 24)
            {
                _coordinatesGeometry.Resize(24);
            }
            _coordinatesGeometry.SetColor(c);
            var sz = max - min;
            float szMax = VectorHelper.Max(sz);
            float szMin = VectorHelper.Min(sz);
            float szMid;
            // szMid takes a component that lies within [szMin, szMax]. The first branch takes sz.X
            // whenever it does.
            if (sz.X >= szMin && sz.X <= szMax)
            {
                szMid = sz.X;
            }
            else if (sz.Y >= szMin && sz.Y <= szMax)
            {
                szMid = sz.Y;
            }
            else
            {
                szMid = sz.Z;
            }
            // Example: scale 0.0025, thickness 1 and szMid 12 give a width of 0.03.
            float thick = _coordinatesGeomThicknessScale * _coordinatesGeomThickness * szMid;
            // Bars 0–3 frame the z = min face: bottom and top bars along x, left and right bars
            // along y.
            _coordinatesGeometry.Positions[0] = min;
            _coordinatesGeometry.U[0] = new Vector3(sz.X, 0.0f, 0.0f);
            _coordinatesGeometry.V[0] = new Vector3(0.0f, thick, 0.0f);

            _coordinatesGeometry.Positions[1] = new Vector3(min.X, max.Y - thick, min.Z);
            _coordinatesGeometry.U[1] = new Vector3(sz.X, 0.0f, 0.0f);
            _coordinatesGeometry.V[1] = new Vector3(0.0f, thick, 0.0f);

            _coordinatesGeometry.Positions[2] = min;
            _coordinatesGeometry.U[2] = new Vector3(thick, 0.0f, 0.0f);
            _coordinatesGeometry.V[2] = new Vector3(0.0f, sz.Y, 0.0f);

            _coordinatesGeometry.Positions[3] = new Vector3(max.X - thick, min.Y, min.Z);
            _coordinatesGeometry.U[3] = new Vector3(thick, 0.0f, 0.0f);
            _coordinatesGeometry.V[3] = new Vector3(0.0f, sz.Y, 0.0f);

            // Bars 4–7 frame the z = max face, with U and V swapped. That reverses each bar's
            // orientation relative to bars 0–3.
            _coordinatesGeometry.Positions[4] = new Vector3(min.X, min.Y, max.Z);
            _coordinatesGeometry.V[4] = new Vector3(sz.X, 0.0f, 0.0f);
            _coordinatesGeometry.U[4] = new Vector3(0.0f, thick, 0.0f);

            _coordinatesGeometry.Positions[5] = new Vector3(min.X, max.Y - thick, max.Z);
            _coordinatesGeometry.V[5] = new Vector3(sz.X, 0.0f, 0.0f);
            _coordinatesGeometry.U[5] = new Vector3(0.0f, thick, 0.0f);

            _coordinatesGeometry.Positions[6] = new Vector3(min.X, min.Y, max.Z);
            _coordinatesGeometry.V[6] = new Vector3(thick, 0.0f, 0.0f);
            _coordinatesGeometry.U[6] = new Vector3(0.0f, sz.Y, 0.0f);

            _coordinatesGeometry.Positions[7] = new Vector3(max.X - thick, min.Y, max.Z);
            _coordinatesGeometry.V[7] = new Vector3(thick, 0.0f, 0.0f);
            _coordinatesGeometry.U[7] = new Vector3(0.0f, sz.Y, 0.0f);

            // Bars 8–11 frame the x = min face: bars along -z at the bottom and top, and bars
            // along y at each z end.
            _coordinatesGeometry.Positions[8] = new Vector3(min.X, min.Y, max.Z);
            _coordinatesGeometry.U[8] = new Vector3(0.0f, 0.0f, -sz.Z);
            _coordinatesGeometry.V[8] = new Vector3(0.0f, thick, 0.0f);

            _coordinatesGeometry.Positions[9] = new Vector3(min.X, max.Y - thick, max.Z);
            _coordinatesGeometry.U[9] = new Vector3(0.0f, 0.0f, -sz.Z);
            _coordinatesGeometry.V[9] = new Vector3(0.0f, thick, 0.0f);

            _coordinatesGeometry.Positions[10] = new Vector3(min.X, min.Y, min.Z + thick);
            _coordinatesGeometry.U[10] =  new Vector3(0.0f, 0.0f, -thick);
            _coordinatesGeometry.V[10] = new Vector3(0.0f, sz.Y, 0.0f);

            _coordinatesGeometry.Positions[11] = new Vector3(min.X, min.Y, max.Z);
            _coordinatesGeometry.U[11] = new Vector3(0.0f, 0.0f, -thick);
            _coordinatesGeometry.V[11] = new Vector3(0.0f, sz.Y, 0.0f);

            // Bars 12–15 frame the x = max face, with U and V swapped compared with 8–11.
            _coordinatesGeometry.Positions[12] = new Vector3(max.X, min.Y, max.Z);
            _coordinatesGeometry.V[12] = new Vector3(0.0f, 0.0f, -sz.Z);
            _coordinatesGeometry.U[12] = new Vector3(0.0f, thick, 0.0f);

            _coordinatesGeometry.Positions[13] = new Vector3(max.X, max.Y - thick, max.Z);
            _coordinatesGeometry.V[13] = new Vector3(0.0f, 0.0f, -sz.Z);
            _coordinatesGeometry.U[13] = new Vector3(0.0f, thick, 0.0f);

            _coordinatesGeometry.Positions[14] = new Vector3(max.X, min.Y, min.Z + thick);
            _coordinatesGeometry.V[14] = new Vector3(0.0f, 0.0f, -thick);
            _coordinatesGeometry.U[14] = new Vector3(0.0f, sz.Y, 0.0f);

            _coordinatesGeometry.Positions[15] = new Vector3(max.X, min.Y, max.Z);
            _coordinatesGeometry.V[15] = new Vector3(0.0f, 0.0f, -thick);
            _coordinatesGeometry.U[15] = new Vector3(0.0f, sz.Y, 0.0f);

            // Bars 16–19 frame the y = min face: bars along x at each z end, and bars along -z at
            // each x end.
            _coordinatesGeometry.Positions[16] = new Vector3(min.X, min.Y, min.Z);
            _coordinatesGeometry.U[16] = new Vector3(0.0f, 0.0f, thick);
            _coordinatesGeometry.V[16] = new Vector3(sz.X, 0.0f, 0.0f);

            _coordinatesGeometry.Positions[17] = new Vector3(min.X, min.Y, max.Z - thick);
            _coordinatesGeometry.U[17] = new Vector3(0.0f, 0.0f, thick);
            _coordinatesGeometry.V[17] = new Vector3(sz.X, 0.0f, 0.0f);

            _coordinatesGeometry.Positions[18] = new Vector3(min.X, min.Y, max.Z);
            _coordinatesGeometry.U[18] = new Vector3(thick, 0.0f, 0.0f);
            _coordinatesGeometry.V[18] = new Vector3(0.0f, 0.0f, -sz.Z);

            _coordinatesGeometry.Positions[19] = new Vector3(max.X - thick, min.Y, max.Z);
            _coordinatesGeometry.U[19] = new Vector3(thick, 0.0f, 0.0f);
            _coordinatesGeometry.V[19] = new Vector3(0.0f, 0.0f, -sz.Z);

            // Bars 20–23 frame the y = max face, with U and V swapped compared with 16–19.
            _coordinatesGeometry.Positions[20] = new Vector3(min.X, max.Y, min.Z);
            _coordinatesGeometry.V[20] = new Vector3(0.0f, 0.0f, thick);
            _coordinatesGeometry.U[20] = new Vector3(sz.X, 0.0f, 0.0f);

            _coordinatesGeometry.Positions[21] = new Vector3(min.X, max.Y, max.Z - thick);
            _coordinatesGeometry.V[21] = new Vector3(0.0f, 0.0f, thick);
            _coordinatesGeometry.U[21] = new Vector3(sz.X, 0.0f, 0.0f);

            _coordinatesGeometry.Positions[22] = new Vector3(min.X, max.Y, max.Z);
            _coordinatesGeometry.V[22] = new Vector3(thick, 0.0f, 0.0f);
            _coordinatesGeometry.U[22] = new Vector3(0.0f, 0.0f, -sz.Z);

            _coordinatesGeometry.Positions[23] = new Vector3(max.X - thick, max.Y, max.Z);
            _coordinatesGeometry.V[23] = new Vector3(thick, 0.0f, 0.0f);
            _coordinatesGeometry.U[23] = new Vector3(0.0f, 0.0f, -sz.Z);
           
            return changeMask;
        }

        /// <summary>
        /// Builds the full box, then keeps six of its bars, two per axis.
        /// </summary>
        private UInt32 UpdateCoordinatesAxesGeometry(Vector3 min, Vector3 max, Vector3 c)
        {
            // the box's bars on the three edges that meet at its min corner: along x, y and z
            UInt32 changeMask = UpdateCoordinatesBoxGeometry(min, max, c);
            // Pairs per axis: 0 and 16 along x, 2 and 10 along y, 8 and 18 along z. Each source
            // index is at least its target index, so the copy never reads an entry it has already
            // overwritten.
            int[] axes = { 0, 16, 2, 10, 8, 18 };
            // The array references are taken before the Resize call, and the copy reads from them.
            Vector3[] pos = _coordinatesGeometry.Positions, u = _coordinatesGeometry.U, v = _coordinatesGeometry.V;
            _coordinatesGeometry.Resize(axes.Length);
            _coordinatesGeometry.SetColor(c);
            for (int i = 0; i < axes.Length; i++)
            {
                _coordinatesGeometry.Positions[i] = pos[axes[i]];
                _coordinatesGeometry.U[i] = u[axes[i]];
                _coordinatesGeometry.V[i] = v[axes[i]];
            }
            return changeMask;
        }

        /// <summary>
        /// Empties the overlay and returns a fixed mask for the scene update.
        /// </summary>
        private UInt32 ClearCoordinatesGeometry()
        {
            if (_coordinatesGeometry != null)
            {
                _coordinatesGeometry.Resize(0);
            }
            return 236u;
        }
        #endregion Coordinates

        /// <summary>
        /// Delegate types for native callbacks taking one int or nothing; the Register…Callback
        /// methods build them from function pointers.
        /// </summary>
        private delegate void VoidRetParamIntCallbackDelegate(int arg1);
        private delegate void VoidRetParamNoneCallbackDelegate();
    }
}
