namespace Application.NDI.Bridge.UI.ValueExtractors
{
    #region Using Directives

    using System;
    using System.Linq;

    using Application.NDI.Common;

    #endregion Using Directives

    /// <summary>
    /// Returns the text after the last occurrence of the key, trimmed.
    /// </summary>
    public sealed class DiscoveryPortValueExtractor : IValueExtractor
    {
        public Func<string, string> ExtractionFunction(string key)
        {
            // With no key present the whole line is returned; an empty or key-only line gives null.
            return s => s.Split(new[] { key }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim();
        }
    }
}
