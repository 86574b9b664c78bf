/*
 * Holds the UI state of the local bridge panel and keeps it consistent through reactive bindings.
 * The constructor derives the UI flags and messages from IsRunning, IsShuttingDown and BridgeName.
 * Initialize then links the model to ProxyHXService and BridgeSettings: it maps quality to bitrate
 * and process state to IsRunning, and it makes StartCommand start or stop the process. Every
 * subscription is added to this object's disposables, and several bindings write the same message
 * properties, so the last value emitted wins.
 */
namespace Application.NDI.Bridge.UI.ViewModels
{
    #region Using Directives

    using System;
    using System.Reactive.Linq;
    using System.Web;

    using Application.NDI.Bridge.UI.Data;
    using Application.NDI.Bridge.UI.Services;
    using Application.NDI.Common;
    using Application.NDI.Common.Attributes;

    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;

    using global::NDI.Common;

    using ReactiveUI;
    using ReactiveUI.Fody.Helpers;

    #endregion Using Directives

    public class LocalViewModel : BridgeViewModel, IBridgeData, IDataDefinition
    {
        #region Properties

        [Reactive]
        public string BridgeName { get; set; }

        [Reactive]
        public string GroupNames { get; set; }

        /// <summary>
        /// Set to true first, but the IsRunning binding in the constructor overwrites it at once
        /// with the inverse of IsRunning.
        /// </summary>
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

        /// <summary>
        /// Always bound to the inverse of IsShuttingDown, so it can be used where a positive flag
        /// is needed.
        /// </summary>
        [Reactive]
        public bool IsNotShuttingDown { get; set; }

        /// <summary>
        /// True whenever BridgeName differs from DefaultMachineName.
        /// </summary>
        [Reactive]
        public bool EnabledBridgeNameClearButton { get; set; }

        /// <summary>
        /// Recomputed on each read; a machine named "PC1" gives "PC1-Bridge".
        /// </summary>
        private string DefaultMachineName => Environment.MachineName + "-Bridge";

        #endregion Properties

        #region Internal Properties

        /// <summary>
        /// The Handler attribute links this command to ClearBridgeNameHandler by name; this class
        /// never assigns the property itself.
        /// </summary>
        [Handler(nameof(ClearBridgeNameHandler))]
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ClearBridgeNameCommand { get; set; }

        [Handler(nameof(RefreshGroupsHandler))]
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RefreshGroupsCommand { get; set; }

