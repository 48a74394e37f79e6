namespace KSEnum
{
    /// <summary>
    /// Status of an event detail row.
    /// </summary>
    public enum KSApplicationStatus
    {
        Started = 0
    }
}
