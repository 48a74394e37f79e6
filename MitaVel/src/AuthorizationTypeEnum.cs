/*
 * Names the authorization schemes, numbered from 1, so the default value 0 matches no member.
 */
namespace MitaVel
{
    public enum AuthorizationTypeEnum
    {
        NoAuth = 1,
        BasicAuth,
        OAuth2,
        OAuth1
    }
}
