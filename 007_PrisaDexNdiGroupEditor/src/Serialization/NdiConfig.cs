/*
 * Loads the NDI configuration file into a JSON tree and binds each mapped JValue field to its
 * property in that tree. Missing properties are created with the field's default. The fields write
 * straight into this shared tree, so Save only needs to serialize the tree back to the same path.
 * The base constructor builds the path map before this constructor calls Load, which depends on
 * that map.
 */
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using PrisaDex.NdiGroupEditor.Attributes;
using Newtonsoft.Json.Linq;

namespace PrisaDex.NdiGroupEditor.Serialization
{
    [Path("ndi")]
    public sealed class NdiConfig : JRoot
    {
        #region Fields

        private JObject? _workingCopy = null;

        /// <summary>
        /// Fallback document with an empty "ndi" object, so every mapped key is created from its
        /// default.
        /// </summary>
        private const string FAULT_STR = "{ \"ndi\": {}}";

        #endregion

        #region Properties

        [Path("machinename")]
        public readonly JValue<string> Proxy = new(string.Empty);

        [Path("tcp.recv.enable")]
        public readonly JValue<bool?> TcpRecvEnabled = new (true);

        [Path("rudp.recv.enable")]
        public readonly JValue<bool?> UdpRecvEnabled = new(true);

        [Path("groups.send")]
        public readonly JValue<string> GroupsSend = new(string.Empty);

        [Path("groups.recv")]
        public readonly JValue<string> GroupsRecv = new(string.Empty);

        [Path("unicast.recv.enable")]
        public readonly JValue<bool?> UnicastRecvEnabled = new(true);

        [Path("networks.ips")]
        public readonly JValue<string> NetworkIps = new(string.Empty);
        
        [Path("networks.discovery")]
        public readonly JValue<string> NetworkDiscovery = new(string.Empty);

        [Path("adapters.allowed")]
        public readonly JValue<string[]> PreferredAdapters = new(System.Array.Empty<string>());

        /// <summary>
        /// Defaults apply only to keys that are missing: Load writes JToken.FromObject(1) for an
        /// absent "ndi.multicast.send.ttl".
        /// </summary>
        [Path("multicast.send.ttl")]
        public readonly JValue<int?> MulticastSendTtl = new(1);

        [Path("multicast.send.enable")]
        public readonly JValue<bool?> MulticastSendEnabled = new(false);

        [Path("multicast.send.netmask")]
        public readonly JValue<string> MulticastSendNetmask = new("255.255.0.0");

        [Path("multicast.send.netprefix")]
        public readonly JValue<string> MulticastSendNetPrefix = new("239.255.0.0");
        #endregion

        #region Constructors

        public NdiConfig() => Load();

        #endregion

        #region Public Functions
        public void Save()
        {
            if (_workingCopy is null)
                return;

            // Writes the whole tree, including any defaults Load inserted, and overwrites the
            // file.
            File.WriteAllText(Constants.NET_CONFIG_PATH, _workingCopy.ToString());
        }

        public void Load()
        {
            try
            {
                try
                {
                    // A missing file is first created with the fallback text, so the read below
                    // and later saves work on a real file.
                    if (!File.Exists(Constants.NET_CONFIG_PATH))
                    {
                        File.WriteAllLines(Constants.NET_CONFIG_PATH, new[] { FAULT_STR });
                    }

                    var text = File.ReadAllText(Constants.NET_CONFIG_PATH);
                    _workingCopy = JObject.Parse(text);
                }
                catch
                {
                    // A file that cannot be written, read or parsed is replaced in memory only.
                    // The disk keeps the old text until Save.
                    _workingCopy = JObject.Parse(FAULT_STR);
                }

                // SelectToken treats each dotted key as nested property names. A match binds to
                // the token's parent JProperty, so later writes replace that property's value in
                // place.
                foreach (var item in KeyValuePairs)
                {
                    var jClass = _workingCopy?.SelectToken(item.Key)?.Parent as JProperty;
                    if (jClass is not null)
                    {
                        item.Value.BackingProperty = jClass;
                        continue;
                    }
                    var parts = item.Key.Split('.');
                    // Example: for "ndi.multicast.send.ttl" on {"ndi":{}}, "ndi" already exists,
                    // "multicast" and "send" are added as empty objects, and "ttl" is added with
                    // the value 1.
                    JToken current = _workingCopy!;
                    // Loop through each part of the path
                    var value = JToken.FromObject(item.Value.DefaultValue);
                    for (int i = 0; i < parts.Length; i++)
                    {
                        string part = parts[i];
                        bool isLast = i == parts.Length - 1;

                        // Each part holds no dots, so this looks only at a direct child of
                        // current.
                        var child = current.SelectToken(part);
                        // A non-object where nesting is expected is replaced by an empty object.
                        if (!isLast && child is not null and not JObject)
                            child = ((JProperty)child.Parent!).Value = new JObject();
                        // Check if the current token exists
                        if (child == null)
                        {
                            // If it doesn't exist, create a new token
                            JToken newToken = isLast ? value : new JObject();
                            ((JObject)current).Add(part, newToken);
                            // Selected again so that current is the token actually stored in the
                            // tree.
                            current = current.SelectToken(part);
                        }
                        else
                        {
                            current = child;

                            // If this is the last part and the token exists, update it
                            if (isLast)
                            {
                                // An existing leaf reached here is overwritten with the default
                                // rather than kept.
                                current.Replace(value);
                            }
                        }
                    }

                    // The lookup now succeeds and gives the property to bind. If any step threw,
                    // the outer catch ends the loop, and the remaining fields stay unbound.
                    jClass = _workingCopy?.SelectToken(item.Key)?.Parent as JProperty;
                    item.Value.BackingProperty = jClass!;
                }
            }
            catch { }
        }
        #endregion
    }
}
