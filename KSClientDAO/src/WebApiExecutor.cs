using GarbeTec;
using GarbeTec.Exceptions;
using KSClientDAO.OAuth2;
using KSContracts;
using MitaVel;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace KSClientDAO
{
    /// <summary>
    /// Calls the web API a WebAPIDefinition describes and hands back its response as a JSON
    /// object text (OAuth2Base's wrapping: an array comes under "elements", other text under
    /// "html_response", an empty reply as "error_response"), so response paths can always be
    /// read from it. It also obtains and refreshes OAuth 2.0 tokens for a definition.
    ///
    /// Parameters go where their type says: "Request Body" is the body, "Header" a header,
    /// "URL Segment" fills {name} in the resource, "Cookie" a cookie, "Form" a form field, and
    /// any other type a query-string parameter.
    ///
    /// Authorization entries are read by name: access_token, token_type, refresh_token,
    /// expires_in, grant_type, access_token_url, auth_url, callback_url, client_id,
    /// client_secret, client_authentication ("header" sends the client credentials as HTTP
    /// Basic), scope, state, authorization_code, username and password (both AES-encrypted, as
    /// WebAPIDAO hands them out); OAuth 1.0 uses consumer_key, consumer_secret, access_token and
    /// token_secret.
    /// </summary>
    public class WebApiExecutor : OAuth2Base
    {
        public const string REQUEST_BODY = "Request Body";

        private const string ACCESS_TOKEN = "access_token";
        private const string REFRESH_TOKEN = "refresh_token";
        private const string EXPIRES_IN = "expires_in";

        private readonly string _className;
        private readonly IKSLogger _logger;

        /// <summary>The authorization entries of the definition being worked on.</summary>
        private List<WebAPIAuthorization> _authorizations = new List<WebAPIAuthorization>();

        public WebApiExecutor(IKSLogger logger)
        {
            _className = "WebApiExecutor";
            _logger = logger;
        }

        /// <summary>
        /// Sends the request and returns the wrapped response. With isServiceRunning a transport
        /// failure, or a reply outside 2xx unless the definition ignores response codes, throws
        /// InvalidWebAPIResponseException; otherwise (the designer's test call, forUI) the reply
        /// or the error text is returned for display.
        /// </summary>
        public string ExecuteWebApi(WebAPIDefinition webApi, bool isServiceRunning, bool forUI)
        {
            const string methodName = "ExecuteWebApi";
            _logger.EntryMessage(_className, methodName);
            try
            {
                RestClient client = BuildClient(webApi);
                IRestRequest request = BuildRequest(webApi);
                _logger.Info(_className, methodName, "Calling " + request.Method + " " + client.BuildUri(request));

                ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                IRestResponse response = client.Execute(request);

                bool failed = response.ResponseStatus != ResponseStatus.Completed
                              || (!response.IsSuccessful && !webApi.IgnoreResponseCode);
                if (failed)
                {
                    string message = response.ErrorMessage
                                     ?? ((int)response.StatusCode + " " + response.StatusDescription);
                    _logger.Error(_className, methodName, "Web API call failed: " + message);
                    if (isServiceRunning)
                    {
                        if (response.ErrorException != null)
                            throw new InvalidWebAPIResponseException(webApi.URI, message, response.ErrorException);
                        throw new InvalidWebAPIResponseException(webApi.URI, message + " " + response.Content);
                    }
                }

                // The whole reply is wanted here, not the bare token FindAccessToken gives a
                // running service.
                IsServiceRunning = false;
                return FindAccessToken(response.Content == null ? null : response.Content.Trim(),
                                       response.ErrorMessage ?? response.StatusDescription);
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// A reply naming an invalid authentication token means the OAuth 2.0 access token has
        /// expired and should be refreshed.
        /// </summary>
        public bool WebApiTokenExpired(string response)
        {
            return !string.IsNullOrEmpty(response) && response.Contains(Constants.INVALID_AUTHENTICATION_TOKEN);
        }

        /// <summary>
        /// Trades the definition's refresh_token for a new access token and writes access_token,
        /// expires_in (seconds, as the token endpoint sends it) and any new refresh_token back into
        /// its authorizations; the caller saves the definition. A failed refresh throws.
        /// </summary>
        public void RefreshWebApiToken(WebAPIDefinition webApi)
        {
            const string methodName = "RefreshWebApiToken";
            _logger.EntryMessage(_className, methodName);
            try
            {
                LoadAuthorizations(webApi);
                string refreshToken = Authorization(REFRESH_TOKEN);
                if (string.IsNullOrEmpty(refreshToken))
                {
                    throw new InvalidOperationException("The web API '" + webApi.Description + "' has no refresh token.");
                }

                var form = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("grant_type", REFRESH_TOKEN),
                    new KeyValuePair<string, string>(REFRESH_TOKEN, refreshToken)
                };
                string tokenUrl = Authorization("access_token_url");
                IRestResponse response = new RestClient(tokenUrl).Execute(BuildTokenRequest(form));
                JObject reply = ParseTokenReply(response, tokenUrl);

                SetAuthorization(webApi, ACCESS_TOKEN, (string)reply[ACCESS_TOKEN]);
                if (reply[EXPIRES_IN] != null)
                    SetAuthorization(webApi, EXPIRES_IN, (string)reply[EXPIRES_IN]);
                if (reply[REFRESH_TOKEN] != null)
                    SetAuthorization(webApi, REFRESH_TOKEN, (string)reply[REFRESH_TOKEN]);
                _logger.Info(_className, methodName, "Access token refreshed for web API " + webApi.Id);
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Runs the definition's OAuth 2.0 grant. The password grant goes through
        /// PasswordCredentials; the authorization-code grant returns the sign-in address until an
        /// authorization_code is present, then trades it; other grants (client_credentials) ask
        /// the token endpoint directly. The reply is the wrapped token response (a running service
        /// gets the bare access token).
        /// </summary>
        public string OAuth2WebApi(WebAPIDefinition webApi, bool isServiceRunning, bool forUI)
        {
            const string methodName = "OAuth2WebApi";
            _logger.EntryMessage(_className, methodName);
            try
            {
                LoadAuthorizations(webApi);
                IsServiceRunning = isServiceRunning;
                WebAPI_ID = webApi.Id;
                Description = webApi.Description;

                if (string.Equals(GrantType, "password", StringComparison.OrdinalIgnoreCase))
                {
                    var password = new PasswordCredentials(webApi.URI, GrantType, Authorization("access_token_url"), ClientID,
                        Authorization("client_secret"), AESCryption.DecryptStringAES(Authorization("username")),
                        AESCryption.DecryptStringAES(Authorization("password")), Scope, ClientAuthentication, isServiceRunning, _logger);
                    string reply = password.GetAccessToken(null);
                    AccessToken = password.AccessToken;
                    return reply;
                }

                if (string.Equals(GrantType, "authorization_code", StringComparison.OrdinalIgnoreCase))
                {
                    string code = Authorization("authorization_code");
                    return string.IsNullOrEmpty(code) ? GetAuthorizationCode(Authorization("state")) : GetAccessToken(code);
                }

                return GetAccessToken(null);
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>The sign-in address the user opens to grant access (authorization-code grant).</summary>
        public override string GetAuthorizationCode(string state = null)
        {
            var request = new RestRequest(Method.GET);
            request.AddQueryParameter("response_type", "code");
            request.AddQueryParameter("client_id", ClientID);
            request.AddQueryParameter("redirect_uri", Authorization("callback_url"));
            if (!string.IsNullOrEmpty(Scope))
                request.AddQueryParameter("scope", Scope);
            if (!string.IsNullOrEmpty(state))
                request.AddQueryParameter("state", state);
            return new RestClient(Authorization("auth_url")).BuildUri(request).ToString();
        }

        /// <summary>
        /// Asks the token endpoint for an access token with the definition's grant type; a code,
        /// when given, is sent with the callback address.
        /// </summary>
        public override string GetAccessToken(string code)
        {
            var form = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("grant_type", GrantType) };
            if (!string.IsNullOrEmpty(code))
            {
                form.Add(new KeyValuePair<string, string>("code", code));
                form.Add(new KeyValuePair<string, string>("redirect_uri", Authorization("callback_url")));
            }

            string tokenUrl = Authorization("access_token_url");
            IRestResponse response = new RestClient(tokenUrl).Execute(BuildTokenRequest(form));
            if (IsServiceRunning && response.StatusCode != HttpStatusCode.OK)
            {
                if (response.ErrorException != null)
                    throw new InvalidWebAPIResponseException(tokenUrl, response.ErrorMessage, response.ErrorException);
                throw new InvalidWebAPIResponseException(tokenUrl, response.ErrorMessage ?? response.StatusDescription);
            }

            string reply = FindAccessToken(response.Content, response.ErrorMessage ?? response.StatusDescription);
            RefreshToken = ReadTokenField(response.Content, REFRESH_TOKEN) ?? RefreshToken;
            return reply;
        }

        /// <summary>The column list for a response path (see OAuth2Base.ParseWebApiResponse).</summary>
        public object ParseWebApiResponse(string response, string path)
        {
            return ParseWebApiResponse(response, path, false);
        }

        /// <summary>The client for the definition's base address, signing OAuth 1.0 requests.</summary>
        public RestClient BuildClient(WebAPIDefinition webApi)
        {
            LoadAuthorizations(webApi);
            var client = new RestClient(webApi.URI);
            if (webApi.AuthorizationType == AuthorizationTypeEnum.OAuth1)
            {
                client.Authenticator = OAuth1Authenticator.ForProtectedResource(Authorization("consumer_key"),
                    Authorization("consumer_secret"), Authorization(ACCESS_TOKEN), Authorization("token_secret"));
            }
            return client;
        }

        /// <summary>
        /// The request for the definition: its method and resource, its parameters placed by type,
        /// and its Basic or OAuth 2.0 authorization header.
        /// </summary>
        public IRestRequest BuildRequest(WebAPIDefinition webApi)
        {
            LoadAuthorizations(webApi);
            var request = new RestRequest(webApi.Resource ?? string.Empty, ParseMethod(webApi.Method));
            var bodies = new List<string>();

            foreach (WebAPIParameter parameter in (webApi.Parameters ?? new List<WebAPIParameter>()).OrderBy(p => p.Sequence))
            {
                string value = parameter.Value ?? string.Empty;
                switch (Normalize(parameter.ParameterType))
                {
                    case "requestbody":
                        bodies.Add(value);
                        break;
                    case "header":
                        request.AddHeader(parameter.Name, value);
                        break;
                    case "urlsegment":
                        request.AddUrlSegment(parameter.Name, value);
                        break;
                    case "cookie":
                        request.AddCookie(parameter.Name, value);
                        break;
                    case "form":
                        request.AddParameter(parameter.Name, value, ParameterType.GetOrPost);
                        break;
                    default:
                        request.AddQueryParameter(parameter.Name, value);
                        break;
                }
            }

            if (bodies.Count == 0 && !string.IsNullOrEmpty(webApi.JsonBody))
            {
                bodies.Add(webApi.JsonBody);
            }
            if (bodies.Count > 0)
            {
                string body = bodies.Count > 1 && webApi.CombineJsonRequestBody ? CombineBodies(bodies) : bodies[0];
                request.AddParameter(ContentType(webApi.Format), body, ParameterType.RequestBody);
            }

            switch (webApi.AuthorizationType)
            {
                case AuthorizationTypeEnum.BasicAuth:
                    string user = AESCryption.DecryptStringAES(webApi.Username);
                    string password = AESCryption.DecryptStringAES(webApi.Password);
                    request.AddHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
                    break;
                case AuthorizationTypeEnum.OAuth2:
                    string token = Authorization(ACCESS_TOKEN);
                    if (!string.IsNullOrEmpty(token))
                    {
                        string tokenType = Authorization("token_type");
                        request.AddHeader("Authorization", (string.IsNullOrEmpty(tokenType) ? "Bearer" : tokenType) + " " + token);
                    }
                    break;
            }
            return request;
        }

        /// <summary>"GET", "post", ... as RestSharp's method; empty or unknown means GET.</summary>
        internal static Method ParseMethod(string method)
        {
            Method parsed;
            return !string.IsNullOrWhiteSpace(method) && Enum.TryParse(method.Trim(), true, out parsed) ? parsed : Method.GET;
        }

        /// <summary>Several JSON bodies become one: objects are merged, anything else makes an array.</summary>
        internal static string CombineBodies(List<string> bodies)
        {
            List<JToken> tokens = bodies.Select(b => JToken.Parse(b)).ToList();
            if (tokens.All(t => t.Type == JTokenType.Object))
            {
                var combined = new JObject();
                foreach (JObject token in tokens)
                    combined.Merge(token, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Concat });
                return combined.ToString(Newtonsoft.Json.Formatting.None);
            }
            var array = new JArray();
            foreach (JToken token in tokens)
            {
                if (token.Type == JTokenType.Array)
                    foreach (JToken item in token) array.Add(item);
                else
                    array.Add(token);
            }
            return array.ToString(Newtonsoft.Json.Formatting.None);
        }

        private static string ContentType(string format)
        {
            switch (Normalize(format))
            {
                case "xml":
                    return "application/xml";
                case "text":
                    return "text/plain";
                default:
                    return "application/json";
            }
        }

        private static string Normalize(string text)
        {
            return (text ?? string.Empty).Replace(" ", string.Empty).Replace("_", string.Empty).ToLowerInvariant();
        }

        private void LoadAuthorizations(WebAPIDefinition webApi)
        {
            _authorizations = webApi.Authorizations ?? new List<WebAPIAuthorization>();
            GrantType = Authorization("grant_type");
            ClientID = Authorization("client_id");
            Scope = Authorization("scope");
            ClientAuthentication = Authorization("client_authentication");
            AccessToken = Authorization(ACCESS_TOKEN);
            RefreshToken = Authorization(REFRESH_TOKEN);
        }

        private string Authorization(string name)
        {
            WebAPIAuthorization entry = _authorizations.FirstOrDefault(a => a != null && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            return entry == null ? null : entry.Value;
        }

        private static void SetAuthorization(WebAPIDefinition webApi, string name, string value)
        {
            WebAPIAuthorization entry = webApi.Authorizations.FirstOrDefault(a => a != null && a.Name == name);
            if (entry == null)
            {
                entry = new WebAPIAuthorization { Name = name, WebAPI_ID = webApi.Id };
                webApi.Authorizations.Add(entry);
            }
            entry.Value = value;
        }

        /// <summary>A form POST to the token endpoint carrying the client credentials.</summary>
        private IRestRequest BuildTokenRequest(List<KeyValuePair<string, string>> form)
        {
            var request = new RestRequest(Method.POST);
            string clientSecret = Authorization("client_secret");
            if (string.Equals(ClientAuthentication, "header", StringComparison.OrdinalIgnoreCase))
            {
                request.AddHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(ClientID + ":" + clientSecret)));
            }
            else
            {
                form.Add(new KeyValuePair<string, string>("client_id", ClientID));
                form.Add(new KeyValuePair<string, string>("client_secret", clientSecret));
            }
            if (!string.IsNullOrEmpty(Scope))
                form.Add(new KeyValuePair<string, string>("scope", Scope));

            string body = string.Join("&", form.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value ?? string.Empty)));
            request.AddParameter("application/x-www-form-urlencoded", body, ParameterType.RequestBody);
            return request;
        }

        private JObject ParseTokenReply(IRestResponse response, string tokenUrl)
        {
            if (response.ResponseStatus != ResponseStatus.Completed)
                throw new InvalidWebAPIResponseException(tokenUrl, response.ErrorMessage, response.ErrorException);
            string content = (response.Content ?? string.Empty).Trim();
            JObject reply = content.StartsWith("{") ? JObject.Parse(content) : null;
            if (!response.IsSuccessful || reply == null || reply[ACCESS_TOKEN] == null)
                throw new InvalidWebAPIResponseException(tokenUrl, (int)response.StatusCode + " " + response.StatusDescription + " " + content);
            return reply;
        }

        private static string ReadTokenField(string content, string name)
        {
            content = (content ?? string.Empty).Trim();
            if (!content.StartsWith("{")) return null;
            JToken value = JObject.Parse(content)[name];
            return value == null ? null : (string)value;
        }
    }
}
