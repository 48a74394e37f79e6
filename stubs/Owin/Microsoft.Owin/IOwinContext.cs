// Stands in for Katana's Microsoft.Owin.IOwinContext / IOwinRequest / IOwinResponse (the members the callers use).
using System;
using System.Collections.Generic;
using System.Security.Principal;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }

        IOwinResponse Response { get; }

        IAuthenticationManager Authentication { get; }

        /// <summary>The OWIN environment of the request (owin.* / server.* keys).</summary>
        IDictionary<string, object> Environment { get; }
    }

    public interface IOwinRequest
    {
        string Method { get; }

        string Scheme { get; }

        bool IsSecure { get; }

        PathString PathBase { get; }

        PathString Path { get; }

        IReadableStringCollection Query { get; }

        string RemoteIpAddress { get; }

        /// <summary>The request's user; setting it sets HttpContext.User and Thread.CurrentPrincipal.</summary>
        IPrincipal User { get; set; }
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }

        string ReasonPhrase { get; set; }

        string ContentType { get; set; }

        /// <summary>Runs <paramref name="callback"/> with <paramref name="state"/> just before the headers go out.</summary>
        void OnSendingHeaders(Action<object> callback, object state);
    }
}
