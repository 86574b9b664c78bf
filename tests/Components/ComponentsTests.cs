/*
 * Tests shared UI components: the NDI source list must show a sender that runs in a child process
 * and drop it once that process ends, ForEachAsync must bound its parallelism and run only the
 * items it was handed, and two dialog models must clone with their type and texts. The child is
 * this same test assembly, started with an announce argument.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Components.UI.Controls;
using Components.UI.Controls.NdiSourceControl;
using Components.UI.WindowedControls;
using NewTek;
using Xunit;

namespace Tests.Components
{
    public class ComponentsTests
    {
        [Fact]
        public void NdiSourceControllerListsASenderOfAnotherProcessAndDropsItWhenThatProcessEnds()
        {
            // A fresh GUID keeps the name unique on the network, so Single can find exactly this
            // sender.
            var name = "Talkback " + Guid.NewGuid();
            SourceItem added = null;
            EventHandler<System.Collections.Generic.List<SourceItem>> onAdded = (s, items) => added ??= items.FirstOrDefault(i => i.FullName.EndsWith($" ({name})"));
            NdiSourceController.SourcesAdded += onAdded;
            // This test program run as "announce <name>" (tests/Program.cs): a sender in another process.
            var info = new ProcessStartInfo("dotnet", $"\"{typeof(ComponentsTests).Assembly.Location}\" announce \"{name}\"") { RedirectStandardOutput = true };
            using var sender = Process.Start(info);
            try
            {
                // The child prints this line only after creating its sender, so the read waits
                // until the sender exists.
                Assert.Equal("announced", sender.StandardOutput.ReadLine());

                NdiSourceController.RefreshSourceList();
                var listed = NdiSourceController.GetCurrentSources.Single(pair => pair.Key.EndsWith($" ({name})"));
                Assert.Equal($"{Environment.MachineName.ToUpperInvariant()} ({name})", listed.Key);
                // The item SourcesAdded reported is the same instance the list stores under the
                // key.
                Assert.Same(added, listed.Value.Single());

                sender.Kill();
                sender.WaitForExit();
                NdiSourceController.RefreshSourceList();
                Assert.DoesNotContain(NdiSourceController.GetCurrentSources, pair => pair.Key == listed.Key);
            }
            finally
            {
                // The event is static, so the handler must be removed here; the kill below covers
                // an assertion failing before the one above.
                NdiSourceController.SourcesAdded -= onAdded;
                if (!sender.HasExited) sender.Kill();
            }
        }

        [Fact]
        public async Task ForEachAsyncRunsEveryItemItWasGivenAtMostDegreeAtOnce()
        {
            int running = 0, maxRunning = 0, done = 0;
            var items = Enumerable.Range(0, 8).ToList();
            var started = new TaskCompletionSource();
            var walk = ControlsHelper.ForEachAsync(items, 2, async i =>
            {
                started.TrySetResult();
                var now = Interlocked.Increment(ref running);
                // The lock makes the read, Math.Max and write one step, so concurrent items cannot
                // lose a higher count.
                lock (this)
                    maxRunning = Math.Max(maxRunning, now);
                await Task.Delay(30);
                Interlocked.Decrement(ref running);
                Interlocked.Increment(ref done);
            });
            // As the Remote Connection Manager's BringToForeground reloads the connections while they are started.
            await started.Task;
            // Added once the walk has started; done ending at 8 shows the new item was not run.
            items.Add(8);
            await walk;
            Assert.Equal(8, done);
            // Eight 30 ms items run two at a time must reach a peak of exactly 2.
            Assert.Equal(2, maxRunning);
        }

        [Fact]
        public void DialogModelClonesKeepTheirTypeAndTexts()
        {
            var progress = new CancelWithProgressDialogModel("Copying", "Progress", "Stop") { PercentComplete = 50, DialogResult = true };
            var progressClone = Assert.IsType<CancelWithProgressDialogModel>(progress.Clone());
            // 125 is the width the clone reports for 50 percent complete.
            Assert.Equal(("Copying", "Progress", "Stop", 125, (bool?)true),
                (progressClone.Message, progressClone.Title, progressClone.CancelLabel, progressClone.ProgressRectWidth, progressClone.DialogResult));

            var warning = new DisplayWarningDialogWithURLNoCancelButton("Warning", "Forward the port.", "https://example.com/help", "Click here");
            var warningClone = Assert.IsType<DisplayWarningDialogWithURLNoCancelButton>(warning.Clone());
            // The clone reports OkLabel "OK" and a null CancelLabel, though the constructor was
            // given neither.
            Assert.Equal(("Warning", "Forward the port.", "https://example.com/help", "Click here", "OK", (string)null),
                (warningClone.Title, warningClone.Message, warningClone.Url, warningClone.LinkText, warningClone.OkLabel, warningClone.CancelLabel));
        }
    }
}
