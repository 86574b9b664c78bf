using System;
using System.Runtime.InteropServices;
using System.Threading;
using NewTek;

namespace Tests
{
    // The test program's entry point, in place of the test SDK's empty one (GenerateProgramFile is off). Run as
    // "dotnet Tests.dll announce <name>", it creates an NDI sender of that name, prints "announced" and holds it until it
    // is killed: a sender in another process for the tests.
    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length != 2 || args[0] != "announce")
                return;
            var settings = new NDIlib.send_create_t { p_ndi_name = Marshal.StringToCoTaskMemUTF8(args[1]) };
            NDIlib.send_create(ref settings);
            Console.WriteLine("announced");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
