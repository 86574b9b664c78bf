// STAND-IN for the NDI runtime library and its managed wrapper (namespace NewTek), which cannot be had here.
// It is managed and runs in each process that uses it; the announcement list is shared by all processes of the
// machine: a source announced by a sender or a routing under a name is one small file in a folder under the temp
// path (the announcing process's id, its groups, its full name "MACHINE (NAME)"), deleted when it is withdrawn.
// The find functions list the files whose process is still alive. No network traffic and no canned names.
// This file holds the shared announcement list and the source struct; the find, send and routing functions are
// in the other NDIlib.*.cs files of this folder (one partial class).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace NewTek
{
    public static partial class NDIlib
    {
        private static readonly string AnnouncedFolder = Path.Combine(Path.GetTempPath(), "NewTek.NDI.Sources");
        private static long _lastInstance;

        /// <summary>A source as the runtime describes it: its full name and its address (UTF-8 strings).</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct source_t
        {
            public IntPtr p_ndi_name;
            public IntPtr p_url_address;
        }

        /// <summary>The machine part of every full name this process announces.</summary>
        internal static string MachineName => Environment.MachineName.ToUpperInvariant();

        /// <summary>Announces a source named <paramref name="name"/> in the comma-separated groups (null: "public"); returns its instance handle.</summary>
        internal static IntPtr Announce(string name, string groups)
        {
            var instance = new IntPtr(Interlocked.Increment(ref _lastInstance));
            Directory.CreateDirectory(AnnouncedFolder);
            // Written aside and moved in, so a finder never reads half a file.
            var file = SourceFile(instance);
            File.WriteAllLines(file + ".tmp", new[] { Environment.ProcessId.ToString(), string.IsNullOrEmpty(groups) ? "public" : groups, $"{MachineName} ({name})" });
            File.Move(file + ".tmp", file);
            return instance;
        }

        private static string SourceFile(IntPtr instance) => Path.Combine(AnnouncedFolder, $"{Environment.ProcessId}-{instance}.source");

        /// <summary>Withdraws the source of the instance; false when it was not announced.</summary>
        internal static bool Withdraw(IntPtr instance)
        {
            var file = SourceFile(instance);
            if (!File.Exists(file))
                return false;
            File.Delete(file);
            return true;
        }

        /// <summary>
        /// The full names of the sources announced on this machine in the "public" group, where a finder given no groups
        /// looks; the files of processes that have ended are deleted.
        /// </summary>
        internal static List<string> AnnouncedSources()
        {
            var names = new List<string>();
            foreach (var file in Directory.Exists(AnnouncedFolder) ? Directory.GetFiles(AnnouncedFolder, "*.source") : Array.Empty<string>())
            {
                try
                {
                    var lines = File.ReadAllLines(file);
                    if (!IsRunning(int.Parse(lines[0])))
                        File.Delete(file);
                    else if (Split(lines[1]).Contains("public"))
                        names.Add(lines[2]);
                }
                catch (IOException)
                {
                    // Withdrawn while it was read.
                }
            }
            return names;
        }

        private static bool IsRunning(int processId)
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                return !process.HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static HashSet<string> Split(string groups) =>
            new HashSet<string>(groups.Split(',').Select(g => g.Trim()).Where(g => g.Length > 0), StringComparer.OrdinalIgnoreCase);

        internal static string Utf8ToString(IntPtr utf8) => utf8 == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(utf8);
    }
}
