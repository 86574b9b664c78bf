/*
 * Runs an external proxy process that is configured through two settings files. StartProxyHXAsync
 * copies the connection data into the destination settings. It then picks one of two group and
 * network setups based on the exact runtime type of the model, clears the source networking, saves
 * both files and launches the process with their paths. Output bindings fill the channel counts,
 * kbit rates and encoder/decoder limit flags. The constructor combines these into
 * GPULimitsReached. StopProxyHX clears the limit flags once the process has stopped.
 */
using Application.NDI.Bridge.UI.Data;
using Application.NDI.Bridge.UI.Models;
using Application.NDI.Bridge.UI.ValueExtractors;
using Application.NDI.Common;
using Application.NDI.Common.Serialization.NDI;
using Application.NDI.Common.ValueConverters;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Application.NDI.Common.Attributes;
using Application.NDI.Bridge.UI.Converters;

namespace Application.NDI.Bridge.UI.Services
{
    public class ProxyHXService : ProcessHost, ITransientService
    {
        readonly SourceSettings m_srcSettings;
        readonly DestinationSettings m_destSettings;
        /// <summary>
        /// Used only for its Port, which becomes the loopback discovery server address in the
        /// non-public branch of StartProxyHXAsync.
        /// </summary>
        readonly DiscoveryService m_discoveryService;
        readonly ApplicationSettingsService m_settingsService;

        [Reactive]
        [InputBinding("bitrate")]
        public double Bitrate { get; set; }

        /// <summary>
        /// Not read from output; the constructor computes it from the limit flags and channel
        /// counts.
        /// </summary>
        [Reactive]
        public bool GPULimitsReached { get; set; }

        /// <summary>
        /// The channel-count and kbit properties share keys such as "VidH" and differ only in
        /// extractor type, which decides which part of the matching output each one reads.
        /// </summary>
        [Reactive]
        [OutputBinding("VidH", typeof(ProxyHXChannelValueExtractor), typeof(StringToUintValueConverter))]
        public uint NumOfVidHChannels { get; set; }

        [Reactive]
        [OutputBinding("VidL", typeof(ProxyHXChannelValueExtractor), typeof(StringToUintValueConverter))]
        public uint NumOfVidLChannels { get; set; }

        [Reactive]
        [OutputBinding("Aud", typeof(ProxyHXChannelValueExtractor), typeof(StringToUintValueConverter))]
        public uint NumOfAudioChannels { get; set; }

        [Reactive]
        [OutputBinding("VidH", typeof(ProxyHXKbitValueExtractor), typeof(StringToUintValueConverter))]
        public uint VidHKbits { get; set; }

        [Reactive]
        [OutputBinding("VidL", typeof(ProxyHXKbitValueExtractor), typeof(StringToUintValueConverter))]
        public uint VidLKbits { get; set; }

        [Reactive]
        [OutputBinding("Aud", typeof(ProxyHXKbitValueExtractor), typeof(StringToUintValueConverter))]
        public uint AudioKbits { get; set; }

        [Reactive]
        [OutputBinding("Total", typeof(ProxyHXKbitValueExtractor), typeof(StringToUintValueConverter))]
        public uint TotalKbits { get; set; }

        [Reactive]
        [OutputBinding("encoder", typeof(ProxyHXEncodingLimitExtractor), typeof(ResultToBooleanConverter))]
        public bool EncodingLimitReached { get; set; }

        [Reactive]
        [OutputBinding("decoder", typeof(ProxyHXDecodingLimitExtractor), typeof(ResultToBooleanConverter))]
        public bool DecodingLimitReached { get; set; }

        public ProxyHXService(SourceSettings srcSettings,
            DestinationSettings destSettings,
            DiscoveryService discoveryService,
            ApplicationSettingsService settingsService,
            ILogger<ProxyHXService> logger)
            : base("Application.Network.ProxyHX.x64.exe")
        {
            m_srcSettings = srcSettings;
            m_destSettings = destSettings;
            m_settingsService = settingsService;
            m_discoveryService = discoveryService;

            this.WhenAnyValue(x => x.ProcessState)
                .Subscribe(x => logger.LogInformation($"[{ProcessName}] {x}"))
                .AddToDisposables(this);
            Errors
                .Subscribe(x => logger.LogError($"[{ProcessName}] {x}"))
                .AddToDisposables(this);

            Output
                .Subscribe(x => logger.LogInformation($"[{ProcessName}] {x}"))
                .AddToDisposables(this);

            // Total video channels, high plus low.
            var combinedHD = this.WhenAnyValue(x => x.NumOfVidHChannels, y => y.NumOfVidLChannels)
                .Select(x => x.Item1 + x.Item2);
            // True only when an encoder or decoder limit is reported and more than three video
            // channels are active. For example, 2 VidH + 2 VidL with EncodingLimitReached gives 4
            // > 3, so it is true, while 2 + 1 gives false. WhenAnyValue emits current values on
            // subscription, so CombineLatest has both inputs and emits from construction on.
            var gpuErrors = this.WhenAnyValue(x => x.EncodingLimitReached, x => x.DecodingLimitReached)
                .Select(x => x.Item1 || x.Item2)
                .CombineLatest(combinedHD)
                .Select(x => x.Item1 && x.Item2 > 3);
            
            gpuErrors.BindTo(this, x => x.GPULimitsReached)
                .AddToDisposables(this);
        }

