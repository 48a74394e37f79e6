// Stands in for Katana's OAuth bearer authentication middleware (Microsoft.Owin.Security.OAuth): an
// "Authorization: Bearer <access token>" header made by the token endpoint and not yet expired makes the
// request's user (HttpContext.User, Thread.CurrentPrincipal) a ClaimsPrincipal with the token's identity.
using System;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthBearerAuthenticationMiddleware : OwinMiddleware
    {
        private readonly OAuthBearerAuthenticationOptions _options;

        public OAuthBearerAuthenticationMiddleware(OwinMiddleware next, OAuthBearerAuthenticationOptions options)
            : base(next)
        {
            _options = options ?? new OAuthBearerAuthenticationOptions();
        }

        public override Task Invoke(IOwinContext context)
        {
            string header = ((OwinContext)context).OwinRequest.GetHeader("Authorization");
            const string scheme = "Bearer ";
            if (!string.IsNullOrEmpty(header) && header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                AuthenticationTicket ticket = TicketProtector.AccessToken.Unprotect(header.Substring(scheme.Length).Trim());
                if (ticket != null && ticket.Identity != null
                    && (!ticket.Properties.ExpiresUtc.HasValue || ticket.Properties.ExpiresUtc.Value >= DateTimeOffset.UtcNow))
                {
                    context.Authentication.User = new ClaimsPrincipal(ticket.Identity);
                }
            }
            return Next.Invoke(context);
        }
    }
}
