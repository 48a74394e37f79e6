namespace KSEnum
{
    /// <summary>
    /// Sections of the last-checked dates: events are section 500, as everywhere else (packages,
    /// event runs, targets).
    /// </summary>
    public enum ObjectTypes
    {
        Event = 500
    }
}
