/*
 * Runs an external bridge executable and turns its text output into reactive state for the UI. The
 * constructor subscribes to the process's state, error and output streams, logging each and
 * matching output lines by substring to count accepted and closed connections, track the host link
 * and the join warmup, and stop the process when the host rejects the bridge name or the
 * encryption key. StartVPNAsync copies the connection data into the shared bridge config, fills in
 * groups, names and the local discovery server address, saves the config and launches the process
 * with the saved file's path. StopVPN stops the process and resets the connection state directly.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Application.NDI.Bridge.Common.Data;
using Application.NDI.Bridge.UI.ValueExtractors;
using Application.NDI.Common;
using Application.NDI.Common.Attributes;
using Application.NDI.Common.Services;
using Application.NDI.Common.ValueConverters;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;


namespace Application.NDI.Bridge.Common.Services
{
    /// <summary>
    /// Provides all the functionality to host or join Virtual Private Networks.
    /// </summary>
    public sealed class VPNService : ProcessHost, ITransientService
    {
        // REMARK : LOGGING ID
        private readonly EventId m_eventId;
        /// <summary>
        /// Shared config that StartVPNAsync fills and saves. The process is launched with its
        /// settings file path, and the name-rejection message reads its machine name.
        /// </summary>
        private readonly BridgeConfig m_bridgeConfig;
        /// <summary>
        /// Supplies the receive groups and the bridge name that are written into the config at
        /// start.
        /// </summary>
        private readonly DestinationSettings m_destSettings;
        private readonly DiscoveryService m_discoveryService;
        /// <summary>
        /// Used only to save the BridgeConfig before launch.
        /// </summary>
        private readonly ApplicationSettingsService m_settingsService;

        // REMARK : PROPERTIES
        [Reactive]
        public bool Connected { get; set; }

        /// <summary>
        /// Goes up on each "Accepted connection from" line and down on each "closed connection"
        /// line, but never below 0. StopVPN resets it to 0.
        /// </summary>
        [Reactive]
        public uint ActiveConnections { get; set; }

        /// <summary>
        /// True from a "Starting connection warmup" line until a "Finished connection warmup" line.
        /// </summary>
        [Reactive]
        public bool InJoinWarmupPeriod { get; set; }

        #region Bps Items

        /// <summary>
        /// Carries an input binding keyed "bufferdelay".
        /// </summary>
        [Reactive]
        [InputBinding("bufferdelay")]
        public uint BufferLength { get; set; }

        /// <summary>
        /// Each bps property names an output key together with VPNBpsValueExtrator and a
        /// string-to-uint converter. The stats properties below use VPNStatsValueExtrator instead.
        /// </summary>
        [Reactive]
        [OutputBinding("Send", typeof(VPNBpsValueExtrator), typeof(StringToUintValueConverter))]
        public uint SendBps { get; set; }

        [Reactive]
        [OutputBinding("Receive", typeof(VPNBpsValueExtrator), typeof(StringToUintValueConverter))]
        public uint ReceiveBps { get; set; }

        [Reactive]
        [OutputBinding("SendFail", typeof(VPNBpsValueExtrator), typeof(StringToUintValueConverter))]
        public uint SendFailBps { get; set; }

        #endregion

        #region Network Stats Items

        [Reactive]
        [OutputBinding("Rtt", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))]
        public uint Rtt { get; set; }

        [Reactive]
        [OutputBinding("MinRtt", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))]
        public uint MinRtt { get; set; }

        [Reactive]
        [OutputBinding("MaxRtt", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))]
        public uint MaxRtt { get; set; }

        [Reactive]
        [OutputBinding("SendLostPackets", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))]
        public uint SendLostPackets { get; set; }
        
        [Reactive]
        [OutputBinding("SendCongestionCount", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))]
        public uint SendCongestionCount { get; set; }
        
        [Reactive]
        [OutputBinding("SendCongestionWindow", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))]
        public uint SendCongestionWindow { get; set; }

        [Reactive]
        [OutputBinding("RecvDroppedPackets", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))]
        public uint RecvDroppedPackets { get; set; }

        [Reactive]
        [OutputBinding("RecvReorderedPackets", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))]
        public uint RecvReorderedPackets { get; set; }

        #endregion

        // REMARK : CONSTRUCTORS
        public VPNService(BridgeConfig config, DestinationSettings destSettings, ApplicationSettingsService settingsService, DiscoveryService discoveryService, ILogger<VPNService> logger)
            : base("Application.NDI.Bridge.x64.exe", logger, new[] { "-reportbps 500" })
        {
            m_bridgeConfig = config;
            m_destSettings = destSettings;
            m_settingsService = settingsService;
            m_discoveryService = discoveryService;
            // Every log entry written by the subscriptions below uses this one event id, named
            // after the process.
            m_eventId = new EventId(1, ProcessName);

            // REMARK : SETUP STATE TRAP
            this.WhenAnyValue(x => x.ProcessState)
                .Subscribe(x => logger.Log(LogLevel.Information, m_eventId, $"[{ProcessName}] {x}"))
                .AddToDisposables(this);

            // REMARK : ADDS REFERENCE FOR ERROR LOGGING
            Errors
                .Subscribe(x => logger.Log(LogLevel.Error, m_eventId, $"[{ProcessName}] {x}"))
                .AddToDisposables(this);

            // REMARK : ADDS REFERENCE FOR OUTPUT LOGGING
            Output
                .Subscribe(x => logger.Log(LogLevel.Information, m_eventId, $"[{ProcessName}] {x}"))
                .AddToDisposables(this);

            // REMARK : LOST/ADDED CONNECTIONS
            // A close line seen when the count is 0, e.g. after StopVPN reset it, leaves it at 0.
            Output
                .Where(x => !string.IsNullOrEmpty(x) && x.Contains("closed connection") && ActiveConnections > 0)
                .Subscribe(x => ActiveConnections--)
                .AddToDisposables(this);

            // The count only follows "Accepted" and "closed" lines.
            Output
                .Where(x => !string.IsNullOrEmpty(x) && x.Contains("Accepted connection from"))
                .Subscribe(x => ActiveConnections++)
                .AddToDisposables(this);

            // REMARK : CONNECTION/JOIN WARMUP CONNECTIONS
            Output
                .Where(x => !string.IsNullOrEmpty(x) && x.Contains("Connected to Host"))
                .Select(_ => true)
                .BindTo(this, x => x.Connected)
                .AddToDisposables(this);

            // Connected changes only through output lines and StopVPN: "Connected to Host" sets it
            // true, and this line sets it false.
            Output
                .Where(x => !string.IsNullOrEmpty(x) && x.Contains("Lost connection to Host"))
                .Select(_ => false)
                .BindTo(this, x => x.Connected)
                .AddToDisposables(this);

            Output
                .Where(x => !string.IsNullOrEmpty(x) && x.Contains("Starting connection warmup"))
                .Select(_ => true)
                .BindTo(this, x => x.InJoinWarmupPeriod)
                .AddToDisposables(this);

            Output
                .Where(x => !string.IsNullOrEmpty(x) && x.Contains("Finished connection warmup"))
                .Select(_ => false)
                .BindTo(this, x => x.InJoinWarmupPeriod)
                .AddToDisposables(this);


            // REMARK : TRIGGER-ON REJECTION EVENTS
            Output
                .Where(x => !string.IsNullOrEmpty(x) && x.Contains("Connection rejected: Bridge name is in use"))
                .Subscribe(x =>
                {
                    // Stops the process and resets Connected and the connection count before the
                    // error is reported.
                    StopVPN();
                    // Subscribing is what runs the command. The name shown is the one
                    // StartVPNAsync wrote from the connection data.
                    ErrorCommand.Execute($"The bridge name \"{m_bridgeConfig.NDIRoot.MachineName}\" is already in use.").Subscribe().Dispose();
                })
                .AddToDisposables(this);

            Output
                .Where(x => !string.IsNullOrEmpty(x) && x.Contains("Connection rejected: Encryption is invalid"))
                .Subscribe(x =>
                {
                    // Handled the same way as the name rejection: stop and reset first, then
                    // report.
                    StopVPN();
                    ErrorCommand.Execute("The encryption key was rejected by the host.").Subscribe().Dispose();
                })
                .AddToDisposables(this);
        }

        // REMARK : FUNCTIONS
        /// <summary>
        /// Stops either the hosted/joined VPN.
        /// </summary>
        public void StopVPN()
        {
            // StopAsync's task is not awaited, so Connected and the count are reset at once,
            // before the process has finished stopping.
            StopAsync();
            Connected = false;
            ActiveConnections = 0;
        }

        /// <summary>
        /// The order of steps matters here. The config is filled and saved before launch, because
        /// the process is given only the path of the saved settings file.
        /// </summary>
        public async Task StartVPNAsync(IConnectionData connectionData)
        {
            // REMARK : APPLY UI SETTINGS
            (connectionData).CopyTo((m_bridgeConfig.LaunchConfig ??= new BridgeLaunchConfig()));
            // Host is chosen by the runtime type of the data. Only a HostViewModel hosts; any
            // other IConnectionData joins.
            m_bridgeConfig.LaunchConfig.Host = connectionData is ViewModels.HostViewModel;
            m_bridgeConfig.LaunchConfig.Join = !m_bridgeConfig.LaunchConfig.Host;
            // After the two lines above, neither Host nor Join is null and exactly one of them is
            // true. The machine name therefore becomes connectionData.BridgeName, so
            // "Studio-Bridge" stays "Studio-Bridge".
            m_bridgeConfig.NDIRoot.MachineName = m_bridgeConfig.LaunchConfig.Join != null && m_bridgeConfig.LaunchConfig.Join.Value ||
                                                 m_bridgeConfig.LaunchConfig.Host != null && m_bridgeConfig.LaunchConfig.Host.Value
                ? connectionData.BridgeName
                : $"{Environment.MachineName}-Bridge";

            // REMARK : CLEAR ANY ISSUES
            m_bridgeConfig.NDIRoot.TCP = null;
            // These are set to null before the save below, so whatever the loaded config held for
            // them is not written to the file the process reads.
            m_bridgeConfig.NDIRoot.RUDP = null;
            m_bridgeConfig.NDIRoot.Unicast = null;
            m_bridgeConfig.NDIRoot.Groups.ReceiveRegex = null;
            
            // REMARK : APPLY CONNECTION TO VPN
            m_bridgeConfig.NDIRoot.Groups.Receive = m_destSettings.NDIRoot.Groups?.Send;
            // The launch bridge name comes from the destination settings' machine name. It is not
            // the connection data's BridgeName, which was used for NDIRoot above.
            m_bridgeConfig.LaunchConfig.BridgeName = m_destSettings.NDIRoot.MachineName;
            // This must follow the receive-group assignment. Both values are null when the
            // destination settings have no groups.
            m_bridgeConfig.LaunchConfig.SourceGroups = m_bridgeConfig.NDIRoot.Groups.Receive;

            // REMARK : MAKE SURE THE VPN USES THE DISCOVERY SERVER
            m_bridgeConfig.NDIRoot.Networks ??= new();
            m_bridgeConfig.NDIRoot.Networks.DiscoveryServer = $"127.0.0.1:{m_discoveryService.Port}";
            
            // The save must finish before launch, because the process reads its settings from this
            // file.
            m_settingsService.Save<BridgeConfig>();

            // REMARK : START VPN
            string[] args = { $"\"{m_bridgeConfig.GetSettingsFilePath()}\"" };
            // The path is quoted so that a path containing spaces reaches the process as one
            // argument.
            await LaunchAsync(args);
        }
    }
}
