/*
 * Pulls a kbit figure out of a status line: it takes the one '.'-separated segment containing the
 * key, then that segment's one token containing "kbit", and cuts the token at its first 'k'.
 */
namespace Application.NDI.Bridge.UI.ValueExtractors
{
    #region Using Directives

    using System;
    using System.Linq;

    using Application.NDI.Common;

    #endregion Using Directives

    public sealed class ProxyHXKbitValueExtractor : IValueExtractor
    {
        public Func<string, string> ExtractionFunction(string key)
        {
            return s =>
            {
                var result = s.Split('.').SingleOrDefault(x => x.Contains(key));
                if (string.IsNullOrEmpty(result))
                {
                    return null;
                }

                result = result.Split(' ').SingleOrDefault(x => x.Contains("kbit"));

                if (string.IsNullOrEmpty(result))
                {
                    return null;
                }

                result = result.Split('k')[0];

                // Unlike the channel extractor, a value without '=' is returned as it is, so
                // "r=500kbit" gives "r=500" and then "500", while "500kbit" gives "500".
                if (result.Contains('='))
                {
                    result = result.Split('=')[1];
                }

                return result;
            };
        }
    }
}
