/*
 * Copies the saved Host, Join and Local sections of a Rootobject into the main window, the
 * matching NDIVPNModel and the encoder settings control for each tab, then wires that control's
 * and model's events to main window handlers. Each Configure method takes the same steps in order:
 * select its tab if the section is marked selected, load the proxy state, push the combo, slider
 * and audio-compatibility values and enable those controls, then set group, name and address
 * fields. Each section and its encoderSettins must be non-null before these methods run. Handlers
 * are added with +=, so running a method twice on the same control and model subscribes them
 * twice.
 */
using System;
using System.Text;
using System.Net;
using System.Windows;
using System.Windows.Controls;

namespace Application.NDI.VPN.UI
{
    public class ConfigureNDIHXEncoder
    {
        #region Private Fields

        private Rootobject _data;
        /// <summary>
        /// Positions of the three tabs inside NDIVPNCntrl. If several sections are saved as
        /// selected, whichever Configure method runs last decides the selected tab.
        /// </summary>
        private const int HOST_TAB_INDEX = 0;
        private const int JOIN_TAB_INDEX = 1;
        private const int LOCAL_TAB_INDEX = 2;
        #endregion
        public ConfigureNDIHXEncoder(Rootobject serializedData)
        {
            _data = serializedData;
        }

        public void ConfigureHostNDIHXEnc(NDIHXEncoderSettings hostNDIHXEnc, NDIVPNModel hostNdiVpnModel, MainWindow mainWindow)
        {
            //set default host port
            var defaultAggPort = mainWindow.HostNdiVpnModel != null ? (uint)mainWindow.HostNdiVpnModel.Port : NDIVPNModel.DefaultPort;
            // The default is the existing host model's port, or NDIVPNModel.DefaultPort when there
            // is no host model. It is seeded into both HostPort and JoinPort, and HostPort is then
            // replaced below by the saved host port.
            var hostPort = Convert.ToInt32(defaultAggPort);
            mainWindow.HostPort = Convert.ToUInt32(hostPort);
            mainWindow.JoinPort = Convert.ToUInt32(hostPort);

            //determine whether Host tab is selected
            if (_data.Host.tabselected)
                mainWindow.NDIVPNCntrl.SelectedIndex = HOST_TAB_INDEX;

            //set proxy params
            mainWindow.HostNdiVpnModel.LoadProxyHX(_data.Host.tabselected);

            //set NDI host params
            hostNDIHXEnc.Ndi4AudioCompatibility = _data.Host.encoderSettins.Ndi4AudioCompatibility;
            hostNdiVpnModel.Ndi4AudioCompatibility = _data.Host.encoderSettins.Ndi4AudioCompatibility;
            // Encoder and Output are stored as combo box positions, not values. For example, a
            // saved Encoder of 1 selects the second item of EncoderOutputComboBox.
            hostNDIHXEnc.EncoderOutputComboBox.SelectedIndex = _data.Host.encoderSettins.Encoder;
            hostNDIHXEnc.HXEncodingTypeComboBox.SelectedIndex = _data.Host.encoderSettins.Output;
            hostNDIHXEnc.QualitySlider.Value = _data.Host.encoderSettins.Quality;
            hostNDIHXEnc.EncoderOutputComboBox.IsHitTestVisible = true;
            hostNDIHXEnc.HXEncodingTypeComboBox.IsEnabled = true;
            ((UIElement)hostNDIHXEnc.QualitySlider).IsEnabled = true;

            // This runs before UsingNDIPublic is recomputed below, so it captures the flag's
            // previous value.
            mainWindow.HasHostPortChanged = mainWindow.UsingNDIPublic;

            _data.Host.proxyname = _data.Host.proxyname.Trim();
            mainWindow.HostGroupName = _data.Host.ndigroups;
            // A proxy name that is empty after trimming falls back to the device name. The result
            // also becomes the model's machine name.
            mainWindow.HostNameOutput = string.IsNullOrEmpty(_data.Host.proxyname) ? MainWindow.GetDeviceName : _data.Host.proxyname;
            mainWindow.HostNdiVpnModel.MachineName = mainWindow.HostNameOutput;
            
            mainWindow.HostIpAddress = _data.Host.ipaddress.Trim();
            // The saved port is an int, so a negative value makes Convert.ToUInt32 throw
            // OverflowException.
            mainWindow.HostPort = Convert.ToUInt32(_data.Host.port);
            // Public resolution is on when resolveIPandPort is null or empty, or reads "true" in
            // any letter case. "False" turns it off, and any other text makes bool.Parse throw
            // FormatException.
            mainWindow.UsingNDIPublic = string.IsNullOrEmpty(_data.Host.resolveIPandPort) || bool.Parse(_data.Host.resolveIPandPort.ToLower());
            mainWindow.HostNdiVpnModel.Port = _data.Host.port;
            _data.Host.encryption = _data.Host.encryption.Trim();
            // The key is taken from BridgeConfiguration.HostEncryptionPlain. The trimmed
            // encryption value written back to the section above is not read here.
            mainWindow.HostEncryptionKey = BridgeConfiguration.HostEncryptionPlain;

            //subscribe to host ndi event handlers
            hostNDIHXEnc.QualitySlider.ValueChanged += mainWindow.HostQualitySlider_ValueChanged;
            hostNDIHXEnc.NDIStereoModeCheckbox.Click += mainWindow.NDIStereoModeCheckbox_Click;
            hostNDIHXEnc.ShowCompatibilityCheck += mainWindow.ShowCompatibilityCheck;
            hostNdiVpnModel.NDIDataEventChanged += mainWindow.OnNDIVPNModelNDIDataEventChanged;
            hostNdiVpnModel.NDIErrorEventChanged += mainWindow.OnNDIVPNModelNDIErrorEventChanged;
            hostNdiVpnModel.NDIProxyDataEventChanged += mainWindow.OnNDIVPNModelNDIProxyDataEventChanged;
            hostNdiVpnModel.NDIProxyErrorEventChanged += mainWindow.OnNDIVPNModel_NDIProxyErrorEventChanged;
            // Only the host model wires the aggregator-start event. Join wires the publisher-start
            // event, and Local wires the proxy-start event.
            hostNdiVpnModel.AggregatorProcessStartedEventChanged += mainWindow.AggregatorProcessStartedEventChanged;
            hostNdiVpnModel.OperationCanceledExceptionEventChanged += mainWindow.OnNDIVPNModelOperationCanceledExceptionEventChanged;
        }

