using System.Linq;
using System.Security.Cryptography;

namespace Application.NDI.Common.Utilities
{
    public static class CryptoUtil
    {
        private const string ALPHANUMERIC = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        private const string NON_ALPHANUMERIC = "!@#$%^&*()_-+=[]{};:|./?";

        /// <summary>
        /// A random key of that length with at least that many non-alphanumeric characters and no spaces (the rule of
        /// 001's RandomSecurityKey, which asks for 16 and 4).
        /// </summary>
        public static string GenerateRandomEncryptionKey(int length, int numberOfNonAlphanumericCharacters)
        {
            var key = Enumerable.Range(0, length)
                .Select(i => i < numberOfNonAlphanumericCharacters
                    ? NON_ALPHANUMERIC[RandomNumberGenerator.GetInt32(NON_ALPHANUMERIC.Length)]
                    : (ALPHANUMERIC + NON_ALPHANUMERIC)[RandomNumberGenerator.GetInt32(ALPHANUMERIC.Length + NON_ALPHANUMERIC.Length)])
                .ToArray();
            RandomNumberGenerator.Shuffle<char>(key);
            return new string(key);
        }
    }
}