        [Handler(nameof(StartHandler))]
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> StartCommand { get; set; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> HXEncoderSettingsCommand { get; set; }

        #endregion Internal Properties

        #region Constructors

        /// <summary>
        /// WhenAnyValue emits the current value on subscribe, so each binding below takes effect at
        /// once: EnableUIControls becomes true, StatusMessage becomes "Ready", BandwidthMessage
        /// becomes "Idle", and the null BridgeName is replaced by DefaultMachineName. The
        /// GroupNames subscription skips that first emission, so only a later clearing reloads the
        /// groups.
        /// </summary>
        public LocalViewModel()
        {
            // Default Values
            this.EnableUIControls = true;

            {
                // When GroupNames is cleared reload the groups from the settings
                this.WhenAnyValue(x => x.GroupNames).Skip(1).Where(x => string.IsNullOrWhiteSpace(x)).Subscribe(x => this.RefreshGroupsHandler()).AddToDisposables(this);

                // When enabled reload the groups from the settings
                this.WhenAnyValue(x => x.UseAccessManagerGroups).Where(x => x).Subscribe(x => this.RefreshGroupsHandler()).AddToDisposables(this);

                // Bind the "EnableUIControls" property the opposite of "IsRunning".
                this.WhenAnyValue(x => x.IsRunning).Select(x => !x).BindTo(this, x => x.EnableUIControls).AddToDisposables(this);

                //When "BridgeName" is empty then assign the machine name to the "BridgeName".
                this.WhenAnyValue(x => x.BridgeName).Where(x => string.IsNullOrEmpty(x)).Select(x => this.DefaultMachineName).BindTo(this, x => x.BridgeName).AddToDisposables(this);

                //When "BridgeName" differs from the default name then enable the Clear Button
                this.WhenAnyValue(x => x.BridgeName).Select(x => x != this.DefaultMachineName).BindTo(this, x => x.EnabledBridgeNameClearButton).AddToDisposables(this);

                //When NDI Bridge is not running change the status message to "Ready"
                this.WhenAnyValue(x => x.IsRunning).Where(x => !x).Select(x => "Ready").BindTo(this, x => x.StatusMessage).AddToDisposables(this);

                //When NDI Bridge is not running change the bandwidth message to "Idle"
                this.WhenAnyValue(x => x.IsRunning).Where(x => !x).Select(x => "Idle").BindTo(this, x => x.BandwidthMessage).AddToDisposables(this);

                //When NDI Bridge is shutting down change the status message to "NDI Bridge is shutting down..."
                this.WhenAnyValue(x => x.IsShuttingDown).Where(x => x).Select(x => "NDI Bridge is shutting down...").BindTo(this, x => x.StatusMessage).AddToDisposables(this);

                // Resolved from the static host during construction, so the host must already be
                // built; GetRequiredService throws if KeyValueService is not registered.
                var keyValueService = NDIApplication.Host.Services.GetRequiredService<KeyValueService>();

                // Mirrors every IsRunning change, including the initial false, into the shared
                // key-value store under "IsRunning".
                this.WhenAnyValue(x => x.IsRunning).Subscribe(x => keyValueService.SetValue("IsRunning", x)).AddToDisposables(this);
                this.WhenAnyValue(x => x.IsShuttingDown).Select(x => !x).BindTo(this, x => x.IsNotShuttingDown).AddToDisposables(this);
            }
        }

        #endregion Constructors

        #region Message Handlers

        /// <summary>
        /// Clearing the name fires the constructor binding that puts DefaultMachineName back, which
        /// in turn disables the clear button.
        /// </summary>
        public void ClearBridgeNameHandler()
        {
            this.BridgeName = string.Empty;
        }

        public virtual void AfterCopy()
        {
        }

        /// <summary>
        /// Copies the edited group names into the receive groups of SourceSettings before both
        /// settings types are saved; GetService returns null for an unregistered service, so both
        /// services must be registered.
        /// </summary>
        public void StartHandler()
        {
            var settingsService = NDIApplication.Host.Services.GetService<ApplicationSettingsService>();
            var sourceSettings = NDIApplication.Host.Services.GetService<SourceSettings>();
            sourceSettings.NDIRoot.Groups.Receive = this.GroupNames;
            settingsService.Save<SourceSettings>();
            settingsService.Save<DestinationSettings>();
        }

        /// <summary>
        /// Raises the change explicitly because the generated setter stays silent when the reloaded
        /// value equals the current one.
        /// </summary>
        public void RefreshGroupsHandler()
        {
            var settings = NDIApplication.Host.Services.GetService<NDISettings>();
            this.GroupNames = settings.NDIRoot.Groups.Receive;
            this.RaisePropertyChanged(nameof(this.GroupNames));
        }

        public override void Initialize(IServiceProvider serviceProvider, ILogger logger)
        {
            var proxyHX = serviceProvider.GetService<ProxyHXService>();
            // The binding below maps Quality to Bitrate rounded to two decimals; for example 75
            // gives 0.75 and 33 gives 0.33.
            var settings = serviceProvider.GetService<BridgeSettings>();

            // When the "Quality" property is modified from the "LocalModel" property then update the "Bitrate" property.
            settings.WhenAnyValue(x => x.LocalModel.Quality).Select(x => Math.Round((double)x / 100, 2)).BindTo(proxyHX, y => y.Bitrate).AddToDisposables(this);

            // When the process state changes update the "IsRunning" property.
            proxyHX.WhenAnyValue(x => x.ProcessState).Select(x => x == ProcessState.RUNNING).BindTo(this, x => x.IsRunning).AddToDisposables(this);

            // Start or Stop the NDI to HX conversion process.
            this.StartCommand.Subscribe(x =>
            {
                // The command toggles the process: it stops the process while it is running and
                // otherwise starts it with LocalModel. The start call is not awaited, so IsRunning
                // changes later, once ProcessState reports RUNNING.
                if (proxyHX.ProcessState == ProcessState.RUNNING)
                {
                    proxyHX.StopProxyHX();
                }
                else
                {
                    proxyHX.StartProxyHXAsync(settings.LocalModel);
                }
            }).AddToDisposables(this);

            var isRunningObserver = this.WhenAnyValue(x => x.IsRunning).Select(x => x);
            var shutDownRequestedObserver = proxyHX.WhenAnyValue(x => x.ShutdownRequested).Select(x => x);

            // IsShuttingDown is true only while the process is running and a shutdown has been
            // requested. CombineLatest waits for both sources, and both emit on subscribe.
            isRunningObserver.CombineLatest(shutDownRequestedObserver).Select(x => x.First && x.Second).BindTo(this, x => x.IsShuttingDown).AddToDisposables(this);

            // This binding and the constructor's "Idle" binding both write BandwidthMessage, so
            // the most recent emission decides the text.
            proxyHX.WhenAnyValue(x => x.TotalKbits).Select(x => x.ToBandwidthUnitFromKbits()).BindTo(this, x => x.BandwidthMessage).AddToDisposables(this);

            // Update status when NDI Bridge is running
            this.WhenAnyValue(x => x.IsRunning).Where(x => x).Select(x => "NDI Bridge is running.").BindTo(this, x => x.StatusMessage).AddToDisposables(this);
        }

        #endregion Message Handlers
    }
}
