/*
 * Enumerates the two group kinds, Output as 0 and Receive as 1.
 */
using System.Dynamic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrisaDex.NdiGroupEditor.Serialization;
using PrisaDex.NdiGroupEditor.Network;

namespace PrisaDex.NdiGroupEditor
{
    public enum GroupType
    {
        Output,
        Receive
    }
}
