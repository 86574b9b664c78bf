using System;
using System.Collections.Generic;
using System.Windows;

namespace Application.NDI.Router
{
    /// <summary>Starts the router: "Application.NDI.Router.exe [/AutoRun]" (/AutoRun starts it minimized).</summary>
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var mainWindow = new MainWindow(new List<string>(e.Args));
            try
            {
                mainWindow.Show();
            }
            catch (InvalidOperationException)
            {
                // The constructor closed the window: another copy runs (and was brought forward) or an administrator
                // turned the router off.
                Shutdown();
            }
        }
    }
}
