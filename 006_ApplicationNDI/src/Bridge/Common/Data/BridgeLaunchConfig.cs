/*
 * Holds the launch options for a bridge as a reactive data object that serves as both connection
 * data and bridge data. Most properties are written to JSON under short keys such as "host",
 * "srcgroups" or "bufferdelay". GroupNames and UseAccessManagerGroups carry JsonIgnore, so they
 * exist only in memory.
 */
using System.Text.Json.Serialization;

namespace Application.NDI.Bridge.Common.Data
{
    public class BridgeLaunchConfig
        : IConnectionData
        , IBridgeData
    {
        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonIgnore]
        public string GroupNames { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonIgnore]
        public bool UseAccessManagerGroups { get; set; }

        /// <summary>
        /// The nullable flags Host, Join, NoLocal, Ntk and Reflect can be left unset, which is
        /// distinct from an explicit false.
        /// </summary>
        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"host")]
        public bool? Host { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"join")]
        public bool? Join { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"address")]
        public string IPAddressString { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"port")]
        public ushort Port { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"nolocal")]
        public bool? NoLocal { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"srcgroups")]
        public string SourceGroups { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"secure")]
        public string EncryptionKey { get; set; }

        /// <summary>
        /// Stored under the JSON key "bufferdelay" even though the property is named BufferLength.
        /// </summary>
        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"bufferdelay")]
        public uint BufferLength { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"id")]
        public string BridgeName { get; set; }

        /// <summary>
        /// Ntk and Reflect start as true and Diag as "info", so a new config carries these values
        /// until something changes them.
        /// </summary>
        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"ntk")]
        public bool? Ntk { get; set; } = true;

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"reflect")]
        public bool? Reflect { get; set; } = true;

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"diag")]
        public string Diag { get; set; } = "info";
    }
}
