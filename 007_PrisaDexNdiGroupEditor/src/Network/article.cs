using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using Framework.UI.Commands;
using System.Xml.Serialization;
using PrisaDex.NdiGroupEditor.Base;
using PrisaDex.NdiGroupEditor.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrisaDex.NdiGroupEditor.Attributes;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.CompilerServices;
using static Framework.UI.Crypto;

namespace PrisaDex.NdiGroupEditor.Network
{
    public class NetworkModel : BaseModel, IDataErrorInfo
    {
        public override string DialogTitle
        {
            get
            {
                return "Configure External NDI Source";
            }
        }

        /// <summary>
        /// Set only by the Device setter, true for every type except NDISource; changing
        /// DeviceIndex leaves it as it was.
        /// </summary>
        public bool LocalDeviceNameVisiblity { get; set; }

        private string _DeviceName;
        /// <summary>
        /// Falls back when no name was set: with no device either it reads "NDI", otherwise the
        /// device's ToString. The constructors write _DeviceName directly, so a null name passed
        /// there keeps this fallback.
        /// </summary>
        public string DeviceName
        {
            get
            {

                if (_DeviceName == null && _Device == null)
                {
                    return "NDI";
                }

                if (_DeviceName == null)
                {
                    return _Device.ToString();
                }
                else
                {
                    return _DeviceName;
                }
            }
            set
            {
                if (value == _DeviceName) return;

                _DeviceName = value;

                NotifyPropertyChanged();
            }
        }
        private string _DeviceChannel;
        /// <summary>
        /// Any null or empty stored channel reads as "Chan 1", whatever the device. The setter
        /// ignores null or empty input, so clearing the field keeps the previous channel, and it
        /// raises no notification itself; bindings refresh when DeviceIndex or Device announce
        /// "DeviceChannel".
        /// </summary>
        public string DeviceChannel
        {
            get
            {
                if (_DeviceChannel == null && _Device == null)
                {
                    return "Chan 1";
                }

                if (_DeviceChannel == null && !_Device.IsHx1Source)
                {
                    return "Chan 1";
                }

                if (String.IsNullOrEmpty(_DeviceChannel))
                    return "Chan 1";
                else
                    return _DeviceChannel;
            }
            set
            {
                if (value == _DeviceChannel) return;
                if (String.IsNullOrEmpty(value)) return;

                _DeviceChannel = value;
            }
        }
        /// <summary>
        /// Only SonyCamera, index 9, offers a login; both device setters use this to clear
        /// UseSecureConnection.
        /// </summary>
        public bool HasSecureOption
        {
            get
            {
                return this._DeviceIndex == (int)NetworkDeviceType.SonyCamera;
            }
        }

        private string _EncryptedPassword;
        public string EncryptedPassword
        {
            get
            {
                return this._EncryptedPassword;
            }
            set
            {
                this._EncryptedPassword = value;
            }
        }

        private int _DeviceIndex;
        public int DeviceIndex
        {
            get
            {
                return _DeviceIndex;
            }
            // Rebuilds _Device from the index. Unlike the Device setter it does not retest Ip or
            // update LocalDeviceNameVisiblity.
            set
            {
                if (value == _DeviceIndex) return;

                _DeviceIndex = value;

                _Device = new NetworkDevice((NetworkDeviceType)value);

                if (!HasSecureOption) UseSecureConnection.Value = false;

                NotifyPropertyChanged("Device");
                NotifyPropertyChanged("DeviceName");
                NotifyPropertyChanged("DeviceChannel");
                NotifyPropertyChanged("HasSecureOption");
            }
        }

        private NetworkDevice _Device;

