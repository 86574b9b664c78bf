// STAND-IN for the NDI runtime library and its managed wrapper (namespace NewTek), which cannot be had here.
// It is managed and in-process: a source announced by a sender or a routing created in this process under a name
// is what the find functions list, as "MACHINE (NAME)". No network traffic and no canned names.
// This file holds the shared announcement list and the source struct; the find, send and routing functions are
// in the other NDIlib.*.cs files of this folder (one partial class).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace NewTek
{
    public static partial class NDIlib
    {
        private static readonly object AnnouncedLock = new object();
        private static readonly Dictionary<IntPtr, (string FullName, string Groups)> Announced = new Dictionary<IntPtr, (string, string)>();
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
            lock (AnnouncedLock)
                Announced[instance] = ($"{MachineName} ({name})", string.IsNullOrEmpty(groups) ? "public" : groups);
            return instance;
        }

        /// <summary>Withdraws the source of the instance; false when it was not announced.</summary>
        internal static bool Withdraw(IntPtr instance)
        {
            lock (AnnouncedLock)
                return Announced.Remove(instance);
        }

        /// <summary>The full names of the announced sources in the "public" group, where a finder given no groups looks.</summary>
        internal static List<string> AnnouncedSources()
        {
            lock (AnnouncedLock)
                return Announced.Values.Where(s => Split(s.Groups).Contains("public")).Select(s => s.FullName).ToList();
        }

        private static HashSet<string> Split(string groups) =>
            new HashSet<string>(groups.Split(',').Select(g => g.Trim()).Where(g => g.Length > 0), StringComparer.OrdinalIgnoreCase);

        internal static string Utf8ToString(IntPtr utf8) => utf8 == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(utf8);
    }
}
