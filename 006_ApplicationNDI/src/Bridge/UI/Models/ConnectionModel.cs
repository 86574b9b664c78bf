/*
 * Adds connection values to the bridge settings: port, buffer length, address text and encryption
 * key. Port starts at 5990, and the other values start null or zero.
 */
using Application.NDI.Common;
using Application.NDI.Bridge.UI.Data;
using ReactiveUI.Fody.Helpers;

namespace Application.NDI.Bridge.UI.Models
{

    public class ConnectionModel : BridgeModel, IConnectionData
    {
        [Reactive] public ushort Port { get; set; } = 5990;
        [Reactive] public uint BufferLength { get; set; }
        [Reactive] public string IPAddressString { get; set; }
        [Reactive] public string EncryptionKey { get; set; }
    }
}
