using System;

namespace Application.NDI.Common
{
    /// <summary>Picks the value for a key out of one output line of a hosted process (null or empty: none).</summary>
    public interface IValueExtractor
    {
        Func<string, string> ExtractionFunction(string key);
    }
}
