using Newtonsoft.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ElmeVio.APIServices.Utilities
{
    /// <summary>
    /// Helper class that fetches json-stored secrets and decodes them using a simple hash of secondary secrets
    /// </summary>
    public class ConstantsHelper
    {
        #region Constants

        /// <summary>
        /// The location of the constants file relative to the directory of the executing assembly
        /// </summary>
        // the shorter filepath is specifically to avoid a needlessly long filepath and console error message on 
        // windows 7 systems
        private static readonly string _file = Path.Combine("Constants", "constants.json");

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets a constant from the constants file
        /// </summary>
        /// <param name="key">The key to search for</param>
        /// <returns>The associated value or string.Empty if not found</returns>
        public static string GetConstant(string key)
        {
            // The file is loaded lazily on the first call only; a file whose dictionary is empty
            // is reread on every call. Concurrent first calls may each load it; the dictionary is
            // published only after the salt is set, so no caller decrypts with an empty salt.
            if(_values.Count == 0)
            {
                // read the directory of the executing assembly, then append the path
                // from there to the constant file.
                var values = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, _file)))
                    ?? new Dictionary<string, string>();

                // Entry "s" holds the salt for every other entry and is itself decrypted with a
                // fixed salt, so it must be read before any other lookup.
                if(values.TryGetValue("s", out string? encryptedSalt) && !string.IsNullOrWhiteSpace(encryptedSalt))
                {
                    _salt = Decrypt(encryptedSalt, "        ");
                }
                _values = values;
            }

            // Missing or blank keys return string.Empty instead of throwing; a present value that
            // fails decryption throws.
            if (_values.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value))
            {
                return Decrypt(value, _salt);
            }

            // not found
            return string.Empty;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Decrypts the values. Copied from HUBCrypto.cs, since we can't link to it.
        /// </summary>
        /// <param name="encrypted">The encrypted string</param>
        /// <param name="salt">The slat to decrypt it with. Is not the same as the passphrase.</param>
        /// <returns>The decrypted string</returns>
        private static string Decrypt(string encrypted, string salt)
        {
            byte[] cipherBytes = Convert.FromBase64String(encrypted);
            byte[] saltBytes = Encoding.UTF8.GetBytes(salt);
            // The salt string serves as both password and salt. Key and IV come from one PBKDF2
            // stream, so the 32 key bytes must be taken before the 16 IV bytes.
            Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(salt, saltBytes, 5000, HashAlgorithmName.SHA256);

            using (Aes decrypter = Aes.Create())
            {
                decrypter.Key = pbkdf2.GetBytes(32);
                decrypter.IV = pbkdf2.GetBytes(16);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // Uses the default AES mode and padding; disposing the CryptoStream before
                    // ToArray flushes the final block.
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decrypter.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(cipherBytes, 0, cipherBytes.Length);
                    }

                    return Encoding.UTF8.GetString(memoryStream.ToArray());
                }
            }
        }

        #endregion

        #region Private Variables

        private static Dictionary<string, string> _values = new Dictionary<string, string>();
        private static string _salt = string.Empty;

        #endregion
    }
}
