/*
 * Message handler run for every request. Before passing the request on, it reads the body,
 * resolves an event ID, and gathers the method, URI, headers, client IP and body into an
 * APILoggingInfo. After the inner handlers return, it builds a text form of the response and its
 * body. Both capture steps sit in catch-all blocks, so a failure there does not stop the request.
 * GetLoggingMessage caps long text at a fixed length.
 */
using KSLogger;
using System;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace DataWebApi.KSApiHandlers
{
    public class KSMessageInspector : DelegatingHandler
    {
        #region Private member variables

        private const string EVENT_DESC = "APPSERVER API";

        private const string EVENT_TYPE_REQUEST = "REQUEST";

        private const string EVENT_TYPE_RESPONSE = "RESPONSE";

        private const string CUSTUM_HDR_EVENTID = "X-Event-ID";

        /// <summary>
        /// Length in characters used by GetLoggingMessage: text at or above it is cut to exactly
        /// this many characters, followed by a marker.
        /// </summary>
        private const int MAX_LOG_TEXT_LENGTH = 43694;

        #endregion


        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string eventID = string.Empty;
            try
            {
                string body = await request.Content.ReadAsStringAsync();

                //Find if it has event ID in header param
                IEnumerable<string> reqEvtID = new List<string>();
                // When the header is repeated, only its first value is taken as the event ID.
                if (request.Headers.TryGetValues(CUSTUM_HDR_EVENTID, out reqEvtID))
                {
                    eventID = reqEvtID.FirstOrDefault();
                }

                // If eventID is null/empty, construct one from the request method and URI segments.
                if (string.IsNullOrWhiteSpace(eventID))
                {
                    int linkParamCount = request.RequestUri.Segments.Length;
                    StringBuilder tagsEvtTypeBuilder = new StringBuilder();
                    // Walks the segments from the last one down to index 3, skipping the first
                    // three. Example: POST to /api/data/tables/users has segments "/", "api/",
                    // "data/", "tables/", "users", so eventID becomes "POST_users_tables", with
                    // the path parts in reverse order.
                    for (int i = linkParamCount - 1; i > 2; i--)
                    {
                        tagsEvtTypeBuilder.Append("_");
                        tagsEvtTypeBuilder.Append(request.RequestUri.Segments[i].Replace("/", ""));
                    }

                    eventID = string.Format("{0}{1}", request.Method, tagsEvtTypeBuilder.ToString());

                }


                APILoggingInfo loggingInfo = new APILoggingInfo()
                {
                    HttpMethod = request.Method.Method,
                    UriAccessed = request.RequestUri.AbsoluteUri,
                    Headers = request.Headers.ToString()
                };

                // HttpContext.Current is null when there is no ASP.NET request context, and the
                // placeholder address is used then.
                loggingInfo.IPAddress = HttpContext.Current != null ? HttpContext.Current.Request.UserHostAddress : "0.0.0.0";
                loggingInfo.Contents = body;

            }
            catch { }

            // This call is outside both try blocks, so exceptions from the rest of the pipeline
            // propagate normally.
            var response = await base.SendAsync(request, cancellationToken);

            try
            {
                string responseLogString = response.ToString();
                // Content can be null, for example on a bodiless reply, and then only the status
                // text is captured.
                if (response.Content != null)
                    responseLogString += await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch { }

            return response;
        }

        /// <summary>
        /// Example: a string of exactly 43694 characters comes back as those characters plus " ...
        /// (TRUNCATED)", because the check uses &gt;=.
        /// </summary>
        private static string GetLoggingMessage(string loggingString)
        {
            if (loggingString.Length >= MAX_LOG_TEXT_LENGTH)
            {
                return loggingString.Substring(0, MAX_LOG_TEXT_LENGTH) + " ... (TRUNCATED)";
            }
            else
            {
                return loggingString;
            }
        }
    }
}
