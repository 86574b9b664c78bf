using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Web.WebView2.Wpf;

namespace Application_Network_WebCamHelp
{
    /// <summary>
    /// A program the launcher page starts: the page posts {type:"start app", data:&lt;id&gt;} and the id picks the
    /// program here. Each is installed in its own folder beside the launcher (the programs start the launcher as
    /// ..\NDI Launcher.exe), so its path is &lt;launcher folder&gt;\&lt;folder&gt;\&lt;executable&gt;.
    /// </summary>
    public class NdiApp
    {
        public static Dictionary<string, NdiApp> IdToAppDict { get; } = new Dictionary<string, NdiApp>
        {
            { "bridge", new NdiApp("Bridge", "Application.NDI.Bridge.UI.exe") },
            { "router", new NdiApp("Router", "Application.NDI.Router.exe") },
            { "testpatterns", new NdiApp("Test Patterns", "Application.Network.TestPatterns.exe") },
            { "remote", new NdiApp("Remote Connection", "ApplicationRemoteConnectionManager.exe") },
            { "studiomonitor", new NdiApp("Studio Monitor", "Application.Network.StudioMonitor.x64.exe") }
        };

        /// <summary>The page of the launcher's window, handed over when the main page loads.</summary>
        public static WebView2 WebBrowser { get; set; }

        /// <summary>The control that shows the main page (never the registration form).</summary>
        public static WebcamHelpControl WebcamHelpControlInstance { get; set; }

        public string ExePath { get; }

        public NdiApp(string folder, string exeName)
        {
            ExePath = Path.Combine(AppContext.BaseDirectory, folder, exeName);
        }

        /// <summary>Starts the program from its install folder; a missing or failing program is ignored.</summary>
        public void Start()
        {
            try
            {
                Process.Start(new ProcessStartInfo(ExePath)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(ExePath)
                });
            }
            catch { }
        }
    }
}
