/*
 * Serves the login endpoints of the web API: saving a login and returning its token, listing
 * logins with an expiry flag, removing a login by its identifier, a keep-alive call, and reading
 * OEM branding, version and connection settings plus a UI key and a fresh IV. Most actions wrap
 * their work in entry and exit log messages through one logger. Storage goes through the LoginDAO
 * and UtilityDAO created in the constructor, and tunable values come from the application
 * settings. A failure is either logged and swallowed, so the action returns a default value, or
 * turned into a 500 response that carries the exception message.
 */
using DataWebApi.KSAPIFilters;
using KSContracts;
using MitaVel;
using KSLogger;
using KSScripting;
using GarbeTec;
using System.Net.Http;
using KSDAO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Net;
using System.Web.Http;
using DataWebApi.Controllers.Implementations;
using Newtonsoft.Json.Linq;
using log4net;
using System.Web;
using System.Configuration;
using UAParser;
using System.Security.Cryptography;
using System.ServiceModel.Channels;
using System.Security.Policy;
using System.Runtime.Remoting;
using KSEnum;

namespace DataWebApi.Controllers.Login
{
    [RoutePrefix("login")]
    public class LoginController : ApiController
    {
        /// <summary>
        /// Created once per controller instance with the shared logger, and used to save, find,
        /// list and delete login records.
        /// </summary>
        private readonly LoginDAO dao;
        private UtilityDAO _utilityDAO;

        private readonly string className;
        /// <summary>
        /// Resolved by the name KSPortalLogger from the logger factory, and passed to both DAOs so
        /// their logging goes through the same instance.
        /// </summary>
        private readonly KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");

        public LoginController()
        {
            this.dao = new LoginDAO(logger);
            // The runtime type name, used as the class label in most log calls.
            this.className = this.GetType().Name;

            this._utilityDAO = new UtilityDAO(logger);
        }

        [Route("saveLogin")]
        [HttpPost]
        public string SaveLoginDetails([FromBody] KSUser userObject) {
            string funcName = "SaveLoginDetails";
            string tokenCurrentLogin = null;

            logger.EntryMessage(className, funcName);

            try
            {
                // When the DAO throws, the error is logged and the method returns null instead of
                // an error status, so callers must treat null as a failed login save.
                tokenCurrentLogin =  this.dao.SaveLoginDetails(userObject);
            }
            catch (Exception exception)
            {
                logger.Error(className, funcName, exception.ToString());
            }
            finally
            {
                logger.ExitMessage(className, funcName);
            }

            logger.Info("LoginController", "SaveLoginDetails", "Exit method");

            return tokenCurrentLogin;
        }

        [Route("getMonitorLoginStatus")]
        [HttpGet]
        public IHttpActionResult GetMonitorLoginStatus(HttpRequestMessage request)
        {
            string funcName = "GetMonitorLoginStatus";
            logger.EntryMessage(this.className, funcName);
            List<CurrentLoginEntity> result = new List<CurrentLoginEntity>();

            // The number of minutes a login stays valid after its token was last updated. It is
            // used only when the refreshTokenTime setting is absent.
            string refreshTokenTimeDefault = "120";

            try
            {
                result = this.dao.GetMonitorLoginStatus();

                if (result.Count > 0)
                {
                    // A non-numeric setting makes int.Parse below throw, and the request then ends
                    // in the 500 response.
                    string refreshTokenTimeStr = ConfigurationManager.AppSettings["refreshTokenTime"] != null ? ConfigurationManager.AppSettings["refreshTokenTime"] : refreshTokenTimeDefault;
                    foreach (CurrentLoginEntity loginEntity in result)
                    {
                        // The reference time is each record's own CurrentDate, not the web
                        // server's clock.
                        DateTime now = loginEntity.CurrentDate;
                        // A record without a ModifiedDate throws here, and the whole request
                        // fails.
                        DateTime lastUpdateToken = loginEntity.ModifiedDate.Value;

                        // Example: with 120 minutes, a token updated at 10:00 and checked at 11:30
                        // gives 12:00 > 11:30, so the login is valid. Checked at 12:00 or later,
                        // it is marked expired because the comparison is strict.
                        bool isValidLogin = lastUpdateToken.AddMinutes(int.Parse(refreshTokenTimeStr)) > now;

                        loginEntity.IsLoginExpired = !isValidLogin;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(this.className, funcName, ex.ToString());
                // Any failure becomes a 500 whose body is the exception message, and the partly
                // flagged list is not returned.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message, Array.Empty<object>()))
                });
            }
            finally
            {
                logger.ExitMessage(this.className, funcName);
            }

            return Ok(result);
        }

