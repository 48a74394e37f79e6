// Stand-in for the Microsoft Graph client library: the client, request builders and requests that
// PrinoNor (Outlook mailbox reading for ERS) calls. There is no Graph service here: every request
// is built and authenticated as usual and then fails the way an unreachable service does.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    /// <summary>Authenticates each request through the given delegate.</summary>
    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        private readonly Func<HttpRequestMessage, Task> _authenticate;

        public DelegateAuthenticationProvider(Func<HttpRequestMessage, Task> authenticate)
        {
            _authenticate = authenticate;
        }

        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            return _authenticate == null ? Task.FromResult(0) : _authenticate(request);
        }
    }

    public interface IBaseClient
    {
        string BaseUrl { get; }
        IAuthenticationProvider AuthenticationProvider { get; }
    }

    public class GraphServiceClient : IBaseClient
    {
        public GraphServiceClient(IAuthenticationProvider authenticationProvider)
        {
            AuthenticationProvider = authenticationProvider;
            BaseUrl = "https://graph.microsoft.com/v1.0";
        }

        public string BaseUrl { get; set; }
        public IAuthenticationProvider AuthenticationProvider { get; set; }

        public UsersCollectionRequestBuilder Users { get { return new UsersCollectionRequestBuilder(BaseUrl + "/users", this); } }
        public UserRequestBuilder Me { get { return new UserRequestBuilder(BaseUrl + "/me", this); } }
        public BatchRequestBuilder Batch { get { return new BatchRequestBuilder(BaseUrl + "/$batch", this); } }
    }

    public abstract class BaseRequestBuilder
    {
        protected BaseRequestBuilder(string requestUrl, IBaseClient client)
        {
            RequestUrl = requestUrl;
            Client = client;
        }

        public string RequestUrl { get; private set; }
        public IBaseClient Client { get; private set; }

        /// <summary>
        /// This stub percent-escapes each segment with Uri.EscapeDataString and turns null into an
        /// empty segment; the library's request builders append an id to the URL as given, without
        /// escaping it.
        /// </summary>
        protected string Url(string segment)
        {
            return RequestUrl + "/" + Uri.EscapeDataString(segment ?? "");
        }
    }

    public class UsersCollectionRequestBuilder : BaseRequestBuilder
    {
        public UsersCollectionRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client) { }
        public UserRequestBuilder this[string id] { get { return new UserRequestBuilder(Url(id), Client); } }
    }

    public class UserRequestBuilder : BaseRequestBuilder
    {
        public UserRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client) { }
        public UserMailFoldersCollectionRequestBuilder MailFolders { get { return new UserMailFoldersCollectionRequestBuilder(RequestUrl + "/mailFolders", Client); } }
        public MessagesCollectionRequestBuilder Messages { get { return new MessagesCollectionRequestBuilder(RequestUrl + "/messages", Client); } }
        /// <summary>
        /// The saveToSentItems argument is ignored in this stub and never reaches the request; in
        /// the library it goes into the sendMail request body beside the message.
        /// </summary>
        public UserSendMailRequestBuilder SendMail(Message message, bool? saveToSentItems = null) { return new UserSendMailRequestBuilder(RequestUrl + "/sendMail", Client, message); }
    }

    public class UserSendMailRequestBuilder : BaseRequestBuilder
    {
        private readonly Message _message;
        public UserSendMailRequestBuilder(string requestUrl, IBaseClient client, Message message) : base(requestUrl, client) { _message = message; }
        /// <summary>
        /// The stored message is not passed on here, so the returned request carries no body; the
        /// library's request takes the message (and the save flag) as its request body.
        /// </summary>
        public UserSendMailRequest Request(IEnumerable<Option> options = null) { return new UserSendMailRequest(RequestUrl, Client, options); }
    }

    public class UserMailFoldersCollectionRequestBuilder : BaseRequestBuilder
    {
        public UserMailFoldersCollectionRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client) { }
        public MailFolderRequestBuilder this[string id] { get { return new MailFolderRequestBuilder(Url(id), Client); } }
    }

    public class MailFolderRequestBuilder : BaseRequestBuilder
    {
        public MailFolderRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client) { }
        public MessagesCollectionRequestBuilder Messages { get { return new MessagesCollectionRequestBuilder(RequestUrl + "/messages", Client); } }
    }

    public class MessagesCollectionRequestBuilder : BaseRequestBuilder
    {
        public MessagesCollectionRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client) { }
        public MessageRequestBuilder this[string id] { get { return new MessageRequestBuilder(Url(id), Client); } }
        public MessageDeltaRequestBuilder Delta() { return new MessageDeltaRequestBuilder(RequestUrl + "/delta", Client); }
    }

    public class MessageRequestBuilder : BaseRequestBuilder
    {
        public MessageRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client) { }
        public MessageAttachmentsCollectionRequestBuilder Attachments { get { return new MessageAttachmentsCollectionRequestBuilder(RequestUrl + "/attachments", Client); } }
        public MessageMoveRequestBuilder Move(string destinationId) { return new MessageMoveRequestBuilder(RequestUrl + "/move", Client, destinationId); }
    }

    public class MessageDeltaRequestBuilder : BaseRequestBuilder
    {
        public MessageDeltaRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client) { }
        public IMessageDeltaRequest Request(IEnumerable<Option> options = null) { return new MessageDeltaRequest(RequestUrl, Client, options); }
    }

    public class MessageAttachmentsCollectionRequestBuilder : BaseRequestBuilder
    {
        public MessageAttachmentsCollectionRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client) { }
        public MessageAttachmentsCollectionRequest Request(IEnumerable<Option> options = null) { return new MessageAttachmentsCollectionRequest(RequestUrl, Client, options); }
    }

    public class MessageMoveRequestBuilder : BaseRequestBuilder
    {
        private readonly string _destinationId;
        public MessageMoveRequestBuilder(string requestUrl, IBaseClient client, string destinationId) : base(requestUrl, client) { _destinationId = destinationId; }
        /// <summary>
        /// The destination id kept by the constructor is not handed to the request in this stub;
        /// the library puts it into the move request body as DestinationId.
        /// </summary>
        public MessageMoveRequest Request(IEnumerable<Option> options = null) { return new MessageMoveRequest(RequestUrl, Client, options); }
    }

    public class BatchRequestBuilder : BaseRequestBuilder
    {
        public BatchRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client) { }
        public BatchRequest Request() { return new BatchRequest(RequestUrl, Client, null); }
    }
}
