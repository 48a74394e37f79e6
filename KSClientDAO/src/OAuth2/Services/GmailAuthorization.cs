/*
 * Runs the authorization-code flow against the Gmail endpoints. GetAuthorizationCode only builds
 * the consent URL, whose state carries the encrypted origin and license telemetry. GetAccessToken
 * exchanges the returned code for tokens and stores AccessToken and, when present, RefreshToken.
 * UpdateAccessToken, RevokeToken and GetUserProfile call fixed endpoints with values passed in and
 * return the raw body. Each HTTP call blocks on its result.
 */
using KSContracts;
using MitaVel;
using MitaVel.OAuth2;
using KSDAO;
using GarbeTec;
using GarbeTec.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Web;

namespace KSClientDAO.OAuth2.Services
{
    public class GmailAuthorization : OAuth2Base
    {
        string uri;
        protected readonly string _className = "GmailAuthorization";
        /// <summary>
        /// GetAccessToken reads this field rather than the base IsServiceRunning property, which
        /// this class leaves at false.
        /// </summary>
        bool isServiceRunning;
        string response;
        IKSLogger _logger;

        public string AuthCode { get; set; }
        public string CallBackURL { get; set; }
        public string AuthURL { get; set; }
        public string AccessTokenURL { get; set; }
        public string ClientSecret { get; set; }
        public string State { get; set; }

        /// <summary>
        /// Sets only the logger, so the URL and client properties stay null; only the methods that
        /// take their values as arguments are usable after it.
        /// </summary>
        public GmailAuthorization(IKSLogger logger)
        {
            _logger = logger;
        }

        public GmailAuthorization(string URI, string grantType, string callBackURL, string authURL, string accessTokenURL, string clientId, string clientSecret,
            string scope, string state, string clientAuthentication, bool isServiceRunning, IKSLogger logger)
        {
            this.uri = URI;
            this.GrantType = grantType;
            this.CallBackURL = callBackURL;
            this.AuthURL = authURL;
            this.AccessTokenURL = accessTokenURL;
            this.ClientID = clientId;
            this.ClientSecret = clientSecret;
            this.Scope = scope;
            this.State = state;
            this.response = string.Empty;
            this.ClientAuthentication = clientAuthentication;
            this.isServiceRunning = isServiceRunning;
            _logger = logger;
        }

        /// <summary>
        /// Posts the code with the client id, secret, scope, redirect URI and grant type to
        /// AccessTokenURL. The reply is wrapped the same way as in the base FindAccessToken, except
        /// that a failed status or an empty body becomes {"error_response": reason phrase} and is
        /// logged as an error.
        /// </summary>
        public override string GetAccessToken(string code)
        {
            string logMethod = "GetAccessToken";
            _logger.EntryMessage(_className, logMethod);

            var client = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Post, this.AccessTokenURL);
            request.Headers.Add("Access-Control-Allow-Origin", ConfigurationManager.AppSettings["Domains"]);
            var kvs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            kvs.Add(new System.Collections.Generic.KeyValuePair<string, string>("client_id", this.ClientID));
            kvs.Add(new System.Collections.Generic.KeyValuePair<string, string>("scope", this.Scope));
            kvs.Add(new System.Collections.Generic.KeyValuePair<string, string>("redirect_uri", this.CallBackURL));
            kvs.Add(new System.Collections.Generic.KeyValuePair<string, string>("grant_type", this.GrantType));
            kvs.Add(new System.Collections.Generic.KeyValuePair<string, string>("client_secret", this.ClientSecret));
            kvs.Add(new System.Collections.Generic.KeyValuePair<string, string>("code", code));
            request.Content = new FormUrlEncodedContent(kvs);
            var httpResponse = client.SendAsync(request);
            var content = httpResponse.Result.Content.ReadAsStringAsync();
            string respContent = content.Result;
            JObject obj;

            // The empty check comes first, so Substring(0, 1) below never runs on an empty string.
            if (string.IsNullOrEmpty(respContent) || !httpResponse.Result.IsSuccessStatusCode)
            {
                obj = new JObject(new JProperty("error_response", httpResponse.Result.ReasonPhrase));
                _logger.Error(_className, logMethod, httpResponse.Result.ReasonPhrase ?? "");
            }
            else if (respContent.Substring(0, 1) == "{")
                obj = JObject.Parse(respContent);
            else if (respContent.Substring(0, 1) == "[")
                obj = new JObject(new JProperty("elements", JArray.Parse(respContent)));
            else
                obj = new JObject(new JProperty("html_response", respContent));

            response = obj.ToString();
            _logger.Debug(_className, logMethod, $"Token response received, length {response?.Length ?? 0}");
            System.Collections.Generic.List<KSEntity> tokens = GetAllPathsOfResponse(response);

            if (tokens.Find(x => x.Text == $"access_token") != null)
            {
                var access_token = ParseWebApiResponse(response, "access_token", true);
                // With forUI, ParseWebApiResponse returns a line of the form "access_token: value"
                // followed by CRLF, and element [1] of the split on ':' is what AccessToken keeps.
                AccessToken = access_token.ToString().Split(':')[1];

                // RefreshToken is left unchanged when the reply has no refresh_token key.
                if (tokens.Find(x => x.Text == $"refresh_token") != null)
                {
                    var refresh_token = ParseWebApiResponse(response, "refresh_token", true);
                    RefreshToken = refresh_token.ToString().Split(':')[1];
                }

                if (isServiceRunning)
                    response = AccessToken;
                else
                    response = obj.ToString();
            }

