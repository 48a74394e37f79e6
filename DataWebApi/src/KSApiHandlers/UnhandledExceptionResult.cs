/*
 * Action result that wraps an already built response so the exception handler can give it to Web
 * API. Executing it just returns that response as a completed task.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.UI;

namespace DataWebApi.KSApiHandlers
{
    public class UnhandledExceptionResult : IHttpActionResult
    {
        private readonly HttpRequestMessage _request;
        private readonly HttpResponseMessage _httpResponseMessage;

        public UnhandledExceptionResult(HttpRequestMessage request, HttpResponseMessage
            httpResponseMessage)
        {
            _request = request;
            _httpResponseMessage = httpResponseMessage;
        }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            // Nothing runs asynchronously, and the cancellation token is not consulted.
            return Task.FromResult(_httpResponseMessage);
        }
    }
}
