/*
 * Symmetric encryption and decryption of text with Rijndael. The key is the UTF-8 bytes of strKey,
 * text is UTF-8 and the ciphertext travels as Base64. Both methods use the same IV field, so
 * AESDecrypt only recovers text that AESEncrypt produced with the same key string.
 */
namespace Runtime_Library
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    internal sealed class AESEncryption
    {
        /// <summary>
        /// IV shared by both methods; changing it makes earlier ciphertext undecryptable.
        /// </summary>
        private static readonly byte[] _key1 = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public static string AESDecrypt(string cipherText, string strKey)
        {
            byte[] buffer = Convert.FromBase64String(cipherText);
            SymmetricAlgorithm algorithm = Rijndael.Create();
            // strKey must encode to 16, 24 or 32 UTF-8 bytes, or setting Key throws; a
            // 16-character ASCII key gives 16 bytes.
            algorithm.Key = Encoding.UTF8.GetBytes(strKey);
            algorithm.IV = _key1;
            // Sized by the Base64 text length, which exceeds the decoded ciphertext length (4
            // characters per 3 bytes), so the plaintext fits.
            byte[] buffer2 = new byte[cipherText.Length];
            MemoryStream stream = new MemoryStream(buffer);
            CryptoStream stream2 = new CryptoStream(stream, algorithm.CreateDecryptor(), CryptoStreamMode.Read);
            int readCount = stream2.Read(buffer2, 0, buffer2.Length);
            stream2.Close();
            stream.Close();
            return Encoding.UTF8.GetString(buffer2, 0, readCount);
        }

        public static string AESEncrypt(string plainText, string strKey)
        {
            SymmetricAlgorithm algorithm = Rijndael.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(plainText);
            algorithm.Key = Encoding.UTF8.GetBytes(strKey);
            algorithm.IV = _key1;
            MemoryStream stream = new MemoryStream();
            CryptoStream stream2 = new CryptoStream(stream, algorithm.CreateEncryptor(), CryptoStreamMode.Write);
            stream2.Write(bytes, 0, bytes.Length);
            // FlushFinalBlock writes the padded final block before the bytes are taken from the
            // stream.
            stream2.FlushFinalBlock();
            byte[] buffer3 = stream.ToArray();
            stream2.Close();
            stream.Close();
            return Convert.ToBase64String(buffer3, 0, buffer3.Length);
        }
    }
}
