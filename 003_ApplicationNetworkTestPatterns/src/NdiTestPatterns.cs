/*
 * Publishes a test pattern as an NDI source, made of a video frame whose pixel buffer the caller
 * gets from TryInitializeVideoFrame and a steady four-channel sine tone. The constructor creates
 * one sender, then starts a one-second timer that resends the current video frame and a background
 * thread that sends audio in a loop. A reader-writer lock guards the sender pointer: sends share
 * it, and Dispose takes it exclusively to destroy the sender. A separate monitor guards the video
 * frame and its buffer. Dispose stops the timer, waits for the audio thread and frees the
 * unmanaged buffers before it destroys the sender and the library.
 */
using NewTek;
using NewTek.NDI;
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows;
using TestPatternsCLR;

namespace Application_Network_TestPatterns {
    internal class NDIController : IDisposable {
        /// <summary>
        /// Read from Application.Current on each access, so it is null whenever the main window is
        /// missing or is not a MainWindow.
        /// </summary>
        private MainWindow? mainWindowRef => Application.Current.MainWindow as MainWindow;
        
        /// <summary>
        /// Guards m_videoFrame and m_frameData, so a send never sees a frame that is half replaced
        /// or already freed.
        /// </summary>
        private readonly object m_videoFrameLock = new();
        /// <summary>
        /// Sends and pointer checks take the read side. Dispose takes the write side, so no send is
        /// in progress while the sender is destroyed.
        /// </summary>
        private readonly ReaderWriterLockSlim m_ndiSenderLock = new();

        private readonly System.Timers.Timer m_sendVideoFrameTimer;
        /// <summary>
        /// Holds the same pointer as m_videoFrame.p_data, and this class frees it on
        /// reinitialization or Dispose.
        /// </summary>
        private IntPtr m_frameData = IntPtr.Zero;

        private Utf8String m_metadata;
        private readonly Utf8String m_srcName;

        private const int m_numAudioChannels = 4;
        private const int m_audioSampleRate = 48000;
        private int m_numAudioSamples;
        private int m_audioStrideInBytes;
        private IntPtr m_ndiSenderPtr = IntPtr.Zero;
        private IntPtr m_audioBufferPtr = IntPtr.Zero;
        /// <summary>
        /// Set by Dispose and polled by the audio loop once per send.
        /// </summary>
        private bool m_exitAudioThread;
        private NDIlibAdvanced.video_frame_v2_t m_videoFrame;
        private Thread m_sendAudioFrameThread;

        public static readonly double[] AUDIO_VOLUMES = [10, 5.011872336, 1.995262315, 1, 0.630957344, 0.251188643, 0.1, 0.063095734, 0.003981072, 0];

        [SuppressMessage("ReSharper", "SuspiciousTypeConversion.Global")]
        public NDIController() {
            var srcName = "Test Pattern";
            // For example, instance 2 publishes as "Test Pattern 2", while the first instance
            // keeps the plain name.
            if (MainWindow._InstanceNum > 1) {
                srcName += $" {MainWindow._InstanceNum}";
            }
            m_srcName = srcName.ToUtf8();

            var createDesc = new NDIlibAdvanced.send_create_t {
                p_ndi_name = m_srcName.Handle,
                p_groups = IntPtr.Zero,
                clock_video = true,
                clock_audio = true,
            };

            // If initialization fails, the sender stays zero and no audio thread or timer is
            // started, so later calls return false or send nothing.
            if (!NDIlibAdvanced.initialize()) {
                return;
            }

            using var vendorMetadata = "{\"ndi\": {\"vendor\": { \"name\": \"NewTek\", \"id\": \"YOUR_NDI_VENDOR_ID\" }}}".ToUtf8();
            m_ndiSenderPtr = NDIlibAdvanced.send_create_v2(ref createDesc, vendorMetadata.Handle);

            // Needs the sender to exist first, because the audio thread it starts exits at once on
            // a zero sender.
            InitializeAudio();
            
            // Resends the current frame once per second, so receivers keep getting video without a
            // new frame being supplied.
            m_sendVideoFrameTimer = new System.Timers.Timer(1000);
            m_sendVideoFrameTimer.Elapsed += SendVideoFrameTimer_Elapsed;
            m_sendVideoFrameTimer.Start();
        }

