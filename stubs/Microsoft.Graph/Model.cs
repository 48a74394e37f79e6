// Stand-in for the Microsoft Graph client library: the mail model types that PrinoNor reads.
using System;
using System.Collections.Generic;

namespace Microsoft.Graph
{
    /// <summary>
    /// Plain property holders; unlike the Graph library's model classes, they carry only the
    /// properties shown, with no AdditionalData bag and no shared entity base class.
    /// </summary>
    public class EmailAddress
    {
        public string Address { get; set; }
        public string Name { get; set; }
    }

    public class Recipient
    {
        public EmailAddress EmailAddress { get; set; }
    }

    public enum BodyType
    {
        Text,
        Html
    }

    public class ItemBody
    {
        public BodyType? ContentType { get; set; }
        public string Content { get; set; }
    }

    public class Message
    {
        public string Id { get; set; }
        public Recipient From { get; set; }
        public IEnumerable<Recipient> ToRecipients { get; set; }
        public IEnumerable<Recipient> CcRecipients { get; set; }
        public IEnumerable<Recipient> BccRecipients { get; set; }
        public IEnumerable<Recipient> ReplyTo { get; set; }
        public IMessageAttachmentsCollectionPage Attachments { get; set; }
        public string Subject { get; set; }
        public DateTimeOffset? SentDateTime { get; set; }
        public DateTimeOffset? ReceivedDateTime { get; set; }
        public ItemBody Body { get; set; }
    }

    public class Attachment
    {
        public string ODataType { get; set; }
        public string Id { get; set; }
        public bool? IsInline { get; set; }
        public string Name { get; set; }
        public string ContentType { get; set; }
    }

    public class FileAttachment : Attachment
    {
        public byte[] ContentBytes { get; set; }
        public string ContentId { get; set; }
    }
}