        [KSAuthorization]
        [Route("keepAlive")]
        [HttpGet]
        public IHttpActionResult KeepAlive(HttpRequestMessage request)
        {
            string funcName = "KeepAlive";
            logger.EntryMessage(this.className, funcName);
            // The body is the default DateTime value, not the current time, and no exit message is
            // logged here.
            return Ok(new DateTime());
        }

        [Route("logout")]
        [HttpPost]
        public int DeleteLoginStatus(JObject jIdentifier) {
            string funcName = "DeleteLoginStatus";
            int res = 0;

            logger.EntryMessage(this.className, funcName);

            // The identifier property is read from the posted JSON before the try block, so a body
            // without it fails outside the catch below.
            string identifier = ((dynamic)jIdentifier).identifier.ToObject<string>();

            try
            {
                CurrentLoginEntity loginStatus = this.dao.FindLoginStatusByToken(identifier);

                // A non-positive Id only skips the audit log line. The delete below still runs.
                if (loginStatus.Id > 0)
                {
                    string refreshTokenTime = ConfigurationManager.AppSettings["refreshTokenTime"] ?? "No value";
                    logger.Info(this.className, funcName, $"The user: {loginStatus.UserNameDescription} is logging out. Login: {loginStatus.LoginDate}; Logout: {DateTime.Now}; Update Token: {loginStatus.ModifiedDate}; Refresh Token Time: {refreshTokenTime}");
                }

                // res keeps its initial 0 when any earlier step throws.
                res = this.dao.DeleteLoginStatus(identifier);

                logger.Error(this.className, funcName, "User has logged out successfully");
            }
            catch (Exception ex)
            {
                logger.Error(this.className, funcName, ex.ToString());
            }
            finally
            {
                logger.ExitMessage(this.className, funcName);
            }

            logger.ExitMessage(this.className, funcName);

            return res;
        }

        [Route("getOEMConfiguration")]
        [HttpGet]
        public IHttpActionResult GetOEMConfiguration()
        {
            string FUNC_NAME = "GetOEMConfiguration";
            OEMConfig oEMConfig = new OEMConfig();
            try
            {
                logger.EntryMessage(this.className, FUNC_NAME);
                oEMConfig.CompanyName = _utilityDAO.GetOEMConfiguration("CompanyName");
                oEMConfig.ProductName = _utilityDAO.GetOEMConfiguration("ProductName");
                oEMConfig.LogoURL = _utilityDAO.GetOEMConfiguration("LogoURL");
                // The key is lowercased before lookup. Convert.ToBoolean returns false for null
                // and throws on any text other than true or false, which leads to the 500
                // response.
                oEMConfig.TreatAllEmailsAsPlainText = Convert.ToBoolean(_utilityDAO.GetOEMConfiguration("TreatAllEmailsAsPlainText".ToLower()));
                oEMConfig.DefaultEmailEditorMode = _utilityDAO.GetOEMConfiguration("DefaultEmailEditorMode");
                oEMConfig.OAuth2GrantType = _utilityDAO.GetOEMConfiguration("OAuth2GrantType");
                oEMConfig.OAuth2RedirectURI = _utilityDAO.GetOEMConfiguration("OAuth2RedirectURI");

                // LogoURL is treated as a local file path. The image bytes are included only when
                // that file exists; otherwise LogoFile keeps its default.
                if (System.IO.File.Exists(oEMConfig.LogoURL))
                {
                    oEMConfig.LogoFile = File.ReadAllBytes(oEMConfig.LogoURL);
                }

                oEMConfig.Version = _utilityDAO.GetOEMConfiguration("Version");
                oEMConfig.FullCommit = _utilityDAO.GetOEMConfiguration("FullCommit");
                oEMConfig.ShortCommit = _utilityDAO.GetOEMConfiguration("ShortCommit");
                // SynergyModule comes directly from the application settings and is set only when
                // it is non-empty.
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["SynergyModule"]))
                {
                    oEMConfig.SynergyModule = ConfigurationManager.AppSettings["SynergyModule"];
                }

