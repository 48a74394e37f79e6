/*
 * Wraps an already prepared string as a Web API action result. The constructor stores the text and
 * the request, and ExecuteAsync hands back a completed task whose response carries that text as
 * content.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace DataWebApi.Controllers.Implementations
{
    public class WebApiCallResult: IHttpActionResult
    {
        private string _value;
        private HttpRequestMessage _request;

        public WebApiCallResult(string value, HttpRequestMessage request)
        {
            this._value = value;
            this._request = request;
        }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            // The response keeps its default 200 status, and its RequestMessage links it back to
            // the originating request.
            return Task.FromResult(new HttpResponseMessage()
            {
                RequestMessage = _request,
                Content = new StringContent(_value)
            });
        }
    }
}
