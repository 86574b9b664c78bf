using Application.NDI.Common.Attributes;

namespace Application.NDI.Bridge.Common.Data
{
    /// <summary>What a bridge sends on; the encoder settings apply to SR_API (see HXEncoderSettingsViewModel).</summary>
    public enum NDIOutputType
    {
        [DisplayName("SR API")]
        SR_API,

        [DisplayName("NDI HX")]
        NDI_HX,

        [DisplayName("NDI High Bandwidth")]
        NDI_HIGH_BANDWIDTH,

        [DisplayName("None")]
        NONE,
    }
}
