/*
 * Settings saved to "src_config.json" that hold only the NDI options, under the "ndi" key.
 */
using Application.NDI.Common;
using Application.NDI.Common.Attributes;
using Application.NDI.Common.Serialization.NDI;
using System.Text.Json.Serialization;

namespace Application.NDI.Bridge.Common.Data
{
    [WriteOnlySettings]
    public sealed class SourceSettings
        : ApplicationSettings
    {
        public override string GetSettingsFileName()
            => @"src_config.json";

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"ndi")]
        public NDIRoot NDIRoot { get; set; } = default;

        /// <summary>
        /// Replaces the default null NDIRoot so the section always exists on a new instance.
        /// </summary>
        public SourceSettings()
        {
            this.NDIRoot = new NDIRoot();
        }
    }
}
