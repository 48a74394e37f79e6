namespace KSEnum
{
    /// <summary>
    /// Sections of event detail rows.
    /// </summary>
    public enum EventDetailsSectionType
    {
        ERSEVENT = 500
    }
}
