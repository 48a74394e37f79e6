namespace KSEnum
{
    /// <summary>
    /// Status of a file copy row.
    /// </summary>
    public enum FileProcessingState
    {
        Pending = 0,
        Complete = 1,
        Failed = 2,
        RelatedAttachmentFailed = 3
    }
}
