using Application.NDI.Common;
using Application.NDI.Bridge.Common.Data;
using ReactiveUI.Fody.Helpers;

namespace Application.NDI.Bridge.Common.Models
{
    /// <summary>
    /// Provides UI setting for joining managed bridges.
    /// </summary>
    public class ConnectionModel : BridgeModel, IConnectionData
    {
        /// <summary>
        /// Gets or sets the port on which the VPN is being hosted on.
        /// </summary>
        [Reactive]
        public ushort Port { get; set; }

        /// <summary>
        /// Gets or sets the buffer length of the connection.
        /// </summary>
        [Reactive]
        public uint BufferLength { get; set; }

        /// <summary>
        /// Gets or sets the ip address of where the VPN is being hosted.
        /// </summary>
        [Reactive]
        public string IPAddressString { get; set; }

        /// <summary>
        /// Gets or sets the encryption key this bridge will use when
        /// connecting to the host.
        /// </summary>
        [Reactive]
        public string EncryptionKey { get; set; }


        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionModel"/> class.
        /// </summary>
        public ConnectionModel()
        {
            // Port starts at 5990 for both join and host models, because HostModel derives from
            // this class; Port is a ushort, so it is limited to 0 to 65535.
            Port = 5990;
        }
    }
}
