/*
 * Turns a stored Base64 string back into the plain key using Windows DPAPI
 * (ProtectedData.Unprotect) in machine scope, with the UTF-8 bytes of KEY as extra entropy. It
 * reverses KeyEncoder.EncodeKey; null, empty or undecodable input comes back as an empty string.
 */
using System;

namespace Application.NDI.VPN.UI
{
    using System.Security.Cryptography;
    using System.Text;

    public class KeyDecoder
    {
        private const string KEY = "REPLACE_WITH_ENTROPY_KEY";

        /// <summary>
        /// Decodes the key.
        /// </summary>
        /// <param name="secure">The encoded key.</param>
        /// <returns></returns>
        public string DecodeKey(string secure)
        {
            string securePlaintext = string.Empty;

            if (string.IsNullOrEmpty(secure))
            {
                return string.Empty;
            }
            try
            {
                var binaryKey = new byte[Encoding.UTF8.GetByteCount(KEY)];
                Encoding.UTF8.GetBytes(KEY, 0, KEY.Length, binaryKey, 0);
                byte[] miData = Convert.FromBase64String(secure);
                // Trailing NUL characters are stripped from the decoded text.
                securePlaintext = Encoding.UTF8.GetString
                    (
                      ProtectedData.Unprotect(miData, binaryKey, DataProtectionScope.LocalMachine)
                    ).TrimEnd('\0');
            }
            catch
            {
                // Bad Base64, or a blob that fails to unprotect, yields an empty string;
                // BridgeConfiguration.Read then replaces an empty host key with a random one.
                return string.Empty;
            }

            return securePlaintext;
        }
    }
}
