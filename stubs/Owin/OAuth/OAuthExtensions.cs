// Stands in for Katana's Owin.OAuthAuthorizationServerExtensions / OAuthBearerAuthenticationExtensions.
using Microsoft.Owin.Security.OAuth;

namespace Owin
{
    public static class OAuthAuthorizationServerExtensions
    {
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            // Unlike Katana, app is neither null-checked nor handed to the middleware.
            return app.Use(typeof(OAuthAuthorizationServerMiddleware), options);
        }
    }

    public static class OAuthBearerAuthenticationExtensions
    {
        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            return app.Use(typeof(OAuthBearerAuthenticationMiddleware), options);
        }
    }
}
