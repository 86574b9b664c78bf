/*
 * Reads one name=value pair from a space-separated line: it picks the token whose name before '='
 * equals the key exactly, and passes that token's value through TrimEnd with "us.".
 */
namespace Application.NDI.Bridge.UI.ValueExtractors
{
    #region Using Directives

    using System;
    using System.Linq;

    using Application.NDI.Common;
    using Application.NDI.Common.Extensions;

    #endregion Using Directives

    public class VPNStatsValueExtrator : IValueExtractor
    {
        public Func<string, string> ExtractionFunction(string key)
        {
            return s =>
            {
                var parts = s.Split(' ');
                var result = parts.Where(x => x.Contains(key)).SingleOrDefault(x => x.Split('=')[0].Trim() == key);

                result = result?.Split('=')[1]?.TrimEnd("us.", StringComparison.CurrentCulture);
                // A missing or empty value gives an empty string rather than null, which differs
                // from the ProxyHX extractors.
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }
                return string.Empty;
            };
        }
    }
}
