using System.Reactive.Concurrency;
using System.Windows;
using System.Windows.Threading;
using Application.NDI.Common;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;

namespace Application.NDI.Bridge.UI
{
    /// <summary>
    /// The Bridge's start: builds the host (services, settings, view models and windows; the auto-init services started),
    /// shows the main window from it, and disposes the host on exit, which saves the settings and ends the helper programs.
    /// </summary>
    public partial class App
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Command results are handed on through this scheduler; changes driven by the helper programs arrive on
            // other threads, so the dialogs they open must come back to this one.
            RxApp.MainThreadScheduler = new SynchronizationContextScheduler(new DispatcherSynchronizationContext(Dispatcher));
            NDIApplication.Build().Services.GetRequiredService<MainWindow>().Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            NDIApplication.Host?.Dispose();
            base.OnExit(e);
        }
    }
}
