namespace KSEnum
{
    /// <summary>
    /// Status of a deliverable row.
    /// </summary>
    public enum DeliverableStatus
    {
        NEW = 0
    }
}
