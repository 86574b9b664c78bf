/*
 * Builds the main window's view model from the shared host and checks what it runs underneath: how
 * launch flags pick a tab and start a job, how tab errors and running states reach the window, how
 * the tabs read and write the saved settings, and what help and the compatibility check do. Each
 * window is disposed at the end of its test.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Application.NDI.Bridge.Common.Data;
using Application.NDI.Bridge.Common.ViewModels;
using Application.NDI.Bridge.UI.Services;
using Application.NDI.Bridge.UI.ViewModels;
using Application.NDI.Common;
using Application.NDI.Common.Services;
using Xunit;
using static Tests.Bridge.BridgeHost;

namespace Tests.Bridge
{
    /// <summary>What the main window and its dialogs run beneath them, from the host the program builds.</summary>
    [Collection("Bridge")]
    public class BridgeStartTests
    {
        [Fact]
        public async Task HostBeatsJoinBeatsLocalAndNoGuiHidesOnlyAfterAStart()
        {
            using var window = Get<MainWindowViewModel>();
            // With the join address cleared and the host's start disabled, only the local job can
            // start.
            window.JoinViewModel.IPAddressString = null;
            window.HostViewModel.EnableStartBridge = false;
            var flags = new LaunchArgumentsService();

            // Host beats join and join beats local, whatever the letter case, giving tabs 0, 1 and
            // 2. ApplyLaunchArguments returns false in the first three cases, where nothing
            // starts, and true once local starts.
            flags.Read(new[] { "/local", "/JOIN", "/Host", "/nogui" });
            Assert.False(window.ApplyLaunchArguments(flags));
            Assert.Equal(0, window.SelectedTab);

            flags.Read(new[] { "/local", "/join", "/nogui" });
            Assert.False(window.ApplyLaunchArguments(flags));
            Assert.Equal(1, window.SelectedTab);

            // /nogui alone picks no job and leaves nothing running.
            flags.Read(new[] { "/nogui" });
            Assert.False(window.ApplyLaunchArguments(flags));
            Assert.False(window.IsRunningAggregate);

            flags.Read(new[] { "/LOCAL", "/nogui" });
            Assert.True(window.ApplyLaunchArguments(flags));
            Assert.Equal(2, window.SelectedTab);
            Assert.True(await Until(() => window.LocalViewModel.IsRunning));
            // The local job is stopped again so that nothing keeps running into later tests.
            window.LocalViewModel.StartCommand.Execute().Subscribe();
            Assert.True(await Until(() => !window.LocalViewModel.IsRunning));
        }

        [Fact]
        public async Task AnyRunningTabCountsAndTheTabsErrorsReachTheWindow()
        {
            using var window = Get<MainWindowViewModel>();
            string error = null;
            window.ErrorCommand.Subscribe(x => error = x);
            // An error sent through either tab's ErrorCommand reaches the window's ErrorCommand.
            window.HostViewModel.ErrorCommand.Execute("The bridge name \"A\" is already in use.").Subscribe();
            Assert.Equal("The bridge name \"A\" is already in use.", error);
            window.JoinViewModel.ErrorCommand.Execute("The encryption key was rejected by the host.").Subscribe();
            Assert.Equal("The encryption key was rejected by the host.", error);

            Assert.False(window.IsRunningAggregate);
            // One running local job is enough to make IsRunningAggregate true.
            window.LocalViewModel.StartCommand.Execute().Subscribe();
            Assert.True(await Until(() => window.IsRunningAggregate));
            window.LocalViewModel.StartCommand.Execute().Subscribe();
            Assert.True(await Until(() => !window.IsRunningAggregate));
        }

        [Fact]
        public void TheTabsStartFromTheSavedSettingsAndWriteBackIntoThem()
        {
            var settings = Get<BridgeSettings>();
            settings.SelectedTab = 2;
            settings.JoinModel.BridgeName = "Site B";
            using (var window = Get<MainWindowViewModel>())
            {
                // The tab and the join's bridge name come from the shared settings; the window's
                // later changes are expected in bridge_settings.json once the window is disposed
                // and the settings are saved.
                Assert.Equal(2, window.SelectedTab);
                Assert.Equal("Site B", window.JoinViewModel.BridgeName);
                window.SelectedTab = 1;
                window.JoinViewModel.BridgeName = "Site C";
            }
            Get<ApplicationSettingsService>().Save<BridgeSettings>();

            var saved = ReadSettingsFile("bridge_settings.json");
            Assert.Equal(1, (int)saved["SelectedTab"]);
            Assert.Equal("Site C", (string)saved["JoinModel"]["BridgeName"]);
        }

        [Fact]
        public async Task HelpStartsTheLauncher()
        {
            using var window = Get<MainWindowViewModel>();
            var launcher = Get<NDILauncherService>();
            // No launcher is installed beside the tests (a Test Patterns test puts one there for a moment): the start is
            // tried and the launcher's host ends as exited.
            Assert.True(await Until(() => !File.Exists(Path.Combine(AppContext.BaseDirectory, @"..\NDI Launcher.exe"))));

            // Help goes through the launcher service, whose host is expected to end EXITED.
            window.OpenHelp.Execute().Subscribe();
            Assert.True(await Until(() => launcher.ProcessState == ProcessState.EXITED));
        }

        [Fact]
        public void TheCompatibilityCheckShowsTheProbesResult()
        {
            var check = Get<CompatibilityCheckViewModel>();

            // The probe's results, ready since the fixture started, show every codec check as
            // passed, none as failed, and no missing GPU or HEVC codec.
            Assert.True(check.H264EncodingSuccess && check.H264DecodingSuccess && check.HEVCEncodingSuccess && check.HEVCDecodingSuccess);
            Assert.False(check.H264EncodingFailed || check.H264DecodingFailed || check.HEVCEncodingFailed || check.HEVCDecodingFailed);
            Assert.False(check.NoCompatGpu || check.NoHEVCCodecFound);
        }
    }
}