        /// <summary>
        /// With no device stored, as after the parameterless constructor, each read builds a new
        /// NetworkDevice for the current index that is not kept, so state set on it is lost.
        /// </summary>
        public NetworkDevice Device
        {
            get
            {
                if (_Device != null)
                {
                    return _Device;
                }
                else
                {
                    return new NetworkDevice((NetworkDeviceType)_DeviceIndex);
                }
            }
            set
            {
                if (value == _Device) return;
                _Device = value;
                // Keeps DeviceIndex consistent with the assigned device; the field is written
                // directly, so DeviceIndex's setter side effects do not run.
                _DeviceIndex = (int)_Device.DeviceType;

                // As in the DeviceIndex setter, a type without login support clears the secure flag.
                if (!HasSecureOption) UseSecureConnection.Value = false;

                this.LocalDeviceNameVisiblity = this._DeviceIndex != (int)NetworkDeviceType.NDISource;

                // Rechecks the current address against the new device type.
                if (!String.IsNullOrEmpty(Ip))
                {
                    _Device.TestAddress(Ip);
                }

                NotifyPropertyChanged();
                NotifyPropertyChanged("DeviceName");
                NotifyPropertyChanged("DeviceChannel");
                NotifyPropertyChanged("HasSecureOption");
                NotifyPropertyChanged("LocalDeviceNameVisiblity");
            }
        }

        /// <summary>
        /// Written only by the "Ip" check in the IDataErrorInfo indexer, so it reflects the last
        /// time a view asked for that column.
        /// </summary>
        public ObservableProperty<bool> IsValid { get; } = new ObservableProperty<bool>(false);
        /// <summary>
        /// Filled from stored credentials in OnLoaded and length-checked before encrypting.
        /// </summary>
        public ObservableProperty<string> Username { get; } = new ObservableProperty<string>(null);

        public ObservableProperty<bool> UseSecureConnection { get; } = new ObservableProperty<bool>(false);

        private string _Ip;
        public string Ip
        {
            get
            {
                return _Ip;
            }
            set
            {
                if (value == _Ip) return;

                var segs = value.Split(new string[] { "://" }, StringSplitOptions.None);

                if (segs.Length == 2)
                {
                    _Ip = segs[1];
                    NotifyPropertyChanged();
                }
                else
                {
                    _Ip = value;
                    NotifyPropertyChanged();
                }

                // The constructors set Ip before _Device, so this test runs only for later
                // changes.
                if (_Device != null)
                {
                    _Device.TestAddress(Ip);
                }
            }
        }

        private string _EncodedDeviceIp;
        /// <summary>
        /// Written only by the constructors and EncryptPasswordAndContinue; it holds CryptoUrl
        /// followed by the Base64 of the protected credentials, which OnLoaded decodes.
        /// </summary>
        public string EncodedDeviceIp
        {
            get
            {
                return _EncodedDeviceIp;
            }
        }

        public string DeviceIp
        {
            get
            {
                if (!this.Device.IsHx1Source)
                {
                    return this.Ip;
                }

                return string.Concat(this.Device.IpSchema, "://", this.Ip);
            }
        }

        public NetworkModel()
        {
        }

        /// <summary>
        /// Ip goes through its setter, so a scheme prefix is stripped, but _Device is still null
        /// there so no address test runs. The other fields are written directly: no notifications,
        /// and UseSecureConnection is set without the SonyCamera check.
        /// </summary>
        public NetworkModel(string ipAddress, string deviceName, string deviceChannel, NetworkDeviceType deviceType, bool useSecurity = false, string encodedIpAddress = null)
        {
            this.Ip = ipAddress;

            this._DeviceName = deviceName;
            this._DeviceChannel = deviceChannel;
            this._Device = new NetworkDevice(deviceType);
            this._DeviceIndex = (int)this._Device.DeviceType;
            this.UseSecureConnection.Value = useSecurity;

            this._EncodedDeviceIp = encodedIpAddress;
        }

        /// <summary>
        /// Same as above but keeps the given device instance; device must not be null, since its
        /// DeviceType is read at once.
        /// </summary>
        public NetworkModel(string ipAddress, string deviceName, string deviceChannel, NetworkDevice device, bool useSecurity = false, string encodedIpAddress = null)
        {
            this.Ip = ipAddress;

            this._DeviceName = deviceName;
            this._DeviceChannel = deviceChannel;
            this._Device = device;
            this._DeviceIndex = (int)this._Device.DeviceType;
            this.UseSecureConnection.Value = useSecurity;

            this._EncodedDeviceIp = encodedIpAddress;
        }

        public override object Clone()
        {
            // Passes the raw _DeviceName so a missing name keeps its fallback, but reads
            // DeviceChannel through the getter, so a missing channel becomes "Chan 1" in the copy.
            // The device is rebuilt from its type rather than shared.
            return new NetworkModel(Ip, _DeviceName, DeviceChannel, Device.DeviceType, UseSecureConnection.Value, this._EncodedDeviceIp);
        }

