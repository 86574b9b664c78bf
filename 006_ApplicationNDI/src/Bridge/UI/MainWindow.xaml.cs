/*
 * Wires the main window to its view model. The constructor builds the close command and subscribes
 * dialogs to the view model's command and error streams. The close command shuts down the
 * application only after asking the user and stopping every process host except the launcher. The
 * load handler then applies launch flags. The remaining handlers open the log window, block
 * commands while encryption keys are hidden, and restore an empty port field to its default.
 */
#region Using Directives

using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Input;

using Application.NDI.Bridge.Common.Data;
using Application.NDI.Bridge.Common.Services;
using Application.NDI.Bridge.Common.ViewModels;
using Application.NDI.Bridge.UI.Services;
using Application.NDI.Bridge.UI.ViewModels;
using Application.NDI.Bridge.UI.Views;

using Components.UI.Controls;
using Components.UI.WindowedControls;

using Framework.UI;

using global::Application.NDI.Common;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using ReactiveUI;

#endregion

namespace Application.NDI.Bridge.UI
{
    /// <summary>Interaction logic for MainWindow.xaml</summary>
    public partial class MainWindow
        : BaseWindow<MainWindowViewModel>
    {
        /// <summary>
        /// Tags every error logged from this window, so these entries can be told apart from other
        /// logging sources.
        /// </summary>
        private readonly EventId m_eventId;
        private readonly ILogger<MainWindow> m_logger;
        private readonly LaunchArgumentsService m_launchArguments;
        /// <summary>
        /// Holds the open log window, or null when none is open; LogButton_Click and the window's
        /// Closed handler keep this in step.
        /// </summary>
        private LoggingWindow m_loggingWindow;

        #region ctor

        /// <summary>
        /// InitializeComponent runs first so the XAML-defined elements exist before the
        /// subscriptions below attach handlers to this window.
        /// </summary>
        public MainWindow(ILogger<MainWindow> logger, LaunchArgumentsService launchArguments, BridgeSettings bridgeSettings, DiscoveryService discoveryService)
        {

            InitializeComponent();

            ShouldShutdownOnClose = true;

            m_logger = logger;
            // Event id 1 with the name "Bridge UI" is the id passed to LogError by the error
            // subscription below.
            m_eventId = new EventId(1, "Bridge UI");
            m_launchArguments = launchArguments;

            // close window command
            var closeCommand = ReactiveCommand.Create(
                () =>
                {
                    // Quitting is the default, so with no running process the window closes
                    // without asking.
                    var quit = true;
                    if (ViewModel.IsRunningAggregate)
                    {
                        var quitDialog = new OkCancelDialog("Quitting will terminate all Bridge processes and drop all connections.\n\nAre you sure you want to quit?", "Warning");
                        var dialogResult = DialogModel.OpenDialog(quitDialog, this).DialogResult;
                        // A null DialogResult (the dialog closed without OK or Cancel) counts as
                        // agreement, so only an explicit Cancel keeps the application open.
                        quit = dialogResult ?? true;
                    }

                    // The running state is read again here, so the wait-for-shutdown path is taken
                    // only if processes are still running after the dialog closes.
                    if (quit && ViewModel.IsRunningAggregate)
                    {
                        // subscribe to all of the host processes
                        var processStateObservables = ProcessHost._ProcessHosts.Where(x => x is not NDILauncherService)
                                                                               .Select(x => x.WhenAnyValue(y => y.ProcessState)
                                                                                             .Select(y => y is not ProcessState.RUNNING));

                        // get the discovery process
                        var discoveryProcess = discoveryService;
                        // The discovery process is killed outright instead of stopped, and it is
                        // not among the states watched below, so shutdown never waits on it.
                        discoveryProcess.Kill();

                        // upon all of the processes closing down
                        processStateObservables.CombineLatest()
                                                                 .Where(x => x.All(y => y))
                                                                 .Subscribe(
                                                                            x => Dispatcher.Invoke(
                                                                                                   () =>
                                                                                                   {

                                                                                                       // Runs once every tracked process has left RUNNING
                                                                                                       // (exited, or never started). WhenAnyValue gives each
                                                                                                       // host's current state at once, so CombineLatest
                                                                                                       // fires as soon as the last one is down.
                                                                                                       System.Windows.Application.Current.Shutdown();
                                                                                                   })).AddToDisposables(this);

                        // stop all of the processes except the launcher service
                        ProcessHost._ProcessHosts.Where(x => x is not NDILauncherService)
                                                 .Select(x => x.StopAsync()).ToArray();
                    }
                    else if (quit)
                    {
                        // get the discovery process
                        var discoveryProcess = discoveryService;
                        // When nothing is running, the same kill-and-stop steps happen, but
                        // shutdown follows at once without waiting for the stops to finish.
                        discoveryProcess.Kill();

                        // stop all of the processes except the launcher service
                        ProcessHost._ProcessHosts.Where(x => x is not NDILauncherService)
                                                 .Select(x => x.StopAsync()).ToArray();

                        // The StopAsync tasks started just above are not awaited before Shutdown,
                        // so shutdown can begin while hosts are still stopping.
                        System.Windows.Application.Current.Shutdown();
                    }
                });
            // Tying the command to the window's disposables lets it be disposed together with the
            // window.
            closeCommand.AddToDisposables(this);
            // Handing the command to the view model routes any close request it raises through the
            // confirm-and-stop logic above.
            ViewModel.CloseWindow = closeCommand;

            // open port forwarding website command
            ViewModel.HostViewModel.PortForwardBangCommand.Subscribe(
                                                                                      _ =>
                                                                                      {
                                                                                          // Shown each time the host view model fires this
                                                                                          // command; the dialog has only an acknowledge button
                                                                                          // and no cancel.
                                                                                          var openDialog = new DisplayWarningDialogWithURLNoCancelButton("Warning",
                                                                                                                                                         "NDI Bridge requires Port Forwarding to allow Clients to communicate with it. For more information, please see our Quick Guide to Port Forwarding.\n",
                                                                                                                                                         "https://docs.vendor.example/tools/bridge/configuring-port-forwarding/",
                                                                                                                                                         "Click here");
                                                                                          DialogModel.OpenDialog(openDialog, this);
                                                                                      }).AddToDisposables(this);

            // Each message pushed on ErrorCommand is written to the log with this window's event
            // id and also shown to the user in a dialog.
            ViewModel.ErrorCommand.Subscribe(
                                                        x =>
                                                        {
                                                            var openDialog = new DisplayWarningDialogNoCancel("Error", x);
                                                            m_logger.LogError(m_eventId, x);
                                                            DialogModel.OpenDialog(openDialog, this);
                                                        }).AddToDisposables(this);

            // open hxEncoder settings for Host command
            ViewModel.HostViewModel.HXEncoderSettingsCommand.Subscribe(
                                                  _ =>
                                                  {
                                                      // Binds the encoder-settings dialog to the host
                                                      // mode's settings model, so edits apply only to host
                                                      // mode.
                                                      OpenDialogAndBind<HXEncoderSettingsDialog, HXEncoderSettingsViewModel>(bridgeSettings.HostModel);
                                                  }).AddToDisposables(this);

            // open hxEncoder settings for Join command
            ViewModel.JoinViewModel.HXEncoderSettingsCommand.Subscribe(
                                                             _ =>
                                                             {
                                                                 // Same dialog type as for host mode, but bound to
                                                                 // the join mode's model, so each mode keeps separate
                                                                 // encoder settings.
                                                                 OpenDialogAndBind<HXEncoderSettingsDialog, HXEncoderSettingsViewModel>(bridgeSettings.JoinModel);
                                                             }).AddToDisposables(this);

            // open hxEncoder settings for Local command
            ViewModel.LocalViewModel.HXEncoderSettingsCommand.Subscribe(
                                                              _ =>
                                                              {
                                                                  // The local mode's model is bound here, completing
                                                                  // one settings instance for each of the three modes.
                                                                  OpenDialogAndBind<HXEncoderSettingsDialog, HXEncoderSettingsViewModel>(bridgeSettings.LocalModel);
                                                              }).AddToDisposables(this);

            // Loaded message

            Loaded += MainWindow_Loaded;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Launch flags are applied once the window has loaded (see MainWindowViewModel.ApplyLaunchArguments).
        /// </summary>
        private void MainWindow_Loaded(object sender,
                                       RoutedEventArgs e)
        {
            // hide the window when running without a GUI
            if (ViewModel.ApplyLaunchArguments(m_launchArguments)) Visibility = Visibility.Hidden;

            // minimize
            if (m_launchArguments.AutorunFlag) WindowState = WindowState.Minimized;
        }

        /// <summary>Shows the log window that the host builds, once; while it is open, a click brings it forward.</summary>
        private void LogButton_Click(object sender, RoutedEventArgs e)
        {
            // The window comes from the host's service container only when none is open; later
            // clicks reuse the existing instance.
            if (m_loggingWindow == null)
            {
                m_loggingWindow = NDIApplication.Host.Services.GetRequiredService<LoggingWindow>();
                // Clearing the field on close lets the next click create and show a new window
                // instead of activating a closed one.
                m_loggingWindow.Closed += (_, _) => m_loggingWindow = null;
                m_loggingWindow.Show();
            }
            // Runs on both paths: it brings a just-shown window forward, and it brings an existing
            // window in front of the main window.
            m_loggingWindow.Activate();
        }

        #region Commands

        /// <summary>
        /// Vetoes the bound commands on the host panel while its encryption key is hidden.
        /// </summary>
        private void CommandBinding_CanExecuteHost(object Sender,
                                                   CanExecuteRoutedEventArgs e)
        {
            // When the key is shown, the event is left unhandled, so other command bindings
            // further along the route decide whether the command can run.
            if (!ViewModel.HostViewModel.ShowEncryptionKey)
            {
                e.CanExecute = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Does the same check for the join panel, reading the join view model's own flag.
        /// </summary>
        private void CommandBinding_CanExecuteJoin(object Sender,
                                                   CanExecuteRoutedEventArgs e)
        {
            if (!ViewModel.JoinViewModel.ShowEncryptionKey)
            {
                e.CanExecute = false;
                e.Handled = true;
            }
        }

        #endregion

        /// <summary>
        /// Leaving the host port box empty restores "5990"; text of only spaces is not empty and is
        /// kept as typed.
        /// </summary>
        private void HostPortTextBox_LostFocus(object sender, RoutedEventArgs e) { if (string.IsNullOrEmpty(ViewModel.HostViewModel.PortString)) ViewModel.HostViewModel.PortString = "5990"; }
        /// <summary>
        /// The join port box follows the same rule with the same default port, so both modes fall
        /// back to one value.
        /// </summary>
        private void   JoinPortTextBox_LostFocus(object sender, RoutedEventArgs e) { if (string.IsNullOrEmpty(ViewModel.JoinViewModel.PortString)) ViewModel.JoinViewModel.PortString = "5990";}

        #endregion
    }
}
