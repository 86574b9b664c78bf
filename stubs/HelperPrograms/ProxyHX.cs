// STAND-IN for "Application.Network.ProxyHX.x64.exe", the transcoder. It uses no GPU: it encodes in software and is
// itself the one adapter it reports.
//   -ntk -exit   the capability probe: prints "GPU #0 is <adapter>." and exits with the error bits the caller reads
//                (only WINDOWS_10_REQUIRED can apply: the software encoder serves every codec).
//   -ntk -src_config "<file>" -dst_config "<file>"   a run: reads both files; the destination's proxyhx section gives
//                the codec (none given: H.264, its default), the bitrate (1.0 is 16 Mbit for H.264, 11 Mbit for HEVC,
//                the program's own figures) and the GPU; "bitrate <x>" on the input changes the rate. Every 500 ms it prints the video channel it encodes
//                and its rate, e.g. "VidH=1ch 8000kbit. Total=8000kbit."; a GPU it does not have gives
//                "Unable to open a GPU encoder for this channel" and no channel.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace HelperPrograms
{
    internal static class ProxyHX
    {
        private const string Adapter = "Software encoder";
        private const int WINDOWS_10_REQUIRED = 256;

        internal static int Run(string[] args)
        {
            if (args.Contains("-exit"))
            {
                Console.WriteLine($"GPU #0 is {Adapter}.");
                return OperatingSystem.IsWindows() && !OperatingSystem.IsWindowsVersionAtLeast(10) ? WINDOWS_10_REQUIRED : 0;
            }

            JsonElement proxyhx;
            try
            {
                JsonDocument.Parse(File.ReadAllText(Program.Option(args, "-src_config")));
                proxyhx = JsonDocument.Parse(File.ReadAllText(Program.Option(args, "-dst_config"))).RootElement.GetProperty("proxyhx");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            var codec = proxyhx.TryGetProperty("codec", out var c) ? c.GetString() : "h264";
            var gpu = proxyhx.TryGetProperty("gpu", out var g) ? g.GetString() : null;
            var bitrate = proxyhx.GetProperty("bitrate").GetDouble();
            var kbitPerUnit = codec is "h264" or "h264_aac" ? 16000 : codec is "hevc" or "hevc_aac" or "hevc10" or "hevc10_aac" ? 11000 : 0;
            var channels = kbitPerUnit > 0 ? 1 : 0;
            if (channels > 0 && !string.IsNullOrEmpty(gpu) && gpu != "Auto" && gpu != Adapter)
            {
                Console.WriteLine("Unable to open a GPU encoder for this channel");
                channels = 0;
            }

            void Report()
            {
                var kbit = channels * (long)Math.Round(Volatile.Read(ref bitrate) * kbitPerUnit);
                Console.WriteLine($"VidH={channels}ch {kbit}kbit. Total={kbit}kbit.");
            }
            using var timer = new Timer(_ => Report(), null, 0, 500);
            Program.ReadInput((key, value) =>
            {
                if (key == "bitrate" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var rate))
                {
                    Volatile.Write(ref bitrate, rate);
                    Report();
                }
            });
            return 0;
        }
    }
}
