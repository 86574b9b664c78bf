/*
 * Drives the Bridge's local, host and join jobs end to end through the shared fixture's view
 * models and services, then reads back what they produce: the proxy's JSON configs, status and
 * bandwidth texts, port-test flags, saved settings and log entries. All tests share one BridgeHost
 * and one settings folder, so a change to a shared settings object carries into later tests. Each
 * wait goes through Until, which polls every 25 ms for up to 15 s. A second StartCommand execution
 * stops the job the first one started.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Application.NDI.Bridge.Common.Data;
using Application.NDI.Bridge.Common.Services;
using Application.NDI.Bridge.Common.ViewModels;
using Application.NDI.Bridge.Common.Models;
using Application.NDI.Bridge.UI.ViewModels;
using Application.NDI.Common;
using Application.NDI.Common.Bindable;
using Application.NDI.Common.Services;
using Microsoft.Extensions.Logging;
using Xunit;
using static Tests.Bridge.BridgeHost;

namespace Tests.Bridge
{
    /// <summary>The Bridge's jobs, run through its view models and services against the helper-program stand-ins.</summary>
    [Collection("Bridge")]
    public class BridgeJobTests
    {
        [Fact]
        public async Task LocalStartWritesTheConfigsRunsTheProxyAndShowsItsBandwidth()
        {
            var settings = Get<BridgeSettings>();
            settings.LocalModel.GroupNames = "studio";
            settings.LocalModel.Output = NDIOutputType.NDI_HX;
            settings.LocalModel.Encoder = EncoderType.H264;
            settings.LocalModel.Quality = 50;
            var local = Get<LocalViewModel>();

            local.StartCommand.Execute().Subscribe();
            // Quality 50 is expected to show 8 Mbit/s; if the wait runs out, the assert message
            // shows the last text.
            Assert.True(await Until(() => local.IsRunning && local.BandwidthMessage == "8 Mbit/s"), local.BandwidthMessage);
            // The configs are read from the fixture's settings folder. The bridge name and the
            // send group land in dest_config.json, while the typed group name studio reaches
            // src_config.json as the receive group.
            var dest = ReadSettingsFile("dest_config.json");
            Assert.Equal(settings.LocalModel.BridgeName, (string)dest["ndi"]["machinename"]);
            Assert.Equal("Public", (string)dest["ndi"]["groups"]["send"]);
            Assert.Equal("h264", (string)dest["proxyhx"]["codec"]);
            Assert.Equal("studio", (string)ReadSettingsFile("src_config.json")["ndi"]["groups"]["recv"]);

            // The shown bandwidth follows the quality while the job runs: raising it from 50 to
            // 100 doubles 8 Mbit/s to 16 Mbit/s.
            settings.LocalModel.Quality = 100;
            Assert.True(await Until(() => local.BandwidthMessage == "16 Mbit/s"), local.BandwidthMessage);

            local.StartCommand.Execute().Subscribe();
            // Once stopped, the status falls back to Ready.
            Assert.True(await Until(() => !local.IsRunning && local.StatusMessage == "Ready"), local.StatusMessage);
        }

        [Fact]
        public async Task HostAndJoinConnectOnOnePortAndAWrongKeyOrATakenNameIsRejected()
        {
            // One host on a free port, then three joins: one with the right key, one with a wrong
            // key and one reusing the first join's bridge name; only the first may connect.
            var port = FreePort();
            var host = Get<HostViewModel>();
            host.Port = port;
            host.EncryptionKey = "key-1";
            host.StartCommand.Execute().Subscribe();
            // Listening checks that the port really accepts a TCP connection, not only that the
            // status text says so.
            Assert.True(await Until(() => host.StatusMessage == "Waiting for clients..." && Listening(port)), host.StatusMessage);

            var join = Get<ConnectionViewModel>();
            join.IPAddressString = "127.0.0.1";
            join.Port = port;
            join.EncryptionKey = "key-1";
            join.StartCommand.Execute().Subscribe();
            Assert.True(await Until(() => join.StatusMessage == "Connected to host."
                && host.StatusMessage == "Bridge is active with 1 client connections."), join.StatusMessage + " / " + host.StatusMessage);
            Assert.True(await Until(() => host.BandwidthMessage.StartsWith("Send: ") && !host.BandwidthMessage.StartsWith("Send: 0 ")), host.BandwidthMessage);

            var intruder = Get<ConnectionViewModel>();
            intruder.IPAddressString = "127.0.0.1";
            intruder.Port = port;
            intruder.EncryptionKey = "key-2";
            // Both rejected joins share this variable; each wait matches its own message, so the
            // earlier error cannot satisfy the later wait.
            string error = null;
            intruder.ErrorCommand.Subscribe(x => error = x);
            intruder.StartCommand.Execute().Subscribe();
            Assert.True(await Until(() => error == "The encryption key was rejected by the host." && !intruder.IsRunning), error);

            var twin = Get<ConnectionViewModel>();
            twin.IPAddressString = "127.0.0.1";
            twin.Port = port;
            twin.EncryptionKey = "key-1";
            twin.BridgeName = join.BridgeName;
            twin.ErrorCommand.Subscribe(x => error = x);
            twin.StartCommand.Execute().Subscribe();
            Assert.True(await Until(() => error == $"The bridge name \"{join.BridgeName}\" is already in use." && !twin.IsRunning), error);

            // Stopping the join drops the host back to waiting for clients before the host itself
            // is stopped.
            join.StartCommand.Execute().Subscribe();
            Assert.True(await Until(() => !join.IsRunning && host.StatusMessage == "Waiting for clients..."), host.StatusMessage);
            host.StartCommand.Execute().Subscribe();
            Assert.True(await Until(() => !host.IsRunning));
        }

        [Fact]
        public async Task TheDiscoveryPortReachesTheProxyConfig()
        {
            var discovery = Get<DiscoveryService>();
            Assert.True(await Until(() => discovery.Port != 0));
            var proxy = Get<ProxyHXService>();

            // The task is discarded and the file is read at once, so the test expects
            // dest_config.json to be written before the call returns. Its discovery address is the
            // loopback address with the discovery service's port.
            _ = proxy.StartProxyHXAsync(new HostModel());
            Assert.Equal($"127.0.0.1:{discovery.Port}", (string)ReadSettingsFile("dest_config.json")["ndi"]["networks"]["discovery"]);
            proxy.StopProxyHX();
            Assert.True(await Until(() => proxy.ProcessState == ProcessState.EXITED));
        }

        [Fact]
        public void TheGpuProbeFillsTheEncoderChoices()
        {
            // No wait is needed here because the fixture's constructor blocks until the probe
            // reports TestCompleted.
            var probe = Get<ProxyHXTestService>();
            Assert.True(probe.TestCompleted && !probe.TestStateUnknown);

            var encoder = Get<HXEncoderSettingsViewModel>();
            // The GPU list holds only its two fixed entries, yet all three encoder types are
            // offered and the GPU counts as fully compatible.
            Assert.Equal(new[] { "Auto", "Software encoder" }, encoder.GPUList);
            Assert.Equal(new[] { EncoderType.H264, EncoderType.HEVC, EncoderType.HEVC10 }, encoder.EncoderTypes.Keys);
            Assert.True(encoder.HasCompatibleGPU && encoder.IsFullyCompatible);
        }

        [Fact]
        public async Task ThePortTestSetsItsFlags()
        {
            var host = Get<HostViewModel>();
            host.VerifyIPSettings = true;
            host.Port = FreePort();
            Assert.True(await Until(() => !host.IsPortValidationRunning && host.PortValidationSucceeded), "free port");
            Assert.False(host.IPVerificationError);
            // The fixture points the public-address fallback at a free loopback port where nothing
            // answers, so obtaining the public address fails.
            Assert.True(host.FailedToObtainPublicIP);

            // Port 0 makes the system pick a free port, and the listener keeps it taken; the port
            // test must then end with IPVerificationError and no success.
            var taken = new TcpListener(IPAddress.Any, 0);
            taken.Start();
            host.Port = (ushort)((IPEndPoint)taken.LocalEndpoint).Port;
            Assert.True(await Until(() => !host.IsPortValidationRunning && host.IPVerificationError), "taken port");
            Assert.False(host.PortValidationSucceeded);
            taken.Stop();
        }

        [Fact]
        public async Task AStopWhileTheTunnelWaitsForThePortTestLeavesTheHostStopped()
        {
            var host = Get<HostViewModel>();
            host.Port = FreePort();
            // First a plain start and stop after the port test has finished; then a start made
            // while a new test is still running.
            Assert.True(await Until(() => !host.IsPortValidationRunning));
            host.StartCommand.Execute().Subscribe();
            Assert.True(await Until(() => host.IsRunning));
            host.StartCommand.Execute().Subscribe();
            Assert.True(await Until(() => !host.IsRunning));

            // Started while a port test runs, only the proxy runs and the tunnel waits for the test.
            host.RunTestCommand.Execute().Subscribe();
            host.StartCommand.Execute().Subscribe();
            // Checked without waiting: right after the start, the job already counts as running
            // while the test is still running.
            Assert.True(host.IsRunning && host.IsPortValidationRunning, "the tunnel waits for the port test");
            host.StartCommand.Execute().Subscribe();
            Assert.True(await Until(() => !host.IsPortValidationRunning && !host.IsRunning));
            // The extra 300 ms gives a tunnel that was waiting on the test time to start late;
            // IsRunning must still be false afterwards.
            await Task.Delay(300);
            Assert.False(host.IsRunning);
        }

        [Fact]
        public void PortTextThatIsNoPortIsLeftAsTyped()
        {
            var join = Get<ConnectionViewModel>();
            // 70000 is above 65535 and 59a holds a letter, so the test expects neither to change
            // Port from 5990; 6000 is a port and is taken.
            join.PortString = "70000";
            join.PortString = "59a";
            Assert.Equal(5990, join.Port);
            join.PortString = "6000";
            Assert.Equal(6000, join.Port);
        }

        [Fact]
        public void ANewKeyHasTheLengthAndSymbolsAskedFor()
        {
            var host = Get<HostViewModel>();
            // Twenty fresh keys must each be 16 characters long, with at least four that are
            // neither letters nor digits, no whitespace, and no two alike.
            var keys = Enumerable.Range(0, 20).Select(_ => { host.ResetEncryptionCommand.Execute().Subscribe(); return host.EncryptionKey; }).ToList();

            Assert.All(keys, key => Assert.True(key.Length == 16 && key.Count(x => !char.IsLetterOrDigit(x)) >= 4 && !key.Any(char.IsWhiteSpace), key));
            Assert.Equal(20, keys.Distinct().Count());
        }

        [Fact]
        public void SettingsSurviveASaveAndAReload()
        {
            var settings = Get<BridgeSettings>();
            settings.SelectedTab = 2;
            settings.HostModel.Port = 6001;
            settings.JoinModel.EncryptionKey = "saved";
            var service = Get<ApplicationSettingsService>();
            service.Save<BridgeSettings>();

            // Load returns a new object read from the saved file. A change inside its HostModel
            // must raise exactly one HostModel change on the settings.
            var reloaded = (BridgeSettings)service.Load(typeof(BridgeSettings));
            Assert.Equal(2u, reloaded.SelectedTab);
            Assert.Equal(6001, reloaded.HostModel.Port);
            Assert.Equal("saved", reloaded.JoinModel.EncryptionKey);
            var changes = 0;
            reloaded.PropertyChanged += (s, e) => changes += e.PropertyName == nameof(BridgeSettings.HostModel) ? 1 : 0;
            reloaded.HostModel.Quality = 75;
            Assert.Equal(1, changes);
        }

        [Fact]
        public void TheEncoderDialogsChangesReachTheTabsModel()
        {
            var model = new BridgeModel { Quality = 40 };
            var dialog = Get<HXEncoderSettingsViewModel>();
            // ReactiveCopy puts the model's Quality of 40 into the dialog. The binding carries the
            // dialog's changes to the model only until it is disposed, so the 100 from
            // HighQualityCommand and the HEVC choice arrive, but the later 25 does not.
            model.ReactiveCopy(dialog);
            using (dialog.ReactiveBindOneWay(model, true))
            {
                Assert.Equal(40u, dialog.Quality);
                dialog.HighQualityCommand.Execute().Subscribe();
                dialog.Encoder = EncoderType.HEVC;
                Assert.Equal(100u, model.Quality);
                Assert.Equal(EncoderType.HEVC, model.Encoder);
            }
            dialog.Quality = 25;
            Assert.Equal(100u, model.Quality);
        }

        [Fact]
        public async Task LoggedEntriesReachTheLogWindow()
        {
            var log = Get<LoggingWindowViewModel>();
            // The event id's name is expected among the filter's facilities, and the entry's text
            // is expected to be its level followed by the message.
            Get<ILogger<BridgeJobTests>>().LogWarning(new EventId(1, "Bridge UI"), "lost link");

            Assert.True(await Until(() => log.LogEntries.Any(x => x.ToString() == "Warning: lost link")));
            Assert.Contains("Bridge UI", Get<LogFilterSettings>().AvailableFacilities);
        }

        private static bool Listening(int port)
        {
            try
            {
                // A refused or failed connect throws SocketException and counts as not listening;
                // the client is disposed either way.
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
