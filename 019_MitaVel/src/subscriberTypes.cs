namespace MitaVel
{
    /// <summary>
    /// USER is 0, so an unset subscriber type reads as USER.
    /// </summary>
    public enum SubscriberTypes
    {
        USER = 0,
        USERGROUP,
        COMPUTER,
        COMPUTERGROUP,
        USERFOLDER,
        COMPUTERFOLDER,
        ROOT
    }
}
