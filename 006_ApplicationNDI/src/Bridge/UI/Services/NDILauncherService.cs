using Application.NDI.Common;
using Microsoft.Extensions.Logging;

namespace Application.NDI.Bridge.UI.Services
{
    /// <summary>
    /// Hosts the suite's launcher, started as the other programs start it ("..\NDI Launcher.exe") by the window's help
    /// button; quitting the Bridge stops every helper program but this one.
    /// </summary>
    public sealed class NDILauncherService : ProcessHost, ISingletonService
    {
        public NDILauncherService(ILogger<NDILauncherService> logger)
            : base(@"..\NDI Launcher.exe", logger)
        {
        }

        /// <summary>The launcher outlives the Bridge: ending the program leaves it running.</summary>
        public override void Dispose()
        {
        }
    }
}
