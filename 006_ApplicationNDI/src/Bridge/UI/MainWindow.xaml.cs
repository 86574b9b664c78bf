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
        /// Event id 1 ("Bridge UI") tags every error this window logs.
        /// </summary>
        private readonly EventId m_eventId;
        private readonly ILogger<MainWindow> m_logger;
        private readonly LaunchArgumentsService m_launchArguments;

        #region ctor

        public MainWindow(ILogger<MainWindow> logger, LaunchArgumentsService launchArguments, BridgeSettings bridgeSettings, DiscoveryService discoveryService)
        {

            InitializeComponent();

            // Closing this window ends the application, not just the window.
            ShouldShutdownOnClose = true;

            m_logger = logger;
            m_eventId = new EventId(1, "Bridge UI");
            m_launchArguments = launchArguments;

            // close window command
            var closeCommand = ReactiveCommand.Create(
                () =>
                {
                    var quit = true;
                    if (ViewModel.IsRunningAggregate)
                    {
                        var quitDialog = new OkCancelDialog("Quitting will terminate all Bridge processes and drop all connections.\n\nAre you sure you want to quit?", "Warning");
                        var dialogResult = DialogModel.OpenDialog(quitDialog, this).DialogResult;
                        // A closed dialog with no result (null) counts as consent to quit, so only
                        // an explicit Cancel keeps the window open.
                        quit = dialogResult ?? true;
                    }

                    // With nothing running, shutdown is immediate below; otherwise it waits until
                    // every process host has settled. The subscription is made before StopAsync is
                    // called so that no state change caused by the stop calls is missed.
                    if (quit && ViewModel.IsRunningAggregate)
                    {
                        // subscribe to all of the host processes
                        var processStateObservables = ProcessHost._ProcessHosts.Select(x => x.WhenAnyValue(y => y.ProcessState)
                                                                                             .Select(y => y is ProcessState.Running
                                                                                                                       or ProcessState.Crashed
                                                                                                                       or ProcessState.Stopped));

                        // get the discovery process
                        var discoveryProcess = discoveryService;
                        // The discovery process is killed outright rather than stopped, and it is
                        // not among the states watched below.
                        discoveryProcess.Kill();

                        // upon all of the processes closing down
                        Extensions.AddToDisposables(processStateObservables.CombineLatest()
                                                                 .Where(x => x.All(y => y))
                                                                 .Subscribe(
                                                                            x => Dispatcher.Invoke(
                                                                                                   () =>
                                                                                                   {

                                                                                                       // Runs only once every tracked process reports
                                                                                                       // Running, Crashed or Stopped. CombineLatest waits
                                                                                                       // for a first value from each source, so an empty or
                                                                                                       // never-emitting host keeps shutdown from firing
                                                                                                       // here.
                                                                                                       System.Windows.Application.Current.Shutdown();
                                                                                                   })), this);

                        // stop all of the processes except the launcher service
                        ProcessHost._ProcessHosts.Where(x => x is not NDILauncherService)
                                                 .Select(x => x.StopAsync()).ToArray();
                    }
                    else if (quit)
                    {
                        // get the discovery process
                        var discoveryProcess = discoveryService;
                        discoveryProcess.Kill();

                        // stop all of the processes except the launcher service
                        ProcessHost._ProcessHosts.Where(x => x is not NDILauncherService)
                                                 .Select(x => x.StopAsync()).ToArray();

                        // StopAsync tasks are started but not awaited, so shutdown can begin while
                        // those stops are still in progress.
                        System.Windows.Application.Current.Shutdown();
                    }
                });
            Extensions.AddToDisposables(closeCommand, this);
            // The view model exposes the close logic as a command so the close request runs the
            // confirmation and process shutdown rather than closing directly.
            ViewModel.CloseWindow = closeCommand;

            // open port forwarding website command
            Extensions.AddToDisposables(ViewModel.HostViewModel.PortForwardBangCommand.Subscribe(
                                                                                      _ =>
                                                                                      {
                                                                                          var openDialog = new DisplayWarningDialogWithURLNoCancelButton("Warning",
                                                                                                                                                         "NDI Bridge requires Port Forwarding to allow Clients to communicate with it. For more information, please see our Quick Guide to Port Forwarding.\n",
                                                                                                                                                         "https://docs.vendor.example/tools/bridge/configuring-port-forwarding/",
                                                                                                                                                         "Click here");
                                                                                          DialogModel.OpenDialog(openDialog, this);
                                                                                      }), this);

            Extensions.AddToDisposables(ViewModel.ErrorCommand.Subscribe(
                                                        x =>
                                                        {
                                                            // The error text is both logged and shown to the
                                                            // user, so the same string goes to the log and to
                                                            // the dialog.
                                                            var openDialog = new DisplayWarningDialogNoCancel("Error", x);
                                                            m_logger.LogError(m_eventId, x);
                                                            DialogModel.OpenDialog(openDialog, this);
                                                        }), this);

            // open hxEncoder settings for Host command
            Extensions.AddToDisposables(ViewModel.HostViewModel.HXEncoderSettingsCommand.Subscribe(
                                                  _ =>
                                                  {
                                                      // Each mode binds the encoder dialog to its own
                                                      // settings model, so Host, Join and Local keep
                                                      // separate encoder options.
                                                      OpenDialogAndBind<HXEncoderSettingsDialog, HXEncoderSettingsViewModel>(bridgeSettings.HostModel);
                                                  }), this);

            // open hxEncoder settings for Join command
            Extensions.AddToDisposables(ViewModel.JoinViewModel.HXEncoderSettingsCommand.Subscribe(
                                                             _ =>
                                                             {
                                                                 OpenDialogAndBind<HXEncoderSettingsDialog, HXEncoderSettingsViewModel>(bridgeSettings.JoinModel);
                                                             }), this);

            // open hxEncoder settings for Local command
            Extensions.AddToDisposables(ViewModel.LocalViewModel.HXEncoderSettingsCommand.Subscribe(
                                                              _ =>
                                                              {
                                                                  OpenDialogAndBind<HXEncoderSettingsDialog, HXEncoderSettingsViewModel>(bridgeSettings.LocalModel);
                                                              }), this);

            // Loaded message

            Loaded += MainWindow_Loaded;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Launch flags are applied once the window has loaded. If more than one mode flag is set,
        /// Host wins over Join, and Join wins over Local.
        /// </summary>
        private void MainWindow_Loaded(object sender,
                                       RoutedEventArgs e)
        {
            // select the tab requested by the launch arguments (0: Host, 1: Join, 2: Local mode)
            if (m_launchArguments.HostFlag)
            {
                ViewModel.SelectedTab = 0;
            } else if (m_launchArguments.JoinFlag)
            {
                ViewModel.SelectedTab = 1;
            } else if (m_launchArguments.LocalFlag)
            {
                ViewModel.SelectedTab = 2;
            }

            // With no mode flag, the tab already selected in the view model decides which start
            // command autorun uses.
            ICommand? _StartCommand;
            bool canExecute;
            switch (ViewModel.SelectedTab)
            {
                // host
                case 0:
                    _StartCommand = ViewModel.HostViewModel.StartCommand;
                    canExecute = ViewModel.HostViewModel.CanExecuteStartCommand;
                    break;

                // join
                case 1:
                    _StartCommand = ViewModel.JoinViewModel.StartCommand;
                    canExecute = ViewModel.JoinViewModel.CanExecuteStartCommand;
                    break;

                // local mode
                default:
                    _StartCommand = ViewModel.LocalViewModel.StartCommand;
                    canExecute = true;
                    break;
            }

            // determine whether or not we should actually start running
            if (m_launchArguments.AutorunFlag || m_launchArguments.HostFlag || m_launchArguments.JoinFlag || m_launchArguments.LocalFlag)
            {
                // start running when we are supposed to
                if (canExecute && _StartCommand != null) _StartCommand.Execute(null);

                // hide the window when running without a GUI
                if (canExecute && m_launchArguments.NoGuiFlag) Visibility = Visibility.Hidden;

                // minimize
                if (m_launchArguments.AutorunFlag) WindowState = WindowState.Minimized;
            }
        }

        #region Commands

        /// <summary>
        /// While the key is masked, copy and cut are refused so the hidden key cannot be taken
        /// through the clipboard. When the key is shown, the event is left unhandled so the text
        /// box's default handling applies.
        /// </summary>
        private void CommandBinding_CanExecuteHost(object Sender,
                                                   CanExecuteRoutedEventArgs e)
        {
            if (!ViewModel.HostViewModel.ShowEncryptionKey)
            {
                e.CanExecute = false;
                e.Handled = true;
            }
        }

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
        /// Leaving the port box empty restores 5990, so the port never stays blank after the box
        /// loses focus. Any other text, valid or not, is left as typed.
        /// </summary>
        private void HostPortTextBox_LostFocus(object sender, RoutedEventArgs e) { if (string.IsNullOrEmpty(ViewModel.HostViewModel.PortString)) ViewModel.HostViewModel.PortString = "5990"; }
        private void   JoinPortTextBox_LostFocus(object sender, RoutedEventArgs e) { if (string.IsNullOrEmpty(ViewModel.JoinViewModel.PortString)) ViewModel.JoinViewModel.PortString = "5990";}

        #endregion
    }
}
