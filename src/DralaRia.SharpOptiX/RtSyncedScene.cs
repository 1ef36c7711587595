using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DralaRia.SharpEncoder;

namespace DralaRia.SharpOptiX
{
  /// <summary>
  /// Use this class to define an animation scene or to include optix functionality in a UI element.
  /// 
  /// OptixOutput.SceneRtStarting and RtSyncedScene.StartUpdating use
  /// OptixOutput.Scene.FramesRendered if SceneRtStarting has called.
  /// UploadUpdates -> Scene.RecomputeLoop sets it to zero.
  /// If there is no scene uploaded at all it can't increment.
  /// </summary>
  /// <see cref="UiSample.FastAnimation"/>
  /// <see cref="UiSample.OptixDisplay.UpdateFastAnimation"/>
  /// <see cref="UiSample.OptixDisplay.UpdateSample"/>
  /// <see cref="UiSample.SampleWinFormsHostControl.FastAnimation_SampleMovingObject"/>
  /// <see cref="UiSample.SampleWinFormsHostControl.FastAnimation_SampleFastAnimation"/>
  public abstract class RtSyncedScene
  {
    public IRtSyncable OptixOutput { get; private set; }
    private bool _isPaused = false;
    private readonly object _padlock = new object();
    private Task<RecomputeState> _rtSyncedTask;
    private int _computeAndUploadTimeout = 0;
    private Encoder _encoder;
    #region Public API
    public RtSyncedScene(IRtSyncable optixOutput
      , bool startPaused = false
      , int timeout = 0
      )
    {
      this.OptixOutput = optixOutput;
      this._isPaused = startPaused;
      this._computeAndUploadTimeout = timeout;
      // Seeds the chain with a finished task so every later ContinueWith has a predecessor.
      // UploadDone means OnRtFinished stays uncalled until an update is started.
      this._rtSyncedTask = Task.Factory.StartNew(() => RecomputeState.UploadDone);
      /// Hook into the output that will call it after a frame has ended. only when rendering online
      this.OptixOutput.WindowClosing += this.Finalize;
      this.OptixOutput.SceneRtStarting += this.StartUpdating;
      this.OptixOutput.SceneRtCompleted += this.UploadUpdates;
      this.OptixOutput.SceneInitialize += this.Initialize;
      this.OptixOutput.SceneAccumCompleted += this.AccumCompleted;
    }
    public abstract void OnInitialize();
    public virtual void OnFinalize() { }
    public virtual void OnAccumCompleted() { }
    public virtual void OnRtStarting(int deltaFrames) { }
    public virtual void OnRtFinished() { }
    public virtual void OnLoopStarting() { }
    public virtual void OnLoopFinished() { }
    /// <returns>true if the override of LoadScene implements a valid response.</returns>
    public virtual bool CanLoad { get { return false; } }
    public virtual void LoadScene(string fileName)
    {
      throw new NotImplementedException();
    }
    #endregion
    #region Properties
    // http://stackoverflow.com/questions/7821629/thread-safe-except-for-readonly-properties
    public bool IsPaused
    {
      get { return _isPaused; }
      set
      {
        lock (_padlock)
        {
          // Pausing calls OnLoopFinished. Resuming clears accumulation before OnLoopStarting, so
          // samples from before the pause are dropped. Assigning the current value only stores it.
          if (_isPaused == false && value == true)
            OnLoopFinished();
          else if (_isPaused == true && value == false)
          {
            OptixOutput.Scene.ClearAccumulation();
            OnLoopStarting();
          }
          _isPaused = value;
        }
      }
    }
    public int NFrames { get; private set; }
    public bool IsUpdating { get; private set; }
    #endregion
    #region Thread handling
    // Use with Task.Factory.ContinueWhenAll to continue with default thread scheduler at a later point.
    public void InsertTask(Func<RecomputeState> f)
    {
      lock (_padlock)
      {
        IsUpdating = true;
        this._rtSyncedTask = this._rtSyncedTask
          .ContinueWith((t) => f());
      }
    }
    private void StartUpdating(object source, EventArgs e)
    {
      int df;
      lock (_padlock)
      {
        /// Guard against renderings that are not initiated from here as a continuation to OnRtFinished.
        if (IsUpdating) return;
        /// Guard against a race condition with UploadUpdate thread that can occur typically
        /// when sync'ed action has done when a UploadUpdates is closing but the event was not handled yet.
        df = OptixOutput.FramesRendered - NFrames;
        // NFrames advances even when paused, so frames rendered during a pause are never reported
        // later.
        NFrames = OptixOutput.FramesRendered;
        // Example: FramesRendered 10 and NFrames 7 give df 3, passed to OnRtStarting. Zero or less
        // means no new frame.
        if (df < 1) return;
        if (this.IsPaused) return;
        IsUpdating = true; // online rendering
        this._rtSyncedTask = this._rtSyncedTask
          .ContinueWith((t) =>
          {
            OnRtStarting(df);
            return RecomputeState.WorldUpdated;
          });
      }
    }
    private void AccumCompleted(object source, EventArgs e)
    {
      lock (_padlock)
      {
        _rtSyncedTask
          = _rtSyncedTask
            // The onRtStarting actions have completed... 
            .ContinueWith((t) =>
            {
              OnAccumCompleted();
              // Passes the earlier state through so UploadUpdates still sees WorldUpdated. Result
              // rethrows as AggregateException if an earlier step faulted.
              return t.Result;
            });
      }
    }
    private void UploadUpdates(object source, EventArgs e)
    {
      Task tsk;
      lock (_padlock)
      {
        // Only updates opened by StartUpdating or InsertTask are closed here. Otherwise nothing is
        // chained.
        if (!IsUpdating) return;
        tsk = _rtSyncedTask = _rtSyncedTask
          .ContinueWith((t) =>
          {
            if (t.Result == RecomputeState.WorldUpdated)
              OnRtFinished();
            IsUpdating = false;
            return RecomputeState.UploadDone;
          });
      }
      // The wait runs outside the lock, so other handlers can still chain work. With timeout 0 the
      // caller returns at once without waiting. Wait rethrows a faulted continuation.
      if (_computeAndUploadTimeout > 0 && !tsk.Wait(_computeAndUploadTimeout))
        throw new TimeoutException("Scene computation or upload to GPU takes too long.");
    }
    private void Initialize(object source, EventArgs e)
    {
      this.OnInitialize();
      if (!this.IsPaused)
        this.OnLoopStarting();
    }
    private void Finalize(object source, EventArgs e)
    {
      this.OnFinalize();
      // WindowClosing and SceneInitialize stay subscribed; only the per-frame events are detached.
      this.OptixOutput.SceneRtStarting -= this.StartUpdating;
      this.OptixOutput.SceneRtCompleted -= this.UploadUpdates;
      this.OptixOutput.SceneAccumCompleted -= this.AccumCompleted;
    }
    #endregion
    #region NvEncoder
    protected Encoder EncoderCreate(int fps
      , int bitRate
      , int idrRate
      , NvEncProfile profile = NvEncProfile.NV_ENC_BASELINE_PROFILE_GUID
      , NvEncPreset preset = NvEncPreset.NV_ENC_PRESET_P1_GUID
      , bool async = false
      , int timeout = 100
      )
    {
      // The first encoder is kept, so arguments to later calls are ignored.
      if (this._encoder != null) return this._encoder;
      this._encoder = new Encoder(this.OptixOutput, fps, bitRate, idrRate, profile, preset, NvEncBufferFormat.NV_ENC_BUFFER_FORMAT_ARGB, async, timeout);
      return this._encoder;
    }
    public void EncoderStart(string outputName, int width, int height)
    {
      // Does nothing until EncoderCreate has run.
      if (this._encoder != null)
      {
        ((IOptixOutput)this.OptixOutput).SetRtPixelSize((uint)width, (uint)height);
        this._encoder.Start(outputName, 0);
      }
    }
    public string EncoderErrorMessage
    {
      get
      {
        if (this._encoder != null)
          return this._encoder.Error;
        return String.Empty;
      }
    }
    #endregion
  }
}
