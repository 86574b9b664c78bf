/*
 * Describes a value stored in a Json.NET token together with the JProperty that holds it, plus a
 * DefaultValue.
 */
using System.ComponentModel;
using System.Dynamic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrisaDex.NdiGroupEditor.Network;
using PrisaDex.NdiGroupEditor.Attributes;

namespace PrisaDex.NdiGroupEditor.Serialization
{
    public interface IJValue
    {
        object DefaultValue { get; }
        JToken BackingValue { get; set; }
        JProperty BackingProperty { get; set; }
    }
}
