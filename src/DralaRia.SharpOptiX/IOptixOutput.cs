/*
 * Declares what an output surface offers: loading a scene from JSON text or a file, setting the
 * ray-traced pixel size and frame pacing, installing exception and miss programs per ray type, and
 * lifecycle events; the derived interface adds render-pass events and a rendered-frame count.
 */
using System;

namespace DralaRia.SharpOptiX
{
    public interface IOptixOutput
    {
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

        /// <summary>
        /// The ray_type index selects which ray type the given program string is set for.
        /// </summary>
        void SetExceptionProgram(uint ray_type, string program);

        void SetMissProgram(uint ray_type, string program);
        
        event EventHandler SceneInitialize;
        event EventHandler SceneResized;
        event RtFinishedHandler OptixLaunchFinished;

        event EventHandler WindowClosing;
    }

    public interface IRtSyncable : IOptixOutput
    {
        event EventHandler SceneRtStarting;
        event EventHandler SceneRtCompleted;
        event EventHandler SceneAccumCompleted;
        int FramesRendered { get; }
    }
}
