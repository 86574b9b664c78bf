/*
 * A clickable text label for one device type that can also probe whether a host accepts TCP
 * connections on port 5960. The mouse handlers share one flag so that Click is raised only for a
 * press and a release over the label. TestAddress resolves the host, connects asynchronously and
 * records the result in IsHx1Source from a callback.
 */
using PrisaDex.NdiGroupEditor.Attributes;
using System;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PrisaDex.NdiGroupEditor.Network
{
    public sealed class NetworkDevice : TextBlock
    {
        #region Fields
        /// <summary>
        /// Set by a press on the label and cleared when the pointer leaves, so pressing, dragging
        /// off and releasing elsewhere raises no Click.
        /// </summary>
        private bool canClick;
        private bool m_isHx1Source = true;
        #endregion

        #region Event Definitions

        public event EventHandler? Click;

        #endregion

        #region Properties

        public bool IsHx1Source
        {
            // Device types without an IpSchema attribute report false, whatever the last probe
            // stored.
            get => !HasIpSchema(DeviceType) ? false : m_isHx1Source;
            private set => m_isHx1Source = value;
        }

        public NetworkDeviceType DeviceType { get; private set; }

        #endregion

        #region Construct

        public NetworkDevice(NetworkDeviceType deviceType)
        {
            DeviceType = deviceType;
            this.Text = DeviceType.GetValue<DisplayNameAttribute>();
            // FindResource throws if this key cannot be resolved from the element's resource
            // scope, so the brush must be available when the device is built.
            this.Foreground = (System.Windows.Media.Brush)this.FindResource("UIForegroundTextBrush");
            this.MouseUp += NetworkDevice_MouseUp;
            this.MouseDown += NetworkDevice_MouseDown;
            this.MouseLeave += NetworkDevice_MouseLeave;
        }

        #endregion

        #region Event Sub

        private void NetworkDevice_MouseDown(object sender, MouseButtonEventArgs e) => canClick = true;

        private void NetworkDevice_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (canClick)
                Click?.Invoke(this, e);
        }

        private void NetworkDevice_MouseLeave(object sender, MouseEventArgs e) => canClick = false;

        #endregion

        #region Public Functions

        public string? IpSchema => DeviceType.GetValue<IpSchemaAttribute>();

        /// <summary>
        /// Being async void, it cannot be awaited by callers. A failed DNS lookup or an empty
        /// result returns without touching IsHx1Source.
        /// </summary>
        public async void TestAddress(string ip)
        {
            IPAddress[]? addresses = null;
            try
            {
                addresses = await Dns.GetHostAddressesAsync(ip);
            }
            catch { }

            if (addresses is null || addresses.Length is 0)
            {
                return;
            }

            var callback = new AsyncCallback(TestResult);
            var client = new TcpClient();
            client.BeginConnect(ip, 5960, callback, client);
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Runs when the connect attempt completes, possibly on a worker thread. A failed
        /// connection stores true; a successful one stores false and disposes the client.
        /// </summary>
        private void TestResult(IAsyncResult result)
        {
            var client = (TcpClient)result.AsyncState!;

            if (!client.Connected)
            {
                IsHx1Source = true;
                return;
            }

            IsHx1Source = false;
            client.Dispose();
        }

        private static bool HasIpSchema(NetworkDeviceType type) => type.HasAttribute<IpSchemaAttribute>();
        
        public override string ToString() => this.Text;

        #endregion
    }
}
