namespace KSEnum
{
    /// <summary>
    /// Mail transport kinds, stored by name in MailType.
    /// </summary>
    public enum TransportMailType
    {
        Default,
        Global,
        SMTP,
        POP3,
        OAuth,
        OAUTH2,
        Disco
    }
}