            return response;
        }

        /// <summary>
        /// Only builds and logs the consent URL; no request is sent.
        /// </summary>
        public override string GetAuthorizationCode(string state = null)
        {
            string logMethod = "GetAuthorizationCode";
            _logger.EntryMessage(_className, logMethod);

            var client = new RestClient(AuthURL);
            var request = new RestRequest(Method.GET);
            request.Parameters.Clear();
            request.AddHeader("Access-Control-Allow-Origin", ConfigurationManager.AppSettings["Domains"]);

            request.AddQueryParameter("response_type", "code");
            request.AddQueryParameter("client_id", this.ClientID);
            request.AddQueryParameter("redirect_uri", this.CallBackURL);
            request.AddQueryParameter("scope", this.Scope);
            request.AddQueryParameter("state", GetState());

            // access_type=offline asks for a refresh token, and prompt=consent shows the consent
            // screen each time, so a refresh token is issued again on every grant for
            // GetAccessToken to store.
            request.AddQueryParameter("access_type", "offline");
            request.AddQueryParameter("include_granted_scopes", "true");
            request.AddQueryParameter("prompt", "consent");

            var url = client.BuildUri(request);

            string urlOauth = url.ToString();
            _logger.Info(_className, logMethod, $"Authorization Code Request: {urlOauth}");
            return urlOauth;
        }

        /// <summary>
        /// The state value is the JSON of the State origin plus telemetry, encrypted by
        /// KSCrypt.EncryptOAuthValue and then URL-encoded.
        /// </summary>
        private string GetState()
        {
            return HttpUtility.UrlEncode(KSCrypt.EncryptOAuthValue(JsonConvert.SerializeObject(
                new StateData { Origin = this.State, ClientTelemetryData = ObtainTelemetryInformation() })));
        }

        /// <summary>
        /// Loads the licenses into a new KSUser and reads each figure from its MasterLicense after
        /// LicenseByUser is filled; the version comes from the OEM configuration key Version. Any
        /// failure here propagates out of GetAuthorizationCode.
        /// </summary>
        private ClientTelemetryData ObtainTelemetryInformation()
        {
            ClientTelemetryData clientTelemetryData = new ClientTelemetryData();

            KSUser user = new KSUser();
            LicenseDAO licenseDAO = new LicenseDAO(_logger);
            user.LicenseByUser = licenseDAO.GetLicenses();

            UtilityDAO dao = new UtilityDAO(_logger);
            clientTelemetryData.Version = dao.GetOEMConfiguration("Version");
            clientTelemetryData.NumberOfConnections = user.MasterLicense.NumConnections;
            clientTelemetryData.NumberOfUsers = user.MasterLicense.MaxUsers;
            clientTelemetryData.LicenseOwner = user.MasterLicense.Owner;
            clientTelemetryData.ExpirationDate = user.MasterLicense.ExpirationDate;
            clientTelemetryData.Server = user.MasterLicense.Server;
            clientTelemetryData.Type = user.MasterLicense.LicenseType;
            return clientTelemetryData;
        }

        /// <summary>
        /// Sends the token as a Bearer header and returns the raw body without checking the status.
        /// </summary>
        public string GetUserProfile(string access_token)
        {
            var client = new RestClient("https://www.googleapis.com/oauth2/v1/userinfo?access_token=");
            var request = new RestRequest(Method.GET);
            request.AddHeader("Access-Control-Allow-Origin", ConfigurationManager.AppSettings["Domains"]);
            request.AddHeader("Authorization", "Bearer " + access_token);
            IRestResponse resp = client.Execute(request);
            return resp.Content;
        }

        /// <summary>
        /// Runs the refresh-token grant against the fixed token endpoint using the arguments rather
        /// than the instance properties. The raw body is returned, and AccessToken and RefreshToken
        /// are not updated.
        /// </summary>
        public string UpdateAccessToken(string refresh_token, string clientSecret, string clientID)
        {
            string logMethod = "GetAccessToken";
            _logger.EntryMessage(_className, logMethod);

            var client = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Post, "https://oauth2.googleapis.com/token");
            request.Headers.Add("Access-Control-Allow-Origin", ConfigurationManager.AppSettings["Domains"]);
            var kvs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            kvs.Add(new System.Collections.Generic.KeyValuePair<string, string>("client_id", clientID));
            kvs.Add(new System.Collections.Generic.KeyValuePair<string, string>("client_secret", clientSecret));
            kvs.Add(new System.Collections.Generic.KeyValuePair<string, string>("refresh_token", refresh_token));
            kvs.Add(new System.Collections.Generic.KeyValuePair<string, string>("grant_type", "refresh_token"));
            request.Content = new FormUrlEncodedContent(kvs);
            var response = client.SendAsync(request);
            var content = response.Result.Content.ReadAsStringAsync();
            string respContent = content.Result;
            return respContent;
        }

        /// <summary>
        /// Posts the token to the revoke endpoint and returns the raw body; no status is checked
        /// and no stored token is cleared.
        /// </summary>
        public string RevokeToken(string refresh_token)
        {
            var client = new RestClient("https://oauth2.googleapis.com/revoke");
            var request = new RestRequest(Method.POST);
            request.AddParameter("token", refresh_token);
            IRestResponse resp = client.Execute(request);
            return resp.Content;
        }
    }
}
