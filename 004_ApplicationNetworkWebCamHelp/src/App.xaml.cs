using System;
using System.Threading;
using System.Windows;

// Read by WebcamHelpControl.GetBuildNumber: a higher number than HKCU\SOFTWARE\NDI\ShowChoiceScreen\LastBuild
// counts as an upgrade.
[assembly: AssemblyBuildNumber(1)]

namespace Application_Network_WebCamHelp
{
    /// <summary>
    /// One launcher runs at a time. Other programs start it as ..\NDI Launcher.exe /&lt;tutorial&gt;. A second instance
    /// posts its tutorial to the first as HelpIdMessage (WebcamHelpControl's WndProc brings the window forward and
    /// opens the tutorial) and ends without building its window.
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>The tutorials other programs ask for, sent as lParam; 0 only brings the window forward.</summary>
        public enum TutorialNames
        {
            TestPatternsLearnButton = 1,
            NDIRouterLearnButton,
            NDIRemoteLearnButton
        }

        public static uint HelpIdMessage { get; } = WIN_API.RegisterWindowMessage("NDI.Launcher.HelpId.Message");

        public static bool HasToShutdown { get; private set; }

        /// <summary>Set by /StartWebcam: the page opens on the webcam tool.</summary>
        public string StartWebcamCmdArg { get; private set; }

        /// <summary>Set by /&lt;tutorial&gt;: the first instance's page opens that tutorial once it has started.</summary>
        public TutorialNames TutorialCmdArg { get; private set; }

        private Mutex m_singleInstance;

        protected override void OnStartup(StartupEventArgs e)
        {
            foreach (string arg in e.Args)
            {
                if (Enum.TryParse(arg.TrimStart('/'), true, out TutorialNames named))
                    TutorialCmdArg = named;
                else if (arg.Equals("/StartWebcam", StringComparison.OrdinalIgnoreCase))
                    StartWebcamCmdArg = "StartWebcam";
            }

            m_singleInstance = new Mutex(true, "NDI Launcher single instance", out bool firstInstance);
            if (!firstInstance)
            {
                HasToShutdown = true;
                // This process was just started by the user, so it may hand the right to come forward to the first.
                WIN_API.AllowSetForegroundWindow(-1);
                WIN_API.PostMessage((IntPtr)WIN_API.SpecialWindowHandles.HWND_BROADCAST, HelpIdMessage, IntPtr.Zero, (IntPtr)TutorialCmdArg);
                Shutdown();
            }
            else
                StartupUri = new Uri("/src/MainWindow.xaml", UriKind.Relative);
            base.OnStartup(e);
        }
    }
}
