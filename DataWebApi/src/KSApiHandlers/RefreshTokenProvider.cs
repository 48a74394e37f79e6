/*
 * Issues and redeems refresh tokens as random GUID keys into an in-memory, process-wide dictionary
 * of tickets, and records login sessions through LoginDAO. On a refresh request ReceiveAsync runs
 * first: it stores the presented token in the OWIN environment and removes its ticket, so each
 * token can be redeemed once. CreateAsync then stores a new ticket under a new GUID with the
 * configured lifetime and loads the user with licenses and entitlements. It moves an existing
 * login-status record from the previous token to the new one; otherwise it clears the user's
 * records and saves one with browser, OS and IP details.
 */
using KSContracts;
using KSDAO;
using MitaVel;
using KSLicenseUtility;
using KSLogger;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using UAParser;

namespace DataWebApi.KSApiHandlers
{
    public class RefreshTokenProvider : IAuthenticationTokenProvider
    {
        private static KSLogger.KSLogger _logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
        LoginDAO dao = new LoginDAO(_logger);
        /// <summary>
        /// Static, so tickets are shared by all instances and exist only in this process's memory.
        /// </summary>
        private static ConcurrentDictionary<string, AuthenticationTicket> _refreshTokens = new ConcurrentDictionary<string, AuthenticationTicket>();
        private const string _previousRefreshTokenKey = "ks.previousRefreshToken"; // kept per request in its OWIN environment
        private const string _defaultExpiredTime = "120"; // will be fallbacked here if settings doesn't exist.
        /// <summary>
        /// Added to the lifetime in minutes; 0.16 minutes is about 9.6 seconds.
        /// </summary>
        private const double _inactiveTimeToWaitUI = 0.16; // will wait 10s on client UI before navigating to login page.


        public async Task CreateAsync(AuthenticationTokenCreateContext context)
        {
            var refreshTokenId = Guid.NewGuid().ToString();

            var refreshTokenTime = ConfigurationManager.AppSettings["refreshTokenTime"] != null ? ConfigurationManager.AppSettings["refreshTokenTime"] : _defaultExpiredTime;
            // For example, a setting of "30" gives 30.16 minutes, and a missing setting gives
            // 120.16.
            var refreshTokenLifeTime = Convert.ToDouble(refreshTokenTime) + _inactiveTimeToWaitUI;

            // Copies the original ticket's property dictionary so custom properties carry over,
            // while the expiry is replaced with the new lifetime.
            var refreshTokenProperties = new AuthenticationProperties(context.Ticket.Properties.Dictionary)
            {
                IssuedUtc = context.Ticket.Properties.IssuedUtc,
                ExpiresUtc = (DateTimeOffset)DateTime.UtcNow.AddMinutes(refreshTokenLifeTime)
            };

            var refreshTokenTicket = new AuthenticationTicket(context.Ticket.Identity, refreshTokenProperties);

            _refreshTokens.TryAdd(refreshTokenId, refreshTokenTicket);
            // The GUID itself is the refresh token handed to the client; the ticket never leaves
            // the server.
            context.SetToken(refreshTokenId);

            KSUser ksUser = new KSUser();
            ksUser.UserName = context.Ticket.Identity.Claims.Where(c => c.Type == ClaimTypes.Name).Select(c => c.Value).SingleOrDefault();
            // A missing Sid claim becomes Id 0 through Convert.ToInt32(null).
            ksUser.Id = Convert.ToInt32(context.Ticket.Identity.Claims.Where(c => c.Type == ClaimTypes.Sid).Select(c => c.Value).SingleOrDefault());


            // get more required user information
            KSUser userObject = dao.GetLoginDetails(ksUser);
            LicenseDAO licenseDAO = new LicenseDAO(_logger);
            userObject.LicenseByUser = licenseDAO.GetLicenses();
            userObject.IsValidMasterLicense = KSLicenseValidator.IsValidLicense(userObject.MasterLicense);
            var entitlements = dao.GetEntitlementsOfUser(userObject.UserId, userObject.MasterLicense);
            userObject.Entitlements = userObject.GetEntitlements(entitlements);

            //update or save login_status table to store valid time
            var previousRefreshToken = context.OwinContext.Environment.TryGetValue(_previousRefreshTokenKey, out object previous) ? (string)previous : string.Empty;
            if (dao.FindLoginStatus(previousRefreshToken))
            {
                // Moves the existing session record from the old token to the new one, so a
                // refresh continues the same login instead of creating another.
                dao.UpdateLoginStatus(previousRefreshToken, refreshTokenId);
            }
            else
            {
                SaveLoginInformation(userObject, context, previousRefreshToken);               
            }
        }

        public void Create(AuthenticationTokenCreateContext context)
        {          
            throw new NotSupportedException();
        }

        public void Receive(AuthenticationTokenReceiveContext context)
        {
            throw new NotSupportedException();
        }

        public async Task ReceiveAsync(AuthenticationTokenReceiveContext context)
        {
            // Saved before the lookup, so CreateAsync later in the same request can find the old
            // token even if no ticket matches.
            context.OwinContext.Environment[_previousRefreshTokenKey] = context.Token; //save current refreshtoken before getting new refresh and token

            AuthenticationTicket ticket;
            // TryRemove makes each token single-use; for an unknown or reused token no ticket is
            // set and the refresh is refused.
            if (_refreshTokens.TryRemove(context.Token, out ticket))
            {
                context.SetTicket(ticket);
            }
        }


        /// <summary>
        /// Parses the current HTTP request's User-Agent header and writes "family major.minor" for
        /// the browser and "family major minor" for the OS into the ref arguments.
        /// </summary>
        private void GetUserAgentInformation(ref string browser, ref string opeSystem)
        {
            try
            {
                string userAgent = HttpContext.Current.Request.UserAgent;
                var uaParser = Parser.GetDefault();
                ClientInfo c = uaParser.Parse(userAgent);
                browser = $"{c.UserAgent.Family} {c.UserAgent.Major}.{c.UserAgent.Minor}";
                opeSystem = $"{c.OS.Family} {c.OS.Major} {c.OS.Minor}";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void SaveLoginInformation(KSUser userObject, AuthenticationTokenCreateContext context, string previousToken)
        {
            string userAgent = string.Empty, opeSystem = string.Empty;

            GetUserAgentInformation(ref userAgent, ref opeSystem);

            string remoteIPAdress = context.OwinContext.Request.RemoteIpAddress;

            CurrentLoginEntity currentLogin = new CurrentLoginEntity();
            currentLogin.Id = userObject.Id;
            currentLogin.UserName = userObject.UserName;
            // The remote IP address is stored in the ComputerDescription field.
            currentLogin.ComputerDescription = remoteIPAdress;
            currentLogin.UserNameDescription = userObject.UserNameDescription;
            currentLogin.CreateDate = DateTime.Now;  //saving login time
            // Platform receives the OS string and OsVersion the browser string, as filled in by
            // GetUserAgentInformation.
            currentLogin.Platform = opeSystem;
            currentLogin.OsVersion = userAgent;
            currentLogin.Program = string.Empty;
            // context.Token is the new refresh-token GUID set by CreateAsync before this call.
            currentLogin.AuthenticationToken = context.Token;

            // Cleanup existing login_status records of the user before adding new
            new UtilityDAO(_logger).cleanUpLoginStatus(currentLogin.UserName);

            // save new user info
            dao.SaveLoginStatus(currentLogin, previousToken);
        }


    }
}
