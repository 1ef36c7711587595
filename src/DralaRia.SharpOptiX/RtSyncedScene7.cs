using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DralaRia.SharpEncoder;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Base for scenes that change between renders. Every callback is appended to one task chain,
    /// so OnRtStarting, OnAccumCompleted and OnRtFinished never overlap and run in the order their
    /// events arrived.
    /// </summary>
    public abstract class RtSyncedScene7
    {
        /// <summary>
        /// An empty private padlock object used for thread syncing.
        /// </summary>
        private readonly object _padlock = new object();

        /// <summary>
        /// IsPaused flag.
        /// </summary>
        private bool _isPaused;

        /// <summary>
        /// The chain of update tasks run in the background.
        /// </summary>
        private Task<RecomputeState> _rtSyncedTask;

        /// <summary>
        /// Encoder RT sync timeout
        /// </summary>
        private int _computeAndUploadTimeout;

        /// <summary>
        /// Encoder of the hosting control.
        /// </summary>
        private Encoder7 _encoder;

        /// <summary>
        /// Initializes scene depended resources.
        /// </summary>
        public abstract void OnInitialize();

        /// <summary>
        /// Scene access.
        /// </summary>
        /// <value>
        /// The scene.
        /// </value>
        public IRtSyncable7 OptixOutput { get; private set; }

        /// <summary>
        /// Sets up a real-time thread synced scene and hooks it to the events of the output.
        /// </summary>
        /// <param name="optixOutput"></param>
        /// <param name="startPaused">Start paused flag. Set IsPaused to false later on to start.</param>
        /// <param name="timeout">Timeout value for upload to GPU, 0 means infinite.</param>
        public RtSyncedScene7(IRtSyncable7 optixOutput, bool startPaused = false, int timeout = 0)
        {
            OptixOutput = optixOutput;
            _isPaused = startPaused;
            _computeAndUploadTimeout = timeout;

            // Add empty startup tasks.
            _rtSyncedTask = Task.Factory.StartNew(() => RecomputeState.UploadDone);

            // These handlers run on the output's threads. The state they share (_rtSyncedTask,
            // IsUpdating, NFrames) is changed under _padlock.
            OptixOutput.WindowClosing += Finalize;
            OptixOutput.SceneRtStarting += StartUpdating;
            OptixOutput.SceneRtCompleted += UploadUpdates;
            OptixOutput.SceneInitialize += Initialize;
            OptixOutput.SceneAccumCompleted += AccumCompleted;
        }

        /// <summary>
        /// Finalizes scene dependent resources.
        /// </summary>
        public virtual void OnFinalize() { }

        /// <summary>
        /// Called when scene accumulation completed.
        /// </summary>
        public virtual void OnAccumCompleted() { }
        /// <summary>
        /// Runs whenever a new real-time opertion is about to start. This callback is run in a separate thread parallel to the scene beeing shown, thus it must not perform any direct OptiX acess, especially no scene or buffer changes that would change GPU-stored geometry/material data. Such changes would not update the scene with a high risk of an internal OptiX error. Instead, put OptiX updates into the <see cref="OnRtFinished" /> callback that will be run when the scene is available again for updates. 
        /// </summary>
        /// <param name="deltaFrames"> Number of frames passed since last upload</param>
        public virtual void OnRtStarting(int deltaFrames) { }

        /// <summary>
        /// Runs whenever a real-time operation has finished and upload of the changed GPU data is finalized so that the scene is again available for updates.
        /// </summary>
        public virtual void OnRtFinished() { }

        /// <summary>
        /// Runs whenever the Real-time update loop has activated again after the scene updating state has changed from IsPaused = true to IsPaused = false. Handlings for this loop start and finish in the controlling thread (not updating thread)!
        /// </summary>
        public virtual void OnLoopStarting() { }

        /// <summary>
        /// Runs whenever real-time update loop has changed to IsPaused() == true.
        /// </summary>
        public virtual void OnLoopFinished() { }

        /// <summary>
        /// LoadScene throws unless a subclass overrides it, so check CanLoad before calling.
        /// </summary>
        public virtual bool CanLoad => false;
        public virtual void LoadScene(string fileName) => throw new NotImplementedException();

        /// <summary>
        /// Starts/stops the rendering loop
        /// </summary>
        public bool IsPaused
        {
            set
            {
                lock (_padlock)
                {
                    // The hooks run only on a real change of state. Setting the same value twice
                    // calls neither hook.
                    if (_isPaused && !value)
                    {
                        // On resume, accumulation restarts, so frames from before the pause are
                        // not averaged with the changed scene.
                        OptixOutput.Scene.ClearAccumulation();
                        OnLoopStarting();
                    }
                    else if (!_isPaused && value)
                    {
                        OnLoopFinished();
                    }
                    _isPaused = value;
                }
            }
            // Read without the lock. A caller may see a value that is about to change.
            get => _isPaused;
        }

        /// <summary>
        /// The output's frame count at the last StartUpdating call. It advances even while paused
        /// or when no update is queued.
        /// </summary>
        public int NFrames { private set; get; }

        public bool IsUpdating { private set; get; }

        /// <summary>
        /// Lambda based methods that must use the context targets access methods (CreateTexture2D(), etc.) 
        /// at some place operate with this method instead of calling context.InsertTask(...) direct.
        /// </summary>
        /// <param name="f"></param>
        public void InsertTask(Func<RecomputeState> f)
        {
            // Setting IsUpdating blocks StartUpdating until the next UploadUpdates clears it, so
            // inserted work ends before a new OnRtStarting is queued.
            lock (_padlock)
            {
                IsUpdating = true;
                // The result of f replaces the previous state. UploadUpdates calls OnRtFinished
                // only if the state is WorldUpdated at that point.
                _rtSyncedTask = _rtSyncedTask.ContinueWith(t => f.Invoke());
            }
        }

        /// <summary>
        /// Handles scene update state and OnRtStarting() callback.
        /// </summary>
        private void StartUpdating(object source, EventArgs e)
        {
            // df is computed inside the lock and captured by value, so the queued callback gets
            // the count from this call.
            int df;
            lock (_padlock)
            {
                // QA no update if currently updating
                if (IsUpdating)
                    return;

                // NFrames is taken before the pause check, so frames rendered while paused are not
                // reported after resuming.
                df = OptixOutput.FramesRendered - NFrames;
                NFrames = OptixOutput.FramesRendered;
                // No new frame since the last call, so there is nothing to update.
                if (df < 1)
                    return;

                // QA no update if paused.
                if (IsPaused)
                    return;

                IsUpdating = true;
                _rtSyncedTask = _rtSyncedTask.ContinueWith(t =>
                {
                    OnRtStarting(df);
                    return RecomputeState.WorldUpdated;
                });
            }
        }

        /// <summary>
        /// Handles scene update state and OnAccumCompleted() callback.
        /// </summary>
        private void AccumCompleted(object source, EventArgs e)
        {
            lock (_padlock)
            {
                // Passes the previous state through unchanged, so a pending WorldUpdated still
                // triggers OnRtFinished in UploadUpdates.
                _rtSyncedTask = _rtSyncedTask.ContinueWith(t =>
                {
                    OnAccumCompleted();
                    return t.Result;
                });
            }
        }
        
        /// <summary>
        /// Handles scene upload state and OnRtFinished() callback.
        /// </summary>
        private void UploadUpdates(object source, EventArgs e)
        {
            Task<RecomputeState> a;
            lock (_padlock)
            {
                // QA no update if currently not updating
                if (!IsUpdating)
                    return;

                // Runs only while an update is pending, which pairs each OnRtFinished with the
                // OnRtStarting or InsertTask that set IsUpdating.
                _rtSyncedTask = a = _rtSyncedTask.ContinueWith(t =>
                {
                    try
                    {
                        if (t.Result == RecomputeState.WorldUpdated)
                            OnRtFinished();
                    }
                    finally
                    {
                        // Cleared in finally, so an exception in OnRtFinished does not block
                        // StartUpdating for good.
                        IsUpdating = false;
                    }
                    
                    return RecomputeState.UploadDone;
                });
            }

            // Waits outside the lock so other handlers can still queue work. With timeout 0
            // nothing waits, and the chain keeps running in the background.
            if (_computeAndUploadTimeout > 0 && !a.Wait(_computeAndUploadTimeout))
                throw new TimeoutException("Scene computation or upload to GPU takes too long.");
        }

        /// <summary>
        /// Handle scene initialize requests by calling the <see cref="OnInitialize()"/>
        /// handler.
        /// </summary>
        /// <param name="source">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void Initialize(object source, EventArgs e)
        {
            // Starting unpaused involves no IsPaused transition, so OnLoopStarting is called here
            // instead.
            OnInitialize();
            if (!IsPaused)
                OnLoopStarting();
        }
        
        /// <summary>
        /// Handle scene finalize requests by calling the <see cref="OnFinalize()"/> handler.
        /// </summary>
        /// <param name="source">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void Finalize(object source, EventArgs e)
        {
            OnFinalize();
            OptixOutput.SceneRtStarting -= StartUpdating;
            OptixOutput.SceneRtCompleted -= UploadUpdates;
            OptixOutput.SceneAccumCompleted -= AccumCompleted;
        }

        protected Encoder7 EncoderCreate(int fps, int bitRate, int idrRate, NvEncProfile profile = default, NvEncPreset preset = default, bool async = false, int timeout = 500)
        {
            // Created once. Later calls return the first encoder and ignore their own settings.
            if (_encoder == null)
                _encoder = new Encoder7(OptixOutput, fps, bitRate, idrRate, profile: profile, preset: preset, @async: async, timeout: timeout);
            return _encoder;
        }

        public void EncoderStart(string outputName, int width, int height)
        {
            // Does nothing until EncoderCreate has run.
            if (_encoder == null)
                return;

            // The render output takes the encode size before encoding starts.
            OptixOutput.SetRtPixelSize((uint) width, (uint) height);
            _encoder.Start(outputName);
        }

        public string EncoderErrorMessage => _encoder != null ? _encoder.Error : string.Empty;
    }
}
