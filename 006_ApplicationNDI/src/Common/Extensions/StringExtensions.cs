using System;

namespace Application.NDI.Common.Extensions
{
    public static class StringExtensions
    {
        /// <summary>The string without one trailing suffix, if it ends with it.</summary>
        public static string TrimEnd(this string value, string suffix, StringComparison comparison)
            => !string.IsNullOrEmpty(suffix) && value.EndsWith(suffix, comparison) ? value.Substring(0, value.Length - suffix.Length) : value;
    }
}
