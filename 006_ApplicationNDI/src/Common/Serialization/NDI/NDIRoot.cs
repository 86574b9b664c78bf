using System.Text.Json.Serialization;

namespace Application.NDI.Common.Serialization.NDI
{
    /// <summary>The "ndi" section of an NDI config file; a null section is left out of the file.</summary>
    public class NDIRoot
    {
        [JsonPropertyName("machinename")]
        public string MachineName { get; set; }

        [JsonPropertyName("groups")]
        public Groups Groups { get; set; } = new Groups();

        [JsonPropertyName("networks")]
        public Networks Networks { get; set; }

        [JsonPropertyName("tcp")]
        public TCP TCP { get; set; }

        [JsonPropertyName("rudp")]
        public RUDP RUDP { get; set; }

        [JsonPropertyName("unicast")]
        public Unicast Unicast { get; set; }
    }

    public class Groups
    {
        /// <summary>The groups to send in, comma separated.</summary>
        [JsonPropertyName("send")]
        public string Send { get; set; }

        /// <summary>The groups to receive from, comma separated.</summary>
        [JsonPropertyName("recv")]
        public string Receive { get; set; }

        [JsonPropertyName("recv_regex")]
        public string ReceiveRegex { get; set; }
    }

    public class Networks
    {
        /// <summary>The discovery server as "host:port".</summary>
        [JsonPropertyName("discovery")]
        public string DiscoveryServer { get; set; }
    }

    public class Send
    {
        [JsonPropertyName("enable")]
        public bool Enable { get; set; }
    }

    public class TCP
    {
        [JsonPropertyName("send")]
        public Send Send { get; set; } = new Send();
    }

    public class RUDP
    {
        [JsonPropertyName("send")]
        public Send Send { get; set; } = new Send();
    }

    public class Unicast
    {
        [JsonPropertyName("send")]
        public Send Send { get; set; } = new Send();
    }
}
