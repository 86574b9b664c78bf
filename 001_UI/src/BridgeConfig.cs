/*
 * Defines the JSON-serializable Rootobject that holds saved Host, Join and Local tab settings,
 * each with its own EncoderSettings, and gets saving from SaveMe. ShallowCopy shares the three
 * sections with the original. DeepCopy clones the sections and their encoder settings, so edits to
 * the copy stay separate.
 */
using System.Text;
using Newtonsoft.Json;

public class Rootobject : SaveMe
{
    /// <summary>
    /// The sections are created here, but their encoderSettins stay null until deserialization or a
    /// caller fills them.
    /// </summary>
    public Rootobject()
    {
        Host = new Host();
        Join = new Join();
        Local = new Local();
    }

    public Host Host { get; set; }
    public Join Join { get; set; }
    public Local Local { get; set; }

    public Rootobject ShallowCopy()
    {
        return (Rootobject)this.MemberwiseClone();
    }

    /// <summary>
    /// The copy gets its own Host, Join and Local, each with its own encoderSettins.
    /// </summary>
    public Rootobject DeepCopy()
    {
        // MemberwiseClone also copies ConfigPath. The strings inside each section stay shared,
        // which is harmless because strings are immutable.
        Rootobject copy = (Rootobject)this.MemberwiseClone();
        copy.Host = Host?.ShallowCopy();
        copy.Join = Join?.ShallowCopy();
        copy.Local = Local?.ShallowCopy();
        if (copy.Host != null) copy.Host.encoderSettins = Host.encoderSettins?.ShallowCopy();
        if (copy.Join != null) copy.Join.encoderSettins = Join.encoderSettins?.ShallowCopy();
        if (copy.Local != null) copy.Local.encoderSettins = Local.encoderSettins?.ShallowCopy();
        return copy;
    }
}

public class Host : IEncryption
{
    public string ndigroups { get; set; }
    public string proxyname { get; set; }
    public string ipaddress { get; set; }
    public int port { get; set; }
    public string encryption { get; set; }
    public bool tabselected { get; set; }
    /// <summary>
    /// This is kept as text. ConfigureNDIHXEncoder parses it with bool.Parse and treats null or
    /// empty as true.
    /// </summary>
    public string resolveIPandPort { get; set; }
    public EncoderSettings encoderSettins { get; set; }

    public Host ShallowCopy()
    {
        return (Host)this.MemberwiseClone();
    }
}

public class Join : IEncryption
{
    public string ndigroups { get; set; }
    public string proxyname { get; set; }
    public string ipaddress { get; set; }
    public int port { get; set; }
    public string encryption { get; set; }
    public bool tabselected { get; set; }
    public EncoderSettings encoderSettins { get; set; }

    public Join ShallowCopy()
    {
        return (Join)this.MemberwiseClone();
    }
}

/// <summary>
/// Local has no address, port or encryption fields and does not implement IEncryption.
/// </summary>
public class Local
{
    public string ndigroups { get; set; }
    public string proxyname { get; set; }
    public bool tabselected { get; set; }
    public EncoderSettings encoderSettins { get; set; }

    public Local ShallowCopy()
    {
        return (Local)this.MemberwiseClone();
    }
}

public class EncoderSettings
{
    /// <summary>
    /// Output and Encoder hold combo box positions that ConfigureNDIHXEncoder assigns to
    /// SelectedIndex.
    /// </summary>
    public int Output { get; set; }
    public int Encoder { get; set; }
    public double Quality { get; set; }
    public bool Ndi4AudioCompatibility { get; set; }

    public EncoderSettings ShallowCopy()
    {
        return (EncoderSettings)this.MemberwiseClone();
    }
}
