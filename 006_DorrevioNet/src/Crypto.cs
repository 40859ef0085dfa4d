/*
 * Decrypts a base64 AES payload using a key derived with Rfc2898DeriveBytes from a shared secret
 * and a fixed salt. The decoded bytes hold a 4-byte length, then that many IV bytes, then the
 * ciphertext. ReadByteArray takes the IV off the front of the stream, and the CryptoStream
 * decrypts whatever follows.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public class Crypto
{
    public static string Decrypt(string cipherText, string sharedSecret)
    {
        // An empty string is rejected just like null, with ArgumentNullException.
        if (string.IsNullOrEmpty(cipherText))
            throw new ArgumentNullException("cipherText");
        if (string.IsNullOrEmpty(sharedSecret))
            throw new ArgumentNullException("sharedSecret");

        string plaintext = null;
        using (Aes aesAlg = Aes.Create())
        {
            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, salt);
            using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(cipherText)))
            {
                // The key length follows the algorithm's KeySize; with the default 256-bit AES
                // this takes 32 derived bytes.
                aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
                // The IV has to be read before the CryptoStream wraps the same stream, so that
                // decryption starts right after it.
                aesAlg.IV = ReadByteArray(msDecrypt);
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    plaintext = srDecrypt.ReadToEnd();
            }
        }

        return plaintext;
    }

    private static byte[] ReadByteArray(Stream s)
    {
        byte[] rawLength = new byte[sizeof(int)];
        if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
        {
            throw new SystemException("Stream did not contain properly formatted byte array");
        }

        // The length uses the machine's byte order; on little-endian hosts the bytes 10 00 00 00
        // mean a 16-byte IV.
        byte[] buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
        if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
        {
            throw new SystemException("Did not read byte array properly");
        }

        return buffer;
    }

    /// <summary>
    /// Fixed salt shared by every call; the encrypting side must derive its key with the same salt
    /// and secret.
    /// </summary>
    private static byte[] salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER_VALUE");
}
