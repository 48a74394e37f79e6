namespace KSEnum
{
    /// <summary>
    /// Codes carried by EventDefinitionException.
    /// </summary>
    public enum EventErrorCodeEnum
    {
        MismatchReEmailTags = 1,
        MismatchReSMSTags = 2,
        MismatchReWebcastTags = 3
    }
}
