/*
 * Attribute carrying a single flag string, passed to the StringAttribute base.
 */
using Application.NDI.Common;

namespace Application.NDI.Bridge.UI.Attributes
{
    public sealed class ArgumentFlagAttribute : StringAttribute
    {
        public ArgumentFlagAttribute(string flag) : base(flag) { }
    }
}
