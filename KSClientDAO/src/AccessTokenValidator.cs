/*
 * Finds OAuth credentials that are close to expiry and renews them in two separate stores: web API
 * definitions and OAuth2 mail service accounts. ValidateAccessTokens asks GetWebApisForUpdate for
 * web APIs that have a non-empty refresh token and a stored expiry within 90 seconds. It refreshes
 * each one through WebApiExecutor and saves it back through WebAPIDAO.
 * RefreshAccessTokenEmailOAuth2 applies the same 90 second margin to mail accounts. It picks the
 * token request by the configured grant type and, for authorization code, by whether the SMTP
 * server is Gmail. The two entry points share no state besides the logger and can be called in
 * either order.
 */
using System.Configuration;
using KSContracts;
using KSDAO;
using MitaVel.OAuth2;
using KSEnum;
using System;
using System.Collections.Generic;
using System.Linq;
using MitaVel;
using BelveRel;

namespace KSClientDAO
{
    public class AccessTokenValidator
    {
        private readonly string _className;
        private readonly IKSLogger _logger;

        private readonly WebApiExecutor _webApiExecutor;
        private readonly WebAPIDAO _webApiDao;

        private const string EXPIRES_IN = "expires_in";
        private const string REFRESH_TOKEN = "refresh_token";

        private readonly MailServiceAccountDAO _mailServiceAccountDAO;

        public AccessTokenValidator(IKSLogger logger)
        {
            _className = "AccessTokenValidator";
            _logger = logger;

            _webApiExecutor = new WebApiExecutor(_logger);
            _webApiDao = new WebAPIDAO(logger);
            _mailServiceAccountDAO = new MailServiceAccountDAO(logger);
        }

