using System;
using System.Diagnostics;
using System.IO;

namespace NewTek
{
    /// <summary>
    /// Opens the NDI Launcher's help on a tutorial: starts "..\NDI Launcher.exe &lt;argument&gt;" next to the
    /// program's folder, the way the Remote Connection Manager does. Shared by Test Patterns and the Router
    /// (compiled into both), so it depends on nothing of either.
    /// </summary>
    internal static class HelpLauncher
    {
        private static readonly string HELP_EXE_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\NDI Launcher.exe");

        public static void LaunchNdiHelp(string tutorialArg)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    CreateNoWindow = false,
                    UseShellExecute = false,
                    FileName = HELP_EXE_PATH,
                    Arguments = tutorialArg,
                };
                Process.Start(startInfo);
            }
            catch
            {
            }
        }
    }
}
