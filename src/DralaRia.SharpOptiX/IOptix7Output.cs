/*
 * Contract for a ray-tracing output. It raises events for scene setup, resizing, launch and
 * accumulation completion, finished ray tracing and window closing. It sets miss and exception
 * programs for each ray type, loads a scene from JSON text or a file, and exposes render size,
 * frame-rate and accumulation settings. IRtSyncable7 extends the contract with start and
 * accumulation-completed events and a rendered-frame count.
 */
using System;

namespace DralaRia.SharpOptiX
{
    public interface IOptix7Output
    {
        event EventHandler SceneInitialize;
        event EventHandler SceneResized;
        event RtFinishedHandler OptixLaunchFinished;
        event RtFinishedHandler OptixAccumDone;
        event RtFinishedHandler SceneRtCompleted;
        event EventHandler WindowClosing;

        void SetExceptionProgram(uint ray_type, string program);
        void SetMissProgram(uint ray_type, string program);

        SceneRaytracer7 Scene { get; }
        uint? RtPixelWidth { get; set; }
        uint? RtPixelHeight { get; set; }

        bool LoadSceneStr(string json);
        bool LoadSceneFile(string fileName);
        void SetRtPixelSize(uint? width, uint? height);
        void SetRtPixelSize(RtPixelSize size);

        double TargetFps { get; set; }
        int MinAccumulationStep { get; set; }
        int MaxAccumulationFrames { get; set; }
        bool LiveUpdate { get; set; }
    }

    public interface IRtSyncable7 : IOptix7Output
    {
        event EventHandler SceneRtStarting;
        event EventHandler SceneAccumCompleted;
        int FramesRendered { get; } // new and more standard name
    }
}
