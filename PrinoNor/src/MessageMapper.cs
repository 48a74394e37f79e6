/*
 * Converts mail data between shapes: provider-side EmailSchema records become KSInbox rows, and an
 * EmailTransport configuration becomes a PELVONORTransport. Recipient and attachment lists are
 * flattened into semicolon-terminated strings by the helper methods, which MapMessages calls once
 * per message. Every method logs entry through the shared logger. GetRecipients, MapMessages and
 * MapEmailTransport also log and rethrow any exception.
 */
using KSContracts;
using MitaVel;
using MitaVel.ERS;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrinoNor
{
    public class MessageMapper
    {
        private readonly IKSLogger _logger;
        private readonly string _className = nameof(MessageMapper);
        public MessageMapper(IKSLogger logger)
        {
            _logger = logger;
        }
        /// <summary>
        /// Joins addresses with a separator after each one: two recipients a and b give "a;b;". A
        /// null list gives an empty string, and so does an empty one.
        /// </summary>
        public string GetRecipients(IEnumerable<PELVONORRecipient> recipients)
        {
            string _methodName = nameof(GetRecipients);
            _logger.EntryMessage(_className, _methodName);
            var result = string.Empty;
            try
            {
                if (recipients == null) return result;
                foreach (var recipient in recipients)
                {
                    result = result + recipient.Address + ";";
                }
                return result;
            }
            catch (Exception exception)
            {
                _logger.Error(_className, _methodName, exception);
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, _methodName);
            }
        }

        /// <summary>
        /// Returns an empty list for a null input. Entries with a null or empty From are dropped,
        /// so the result can be shorter than the input, and the rest keep their order.
        /// </summary>
        public List<KSInbox> MapMessages(List<EmailSchema> emailSchemas)
        {
            string _methodName = nameof(MapMessages);
            _logger.EntryMessage(_className, _methodName);
            var ksInboxes = new List<KSInbox>();
            try
            {
                if (emailSchemas != null)
                {
                    // ForEach runs over the list in order; an exception from one entry ends the
                    // whole mapping and is rethrown, so no partial list is returned.
                    emailSchemas.ForEach(emailSchema =>
                    {
                        if (!string.IsNullOrEmpty(emailSchema.From))
                        {
                            // A null Subject becomes empty, and the same body fills both Message
                            // and PlainTextMessage. Received keeps only the date part of
                            // ReceivedDate, or null when it is null. A null attachment list yields
                            // a count of 0 and empty path and name strings.
                            var ksInbox = new KSInbox
                            {
                                AccountId = emailSchema.AccountId,
                                AccountName = emailSchema.AccountName,
                                LoginName = emailSchema.LoginName,
                                From = emailSchema.From,
                                To = GetRecipients(emailSchema.To),
                                CC = GetRecipients(emailSchema.CC),
                                Subject = emailSchema.Subject == null ? "" : emailSchema.Subject,
                                Message = emailSchema.Message,
                                PlainTextMessage = emailSchema.Message,
                                SentDate = emailSchema.SentDate,
                                ReceivedDate = emailSchema.ReceivedDate,
                                Received = emailSchema.ReceivedDate?.Date,
                                MessageId = emailSchema.MessageId,
                                FromName = emailSchema.FromName,
                                AttachmentCount = emailSchema.Attachments == null ? 0 : emailSchema.Attachments.Count(),
                                AttachmentFiles = GetAttachments(emailSchema.Attachments),
                                AttachmentNames = GetAttachmentsNames(emailSchema.Attachments)
                            };
                            ksInboxes.Add(ksInbox);
                        }
                    });
                }
                return ksInboxes;
            }
            catch (Exception exception)
            {
                _logger.Error(_className, _methodName, exception);
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, _methodName);
            }
        }
        /// <summary>
        /// AccountName and LoginName both take the transport's LoginName, and RefuseAttachments
        /// comes from Poprefuseatt. A null emailTransport throws a NullReferenceException, which is
        /// logged and rethrown.
        /// </summary>
        public PELVONORTransport MapEmailTransport(EmailTransport emailTransport)
        {
            string _methodName = nameof(MapEmailTransport);
            _logger.EntryMessage(_className, _methodName);
            try
            {
                return new PELVONORTransport
                {
                    AccountId = emailTransport.Id,
                    AccountName = emailTransport.LoginName,
                    LoginName = emailTransport.LoginName,
                    AccessToken = emailTransport.AccessToken,
                    MailType = emailTransport.SMTPServerType,
                    History = emailTransport.History,
                    TenantId = emailTransport.TenantId,
                    ClientId = emailTransport.ClientId,
                    ClientSecret = emailTransport.ClientSecret,
                    RefuseAttachments = emailTransport.Poprefuseatt,
                    OAUTH2MessageFormat = emailTransport.OAUTH2MessageFormat,
                    AuthFlow = emailTransport.AuthFlow,
                    LastDeltaRequest = emailTransport.LastDeltaRequest,
                    NeedsRecovery = emailTransport.NeedsRecovery
                };
            }
            catch (Exception exception)
            {
                _logger.Error(_className, _methodName, exception);
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, _methodName);
            }
        }


        /// <summary>
        /// Builds one path per attachment as Location, a backslash, Name and Extension, each
        /// followed by ";": Location dir, Name report and Extension .pdf give "dir\report.pdf;".
        /// The backslash is fixed, and an empty Extension simply adds nothing.
        /// </summary>
        public string GetAttachments(IEnumerable<PELVONORAttachment> attachments)
        {
            string _methodName = nameof(GetAttachments);
            _logger.EntryMessage(_className, _methodName);
            string result = string.Empty;
            if (attachments != null)
            {
                foreach (var attachment in attachments)
                {
                    result = result + attachment.Location + "\\" + attachment.Name + attachment.Extension + ";";
                }
            }
            return result;
        }

        /// <summary>
        /// Lists names without extensions, each followed by ";", in the same order as
        /// GetAttachments, so the two strings line up entry by entry. Null gives an empty string.
        /// </summary>
        public string GetAttachmentsNames(IEnumerable<PELVONORAttachment> attachments)
        {
            string _methodName = nameof(GetAttachmentsNames);
            _logger.EntryMessage(_className, _methodName);
            string result = string.Empty;
            if (attachments != null)
            {
                foreach (var attachment in attachments)
                {
                    result = result + attachment.Name + ";";
                }
            }
            return result;
        }

    }
}
