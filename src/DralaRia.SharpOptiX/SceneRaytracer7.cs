/*
 * Wraps one native path-tracing context, reached through Dll7 calls, in a scene object that
 * Newtonsoft can write to and read from JSON, holding shader variables, textures, materials,
 * geometry, lights and cameras. A scene gets its context in one of two ways: the public
 * constructor followed by a first Resize, which runs Initialize, or CreateFromStr and
 * CreateFromFile, where OnDeserialized builds the context at 16 by 16 and registers the loaded
 * objects in dependency order before the caller's size is applied. While _deserializing is set,
 * several setters and AddPostprocessing only record values, because OnDeserialized and Initialize
 * apply them later. Calls into the running context are serialized by _padlock, a Monitor lock that
 * one thread may re-enter, so locked methods can call one another. Dispose destroys the context
 * once, after which the methods that check IsDisposed return early.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.ComponentModel;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DralaRia.SharpOptiX
{
    public class SceneRaytracer7 : IDisposable
    {
        /// <summary>
        /// Starting output size in pixels. Width and Height begin at this value, and OnDeserialized
        /// builds the context at this size; CreateFromStr and CreateFromFile then resize to the
        /// caller's size.
        /// </summary>
        const int _initialSize = 16;

        // scene data object container
        [JsonIgnore] public int Width { get; private set; } = _initialSize;
        /// <summary>
        /// Width and Height are JsonIgnore'd, so a loaded scene never takes its size from JSON.
        /// Only Resize changes them, and it does so while holding _padlock.
        /// </summary>
        [JsonIgnore] public int Height { get; private set; } = _initialSize;

        public Dictionary<uint, string> ExceptionPrograms { get; private set; } = new Dictionary<uint, string>(2);
        /// <summary>
        /// Initialize and SetRadianceMissProgram use key 0 of MissPrograms as the radiance miss
        /// program. A scene without key 0 fails in Initialize with KeyNotFoundException after the
        /// context has been created.
        /// </summary>
        public Dictionary<uint, string> MissPrograms { get; private set; } = new Dictionary<uint, string>(2);
        /// <summary>
        /// Postprocessing algorithm names in the order they were added. OnDeserialized replays them
        /// by name, so each entry must be one of the names its switch accepts or loading throws.
        /// </summary>
        public List<string> PostprocPrograms { get; private set; } = new List<string>(2);

        /// <summary>
        /// Named shader variables, one dictionary per type. Before Initialize they are only stored
        /// here, and Initialize hands them all to the new context at once. Afterwards the Set*
        /// methods write through to the context first and change these dictionaries only when the
        /// native call succeeds.
        /// </summary>
        public Dictionary<string, int> VarInt { get; private set; } = new Dictionary<string, int>(4);
        public Dictionary<string, uint> VarUInt { get; private set; } = new Dictionary<string, uint>(4);
        /// <summary>
        /// ItemConverterType makes Newtonsoft run every value of this dictionary through the named
        /// converter class when reading and writing, instead of its default object handling.
        /// </summary>
        [JsonProperty(ItemConverterType = typeof(UIntVector2Converter))]
        public Dictionary<string, UIntVector2> VarUInt2 { get; private set; } = new Dictionary<string, UIntVector2>(4);
        public Dictionary<string, float> VarFloat { get; private set; } = new Dictionary<string, float>(4);

        [JsonProperty(ItemConverterType = typeof(Vector2Converter))]
        public Dictionary<string, Vector2> VarFloat2 { get; private set; } = new Dictionary<string, Vector2>(4);
        [JsonProperty(ItemConverterType = typeof(Vector3Converter))]
        public Dictionary<string, Vector3> VarFloat3 { get; private set; } = new Dictionary<string, Vector3>(4);

        /// <summary>
        /// Keyed by the names that materials, cameras, geometry and the tonemap, overlay and
        /// background slots refer to. OnDeserialized registers every entry before any of those
        /// users, and a texture that fails to register aborts loading.
        /// </summary>
        [JsonProperty(ItemConverterType = typeof(Texture7Converter))]
        public Dictionary<string, Texture7> Textures { get; private set; } = new Dictionary<string, Texture7>(4);

        /// <summary>
        /// Names of Textures entries bound to postprocessing and background slots. An empty name
        /// means the slot is unbound: the matching Set*Texture method returns true without doing
        /// anything, and the ShouldSerialize* method leaves the property out of the JSON.
        /// </summary>
        public string TonemapGrayTexture { get; set; } = string.Empty;
        public string TonemapRedTexture { get; set; } = string.Empty;
        public string TonemapGreenTexture { get; set; } = string.Empty;
        public string TonemapBlueTexture { get; set; } = string.Empty;
        public string OverlayAddTexture { get; set; } = string.Empty;
        public string OverlayMulTexture { get; set; } = string.Empty;
        public string BackgroundTexture { get; set; } = string.Empty;

        /// <summary>
        /// 1 &lt;&lt; 4 is an initial capacity of 16 entries; the dictionaries still grow as
        /// needed.
        /// </summary>
        public Dictionary<string, Material7> Materials { get; private set; } = new Dictionary<string, Material7>(1 << 4);
        /// <summary>
        /// Names starting with "sys_" hold the light geometry built by AddParallelogramLight and
        /// AddSphericalLight. OnSerializing takes them out before writing, and GeometryCenter skips
        /// them.
        /// </summary>
        [JsonProperty(ItemConverterType = typeof(Geometry7Converter))]
        public Dictionary<string, Geometry7> GeometryObjects { get; private set; } = new Dictionary<string, Geometry7>(1 << 4);
        /// <summary>
        /// A LightDefinition with GeomIdx of 0 or more also owns the slot at that index in the
        /// matching light geometry, while -1 marks a light without geometry. RegisterLights
        /// rebuilds this dictionary after loading.
        /// </summary>
        public Dictionary<string, LightDefinition> Lights { get; private set; } = new Dictionary<string, LightDefinition>(4);
        /// <summary>
        /// SetupCamera refuses duplicate names. The current camera is not saved as a reference;
        /// OnDeserialized picks it again from the cameras' IsCurrent flags.
        /// </summary>
        public Dictionary<string, Camera7> Cameras { get; private set; } = new Dictionary<string, Camera7>(4);

        // CUDA/OptiX interop
        uint _context;
        /// <summary>
        /// Only the public constructor sets the log level, so scenes loaded from JSON run with 0.
        /// </summary>
        readonly int _logLevel;
        /// <summary>
        /// Device ordinals handed to Initialize; an empty array passes a count of 0. Constructors
        /// and SceneConverter store a clone and GetDeviceList returns another, so outside code
        /// never holds this array.
        /// </summary>
        uint[] _devices = Array.Empty<uint>();

        // Render control
        ReadbackMode _readbackMode;
        /// <summary>
        /// Launch passes both values to the native call. The property setters keep the step at 1 or
        /// more and the frame limit at or above the step stored when the limit is set.
        /// </summary>
        uint _minAccumulationStep = 1;
        uint _maxAccumulationFrames = 4;

        /// <summary>
        /// Outside loading, the SaveAlbedo and SaveNormals setters change the context first. During
        /// loading only these fields change, and Initialize turns on any flag that is true.
        /// </summary>
        bool _saveAlbedo, _saveNormals;

        /// <summary>
        /// Zero means no threshold. Initialize sends the value to the context only when it is
        /// non-zero.
        /// </summary>
        float _noiseThreshold;

        /// <summary>
        /// Backing field of CurrentCamera. Launch refuses to run until this holds a valid camera.
        /// </summary>
        Camera7 _currentCamera;

        // lock globális a paraméterek állításához és a sugárkövetéshez
        readonly object _padlock = new object();

        // ctor json-ból
        [JsonConstructor]
        protected SceneRaytracer7(uint[] devices = null)
        {
            // Null or empty input keeps the empty default. A clone keeps later changes to the
            // caller's array away from the one passed to native code.
            if (devices is not null && devices.Length > 0)
                _devices = (uint[])devices.Clone();
        }

        /// <summary>
        /// Builds a scene without a native context. The first Resize with positive sizes calls
        /// Initialize. The log level can only be set here, and both program dictionaries are copied
        /// entry by entry.
        /// </summary>
        public SceneRaytracer7(
            int minAccumulationStep,
            int maxAccumulationFrames,
            Dictionary<uint, string> exceptionPrograms,
            Dictionary<uint, string> missPrograms,
            ReadbackMode readback,
            uint[] devices = null,
            int logLevel = 0)
        {
            // render controls
            MinAccumulationStep = minAccumulationStep;
            // The order matters because MaxAccumulationFrames is clamped against the step already
            // stored. Example: step 4 with frames 2 stores frames 4; the other order would clamp 2
            // against the default step of 1.
            MaxAccumulationFrames = maxAccumulationFrames;
            // Only stored here. Initialize passes it to the native context when the context is
            // created.
            _readbackMode = readback;
            // log
            _logLevel = logLevel;
            // programs
            foreach (var exception in exceptionPrograms)
                ExceptionPrograms.Add(exception.Key, exception.Value);
            foreach (var miss in missPrograms)
                MissPrograms.Add(miss.Key, miss.Value);
            // gpus
            if (devices is not null && devices.Length > 0)
                _devices = (uint[])devices.Clone();
        }

        #region Initialization and management

        /// <summary>
        /// Registers compile-time include folders with the native side in this order: the include
        /// folder under OPTIX7_ROOT_DIR, the include folder under CUDA_PATH, a "cuda" folder in the
        /// working directory, and a "cuda" folder under OS.AssemblyFolder. Unset or blank
        /// environment variables are skipped.
        /// </summary>
        static void InitializeOptixIncludes()
        {
            // SDK path from env
            string root = Environment.GetEnvironmentVariable("OPTIX7_ROOT_DIR");
            if (!string.IsNullOrWhiteSpace(root))
            {
                string fromSdk = Path.Combine(root, "include");
                // The SDK folder is added only if it exists on disk. The CUDA_PATH folder below is
                // added without this check.
                if (Directory.Exists(fromSdk))
                {
                    Dll7.ApiSetupIncludeDir(fromSdk);
                }
            }

            // cuda path from env
            string cuda = Environment.GetEnvironmentVariable("CUDA_PATH");
            if (!string.IsNullOrWhiteSpace(cuda))
            {
                Dll7.ApiSetupIncludeDir(Path.Combine(cuda, "include"));
            }

            string localCuda = Path.Combine(Environment.CurrentDirectory, "cuda");
            if (Directory.Exists(localCuda))
            {
                Dll7.ApiSetupIncludeDir(localCuda);
            }

            string assemblyCuda = Path.Combine(OS.AssemblyFolder, "cuda");
            // Skips the assembly folder when its path equals the working-directory folder, so one
            // path is not registered twice.
            if (assemblyCuda != localCuda && Directory.Exists(assemblyCuda))
            {
                Dll7.ApiSetupIncludeDir(assemblyCuda);
            }
        }

        /// <summary>
        /// Empty body. Calling any static member makes the runtime run the static constructor
        /// first, so calling this forces the one-time setup below.
        /// </summary>
        public static void Init()
        {
        }

        /// <summary>
        /// Runs once, before the first use of the class. The device count query comes first, then
        /// the architecture option is set to auto, then the default include folders are registered.
        /// </summary>
        static SceneRaytracer7()
        {
            Dll7.ApiGetDeviceCount(); // needed to initialize CUDA
            // The enum member's name, here "auto", is the string the native side receives.
            Dll7.ApiSetupGpuArchitecture(GpuArchitecture.auto.ToString());
            InitializeOptixIncludes();
        }

        // Query for a specific GPU.
        public static bool GetGpuArchitecture(uint ordinal, out GpuArchitecture arch)
        {
            // Starts at auto. A native result of 0 or below returns false with arch still auto,
            // and a positive value is cast straight to the enum.
            arch = GpuArchitecture.auto;
            var _arch = Dll7.ApiGpuArchitecture(ordinal);
            if (_arch > 0)
            {
                arch = (GpuArchitecture)_arch;
                return true;
            }
            return false;
        }

        // it's recommended to call this before instantiation of SceneRaytracer class
        public static void SetupGpuArchitecture(GpuArchitecture gpuArchOption)
        {
            // The member's name from ToString is what the native side receives.
            Dll7.ApiSetupGpuArchitecture(gpuArchOption.ToString());
        }

        // GPU compilation include folders
        // it's recommended to call this before instantiation of SceneRaytracer class
        public static void SetupIncludeDir(string dir)
        {
            // The path is passed as given; nothing here checks that the folder exists.
            Dll7.ApiSetupIncludeDir(dir);
        }

        // GPU compilation system library folders
        // it's recommended to call this before instantiation of SceneRaytracer class
        public static void SetupLibraryDir(string dir)
        {
            Dll7.ApiSetupLibraryDir(dir);
        }

        // deserialize from json string
        public static SceneRaytracer7 CreateFromStr(
            string json,
            int width, int height, // size of the output buffer
            ReadbackMode readback,
            uint[] devices = null)
        {
            SceneRaytracer7 scene;
            try
            {
                // With devices null, Newtonsoft builds the scene through the [JsonConstructor]
                // constructor. Otherwise SceneConverter creates it with the given devices. In both
                // cases the properties are filled next, and OnDeserialized then creates the native
                // context at 16 by 16.
                scene = devices is null ?
                    JsonConvert.DeserializeObject<SceneRaytracer7>(json) :
                    JsonConvert.DeserializeObject<SceneRaytracer7>(json, new SceneConverter(devices));
            }
            catch (Exception ex)
            {
                // Only the inner message is kept, so the original exception type and stack trace
                // are not carried into the ApplicationException.
                throw new ApplicationException("Deserialization from string failed." + Environment.NewLine +
                    ex.Message);
            }
            // The readback mode is not in the JSON, so Initialize created the context with the
            // field's default value, and this switches to the requested mode. Resize then applies
            // the real size, or returns at once if it is also 16 by 16.
            scene.SetReadbackMode(readback);
            scene.Resize(width, height); // initialize with this output buffer size
            return scene;
        }

        // deserialize from file
        public static SceneRaytracer7 CreateFromFile(
            string fileName,
            int width, int height, // size of the output buffer
            ReadbackMode readback,
            uint[] devices = null)
        {
            SceneRaytracer7 scene;
            // File.OpenText sits outside the try, so a missing or unreadable file raises its own
            // I/O exception rather than the ApplicationException below.
            using (StreamReader file = File.OpenText(fileName))
            {
                JsonSerializer serializer = new JsonSerializer();
                // Same choice as CreateFromStr: the converter is added only when a device list is
                // given.
                if (devices is not null)
                    serializer.Converters.Add(new SceneConverter(devices));
                try
                {
                    scene = (SceneRaytracer7)serializer.Deserialize(file, typeof(SceneRaytracer7));
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("Deserialization from file failed." + Environment.NewLine +
                        ex.Message);
                }
            }
            scene.SetReadbackMode(readback);
            scene.Resize(width, height); // initialize with this output buffer size
            return scene;
        }

        /// <summary>
        /// Lets Newtonsoft start from an instance built by the protected constructor with a device
        /// list that is not in the JSON. Newtonsoft then fills that instance's properties and runs
        /// its serialization callbacks.
        /// </summary>
        internal class SceneConverter : CustomCreationConverter<SceneRaytracer7>
        {
            uint[] _devices = Array.Empty<uint>();
            public SceneConverter(uint[] devices)
            {
                if (devices is not null && devices.Length > 0)
                    _devices = (uint[])devices.Clone();
            }
            /// <summary>
            /// Each call passes the stored clone to a new scene, and that constructor clones it
            /// again.
            /// </summary>
            public override SceneRaytracer7 Create(Type objectType)
            {
                return new SceneRaytracer7(_devices);
            }
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the array the scene hands to native code.
        /// </summary>
        public uint[] GetDeviceList() => (uint[])_devices.Clone();

        /// <summary>
        /// Set by Initialize from the output device the context reports. ReadbackCudaPtr is read
        /// again after every Resize and successful SetReadbackMode, so it matches the buffer the
        /// context currently reports.
        /// </summary>
        [JsonIgnore] public uint CudaOrdinal { get; private set; }
        [JsonIgnore] public IntPtr ReadbackCudaPtr { get; private set; }

        // IsInitialized
        [JsonIgnore] public bool IsInitialized { get; private set; }

        /// <summary>
        /// Creates the native context. Each variable dictionary is flattened into a names array and
        /// a values array in its enumeration order, so entry i of one belongs to entry i of the
        /// other, and the arrays are passed with their counts. On success it sets miss program 0,
        /// records the output device and readback pointer, applies the stored albedo, normals and
        /// noise settings, and sets IsInitialized last. Any failure throws ApplicationException.
        /// </summary>
        private unsafe void Initialize(uint width, uint height)
        {
            string[] varIntN = new string[VarInt.Count];
            int[] varIntV = new int[VarInt.Count];
            // c is the shared write index, reset to 0 before each dictionary below.
            int c = 0;
            foreach (KeyValuePair<string, int> var in VarInt)
            {
                varIntN[c] = var.Key;
                varIntV[c] = var.Value;
                c++;
            }

            string[] varUIntN = new string[VarUInt.Count];
            uint[] varUIntV = new uint[VarUInt.Count];
            c = 0;
            foreach (KeyValuePair<string, uint> var in VarUInt)
            {
                varUIntN[c] = var.Key;
                varUIntV[c] = var.Value;
                c++;
            }

            string[] varUInt2N = new string[VarUInt2.Count];
            UIntVector2[] varUInt2V = new UIntVector2[VarUInt2.Count];
            c = 0;
            foreach (KeyValuePair<string, UIntVector2> var in VarUInt2)
            {
                varUInt2N[c] = var.Key;
                varUInt2V[c] = var.Value;
                c++;
            }

            string[] varFloatN = new string[VarFloat.Count];
            float[] varFloatV = new float[VarFloat.Count];
            c = 0;
            foreach (KeyValuePair<string, float> var in VarFloat)
            {
                varFloatN[c] = var.Key;
                varFloatV[c] = var.Value;
                c++;
            }

            string[] varFloat2N = new string[VarFloat2.Count];
            Vector2[] varFloat2V = new Vector2[VarFloat2.Count];
            c = 0;
            foreach (KeyValuePair<string, Vector2> var in VarFloat2)
            {
                varFloat2N[c] = var.Key;
                varFloat2V[c] = var.Value;
                c++;
            }

            string[] varFloat3N = new string[VarFloat3.Count];
            Vector3[] varFloat3V = new Vector3[VarFloat3.Count];
            c = 0;
            foreach (KeyValuePair<string, Vector3> var in VarFloat3)
            {
                varFloat3N[c] = var.Key;
                varFloat3V[c] = var.Value;
                c++;
            }

            // 2 << 12 gives a capacity of 8192 characters for the native side to write its log
            // into.
            StringBuilder log = new StringBuilder(2 << 12);
            // fixed pins the arrays only for this block. For an empty array the pointer is null,
            // and the count passed beside it is 0.
            fixed (int* vI = varIntV)
            fixed (uint* vU = varUIntV, dev = _devices)
            fixed (UIntVector2* vU2 = varUInt2V)
            fixed (float* vF = varFloatV)
            fixed (Vector2* vF2 = varFloat2V)
            fixed (Vector3* vF3 = varFloat3V)
            {
                _context = Dll7.ApiCreatePathTracer(
                width, height, (uint)_readbackMode,
                varIntN, vI, (uint)varIntV.Length,
                varUIntN, vU, (uint)varUIntV.Length,
                varUInt2N, vU2, (uint)varUInt2V.Length,
                varFloatN, vF, (uint)varFloatV.Length,
                varFloat2N, vF2, (uint)varFloat2V.Length,
                varFloat3N, vF3, (uint)varFloat3V.Length,
                dev, // to keep pinned for the session
                (uint)_devices.Length, // 0 or actual number
                _logLevel,
                log);
            }

            // A context id of 0 means creation failed, and the else branch reports the log only
            // when it holds more than one character.
            if (_context > 0)
            {
                // miss program
                if (Dll7.ApiSetMissProgram(_context, MissPrograms[0], log) == 0)
                    throw new ApplicationException("Miss program initialization failed." + Environment.NewLine + log);

                // GPU (device) at output
                int ordinal = Dll7.ApiOutputCudaOrdinal(_context);
                // A negative ordinal means no output device was reported, which aborts
                // initialization before IsInitialized is set.
                if (ordinal >= 0)
                {
                    CudaOrdinal = (uint)ordinal;
                    // Passing null for the last argument leaves only the returned address to use.
                    ReadbackCudaPtr = new IntPtr(Dll7.ApiReadbackCudaPtr(_context, null));
                }
                else
                    throw new ApplicationException("OptiX - CUDA interop initialization failed (CUDA ordinal).");

                // GPU architecture
                GetGpuArchitecture(CudaOrdinal, out GpuArchitecture arch);

                // additional output buffers
                if (_saveAlbedo)
                    Dll7.ApiSetSaveAlbedoState(_context, true);

                // The normals flag and a non-zero noise threshold are applied here for the same
                // reason as the albedo flag: while _deserializing was set, their setters only
                // stored the value.
                if (_saveNormals)
                    Dll7.ApiSetSaveNormalsState(_context, true);

                if (_noiseThreshold != 0)
                    Dll7.ApiSetNoiseThreshold(_context, _noiseThreshold, log);

                // Set last, so an exception anywhere above leaves the scene uninitialized, and the
                // methods that check IsInitialized keep refusing.
                IsInitialized = true;
            }
            else
                throw new ApplicationException("OptiX initialization failed." +
                    (log.Length > 1 ? Environment.NewLine + log.ToString() : string.Empty));
        }

        /// <summary>
        /// Returns false when there is no context yet or after Dispose.
        /// </summary>
        public unsafe bool SetReadbackMode(ReadbackMode mode)
        {
            if (!IsInitialized || IsDisposed)
                return false;

            lock (_padlock)
            {
                // When the native call succeeds, the readback pointer is fetched again and the
                // mode stored. When it fails, both keep their old values and false is returned.
                if (Dll7.ApiSetReadbackMode(_context, (uint)mode) == 1)
                {
                    ReadbackCudaPtr = new IntPtr(Dll7.ApiReadbackCudaPtr(_context, null));
                    _readbackMode = mode;
                }
                else
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The step is clamped to at least 1, so 0 is stored as 1.
        /// </summary>
        public int MinAccumulationStep { get => (int)_minAccumulationStep; set => _minAccumulationStep = Math.Max(1, (uint)value); }
        /// <summary>
        /// The frame limit is clamped to the step stored now. With step 4, setting 2 stores 4.
        /// Raising the step later does not change a frame limit already stored.
        /// </summary>
        public int MaxAccumulationFrames { get => (int)_maxAccumulationFrames; set => _maxAccumulationFrames = Math.Max(_minAccumulationStep, (uint)value); }

        // Set the size of the output buffer. This will also resize the denoiser buffers.
        public unsafe void Resize(int width, int height)
        {
            // Returns quietly after Dispose or for a zero or negative size, and does nothing when
            // an initialized scene already has this size.
            if (IsDisposed)
                return;

            if (width <= 0 || height <= 0)
                return;

            if (IsInitialized && width == Width && height == Height)
                return;

            lock (_padlock)
            {
                Width = width;
                Height = height;

                StringBuilder log = new StringBuilder(2 << 12);
                // The first successful call creates the context at this size; later calls resize
                // the existing context.
                if (IsInitialized)
                {
                    // The native log is appended to the exception message, and Width and Height
                    // have already been assigned at this point.
                    if (Dll7.ApiResize(_context, (uint)width, (uint)height, log) == 0)
                        throw new ApplicationException("Resizing failed." + Environment.NewLine + log);

                    // The readback pointer is read again after the resize, and the camera update
                    // that follows throws on its own failure.
                    ReadbackCudaPtr = new IntPtr(Dll7.ApiReadbackCudaPtr(_context, null));

                    if (Dll7.ApiUpdateCamera(_context) == 0)
                        throw new ApplicationException("Camera update failed.");
                }
                else
                    Initialize((uint)width, (uint)height);
            }
        }

        /// <summary>
        /// Fetches the output buffer's pointer and length and passes them to Conversion while
        /// _padlock is still held, so Resize, Launch and other locked calls cannot run during the
        /// conversion. Returns default(T) after Dispose. Throws ApplicationException when the
        /// native call fails, and NullReferenceException when it returns a null pointer.
        /// </summary>
        public unsafe T GetBuffer<T>(Func<IntPtr, uint, T> Conversion)
        {
            if (IsDisposed)
                return default;

            lock (_padlock)
            {
                void* ptr;
                uint length;
                if (Dll7.ApiGetOutputBuffer(_context, &ptr, &length, null) == 1)
                {
                    var buffer = new IntPtr(ptr);
                    if (buffer != IntPtr.Zero)
                        return Conversion(buffer, length);
                    else
                        throw new NullReferenceException("Buffer is null.");
                }
                else
                    throw new ApplicationException("Context not found.");
            }
        }

        /// <summary>
        /// Same steps as GetBuffer without taking _padlock, so the conversion is not ordered
        /// against locked calls made on other threads.
        /// </summary>
        public unsafe T GetBufferUnlocked<T>(Func<IntPtr, uint, T> Conversion)
        {
            if (IsDisposed)
                return default;

            void* ptr;
            uint length;
            if (Dll7.ApiGetOutputBuffer(_context, &ptr, &length, null) == 1)
            {
                var buffer = new IntPtr(ptr);
                if (buffer != IntPtr.Zero)
                    return Conversion(buffer, length);
                else
                    throw new NullReferenceException("Buffer is null.");
            }
            else
                throw new ApplicationException("Context not found.");
        }

        /// <summary>
        /// Like GetBuffer, but passes mode to the native call to choose which buffer is returned.
        /// </summary>
        public unsafe T GetBuffer2<T>(Func<IntPtr, uint, T> Conversion, ReadbackMode mode)
        {
            if (IsDisposed)
                return default;

            lock (_padlock)
            {
                void* ptr;
                uint length;
                if (Dll7.ApiGetOutputBuffer2(_context, (uint)mode, &ptr, &length, null) == 1)
                {
                    var buffer = new IntPtr(ptr);
                    if (buffer != IntPtr.Zero)
                        return Conversion(buffer, length);
                    else
                        throw new NullReferenceException("Buffer is null.");
                }
                else
                    throw new ApplicationException("Context not found.");
            }
        }

        /// <summary>
        /// Gives the output buffer's address as a 64-bit integer together with its length. Returns
        /// true only when the native call succeeds and the pointer is non-null; in every other case
        /// both outputs stay 0.
        /// </summary>
        public unsafe bool GetBufferPtr(out long addr, out uint size)
        {
            addr = 0;
            size = 0;

            if (IsDisposed)
                return false;

            lock (_padlock)
            {
                void* ptr;
                uint length;
                if (Dll7.ApiGetOutputBuffer(_context, &ptr, &length, null) == 1)
                {
                    var buffer = new IntPtr(ptr);
                    if (buffer != IntPtr.Zero)
                    {
                        addr = buffer.ToInt64();
                        size = length;
                        return true;
                    }
                }
            }

            return false;
        }

/// <summary>
/// Same contract as GetBufferPtr, for the buffer returned by ApiGetRawOutputBuffer.
/// </summary>
public unsafe bool GetRawOutputBufferPtr(out long addr, out uint size)
{
    addr = 0;
    size = 0;

    if (IsDisposed)
        return false;

    lock (_padlock)
    {
        void* ptr;
        uint length;
        if (Dll7.ApiGetRawOutputBuffer(_context, &ptr, &length, null) == 1)
        {
            var buffer = new IntPtr(ptr);
            if (buffer != IntPtr.Zero)
            {
                addr = buffer.ToInt64();
                size = length;
                return true;
            }
        }
    }

    return false;
}

/// <summary>
/// Same contract as GetBufferPtr, for the buffer returned by ApiGetHitPosBuffer.
/// </summary>
public unsafe bool GetHitPosBufferPtr(out long addr, out uint size)
{
    addr = 0;
    size = 0;

    if (IsDisposed)
        return false;

    lock (_padlock)
    {
        void* ptr;
        uint length;
        if (Dll7.ApiGetHitPosBuffer(_context, &ptr, &length, null) == 1)
        {
            var buffer = new IntPtr(ptr);
            if (buffer != IntPtr.Zero)
            {
                addr = buffer.ToInt64();
                size = length;
                return true;
            }
        }
    }

    return false;
}

/// <summary>
/// Same contract as GetBufferPtr, for the buffer returned by ApiGetIdBuffer.
/// </summary>
public unsafe bool GetGeoIdBufferPtr(out long addr, out uint size)
{
    addr = 0;
    size = 0;

    if (IsDisposed)
        return false;

    lock (_padlock)
    {
        void* ptr;
        uint length;
        if (Dll7.ApiGetIdBuffer(_context, &ptr, &length, null) == 1)
        {
            var buffer = new IntPtr(ptr);
            if (buffer != IntPtr.Zero)
            {
                addr = buffer.ToInt64();
                size = length;
                return true;
            }
        }
    }

    return false;
}

        /// <summary>
        /// Unlike GetBufferPtr, this returns true whenever the native call succeeds, even if the
        /// pointer is null. In that case addr and size stay 0, so a true result with addr 0 is
        /// possible.
        /// </summary>
        public unsafe bool GetAlbedoBufferPtr(out long addr, out uint size)
        {
            addr = 0;
            size = 0;

            if (IsDisposed)
                return false;

            lock (_padlock)
            {
                void* ptr;
                uint length;
                if (Dll7.ApiGetAlbedoBuffer(_context, &ptr, &length, null) == 1)
                {
                    var buffer = new IntPtr(ptr);
                    if (buffer != IntPtr.Zero)
                    {
                        addr = buffer.ToInt64();
                        size = length;
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same result rules as GetAlbedoBufferPtr, for the normal buffer.
        /// </summary>
        public unsafe bool GetNormalBufferPtr(out long addr, out uint size)
        {
            addr = 0;
            size = 0;

            if (IsDisposed)
                return false;

            lock (_padlock)
            {
                void* ptr;
                uint length;
                if (Dll7.ApiGetNormalBuffer(_context, &ptr, &length, null) == 1)
                {
                    var buffer = new IntPtr(ptr);
                    if (buffer != IntPtr.Zero)
                    {
                        addr = buffer.ToInt64();
                        size = length;
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// While _deserializing is set, the value is only stored, and Initialize applies it later.
        /// Otherwise the context is called only when the value differs, and the field follows only
        /// if the call returns 1. A failure keeps the old value without throwing.
        /// </summary>
        public bool SaveAlbedo
        {
            get { return _saveAlbedo; }
            set
            {
                if (_deserializing)
                    _saveAlbedo = value;
                if (!_deserializing && !IsDisposed && value != _saveAlbedo)
                {
                    lock (_padlock)
                    {
                        if (Dll7.ApiSetSaveAlbedoState(_context, value) == 1)
                            _saveAlbedo = value;
                    }
                }
            }
        }

        /// <summary>
        /// Newtonsoft calls ShouldSerialize methods by naming convention. The flag is written only
        /// when true, so a missing property loads as false.
        /// </summary>
        public bool ShouldSerializeSaveAlbedo()
        {
            return _saveAlbedo;
        }

        /// <summary>
        /// Same rules as SaveAlbedo, for the normals output.
        /// </summary>
        public bool SaveNormals
        {
            get { return _saveNormals; }
            set
            {
                if (_deserializing)
                    _saveNormals = value;
                if (!_deserializing && !IsDisposed && value != _saveNormals)
                {
                    lock (_padlock)
                    {
                        if (Dll7.ApiSetSaveNormalsState(_context, value) == 1)
                            _saveNormals = value;
                    }
                }
            }
        }

        public bool ShouldSerializeSaveNormals()
        {
            return _saveNormals;
        }

        /// <summary>
        /// Clamps the pixel into the output, reads four unsigned values from the context, and
        /// rewrites them by geometry type. X is the geometry handle and Y its type. For known types
        /// Z ends up as a vertex or control-point index and W as the primitive index. W becomes
        /// uint.MaxValue when no geometry of the expected class has that handle, or when the type
        /// is not handled.
        /// </summary>
        public unsafe UIntVector4 GetGeomId(int x, int y)
        {
            UIntVector4 geom = new UIntVector4();

            lock (_padlock)
            {
                // Example: with Width 640, x = 700 becomes 639 and x = -5 becomes 0. The same
                // clamping applies to y with Height.
                x = Math.Max(0, Math.Min(Width - 1, x));
                y = Math.Max(0, Math.Min(Height - 1, y));
                Dll7.ApiReadGeomIdAtPoint(_context, (uint)x, (uint)y, &geom);

                {
                    var handle = geom.X;
                    var type = (GeometryType)geom.Y;
                    switch (type)
                    {
                        case GeometryType.Mesh:
                            {
                                // With no match, FirstOrDefault returns a default pair whose Value
                                // is null, so the as-cast yields null and the else branch runs.
                                var m = GeometryObjects.FirstOrDefault(g => g.Value.Handle == handle).Value as Mesh7;
                                if (m is not null)
                                {
                                    // The old W picks a corner and the old Z a triangle. Example:
                                    // Z = 10 and W = 2 give W = 10 and Z = Indexes[3 * 10 + 2] =
                                    // Indexes[32].
                                    var j = geom.W;
                                    geom.W = geom.Z;
                                    geom.Z = m.Indexes[3 * (int)geom.W + (int)j];
                                }
                                else
                                {
                                    geom.W = uint.MaxValue; // marker error
                                }
                            }
                            break;
                        case GeometryType.Graph:
                            {
                                var m = GeometryObjects.FirstOrDefault(g => g.Value.Handle == handle).Value as Graph7;
                                if (m is not null)
                                {
                                    var j = geom.W;
                                    geom.W = geom.Z;
                                    // The old W picks the edge end: 0 gives the edge's X vertex
                                    // and 1 its Y vertex. Any other value throws, and the lock
                                    // statement releases _padlock as the exception leaves.
                                    if (j == 0)
                                        geom.Z = m.Edges[(int)geom.W].X;
                                    else if (j == 1)
                                        geom.Z = m.Edges[(int)geom.W].Y;
                                    else
                                        throw new ArgumentOutOfRangeException("Edge vertex index out of range.");
                                }
                                else
                                {
                                    geom.W = uint.MaxValue; // marker error
                                }
                            }
                            break;
                        case GeometryType.OptixBezier:
                            {
                                var m = GeometryObjects.FirstOrDefault(g => g.Value.Handle == handle).Value as BSplines7;
                                if (m is not null)
                                {
                                    var j = geom.W;
                                    geom.W = geom.Z;
                                    // Example: W = 5 and j = 3 give Z = 4 * 5 + 3 = 23, with W
                                    // left as 5.
                                    geom.Z = 4 * geom.W + j;
                                }
                                else
                                {
                                    geom.W = uint.MaxValue; // marker error
                                }
                            }
                            break;
                        default:
                            geom.W = uint.MaxValue; // marker error
                            break;
                    }
                }
            }

            return geom;
        }

        /// <summary>
        /// Clamps like GetGeomId and reads the Vector4 stored for that pixel. It does not check
        /// IsDisposed.
        /// </summary>
        public unsafe Vector4 GetHitPosition(int x, int y)
        {
            Vector4 hitPos = new Vector4();

            lock (_padlock)
            {
                x = Math.Max(0, Math.Min(Width - 1, x));
                y = Math.Max(0, Math.Min(Height - 1, y));
                Dll7.ApiReadHitPosAtPoint(_context, (uint)x, (uint)y, &hitPos);
            }

            return hitPos;
        }

        // Properties to skip by the Serializer.
        #region SerializerProperties

        public bool ShouldSerializeVarInt()
        {
            // By Newtonsoft's ShouldSerialize convention, empty variable and texture dictionaries
            // are left out of the JSON. Loading such JSON keeps the empty dictionaries the
            // property initializers created.
            return VarInt.Count > 0;
        }

        public bool ShouldSerializeVarUInt()
        {
            return VarUInt.Count > 0;
        }

        public bool ShouldSerializeVarUInt2()
        {
            return VarUInt2.Count > 0;
        }

        public bool ShouldSerializeVarFloat()
        {
            return VarFloat.Count > 0;
        }

        public bool ShouldSerializeVarFloat2()
        {
            return VarFloat2.Count > 0;
        }

        public bool ShouldSerializeVarFloat3()
        {
            return VarFloat3.Count > 0;
        }

        public bool ShouldSerializeTextures()
        {
            return Textures.Count > 0;
        }

        #endregion

        /// <summary>
        /// The program is compiled into the context first. It is stored as key 0 only when the
        /// native call succeeds, so a failure keeps the previous entry and throws with the log.
        /// </summary>
        public void SetRadianceMissProgram(string missProgram)
        {
            StringBuilder log = new StringBuilder(2 << 12);
            lock (_padlock)
            {
                if (Dll7.ApiSetMissProgram(_context, missProgram, log) == 0)
                    throw new ApplicationException("Miss program compilation failed." +
                        (log.Length > 1 ? Environment.NewLine + log.ToString() : string.Empty));
                else
                    MissPrograms[0] = missProgram;
            }
        }

        /// <summary>
        /// Returns false when there is no context or after Dispose.
        /// </summary>
        public bool AddPostprocessing(PostprocAlgorithm algorithm)
        {
            if (!IsInitialized || IsDisposed)
                return false;

            lock (_padlock)
            {
                Dll7.ApiAddPostprocessing(_context, (uint)algorithm);
            }

            // The name is not recorded while _deserializing is set. OnDeserialized replays
            // PostprocPrograms with foreach, and adding to a List while enumerating it throws
            // InvalidOperationException.
            if (!_deserializing)
                PostprocPrograms.Add(algorithm.ToString());

            return true;
        }

        /// <summary>
        /// Runs one launch with the stored accumulation step and frame limit, and casts the native
        /// result to RTresult.
        /// </summary>
        public RTresult Launch()
        {
            var result = RTresult.RT_SUCCESS;
            lock (_padlock)
            {
                // With no context, no valid current camera, or after Dispose,
                // RT_ERROR_LAUNCH_FAILED is returned without any native call.
                if (!IsInitialized || !Camera7.IsValid(_currentCamera) || IsDisposed)
                    return RTresult.RT_ERROR_LAUNCH_FAILED;

                result = (RTresult)Dll7.ApiLaunch(_context, _minAccumulationStep, _maxAccumulationFrames, null);
            }
            return result;
        }

        /// <summary>
        /// Takes no lock, so it never waits for a Launch that is holding _padlock.
        /// </summary>
        public int BreakLaunch()
        {
            return Dll7.ApiBreakLaunch(_context);
        }

        /// <summary>
        /// Reads the noise value from the context under _padlock, so the read is ordered against
        /// Launch.
        /// </summary>
        public float CurrentNoiseLevel
        {
            get
            {
                lock (_padlock)
                {
                    return Dll7.ApiGetCurrentNoise(_context);
                }
            }
        }

        public bool IsAccumulationDone
        {
            get
            {
                lock (_padlock)
                {
                    // Uses the same frame limit that Launch passes.
                    return Dll7.ApiIsAccumulationDone(_context, _maxAccumulationFrames) == 1;
                }
            }
        }

        /// <summary>
        /// Returns true when the native call reports success with 1.
        /// </summary>
        public bool ClearAccumulation()
        {
            lock (_padlock)
            {
                return Dll7.ApiClearAccumulation(_context) == 1;
            }
        }

        #endregion

        #region Data management

        /// <summary>
        /// These read only the managed dictionaries and never the context. They return what was set
        /// through this object or loaded from JSON.
        /// </summary>
        public bool GetInt(string name, out int x) => VarInt.TryGetValue(name, out x);
        public bool GetUInt(string name, out uint x) => VarUInt.TryGetValue(name, out x);
        public bool GetUInt(string name, out UIntVector2 xy) => VarUInt2.TryGetValue(name, out xy);
        public bool GetFloat(string name, out float x) => VarFloat.TryGetValue(name, out x);
        public bool GetFloat(string name, out Vector2 xy) => VarFloat2.TryGetValue(name, out xy);
        public bool GetFloat(string name, out Vector3 xyz) => VarFloat3.TryGetValue(name, out xyz);

        // Variables are passed to the renderer at its creation; later changes go to the running context.
        public bool SetInt(string name, int x)
        {
            lock (_padlock)
            {
                // Once the context exists, it must accept the value. On rejection false is
                // returned and the stored value stays. The indexer adds new names and replaces old
                // ones.
                if (IsInitialized && Dll7.ApiSetInt(_context, name, x) != 1)
                    return false;

                VarInt[name] = x;
            }
            return true;
        }

        public bool SetUInt(string name, uint x)
        {
            lock (_padlock)
            {
                if (IsInitialized && Dll7.ApiSetUInt(_context, name, x) != 1)
                    return false;

                VarUInt[name] = x;
            }
            return true;
        }

        /// <summary>
        /// The pair is stored as a UIntVector2, the same form Initialize passes for VarUInt2.
        /// </summary>
        public bool SetUInt(string name, uint x, uint y)
        {
            lock (_padlock)
            {
                if (IsInitialized && Dll7.ApiSetUInt2(_context, name, x, y) != 1)
                    return false;

                VarUInt2[name] = new UIntVector2(x, y);
            }
            return true;
        }

        public bool SetFloat(string name, float x)
        {
            lock (_padlock)
            {
                if (IsInitialized && Dll7.ApiSetFloat(_context, name, x) != 1)
                    return false;

                VarFloat[name] = x;
            }
            return true;
        }

        public bool SetFloat(string name, float x, float y)
        {
            lock (_padlock)
            {
                if (IsInitialized && Dll7.ApiSetFloat2(_context, name, x, y) != 1)
                    return false;

                VarFloat2[name] = new Vector2(x, y);
            }
            return true;
        }

        /// <summary>
        /// Forwards to the Vector3 overload, so both follow the same storing rules.
        /// </summary>
        public bool SetFloat(string name, float x, float y, float z) => SetFloat(name, new Vector3(x, y, z));

        public bool SetFloat(string name, Vector3 xyz)
        {
            lock (_padlock)
            {
                if (IsInitialized && Dll7.ApiSetFloat3(_context, name, xyz.X, xyz.Y, xyz.Z) != 1)
                    return false;

                VarFloat3[name] = xyz;
            }
            return true;
        }

        /// <summary>
        /// Takes no lock itself; the overloads that call it hold _padlock. A texture already
        /// registered with this context is updated, and any other texture is registered. The name
        /// is bound only on success, so a texture that fails is not added under a new name.
        /// </summary>
        public bool SetTexture(string name, Texture7 tex)
        {
            bool ok;
            if (tex.IsRegistered(_context))
                ok = tex.Update();
            else
                ok = tex.Register(_context);

            if (ok)
                Textures[name] = tex;

            return ok;
        }

        /// <summary>
        /// Used by the pointer paths. Data comes from dataPtr, which lives on the GPU when is_gpu
        /// is set, and length is the element count.
        /// </summary>
        private bool SetTexture(string name, Texture7 tex, IntPtr data, bool is_gpu, int length)
        {
            bool ok;
            if (tex.IsRegistered(_context))
                ok = tex.Update(data, is_gpu, length);
            else
                ok = tex.Register(_context, data, is_gpu, length);

            if (ok)
                Textures[name] = tex;

            return ok;
        }

        /// <summary>
        /// Two-dimensional counterpart of the overload above, with width and height passed on.
        /// </summary>
        private bool SetTexture(string name, Texture7 tex, IntPtr data, bool is_gpu, int width, int height)
        {
            bool ok;
            if (tex.IsRegistered(_context))
                ok = tex.Update(data, is_gpu, width, height);
            else
                ok = tex.Register(_context, data, is_gpu, width, height);

            if (ok)
                Textures[name] = tex;

            return ok;
        }

        /// <summary>
        /// Creates a one-dimensional grayscale texture, with Clamp addressing by default, or
        /// replaces the data of an existing Texture7Gray under the same name.
        /// </summary>
        public bool SetTexture(string name,
            float[] data,
            TextureAddressMode addrMode = TextureAddressMode.Clamp,
            TextureFilterMode filterMode = TextureFilterMode.Trilinear)
        {
            lock (_padlock)
            {
                if (!Textures.TryGetValue(name, out var texture))
                {
                    texture = new Texture7Gray(data);
                    texture.AddressMode = addrMode;
                    texture.FilterMode = filterMode;
                }
                else
                {
                    // An existing texture keeps its own address and filter modes; the arguments
                    // apply only to a new one. A texture of another class throws
                    // ArgumentException.
                    if (texture is Texture7Gray t_tex)
                        t_tex.SetData(data);
                    else
                        throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));
                }
                return SetTexture(name, texture);
            }
        }

        /// <summary>
        /// Two-dimensional grayscale version. Addressing defaults to Wrap, and an existing texture
        /// must again be a Texture7Gray.
        /// </summary>
        public bool SetTexture(string name,
            float[] data,
            int width,
            int height,
            TextureAddressMode addrMode = TextureAddressMode.Wrap,
            TextureFilterMode filterMode = TextureFilterMode.Trilinear)
        {
            lock (_padlock)
            {
                if (!Textures.TryGetValue(name, out var texture))
                {
                    texture = new Texture7Gray(data, width, height);
                    texture.AddressMode = addrMode;
                    texture.FilterMode = filterMode;
                }
                else
                {
                    if (texture is Texture7Gray t_tex)
                        t_tex.SetData(data, width, height);
                    else
                        throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));
                }
                return SetTexture(name, texture);
            }
        }

        /// <summary>
        /// UV version that stores a Vector2 per pixel; an existing texture under the name must be a
        /// Texture7UV.
        /// </summary>
        public bool SetTexture(string name,
            Vector2[] data,
            int width,
            int height,
            TextureAddressMode addrMode = TextureAddressMode.Wrap,
            TextureFilterMode filterMode = TextureFilterMode.Trilinear)
        {
            lock (_padlock)
            {
                if (!Textures.TryGetValue(name, out var texture))
                {
                    texture = new Texture7UV(data, width, height);
                    texture.AddressMode = addrMode;
                    texture.FilterMode = filterMode;
                }
                else
                {
                    if (texture is Texture7UV t_tex)
                        t_tex.SetData(data, width, height);
                    else
                        throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));
                }
                return SetTexture(name, texture);
            }
        }

        /// <summary>
        /// RGBA version that stores a Vector4 per pixel; an existing texture under the name must be
        /// a Texture7RGBA.
        /// </summary>
        public bool SetTexture(string name,
            Vector4[] data,
            int width,
            int height,
            TextureAddressMode addrMode = TextureAddressMode.Wrap,
            TextureFilterMode filterMode = TextureFilterMode.Trilinear)
        {
            lock (_padlock)
            {
                if (!Textures.TryGetValue(name, out var texture))
                {
                    texture = new Texture7RGBA(data, width, height);
                    texture.AddressMode = addrMode;
                    texture.FilterMode = filterMode;
                }
                else
                {
                    if (texture is Texture7RGBA t_tex)
                        t_tex.SetData(data, width, height);
                    else
                        throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));
                }
                return SetTexture(name, texture);
            }
        }

        // data length - number of pixels
        public bool SetTextureWithHostCopy(string name,
            IntPtr dataPtr, bool is_gpu,
            int length,
            RTformat format,
            TextureAddressMode addrMode = TextureAddressMode.Clamp,
            TextureFilterMode filterMode = TextureFilterMode.Trilinear)
        {
            // Bytes per pixel for each supported format: 4 for FLOAT, 8 for FLOAT2, 16 for FLOAT4,
            // and 1, 2 and 4 for the byte formats. Other formats throw before the lock is taken.
            // Example: 1024 pixels in FLOAT4 need 1024 * 16 = 16384 bytes.
            int elementSize;
            switch (format)
            {
                case RTformat.RT_FORMAT_FLOAT:
                    elementSize = 4;
                    break;
                case RTformat.RT_FORMAT_FLOAT2:
                    elementSize = 8;
                    break;
                case RTformat.RT_FORMAT_FLOAT4:
                    elementSize = 16;
                    break;

                case RTformat.RT_FORMAT_UNSIGNED_BYTE:
                    elementSize = 1;
                    break;
                case RTformat.RT_FORMAT_UNSIGNED_BYTE2:
                    elementSize = 2;
                    break;
                case RTformat.RT_FORMAT_UNSIGNED_BYTE4:
                    elementSize = 4;
                    break;

                default:
                    throw new ArgumentException(string.Format("Texture format {0} not supported.", format.ToString()));
            }

            lock (_padlock)
            {
                // A new texture gets a zero-filled array of length elements in the class that
                // matches the format.
                if (!Textures.TryGetValue(name, out var texture))
                {
                    switch (format)
                    {
                        case RTformat.RT_FORMAT_FLOAT:
                            texture = new Texture7Gray(new float[length]);
                            break;
                        case RTformat.RT_FORMAT_FLOAT2:
                            texture = new Texture7UV(new Vector2[length]);
                            break;
                        case RTformat.RT_FORMAT_FLOAT4:
                            texture = new Texture7RGBA(new Vector4[length]);
                            break;

                        case RTformat.RT_FORMAT_UNSIGNED_BYTE:
                            texture = new Texture7Gray8(new byte[length]);
                            break;
                        case RTformat.RT_FORMAT_UNSIGNED_BYTE2:
                            texture = new Texture7UV8(new UByteVector2[length]);
                            break;
                        case RTformat.RT_FORMAT_UNSIGNED_BYTE4:
                            texture = new Texture7RGBA8(new UByteVector4[length]);
                            break;

                        default:
                            throw new ArgumentException(string.Format("Texture format {0} not supported.", format.ToString()));
                    }

                    texture.AddressMode = addrMode;
                    texture.FilterMode = filterMode;
                }
                else
                {
                    // An existing texture must be of the class that matches the format, and it
                    // gets a new zero-filled array of length elements. The array is filled from
                    // dataPtr below.
                    switch (format)
                    {
                        case RTformat.RT_FORMAT_FLOAT:
                            if (texture is Texture7Gray t_tex)
                                t_tex.SetData(new float[length]);
                            else
                                throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));
                            break;
                        case RTformat.RT_FORMAT_FLOAT2:
                            if (texture is Texture7UV t_uv)
                                t_uv.SetData(new Vector2[length]);
                            else
                                throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));
                            break;
                        case RTformat.RT_FORMAT_FLOAT4:
                            if (texture is Texture7RGBA t_rgba)
                                t_rgba.SetData(new Vector4[length]);
                            else
                                throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));
                            break;

                        case RTformat.RT_FORMAT_UNSIGNED_BYTE:
                            if (texture is Texture7Gray8 t_gray8)
                                t_gray8.SetData(new byte[length]);
                            else
                                throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));
                            break;
                        case RTformat.RT_FORMAT_UNSIGNED_BYTE2:
                            if (texture is Texture7UV8 t_uv8)
                                t_uv8.SetData(new UByteVector2[length]);
                            else
                                throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));
                            break;
                        case RTformat.RT_FORMAT_UNSIGNED_BYTE4:
                            if (texture is Texture7RGBA8 t_rgba8)
                                t_rgba8.SetData(new UByteVector4[length]);
                            else
                                throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));
                            break;

                        default:
                            throw new ArgumentException(string.Format("Texture format {0} not supported.", format.ToString()));
                    }
                }

                // The lambda passes the texture's pinned host pointer, dataPtr and the byte count
                // to OS.CopyFromDevice. Only if that returns true is the texture registered or
                // updated straight from dataPtr through the private overload.
                if (is_gpu)
                {
                    return texture.ApplyToFixed((IntPtr t_ptr) => OS.CopyFromDevice(t_ptr, dataPtr, (ulong)(length * elementSize))) &&
                           SetTexture(name, texture, dataPtr, is_gpu, length);
                }
                else
                {
                    // For host data, the same pointers go to OS.MemCpy, and the public overload
                    // then registers or updates the texture from its host array.
                    texture.ApplyToFixed((IntPtr t_ptr) => { OS.MemCpy(t_ptr, dataPtr, length * elementSize); return true; });
                    return SetTexture(name, texture);
                }
            }
        }

        // width, height - number of pixels
        public bool SetTextureWithHostCopy(string name,
            IntPtr dataPtr, bool is_gpu,
            int width,
            int height,
            RTformat format,
            TextureAddressMode addrMode = TextureAddressMode.Wrap,
            TextureFilterMode filterMode = TextureFilterMode.Trilinear)
        {
            int elementSize;
            // The pixel count is computed as a long so that large sizes do not overflow int: 50000
            // * 50000 = 2.5e9, which is above int.MaxValue. The byte counts below stay long or
            // ulong for the same reason.
            long size = (long)width * (long)height;

            switch (format)
            {
                case RTformat.RT_FORMAT_FLOAT:
                    elementSize = 4;
                    break;
                case RTformat.RT_FORMAT_FLOAT2:
                    elementSize = 8;
                    break;
                case RTformat.RT_FORMAT_FLOAT4:
                    elementSize = 16;
                    break;

                case RTformat.RT_FORMAT_UNSIGNED_BYTE:
                    elementSize = 1;
                    break;
                case RTformat.RT_FORMAT_UNSIGNED_BYTE2:
                    elementSize = 2;
                    break;
                case RTformat.RT_FORMAT_UNSIGNED_BYTE4:
                    elementSize = 4;
                    break;

                default:
                    throw new ArgumentException(string.Format("Texture format {0} not supported.", format.ToString()));
            }

            lock (_padlock)
            {
                if (!Textures.TryGetValue(name, out var texture))
                {
                    switch (format)
                    {
                        case RTformat.RT_FORMAT_FLOAT:
                            texture = new Texture7Gray(new float[size], width, height);
                            break;
                        case RTformat.RT_FORMAT_FLOAT2:
                            texture = new Texture7UV(new Vector2[size], width, height);
                            break;
                        case RTformat.RT_FORMAT_FLOAT4:
                            texture = new Texture7RGBA(new Vector4[size], width, height);
                            break;

                        case RTformat.RT_FORMAT_UNSIGNED_BYTE:
                            texture = new Texture7Gray8(new byte[size], width, height);
                            break;
                        case RTformat.RT_FORMAT_UNSIGNED_BYTE2:
                            texture = new Texture7UV8(new UByteVector2[size], width, height);
                            break;
                        case RTformat.RT_FORMAT_UNSIGNED_BYTE4:
                            texture = new Texture7RGBA8(new UByteVector4[size], width, height);
                            break;

                        default:
                            throw new ArgumentException(string.Format("Texture format {0} not supported.", format.ToString()));
                    }

                    texture.AddressMode = addrMode;
                    texture.FilterMode = filterMode;
                }
                else
                {
                    switch (format)
                    {
                        case RTformat.RT_FORMAT_FLOAT:
                            if (texture is Texture7Gray t_tex)
                                t_tex.SetData(new float[size], width, height);
                            else
                                throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));
                            break;
                        case RTformat.RT_FORMAT_FLOAT2:
                            if (texture is Texture7UV t_uv)
                                t_uv.SetData(new Vector2[size], width, height);
                            else
                                throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));
                            break;
                        case RTformat.RT_FORMAT_FLOAT4:
                            if (texture is Texture7RGBA t_rgba)
                                t_rgba.SetData(new Vector4[size], width, height);
                            else
                                throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));
                            break;

                        case RTformat.RT_FORMAT_UNSIGNED_BYTE:
                            if (texture is Texture7Gray8 t_gray8)
                                t_gray8.SetData(new byte[size], width, height);
                            else
                                throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));
                            break;
                        case RTformat.RT_FORMAT_UNSIGNED_BYTE2:
                            if (texture is Texture7UV8 t_uv8)
                                t_uv8.SetData(new UByteVector2[size], width, height);
                            else
                                throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));
                            break;
                        case RTformat.RT_FORMAT_UNSIGNED_BYTE4:
                            if (texture is Texture7RGBA8 t_rgba8)
                                t_rgba8.SetData(new UByteVector4[size], width, height);
                            else
                                throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));
                            break;

                        default:
                            throw new ArgumentException(string.Format("Texture format {0} not supported.", format.ToString()));
                    }
                }

                if (is_gpu)
                {
                    return texture.ApplyToFixed((IntPtr t_ptr) => OS.CopyFromDevice(t_ptr, dataPtr, (ulong)size * (ulong)elementSize)) &&
                           SetTexture(name, texture, dataPtr, is_gpu, width, height);
                }
                else
                {
                    texture.ApplyToFixed((IntPtr t_ptr) => { OS.MemCpy(t_ptr, dataPtr, size * elementSize); return true; });
                    return SetTexture(name, texture);
                }
            }
        }

        // data length - number of pixels
        public bool SetTextureNoHostCopy(string name,
            IntPtr dataPtr, bool is_gpu,
            int length,
            RTformat format,
            TextureAddressMode addrMode = TextureAddressMode.Clamp,
            TextureFilterMode filterMode = TextureFilterMode.Trilinear)
        {
            // Creates the texture object from its size only and sends the data from dataPtr
            // straight to the context through the private overload.
            lock (_padlock)
            {
                if (!Textures.TryGetValue(name, out var texture))
                {
                    switch (format)
                    {
                        case RTformat.RT_FORMAT_FLOAT:
                            texture = new Texture7Gray(length);
                            break;
                        case RTformat.RT_FORMAT_FLOAT2:
                            texture = new Texture7UV(length);
                            break;
                        case RTformat.RT_FORMAT_FLOAT4:
                            texture = new Texture7RGBA(length);
                            break;

                        case RTformat.RT_FORMAT_UNSIGNED_BYTE:
                            texture = new Texture7Gray8(length);
                            break;
                        case RTformat.RT_FORMAT_UNSIGNED_BYTE2:
                            texture = new Texture7UV8(length);
                            break;
                        case RTformat.RT_FORMAT_UNSIGNED_BYTE4:
                            texture = new Texture7RGBA8(length);
                            break;

                        default:
                            throw new ArgumentException(string.Format("Texture format {0} not supported.", format.ToString()));
                    }

                    texture.AddressMode = addrMode;
                    texture.FilterMode = filterMode;
                }
                else
                {
                    // Unlike the host-copy path, this checks Format rather than the concrete
                    // class. The existing host copy is released before the upload.
                    if (texture.Format != format)
                        throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));

                    texture.ReleaseHostCopy();
                }
                return SetTexture(name, texture, dataPtr, is_gpu, length);
            }
        }

        // width, height - number of pixels
        public bool SetTextureNoHostCopy(string name,
            IntPtr dataPtr, bool is_gpu,
            int width,
            int height,
            RTformat format,
            TextureAddressMode addrMode = TextureAddressMode.Wrap,
            TextureFilterMode filterMode = TextureFilterMode.Trilinear)
        {
            // Two-dimensional counterpart. An existing texture keeps its own address and filter
            // modes.
            lock (_padlock)
            {
                if (!Textures.TryGetValue(name, out var texture))
                {
                    switch (format)
                    {
                        case RTformat.RT_FORMAT_FLOAT:
                            texture = new Texture7Gray(width, height);
                            break;
                        case RTformat.RT_FORMAT_FLOAT2:
                            texture = new Texture7UV(width, height);
                            break;
                        case RTformat.RT_FORMAT_FLOAT4:
                            texture = new Texture7RGBA(width, height);
                            break;

                        case RTformat.RT_FORMAT_UNSIGNED_BYTE:
                            texture = new Texture7Gray8(width, height);
                            break;
                        case RTformat.RT_FORMAT_UNSIGNED_BYTE2:
                            texture = new Texture7UV8(width, height);
                            break;
                        case RTformat.RT_FORMAT_UNSIGNED_BYTE4:
                            texture = new Texture7RGBA8(width, height);
                            break;

                        default:
                            throw new ArgumentException(string.Format("Texture format {0} not supported.", format.ToString()));
                    }

                    texture.AddressMode = addrMode;
                    texture.FilterMode = filterMode;
                }
                else
                {
                    if (texture.Format != format)
                        throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));

                    texture.ReleaseHostCopy();
                }
                return SetTexture(name, texture, dataPtr, is_gpu, width, height);
            }
        }

        // length - number of pixels
        public bool SetTexture(string name,
            IntPtr dataPtr, bool is_gpu,
            int length,
            RTformat format,
            TextureAddressMode addrMode = TextureAddressMode.Clamp,
            TextureFilterMode filterMode = TextureFilterMode.Trilinear,
            bool keepHostCopy = true)
        {
            // keepHostCopy picks SetTextureWithHostCopy or SetTextureNoHostCopy; every other
            // argument passes through unchanged.
            return keepHostCopy ?
                SetTextureWithHostCopy(name, dataPtr, is_gpu, length, format, addrMode, filterMode) :
                SetTextureNoHostCopy(name, dataPtr, is_gpu, length, format, addrMode, filterMode);
        }

        // width, height - number of pixels
        public bool SetTexture(string name,
            IntPtr dataPtr, bool is_gpu,
            int width,
            int height,
            RTformat format,
            TextureAddressMode addrMode = TextureAddressMode.Wrap,
            TextureFilterMode filterMode = TextureFilterMode.Trilinear,
            bool keepHostCopy = true)
        {
            // Same dispatch as the overload above, for a width by height texture.
            return keepHostCopy ?
                SetTextureWithHostCopy(name, dataPtr, is_gpu, width, height, format, addrMode, filterMode) :
                SetTextureNoHostCopy(name, dataPtr, is_gpu, width, height, format, addrMode, filterMode);
        }

        /// <summary>
        /// Loads the file with Texture7.Create outside the lock. A new name binds the loaded
        /// texture itself. An existing texture must have the same format; it receives the loaded
        /// data and size and records the file and the four adjustment values. After a successful
        /// register or update, the host copy is released if keepHostCopy is false.
        /// </summary>
        public bool SetTexture(string name,
            string srcFileName,
            RTformat format,
            float prescale = 1.0f, float baseline = 0.0f, float exposure = 1.0f, float gamma = 1.0f,
            TextureAddressMode addrMode = TextureAddressMode.Wrap,
            TextureFilterMode filterMode = TextureFilterMode.Trilinear,
            bool keepHostCopy = true)
        {
            Texture7 source;
            try
            {
                source = Texture7.Create(srcFileName, format, prescale, baseline, exposure, gamma);
                source.AddressMode = addrMode;
                source.FilterMode = filterMode;
            }
            catch
            {
                // Any exception while loading or setting the modes returns false, so a bad file
                // name or unsupported format never throws from here.
                return false;
            }

            lock (_padlock)
            {
                if (!Textures.TryGetValue(name, out var texture))
                {
                    texture = source;
                }
                else
                {
                    if (texture.Format != source.Format)
                        throw new ArgumentException(string.Format("Data does not match the texture format {0}.", texture.Format.ToString()));

                    // Each case copies only when both objects are of the class that matches the
                    // format.
                    switch (texture.Format)
                    {
                        case RTformat.RT_FORMAT_FLOAT:
                            {
                                if (texture is Texture7Gray tgt_ && source is Texture7Gray src_)
                                    tgt_.SetData(src_.Data, src_.Width, src_.Height);
                            }
                            break;
                        case RTformat.RT_FORMAT_FLOAT2:
                            {
                                if (texture is Texture7UV tgt_ && source is Texture7UV src_)
                                    tgt_.SetData(src_.Data, src_.Width, src_.Height);
                            }
                            break;
                        case RTformat.RT_FORMAT_FLOAT4:
                            {
                                if (texture is Texture7RGBA tgt_ && source is Texture7RGBA src_)
                                    tgt_.SetData(src_.Data, src_.Width, src_.Height);
                            }
                            break;

                        case RTformat.RT_FORMAT_UNSIGNED_BYTE:
                            {
                                if (texture is Texture7Gray8 tgt_ && source is Texture7Gray8 src_)
                                    tgt_.SetData(src_.Data, src_.Width, src_.Height);
                            }
                            break;
                        case RTformat.RT_FORMAT_UNSIGNED_BYTE2:
                            {
                                if (texture is Texture7UV8 tgt_ && source is Texture7UV8 src_)
                                    tgt_.SetData(src_.Data, src_.Width, src_.Height);
                            }
                            break;
                        case RTformat.RT_FORMAT_UNSIGNED_BYTE4:
                            {
                                if (texture is Texture7RGBA8 tgt_ && source is Texture7RGBA8 src_)
                                    tgt_.SetData(src_.Data, src_.Width, src_.Height);
                            }
                            break;

                        default:
                            throw new ArgumentException(string.Format("Texture format {0} not supported.", format.ToString()));
                    }

                    texture.Source = srcFileName;
                    texture.Prescale = prescale;
                    texture.Baseline = baseline;
                    texture.Exposure = exposure;
                    texture.Gamma = gamma;
                }

                // The host copy is released only after the register or update has succeeded.
                if (SetTexture(name, texture))
                {
                    if (keepHostCopy == false)
                        texture.ReleaseHostCopy();

                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Newtonsoft writes the name only when a texture is bound to this slot.
        /// </summary>
        public bool ShouldSerializeTonemapGrayTexture()
        {
            return !string.IsNullOrEmpty(TonemapGrayTexture);
        }

        /// <summary>
        /// An empty name is accepted as a no-op, which lets OnDeserialized call this for unset
        /// slots. Otherwise the texture must exist and be RT_FORMAT_FLOAT, or ApplicationException
        /// is thrown. It is registered with this context if needed, the name is recorded before the
        /// native call, and the native result gives the return value.
        /// </summary>
        public bool SetTonemapGrayTexture(string name)
        {
            if (string.IsNullOrEmpty(name))
                return true;

            lock (_padlock)
            {
                if (Textures.TryGetValue(name, out var texture))
                {
                    if (texture.Format == RTformat.RT_FORMAT_FLOAT)
                    {
                        if (!texture.IsRegistered(_context))
                            texture.Register(_context);

                        TonemapGrayTexture = name;
                        return Dll7.ApiSetPostprocTonemapGrayTexture(_context, texture.Handle) == 1;
                    }
                    else
                        throw new ApplicationException("TonemapGray texture should be grayscale.");
                }
                else
                    throw new ApplicationException("TonemapGray texture not found.");
            }
        }

        public bool ShouldSerializeTonemapRedTexture()
        {
            return !string.IsNullOrEmpty(TonemapRedTexture);
        }

        /// <summary>
        /// Same rules as SetTonemapGrayTexture, for the red channel slot.
        /// </summary>
        public bool SetTonemapRedTexture(string name)
        {
            if (string.IsNullOrEmpty(name))
                return true;

            lock (_padlock)
            {
                if (Textures.TryGetValue(name, out var texture))
                {
                    if (texture.Format == RTformat.RT_FORMAT_FLOAT)
                    {
                        if (!texture.IsRegistered(_context))
                            texture.Register(_context);

                        TonemapRedTexture = name;
                        return Dll7.ApiSetPostprocTonemapRedTexture(_context, texture.Handle) == 1;
                    }
                    else
                        throw new ApplicationException("TonemapRed texture should be grayscale.");
                }
                else
                    throw new ApplicationException("TonemapRed texture not found.");
            }
        }

        public bool ShouldSerializeTonemapGreenTexture()
        {
            return !string.IsNullOrEmpty(TonemapGreenTexture);
        }

        /// <summary>
        /// Same rules as SetTonemapGrayTexture, for the green channel slot.
        /// </summary>
        public bool SetTonemapGreenTexture(string name)
        {
            if (string.IsNullOrEmpty(name))
                return true;

            lock (_padlock)
            {
                if (Textures.TryGetValue(name, out var texture))
                {
                    if (texture.Format == RTformat.RT_FORMAT_FLOAT)
                    {
                        if (!texture.IsRegistered(_context))
                            texture.Register(_context);

                        TonemapGreenTexture = name;
                        return Dll7.ApiSetPostprocTonemapGreenTexture(_context, texture.Handle) == 1;
                    }
                    else
                        throw new ApplicationException("TonemapGreen texture should be grayscale.");
                }
                else
                    throw new ApplicationException("TonemapGreen texture not found.");
            }
        }

        public bool ShouldSerializeTonemapBlueTexture()
        {
            return !string.IsNullOrEmpty(TonemapBlueTexture);
        }

        /// <summary>
        /// Same rules as SetTonemapGrayTexture, for the blue channel slot.
        /// </summary>
        public bool SetTonemapBlueTexture(string name)
        {
            if (string.IsNullOrEmpty(name))
                return true;

            lock (_padlock)
            {
                if (Textures.TryGetValue(name, out var texture))
                {
                    if (texture.Format == RTformat.RT_FORMAT_FLOAT)
                    {
                        if (!texture.IsRegistered(_context))
                            texture.Register(_context);

                        TonemapBlueTexture = name;
                        return Dll7.ApiSetPostprocTonemapBlueTexture(_context, texture.Handle) == 1;
                    }
                    else
                        throw new ApplicationException("TonemapBlue texture should be grayscale.");
                }
                else
                    throw new ApplicationException("TonemapBlue texture not found.");
            }
        }

        public bool ShouldSerializeOverlayAddTexture()
        {
            return !string.IsNullOrEmpty(OverlayAddTexture);
        }

        /// <summary>
        /// Same pattern as the tonemap setters, except that the texture must report four channels
        /// through NChannels instead of having one specific format.
        /// </summary>
        public bool SetOverlayAddTexture(string name)
        {
            if (string.IsNullOrEmpty(name))
                return true;

            lock (_padlock)
            {
                if (Textures.TryGetValue(name, out var texture))
                {
                    if (texture.NChannels == 4)
                    {
                        if (!texture.IsRegistered(_context))
                            texture.Register(_context);

                        OverlayAddTexture = name;
                        return Dll7.ApiSetPostprocAddTexture(_context, texture.Handle) == 1;
                    }
                    else
                        throw new ApplicationException("OverlayAdd texture should be RGBA.");
                }
                else
                    throw new ApplicationException("OverlayAdd texture not found.");
            }
        }

        public bool ShouldSerializeOverlayMulTexture()
        {
            return !string.IsNullOrEmpty(OverlayMulTexture);
        }

        /// <summary>
        /// Same rules as SetOverlayAddTexture, for the multiplying overlay slot.
        /// </summary>
        public bool SetOverlayMulTexture(string name)
        {
            if (string.IsNullOrEmpty(name))
                return true;

            lock (_padlock)
            {
                if (Textures.TryGetValue(name, out var texture))
                {
                    if (texture.NChannels == 4)
                    {
                        if (!texture.IsRegistered(_context))
                            texture.Register(_context);

                        OverlayMulTexture = name;
                        return Dll7.ApiSetPostprocMulTexture(_context, texture.Handle) == 1;
                    }
                    else
                        throw new ApplicationException("OverlayMul texture should be RGBA.");
                }
                else
                    throw new ApplicationException("OverlayMul texture not found.");
            }
        }

        public bool ShouldSerializeBackgroundTexture()
        {
            return !string.IsNullOrEmpty(BackgroundTexture);
        }

        /// <summary>
        /// Same rules as SetOverlayAddTexture, for the background slot, which OnDeserialized binds
        /// before replaying postprocessing.
        /// </summary>
        public bool SetBackgroundTexture(string name)
        {
            if (string.IsNullOrEmpty(name))
                return true;

            lock (_padlock)
            {
                if (Textures.TryGetValue(name, out var texture))
                {
                    if (texture.NChannels == 4)
                    {
                        if (!texture.IsRegistered(_context))
                            texture.Register(_context);

                        BackgroundTexture = name;
                        return Dll7.ApiSetBackgroundTexture(_context, texture.Handle) == 1;
                    }
                    else
                        throw new ApplicationException("Background texture should be RGBA.");
                }
                else
                    throw new ApplicationException("Background texture not found.");
            }
        }

        /// <summary>
        /// Generate dictionary containing selected materials.
        /// </summary>
        public Dictionary<string, Material7> SelectMaterials(List<string> names)
        {
            // Names that are not in Materials are skipped. The result holds the same Material7
            // objects, not copies. Each key is looked up in names with List.Contains, so the cost
            // grows with both counts.
            return Materials
                .Where(d => names.Contains(d.Key))
                .ToDictionary(d => d.Key, d => d.Value);
        }

        // Multiple tilt maps with matching uv coordinates.
        // Use this function to setup a normal tilt map on a material.
        public bool SetNormalTiltMap(string matName,
            // texName should point to a texture with format RT_FORMAT_FLOAT2.
            string texName,
            int idx = 0,
            bool keepHostCopy = true)
        {
            // Binds an existing texture as normal-tilt slot idx of the material. Returns false
            // after Dispose or when the material is unknown.
            lock (_padlock)
            {
                if (IsDisposed)
                    return false;

                if (Materials.TryGetValue(matName, out var m))
                {
                    var n = m.NormalTextures.Count;

                    // idx may replace an existing slot or add one at the end. Example with 2
                    // normal textures: idx 0 or 1 replaces, idx 2 appends a third slot, and idx 3
                    // returns false.
                    if (idx > n)
                        return false;

                    string[] list = idx < n ? new string[n] : new string[n + 1];
                    m.NormalTextures.CopyTo(list);
                    list[idx] = texName;

                    // The texture must exist and be RT_FORMAT_FLOAT2. Both checks throw before the
                    // material is touched.
                    if (Textures.TryGetValue(texName, out var texture))
                    {
                        if (texture.Format != RTformat.RT_FORMAT_FLOAT2)
                            throw new ApplicationException("Texture format should be UV.");
                    }
                    else
                        throw new ApplicationException("Texture not found.");

                    // "normaltilt_iar" is the texture's height divided by its width: 512 high and
                    // 1024 wide give 0.5. Only the float variables and the normal-texture list are
                    // given; the other groups are passed as null.
                    m.Update(null, new Dictionary<string, float>() { { "normaltilt_iar", (float)texture.Height / (float)texture.Width } }, null, null, null, null, null, list, Textures);

                    // The host copy is dropped only after the material has been updated.
                    if (keepHostCopy == false)
                        texture.ReleaseHostCopy();

                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Builds a UV tilt map from a height array with Texture7UV.CreateNormalTiltMap and binds
        /// it as slot idx of the material, with the same idx rules as the overload above. Returns
        /// false after Dispose, for an unknown material, or when binding the texture fails.
        /// </summary>
        public bool SetNormalTiltMap(string matName,
            float[] displacement, int width, int height, TextureMapping mapping,
            TextureAddressMode addrMode = TextureAddressMode.Wrap,
            TextureFilterMode filterMode = TextureFilterMode.Trilinear,
            int idx = 0,
            bool keepHostCopy = true)
        {
            lock (_padlock)
            {
                if (IsDisposed)
                    return false;

                if (Materials.TryGetValue(matName, out var m))
                {
                    var n = m.NormalTextures.Count;

                    if (idx > n)
                        return false;

                    // A replaced slot keeps its texture name. A new slot gets matName +
                    // "_normaltilt_" + idx, for example "steel_normaltilt_2".
                    string texName = idx < n ? m.NormalTextures[idx] : matName + "_normaltilt_" + idx.ToString();
                    string[] list = idx < n ? new string[n] : new string[n + 1];
                    m.NormalTextures.CopyTo(list);
                    list[idx] = texName;

                    var uvTexture = Texture7UV.CreateNormalTiltMap(displacement, width, height, mapping);
                    uvTexture.AddressMode = addrMode;
                    uvTexture.FilterMode = filterMode;

                    // An existing texture under the name must be a Texture7UV. It takes the new
                    // data, is updated, and replaces the freshly built object, so anything already
                    // holding it sees the change. Its address and filter modes are kept; the
                    // arguments apply only to a new texture.
                    if (Textures.TryGetValue(texName, out var texture))
                    {
                        if (texture is Texture7UV t_tex)
                        {
                            t_tex.SetData(uvTexture.Data, uvTexture.Width, uvTexture.Height);
                            t_tex.Update();
                            uvTexture = t_tex;
                        }
                        else
                            throw new ApplicationException("Texture format should be UV.");
                    }

                    // The texture is already registered when it was reused, so SetTexture updates
                    // it again. The material is updated only if SetTexture succeeds.
                    var ok = SetTexture(texName, uvTexture);
                    if (ok)
                        m.Update(null, new Dictionary<string, float>() { { "normaltilt_iar", (float)uvTexture.Height / (float)uvTexture.Width } }, null, null, null, null, null, list, Textures);

                    if (keepHostCopy == false)
                        uvTexture.ReleaseHostCopy();

                    return ok;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Same steps as the float[] overload, with CreateNormalTiltMap reading the heights through
        /// a pointer.
        /// </summary>
        public bool SetNormalTiltMap(string matName,
            IntPtr displacement, int width, int height, TextureMapping mapping,
            TextureAddressMode addrMode = TextureAddressMode.Wrap,
            TextureFilterMode filterMode = TextureFilterMode.Trilinear,
            int idx = 0,
            bool keepHostCopy = true)
        {
            lock (_padlock)
            {
                if (IsDisposed)
                    return false;

                if (Materials.TryGetValue(matName, out var m))
                {
                    var n = m.NormalTextures.Count;

                    if (idx > n)
                        return false;

                    string texName = idx < n ? m.NormalTextures[idx] : matName + "_normaltilt_" + idx.ToString();
                    string[] list = idx < n ? new string[n] : new string[n + 1];
                    m.NormalTextures.CopyTo(list);
                    list[idx] = texName;

                    var uvTexture = Texture7UV.CreateNormalTiltMap(displacement, width, height, mapping);
                    uvTexture.AddressMode = addrMode;
                    uvTexture.FilterMode = filterMode;

                    if (Textures.TryGetValue(texName, out var texture))
                    {
                        if (texture is Texture7UV t_tex)
                        {
                            t_tex.SetData(uvTexture.Data, uvTexture.Width, uvTexture.Height);
                            t_tex.Update();
                            uvTexture = t_tex;
                        }
                        else
                            throw new ApplicationException("Texture format should be UV.");
                    }

                    var ok = SetTexture(texName, uvTexture);
                    if (ok)
                        m.Update(null, new Dictionary<string, float>() { { "normaltilt_iar", (float)uvTexture.Height / (float)uvTexture.Width } }, null, null, null, null, null, list, Textures);

                    if (keepHostCopy == false)
                        uvTexture.ReleaseHostCopy();

                    return ok;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Same steps, with the heights loaded from a file by the Texture7UV constructor. A reused
        /// texture also records the file, mapping, prescale and baseline.
        /// </summary>
        public bool SetNormalTiltMap(string matName,
            string srcFileName, TextureMapping mapping,
            TextureAddressMode addrMode = TextureAddressMode.Wrap,
            TextureFilterMode filterMode = TextureFilterMode.Trilinear,
            int idx = 0,
            float prescale = 1.0f, float baseline = 0.0f,
            bool keepHostCopy = true)
        {
            lock (_padlock)
            {
                if (IsDisposed)
                    return false;

                if (Materials.TryGetValue(matName, out var m))
                {
                    var n = m.NormalTextures.Count;

                    if (idx > n)
                        return false;

                    string texName = idx < n ? m.NormalTextures[idx] : matName + "_normaltilt_" + idx.ToString();
                    string[] list = idx < n ? new string[n] : new string[n + 1];
                    m.NormalTextures.CopyTo(list);
                    list[idx] = texName;

                    var uvTexture = new Texture7UV(srcFileName, prescale, baseline, 1, 1, mapping);
                    uvTexture.AddressMode = addrMode;
                    uvTexture.FilterMode = filterMode;

                    if (Textures.TryGetValue(texName, out var texture))
                    {
                        if (texture is Texture7UV t_tex)
                        {
                            t_tex.SetData(uvTexture.Data, uvTexture.Width, uvTexture.Height);
                            t_tex.Update();
                            // store source properties
                            t_tex.Source = srcFileName;
                            t_tex.Mapping = mapping;
                            t_tex.Prescale = prescale;
                            t_tex.Baseline = baseline;
                            uvTexture = t_tex;
                        }
                        else
                            throw new ApplicationException("Texture format should be UV.");
                    }

                    var ok = SetTexture(texName, uvTexture);
                    if (ok)
                        m.Update(null, new Dictionary<string, float>() { { "normaltilt_iar", (float)uvTexture.Height / (float)uvTexture.Width } }, null, null, null, null, null, list, Textures);

                    if (keepHostCopy == false)
                        uvTexture.ReleaseHostCopy();

                    return ok;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Updates the material if the name exists, ignoring both program arguments; otherwise it
        /// builds a new Material7 in this context with them and stores it. Null variable
        /// dictionaries become empty ones, while texture-name arrays are passed on as given.
        /// Returns null after Dispose.
        /// </summary>
        public Material7 SetupMaterial(string name,
            string radianceProgram, // anyhit or closest hit
            string occlusionProgram, // anyhit or closest hit with simple shading attenuation
            Dictionary<string, uint> uintVariables = null,
            Dictionary<string, float> floatVariables = null,
            Dictionary<string, Vector3> float3Variables = null,
            Dictionary<string, Vector4> float4Variables = null,
            string[] colorTextures = null,
            string[] roughnessTextures = null,
            string[] metalnessTextures = null,
            string[] normalTextures = null)
        {
            if (IsDisposed)
                return null;

            if (uintVariables == null)
                uintVariables = new Dictionary<string, uint>();
            if (floatVariables == null)
                floatVariables = new Dictionary<string, float>();
            if (float3Variables == null)
                float3Variables = new Dictionary<string, Vector3>();
            if (float4Variables == null)
                float4Variables = new Dictionary<string, Vector4>();

            lock (_padlock)
            {
                // The texture dictionary is passed so the material can look up the names in its
                // texture lists.
                if (Materials.TryGetValue(name, out var m))
                {
                    m.Update(uintVariables, floatVariables, float3Variables, float4Variables,
                             colorTextures, roughnessTextures, metalnessTextures, normalTextures, Textures);
                }
                else
                {
                    m = new Material7(_context, radianceProgram, occlusionProgram,
                                            uintVariables, floatVariables, float3Variables, float4Variables,
                                            colorTextures, roughnessTextures, metalnessTextures, normalTextures, Textures);
                    Materials.Add(name, m);
                }

                return m;
            }
        }

        /// <summary>
        /// The JSON is parsed before the lock, and parse errors propagate to the caller. For an
        /// existing name, only the variables and texture lists of the parsed copy are applied. A
        /// new name is registered with this context and stored, or null is returned if registration
        /// fails.
        /// </summary>
        public Material7 SetupMaterial(string name, string json)
        {
            var m_tmp = JsonConvert.DeserializeObject<Material7>(json);

            lock (_padlock)
            {
                if (Materials.TryGetValue(name, out var m))
                {
                    m.Update(m_tmp.VarUint, m_tmp.VarFloat, m_tmp.VarFloat3, m_tmp.VarFloat4,
                             m_tmp.ColorTextures.ToArray(), m_tmp.RoughnessTextures.ToArray(), m_tmp.MetalnessTextures.ToArray(), m_tmp.NormalTextures.ToArray(), Textures);
                    return m;
                }
                else
                {
                    if (m_tmp.Register(_context, Textures))
                    {
                        Materials.Add(name, m_tmp);
                        return m_tmp;
                    }
                    else
                        return null;
                }
            }
        }

        /// <summary>
        /// Applies each entry in turn, as SetupMaterial(name, json) does. The first failed
        /// registration returns false, and the materials handled before it stay in place.
        /// </summary>
        public bool SetupMaterials(Dictionary<string, string> materials)
        {
            lock (_padlock)
            {
                foreach (var kvp in materials)
                {
                    var m_tmp = JsonConvert.DeserializeObject<Material7>(kvp.Value);

                    if (Materials.TryGetValue(kvp.Key, out var m))
                    {
                        m.Update(m_tmp.VarUint, m_tmp.VarFloat, m_tmp.VarFloat3, m_tmp.VarFloat4,
                                m_tmp.ColorTextures.ToArray(), m_tmp.RoughnessTextures.ToArray(), m_tmp.MetalnessTextures.ToArray(), m_tmp.NormalTextures.ToArray(), Textures);
                    }
                    else
                    {
                        if (m_tmp.Register(_context, Textures))
                            Materials.Add(kvp.Key, m_tmp);
                        else
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null for an unknown name; otherwise compact JSON written under _padlock.
        /// </summary>
        public string GetMaterialJson(string name)
        {
            lock (_padlock)
            {
                if (Materials.TryGetValue(name, out var m))
                    return JsonConvert.SerializeObject(m, Formatting.None);
                else
                    return null;
            }
        }

        /// <summary>
        /// The entry is removed before Dispose runs, so the name is free even if Dispose throws.
        /// </summary>
        public bool DeleteGeometry(string name)
        {
            lock (_padlock)
            {
                if (IsDisposed)
                    return false;

                if (GeometryObjects.TryGetValue(name, out var g))
                {
                    GeometryObjects.Remove(name);
                    g.Dispose();
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// The factory gets the context id, the geometry name, the material name and the current
        /// material and texture dictionaries, and builds the object. Add then throws
        /// ArgumentException if the name is already used, after the factory has run. Returns null
        /// after Dispose.
        /// </summary>
        public T SetupTriGeometry<T>(string name, string materialName, Func<uint, string, string, Dictionary<string, Material7>, Dictionary<string, Texture7>, T> createGeometry)
            where T : Geometry7
        {
            lock (_padlock)
            {
                if (IsDisposed)
                    return default;

                var g = createGeometry(_context, name, materialName, Materials, Textures);
                GeometryObjects.Add(name, g);
                return g;
            }
        }

        /// <summary>
        /// Same as above, with nPrimitives also passed to the factory.
        /// </summary>
        public T SetupTriGeometry<T>(string name, string materialName, Func<uint, string, string, int, Dictionary<string, Material7>, Dictionary<string, Texture7>, T> createGeometry, int nPrimitives)
            where T : Geometry7
        {
            lock (_padlock)
            {
                if (IsDisposed)
                    return default;

                var g = createGeometry(_context, name, materialName, nPrimitives, Materials, Textures);
                GeometryObjects.Add(name, g);
                return g;
            }
        }

        /// <summary>
        /// Same as SetupTriGeometry, with an intersection program passed to the factory; the light
        /// methods use this with the Create methods of the light geometry classes.
        /// </summary>
        public T SetupGeometry<T>(string name, string materialName, string isecProgram, Func<uint, string, string, string, Dictionary<string, Material7>, Dictionary<string, Texture7>, T> createGeometry)
            where T : Geometry7
        {
            lock (_padlock)
            {
                if (IsDisposed)
                    return default;

                var g = createGeometry(_context, name, materialName, isecProgram, Materials, Textures);
                GeometryObjects.Add(name, g);
                return g;
            }
        }

        /// <summary>
        /// Same as above, with both the intersection program and nPrimitives passed to the factory.
        /// </summary>
        public T SetupGeometry<T>(string name, string materialName, string isecProgram, Func<uint, string, string, string, int, Dictionary<string, Material7>, Dictionary<string, Texture7>, T> createGeometry, int nPrimitives)
            where T : Geometry7
        {
            lock (_padlock)
            {
                if (IsDisposed)
                    return default;

                var g = createGeometry(_context, name, materialName, isecProgram, nPrimitives, Materials, Textures);
                GeometryObjects.Add(name, g);
                return g;
            }
        }

        /// <summary>
        /// Parses the geometry with Geometry7Converter, registers it with the current materials and
        /// textures, and stores it under its own Name. Every exception, including a duplicate name,
        /// is caught and gives null, as does a disposed scene.
        /// </summary>
        public Geometry7 SetupGeometry(string json)
        {
            try
            {
                var g = JsonConvert.DeserializeObject<Geometry7>(json, new Geometry7Converter());
                if (g != null)
                {
                    lock (_padlock)
                    {
                        if (IsDisposed)
                            return null;

                        g.Register(_context, Materials, Textures);
                        GeometryObjects.Add(g.Name, g);
                    }
                }
                return g;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// False after Dispose or for an unknown name; otherwise the geometry's own Upload result.
        /// </summary>
        public bool UploadGeometry(string name)
        {
            lock (_padlock)
            {
                if (IsDisposed)
                    return false;

                if (!GeometryObjects.TryGetValue(name, out var g))
                    return false;
                return g.Upload();
            }
        }

        /// <summary>
        /// Updates the named geometry when it is outdated or forced is set, then every child that
        /// is outdated; forced does not reach the children. mask and updateAccel are passed
        /// through.
        /// </summary>
        public bool UpdateGeometry(string name, uint mask = uint.MaxValue, bool forced = false, bool updateAccel = true)
        {
            lock (_padlock)
            {
                if (IsDisposed)
                    return false;

                if (!GeometryObjects.TryGetValue(name, out var g))
                    return false;

                var ok = true;

                // The single | evaluates both operands, which for bools gives the same result as
                // ||.
                if (!g.IsUpToDate | forced)
                    ok &= g.Update(mask, updateAccel);

                // Each result is ANDed into ok, so one failure returns false while every update is
                // still tried.
                foreach (var child in g.Children)
                    if (!child.IsUpToDate)
                        ok &= child.Update(mask, updateAccel);

                return ok;
            }
        }

        public bool SetGeometryMaterial(string name, string material)
        {
            lock (_padlock)
            {
                if (IsDisposed)
                    return false;

                if (!GeometryObjects.TryGetValue(name, out var g))
                    return false;
                return g.SetMaterial(material, Materials);
            }
        }

        /// <summary>
        /// Averages the Center of every geometry whose name does not start with "sys_", so light
        /// geometry does not shift the result. Example: centers (0,0,0) and (2,4,0) give (1,2,0).
        /// With no such geometry it returns the zero vector. It takes no lock.
        /// </summary>
        public Vector3 GeometryCenter()
        {
            var cnt = 0;
            Vector3 mean = new Vector3(0.0f);
            foreach (var g in GeometryObjects.Values)
            {
                if (!g.Name.StartsWith("sys_"))
                {
                    mean += g.Center;
                    cnt++;
                }
            }
            if (cnt > 0)
                return (1.0f / cnt) * mean;
            else
                return mean;
        }

        /// <summary>
        /// Reports a disposed scene or an unknown name as a string rather than throwing.
        /// </summary>
        public string GetGeometryDescription(string name)
        {
            lock (_padlock)
            {
                if (IsDisposed)
                    return "scene disposed";

                if (!GeometryObjects.TryGetValue(name, out var g))
                    return string.Format("object {0} not found", name);

                return g.Description();
            }
        }

        public string GetGeometryDescription(string name, long index)
        {
            lock (_padlock)
            {
                if (IsDisposed)
                    return "scene disposed";

                if (!GeometryObjects.TryGetValue(name, out var g))
                    return string.Format("object {0} not found", name);

                // Only geometry that implements IDescribablePrimitives can describe a single
                // primitive by index.
                if (g is IDescribablePrimitives d)
                    return d.Description(index);

                return "no primitives description";
            }
        }

        /// <summary>
        /// Stores the heights as a two-dimensional grayscale texture and binds it to the geometry.
        /// SetTexture takes _padlock again, which the same thread may do. A missing object returns
        /// false before any texture is made.
        /// </summary>
        public bool SetDisplacementMap(string objName,
            // NOTE: size of displacement must be = width * height
            float[] displacement, int width, int height,
            TextureAddressMode addrMode = TextureAddressMode.Wrap)
        {
            lock (_padlock)
            {
                if (IsDisposed)
                    return false;

                if (GeometryObjects.TryGetValue(objName, out var g))
                {
                    // The texture name is objName + "_displacement", for example
                    // "floor_displacement", so each object has one displacement texture that later
                    // calls replace.
                    var dispName = objName + "_displacement";
                    var ok = SetTexture(dispName, displacement, width, height, addrMode);
                    // The texture is bound to the geometry only if it was stored successfully.
                    if (ok)
                        ok &= g.SetDisplacementTexture(dispName, Textures);
                    return ok;
                }
                else
                    return false;
            }
        }

        public bool SetDisplacementMap(string objName,
            IntPtr displacement, bool is_gpu,
            int width, int height,
            TextureAddressMode addrMode = TextureAddressMode.Wrap,
            TextureFilterMode filterMode = TextureFilterMode.Trilinear,
            bool keepHostCopy = true)
        {
            lock (_padlock)
            {
                if (IsDisposed)
                    return false;

                if (GeometryObjects.TryGetValue(objName, out var g))
                {
                    var dispName = objName + "_displacement";
                    // Uses the pointer path of SetTexture with RT_FORMAT_FLOAT, so keepHostCopy
                    // decides whether a host copy is kept.
                    var ok = SetTexture(dispName, displacement, is_gpu, width, height, RTformat.RT_FORMAT_FLOAT, addrMode, filterMode, keepHostCopy);
                    if (ok)
                        ok &= g.SetDisplacementTexture(dispName, Textures);
                    return ok;
                }
                else
                    return false;
            }
        }

        public bool SetDisplacementMap(string objName,
            string srcFileName,
            float prescale = 1.0f, float baseline = 0.0f,
            TextureAddressMode addrMode = TextureAddressMode.Wrap,
            TextureFilterMode filterMode = TextureFilterMode.Trilinear,
            bool keepHostCopy = true)
        {
            lock (_padlock)
            {
                if (IsDisposed)
                    return false;

                if (GeometryObjects.TryGetValue(objName, out var g))
                {
                    var dispName = objName + "_displacement";
                    // Loads through the file overload of SetTexture, with exposure and gamma fixed
                    // at 1.
                    var ok = SetTexture(dispName, srcFileName, RTformat.RT_FORMAT_FLOAT, prescale, baseline, 1.0f, 1.0f, addrMode, filterMode, keepHostCopy);
                    if (ok)
                        ok &= g.SetDisplacementTexture(dispName, Textures);
                    return ok;
                }
                else
                    return false;
            }
        }

        #endregion

        #region Lights

        /// <summary>
        /// Private, so Newtonsoft does not write these two. After loading they are null until
        /// RegisterLights recreates them through the Add*Light methods.
        /// </summary>
        Parallelograms7 ParallelogramLightsGeometry { get; set; }
        ParticleSet7 SphericalLightsGeometry { get; set; }
        /// <summary>
        /// Chooses the closest-hit program for the "sys_light" material only when that material is
        /// first created; later changes do not touch an existing material.
        /// </summary>
        public LightShading LightShading { get; set; }

        // restore geometric representation of the lights if needed
        private void RegisterLights()
        {
            // Both light geometries are emptied first, so every light that goes into geometry is
            // added again at a new index.
            if (ParallelogramLightsGeometry != null)
                ParallelogramLightsGeometry.Resize(0);

            if (SphericalLightsGeometry != null)
                SphericalLightsGeometry.Resize(0);

            // The dictionary is replaced because the Add*Light calls below refuse names already
            // present. Lights are added back in the old enumeration order.
            var copy = Lights;
            Lights = new Dictionary<string, LightDefinition>(Math.Max(4, copy.Count));
            foreach (var kv in copy)
            {
                var l = kv.Value;
                // GeomIdx only decides whether the light goes into geometry; its new index is
                // assigned by the Add*Light call.
                bool inGeometry = (l.GeomIdx >= 0);

                switch (l.Type)
                {
                    case LightType.Parallelogram:
                        AddParallelogramLight(kv.Key, l.Position, l.Color, l.U, l.V, inGeometry);
                        break;
                    case LightType.Spherical:
                        AddSphericalLight(kv.Key, l.Position, l.Color, l.Radius, inGeometry);
                        break;
                    default:
                        // Any other light type stops the rebuild at this point, with only the
                        // lights added so far in Lights.
                        throw new NotSupportedException("Light type not supported.");
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown name. The check is made before the lock is taken.
        /// </summary>
        public string GetLightJson(string name)
        {
            if (!Lights.ContainsKey(name))
                return null;

            string json;
            lock (_padlock)
            {
                json = JsonConvert.SerializeObject(Lights[name], Formatting.None);
            }
            return json;
        }

        /// <summary>
        /// Maps a hit on light geometry back to a light. handle picks the geometry and thus the
        /// light type, and primitive must equal the light's GeomIdx. Returns the name's hash, the
        /// value the Add*Light methods return, or 0 when nothing matches.
        /// </summary>
        public int GetLightNameHash(int handle, int primitive)
        {
            LightType type_;
            if (ParallelogramLightsGeometry != null && ParallelogramLightsGeometry.Handle == handle)
                type_ = LightType.Parallelogram;
            else if (SphericalLightsGeometry != null && SphericalLightsGeometry.Handle == handle)
                type_ = LightType.Spherical;
            else
                return 0;

            foreach (var kvp in Lights)
            {
                var l = kvp.Value;
                if (l.Type == type_ && l.GeomIdx == primitive)
                    return kvp.Key.GetHashCode();
            }

            return 0;
        }

        /// <summary>
        /// Replaces an existing light and keeps its geometry slot; an unknown name is ignored.
        /// light.Update() runs before the light is stored.
        /// </summary>
        public void SetLight(string name, LightDefinition light)
        {
            // change representation in geometry
            if (Lights.ContainsKey(name))
            {
                var idx = Lights[name].GeomIdx;
                light.GeomIdx = idx;
                light.Update();
                Lights[name] = light;

                // For a light in geometry, the slot's arrays are overwritten and the geometry is
                // tagged outdated. Nothing reaches the context until SetupLights or UpdateGeometry
                // runs.
                if (idx >= 0)
                {
                    switch (light.Type)
                    {
                        case LightType.Parallelogram:
                            ParallelogramLightsGeometry.Positions[idx] = light.Position;
                            ParallelogramLightsGeometry.U[idx] = light.U;
                            ParallelogramLightsGeometry.V[idx] = light.V;
                            ParallelogramLightsGeometry.Colors[idx] = light.Color;
                            ParallelogramLightsGeometry.TagOutdated(true);
                            break;
                        case LightType.Spherical:
                            SphericalLightsGeometry.Positions[idx] = light.Position;
                            SphericalLightsGeometry.Radii[idx] = light.Radius;
                            SphericalLightsGeometry.Colors[idx] = light.Color;
                            SphericalLightsGeometry.TagOutdated(true);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a parallelogram light under a new name and throws if the name exists. With
        /// inGeometry, the light also gets a slot in "sys_parallelogram_lights", which is built on
        /// first use with the "sys_light" material. Returns name.GetHashCode(). Nothing is sent to
        /// the context here.
        /// </summary>
        public int AddParallelogramLight(string name, Vector3 pos, Vector3 color, Vector3 u, Vector3 v, bool inGeometry)
        {
            if (Lights.ContainsKey(name))
                throw new ApplicationException("Light already defined.");

            var l = new LightDefinition(pos, color, u, v);

            if (inGeometry)
            {
                int index = 0;
                if (ParallelogramLightsGeometry is null)
                {
                    // The light material is created only when it does not exist yet, with its
                    // closest-hit program chosen by LightShading.
                    if (!Materials.ContainsKey("sys_light"))
                        SetupMaterial("sys_light", LightShading == LightShading.Hard ? RadianceClosestHitProgram7.HardLight : RadianceClosestHitProgram7.SoftLight, ShadowClosestHitProgram7.Default);

                    ParallelogramLightsGeometry = SetupGeometry<Parallelograms7>("sys_parallelogram_lights", "sys_light", Parallelograms7.DefaultISecProgram, Parallelograms7.Create);
                    ParallelogramLightsGeometry.Resize(1);
                }
                else
                {
                    // The next index is the current size. The old array references are kept, the
                    // geometry grows by one, and the old contents are copied to the start of the
                    // arrays it now holds. Example: Size 3 gives index 3 and Resize(4), with slots
                    // 0 to 2 copied back.
                    index = (int)ParallelogramLightsGeometry.Size;
                    var pos_ = ParallelogramLightsGeometry.Positions;
                    var color_ = ParallelogramLightsGeometry.Colors;
                    var u_ = ParallelogramLightsGeometry.U;
                    var v_ = ParallelogramLightsGeometry.V;
                    var vel_ = ParallelogramLightsGeometry.Velocities;
                    var fix_ = ParallelogramLightsGeometry.Fixed;

                    ParallelogramLightsGeometry.Resize(index + 1);
                    pos_.CopyTo(ParallelogramLightsGeometry.Positions, 0);
                    color_.CopyTo(ParallelogramLightsGeometry.Colors, 0);
                    u_.CopyTo(ParallelogramLightsGeometry.U, 0);
                    v_.CopyTo(ParallelogramLightsGeometry.V, 0);
                    vel_.CopyTo(ParallelogramLightsGeometry.Velocities, 0);
                    fix_.CopyTo(ParallelogramLightsGeometry.Fixed, 0);
                }

                ParallelogramLightsGeometry.Positions[index] = pos;
                ParallelogramLightsGeometry.Colors[index] = color;
                ParallelogramLightsGeometry.U[index] = u;
                ParallelogramLightsGeometry.V[index] = v;
                // A new slot starts with zero velocity and Fixed set to false.
                ParallelogramLightsGeometry.Velocities[index] = new Vector3(0.0f);
                ParallelogramLightsGeometry.Fixed[index] = false;

                l.GeomIdx = index;
            }
            else
            {
                // The light takes part in SetupLights but has no geometry slot for SetLight to
                // update.
                l.GeomIdx = -1; // not in geometry but still defined light
            }

            Lights[name] = l;
            return name.GetHashCode();
        }

        /// <summary>
        /// Same steps as AddParallelogramLight for a spherical light in "sys_spherical_lights",
        /// with a radius in place of the U and V edges.
        /// </summary>
        public int AddSphericalLight(string name, Vector3 pos, Vector3 color, float r, bool inGeometry)
        {
            if (Lights.ContainsKey(name))
                throw new ApplicationException("Light already defined.");

            var l = new LightDefinition(pos, color, r);

            if (inGeometry)
            {
                int index = 0;
                if (SphericalLightsGeometry is null)
                {
                    if (!Materials.ContainsKey("sys_light"))
                        SetupMaterial("sys_light", LightShading == LightShading.Hard ? RadianceClosestHitProgram7.HardLight : RadianceClosestHitProgram7.SoftLight, ShadowClosestHitProgram7.Default);

                    SphericalLightsGeometry = SetupGeometry<ParticleSet7>("sys_spherical_lights", "sys_light", ParticleSet7.DefaultISecProgram, ParticleSet7.Create);
                    SphericalLightsGeometry.Resize(1);
                }
                else
                {
                    // Same growth step as for parallelograms: keep the old arrays, grow by one,
                    // and copy them back.
                    index = (int)SphericalLightsGeometry.Size;
                    var pos_ = SphericalLightsGeometry.Positions;
                    var color_ = SphericalLightsGeometry.Colors;
                    var rad_ = SphericalLightsGeometry.Radii;
                    var vel_ = SphericalLightsGeometry.Velocities;
                    var fix_ = SphericalLightsGeometry.Fixed;

                    SphericalLightsGeometry.Resize(index + 1);
                    pos_.CopyTo(SphericalLightsGeometry.Positions, 0);
                    color_.CopyTo(SphericalLightsGeometry.Colors, 0);
                    rad_.CopyTo(SphericalLightsGeometry.Radii, 0);
                    vel_.CopyTo(SphericalLightsGeometry.Velocities, 0);
                    fix_.CopyTo(SphericalLightsGeometry.Fixed, 0);
                }

                SphericalLightsGeometry.Positions[index] = pos;
                SphericalLightsGeometry.Colors[index] = color;
                SphericalLightsGeometry.Radii[index] = r;
                SphericalLightsGeometry.Velocities[index] = new Vector3(0.0f);
                SphericalLightsGeometry.Fixed[index] = false;

                l.GeomIdx = index;
            }
            else
            {
                l.GeomIdx = -1; // not in geometry but still defined light
            }

            Lights[name] = l;
            return name.GetHashCode();
        }

        /// <summary>
        /// Copies the lights into unmanaged memory with LightDefinition.MarshalArray, hands the
        /// block to the context under _padlock, and frees it after the call. Then it updates
        /// whichever light geometry is outdated. Returns at once after Dispose.
        /// </summary>
        public unsafe void SetupLights()
        {
            if (IsDisposed)
                return;

            // The array follows the enumeration order of Lights.
            var lights = Lights.Values.ToArray();
            IntPtr ptr = LightDefinition.MarshalArray(ref lights);
            lock (_padlock)
            {
                Dll7.ApiSetupLights(_context, ptr.ToPointer(), (uint)lights.Length);
            }
            Marshal.FreeHGlobal(ptr);

            // forced is false, so only outdated light geometry is rebuilt.
            if (ParallelogramLightsGeometry != null)
                UpdateGeometry(ParallelogramLightsGeometry.Name, uint.MaxValue, false);
            if (SphericalLightsGeometry != null)
                UpdateGeometry(SphericalLightsGeometry.Name, uint.MaxValue, false);
        }

        #endregion
        #region Camera and render controls

        public float NoiseThreshold
        {
            get => _noiseThreshold;
            // While _deserializing is set, the value is only stored and Initialize applies it if
            // it is non-zero. Otherwise the context is called only when the value changes, and a
            // native failure throws with the log and keeps the old value.
            set
            {
                if (IsDisposed)
                    return;

                if (_deserializing)
                {
                    _noiseThreshold = value;
                    return;
                }

                var log = new StringBuilder(2 << 12);

                lock (_padlock)
                {
                    if (_noiseThreshold != value)
                    {
                        if (Dll7.ApiSetNoiseThreshold(_context, value, log) == 1)
                            _noiseThreshold = value;
                        else
                            throw new ApplicationException("Noise threshold setup failed." + (log.Length > 1 ? Environment.NewLine + log.ToString() : string.Empty));
                    }
                }
            }
        }

        /// <summary>
        /// JsonIgnore'd; after loading, the current camera is found again from the cameras'
        /// IsCurrent flags.
        /// </summary>
        [JsonIgnore]
        public Camera7 CurrentCamera
        {
            get { return _currentCamera; }
            // A camera that is not valid, or one from another context, is ignored without an
            // error. On success the previous camera's IsCurrent is cleared and the new one's set,
            // so cameras set here carry the flag one at a time. A native failure throws with the
            // log.
            set
            {
                if (IsDisposed)
                    return;

                var log = new StringBuilder(2 << 12);

                lock (_padlock)
                {
                    if (!Camera7.IsValid(value))
                        return;

                    if (value.Context != _context)
                        return;

                    if (Dll7.ApiSetCurrentCamera(_context, (uint)value, log) == 1)
                    {
                        if (Camera7.IsValid(_currentCamera))
                            _currentCamera.IsCurrent = false;

                        _currentCamera = value;
                        _currentCamera.IsCurrent = true;
                    }
                    else
                        throw new ApplicationException("Ray generation program setup failed." + (log.Length > 1 ? Environment.NewLine + log.ToString() : string.Empty));
                }
            }
        }

        /// <summary>
        /// Creates and stores a camera under a new name, and a duplicate name throws. A camera that
        /// is not valid after construction returns null without being stored. cx and cy form the
        /// Vector2 passed to Camera7. With makeCurrent, the CurrentCamera setter runs and may
        /// throw. Returns null after Dispose.
        /// </summary>
        public Camera7 SetupCamera(
            string name,
            string rayGeneration,
            WorkDistribution workDistribution,
            Vector3 eye,
            Vector3 lookat,
            Vector3 up,
            float apertureRadius = 0.5f,
            float apertureFract = 0.0f,
            float focalScale = 1.0f,
            float swirlScale = 0.0f,
            float bokehVignette = 0.0f,
            float chromaL = 0.0f,
            float chromaT = 0.0f,
            float fov = 35.0f,
            float rxy = 1.0f,
            float cx = 0.5f,
            float cy = 0.5f,
            float sensorHeight = 24.0f,
            float blur = 1.0f,
            bool glock = false,
            string[] camTextures = null,
            bool makeCurrent = true)
        {
            if (IsDisposed)
                return null;

            if (Cameras.ContainsKey(name))
                throw new ApplicationException("Camera already defined.");

            var c = new Camera7(_context, rayGeneration, workDistribution, eye, lookat, up,
                apertureRadius, apertureFract, focalScale, swirlScale, bokehVignette, chromaL, chromaT,
                fov, rxy, new Vector2(cx, cy), sensorHeight, blur, glock,
                camTextures,
                Textures);
            if (!Camera7.IsValid(c))
                return null;

            Cameras[name] = c;

            if (makeCurrent)
                CurrentCamera = c;

            return c;
        }

        /// <summary>
        /// Pattern shared by the camera methods below. A disposed scene, or a camera from another
        /// context, returns false. When cam is the current camera, the change runs under _padlock
        /// with true passed as updateCurrent; otherwise it runs without the lock and passes false.
        /// </summary>
        public bool MoveCameraBy(Camera7 cam, Vector3 shift)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            // Compares handles, not references, and reads CurrentCamera.Handle, so a current
            // camera must already be set.
            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.MoveBy(shift, updateCurrent);
                }
                return ok;
            }
            else
                return cam.MoveBy(shift, updateCurrent);
        }

        /// <summary>
        /// Same guard and locking rule as MoveCameraBy, with the shift given to MoveByLocal.
        /// </summary>
        public bool MoveCameraByLocal(Camera7 cam, Vector3 shift)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.MoveByLocal(shift, updateCurrent);
                }
                return ok;
            }
            else
                return cam.MoveByLocal(shift, updateCurrent);
        }

        /// <summary>
        /// The matrix and center are passed to RotateBy unchanged, under the lock only for the
        /// current camera.
        /// </summary>
        public bool RotateCameraBy(Camera7 cam, Matrix4x4 m, Vector3 center)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.RotateBy(m, center, updateCurrent);
                }
                return ok;
            }
            else
                return cam.RotateBy(m, center, updateCurrent);
        }

        /// <summary>
        /// The rotation vector and center are passed to RotateByLocal under the same locking rule.
        /// </summary>
        public bool RotateCameraByLocal(Camera7 cam, Vector3 rot, Vector3 center)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.RotateByLocal(rot, center, updateCurrent);
                }
                return ok;
            }
            else
                return cam.RotateByLocal(rot, center, updateCurrent);
        }

        /// <summary>
        /// The new eye position goes to SetEye; the lock is taken only when cam is current.
        /// </summary>
        public bool SetCameraEye(Camera7 cam, Vector3 eye)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.SetEye(eye, updateCurrent);
                }
                return ok;
            }
            else
                return cam.SetEye(eye, updateCurrent);
        }

        /// <summary>
        /// The from and to points are passed to RotateEye as given, under the same rule.
        /// </summary>
        public bool RotateCameraEye(Camera7 cam, Vector2 from, Vector2 to)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.RotateEye(from, to, updateCurrent);
                }
                return ok;
            }
            else
                return cam.RotateEye(from, to, updateCurrent);
        }

        /// <summary>
        /// Matrix overload of RotateCameraEye with the same guard and locking.
        /// </summary>
        public bool RotateCameraEye(Camera7 cam, Matrix4x4 m)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.RotateEye(m, updateCurrent);
                }
                return ok;
            }
            else
                return cam.RotateEye(m, updateCurrent);
        }

        /// <summary>
        /// The rotation vector goes to RotateEyeLocal under the same rule.
        /// </summary>
        public bool RotateCameraEyeLocal(Camera7 cam, Vector3 rot)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.RotateEyeLocal(rot, updateCurrent);
                }
                return ok;
            }
            else
                return cam.RotateEyeLocal(rot, updateCurrent);
        }

        /// <summary>
        /// The target goes to SetTarget; the lock is taken only for the current camera.
        /// </summary>
        public bool SetCameraTarget(Camera7 cam, Vector3 target)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.SetTarget(target, updateCurrent);
                }
                return ok;
            }
            else
                return cam.SetTarget(target, updateCurrent);
        }

        /// <summary>
        /// The from and to points are passed to RotateTarget as given.
        /// </summary>
        public bool RotateCameraTarget(Camera7 cam, Vector2 from, Vector2 to)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.RotateTarget(from, to, updateCurrent);
                }
                return ok;
            }
            else
                return cam.RotateTarget(from, to, updateCurrent);
        }

        /// <summary>
        /// Matrix overload of RotateCameraTarget with the same guard and locking.
        /// </summary>
        public bool RotateCameraTarget(Camera7 cam, Matrix4x4 m)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.RotateTarget(m, updateCurrent);
                }
                return ok;
            }
            else
                return cam.RotateTarget(m, updateCurrent);
        }

        /// <summary>
        /// The rotation vector goes to RotateTargetLocal under the same rule.
        /// </summary>
        public bool RotateCameraTargetLocal(Camera7 cam, Vector3 rot)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.RotateTargetLocal(rot, updateCurrent);
                }
                return ok;
            }
            else
                return cam.RotateTargetLocal(rot, updateCurrent);
        }

        /// <summary>
        /// The up vector goes to SetUp under the same rule.
        /// </summary>
        public bool SetCameraUp(Camera7 cam, Vector3 up)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.SetUp(up, updateCurrent);
                }
                return ok;
            }
            else
                return cam.SetUp(up, updateCurrent);
        }

        /// <summary>
        /// The aperture value goes to SetAperture as given; no range is checked here.
        /// </summary>
        public bool SetCameraAperture(Camera7 cam, float aperture)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.SetAperture(aperture, updateCurrent);
                }
                return ok;
            }
            else
                return cam.SetAperture(aperture, updateCurrent);
        }

        /// <summary>
        /// The focus value goes to SetFocusRelative as given.
        /// </summary>
        public bool SetCameraFocusRelative(Camera7 cam, float focus)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.SetFocusRelative(focus, updateCurrent);
                }
                return ok;
            }
            else
                return cam.SetFocusRelative(focus, updateCurrent);
        }

        /// <summary>
        /// The focus value goes to SetFocusAbsolute as given.
        /// </summary>
        public bool SetCameraFocusAbsolute(Camera7 cam, float focus)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.SetFocusAbsolute(focus, updateCurrent);
                }
                return ok;
            }
            else
                return cam.SetFocusAbsolute(focus, updateCurrent);
        }

        /// <summary>
        /// The swirl value goes to SetSwirl as given.
        /// </summary>
        public bool SetCameraSwirl(Camera7 cam, float swirl)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.SetSwirl(swirl, updateCurrent);
                }
                return ok;
            }
            else
                return cam.SetSwirl(swirl, updateCurrent);
        }

        /// <summary>
        /// The vignette value goes to SetBokehVignette as given.
        /// </summary>
        public bool SetCameraBokehVignette(Camera7 cam, float bokehVignette)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.SetBokehVignette(bokehVignette, updateCurrent);
                }
                return ok;
            }
            else
                return cam.SetBokehVignette(bokehVignette, updateCurrent);
        }

        /// <summary>
        /// The field of view goes to SetFoV as given.
        /// </summary>
        public bool SetCameraFoV(Camera7 cam, float fov)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.SetFoV(fov, updateCurrent);
                }
                return ok;
            }
            else
                return cam.SetFoV(fov, updateCurrent);
        }

        /// <summary>
        /// The value goes to SetRxy as given.
        /// </summary>
        public bool SetCameraRxy(Camera7 cam, float rxy)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.SetRxy(rxy, updateCurrent);
                }
                return ok;
            }
            else
                return cam.SetRxy(rxy, updateCurrent);
        }

        /// <summary>
        /// The center pair goes to SetCxy as given.
        /// </summary>
        public bool SetCameraCxy(Camera7 cam, Vector2 cxy)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.SetCxy(cxy, updateCurrent);
                }
                return ok;
            }
            else
                return cam.SetCxy(cxy, updateCurrent);
        }

        /// <summary>
        /// The current-camera check only decides the locking here, because SetSensorHeight takes no
        /// updateCurrent argument.
        /// </summary>
        public bool SetCameraSensorHeight(Camera7 cam, float h)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.SetSensorHeight(h);
                }
                return ok;
            }
            else
                return cam.SetSensorHeight(h);
        }

        /// <summary>
        /// As with the sensor height, the check only decides the locking, since SetGimbalLock takes
        /// no updateCurrent argument.
        /// </summary>
        public bool SetCameraGLock(Camera7 cam, bool state)
        {
            if (IsDisposed || cam.Context != _context)
                return false;

            var updateCurrent = cam.Handle == CurrentCamera.Handle;

            if (updateCurrent)
            {
                bool ok;
                lock (_padlock)
                {
                    ok = cam.SetGimbalLock(state);
                }
                return ok;
            }
            else
                return cam.SetGimbalLock(state);
        }

        /// <summary>
        /// Asks the context to refresh the current camera. Returns false after Dispose or on native
        /// failure.
        /// </summary>
        public bool UpdateCurrentCamera()
        {
            if (IsDisposed)
                return false;

            lock (_padlock)
            {
                return Dll7.ApiUpdateCamera(_context) == 1;
            }
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Holds the "sys_" geometries that OnSerializing removed until OnSerialized puts them
        /// back; it is null outside serialization.
        /// </summary>
        List<KeyValuePair<string, Geometry7>> _sysGeometryTemp;

        /// <summary>
        /// Newtonsoft calls this before writing. Light geometry under "sys_" names is taken out so
        /// it is not saved, since RegisterLights rebuilds it on load. Every remaining geometry then
        /// syncs its data before its properties are read.
        /// </summary>
        [OnSerializing]
        internal void OnSerializing(StreamingContext context)
        {
            // ToList makes a separate list, so removing keys from GeometryObjects afterwards does
            // not disturb the enumeration.
            _sysGeometryTemp = GeometryObjects
                .Where(item => item.Key.StartsWith("sys_"))
                .ToList();

            foreach (var kvp in _sysGeometryTemp)
            {
                GeometryObjects.Remove(kvp.Key);
            }

            // Ensure that changes made in contants and arrays are synced with their GPU buffers.
            foreach (var kvp in GeometryObjects)
            {
                kvp.Value.SyncToGpuData();
            }
        }

        /// <summary>
        /// Puts the light geometry back under the same keys after writing.
        /// </summary>
        [OnSerialized]
        internal void OnSerialized(StreamingContext context)
        {
            foreach (var kvp in _sysGeometryTemp)
                GeometryObjects[kvp.Key] = kvp.Value;

            _sysGeometryTemp = null;
        }

        /// <summary>
        /// True from OnDeserializing to the end of OnDeserialized. While set, SaveAlbedo,
        /// SaveNormals and NoiseThreshold only store values, and AddPostprocessing records no
        /// names.
        /// </summary>
        private bool _deserializing;

        [OnDeserializing]
        internal void OnDeserializing(StreamingContext context)
        {
            _deserializing = true;
        }

        /// <summary>
        /// The order matters. The context is created at 16 by 16 first, and textures are registered
        /// before anything that names them. Postprocessing is replayed before its texture slots are
        /// bound. Materials come before geometry, geometry before lights, whose Add*Light calls may
        /// build geometry with the "sys_light" material, and cameras come last. Any registration
        /// failure throws ApplicationException.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            // The stored SaveAlbedo, SaveNormals and NoiseThreshold values are applied inside
            // Initialize.
            Initialize(_initialSize, _initialSize);

            // Register textures.
            foreach (var kv in Textures)
            {
                if (kv.Value.Register(_context) == false)
                    throw new ApplicationException(string.Format("Deserialized texture \"{0}\" not registered.", kv.Key));
            }

            // Setup user defined properties.
            SetBackgroundTexture(BackgroundTexture);

            // postproc
            foreach (var algName in PostprocPrograms)
            {
                // The names match PostprocAlgorithm member names, since AddPostprocessing records
                // them with ToString.
                switch (algName)
                {
                    case "Levels":
                        AddPostprocessing(PostprocAlgorithm.Levels);
                        break;
                    case "Gamma":
                        AddPostprocessing(PostprocAlgorithm.Gamma);
                        break;
                    case "TonemapGray":
                        AddPostprocessing(PostprocAlgorithm.TonemapGray);
                        break;
                    case "TonemapRgb":
                        AddPostprocessing(PostprocAlgorithm.TonemapRgb);
                        break;

                    case "TextureMul":
                        AddPostprocessing(PostprocAlgorithm.TextureMul);
                        break;
                    case "TextureAdd":
                        AddPostprocessing(PostprocAlgorithm.TextureAdd);
                        break;

                    // "Denoiser" is read as DenoiserHDR, so both names restore the same algorithm.
                    case "DenoiserHDR":
                    case "Denoiser":
                        AddPostprocessing(PostprocAlgorithm.DenoiserHDR);
                        break;
                    case "DenoiserUp2":
                        AddPostprocessing(PostprocAlgorithm.DenoiserUp2);
                        break;

                    // An unknown name stops loading with an exception.
                    default:
                        throw new ApplicationException(string.Format("Postprocessing algorithm {0} not supported.", algName));
                }
            }

            // Each call returns true for an empty name and throws if a named texture is missing or
            // has the wrong format.
            SetTonemapGrayTexture(TonemapGrayTexture);
            SetTonemapRedTexture(TonemapRedTexture);
            SetTonemapGreenTexture(TonemapGreenTexture);
            SetTonemapBlueTexture(TonemapBlueTexture);
            SetOverlayAddTexture(OverlayAddTexture);
            SetOverlayMulTexture(OverlayMulTexture);

            // Register materials.
            foreach (var kv in Materials)
            {
                if (!kv.Value.Register(_context, Textures))
                    throw new ApplicationException(string.Format("Deserialized material \"{0}\" not registered.", kv.Key));
            }

            // Register geometry.
            foreach (var kv in GeometryObjects)
            {
                // Geometry is registered and uploaded here, with the materials already registered
                // above.
                if (!kv.Value.Register(_context, Materials, Textures))
                    throw new ApplicationException(string.Format("Deserialized geometry \"{0}\" not registered.", kv.Key));

                kv.Value.Upload();
            }

            // Register lights.
            RegisterLights();

            // Setup lights.
            SetupLights();

            // Register cameras.
            foreach (var kv in Cameras)
            {
                var c = kv.Value;
                if (c.Register(_context, Textures) == false)
                    throw new ApplicationException("Deserialized camera not registered.");

                // If several cameras have IsCurrent set, the last one in enumeration order ends up
                // current, because each assignment clears the previous camera's flag.
                if (c.IsCurrent)
                    CurrentCamera = c;
            }

            // Reached only when no step above threw.
            _deserializing = false;
        }

        /// <summary>
        /// Writes the whole scene as compact JSON; OnSerializing and OnSerialized run around the
        /// write.
        /// </summary>
        public string SerializeToJsonString()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }

        /// <summary>
        /// Same as SerializeToJsonString, with SceneMetadataConverter passed to the serializer.
        /// </summary>
        public string SerializeToJsonMetadata()
        {
            return JsonConvert.SerializeObject(this, Formatting.None, new SceneMetadataConverter());
        }

        /// <summary>
        /// File.CreateText creates or overwrites the file, and the serializer writes with
        /// Newtonsoft's default settings.
        /// </summary>
        public void SerializeToJsonFile(string fileName)
        {
            using (StreamWriter file = File.CreateText(fileName))
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Serialize(file, this);
            }
        }

        #endregion

        #region Destructor

        [JsonIgnore] public bool IsDisposed { get; private set; }

        /// <summary>
        /// A second call returns at once.
        /// </summary>
        public void Dispose()
        {
            lock (_padlock)
            {
                if (IsDisposed)
                    return;

                // Both flags change before the native destroy, so the scene counts as disposed
                // even when the destroy fails and throws.
                IsDisposed = true;
                IsInitialized = false;

                StringBuilder log = new StringBuilder(2 << 12);
                if (Dll7.ApiDestroyPathTracer(_context, log) != 1)
                {
                    throw new ApplicationException("PathTracer destructor failed." +
                        (log.Length > 1 ? Environment.NewLine + log.ToString() : string.Empty));
                }

                // The context id is reset to 0 only after a successful destroy.
                _context = 0;
            }
        }

        #endregion
    }
}
