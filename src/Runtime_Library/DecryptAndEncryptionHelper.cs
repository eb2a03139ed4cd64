/*
 * Decrypts an AES string with the key from LicenseBase.getkey.
 */
namespace Runtime_Library
{
    /// <summary>
    /// 解密加密格式的连接字符串（DbEncrypt = 1）
    /// </summary>
    internal sealed class DecryptAndEncryptionHelper
    {
        public string Decrypto(string str)
        {
            return AESEncryption.AESDecrypt(str, new LicenseBase().getkey());
        }
    }
}
