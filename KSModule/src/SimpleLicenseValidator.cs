/*
 * Checks named entitlements against licenses loaded once at construction, with no thread, token or
 * status handling. The public overload always uses the KS-level license. The protected one first
 * tries the license for a given application id when one is loaded, and exceptions during the check
 * are logged and give false.
 */
using KSContracts;
using KSDAO;
using MitaVel;
using KSLicenseUtility;
using System;
using System.Linq;

namespace KSModule
{
    /// <summary>
    /// Keeps its own license list, loaded through LicenseDAO with the supplied logger.
    /// </summary>
    public class SimpleLicenseValidator
    {
        #region Variables
        protected readonly string _className;

        protected IKSLogger logger;

        #region License
        private LicenseDAO _licenseDAO;
        private System.Collections.Generic.List<KSLicense> _licenses;
        #endregion

        #region Properties

        public KSLicense CurrentLicense
        {
            get;
        }
        #endregion
        #endregion

        /// <summary>
        /// Sets up the static validator logger before loading licenses; CurrentLicense is null when
        /// no licenses are returned.
        /// </summary>
        public SimpleLicenseValidator(IKSLogger ksLogger)
        {
            _className = "SimpleLicenseValidator";
            logger = ksLogger;
            KSLicenseValidator.SetupLogger(logger);
            _licenseDAO = new LicenseDAO(logger);
            _licenses = _licenseDAO.GetLicenses();
            CurrentLicense = _licenses.FirstOrDefault();
        }
        public bool ValidateEntitlement(string entitlementName)
        {
            return ValidateEntitlement(entitlementName, -1);
        }

        protected bool ValidateEntitlement(string entitlementName, int appId)
        {
            string _methodName = "ValidateEntitlement";
            logger.EntryMessage(_className, _methodName);

            bool isValid = false;
            try
            {
                KSEntitlement entitlement = new KSEntitlement
                {
                    EntitlementName = entitlementName
                };

                int[] appIDList = _licenses.Select(l => l.ApplicationID).Distinct().ToArray();
                KSLicense license;
                if (appId != -1 && appIDList.Contains(appId))
                {
                    // Single throws when two loaded licenses share appId; the catch then returns
                    // false.
                    license = _licenses.Single(a => a.ApplicationID == appId);
                }
                else
                {
                    // Reached for -1 or an appId that no license has; license is null when no
                    // KS-level license exists, and the result then rests on IsEntitlementAllowed.
                    license = _licenses.FirstOrDefault(a => a.LicenseLevel == KSLicense.LicenseLevels.KS);
                }

                if (KSLicenseValidator.IsEntitlementAllowed(license, entitlement))
                {
                    isValid = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, _methodName, ex);
            }

            logger.ExitMessage(_className, _methodName);
            return isValid;
        }
    }
}
