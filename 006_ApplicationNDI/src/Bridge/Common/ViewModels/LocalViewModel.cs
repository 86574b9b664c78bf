/*
 * Backs the local bridge panel: the constructor builds reactive pipelines that derive the status
 * text, the bridge name and which controls are enabled from IsRunning, IsShuttingDown and the name
 * and group fields. Initialize then ties the view model to ProxyHXService and BridgeSettings. It
 * passes the quality setting to the process bitrate, reflects the process state in IsRunning and
 * makes StartCommand toggle the process. StartCommand must already be assigned when Initialize
 * runs, because it is subscribed there.
 */
using Application.NDI.Bridge.Common.Data;
using Application.NDI.Bridge.Common.Services;
using Application.NDI.Common;
using Application.NDI.Common.Attributes;
using Application.NDI.Common.Services;
using Application.NDI.Common.Threads;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using ReactiveUI;
using ReactiveUI.Fody.Helpers;

using System;
using System.Reactive;
using System.Reactive.Linq;

namespace Application.NDI.Bridge.Common.ViewModels
{
    public class LocalViewModel : BridgeViewModel, IBridgeData, IDataDefinition
    {
        [Reactive]
        public string BridgeName { get; set; }
        [Reactive]
        public string GroupNames { get; set; }
        [Reactive]
        public bool EnableUIControls { get; set; }
        [Reactive]
        public bool UseAccessManagerGroups { get; set; }

        [Reactive]
        public bool IsRunning { get; set; }
        [Reactive]
        public string StatusMessage { get; set; }
        [Reactive]
        public string BandwidthMessage { get; set; }
        [Reactive]
        public bool IsShuttingDown { get; set; }
        [Reactive]
        public bool IsNotShuttingDown { get; set; }
        [Reactive]
        public bool EnabledBridgeNameClearButton { get; set; }

        private string DefaultMachineName => Environment.MachineName + "-Bridge";

        [Handler("ClearBridgeNameHandler")]
        public ReactiveCommand<Unit, Unit> ClearBridgeNameCommand { get; set; }
        [Handler("RefreshGroupsHandler")]
        public ReactiveCommand<Unit, Unit> RefreshGroupsCommand { get; set; }
        [Handler("StartHandler")]
        public ReactiveCommand<Unit, Unit> StartCommand { get; set; }

        public ReactiveCommand<Unit, Unit> HXEncoderSettingsCommand { get; set; }



        public LocalViewModel()
        {
            EnableUIControls = true;

            // Skip(1) drops the value WhenAnyValue emits on subscription. After that, whenever the
            // groups text becomes blank or whitespace, it is reloaded from the NDI settings.
            this.WhenAnyValue(p => p.GroupNames).Skip(1).Where(x => string.IsNullOrWhiteSpace(x)).Subscribe(x => { RefreshGroupsHandler(); }).AddToDisposables(this);
            // Runs on every switch to true, including the first value if it already starts true.
            this.WhenAnyValue(p => p.UseAccessManagerGroups).Where(x => x).Subscribe(x => { RefreshGroupsHandler(); }).AddToDisposables(this);

            // IsRunning starts false, so this keeps the true set above until the process starts.
            this.WhenAnyValue(p => p.IsRunning).Select(x => !x).BindTo(this, vm => vm.EnableUIControls).AddToDisposables(this);
            // A null or empty name is replaced by the default, so the name starts as the default
            // and clearing it restores the default. For example, machine STUDIO1 gives
            // "STUDIO1-Bridge".
            this.WhenAnyValue(p => p.BridgeName).Where(x => string.IsNullOrEmpty(x)).Select(x => DefaultMachineName).BindTo(this, vm => vm.BridgeName).AddToDisposables(this);
            // The clear button is enabled only when the name differs from the default, because
            // clearing a default name would change nothing.
            this.WhenAnyValue(p => p.BridgeName).Select(x => x != DefaultMachineName).BindTo(this, vm => vm.EnabledBridgeNameClearButton).AddToDisposables(this);

            this.WhenAnyValue(p => p.IsRunning).Where(x => !x).Select(x => "Ready").BindTo(this, vm => vm.StatusMessage).AddToDisposables(this);
            this.WhenAnyValue(p => p.IsRunning).Where(x => !x).Select(x => "Idle").BindTo(this, vm => vm.BandwidthMessage).AddToDisposables(this);

            // Placed after the idle message so that, during shutdown, this text replaces "Ready".
            this.WhenAnyValue(p => p.IsShuttingDown).Where(x => x).Select(x => "NDI Bridge is shutting down...").BindTo(this, vm => vm.StatusMessage).AddToDisposables(this);

            KeyValueService keyValueService = NDIApplication.Host.Services.GetRequiredService<KeyValueService>();
            // Publishes every IsRunning value, including the first false, under the "IsRunning"
            // key.
            this.WhenAnyValue(p => p.IsRunning).Subscribe(x => keyValueService.SetValue<bool>("IsRunning", x)).AddToDisposables(this);

            this.WhenAnyValue(p => p.IsShuttingDown).Select(x=> !x).BindTo(this, vm => vm.IsNotShuttingDown).AddToDisposables(this);
        }

        
        public void ClearBridgeNameHandler()
        {
            BridgeName = string.Empty;
        }

