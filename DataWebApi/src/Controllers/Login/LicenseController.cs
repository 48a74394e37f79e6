/*
 * Serves license data under "license": the stored licenses from LicenseDAO, the license type names
 * from LicenseUtility, and an upsert that validates and saves a license, then attaches the user's
 * entitlements fetched through a LoginDAO. Error responses here carry ex.ToString(), which
 * includes the exception type and stack trace, not just the message. No authorization attribute is
 * applied to this class.
 */
using KSContracts;
using KSDAO;
using MitaVel;
using KSLicenseUtility;
using KSLogger;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace DataWebApi.Controllers.Login
{
    [RoutePrefix("license")]
    public class LicenseController : ApiController
    {
        /// <summary>
        /// Obtained from LicenseUtility.getInstance in the constructor instead of being constructed
        /// directly.
        /// </summary>
        private LicenseUtility licenseUtility = null;
        private readonly LicenseDAO dao;
        private readonly KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
        private readonly string className;

        #region Constructor

        public LicenseController()
        {
            dao = new LicenseDAO(logger);
            className = this.GetType().Name;
            licenseUtility = LicenseUtility.getInstance(logger);
        }

        #endregion

        #region WS Methods

        [Route("getLicenseInformation")]
        [HttpGet]
        public IHttpActionResult GetLicenseInformation(HttpRequestMessage request)
        {
            string methodName = "GetLicenseInformation";

            logger.EntryMessage(className, methodName);

            // Left unassigned because the catch always throws, so it is only read after a
            // successful DAO call.
            List<KSLicense> licenses;
            try
            {
                licenses = dao.GetLicenses();
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                var resp = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.ToString()))
                };
                throw new HttpResponseException(resp);

            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }

            return Ok(licenses);
        }

        [Route("getLicenseTypes")]
        [HttpGet]
        public IHttpActionResult GetLicenseTypes(HttpRequestMessage request)
        {
            string methodName = "GetLicenseTypes";

            logger.EntryMessage(className, methodName);

            // This action has no finally block, so only the entry message is logged, never an exit
            // message.
            List<string> licenseTypes = new List<string>();
            try
            {
                licenseTypes = licenseUtility.GetLicenseTypeNames();
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                var resp = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.ToString()))
                };
                throw new HttpResponseException(resp);
            }
            return Ok(licenseTypes);
        }

        /// <summary>
        /// Returns KSLicense directly, not an IHttpActionResult, so Web API serializes the returned
        /// object itself.
        /// </summary>
        [Route("upsertLicense")]
        [HttpPost]
        public KSLicense UpsertLicense([FromUri] int userId,[FromBody] KSLicense license)
        {
            string methodName = "UpsertLicense";

            logger.EntryMessage(className, methodName);

            try
            {
                // Only a positive userId proceeds. Zero or negative throws, but that throw is
                // inside the try, so the catch below replaces the fixed text with the
                // HttpResponseException's own ToString output.
                if (userId>0)
                {
                    // Entitlements are looked up only after the save reports success. They are
                    // computed from the same userId and the license just saved, and are returned
                    // on that license object.
                    if (dao.ValidateAndSaveLicense(userId, license))
                    {
                        var loginDAO = new LoginDAO(logger);
                        license.AllowedEntitlements = loginDAO.GetEntitlementsOfUser(userId, license);
                        return license;
                    }
                }
                else
                {
                    var resp = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                    {
                        Content = new StringContent("The user in session data is not valid to update licenses.")
                    };
                    throw new HttpResponseException(resp);
                }
                // Reached when ValidateAndSaveLicense returns false.
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                var resp = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.ToString()))
                };
                throw new HttpResponseException(resp);
            }
        }

        #endregion

    }
}
