/*
 * Reads an Outlook mailbox through Microsoft Graph delta queries and hands the messages on as
 * KSInbox records. TrackEmailChanges asks the Graph provider for changes since the stored delta
 * link and walks every page through ObtainMessages and RequestNextPage. Each Graph message becomes
 * an EmailSchema, with its file attachments fetched and written to disk unless refused, and
 * MessageMapper turns the schemas into KSInbox records. The delta link from the last page is kept
 * in DeltaKey and returned as the new History, and without a History the call only establishes
 * that link, returning no mail unless recovery is requested. Token methods either ask the Graph
 * provider or post a refresh-token grant themselves.
 */
using KSContracts;
using KSContracts.PELVONOR;
using PrinoNor.Outlook;
using MitaVel;
using MitaVel.ERS;
using MitaVel.OAuth2;
using Microsoft.Graph;
using Message = Microsoft.Graph.Message;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace PrinoNor
{
    public class OutlookMailService : IERSProvider
    {
        private readonly PELVONORTransport _pelvonorTransport;
        private readonly MicrosoftGraphProvider _graphClient;
        private readonly IKSLogger _logger;
        private MessageMapper _messageMapper;
        private string _className = nameof(OutlookMailService);
        /// <summary>
        /// Instance state written only by RequestNextPage and read back by TrackEmailChanges. It
        /// isn't cleared per call, so a call that gets no delta page returns whatever an earlier
        /// call on this instance stored, or an empty string.
        /// </summary>
        private string DeltaKey = string.Empty;

        /// <summary>
        /// The Graph provider and the rest of the class work from the PELVONORTransport mapped
        /// here, not from the EmailTransport itself.
        /// </summary>
        public OutlookMailService(EmailTransport emailTransport, IKSLogger logger)
        {
            _messageMapper = new MessageMapper(logger);
            _pelvonorTransport = _messageMapper.MapEmailTransport(emailTransport);
            _logger = logger;
            _graphClient = new MicrosoftGraphProvider(_pelvonorTransport, _logger);
            _messageMapper = new MessageMapper(_logger);
        }

        public PELVONORResponse TrackEmailChanges()
        {
            string _methodName = nameof(TrackEmailChanges);
            _logger.EntryMessage(_className, _methodName);

            try
            {
                var emailList = new List<EmailSchema>();
                // Blocks on the async call with .Result; a failure there surfaces as an
                // AggregateException, whose inner exception the catch below reports.
                var messages_delta = _graphClient.TrackMailboxChanges(_pelvonorTransport.History).Result;
                var responseObject = new PELVONORResponse
                {
                    AccountId = _pelvonorTransport.AccountId
                };

                // A null delta result is reported as an authentication error but does not return
                // early: the mapping and History steps below still run on an empty list.
                if (messages_delta is null)
                {
                    responseObject.ErrorMessage = "InvalidAuthenticationToken";
                }
                else
                {
                    // The first page is read here; RequestNextPage then follows the rest and
                    // records the delta link, so the two calls must stay in this order.
                    ObtainMessages(emailList, messages_delta);
                    RequestNextPage(emailList, messages_delta);
                }
                responseObject.EmailList = _messageMapper.MapMessages(emailList);
                responseObject.History = DeltaKey;

                // If is synchronization mode (empty token history) responseObject is cleaned
                if (string.IsNullOrEmpty(_pelvonorTransport.History))
                {
                    responseObject.EmailList = new System.Collections.Generic.List<KSInbox>();

                    // If recover process is enabled, Filter mails by history
                    if (_pelvonorTransport.NeedsRecovery)
                    {
                        // With LastDeltaRequest at 09:00, a message received at 09:30 is kept and
                        // one received at 08:59 is dropped. No attachments come with these
                        // messages, because ProcessMailAttachments only downloads when History is
                        // set.
                        emailList = emailList.FindAll(o => o.ReceivedDate > _pelvonorTransport.LastDeltaRequest);
                        responseObject.EmailList = _messageMapper.MapMessages(emailList);
                        _logger.Info(
                            _className,
                            _methodName,
                            $"Full Syncrhonization successful at {System.DateTime.Now}. Recovered messages since {_pelvonorTransport.LastDeltaRequest}"
                        );
                    }
                }
                return responseObject;
            }
            catch (Exception ex)
            {
                // Errors are not rethrown. They come back as a response carrying the inner
                // exception's message when one exists, with the exception's HResult as ErrorCode
                // and without the EmailList and History set above.
                _logger.Error(_className, _methodName, ex.Message);
                string messageError = ex.Message;
                if (ex.InnerException != null)
                {
                    _logger.Error(_className, _methodName, ex.InnerException.Message);
                    messageError = ex.InnerException.Message;
                }
                var responseObject = new PELVONORResponse
                {
                    ErrorMessage = messageError,
                    ErrorCode = ex.HResult
                };
                return responseObject;
            }
            finally
            {
                _logger.ExitMessage(_className, _methodName);
            }
        }

        /// <summary>
        /// Delegates to the Graph provider. Any exception becomes an AccessTokenObject whose
        /// ErrorMessage holds the exception message, so callers check ErrorMessage instead of
        /// catching.
        /// </summary>
        public async Task<AccessTokenObject> GetAccessToken()
        {
            string methodName = nameof(GetAccessToken);
            _logger.EntryMessage(_className, methodName);

            try
            {
                return await _graphClient.GetOAuth2Token();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, "Get Access Token Failed. Email: " + _pelvonorTransport.AccountName + " - " + _pelvonorTransport.LoginName);
                _logger.Error(_className, methodName, ex);
                return new AccessTokenObject { ErrorMessage = ex.Message };
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
        }

        private async Task<string> GetAccessTokenJsonByRefresh(string refreshToken, ClientCredentials clientCredential)
        {
            string _methodName = "GetAccessToken";
            _logger.EntryMessage(_className, _methodName);
            var client = new HttpClient();
            var tokenRequest = new HttpRequestMessage(HttpMethod.Post, clientCredential.TokenUrl);
            // Assigning replaces the process-wide protocol setting with TLS 1.2 alone, which
            // applies to every later connection in the process, not only this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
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

        /// <summary>
        /// Posts the refresh_token grant through the helper. A blank reply means the send failed
        /// and yields the fixed "Test connection failed." message, while any other reply is parsed
        /// by GetAccessTokenByJson.
        /// </summary>
        public async Task<AccessTokenObject> GetAccessTokenByAuthorizationCode(string refreshToken, ClientCredentials clientCredential)
        {
            string methodName = nameof(GetAccessTokenByAuthorizationCode);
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

        private AccessTokenObject GetAccessTokenByJson(string accessTokenJson, AccessTokenObject accessTokenObject)
        {
            string _methodName = "GetAccessTokenByJson";
            try
            {
                JObject parseResult = JObject.Parse(accessTokenJson);
                // A missing "error" key converts to an empty string and counts as success. A body
                // that isn't JSON throws and ends in the catch with the fixed failure message.
                string accessTokenError = Convert.ToString(JObject.Parse(accessTokenJson)["error"]);
                if (string.IsNullOrEmpty(accessTokenJson) || !string.IsNullOrEmpty(accessTokenError))
                {
                    _logger.Error(_className, _methodName, string.Format("Email: {0} \nResponse: {1}", _pelvonorTransport.AccountName, parseResult));
                    accessTokenObject.ErrorMessage = accessTokenError;
                }
                else
                {
                    // Unlike the Gmail service, missing tokens are not filled from the transport
                    // settings: an absent access_token or refresh_token becomes an empty string.
                    // An expires_in of 3600 gives an ExpiresOn one hour after now in UTC.
                    accessTokenObject.AccessToken = Convert.ToString(JObject.Parse(accessTokenJson)["access_token"]);
                    accessTokenObject.RefreshToken = Convert.ToString(JObject.Parse(accessTokenJson)["refresh_token"]);
                    int expireSeconds = Convert.ToInt32(JObject.Parse(accessTokenJson)["expires_in"]);
                    accessTokenObject.ExpiresOn = DateTime.UtcNow.AddSeconds(expireSeconds);
                }
            }
            catch (Exception)
            {
                string errorMessage = "Test connection failed.";
                _logger.Error(_className, _methodName, "Email: " + _pelvonorTransport.AccountName + " \nResponse: " + errorMessage);
                accessTokenObject.ErrorMessage = errorMessage;
            }
            return accessTokenObject;
        }


        private void RequestNextPage(List<EmailSchema> emailList, IMessageDeltaCollectionPage messages)
        {
            string _methodName = "RequestNextPage";
            _logger.EntryMessage(_className, _methodName);
            try
            {
                while (messages.NextPageRequest != null)
                {
                    messages = messages.NextPageRequest.GetAsync().Result;
                    ObtainMessages(emailList, messages);
                }
                // If the final page carries no delta link, DeltaKey keeps its previous value.
                if (messages.AdditionalData.TryGetValue("@odata.deltaLink", out object value))
                {
                    DeltaKey = value.ToString();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, _methodName, ex.Message);
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, _methodName);
            }
        }

        /// <summary>
        /// Appends one EmailSchema per message that has a sender. With RefuseAttachments set, no
        /// attachment request is made. Otherwise attachments are fetched per message, blocking on
        /// each call, and a message whose fetch returns no file attachments is mapped the same way
        /// as a refused one.
        /// </summary>
        private void ObtainMessages(List<EmailSchema> emailList, IMessageDeltaCollectionPage messages)
        {
            string _methodName = nameof(ObtainMessages);
            _logger.EntryMessage(_className, _methodName);

            try
            {
                if (messages.Count > 0)
                {
                    _logger.Info(_className, _methodName, string.Format("Email: {0}, Refuse Attachments: {1}", _pelvonorTransport.AccountName, _pelvonorTransport.RefuseAttachments));
                    foreach (var message in messages)
                    {
                        if (_pelvonorTransport.RefuseAttachments)
                        {
                            MapMessageToMailSchema(emailList, message);
                        }
                        else
                        {
                            var pelvonorAttachments = ProcessMailAttachments(message.Id).Result;
                            if (pelvonorAttachments != null && pelvonorAttachments.Count > 0)
                            {
                                MapMessageToMailSchema(emailList, message, pelvonorAttachments);
                            }
                            else
                            {
                                MapMessageToMailSchema(emailList, message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, _methodName, ex.Message);
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, _methodName);
            }
        }

        /// <summary>
        /// Writes one attachment under its Location folder. Failures, including a rejected name,
        /// are only logged, so ProcessMailAttachments still lists an attachment that was not saved.
        /// </summary>
        private void SaveAttachments(PELVONORAttachment pelvoNorAttachment)
        {
            string _methodName = "SaveAttachments";
            _logger.EntryMessage(_className, _methodName);

            try
            {
                // A blank extension is left off: Name report with Extension .pdf gives report.pdf,
                // and with no extension just report.
                string fullFileName = string.IsNullOrWhiteSpace(pelvoNorAttachment.Extension) ? pelvoNorAttachment.Name : pelvoNorAttachment.Name + pelvoNorAttachment.Extension;

                string filePath = Path.Combine(pelvoNorAttachment.Location, fullFileName);
                // Rejects a name whose resolved path falls outside the attachment folder, for
                // example one that climbs out with .. segments.
                if (!IsInsideFolder(pelvoNorAttachment.Location, filePath))
                {
                    _logger.Error(_className, _methodName, "Attachment name is not a valid file name: " + fullFileName);
                    return;
                }

                File.WriteAllBytes(filePath, pelvoNorAttachment.Content);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, _methodName, ex.Message);
            }

        }

        /// <summary>
        /// Resolves both paths to absolute form and tests the prefix case-insensitively; an empty
        /// folder means the current directory. The trailing separator stops a sibling folder that
        /// shares the prefix from passing: base /data/att becomes /data/att/, so /data/att2/f fails
        /// while /data/att/f passes.
        /// </summary>
        private static bool IsInsideFolder(string folder, string filePath)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(filePath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private async Task<List<PELVONORAttachment>> ProcessMailAttachments(string messageId)
        {
            var _methodName = "ProcessMailAttachments";
            _logger.EntryMessage(_className, _methodName);
            try
            {
                List<PELVONORAttachment> pelvonorAttachments = new List<PELVONORAttachment>();

                // With no History, as in the first synchronization, nothing is downloaded and an
                // empty list is returned.
                if (!string.IsNullOrEmpty(_pelvonorTransport.History))
                {
                    var attachments = await _graphClient.GetMessageAttachments(messageId);
                    attachments.ForEach(OutlookAttachment =>
                    {
                        // Only file attachments carry content bytes; other Graph attachment kinds
                        // fail the cast and are skipped.
                        FileAttachment fileAttachment = OutlookAttachment as FileAttachment;
                        if (fileAttachment != null)
                        {
                            PELVONORAttachment pelvoNorAttachment = new PELVONORAttachment
                            {
                                Name = Path.GetFileNameWithoutExtension(OutlookAttachment.Name),
                                Extension = Path.GetExtension(OutlookAttachment.Name),
                                Location = _pelvonorTransport.ErsAttachment,
                                Content = fileAttachment.ContentBytes,
                                MIMEType = fileAttachment.ContentType
                            };
                            pelvonorAttachments.Add(pelvoNorAttachment);
                            // Each attachment is written to disk as soon as it is built, so a
                            // later exception can leave earlier files saved while the method
                            // rethrows.
                            SaveAttachments(pelvoNorAttachment);
                        }
                    });
                }
                return pelvonorAttachments;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, _methodName, ex.Message);
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, _methodName);
            }
        }

        private void MapMessageToMailSchema(List<EmailSchema> emailList, Message message, List<PELVONORAttachment> pelvonorAttachments = null)
        {
            string _methodName = nameof(MapMessageToMailSchema);
            _logger.EntryMessage(_className, _methodName);
            _logger.Info(_className, _methodName, $"{ _pelvonorTransport.AccountName }, mapping message information and attachments.");
            // Messages without a sender are dropped here, just as MessageMapper.MapMessages drops
            // entries with an empty From.
            if (message.From != null)
            {
                var emailSchema = GetEmailSchema(message);
                // A null attachment list is replaced by an empty one, so EmailSchema.Attachments
                // is never null here.
                emailSchema.Attachments = pelvonorAttachments is null ? new List<PELVONORAttachment>() : pelvonorAttachments;
                emailList.Add(emailSchema);;
            }
        }

        /// <summary>
        /// Sent and received times use .Value, so a message missing either throws
        /// InvalidOperationException, which ends the whole run through the catch in
        /// TrackEmailChanges. Both times are converted to local time.
        /// </summary>
        private EmailSchema GetEmailSchema(Message message)
        {
            return new EmailSchema
            {
                MessageId = message.Id,
                AccountId = _pelvonorTransport.AccountId,
                AccountName = _pelvonorTransport.AccountName,
                LoginName = _pelvonorTransport.LoginName,
                CC = ObtainRecipients(message.CcRecipients),
                From = message.From.EmailAddress.Address,
                FromName = message.From.EmailAddress.Name,
                Subject = string.IsNullOrEmpty(message.Subject) ? string.Empty : message.Subject,
                To = ObtainRecipients(message.ToRecipients),
                SentDate = message.SentDateTime.Value.LocalDateTime,
                ReceivedDate = message.ReceivedDateTime.Value.LocalDateTime,
                Message = MapMessageFormat(message)
            };
        }

        /// <summary>
        /// Returns the body content as Graph gives it, with an empty string for a message with no
        /// body.
        /// </summary>
        private string MapMessageFormat(Message message)
        {
            if (message.Body == null) return string.Empty;
            return message.Body.Content;
        }

        /// <summary>
        /// Copies only each address. An exception, such as from a recipient with no EmailAddress,
        /// is logged and the addresses gathered so far are returned, so one bad entry doesn't fail
        /// the message.
        /// </summary>
        private IEnumerable<PELVONORRecipient> ObtainRecipients(IEnumerable<Recipient> recipients)
        {
            string _methodName = nameof(ObtainRecipients);
            _logger.EntryMessage(_className, _methodName);
            List<PELVONORRecipient> toRecipients = new List<PELVONORRecipient>();
            try
            {
                if (recipients != null && recipients.ToList().Count > 0)
                {
                    foreach (var toRecipient in recipients)
                    {
                        PELVONORRecipient pelvoNorRecipient = new PELVONORRecipient
                        {
                            Address = toRecipient.EmailAddress.Address
                        };
                        toRecipients.Add(pelvoNorRecipient);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, _methodName, ex.Message);
            }
            return toRecipients;
        }

        /// <summary>
        /// Deletion of the given mails is left entirely to the Graph provider.
        /// </summary>
        public void DeleteEmails(System.Collections.Generic.List<MitaVel.ERS.KSInbox> mails)
        {
            _graphClient.DeleteEmails(mails);
        }
    }
}
