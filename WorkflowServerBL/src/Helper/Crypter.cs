/*
 * Encrypts and decrypts strings with a password. The password and a fixed salt go through
 * PasswordDeriveBytes to give a 32-byte key and a 16-byte IV for Rijndael. Text is converted as
 * UTF-16, and the cipher bytes travel as Base64. Both directions derive the key the same way, so
 * only the same password reverses an encryption.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WorkflowServerBL.Helper
{
    internal class Crypter
    {
        /// <summary>
        /// Shared by both directions; changing it makes existing cipher text undecryptable.
        /// </summary>
        private static readonly byte[] SaltPlaceholder = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

        private byte[] EncryptString(byte[] clearText, byte[] Key, byte[] IV)
        {
            var ms = new MemoryStream();
            var alg = Rijndael.Create();
            alg.Key = Key;
            alg.IV = IV;
            var cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(clearText, 0, clearText.Length);
            cs.Close();

            return ms.ToArray();
        }

        public string EncryptString(string clearText, string password)
        {
            var clearBytes = Encoding.Unicode.GetBytes(clearText);
            var pdb = new PasswordDeriveBytes(password, SaltPlaceholder);
            // Key and IV come from consecutive GetBytes calls on one instance, so the order of 32
            // then 16 bytes must match in DecryptString.
            return System.Convert.ToBase64String(EncryptString(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16)));
        }


        private static byte[] DecryptString(byte[] cipherData, byte[] Key, byte[] IV)
        {
            var ms = new MemoryStream();
            using (var alg = Rijndael.Create())
            {
                alg.Key = Key;
                alg.IV = IV;
                using (var decryptor = alg.CreateDecryptor())
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
                {
                    cs.Write(cipherData, 0, cipherData.Length);
                    cs.Close();
                }
            }

            return ms.ToArray();
        }

        public string DecryptString(string cipherText, string password)
        {
            var cipherBytes = System.Convert.FromBase64String(cipherText);
            var pdb = new PasswordDeriveBytes(password, SaltPlaceholder);
            var decryptedData = DecryptString(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16));

            return Encoding.Unicode.GetString(decryptedData);
        }
    }
}
