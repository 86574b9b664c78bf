// STAND-IN for the NDI runtime's find functions (see NDIlib.cs): a finder lists the sources announced on this
// machine (by senders and routings of any process) in the "public" group, the group a finder looks in when none is given.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace NewTek
{
    public static partial class NDIlib
    {
        private static readonly Dictionary<IntPtr, Finder> Finders = new Dictionary<IntPtr, Finder>();

        /// <summary>The settings of a finder.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct find_create_t
        {
            /// <summary>Whether sources of this machine are listed.</summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool show_local_sources;
        }

        private sealed class Finder
        {
            public bool ShowLocalSources;
            public IntPtr Sources;
            public readonly List<IntPtr> Strings = new List<IntPtr>();
        }

        /// <summary>Creates a finder; returns its instance handle.</summary>
        public static IntPtr find_create_v2(ref find_create_t p_create_settings)
        {
            var finder = new Finder { ShowLocalSources = p_create_settings.show_local_sources };
            var instance = new IntPtr(Interlocked.Increment(ref _lastInstance));
            lock (Finders)
                Finders[instance] = finder;
            return instance;
        }

        /// <summary>
        /// The sources the finder sees now: an array of <paramref name="p_no_sources"/> source_t, valid until the next call
        /// on this finder or its destruction.
        /// </summary>
        public static IntPtr find_get_current_sources(IntPtr p_instance, out uint p_no_sources)
        {
            Finder finder;
            lock (Finders)
                finder = Finders[p_instance];
            lock (finder)
            {
                Free(finder);
                // Every announced source is on this machine, so a finder that hides local sources sees none.
                var names = finder.ShowLocalSources ? AnnouncedSources() : new List<string>();
                var size = Marshal.SizeOf<source_t>();
                finder.Sources = Marshal.AllocHGlobal(Math.Max(1, names.Count) * size);
                for (int i = 0; i < names.Count; i++)
                {
                    var name = Marshal.StringToCoTaskMemUTF8(names[i]);
                    finder.Strings.Add(name);
                    Marshal.StructureToPtr(new source_t { p_ndi_name = name }, finder.Sources + i * size, false);
                }
                p_no_sources = (uint)names.Count;
                return finder.Sources;
            }
        }

        private static void Free(Finder finder)
        {
            finder.Strings.ForEach(Marshal.FreeCoTaskMem);
            finder.Strings.Clear();
            if (finder.Sources != IntPtr.Zero)
                Marshal.FreeHGlobal(finder.Sources);
            finder.Sources = IntPtr.Zero;
        }
    }
}
