using System;
using Application.NDI.Common;
using Application.NDI.Bridge.Common.Data;
using ReactiveUI.Fody.Helpers;

namespace Application.NDI.Bridge.Common.Models
{
    /// <summary>
    /// Provides basic UI settings that allows specifying the groups and the video quality of the bridge.
    /// </summary>
    public class BridgeModel : ReactiveObject, IBridgeData, IHXEncoderSettingsData
    {
        // REMARK : IBridge DATA
        /// <summary>
        /// Gets or sets the name of the bridge.
        /// </summary>
        [Reactive]
        public string BridgeName { get; set; }

        /// <summary>
        /// Gets or sets the groups this bridge will communicate through.
        /// </summary>
        [Reactive]
        public string GroupNames { get; set; }

        /// <summary>
        /// Gets or sets whether to redirect the communication through the access
        /// manager defined on your system.
        /// </summary>
        [Reactive]
        public bool UseAccessManagerGroups { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="Quality"/> of the video being sent across the VPN.
        /// </summary>
        [Reactive]
        public uint Quality { get; set; }

        // REMARK : IHXEncoderSettings DATA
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



        /// <summary>
        /// Initializes a new instance of the <see cref="BridgeModel"/> class.
        /// </summary>
        public BridgeModel()
        {
            // This default name matches the fallback VPNService uses when neither Host nor Join is
            // set.
            BridgeName = $"{Environment.MachineName}-Bridge";
            // Access manager groups are on by default, so a new bridge follows the system's group
            // settings until the user turns them off.
            UseAccessManagerGroups = true;
            // Quality starts at 50; the code here applies no bounds to it, so any range check
            // belongs to whatever edits or consumes it.
            Quality = 50;
        }
    }
}
