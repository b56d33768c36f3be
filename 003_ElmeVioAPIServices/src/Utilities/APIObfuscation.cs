/*
 * Turns an identifier string into reversible text and back, using AES in CBC mode with PKCS7
 * padding wrapped in two base64 layers. A secret read from ConstantsHelper in the static
 * constructor feeds both the key, via a SHA-256 hash, and the IV, via parsing the secret as hex
 * pairs. The two internal entry points are exact inverses as long as that secret stays the same.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElmeVio.APIServices.Utilities
{
    internal class APIObfuscation
    {
        /// <summary>
        /// Assigned by the static constructor before any member runs, and the key and IV are
        /// rebuilt from it on each call.
        /// </summary>
        private static readonly string obf_secret = string.Empty;

        static APIObfuscation()
        {
            obf_secret = ConstantsHelper.GetConstant("sg_os");
        }

        internal static string ObfuscateIdentifier(string rawIdentifier)
        {
            // Example: a five-character identifier pads to one 16-byte block, base64 turns that
            // into 24 characters, and the second base64 pass over those 24 bytes yields 32
            // characters.
            byte[] encryptedBytes = EncryptStringToBytesAes(rawIdentifier, DeriveKeyFromSecret(), SecretToByteArray());

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToBase64String(encryptedBytes)));
        }

        internal static string DeobfuscateIdentifier(string obfuscatedIdentifier)
        {
            // Undoes the encoding steps in reverse order: outer base64, then UTF-8 text, then
            // inner base64, then AES. Malformed base64 throws FormatException, and a wrong key or
            // damaged ciphertext throws CryptographicException.
            return DecryptStringFromBytesAes(Convert.FromBase64String(Encoding.UTF8.GetString(Convert.FromBase64String(obfuscatedIdentifier))), DeriveKeyFromSecret(), SecretToByteArray());
        }

        private static byte[] DeriveKeyFromSecret()
        {
            // SHA-256 yields 32 bytes, which become 64 lowercase hex characters. The key is the
            // UTF-8 bytes of the first 32 characters, so a hash byte 0xAB contributes the bytes
            // for 'a' and 'b'.
            byte[] hashBytes = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(obf_secret));
            byte[] tempBytes = Encoding.UTF8.GetBytes(Convert.ToHexString(hashBytes).ToLower());

            byte[] keyBytes = new byte[32];
            Array.Copy(tempBytes, keyBytes, 32);
            return keyBytes;
        }

        private static byte[] SecretToByteArray()
        {
            // Each pair of hex characters becomes one byte, so a 32-character secret gives the 16
            // bytes an AES IV needs. An odd final character is ignored, and a non-hex pair makes
            // byte.Parse throw FormatException.
            int length = obf_secret.Length / 2;
            byte[] result = new byte[length];

            for (int i = 0; i < length; ++i)
            {
                string temp = obf_secret.Substring(i * 2, 2);

                result[i] = byte.Parse(temp, System.Globalization.NumberStyles.HexNumber);
            }

            return result;
        }

        private static byte[] EncryptStringToBytesAes(string plainText, byte[] key, byte[] iv)
        {
            if (string.IsNullOrEmpty(plainText))
                throw new ArgumentNullException(nameof(plainText));

            if (key == null || key.Length == 0)
                throw new ArgumentNullException(nameof(key));

            if (iv == null || iv.Length == 0)
                throw new ArgumentNullException(nameof(iv));

            byte[] encrypted;

            Aes aesAlg = Aes.Create();

            try
            {
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.BlockSize = 128;
                aesAlg.KeySize = 256;
                aesAlg.Key = key;
                aesAlg.IV = iv;
                aesAlg.Padding = PaddingMode.PKCS7;

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                            swEncrypt.Flush();
                            swEncrypt.Close();
                        }
                    }

                    // ToArray runs only after the writer and the CryptoStream are disposed,
                    // because the final padded block is written when the CryptoStream closes;
                    // reading any earlier would drop that block.
                    encrypted = msEncrypt.ToArray();
                }
            }

            finally
            {
                aesAlg?.Clear();
                aesAlg?.Dispose();
            }

            return encrypted;
        }

        private static string DecryptStringFromBytesAes(byte[] encryptedBytes, byte[] key, byte[] iv)
        {
            if (encryptedBytes == null || encryptedBytes.Length == 0)
                throw new ArgumentNullException(nameof(encryptedBytes));

            if (key == null || key.Length == 0)
                throw new ArgumentNullException(nameof(key));

            if (iv == null || iv.Length == 0)
                throw new ArgumentNullException(nameof(iv));

            byte[] decrypted;

            Aes aesAlg = Aes.Create();

            try
            {
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.BlockSize = 128;
                aesAlg.KeySize = 256;
                aesAlg.Key = key;
                aesAlg.IV = iv;
                aesAlg.Padding = PaddingMode.PKCS7;

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msDecrypt = new MemoryStream(encryptedBytes))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (MemoryStream srDecrypt = new MemoryStream())
                        {
                            // Reading through the CryptoStream removes the PKCS7 padding. Invalid
                            // padding, for example from a different key or IV, surfaces here as a
                            // CryptographicException.
                            csDecrypt.CopyTo(srDecrypt);

                            decrypted = srDecrypt.ToArray();
                        }
                    }
                }
            }

            finally
            {
                aesAlg?.Clear();
                aesAlg?.Dispose();
            }

            return Encoding.UTF8.GetString(decrypted);
        }
    }
}
