// STAND-IN for "Application.Network.StudioMonitor.x64.exe ["<source>"]", the suite's video monitor (a renderer). It
// looks the source's full name up through the NDI find functions (stubs/NewTek.NDI; names compare ignoring case) and
// prints "Showing <name>" with the listed name, or "<name> not found"; with no argument it shows nothing. It renders
// nothing and runs until it is closed.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NewTek;

namespace HelperPrograms
{
    internal static class StudioMonitor
    {
        internal static int Run(string[] args)
        {
            if (args.Length > 0)
            {
                var settings = new NDIlib.find_create_t { show_local_sources = true };
                var sources = NDIlib.find_get_current_sources(NDIlib.find_create_v2(ref settings), out uint count);
                var size = Marshal.SizeOf<NDIlib.source_t>();
                var shown = Enumerable.Range(0, (int)count)
                    .Select(i => Marshal.PtrToStringUTF8(Marshal.PtrToStructure<NDIlib.source_t>(sources + i * size).p_ndi_name))
                    .FirstOrDefault(name => string.Equals(name, args[0], StringComparison.OrdinalIgnoreCase));
                Console.WriteLine(shown != null ? $"Showing {shown}" : $"{args[0]} not found");
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
