namespace KSEnum
{
    /// <summary>
    /// Kinds of stored file (type column of the transferred files).
    /// </summary>
    public enum ElementType
    {
        Report = 1,
        DataElementRoutine = 2
    }
}
