using System;
using System.Linq;
using System.Text;
using System.Globalization;

/// <summary ="KSCryptV9">
/// Security class to encryption connection strings for user and password 
/// </summary>

namespace GarbeTec
{
    public class KSCryptV9
    {
        // Byte Key
        public static byte[] userKeyBytes = Encoding.ASCII.GetBytes("USER_KEY_PLACEHOLDER");
        /// <summary>
        /// The ASCII round trip turns any non-ASCII character into '?', so each string key matches
        /// its byte form.
        /// </summary>
        public static string USER_KEY = Encoding.ASCII.GetString(userKeyBytes);
        public static byte[] pwdKeyBytes = Encoding.ASCII.GetBytes("PASSWORD_KEY_PLACEHOLDER");
        public static string PASSWORD_KEY = Encoding.ASCII.GetString(pwdKeyBytes);
        public static byte[] licKeyBytes = Encoding.ASCII.GetBytes("LICENSE_KEY_PLACEHOLDER");
        public static string LICENSE_KEY = Encoding.ASCII.GetString(licKeyBytes);
        public static byte[] ePakLicenseKeyBytes = Encoding.ASCII.GetBytes("EPAK_LICENSE_KEY_PLACEHOLDER");
        public static string EPAK_LICENSE_KEY = Encoding.ASCII.GetString(ePakLicenseKeyBytes);
        public static byte[] ePakKeyBytes = Encoding.ASCII.GetBytes("EPAK_KEY_PLACEHOLDER"); 
        public static string EPAK_KEY = Encoding.ASCII.GetString(ePakKeyBytes);
        public static byte[] locationKeyBytes = Encoding.ASCII.GetBytes("LOCATION_KEY_PLACEHOLDER");
        public static string LOCATION_KEY = Encoding.ASCII.GetString(locationKeyBytes);

        /// <summary>
        /// Encrypt the provided clear text string using USER_KEY
        /// </summary>
        /// <param name="u">Value to encrypt</param>
        /// <returns>Encrypted value</returns>
        public static string EncryptUser(string u)
        {
            return Encrypt(USER_KEY, u);
        }

        /// <summary>
        /// Decrypt the provided encrypted string using USER_KEY
        /// </summary>
        /// <param name="u">Value to decrypt</param>
        /// <returns>Decrypted value</returns>
        public static string DecryptUser(string u)
        {
            return Decrypt(USER_KEY, u);
        }

        /// <summary>
        /// Encrypt the provided clear text string using PASSWORD_KEY
        /// </summary>
        /// <param name="p">Value to encrypt</param>
        /// <returns>Encrypted value</returns>
        public static string EncryptPassword(string p)
        {
            return Encrypt(PASSWORD_KEY, p);
        }

        /// <summary>
        /// Decrypt the provided encrypted string using PASSWORD_KEY
        /// </summary>
        /// <param name="p">Value to decrypt</param>
        /// <returns>Decrypted value</returns>
        public static string DecryptPassword(string p)
        {
            return Decrypt(PASSWORD_KEY, p);
        }

        /// <summary>
        /// Encrypt LICENSE_KEY using the provided license as the key
        /// </summary>
        /// <param name="l">License value used as the key</param>
        /// <returns>Encrypted value</returns>
        public static string EncryptLicense(string l)
        {
            // Here the license is the key and LICENSE_KEY is the data, so the output is fixed for
            // each license and changes with any character of it.
            return Encrypt(l, LICENSE_KEY);
        }

        /// <summary>
        /// Decrypt the provided encrypted license using the LICENSE_KEY
        /// </summary>
        /// <param name="license">String value to decrypt</param>
        /// <returns>Decrypted license</returns>
        public static string DecryptLicense(string license)
        {
            return Decrypt(LICENSE_KEY, license);
        }

        /// <summary>
        /// Encrypt the provided clear text string using PASSWORD_KEY, plus a special
        /// "hidden" modifier of @K:
        /// </summary>
        /// <param name="p">Value to encrypt</param>
        /// <returns>Encrypted value</returns>
        public static string EncryptEmailPassword(string p)
        {
            if ((p != null) && (p.Length > 0))
            {
                // Empty and null values get no prefix, so they still encrypt to an empty string.
                p = "@K:" + p;
            }
            return Encrypt(PASSWORD_KEY, p);
        }

