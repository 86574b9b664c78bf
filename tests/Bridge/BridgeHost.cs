using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Application.NDI.Bridge.Common.Data;
using Application.NDI.Bridge.Common.Services;
using Application.NDI.Common;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests.Bridge
{
    /// <summary>The Bridge's host, built as the program builds it, with its settings in a folder of its own.</summary>
    public sealed class BridgeHost : IDisposable
    {
        public BridgeHost()
        {
            ApplicationSettings.SettingsFolder = Path.Combine(Path.GetTempPath(), "BridgeTests-" + Guid.NewGuid().ToString("N"));
            NDIApplication.Build();
            // The port test's public-address fallback asks this machine, where nothing answers, not the code's service.
            Get<BridgeSettings>().FallbackIPResolutionService = $"http://127.0.0.1:{FreePort()}/ipcheck";
            // As at the program's start, the GPU probe runs before any window asks for its results.
            Until(() => Get<ProxyHXTestService>().TestCompleted).Wait();
        }

        public static T Get<T>() => NDIApplication.Host.Services.GetRequiredService<T>();

        public static JsonNode ReadSettingsFile(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(ApplicationSettings.SettingsFolder, name)));

        /// <summary>Waits up to 15 s for the condition.</summary>
        public static async Task<bool> Until(Func<bool> condition)
        {
            for (var waited = 0; waited < 15000; waited += 25)
            {
                if (condition()) return true;
                await Task.Delay(25);
            }
            return condition();
        }

        public static ushort FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return (ushort)port;
        }

        public void Dispose()
        {
            NDIApplication.Host.Dispose();
            Directory.Delete(ApplicationSettings.SettingsFolder, true);
        }
    }

    [CollectionDefinition("Bridge")]
    public sealed class BridgeCollection : ICollectionFixture<BridgeHost>
    {
    }
}