        /// <summary>
        /// StopAsync is awaited, so the limit flags are reset only once the process has exited.
        /// </summary>
        public async Task StopProxyHX()
        {
            await StopAsync();
            EncodingLimitReached = false;
            DecodingLimitReached = false;
        }

        public async Task StartProxyHXAsync(BridgeModel connectionData)
        {
            // Runs first, so the MaxMachineCount set in either branch below replaces whatever the
            // copy wrote.
            connectionData.CopyTo(m_destSettings.ProxyHXRoot);
            // An exact type match, so a subclass of BridgeModel takes the else branch.
            if (connectionData.GetType() == typeof(BridgeModel))
            {
                // Sends to the "Public" group under the bridge's name, with the TCP, RUDP, unicast
                // and network sections removed.
                m_destSettings.NDIRoot.Groups.Send = "Public";
                m_destSettings.NDIRoot.MachineName = connectionData.BridgeName;
                m_destSettings.NDIRoot.TCP = null;
                m_destSettings.NDIRoot.RUDP = null;
                m_destSettings.NDIRoot.Unicast = null;
                m_destSettings.NDIRoot.Networks = null;
                m_destSettings.ProxyHXRoot.MaxMachineCount = 1;
            }
            else
            {
                // Uses a new random group and a machine name of "PROXYHX-" plus the 32 upper-case
                // hex digits of another Guid, so each start gets fresh names.
                m_destSettings.NDIRoot.Groups.Send = Guid.NewGuid().ToString();
                m_destSettings.NDIRoot.MachineName = "PROXYHX-" + Guid.NewGuid().ToString()
                    .Replace("-", string.Empty)
                    .ToUpperInvariant();

                // Each section is created when missing, so the assignments that follow always have
                // an object to write to.
                if (m_destSettings.NDIRoot.Networks == null)
                {
                    m_destSettings.NDIRoot.Networks = new Networks();
                }
                // Points discovery at the local discovery service's port on loopback.
                m_destSettings.NDIRoot.Networks.DiscoveryServer = $"127.0.0.1:{m_discoveryService.Port}";

                if (m_destSettings.NDIRoot.TCP == null)
                {
                    m_destSettings.NDIRoot.TCP = new TCP();
                }
                m_destSettings.NDIRoot.TCP.Send.Enable = false;

                if (m_destSettings.NDIRoot.RUDP == null)
                {
                    m_destSettings.NDIRoot.RUDP = new RUDP();
                }
                m_destSettings.NDIRoot.RUDP.Send.Enable = false;

                if (m_destSettings.NDIRoot.Unicast == null)
                {
                    m_destSettings.NDIRoot.Unicast = new Unicast();
                }
                m_destSettings.NDIRoot.Unicast.Send.Enable = false;

                m_destSettings.ProxyHXRoot.MaxMachineCount = 0;
            }

            // Cleared in both branches.
            m_destSettings.NDIRoot.Groups.ReceiveRegex = null;
            
            // The source side loses its network overrides and receives only the groups named by
            // the connection data.
            m_srcSettings.NDIRoot.TCP = null;
            m_srcSettings.NDIRoot.RUDP = null;
            m_srcSettings.NDIRoot.Unicast = null;
            m_srcSettings.NDIRoot.Networks = null;
            m_srcSettings.NDIRoot.Groups.Receive = connectionData.GroupNames;

            // Both files are saved before launch because the process is given only their paths.
            m_settingsService.Save<SourceSettings>();
            m_settingsService.Save<DestinationSettings>();
            
            var arguments = new string[]
            {
                "-ntk ",
                "-src_config \"" + m_srcSettings.GetSettingsFilePath() + "\" ",
                "-dst_config \"" + m_destSettings.GetSettingsFilePath() + "\" "
            };

            await LaunchAsync(arguments);
        }
    }
}