        /// <summary>
        /// Decrypt the provided encrypted string using PASSWORD_KEY, plus a special
        /// "hidden" modifier of @K:
        /// </summary>
        /// <param name="p">Value to decrypt</param>
        /// <returns>Decrypted value</returns>
        public static string DecryptEmailPassword(string p)
        {
            string value = Decrypt(PASSWORD_KEY, p);
            // Values stored without the prefix, for example by EncryptPassword, come back
            // unchanged.
            if ((value != null) && (value.Length > 0) && (value.StartsWith("@K:")))
            {
                value = value.Substring(3);
            }
            return value;
        }

        /// <summary>
        /// Encrypt a EPAK License using EPAK_LICENSE_KEY
        /// </summary>
        /// <param name="l">License value to encrypt</param>
        /// <returns>Encrypted License</returns>
        public static string EncryptEPAKLicense(string l)
        {
            return Encrypt(EPAK_LICENSE_KEY.Trim().ToUpper(), l);
        }

        /// <summary>
        /// Decrypt a EPAK encrypted ukey using the EPAK_KEY
        /// </summary>
        /// <param name="l">String value to decrypt</param>
        /// <returns>Decrypted ukey</returns>
        public static string DecryptUKey(string l)
        {
            return Decrypt(EPAK_KEY.Trim().ToUpper(), l);
        }

        /// <summary>
        /// Encrypt a EPAK UKey using EPAK_KEY
        /// </summary>
        /// <param name="l">EPAK ukey to encrypt</param>
        /// <returns>Encrypted EPAK ukey</returns>
        public static string EncryptUKey(string l)
        {
            return Encrypt(EPAK_KEY.Trim().ToUpper(), l);
        }

        /// <summary>
        /// Decrypt a EPAK encrypted license using the EPAK_LICENSE_KEY
        /// </summary>
        /// <param name="l">String value to decrypt</param>
        /// <returns>Decrypted license</returns>
        public static string DecryptEPAKLicense(string l)
        {
            return Decrypt(EPAK_LICENSE_KEY.Trim().ToUpper(), l);
        }

        /// <summary>
        /// Encrypt the provided clear text string using EPAK CUSTOMER KEY
        /// </summary>
        /// <param name="data">Value to encrypt</param>
        /// <returns>Encrypted value</returns>
        public static string EncryptEPAKData(string ukey, string data)
        {
            // An empty ukey or data, or a ukey that decrypts to nothing, returns data unencrypted.
            // DecryptEPAKData mirrors this, so such values pass through unchanged both ways.
            if (string.IsNullOrEmpty(ukey) || string.IsNullOrEmpty(data))
            {
                return data;
            }
            // The customer key is the ukey decrypted with EPAK_KEY, trimmed before use.
            string epakKey = Decrypt(EPAK_KEY, ukey);
            if (string.IsNullOrEmpty(epakKey))
            {
                return data;
            }
            return Encrypt(epakKey.Trim(), data);
        }

        /// <summary>
        /// Decrypt the provided encrypted string using EPAK CUSTOMER KEY
        /// </summary>
        /// <param name="data">Value to decrypt</param>
        /// <returns>Decrypted value</returns>
        public static string DecryptEPAKData(string ukey, string data)
        {
            if (string.IsNullOrEmpty(ukey) || string.IsNullOrEmpty(data))
            {
                return data;
            }
            string epakKey = Decrypt(EPAK_KEY, ukey);
            if (string.IsNullOrEmpty(epakKey))
            {
                return data;
            }
            return Decrypt(epakKey.Trim(), data);
        }


        /// <summary>
        /// Encrypt the provided clear text string using LOCATION_KEY
        /// </summary>
        /// <param name="u">Value to encrypt</param>
        /// <returns>Encrypted value</returns>
        public static string EncryptLocation(string u)
        {
            return Encrypt(LOCATION_KEY, u);
        }

        /// <summary>
        /// Decrypt the provided encrypted string using LOCATION_KEY
        /// </summary>
        /// <param name="u">Value to decrypt</param>
        /// <returns>Decrypted value</returns>
        public static string DecryptLocation(string u)
        {
            return Decrypt(LOCATION_KEY, u);
        }

