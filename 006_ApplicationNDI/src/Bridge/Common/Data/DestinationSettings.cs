/*
 * Settings saved to "dest_config.json" that group NDI options under the "ndi" key and ProxyHX
 * encoder options under "proxyhx". The WriteOnlySettings attribute marks the class.
 */
using Application.NDI.Common;
using Application.NDI.Common.Attributes;
using Application.NDI.Common.Serialization.NDI;

using System.Text.Json.Serialization;

namespace Application.NDI.Bridge.Common.Data
{
    [WriteOnlySettings]
    public sealed class DestinationSettings 
        : ApplicationSettings
    {
        public override string GetSettingsFileName()
            => @"dest_config.json";

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"ndi")]
        public NDIRoot NDIRoot { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"proxyhx")]
        public ProxyHXRoot ProxyHXRoot { get; set; }

        /// <summary>
        /// Both roots are created here, so a fresh instance never exposes a null section.
        /// </summary>
        public DestinationSettings()
        {
            this.NDIRoot = new NDIRoot();
            this.ProxyHXRoot = new ProxyHXRoot();
        }
    }
}
