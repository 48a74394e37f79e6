using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace GarbeTec
{
    /// <summary>
    /// Performs encryption and decryption using combined JSE, and AES algorithm
    /// </summary>
    public class AESCryption
    {
        /// <summary>
        /// Decoded once at type initialization, so a setting that is not valid Base64 surfaces as a
        /// TypeInitializationException on first use of the class.
        /// </summary>
        public static byte[] KEYBYTES = Convert.FromBase64String(ConfigurationManager.AppSettings[Constants.UI_KEY] != null ? ConfigurationManager.AppSettings[Constants.UI_KEY] : String.Empty);

        private static string VerifyEncryptedValueFromUI(string text)
        {
            // A Base64 '+' becomes a space after form or query-string decoding. Length is then
            // padded to a multiple of 4, e.g. 22 chars gets "==" to reach 24.
            string verifiedText = text.Replace(" ", "+");
            int mod4 = verifiedText.Length % 4;
            if (mod4 > 0)
            {
                verifiedText += new string('=', 4 - mod4);
            }
            return verifiedText;
        }

        /// <summary>
        /// Decrypts string using AES Algorithm or JSE algorithm
        /// </summary>
        /// <param name="cipherText">An encrypted text that will be decrypted.</param>
        /// <param name="key"> Contains same or different key value used to encrypt the text. </param>
        /// <param name="iv"> The IV will be passed when IV is stored or passed separately </param>
        /// <returns> Returns a decrypted string </returns>
        public static string DecryptStringAES(string cipherText, byte[] key = null, byte[] iv = null)
        {
            string returnValue = String.Empty;

            // Empty string doesn't require encryption/decryption
            if (String.IsNullOrEmpty(cipherText))
            {
                return returnValue;
            }

            // IV is not passed -> Decrypt using AES algorithm (since IV will be part of cipherText)
            if (iv == null)
            {
                // IV is detected in encrypted data -> Decrypt using AES algorithm
                string[] parts = cipherText.Split(':');
                // Base64 has no ':', so a colon reliably marks the "iv:cipher" format from
                // EncryptStringAES. This branch always decrypts with KEYBYTES, even when a key is
                // passed.
                if (parts.Length > 1)
                {
                    iv = Convert.FromBase64String(VerifyEncryptedValueFromUI(parts[0]));
                    returnValue = DecryptStringFromBytes(Convert.FromBase64String(VerifyEncryptedValueFromUI(parts[1])), KEYBYTES, iv);
                }
                // IV is not detected in encrypted data -> Decrypt using JSE combined AES algorithm
                else
                {
                    // No colon means the EncryptStringCombinedAes format: one Base64 value whose
                    // first 16 bytes are the IV.
                    returnValue = DecryptStringCombinedAes(cipherText, key != null ? key : KEYBYTES);
                }
            }
            // IV is passed -> Decrypt using AES algorithm
            else
            {
                // With a separate IV the text is decoded as-is, without the space and padding
                // repair applied above.
                returnValue = DecryptStringFromBytes(Convert.FromBase64String(cipherText), key != null ? key : KEYBYTES, iv);
            }

            return returnValue;
        }

        /// <summary>
        /// Encrypts a string using AES Algorithm
        /// </summary>
        /// <param name="plainText">A text that will be encrypted.</param>
        /// <param name="key">Contains key value that will be used to encrypt the text.</param>
        /// <param name="iv">IV used for encryption; when none is passed a new one is generated and prepended to the result.</param>
        /// <returns>Return an encrypted string.</returns>
        public static string EncryptStringAES(string plainText, byte[] key = null, byte[] iv = null)
        {
            string returnValue = string.Empty;
            // Captured before the call because EncryptStringToBytes fills iv through ref, so iv is
            // never null afterwards.
            bool ivEmpty = (iv == null);

            // Empty string doesn't require encryption/decryption
            if (String.IsNullOrEmpty(plainText))
            {
                return returnValue;
            }

            byte[] encryptedBytes = EncryptStringToBytes(plainText, key != null ? key : KEYBYTES, ref iv);

            if (ivEmpty)
            {
                // A 16-byte IV encodes to 24 Base64 chars, giving "<24 chars>:<cipher>".
                returnValue = Convert.ToBase64String(iv) + ':' + Convert.ToBase64String(encryptedBytes);
            }
            else
            {
                // The caller must keep its own IV; it is not in the output.
                returnValue = Convert.ToBase64String(encryptedBytes);
            }

            return returnValue;
        }

        private static string DecryptStringFromBytes(byte[] cipherText, byte[] key, byte[] iv)
        {
            // Check arguments.
            if (cipherText == null || cipherText.Length <= 0)
                throw new ArgumentNullException("cipherText");
            // Empty arrays are rejected like null.
            if (key == null || key.Length <= 0)
                throw new ArgumentNullException("key");
            if (iv == null || iv.Length <= 0)
                throw new ArgumentNullException("IV (vector)");

            // Declare the string used to hold the decrypted text.
            string decryptedText = null;

            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                //Settings
                rijAlg.Mode = CipherMode.CBC;
                rijAlg.Padding = PaddingMode.PKCS7;

                // The Key and IV setters run outside the try below, so a key other than 16, 24 or
                // 32 bytes, or an IV other than 16 bytes, throws instead of returning "keyError".
                rijAlg.Key = key;
                rijAlg.IV = iv;

                // Create a decryptor to perform the stream transform.
                ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

                // Padding errors from a wrong key or damaged data become the "keyError" result
                // rather than an exception, so callers must check for that string.
                try
                {
                    // Create the streams used for decryption. 
                    using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                // Read the decrypted bytes from the decrypting stream 
                                // and place them in a string.
                                decryptedText = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }
                // When decryption fails -> Key invalid
                catch (Exception)
                {
                    decryptedText = "keyError";
                }
            }

            return decryptedText;
        }

        private static byte[] EncryptStringToBytes(string plainText, byte[] key, ref byte[] iv)
        {
            // Check flag
            bool ivEmpty = false;

            // Check arguments.
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (key == null || key.Length <= 0)
                throw new ArgumentNullException("key");
            // An empty IV array is treated like null: a fresh IV is generated and handed back
            // through ref.
            if (iv == null || iv.Length <= 0)
                ivEmpty = true;

            byte[] encryptedData;

            // Create a RijndaelManaged object with the specified key and IV.
            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                //Settings
                rijAlg.Mode = CipherMode.CBC;
                rijAlg.Padding = PaddingMode.PKCS7;

                rijAlg.Key = key;
                if (ivEmpty)
                {
                    rijAlg.GenerateIV();
                    iv = rijAlg.IV;
                }
                else
                    rijAlg.IV = iv;

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        //Write all data to the stream.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                            swEncrypt.Write(plainText);
                        // Disposing the writer closed the CryptoStream, which flushes the final
                        // padded block. ToArray still works on the closed MemoryStream. PKCS7
                        // rounds up to 16 bytes, e.g. 5 bytes give 16 and 16 bytes give 32.
                        encryptedData = msEncrypt.ToArray();
                    }
                }
            }

            // Return the encrypted bytes from the memory stream.
            return encryptedData;

        }

        /// <summary>
        /// Encrypt a string using AES ("JSE") with the generated IV prepended to the encrypted data
        /// </summary>
        /// <returns>Encoded encrypted data</returns>
        public static string EncryptStringCombinedAes(string cipherText, byte[] key)
        {
            string encryptedString = string.Empty;
            // Check arguments
            if (string.IsNullOrWhiteSpace(cipherText))
            {
                return encryptedString;
            }
            byte[] encryptedData = null;
            // Setting the key is inside the try, so an invalid key length yields "keyError".
            try
            {
                using (RijndaelManaged rijAlg = new RijndaelManaged())
                {
                    rijAlg.Mode = CipherMode.CBC;
                    rijAlg.Padding = PaddingMode.PKCS7;

                    rijAlg.Key = key;
                    // A new IV per call makes equal inputs encrypt differently.
                    rijAlg.GenerateIV();
                    byte[] iv = rijAlg.IV;

                    ICryptoTransform encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);
                    using (MemoryStream msEncrypt = new MemoryStream())
                    {
                        // The IV is written in plain before the CryptoStream attaches, matching
                        // the 16-byte prefix DecryptStringCombinedAes reads.
                        msEncrypt.Write(iv, 0, iv.Length);
                        using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        {
                            using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                                swEncrypt.Write(cipherText);
                        }
                        encryptedData = msEncrypt.ToArray();
                        // Example: 5 ASCII chars give 16 IV + 16 cipher = 32 bytes, or 44 Base64
                        // chars.
                        encryptedString = Convert.ToBase64String(encryptedData, 0, encryptedData.Length);
                    }
                }
            }
            catch (Exception)
            {
                encryptedString = "keyError";
            }
            return encryptedString;
        }

        /// <summary>
        /// Decrypt a Base64 encoded value whose first 16 bytes hold the IV, using AES ("JSE")
        /// </summary>
        /// <param name="encryptedValue">Base64 encoded, encrypted value with the IV prepended</param>
        /// <param name="key">Encryption key</param>
        /// <returns>Returns decrypted string. For failure cases, returns one of the following: "", "keyError"</returns>
        public static string DecryptStringCombinedAes(string encryptedValue, byte[] key)
        {
            // Check arguments
            string returnValue = string.Empty;
            if (string.IsNullOrWhiteSpace(encryptedValue))
            {
                return returnValue;
            }

            try
            {
                // Invalid Base64 throws FormatException here, which is reported as "keyError".
                byte[] fullCipher = Convert.FromBase64String(encryptedValue);

                using (RijndaelManaged rijAlg = new RijndaelManaged())
                {
                    rijAlg.Mode = CipherMode.CBC;
                    rijAlg.Padding = PaddingMode.PKCS7;
                    rijAlg.Key = key;

                    using (MemoryStream msDecrypt = new MemoryStream(fullCipher))
                    {
                        byte[] iv = new byte[16];
                        // Reading the IV advances the position, so the CryptoStream sees only the
                        // ciphertext that follows.
                        msDecrypt.Read(iv, 0, 16);

                        ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, iv);
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {

                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                returnValue = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }
            }
            //Exception thrown if key is wrong
            catch (Exception)
            {
                returnValue = "keyError";
            }
            return returnValue;
        }
    }
}
