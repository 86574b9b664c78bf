// STAND-IN for "NDI Discovery Service.exe -port <n>": holds a real loopback port (0: one the system picks), prints
// "port: <n>" and runs until its input closes.
using System;
using System.Net;
using System.Net.Sockets;

namespace HelperPrograms
{
    internal static class DiscoveryServer
    {
        internal static int Run(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(Program.Option(args, "-port") ?? "0"));
            listener.Start();
            Console.WriteLine($"port: {((IPEndPoint)listener.LocalEndpoint).Port}");
            Program.ReadInput((key, value) => { });
            listener.Stop();
            return 0;
        }
    }
}