        public void ConfigureJoinNDIHXEnc(NDIHXEncoderSettings joinNDIHXEnc, NDIVPNModel joinNdiVpnModel, MainWindow mainWindow)
        {
            //determine whether Join tab is selected
            if (_data.Join.tabselected)
                mainWindow.NDIVPNCntrl.SelectedIndex = JOIN_TAB_INDEX;

            //set proxy params
            mainWindow.JoinNdiVpnModel.LoadProxyHX(_data.Join.tabselected);
            //set NDI params
            joinNDIHXEnc.Ndi4AudioCompatibility = _data.Join.encoderSettins.Ndi4AudioCompatibility;
            joinNdiVpnModel.Ndi4AudioCompatibility = _data.Join.encoderSettins.Ndi4AudioCompatibility;
            joinNDIHXEnc.EncoderOutputComboBox.SelectedIndex = _data.Join.encoderSettins.Encoder;
            joinNDIHXEnc.HXEncodingTypeComboBox.SelectedIndex = _data.Join.encoderSettins.Output;
            joinNDIHXEnc.QualitySlider.Value = _data.Join.encoderSettins.Quality;
            joinNDIHXEnc.EncoderOutputComboBox.IsHitTestVisible = true;
            joinNDIHXEnc.HXEncodingTypeComboBox.IsEnabled = true;
            ((UIElement)joinNDIHXEnc.QualitySlider).IsEnabled = true;
            // Unlike Local, an empty Join group name is passed on as it is, with no "Public"
            // fallback.
            mainWindow.JoinGroupName = _data.Join.ndigroups;
            mainWindow.JoinNameOutput = _data.Join.proxyname.Trim();
            if (string.IsNullOrEmpty(mainWindow.JoinNameOutput))
            {
                mainWindow.JoinNameOutput = MainWindow.GetDeviceName;
            }
            mainWindow.JoinNdiVpnModel.MachineName = mainWindow.JoinNameOutput;
            mainWindow.JoinIpAddress = _data.Join.ipaddress.Trim();
            // As with the host port, a negative saved value makes Convert.ToUInt32 throw
            // OverflowException.
            mainWindow.JoinPort = Convert.ToUInt32(_data.Join.port);
            mainWindow.JoinEncryptionKey = BridgeConfiguration.JoinEncryptionPlain;
            // The alert is shown only when the model holds no valid parsed address while the
            // entered text is not empty. A blank field is never flagged.
            mainWindow.JoinMyIPAddressTextBoxAlertIcon.Visibility = GetIPAddressTextBoxAlertIconVisibility(joinNdiVpnModel, mainWindow.JoinIpAddress);

            //subscribe to join ndi event handlers
            joinNDIHXEnc.QualitySlider.ValueChanged += mainWindow.JoinQualitySlider_ValueChanged;
            joinNDIHXEnc.NDIStereoModeCheckbox.Click += mainWindow.NDIStereoModeCheckbox_Click;
            joinNDIHXEnc.ShowCompatibilityCheck += mainWindow.ShowCompatibilityCheck;
            joinNdiVpnModel.NDIDataEventChanged += mainWindow.OnNDIVPNModelNDIDataEventChanged;
            joinNdiVpnModel.NDIErrorEventChanged += mainWindow.OnNDIVPNModelNDIErrorEventChanged;
            joinNdiVpnModel.NDIProxyDataEventChanged += mainWindow.OnNDIVPNModelNDIProxyDataEventChanged;
            joinNdiVpnModel.NDIProxyErrorEventChanged += mainWindow.OnNDIVPNModel_NDIProxyErrorEventChanged;
            joinNdiVpnModel.PublisherProcessStartedEventChanged += mainWindow.PublisherProcessStartedEventChanged;
            joinNdiVpnModel.OperationCanceledExceptionEventChanged += mainWindow.OnNDIVPNModelOperationCanceledExceptionEventChanged;
        }

