/*
 * Models a VPN bridge JSON configuration and saves it through SaveMe. Its ndi block holds the
 * machine name, receive group and discovery network, and its vpn block holds switches. Most vpn
 * fields are nullable and skipped by Json.NET when null, so an unset switch is left out of the
 * file rather than written as false. DeepCopy clones ndi, vpn and the nested groups and networks,
 * so changes to a copy do not reach the original.
 */
using Newtonsoft.Json;

public class VpnBridge : SaveMe
{
    public Ndi ndi { get; set; }
    public Vpn vpn { get; set; }

    public VpnBridge()
    {
        ndi = new Ndi();
        vpn = new Vpn();
    }

    /// <summary>
    /// Nulls the optional vpn switches so the null-ignoring properties drop out of the next save.
    /// The required ntk, srcgroups and id are left as they are, since a null one fails the save.
    /// </summary>
    public void ResetAll()
    {
        vpn.aggregator = null;
        vpn.publisher = null;
        vpn.address = null;
        vpn.port = null;
        vpn.local = null;
        vpn.reflect = null;
        vpn.secure = null;
        vpn.diag = null;
    }

    /// <summary>
    /// The copy shares ndi and vpn with the original, so calling ResetAll on a shallow copy also
    /// clears the original's switches.
    /// </summary>
    public VpnBridge ShallowCopy()
    {
        return (VpnBridge)this.MemberwiseClone();
    }

    public VpnBridge DeepCopy()
    {
        VpnBridge copy = (VpnBridge)this.MemberwiseClone();
        // Every nested type holds only strings and nullable values, so one MemberwiseClone per
        // level gives a fully independent copy.
        copy.ndi = ndi?.DeepCopy();
        copy.vpn = vpn?.DeepCopy();
        return copy;
    }
}

public class Ndi
{
    public string machinename { get; set; }
    public Groups groups { get; set; }
    public Networks networks { get; set; }

    public Ndi()
    {
        groups = new Groups();
        networks = new Networks();
    }

    public Ndi ShallowCopy()
    {
        return (Ndi)this.MemberwiseClone();
    }

    public Ndi DeepCopy()
    {
        Ndi copy = (Ndi)this.MemberwiseClone();
        copy.groups = groups?.DeepCopy();
        copy.networks = networks?.DeepCopy();
        return copy;
    }
}

public class Groups
{
    public string recv { get; set; }

    public Groups ShallowCopy()
    {
        return (Groups)this.MemberwiseClone();
    }

    public Groups DeepCopy()
    {
        return (Groups)this.MemberwiseClone();
    }
}

public class Networks
{
    /// <summary>
    /// A null discovery is left out of the file.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string discovery { get; set; }

    public Networks ShallowCopy()
    {
        return (Networks)this.MemberwiseClone();
    }

    public Networks DeepCopy()
    {
        return (Networks)this.MemberwiseClone();
    }
}

public class Vpn
{
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? aggregator { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? publisher { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string address { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public int? port { get; set; }
    /// <summary>
    /// When the file is read back, Json.NET also rejects it if ntk, srcgroups or id is missing or
    /// null.
    /// </summary>
    [JsonRequired]
    public bool? ntk { get; set; }
    [JsonRequired]
    public string srcgroups { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? local { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? reflect { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string secure { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string diag { get; set; }
    [JsonRequired]
    public string id { get; set; }

    public Vpn ShallowCopy()
    {
        return (Vpn)this.MemberwiseClone();
    }

    public Vpn DeepCopy()
    {
        return (Vpn)this.MemberwiseClone();
    }
}