                // Each setting value is passed to UtilityDAO, which builds the property set for
                // one connection type.
                oEMConfig.CommonConnectionProperties = _utilityDAO.GetConfigurationConnectionProperties(ConfigurationManager.AppSettings["CommonConnectionProperties"]);
                oEMConfig.OdbcConnectionProperties = _utilityDAO.GetConfigurationConnectionProperties(ConfigurationManager.AppSettings["OdbcConnectionProperties"]);
                oEMConfig.OledbConnectionProperties = _utilityDAO.GetConfigurationConnectionProperties(ConfigurationManager.AppSettings["OledbConnectionProperties"]);
                oEMConfig.NpgsqlConnectionProperties = _utilityDAO.GetConfigurationConnectionProperties(ConfigurationManager.AppSettings["NpgsqlConnectionProperties"]);
                oEMConfig.OracleConnectionProperties = _utilityDAO.GetConfigurationConnectionProperties(ConfigurationManager.AppSettings["OracleConnectionProperties"]);
            }
            catch (Exception ex)
            {
                logger.Error(this.className, FUNC_NAME, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message.ToString(), Array.Empty<object>())),
                });
            }
            finally
            {
                logger.ExitMessage(this.className, FUNC_NAME);
            }
            return Ok(oEMConfig);
        }

        /// <summary>
        /// Checks the sources in turn: the web-host context stored in the request properties, then
        /// the remote endpoint property, then the current HttpContext. It returns null when none of
        /// them is present.
        /// </summary>
        private string GetClientIp(HttpRequestMessage request = null)
        {
            // When called without an argument, it falls back to the controller's current Request.
            request = request ?? Request;
            if (request.Properties.ContainsKey("MS_HttpContext"))
            {
                return ((HttpContextWrapper)request.Properties["MS_HttpContext"]).Request.UserHostAddress;
            }

            if (request.Properties.ContainsKey(RemoteEndpointMessageProperty.Name))
            {
                return ((RemoteEndpointMessageProperty)request.Properties[RemoteEndpointMessageProperty.Name]).Address;
            }

            if (HttpContext.Current != null)
            {
                return HttpContext.Current.Request.UserHostAddress;
            }

            return null;
        }

        /// <summary>
        /// Parses the current request's User-Agent header with UAParser's default rules and writes
        /// the results back through the ref parameters. The browser takes the form "Family
        /// Major.Minor" and the OS the form "Family Major Minor". Any failure is rethrown to the
        /// caller.
        /// </summary>
        private void GetUserAgentInformation(ref string browser, ref string opeSystem)
        {
            try
            {
                string userAgent = HttpContext.Current.Request.UserAgent;

                var uaParser = Parser.GetDefault();

                ClientInfo detailUserAgent = uaParser.Parse(userAgent);

                browser = string.Format("{0} {1}.{2}", detailUserAgent.UserAgent.Family, detailUserAgent.UserAgent.Major, detailUserAgent.UserAgent.Minor);
                opeSystem = string.Format("{0} {1} {2}", detailUserAgent.OS.Family, detailUserAgent.OS.Major, detailUserAgent.OS.Minor);
            }
            catch (Exception ex)
            {

                throw ex;
            }
            
        }

        [Route("getKeyValues")]
        [HttpGet]
        public IHttpActionResult GetKeyValues()
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            this.logger.EntryMessage(this.className, "GetKeyValues");
            try
            {
                // UiKey is passed through unchanged from the application settings, and a missing
                // setting yields a null value.
                result.Add(new KeyValuePair<string, string>("UiKey", ConfigurationManager.AppSettings["UiKey"]));
                string iv;
                using (RijndaelManaged myRijndael = new RijndaelManaged())
                {
                    myRijndael.Mode = CipherMode.CBC;
                    myRijndael.Padding = PaddingMode.PKCS7;
                    // A new random IV is generated on every call. With the default 128-bit block
                    // it is 16 bytes, which Base64 renders as 24 characters.
                    myRijndael.GenerateIV();

                    iv = Convert.ToBase64String(myRijndael.IV);
                }

                result.Add(new KeyValuePair<string, string>("UiIv", iv));
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the list is still returned with 200, possibly
                // holding only UiKey.
                this.logger.Error(this.className, "GetKeyValues", ex.Message);
            }
            finally
            {
                this.logger.ExitMessage(this.className, "GetKeyValues");
            }

            return Ok(result);
        }
    }
}