        public void ConfigureLocalNDIHXEnc(NDIHXEncoderSettings localNDIHXEnc, NDIVPNModel localNdiVpnModel, MainWindow mainWindow)
        {
            //determine whether Local tab is selected
            if (_data.Local.tabselected)
                mainWindow.NDIVPNCntrl.SelectedIndex = LOCAL_TAB_INDEX;

            //set proxy params
            mainWindow.LocalNdiVpnModel.LoadProxyHX(_data.Local.tabselected);
            //set NDI params
            localNDIHXEnc.Ndi4AudioCompatibility = localNdiVpnModel.Ndi4AudioCompatibility = _data.Local.encoderSettins.Ndi4AudioCompatibility;
            localNDIHXEnc.EncoderOutputComboBox.SelectedIndex = _data.Local.encoderSettins.Encoder;
            localNDIHXEnc.HXEncodingTypeComboBox.SelectedIndex = _data.Local.encoderSettins.Output;
            localNDIHXEnc.QualitySlider.Value = _data.Local.encoderSettins.Quality;
            localNDIHXEnc.EncoderOutputComboBox.IsHitTestVisible = true;
            localNDIHXEnc.HXEncodingTypeComboBox.IsEnabled = true;
            ((UIElement)localNDIHXEnc.QualitySlider).IsEnabled = true;
            // Only Local substitutes "Public" for an empty group. Its section has no address, port
            // or key to copy.
            mainWindow.LocalGroupName = string.IsNullOrEmpty(_data.Local.ndigroups) ? "Public" : _data.Local.ndigroups;
            _data.Local.proxyname = _data.Local.proxyname.Trim();
            mainWindow.LocalNameOutput = string.IsNullOrEmpty(_data.Local.proxyname) ? MainWindow.GetDeviceName : _data.Local.proxyname;
            localNdiVpnModel.MachineName = mainWindow.LocalNameOutput;
                      
            //subscribe to local ndi event handlers
            localNDIHXEnc.QualitySlider.ValueChanged += mainWindow.LocalQualitySlider_ValueChanged;
            localNDIHXEnc.NDIStereoModeCheckbox.Click += mainWindow.NDIStereoModeCheckbox_Click;
            localNDIHXEnc.ShowCompatibilityCheck += mainWindow.ShowCompatibilityCheck;
            // Local subscribes only to the proxy events and its process-start event, not to the
            // NDI data, error and cancellation events that Host and Join use.
            localNdiVpnModel.NDIProxyDataEventChanged += mainWindow.OnNDIVPNModelNDIProxyDataEventChanged;
            localNdiVpnModel.NDIProxyErrorEventChanged += mainWindow.OnNDIVPNModel_NDIProxyErrorEventChanged;
            localNdiVpnModel.ProxyHXProcessStartedEventChanged += mainWindow.ProxyHXProcessStartedEventChanged;
        }
        /// <summary>
        /// Here == compares references, because IPAddress defines no equality operator. The check
        /// is therefore true only when the model holds the IPAddress.None instance itself.
        /// </summary>
        private Visibility GetIPAddressTextBoxAlertIconVisibility(NDIVPNModel joinNdiVpnModel, string joinIpAddress)
        {
            if (joinNdiVpnModel.IpAddr == IPAddress.None &&
                !string.IsNullOrEmpty(joinIpAddress))
            {
                return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }

    }
}
