// Stands in for Katana's Microsoft.Owin.OwinRequest: the ASP.NET request seen through OWIN's names.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;

namespace Microsoft.Owin
{
    public class OwinRequest : IOwinRequest
    {
        private readonly HttpContextBase _context;
        private IReadableStringCollection _query;

        public OwinRequest(HttpContextBase context)
        {
            if (context == null) throw new ArgumentNullException("context");
            _context = context;
        }

        internal HttpRequestBase HttpRequest { get { return _context.Request; } }

        public string Method { get { return _context.Request.HttpMethod; } }

        public string Scheme { get { return IsSecure ? "https" : "http"; } }

        public bool IsSecure { get { return _context.Request.IsSecureConnection; } }

        /// <summary>The application's virtual directory ("" at the site root).</summary>
        public PathString PathBase
        {
            get
            {
                string appPath = _context.Request.ApplicationPath ?? "/";
                return new PathString(appPath == "/" ? string.Empty : appPath.TrimEnd('/'));
            }
        }

        /// <summary>The request path below <see cref="PathBase"/>.</summary>
        public PathString Path
        {
            get
            {
                string path = _context.Request.Path ?? "/";
                string appBase = PathBase.Value ?? string.Empty;
                if (appBase.Length > 0 && path.StartsWith(appBase, StringComparison.OrdinalIgnoreCase))
                    path = path.Substring(appBase.Length);
                return new PathString(path.Length == 0 ? "/" : path);
            }
        }

        // Parsed from the raw URL so ASP.NET's request validation does not apply (as under Katana).
        public IReadableStringCollection Query
        {
            get
            {
                if (_query == null)
                {
                    string raw = _context.Request.RawUrl ?? string.Empty;
                    int q = raw.IndexOf('?');
                    _query = new ReadableStringCollection(q < 0 ? new NameValueCollection() : HttpUtility.ParseQueryString(raw.Substring(q + 1)));
                }
                return _query;
            }
        }

        public string RemoteIpAddress { get { return _context.Request.UserHostAddress; } }

        public IPrincipal User
        {
            get { return _context.User; }
            set
            {
                _context.User = value;
                Thread.CurrentPrincipal = value;
            }
        }

        internal string GetHeader(string name)
        {
            return _context.Request.Headers == null ? null : _context.Request.Headers[name];
        }

        /// <summary>Reads an application/x-www-form-urlencoded body (without ASP.NET request validation),
        /// leaving the body stream where it was.</summary>
        internal NameValueCollection ReadForm()
        {
            // Unlike Katana's asynchronous ReadFormAsync, which keeps the parsed form in the
            // environment, this reads and parses the body again on each call.
            Stream body = _context.Request.InputStream;
            if (body == null) return new NameValueCollection();
            long start = body.CanSeek ? body.Position : 0;
            if (body.CanSeek) body.Position = 0;
            string text;
            using (var reader = new StreamReader(body, Encoding.UTF8, false, 4096, true))
                text = reader.ReadToEnd();
            if (body.CanSeek) body.Position = start;
            return HttpUtility.ParseQueryString(text, Encoding.UTF8);
        }
    }
}
