/*
 * Pulls a channel value out of a status line: it takes the one '.'-separated segment containing
 * the key, then that segment's one space-separated token containing "ch", keeps the text before
 * the first 'c' and returns what follows the first '='.
 */
namespace Application.NDI.Bridge.UI.ValueExtractors
{
    #region Using Directives

    using System;
    using System.Linq;

    using Application.NDI.Common;

    #endregion Using Directives

    public sealed class ProxyHXChannelValueExtractor : IValueExtractor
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

                result = result.Split(' ').SingleOrDefault(x => x.Contains("ch"));

                if (string.IsNullOrEmpty(result))
                {
                    return null;
                }

                result = result.Split('c')[0];
                if (string.IsNullOrEmpty(result))
                {
                    return null;
                }

                // A token such as "n=3ch" becomes "n=3" and then "3"; a token with no '=' gives
                // null.
                var sArray = result.Split('=');
                if (sArray.Length >= 2)
                {
                    return sArray[1];
                }

                return null;
            };
        }
    }
}
