/*
 * Encrypts and decrypts user names, passwords, OAuth values and other credentials by sending each
 * call either to AESCryption with a configured key or to KSCryptV9. The keys and the
 * EncryptionType choice are read from app settings once, when the class is first used, and stay
 * fixed for the process. User, password and email password calls use AES only when EncryptionType
 * is exactly "AES"; OAuth calls always use AES, and license, EPAK, UKey and location calls always
 * use KSCryptV9. A value has to be decrypted under the same setting and flag it was encrypted
 * with.
 */
using System;
using System.Configuration;

namespace GarbeTec
{
    public class KSCrypt
    {
        #region Keys
        /// <summary>
        /// Each key is the Base64-decoded app setting, or an empty array when the setting is
        /// missing or empty; because this runs during static initialization, a setting that is not
        /// valid Base64 makes FromBase64String throw the first time the class is touched.
        /// </summary>
        public static byte[] UserKeyBytes256 = string.IsNullOrEmpty(ConfigurationManager.AppSettings["UserKey"]) ? new byte[0] : Convert.FromBase64String(ConfigurationManager.AppSettings["UserKey"]);

        public static byte[] PwdKeyBytes256 = string.IsNullOrEmpty(ConfigurationManager.AppSettings["PassKey"]) ? new byte[0] : Convert.FromBase64String(ConfigurationManager.AppSettings["PassKey"]);

        public static byte[] OAuthKeyBytes256 = string.IsNullOrEmpty(ConfigurationManager.AppSettings["OAuthKey"]) ? new byte[0] : Convert.FromBase64String(ConfigurationManager.AppSettings["OAuthKey"]);

        private static readonly String AesType = "AES";
        /// <summary>
        /// Compared to AesType with a case-sensitive Equals, so "aes" or " AES" selects KSCryptV9;
        /// a missing or blank setting becomes empty and also selects KSCryptV9.
        /// </summary>
        private static readonly String EncryptionType = string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["EncryptionType"]) ? string.Empty : System.Configuration.ConfigurationManager.AppSettings["EncryptionType"];
        #endregion

        #region User
        /// <summary>
        /// The legacy flag forces KSCryptV9 whatever EncryptionType says; otherwise the configured
        /// type decides. DecryptUser must be given the same flag to reverse the result.
        /// </summary>
        public static string EncryptUser(string username, bool useLegacyV9EncryptionAlgorithm = false)
        {
            if (useLegacyV9EncryptionAlgorithm)
                return KSCryptV9.EncryptUser(username);

            if (!EncryptionType.Equals(AesType))
                return KSCryptV9.EncryptUser(username);
            else
                return AESCryption.EncryptStringCombinedAes(username, UserKeyBytes256);
        }

        public static string DecryptUser(string username, bool useLegacyV9EncryptionAlgorithm = false)
        {
            if (useLegacyV9EncryptionAlgorithm)
                return KSCryptV9.DecryptUser(username);


            if (!EncryptionType.Equals(AesType))
                return KSCryptV9.DecryptUser(username);
            else
                return AESCryption.DecryptStringAES(username, UserKeyBytes256);
        }
        #endregion

        #region Password
        /// <summary>
        /// Same routing as EncryptUser but with the password key, so user names and passwords
        /// encrypted under AES use different keys.
        /// </summary>
        public static string EncryptPassword(string password, bool useLegacyV9EncryptionAlgorithm = false)
        {
            if (useLegacyV9EncryptionAlgorithm)
                return KSCryptV9.EncryptPassword(password);

            if (!EncryptionType.Equals(AesType))
                return KSCryptV9.EncryptPassword(password);
            else
                return AESCryption.EncryptStringCombinedAes(password, PwdKeyBytes256);
        }

        public static string DecryptPassword(string password, bool useLegacyV9EncryptionAlgorithm = false)
        {
            if (useLegacyV9EncryptionAlgorithm)
                return KSCryptV9.DecryptPassword(password);

            if (!EncryptionType.Equals(AesType))
                return KSCryptV9.DecryptPassword(password);
            else
                return AESCryption.DecryptStringAES(password, PwdKeyBytes256);
        }
        #endregion

        #region OAuth values
        /// <summary>
        /// Always AES with the OAuth key, ignoring EncryptionType.
        /// </summary>
        public static string EncryptOAuthValue(string value)
        {
            return AESCryption.EncryptStringCombinedAes(value, OAuthKeyBytes256);
        }

        public static string DecryptOAuthValue(string value)
        {
            return AESCryption.DecryptStringAES(value, OAuthKeyBytes256);
        }
        #endregion


        #region Credentials
        /// <summary>
        /// License values always use KSCryptV9, whatever EncryptionType says.
        /// </summary>
        public static string EncryptLicense(string l)
        {
            return KSCryptV9.EncryptLicense(l);
        }

        public static string DecryptLicense(string l)
        {
            return KSCryptV9.DecryptLicense(l);
        }

        public static string EncryptEmailPassword(string p)
        {
            if (p != null && p.Length > 0)
                p = "@K:" + p;

            if (!EncryptionType.Equals(AesType))
                return KSCryptV9.EncryptEmailPassword(p);
            else
                return AESCryption.EncryptStringCombinedAes(p, PwdKeyBytes256);
        }

        public static string DecryptEmailPassword(string p)
        {
            // Null or empty ciphertext returns an empty string without calling either decryptor.
            if (string.IsNullOrEmpty(p))
                return string.Empty;

            string decryptedPassword;
            if (EncryptionType.Equals(AesType))
                decryptedPassword = AESCryption.DecryptStringAES(p, PwdKeyBytes256);
            else
                decryptedPassword = KSCryptV9.DecryptEmailPassword(p);

            // Strips the prefix added by EncryptEmailPassword, so "@K:abc" becomes "abc"; a result
            // without the prefix is returned as decrypted.
            if (decryptedPassword != null && decryptedPassword.Length > 0 && decryptedPassword.StartsWith("@K:"))
                decryptedPassword = decryptedPassword.Substring(3);

            return decryptedPassword;
        }

        public static string EncryptEPAKLicense(string l)
        {
            return KSCryptV9.EncryptEPAKLicense(l);
        }

        public static string DecryptUKey(string l)
        {
            return KSCryptV9.DecryptUKey(l);
        }

        public static string EncryptUKey(string l)
        {
            return KSCryptV9.EncryptUKey(l);
        }

        public static string DecryptEPAKLicense(string l)
        {
            return KSCryptV9.DecryptEPAKLicense(l);
        }

        /// <summary>
        /// EPAK data is encrypted by KSCryptV9 with the supplied ukey rather than a configured key.
        /// </summary>
        public static string EncryptEPAKData(string ukey, string data)
        {
            return KSCryptV9.EncryptEPAKData(ukey, data);
        }

        public static String DecryptEPAKData(String ukey, String data)
        {
            return KSCryptV9.DecryptEPAKData(ukey, data);
        }

        public static string EncryptLocation(string location)
        {
            return KSCryptV9.EncryptLocation(location);
        }

        public static string DecryptLocation(string location)
        {
            return KSCryptV9.DecryptLocation(location);
        }

        #endregion
    }
}