        private void SendVideoFrameTimer_Elapsed(object? sender, ElapsedEventArgs e) {
            SendVideoFrame();
        }

        // The SDK recommends creating a single NDI sender for the application and reusing it,
        // and that recreating senders costs significant performance
        // https://docs.ndi.video/license/sdk-listing#advanced-sdk-1--multiple-ndi-senders
        public bool UpdateVideoFrameRate(Ratio ratio) {
            // The read lock is released before the frame lock is taken, so the two locks are never
            // held together here.
            m_ndiSenderLock.EnterReadLock();
            if (m_ndiSenderPtr == IntPtr.Zero) {
                m_ndiSenderLock.ExitReadLock();
                return false;
            }
            m_ndiSenderLock.ExitReadLock();

            // sloppy synchronization on video frame; no big deal
            lock (m_videoFrameLock) {
                // Returns false until TryInitializeVideoFrame has allocated a frame, so a rate
                // change made before that is not stored.
                if (m_frameData == IntPtr.Zero) {
                    return false;
                }

                m_videoFrame.frame_rate_N = ratio.Numerator;
                m_videoFrame.frame_rate_D = ratio.Denominator;
            }

            return true;
        }

        [SuppressMessage("ReSharper", "SuspiciousTypeConversion.Global")]
        public bool TryInitializeVideoFrame(PatternImageData data, Ratio ratio, out IntPtr frameData) {
            frameData = IntPtr.Zero;

            m_ndiSenderLock.EnterReadLock();
            if (m_ndiSenderPtr == IntPtr.Zero) {
                m_ndiSenderLock.ExitReadLock();
                return false;
            }
            m_ndiSenderLock.ExitReadLock();

            lock (m_videoFrameLock) {
                // The previous buffer is freed under the frame lock, so a concurrent
                // SendVideoFrame cannot read it mid-replacement.
                if (m_frameData != IntPtr.Zero) {
                    Marshal.FreeHGlobal(m_frameData);
                }

                // Packs four ASCII characters into a FourCC with the first character in the low
                // byte, for example 'U','Y','V','Y' for 8-bit video without alpha. The choice
                // between P216/PA16 and UYVY/UYVA depends on the format flag and alpha.
                var ndiFormat = (NDIlibAdvanced.FourCC_type_e)(data.IsP216Format && data.HasAlpha ? ((uint)'P') | (((uint)'A') << 8) | (((uint)'1') << 16) | (((uint)'6') << 24) :
                    !data.IsP216Format && data.HasAlpha ? ((uint)'U') | (((uint)'Y') << 8) | (((uint)'V') << 16) | (((uint)'A') << 24) :
                    data.IsP216Format ? ((uint)'P') | (((uint)'2') << 8) | (((uint)'1') << 16) | (((uint)'6') << 24) :
                    ((uint)'U') | (((uint)'Y') << 8) | (((uint)'V') << 16) | (((uint)'Y') << 24));

                // The method writes no pixel data itself; it returns this uninitialized buffer to
                // the caller through frameData.
                frameData = Marshal.AllocHGlobal(data.TotalBytes);

                // See https://docs.ndi.video/sdk/ndi-naming-conventions#color-information-conventions for color information including source-metadata attribute rules
                m_metadata?.Dispose();
                
                // HLG applies only to P216 frames. Other P216 frames are tagged PQ, and the
                // remaining formats are tagged BT.709.
                var useHLG = data.IsP216Format && mainWindowRef != null && mainWindowRef.IsSendingHLG;
                var sourceMetadataColorInfo = useHLG ? "<ndi_color_info primaries=\"bt_2100\" transfer=\"bt_2100_hlg\" matrix=\"bt_2100\" />" :
                    data.IsP216Format ? "<ndi_color_info primaries=\"bt_2100\" transfer=\"bt_2100_pq\" matrix=\"bt_2100\" />" :
                    "<ndi_color_info primaries=\"bt_709\" transfer=\"bt_709\" matrix=\"bt_709\" />";
                // Kept in a field because the frame's p_metadata points at its handle, which must
                // stay valid for every later send.
                m_metadata = sourceMetadataColorInfo.ToUtf8();

                m_videoFrame = new NDIlibAdvanced.video_frame_v2_t {
                    xres = data.Width,
                    yres = data.Height,
                    FourCC = ndiFormat,
                    frame_rate_N = ratio.Numerator,
                    frame_rate_D = ratio.Denominator,
                    picture_aspect_ratio = data.Width / (float)data.Height,
                    frame_format_type = NDIlibAdvanced.frame_format_type_e.frame_format_type_progressive,
                    timecode = NDIlibAdvanced.send_timecode_synthesize,
                    p_data = frameData,
                    line_stride_in_bytes = data.Stride,
                    p_metadata = m_metadata.Handle
                };

                m_frameData = frameData;

                return frameData != IntPtr.Zero;
            }
        }

