/*
 * Flags GPU decoder failures: the returned function ignores the key and returns the whole line
 * when it contains the decoder failure message, or null for any other line.
 */
namespace Application.NDI.Bridge.UI.ValueExtractors
{
    #region Using Directives

    using System;

    using Application.NDI.Common;

    #endregion Using Directives

    public sealed class ProxyHXDecodingLimitExtractor : IValueExtractor
    {
        public Func<string, string> ExtractionFunction(string key)
        {
            return s =>
            {
                if (s.Contains("Unable to open a GPU decoder for this channel"))
                {
                    return s;
                }
                return null;
            };
        }
    }
}
