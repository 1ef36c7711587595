using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

// ReSharper disable IdentifierTypo
// ReSharper disable InconsistentNaming

namespace DralaRia.SharpEncoder
{
    public class NvEncoder : IDisposable
    {
        /// <summary>
        /// Handle returned by the native CreateEncoder. Every later call goes through it until
        /// Dispose destroys it.
        /// </summary>
        readonly uint _context;

        public NvEncoder(uint cudaOrdinal, NvEncBufferFormat bufferFormat)
        { this._context = Dll.CreateEncoder(cudaOrdinal, bufferFormat); }

        #region Encoding Settings

        public int Fps { get; set; } = 25;

        public int AvgBitrate { get; set; } = 2500000;

        public int IdrRate { get; set; } = 75;

        public string OutputName { get; private set; } = "out.mp4";

        public int OutputPacketsCount { get; private set; } = 0;

        /// <summary>
        /// Append all output video packets to an already opened stream.<para></para>
        /// This data may or may not start with a key frame.<para></para>
        /// Call this method  after <see cref="CopyEncodeFrame"/> and before <see cref="Stop"/> for real-time streaming.
        /// </summary>
        public void WritePackets(BinaryWriter writer)
        {
            if (this._isDisposed || this.OutputPacketsCount == 0) return;

            lock (this._padlock) {
                // Packets are indexed 0 to OutputPacketsCount - 1 from the most recent encode or
                // stop result. A packet whose lookup returns nonzero is skipped, with no error
                // raised.
                for (int i = 0; i < this.OutputPacketsCount; i++) {
                    unsafe {
                        uint dataLen = 0;
                        byte* data;
                        // The data pointer refers to memory held by the native side. It is only
                        // read here and is not freed from managed code.
                        int ret = Dll.GetPacketData(this._context, (uint)i, &data, &dataLen);
                        if (ret == 0) {
                            for (uint j = 0; j < dataLen; j++)
                                writer.Write(*(data + j));
                        }
                    }
                }
            }
        }

        public NvEncCodec Codec { get; set; }
        public NvEncProfile Profile { get; set; }
        public NvEncPreset Preset { get; set; }
        /// <summary>
        /// n is cast to uint without a check, so only non-negative values keep their meaning.
        /// </summary>
        public void SetMaxRestartAttempts(int n) => Dll.SetMaxRestartAttempts(this._context, (uint)n);
        public void SetRestartWaitMs(int n) => Dll.SetRestartWaitMs(this._context, (uint)n);

        #endregion

        #region Controlled Methods

        readonly object _padlock = new object();
        bool isOpen;
        public bool IsOpen { get { if (this._isDisposed) return false; lock (this._padlock) return this.isOpen; } }

        /// <summary>
        /// Start the encoder
        /// </summary>
        /// <param name="width">Video frame width in pixels</param>
        /// <param name="height">Video frame height in pixels</param>
        /// <param name="buffer">Pointer to the graphic memory buffer to read from</param>
        /// <param name="outputFileName">Absolute or relative output file path to write to (output format is defined by the extension)</param>
        /// <param name="framesPerFile">Save video as multiple files if the number of frames per file &gt; 0 (each new file name will be suffixed by "_part#")</param>
        public void Start(int width, int height, IntPtr buffer, string outputFileName, int framesPerFile = 0)
        {
            if (this._isDisposed) return;
            if (width < 16) throw new ArgumentOutOfRangeException(nameof(width), "Use min. 16px width.");
            if (height < 16) throw new ArgumentOutOfRangeException(nameof(height), "Use min. 16px height.");
            // Negative values mean "single file", and are normalised to 0 before the uint cast.
            if (framesPerFile < 0) framesPerFile = 0;

            // Preset https://developer.nvidia.com/blog/introducing-video-codec-sdk-11-0/
            var userOptions = "";
            // Each switch appends nothing for an enum value it does not list, so the native side
            // then uses its own default for that option.
            switch (this.Codec) {
                case NvEncCodec.H264: userOptions += " -codec h264"; break;
                case NvEncCodec.HEVC: userOptions += " -codec hevc"; break;
                case NvEncCodec.AV1: userOptions += " -codec av1"; break;
            }
            switch (this.Profile) {
                case NvEncProfile.Baseline: userOptions += " -profile baseline"; break;
                case NvEncProfile.Main: userOptions += " -profile main"; break;
                // Some profiles also add -444 and a -tuninginfo mode, so choosing a profile can
                // change the chroma format and tuning, not just the profile name.
                case NvEncProfile.High: userOptions += " -profile high -tuninginfo hq"; break;
                case NvEncProfile.High444: userOptions += " -profile high444 -444 -tuninginfo lossless"; break;
                case NvEncProfile.HevcMain: userOptions += " -profile main"; break;
                case NvEncProfile.HevcMain10: userOptions += " -profile main10 -tuninginfo uhq"; break;
                case NvEncProfile.HevcFrext: userOptions += " -profile frext -444 -tuninginfo lossless"; break;
            }
            switch (this.Preset) {
                case NvEncPreset.P1: userOptions += " -preset p1"; break;
                case NvEncPreset.P2: userOptions += " -preset p2"; break;
                case NvEncPreset.P3: userOptions += " -preset p3"; break;
                case NvEncPreset.P4: userOptions += " -preset p4"; break;
                case NvEncPreset.P5: userOptions += " -preset p5"; break;
                case NvEncPreset.P6: userOptions += " -preset p6"; break;
                case NvEncPreset.P7: userOptions += " -preset p7"; break;
            }


            // Native code writes its error text into this buffer. The exception message is taken
            // from it.
            var err = new StringBuilder(256);
            lock (this._padlock) {
                // A second Start while open returns silently. The new options, size and file name
                // are then ignored, and OutputName keeps its old value.
                if (this.isOpen) return;
                this.OutputName = outputFileName;
                unsafe {
                    // -tuninginfo [quality|hq|lossless|uhq] Tune quality (by selecting NV encode H264 profile to high quality, high quality lossless or ultra high quality) for selected preset
                    int ret = Dll.StartEncoderAndOutputStream(this._context, (uint)width, (uint)height, buffer.ToPointer(),
                        outputFileName, (uint)Math.Max(5,this.Fps), (uint)Math.Max(50000, this.AvgBitrate), (uint)Math.Max(0, this.IdrRate),
                        (uint)framesPerFile, userOptions, err);
                    if (ret != 0)
                        throw new ApplicationException(err.ToString());
                    this.isOpen = true;
                }
            }
        }

