/*
 * Wraps a Gmail provider behind IERSProvider: TrackEmailChanges reads messages since a stored
 * history value, maps them into KSInbox records through MessageMapper, reports the new history and
 * account id, and can trash what it read. The transport settings given to the constructor supply
 * the history value, the delete flag and the fallback tokens, and are also passed to the
 * GmailProvider. Token refresh posts the refresh-token grant form to the configured token URL. It
 * then turns the JSON reply, or its absence, into an AccessTokenObject whose ErrorMessage marks
 * failure.
 */
using KSContracts;
using KSContracts.PELVONOR;
using PrinoNor.Gmail;
using MitaVel.ERS;
using MitaVel.OAuth2;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace PrinoNor
{
    public class GmailMailService : IERSProvider
    {
        public MessageMapper MessageMapper;
        public GmailProvider GmailProvider;
        /// <summary>
        /// Copied once at construction, so every TrackEmailChanges call on this instance reads from
        /// the same history. The new value is returned to the caller, not stored here.
        /// </summary>
        private readonly string _history;
        private readonly bool _deleteMessages;
        private readonly IKSLogger _logger;
        private PELVONORTranportGmail _pelvonorTransport;
        private readonly string _className = nameof(GmailMailService);

        public GmailMailService(PELVONORTranportGmail pelvonorTransport, IKSLogger logger)
        {
            _logger = logger;
            _pelvonorTransport = pelvonorTransport;
            _history = pelvonorTransport.History;
            _deleteMessages = pelvonorTransport.DeleteMessage;
            GmailProvider = new GmailProvider(pelvonorTransport, _logger);
            MessageMapper = new MessageMapper(_logger);
        }

        public PELVONORResponse TrackEmailChanges()
        {
                string _methodName = nameof(TrackEmailChanges);
                _logger.EntryMessage(_className, _methodName);
            try

            {
                PELVONORResponse pelvonorResponse = new PELVONORResponse();
                GmailERSResponse response= GmailProvider.ReadEmails(_history);
                pelvonorResponse.EmailList =  MessageMapper.MapMessages(response.EmailSchemas);
                // History is only set when the provider reports a new one; otherwise the response
                // keeps its default History.
                if(response.NewHistory.HasValue) pelvonorResponse.History = response.NewHistory.ToString();
                pelvonorResponse.AccountId = response.AccountId;
                // Trashing works on the mapped list, which leaves out messages with an empty
                // sender, and is skipped when nothing was mapped.
                if (_deleteMessages && pelvonorResponse.EmailList.Count>0)
                {
                    GmailProvider.MoveEmailsToTrash(pelvonorResponse.EmailList);
                }
                return pelvonorResponse;
            }

            catch (Exception ex)
            {
                _logger.Error(_className, _methodName, ex.Message);
                // Failures are logged and rethrown; when an inner exception exists it is thrown in
                // place of the wrapper, so callers see the underlying cause.
                if (ex.InnerException != null)
                    throw ex.InnerException;
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, _methodName);
            }
        }

        public void DeleteEmails(System.Collections.Generic.List<MitaVel.ERS.KSInbox> emailsToDelete)
        {
            GmailProvider.DeleteEmails(emailsToDelete);
        }

        public async Task<AccessTokenObject> GetAccessTokenByAuthorizationCode(string refreshToken, ClientCredentials clientCredential)
        {
            string methodName = nameof(GetAccessTokenByAuthorizationCode);
            // A blank result means the POST itself failed, because the helper returns empty on a
            // send exception. Any reply body, even an error one, goes to the JSON parser.
            string accessTokenJson = await GetAccessTokenJsonByRefresh(refreshToken, clientCredential);
            AccessTokenObject accessTokenObject = new AccessTokenObject();
            if (!string.IsNullOrWhiteSpace(accessTokenJson))
            {
                accessTokenObject = GetAccessTokenByJson(accessTokenJson, accessTokenObject);
            }
            else
            {
                string errorMessage = "Test connection failed.";
                _logger.Error(_className, methodName, "Email: " + _pelvonorTransport.AccountName + " \nResponse: " + errorMessage);
                accessTokenObject.ErrorMessage = errorMessage;
            }
            return accessTokenObject;
        }

        private async Task<string> GetAccessTokenJsonByRefresh(string refreshToken, ClientCredentials clientCredential)
        {
            string _methodName = "GetAccessTokenJsonByRefresh";
            _logger.EntryMessage(_className, _methodName);
            var client = new HttpClient();
            var tokenRequest = new HttpRequestMessage(HttpMethod.Post, clientCredential.TokenUrl);
            // The |= adds TLS 1.2 to the process-wide set of enabled protocols without removing
            // the ones already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var body = new System.Collections.Generic.List<KeyValuePair<string, string>>();
            body.Add(new KeyValuePair<string, string>("client_id", clientCredential.ClientId));
            body.Add(new KeyValuePair<string, string>("client_secret", clientCredential.ClientSecret));
            body.Add(new System.Collections.Generic.KeyValuePair<string, string>("refresh_token", refreshToken));
            body.Add(new System.Collections.Generic.KeyValuePair<string, string>("grant_type", "refresh_token"));
            tokenRequest.Content = new FormUrlEncodedContent(body);
            HttpResponseMessage tokenResponse;
            try
            {
                tokenResponse = await client.SendAsync(tokenRequest);
            }
            catch (Exception ex)
            {
                // An unreachable token server is answered as an empty response (the refresh's callers
                // don't wait for it, so an exception would end the process).
                _logger.Error(_className, _methodName, ex);
                return string.Empty;
            }
            return await tokenResponse.Content.ReadAsStringAsync();
        }

        private AccessTokenObject GetAccessTokenByJson(string accessTokenJson, AccessTokenObject accessTokenObject)
        {
            string _methodName = "GetAccessTokenByJson";
            try
            {
                JObject parseResult = JObject.Parse(accessTokenJson);
                // A missing "error" key converts to an empty string, so only a reply carrying an
                // error value takes the failure path. A body that isn't JSON throws and lands in
                // the catch.
                string accessTokenError = Convert.ToString(JObject.Parse(accessTokenJson)["error"]);
                if (string.IsNullOrEmpty(accessTokenJson) || !string.IsNullOrEmpty(accessTokenError))
                {
                    _logger.Error(_className, _methodName, string.Format("Email: {0} \nResponse: {1}", _pelvonorTransport.AccountName, parseResult));
                    accessTokenObject.ErrorMessage = accessTokenError;
                }
                else
                {
                    string accessToken = Convert.ToString(JObject.Parse(accessTokenJson)["access_token"]);
                    string refreshToken = Convert.ToString(JObject.Parse(accessTokenJson)["refresh_token"]);
                    // When the reply omits a token, the one already held by the transport settings
                    // is kept, so a refresh that returns only an access token still yields a
                    // usable refresh token.
                    accessTokenObject.AccessToken = !string.IsNullOrEmpty(accessToken) ? accessToken : _pelvonorTransport.AccessToken;
                    accessTokenObject.RefreshToken = !string.IsNullOrEmpty(refreshToken) ? refreshToken : _pelvonorTransport.RefreshToken;
                    // Expiry is relative to now in UTC: an expires_in of 3600 gives ExpiresOn one
                    // hour ahead, and a missing value converts to 0, giving an ExpiresOn of now.
                    int expireSeconds = Convert.ToInt32(JObject.Parse(accessTokenJson)["expires_in"]);
                    accessTokenObject.ExpiresOn = DateTime.UtcNow.AddSeconds(expireSeconds);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, _methodName, string.Format("Email: {0} \nResponse: {1}", _pelvonorTransport.AccountName, ex));
                accessTokenObject.ErrorMessage = "Test connection failed.";
            }
            return accessTokenObject;
        }
    }
}