        /// <summary>
        /// Function to encrypt the source through the key
        /// </summary>
        /// <param name="key">Key to encrypt</param>
        /// <param name="source">Source to encrypt</param>
        /// <returns>Encrypted value</returns>
        public static string Encrypt(string key, string source)
        {
            string finalString = string.Empty;
            try
            {
                // An empty result carries no seed header, and Decrypt maps an empty input back to
                // empty.
                if ((source == null) || (source.Length == 0))
                {
                    return string.Empty;
                }
                // first letter - then add each letter's value
                byte[] keyBytes = Encoding.ASCII.GetBytes(key);
                // The seed is the position-weighted byte sum scaled into 1..255. For key "AB":
                // 65*1 + 66*2 = 197, and 197 / 32767 * 10000 is about 60.12; mod 255 plus 1
                // truncates to 61, written as header "3D". key must be non-empty, since the XOR
                // below reads its first byte.
                double keyValue = 0;
                for (var i = 0; i < keyBytes.Count(); i++)
                {
                    keyValue += keyBytes[i] * (i + 1);
                }
                keyValue = keyValue / 32767;
                keyValue = (int)((keyValue * 10000) % 255 + 1);
                finalString = ((int)keyValue).ToString("X");

                // The header is always exactly two hex digits, which Decrypt reads back as the
                // seed.
                if (finalString.Length < 2)
                {
                    finalString = "0" + finalString;
                }

                // ASCII encoding writes '?' for non-ASCII characters, so they do not survive a
                // round trip.
                byte[] sourceBytes = Encoding.ASCII.GetBytes(source);

                int currentKeyPosition = 0;
                for (var i = 0; i < sourceBytes.Length; i++)
                {
                    // Each byte is shifted by the previous output byte modulo 255, the seed
                    // standing in for the first byte. It is then XORed with the key, which cycles
                    // byte by byte, so each output stays within 0..255.
                    int encryptedByte = (int)(sourceBytes[i] + keyValue) % 255;
                    encryptedByte = encryptedByte ^ keyBytes[currentKeyPosition];
                    currentKeyPosition++;
                    if (currentKeyPosition >= keyBytes.Length)
                    {
                        currentKeyPosition = 0;
                    }

                    string sHex = encryptedByte.ToString("X");
                    // A '-' pads single digits instead of '0', so every byte takes exactly two
                    // characters; Decrypt turns it back into a space.
                    if (sHex.Length < 2)
                    {
                        sHex = "-" + sHex;
                    }
                    finalString += sHex;
                    // Each byte depends on the previous output, so changing one input byte changes
                    // all later output.
                    keyValue = encryptedByte;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return finalString;
        }

        /// <summary>
        /// Function to decrypt the source through the key
        /// </summary>
        /// <param name="key">Key to decrypt</param>
        /// <param name="source">Source to decrypt</param>
        /// <returns>Decrypted value</returns>
        public static string Decrypt(string key, string source)
        {
            string finalString = string.Empty;
            try
            {
                if ((source == null) || (source.Length == 0))
                {
                    return string.Empty;
                }
                // HexNumber allows leading white space, so " F" parses as 15.
                source = source.Replace("-", " ");
                int currentKeyPosition = 0;
                int keyLen = key.Length;
                // source must be the two-digit seed followed by whole hex pairs; an odd length
                // fails on the last Substring.
                double posEncrypt = System.Int32.Parse(source.Substring(0, 2), NumberStyles.HexNumber);
                double encrypted;
                for (int i = 2; i < source.Length; i += 2)
                {
                    int nextValue = System.Int32.Parse(source.Substring(i, 2), NumberStyles.HexNumber);
                    // key is read as chars here but as ASCII bytes in Encrypt; the two agree for
                    // ASCII keys.
                    encrypted = nextValue ^ key[currentKeyPosition];
                    // Undoes (b + prev) % 255: if the XORed value is above prev, prev is
                    // subtracted; otherwise 255 is added first. With prev 200 and value 10, 255 +
                    // 10 - 200 gives 65.
                    if (encrypted <= posEncrypt)
                    {
                        encrypted = (byte)255 + encrypted - posEncrypt;
                    }
                    else
                    {
                        encrypted = encrypted - posEncrypt;
                    }
                    finalString += Convert.ToChar((int)encrypted);
                    // Chains on the raw cipher byte before the XOR, matching the output byte
                    // Encrypt carries forward.
                    posEncrypt = nextValue;
                    if (currentKeyPosition < (keyLen - 1))
                        currentKeyPosition++;
                    else
                        currentKeyPosition = 0;
                } // for
            }
            catch (Exception e)
            {
                throw e;
            }
            return finalString;
        }
    }
}
