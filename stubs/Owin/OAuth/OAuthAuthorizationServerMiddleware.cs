// Stands in for Katana's OAuth 2.0 authorization server middleware (Microsoft.Owin.Security.OAuth): answers
// POSTs to the token endpoint (grant_type=password and grant_type=refresh_token) through the application's
// provider and refresh-token provider, with a protected access token, and ends those requests.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerMiddleware : OwinMiddleware
    {
        private readonly OAuthAuthorizationServerOptions _options;

        public OAuthAuthorizationServerMiddleware(OwinMiddleware next, OAuthAuthorizationServerOptions options)
            : base(next)
        {
            if (options == null) throw new ArgumentNullException("options");
            _options = options;
            if (_options.Provider == null) _options.Provider = new OAuthAuthorizationServerProvider();
        }

        public override Task Invoke(IOwinContext context)
        {
            IOwinRequest request = context.Request;
            bool isTokenRequest = _options.TokenEndpointPath.HasValue
                && _options.TokenEndpointPath.Equals(request.Path)
                && string.Equals(request.Method, "POST", StringComparison.OrdinalIgnoreCase)
                && (_options.AllowInsecureHttp || request.IsSecure);
            // Katana can also serve an authorize endpoint set by AuthorizeEndpointPath; the stub's
            // options have no such path, so only token requests end here.
            return isTokenRequest ? HandleTokenRequestAsync(context) : Next.Invoke(context);
        }

        private async Task HandleTokenRequestAsync(IOwinContext context)
        {
            NameValueCollection form = ((OwinContext)context).OwinRequest.ReadForm();
            OAuthAuthorizationServerProvider provider = _options.Provider;

            var clientContext = new OAuthValidateClientAuthenticationContext(context, _options, form);
            await provider.ValidateClientAuthentication(clientContext);
            if (!clientContext.IsValidated)
            {
                WriteError(context, clientContext.HasError ? clientContext.Error : "invalid_client", clientContext.ErrorDescription, clientContext.ErrorUri);
                return;
            }

            // whole seconds, as the ticket keeps its times
            DateTimeOffset now = DateTimeOffset.UtcNow;
            now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
            // Katana runs the provider's ValidateTokenRequest hook before granting; this stub
            // calls the grant hooks straight after client validation.
            string grantType = form["grant_type"];
            BaseValidatingTicketContext<OAuthAuthorizationServerOptions> grantContext;
            if (grantType == "password")
            {
                var scope = new List<string>((form["scope"] ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                var passwordContext = new OAuthGrantResourceOwnerCredentialsContext(context, _options, clientContext.ClientId, form["username"], form["password"], scope);
                await provider.GrantResourceOwnerCredentials(passwordContext);
                grantContext = passwordContext;
            }
            else if (grantType == "refresh_token")
            {
                AuthenticationTicket refreshTicket = null;
                if (_options.RefreshTokenProvider != null && !string.IsNullOrEmpty(form["refresh_token"]))
                {
                    var receiveContext = new AuthenticationTokenReceiveContext(context, form["refresh_token"]);
                    await _options.RefreshTokenProvider.ReceiveAsync(receiveContext);
                    refreshTicket = receiveContext.Ticket;
                }
                if (refreshTicket == null || refreshTicket.Identity == null
                    || (refreshTicket.Properties.ExpiresUtc.HasValue && refreshTicket.Properties.ExpiresUtc.Value < now))
                {
                    WriteError(context, "invalid_grant", null, null);
                    return;
                }
                // the new access token gets its own properties (issued/expiry set below)
                var ticket = new AuthenticationTicket(refreshTicket.Identity, new AuthenticationProperties(refreshTicket.Properties.Dictionary));
                var refreshContext = new OAuthGrantRefreshTokenContext(context, _options, ticket, clientContext.ClientId);
                await provider.GrantRefreshToken(refreshContext);
                grantContext = refreshContext;
            }
            else
            {
                // Katana also handles authorization_code and client_credentials and passes other
                // grant types to GrantCustomExtension; this stub answers those with
                // unsupported_grant_type.
                WriteError(context, string.IsNullOrEmpty(grantType) ? "invalid_request" : "unsupported_grant_type", null, null);
                return;
            }

            if (!grantContext.IsValidated || grantContext.Ticket == null)
            {
                WriteError(context, grantContext.HasError ? grantContext.Error : "invalid_grant", grantContext.ErrorDescription, grantContext.ErrorUri);
                return;
            }

            AuthenticationTicket granted = grantContext.Ticket;
            granted.Properties.IssuedUtc = now;
            granted.Properties.ExpiresUtc = now.Add(_options.AccessTokenExpireTimeSpan);

            var tokenEndpointContext = new OAuthTokenEndpointContext(context, _options, granted, new ReadableStringCollection(form));
            await provider.TokenEndpoint(tokenEndpointContext);
            if (tokenEndpointContext.IsRequestCompleted)
                return;

            var accessTicket = new AuthenticationTicket(tokenEndpointContext.Identity, tokenEndpointContext.Properties);
            // Katana protects the token with the options' AccessTokenFormat and may let an
            // AccessTokenProvider make it; this stub has neither option and always uses
            // TicketProtector.AccessToken.
            string accessToken = TicketProtector.AccessToken.Protect(accessTicket);

            string refreshToken = null;
            if (_options.RefreshTokenProvider != null)
            {
                var createContext = new AuthenticationTokenCreateContext(context,
                    new AuthenticationTicket(accessTicket.Identity, new AuthenticationProperties(accessTicket.Properties.Dictionary)));
                await _options.RefreshTokenProvider.CreateAsync(createContext);
                refreshToken = createContext.Token;
            }

            var body = new JObject();
            body["access_token"] = accessToken;
            body["token_type"] = "bearer";
            DateTimeOffset? expires = accessTicket.Properties.ExpiresUtc;
            if (expires.HasValue)
                body["expires_in"] = (long)(expires.Value - now).TotalSeconds;
            if (!string.IsNullOrEmpty(refreshToken))
                body["refresh_token"] = refreshToken;
            foreach (KeyValuePair<string, object> parameter in tokenEndpointContext.AdditionalResponseParameters)
                body[parameter.Key] = parameter.Value == null ? JValue.CreateNull() : JToken.FromObject(parameter.Value);

            WriteJson(context, 200, body);
        }

        private static void WriteError(IOwinContext context, string error, string description, string uri)
        {
            var body = new JObject();
            body["error"] = error;
            if (!string.IsNullOrEmpty(description)) body["error_description"] = description;
            if (!string.IsNullOrEmpty(uri)) body["error_uri"] = uri;
            WriteJson(context, 400, body);
        }

        private static void WriteJson(IOwinContext context, int statusCode, JObject body)
        {
            OwinResponse response = ((OwinContext)context).OwinResponse;
            response.StatusCode = statusCode;
            response.ReasonPhrase = statusCode == 200 ? "OK" : "Bad Request";
            response.ContentType = "application/json;charset=UTF-8";
            response.AddHeader("Cache-Control", "no-cache");
            response.AddHeader("Pragma", "no-cache");
            response.AddHeader("Expires", "-1");
            response.WriteFinal(body.ToString(Formatting.None));
        }
    }
}
