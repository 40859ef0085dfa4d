/*
 * Provides string hashing helpers. HMAC_SHA1Hash returns lowercase hex. ComputeHash appends the
 * salt bytes to the UTF-8 text, hashes the result with the named algorithm, and base64-encodes the
 * digest with the salt appended again. SHAHash calls ComputeHash with SHA512 and an ASCII salt,
 * then base64-encodes that base64 string a second time. When no salt is given, ComputeHash uses a
 * random one, so the same input gives a different result on each call.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Dorrevio.Net.Utility
{
    public static class Hashing
    {
        public const string HashAlgorithm_SHA1 = "SHA1";
        public const string HashAlgorithm_SHA256 = "SHA256";
        public const string HashAlgorithm_SHA384 = "SHA384";
        public const string HashAlgorithm_SHA512 = "SHA512";

        /// <summary>
        /// Key and message are ASCII-encoded, so any non-ASCII character becomes '?', and strings
        /// that differ only there hash the same. The result is 40 hex characters.
        /// </summary>
        public static string HMAC_SHA1Hash(string message, string key)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();

            HMACSHA1 myHMACSHA1 = new HMACSHA1(encoding.GetBytes(key));
            byte[] hashValue = myHMACSHA1.ComputeHash(encoding.GetBytes(message));

            string x = BitConverter.ToString(hashValue).Replace("-", "").ToLower();
            return x;
        }

        public static string SHAHash(string textToHash, string salt)
        {
            string passwordHashAlgorithm = Hashing.HashAlgorithm_SHA512;

            ASCIIEncoding asciiEncoding = new ASCIIEncoding();
            byte[] saltValueBytes = asciiEncoding.GetBytes(salt);

            string computeHash = Hashing.ComputeHash(textToHash, passwordHashAlgorithm, saltValueBytes);
            // The base64 text from ComputeHash is encoded again; a 64-byte SHA-512 digest plus a
            // 4-byte salt gives 92 characters, then 124.
            string final = Convert.ToBase64String(Encoding.UTF8.GetBytes(computeHash));

            return final;
        }


        public static string ComputeHash(string plainText, string hashAlgorithm, byte[] saltBytes)
        {
            if (saltBytes == null)
            {
                const int minSaltSize = 4;
                const int maxSaltSize = 8;

                // The upper bound of GetInt32 is exclusive, so a random salt is 4 to 7 bytes long,
                // and none of its bytes are zero.
                saltBytes = new byte[RandomNumberGenerator.GetInt32(minSaltSize, maxSaltSize)];

                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetNonZeroBytes(saltBytes);
                }
            }

            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            byte[] plainTextBytesAndSaltBytes = new byte[plainTextBytes.Length + saltBytes.Length];
            for (int i = 0; i < plainTextBytes.Length; i++)
            {
                plainTextBytesAndSaltBytes[i] = plainTextBytes[i];
            }

            for (int i = 0; i < saltBytes.Length; i++)
            {
                plainTextBytesAndSaltBytes[plainTextBytes.Length + i] = saltBytes[i];
            }

            if (hashAlgorithm == null)
                hashAlgorithm = "";

            HashAlgorithm hash;

            // Matching ignores case; null, empty or unknown names fall through to MD5.
            switch (hashAlgorithm.ToUpper())
            {
                case HashAlgorithm_SHA1:
                    hash = SHA1.Create();
                    break;
                case HashAlgorithm_SHA256:
                    hash = SHA256.Create();
                    break;
                case HashAlgorithm_SHA384:
                    hash = SHA384.Create();
                    break;
                case HashAlgorithm_SHA512:
                    hash = SHA512.Create();
                    break;
                default:
                    hash = MD5.Create();
                    break;
            }

            byte[] hashBytes = hash.ComputeHash(plainTextBytesAndSaltBytes);

            // The salt goes after the digest so a verifier can split it off, since the digest
            // length is fixed by the algorithm. For example, SHA256 with a 4-byte salt gives 36
            // bytes, or 48 base64 characters.
            byte[] hashWithSaltBytes = new byte[hashBytes.Length + saltBytes.Length];
            for (int i = 0; i < hashBytes.Length; i++)
            {
                hashWithSaltBytes[i] = hashBytes[i];
            }
            for (int i = 0; i < saltBytes.Length; i++)
            {
                hashWithSaltBytes[hashBytes.Length + i] = saltBytes[i];
            }
            return Convert.ToBase64String(hashWithSaltBytes);
        }
    }
}
