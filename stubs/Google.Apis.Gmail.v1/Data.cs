// Stand-in for the Gmail API client (Google.Apis.Gmail.v1, not served): the data types PrinoNor reads.
using System.Collections.Generic;

namespace Google.Apis.Gmail.v1.Data
{
    public class Profile
    {
        public string EmailAddress { get; set; }
        public ulong? HistoryId { get; set; }
    }

    public class History
    {
        public ulong? Id { get; set; }
        public IList<Message> Messages { get; set; }
    }

    public class ListHistoryResponse
    {
        public IList<History> History { get; set; }
        public ulong? HistoryId { get; set; }
        public string NextPageToken { get; set; }
    }

    public class Message
    {
        public string Id { get; set; }
        public string ThreadId { get; set; }
        public MessagePart Payload { get; set; }
    }

    public class MessagePart
    {
        public string PartId { get; set; }
        public string MimeType { get; set; }
        public string Filename { get; set; }
        public IList<MessagePartHeader> Headers { get; set; }
        public MessagePartBody Body { get; set; }
        public IList<MessagePart> Parts { get; set; }
    }

    public class MessagePartHeader
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class MessagePartBody
    {
        public string AttachmentId { get; set; }
        public string Data { get; set; }
        public int? Size { get; set; }
    }

    public class BatchModifyMessagesRequest
    {
        public IList<string> Ids { get; set; }
        public IList<string> AddLabelIds { get; set; }
        public IList<string> RemoveLabelIds { get; set; }
    }
}
