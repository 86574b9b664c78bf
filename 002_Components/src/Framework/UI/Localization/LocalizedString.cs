using System.Globalization;
using System.Resources;

namespace Framework.UI.Localization
{
    /// <summary>
    /// The texts of the user interface, from the Strings resource file of this assembly.
    /// </summary>
    public static class LocalizedString
    {
        private static readonly ResourceManager Resources =
            new ResourceManager("Framework.UI.Localization.Strings", typeof(LocalizedString).Assembly);

        /// <summary>
        /// The text stored under the key for the current UI culture; the key itself where none is stored.
        /// </summary>
        public static string GetStringResource(string key)
        {
            return Resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;
        }
    }
}
