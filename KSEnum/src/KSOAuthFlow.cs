namespace KSEnum
{
    /// <summary>
    /// OAuth2 grant types; parsed by name from the OAuth2GrantType setting.
    /// </summary>
    public enum KSOAuthFlow
    {
        OAUTH2,
        AuthCode,
        AUTHORIZATION_CODE,
        authorization_code,
        Application,
        ClientCredentialsFlow
    }
}
