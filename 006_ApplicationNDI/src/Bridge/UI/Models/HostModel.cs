/*
 * Connection settings for the hosting side. It adds one VerifyIPSettings flag and is sealed
 * against further derivation.
 */
using Application.NDI.Common;
using Application.NDI.Bridge.UI.Data;
using ReactiveUI.Fody.Helpers;

namespace Application.NDI.Bridge.UI.Models
{
    public sealed class HostModel : ConnectionModel, IHostData, IDataDefinition
    {
        [Reactive] public bool VerifyIPSettings { get; set; }
    }
}