        string IDataErrorInfo.Error
        {
            get { return null; }
        }

        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                if (columnName == "Ip")
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch(this.Ip == null ? "" : this.Ip.ToLower().Replace("https://", "").Replace("http://", ""), @"^[a-z0-9-.]+[.][a-z0-9-.]+$") == false)
                    {
                        this.IsValid.Value = false;
                        return "IP or Domains only. Ex: 192.0.2.0 or example.com";
                    }
                    else
                    {
                        this.IsValid.Value = true;
                    }
                }

                return null;
            }
        }

        public ICommand LoadedCommand
        {
            // A new command is built on each read.
            get { return new DelegateCommand<object>(OnLoaded); }
        }

        /// <summary>
        /// Builds one NetworkDevice per enum member. Clicking one goes through the full Device
        /// setter, then closes the drop-down and shows the name on MenuRoot, which OnLoaded must
        /// already have set from the toggle button. NDISource sits at the top level; every other
        /// type goes in a "Devices" submenu that opens on hover.
        /// </summary>
        private void PopulateDevicesMenu(Menu menu)
        {
            var items = new List<NetworkDevice>();

            Components.UI.Controls.ControlsHelper.ForEach(Enum.GetValues(typeof(NetworkDeviceType)).Cast<NetworkDeviceType>(), x =>
            {
                items.Add(new NetworkDevice(x));
            });

            items.ForEach(x => x.Click += (e, @as) =>
            {
                this.Device = x;
                this.MenuRoot.IsChecked = false;
                this.MenuRoot.Content = x.ToString(); 
            });

            // Single needs exactly one NDISource entry, which one item per enum member provides.
            var ndiDevice = items.Single(x => x.DeviceType == NetworkDeviceType.NDISource);
            items.Remove(ndiDevice);

            var vendor = new MenuItem() { Header = "Devices" };
            vendor.MouseEnter += (e, x) => vendor.IsSubmenuOpen = true;
            vendor.MouseLeave += (e, x) => vendor.IsSubmenuOpen = false;

            items.ForEach(x =>
            {
                vendor.Items.Add(x);
            });

            menu.Items.Add(ndiDevice);
            menu.Items.Add(vendor);
        }

        // The button used to drop the menu
        private ToggleButton MenuRoot;

        /// <summary>
        /// Dispatches on the loaded control, matched by type and Name. The last part runs for any
        /// other parameter, and only when a secure login and encoded credentials exist; it expects
        /// a PasswordBox to receive the password.
        /// </summary>
        public void OnLoaded(object parameter)
        {
            var menu = parameter as Menu;
            if(menu != null && menu.Name.Equals("NetworkDevicesDropdownMenu"))
            {
                PopulateDevicesMenu(menu);
                return;
            }

            var toggleMenu = parameter as ToggleButton;
            if (toggleMenu != null && toggleMenu.Name.Equals("NetworkDevicesDropdownButton"))
            {
                this.MenuRoot = toggleMenu;
                this.MenuRoot.Content = this.Device.ToString();
                return;
            }

            var passwordBox = parameter as PasswordBox;
            if (this.UseSecureConnection.Value && !string.IsNullOrEmpty(this._EncodedDeviceIp))
            {
                // retreive stored password
                try
                {
                    // Reverses the storage format: drop the CryptoUrl prefix, then Base64-decode
                    // the protected bytes.
                    byte[] bufferEntropy = Convert.FromBase64String(this._EncodedDeviceIp.Replace(NetworkModel.CryptoUrl, ""));
                    IntPtr buffer_b = Marshal.AllocHGlobal(bufferEntropy.Length);
                    Marshal.Copy(bufferEntropy, 0, buffer_b, bufferEntropy.Length);

                    // PasswordEntropy must match the entropy used when protecting, or unprotecting
                    // fails.
                    byte[] entropy_bufferEntropyTmp = Encoding.ASCII.GetBytes(NetworkModel.PasswordEntropy);
                    IntPtr entropy_b = Marshal.AllocHGlobal(entropy_bufferEntropyTmp.Length);
                    Marshal.Copy(entropy_bufferEntropyTmp, 0, entropy_b, entropy_bufferEntropyTmp.Length);

                    DATA_BLOB buffer_blob = new DATA_BLOB(buffer_b, bufferEntropy.Length);
                    DATA_BLOB entropy_blob = new DATA_BLOB(entropy_b, entropy_bufferEntropyTmp.Length);
                    DATA_BLOB plainBlob = new DATA_BLOB();

                    CRYPTPROTECT_PROMPTSTRUCT prompt = new CRYPTPROTECT_PROMPTSTRUCT();
                    // Machine scope matches the flag used by CryptProtectData below, so the data
                    // unprotects for any user on this machine but not on another one.
                    bool outcome = CryptUnprotectData(ref buffer_blob, null, ref entropy_blob, IntPtr.Zero, ref prompt, CryptProtectFlags.CRYPTPROTECT_LOCAL_MACHINE, ref plainBlob);
                    byte[] passowrdBytes = new byte[plainBlob.cbData];

                    Marshal.Copy(plainBlob.pbData, passowrdBytes, 0, plainBlob.cbData);
                    Uri uri = new Uri(System.Text.Encoding.Default.GetString(passowrdBytes));

                    // The username and password were escaped when stored, and the first colon
                    // separates them.
                    if (uri.UserInfo.Contains(':'))
                    {
                        this.Username.Value = Uri.UnescapeDataString(uri.UserInfo.Split(':')[0]);
                        passwordBox.Password = Uri.UnescapeDataString(uri.UserInfo.Split(':', 2)[1]);
                    }
                    // Goes through the Ip setter, so the current device retests the restored
                    // address.
                    this.Ip = uri.Host;
                }
                catch
                {
                    // Any failure, such as bad Base64 or text that is not a URI, ends here with a
                    // message; nothing is rethrown.
                    System.Windows.Forms.MessageBox.Show("Stored IP not recognized. Please check all camera fields are correct.");
                }
            }
        }

        public ICommand EncryptPasswordAndContinueCommand
        {
            get { return new DelegateCommand<object>(EncryptPasswordAndContinue); }
        }

        /// <summary>
        /// Without a secure login it just closes the dialog with a true result. Otherwise a
        /// PasswordBox parameter is checked and its login encrypted into _EncodedDeviceIp first; a
        /// failed length check shows a message and returns, leaving the dialog open.
        /// </summary>
        public void EncryptPasswordAndContinue(object parameter)
        {
            if (!this.UseSecureConnection.Value)
            {
                this.DialogResult = true;
                if (this.TemplatedDialog != null && this.TemplatedDialog.IsVisible)
                {
                    this.TemplatedDialog.DialogResult = true;
                    this.TemplatedDialog.Close();
                }
            }
            else
            {
                var passwordBox = parameter as PasswordBox;

                if (passwordBox != null)
                {
                    // Username is never null, so this rejects a missing name or one shorter than
                    // three characters.
                    if (this.Username != null && (this.Username.Value == null || this.Username.Value.Length < 3))
                    {
                        System.Windows.Forms.MessageBox.Show("Username must be at least 3 characters long.");
                        return;
                    }

                    if (passwordBox.Password.Length < 4)
                    {
                        System.Windows.Forms.MessageBox.Show("Password must be at least 4 characters long.");
                        return;
                    }

                    try
                    {
                        string valueTmp = this.Device.IpSchema + @"://" + Uri.EscapeDataString(this.Username?.ToString()) + ":" + Uri.EscapeDataString(passwordBox.Password) + "@" + this.Ip;
                        byte[] bufferEntropy = Encoding.ASCII.GetBytes(valueTmp);
                        IntPtr buffer_b = Marshal.AllocHGlobal(bufferEntropy.Length);
                        Marshal.Copy(bufferEntropy, 0, buffer_b, bufferEntropy.Length);

                        byte[] entropy_bufferEntropyTmp = System.Text.Encoding.ASCII.GetBytes(NetworkModel.PasswordEntropy);
                        IntPtr entropy_b = Marshal.AllocHGlobal(entropy_bufferEntropyTmp.Length);
                        Marshal.Copy(entropy_bufferEntropyTmp, 0, entropy_b, entropy_bufferEntropyTmp.Length);

                        DATA_BLOB buffer_blob = new DATA_BLOB(buffer_b, bufferEntropy.Length);
                        DATA_BLOB entropy_blob = new DATA_BLOB(entropy_b, entropy_bufferEntropyTmp.Length);
                        DATA_BLOB encryptedBlob = new DATA_BLOB();

                        CRYPTPROTECT_PROMPTSTRUCT prompt = new CRYPTPROTECT_PROMPTSTRUCT();
                        // Local-machine scope with PasswordEntropy; OnLoaded uses the same pair to
                        // read this back.
                        bool outcome = CryptProtectData(ref buffer_blob, null, ref entropy_blob, IntPtr.Zero, ref prompt, CryptProtectFlags.CRYPTPROTECT_LOCAL_MACHINE, ref encryptedBlob);
                        byte[] encryptedBytes = new byte[encryptedBlob.cbData];
                        Marshal.Copy(encryptedBlob.pbData, encryptedBytes, 0, encryptedBlob.cbData);
                        string passwordTmp = System.Convert.ToBase64String(encryptedBytes);

                        this._EncodedDeviceIp = CryptoUrl + passwordTmp;
                    }
                    catch
                    {
                        // On failure the secure flag is dropped and the dialog still closes with a
                        // true result below, so the entry is kept without a login.
                        this.UseSecureConnection.Value = false;
                        System.Windows.Forms.MessageBox.Show("Failed to store password. Please attempt to re-edit or call customer support. http://www.support.example/contact-us.html");
                    }
                }

                // Also reached when the parameter was not a PasswordBox, in which case nothing was
                // encrypted.
                this.DialogResult = true;
                if (this.TemplatedDialog != null && this.TemplatedDialog.IsVisible)
                {
                    this.TemplatedDialog.DialogResult = true;
                    this.TemplatedDialog.Close();
                }
            }
        }

        /// <summary>
        /// Marks an encoded value; OnLoaded removes it before Base64 decoding.
        /// </summary>
        public const string CryptoUrl = "NDI-HX-CRYPTO-V1://";
        /// <summary>
        /// Must stay the same between protecting and unprotecting, or stored logins cannot be read
        /// back.
        /// </summary>
        public const string PasswordEntropy = "PASSWORD_ENTROPY_PLACEHOLDER";
    }

    /// <summary>
    /// The static constructor runs once, on first use, so the lists are a snapshot of Ethernet
    /// adapters that were up then. _InterfaceNames starts with an "Auto (Preferred)" entry, so name
    /// i+1 belongs to _NewtorkInterfaces[i].
    /// </summary>
    public static class NicInfo
    {
        public static readonly List<string> _InterfaceNames = new List<string>();
        public static readonly List<NetworkInterface> _NewtorkInterfaces = new List<NetworkInterface>();

        static NicInfo()
        {
            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                && x.OperationalStatus == OperationalStatus.Up);

            _NewtorkInterfaces.AddRange(adapters);

            _InterfaceNames.Add("Auto (Preferred)");
            _NewtorkInterfaces.ForEach(x => _InterfaceNames.Add(x.Name));
        }

        /// <summary>
        /// Exact, case-sensitive name match; "Auto (Preferred)" or an unknown name gives null.
        /// </summary>
        public static NetworkInterface GetInterface(string name) =>
            _NewtorkInterfaces.FirstOrDefault(x => x.Name.Equals(name));

        public static IPAddress GetIpV4Address(string name) => GetIpV4Address(GetInterface(name));

        public static IPAddress GetIpV4Address(NetworkInterface netInterface)
        {
            foreach (var addr in netInterface.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return addr.Address;
                }
            }

            return IPAddress.Any;
        }

        public static NetworkInterface GetInterfaceFromIp(string ip)
        {
            if (ip.Contains('/'))
            {
                ip = ip.Split('/')[0];
            }

            bool ableToexecuteIPAddress = IPAddress.TryParse(ip, out IPAddress address);
            if (!ableToexecuteIPAddress) return null;

            return _NewtorkInterfaces
                .Where(x => GetIpV4Address(x).ToString().Equals(ip))
                .FirstOrDefault();
        }
    }
}
