using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Gartetix.GartetixX.Crypto
{
    /// <summary>
    /// Decrypts settings values. A cipher text is Base64 of a 16-byte salt, a 16-byte IV and the
    /// AES-256-CBC cipher of the UTF-8 text, keyed from the pass phrase and salt with PBKDF2.
    /// </summary>
    public static class StringCipher
    {
        private const int Iterations = 1000;

        public static string Decrypt(string cipherText, string passPhrase)
        {
            byte[] lData = Convert.FromBase64String(cipherText);
            byte[] lSalt = new byte[16];
            byte[] lIv = new byte[16];
            Array.Copy(lData, 0, lSalt, 0, 16);
            Array.Copy(lData, 16, lIv, 0, 16);
            using (Rfc2898DeriveBytes lKey = new Rfc2898DeriveBytes(passPhrase, lSalt, Iterations))
            using (Aes lAes = Aes.Create())
            using (ICryptoTransform lDecryptor = lAes.CreateDecryptor(lKey.GetBytes(32), lIv))
            using (MemoryStream lStream = new MemoryStream(lData, 32, lData.Length - 32))
            using (CryptoStream lCrypto = new CryptoStream(lStream, lDecryptor, CryptoStreamMode.Read))
            using (StreamReader lReader = new StreamReader(lCrypto, Encoding.UTF8))
            {
                return lReader.ReadToEnd();
            }
        }
    }

    public static class PasswordHash
    {
        /// <summary>
        /// The MD5 hash of the UTF-8 text, as lower-case hex.
        /// </summary>
        public static string CreateHash(string aText)
        {
            using (MD5 lMd5 = MD5.Create())
            {
                return BitConverter.ToString(lMd5.ComputeHash(Encoding.UTF8.GetBytes(aText))).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
