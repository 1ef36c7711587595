/*
 * Declares the managed entry points into the native dralariaSharpOptiX7 library, grouped into
 * library setup, the render context, scene variables, launches, output buffers, post-processing
 * and background textures, lights, cameras, textures, materials and geometry. Every declaration is
 * a DllImport with ANSI string marshalling and SuppressUnmanagedCodeSecurity, and the class holds
 * no state, so it only forwards arguments. Apart from the setup group, every call takes a uint
 * context as its first argument. Results come back as numeric return values or through pointer
 * arguments, and many calls accept an optional StringBuilder that receives native text.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// P/Invoke entry points of the native OptiX 7 renderer library dralariaSharpOptiX7.
    /// </summary>
    internal static unsafe class Dll7
    {
        #region Library setup

        /// <summary>
        /// This call takes no context, so it can run before any path tracer exists. With
        /// CharSet.Ansi and ExactSpelling set to false, the Windows loader also tries the entry
        /// name with an A suffix when the exact name is not exported.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiGetDeviceCount", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern int ApiGetDeviceCount();

        /// <summary>
        /// The ordinal goes by value as an unsigned 32-bit integer, and the int result is returned
        /// unchanged.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiGpuArchitecture", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern int ApiGpuArchitecture(uint ordinal);

        /// <summary>
        /// The string is marshalled as a null-terminated ANSI copy that only lives for the duration
        /// of the call, so the native side must copy the text if it keeps it.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetupGpuArchitecture", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetupGpuArchitecture(string arch);

        /// <summary>
        /// This uses the same ANSI copy as ApiSetupGpuArchitecture. Characters outside the ANSI
        /// code page are best-fit mapped or replaced in that copy, which matters for directory
        /// paths with such characters.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetupIncludeDir", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetupIncludeDir(string dir);

        /// <summary>
        /// The directory string is marshalled in the same way as in ApiSetupIncludeDir.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetupLibraryDir", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetupLibraryDir(string dir);

        #endregion

        #region Context

        /// <summary>
        /// Each variable type arrives as three arguments: a name array, a pointer to the values and
        /// a count. A string[] reaches native code as a bare array of ANSI pointers with no length,
        /// so each count must match both its name array and the values behind its pointer. The
        /// managed arrays behind the pointers must stay pinned with fixed for the whole call. The
        /// devices pointer and deviceCount form one more such pair.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiCreatePathTracer", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiCreatePathTracer(uint width, uint height, uint readbackMode, string[] varIntNames, int* varIntValues, uint varIntCount, string[] varUIntNames, uint* varUIntValues, uint varUIntCount, string[] varUInt2Names, UIntVector2* varUInt2Values, uint varUInt2Count, string[] varFloatNames, float* varFloatValues, uint varFloatCount, string[] varFloat2Names, Vector2* varFloat2Values, uint varFloat2Count, string[] varFloat3Names, Vector3* varFloat3Values, uint varFloat3Count, uint* devices, uint deviceCount, int logLevel, StringBuilder err = null);

        /// <summary>
        /// err defaults to null, which marshals as a null pointer. To receive text, the caller
        /// passes a StringBuilder with enough Capacity: native code writes into a buffer of that
        /// size, and the marshaller copies it back after the call.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiDestroyPathTracer", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiDestroyPathTracer(uint context, StringBuilder err = null);

        /// <summary>
        /// The int result is returned as is, unlike the uint results of most calls here.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiOutputCudaOrdinal", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern int ApiOutputCudaOrdinal(uint context);

        /// <summary>
        /// The result is a 64-bit long whatever the host process bitness, and err behaves as it
        /// does in ApiDestroyPathTracer.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiReadbackCudaPtr", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern long ApiReadbackCudaPtr(uint context, StringBuilder err = null);

        /// <summary>
        /// The mode goes by value, and there is no err argument, so only the uint result reports
        /// the outcome.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetReadbackMode", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetReadbackMode(uint context, uint mode);

        /// <summary>
        /// Width and height are unsigned, so a negative int cast by a caller wraps to a very large
        /// size.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiResize", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiResize(uint context, uint width, uint height, StringBuilder err = null);

        /// <summary>
        /// The program name is copied as ANSI for this call only.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetMissProgram", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetMissProgram(uint context, string program, StringBuilder err = null);

        /// <summary>
        /// The algorithm goes by value as a uint, and there is no error text argument.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiAddPostprocessing", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiAddPostprocessing(uint context, uint algorithm);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetNoiseThreshold", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetNoiseThreshold(uint context, float threshold, StringBuilder err = null);

        /// <summary>
        /// A bool parameter marshals by default as a 4-byte Win32 BOOL, so the matching native
        /// parameter must be a 32-bit integer type, not a one-byte bool.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetSaveAlbedoState", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetSaveAlbedoState(uint context, bool state);

        /// <summary>
        /// The state marshals as a 4-byte BOOL here too, the same as in ApiSetSaveAlbedoState.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetSaveNormalsState", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetSaveNormalsState(uint context, bool state);

        #endregion

        #region Scene variables

        /// <summary>
        /// Each scalar setter passes one ANSI name and the value by value. The name copy is freed
        /// when the call returns.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetInt", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetInt(uint context, string name, int x, StringBuilder err = null);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetUInt", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetUInt(uint context, string name, uint x, StringBuilder err = null);

        /// <summary>
        /// The two components go as separate uint arguments, not as a struct.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetUInt2", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetUInt2(uint context, string name, uint x, uint y, StringBuilder err = null);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetFloat", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetFloat(uint context, string name, float x, StringBuilder err = null);

        /// <summary>
        /// The components go as separate floats, unlike ApiSetupCamera, which passes Vector2 by
        /// value.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetFloat2", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetFloat2(uint context, string name, float x, float y, StringBuilder err = null);

        /// <summary>
        /// This setter takes three separate floats instead of a Vector3 struct.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetFloat3", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetFloat3(uint context, string name, float x, float y, float z, StringBuilder err = null);

        #endregion

        #region Launch

        /// <summary>
        /// Both counts are unsigned, so a negative int cast by a caller wraps to a large value
        /// instead of failing.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiLaunch", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiLaunch(uint context, uint minAccumulationStep, uint maxAccumulationFrames, StringBuilder err = null);

        /// <summary>
        /// This call returns a signed int, not the uint used by most context calls.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiBreakLaunch", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern int ApiBreakLaunch(uint context);

        /// <summary>
        /// The float result is read from the native return register and needs no out pointer.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiGetCurrentNoise", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern float ApiGetCurrentNoise(uint context);

        /// <summary>
        /// The result is a uint, not a bool, so callers test it numerically. maxAccumulationFrames
        /// is passed here separately from ApiLaunch, so the two values must agree for the caller to
        /// compare like with like.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiIsAccumulationDone", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiIsAccumulationDone(uint context, uint maxAccumulationFrames);

        /// <summary>
        /// This call takes only the context, and its uint result is the only outcome reported.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiClearAccumulation", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiClearAccumulation(uint context);

        #endregion

        #region Output buffers

        /// <summary>
        /// The output getters write a native pointer into *buffer and a length into *length, and
        /// the caller passes the addresses of locals. The memory behind the returned pointer is
        /// neither copied nor tracked by the garbage collector.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiGetOutputBuffer", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiGetOutputBuffer(uint context, void** buffer, uint* length, StringBuilder err = null);

        /// <summary>
        /// This uses the same out-pointer pattern as ApiGetOutputBuffer, with a mode passed by
        /// value in front.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiGetOutputBuffer2", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiGetOutputBuffer2(uint context, uint mode, void** buffer, uint* length, StringBuilder err = null);

        /// <summary>
        /// This uses the same two out-pointers and optional err as ApiGetOutputBuffer.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiGetRawOutputBuffer", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiGetRawOutputBuffer(uint context, void** buffer, uint* length, StringBuilder err = null);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiGetHitPosBuffer", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiGetHitPosBuffer(uint context, void** buffer, uint* length, StringBuilder err = null);

        /// <summary>
        /// This uses the same out-pointer pattern. Each getter in this group has its own entry
        /// point, with no shared selector argument.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiGetIdBuffer", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiGetIdBuffer(uint context, void** buffer, uint* length, StringBuilder err = null);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiGetAlbedoBuffer", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiGetAlbedoBuffer(uint context, void** buffer, uint* length, StringBuilder err = null);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiGetNormalBuffer", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiGetNormalBuffer(uint context, void** buffer, uint* length, StringBuilder err = null);

        /// <summary>
        /// x and y go by value, and one UIntVector4 is written through id, so the caller passes the
        /// address of a local.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiReadGeomIdAtPoint", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiReadGeomIdAtPoint(uint context, uint x, uint y, UIntVector4* id);

        /// <summary>
        /// This mirrors ApiReadGeomIdAtPoint, with the result written through a Vector4 pointer.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiReadHitPosAtPoint", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiReadHitPosAtPoint(uint context, uint x, uint y, Vector4* hitPos);

        #endregion

        #region Post-processing and background textures

        /// <summary>
        /// Each texture setter passes the texture as a uint by value. Gray, red, green and blue
        /// have separate entry points.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetPostprocTonemapGrayTexture", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetPostprocTonemapGrayTexture(uint context, uint texture);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetPostprocTonemapRedTexture", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetPostprocTonemapRedTexture(uint context, uint texture);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetPostprocTonemapGreenTexture", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetPostprocTonemapGreenTexture(uint context, uint texture);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetPostprocTonemapBlueTexture", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetPostprocTonemapBlueTexture(uint context, uint texture);

        /// <summary>
        /// This uses the same signature as the tone-map setters: the context plus one texture
        /// value.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetPostprocAddTexture", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetPostprocAddTexture(uint context, uint texture);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetPostprocMulTexture", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetPostprocMulTexture(uint context, uint texture);

        /// <summary>
        /// This call has no err argument, so only the uint result tells the outcome.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetBackgroundTexture", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetBackgroundTexture(uint context, uint texture);

        #endregion

        #region Lights

        /// <summary>
        /// lights is an untyped pointer plus a count. No conversion happens through void*, so the
        /// struct layout the caller pins must match the native one byte for byte.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetupLights", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetupLights(uint context, void* lights, uint count);

        #endregion

        #region Cameras

        /// <summary>
        /// Vector3 and Vector2 go by value as blittable float structs, and gimbalLock marshals as a
        /// 4-byte BOOL. textures is a pinned pointer with its count. Unlike ApiSetCurrentCamera,
        /// this call has no err argument.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetupCamera", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetupCamera(uint context, string rayGeneration, uint workDistribution, Vector3 eye, Vector3 target, Vector3 up, float fov, float rxy, Vector2 cxy, float apertureRadius, float apertureFract, float focalScale, float swirl, float bokehVignette, float chromaL, float chromaT, float blur, bool gimbalLock, uint* textures, uint textureCount);

        /// <summary>
        /// The camera goes by value, and the optional err follows the pattern of
        /// ApiDestroyPathTracer.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetCurrentCamera", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetCurrentCamera(uint context, uint camera, StringBuilder err = null);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiUpdateCamera", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiUpdateCamera(uint context);

        /// <summary>
        /// The camera setters pass the new value and an update flag. The flag marshals as a 4-byte
        /// BOOL, like every by-value bool here.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetCameraEye", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetCameraEye(uint context, uint camera, Vector3 eye, bool update);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetCameraTarget", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetCameraTarget(uint context, uint camera, Vector3 target, bool update);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetCameraUp", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetCameraUp(uint context, uint camera, Vector3 up, bool update);

        /// <summary>
        /// The getters write one Vector3 through the pointer, so the caller passes the address of a
        /// local or a pinned field.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiGetCameraEye", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiGetCameraEye(uint context, uint camera, Vector3* eye);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiGetCameraTarget", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiGetCameraTarget(uint context, uint camera, Vector3* target);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiGetCameraUp", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiGetCameraUp(uint context, uint camera, Vector3* up);

        /// <summary>
        /// dx and dy go as two floats by value, not as a Vector2.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiRotateCameraEye", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiRotateCameraEye(uint context, uint camera, float dx, float dy, bool update);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiRotateCameraTarget", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiRotateCameraTarget(uint context, uint camera, float dx, float dy, bool update);

        /// <summary>
        /// The setters from here to ApiSetCameraCxy share one shape: the context, the camera, one
        /// value and the update flag.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetCameraFocus", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetCameraFocus(uint context, uint camera, float focalScale, bool update);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetCameraAperture", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetCameraAperture(uint context, uint camera, float aperture, bool update);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetCameraSwirl", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetCameraSwirl(uint context, uint camera, float swirl, bool update);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetCameraBokehVignette", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetCameraBokehVignette(uint context, uint camera, float bokehVignette, bool update);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetCameraFov", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetCameraFov(uint context, uint camera, float fov, bool update);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetCameraRxy", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetCameraRxy(uint context, uint camera, float rxy, bool update);

        /// <summary>
        /// cxy goes by value as a blittable Vector2.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetCameraCxy", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetCameraCxy(uint context, uint camera, Vector2 cxy, bool update);

        /// <summary>
        /// Unlike the other camera setters, this one has no update flag: only the state is passed.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetCameraGLock", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetCameraGLock(uint context, uint camera, bool state);

        #endregion

        #region Textures

        /// <summary>
        /// data goes through void* with no byte-size argument, so the caller's buffer must cover
        /// what the width, height and format arguments describe. isGpu is a 4-byte BOOL flag passed
        /// alongside it.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetupTexture", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetupTexture(uint context, uint width, uint height, uint bitsPerChannel, uint nChannels, uint addressMode, uint filterMode, void* data, bool isGpu, StringBuilder err = null);

        /// <summary>
        /// This call has no bitsPerChannel or nChannels argument, so the data must fit the format
        /// given when the texture was set up.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiUpdateTexture", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiUpdateTexture(uint context, uint texture, uint width, uint height, void* data, bool isGpu, StringBuilder err = null);

        #endregion

        #region Materials

        /// <summary>
        /// Four named variable groups follow the name, values and count pattern of
        /// ApiCreatePathTracer. After them come four texture lists, each with its own count, and a
        /// separate textureCount. Every pointer must stay pinned for the whole call.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetupMaterial", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetupMaterial(uint context, string radianceProgram, string occlusionProgram, string[] varUIntNames, uint* varUIntValues, uint varUIntCount, string[] varFloatNames, float* varFloatValues, uint varFloatCount, string[] varFloat3Names, Vector3* varFloat3Values, uint varFloat3Count, string[] varFloat4Names, Vector4* varFloat4Values, uint varFloat4Count, uint* colorTextures, uint colorTextureCount, uint* roughnessTextures, uint roughnessTextureCount, uint* metalnessTextures, uint metalnessTextureCount, uint* normalTextures, uint normalTextureCount, uint textureCount, StringBuilder err = null);

        /// <summary>
        /// The result is a bool, marshalled from a 4-byte BOOL by default, unlike the uint result
        /// of ApiSetupMaterial.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiUpdateMaterial", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern bool ApiUpdateMaterial(uint context, uint material, string[] varUIntNames, uint* varUIntValues, uint varUIntCount, string[] varFloatNames, float* varFloatValues, uint varFloatCount, string[] varFloat3Names, Vector3* varFloat3Values, uint varFloat3Count, string[] varFloat4Names, Vector4* varFloat4Values, uint varFloat4Count, uint* colorTextures, uint colorTextureCount, uint* roughnessTextures, uint roughnessTextureCount, uint* metalnessTextures, uint metalnessTextureCount, uint* normalTextures, uint normalTextureCount, uint textureCount, StringBuilder err = null);

        #endregion

        #region Geometry

        /// <summary>
        /// The result is a signed int. bufferTypes and bufferSizes are parallel pinned arrays, each
        /// with bufferCount entries.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetupPrimitivesGeometry", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern int ApiSetupPrimitivesGeometry(uint context, uint type, uint flags, string isecProgram, uint* bufferTypes, uint* bufferSizes, uint bufferCount, uint material, StringBuilder err = null);

        /// <summary>
        /// This is the same as ApiSetupPrimitivesGeometry but without the program string.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetupTrianglesGeometry", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern int ApiSetupTrianglesGeometry(uint context, uint type, uint flags, uint* bufferTypes, uint* bufferSizes, uint bufferCount, uint material, StringBuilder err = null);

        /// <summary>
        /// type is an int here, while the two sibling setup calls take a uint type.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetupBSplinesGeometry", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern int ApiSetupBSplinesGeometry(uint context, int type, uint flags, uint* bufferTypes, uint* bufferSizes, uint bufferCount, uint material, StringBuilder err = null);

        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetupGeometryMaterial", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetupGeometryMaterial(uint context, uint geometry, uint material);

        /// <summary>
        /// The geometry and the texture both go by value, with no error text.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetupDisplacementTexture", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetupDisplacementTexture(uint context, uint geometry, uint texture);

        /// <summary>
        /// The color goes by value as a blittable Vector3.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiSetupConstColor", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiSetupConstColor(uint context, uint geometry, Vector3 color);

        /// <summary>
        /// data points to bufferCount pointers, one for each bufferTypes entry. Every array behind
        /// those pointers must stay pinned until the call returns, for example through nested fixed
        /// statements or a pinned GCHandle.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiUploadGeometryBuffers", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiUploadGeometryBuffers(uint context, uint geometry, uint size, uint* bufferTypes, void** data, uint bufferCount, StringBuilder err = null);

        /// <summary>
        /// isGpu is a raw bool*, not a marshalled bool. It points at one-byte C# bools, so native
        /// code reads one byte for each buffer, unlike the 4-byte BOOL used by by-value bool
        /// parameters.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiUploadGeometryBuffersFromAnySrc", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiUploadGeometryBuffersFromAnySrc(uint context, uint geometry, uint size, uint* bufferTypes, void** data, bool* isGpu, uint bufferCount, StringBuilder err = null);

        /// <summary>
        /// vertices and faces are two pinned arrays with their own counts, so vertexCount and
        /// faceCount must each match the length of their own array.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiUploadGeometryMeshFaces", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiUploadGeometryMeshFaces(uint context, uint geometry, Vector3* vertices, uint vertexCount, UIntVector3* faces, uint faceCount, StringBuilder err = null);

        /// <summary>
        /// This uses the same pattern as ApiUploadGeometryMeshFaces, with normals and their index
        /// triples.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiUploadGeometryMeshNormals", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiUploadGeometryMeshNormals(uint context, uint geometry, Vector3* normals, uint normalCount, UIntVector3* normalFaces, uint faceCount, StringBuilder err = null);

        /// <summary>
        /// The coordinates are Vector2 values, and the face triples use the same UIntVector3 type
        /// as the other mesh uploads.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiUploadGeometryMeshTexCoords", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiUploadGeometryMeshTexCoords(uint context, uint geometry, Vector2* texCoords, uint texCoordCount, UIntVector3* texCoordFaces, uint faceCount, StringBuilder err = null);

        /// <summary>
        /// data is the destination, so the caller supplies a pinned buffer that native code writes
        /// into, sized to match size and bufferType.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiDownloadGeometryBuffer", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiDownloadGeometryBuffer(uint context, uint geometry, uint size, uint bufferType, void* data, StringBuilder err = null);

        /// <summary>
        /// The buffer type goes by value, with no error text argument.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiFreeGeometryBuffer", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiFreeGeometryBuffer(uint context, uint geometry, uint bufferType);

        /// <summary>
        /// Only the context and the geometry are passed, and the uint result is the only outcome
        /// reported.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiDeleteGeometry", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern uint ApiDeleteGeometry(uint context, uint geometry);

        #endregion
    }
}
