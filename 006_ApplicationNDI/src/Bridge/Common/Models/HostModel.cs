using Application.NDI.Bridge.Common.Data;
using ReactiveUI.Fody.Helpers;

namespace Application.NDI.Bridge.Common.Models
{
    /// <summary>
    /// Provides UI settings for hosting a managed bridge.
    /// </summary>
    public sealed class HostModel : ConnectionModel, IHostData
    {
        /// <summary>
        /// Gets or sets whether the host IP settings can be applied.
        /// </summary>
        [Reactive]
        public bool VerifyIPSettings { get; set; }
    }
}
