/*
 * Encrypts and decrypts strings with Rijndael in CBC mode under a key derived from a passphrase,
 * exchanging ciphertext as Base64. Both directions derive the key the same way and use the same
 * initialization vector, which is what lets Decrypt reverse Encrypt. The escape variants wrap this
 * for text placed in URLs.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace InternalCommunications
{
    public static class Encryption
    {
        /// <summary>
        /// Key size in bits; 256 / 8 gives the 32 key bytes requested from the derivation.
        /// </summary>
        private const int keysize = 256;
        /// <summary>
        /// Its length must match the cipher block and it must be identical for Encrypt and Decrypt.
        /// </summary>
        private static readonly byte[] initVectorBytes = Encoding.ASCII.GetBytes("gdfh48dq89cnerho");
        public static string Encrypt(string plainText, string passPhrase)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            // With a null salt the same passphrase always yields the same key bytes.
            using (PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null))
            {
                byte[] keyBytes = password.GetBytes(keysize / 8);
                using (RijndaelManaged symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.Mode = CipherMode.CBC;
                    using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes))
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                // Flushing the final block writes the padding; reading the memory
                                // stream before this would miss the last block.
                                cryptoStream.FlushFinalBlock();
                                byte[] cipherTextBytes = memoryStream.ToArray();
                                return Convert.ToBase64String(cipherTextBytes);
                            }
                        }
                    }
                }
            }
        }
        public static string Decrypt(string cipherText, string passPhrase)
        {
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
            using (PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null))
            {
                byte[] keyBytes = password.GetBytes(keysize / 8);
                using (RijndaelManaged symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.Mode = CipherMode.CBC;
                    using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes))
                    {
                        using (MemoryStream memoryStream = new MemoryStream(cipherTextBytes))
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                // Padded CBC plaintext is never longer than its ciphertext, so a
                                // buffer of the ciphertext's length is enough.
                                byte[] plainTextBytes = new byte[cipherTextBytes.Length];
                                int decryptedByteCount = 0, lest;
                                // Read may return fewer bytes than asked, so the loop runs until
                                // it returns 0; a wrong passphrase usually fails here with a
                                // CryptographicException at the padding check.
                                while ((lest = cryptoStream.Read(plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0)
                                    decryptedByteCount += lest;
                                return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                            }
                        }
                    }
                }
            }
        }

        public static string EncryptAndEscape(string str, string passord)
        {
            // Base64 can contain '+', '/' and '=', which are percent-escaped so the result
            // survives as a URL or form value.
            return Uri.EscapeDataString(Encrypt(str, passord));
        }

        public static string UnescapeAndDecrypt(string settingsString, string passord)
        {
            return Decrypt(Uri.UnescapeDataString(settingsString), passord);
        }
    }
}
