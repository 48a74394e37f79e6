namespace KSEnum
{
    /// <summary>
    /// Cloud providers of a mailbox OAuth2 sign-in (PKCEChallenges.CloudId).
    /// </summary>
    public enum KSClouds
    {
        Microsoft = 1,
        Google = 2,
        GoDaddy = 3
    }
}
