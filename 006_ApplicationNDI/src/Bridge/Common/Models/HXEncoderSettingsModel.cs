using Application.NDI.Common;
using Application.NDI.Bridge.Common.Data;
using ReactiveUI.Fody.Helpers;

namespace Application.NDI.Bridge.Common.Models
{
    /// <summary>
    /// Provides encoder settings for HX encoding.
    /// </summary>
    public class HXEncoderSettingsModel : ReactiveObject, IHXEncoderSettingsData
    {
        /// <summary>
        /// Gets or sets the <see cref="Quality"/> of the video encoded via HX.
        /// </summary>
        [Reactive]
        public uint Quality { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="SelectedGPU"/> the VPN is to run on.
        /// </summary>
        [Reactive]
        public string SelectedGPU { get; set; }

        /// <summary>
        /// Gets or sets the compression output type.
        /// </summary>
        [Reactive]
        public NDIOutputType Output { get; set; }
        
        /// <summary>
        /// Gets or sets the encoder type this VPN will use.
        /// </summary>
        [Reactive]
        public EncoderType Encoder { get; set; }

        /// <summary>
        /// Gets or sets whether to disable certain functionality of the
        /// SDK, so that NDI3/4 API will load the corresponding DLL.
        /// </summary>
        [Reactive]
        public bool NDI4CompatibilityMode { get; set; }
    }
}
