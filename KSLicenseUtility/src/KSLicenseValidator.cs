/*
 * Decides whether a license has expired, whether it permits a given entitlement, and whether its
 * code and server list match the current machine. IsEntitlementAllowed looks up the license's type
 * in the catalog held by the LicenseUtility singleton. It then searches either the normal or the
 * after-expiration entitlement list, depending on IsLicenseExpired. IsValidLicense regenerates the
 * code through LicenseUtility.EncryptLicense, compares it with the stored Code, and then checks
 * the server list. Each public method logs entry and exit through one shared static logger,
 * catches every exception, logs it and returns its default result.
 */
using KSContracts;
using MitaVel;
using KSLogger;
using GarbeTec;
using System;
using System.Linq;
using System.Diagnostics;


namespace KSLicenseUtility
{
    public class KSLicenseValidator
    {
        /// <summary>
        /// Static logger shared by all calls; LicenseUtility's logger-taking constructor replaces
        /// it through SetupLogger, so later calls log wherever that logger writes.
        /// </summary>
        private static IKSLogger _logger = KSLoggerFactory.getInstance().getKSLogger("Service");

        private static string _className = "KSLicenseValidator";

        public static void SetupLogger(IKSLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Compares calendar dates only, so a license expiring on day D at 08:00 still counts as
        /// valid at 23:00 on D and is expired from D+1. A null license throws inside the try and
        /// yields false.
        /// </summary>
        public static bool IsLicenseExpired(KSLicense license)
        {
            string methodName = "IsLicenseExpired";
            _logger.EntryMessage(_className, methodName);
            bool expiredLicenseOutput = false;
            try
            {
                expiredLicenseOutput = license.ExpirationDate.Date < DateTime.Now.Date ? true : false;
                // An event log entry is written on every call that finds the license expired,
                // including calls made from IsEntitlementAllowed and GetAllowedEntitlements. If
                // that write throws, the method still returns true, because the flag is already
                // set.
                if (expiredLicenseOutput == true)
                {
                    String Message = "Your KnowledgeSync license code has expired for License Owner Name" + license.Owner + ", expiration date" + license.ExpirationDate.ToString() + ", server name" + license.Server + "and KS Version" + license.AppVersion;
                    EventLog.WriteEntry("KnowledeSync", Message);
                }

            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
            }
            _logger.ExitMessage(_className, methodName);
            return expiredLicenseOutput;

        }

        /// <summary>
        /// Each guard throws only to reach the catch, which logs the exception and returns false.
        /// The license type is matched by exact, case-sensitive Name. Entitlement names are
        /// compared case-insensitively in the current culture, so "Reports" matches "REPORTS".
        /// </summary>
        public static bool IsEntitlementAllowed(KSLicense license, KSEntitlement entitlement)
        {
            bool allowed = false;
            string methodName = "IsEntitlementAllowed";
            _logger.EntryMessage(_className, methodName);
            try
            {
                if (license == null)
                {
                    throw new Exception("License is null.");
                }

                if (license.LicenseType == null)
                {
                    throw new Exception(string.Format("License type is null. ID:{0}, Owner:{1}, Server:{2}", license.Id, license.Owner, license.Server));
                }

                if (entitlement == null)
                {
                    throw new Exception("Entitlement is null.");
                }

                // GetLicenseTypes returns null when the catalog could not be loaded;
                // FirstOrDefault then throws, and the result is false.
                KSLicenseType licenseTypeFromLicense = LicenseUtility.getInstance().GetLicenseTypes().FirstOrDefault(lt => lt.Name.Equals(license.LicenseType));

                if (licenseTypeFromLicense == null)
                {
                    throw new Exception("Could not find license type " + license.LicenseType);
                }

                KSEntitlement ent;

                // Expired licenses are not refused outright; they are checked against the type's
                // AllowedEntitlementsAfterExpiration list instead.
                if (!IsLicenseExpired(license))
                {
                    ent = licenseTypeFromLicense.AllowedEntitlements.FirstOrDefault(fe => fe.EntitlementName.Equals(entitlement.EntitlementName, StringComparison.CurrentCultureIgnoreCase));
                }
                else
                {
                    ent = licenseTypeFromLicense.AllowedEntitlementsAfterExpiration.FirstOrDefault(fe => fe.EntitlementName.Equals(entitlement.EntitlementName, StringComparison.CurrentCultureIgnoreCase));
                }

                if (ent != null)
                {
                    allowed = true;
                }

            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
            }
            _logger.ExitMessage(_className, methodName);
            return allowed;
        }

        /// <summary>
        /// The code is rebuilt from the license's own fields, so changing any field used in
        /// ConstructLicenseString (owner, version, expiry date, type, server, connections, users)
        /// makes it differ from Code. A match alone is not enough; the machine must also appear in
        /// Server.
        /// </summary>
        public static bool IsValidLicense(KSLicense license)
        {
            string methodName = "isValidLicense";
            _logger.EntryMessage(_className, methodName);
            bool isValid = false;

            try
            {
                if (!LicenseUtility.getInstance().EncryptLicense(license).Equals(license.Code))
                {
                    _logger.Error(_className, methodName, "Generated code does not match entered license code.");
                    isValid = false;
                }
                else
                {
                    isValid = IsValidServerName(license);
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
            }
            _logger.ExitMessage(_className, methodName);
            return isValid;
        }

        /// <summary>
        /// Server holds a comma-separated list; each entry is trimmed and upper-cased before
        /// comparison. For example, "web01, APP02" matches a machine named "app02". A null Server
        /// throws here and becomes false in IsValidLicense's catch.
        /// </summary>
        private static bool IsValidServerName(KSLicense license)
        {
            bool isValidServerName = false;
            string machineName = Environment.MachineName;

            string[] servers = license.Server.Split(',');
            foreach (string server in servers)
            {
                if (server.Trim().ToUpper().Equals(machineName.ToUpper()))
                {
                    isValidServerName = true;
                    break;
                }
            }
            return isValidServerName;
        }
    }
}
