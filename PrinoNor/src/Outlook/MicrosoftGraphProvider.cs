/*
 * Works with Microsoft Graph on behalf of one mail account described by a transport object. It
 * gets an app-only OAuth2 token through MSAL client credentials, reads Inbox changes with delta
 * queries, fetches message attachments and moves messages to deleted items in batches. The Graph
 * client's auth provider reads the transport's AccessToken on every request, so a token must
 * already be on the transport; GetOAuth2Token returns one but does not store it.
 * TrackMailboxChanges keeps the last delta page in a field, so the first call starts from the
 * token in a stored delta link and later calls follow the given link from that page. DeleteEmails
 * groups message IDs, and SendBatchRequest posts each group as one batch and resends throttled
 * steps after a delay.
 */
using KSContracts;
using MitaVel.ERS;
using GarbeTec;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace PrinoNor.Outlook
{
    public class MicrosoftGraphProvider
    {
        /// <summary>
        /// Last delta page returned; stays null until the first successful TrackMailboxChanges call
        /// and decides whether the next call builds a new delta request or follows a link from this
        /// page.
        /// </summary>
        private IMessageDeltaCollectionPage _lastPage;
        /// <summary>
        /// Built without an auth provider; the constructor attaches one that reads the token from
        /// the transport.
        /// </summary>
        private readonly GraphServiceClient _graphClient = new GraphServiceClient((IAuthenticationProvider)null);
        private readonly IKSLogger _logger;
        /// <summary>
        /// Account settings shared by every call: login name, tenant, client id and secret, access
        /// token, message format and history.
        /// </summary>
        private MitaVel.ERS.PELVONORTransport _pelvoNorTransport;
        private readonly KSDAO.ERSDAO _ersDAO;

        private string _className = "MicrosoftGraphProvider";

        private const string PREFER = "Prefer";
        private const string ID_TYPE = "IdType";
        private const string IMMUTABLE_ID = "ImmutableId";
        private const string OUTLOOK_BODY_CONTENT_TYPE = "outlook.body-content-type";

        private const string MAILBOX = "Inbox";
        private const string NOT_FOUND = "NotFound";
        /// <summary>
        /// Largest group DeleteEmails passes to one batch; Graph JSON batching accepts at most 20
        /// requests per batch.
        /// </summary>
        private const int MAX_NUMBER_OF_REQUEST = 20;
        /// <summary>
        /// Minimum wait, in seconds, before resending throttled batch steps.
        /// </summary>
        private const int DEFAULT_RETRY_DELAY = 1;

        private const string TOO_MANY_REQUEST = "TooManyRequests";
        private const int MESSAGE_IS_POSITION = 4;
        /// <summary>
        /// Graph error code that makes TrackMailboxChanges clear the stored history and persist it
        /// before rethrowing.
        /// </summary>
        private string _syncStateNotFoundErrorString = "SyncStateNotFound";
        private string[] scopes = new string[] { "https://graph.microsoft.com/.default" };

        public MicrosoftGraphProvider(MitaVel.ERS.PELVONORTransport pelvoNorTransport, IKSLogger logger)
        {
            _logger = logger;
            try
            {
                _pelvoNorTransport = pelvoNorTransport;
                _ersDAO = new KSDAO.ERSDAO(logger);

                // The delegate runs for each Graph request and sets the bearer header from the
                // transport's current AccessToken, so a token replaced on the transport is used
                // without rebuilding the client; the awaited completed task only gives the lambda
                // an await.
                _graphClient.AuthenticationProvider = new DelegateAuthenticationProvider(
                                  async (request) =>
                                  {
                                      // Append the access token to the request 
                                      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _pelvoNorTransport.AccessToken);
                                      await Task.FromResult<object>(null);
                                  });
            }
            catch (Exception ex)
            {
                // Failures here are logged and not rethrown, so the object can exist with fields
                // left unset.
                _logger.Error(_className, _className, ex);
            }
        }

        private IConfidentialClientApplication CreateConfidentialClientApplication()
        {
            // App-only credentials: client id and secret against the tenant's v2.0 authority, with
            // authority validation turned on by the true argument.
            IConfidentialClientApplication confidentialClientApplication = ConfidentialClientApplicationBuilder
                                                            .Create(_pelvoNorTransport.ClientId)
                                                            .WithAuthority("https://login.microsoftonline.com/" + _pelvoNorTransport.TenantId + "/v2.0", true)
                                                            .WithClientSecret(_pelvoNorTransport.ClientSecret)
                                                            .Build();
            return confidentialClientApplication;
        }

        public async Task<MitaVel.OAuth2.AccessTokenObject> GetOAuth2Token()
        {
            string _methodName = "GetOAuth2Token";
            _logger.EntryMessage(_className, _methodName);
            try
            {
                var app = CreateConfidentialClientApplication();
                // Adds TLS 1.2 to the process-wide protocol set; the OR keeps protocols already
                // enabled, and the change affects every ServicePointManager connection in the
                // process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // The ".default" scope asks for the application permissions already granted to the
                // app; ExpiresOn is converted to a UTC DateTime for the returned object.
                var authResult = await app.AcquireTokenForClient(scopes)
                              .ExecuteAsync();

                return new MitaVel.OAuth2.AccessTokenObject
                {
                    AccessToken = authResult.AccessToken,
                    ExpiresOn = authResult.ExpiresOn.UtcDateTime
                };
            }
            catch (Exception ex)
            {
                _logger.Error(_className, _methodName, ex);
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, _methodName);
            }
        }

        public async Task<IMessageDeltaCollectionPage> TrackMailboxChanges(string deltaLink)
        {
            string _methodName = "TrackMailboxChanges";
            _logger.EntryMessage(_className, _methodName);
            IMessageDeltaCollectionPage page = null;
            try
            {
                // First call on this instance: the delta token is pulled out of the stored link,
                // and a null or empty link gives an empty token.
                if (_lastPage == null)
                {
                    var token = GetDeltaToken(deltaLink);
                    var options = new List<Option>();
                    var deltaTokenOption = new QueryOption("$deltatoken", token);
                    options.Add(deltaTokenOption);
                    // Unless the account format equals the lower-cased "text" enum name, two
                    // Prefer headers ask Graph for HTML bodies and immutable message IDs.
                    if (_pelvoNorTransport.OAUTH2MessageFormat != KSEnum.MessageFormat.text.ToString().ToLower())
                    {
                        var bodyPreferOption = new HeaderOption(PREFER, $"{OUTLOOK_BODY_CONTENT_TYPE}=\'{KSEnum.MessageFormat.html.ToString().ToLower()}\'");
                        var bodyIdTypeOption = new HeaderOption(PREFER, $"{ID_TYPE}=\'{IMMUTABLE_ID}\'");
                        options.Add(bodyPreferOption);
                        options.Add(bodyIdTypeOption);
                    }
                    page = await _graphClient
                              .Users[_pelvoNorTransport.LoginName]
                              .MailFolders[MAILBOX]
                              .Messages
                              .Delta()
                              .Request(options)
                              .GetAsync();
                }
                else
                {
                    // Later calls treat deltaLink as the full next URL and build the request from
                    // the saved page.
                    _lastPage.InitializeNextPageRequest(_graphClient, deltaLink);
                    page = await _lastPage.NextPageRequest.GetAsync();
                }
                // Saved only after GetAsync succeeds; a failed call leaves the previous page in
                // place.
                _lastPage = page;
                return page;
            }
            catch (Exception ex)
            {
                var graphServiceException = ex as ServiceException;
                // An invalid or expired token is logged as a warning and null is returned instead
                // of throwing, since page is still unassigned at this point.
                if (graphServiceException?.Error?.Code == "InvalidAuthenticationToken")
                {
                    _logger.Warning(_className, _methodName, "Email:" + _pelvoNorTransport.AccountName + " - " + ex.Message);
                    return page;
                }

                _logger.Error(_className, _methodName, "Email:" + _pelvoNorTransport.AccountName + " - " + ex.Message);

                // On SyncStateNotFound the history is emptied, the request time stamped in UTC and
                // written through the DAO, so the next sync starts over; the exception is still
                // rethrown.
                if (graphServiceException?.Error?.Code == _syncStateNotFoundErrorString)
                {
                    //Need to sync all mails if SyncStateNotFound
                    _pelvoNorTransport.History = string.Empty;
                    _pelvoNorTransport.LastDeltaRequest = DateTime.UtcNow;
                    _ersDAO.UpdateEmailAccountHistory(_pelvoNorTransport.AccountId, _pelvoNorTransport.History, true);
                    _logger.Error(_className, _methodName, string.Format("Recovering from {0} error, Resynchronization for email account {1} occurred at {2}", _syncStateNotFoundErrorString, _pelvoNorTransport.LoginName, _pelvoNorTransport.LastDeltaRequest));
                }
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, _methodName);
            }
        }

        private string GetDeltaToken(string deltaURL)
        {
            string _methodName = "GetDeltaToken";
            _logger.EntryMessage(_className, _methodName);
            try
            {
                string token = string.Empty;
                if (!string.IsNullOrEmpty(deltaURL))
                {
                    // A relative or malformed URL makes new Uri throw, which is logged and
                    // rethrown; e.g. "...delta?$deltatoken=abc" yields "abc", and a link without
                    // that parameter yields null.
                    var uri = new System.Uri(deltaURL);
                    token = HttpUtility.ParseQueryString(uri.Query).Get("$deltatoken");
                }
                return token;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, _methodName, ex);
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, _methodName);
            }
        }

        public async Task<List<Attachment>> GetMessageAttachments(string messageId)
        {
            string _methodName = "GetMessageAttachments";
            _logger.EntryMessage(_className, _methodName);
            List<Attachment> attachments = new List<Attachment>();
            try
            {
                // Attachments in the returned page are copied one by one into a plain list, with
                // an info log per item.
                var attachmentPages = await _graphClient
                                            .Users[_pelvoNorTransport.LoginName]
                                            .Messages[messageId].Attachments
                                            .Request().GetAsync();

                foreach (var attachment in attachmentPages)
                {
                    _logger.Info(_className, _methodName, "Getting Attachment");
                    attachments.Add(attachment);
                }
                return attachments;
            }
            catch (Exception ex)
            {
                // Any error whose message contains "NotFound" is taken as the message having been
                // deleted or moved out of the Inbox: it is logged at info level and the list is
                // returned as it stands, empty when the request itself failed; other errors are
                // rethrown.
                if (ex.Message.Contains(NOT_FOUND))
                {
                    _logger.Info(_className, _methodName, "Message of '" + _pelvoNorTransport.AccountName + "' was deleted or moved of 'Inbox' mail folder. " + ex.Message);
                }
                else
                {
                    _logger.Error(_className, _methodName, ex.Message);
                    throw;
                }
                return attachments;
            }
            finally
            {
                _logger.ExitMessage(_className, _methodName);
            }
        }

        private void SendBatchRequest(List<string> idsToDelete)
        {
            //prepare payload for deleting mail
            var payload = new
            {
                destinationId = "deleteditems"
            };

            string body = JsonConvert.SerializeObject(payload);

            try
            {
                BatchRequestContent batchRequest = new BatchRequestContent();

                BatchResponseContent response;
                for (var i = 0; i < idsToDelete.Count; i++)
                {
                    // Each ID becomes a POST to the move action under the Me message path; a null
                    // ID is turned into an empty segment.
                    HttpRequestMessage httpRequest = _graphClient
                                                                  .Me.Messages[idsToDelete[i] ?? ""].Move("deleteditems")
                                                                  .Request()
                                                                  .GetHttpRequestMessage();
                    httpRequest.Method = HttpMethod.Post;
                    httpRequest.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    batchRequest.AddBatchRequestStep(httpRequest);
                }

                //posting it will automatically do it in the correct order
                response = null;
                // The async calls are waited on with .Result, so this method blocks its thread
                // until the batch and each response are read.
                response = _graphClient.Batch.Request().PostAsync(batchRequest).Result;

                Dictionary<string, HttpResponseMessage> responses = response.GetResponsesAsync().Result;
                var idsToResend = new List<string>();
                var retryDelay = DEFAULT_RETRY_DELAY;
                foreach (string r in responses.Keys)
                {
                    HttpResponseMessage responseMessage = response.GetResponseByIdAsync(r).Result;
                    var responseContent = responseMessage.Content.ReadAsStringAsync().Result;
                    // The parsed object is not kept; a response body that is not valid JSON throws
                    // here and goes to the catch.
                    JObject.Parse(responseContent);

                    // A 429 status formats as "TooManyRequests"; the delay becomes the largest
                    // Retry-After of the throttled steps, rounded up to whole seconds and never
                    // below 1, e.g. 2.3 s and 5 s give 3 and 5, so the wait is 5 s.
                    if (responseMessage.StatusCode.ToString() == TOO_MANY_REQUEST)
                    {
                        BatchRequestStep value;
                        batchRequest.BatchRequestSteps.TryGetValue(r, out value);
                        //Retry request after specific number of seconds.
                        retryDelay = Math.Max(retryDelay, (int)Math.Ceiling(responseMessage.Headers.RetryAfter?.Delta?.TotalSeconds ?? retryDelay));

                        // The message ID is read back from the step's URI, with the trailing slash
                        // removed, so it can be resent.
                        var idToResend = value.Request.RequestUri.Segments[MESSAGE_IS_POSITION].TrimEnd('/');
                        idsToResend.Add(idToResend);
                    }
                }

                // Only throttled steps are resent, after one shared sleep, by calling this method
                // again; steps that fail with any other status are not retried.
                if (idsToResend.Count > 0)
                {
                    System.Threading.Thread.Sleep(retryDelay * 1000);
                    SendBatchRequest(idsToResend);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, "SendBatchRequest", ex.Message);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, "SendBatchRequest");
            }
        }
        public void DeleteEmails(List<KSInbox> inboxMessages)
        {
            // Log entries for this method use the name "MoveToDeleteItems".
            string _methodName = "MoveToDeleteItems";

            _logger.EntryMessage(_className, _methodName);
            if (inboxMessages.Count > 0)
            {
                try
                {
                    List<KSInbox> _inboxMessages = new List<KSInbox>();
                    // Lists of 21 or more go through Partition with the group size and each group
                    // is sent as its own batch; a list of exactly 20 or fewer takes the else
                    // branch as one batch.
                    if (inboxMessages.Count > MAX_NUMBER_OF_REQUEST)
                    {
                        _inboxMessages = inboxMessages;
                        var partitionedList = _inboxMessages.Partition(MAX_NUMBER_OF_REQUEST);

                        var messageBatch = new List<string>();

                        foreach (List<KSInbox> ibMsgBatch in partitionedList)
                        {
                            foreach (KSInbox msg in ibMsgBatch)
                            {
                                messageBatch.Add(msg.MessageId);
                            }
                            SendBatchRequest(messageBatch);
                            // A new list per group keeps IDs from an earlier group out of the next
                            // batch.
                            messageBatch = new List<string>();
                        }
                    }
                    else
                    {
                        var messageBatch = new List<string>();
                        foreach (KSInbox msg in inboxMessages)
                        {
                            messageBatch.Add(msg.MessageId);
                        }
                        SendBatchRequest(messageBatch);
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

        }
    }
}
