/*
 * Extension methods that encrypt a string to Base64 text and decrypt it back, using TripleDES in
 * ECB mode with PKCS7 padding. The cipher key is the MD5 hash of the UTF-8 key text, so any key
 * text works, and both directions must get the same text. The one-argument overloads use the
 * static Passphrase.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace EvreTix.Core.Common.HashHelper
{
    public static class HashHelper
    {
        static string Passphrase = "<PASSPHRASE>";

        public static string EncryptString(this string message)
        {
            return EncryptString(message, Passphrase);
        }

        public static string EncryptString(this string message, string key)
        {
            byte[] results;
            UTF8Encoding utf8 = new UTF8Encoding();
            MD5CryptoServiceProvider hashProvider = new MD5CryptoServiceProvider();
            // MD5 always yields 16 bytes, which is a valid two-key TripleDES key length.
            byte[] tdesKey = hashProvider.ComputeHash(utf8.GetBytes(key));
            TripleDESCryptoServiceProvider tdesAlgorithm = new TripleDESCryptoServiceProvider();

            tdesAlgorithm.Key = tdesKey;
            tdesAlgorithm.Mode = CipherMode.ECB;
            tdesAlgorithm.Padding = PaddingMode.PKCS7;

            byte[] dataToEncrypt = utf8.GetBytes(message);

            try
            {
                ICryptoTransform encryptor = tdesAlgorithm.CreateEncryptor();
                // PKCS7 pads to the 8-byte block, so "hello" (5 bytes) becomes 8 cipher bytes and
                // 12 Base64 characters; an 8-byte input gains a whole pad block and gives 16
                // bytes.
                results = encryptor.TransformFinalBlock(dataToEncrypt, 0, dataToEncrypt.Length);
            }
            finally
            {
                // Runs even when the transform throws, so both providers are released either way.
                tdesAlgorithm.Clear();
                hashProvider.Clear();
            }
            return Convert.ToBase64String(results);
        }

        public static string DecryptString(this string message)
        {
            return DecryptString(message, Passphrase);
        }
        public static string DecryptString(this string message, string key)
        {
            byte[] results;
            UTF8Encoding utf8 = new UTF8Encoding();
            MD5CryptoServiceProvider hashProvider = new MD5CryptoServiceProvider();
            byte[] tdesKey = hashProvider.ComputeHash(utf8.GetBytes(key));
            TripleDESCryptoServiceProvider tdesAlgorithm = new TripleDESCryptoServiceProvider();

            tdesAlgorithm.Key = tdesKey;
            tdesAlgorithm.Mode = CipherMode.ECB;
            tdesAlgorithm.Padding = PaddingMode.PKCS7;

            // Text that isn't valid Base64 throws FormatException here, before the try block.
            byte[] dataToDecrypt = Convert.FromBase64String(message);

            try
            {
                ICryptoTransform decryptor = tdesAlgorithm.CreateDecryptor();
                // A wrong key usually fails the padding check and throws CryptographicException.
                results = decryptor.TransformFinalBlock(dataToDecrypt, 0, dataToDecrypt.Length);
            }
            finally
            {
                tdesAlgorithm.Clear();
                hashProvider.Clear();
            }
            return utf8.GetString(results);
        }
    }
}
