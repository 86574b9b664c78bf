using System;
using System.Linq;
using System.Web.Security;


namespace Application.NDI.VPN.UI
{
    public class RandomSecurityKey
    {
        #region Private Constants
        private const int PASSWORD_LEN = 16;
        private const int NON_ALPHANUMERIC_CHARS = 4;
        #endregion
        /// <summary>
        /// Generate a random key with uppercase chars, lowercase chars and numbers 
        /// and at least 4 non-alphanumeric symbols
        /// </summary>
        /// <returns>A random key</returns>
        public static string GenerateRandomSecurityKey()
        {
            string str = string.Empty;

            do
            {
                // Retried until the key has no spaces and its trimmed length is 16, so every
                // returned key is exactly 16 characters with at least 4 non-alphanumeric ones.
                str = Membership.GeneratePassword(PASSWORD_LEN, NON_ALPHANUMERIC_CHARS);
            } while (str.Trim().Length < PASSWORD_LEN || str.Contains(" "));

            return str;
        }
    }
}
