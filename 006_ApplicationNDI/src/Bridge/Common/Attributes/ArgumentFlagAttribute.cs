using Application.NDI.Common;

namespace Application.NDI.Bridge.Common.Attributes
{
    /// <summary>
    /// Provides a command-line argument flag.
    /// </summary>
    public sealed class ArgumentFlagAttribute : StringAttribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ArgumentFlagAttribute"/>.
        /// </summary>
        /// <param name="flag">The argument flag.</param>
        public ArgumentFlagAttribute(string flag)
            : base(flag)
        {
        }
    }
}
