// Stand-in for the Microsoft Graph client library: requests. A request builds its HTTP message
// (query and header options, authentication) and then fails as an unreachable service would,
// since no Graph service can be reached from here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    /// <summary>
    /// Request types turn their query and header options into an HttpRequestMessage, but every
    /// GetAsync and PostAsync ends in SendAsync, which authenticates the message and then throws,
    /// so unlike the Graph library nothing is sent and no page or batch response is ever returned.
    /// </summary>
    public abstract class Option
    {
        protected Option(string name, string value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public class QueryOption : Option
    {
        public QueryOption(string name, string value) : base(name, value) { }
    }

    public class HeaderOption : Option
    {
        public HeaderOption(string name, string value) : base(name, value) { }
    }

    public class BaseRequest
    {
        private readonly List<Option> _options;

        public BaseRequest(string requestUrl, IBaseClient client, IEnumerable<Option> options)
        {
            RequestUrl = requestUrl;
            Client = client;
            _options = options == null ? new List<Option>() : options.ToList();
        }

        public string RequestUrl { get; private set; }
        public IBaseClient Client { get; private set; }
        public string Method { get; set; } = "GET";

        public HttpRequestMessage GetHttpRequestMessage()
        {
            var query = string.Join("&", _options.OfType<QueryOption>()
                .Select(o => o.Name + "=" + Uri.EscapeDataString(o.Value ?? "")));
            var url = string.IsNullOrEmpty(query) ? RequestUrl : RequestUrl + (RequestUrl.Contains("?") ? "&" : "?") + query;
            var message = new HttpRequestMessage(new HttpMethod(Method), url);
            foreach (var header in _options.OfType<HeaderOption>())
            {
                message.Headers.TryAddWithoutValidation(header.Name, header.Value);
            }
            return message;
        }

        /// <summary>Authenticates the request, then fails: the Graph service is not reachable.</summary>
        protected async Task<T> SendAsync<T>()
        {
            var message = GetHttpRequestMessage();
            if (Client != null && Client.AuthenticationProvider != null)
            {
                await Client.AuthenticationProvider.AuthenticateRequestAsync(message);
            }
            throw ServiceException.Unreachable(message.RequestUri);
        }
    }

    public interface IMessageDeltaRequest
    {
        Task<IMessageDeltaCollectionPage> GetAsync();
    }

    public class MessageDeltaRequest : BaseRequest, IMessageDeltaRequest
    {
        public MessageDeltaRequest(string requestUrl, IBaseClient client, IEnumerable<Option> options) : base(requestUrl, client, options) { }
        public Task<IMessageDeltaCollectionPage> GetAsync() { return SendAsync<IMessageDeltaCollectionPage>(); }
    }

    public class MessageAttachmentsCollectionRequest : BaseRequest
    {
        public MessageAttachmentsCollectionRequest(string requestUrl, IBaseClient client, IEnumerable<Option> options) : base(requestUrl, client, options) { }
        public Task<IMessageAttachmentsCollectionPage> GetAsync() { return SendAsync<IMessageAttachmentsCollectionPage>(); }
    }

    public class MessageMoveRequest : BaseRequest
    {
        public MessageMoveRequest(string requestUrl, IBaseClient client, IEnumerable<Option> options) : base(requestUrl, client, options) { Method = "POST"; }
    }

    public class UserSendMailRequest : BaseRequest
    {
        public UserSendMailRequest(string requestUrl, IBaseClient client, IEnumerable<Option> options) : base(requestUrl, client, options) { Method = "POST"; }
        public Task PostAsync() { return SendAsync<object>(); }
    }

    public class BatchRequest : BaseRequest
    {
        public BatchRequest(string requestUrl, IBaseClient client, IEnumerable<Option> options) : base(requestUrl, client, options) { Method = "POST"; }
        /// <summary>
        /// The batch content argument is ignored, whereas the library serializes its steps into the
        /// POST body.
        /// </summary>
        public Task<BatchResponseContent> PostAsync(BatchRequestContent batchRequestContent) { return SendAsync<BatchResponseContent>(); }
    }

    /// <summary>One page of a collection; AdditionalData carries @odata.nextLink / @odata.deltaLink.</summary>
    public class CollectionPage<T> : List<T>
    {
        public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();
    }

    public interface IMessageDeltaCollectionPage : IList<Message>
    {
        IMessageDeltaRequest NextPageRequest { get; }
        IDictionary<string, object> AdditionalData { get; set; }
        void InitializeNextPageRequest(IBaseClient client, string nextPageLinkString);
    }

    public class MessageDeltaCollectionPage : CollectionPage<Message>, IMessageDeltaCollectionPage
    {
        public IMessageDeltaRequest NextPageRequest { get; private set; }

        public void InitializeNextPageRequest(IBaseClient client, string nextPageLinkString)
        {
            NextPageRequest = string.IsNullOrEmpty(nextPageLinkString) ? null : new MessageDeltaRequest(nextPageLinkString, client, null);
        }
    }

    public interface IMessageAttachmentsCollectionPage : IList<Attachment>
    {
        IDictionary<string, object> AdditionalData { get; set; }
    }

    public class MessageAttachmentsCollectionPage : CollectionPage<Attachment>, IMessageAttachmentsCollectionPage { }

    public class BatchRequestStep
    {
        public BatchRequestStep(string requestId, HttpRequestMessage request)
        {
            RequestId = requestId;
            Request = request;
        }

        public string RequestId { get; private set; }
        public HttpRequestMessage Request { get; private set; }
    }

    /// <summary>The steps of one JSON batch, numbered "1", "2", ... in the order added.</summary>
    public class BatchRequestContent
    {
        private readonly Dictionary<string, BatchRequestStep> _steps = new Dictionary<string, BatchRequestStep>();

        public IReadOnlyDictionary<string, BatchRequestStep> BatchRequestSteps { get { return _steps; } }

        public string AddBatchRequestStep(HttpRequestMessage httpRequestMessage)
        {
            // Ids come from the current step count, whereas the library gives each step added from
            // a bare HttpRequestMessage a new GUID.
            var id = (_steps.Count + 1).ToString();
            _steps.Add(id, new BatchRequestStep(id, httpRequestMessage));
            return id;
        }
    }

    public class BatchResponseContent
    {
        private readonly Dictionary<string, HttpResponseMessage> _responses;

        public BatchResponseContent(Dictionary<string, HttpResponseMessage> responses)
        {
            _responses = responses ?? new Dictionary<string, HttpResponseMessage>();
        }

        public Task<Dictionary<string, HttpResponseMessage>> GetResponsesAsync()
        {
            return Task.FromResult(new Dictionary<string, HttpResponseMessage>(_responses));
        }

        public Task<HttpResponseMessage> GetResponseByIdAsync(string requestId)
        {
            HttpResponseMessage response;
            _responses.TryGetValue(requestId, out response);
            return Task.FromResult(response);
        }
    }

    public class Error
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }

    public class ServiceException : Exception
    {
        public ServiceException(Error error, Exception innerException = null)
            : base(error == null ? null : "Code: " + error.Code + "\nMessage: " + error.Message, innerException)
        {
            Error = error;
        }

        public Error Error { get; private set; }

        internal static ServiceException Unreachable(Uri uri)
        {
            var inner = new HttpRequestException("The Microsoft Graph service at " + uri + " could not be reached.");
            return new ServiceException(new Error { Code = "generalException", Message = "An error occurred sending the request." }, inner);
        }
    }
}
