/*
 * Implements the OAuth2 resource-owner password grant: the constructor stores the endpoint, client
 * and user credentials, and GetAccessToken posts them in one form-encoded request to
 * AccessTokenURL. The reply then goes to the base FindAccessToken. This grant has no
 * authorization-code step, so GetAuthorizationCode is not supported.
 */
using System;
using System.Text;
using KSContracts;
using GarbeTec.Exceptions;
using RestSharp;

namespace KSClientDAO.OAuth2
{
    public class PasswordCredentials : OAuth2Base
    {
        protected readonly string _className;
        private string response;
        private string uri;
        private ParameterType _parameterType;
        private IKSLogger _logger;

        /// <summary>
        /// URI is used only as the identifier placed in a thrown InvalidWebAPIResponseException;
        /// the request itself goes to accessTokenURL. isServiceRunning sets the base
        /// IsServiceRunning, which controls both the throwing of errors and what FindAccessToken
        /// returns.
        /// </summary>
        public PasswordCredentials(string URI, string grantType, string accessTokenURL, string clientId, string clientSecret, string username, string password, string scope, string clientAuthentication, bool isServiceRunning, IKSLogger logger)
        {
            response = string.Empty;
            GrantType = grantType;
            AccessTokenURL = accessTokenURL;
            ClientID = clientId;
            ClientSecret = clientSecret;
            UserName = username;
            Password = password;
            Scope = scope;
            ClientAuthentication = clientAuthentication;
            uri = URI;
            IsServiceRunning = isServiceRunning;
            _logger = logger;
        }

        public string AccessTokenURL { get; set; }
        public string ClientSecret { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public override string GetAuthorizationCode(string state = null)
        {
            throw new NotSupportedException();
        }

        public override string GetAccessToken(string code)
        {
            var client = new RestClient(AccessTokenURL);
            var request = new RestRequest();
            request.Method = Method.POST;
            string postData = string.Empty;
            //Add required HTTP headers
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");

            // Only the exact value "header" sends the client credentials as HTTP Basic, the base64
            // of "ClientID:ClientSecret". Any other value, null included, puts client_id and
            // client_secret in the body. A null UserName or Password is sent as an empty field.
            if (ClientAuthentication == "header")
            {
                string basicCredentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ClientID}:{ClientSecret}"));
                request.AddHeader("Authorization", "Basic " + basicCredentials);
                postData = $"grant_type={GrantType}&username={Uri.EscapeDataString(UserName ?? "")}&password={Uri.EscapeDataString(Password ?? "")}";
            }
            else
                postData = $"client_id={ClientID}&client_secret={ClientSecret}&grant_type={GrantType}&username={Uri.EscapeDataString(UserName ?? "")}&password={Uri.EscapeDataString(Password ?? "")}";

            if (!string.IsNullOrEmpty(Scope))
                postData = $"{postData}&scope={Scope}";

            //Add request data
            request.AddParameter("application/x-www-form-urlencoded", postData, ParameterType.RequestBody);

            //Make request
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;

            // The SecurityProtocol set just above is process-wide and applies to every later
            // connection in the process, not only this request.
            IRestResponse resp = client.Execute(request);

            // Replies that are not OK throw only when running as a service, with the most specific
            // message available: the transport exception, then the error message, then the status
            // description. Otherwise any status, failures included, goes to FindAccessToken, so
            // the caller receives the error body as formatted JSON.
            if (IsServiceRunning && resp.StatusCode != System.Net.HttpStatusCode.OK)
            {
                if (resp.ErrorException != null)
                    throw new InvalidWebAPIResponseException(uri, resp.ErrorMessage, resp.ErrorException);
                else
                    if (resp.ErrorMessage != null)
                    throw new InvalidWebAPIResponseException(uri, resp.ErrorMessage);
                else
                    throw new InvalidWebAPIResponseException(uri, resp.StatusDescription);
            }
            else
                return FindAccessToken(resp.Content, resp.ErrorMessage);
        }
    }
}
