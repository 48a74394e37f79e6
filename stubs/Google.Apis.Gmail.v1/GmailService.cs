// Stand-in for the Gmail API client (Google.Apis.Gmail.v1, not served): the service, resources
// and requests that PrinoNor (Gmail mailbox reading for ERS) calls. There is no Gmail service
// here: each request, when executed, fails the way an unreachable service does.
using System;
using System.Net.Http;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;

namespace Google.Apis.Gmail.v1
{
    public class GmailService
    {
        public GmailService(BaseClientService.Initializer initializer)
        {
            Initializer = initializer;
            Users = new UsersResource(this);
        }

        public BaseClientService.Initializer Initializer { get; private set; }
        public string BaseUri { get { return "https://gmail.googleapis.com/"; } }
        public UsersResource Users { get; private set; }
    }

    /// <summary>A Gmail request; Execute fails as an unreachable service would.</summary>
    public abstract class GmailRequest<TResponse>
    {
        protected GmailRequest(GmailService service, string method, string path)
        {
            Service = service;
            HttpMethod = method;
            Path = path;
        }

        public GmailService Service { get; private set; }
        public string HttpMethod { get; private set; }
        public string Path { get; private set; }

        /// <summary>
        /// Every call throws HttpRequestException naming the request path, and no server is
        /// contacted. All request properties, such as the start history id, page token and format,
        /// are ignored. The real client sends the HTTP request and returns the parsed response.
        /// </summary>
        public TResponse Execute()
        {
            throw new HttpRequestException("The Gmail service at " + Service.BaseUri + "gmail/v1/" + Path + " could not be reached.");
        }
    }

    public class UsersResource
    {
        private readonly GmailService _service;

        public UsersResource(GmailService service)
        {
            _service = service;
            History = new HistoryResource(service);
            Messages = new MessagesResource(service);
        }

        public HistoryResource History { get; private set; }
        public MessagesResource Messages { get; private set; }

        public GetProfileRequest GetProfile(string userId) { return new GetProfileRequest(_service, userId); }

        public class GetProfileRequest : GmailRequest<Profile>
        {
            public GetProfileRequest(GmailService service, string userId) : base(service, "GET", "users/" + userId + "/profile") { }
        }

        public class HistoryResource
        {
            private readonly GmailService _service;
            public HistoryResource(GmailService service) { _service = service; }

            public ListRequest List(string userId) { return new ListRequest(_service, userId); }

            public class ListRequest : GmailRequest<ListHistoryResponse>
            {
                public ListRequest(GmailService service, string userId) : base(service, "GET", "users/" + userId + "/history") { }

                public enum HistoryTypesEnum { LabelAdded, LabelRemoved, MessageAdded, MessageDeleted }

                public HistoryTypesEnum? HistoryTypes { get; set; }
                public string LabelId { get; set; }
                public long? MaxResults { get; set; }
                public ulong? StartHistoryId { get; set; }
                public string PageToken { get; set; }
            }
        }

        public class MessagesResource
        {
            private readonly GmailService _service;

            public MessagesResource(GmailService service)
            {
                _service = service;
                Attachments = new AttachmentsResource(service);
            }

            public AttachmentsResource Attachments { get; private set; }

            public GetRequest Get(string userId, string id) { return new GetRequest(_service, userId, id); }
            public DeleteRequest Delete(string userId, string id) { return new DeleteRequest(_service, userId, id); }
            public BatchModifyRequest BatchModify(BatchModifyMessagesRequest body, string userId) { return new BatchModifyRequest(_service, body, userId); }

            public class GetRequest : GmailRequest<Message>
            {
                public GetRequest(GmailService service, string userId, string id) : base(service, "GET", "users/" + userId + "/messages/" + id) { }

                public enum FormatEnum { Minimal, Full, Raw, Metadata }

                public FormatEnum? Format { get; set; }
            }

            public class DeleteRequest : GmailRequest<string>
            {
                public DeleteRequest(GmailService service, string userId, string id) : base(service, "DELETE", "users/" + userId + "/messages/" + id) { }
            }

            public class BatchModifyRequest : GmailRequest<string>
            {
                public BatchModifyRequest(GmailService service, BatchModifyMessagesRequest body, string userId) : base(service, "POST", "users/" + userId + "/messages/batchModify") { Body = body; }
                public BatchModifyMessagesRequest Body { get; private set; }
            }

            public class AttachmentsResource
            {
                private readonly GmailService _service;
                public AttachmentsResource(GmailService service) { _service = service; }

                public GetRequest Get(string userId, string messageId, string id) { return new GetRequest(_service, userId, messageId, id); }

                public class GetRequest : GmailRequest<MessagePartBody>
                {
                    public GetRequest(GmailService service, string userId, string messageId, string id)
                        : base(service, "GET", "users/" + userId + "/messages/" + messageId + "/attachments/" + id) { }
                }
            }
        }
    }
}
