/*
 * Protects a plain key with Windows DPAPI in machine scope, using the UTF-8 bytes of KEY as
 * entropy, and returns the result as Base64 for the JSON config; KeyDecoder.DecodeKey reverses it.
 */
using System;

namespace Application.NDI.VPN.UI
{
    using System.Security.Cryptography;
    using System.Text;

    public class KeyEncoder
    {
        /// <summary>
        /// Must match KeyDecoder's KEY byte for byte; otherwise every stored key decodes to an
        /// empty string.
        /// </summary>
        private const string KEY = "REPLACE_WITH_ENTROPY_KEY";

        /// <summary>
        /// Encodes the key.
        /// </summary>
        /// <param name="secure">The plain key.</param>
        /// <returns></returns>
        public string EncodeKey(string secure)
        {

            // Null or empty input maps to empty, which DecodeKey also returns for empty input, so
            // an empty key survives a round trip.
            if (string.IsNullOrEmpty(secure))
            {
                return string.Empty;
            }
            string encoded = string.Empty;
            try
            {
                var binaryKey = new byte[Encoding.UTF8.GetByteCount(KEY)];
                Encoding.UTF8.GetBytes(KEY, 0, KEY.Length, binaryKey, 0);
                // The buffer is sized by the UTF-8 byte count rather than the character count, so
                // multi-byte characters fit.
                var binarySecrets = new byte[Encoding.UTF8.GetByteCount(secure)];
                Encoding.UTF8.GetBytes(secure, 0, secure.Length, binarySecrets, 0);
                encoded = Convert.ToBase64String
                (
                    ProtectedData.Protect(binarySecrets, binaryKey, DataProtectionScope.LocalMachine)
                );
            }
            catch (Exception exc)
            {
                // Unlike DecodeKey, encoding failures reach the caller,
                // BridgeConfiguration.EncodeKeys.
                throw exc;
            }

            return encoded;
        }
    }
}
