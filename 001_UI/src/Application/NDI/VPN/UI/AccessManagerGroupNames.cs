/*
 * Reads a JSON configuration file, whose path BridgeConfiguration supplies at construction, and
 * returns the NDI receive group name from it, with "Public" as the fallback. ConfigurationData,
 * Ndi and Groups mirror the file's ndi.groups shape for deserialization.
 */
using Newtonsoft.Json;
using System.IO;

namespace Application.NDI.VPN.UI
{
    public class AccessManagerGroupNames
    {
        #region Public Properties
        public string ConfigFileLocation { get; set; }
        public ConfigurationData ConfigData { get; set; }
        public string GetDefaultGroupName
        {
            // The file is read again on every get, so later edits to it are picked up, and any
            // exception from reading or parsing is swallowed and gives the fallback.
            get
            {
                string str = string.Empty;
                try
                {
                    ReadData();
                    str = ConfigData?.ndi.groups.recv;
                }
                catch { }
                if (!string.IsNullOrEmpty(str))
                {
                    return str;
                }
                return "Public";
            }
        }
        #endregion
        public AccessManagerGroupNames()
        {
            ConfigFileLocation = BridgeConfiguration.GetNdiConfigurationV1Path();
        }

        private void ReadData()
        {
            // When the file is missing, ConfigData keeps whatever an earlier read stored.
            if (File.Exists(ConfigFileLocation))
            {
                string json = File.ReadAllText(ConfigFileLocation);
                ConfigData = JsonConvert.DeserializeObject<ConfigurationData>(json);
            }
        }
    }

    public class ConfigurationData
    {
        public Ndi ndi { get; set; }
        /// <summary>
        /// The constructors create ndi and groups up front, so JSON that omits them still yields a
        /// null recv.
        /// </summary>
        public ConfigurationData()
        {
            ndi = new Ndi();
        }
    }

    public class Ndi
    {
        public Ndi()
        {
            groups = new Groups();
        }
        public string machinename { get; set; }
        public Groups groups { get; set; }
    }

    public class Groups
    {
        public string send { get; set; }
        public string recv { get; set; }
    }
}
