/*
 * Runs the bridge executable as a child process and turns its text output into reactive state for
 * the UI. The constructor attaches filters to the Output stream. Matching lines update the
 * connection count and the Connected and warmup flags, and two rejection messages stop the process
 * and raise an error. StartVPNAsync fills BridgeConfig from the connection data and destination
 * settings, saves it, then launches the process with the saved settings file path. StopVPN stops
 * the process and resets Connected and the count.
 */
using Application.NDI.Bridge.UI.Data;
using Application.NDI.Bridge.UI.ValueExtractors;
using Application.NDI.Bridge.UI.ViewModels;
using Application.NDI.Common;
using Application.NDI.Common.Attributes;
using Application.NDI.Common.Serialization.NDI;
using Application.NDI.Common.ValueConverters;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Application.NDI.Bridge.UI.Services
{
    public sealed class VPNService : ProcessHost, ITransientService
    {
        /// <summary>
        /// StartVPNAsync fills and saves this shared config before each launch, and the
        /// name-rejection message reads its MachineName.
        /// </summary>
        private readonly BridgeConfig m_bridgeConfig;
        private readonly DestinationSettings m_destSettings;
        private readonly DiscoveryService m_discoveryService;
        private readonly ApplicationSettingsService m_settingsService;

        [Reactive] public bool Connected { get; set; }
        [Reactive] public uint ActiveConnections { get; set; }
        [Reactive] public bool InJoinWarmupPeriod { get; set; }
        /// <summary>
        /// Marked as an input binding under the key bufferdelay; nothing in this class reads or
        /// writes it directly.
        /// </summary>
        [Reactive, InputBinding("bufferdelay")] public uint BufferLength { get; set; }

        // output binding
        [Reactive, OutputBinding("Send", typeof(VPNBpsValueExtrator), typeof(StringToUintValueConverter))] public uint SendBps { get; set; }
        [Reactive, OutputBinding("Receive", typeof(VPNBpsValueExtrator), typeof(StringToUintValueConverter))] public uint ReceiveBps { get; set; }
        [Reactive, OutputBinding("SendFail", typeof(VPNBpsValueExtrator), typeof(StringToUintValueConverter))] public uint SendFailBps { get; set; }
        /// <summary>
        /// From Rtt down, values use VPNStatsValueExtrator instead of the bps extractor; every
        /// output binding converts text to uint with StringToUintValueConverter.
        /// </summary>
        [Reactive, OutputBinding("Rtt", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))] public uint Rtt { get; set; }
        [Reactive, OutputBinding("MinRtt", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))] public uint MinRtt { get; set; }
        [Reactive, OutputBinding("MaxRtt", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))] public uint MaxRtt { get; set; }
        [Reactive, OutputBinding("SendLostPackets", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))] public uint SendLostPackets { get; set; }
        [Reactive, OutputBinding("SendCongestionCount", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))] public uint SendCongestionCount { get; set; }
        [Reactive, OutputBinding("SendCongestionWindow", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))] public uint SendCongestionWindow { get; set; }
        [Reactive, OutputBinding("RecvDroppedPackets", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))] public uint RecvDroppedPackets { get; set; }
        [Reactive, OutputBinding("RecvReorderedPackets", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))] public uint RecvReorderedPackets { get; set; }

        /// <summary>
        /// The base receives a fixed executable name and argument string. Each subscription below
        /// is passed to AddToDisposables on this service.
        /// </summary>
        public VPNService(BridgeConfig config, DestinationSettings destSettings, ApplicationSettingsService settingsService, DiscoveryService discoveryService, ILogger<VPNService> logger) : base("Application.NDI.Bridge.x64.exe", "-reportbps 500")
        {
            m_bridgeConfig = config;
            m_destSettings = destSettings;
            m_settingsService = settingsService;
            m_discoveryService = discoveryService;

            // Each ProcessState change, each item on Errors and each output line is logged with
            // the process name as prefix.
            this.WhenAnyValue(x => x.ProcessState).Subscribe(x =>
            {
                logger.LogInformation($"[{ProcessName}] {x}");
            }).AddToDisposables(this);

            Errors.Subscribe(x =>
            {
                logger.LogError($"[{ProcessName}] {x}");
            }).AddToDisposables(this);

            Output.Subscribe(x =>
            {
                logger.LogInformation($"[{ProcessName}] {x}");
            }).AddToDisposables(this);

            // Each close decrements down to 0; a close line arriving while the count is already 0
            // leaves it there.
            Output.Where(x =>
                !string.IsNullOrEmpty(x)
                && x.Contains("closed connection")
                && ActiveConnections > 0
            ).Subscribe(x =>
            {
                ActiveConnections -= 1;

            }).AddToDisposables(this);

            // Each "Accepted connection from" line adds one, with no upper bound; only StopVPN
            // resets the count to 0. string.Contains is ordinal and case-sensitive, so the process
            // text must match exactly, and a line matching several filters triggers each of them.
            Output.Where(x =>
                !string.IsNullOrEmpty(x)
                && x.Contains("Accepted connection from")).Subscribe(x =>
            {
                ActiveConnections += 1;

            }).AddToDisposables(this);

            // Connected follows the latest host line: "Connected to Host" sets it true and "Lost
            // connection to Host" sets it false, and a repeated line writes the same value again.
            Output.Where(x =>
                !string.IsNullOrEmpty(x)
                && x.Contains("Connected to Host")
            ).Select(_ => true).BindTo(this, x => x.Connected).AddToDisposables(this);

            Output.Where(x =>
                !string.IsNullOrEmpty(x)
                && x.Contains("Lost connection to Host")
            ).Select(_ => false).BindTo(this, x => x.Connected).AddToDisposables(this);

            // The warmup flag follows the same pattern: the start line sets InJoinWarmupPeriod
            // true and the finish line sets it false.
            Output.Where(x =>
                !string.IsNullOrEmpty(x)
                && x.Contains("Starting connection warmup")
            ).Select(_ => true).BindTo(this, x => x.InJoinWarmupPeriod).AddToDisposables(this);

            Output.Where(x =>
                !string.IsNullOrEmpty(x)
                && x.Contains("Finished connection warmup")
            ).Select(_ => false).BindTo(this, x => x.InJoinWarmupPeriod).AddToDisposables(this);

            // A duplicate-name rejection stops the process before reporting. The message quotes
            // NDIRoot.MachineName, which StartVPNAsync set from the connection's BridgeName.
            Output.Where(x =>
                !string.IsNullOrEmpty(x)
                && x.Contains("Connection rejected: Bridge name is in use")).Subscribe(x =>
            {
                StopVPN();
                ErrorCommand.Execute($"The bridge name \"{m_bridgeConfig.NDIRoot.MachineName}\" is already in use.").Subscribe().Dispose();
            }).AddToDisposables(this);

            // An encryption rejection also stops the process first, then reports a fixed message
            // that does not include the key.
            Output.Where(x =>
                !string.IsNullOrEmpty(x)
                && x.Contains("Connection rejected: Encryption is invalid")).Subscribe(x =>
                {
                    StopVPN();
                    ErrorCommand.Execute($"The encryption key was rejected by the host.").Subscribe().Dispose();
                }).AddToDisposables(this);
        }



        /// <summary>
        /// StopAsync is not awaited, so Connected and ActiveConnections reset immediately instead
        /// of after the stop completes.
        /// </summary>
        public void StopVPN()
        {
            StopAsync();
            Connected = false;
            ActiveConnections = 0;
        }

        /// <summary>
        /// The steps run in order: fill the config, save it, then launch, because the process is
        /// given the settings file path rather than the values.
        /// </summary>
        public async Task StartVPNAsync(IConnectionData connectionData)
        {
            // Created on first use so CopyTo has a target.
            if (m_bridgeConfig.LaunchConfig == null)
            {
                m_bridgeConfig.LaunchConfig = new BridgeLaunchConfig();
            }

            // Copying first lets the later assignments to Host, Join and BridgeName replace
            // anything CopyTo wrote to those members.
            connectionData.CopyTo(m_bridgeConfig.LaunchConfig);
            // Host is true only when the runtime type is HostViewModel; any other IConnectionData
            // yields Join true, so exactly one of the two is set.
            m_bridgeConfig.LaunchConfig.Host = connectionData is HostViewModel;
            m_bridgeConfig.LaunchConfig.Join = !m_bridgeConfig.LaunchConfig.Host;
            m_bridgeConfig.NDIRoot.MachineName = (m_bridgeConfig.LaunchConfig.Join == true || m_bridgeConfig.LaunchConfig.Host == true) ? connectionData.BridgeName : Environment.MachineName + "-Bridge";
            // TCP, RUDP and Unicast are set to null on every start, so values saved by an earlier
            // run do not carry over.
            m_bridgeConfig.NDIRoot.TCP = null;
            m_bridgeConfig.NDIRoot.RUDP = null;
            m_bridgeConfig.NDIRoot.Unicast = null;
            m_bridgeConfig.NDIRoot.Groups.ReceiveRegex = null;
            // The bridge receives the groups the destination sends on, and SourceGroups gets the
            // same value two lines below.
            m_bridgeConfig.NDIRoot.Groups.Receive = m_destSettings.NDIRoot.Groups.Send;
            // LaunchConfig.BridgeName comes from the destination's machine name, not from
            // connectionData.BridgeName, which went to NDIRoot.MachineName above.
            m_bridgeConfig.LaunchConfig.BridgeName = m_destSettings.NDIRoot.MachineName;
            m_bridgeConfig.LaunchConfig.SourceGroups = m_bridgeConfig.NDIRoot.Groups.Receive;

            // Networks is created if absent so the discovery address can be assigned.
            if (m_bridgeConfig.NDIRoot.Networks == null)
            {
                m_bridgeConfig.NDIRoot.Networks = new Networks();
            }

            m_bridgeConfig.NDIRoot.Networks.DiscoveryServer = $"127.0.0.1:{m_discoveryService.Port}";

            // The launch command carries only this file's path, so the file must be written before
            // LaunchAsync.
            m_settingsService.Save<BridgeConfig>();
            // Quotes keep a path containing spaces as one argument.
            var command =
                $"\"{m_bridgeConfig.GetSettingsFilePath()}\"";
            await LaunchAsync(command);
        }
    }
}
