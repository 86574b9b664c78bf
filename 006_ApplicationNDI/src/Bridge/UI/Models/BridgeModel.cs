/*
 * Holds the editable bridge settings as ReactiveUI properties, so each assignment raises a change
 * notification for bound views. The constructor sets defaults: the name is the machine name plus
 * "-Bridge" (STUDIO1 gives "STUDIO1-Bridge"), access-manager groups are on and quality is 50.
 * Other members keep their type defaults.
 */
using Application.NDI.Bridge.UI.Data;
using Application.NDI.Common;
using ReactiveUI.Fody.Helpers;
using System;

namespace Application.NDI.Bridge.UI.Models
{
    public class BridgeModel : ReactiveObject, IBridgeData, IDataDefinition
    {
        [Reactive] public string BridgeName { get; set; }
        [Reactive] public string GroupNames { get; set; }
        [Reactive] public bool UseAccessManagerGroups { get; set; }
        [Reactive] public uint Quality { get; set; } //0 - 100 / NDI Quality
        [Reactive] public string SelectedGPU { get; set; }
        [Reactive] public NDIOutputType Output { get; set; }
        [Reactive] public EncoderType Encoder { get; set; }
        [Reactive] public bool NDI4CompatibilityMode { get; set; }

        public BridgeModel()
        {
            BridgeName = $"{Environment.MachineName}-Bridge";
            UseAccessManagerGroups = true;
            Quality = 50;
        }
    }
}