        /// <summary>
        /// Set the number of packets that was produced during the last encoding session (see: <see cref="OutputPacketsCount"/>)
        /// </summary>
        public void Stop()
        {
            if (this._isDisposed) return;
            var err = new StringBuilder(256);
            lock (this._padlock) {
                if (!this.isOpen) return;
                // The flag is cleared before the native call. If StopEncoder fails and throws, the
                // encoder still counts as closed, and a later Stop returns early.
                this.isOpen = false;
                int ret = Dll.StopEncoder(this._context, err);
                // A non-negative result is the packet count of the final flush. That count
                // replaces the one from the last frame, so call WritePackets after Stop to get the
                // trailing packets.
                if (ret >= 0)
                    this.OutputPacketsCount = ret; // Last encode result
                else
                    throw new ApplicationException(err.ToString());
            }
        }

        /// <summary>
        /// Copy the encoder input from CUDA device space to to memory space
        /// </summary>
        public void CopyFrame()
        {
            if (this._isDisposed) return;
            var err = new StringBuilder(256);
            lock (this._padlock) {
                if (!this.isOpen) return;
                // A negative native result means failure and becomes an exception. Zero and above
                // count as success.
                if (Dll.CopyFrame(this._context, err) < 0)
                    throw new ApplicationException(err.ToString());
            }
        }

        /// <summary>
        /// Encode the copied frame from memory space. Set the number of packets that was produced during the last encoding session (see: <see cref="OutputPacketsCount"/>)
        /// </summary>
        public void EncodeFrame()
        {
            if (this._isDisposed) return;
            var err = new StringBuilder(256);
            lock (this._padlock) {
                if (!this.isOpen) return;
                int ret = Dll.EncodeFrame(this._context, err);
                if (ret >= 0)
                    this.OutputPacketsCount = ret; // Last encode result
                else
                    throw new ApplicationException(err.ToString());
            }
        }

        /// <summary>
        /// Copy the encoder input frame and encode it. Set the number of packets that was produced (see: <see cref="OutputPacketsCount"/>)
        /// </summary>
        public void CopyEncodeFrame()
        {
            if (this._isDisposed) return;
            var err = new StringBuilder(256);
            lock (this._padlock) {
                if (!this.isOpen) return;
                int ret = Dll.CopyEncodeFrame(this._context, err);
                if (ret >= 0)
                    this.OutputPacketsCount = ret; // Last encode result
                else
                    throw new ApplicationException(err.ToString());
            }
        }

        #endregion

        #region IDisposable

        bool _isDisposed;

        public void Dispose()
        {
            // Dispose runs once. After it, every public method returns without action and IsOpen
            // reports false.
            if (this._isDisposed) return;
            this._isDisposed = true;
            lock (this._padlock) {
                this.isOpen = false;
                Dll.DestroyEncoder(this._context);
            }
        }

        #endregion
    }

    sealed class Dll
    {
        const string _cppLib = "dralariaSharpEncoder";

        [DllImport(_cppLib)]
        public static extern uint CreateEncoder(uint cuda_ordinal, NvEncBufferFormat buffer_format);

        [DllImport(_cppLib)]
        public static extern void DestroyEncoder(uint hcontext);

        /// <summary>
        /// Strings are marshalled as ANSI. err receives native error text up to the StringBuilder
        /// capacity.
        /// </summary>
        [DllImport(_cppLib, CharSet = CharSet.Ansi)]
        public static extern unsafe int StartEncoderAndOutputStream(uint hcontext,
            uint width, uint height, void* buffer_ptr,
            string file_name, uint fps, uint avg_bitrate, uint idr_interval, uint frames_per_file,
            string user_options,
            StringBuilder err = null);

        [DllImport(_cppLib, CharSet = CharSet.Ansi)]
        public static extern int StopEncoder(uint hcontext, StringBuilder err = null);

        [DllImport(_cppLib, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CopyFrame(uint hcontext, StringBuilder err = null);

        [DllImport(_cppLib, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int EncodeFrame(uint hcontext, StringBuilder err = null);

        [DllImport(_cppLib, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CopyEncodeFrame(uint hcontext, StringBuilder err = null);

        [DllImport(_cppLib)]
        [SuppressUnmanagedCodeSecurity]
        public static unsafe extern int GetPacketData(uint hcontext, uint idx, byte** data_ptr, uint* data_len);

        [DllImport(_cppLib)]
        public static extern int SetMaxRestartAttempts(uint hcontext, UInt32 n);
        [DllImport(_cppLib)]
        public static extern int SetRestartWaitMs(uint hcontext, UInt32 n);
    }
}
