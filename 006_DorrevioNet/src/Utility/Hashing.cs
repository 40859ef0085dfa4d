using System;
using System.IO;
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

        public static string HMAC_SHA1Hash(String message, string key)
        {
            var encoder = new System.Text.ASCIIEncoding();

            byte[] keyByte = encoder.GetBytes(key);
            HMACSHA1 hmacsha1 = new HMACSHA1(keyByte);

            byte[] messageBytes = encoder.GetBytes(message);
            byte[] hashmessage = hmacsha1.ComputeHash(messageBytes);

            string hmacString = BitConverter.ToString(hashmessage).Replace("-", string.Empty).ToLower();
            return hmacString;
        }
        public static string SHAHash(string textToHash, string salt)
        {
            string hashAlgorithm = Hashing.HashAlgorithm_SHA512; // Spam mcspammy protects 64 bytes of hashed goodness

            System.Text.ASCIIEncoding encoder = new System.Text.ASCIIEncoding();
            byte[] saltedBytes = encoder.GetBytes(salt);

            string hashedBytes = ComputeHash(textToHash, hashAlgorithm, saltedBytes);

            byte[] bytesContent = System.Text.Encoding.UTF8.GetBytes(hashedBytes);

            string base64Text = Convert.ToBase64String(bytesContent);

            return base64Text;
        }
        public static string ComputeHash(string plainText, string hashAlgorithm, byte[] saltBytes)
        {
            int vMinSaltSize;
            int vMaxSaltSize;
            byte[] vPlainTextBytes;
            byte[] vPlainTextWithSaltBytes;
            HashAlgorithm vHash;
            byte[] vHashBytes;
            byte[] vHashWithSaltBytes;
            string vHashValue;

            // If salt is not specified, generate it on the fly.
            if (saltBytes == null)
            {
                // Define min and max salt sizes.
                vMinSaltSize = 4;
                vMaxSaltSize = 8;

                //// Generate a random number for the size of the salt.
                Random vRandom = new Random();
                int SaltSize = vRandom.Next(vMinSaltSize, vMaxSaltSize);
                saltBytes = new byte[SaltSize];

                //// Allocate a byte array, which will hold the salt
                using (RandomNumberGenerator vGenerator = RandomNumberGenerator.Create())
                {
                    //// Fill the salt with cryptographically strong byte values
                    vGenerator.GetNonZeroBytes(saltBytes);
                }
            }

            // Convert plain text into a byte array.
            vPlainTextBytes = Encoding.UTF8.GetBytes(plainText);

            // Allocate array, which will hold plain text and salt.
            vPlainTextWithSaltBytes = new byte[vPlainTextBytes.Length + saltBytes.Length];

            // Copy plain text bytes into resulting array.
            for (int vLoopCounter = 0; vLoopCounter < vPlainTextBytes.Length; vLoopCounter++)
                vPlainTextWithSaltBytes[vLoopCounter] = vPlainTextBytes[vLoopCounter];

            // Append salt bytes to the resulting array.
            for (int vLoopCounter = 0; vLoopCounter < saltBytes.Length; vLoopCounter++)
                vPlainTextWithSaltBytes[vPlainTextBytes.Length + vLoopCounter] = saltBytes[vLoopCounter];

            // Because we support multiple hashing algorithms, we must define
            // hash object as a common (abstract) base class. We will specify the
            // actual hashing algorithm class later during object creation.
            if (hashAlgorithm == null) hashAlgorithm = "";
            switch (hashAlgorithm.ToUpper())
            {
                case HashAlgorithm_SHA1:
                    vHash = SHA1.Create();
                    break;
                case HashAlgorithm_SHA256:
                    vHash = SHA256.Create();
                    break;
                case HashAlgorithm_SHA384:
                    vHash = SHA384.Create();
                    break;
                case HashAlgorithm_SHA512:
                    vHash = SHA512.Create();
                    break;
                default:
                    vHash = MD5.Create();
                    break;

            }

            // Compute hash value of our plain text with appended salt.
            vHashBytes = vHash.ComputeHash(vPlainTextWithSaltBytes);
            // Create array which will hold hash and original salt bytes.
            vHashWithSaltBytes = new byte[vHashBytes.Length + saltBytes.Length];

            // Copy hash bytes into resulting array
            for (int vLoopCounter = 0; vLoopCounter < vHashBytes.Length; vLoopCounter++)
                vHashWithSaltBytes[vLoopCounter] = vHashBytes[vLoopCounter];
            
            for (int vLoopCounter = 0; vLoopCounter < saltBytes.Length; vLoopCounter++)
                vHashWithSaltBytes[vHashBytes.Length + vLoopCounter] = saltBytes[vLoopCounter];

            vHashValue = Convert.ToBase64String(vHashWithSaltBytes);
            return vHashValue;
        }
    }
}
