/*
 * Models one received or sent message together with the mail account it passed through. KSInbox
 * extends HistoryItem and implements IEmailSchema and IEmailServiceAccount, so code can treat it
 * only as an email (sender, subject, body) or only as an account reference. Addresses are held as
 * single strings here, unlike the collections in IRecipientsHolder.
 */
using System;
using System.Collections.Generic;

namespace MitaVel.ERS
{
    public class KSInbox : HistoryItem, IEmailSchema, IEmailServiceAccount
    {
        public string To { get; set; }
        public string CC { get; set; }
        public string BCC { get; set; }
        public string From { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public string PlainTextMessage { get; set; }
        public int AccountId { get; set; }
        public string AccountName { get; set; }
        public string LoginName { get; set; }
        /// <summary>
        /// SentDate, ReceivedDate and Received are nullable, so null means the date was never set.
        /// </summary>
        public DateTime? SentDate { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public DateTime? Received { get; set; }
        public string MessageId { get; set; }
        public string FromName { get; set; }
        public string Charset { get; set; }
        public string FromPath { get; set; }
        public string RawHeader { get; set; }
        /// <summary>
        /// Attachments appear both as objects and as a count plus file and name strings. All of
        /// these are plain properties, so nothing here keeps them in step.
        /// </summary>
        public IEnumerable<PELVONORAttachment> Attachments { get; set; }
        public string Priority { get; set; }
        public string UidOnServer { get; set; }
        public int AttachmentCount { get; set; }
        public string AttachmentFiles { get; set; }
        public string AttachmentNames { get; set; }
        bool _isSMTP;
        /// <summary>
        /// IsSTMP stores its value in the _isSMTP field instead of an auto property.
        /// </summary>
        public bool IsSTMP { get { return _isSMTP; } set { _isSMTP = value; } }
    }

    public interface IEmailSchema
    {
        string From { get; set; }
        string Subject { get; set; }
        string Message { get; set; }
    }

    public interface IEmailServiceAccount
    {
        int AccountId { get; set; }
        string AccountName { get; set; }
        string LoginName { get; set; }
    }
}
