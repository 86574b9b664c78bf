/*
 * Checks the Test Patterns program through its assembly, loaded by name and read by reflection:
 * its embedded patterns and their icons, the defaults of its settings, and the help launcher it
 * starts. The help test replaces the launcher with a shell script and so runs only off Windows.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Tests.TestPatterns
{
    // Test Patterns' window cannot be loaded here (WPF), so these read what it joins from its assembly by reflection:
    // the embedded patterns it lists, the settings it reads, and the help launcher it calls.
    public class TestPatternsTests
    {
        private static readonly Assembly Program = Assembly.Load("Application.Network.TestPatterns");

        [Fact]
        public void EveryBuiltInPatternIsAFullUyvyFrameWithItsIcon()
        {
            var patterns = Program.GetManifestResourceNames().Where(n => n.EndsWith(".yuv.gz", StringComparison.OrdinalIgnoreCase)).ToList();
            Assert.NotEmpty(patterns);
            foreach (var resource in patterns)
            {
                using (var gzip = new GZipStream(Program.GetManifestResourceStream(resource), CompressionMode.Decompress))
                using (var frame = new MemoryStream())
                {
                    gzip.CopyTo(frame);
                    // UYVY stores two bytes per pixel, so a 1920 by 1080 frame is 4,147,200 bytes.
                    Assert.Equal(1920 * 1080 * 2, frame.Length);
                }

                // As MainWindow names it: "X.Bars.yuv.gz" is "Bars", and its icon is the resource ending ".Bars.png".
                var name = resource.Remove(resource.Length - ".yuv.gz".Length).Split('.').Last();
                // Single fails if a pattern has no icon or more than one.
                var icon = Program.GetManifestResourceNames().Single(n => n.EndsWith("." + name + ".png", StringComparison.OrdinalIgnoreCase));
                var header = new byte[8];
                // ReadExactly throws if the icon is shorter than 8 bytes; the bytes are then
                // compared with the fixed signature every PNG file begins with.
                Program.GetManifestResourceStream(icon).ReadExactly(header);
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }, header);
            }
        }

        [Fact]
        public void SettingsHoldEveryNameMainWindowReadsWithDefaultsInsideTheWindowAndComboTables()
        {
            var settings = Program.GetType("Application_Network_TestPatterns.Properties.Settings", true).GetProperty("Default").GetValue(null);
            // Reads a setting through the settings class's string indexer, found by reflection
            // because the type is only known at run time.
            object Setting(string name) => settings.GetType().GetProperty("Item", new[] { typeof(string) }).GetValue(settings, new object[] { name });

            Assert.Equal("", Setting("LastSelectedPattern"));
            Assert.Equal("", Setting("LastImportDir"));
            // The defaults must fall within the bounds checked here, 0 to 7 and 0 to 9, and the
            // window size must be at least 400 by 300.
            Assert.InRange((int)Setting("OutputVideoFormat"), 0, 7);
            Assert.InRange((int)Setting("Volume"), 0, 9);
            Assert.IsType<int>(Setting("WindowLeft"));
            Assert.IsType<int>(Setting("WindowTop"));
            Assert.True((int)Setting("WindowWidth") >= 400 && (int)Setting("WindowHeight") >= 300);
        }

        [Fact]
        public void HelpStartsTheLauncherBesideTheProgramsFolderWithTheTutorial()
        {
            if (OperatingSystem.IsWindows())
                return;
            // On Windows "..\NDI Launcher.exe" is in the parent folder; here the same path names a file in this folder.
            var launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\NDI Launcher.exe");
            var argsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-args.txt");
            File.Delete(argsFile);
            // The script records its arguments in a temporary file and then renames it, so the
            // poll never reads a partial write; 100 waits of 50 ms give it up to 5 seconds.
            File.WriteAllText(launcher, $"#!/bin/sh\necho \"$@\" > '{argsFile}.tmp' && mv '{argsFile}.tmp' '{argsFile}'\n");
            File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            try
            {
                // LaunchNdiHelp is static, hence the null target.
                Program.GetType("NewTek.HelpLauncher").GetMethod("LaunchNdiHelp").Invoke(null, new object[] { "/TestPatternsLearnButton" });
                for (int i = 0; i < 100 && !File.Exists(argsFile); i++)
                    Thread.Sleep(50);
                Assert.Equal("/TestPatternsLearnButton", File.ReadAllText(argsFile).Trim());
            }
            finally
            {
                // Both files sit in the test folder and are removed whatever the outcome.
                File.Delete(launcher);
                File.Delete(argsFile);
            }
        }
    }
}
