/*
 * Data carriers for mail results, with no methods. EmailSchema describes one message and holds
 * PELVONORRecipient sequences for To and CC and a PELVONORAttachment sequence for files.
 * GmailERSResponse returns a list of EmailSchema with an account id and a NewHistory value.
 * PELVONORResponse instead returns a list of KSInbox with a string History, an account id and an
 * error message and code.
 */
using KSEnum;
using GarbeTec;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection.Emit;
using System.Security.AccessControl;
using System.Security.Cryptography;

namespace MitaVel.ERS
{
    public class PELVONORRecipient
    {
        public string Address { get; set; }
        public string DisplayName { get; set; }
        public string Path { get; set; }
    }

    public class PELVONORAttachment
    {
        public string Name { get; set; }
        public byte[] Content { get; set; }

        public string MIMEType { get; set; }

        public string Location { get; set; }

        public string Extension { get; set; }

    }
    public class PELVONORResponse
    {
        public List<KSInbox> EmailList { get; set; }
        public string History { get; set; }
        public int AccountId { get; set; }
        /// <summary>Gets or sets the Error Message that may have occurred when deserializing the result.</summary>
        public string ErrorMessage { get; set; }
        /// <summary>The error code, which may indicate what specifically went wrong.</summary>
        public Int32 ErrorCode { get; set; }
    }

    public class GmailERSResponse
    {
        public List<EmailSchema> EmailSchemas { get; set; }
        /// <summary>
        /// Nullable, so a response without a history value reads as null rather than 0;
        /// PELVONORResponse keeps its History as a string instead.
        /// </summary>
        public ulong? NewHistory { get; set; }
        public int AccountId { get; set; }
    }

    public class EmailSchema : IEmailSchema, IEmailServiceAccount, IRecipientsHolder
    {
        public IEnumerable<PELVONORRecipient> To { get; set; }
        public IEnumerable<PELVONORRecipient> CC { get; set; }
        public int AccountId { get; set; }
        public string AccountName { get; set; }
        public string LoginName { get; set; }
        /// <summary>
        /// The sender is split across From, FromName and FromPath, parallel to Address, DisplayName
        /// and Path on PELVONORRecipient; SentDate and ReceivedDate are nullable.
        /// </summary>
        public string From { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public DateTime? SentDate { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public string MessageId { get; set; }
        public string FromName { get; set; }
        public IEnumerable<PELVONORAttachment> Attachments { get; set; }
        public string FromPath { get; set; }
    }
}
