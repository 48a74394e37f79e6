namespace KSEnum
{
    /// <summary>
    /// Who created or changed a row: E is the ERS module.
    /// </summary>
    public enum KSApplicationIdentifier
    {
        E
    }
}
