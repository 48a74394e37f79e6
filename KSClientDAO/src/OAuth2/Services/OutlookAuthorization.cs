/*
 * Runs an OAuth2 authorization-code flow with PKCE against configurable endpoints.
 * GetAuthorizationCode builds the sign-in URL, GetAccessToken exchanges the returned code for
 * tokens, UpdateAccessToken redeems a refresh token, and GetUserProfile calls the profile endpoint
 * with a bearer token. Both the sign-in URL and the token request carry a state value built from
 * license and configuration telemetry, serialized to JSON and encrypted. The same PKCEChallenges
 * instance must be set before the first two calls, so that the verifier sent with the code matches
 * the challenge in the URL. Token results are kept in the private response field and in the
 * inherited AccessToken and RefreshToken properties.
 */
using KSContracts;
using KSDAO;
using MitaVel;
using MitaVel.OAuth2;
using GarbeTec;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web;

namespace KSClientDAO.OAuth2.Services
{
    public class OutlookAuthorization : OAuth2Base 
	{
        public string AuthCode { get; set; }
        public string CallBackURL { get; set; }
        public string AuthURL { get; set; }
        public string AccessTokenURL { get; set; }
        public string ClientSecret { get; set; }
        public string State { get; set; }
        public string ProfileURL { get; set; }

        /// <summary>
        /// Supplies the challenge and method for the sign-in URL and the verifier for the code
        /// exchange; nothing here creates it, so it must be assigned before either call.
        /// </summary>
        public PKCEChallenges PKCEChallenges { get; set; }

        private string uri;
        protected readonly string _className;

        /// <summary>
        /// When true, GetAccessToken returns only the access token text instead of the whole JSON
        /// response.
        /// </summary>
        private bool isServiceRunning;

        /// <summary>
        /// Holds the last token response. GetAccessToken returns it unchanged when the token
        /// endpoint does not answer 200, so it is the empty string after the full constructor and
        /// null after the logger-only one.
        /// </summary>
        private string response;

        private IKSLogger _logger;

        /// <summary>
        /// Sets only the logger, so endpoints and client credentials must be assigned through
        /// properties before tokens are requested; isServiceRunning stays false.
        /// </summary>
        public OutlookAuthorization(IKSLogger logger)
        {
            _className = "OutlookAuthorization";
            _logger = logger;
        }

        public OutlookAuthorization(string URI, string grantType, string callBackURL, string authURL, string accessTokenURL, string clientId, string clientSecret, string scope, string state, string clientAuthentication, string profileURL, bool isServiceRunning, IKSLogger logger)
		{
            _className = "OutlookAuthorization";
            uri = URI;
            GrantType = grantType;
            CallBackURL = callBackURL;
            AuthURL = authURL;
            AccessTokenURL = accessTokenURL;
            ClientID = clientId;
            ClientSecret = clientSecret;
            Scope = scope;
            State = state;
            response = string.Empty;
            ClientAuthentication = clientAuthentication;
            ProfileURL = profileURL;
            this.isServiceRunning = isServiceRunning;
            _logger = logger;
        }
        
        /// <summary>
        /// Posts the code, the client credentials and the PKCE verifier as a form body to
        /// AccessTokenURL, blocking until the reply arrives.
        /// </summary>
        public override string GetAccessToken(string code)
		{
            var callerName = "GetAccessToken";
            _logger.EntryMessage(_className, callerName);
            var httpClient = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Post, AccessTokenURL);
            var keyValues = new List<KeyValuePair<string, string>>();

