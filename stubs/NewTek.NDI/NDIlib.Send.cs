// STAND-IN for the NDI runtime's library and send functions (see NDIlib.cs): a sender announces its name in the
// machine's source list, so the find functions list it, and withdraws it when destroyed. Video frames go nowhere;
// an audio send blocks for the frame's duration, as a sender created with clock_audio does.
using System;
using System.Threading;

namespace NewTek
{
    public static partial class NDIlib
    {
        /// <summary>Timecode value that asks the runtime to make the timecode itself.</summary>
        public const long send_timecode_synthesize = long.MaxValue;

        public enum FourCC_type_e
        {
            FourCC_type_UYVY = 'U' | ('Y' << 8) | ('V' << 16) | ('Y' << 24),
            FourCC_type_UYVA = 'U' | ('Y' << 8) | ('V' << 16) | ('A' << 24),
        }

        public enum frame_format_type_e
        {
            frame_format_type_progressive = 1,
        }

        /// <summary>Settings of a new sender: its name and groups (UTF-8, groups 0: public) and whether sends are clocked.</summary>
        public struct send_create_t
        {
            public IntPtr p_ndi_name;
            public IntPtr p_groups;
            public bool clock_video;
            public bool clock_audio;
        }

        /// <summary>A video frame: p_data holds yres lines of line_stride_in_bytes (UYVY; UYVA adds an xres x yres alpha plane).</summary>
        public struct video_frame_v2_t
        {
            public int xres;
            public int yres;
            public FourCC_type_e FourCC;
            public int frame_rate_N;
            public int frame_rate_D;
            public float picture_aspect_ratio;
            public frame_format_type_e frame_format_type;
            public long timecode;
            public IntPtr p_data;
            public int line_stride_in_bytes;
        }

        /// <summary>An audio frame: no_channels planes of no_samples 32-bit floats, channel_stride_in_bytes apart.</summary>
        public struct audio_frame_v2_t
        {
            public int sample_rate;
            public int no_channels;
            public int no_samples;
            public long timecode;
            public IntPtr p_data;
            public int channel_stride_in_bytes;
        }

        public static bool initialize() => true;

        public static void destroy()
        {
        }

        /// <summary>Announces the sender under its name; returns its instance, or 0 without a name.</summary>
        public static IntPtr send_create(ref send_create_t p_create_settings)
        {
            string name = Utf8ToString(p_create_settings.p_ndi_name);
            return string.IsNullOrEmpty(name) ? IntPtr.Zero : Announce(name, Utf8ToString(p_create_settings.p_groups));
        }

        public static void send_destroy(IntPtr p_instance) => Withdraw(p_instance);

        public static void send_send_video_v2(IntPtr p_instance, ref video_frame_v2_t p_video_data)
        {
        }

        /// <summary>Returns after the frame's duration, no_samples / sample_rate.</summary>
        public static void send_send_audio_v2(IntPtr p_instance, ref audio_frame_v2_t p_audio_data)
        {
            if (p_audio_data.sample_rate > 0)
                Thread.Sleep(TimeSpan.FromSeconds((double)p_audio_data.no_samples / p_audio_data.sample_rate));
        }
    }
}