        public virtual void AfterCopy()
        {
        }

        /// <summary>
        /// Copies the edited groups into the source settings' receive groups, then saves the source
        /// and destination settings.
        /// </summary>
        public void StartHandler()
        {
            ApplicationSettingsService applicationSettingsService = NDIApplication.Host.Services.GetService<ApplicationSettingsService>();

            SourceSettings sourceSettings = NDIApplication.Host.Services.GetService<SourceSettings>();

            sourceSettings.NDIRoot.Groups.Receive = this.GroupNames;
            applicationSettingsService.Save<SourceSettings>();

            applicationSettingsService.Save<DestinationSettings>();
        }

        public void RefreshGroupsHandler()
        {
            global::NDI.Common.NDISettings ndiMasterSettings = NDIApplication.Host.Services.GetService<global::NDI.Common.NDISettings>();

            // The explicit notification below makes subscribers hear about the refresh even when
            // the value did not change.
            this.GroupNames = ndiMasterSettings.NDIRoot.Groups.Receive;

            this.RaisePropertyChanged(nameof(GroupNames));
        }

        public override void Initialize(IServiceProvider serviceProvider, ILogger logger)
        {
            ProxyHXService proxyHX = serviceProvider.GetService<ProxyHXService>();
            BridgeSettings settings = serviceProvider.GetService<BridgeSettings>();

            // Quality is scaled by one hundredth and rounded to two places. For example, 250
            // becomes 2.5 and 1234 becomes 12.34.
            settings.WhenAnyValue(p => p.LocalModel.Quality).Select(x => Math.Round((double)x/100d,2)).BindTo(proxyHX, vm => vm.Bitrate).AddToDisposables(this);

            proxyHX.WhenAnyValue(p => p.ProcessState).Select(x => x == ProcessState.RUNNING).BindTo(this, vm => vm.IsRunning).AddToDisposables(this);

            // The command acts as a toggle: it stops the process while it is RUNNING and otherwise
            // starts it with the local model. The UI learns the outcome through the ProcessState
            // binding above, not from this call.
            StartCommand.Subscribe(x =>
            {
                if (proxyHX.ProcessState == ProcessState.RUNNING)
                {
                    proxyHX.StopProxyHX();
                }
                else
                {
                    proxyHX.StartProxyHXAsync(settings.LocalModel);
                }
            }).AddToDisposables(this);


            var isShuttingDownTimer = this.WhenAnyValue(p => p.IsRunning).Select(x => x);
            var isShutDownStop = proxyHX.WhenAnyValue(p => p.ShutdownRequested).Select(x => x);
            // IsShuttingDown is true only while the process is running and a shutdown has been
            // requested. CombineLatest produces nothing until both sources have emitted.
            isShuttingDownTimer.CombineLatest(isShutDownStop).Select(x => x.First && x.Second).BindTo(this, vm => vm.IsShuttingDown).AddToDisposables(this);

            // Each TotalKbits change replaces the bandwidth text with the formatted figure,
            // including any "Idle" text set while stopped.
            proxyHX.WhenAnyValue(p => p.TotalKbits).Select(x => Extensions.ToBandwidthUnitFromKbits(x)).BindTo(this, vm => vm.BandwidthMessage).AddToDisposables(this);

            this.WhenAnyValue(p => p.IsRunning).Where(x => x).Select(x => "NDI Bridge is running.").BindTo(this, vm => vm.StatusMessage).AddToDisposables(this);
        }
    }
}
