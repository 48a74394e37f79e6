// Stands in for Katana's Microsoft.Owin.Security.OAuth.OAuthBearerAuthenticationOptions.
namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>
    /// Lacks Katana's Provider and AccessTokenFormat options.
    /// </summary>
    public class OAuthBearerAuthenticationOptions
    {
        public OAuthBearerAuthenticationOptions()
        {
            AuthenticationType = "Bearer";
        }

        public string AuthenticationType { get; set; }
    }
}
