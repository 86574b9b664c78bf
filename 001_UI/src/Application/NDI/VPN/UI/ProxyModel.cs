using System;

namespace Application.NDI.VPN.UI
{
    /// <summary>
    /// ProxyModel is used by the UI. An instances is created for each tab of the UI.
    /// </summary>
    public class ProxyModel
    {
        /// <summary>
        /// The member names must match the ones in SrcConfig.NDIVPNType and DstConfig.NDIVPNType.
        /// The constructor converts between them by name with Enum.Parse, which throws on a
        /// mismatch.
        /// </summary>
        public enum NDIVPNType
        {
            Aggregator = 0,
            Publisher = 1,
            Local = 2
        }

        public NDIVPNType NVT { get; set; }

        private SrcConfig _srcConfig;
        public SrcConfig SourceConfig 
        {
            get => _srcConfig;
            set => _srcConfig = value;
        }

        private DstConfig _dstConfig;
        public DstConfig DestinationConfig 
        { 
            get => _dstConfig;
            set => _dstConfig = value; 
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyModel"/> class.
        /// </summary>
        /// <param name="NVT">The NVT.</param>
        public ProxyModel(NDIVPNType NVT, bool tabSelected = false)
        {
            NDIVPNModel.Log("ProxyModel.CTOR." + NVT.ToString(), "");

            this.NVT = NVT;
            SrcConfig.NDIVPNType srctype = (SrcConfig.NDIVPNType)Enum.Parse(typeof(SrcConfig.NDIVPNType), NVT.ToString());
            SourceConfig = new SrcConfig(srctype, tabSelected);

            DstConfig.NDIVPNType dsttype = (DstConfig.NDIVPNType)Enum.Parse(typeof(DstConfig.NDIVPNType), NVT.ToString());
            DestinationConfig = new DstConfig(dsttype, tabSelected);

            // For host we don't need NDI Destination
            if (this.NVT == NDIVPNType.Aggregator || this.NVT == NDIVPNType.Publisher)
            {
                DestinationConfig.Root.ndi.tcp.send.enable = false;
                DestinationConfig.Root.ndi.rudp.send.enable = false;
                DestinationConfig.Root.ndi.unicast.send.enable = false;
            }

            NDIVPNModel.Log("ProxyModel.CTOR.FIN", "");
        }

        public void TriggerSave()
        {
            // Saves the source config first and the destination config second. Each Root saves
            // itself.
            SourceConfig.Root.Save(SourceConfig.Root);
            DestinationConfig.Root.Save(DestinationConfig.Root);
        }
    }
}
