/*
 * Encrypts and decrypts strings with AES and carries the ciphertext as Base64. The string-key
 * overloads turn free-text key and vector strings into fixed-length key and IV bytes. The
 * byte-array overloads take ready-made key and IV bytes and return null on any failure. Every
 * public method goes through the two private stream helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;


namespace Alnovo.App.PCL.Helpers
{
    public class AesCryptoHelper
    {
        /// <summary>
        /// Builds the IV from the vector and the key from the key text, encrypts, and returns
        /// Base64. Exceptions propagate, so an empty secret throws.
        /// </summary>
        public static string Encrypt(string theSecret, string key, string vector)
        {
            // A fixed suffix is appended so there are always at least 16 bytes. For example,
            // vector "ab" gives an IV of "ab" followed by the suffix's first 14 characters.
            var paddedVector = vector + "1234567812345678";
            var iv = Encoding.UTF8.GetBytes(paddedVector).Take(16).ToArray();

            // The fixed suffix adds 27 characters. PadRight only takes effect when the total is
            // under 32: key "k1" gives 29 characters plus three '0'. Take(32) then cuts longer
            // input, including multi-byte UTF-8, to exactly 32 bytes, an AES-256 key.
            var paddedKey = (key + "abcdefghijk1234567812345678").PadRight(32, '0');
            var keyBytes = Encoding.UTF8.GetBytes(paddedKey).Take(32).ToArray();

            var encrypted = AesEncryptStringToBytes(theSecret, keyBytes, iv);
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// The caller supplies the key and IV bytes, so their lengths must already suit AES.
        /// </summary>
        public static byte[] Encrypt(string thingToEncrypt, byte[] key, byte[] iv)
        {
            try
            {
                return AesEncryptStringToBytes(thingToEncrypt, key, iv);
            }
            catch
            {
                // Any failure collapses to null, including empty plaintext or a wrong key size, so
                // callers cannot tell the causes apart.
                return null;
            }
        }

        /// <summary>
        /// Reverses the string-key Encrypt and must derive the key and IV in exactly the same way
        /// to recover the text. Bad Base64 or a wrong key throws instead of returning null.
        /// </summary>
        public static string Decrypt(string theSecret, string key, string vector)
        {
            var paddedVector = vector + "1234567812345678";
            var iv = Encoding.UTF8.GetBytes(paddedVector).Take(16).ToArray();

            var paddedKey = (key + "abcdefghijk1234567812345678").PadRight(32, '0');
            var keyBytes = Encoding.UTF8.GetBytes(paddedKey).Take(32).ToArray();

            var encrypted = Convert.FromBase64String(theSecret);
            return AesDecryptStringFromBytes(encrypted, keyBytes, iv);
        }

        public static string Decrypt(string thingToDecrypt, byte[] key, byte[] iv)
        {
            try
            {
                // Base64 decoding sits inside the try, so malformed input also yields null.
                return AesDecryptStringFromBytes(Convert.FromBase64String(thingToDecrypt), key, iv);
            }
            catch
            {
                return null;
            }
        }


        private static byte[] AesEncryptStringToBytes(string plainText, byte[] key, byte[] iv)
        {
            // Empty plaintext is rejected with ArgumentNullException, so an empty string can never
            // be encrypted.
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException(nameof(plainText));
            if (key == null || key.Length == 0)
                throw new ArgumentNullException(nameof(key));
            if (iv == null || iv.Length == 0)
                throw new ArgumentNullException(nameof(iv));
            byte[] encrypted;
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                // Create an encryptor to perform the stream transform.
                using (var stream = new MemoryStream())
                {
                    // The CryptoStream must be disposed before reading the MemoryStream, because
                    // disposal writes the final padded block. ToArray still works on a closed
                    // MemoryStream.
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    using (var cs = new CryptoStream(stream, encryptor, CryptoStreamMode.Write))
                    using (var writer = new StreamWriter(cs))
                        writer.Write(plainText);
                    encrypted = stream.ToArray();
                }
            }

            return encrypted;
        }

        private static string AesDecryptStringFromBytes(byte[] cipherText, byte[] key, byte[] iv)
        {
            if (cipherText == null || cipherText.Length == 0)
                throw new ArgumentNullException(nameof(cipherText));
            if (key == null || key.Length == 0)
                throw new ArgumentNullException(nameof(key));
            if (iv == null || iv.Length == 0)
                throw new ArgumentNullException(nameof(iv));

            // Declare the string used to hold
            // the decrypted text.
            string plainText = null;
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                // Create a decryptor to perform the stream transform.
                using (var stream = new MemoryStream(cipherText))
                {
                    // ReadToEnd reads UTF-8 by default, matching the StreamWriter used when
                    // encrypting.
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    using (var cs = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
                    using (var reader = new StreamReader(cs))
                        plainText = reader.ReadToEnd();
                }
            }

            return plainText;
        }
    }
}
