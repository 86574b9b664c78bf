using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Application.NDI.Router
{
    public static class Utilities
    {
        public static readonly string STUDIO_MONITOR_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\Studio Monitor\\Application.Network.StudioMonitor.x64.exe");

        private static readonly string CONFIG_FILE_PATH = Environment.GetEnvironmentVariable("AllUsersProfile") + "\\NDI\\ndi-config.v1.json";
        private const string HKLM_NDI_KEY = "HKEY_LOCAL_MACHINE\\Software\\NDI";
        private static readonly string SETTINGS_FOLDER = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NDI", "Router");

        /// <summary>The file of the layout that is loaded at start and saved on close.</summary>
        public static string GetSerializationPath() => Path.Combine(SETTINGS_FOLDER, "RouterSettings.json");

        /// <summary>The file a preset button stores its layout in.</summary>
        public static string GetPresetFilePath(int presetIndex) => Path.Combine(SETTINGS_FOLDER, $"Preset{presetIndex}.json");

        /// <summary>
        /// The NDI machine name: the registry, then the "ndi.machinename" entry of the NDI config file, then the DNS host name.
        /// </summary>
        public static string FindMachineName()
        {
            string machineName;
            try
            {
                machineName = Registry.GetValue(HKLM_NDI_KEY, "MachineName", null) as string;
            }
            catch
            {
                machineName = string.Empty;
            }

            if (string.IsNullOrEmpty(machineName))
            {
                try
                {
                    JObject configJson = JObject.Parse(File.ReadAllText(CONFIG_FILE_PATH));
                    if (configJson["ndi"] != null && configJson["ndi"]["machinename"] != null)
                    {
                        machineName = configJson["ndi"]["machinename"].ToString();
                    }
                }
                catch
                {
                    machineName = string.Empty;
                }
            }

            if (string.IsNullOrEmpty(machineName))
            {
                machineName = Dns.GetHostName();
            }

            return machineName;
        }

        /// <summary>The nearest visual parent of type T, or null.</summary>
        public static T GetVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = child == null ? null : VisualTreeHelper.GetParent(child);
            while (parent != null && parent is not T)
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }
    }
}
