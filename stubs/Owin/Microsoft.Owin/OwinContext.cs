// Stands in for Katana's Microsoft.Owin.OwinContext as the SystemWeb host builds it: one per ASP.NET request,
// reading and writing the request's System.Web HttpContext.
using System;
using System.Collections.Generic;
using System.Web;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public class OwinContext : IOwinContext
    {
        private readonly OwinRequest _request;
        private readonly OwinResponse _response;
        private readonly AuthenticationManager _authentication;
        private readonly Dictionary<string, object> _environment;

        public OwinContext(HttpContextBase httpContext)
        {
            if (httpContext == null) throw new ArgumentNullException("httpContext");
            HttpContext = httpContext;
            _request = new OwinRequest(httpContext);
            _response = new OwinResponse(httpContext.Response);
            _authentication = new AuthenticationManager(_request);
            // Unlike Katana, where Request and Response read and write the environment, this
            // dictionary is filled once here and Request and Response never read it, so changing
            // an entry changes neither of them.
            _environment = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "owin.Version", "1.0" },
                { "owin.RequestMethod", _request.Method },
                { "owin.RequestScheme", _request.Scheme },
                { "owin.RequestPathBase", _request.PathBase.Value ?? string.Empty },
                { "owin.RequestPath", _request.Path.Value ?? string.Empty },
                { "owin.RequestQueryString", QueryString(httpContext.Request) },
                { "owin.RequestBody", httpContext.Request.InputStream },
                { "owin.ResponseBody", httpContext.Response.OutputStream },
                { "server.RemoteIpAddress", _request.RemoteIpAddress },
                { "System.Web.HttpContextBase", httpContext },
            };
        }

        public HttpContextBase HttpContext { get; private set; }

        public IOwinRequest Request { get { return _request; } }

        public IOwinResponse Response { get { return _response; } }

        public IAuthenticationManager Authentication { get { return _authentication; } }

        public IDictionary<string, object> Environment { get { return _environment; } }

        internal OwinRequest OwinRequest { get { return _request; } }

        internal OwinResponse OwinResponse { get { return _response; } }

        /// <summary>Set when the request went through every middleware and goes on to ASP.NET.</summary>
        internal bool PassedToAspNet { get; set; }

        private static string QueryString(HttpRequestBase request)
        {
            string raw = request.RawUrl ?? string.Empty;
            int q = raw.IndexOf('?');
            return q < 0 ? string.Empty : raw.Substring(q + 1);
        }
    }
}
