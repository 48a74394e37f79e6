namespace KSEnum
{
    /// <summary>
    /// Sections of the last-checked dates.
    /// </summary>
    public enum ObjectTypes
    {
        Event = 1
    }
}
