/*
 * Loads or creates the application's three key strings and the OAuth key when constructed, and can
 * start a full re-encryption of stored credentials. The constructor reads the EncryptionKeys app
 * setting through ModuleDAO; if it is present, its three colon-separated parts are AES-decrypted
 * with the static PwdKeyBytes256 and Iv256. If it is absent, three keys are generated and saved
 * encrypted in the same form, and KeysAddedToDatabase is set. In both cases the UI key, decoded
 * from base64, is assigned to the static AESCryption.KEYBYTES, so constructing an instance changes
 * that shared value.
 */
using System;
using System.Security.Cryptography;
using KSContracts;
using MitaVel;
using GarbeTec;

namespace KSDAO
{
    public class EncryptionKeys
    {
        private readonly string _className;
        private readonly ModuleDAO _moduleDao;
        private readonly IKSLogger _logger;

        public EncryptionKeys(IKSLogger logger)
        {
            _className = "EncryptionKeys";
            _moduleDao = new ModuleDAO(logger);
            _logger = logger;
            GetEncryptionKeys();
            GetOAuthEncryptionKey();
        }

		/// <summary>
		/// A public, static, writable array of 32 bytes, the size of a 256-bit AES key;
		/// EncryptKsToAes uses it to decrypt values in user columns.
		/// </summary>
		public static byte[] UserKeyBytes256 = {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
										0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
										0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};

		/// <summary>
		/// A 32-byte key that encrypts and decrypts the three stored keys and the OAuth key here,
		/// and decrypts password values in EncryptKsToAes.
		/// </summary>
		public static byte[] PwdKeyBytes256 = {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
										0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
										0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};

		/// <summary>
		/// 16 bytes, the AES block size, used as the IV with both keys.
		/// </summary>
		public static byte[] Iv256 = {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
										0x00, 0x00, 0x00, 0x00
		};

		public string UIKey { get; private set; } 

        public string UserKey { get; private set; } 

        public string PassKey { get; private set; }

        public string OAuthKey { get; private set; }

        /// <summary>
        /// True only when this instance generated and stored new keys because the setting was
        /// missing or empty.
        /// </summary>
        public bool KeysAddedToDatabase { get; private set; }

        private void GetEncryptionKeys()
        {
            try
            {
                var encryptionKeys = _moduleDao.GetAppSettingByKey("EncryptionKeys");
                if (!string.IsNullOrEmpty(encryptionKeys))
                {
                    // Expects at least three parts, in the order UI, user and password; fewer
                    // parts throw IndexOutOfRangeException, which is logged and rethrown below.
                    string[] keys = encryptionKeys.Split(':');
                    UIKey = AESCryption.DecryptStringAES(keys[0], PwdKeyBytes256, Iv256);
                    UserKey = AESCryption.DecryptStringAES(keys[1], PwdKeyBytes256, Iv256);
                    PassKey = AESCryption.DecryptStringAES(keys[2], PwdKeyBytes256, Iv256);
                    AESCryption.KEYBYTES = Convert.FromBase64String(UIKey);
                    KeysAddedToDatabase = false;
                }
                else
                {
                    UIKey = GenerateKey();
                    UserKey = GenerateKey();
                    PassKey = GenerateKey();
                    AESCryption.KEYBYTES = Convert.FromBase64String(UIKey);

                    string uiKeyEnc = AESCryption.EncryptStringAES(UIKey, PwdKeyBytes256, Iv256);
                    string userKeyEnc = AESCryption.EncryptStringAES(UserKey, PwdKeyBytes256, Iv256);
                    string passKeyEnc = AESCryption.EncryptStringAES(PassKey, PwdKeyBytes256, Iv256);
                    string newValue = uiKeyEnc + ":" + userKeyEnc + ":" + passKeyEnc;

                    Status encryptionRecord = new Status() {Name = "EncryptionKeys", Current = newValue };
                    encryptionRecord.ModifiedBy = "admin";
                    encryptionRecord.Modified_version = "10";
                    _moduleDao.UpdateSetting(encryptionRecord);
                    KeysAddedToDatabase = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, "GetEncryptionKeys", ex);
                throw;
            }
        }

        /// <summary>
        /// OAuthKey stays null when the OAuthEncryptionKey setting is missing or empty.
        /// </summary>
        private void GetOAuthEncryptionKey()
        {
            _logger.EntryMessage(_className, "GetOAuthEncryptionKeys");
            try
            {
                var oAuthEncryptionKey = _moduleDao.GetAppSettingByKey("OAuthEncryptionKey");
                if (!string.IsNullOrEmpty(oAuthEncryptionKey))
                {
                    OAuthKey = AESCryption.DecryptStringAES(oAuthEncryptionKey, PwdKeyBytes256, Iv256);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, "GetOAuthEncryptionKeys", ex);
                throw;
            }
        }

        /// <summary>
        /// Logs the error and rethrows if key generation throws.
        /// </summary>
        private string GenerateKey()
        {
            var keyString = string.Empty;
            try
            {
                // RijndaelManaged generates a key of its default 256-bit size, so each key string
                // is 44 base64 characters.
                using (var rijndaelManaged = new RijndaelManaged())
                {
                    rijndaelManaged.GenerateKey();
                    keyString = Convert.ToBase64String(rijndaelManaged.Key);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, "GenerateKey", ex);
                throw;
            }

            return keyString;
        }

        /// <summary>
        /// Runs every EncryptKsToAes pass with AES decryption turned on, so values not in the V9
        /// form are AES-decrypted before they are written back.
        /// </summary>
        public void UpdateDataEncryption()
        {
            var encryptKs = new EncryptKsToAes(_logger) {UseAesForDataDecryption = true};
            encryptKs.EncryptTableToAes();
        }
    }
}
