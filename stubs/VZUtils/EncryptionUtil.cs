// Stand-in for the maker's utility library VZUtils, which can't be had: AES encryption and
// reading a file into a stream.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VZUtils
{
    /// <summary>
    /// AES keyed by Key. The output starts with the random IV of that call.
    /// </summary>
    public static class EncryptionUtil
    {
        public static string Key { get; set; }

        public static byte[] EncryptBytesToBytes_Aes(byte[] source)
        {
            using (var aes = CreateAes())
            {
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var cipher = encryptor.TransformFinalBlock(source, 0, source.Length);
                    var result = new byte[aes.IV.Length + cipher.Length];
                    aes.IV.CopyTo(result, 0);
                    cipher.CopyTo(result, aes.IV.Length);
                    return result;
                }
            }
        }

        public static byte[] DecryptBytesFromBytes_Aes(byte[] source)
        {
            using (var aes = CreateAes())
            {
                var iv = new byte[aes.BlockSize / 8];
                if (source.Length < iv.Length)
                {
                    throw new CryptographicException("encrypted data is too short");
                }
                Array.Copy(source, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(source, iv.Length, source.Length - iv.Length);
                }
            }
        }

        private static Aes CreateAes()
        {
            if (string.IsNullOrEmpty(Key))
            {
                throw new InvalidOperationException("No AES key is set: EncryptionUtil.Key is empty");
            }
            var aes = Aes.Create();
            using (var sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(Key));
            }
            return aes;
        }
    }

    public static class StreamUtil
    {
        /// <summary>
        /// The bytes of a local path or file URI in a MemoryStream.
        /// </summary>
        public static MemoryStream ReadFromUri(string uri)
        {
            var path = uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(uri).LocalPath : uri;
            return new MemoryStream(File.ReadAllBytes(path));
        }
    }
}
