/*
 * Serves the two browser redirect targets of an OAuth 2.0 popup sign-in, one for the authorization
 * code flow and one for the implicit flow. Neither action reads or writes shared state; each
 * builds a small HTML page whose script hands the callback data to the page that opened the popup,
 * then closes the popup. Each action logs entry and exit, and any exception is logged and
 * swallowed, so the caller still receives a response with no content.
 */
namespace DataWebApi.Controllers.Authorization
{
    using DataWebApi.KSAPIFilters;
    using KSLogger;
    using System;
    using System.Collections.Specialized;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Web;
    using System.Web.Http;

    [RoutePrefix("OAuth2")]
    public class OAuth2Controller : ApiController
    {
        /// <summary>
        /// Class name used as the first argument of every log call; the constructor sets it to a
        /// fixed literal.
        /// </summary>
        private string className;

        private KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");

        public OAuth2Controller()
        {
            this.className = "OAuth2Controller";
        }

        [HttpGet]
        [Route("OAuth2")]
        public HttpResponseMessage GetAccessCode(HttpRequestMessage request)
        {
            String methodName = "GetAccessCode";
            logger.EntryMessage(this.className, methodName);
            HttpResponseMessage response = new HttpResponseMessage();

            try
            {

                // The OAuth provider redirects the popup here, so the code, state or error arrive
                // as query parameters on this request's URI.
                var uri = request.RequestUri;
                NameValueCollection queryParams = HttpUtility.ParseQueryString(uri.Query);
                // GetLeftPart(UriPartial.Path) drops the query string, so the authorization code
                // and state are not written to the debug log.
                logger.Debug(this.className, methodName, "Callback: " + uri.GetLeftPart(UriPartial.Path));


                var code = queryParams.Get("code");
                var state = queryParams.Get("state");

                // A missing or empty code is treated as a failed authorization, for example when
                // the provider redirected with an error parameter instead.
                if (!string.IsNullOrEmpty(code))
                {
                    // The doubled braces are literal braces in string.Format.
                    // JavaScriptStringEncode escapes quotes and backslashes, so the code and state
                    // stay inside the single-quoted literals passed to opener.getCode. A null
                    // state becomes an empty string.
                    response.Content = new StringContent(string.Format("<script type=\"text/javascript\"> window.onload = function(e) {{ opener.getCode('{0}','{1}'); window.close(); }}; </script> ", HttpUtility.JavaScriptStringEncode(code), HttpUtility.JavaScriptStringEncode(state)));
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");
                }
                else
                {
                    var error = queryParams.Get("error");
                    logger.Error(this.className, methodName, error);
                    // On failure, the popup closes without calling the opener, so the opener gets
                    // no result.
                    response.Content = new StringContent("<script type =\"text/javascript\"> window.close();  </script>");
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");
                }
            }
            catch (Exception e)
            {
                logger.Error(this.className, methodName, e.ToString());

            }
            finally
            {
                logger.ExitMessage(this.className, methodName);
            }

            return response;
        }
        /// <summary>
        /// The implicit flow returns the token in the URL fragment, which the browser does not send
        /// to the server. The page therefore passes its own location object to
        /// opener.getAccessToken so the opener can read the fragment in the browser.
        /// </summary>
        [HttpGet]
        [Route("Implicit")]
        public HttpResponseMessage GetAccessToken(HttpRequestMessage request)
        {
            String methodName = "GetAccessToken";
            logger.EntryMessage(this.className, methodName);
            HttpResponseMessage response = new HttpResponseMessage();

            try
            {

                var uri = request.RequestUri;
                logger.Debug(this.className, methodName, "Callback: " + uri.ToString());
                response.Content = new StringContent("<script type=\"text/javascript\">  window.onload = function(e) { opener.getAccessToken(location); window.close(); };  </script> ");
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");
            }
            catch (Exception e)
            {
                logger.Error(this.className, methodName, e.ToString());

            }
            finally
            {
                logger.ExitMessage(this.className, methodName);
            }

            return response;
        }
    }
}