        public void SendVideoFrame() {
            lock (m_videoFrameLock) {
                // A zero p_data means no frame was initialized yet or Dispose already freed it.
                if (m_videoFrame.p_data == IntPtr.Zero) {
                    return;
                }

                m_ndiSenderLock.EnterReadLock();
                if (m_ndiSenderPtr != IntPtr.Zero) {
                    NDIlibAdvanced.send_send_video_v2(m_ndiSenderPtr, ref m_videoFrame);
                }
                m_ndiSenderLock.ExitReadLock();
            }
        }

        private void InitializeAudio() {
            var frequency = m_audioSampleRate / 1000.0;

            // 48000 / 1000 gives 48, so each frame holds 4800 samples, which is 0.1 s at 48 kHz.
            // The stride is 4800 × 4 = 19200 bytes, and the buffer for all four channels is 76800
            // bytes.
            m_numAudioSamples = (int)frequency * 100;
            m_audioStrideInBytes = m_numAudioSamples * sizeof(float);
            m_audioBufferPtr = Marshal.AllocHGlobal(m_numAudioChannels * m_audioStrideInBytes);

            FillAudioBuffer();

            m_sendAudioFrameThread = new Thread(SendAudioFrameThread) {
                IsBackground = true,
                Name = "NdiTestPatternAudioThread"
            };

            m_sendAudioFrameThread.Start();
        }

        public void FillAudioBuffer() {
            if (m_audioBufferPtr == IntPtr.Zero) {
                return;
            }

            // The clamp keeps any stored setting within indices 0 to 9 of AUDIO_VOLUMES.
            var volumeDb = AUDIO_VOLUMES[Math.Clamp(Settings.VOLUME.GetValue(), 0, AUDIO_VOLUMES.Length - 1)];
            var frequency = m_audioSampleRate / 1000.0;

            // Fill the buffer with audio data
            var audioSignalBuffer = new float[m_numAudioSamples];
            var sampleIndex = 0;
            for (var i = 0; i < m_numAudioSamples; i++) {
                // The sine repeats every 48 samples, a 1000 Hz tone at 48 kHz, so 4800 samples
                // hold exactly 100 cycles and the looped buffer has no seam. At sample 12 the time
                // is 0.25, so the value is the full chosen volume.
                var time = sampleIndex++ / frequency;
                audioSignalBuffer[i] = (float)(Math.Sin(2 * Math.PI * time) * volumeDb);
            }

            for (var i = 0; i < m_numAudioChannels; i++) {
                // The layout is planar: channel i starts at i × stride bytes, and each channel
                // gets the same tone.
                Marshal.Copy(audioSignalBuffer, 0, m_audioBufferPtr + (i * m_audioStrideInBytes), m_numAudioSamples);
            }
        }

