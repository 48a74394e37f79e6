/*
 * Authorization filter that keeps the standard Authorize checks but changes the reply to a failed
 * check: unauthenticated callers get a 403 Forbidden with a JSON error body.
 */
using KSLogger;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;


namespace DataWebApi.KSAPIFilters
{
    public class KSAuthorizationAttribute : AuthorizeAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            base.OnAuthorization(actionContext);
        }

        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            bool isAuthenticated = HttpContext.Current.User.Identity.IsAuthenticated;
            if (!isAuthenticated)
            {
                // The body is serialized from an anonymous object, giving
                // {"error_description":"Authentication failed."}, and the status is set to
                // Forbidden both in the constructor and through StatusCode.
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(new { error_description = "Authentication failed." })),
                    StatusCode = HttpStatusCode.Forbidden
                };
            }
        }
    }
}
