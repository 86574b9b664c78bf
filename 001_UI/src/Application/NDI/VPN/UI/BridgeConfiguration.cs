using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading;

namespace Application.NDI.VPN.UI
{
    /// <summary>
    /// Keeps the bridge VPN settings file at one path. Every read, key encode and save runs under
    /// one named system mutex, so other processes that open the same mutex name take turns with it.
    /// </summary>
    class BridgeConfiguration
    {
        private string _path = string.Empty;
        Mutex _mutex;
        private KeyDecoder _keyDecoder;

        private const string MUTEX_NAME = "BridgeMutex";
        private const string FALLBACK_PATH = @"C:\ProgramData";
        private const int WAIT_TO_FILE_CLOSE = 200;

        /// <summary>
        /// The path is taken as given and not checked here. Read does nothing when no file exists
        /// at the path.
        /// </summary>
        public BridgeConfiguration(string path)
        {
            _path = path;
            _keyDecoder = new KeyDecoder();
            // Created without taking ownership. Each method calls WaitOne and then releases the
            // mutex in its finally block.
            _mutex = new Mutex(false, MUTEX_NAME);
        }


        /// <summary>
        /// Destructor of class BridgeConfiguration
        /// </summary>
        ~BridgeConfiguration()
        {
            if (_mutex != null)
            {
                _mutex.Close();
                _mutex.Dispose();
                _mutex = null;
            }
        }

        #region Properties

        public bool HostTabSelected { get; private set; }
        public bool JoinTabSelected { get; private set; }
        public bool LocalTabSelected { get; private set; }

        public static string HostEncryptionPlain { get; set; }

        public static string JoinEncryptionPlain { get; set; }

        static bool useBridgeFallbackConfigPath = false;
        public static bool UseBridgeFallbackConfigPath
        {
            get => useBridgeFallbackConfigPath;
            set => useBridgeFallbackConfigPath = value;
        }

        /// <summary>
        /// Has no setter in this class, so it stays false unless code here changes it. Only
        /// UseBridgeFallbackConfigPath switches the paths to the fallback directory.
        /// </summary>
        static bool useFallbackForDebugging = false;

        /// <summary>
        /// Return concrete Bridge VPN Path
        /// </summary>
        /// <returns></returns>
        public static string GetBridgeVpnPath()
        {
            // Not in fallback mode, the temp directory gets the assembly GUID joined on as a raw
            // string. This only works while GetTempPath ends in a separator, which it does on
            // Windows.
            return isBridgeUsingFallbackDirectory() ?
                Path.Combine(@"C:\ProgramData\NDI\NDI_Bridge\vpn.json")
                : Path.Combine(Path.GetTempPath() + App.ProgramInfo.AssemblyGuid + @"\NDI\NDI_Bridge\vpn.json");
        }

        /// <summary>
        /// Return boolean value for fallback path to produce config files: dst(to HX), src(to HX), ndi_bridge_vpn.ndibridge
        /// </summary>
        /// <returns></returns>
        public static bool isBridgeUsingFallbackDirectory()
        {
            return (UseBridgeFallbackConfigPath || useFallbackForDebugging) ? true: false;
        }

        /// <summary>
        /// Migration function for switch config location to /ProgramData for NDIBridge from version 5.5.3
        /// </summary>
        public static void NeedCopyBridgeConfigFileFromOldLocation()
        {
            // Copies only when the new file is missing and the old one exists, so a file already
            // at the new location is never overwritten. When the fallback path is off, both paths
            // are the same and nothing is copied.
            string oldPath = GetBridgeVpnOldConfigPath();
            string newPath = GetBridgeVpnConfigPath();

            if (!File.Exists(newPath) && File.Exists(oldPath))
            {
                // File.Copy does not create directories, so the ProgramData folder is made first.
                Directory.CreateDirectory(Path.GetDirectoryName(newPath));
                File.Copy(oldPath, newPath);
            }
        }

