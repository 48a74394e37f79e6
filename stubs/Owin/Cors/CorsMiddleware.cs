// Stands in for Katana's Microsoft.Owin.Cors.CorsMiddleware with the allow-all policy: answers a CORS
// preflight (OPTIONS with Origin and Access-Control-Request-Method) itself, and adds the allow headers to
// every other request that carries an Origin before handing it on.
using System;
using System.Threading.Tasks;

namespace Microsoft.Owin.Cors
{
    /// <summary>
    /// Options are only null-checked, never read: every origin, method and requested header is
    /// allowed whatever policy is passed, whereas Katana applies the policy the options supply.
    /// </summary>
    public class CorsMiddleware : OwinMiddleware
    {
        public CorsMiddleware(OwinMiddleware next, CorsOptions options)
            : base(next)
        {
            if (options == null) throw new ArgumentNullException("options");
        }

        public override Task Invoke(IOwinContext context)
        {
            OwinContext owin = (OwinContext)context;
            string origin = owin.OwinRequest.GetHeader("Origin");
            if (string.IsNullOrEmpty(origin))
                return Next.Invoke(context);

            OwinResponse response = owin.OwinResponse;
            string requestedMethod = owin.OwinRequest.GetHeader("Access-Control-Request-Method");
            if (string.Equals(context.Request.Method, "OPTIONS", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(requestedMethod))
            {
                response.StatusCode = 200;
                response.AddHeader("Access-Control-Allow-Origin", origin);
                response.AddHeader("Access-Control-Allow-Credentials", "true");
                response.AddHeader("Access-Control-Allow-Methods", requestedMethod);
                string requestedHeaders = owin.OwinRequest.GetHeader("Access-Control-Request-Headers");
                if (!string.IsNullOrEmpty(requestedHeaders))
                    response.AddHeader("Access-Control-Allow-Headers", requestedHeaders);
                response.WriteFinal(string.Empty);
                return Task.FromResult<object>(null);
            }

            response.AddHeader("Access-Control-Allow-Origin", origin);
            response.AddHeader("Access-Control-Allow-Credentials", "true");
            return Next.Invoke(context);
        }
    }
}
