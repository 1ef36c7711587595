using System;
using System.Threading.Tasks;
using DralaRia.SharpEncoder;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Encodes the frames of an OptiX output into a video file: a frame is encoded each time the output's
    /// accumulation is done, read from the scene's readback buffer.
    /// </summary>
    public class Encoder7
    {
        /// <summary>
        /// Serializes Start, Stop and the frame handler, so the encoder is never started or stopped
        /// while the handler is copying or encoding a frame.
        /// </summary>
        private readonly object _padlock = new object();

        private readonly IOptix7Output _output;

        private readonly NvEncoder _encoder;

        private readonly bool _async;

        private readonly int _timeout;

        /// <summary>
        /// Encoding of the last copied frame (async mode).
        /// </summary>
        private Task _encodeTask = Task.CompletedTask;

        /// <summary>
        /// Creates the encoder on the GPU of the output and hooks it to the events of the output.
        /// </summary>
        /// <param name="async">Encode in a background task; the next frame waits up to <paramref name="timeout"/> ms for it, or is skipped.</param>
        public Encoder7(IOptix7Output output, int fps, int bitRate, int idrRate,
            NvEncCodec codec = default, NvEncProfile profile = default, NvEncPreset preset = default,
            NvEncBufferFormat bufferFormat = NvEncBufferFormat.ARGB10, bool async = false, int timeout = 500)
        {
            _output = output;
            _async = async;
            _timeout = timeout;

            // The encoder runs on the CUDA device that the scene renders on.
            _encoder = new NvEncoder(output.Scene.CudaOrdinal, bufferFormat)
            {
                Fps = fps,
                AvgBitrate = bitRate,
                IdrRate = idrRate,
                Codec = codec,
                Profile = profile,
                Preset = preset
            };

            _output.OptixAccumDone += AccumDone;
            _output.SceneResized += Resized;
            _output.WindowClosing += Closing;
        }

        #region Properties

        /// <summary>
        /// The last error message, empty if none since the last start.
        /// </summary>
        public string Error { get; private set; } = string.Empty;

        public bool IsOpen => _encoder.IsOpen;

        public int FramesEncoded { get; private set; }

        /// <summary>
        /// Number of frames to encode before the encoder stops by itself, 0: until stopped.
        /// </summary>
        public uint FramesToEncode { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Starts encoding the output, at its current size, into the file.
        /// </summary>
        /// <param name="outputName">Output file, the format comes from the extension.</param>
        /// <param name="nFrames">Number of frames to encode, 0: until stopped.</param>
        public void Start(string outputName, uint nFrames = 0)
        {
            lock (_padlock)
            {
                if (IsOpen)
                    return;

                Error = string.Empty;
                FramesEncoded = 0;
                FramesToEncode = nFrames;
                var scene = _output.Scene;
                try
                {
                    // The encoder reads each frame from the scene's readback buffer at this size,
                    // so a resize must end the video.
                    _encoder.Start(scene.Width, scene.Height, scene.ReadbackCudaPtr, outputName);
                }
                catch (Exception e)
                {
                    // Fail keeps the message and closes the encoder, and the caller still gets the
                    // exception.
                    Fail(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Stops encoding and closes the output file.
        /// </summary>
        public void Stop()
        {
            lock (_padlock)
            {
                try
                {
                    // A frame still encoding in the background finishes before the file is closed.
                    _encodeTask.Wait();
                    _encoder.Stop();
                }
                catch (Exception e)
                {
                    Error = e.Message;
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs on the thread pool, outside the lock. Errors go to Error and close the video, so
        /// the task never faults and waiting on it never throws.
        /// </summary>
        private void EncodeCopied()
        {
            try
            {
                _encoder.EncodeFrame();
                FrameDone();
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        private void FrameDone()
        {
            FramesEncoded++;
            // With FramesToEncode 5, the fifth frame closes the file; later frames are then
            // dropped because IsOpen is false.
            if (FramesToEncode > 0 && FramesEncoded >= FramesToEncode)
                _encoder.Stop();
        }

        /// <summary>
        /// Keeps the error of a frame and ends the video.
        /// </summary>
        private void Fail(Exception e)
        {
            Error = e.Message;
            try
            {
                _encoder.Stop();
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Output events

        private void AccumDone(object sender, RTResultEventArgs e)
        {
            lock (_padlock)
            {
                // Frames accumulated before Start, after Stop or after the frame count is reached
                // are not encoded.
                if (!IsOpen)
                    return;

                try
                {
                    // Sync mode encodes inside the handler. Async mode first waits, up to the
                    // timeout and while holding the lock, for the previous encode.
                    if (!_async)
                    {
                        _encoder.CopyEncodeFrame();
                        FrameDone();
                    }
                    else if (_encodeTask.Wait(_timeout))
                    {
                        // Only the copy is made here, under the lock. The encode of that copy runs
                        // in the background and is awaited by the next frame or by Stop.
                        _encoder.CopyFrame();
                        _encodeTask = Task.Run(EncodeCopied);
                    }
                    else
                        Error = "Encoding timeout, frame skipped.";
                }
                catch (Exception ex)
                {
                    Fail(ex);
                }
            }
        }

        /// <summary>
        /// The readback buffer and the frame size change: the video ends.
        /// </summary>
        private void Resized(object sender, EventArgs e)
        {
            // Stop may throw and then keeps its own error, so the resize message is set only when
            // the stop succeeds.
            if (!IsOpen)
                return;

            try
            {
                Stop();
                Error = "Output resized, encoding stopped.";
            }
            catch (Exception)
            {
            }
        }

        private void Closing(object sender, EventArgs e)
        {
            // Unhook first so that no frame or resize arrives while the encoder is stopped and
            // disposed.
            _output.OptixAccumDone -= AccumDone;
            _output.SceneResized -= Resized;
            _output.WindowClosing -= Closing;
            // Errors from Stop are ignored so the encoder is always disposed.
            try
            {
                Stop();
            }
            catch (Exception)
            {
            }
            _encoder.Dispose();
        }

        #endregion
    }
}
