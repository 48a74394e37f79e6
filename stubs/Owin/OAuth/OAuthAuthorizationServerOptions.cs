// Stands in for Katana's Microsoft.Owin.Security.OAuth.OAuthAuthorizationServerOptions (the token endpoint's settings).
using System;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerOptions
    {
        public OAuthAuthorizationServerOptions()
        {
            AuthenticationType = "Bearer";
            AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(20);
        }

        /// <summary>Authentication type of the identities the provider makes ("Bearer").</summary>
        public string AuthenticationType { get; set; }

        /// <summary>Path of the token endpoint below the application root, e.g. "/token".</summary>
        public PathString TokenEndpointPath { get; set; }

        /// <summary>Lifetime of an access token from the time it is issued.</summary>
        public TimeSpan AccessTokenExpireTimeSpan { get; set; }

        /// <summary>Lets the token endpoint answer plain http requests (otherwise only https ones).</summary>
        public bool AllowInsecureHttp { get; set; }

        public OAuthAuthorizationServerProvider Provider { get; set; }

        /// <summary>Makes and reads refresh tokens; none are issued without one.</summary>
        public IAuthenticationTokenProvider RefreshTokenProvider { get; set; }
    }
}
