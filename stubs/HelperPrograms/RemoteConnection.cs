// STAND-IN for "Application.NDI.Remote.x64.exe", the program that runs one remote connection of the Remote Connection
// Manager (008). The remote-link service it talks to cannot be had here, so it only holds the connection's place: started
// with /alias="<name>" /serial="<uuid>" and the rest of the connection's args (plus /share, /notification, /parent=), it
// runs until the same serial is started again (the new args take over) or "/shutdown /alias= /serial=" names it. Args
// without a serial (ones that could not be decrypted) end it at once. It prints nothing: the manager reads nothing back.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace HelperPrograms
{
    internal static class RemoteConnection
    {
        internal static int Run(string[] args)
        {
            var serial = args.FirstOrDefault(arg => arg.StartsWith("/serial=", StringComparison.OrdinalIgnoreCase))?.Substring(8);
            if (string.IsNullOrEmpty(serial)) return 1;

            // The running instance of a connection is the process whose id its serial's file holds.
            var folder = Path.Combine(Path.GetTempPath(), "Application.NDI.Remote");
            var file = Path.Combine(folder, string.Concat(serial.Split(Path.GetInvalidFileNameChars())) + ".pid");
            Directory.CreateDirectory(folder);
            if (args.Contains("/shutdown", StringComparer.OrdinalIgnoreCase))
            {
                File.Delete(file);
                return 0;
            }

            var pid = Environment.ProcessId.ToString();
            File.WriteAllText(file, pid);
            while (true)
            {
                Thread.Sleep(200);
                if (!File.Exists(file)) return 0;
                try
                {
                    if (File.ReadAllText(file) != pid) return 0;
                }
                catch (IOException)
                {
                    // A new start of the same connection is writing the file.
                }
            }
        }
    }
}
