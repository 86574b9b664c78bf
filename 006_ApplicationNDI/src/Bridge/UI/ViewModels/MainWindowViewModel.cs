using System;
using System.Reactive.Linq;
using System.Windows.Input;
using Application.NDI.Bridge.Common.Data;
using Application.NDI.Bridge.Common.ViewModels;
using Application.NDI.Bridge.UI.Services;
using Application.NDI.Common;
using Application.NDI.Common.Bindable;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Application.NDI.Bridge.UI.ViewModels
{
    /// <summary>
    /// The main window's three tabs (0: Host, 1: Join, 2: Local). Each tab starts from its model in BridgeSettings and
    /// writes its changes back into it, since the tunnel reads the tab and ProxyHX the model; the selected tab is kept
    /// in BridgeSettings too. The tabs' errors go on to this ErrorCommand, which the window shows. Help starts the launcher.
    /// </summary>
    public class MainWindowViewModel : BaseWindowViewModel
    {
        public HostViewModel HostViewModel { get; }

        public ConnectionViewModel JoinViewModel { get; }

        public LocalViewModel LocalViewModel { get; }

        [Reactive]
        public int SelectedTab { get; set; }

        /// <summary>True while any tab runs a helper program.</summary>
        [Reactive]
        public bool IsRunningAggregate { get; set; }

        public MainWindowViewModel(HostViewModel hostViewModel, ConnectionViewModel joinViewModel, LocalViewModel localViewModel, BridgeSettings settings, NDILauncherService launcher)
        {
            HostViewModel = hostViewModel;
            JoinViewModel = joinViewModel;
            LocalViewModel = localViewModel;

            KeepInStep(settings.HostModel, hostViewModel);
            KeepInStep(settings.JoinModel, joinViewModel);
            KeepInStep(settings.LocalModel, localViewModel);

            SelectedTab = (int)settings.SelectedTab;
            this.WhenAnyValue(x => x.SelectedTab).Select(x => (uint)x).BindTo(settings, x => x.SelectedTab).AddToDisposables(this);

            hostViewModel.WhenAnyValue(x => x.IsRunning)
                .CombineLatest(joinViewModel.WhenAnyValue(x => x.IsRunning), localViewModel.WhenAnyValue(x => x.IsRunning), (host, join, local) => host || join || local)
                .BindTo(this, x => x.IsRunningAggregate)
                .AddToDisposables(this);

            hostViewModel.ErrorCommand.Merge(joinViewModel.ErrorCommand).Merge(localViewModel.ErrorCommand)
                .Subscribe(x => ErrorCommand.Execute(x).Subscribe())
                .AddToDisposables(this);

            OpenHelp.Subscribe(_ => launcher.LaunchAsync()).AddToDisposables(this);
        }

        /// <summary>
        /// Applies the launch flags once the window has loaded. If more than one mode flag is set, Host wins over Join,
        /// and Join wins over Local. Returns whether the window is to be hidden: NoGui together with a start.
        /// </summary>
        public bool ApplyLaunchArguments(LaunchArgumentsService launchArguments)
        {
            // select the tab requested by the launch arguments (0: Host, 1: Join, 2: Local mode)
            if (launchArguments.HostFlag)
            {
                SelectedTab = 0;
            } else if (launchArguments.JoinFlag)
            {
                SelectedTab = 1;
            } else if (launchArguments.LocalFlag)
            {
                SelectedTab = 2;
            }

            // With no mode flag, the tab already selected decides which start command autorun uses.
            ICommand? _StartCommand;
            bool canExecute;
            switch (SelectedTab)
            {
                // host
                case 0:
                    _StartCommand = HostViewModel.StartCommand;
                    canExecute = HostViewModel.CanExecuteStartCommand;
                    break;

                // join
                case 1:
                    _StartCommand = JoinViewModel.StartCommand;
                    canExecute = JoinViewModel.CanExecuteStartCommand;
                    break;

                // local mode
                default:
                    _StartCommand = LocalViewModel.StartCommand;
                    canExecute = true;
                    break;
            }

            // determine whether or not we should actually start running
            if (launchArguments.AutorunFlag || launchArguments.HostFlag || launchArguments.JoinFlag || launchArguments.LocalFlag)
            {
                // start running when we are supposed to
                if (canExecute && _StartCommand != null) _StartCommand.Execute(null);

                return canExecute && launchArguments.NoGuiFlag;
            }
            return false;
        }

        /// <summary>The tab takes the model's values, then the model follows the tab.</summary>
        private void KeepInStep(Application.NDI.Common.ReactiveObject model, Application.NDI.Common.ReactiveObject tab)
        {
            ((IDataDefinition)model).CopyTo(tab);
            tab.ReactiveBindOneWay(model, false).AddToDisposables(this);
        }
    }
}