        private void SendAudioFrameThread() {
            if (m_audioBufferPtr == IntPtr.Zero || m_audioStrideInBytes == 0 || m_numAudioSamples == 0) {
                return;
            }

            // Built once and resent unchanged; changes made by FillAudioBuffer reach receivers
            // through the shared buffer pointer.
            var audioFrame = new NDIlibAdvanced.audio_frame_v2_t {
                sample_rate = m_audioSampleRate,
                no_channels = m_numAudioChannels,
                no_samples = m_numAudioSamples,
                timecode = NDIlibAdvanced.send_timecode_synthesize,
                p_data = m_audioBufferPtr,
                channel_stride_in_bytes = m_audioStrideInBytes
            };

            while (m_exitAudioThread == false) {
                // The read lock is taken per send, not for the whole loop, so Dispose's write lock
                // can get in between sends.
                m_ndiSenderLock.EnterReadLock();
                if (m_ndiSenderPtr == IntPtr.Zero) {
                    m_ndiSenderLock.ExitReadLock();
                    return;
                }
                NDIlibAdvanced.send_send_audio_v2(m_ndiSenderPtr, ref audioFrame);
                m_ndiSenderLock.ExitReadLock();
            }
        }

        public void Dispose() {
            m_sendVideoFrameTimer?.Stop();
            m_sendVideoFrameTimer?.Dispose();

            if (m_sendAudioFrameThread != null) {
                m_exitAudioThread = true;
                // The audio buffer must stay allocated until the thread has stopped sending from
                // it, hence this wait before freeing it.
                while (m_sendAudioFrameThread.IsAlive) {
                    Thread.Sleep(100);
                }
                m_sendAudioFrameThread = null;
            }

            // Free up the unmanaged memory
            if (m_audioBufferPtr != IntPtr.Zero) {
                Marshal.FreeHGlobal(m_audioBufferPtr);
                m_audioBufferPtr = IntPtr.Zero;
            }

            lock (m_videoFrameLock) {
                if (m_frameData != IntPtr.Zero) {
                    Marshal.FreeHGlobal(m_frameData);
                    m_frameData = IntPtr.Zero;
                }
                // A tick raised before the timer stopped finds no frame and sends nothing.
                m_videoFrame.p_data = IntPtr.Zero;
            }

            m_srcName?.Dispose();
            m_metadata?.Dispose();

            // Note: Do not use a read lock because it'll keep around read locks and cause deadlocks
            // The reason a lock is used here is to prevent other threads from using the sender after destroying it
            // NDI handles it being destroyed after a read lock, but not before, so that's why we are handling it like this
            try {
                m_ndiSenderLock.EnterWriteLock();
                if (m_ndiSenderPtr != IntPtr.Zero) {
                    NDIlibAdvanced.send_destroy(m_ndiSenderPtr);
                    m_ndiSenderPtr = IntPtr.Zero;
                }
            } finally {
                m_ndiSenderLock.ExitWriteLock();
            }

            // Called only after the sender is destroyed.
            NDIlibAdvanced.destroy();

            // Disposed last, once no thread is left to take it.
            m_ndiSenderLock.Dispose();
        }
    }

    /// <summary>
    /// A WPF Image that carries the test pattern it shows; both properties are null when no pattern
    /// is set.
    /// </summary>
    public class PatternImageSource : System.Windows.Controls.Image {
        public TestPattern? Pattern { get; set; }

        [SuppressMessage("ReSharper", "ExpressionIsAlwaysNull")]
        public string? DisplayName => Pattern?.Name;

        public bool? IsUserPattern => Pattern?.IsUserImage;
    }
}
