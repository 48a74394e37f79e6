/*
 * Exposes application settings over HTTP under the appSetting prefix. It reads setting rows and a
 * name-to-value map through ModuleDAO, reads single keys from the web.config appSettings section,
 * and saves edited settings. Saving goes through ValidateSetting, which checks every row before
 * anything is written, hands the whole list to the DAO and, when log-rotation settings were
 * included, clears the portal and service logs. Each action logs entry and exit around its work
 * and turns any exception into a 500 response whose body is built from the exception message.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using DataWebApi.KSAPIFilters;
using KSClientDAO;
using KSContracts;
using KSDAO;
using MitaVel;
using KSLogger;
using GarbeTec;

namespace DataWebApi.Controllers.Admin
{
    [RoutePrefix("appSetting")]
    [KSAPIFilters.KSAuthorization]
    public class AppSettingController : ApiController
    {
        /// <summary>
        /// Created per controller instance and handed to ModuleDAO in the constructor, so the
        /// controller and its DAO write to the same "KSPortalLogger" log.
        /// </summary>
        KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
        private ModuleDAO settingDAO;
        private string className;

        public AppSettingController()
        {
            settingDAO = new ModuleDAO(logger);
            // The runtime type name, used as the class label in every log line this controller
            // writes.
            className = this.GetType().Name;
        }

        [Route("getAppSettings")]
        [HttpGet]
        public IHttpActionResult GetAppSettings([FromUri] String type, HttpRequestMessage request)
        {
            string methodName = "GetAppSettings";
            logger.EntryMessage(className, methodName);
            List<Status> settings = new List<Status>();
            try
            {
                // type is passed unchanged from the query string, so any filtering on it happens
                // inside GetAppSettingParams.
                settings = settingDAO.GetAppSettingParams(type);
                return Ok(settings);
            }
            catch (Exception e)
            {
                logger.Error(className, methodName, e.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content =
                    new StringContent(string.Format(e.Message, Array.Empty<object>()))
                });
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }
        }

        [Route("getPickListByTableName")]
        [HttpGet]
        public IHttpActionResult GetPickListByTableName(HttpRequestMessage request)
        {
            string methodName = "GetPickListByTableName";
            logger.EntryMessage(className, methodName);
            Dictionary<string, string> Settings = new Dictionary<string, string>();
            try
            {
                // Returns the key/value map from GetIntervalTimeRetry, serialized as a JSON
                // object.
                Settings = settingDAO.GetIntervalTimeRetry();
                return Ok(Settings);
            }
            catch (Exception e)
            {
                logger.Error(className, methodName, e.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(e.Message) });
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }
        }

        [Route("updateSettings")]
        [HttpPost]
        public IHttpActionResult UpdateAppSettings(List<Status> settings)
        {
            string methodName = "UpdateAppSettings";

            int result = -1;
            try
            {
                logger.EntryMessage(className, methodName);
                result = ValidateSetting(settings);
                return Ok(result);
            }
            catch (Exception e)
            {
                logger.Error(className, methodName, e);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content =
                    new StringContent(string.Format(e.Message.ToString(), Array.Empty<object>()))
                });
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }
        }

        [Route("getSettingFromWebConfig")]
        [HttpGet]
        public IHttpActionResult GetSettingFromWebConfig([FromUri] string key)
        {
            // A key containing "secret" in any letter case, such as "ApiSecretKey", gets a 403
            // before anything is logged or read; a null key passes this check.
            if (key != null && key.IndexOf("secret", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            string methodName = "GetSettingFromWebConfig";
            string result = string.Empty;
            try
            {
                logger.EntryMessage(className, methodName);
                // A key absent from appSettings yields null, so ToString throws and the catch
                // turns the request into a 500 carrying that exception's message.
                result = ConfigurationManager.AppSettings[key].ToString();
                return Ok(result);
            }
            catch (Exception e)
            {
                logger.Error(className, methodName, e);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content =
                    new StringContent(string.Format(e.Message.ToString(), Array.Empty<object>()))
                });
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }
        }

        /// <summary>
        /// Rows are checked in list order and the first failing row throws, so nothing is saved
        /// unless every row passes. Example: a row whose Name is in NumericSettingsMinFive with
        /// Current "3" fails because 3 &lt; 5, raising ArgumentOutOfRangeException with the row's
        /// Description as parameter name, which UpdateAppSettings returns as a 500. A non-numeric
        /// Current on a numeric setting makes Convert.ToInt32 throw FormatException, with the same
        /// outcome.
        /// </summary>
        private int ValidateSetting(List<Status> settings)
        {
            var executeCleanLogInClients = false;

            foreach (var status in settings)
            {
                if (string.IsNullOrWhiteSpace(status.Current))
                {
                    throw new ArgumentNullException(status.Description, "The value should not be null or empty.");
                }
                else if (Constants.NumericSettingsMinOne.Contains(status.Name) && Convert.ToInt32(status.Current) < 1)
                {
                    throw new ArgumentOutOfRangeException(status.Description, "The value should be greater or equal than 1.");
                }
                else if (Constants.NumericSettingsMinFive.Contains(status.Name) && Convert.ToInt32(status.Current) < 5)
                {
                    throw new ArgumentOutOfRangeException(status.Description, "The value should be greater or equal than 5.");
                }
                else if (status.Name == "LogMaxSizeRollBackupsPortal" || status.Name == "LogMaxSizeRollBackupsService")
                {
                    executeCleanLogInClients = true;
                }
            }

            var result = settingDAO.UpdateSettings(settings);

            if (executeCleanLogInClients)
            {
                // Runs only after UpdateSettings has returned without throwing; its outcome does
                // not affect the returned value.
                KSLoggerFileManager.GetInstance(logger).DeleteLogsForServiceAndPortal();
            }

            return result;
        }
    }
}
