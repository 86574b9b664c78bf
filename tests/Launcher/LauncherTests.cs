/*
 * Checks the launcher's app table against its HTML page and its start behaviour. The first test
 * pulls every app id the page posts and requires each to be in IdToAppDict, with the suite's own
 * programs built beside the tests. The second replaces the router's executable with a shell script
 * and checks the working directory it was started in.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Application_Network_WebCamHelp;
using Xunit;

namespace Tests.Launcher
{
    public class LauncherTests
    {
        [Fact]
        public void EveryAppIdThePagePostsHasAProgram()
        {
            string page = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "NDI Launcher", "src", "index_win.html"));
            // Each match fills only one of the two groups and leaves the other empty, so joining
            // them gives the id: startApp('router') yields "router" + "".
            var ids = Regex.Matches(page, @"startApp\('(\w+)'\)|\[""(\w+)"",").Select(m => m.Groups[1].Value + m.Groups[2].Value).ToList();

            Assert.Contains("router", ids);
            Assert.All(ids, id => Assert.True(NdiApp.IdToAppDict.ContainsKey(id), id));
            // The suite's own programs are started under their assembly names (built beside these tests).
            Assert.All(new[] { "bridge", "router", "testpatterns", "remote" }, id => Assert.True(File.Exists(
                Path.Combine(AppContext.BaseDirectory, Path.ChangeExtension(Path.GetFileName(NdiApp.IdToAppDict[id].ExePath), ".dll"))), id));
        }

        [Fact]
        public void StartRunsTheProgramFromItsFolderBesideTheLauncher()
        {
            NdiApp router = NdiApp.IdToAppDict["router"];
            string marker = Path.Combine(Path.GetTempPath(), "launcher-started-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(router.ExePath));
            // The script writes to a temporary name and then renames it, so the poll below never
            // reads a half-written file.
            File.WriteAllText(router.ExePath, "#!/bin/sh\npwd > \"" + marker + ".tmp\" && mv \"" + marker + ".tmp\" \"" + marker + "\"\n");
            File.SetUnixFileMode(router.ExePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            router.Start();

            // 100 waits of 50 ms give the script up to 5 seconds to run.
            for (int i = 0; i < 100 && !File.Exists(marker); i++)
                Thread.Sleep(50);
            Assert.Equal(Path.GetDirectoryName(router.ExePath), File.ReadAllText(marker).Trim());
            File.Delete(marker);
        }
    }
}
