/*
 * Reads newly arrived Gmail inbox messages for one configured account and turns them into
 * EmailSchema records, and can label a list of message ids as trash. The constructor copies the
 * account settings and authenticates at once, so a constructed provider holds a ready
 * GmailService. ReadEmails starts from a stored history id, or from the mailbox's current one, and
 * collects every inbox "message added" history entry across pages. It then fetches each message in
 * full and maps its body, headers and attachments. Per-read state lives in three fields that
 * ReadEmails resets on each call and the private helpers fill, and the response carries the
 * history id to resume from next time.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Util.Store;
using KSContracts;
using MitaVel.ERS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using Google;
using System.Net.Http;

namespace PrinoNor.Gmail
{
    public class GmailProvider
    {
        /// <summary>
        /// OAuth client credentials that Authenticate gives to the authorization flow, alongside
        /// the stored tokens.
        /// </summary>
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly IEnumerable<string> _scopes;
        private readonly IKSLogger _logger;
        private readonly int _tenantId;
        private readonly string _tenantGuid;
        private readonly string _fileShareName;
        /// <summary>
        /// Folder that SaveAttachments writes attachment files into; it is also copied to each
        /// attachment's Location.
        /// </summary>
        private readonly string _fileLocation;
        private readonly int _accountId;
        private readonly string _accountName;
        private readonly string _loginName;
        /// <summary>
        /// Stored OAuth tokens; Authenticate seeds the credential with them instead of running an
        /// interactive sign-in.
        /// </summary>
        private readonly string _accessToken;
        private readonly string _refreshToken;
        /// <summary>
        /// When true, PopulateMessage leaves Attachments unset, and no attachment is downloaded or
        /// saved.
        /// </summary>
        private readonly bool _refuseAttachments;
        /// <summary>
        /// Only the value "html" has an effect: it makes PopulateMessage prefer a second text/html
        /// part as the body.
        /// </summary>
        private readonly string _messageFormat;
        /// <summary>
        /// History entries gathered across all pages by PopulateHistoryList during the current
        /// ReadEmails call.
        /// </summary>
        private List<History> _histories;
        /// <summary>
        /// Messages mapped during the current read; GetMessagesByHistory hands this same list to
        /// the response.
        /// </summary>
        private List<EmailSchema> _emailMessages;
        /// <summary>
        /// Response being built by the current read; PopulateHistoryList writes its NewHistory
        /// while paging.
        /// </summary>
        private GmailERSResponse _gmailErsResponse;
        /// <summary>
        /// Source name passed to every log call in this class.
        /// </summary>
        private string _className = "GmailProvider";
        /// <summary>
        /// Set by Authenticate; every Gmail request in this class goes through it.
        /// </summary>
        public GmailService Service;

        /// <summary>
        /// Copies the transport settings before calling Authenticate, which needs the client and
        /// token fields. A failed authentication is rethrown, so construction fails too.
        /// </summary>
        public GmailProvider(PELVONORTranportGmail pelvoNorTransport, IKSLogger logger)
        {
            _logger = logger;
            _tenantId = pelvoNorTransport.Tenant;
            _tenantGuid = pelvoNorTransport.TenantGuid;
            _fileShareName = pelvoNorTransport.FileShareName;
            _fileLocation = pelvoNorTransport.ErsAttachment;
            _accountId = pelvoNorTransport.AccountId;
            _accountName = pelvoNorTransport.AccountName;
            _loginName = pelvoNorTransport.LoginName;
            _accessToken = pelvoNorTransport.AccessToken;
            _refreshToken = pelvoNorTransport.RefreshToken;
            _refuseAttachments = pelvoNorTransport.RefuseAttachments;
            _clientId = pelvoNorTransport.ClientId;
            _clientSecret = pelvoNorTransport.ClientSecret;
            _messageFormat = pelvoNorTransport.OAUTH2MessageFormat;
            Authenticate();
        }

        /// <summary>
        /// Builds a credential from the stored access and refresh tokens rather than an interactive
        /// consent, and wraps it in a GmailService so each request is authorised by it. Failures
        /// are logged at warning and error level, with the exception text at info level, and then
        /// rethrown to the constructor.
        /// </summary>
        private void Authenticate()
        {
            var methodName = "Authenticate";
            _logger.EntryMessage(_className, methodName);
            try
            {
                var flow = new Google.Apis.Auth.OAuth2.Flows.GoogleAuthorizationCodeFlow(
                        new Google.Apis.Auth.OAuth2.Flows.GoogleAuthorizationCodeFlow.Initializer
                        {
                            ClientSecrets = new ClientSecrets { ClientId = _clientId, ClientSecret = _clientSecret },
                            Scopes = _scopes
                        });

                var token = new Google.Apis.Auth.OAuth2.Responses.TokenResponse
                {
                    AccessToken = _accessToken,
                    RefreshToken = _refreshToken
                };

                // Environment.UserName is only the user key the credential is tagged with; the
                // tokens given decide which mailbox is reached.
                var credential = new UserCredential(flow, Environment.UserName, token);

                Service = new GmailService(new Google.Apis.Services.BaseClientService.Initializer
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "KnowledgeSync",
                });
                _logger.Info(_className, methodName, "Successful Google Authentication | "+_accountName);
            }
            catch (Exception ex)
            {
                _logger.Warning(_className, methodName, "Failed Google Authentication | " + _accountName + ", please reconnect.");
                _logger.Error(_className, methodName, "Failed Google Authentication | " + _accountName + ", please reconnect.");
                _logger.Info(_className, methodName, ex.Message);
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Returns the messages added to the inbox since the given history id, the account id and
        /// the history id to store for the next call. A blank history starts from the mailbox's
        /// current id, so that read returns no older mail. Exceptions from listing or fetching are
        /// passed on to the caller, except for a message that has disappeared.
        /// </summary>
        public GmailERSResponse ReadEmails(string history)
        {
            const string methodname = "ReadEmails";
            _logger.EntryMessage(_className, methodname);
           
            // Fresh per-call state; the helpers below append to these fields, so they must be
            // reset before PopulateHistoryList runs.
            _histories = new List<History>();
            _emailMessages = new List<EmailSchema>();
            _gmailErsResponse = new GmailERSResponse();
            var lastHistoryId = GetLastHistoryId(history);
            _logger.Info(_className, methodname, $"Email:{_accountName}, History:{lastHistoryId} ");
            PopulateHistoryList(lastHistoryId, string.Empty);
            if (_histories != null)
            {
                // Entries without messages are skipped; every message of the remaining entries is
                // fetched in full.
                var histories = _histories.Where(historyItem => historyItem.Messages != null);
                foreach (var historyItem in histories)
                {
                    GetMessagesByHistory(historyItem.Messages);
                }
                _gmailErsResponse.AccountId = _accountId;
                // With no history entries, PopulateHistoryList never sets NewHistory, so the
                // starting id is returned and the bookmark stays where it was.
                if(_histories.Count==0)
                {
                    _gmailErsResponse.NewHistory = lastHistoryId;
                }
            }
            return _gmailErsResponse;
        }

        /// <summary>
        /// A stored value must be a decimal number, since Convert.ToUInt64 throws on anything else.
        /// Without one, the profile of "me", the authenticated user, supplies the mailbox's current
        /// history id.
        /// </summary>
        private ulong? GetLastHistoryId(string history)
        {
            var methodName = "GetLastHistoryId";
            _logger.EntryMessage(_className, methodName);
            if (!string.IsNullOrWhiteSpace(history))
            {
                return Convert.ToUInt64(history);
            }

            var request = Service.Users.GetProfile("me");
            var response = request.Execute();
            return response.HistoryId;
        }

        /// <summary>
        /// Fetches one page of history and recurses while a next page token is returned, appending
        /// every entry to _histories. A response without History ends the chain without touching
        /// NewHistory. Each call assigns NewHistory after its recursive call returns, so the value
        /// left is the HistoryId of the first page's response.
        /// </summary>
        private void PopulateHistoryList(ulong? newHistoryId, string pageToken)
        {
            const string methodname = "PopulateHistoryList";
            _logger.EntryMessage(_className, methodname);
           
            var history = HistoryListRequest(newHistoryId, pageToken);
            if (history == null || history.History == null)
            {
                return;
            }
            foreach (var historyItem in history.History)
            {
                _histories.Add(historyItem);
            }
            if (!string.IsNullOrWhiteSpace(history.NextPageToken))
            {
                _logger.Info(_className, methodname, "Requesting messages from next page.");
                PopulateHistoryList(newHistoryId, history.NextPageToken);
            }
            _logger.Info(_className, methodname, $"History bookmark: {history.HistoryId}");
            _gmailErsResponse.NewHistory = history.HistoryId;
            _logger.ExitMessage(_className, methodname);
        }

        /// <summary>
        /// Lists inbox history of type MessageAdded from the start id, up to 500 entries per page,
        /// for the given page token (empty for the first page).
        /// </summary>
        private ListHistoryResponse HistoryListRequest(ulong? newHistoryId, string pageToken)
        {
            var methodname = "HistoryListRequest";
            _logger.EntryMessage(_className, methodname);
            try
            {
                _logger.Info(_className, methodname, $"Getting inbox messages for {_accountName}, History: {newHistoryId}");
                var request = Service.Users.History.List("me");
                request.HistoryTypes = UsersResource.HistoryResource.ListRequest.HistoryTypesEnum.MessageAdded;
                request.LabelId = "INBOX";
                request.MaxResults = 500;
                request.StartHistoryId = newHistoryId;
                request.PageToken = pageToken;
                return request.Execute();
            }
            catch (GoogleApiException ex)
            {
                // The log treats a 404 as an expired start id. The account's stored history is
                // updated with an empty string, and ReadEmails treats a blank history by starting
                // from the profile's current id. The exception is still rethrown, so this read
                // fails.
                if(ex.HttpStatusCode==HttpStatusCode.NotFound)
                {
                    _logger.Error(_className, methodname, ex.Message);
                    _logger.Error(_className, methodname, "Expired history, obtaining new history");
                    var dao = new KSDAO.ERSDAO(_logger);
                    dao.UpdateEmailAccountHistory(_accountId, string.Empty, false);
                }
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged with a request to re-enable the account, and then
                // rethrown.
                _logger.Error(_className, methodname, ex.Message);
                _logger.Error(_className, methodname, "An error has occurred, please disable and enable the Email Response System for this account. Account: "+_accountName);
                throw;
            }
           
        }

        /// <summary>
        /// Fetches one message in Full format, which includes the payload headers, body data and
        /// part tree that PopulateMessage reads, and appends the mapped result to _emailMessages.
        /// </summary>
        private void GetMessageRequest(Message message)
        {
            var methodname = "GetMessageRequest";
            _logger.EntryMessage(_className, methodname);
            try
            {
                _logger.Info(_className, methodname, $"Getting Message information.");
                var request = Service.Users.Messages.Get("me", message.Id);
                request.Format = UsersResource.MessagesResource.GetRequest.FormatEnum.Full;
                var msg = request.Execute();
                _emailMessages.Add(PopulateMessage(msg));
            }
            catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
            {
                // A message deleted since it was listed can never be read; it is skipped.
                _logger.Warning(_className, methodname, _accountName + ": Message " + message.Id + " no longer exists and is skipped.");
            }
            catch (Exception ex)
            {
                // Any other failure is rethrown and ends the whole ReadEmails call, so messages
                // mapped before it are not returned.
                _logger.Warning(_className, methodname, _accountName + ": Was not possible to retrieve message "+ message.Id  + " information.");
                _logger.Error(_className, methodname, ex);
                throw;
            } 
            _logger.ExitMessage(_className, methodname);
        }

        private void GetMessagesByHistory(IList<Message> messages)
        {
            const string methodname = "GetMessagesByHistory";
            _logger.EntryMessage(_className, methodname);
            foreach (var message in messages)
            {
                GetMessageRequest(message);
            }
            // This is reassigned after each history entry, but always to the same list, so the
            // response ends up with every message mapped in this read.
            _gmailErsResponse.EmailSchemas = _emailMessages;
            _logger.ExitMessage(_className, methodname);
        }

        /// <summary>
        /// Builds an EmailSchema from a Full-format message. The body comes from the payload itself
        /// when it carries data; otherwise it comes from the first part, following first children
        /// downward. Attachments are collected only in the multipart case, and only when
        /// _refuseAttachments is false.
        /// </summary>
        private EmailSchema PopulateMessage(Message msg)
        {
            var methodname = "PopulateMessage";
            _logger.EntryMessage(_className, methodname);
            var email = new EmailSchema();
            email.AccountId = _accountId;
            email.AccountName = _accountName;
            email.LoginName = _loginName;
            email.MessageId = msg.Id;
            _logger.Info(_className, methodname, $"Email: {_accountName}, Refuse Attachments: {_refuseAttachments}");
            if (!string.IsNullOrEmpty(msg.Payload.Body.Data))
            {
                var body = msg.Payload.Body.Data;
                email.Message = Base64Decode(body);
            }
            else if (msg.Payload.Parts != null && msg.Payload.Parts.Count > 0)
            {
                email.Message = FindMessageOnBodyParts(msg.Payload.Parts[0]);
                // With the html format setting, a second top-level part of type text/html replaces
                // the first part's text. An example is a multipart/alternative message with plain
                // text first and HTML second.
                if (msg.Payload.Parts.Count > 1 && _messageFormat == "html" && msg.Payload.Parts[1].MimeType == "text/html")
                {
                    email.Message = FindMessageOnBodyParts(msg.Payload.Parts[1]);
                }
                if (!_refuseAttachments)
                {
                    // Only top-level parts are scanned, so attachments nested inside a sub-part
                    // are not picked up.
                    email.Attachments = GetEmailAttachments(email, msg.Payload.Parts, msg.Id);
                }
            }
            if (msg.Payload != null && msg.Payload.Headers != null)
            {
                _logger.Info(_className, methodname, _accountName+", mapping message information");
                foreach (var header in msg.Payload.Headers)
                {
                    switch (header.Name)
                    {
                        case "From":
                            try
                            {
                                var address = new MailAddress(header.Value);
                                email.From = address.Address;
                                email.FromName = address.DisplayName;
                            }
                            catch (FormatException)
                            {
                                _logger.Error(_className, methodname, "Invalid Email Sender: " + header.Value);
                                email.From = header.Value;
                                email.FromName = header.Value;
                            }
                            email.FromPath = header.Value;
                            break;

                        case "To":
                            email.To = GetEmails(header.Value);
                            break;

                        // Both spellings of the copy header are matched because header.Name is
                        // compared case-sensitively.
                        case "CC":
                        case "Cc":
                            email.CC = GetEmails(header.Value);
                            break;

                        case "Subject":
                            // A null subject becomes an empty string; the header object itself is
                            // updated before the copy.
                            header.Value = string.IsNullOrEmpty(header.Value) ? string.Empty : header.Value;
                            email.Subject = header.Value;
                            break;

                        case "Date":
                            DateTimeOffset dateTimeOffset;
                            // Parenthesised comments such as (UTC) after the offset are stripped
                            // so that TryParse can read the rest. The time is converted to local
                            // time, and an unparseable value falls back to the current local time.
                            email.ReceivedDate = DateTimeOffset.TryParse(Regex.Replace(header.Value, @"\(.*?\)", ""), out dateTimeOffset)
                                ? dateTimeOffset.LocalDateTime
                                : DateTime.Now;
                            break;
                    }
                }
            }
            return email;
        }

        /// <summary>
        /// Decodes Gmail's URL-safe base64 text to a UTF-8 string. '-' and '_' are mapped back to
        /// '+' and '/', and missing padding is restored from the length. A 6-character input has
        /// remainder 2 and gets "=="; a 7-character one has remainder 3 and gets "=". Null yields
        /// an empty string.
        /// </summary>
        private string Base64Decode(string input)
        {
            const string methodname = "Base64Decode";
            _logger.EntryMessage(_className, methodname);
            if(input!=null)
            {
                var text = input.Replace('_', '/').Replace('-', '+');
                switch (input.Length % 4)
                {
                    case 2:
                        {
                            text += "==";
                            break;
                        }
                    case 3:
                        {
                            text += "=";
                            break;
                        }
                }

                var bytes = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(bytes);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the decoded data of the first part that carries any, looking only at the first
        /// child at each level; siblings are never examined. A part with neither data nor children
        /// yields an empty string.
        /// </summary>
        private string FindMessageOnBodyParts(MessagePart messagePart)
        {
            const string methodname = "FindMessageOnBodyParts";
            _logger.EntryMessage(_className, methodname);
            if (!string.IsNullOrEmpty(messagePart.Body.Data))
            {
                return Base64Decode(messagePart.Body.Data);
            }
            else if (messagePart.Parts != null && messagePart.Parts.Count > 0)
            {
                return FindMessageOnBodyParts(messagePart.Parts[0]);
            }
            return string.Empty;
        }

        /// <summary>
        /// Downloads each top-level part that has both an attachment id and a file name, with one
        /// Attachments.Get request per part. Each download is then passed on to be decoded,
        /// recorded and written to disk. Parts lacking either value, such as inline body text, are
        /// skipped.
        /// </summary>
        private List<PELVONORAttachment> GetEmailAttachments(EmailSchema emailSchema, IList<MessagePart> messageParts, string msgId)
        {
            const string methodname = "GetEmailAttachments";
            _logger.EntryMessage(_className, methodname);
            var pelvoNorAttachments = new List<PELVONORAttachment>();
            foreach (var messagePart in messageParts)
            {
                if (!string.IsNullOrWhiteSpace(messagePart.Body.AttachmentId) && !string.IsNullOrWhiteSpace(messagePart.Filename))
                {
                    _logger.Info(_className, methodname, $"Getting Attachment");
                    var messagePartBodyResponse = Service.Users.Messages.Attachments.Get("me", msgId, messagePart.Body.AttachmentId).Execute();
                    GetAttachmentDetails(pelvoNorAttachments, messagePart, messagePartBodyResponse);
                }
            }
            return pelvoNorAttachments;
        }

        /// <summary>
        /// Splits a To or Cc header on commas and parses each piece with MailAddress. A piece that
        /// fails is kept as it is for address, display name and path, so the result has one entry
        /// per comma-separated piece. A null or empty header gives an empty list.
        /// </summary>
        private List<PELVONORRecipient> GetEmails(string emails)
        {
            const string methodname = "GetEmails";
            _logger.EntryMessage(_className, methodname);
            var addresses = new List<PELVONORRecipient>();
            if (!string.IsNullOrEmpty(emails))
            {
                foreach (var email in emails.Split(','))
                {
                    try
                    {
                        var address = new MailAddress(email);
                        addresses.Add(new PELVONORRecipient { Address = address.Address, DisplayName = address.DisplayName, Path = email });
                    }
                    catch(FormatException)
                    {
                        _logger.Error(_className, methodname, "Invalid Email Recipient: "+email);
                        addresses.Add(new PELVONORRecipient { Address = email, DisplayName = email, Path = email });
                    }
                }
            }
            return addresses;
        }

        /// <summary>
        /// Adds the TRASH label to all listed messages in a single BatchModify call for the
        /// authenticated user; an empty list sends no request. Errors are logged and rethrown.
        /// </summary>
        public void MoveEmailsToTrash(List<KSInbox> emailsList)
        {
            const string methodname = "MoveEmailsToTrash";
            _logger.EntryMessage(_className, methodname);
            try
            {
                var messagesToMove = new List<string>();
                var newLabels = new List<string> { "TRASH" };
                var emailAccountInfo = new BatchModifyMessagesRequest();
                if (emailsList.Count > 0)
                {
                    foreach (var message in emailsList)
                    {
                        messagesToMove.Add(message.MessageId);
                        emailAccountInfo.AddLabelIds = newLabels;
                        emailAccountInfo.Ids = messagesToMove;
                    }
                    Service.Users.Messages.BatchModify(emailAccountInfo, "me").Execute();
                }
            }
            catch(Exception e)
            {
                _logger.Error(_className, methodname, e.Message);
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, methodname);
            }
        }

        /// <summary>
        /// Decodes the downloaded URL-safe base64 data to bytes and splits the part's file name
        /// into name and extension. It then records the configured folder as the location, adds the
        /// attachment to the list and writes it to disk. A null part or download adds nothing.
        /// </summary>
        private void GetAttachmentDetails(List<PELVONORAttachment> pelvoNorAttachments, MessagePart messagePart, MessagePartBody attachment)
        {
            const string methodname = "GetAttachmentDetails";
            _logger.EntryMessage(_className, methodname);
            if (messagePart != null && attachment != null)
            {
                var pelvoNorAttachment = new PELVONORAttachment();
                attachment.Data = attachment.Data.Replace('-', '+');
                attachment.Data = attachment.Data.Replace('_', '/');

                pelvoNorAttachment.Content = Convert.FromBase64String(attachment.Data);
                pelvoNorAttachment.Extension = Path.GetExtension(messagePart.Filename);
                pelvoNorAttachment.Location = _fileLocation;
                pelvoNorAttachment.MIMEType = messagePart.MimeType;
                // For report.pdf, Name becomes "report" and Extension becomes ".pdf" with its dot,
                // and SaveAttachments joins the two back together.
                pelvoNorAttachment.Name = Path.GetFileNameWithoutExtension(messagePart.Filename);
                _logger.Info(_className, methodname, _accountName + ": Uploading Attachment to "+pelvoNorAttachment.Location);
                pelvoNorAttachments.Add(pelvoNorAttachment);

                SaveAttachments(pelvoNorAttachment);
            }
        }

        /// <summary>
        /// Writes the content to the configured folder under the original file name, replacing any
        /// file of that name already there. Errors are logged and not rethrown, so the attachment
        /// stays in the returned list even when no file was written.
        /// </summary>
        private void SaveAttachments(PELVONORAttachment pelvoNorAttachment)
        {
            var methodname = "SaveAttachments";
            _logger.EntryMessage(_className, methodname);
            try
            {
                // A name without an extension is used alone; otherwise Name plus Extension
                // restores the full name, such as report.pdf.
                var fileName = string.IsNullOrWhiteSpace(pelvoNorAttachment.Extension) ? pelvoNorAttachment.Name : pelvoNorAttachment.Name + pelvoNorAttachment.Extension;
                File.WriteAllBytes(Path.Combine(pelvoNorAttachment.Location, fileName), pelvoNorAttachment.Content);
            }
            catch(Exception ex)
            {
                _logger.Error(_className, methodname, ex.Message);
            }
        }

        public void DeleteEmails(List<KSInbox> inboxMessages)
        {
            var methodname = "DeleteEmails";
            var emailsToDelete = Newtonsoft.Json.JsonConvert.SerializeObject((new { route = "deleteditems" }));
            _logger.EntryMessage(_className, methodname);
            // An empty list does nothing, not even the exit log entry; exceptions raised inside
            // the loop are logged and not rethrown.
            if (inboxMessages.Count > 0)
            {
                try
                {
                    foreach (var emailMsg in inboxMessages)
                    {
                        Service.Users.Messages.Delete(_accountName, emailMsg.MessageId);                       
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(_className, methodname, ex.Message);
                }
                finally
                {
                    _logger.ExitMessage(_className, methodname);
                }

            }
        }
    }
}
