/*
 * Reactive holder for only the encoder-related settings: quality, GPU choice, output type, encoder
 * and the NDI4CompatibilityMode flag. Unlike BridgeModel it sets no defaults, so Quality starts at
 * 0.
 */
using Application.NDI.Bridge.UI.Data;
using Application.NDI.Common;
using ReactiveUI.Fody.Helpers;

namespace Application.NDI.Bridge.UI.Models
{
    public class HXEncoderSettingsModel : ReactiveObject, IHXEncoderSettingsData, IDataDefinition
    {
        [Reactive] public uint Quality { get; set; } //0 - 100 / NDI Quality
        [Reactive] public string SelectedGPU { get; set; }
        [Reactive] public NDIOutputType Output { get; set; }
        [Reactive] public EncoderType Encoder { get; set; }
        [Reactive] public bool NDI4CompatibilityMode { get; set; }
    }
}
