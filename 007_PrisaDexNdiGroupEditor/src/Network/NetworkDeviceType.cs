/*
 * Lists the device types a network source can be. Each member carries a DisplayName and most carry
 * an IpSchema, both read through StringAttribute.GetValue; NetworkModel stores a member as its
 * integer value.
 */
using PrisaDex.NdiGroupEditor.Attributes;
using PrisaDex.NdiGroupEditor.Serialization;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Controls;
using PrisaDex.NdiGroupEditor.Base;
using System.CodeDom.Compiler;

namespace PrisaDex.NdiGroupEditor.Network
{
    /// <summary>
    /// Values are implicit, from 0 for NDISource to 10 for VaddioSource; NetworkModel keeps them as
    /// DeviceIndex and compares with SonyCamera's 9, so reordering members changes what stored
    /// indices mean.
    /// </summary>
    public enum NetworkDeviceType : int
    {
        /// <summary>
        /// NDISource, CanonCamera and VaddioSource carry no IpSchema, so
        /// GetValue&lt;IpSchemaAttribute&gt; returns an empty string for them.
        /// </summary>
        [DisplayName("NDI")]
        NDISource,
        [DisplayName("Canon")]
        CanonCamera,
        [DisplayName("Lumens")]
        [IpSchema("NDI-HX-LMNS-PTZ-V1")]
        LumensCamera,
        [DisplayName("Marshall")]
        [IpSchema("NDI-HX-MRSH-PTZ-V1")]
        MarshallCamera,
        [DisplayName("Multicam mCam Camera")]
        [IpSchema("NDI-HX-MCAM-PTZ-V1")]
        MulticamCamera,
        [DisplayName("ZennoNia Spark")]
        [IpSchema("NDI-HX-NTK-ENC-V1")]
        ZennoNiaConnectSpark,
        [DisplayName("ZennoNia PTZ")]
        [IpSchema("NDI-HX-NTK-PTZ-V1")]
        ZennoNiaPTZCamera,
        [DisplayName("Panasonic")]
        [IpSchema("NDI-HX-PANA-PTZ-V1")]
        PanasonicCamera,
        [DisplayName("PTZ Optics")]
        [IpSchema("NDI-HX-PTZO-PTZ-V1")]
        PTZOpticsCamera,
        [DisplayName("Sony")]
        [IpSchema("NDI-HX-SONY-PTZ-V1")]
        SonyCamera,
        [DisplayName("Vaddio")]
        VaddioSource
    }
}
