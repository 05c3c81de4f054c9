/*
 * Encrypts and decrypts UTF-8 text with AES-256 in CBC mode with PKCS7 padding, passing the
 * ciphertext as Base64. Both methods derive the same key and IV from domain followed directly by
 * userid, so Decrypt only recovers text that was encrypted with the same pair, and ("ab", "c")
 * gives the same keys as ("a", "bc").
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GuardianUpdateChecker
{
    partial class AES256
    {
        public static string Encrypt(string domain, string userid, string data)
        {
            RijndaelManaged aes = new RijndaelManaged();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            byte[] salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");
            SHA256Managed sha = new SHA256Managed();

            byte[] shaPassword = sha.ComputeHash(Encoding.UTF8.GetBytes(domain + userid));

            // Rfc2898DeriveBytes takes the password first, so the fixed bytes act as the PBKDF2
            // password and the 32-byte hash from above acts as the salt.
            var key = new Rfc2898DeriveBytes(salt, shaPassword, 65535, HashAlgorithmName.SHA256);

            // Each GetBytes call continues one derived stream, so the first 32 bytes become the
            // key and the next 16 the IV; Decrypt relies on this same call order.
            ICryptoTransform encryptor = aes.CreateEncryptor(key.GetBytes(aes.KeySize / 8), key.GetBytes(aes.BlockSize / 8));

            byte[] encrypted = null;
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    byte[] dataSource = Encoding.UTF8.GetBytes(data);
                    cs.Write(dataSource, 0, dataSource.Length);
                }

                // This is read only after the CryptoStream is disposed, because disposing it
                // writes the final padded block.
                encrypted = ms.ToArray();
            }

             return Convert.ToBase64String(encrypted);
        }

        public static string Decrypt(string domain, string userid, string data)
        {
            RijndaelManaged aes = new RijndaelManaged();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            byte[] salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");
            SHA256Managed sha = new SHA256Managed();

            byte[] shaPassword = sha.ComputeHash(Encoding.UTF8.GetBytes(domain + userid));

            var key = new Rfc2898DeriveBytes(salt, shaPassword, 65535, HashAlgorithmName.SHA256);

            ICryptoTransform decryptor = aes.CreateDecryptor(key.GetBytes(aes.KeySize / 8), key.GetBytes(aes.BlockSize / 8));

            byte[] decrypted = null;
            using (MemoryStream ms = new MemoryStream())
            {
                // A wrong domain or userid, or altered input, usually throws a
                // CryptographicException when this stream is disposed and the padding is checked.
                using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
                {
                    byte[] dataSource = Convert.FromBase64String(data);
                    cs.Write(dataSource, 0, dataSource.Length);
                }

                decrypted = ms.ToArray();
            }

            return Encoding.UTF8.GetString(decrypted);
        }
    }
}