        /// <summary>
        /// Calls Refresh Method if the token is expired
        /// </summary>
        public void ValidateAccessTokens()
        {
            _logger.EntryMessage(_className, "ValidateAccessTokens");

            try
            {
                // The whole list is built before any refresh. An exception while building it is
                // rethrown there and lands in the catch below, so no web API is refreshed on that
                // run.
                var refreshableTokenWebApis = GetWebApisForUpdate();

                foreach (var webApi in refreshableTokenWebApis)
                {
                    // Saving right after the refresh persists the new token values. An exception
                    // on one web API ends the loop, so the remaining entries wait for the next
                    // call.
                    _webApiExecutor.RefreshWebApiToken(webApi);
                    _webApiDao.SaveUpdateWebAPIDetails(webApi, false);
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error(_className, "ValidateAccessTokens", ex);
            }
            finally
            {
                _logger.ExitMessage(_className, "ValidateAccessTokens");
            }
        }


        /// <summary>
        /// Calls the Refresh Method to get the new Acccess Token in case it is near expiry
        /// </summary>
        public void RefreshAccessTokenEmailOAuth2()
        {
            string methodName = "RefreshAccessTokenEmailOAuth2";
            var oAuth2EmailMailServiceList = _mailServiceAccountDAO.GetEmailOAuth2List();

            foreach (var emailTransport in oAuth2EmailMailServiceList)
            {
                // An unset ExpiresOn (DateTime.MinValue) is taken as already expired by using the
                // current time. Otherwise the token is renewed 90 seconds early: with ExpiresOn
                // 10:00:00 UTC the threshold is 09:58:30, so a run at 09:59:00 refreshes it.
                var accessTokenExpiry = emailTransport.ExpiresOn != DateTime.MinValue ? emailTransport.ExpiresOn.AddSeconds(-90) : DateTime.UtcNow;

                if (DateTime.Compare(DateTime.UtcNow, accessTokenExpiry) >= 0)
                {
                    _logger.Debug(_className, methodName, "Access Token for: " + emailTransport.Description + " - " + emailTransport.LoginName);

                    // The OAuth2GrantType app setting is compared case-sensitively with the enum
                    // name, and the setting must exist because ToString is called on it. Any other
                    // value takes the client credentials branch.
                    if (KSOAuthFlow.authorization_code.ToString() == ConfigurationManager.AppSettings["OAuth2GrantType"].ToString())
                    {
                        // A case-sensitive match on the SMTP server name selects the Google
                        // credentials; every other server uses the Microsoft Graph settings.
                        if (emailTransport.SMTPServerName.Contains("gmail")) //GMAIL service
                        {
                            ClientCredentials clientCred = GetClientCredentialsByAuthorizationCodeGmail();
                            // Wait blocks until the save finishes. A failure surfaces as an
                            // AggregateException and, with no catch in this method, ends the loop
                            // for the remaining accounts.
                            _mailServiceAccountDAO.SaveAccessTokenWithAuthorizationCodeGmail(emailTransport, clientCred).Wait();
                        }
                        else
                        {
                            ClientCredentials clientCred = GetClientCredentialsByAuthorizationCode();
                            _mailServiceAccountDAO.SaveAccessTokenWithAuthorizationCode(emailTransport, clientCred).Wait();
                        }
                    }
                    else
                    {
                        //Client_Credentials grant type
                        _mailServiceAccountDAO.SaveAccessToken(emailTransport).Wait();
                    }
                }
            }
        }


        /// <summary>
        /// Reads the Office 365 token request settings from app settings afresh on every call.
        /// </summary>
        private ClientCredentials GetClientCredentialsByAuthorizationCode()
        {

            return new ClientCredentials()
            {
                ClientId = ConfigurationManager.AppSettings["OAuth2MSGraphClientId"],
                ClientSecret = ConfigurationManager.AppSettings["OAuth2MSGraphClientSecret"],
                TokenUrl = ConfigurationManager.AppSettings["OFFICE365AccessTokenURL"],
                GrantType = ConfigurationManager.AppSettings["OAuth2GrantType"]
            };
            
        }
        /// <summary>
        /// Gmail counterpart of the method above, reading the Google client settings and token URL.
        /// </summary>
        private ClientCredentials GetClientCredentialsByAuthorizationCodeGmail()
        {

            return new ClientCredentials()
            {
                ClientId = ConfigurationManager.AppSettings["OAuth2GoogleClientId"],
                ClientSecret = ConfigurationManager.AppSettings["OAuth2GoogleClientSecret"],
                TokenUrl = ConfigurationManager.AppSettings["GMAILAccessTokenURL"],
                GrantType = ConfigurationManager.AppSettings["OAuth2GrantType"]
            };

        }

        /// <summary>
        /// Filters the WebApis for the Update Request based on the 'expires_in' and 'refresh_token'
        /// </summary>
        /// <returns></returns>
        private IEnumerable<WebAPIDefinition> GetWebApisForUpdate()
        {
            var filteredWebApis = new List<WebAPIDefinition>();

            _logger.EntryMessage(_className, "GetWebApisForUpdate");

            try
            {
                // This application value is passed as the filter to GetListOfWebAPI, and each
                // listed entry is then reloaded in full before its authorizations are checked.
                KS_Application ksApplication = new KS_Application { Id = -1 };
                var webApis = _webApiDao.GetListOfWebAPI(ksApplication);
                foreach (var webApiled in webApis)
                {
                    // Call GetWebAPI Details Here to get all Authorizations
                    var webApi = _webApiDao.GetWebAPIDetails(webApiled);
                    // Name matching is exact and case-sensitive. A web API without a non-empty
                    // refresh token cannot be refreshed and is skipped. An authorization with a
                    // null Name throws here.
                    var refreshToken = webApi.Authorizations.FirstOrDefault(auth => auth.Name.Equals(REFRESH_TOKEN));

                    if (refreshToken != null && !string.IsNullOrEmpty(refreshToken.Value))
                    {
                        var expireTime = webApi.Authorizations.FirstOrDefault(auth => auth.Name.Equals(EXPIRES_IN));
                        // The "expires_in" value must parse as a date and time in the invariant
                        // format WebAPIDAO saves it in; a plain seconds count that does not parse
                        // is skipped.
                        if (expireTime != null && !string.IsNullOrEmpty(expireTime.Value) && DateTime.TryParse(expireTime.Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime accessTokenExpiry))
                        {
                            // Compared with local time: an expiry of 14:00:00 gives a threshold of
                            // 13:58:30, and the web API is selected from then on.
                            var accessTokenExpiryToCheck = accessTokenExpiry.AddSeconds(-90);
                            if (DateTime.Compare(DateTime.Now, accessTokenExpiryToCheck) >= 0)
                            {
                                filteredWebApis.Add(webApi);
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error(_className, "GetWebApisForUpdate", ex);
                // Rethrown after logging, so ValidateAccessTokens refreshes nothing on this run.
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, "GetWebApisForUpdate");
            }

            return filteredWebApis;
        }

    }
}
