using System;

/// <summary>
/// Attribute to add a build number to the assembly
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public class AssemblyBuildNumber : System.Attribute
{
    /// <summary>
    /// Returns the attribute value
    /// </summary>
    public int Value { get; private set; }

    /// <summary>
    /// Constructor of the attribute
    /// </summary>
    public AssemblyBuildNumber() : this(0)
    {
    }

    /// <summary>
    /// Constructor of the attribute
    /// </summary>
    /// <param name="value">The value to hold</param>
    public AssemblyBuildNumber(int value)
    {
        // The parameterless constructor passes 0, so Value is 0 when the attribute is applied
        // without a number.
        this.Value = value;
    }
}
