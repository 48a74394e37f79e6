/*
 * Exercises KSLicenseValidator's static checks and LicenseDAO's storage using licences built in
 * memory. Because every licence carries a code that cannot validate, only expiry, entitlement
 * lookup by licence type and refusal are checked. The one test that writes to the license table
 * deletes its rows in a finally block.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using KSDAO;
using KSLicenseUtility;
using KSLogger;
using MitaVel;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The licence rules of KSLicenseValidator. No licence code is made here: only refusals and
    /// the rules that don't need a valid code are checked.
    /// </summary>
    [Collection("WebApi")]
    public class LicenseTests
    {
        /// <summary>
        /// Only the type and expiry vary between licences; Server is this machine's name and the
        /// code never matches the fields.
        /// </summary>
        private static KSLicense License(string type, DateTime expires)
        {
            return new KSLicense
            {
                Owner = "Owner", AppVersion = "10", LicenseType = type, ExpirationDate = expires,
                Server = Environment.MachineName, NumConnections = 1, MaxUsers = 1, Code = "not-a-code"
            };
        }

        private static KSEntitlement Entitlement(string name)
        {
            return new KSEntitlement { EntitlementName = name };
        }

        [Fact]
        public void Expiry_IsByCalendarDay()
        {
            // Expiry counts whole days: a licence expiring today still holds, and one that ended
            // yesterday is expired.
            Assert.False(KSLicenseValidator.IsLicenseExpired(License("CORE", DateTime.Today)));
            Assert.True(KSLicenseValidator.IsLicenseExpired(License("CORE", DateTime.Today.AddDays(-1))));
        }

        [Fact]
        public void Entitlements_ComeFromTheLicenceType_AndShrinkAfterExpiry()
        {
            var valid = License("CORE", DateTime.Today.AddDays(30));
            var expired = License("CORE", DateTime.Today.AddDays(-1));

            Assert.True(KSLicenseValidator.IsEntitlementAllowed(valid, Entitlement(EntitlementsEnum.Service_Generate_Actions)));
            // The lowercase name is allowed as well, so the lookup does not depend on case.
            Assert.True(KSLicenseValidator.IsEntitlementAllowed(valid, Entitlement("login")));
            Assert.False(KSLicenseValidator.IsEntitlementAllowed(valid, Entitlement("NO_SUCH_ENTITLEMENT")));
            // An unknown licence type grants nothing, not even login.
            Assert.False(KSLicenseValidator.IsEntitlementAllowed(License("NO_SUCH_TYPE", DateTime.Today), Entitlement("LOGIN")));

            // After expiry, login is still allowed while service action generation is refused.
            Assert.True(KSLicenseValidator.IsEntitlementAllowed(expired, Entitlement(EntitlementsEnum.LOGIN)));
            Assert.False(KSLicenseValidator.IsEntitlementAllowed(expired, Entitlement(EntitlementsEnum.Service_Generate_Actions)));
        }

        [Fact]
        public void SavedLicence_IsReadBackAtItsLevel()
        {
            // Not a valid licence (no code is made here), removed again; alone, as the Web API's tests
            // that expect no licence run (collection "WebApi").
            var dao = new LicenseDAO(KSLoggerFactory.getInstance().getKSLogger("Service"));
            // Each level is saved, read back and deleted in turn, so the table never holds both
            // test rows at once.
            foreach (KSLicense.LicenseLevels level in new[] { KSLicense.LicenseLevels.MASTER, KSLicense.LicenseLevels.APPLICATION })
            {
                KSLicense license = License("CORE", DateTime.Today.AddDays(30));
                license.LicenseLevel = level;
                // CreateUpdateLicense returns the new row's id, which is used both to find the row
                // and to delete it.
                int id = dao.CreateUpdateLicense(license);
                try
                {
                    Assert.Equal(level, dao.GetLicenses().Single(l => l.Id == id).LicenseLevel);
                }
                finally
                {
                    // The delete runs even when the assertion fails, so no invalid licence is left
                    // for the other tests in the collection.
                    using (var con = new SqlConnection(KSSQLHelper.GetConnectionStringByName("KS_Object")))
                    {
                        con.Open();
                        var delete = new SqlCommand("DELETE FROM dbo.[license] WHERE licid = @id", con);
                        delete.Parameters.AddWithValue("@id", id);
                        delete.ExecuteNonQuery();
                    }
                }
            }
        }

        [Fact]
        public void LicenceWhoseCodeDoesNotMatchItsFields_IsRefused()
        {
            Assert.False(KSLicenseValidator.IsValidLicense(License("CORE", DateTime.Today.AddDays(30))));
            // A null licence is refused rather than throwing.
            Assert.False(KSLicenseValidator.IsValidLicense(null));
        }
    }
}
