/*
 * Provides a process-wide helper that builds the plain license string, turns it into a license
 * code, and loads the license-type catalog from an embedded JSON resource. It also filters a
 * role's entitlements by license type and expiry, and creates trial licenses. The catalog is read
 * on the first GetLicenseTypes or GetLicenseTypeNames call and then cached in a static list that
 * is reused. KSLicenseValidator calls back into getInstance for the catalog and for code
 * regeneration, while GetAllowedEntitlements calls KSLicenseValidator.IsLicenseExpired. For a
 * custom logger to take effect, getInstance(logger) must be the first getInstance call, because
 * later calls return the instance already created.
 */
using KSContracts;
using MitaVel;
using KSLogger;
using GarbeTec;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace KSLicenseUtility
{
    
    public class LicenseUtility
    {
        #region Constants
        private const string _LICENSE_TYPES_JSON_RESOURCE = "KSLicenseUtility.LicenseTypes.json";

        /// <summary>
        /// Per-instance lock object guarding the read and assignment of the static catalog during
        /// import.
        /// </summary>
        private readonly object _syncRoot = new object();
        #endregion Constants

        #region Properties

        /// <summary>
        /// Created by whichever getInstance overload runs first and returned by every later call.
        /// </summary>
        private static LicenseUtility _licenseUtility = null;
        /// <summary>
        /// Static, so constructing any LicenseUtility replaces the logger used by every instance.
        /// </summary>
        private static IKSLogger _logger;

        private static List<KSLicenseType> _licenseTypes = null;

        /// <summary>
        /// Placed between the fields of the license string; there is none between owner and
        /// version.
        /// </summary>
        private static string LICENSE_SEPARATOR = "&";
        private static string _className = "LicenseUtility";

        /// <summary>
        /// Trial defaults read by GenerateTrialLicense; they are public static fields rather than
        /// constants, so they can be changed at run time.
        /// </summary>
        public static string TRIAL_LICENSE_OWNER = "FOR EVALUATION PURPOSES ONLY";
        public static string VERSION = "10";
        public static string TRIAL_LICENSE_TYPE = "CORE";
        public static int TRIAL_LICENSE_CONNECTIONS = 1;
        public static int TRIAL_LICENSE_USERS = 1;
        // now expire in 90 days
        public static int TRIAL_LICENSE_DAYS = 90;

#endregion Properties

#region Constructors
        public LicenseUtility()
        {
            _logger = KSLoggerFactory.getInstance().getKSLogger("Service");
        }

        public LicenseUtility(IKSLogger logger)
        {
            _logger = logger;
            KSLicenseValidator.SetupLogger(logger);
        }
#endregion Constructors

#region Methods
        public static LicenseUtility getInstance()
        {
            if (_licenseUtility == null)
            {
                _licenseUtility = new LicenseUtility();
            }

            return _licenseUtility;
        }

        /// <summary>
        /// The logger argument is used only when no instance exists yet; otherwise it is ignored.
        /// </summary>
        public static LicenseUtility getInstance(IKSLogger logger)
        {
            if (_licenseUtility == null)
            {
                _licenseUtility = new LicenseUtility(logger);
            }

            return _licenseUtility;
        }

        public static KSConfig GetSystemInformation()
        {
            return KSConfig.GetSystemInformation();
        }

        /// <summary>
        /// Builds owner+version, then the date, type, server, connections and optional user count
        /// joined by "&amp;". For example, owner "Lab", version "10", type "CORE", server "SRV1", 1
        /// connection and 1 user give "Lab10&amp;yyyyMMdd&amp;CORE&amp;SRV1&amp;1&amp;1". With
        /// MaxUsers set to -1 the result ends at "&amp;1" after SRV1.
        /// </summary>
        public string ConstructLicenseString(KSLicense license)
        {
            _logger.EntryMessage(_className, "ConstructLicense");
            StringBuilder licenseString = new StringBuilder();
            try
            {
                licenseString.Append(license.Owner.Trim());
                licenseString.Append(license.AppVersion);
                licenseString.Append(LICENSE_SEPARATOR);
                // Only the date part enters the string, so the time of day never changes the code.
                licenseString.Append(license.ExpirationDate.ToString("yyyyMMdd"));
                licenseString.Append(LICENSE_SEPARATOR);
                licenseString.Append(license.LicenseType.ToString());
                licenseString.Append(LICENSE_SEPARATOR);
                licenseString.Append(license.Server.Trim());
                licenseString.Append(LICENSE_SEPARATOR);
                licenseString.Append(license.NumConnections.ToString().Trim());
                // A negative MaxUsers leaves the user field out entirely, while 0 is still
                // written.
                if (license.MaxUsers > -1)
                {
                    licenseString.Append(LICENSE_SEPARATOR);
                    licenseString.Append(license.MaxUsers.ToString().Trim());
                }
            }
            catch (Exception e)
            {
                // Any failure (for example, a null Owner or Server) discards the partial text, so
                // callers get an empty string rather than a truncated one.
                licenseString.Clear();
                _logger.Error(_className, "ConstructLicense", e.ToString());
            }
            _logger.ExitMessage(_className, "ConstructLicense");
            return licenseString.ToString();
        }

        /// <summary>
        /// Passes the constructed license string to KSCrypt.EncryptLicense and returns its result,
        /// or an empty string if either step throws. KSLicenseValidator.IsValidLicense compares
        /// this result with the license's Code.
        /// </summary>
        public string EncryptLicense(KSLicense lic)
        {
            string licenseCode = "";
            _logger.EntryMessage(_className, "EncryptLicense");
            try
            {
                licenseCode = KSCrypt.EncryptLicense(ConstructLicenseString(lic));
            }
            catch (Exception e)
            {
                licenseCode = "";
                _logger.Error(_className, "ConstructLicense", e.ToString());
            }
            _logger.ExitMessage(_className, "EncryptLicense");
            return licenseCode;
        }

        /// <summary>
        /// Returns the cached list itself, not a copy, so changes made by callers alter the
        /// catalog. If the import throws, the error is logged and null is returned, and the import
        /// is tried again on the next call.
        /// </summary>
        public List<KSLicenseType> GetLicenseTypes()
        {
            _logger.EntryMessage(_className, "GetLicenseTypes");
            try
            {
                if (_licenseTypes != null)
                {
                    return _licenseTypes;
                }

                ImportLicenseTypes();
            }
            catch (Exception e)
            {
                _logger.Error(_className, "GetLicenseTypes", e.ToString());
            }
            _logger.ExitMessage(_className, "GetLicenseTypes");

            return _licenseTypes;
        }

        /// <summary>
        /// Reads the JSON resource embedded in this assembly under the manifest name above and
        /// deserializes it with Newtonsoft into the static list. Exceptions are rethrown for the
        /// caller to log.
        /// </summary>
        private void ImportLicenseTypes()
        {
            string methodName = "ImportLicenseTypes";
            _logger.EntryMessage(_className, methodName);

            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();

                string resourceName = _LICENSE_TYPES_JSON_RESOURCE;

                lock (_syncRoot)
                {
                    using (System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName))
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                    {
                        _licenseTypes = JsonConvert.DeserializeObject<List<KSLicenseType>>(reader.ReadToEnd());
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            _logger.ExitMessage(_className, methodName);
        }

        /// <summary>
        /// Returns the type names in resource order, or null if loading fails.
        /// </summary>
        public List<string> GetLicenseTypeNames()
        {
            string methodName = "GetLicenseTypeNames";
            List<string> licenseTypeNames = null;

            _logger.EntryMessage(_className, methodName);

            try
            {
                if (_licenseTypes == null) { ImportLicenseTypes(); }

                licenseTypeNames = _licenseTypes.Select(lt => lt.Name).ToList();
            }
            catch (Exception e)
            {
                licenseTypeNames = null;
                _logger.Error(_className, methodName, e.ToString());
            }

            _logger.ExitMessage(_className, methodName);

            return licenseTypeNames;
        }

        /// <summary>
        /// Starts from a copy of the role's entitlements and removes each one the license type does
        /// not allow, using the after-expiration rules once the license has expired. For example,
        /// role entitlements A, B and C under a type that allows A and C give A and C. A null
        /// license, a null role list or any failure returns an empty list, so an error denies
        /// everything.
        /// </summary>
        public List<KSEntitlement> GetAllowedEntitlements(List<KSEntitlement> entitlementsByRole, KSLicense license)
        {
            string methodName = "GetAllowedEntitlements";

            _logger.EntryMessage(_className, methodName);

            // Copying keeps the caller's list unchanged and lets the loop enumerate the original
            // while items are removed from the copy.
            List<KSEntitlement> allowedEntitlements = new List<KSEntitlement>(entitlementsByRole ?? new List<KSEntitlement>());

            try
            {
                if (license == null)
                {
                    return new List<KSEntitlement>();
                }

                if (entitlementsByRole == null)
                {
                    throw new Exception("Entitlements list is null in " + methodName);
                }

                if (license.LicenseType == null)
                {
                    throw new Exception(string.Format("License type is null. ID:{0}, Owner:{1}, Server:{2}", license.Id, license.Owner, license.Server));
                }

                List<KSLicenseType> licenseTypes = GetLicenseTypes();
                if (licenseTypes == null)
                {
                    throw new Exception("License Types list is null in " + methodName);
                }

                // Type names match case-sensitively, as in KSLicenseValidator.
                KSLicenseType licenseTypeFromLicense = licenseTypes.FirstOrDefault(lt => lt.Name.Equals(license.LicenseType));

                

                if (licenseTypeFromLicense == null)
                {
                    throw new Exception("Could not find license type " + license.LicenseType);
                }

                // Evaluated once before the loop, so one license gets one expiry decision and at
                // most one event log entry per call.
                bool isExpired = KSLicenseValidator.IsLicenseExpired(license);

                foreach (KSEntitlement entitlement in entitlementsByRole)
                {
                    if (!isExpired)
                    {
                        if (!licenseTypeFromLicense.IsAllowed(entitlement))
                        {
                            allowedEntitlements.Remove(entitlement);
                        }
                    }
                    else
                    {
                        if (!licenseTypeFromLicense.IsAllowedAfterExpiration(entitlement))                        
                        {
                            allowedEntitlements.Remove(entitlement);
                        }
                    }                    
                }
            }
            catch (Exception e)
            {
                allowedEntitlements = new List<KSEntitlement>();
                _logger.Error(_className, methodName, e.ToString());
            }

            _logger.ExitMessage(_className, methodName);

            return allowedEntitlements;
        }

        /// <summary>
        /// Builds a trial license bound to this machine with the trial defaults; Code is not
        /// assigned here. The expiry time includes the time of day, but the validator compares
        /// dates only, so a trial created on day D stays valid through D+90 and is expired on D+91.
        /// </summary>
        public KSLicense GenerateTrialLicense()
        {
            KSLicense trialLicense = new KSLicense
            {
                Owner = TRIAL_LICENSE_OWNER,
                AppVersion = VERSION,
                LicenseLevel = KSLicense.LicenseLevels.Trial,
                LicenseType = TRIAL_LICENSE_TYPE,
                NumConnections = TRIAL_LICENSE_CONNECTIONS,
                MaxUsers = TRIAL_LICENSE_USERS,
                ExpirationDate = DateTime.Now.AddDays(TRIAL_LICENSE_DAYS),
                Server = Environment.MachineName,
            };

            string encodedLicense =ConstructLicenseString(trialLicense);
            return trialLicense;
        }
#endregion Methods
    }
}
