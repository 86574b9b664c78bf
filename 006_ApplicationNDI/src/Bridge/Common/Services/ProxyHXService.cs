/*
 * Runs an external ProxyHX executable as a hosted process and exposes its reported state as
 * reactive properties. StartProxyHXAsync rewrites the shared source and destination settings from
 * a BridgeModel, saves both, and launches the executable with the paths of the two saved config
 * files. While it runs, its output is mapped onto the channel, bitrate and limit properties
 * through their binding attributes, and process state, errors and output are logged. A pipeline
 * built in the constructor derives GPULimitsReached from those properties until Dispose releases
 * it.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Application.NDI.Bridge.Common.Data;
using Application.NDI.Bridge.Common.Models;
using Application.NDI.Bridge.UI.ValueExtractors;
using Application.NDI.Common;
using Application.NDI.Common.Attributes;
using Application.NDI.Common.Converters;
using Application.NDI.Common.Extensions;
using Application.NDI.Common.Serialization.NDI;
using Application.NDI.Common.Services;
using Application.NDI.Common.Utilities;
using Application.NDI.Common.ValueConverters;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Application.NDI.Bridge.Common.Services
{
    public class ProxyHXService : ProcessHost, ITransientService
    {
        #region Fields

        /// <summary>
        /// One event id, numbered 1 and named after the process, shared by every log call this
        /// class makes.
        /// </summary>
        private readonly EventId m_eventId;
        /// <summary>
        /// Kept in a field rather than added to the disposables so that Dispose can release it
        /// explicitly before the base class.
        /// </summary>
        private readonly IDisposable? m_limitHandle;
        /// <summary>
        /// Both settings objects are changed in place by StartProxyHXAsync and then saved, so other
        /// holders of the same instances see the changes.
        /// </summary>
        private readonly SourceSettings m_srcSettings;
        private readonly DestinationSettings m_destSettings;
        private readonly DiscoveryService m_discoveryService;
        private readonly ApplicationSettingsService m_settingsService;

        #endregion
  
        #region Properties

        [Reactive, InputBinding("bitrate")] public double Bitrate { get; set; }
        [Reactive] public bool GPULimitsReached { get; set; }
        [Reactive] public uint GPULimitCount { get; set; }
                
        /// <summary>
        /// The VidH, VidL and Aud keys each feed two properties: a channel extractor gives the
        /// channel count, and a kbit extractor (below) gives the bitrate from the same entry.
        /// </summary>
        [Reactive, OutputBinding("VidH", typeof(ProxyHXChannelValueExtractor), typeof(StringToUintValueConverter))] public uint NumOfVidHChannels { get; set; }
        [Reactive, OutputBinding("VidL", typeof(ProxyHXChannelValueExtractor), typeof(StringToUintValueConverter))] public uint NumOfVidLChannels { get; set; }
        [Reactive, OutputBinding("Aud", typeof(ProxyHXChannelValueExtractor), typeof(StringToUintValueConverter))] public uint NumOfAudioChannels { get; set; }
        
        [Reactive, OutputBinding("VidH", typeof(ProxyHXKbitValueExtractor), typeof(StringToUintValueConverter))] public uint VidHKbits { get; set; }
        [Reactive, OutputBinding("VidL", typeof(ProxyHXKbitValueExtractor), typeof(StringToUintValueConverter))] public uint VidLKbits { get; set; }
        [Reactive, OutputBinding("Aud", typeof(ProxyHXKbitValueExtractor), typeof(StringToUintValueConverter))] public uint AudioKbits { get; set; }
        [Reactive, OutputBinding("Total", typeof(ProxyHXKbitValueExtractor), typeof(StringToUintValueConverter))] public uint TotalKbits { get; set; }
        /// <summary>
        /// The encoder and decoder entries are turned into booleans, and those booleans drive the
        /// GPULimitsReached pipeline in the constructor.
        /// </summary>
        [Reactive, OutputBinding("encoder", typeof(ProxyHXEncodingLimitExtractor), typeof(ResultToBooleanConverter))] public bool EncodingLimitReached { get; set; }
        [Reactive, OutputBinding("decoder", typeof(ProxyHXDecodingLimitExtractor), typeof(ResultToBooleanConverter))] public bool DecodingLimitReached { get; set; }

        #endregion

        #region Constructors

        public ProxyHXService(SourceSettings srcSettings,
            DestinationSettings destSettings,
            DiscoveryService discoveryService,
            ApplicationSettingsService settingsService,
            ILogger<ProxyHXService> logger)
            : base("Application.Network.ProxyHX.x64.exe", logger)
        {
            m_srcSettings = srcSettings;
            m_destSettings = destSettings;
            m_discoveryService = discoveryService;
            m_settingsService = settingsService;
            m_eventId = new EventId(1, ProcessName);

            // Process state, errors and output are logged under the same event id, and each
            // subscription is registered with AddToDisposables so it ends with this object.
            this.WhenAnyValue(x => x.ProcessState)
                .Subscribe(x => logger.Log(LogLevel.Information, m_eventId, $"[{ProcessName}] {x}"))
                .AddToDisposables(this);
            Errors
                .Subscribe(x => logger.Log(LogLevel.Error, m_eventId, $"[{ProcessName}] {x}"))
                .AddToDisposables(this);
            Output
                .Subscribe(x => logger.Log(LogLevel.Information, m_eventId, $"[{ProcessName}] {x}"))
                .AddToDisposables(this);

            // GPULimitsReached is set only when an encoder or decoder limit has been reported and
            // more than 3 video channels (VidH plus VidL) are active.
            m_limitHandle = this.WhenAnyValue(x => x.EncodingLimitReached, x => x.DecodingLimitReached)
                .Select(x => x.Item1 || x.Item2)
                .CombineLatest(this.WhenAnyValue(x => x.NumOfVidHChannels, x => x.NumOfVidLChannels).Select(x => x.Item1 + x.Item2))
                .Select(x => x.First && x.Second > 3)
                .BindTo(this, x => x.GPULimitsReached);
        }

        #endregion

        #region Methods

        public async Task StopProxyHX()
        {
            // Awaited, so the limit flags below are reset only once the process has exited and no
            // later output can set them again.
            await StopAsync();
            
            // Clearing the flags makes the constructor pipeline recompute GPULimitsReached as
            // false, whatever the channel counts are.
            EncodingLimitReached = false;
            DecodingLimitReached = false;
        }

        public async Task StartProxyHXAsync(BridgeModel connectionData)
        {
            // The connection data is copied into ProxyHXRoot first; the branches below then
            // overwrite MaxMachineCount and MachineFilter.
            connectionData.CopyTo(m_destSettings.ProxyHXRoot);

            // This is an exact type check, so any subclass of BridgeModel takes the else branch.
            if (connectionData.GetType() == typeof(BridgeModel))
            {
                // A plain bridge sends to the Public group under its own bridge name. Its
                // transport and network sections are nulled rather than configured, and machine
                // filtering is turned on.
                m_destSettings.NDIRoot.Groups!.Send = "Public";
                m_destSettings.NDIRoot.MachineName = connectionData.BridgeName;
                m_destSettings.NDIRoot.TCP = null!;
                m_destSettings.NDIRoot.RUDP = null!;
                m_destSettings.NDIRoot.Unicast = null!;
                m_destSettings.NDIRoot.Networks = null!;
                m_destSettings.ProxyHXRoot.MaxMachineCount = 0;
                m_destSettings.ProxyHXRoot.MachineFilter = true;
            }
            else
            {
                // Other models send on a fresh random group under a random name. For example, the
                // 36-character GUID loses its four dashes, which gives "PROXYHX-" followed by 32
                // uppercase hex characters.
                m_destSettings.NDIRoot.Groups!.Send = Guid.NewGuid().ToString();
                m_destSettings.NDIRoot.MachineName = "PROXYHX-" + Guid.NewGuid().ToString().Replace("-", string.Empty).ToUpperInvariant();
                m_destSettings.NDIRoot.Networks ??= new();
                // Discovery goes through the local discovery service on its current port.
                m_destSettings.NDIRoot.Networks!.DiscoveryServer = $"127.0.0.1:{m_discoveryService.Port}";

                // Each ??= creates the section if it was nulled by an earlier plain-bridge start,
                // so setting Send.Enable cannot hit a null section.
                m_destSettings.NDIRoot.TCP ??= new();
                m_destSettings.NDIRoot.TCP!.Send.Enable = false;

                m_destSettings.NDIRoot.RUDP ??= new();
                m_destSettings.NDIRoot.RUDP!.Send.Enable = false;

                m_destSettings.NDIRoot.Unicast ??= new();
                m_destSettings.NDIRoot.Unicast!.Send.Enable = false;

                m_destSettings.ProxyHXRoot.MaxMachineCount = 0;
                m_destSettings.ProxyHXRoot.MachineFilter = false;
            }
            
            // Cleared in both branches.
            m_destSettings.NDIRoot.Groups!.ReceiveRegex = null!;

            // The source side keeps no transport or network sections and receives only the groups
            // named in the connection data.
            m_srcSettings.NDIRoot.TCP = null!;
            m_srcSettings.NDIRoot.RUDP = null!;
            m_srcSettings.NDIRoot.Unicast = null!;
            m_srcSettings.NDIRoot.Networks = null!;
            m_srcSettings.NDIRoot.Groups!.Receive = connectionData.GroupNames;

            // Both files are saved before launch, because the process is given their paths and
            // reads the current settings from disk.
            m_settingsService.Save<SourceSettings>();
            m_settingsService.Save<DestinationSettings>();
            
            // Each argument carries a trailing space, and the config paths are quoted so that
            // paths containing spaces stay whole.
            var args = new[]
            {
                "-ntk ",
                $"-src_config \"{m_srcSettings.GetSettingsFilePath()}\" ",
                $"-dst_config \"{m_destSettings.GetSettingsFilePath()}\" ",
            };

            await LaunchAsync(args);
        }

        public override void Dispose()
        {
            m_limitHandle?.Dispose();
            base.Dispose();
        }
        
        #endregion
    }
}
