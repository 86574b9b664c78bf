// STAND-IN for "Application.NDI.Bridge.x64.exe -reportbps <ms> <bridge.json>", the tunnel between two sites. It reads
// the "bridge" section of the file: a host listens on loopback at "port"; a join connects to "address":"port". The host
// sends a random challenge, the join answers with HMAC-SHA256(challenge) keyed with "secure" and its bridge name (the
// "ndi" section's "machinename"); the host accepts it, or rejects it when the keys differ or the name is already
// connected. Once joined, both sides exchange a ping every 100 ms. Lines printed: "Accepted connection from <peer>",
// "<peer> closed connection" (host); "Connected to Host", "Starting connection warmup", "Finished connection warmup"
// (after "bufferdelay" ms), "Lost connection to Host", "Connection rejected: <reason>" (join); and every <ms> the bytes
// moved per second, "Send=<n>Bps. Receive=<n>Bps. SendFail=<n>Bps.", and the measured ping times,
// "Rtt=<n>us. MinRtt=<n>us. MaxRtt=<n>us."
// "bufferdelay <ms>" on the input changes the warmup of later connections.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace HelperPrograms
{
    internal static class Tunnel
    {
        private static long s_sent, s_received, s_sendFailed;
        private static long s_rtt = -1, s_minRtt = long.MaxValue, s_maxRtt;
        private static int s_bufferDelay;

        internal static int Run(string[] args)
        {
            var interval = int.Parse(Program.Option(args, "-reportbps") ?? "1000");
            JsonElement root, bridge;
            try
            {
                root = JsonDocument.Parse(File.ReadAllText(args.Last())).RootElement;
                bridge = root.GetProperty("bridge");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            var key = Encoding.UTF8.GetBytes(Text(bridge, "secure") ?? string.Empty);
            var name = (root.TryGetProperty("ndi", out var ndi) ? Text(ndi, "machinename") : null) ?? string.Empty;
            var port = bridge.GetProperty("port").GetInt32();
            s_bufferDelay = bridge.TryGetProperty("bufferdelay", out var delay) ? delay.GetInt32() : 0;

            if (bridge.TryGetProperty("host", out var host) && host.ValueKind == JsonValueKind.True)
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                try
                {
                    listener.Start();
                }
                catch (SocketException e)
                {
                    Console.Error.WriteLine(e.Message);
                    return 1;
                }
                _ = Host(listener, key, new HashSet<string>());
            }
            else
            {
                _ = Join(Text(bridge, "address"), port, key, name);
            }

            using var timer = new Timer(_ => Report(interval), null, interval, interval);
            Program.ReadInput((name, value) =>
            {
                if (name == "bufferdelay" && int.TryParse(value, out var ms)) s_bufferDelay = ms;
            });
            return 0;
        }

        private static string Text(JsonElement section, string name)
            => section.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        private static void Report(int interval)
        {
            var seconds = interval / 1000.0;
            Console.WriteLine($"Send={Interlocked.Exchange(ref s_sent, 0) / seconds:0}Bps. Receive={Interlocked.Exchange(ref s_received, 0) / seconds:0}Bps. SendFail={Interlocked.Exchange(ref s_sendFailed, 0) / seconds:0}Bps.");
            var rtt = Interlocked.Read(ref s_rtt);
            if (rtt >= 0) Console.WriteLine($"Rtt={rtt}us. MinRtt={Interlocked.Read(ref s_minRtt)}us. MaxRtt={Interlocked.Read(ref s_maxRtt)}us.");
        }

        private static async Task Host(TcpListener listener, byte[] key, HashSet<string> joined)
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        var peer = client.Client.RemoteEndPoint;
                        var link = new Link(client.GetStream());
                        var challenge = RandomNumberGenerator.GetBytes(16);
                        await link.Send("CHALLENGE " + Convert.ToHexString(challenge));
                        var hello = (await link.Receive())?.Split(' ', 3);
                        if (hello is not { Length: 3 } || hello[0] != "JOIN") return;
                        string reason;
                        lock (joined)
                        {
                            reason = !Proof(key, challenge).Equals(hello[1], StringComparison.OrdinalIgnoreCase) ? "Encryption is invalid"
                                : !joined.Add(hello[2]) ? "Bridge name is in use" : null;
                        }
                        if (reason != null)
                        {
                            await link.Send("REJECT " + reason);
                            return;
                        }
                        await link.Send("ACCEPT");
                        Console.WriteLine($"Accepted connection from {peer}");
                        await link.Run();
                        lock (joined) joined.Remove(hello[2]);
                        Console.WriteLine($"{peer} closed connection");
                    }
                });
            }
        }

        private static async Task Join(string address, int port, byte[] key, string name)
        {
            while (true)
            {
                try
                {
                    using var client = new TcpClient();
                    await client.ConnectAsync(address, port);
                    var link = new Link(client.GetStream());
                    var challenge = (await link.Receive())?.Split(' ');
                    if (challenge is not { Length: 2 } || challenge[0] != "CHALLENGE") throw new IOException("no challenge");
                    await link.Send($"JOIN {Proof(key, Convert.FromHexString(challenge[1]))} {name}");
                    var answer = await link.Receive();
                    if (answer != null && answer.StartsWith("REJECT "))
                    {
                        Console.WriteLine("Connection rejected: " + answer.Substring(7));
                        return;
                    }
                    if (answer != "ACCEPT") throw new IOException("no answer");
                    Console.WriteLine("Connected to Host");
                    Console.WriteLine("Starting connection warmup");
                    var running = link.Run();
                    if (await Task.WhenAny(running, Task.Delay(s_bufferDelay)) != running) Console.WriteLine("Finished connection warmup");
                    await running;
                    Console.WriteLine("Lost connection to Host");
                }
                catch (Exception e) when (e is IOException or SocketException)
                {
                }
                await Task.Delay(1000);
            }
        }

        private static string Proof(byte[] key, byte[] challenge) => Convert.ToHexString(HMACSHA256.HashData(key, challenge));

        /// <summary>One connection: lines out and in, counted in bytes; Run pings until the other side goes.</summary>
        private sealed class Link
        {
            private readonly StreamReader m_reader;
            private readonly StreamWriter m_writer;
            private readonly SemaphoreSlim m_writeLock = new SemaphoreSlim(1);

            public Link(Stream stream)
            {
                m_reader = new StreamReader(stream, Encoding.ASCII);
                m_writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true };
            }

            public async Task Send(string line)
            {
                await m_writeLock.WaitAsync();
                try
                {
                    await m_writer.WriteLineAsync(line);
                    Interlocked.Add(ref s_sent, line.Length + 1);
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException)
                {
                    Interlocked.Add(ref s_sendFailed, line.Length + 1);
                }
                finally
                {
                    m_writeLock.Release();
                }
            }

            public async Task<string> Receive()
            {
                try
                {
                    var line = await m_reader.ReadLineAsync();
                    if (line != null) Interlocked.Add(ref s_received, line.Length + 1);
                    return line;
                }
                catch (IOException)
                {
                    return null;
                }
            }

            public async Task Run()
            {
                using var stop = new CancellationTokenSource();
                var pings = Task.Run(async () =>
                {
                    while (!stop.IsCancellationRequested)
                    {
                        await Send("PING " + Stopwatch.GetTimestamp());
                        await Task.Delay(100);
                    }
                });
                string line;
                while ((line = await Receive()) != null)
                {
                    var parts = line.Split(' ');
                    if (parts.Length != 2 || !long.TryParse(parts[1], out var stamp)) continue;
                    if (parts[0] == "PING") await Send("PONG " + parts[1]);
                    else if (parts[0] == "PONG") Measure((long)Stopwatch.GetElapsedTime(stamp).TotalMicroseconds);
                }
                stop.Cancel();
                await pings;
            }
        }

        private static void Measure(long rtt)
        {
            Interlocked.Exchange(ref s_rtt, rtt);
            long seen;
            while (rtt < (seen = Interlocked.Read(ref s_minRtt)) && Interlocked.CompareExchange(ref s_minRtt, rtt, seen) != seen) { }
            while (rtt > (seen = Interlocked.Read(ref s_maxRtt)) && Interlocked.CompareExchange(ref s_maxRtt, rtt, seen) != seen) { }
        }
    }
}
