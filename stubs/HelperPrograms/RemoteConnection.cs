// STAND-IN for "Application.NDI.Remote.x64.exe", the program that runs one remote connection of the Remote Connection
// Manager (008). The remote-link service it talks to cannot be had here, so it only holds the connection's place: started
// with /alias="<name>" /serial="<uuid>" and the rest of the connection's args (plus /share, /notification, /parent=), it
// runs until the same serial is started again (the new args take over) or "/shutdown /alias= /serial=" names it; a
// shutdown stops only an instance started before it, never one started after it. While it runs it announces the source
// the connection makes of the remote guest's video, an NDI sender named by its alias (stubs/NewTek.NDI), so the find
// functions list it as "MACHINE (<alias>)"; it withdraws it when it ends. Args without a serial (ones that could not be
// decrypted) end it at once. It prints nothing: the manager reads nothing back.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NewTek;

namespace HelperPrograms
{
    internal static class RemoteConnection
    {
        internal static int Run(string[] args)
        {
            // The value of a "/key=value" argument, or null.
            string Value(string key) => args.FirstOrDefault(arg => arg.StartsWith(key, StringComparison.OrdinalIgnoreCase))?.Substring(key.Length);
            var serial = Value("/serial=");
            if (string.IsNullOrEmpty(serial)) return 1;

            // The running instance of a connection is the process whose id its serial's file holds; the serial's
            // ".shutdown" file holds the id of the instance a shutdown stops.
            var folder = Path.Combine(Path.GetTempPath(), "Application.NDI.Remote");
            var file = Path.Combine(folder, string.Concat(serial.Split(Path.GetInvalidFileNameChars())) + ".pid");
            var shutdownFile = Path.ChangeExtension(file, ".shutdown");
            Directory.CreateDirectory(folder);
            if (args.Contains("/shutdown", StringComparer.OrdinalIgnoreCase))
            {
                // The instance running when this shutdown was issued started before it; one that started later is a
                // restart that already took the connection's place, and stays.
                try
                {
                    var running = File.ReadAllText(file);
                    using var instance = Process.GetProcessById(int.Parse(running));
                    if (instance.StartTime < Process.GetCurrentProcess().StartTime)
                        File.WriteAllText(shutdownFile, running);
                }
                catch (Exception)
                {
                    // No instance runs, or it ended meanwhile.
                }
                return 0;
            }

            var pid = Environment.ProcessId.ToString();
            File.WriteAllText(file, pid);
            var settings = new NDIlib.send_create_t { p_ndi_name = Marshal.StringToCoTaskMemUTF8(Value("/alias=")) };
            var sender = NDIlib.send_create(ref settings);
            try
            {
                while (true)
                {
                    Thread.Sleep(200);
                    if (!File.Exists(file)) return 0;
                    try
                    {
                        if (File.ReadAllText(file) != pid) return 0;
                        if (File.Exists(shutdownFile) && File.ReadAllText(shutdownFile) == pid) return 0;
                    }
                    catch (IOException)
                    {
                        // A new start or a shutdown of the same connection is writing its file.
                    }
                }
            }
            finally
            {
                NDIlib.send_destroy(sender);
            }
        }
    }
}