            // Sets the process-wide ServicePointManager protocol to TLS 1.2 before the request is
            // sent.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            keyValues.Add(new KeyValuePair<string, string>("client_id", ClientID));
            keyValues.Add(new KeyValuePair<string, string>("scope", Scope));
            keyValues.Add(new KeyValuePair<string, string>("redirect_uri", CallBackURL));
            keyValues.Add(new KeyValuePair<string, string>("grant_type", GrantType));
            // Builds a fresh encrypted state, so every token request reloads licenses and
            // configuration.
            keyValues.Add(new KeyValuePair<string, string>("state", GetState()));
            keyValues.Add(new KeyValuePair<string, string>("client_secret", ClientSecret));
            keyValues.Add(new KeyValuePair<string, string>("code", code));
            keyValues.Add(new KeyValuePair<string, string>("code_verifier", PKCEChallenges.CodeVerifier));
            request.Content = new FormUrlEncodedContent(keyValues);
            // This local response shadows the field, which is written as this.response below.
            var response = httpClient.SendAsync(request).Result;
            var responseString = response.Content.ReadAsStringAsync().Result;
            dynamic responseObject;
            // Normalizes the body into a JObject. A failure or empty body becomes error_response
            // with the reason phrase, a JSON object is parsed as is, a JSON array is wrapped under
            // elements, and any other text is kept under html_response.
            if (string.IsNullOrEmpty(responseString) || !response.IsSuccessStatusCode)
            {
                responseObject = new JObject(new JProperty("error_response", response.ReasonPhrase));
                _logger.Error(_className, callerName, response.ReasonPhrase ?? "");
            }
            else if (responseString.Substring(0, 1) == "{")
                responseObject = JObject.Parse(responseString);
            else if (responseString.Substring(0, 1) == "[")
                responseObject = new JObject(new JProperty("elements", JArray.Parse(responseString)));
            else
                responseObject = new JObject(new JProperty("html_response", responseString));

            // Only an exact 200 stores a result; any other status leaves this.response as it was.
            if (response.StatusCode == HttpStatusCode.OK)
			{
                var expirationDate = DateTime.UtcNow;
                // Turns the relative lifetime into an absolute UTC time: expires_in 3600 received
                // at 12:00 UTC becomes the text of 13:00 UTC, formatted with the current culture.
                // The code expects a 200 body to contain a numeric expires_in.
                expirationDate = expirationDate.AddSeconds((double)responseObject.Property("expires_in").Value);
                responseObject.Property("expires_in").Value = expirationDate.ToString();
                this.response = responseObject.ToString();
                _logger.Debug(_className, callerName, "Access token response received");
                // Collects the paths in the JSON, so each token is parsed only when it is present.
                List<KSEntity> lstPathsOfResponse = GetAllPathsOfResponse(this.response);

                if (lstPathsOfResponse.Find(x => x.Text == "access_token") != null)
				{
                    var accessToken = ParseWebApiResponse(this.response, "access_token", true);
                    // Keeps the text between the first and second colon of the parsed value as the
                    // token.
                    this.AccessToken= accessToken.ToString().Split(':')[1];
                    if (lstPathsOfResponse.Find(x => x.Text == "refresh_token") != null)
                    {
                        var refreshToken = ParseWebApiResponse(this.response, "refresh_token", true);
                        this.RefreshToken = refreshToken.ToString().Split(':')[1];
                    }
                    // When access_token is absent, the stored value stays the full JSON with the
                    // converted expiry.
                    if (isServiceRunning)
                        this.response = this.AccessToken;
                    else
                        this.response = responseObject.ToString();
                }
            }
            return this.response;
        }

        /// <summary>
        /// Builds, logs and returns the sign-in URL without sending it; visiting it yields the code
        /// that is later passed to GetAccessToken. A non-empty state argument is used as given;
        /// otherwise a new encrypted state is built.
        /// </summary>
        public override string GetAuthorizationCode( string state = null)
        {
            var callerName = "GetAuthorizationCode";
            _logger.EntryMessage(_className, callerName);
            var client = new RestClient(AuthURL);
            var restRequest = new RestRequest(Method.GET);
            restRequest.Parameters.Clear();
            restRequest.AddQueryParameter("response_type", "code");
            restRequest.AddQueryParameter("client_id", ClientID);
            restRequest.AddQueryParameter("redirect_uri", CallBackURL);
            restRequest.AddQueryParameter("scope", Scope);
            restRequest.AddQueryParameter("state", String.IsNullOrEmpty(state) ? GetState() : state);
            // prompt=login asks the user to sign in again even when a session already exists.
            restRequest.AddQueryParameter("prompt", "login");
            restRequest.AddQueryParameter("code_challenge", PKCEChallenges.CodeChallenge);
            restRequest.AddQueryParameter("code_challenge_method", PKCEChallenges.CodeChallengeMethod);
            var uri = client.BuildUri(restRequest).ToString();

            _logger.Info(_className, callerName, "Authorization Code Request: " + uri);

            return uri;
        }

