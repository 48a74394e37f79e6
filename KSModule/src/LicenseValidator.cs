using KSContracts;
using KSDAO;
using KSLicenseUtility;
using MitaVel;
using System.Linq;

namespace KSModule
{
    /// <summary>
    /// The service's licence check for the modules: the stored licence of an application (or the
    /// KS-level licence when the application has none) must carry a code that matches its fields,
    /// name this machine and not be expired.
    /// </summary>
    public class LicenseValidator : ILicenseValidator
    {
        private readonly LicenseDAO _licenseDAO;

        public LicenseValidator(IKSLogger logger)
        {
            KSLicenseValidator.SetupLogger(logger);
            _licenseDAO = new LicenseDAO(logger);
        }

        public bool ValidateLicense()
        {
            return ValidateLicense(-1);
        }

        public bool ValidateLicense(int appId)
        {
            KSLicense license = GetLicense(appId);
            return license != null && KSLicenseValidator.IsValidLicense(license) && !KSLicenseValidator.IsLicenseExpired(license);
        }

        /// <summary>
        /// An event pak is installed as an application, so its licence is the application's.
        /// </summary>
        public bool ValidateEpakLicense(int epakID)
        {
            return ValidateLicense(epakID);
        }

        public bool IsLicenseExpired()
        {
            return IsLicenseExpired(-1);
        }

        public bool IsLicenseExpired(int appId)
        {
            KSLicense license = GetLicense(appId);
            return license == null || KSLicenseValidator.IsLicenseExpired(license);
        }

        private KSLicense GetLicense(int appId)
        {
            var licenses = _licenseDAO.GetLicenses();
            return licenses.FirstOrDefault(l => appId != -1 && l.ApplicationID == appId)
                ?? licenses.FirstOrDefault(l => l.LicenseLevel == KSLicense.LicenseLevels.KS);
        }
    }
}
