/*
 * Serves the "admin" HTTP endpoints, most of which hand the request body to AdminDAO or UtilityDAO
 * and wrap the result in Ok, with entry and exit logging and, in most actions, a catch that logs
 * the exception and rethrows it as a 500 whose body is the exception message. Beyond maintaining
 * roles, users, email transports and webcast locations, it runs the OAuth2 setup of email
 * accounts. getTokenOauth2 builds the authorization request, and for the GoDaddy and Microsoft
 * clouds it also fetches a token into the static tokens map, keyed by PKCE session state.
 * getEmailBySessionState then polls the session's email endpoint with that token until an account
 * arrives or time runs out. Both static maps outlive a single request, so a newer poll for the
 * same session cancels older ones, and a poll only gets a real token once getTokenOauth2 has
 * stored one for that session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Script.Serialization;
using KSDAO;
using MitaVel;
using MitaVel.ERS;
using MitaVel.OAuth2;
using KSEnum;
using GarbeTec;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BelveRel;
using KSClientDAO.OAuth2.Services;
using KSClientDAO.OAuth2;


namespace DataWebApi.Controllers.Admin
{
    [RoutePrefix("admin")]
    public class AdminController : BaseController
    {
        /// <summary>
        /// Static, so it is shared by every controller instance and request. Keys are PKCE session
        /// states and values are bearer tokens; getTokenOauth2 writes them and RunFunction reads
        /// them again on every poll.
        /// </summary>
        public static ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// A plain Dictionary rather than a concurrent one, so every read and write below happens
        /// inside lock on this same object. Each session state maps to the cancellation sources of
        /// the polls still running for it.
        /// </summary>
        public static Dictionary<string, List<CancellationTokenSource>> cancellationKeyValue = new Dictionary<string, List<CancellationTokenSource>>();
        private AdminDAO dao;
        private UtilityDAO _utilityDAO;
        /// <summary>
        /// Passed as the action to ExecuteActionToAccessToken when a single OAuth2 transport is
        /// loaded.
        /// </summary>
        private const string LOAD = "load";
        private const string TEST = "test";
        /// <summary>
        /// Body of the 200 response from ExecuteEmailOAuth2Action when no branch returned early.
        /// </summary>
        private const string SUCCESS = "SUCCESS";

        /// <summary>
        /// className labels every log entry of this controller. logger is inherited from
        /// BaseController and is already available here, so both DAOs share it.
        /// </summary>
        public AdminController()
        {
            this.className = "AdminController";
            _utilityDAO = new UtilityDAO(logger);
            dao = new AdminDAO(logger);
        }

        #region Methods
        /// <summary>
        /// This method gets the param setting value from the key
        /// </summary>  
        [Route("getParamSettingsByKey")]
        [HttpPost]
        public IHttpActionResult GetParamSettingByKey([FromUri] string paramKey)
        {
            // Has no try/catch, so a DAO exception goes to the Web API pipeline as is, instead of
            // the logged 500-with-message used by the other actions.
            return Ok(_utilityDAO.GetParamSettingsByKey(paramKey));
        }

        /// <summary>
        /// This method gets the web config value from the key
        /// </summary>  
        [Route("getWebConfigByKey")]
        [HttpPost]
        public IHttpActionResult getWebConfigByKey([FromUri] string paramKey)
        {
            // Refuses any key that contains "secret" in any letter case, so
            // "OAuth2GoogleClientSecret" gets 403 while "OFFICE365Scope" returns its value. A null
            // key skips this test and goes straight to the AppSettings lookup.
            if (paramKey != null && paramKey.IndexOf("secret", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            // A key that is missing from AppSettings yields null, which Ok sends back as a JSON
            // null.
            return Ok(ConfigurationManager.AppSettings[paramKey]);
        }

        /// <summary>
        /// This method gets the list of roles for the user
        /// </summary>  
        [Route("getListOfRoles")]
        [HttpPost]
        public IHttpActionResult GetListOfRoles(KSUser user)
        {
            // Every CRUD action below follows this pattern: log entry, one DAO call, and on
            // failure log the exception and throw HttpResponseException with status 500 and the
            // message as text. The finally block logs exit on both paths, including after that
            // throw.
            string methodName = "GetListOfRoles";
            List<KSRole> list = null;
            try
            {
                logger.EntryMessage(className, methodName);
                // The same posted KSUser fills both DAO parameters.
                list = dao.GetListOfRoles(user, user);

            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }

            finally
            {
                logger.ExitMessage(className, methodName);
            }
            // If the DAO returns null, the client receives a JSON null rather than an empty array.
            return Ok(list);
        }

        /// <summary>
        /// This method gets the list of entitlements for a role
        /// </summary>  
        [Route("getEntitlementsOfRole")]
        [HttpPost]
        public IHttpActionResult GetEntitlementsOfRole(KSRole role)
        {
            string method = "GetEntitlementsOfRole";
            try
            {
                logger.EntryMessage(className, method);
                // The posted role only serves as input; the response is the object the DAO returns
                // in its place.
                role = dao.GetEntitlementsOfRole(role);
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }

            finally
            {
                logger.ExitMessage(className, method);
            }
            return Ok(role);
        }

        /// <summary>
        /// This method saves the role details
        /// </summary>  
        [Route("saveRole")]
        [HttpPost]
        public IHttpActionResult SaveRole(KSRole role)
        {
            string method = "SaveRole";
            // -1 is only a starting value. The catch always throws, so the response carries
            // whatever SaveRole returned.
            int result = -1;
            try
            {
                logger.EntryMessage(className, method);
                result = dao.SaveRole(role);
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message.ToString()))
                });
            }

            finally
            {
                logger.ExitMessage(className, method);
            }
            return Ok(result);
        }

        /// <summary>
        /// This method copies the role details
        /// </summary>  
        [Route("pasteRole")]
        public IHttpActionResult DuplicateRole(JObject data)
        {
            // The action has no verb attribute and its name has no verb prefix, so by Web API
            // convention it answers POST. The body must be an object with "user" and
            // "copiedObject" properties.
            string method = "DuplicateRole";
            int result = -1;
            try
            {
                logger.EntryMessage(className, method);

                dynamic receivedData = data;
                // A missing property makes receivedData.user null, and the dynamic ToObject call
                // on null throws. That ends in the catch below as a 500.
                KSUser user = receivedData.user.ToObject<KSUser>();
                KSRole copiedObject = receivedData.copiedObject.ToObject<KSRole>();
                // The copied role and the acting user go to the DAO together, which produces the
                // duplicate and returns its int result.
                result = dao.DuplicateRole(copiedObject, user);
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }

            finally
            {
                logger.ExitMessage(className, method);
            }
            return Ok(result);
        }

        /// <summary>
        /// This method deletes the role details
        /// </summary>  
        [Route("deleteRole")]
        [HttpPost]
        public IHttpActionResult DeleteRole(KSRole role)
        {
            string method = "DeleteRole";
            int result = -1;
            try
            {
                logger.EntryMessage(className, method);
                result = dao.DeleteRole(role);
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message.ToString()))
                });
            }
            finally
            {
                logger.ExitMessage(className, method);
            }
            return Ok(result);
        }

        /// <summary>
        /// This method gets the quantity of the user information
        /// </summary>  
        [Route("getQuantityUserInfo")]
        [HttpPost]
        public IHttpActionResult GetQuantityUserInfo(KSUser user)
        {
            string methodName = "getQuantityUserInfo";
            // Needs no initializer: the only way past the try/catch without an assignment is
            // through the catch, and that always throws.
            List< KeyValuePair<string, int>> keyValue;
            try
            {
                logger.EntryMessage(className, methodName);
                keyValue = dao.GetQuantityUserInfo(user);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(ex.Message)
                });
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }
            return Ok(keyValue);
        }

        /// <summary>
        /// This method gets the list of ks users
        /// </summary>  
        [Route("getListOfKSUsers")]
        [HttpPost]
        public IHttpActionResult GetListOfKSUsers(KSUser user)
        {
            string methodName = "GetListOfKSUsers";
            List<KSUser> list = null;
            try
            {
                logger.EntryMessage(className, methodName);
                list = dao.GetListOfKSUsers(user);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }

            finally
            {
                logger.ExitMessage(className, methodName);
            }
            return Ok(list);
        }

        /// <summary>
        /// This method gets the ks user definition
        /// </summary>  
        [Route("getKSUserDefinition")]
        [HttpPost]
        public IHttpActionResult GetKSUserDefinition(JObject receivedObject)
        {
            // The body is an object with "loggedInUser" and "selectedUser".
            string methodName = "GetKSUserDefinition";
            KSUser response = null;
            try
            {
                // Parsing happens before EntryMessage, so a malformed body logs an error and an
                // exit with no entry line.
                dynamic receivedData = receivedObject;
                KSUser loggedInUser = receivedData.loggedInUser.ToObject<KSUser>();
                KSUser user = receivedData.selectedUser.ToObject<KSUser>();

                logger.EntryMessage(className, methodName);
                // The selected user is the record looked up; the logged-in user is passed
                // alongside it.
                response = dao.GetKSUserDefinition(user, loggedInUser);

            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }
            return Ok(response);
        }

        /// <summary>
        /// This method saves the ks user details
        /// </summary>  
        [Route("saveKSUser")]
        [HttpPost]
        public IHttpActionResult SaveKSUser(KSUser user)
        {
            string method = "SaveKSUser";
            int result = -1;
            try
            {
                logger.EntryMessage(className, method);
                result = dao.SaveKSUser(user);
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message.ToString()))
                });
            }

            finally
            {
                logger.ExitMessage(className, method);
            }
            return Ok(result);
        }

        /// <summary>
        /// This method copies the ks user details
        /// </summary>  
        [Route("pasteKSUser")]
        public IHttpActionResult DuplicateKSUser(KSUser userToCopy)
        {
            // Like pasteRole, this action has no verb attribute and so answers POST by convention.
            // Unlike pasteRole, its body is a bare KSUser.
            string method = "DuplicateKSUser";
            int result = -1;
            try
            {
                logger.EntryMessage(className, method);
                result = dao.DuplicateKSUser(userToCopy);
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }

            finally
            {
                logger.ExitMessage(className, method);
            }
            return Ok(result);
        }


        /// <summary>
        /// This method deletes the ks user
        /// </summary>  
        [Route("deleteKSUser")]
        [HttpPost]
        public IHttpActionResult DeleteKSUser(KSUser user)
        {
            string method = "DeleteKSUser";
            int result = -1;
            try
            {
                logger.EntryMessage(className, method);
                // The int from the DAO is returned unchanged, and -1 is never produced here on its
                // own.
                result = dao.DeleteKSUser(user);
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message.ToString()))
                });
            }
            finally
            {
                logger.ExitMessage(className, method);
            }
            return Ok(result);
        }

        /// <summary>
        /// This method gets the email transports for user
        /// </summary>  
        [Route("getListOfEmailTransports")]
        [HttpPost]
        public IHttpActionResult GetListOfEmailTransports(KSUser user)
        {
            string method = "GetListOfEmailTransports";
            // The empty list is replaced by the DAO result before it is returned, because a
            // failure throws rather than falling through.
            List<EmailTransport> list = new List<EmailTransport>();
            try
            {
                logger.EntryMessage(className, method);
                // The same user fills both DAO parameters, as in GetListOfRoles.
                list = dao.GetEmailTransportsForUser(user, user);
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }

            finally
            {
                logger.ExitMessage(className, method);
            }
            return Ok(list);
        }


        /// <summary>
        /// This method gets the email transport details
        /// </summary>  
        [Route("getEmailTransport")]
        [HttpPost]
        public async Task<IHttpActionResult> GetEmailTransport(EmailTransport email)
        {
            string methodName = "GetEmailTransport";
            try
            {
                logger.EntryMessage(className, methodName);
                // The posted transport only identifies the record; from here on the stored record
                // is used and returned.
                email = dao.GetEmailTransport(email);

                // Casting the enum member to its own type and calling ToString gives its name, so
                // this compares MailType with the text "OAUTH2". Only OAuth2 transports get the
                // extra token step.
                if (email.MailType == ((TransportMailType)TransportMailType.OAUTH2).ToString())//OAUTH2
                {
                    MailServiceAccountDAO mailOauthServiceDAO = new MailServiceAccountDAO(logger);
                    // Client id, secret, token URL and grant type come from AppSettings through
                    // GetClientCredentials.
                    var clientCredentials = GetClientCredentials();

                    // Text is overwritten with the string that ExecuteActionToAccessToken returns
                    // for the "load" action.
                    email.Text = await mailOauthServiceDAO.ExecuteActionToAccessToken(email, LOAD, clientCredentials);
                }
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }

            finally
            {
                logger.ExitMessage(className, methodName);
            }
            return Ok(email);
        }

        /// <summary>
        /// This method gets the email transport from GoDaddy
        /// </summary>  
        private EmailTransport RunFunction(EmailTransport email, string sessionState, CancellationTokenSource cancellationToken)
        {
            // Keeps polling while no LoginName has arrived, for at most 54 rounds. It waits 15 s
            // before the first call and 5 s before each later one, so the worst case is 15 + 53 ×
            // 5 = 280 s of sleep plus request time.
            for (int x = 0; string.IsNullOrEmpty(email.LoginName) && x < 54; x++)
            {
                // Cancellation is only checked here. A poll cancelled during the sleep or the HTTP
                // call notices it at the start of the next round, or not at all if that round
                // produced a LoginName.
                cancellationToken.Token.ThrowIfCancellationRequested();
                // Thread.Sleep blocks the request thread and does not react to the cancellation
                // token.
                Thread.Sleep(x == 0 ? 15000 : 5000);

                // The configuration is read again on every round, so a change to OAuth2RedirectURI
                // takes effect mid-poll.
                var oAuth2RedirectURI = _utilityDAO.GetOEMConfiguration("OAuth2RedirectURI");
                // The search is case-insensitive because the URI is lowercased first. If "oauth2"
                // does not occur, IndexOf returns -1, Substring(0, -2) throws, and the poll ends
                // with a 500.
                var indexDomain = oAuth2RedirectURI.ToLower().IndexOf("oauth2");
                // Keeps everything before the slash that precedes "oauth2". For a redirect URI of
                // the form <base>/OAuth2/callback the domain is <base>; if "oauth2" starts at
                // index 20, Substring(0, 19) drops that slash.
                var domain = oAuth2RedirectURI.Substring(0, indexDomain - 1);

                // Leaves token null until getTokenOauth2 stores one for this session. Because the
                // lookup repeats on every round, a token stored in the middle of the poll is
                // picked up.
                AdminController.tokens.TryGetValue(sessionState, out string token);
                // GetGoDaddyEmailSession logs its own errors and then returns an empty transport,
                // so a failed call simply leads to another round.
                email = GetGoDaddyEmailSession(token, sessionState, domain);
            }

            return email;
        }

        /// <summary>
        /// This method gets the email transport by Session State
        /// </summary>  
        [Route("getEmailBySessionState")]
        [HttpGet]
        public IHttpActionResult GetEmailBySessionState([FromUri] string sessionState)
        {
            // A GET that blocks its request for up to about 280 s. It registers a cancellation
            // source under the session state, cancels any earlier polls for the same session,
            // polls through RunFunction, and finally unregisters itself.
            string method = "GetEmailBySessionState";
            EmailTransport email = new EmailTransport();
            var cancellationToken = new CancellationTokenSource();
            try
            {
                logger.EntryMessage(className, method);
                // This list is replaced by TryGetValue's out value in the next step, so it never
                // holds anything.
                List<CancellationTokenSource> listCancellation = new List<CancellationTokenSource>();

                lock (cancellationKeyValue)
                {
                    // A null sessionState makes TryGetValue throw ArgumentNullException, which the
                    // general catch turns into a 500.
                    if (cancellationKeyValue.TryGetValue(sessionState, out listCancellation))
                    {

                        // Older polls for the same session still sit in the list. Cancelling them
                        // makes each one return "Process was cancelled" at its next check, so only
                        // the newest poll delivers the account.
                        foreach (var item in listCancellation)
                        {
                            //cancels another's thread
                            item.Cancel();
                        }
                    }
                    else
                    {
                        listCancellation = new List<CancellationTokenSource>();
                        // The first poll for a session creates its entry. The list object is kept
                        // in the dictionary, so the Add below also updates the entry.
                        cancellationKeyValue.Add(sessionState, listCancellation);
                    }

                    // This request's source is added after the older ones are cancelled, so it
                    // does not cancel itself.
                    listCancellation.Add(cancellationToken);
                }

                email = RunFunction(email, sessionState, cancellationToken);

                //if response is empty.
                if (string.IsNullOrEmpty(email.LoginName))
                {
                    // A timeout still answers 200, but with a message string instead of an
                    // EmailTransport, so callers must tell the two apart by the shape of the body.
                    return Ok("The time to complete the email account registration has expired. Please start the registration process again.");
                }

            }
            catch (OperationCanceledException ex)
            {
                // Thrown by ThrowIfCancellationRequested in RunFunction once a newer request for
                // the session has called Cancel.
                logger.Error(className, method, ex.Message);
                return Ok("Process was cancelled");
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }

            finally
            {
                // Removes only this request's own source and drops the key when none are left, so
                // the next poll for the session starts with a fresh list. The null test keeps this
                // cleanup from throwing again after a null sessionState.
                lock (cancellationKeyValue)
                {
                    List<CancellationTokenSource> sessionList;
                    if (sessionState != null && cancellationKeyValue.TryGetValue(sessionState, out sessionList))
                    {
                        sessionList.Remove(cancellationToken);
                        if (sessionList.Count == 0)
                        {
                            cancellationKeyValue.Remove(sessionState);
                        }
                    }
                }
                logger.ExitMessage(className, method);
            }
            return Ok(email);
        }

        /// <summary>
        /// This method saves the email transport details
        /// </summary>  
        [Route("saveEmailTransport")]
        [HttpPost]
        public async Task<IHttpActionResult> SaveEmailTransport(EmailTransport email)
        {
            // Saves the transport. A new OAuth2 transport may also get a client-credentials token,
            // and a positive result relinks each SenderFrom entry to this transport's events.
            string method = "SaveEmailTransport";
            int result = -1;
            try
            {
                // Created before the entry log, so a failing constructor here produces no entry
                // line.
                KSEventDAO ksEventDAO = new KSEventDAO(logger);
                logger.EntryMessage(className, method);
                result = dao.SaveEmailTransport(email);


                // Id -1 marks a new transport. The DAO's return value is then taken as the new id,
                // so the token step below works on the stored record.
                if (email.Id == -1)
                {
                    email.Id = result;
                    if (email.MailType == ((TransportMailType)TransportMailType.OAUTH2).ToString())
                    {
                        // The token is only fetched when the configured grant type equals the name
                        // of ClientCredentialsFlow. A missing OAuth2GrantType key makes this
                        // Equals call throw on null, after the save has already happened.
                        if (ConfigurationManager.AppSettings["OAuth2GrantType"].Equals(((KSOAuthFlow)KSOAuthFlow.ClientCredentialsFlow).ToString()))
                        {
                            MailServiceAccountDAO mailOauthServiceDAO = new MailServiceAccountDAO(logger);
                            await mailOauthServiceDAO.SaveAccessTokenWithClientCredentials(email);
                        }
                    }
                }

                // A null SenderFrom throws here and produces a 500, even though the transport was
                // already saved.
                if (result > 0)
                {
                    for (var i = 0; i < email.SenderFrom.Count; i++)
                    {
                        // Each sender entry is passed to UpdateSenderOnEvent together with result,
                        // one call per entry in list order.
                        ksEventDAO.UpdateSenderOnEvent(email.SenderFrom[i], result);
                    }

                }
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }

            finally
            {
                logger.ExitMessage(className, method);



            }
            return Ok(result);
        }

        /// <summary>
        /// This method perform Action from oauth2
        /// </summary>  
        [Route("executeEmailOauth2Action")]
        [HttpPost]
        public async Task<IHttpActionResult> ExecuteEmailOAuth2Action([FromUri] string action, EmailTransport email)
        {
            // Acts only on OAuth2 transports. Other mail types fall through and return SUCCESS.
            // Gmail is handled here with a profile check and a token refresh; every other server
            // type delegates to ExecuteActionToAccessToken with the action taken from the URI.
            string methodName = "ExecuteEmailOAuth2Action";
            try
            {

                logger.EntryMessage(className, methodName);

                if (email.MailType == ((TransportMailType)TransportMailType.OAUTH2).ToString())//OAUTH2
                {

                    if (email.SMTPServerType == PELVONORMailType.GMAIL)
                    {
                        string result = string.Empty;

                        GmailAuthorization gmailAuthorization = new GmailAuthorization(logger);

                        dao.GetEmailTransport(email);
                        email.AccessToken = "";


                        var responseProfile = gmailAuthorization.GetUserProfile(email.AccessToken);

                        //Refresh Token
                        JavaScriptSerializer serializerProfile = new JavaScriptSerializer();
                        // JavaScriptSerializer turns the JSON into a dictionary, so ContainsKey
                        // works on the top-level property names of the response.
                        dynamic dataProfile = serializerProfile.Deserialize<dynamic>(responseProfile);


                        // An "error" property in the profile response starts a refresh with the
                        // stored refresh token and the Google client values from AppSettings.
                        if (dataProfile.ContainsKey("error"))
                        {
                            var responseRefreshToken = gmailAuthorization.UpdateAccessToken(email.RefreshToken,
                                                                                            ConfigurationManager.AppSettings["OAuth2GoogleClientSecret"],
                                                                                            ConfigurationManager.AppSettings["OAuth2GoogleClientId"]);

                            dynamic dataToken = serializerProfile.Deserialize<dynamic>(responseRefreshToken);
                            if (dataToken.ContainsKey("access_token"))
                            {
                                email.AccessToken = dataToken["access_token"];
                                var expiresIn = dataToken["expires_in"];
                                // expires_in is a number of seconds. A value of 3599 sets
                                // ExpiresOn to the current UTC time plus 3599 s.
                                email.ExpiresOn = DateTime.UtcNow.AddSeconds(expiresIn);
                                email.IsCredentialValid = true;

                                // Saves the new token, its expiry and the valid flag, so later
                                // sends use the refreshed token.
                                dao.SaveEmailTransport(email);

                                logger.Info(className, methodName, email.Description + " - Access token successfully retrieved.");
                            }
                            else
                            {
                                // Saves only when the flag changes from valid to invalid; a
                                // transport that is already invalid is not written again.
                                if (email.IsCredentialValid)
                                {
                                    email.IsCredentialValid = false;
                                    dao.SaveEmailTransport(email);
                                }

                                logger.Error(className, methodName, email.Description + " - " + responseRefreshToken);

                                // A failed refresh answers 400. The raw refresh response goes only
                                // to the log.
                                return BadRequest(result);

                            }

                        }
                        else
                        {
                            result = responseProfile;
                        }
                    }
                    else
                    {
                        // The action parameter is used only in this branch. An empty result means
                        // success, and any text is treated as an error message.
                        string result = string.Empty;

                        MailServiceAccountDAO mailOauthServiceDAO = new MailServiceAccountDAO(logger);
                        var clientCredentials = GetClientCredentials();

                        result = await mailOauthServiceDAO.ExecuteActionToAccessToken(email, action, clientCredentials);

                        if (!string.IsNullOrEmpty(result))
                        {
                            // The DAO's text becomes the 400 body, so the client sees the failure
                            // reason.
                            return BadRequest(result);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }

            finally
            {
                logger.ExitMessage(className, methodName);
            }

            return Ok(SUCCESS);
        }

        /// <summary>
        /// This method deletes the email transport
        /// </summary>  
        [Route("deleteEmailTransport")]
        [HttpPost]
        public IHttpActionResult DeleteEmailTransport(EmailTransport email)
        {
            string method = "DeleteEmailTransport";
            int result = -1;
            try
            {
                logger.EntryMessage(className, method);
                // The result of DeleteEmailTransport is returned as is.
                result = dao.DeleteEmailTransport(email);
            }
            catch (Exception ex)
            {

                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }
            finally
            {
                logger.ExitMessage(className, method);
            }
            return Ok(result);
        }

        /// <summary>
        /// This method gets the list of webcast locations
        /// </summary>  
        [Route("getListOfWebcastLocations")]
        [HttpPost]
        public IHttpActionResult GetListOfWebcastLocations([FromBody] KSUser user)
        {
            string method = "GetListOfWebcastLocations";
            List<KSWebcastDetails> list = null;
            try
            {
                logger.EntryMessage(className, method);
                // The same user fills both DAO parameters.
                list = dao.GetWebcastLocations(user, user);
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }

            finally
            {
                logger.ExitMessage(className, method);
            }
            return Ok(list);
        }

        /// <summary>
        /// This method saves the webcast location details
        /// </summary>  
        [Route("saveWebcastLocation")]
        [HttpPost]
        public IHttpActionResult SaveWebcastLocation([FromBody] KSWebcastDetails webcastLocation)
        {
            string method = "SaveWebcastLocation";
            int result = -1;
            try
            {
                logger.EntryMessage(className, method);
                // The save result is returned unchanged to the client.
                result = dao.SaveWebcastLocation(webcastLocation);
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }

            finally
            {
                logger.ExitMessage(className, method);
            }
            return Ok(result);
        }

        /// <summary>
        /// This method gets the module service status
        /// </summary>  
        [Route("getModuleServiceStatus")]
        [HttpPost]
        public IHttpActionResult GetModuleServiceStatus(JObject recievedObject)
        {
            // The body is an object with "moduleId" and "user". The response stays an empty string
            // unless a status is found.
            string response = string.Empty;
            string method = "GetModuleServiceStatus";
            KSUser user;
            ModuleDAO moduleDAO = new ModuleDAO(logger);
            try
            {
                logger.EntryMessage(className, method);
                dynamic receivedData = recievedObject;
                int moduleId = receivedData.moduleId.ToObject<int>();
                user = receivedData.user.ToObject<KSUser>();

                // A moduleId of zero or less skips the lookup and returns "".
                if (moduleId > 0)
                {
                    var status = moduleDAO.GetModuleStatus(moduleId);
                    // Only a list with exactly one entry yields a status. Zero entries or two
                    // entries both return "".
                    if (status.Count == 1)
                    {
                        response = status[0].Current;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }
            finally
            {
                logger.ExitMessage(className, method);
            }
            return Ok(response);
        }

        /// <summary>
        /// This method deletes the webcast location details
        /// </summary>  
        [Route("deleteWebcastLocation")]
        [HttpPost]
        public IHttpActionResult DeleteWebcastLocation(KSWebcastDetails webcast)
        {
            string method = "DeleteWebcastLocation";
            int result = -1;
            try
            {
                logger.EntryMessage(className, method);
                result = dao.DeleteWebcastLocation(webcast);
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }
            finally
            {
                logger.ExitMessage(className, method);
            }
            return Ok(result);
        }

        /// <summary>
        /// This method perform webcast test for the email receiver
        /// </summary>  
        [Route("performWebcastTest")]
        [HttpPost]
        public IHttpActionResult PerformWebcastTest([FromBody] JObject recievedObject)
        {
            string method = "PerformWebcastTest";
            int result = -1;
            try
            {
                logger.EntryMessage(className, method);
                dynamic receivedData = recievedObject;
                // The body is an object with "webname" and "webcast"; the name is passed to the
                // DAO alongside the webcast settings.
                string webcast_name = receivedData.webname.ToObject<string>();
                KSWebcastDetails webcast = receivedData.webcast.ToObject<KSWebcastDetails>();

                result = dao.PerformWebcastTest(webcast, webcast_name);
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }

            finally
            {
                logger.ExitMessage(className, method);
            }
            return Ok(result);
        }

        /// <summary>
        /// This method perform email test
        /// </summary>  
        [Route("performEmailTest")]
        [HttpPost]
        public IHttpActionResult PerformEmailTest([FromBody] JObject j)
        {
            string method = "PerformEmailTest";
            int result = -1;
            try
            {
                logger.EntryMessage(className, method);
                dynamic receivedData = j;
                // The body is an object with "emailAddress", the test recipient, and "email", the
                // transport to test.
                string emailAddress = receivedData.emailAddress.ToObject<string>();
                EmailTransport email = receivedData.email.ToObject<EmailTransport>();
                result = dao.PerformEmailTest(email, emailAddress);
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }

            finally
            {
                logger.ExitMessage(className, method);
            }
            return Ok(result);
        }

        /// <summary>
        /// This method perform SMS test
        /// </summary>  
        [Route("performSMSTest")]
        [HttpPost]
        public IHttpActionResult PerformSMSTest([FromBody] JObject j)
        {
            string method = "PerformSMSTest";
            int result = -1;
            try
            {
                logger.EntryMessage(className, method);
                dynamic receivedData = j;
                // The body is an object with "smsReceiverNumber" and "smsProvider".
                string phoneNumber = receivedData.smsReceiverNumber.ToObject<string>();
                SMSProvider sms = receivedData.smsProvider.ToObject<SMSProvider>();
                result = dao.PerformSMSTest(sms, phoneNumber);
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }

            finally
            {
                logger.ExitMessage(className, method);
            }
            return Ok(result);
        }

        /// <summary>
        /// This method gets the inbox table information
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        [Route("getInboxTableInfo")]
        [HttpGet]
        public IHttpActionResult GetInboxTableInfo(HttpRequestMessage request)
        {
            // Returns the inbox schema columns without the fixed system columns listed below,
            // which leaves only the remaining columns of the inbox table.
            ERSDAO ersDAO = new ERSDAO(logger);

            string method = "getInboxTableInfo";
            // Matching uses exact, case-sensitive string equality, so a column named "subject" is
            // removed while one named "Subject" stays.
            string[] systemOp = new string[] {  "id", "email_account", "email_account_id", "login_name", "message_id", "from_name", "from_path", "from_root", "subject",
                                                "message", "sent_dt", "received", "received_dt", "to_names", "cc_names", "certified", "attachment_count", "attachment_files",
                                                "attachment_start", "attachment_names", "inet_priority", "inet_webform", "inet_webform_fields", "inet_webform_values", "inet_raw_header",
                                                "inet_mail_program", "inet_uidl", "inet_alt_count", "inet_message_length", "created_version", "created_dt", "posted", "posted_dt", "html_message"};


            List<InboxSchemaColumns> result = new List<InboxSchemaColumns>();

            try
            {
                result = ersDAO.GetInboxSchemaColumns();
                // If the DAO returns null, the client receives null rather than an empty list.
                if (result != null)
                {
                    // RemoveAll changes the DAO's list in place. ColummnName is the property name
                    // as the InboxSchemaColumns type spells it.
                    result.RemoveAll(x => systemOp.Contains(x.ColummnName));
                }

            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }

            finally
            {
                logger.ExitMessage(className, method);
            }
            return Ok(result);
        }

        /// <summary>
        /// This method gets the token by Oauth2.
        /// </summary>
        /// <param name="callbackFromUI">The token.</param>
        /// <returns></returns> 
        [Route("getTokenOauth2")]
        [HttpPost]
        public IHttpActionResult getTokenOauth2([FromUri] string callbackFromUI, [FromBody] PKCEChallenges pkceChallenges)
        {
            // Chooses the cloud by CloudId and returns whatever GetAuthorizationCode produces. The
            // action has no try/catch, so any exception here, including one from GetCloudToken,
            // reaches the Web API pipeline directly.
            logger.EntryMessage(className, "getTokenOauth2");
            string accessToken;

            switch (pkceChallenges.CloudId)
            {
                case (int)KSClouds.Google:

                    // For Google, the UI callback is used as state and the authorization request
                    // carries no extra payload.
                    var gmailAuthorization = GetGmailAuthorization();
                    gmailAuthorization.State = callbackFromUI;
                    accessToken = gmailAuthorization.GetAuthorizationCode(null);
                    break;

                // GoDaddy and Microsoft share one branch. Both use the Office 365 authorization
                // object and also store a token for the session state.
                case (int)KSClouds.GoDaddy:
                case (int)KSClouds.Microsoft:

                    var outlookAuthorization = GetOffice365Authorization();
                    // The posted PKCE values go on the authorization object so that the challenge
                    // reaches the authorization request.
                    outlookAuthorization.PKCEChallenges = pkceChallenges;
                    outlookAuthorization.State = callbackFromUI;
                    var userInformation = outlookAuthorization.UserInformation();

                    var textHashed = string.Format("{0}{1}", pkceChallenges.CloudId, "\u0001") + pkceChallenges.SessionState + "\u0001"
                        + callbackFromUI + "\u0001" + pkceChallenges.CodeChallenge + "\u0001" + pkceChallenges.CodeVerifier + "\u0001"
                        + string.Format("{0}{1}", pkceChallenges.Active, "\u0001") + pkceChallenges.CodeChallengeMethod + "\u0001" + "10.06.09" + "\u0001"
                        + pkceChallenges.CreatedBy + "\u0001" + _utilityDAO.GetOEMConfiguration("OAuth2RedirectURI") + "\u0001"
                        + _utilityDAO.GetOEMConfiguration("OAuth2MSGraphClientId") + "\u0001" + _utilityDAO.GetOEMConfiguration("OAuth2MSGraphClientSecret");

                    // The encrypted payload is URL-encoded because it travels inside the
                    // authorization request.
                    var encrypted = HttpUtility.UrlEncode(KSCrypt.EncryptOAuthValue(textHashed));
                    accessToken = outlookAuthorization.GetAuthorizationCode(encrypted);

                    var oAuth2RedirectURI = _utilityDAO.GetOEMConfiguration("OAuth2RedirectURI");
                    var indexDomain = oAuth2RedirectURI.ToLower().IndexOf("oauth2");
                    // Derives the domain the same way RunFunction does, dropping the slash before
                    // "oauth2".
                    var domain = oAuth2RedirectURI.Substring(0, indexDomain - 1);

                    // Fetches the token synchronously and overwrites any token stored earlier for
                    // this session state. The polling in getEmailBySessionState reads it from this
                    // map.
                    tokens[pkceChallenges.SessionState] = GetCloudToken(userInformation.ClientTelemetryData, domain);
                    // Logs only whether the token is empty or present, never its value.
                    logger.Error(className, "getTokenOauth2", "Token: " + (string.IsNullOrEmpty(tokens[pkceChallenges.SessionState]) ? "empty" : "received"));

                    break;

                default:
                    // An unknown CloudId throws a plain Exception, not HttpResponseException, so
                    // the response is the pipeline's default 500.
                    throw new Exception("The Email server is not register.");
            }

            return Ok(accessToken);
        }

        /// <summary>
        /// Posts the client telemetry, wrapped in StateData, then serialized, encrypted and
        /// URL-encoded, to OAuth2/godaddy/token under domain. It returns the token text or throws
        /// with the server's error message.
        /// </summary>
        private string GetCloudToken(ClientTelemetryData license, string domain)
        {
            string method = "GetCloudToken";
            var result = string.Empty;

            // StringContent without a media type is sent as text/plain in UTF-8, so the endpoint
            // receives the encoded string as the raw body.
            var content = new StringContent(HttpUtility.UrlEncode(KSCrypt.EncryptOAuthValue(JsonConvert.SerializeObject(new StateData { ClientTelemetryData = license }))));

            var client = new HttpClient() { BaseAddress = new Uri(domain) };

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // This setting is process-wide: it limits every later outgoing connection in the
            // process to TLS 1.2, not just this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // .Result blocks the calling thread until the response arrives.
            var httpResponse = client.PostAsync("OAuth2/godaddy/token", content).Result;

            if (httpResponse.IsSuccessStatusCode)
            {
                // A successful body is a JSON string literal; parsing it as a JValue and calling
                // ToString gives the token without the quotes.
                result = JsonConvert.DeserializeObject<JValue>(httpResponse.Content.ReadAsStringAsync().Result).ToString();
            }
            else
            {
                // An error body that is not JSON makes DeserializeObject throw, and that exception
                // replaces the message built below.
                var responseObject = JsonConvert.DeserializeObject<JObject>(httpResponse.Content.ReadAsStringAsync().Result);

                var messageError = string.Empty;
                var responseMessage = responseObject["Message"];
                if (responseMessage != null)
                {
                    messageError = responseMessage.ToString();
                }
                var exceptionMessage = responseObject["ExceptionMessage"];
                if (exceptionMessage != null)
                {
                    // Joins the two parts with " - ": a Message of "A" and an ExceptionMessage of
                    // "B" give "A - B", and if only one is present, it is used alone.
                    if (!string.IsNullOrEmpty(messageError)) { messageError += " - "; }
                    messageError += exceptionMessage.ToString();
                }

                logger.Error(className, method, "httpResponse: " + messageError);

                throw new Exception(messageError);
            }

            return result;
        }

        /// <summary>
        /// Fetches the email account for a session with the bearer token and fills in the fixed
        /// OAuth2 and Office 365 SMTP settings. Errors inside the try are only logged and end in a
        /// fresh empty transport; the client setup above the try can still throw to the caller.
        /// </summary>
        private EmailTransport GetGoDaddyEmailSession(string token, string sessionState, string domain)
        {
            string method = "GetGoDaddyEmailSessionV2";

            var client = new HttpClient();
            client.BaseAddress = new Uri(domain);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // A null token is accepted here. The request then goes out with the scheme and no
            // token value, and polling simply goes on.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            EmailTransport email = new EmailTransport();
            try
            {
                var httpResponse = client.GetAsync("OAuth2/godaddy/email?sessionState=" + sessionState).Result;

                logger.Error(className, method, string.Format("client: {0}", client));
                logger.Error(className, method, "token: " + (string.IsNullOrEmpty(token) ? "empty" : "present"));
                logger.Error(className, method, "domain: " + domain);

                if (httpResponse.IsSuccessStatusCode)
                {
                    var readAsString = httpResponse.Content.ReadAsStringAsync();
                    // Ignoring nulls keeps the EmailTransport defaults for any property the server
                    // leaves empty.
                    var jsonSerializerSettings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };

                    email = JsonConvert.DeserializeObject<EmailTransport>(readAsString.Result, jsonSerializerSettings);

                    // Without an AccessToken the deserialized object is returned unchanged. If it
                    // still has a LoginName, that alone ends RunFunction's loop.
                    if (email.AccessToken != null)
                    {
                        email.IsNew = true;
                        email.GrantType = "AuthorizationCode";
                        email.MailType = "OAUTH2";
                        email.PopServerName = "goDaddy";
                        email.SMTPServerType = PELVONORMailType.MSOUTLOOK;
                        email.IsCredentialValid = true;
                        email.SMTPServerName = "smtp.office365.com";
                        email.OAUTH2MessageFormat = "text";
                        email.AuthenticationMethods = "OAuth2";
                        // ExpiresIn is text: "3600" sets ExpiresOn to local now plus one hour. A
                        // missing or non-numeric value throws inside the try and is only logged,
                        // and the partly filled transport is returned.
                        email.ExpiresOn = DateTime.Now.AddSeconds(int.Parse(email.ExpiresIn));
                        email.SessionState = sessionState;

                        // If a transport was already saved for this session, the result becomes an
                        // update of that record instead of a new one.
                        int emailTransportIdBySessionId = dao.GetEmailTransportIdBySessionId(sessionState);
                        if (emailTransportIdBySessionId > 0)
                        {
                            email.IsNew = false;
                            email.Id = emailTransportIdBySessionId;
                            // ModifiedBy is set to the CreatedBy the server sent.
                            email.ModifiedBy = email.CreatedBy;
                        }
                    }
                }
                else
                {
                    var responseObject = JsonConvert.DeserializeObject<JObject>(httpResponse.Content.ReadAsStringAsync().Result);
                    logger.Error(className, method, string.Format("responseObject: {0}", responseObject));

                    var responseMessage = responseObject["Message"];
                    var messageError = string.Empty;

                    if (responseMessage != null)
                    {
                        messageError += responseMessage.ToString();
                        logger.Error(className, method, "responseMessage: " + messageError);

                    }

                    var exceptionMessage = responseObject["ExceptionMessage"];
                    if (exceptionMessage != null)
                    {
                        logger.Error(className, method, string.Format("exceptionMessage: {0}", exceptionMessage));
                        {
                            if (!string.IsNullOrEmpty(messageError)) { messageError += " - "; }
                            messageError += exceptionMessage.ToString();
                        }
                    }

                    // This exception is caught by this method's own catch just below, so callers
                    // never see it; they get the empty transport created above.
                    throw new Exception(messageError);
                }
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex.ToString());
            }
            return email;
        }

        [Route("oauth2WebApi")]
        [HttpPost]
        public string OAuth2WebApi([FromUri]string callbackFromUI, [FromBody] JObject recievedObject)
        {
            // Exchanges an authorization code for tokens and returns the raw string rather than an
            // IHttpActionResult. The body carries "accessCode" and "cloudId", plus the three PKCE
            // fields for Microsoft.
            string method = "OAuth2WebApi";
            logger.EntryMessage(className, method);
            string response = string.Empty;
            try
            {
                dynamic receivedData = recievedObject;
                string accessCode = receivedData.accessCode.ToObject<string>();
                // cloudId is read as text and converted, so both a JSON number and a numeric
                // string work; non-numeric text throws and produces a 500.
                int cloudId = Convert.ToInt32(receivedData.cloudId.ToObject<string>());

                switch (cloudId)
                {
                    // Only Google and Microsoft are handled here, so a GoDaddy cloud id falls to
                    // the default branch and produces a 500.
                    case (int)KSClouds.Google:
                        response = GetGmailAuthorization().GetAccessToken(accessCode);
                        break;
                    case (int)KSClouds.Microsoft:

                        var outlookAuthorization = GetOffice365Authorization();
                        string codeVerifier = receivedData.CodeVerifier.ToObject<string>();
                        string codeChallenge = receivedData.CodeChallenge.ToObject<string>();
                        string codeChallengeMethod = receivedData.CodeChallengeMethod.ToObject<string>();
                        // GetOffice365Authorization creates a new object on every call, so the
                        // PKCE values from getTokenOauth2 are not carried over and must be rebuilt
                        // from this request's body.
                        outlookAuthorization.PKCEChallenges = new PKCEChallenges();
                        outlookAuthorization.PKCEChallenges.CodeVerifier = codeVerifier;
                        outlookAuthorization.PKCEChallenges.CodeChallenge = codeChallenge;
                        outlookAuthorization.PKCEChallenges.CodeChallengeMethod = codeChallengeMethod;

                        // The same callback value is used as state, as in the authorization
                        // request.
                        outlookAuthorization.State = callbackFromUI;
                        response = outlookAuthorization.GetAccessToken(accessCode);

                        break;
                    default:
                        throw new Exception("The Email server is not register.");
                }
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }
            finally
            {
                logger.ExitMessage(className, method);
            }
            return response;
        }

        [Route("getOutlookProfile")]
        [HttpPost]
        public IHttpActionResult GetOutlookProfile([FromBody] JObject recievedObject)
        {
            string method = "GetOutlookProfile";
            // The body is parsed before the try, so a malformed body throws outside the 500
            // wrapper and no exit log is written.
            dynamic receivedData = recievedObject;
            string accessToken = receivedData.accessToken.ToObject<string>();
            // Read as text and converted, as in OAuth2WebApi; GoDaddy again falls to the default
            // branch.
            int cloudId = Convert.ToInt32(receivedData.cloudId.ToObject<string>());
            string response =string.Empty;

            try
            {
                switch (cloudId)
                {
                    case (int)KSClouds.Google:
                        response = GetGmailAuthorization().GetUserProfile(accessToken);
                        break;
                    case (int)KSClouds.Microsoft:
                        response = GetOffice365Authorization().GetUserProfile(accessToken);
                        break;
                    default:
                        throw new Exception("The Email server is not register.");
                }
            }
            catch (Exception ex)
            {
                logger.Error(className, method, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }
            finally
            {
                logger.ExitMessage(className, method);
            }

            return Ok(response);
        }

        private OutlookAuthorization GetOffice365Authorization()
        {
            // Builds a fresh object from AppSettings on every call. The redirect URI and Graph
            // client values come from AppSettings here, while getTokenOauth2 and RunFunction read
            // keys of the same names through GetOEMConfiguration.
            return new OutlookAuthorization(string.Empty,
                ConfigurationManager.AppSettings["OFFICE365GrantType"],
                ConfigurationManager.AppSettings["OAuth2RedirectURI"],
                ConfigurationManager.AppSettings["OFFICE365AuthURL"],
                ConfigurationManager.AppSettings["OFFICE365AccessTokenURL"],
                ConfigurationManager.AppSettings["OAuth2MSGraphClientId"],
                ConfigurationManager.AppSettings["OAuth2MSGraphClientSecret"],
                ConfigurationManager.AppSettings["OFFICE365Scope"],
                ConfigurationManager.AppSettings["OFFICE365State"],
                ConfigurationManager.AppSettings["ClientAuthentication"],
                ConfigurationManager.AppSettings["OFFICE365ProfileUrl"], false, logger);
        }

        private ClientCredentials GetClientCredentials()
        {
            // Used by GetEmailTransport and by the non-Gmail branch of ExecuteEmailOAuth2Action.
            // OAuth2GrantType is also the value SaveEmailTransport compares with
            // ClientCredentialsFlow.
            return new ClientCredentials
            {
                ClientId = ConfigurationManager.AppSettings["OAuth2MSGraphClientId"],
                ClientSecret = ConfigurationManager.AppSettings["OAuth2MSGraphClientSecret"],
                TokenUrl = ConfigurationManager.AppSettings["OFFICE365AccessTokenURL"],
                GrantType = ConfigurationManager.AppSettings["OAuth2GrantType"]
            };

        }

        private GmailAuthorization GetGmailAuthorization()
        {
            // Like the Office 365 builder, this creates a new object from AppSettings on every
            // call. It is used by getTokenOauth2, OAuth2WebApi and GetOutlookProfile.
            return new GmailAuthorization(string.Empty,
                                          ConfigurationManager.AppSettings["GMAILGrantType"],
                                          ConfigurationManager.AppSettings["OAuth2RedirectURI"],
                                          ConfigurationManager.AppSettings["GMAILAuthURL"],
                                          ConfigurationManager.AppSettings["GMAILAccessTokenURL"],
                                          ConfigurationManager.AppSettings["OAuth2GoogleClientId"],
                                          ConfigurationManager.AppSettings["OAuth2GoogleClientSecret"],
                                          ConfigurationManager.AppSettings["GMAILScope"],
                                          ConfigurationManager.AppSettings["GMAILState"],
                                          ConfigurationManager.AppSettings["ClientAuthentication"],
                                          false, logger);
        }
        #endregion

    }
}
