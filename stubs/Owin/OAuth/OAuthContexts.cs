// Stands in for Katana's OAuth provider contexts (Microsoft.Owin.Security.OAuth / .Provider): what the
// token endpoint hands the provider's hooks, and how a hook accepts (Validated) or refuses (SetError, Rejected).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Claims;

namespace Microsoft.Owin.Security.OAuth
{
    public abstract class BaseValidatingContext<TOptions>
    {
        protected BaseValidatingContext(IOwinContext context, TOptions options)
        {
            OwinContext = context;
            Options = options;
        }

        public IOwinContext OwinContext { get; private set; }

        public IOwinRequest Request { get { return OwinContext.Request; } }

        public IOwinResponse Response { get { return OwinContext.Response; } }

        public TOptions Options { get; private set; }

        public bool IsValidated { get; private set; }

        public bool HasError { get; private set; }

        public string Error { get; private set; }

        public string ErrorDescription { get; private set; }

        public string ErrorUri { get; private set; }

        public virtual bool Validated()
        {
            IsValidated = true;
            HasError = false;
            return true;
        }

        public virtual void Rejected()
        {
            IsValidated = false;
            HasError = false;
        }

        public void SetError(string error)
        {
            SetError(error, null, null);
        }

        public void SetError(string error, string errorDescription)
        {
            SetError(error, errorDescription, null);
        }

        public void SetError(string error, string errorDescription, string errorUri)
        {
            Rejected();
            Error = error;
            ErrorDescription = errorDescription;
            ErrorUri = errorUri;
            HasError = true;
        }
    }

    public abstract class BaseValidatingTicketContext<TOptions> : BaseValidatingContext<TOptions>
    {
        protected BaseValidatingTicketContext(IOwinContext context, TOptions options, AuthenticationTicket ticket)
            : base(context, options)
        {
            Ticket = ticket;
        }

        public AuthenticationTicket Ticket { get; private set; }

        public bool Validated(AuthenticationTicket ticket)
        {
            Ticket = ticket;
            return Validated();
        }

        public bool Validated(ClaimsIdentity identity)
        {
            return Validated(new AuthenticationTicket(identity, Ticket != null ? Ticket.Properties : new AuthenticationProperties()));
        }
    }

    public class OAuthValidateClientAuthenticationContext : BaseValidatingContext<OAuthAuthorizationServerOptions>
    {
        public OAuthValidateClientAuthenticationContext(IOwinContext context, OAuthAuthorizationServerOptions options, NameValueCollection parameters)
            : base(context, options)
        {
            // Lacks Katana's TryGetBasicCredentials and TryGetFormCredentials helpers, so the
            // provider has to find the client's credentials itself.
            Parameters = new ReadableStringCollection(parameters);
        }

        /// <summary>The token request's form values.</summary>
        public IReadableStringCollection Parameters { get; private set; }

        /// <summary>The client the provider accepted; null when it accepted the request without naming one.</summary>
        public string ClientId { get; private set; }

        public bool Validated(string clientId)
        {
            ClientId = clientId;
            return Validated();
        }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : BaseValidatingTicketContext<OAuthAuthorizationServerOptions>
    {
        public OAuthGrantResourceOwnerCredentialsContext(IOwinContext context, OAuthAuthorizationServerOptions options,
            string clientId, string userName, string password, IList<string> scope)
            : base(context, options, null)
        {
            ClientId = clientId;
            UserName = userName;
            Password = password;
            Scope = scope;
        }

        public string ClientId { get; private set; }

        public string UserName { get; private set; }

        public string Password { get; private set; }

        public IList<string> Scope { get; private set; }
    }

    public class OAuthGrantRefreshTokenContext : BaseValidatingTicketContext<OAuthAuthorizationServerOptions>
    {
        public OAuthGrantRefreshTokenContext(IOwinContext context, OAuthAuthorizationServerOptions options,
            AuthenticationTicket ticket, string clientId)
            : base(context, options, ticket)
        {
            ClientId = clientId;
        }

        public string ClientId { get; private set; }
    }

    /// <summary>Given to the provider's TokenEndpoint just before the token response is written; it may change
    /// the identity/properties the access token carries and add values to the response.</summary>
    public class OAuthTokenEndpointContext
    {
        public OAuthTokenEndpointContext(IOwinContext context, OAuthAuthorizationServerOptions options,
            AuthenticationTicket ticket, IReadableStringCollection tokenEndpointRequest)
        {
            OwinContext = context;
            Options = options;
            Identity = ticket.Identity;
            Properties = ticket.Properties;
            TokenEndpointRequest = tokenEndpointRequest;
            AdditionalResponseParameters = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> property in ticket.Properties.Dictionary)
                AdditionalResponseParameters[property.Key] = property.Value;
        }

        public IOwinContext OwinContext { get; private set; }

        public IOwinRequest Request { get { return OwinContext.Request; } }

        public IOwinResponse Response { get { return OwinContext.Response; } }

        public OAuthAuthorizationServerOptions Options { get; private set; }

        public ClaimsIdentity Identity { get; set; }

        public AuthenticationProperties Properties { get; set; }

        /// <summary>
        /// Katana gives a TokenEndpointRequest object with the grant's values parsed; here it is
        /// only the raw form values.
        /// </summary>
        public IReadableStringCollection TokenEndpointRequest { get; private set; }

        /// <summary>Written into the token response after the standard values; starts with the ticket's properties.</summary>
        public IDictionary<string, object> AdditionalResponseParameters { get; private set; }

        /// <summary>True once the provider has answered the request itself: no token is written.</summary>
        public bool IsRequestCompleted { get; private set; }

        public void RequestCompleted()
        {
            IsRequestCompleted = true;
        }
    }
}
