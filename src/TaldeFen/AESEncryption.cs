/*
 * Implements Encryption with AES through EncryptionUtil. The static constructor fills
 * EncryptionUtil.Key from the native TaldeFenKey.dll once, before the first instance is created or
 * any static member is used.
 */
using System.Runtime.InteropServices;
using System.Text;
using VZUtils;

namespace TaldeFen
{
    public class AESEncryption : Encryption
    {
        static AESEncryption()
        {
            StringBuilder sb = new StringBuilder();
            GetKey(sb);
            EncryptionUtil.Key = sb.ToString();
        }

        [DllImport("TaldeFenKey.dll", EntryPoint = "GetKey")]
        private static extern int GetKey(StringBuilder sb);

        public byte[] Encrypt(byte[] source)
        {
            return EncryptionUtil.EncryptBytesToBytes_Aes(source);
        }

        public byte[] Decrypt(byte[] source)
        {
            return EncryptionUtil.DecryptBytesFromBytes_Aes(source);
        }
    }
}