        /// <summary>
        /// Return OLD path for Bridge VPN configuration
        /// </summary>
        /// <returns></returns>
        public static string GetBridgeVpnOldConfigPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                + @"\NDI\NDI_Bridge\ndi_bridge_vpn.ndibridge");
        }

        /// <summary>
        /// Return new path for Bridge VPN configuration
        /// </summary>
        /// <returns></returns>
        public static string GetBridgeVpnConfigPath()
        {
            return isBridgeUsingFallbackDirectory() ?
                Path.Combine(@"C:\ProgramData\NDI\NDI_Bridge\ndi_bridge_vpn.ndibridge")
                : GetBridgeVpnOldConfigPath();
        }


        /// <summary>
        /// Return path for Destination config (to HX) for Bridge VPN
        /// </summary>
        /// <returns></returns>
        public static string GetBridgeDstConfigHXPath()
        {
            return isBridgeUsingFallbackDirectory() ?
                Path.Combine(@"C:\ProgramData\NDI\NDI_Bridge\dst config(to HX).json")
                : Path.Combine(Path.GetTempPath() + App.ProgramInfo.AssemblyGuid + @"\NDI\NDI_Bridge\dst config(to HX).json");
        }

        /// <summary>
        /// Return path for Source config (to HX) for Bridge VPN
        /// </summary>
        /// <returns></returns>
        public static string GetBridgeSrcConfigHXPath()
        {
            return isBridgeUsingFallbackDirectory() ?
                Path.Combine(@"C:\ProgramData\NDI\NDI_Bridge\src config(to HX).json")
                : Path.Combine(Path.GetTempPath() + App.ProgramInfo.AssemblyGuid + @"\NDI\NDI_Bridge\src config(to HX).json");
        }

        /// <summary>
        /// Return path for config (v1) for Bridge VPN
        /// </summary>
        /// <returns></returns>
        public static string GetNdiConfigurationV1Path()
        {
            // Unlike the other paths, the non-fallback location here comes from
            // CommonApplicationData and not from the temp directory.
            return isBridgeUsingFallbackDirectory() ?
                Path.Combine(@"C:\ProgramData\Zennonia\NDI\ndi-config.v1.json")
                : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                + @"\Newtek\NDI\ndi-config.v1.json";
        }

        #endregion

        /// <summary>
        /// Reads the bridge vpn configuration file
        /// </summary>
        public void Read(ref Rootobject root)
        {
            try
            {
                // WaitOne sits inside the try block, so if it throws, the finally block still
                // calls ReleaseMutex on a mutex this thread does not own. That call then throws an
                // exception of its own.
                _mutex.WaitOne();

                // File exists ?
                if (File.Exists(_path))
                {
                    // Data returned from file
                    string data = string.Empty;

                    // Setup decoder
                    _keyDecoder = new KeyDecoder();

                    // Read all data from file
                    data = File.ReadAllText(_path);

                    // Deserialize back to the Root... object
                    root = JsonConvert.DeserializeObject<Rootobject>(data);

                    // Did deserialize work ?
                    if (root != null)
                    {
                        // Make the ports positive
                        root.Host.port = Math.Abs(root.Host.port);

                        root.Join.port = Math.Abs(root.Join.port);

                        // Decode Host Authentication key
                        HostEncryptionPlain = _keyDecoder.DecodeKey(root.Host.encryption);

                        // If length if zero then create a new random key
                        HostEncryptionPlain = !string.IsNullOrEmpty(HostEncryptionPlain)
                            ? HostEncryptionPlain
                            : RandomSecurityKey.GenerateRandomSecurityKey();

                        // Decode Join Authentication kwy
                        JoinEncryptionPlain = _keyDecoder.DecodeKey(root.Join.encryption);
                        // The join key is allowed to be empty. No random key is made for it.
                        JoinEncryptionPlain = JoinEncryptionPlain != null ? JoinEncryptionPlain : string.Empty;

                        // Save off the tab selected options
                        HostTabSelected = root.Host.tabselected;
                        JoinTabSelected = root.Join.tabselected;
                        LocalTabSelected = root.Local.tabselected;
                    }
                    else
                    {
                        throw new Exception("ERROR: Could not deserialize JSON file.");
                    }
                }
            }
            catch (Exception exc)
            {
                NDIVPNModel.Log(exc.Message, "");
                // Rethrowing with "throw exc" resets the stack trace to this line.
                throw exc;
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }


        /// <summary>
        /// Encodes the keys.
        /// </summary>
        /// <param name="root">The root.</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public void EncodeKeys(Rootobject root)
        {
            KeyEncoder keyEncoder = new KeyEncoder();
            try
            {
                _mutex.WaitOne();
                // Encode the Host's key
                root.Host.encryption = keyEncoder.EncodeKey(HostEncryptionPlain);
                // Encode the Join's Key
                root.Join.encryption = keyEncoder.EncodeKey(JoinEncryptionPlain);
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally { _mutex.ReleaseMutex(); }
        }


        /// <summary>
        /// Save the file back to disk.
        /// </summary>
        /// <param name="root">The root.</param>
        /// <exception cref="Exception"></exception>
        public void Save(Rootobject root)
        {
            // A null root is ignored silently and no file is written.
            if (root == null) return;
            try
            {
                _mutex.WaitOne();

                // StreamWriter truncates the file and overwrites it. A failure partway through the
                // write can leave the file partly written.
                using (StreamWriter file = new StreamWriter(_path))
                using (JsonWriter writer = new JsonTextWriter(file))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    serializer.Serialize(writer, root);
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                // Holds the mutex about 200 ms after the writer is disposed, so other processes
                // wait before they can reopen the file. This delay also runs when serialization
                // fails.
                Thread.Sleep(WAIT_TO_FILE_CLOSE);
                _mutex.ReleaseMutex();
            }
        }

    }
}
