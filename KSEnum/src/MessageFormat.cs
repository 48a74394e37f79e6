namespace KSEnum
{
    /// <summary>
    /// Message body formats of OAuth2 mailboxes, compared in lower case.
    /// </summary>
    public enum MessageFormat
    {
        text,
        html,
        HTML
    }
}
