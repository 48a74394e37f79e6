/*
 * Holds the client id, secret, tenant id, token URL and grant type used to request an OAuth2
 * token.
 */
using Newtonsoft.Json;

namespace MitaVel.OAuth2
{
    public class ClientCredentials
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string TenantId { get; set; }
        public string TokenUrl { get; set; }
        public string GrantType { get; set; }
    }
}
