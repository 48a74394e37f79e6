/*
 * Issues OAuth access tokens for username and password logins through the OWIN OAuth server
 * pipeline. GrantResourceOwnerCredentials looks the credentials up through LoginDAO. For an
 * existing, active user it validates an identity that carries the name and the user id as claims;
 * otherwise it answers 403 with an error. TokenEndpoint then runs on that validated identity. It
 * reads both claims back, reloads the user, and adds the id, the configured expiry time and the
 * user as JSON (with licenses and entitlements) to the token response.
 */
using KSContracts;
using KSDAO;
using MitaVel;
using KSLicenseUtility;
using KSLogger;
using Microsoft.Owin;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace DataWebApi
{
    public class AuthorizationServiceProvider : OAuthAuthorizationServerProvider
    {
        /// <summary>
        /// Static, so one logger is shared by every instance of the provider.
        /// </summary>
        private static KSLogger.KSLogger _logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
        private LoginDAO loginDao = new LoginDAO(_logger);
        private const string _className = "AuthorizationServiceProvider";
        private const string _userObject = "userObject";
        private const string _id = "Id";
        private const string _reasonPhrase = "Forbidden";
        private const string _error = "Login Failed!";
        private const string _errorMessage = "Provided username and password are incorrect.";
        private const string _inactiveMessage = "The user with whom you are trying to log in is inactive.";
        /// <summary>
        /// Passed to the client unparsed as expired_time; RefreshTokenProvider reads the same
        /// setting as minutes.
        /// </summary>
        private const string _defaultExpiredTime = "1440"; // will be fallbacked here if settings doesn't exist.
        private const string TIME_ZONE = "timeZone";


        // overrides method ValidateClientAuthentication at OAuthAuthorizationServerProvider
        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            // Accepts every client without checking a client id or secret, so each token request
            // goes straight on to the credential grant.
            context.Validated();
            return Task.FromResult<object>(null);
        }


        // overrides method GrantResourceOwnerCredentials at OAuthAuthorizationServerProvider
        public override Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            var methodName = "GrantResourceOwnerCredentials";
            // get username and password from context request
            KSUser ksUser = new KSUser();
            ksUser.UserName = context.UserName;
            ksUser.Password = context.Password;

            // The time zone is taken from the query string only for logging and is null when the
            // parameter is absent.
            var userTimeZone = context.Request.Query.Get(TIME_ZONE);

            // set username class property for logging thread
            log4net.ThreadContext.Properties["user_name"] = ksUser.UserName;


            // validate username and password with user in DB
            KSUser userAlreadyExisted = loginDao.GetLoginDetails(ksUser);
            var identity = new ClaimsIdentity(context.Options.AuthenticationType);

            // if the user exists and is active, validate the identity; otherwise inform error
            if (userAlreadyExisted.Id > 0 && userAlreadyExisted.Active)
            {
                identity.AddClaim(new Claim(ClaimTypes.Name, context.UserName));
                // add id and username to identify the user that has logged in
                identity.AddClaim(new Claim(ClaimTypes.Sid, userAlreadyExisted.Id.ToString()));
                context.Validated(identity);
                _logger.Error(_className, methodName, $"The user: {ksUser.UserName} has logged successfully - Time Zone: {userTimeZone}");
            }
            else
            {
                // The callback runs just before headers are written, so it replaces the status the
                // error response would otherwise carry with 403 Forbidden.
                context.Response.OnSendingHeaders(state =>
                {
                    var response = (OwinResponse)state;
                    response.StatusCode = 403;
                    response.ReasonPhrase = _reasonPhrase;
                }, context.Response);

                var messageType = userAlreadyExisted.Id > 0 && !userAlreadyExisted.Active ? _inactiveMessage : _errorMessage;
                context.SetError(_error, messageType);
                _logger.Error(_className, methodName, $"{messageType} - Time Zone: {userTimeZone}");
            }
            return base.GrantResourceOwnerCredentials(context);
        }


        public override Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            KSUser ksUser = new KSUser();
            // SingleOrDefault yields null when the claim is missing and throws if the identity
            // holds the claim twice.
            ksUser.UserName = context.Identity.Claims.Where(c => c.Type == ClaimTypes.Name).Select(c => c.Value).SingleOrDefault();
            // Convert.ToInt32 turns a missing (null) Sid claim into 0.
            ksUser.Id = Convert.ToInt32(context.Identity.Claims.Where(c => c.Type == ClaimTypes.Sid).Select(c => c.Value).SingleOrDefault());

            // set username class property for logging thread
            log4net.ThreadContext.Properties["user_name"] = ksUser.UserName;

            // validate username and id in DB
            KSUser userObject = loginDao.GetLoginDetails(ksUser);

            // check user if he is active or not
            if (userObject.Active)
            {
                LicenseDAO licenseDAO = new LicenseDAO(_logger);
                userObject.LicenseByUser = licenseDAO.GetLicenses();
                userObject.IsValidMasterLicense = KSLicenseValidator.IsValidLicense(userObject.MasterLicense);
                var entitlements = loginDao.GetEntitlementsOfUser(userObject.UserId, userObject.MasterLicense);
                userObject.Entitlements = userObject.GetEntitlements(entitlements);

                //added new content in additionalResponseParameters
                context.AdditionalResponseParameters.Add(_id, Convert.ToInt32(context.Identity.Claims.Where(c => c.Type == ClaimTypes.Sid).Select(c => c.Value).SingleOrDefault()));

                // calculate expired token time to pre-show session-expired alert message
                var refreshTokenTime = ConfigurationManager.AppSettings["refreshTokenTime"] != null ? ConfigurationManager.AppSettings["refreshTokenTime"] : _defaultExpiredTime;
                context.AdditionalResponseParameters.Add("expired_time", refreshTokenTime);

                // The user is added as an already-serialized JSON string, so the client receives
                // it as a string value inside the token response.
                var json = JsonConvert.SerializeObject(userObject, Formatting.Indented);
                context.AdditionalResponseParameters.Add(_userObject, json);
            }
            else
            {
                context.Response.OnSendingHeaders(state =>
                {
                    var response = (OwinResponse)state;
                    response.StatusCode = 403;
                    response.ReasonPhrase = _reasonPhrase;
                }, context.Response);
                // Ends the request here so no token body follows the 403 status.
                context.RequestCompleted();
            }

            return Task.FromResult<object>(null);
        }
    }
}
