using Application.NDI.Common;

namespace Application.NDI.Bridge.Common.Data
{
    /// <summary>The encoder settings that the settings models, the encoder dialog and the proxy's config share.</summary>
    public interface IHXEncoderSettingsData : IDataDefinition
    {
        uint Quality { get; set; }

        string SelectedGPU { get; set; }

        NDIOutputType Output { get; set; }

        EncoderType Encoder { get; set; }

        bool NDI4CompatibilityMode { get; set; }
    }
}