        /// <summary>
        /// Calls ProfileURL with the token as a bearer header and returns the raw body, whatever
        /// the status.
        /// </summary>
        public string GetUserProfile(string access_token)
		{
            var client = new RestClient(ProfileURL);
            var restRequest = new RestRequest(Method.GET);
            restRequest.AddHeader("Authorization", "Bearer " + access_token);
            var response = client.Execute(restRequest);
            return response.Content;
        }

        /// <summary>
        /// Redeems a refresh token and returns the raw response body. Unlike GetAccessToken, it
        /// does not check the status, convert expires_in, or update AccessToken or RefreshToken.
        /// </summary>
        public string UpdateAccessToken(string refresh_token)
		{
            var callerName = "GetAccessToken";
            _logger.EntryMessage(_className, callerName);
            var httpClient = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Post, AccessTokenURL);
            var keyValues = new List<KeyValuePair<string, string>>();
            keyValues.Add(new KeyValuePair<string, string>("client_id", ClientID));
            keyValues.Add(new KeyValuePair<string, string>("client_secret", ClientSecret));
            keyValues.Add(new KeyValuePair<string, string>("refresh_token", refresh_token));
            keyValues.Add(new KeyValuePair<string, string>("grant_type", "refresh_token"));
            request.Content = new FormUrlEncodedContent(keyValues);
            var response = httpClient.SendAsync(request).Result;
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Returns the same state contents that GetState sends, as an unencrypted object.
        /// </summary>
        public StateData UserInformation()
        {
            var state = new StateData()
            {
                Origin = this.State,
                ClientTelemetryData = ObtainTelemetryInformation()
            };

            return state;
        }

        private string GetState()
        {
            var state = new StateData()
            {
                Origin = this.State,
                ClientTelemetryData = ObtainTelemetryInformation()
            };

            // State goes through JSON, then encryption, then URL encoding, so a reader must undo
            // these steps in reverse order.
            string stateJson = JsonConvert.SerializeObject(state);
            return HttpUtility.UrlEncode(KSCrypt.EncryptOAuthValue(stateJson));
        }

        /// <summary>
        /// Gathers telemetry from a freshly loaded license set and the OEM Version setting. It
        /// reads the master license fields of a new user whose LicenseByUser was just assigned.
        /// </summary>
        private ClientTelemetryData ObtainTelemetryInformation()
        {
            var clientTelemetryInformation = new ClientTelemetryData();
            var user = new KSUser();
            var licenseInformation = new LicenseDAO(_logger);
            user.LicenseByUser = licenseInformation.GetLicenses();
            var utilityObj = new UtilityDAO(_logger);
            clientTelemetryInformation.Version = utilityObj.GetOEMConfiguration("Version");
            clientTelemetryInformation.NumberOfConnections = user.MasterLicense.NumConnections;
            clientTelemetryInformation.NumberOfUsers = user.MasterLicense.MaxUsers;
            clientTelemetryInformation.LicenseOwner = user.MasterLicense.Owner;
            clientTelemetryInformation.ExpirationDate = user.MasterLicense.ExpirationDate;
            clientTelemetryInformation.Server = user.MasterLicense.Server;
            clientTelemetryInformation.Type = user.MasterLicense.LicenseType;
            clientTelemetryInformation.LicenseCode = user.MasterLicense.Code;
            return clientTelemetryInformation;
        }
	}
}
