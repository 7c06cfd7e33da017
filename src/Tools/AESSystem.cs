/*
 * Turns text into AES bytes and back with a fixed key and IV that both ends share, in the .NET
 * default CBC mode, with text coded in gb2312. Each call builds a fresh Aes object through
 * CreateAes, so no cipher state carries over between messages.
 */
using System.Security.Cryptography;
using System.Text;

namespace LocalTool.Tools
{
    /// <summary>
    /// AES with the one key and IV that the devices share, zero padding, and the text in gb2312
    /// like the plain mode.
    /// </summary>
    public class AESSystem
    {
        private readonly byte[] Key = Encoding.ASCII.GetBytes("LocalTool.Key.16");

        private readonly byte[] IV = Encoding.ASCII.GetBytes("LocalTool.IV.016");

        private Aes CreateAes()
        {
            Aes aes = Aes.Create();
            aes.Key = Key;
            aes.IV = IV;
            aes.Padding = PaddingMode.Zeros;
            return aes;
        }

        public byte[] EncryptStringToBytes_Aes(string plainText)
        {
            using (Aes aes = CreateAes())
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] bytes = Encoding.GetEncoding("gb2312").GetBytes(plainText);
                return encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Zero padding is not stripped on decryption, so the text keeps trailing '\0' characters
        /// up to the 16-byte block boundary. For example, a 20-byte text encrypts to 32 bytes and
        /// comes back as the 20 bytes plus 12 '\0'. Callers cut at the first '\0', as DeviceStandIn
        /// does.
        /// </summary>
        public string DecryptStringFromBytes_Aes(byte[] cipherText)
        {
            using (Aes aes = CreateAes())
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] bytes = decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);
                return Encoding.GetEncoding("gb2312").GetString(bytes);
            }
        }
    }
}
