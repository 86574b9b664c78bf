// STAND-INS for the helper programs that the NDI programs start: host programs (a discovery server, a transcoder, a
// network tunnel, a public-address probe, a remote connection, a video monitor) that cannot be had here. One program
// serves them all: it is placed into a program's output folder under each file name that program starts
// (HelperPrograms.targets; Studio Monitor into its own folder) and picks the stand-in by the name it was started under.
// Each prints only the lines its caller parses, computed from what it really does, and reads "key value" lines on its
// standard input; the input closing is the request to stop.
// To serve one more name: one case below and one file with its Run method.
using System;
using System.IO;

namespace HelperPrograms
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var name = Path.GetFileNameWithoutExtension(Environment.ProcessPath);
            switch (name)
            {
                case "NDI Discovery Service": return DiscoveryServer.Run(args);
                case "Application.Network.ProxyHX.x64": return ProxyHX.Run(args);
                case "Application.NDI.Bridge.x64": return Tunnel.Run(args);
                case "Application.NDI.Public.x64": return PublicAddress.Run(args);
                case "Application.NDI.Remote.x64": return RemoteConnection.Run(args);
                case "Application.Network.StudioMonitor.x64": return StudioMonitor.Run(args);
                default:
                    Console.Error.WriteLine($"No helper program is named \"{name}\".");
                    return 1;
            }
        }

        /// <summary>The value that follows a flag on the command line, or null.</summary>
        internal static string Option(string[] args, string flag)
        {
            var i = Array.IndexOf(args, flag);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        /// <summary>Hands each "key value" line of the standard input on; returns when the input closes.</summary>
        internal static void ReadInput(Action<string, string> onInput)
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var parts = line.Split(' ', 2, StringSplitOptions.TrimEntries);
                if (parts.Length == 2) onInput(parts[0], parts[1]);
            }
        }
    }
}
