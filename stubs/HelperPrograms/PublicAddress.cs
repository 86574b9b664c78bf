// STAND-IN for "Application.NDI.Public.x64.exe -local_address <a> -local_port <n> -remote_address <servers> ...", the
// port-forwarding probe. No address server can be asked from here, so the public address is reported as an error.
// Whether the port can be reached is tried for real: it listens at <a>:<n> and connects to that port (loopback for
// 0.0.0.0). Prints "Public address: error ..." and "External connection: succeeded|failed", then exits.
using System;
using System.Net;
using System.Net.Sockets;

namespace HelperPrograms
{
    internal static class PublicAddress
    {
        internal static int Run(string[] args)
        {
            var local = IPAddress.Parse(Program.Option(args, "-local_address") ?? "0.0.0.0");
            var port = int.Parse(Program.Option(args, "-local_port") ?? "0");
            Console.WriteLine("Public address: error, no address server can be asked");
            var reached = false;
            try
            {
                var listener = new TcpListener(local, port);
                listener.Start();
                var accepted = listener.AcceptTcpClientAsync();
                using (var client = new TcpClient())
                {
                    client.Connect(local.Equals(IPAddress.Any) ? IPAddress.Loopback : local, port);
                    reached = accepted.Wait(TimeSpan.FromSeconds(1));
                }
                listener.Stop();
            }
            catch (SocketException)
            {
            }
            Console.WriteLine($"External connection: {(reached ? "succeeded" : "failed")}");
            return 0;
        }
    }
}
