/*
 * Wraps an external discovery server process as a singleton that is started through Init. The
 * constructor sends every process state change and output line to the logger as information, and
 * every error line as an error, each tagged with the process name. Port carries an OutputBinding
 * for output keyed "port:", so it can be filled from what the process prints.
 */
using Application.NDI.Common;
using Application.NDI.Common.Attributes;
using Application.NDI.Common.ValueConverters;
using Application.NDI.Bridge.UI.ValueExtractors;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Threading.Tasks;
using System;

namespace Application.NDI.Bridge.Common.Services
{
    public sealed class DiscoveryService : ProcessHost, IAutoInitSingletonService
    {
        Task m_processTask;

        [Reactive]
        [OutputBinding("port:", typeof(DiscoveryPortValueExtractor), typeof(StringToUintValueConverter))]
        public uint Port { get; private set; }

        public DiscoveryService(ILogger<DiscoveryService> logger)
            : base("NDI Discovery Service.exe", "-port 0")
        {
            // Each logging subscription is added to this service's disposables, so no handle needs
            // to be kept here.
            this.WhenAnyValue(x => x.ProcessState)
                .Subscribe(x => logger.LogInformation($"[{ProcessName}] {x}"))
                .AddToDisposables(this);

            Errors
                .Subscribe(x => logger.LogError($"[{ProcessName}] {x}"))
                .AddToDisposables(this);

            Output
                .Subscribe(x => logger.LogInformation($"[{ProcessName}] {x}"))
                .AddToDisposables(this);
        }

        public void Init()
        {
            // The launch task is stored, not awaited, so Init returns while the process is still
            // starting.
            m_processTask = LaunchAsync();
        }
    }
}
