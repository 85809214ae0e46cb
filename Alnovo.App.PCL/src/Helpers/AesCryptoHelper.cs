using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;


namespace Alnovo.App.PCL.Helpers
{
    public class AesCryptoHelper
    {
        public static string Encrypt(string theSecret, string key, string vector)
        {
            var secret = vector + "1234567812345678";
            var iv = Enumerable.Take(Encoding.UTF8.GetBytes(secret).ToArray(),
                16).ToArray();

            var enc_key = (key + "abcdefghijk1234567812345678").PadRight(32, '0');
            var Key = Enumerable.Take(Encoding.UTF8.GetBytes(enc_key).ToArray(),
                32).ToArray();

            var arrEncrypted = AesEncryptStringToBytes(theSecret, Key, iv);
            return Convert.ToBase64String(arrEncrypted);
        }

        public static byte[] Encrypt(string thingToEncrypt, byte[] key, byte[] iv)
        {
            try
            {
                var encrypted = AesEncryptStringToBytes(thingToEncrypt, key, iv);

                return encrypted;
            }
            catch
            {
                return null;
            }
        }

        public static string Decrypt(string theSecret, string key, string vector)
        {
            var secret = vector + "1234567812345678";
            var iv = Enumerable.Take(Encoding.UTF8.GetBytes(secret).ToArray(),
                16).ToArray();

            var enc_key = (key + "abcdefghijk1234567812345678").PadRight(32, '0');
            var Key = Enumerable.Take(Encoding.UTF8.GetBytes(enc_key).ToArray(),
                32).ToArray();

            var arrEncrypted = Convert.FromBase64String(theSecret);
            return AesDecryptStringFromBytes(arrEncrypted, Key, iv);
        }

        public static string Decrypt(string thingToDecrypt, byte[] key, byte[] iv)
        {
            try
            {
                var decrypted = AesDecryptStringFromBytes(Convert.FromBase64String(thingToDecrypt), key, iv);

                return decrypted;
            }
            catch
            {
                return null;
            }
        }


        private static byte[] AesEncryptStringToBytes(string plainText, byte[] key, byte[] iv)
        {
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
