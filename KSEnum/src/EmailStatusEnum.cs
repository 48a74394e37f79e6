namespace KSEnum
{
    /// <summary>
    /// Status values of an e-mail row; compared with the row's int Status.
    /// </summary>
    public static class EmailStatusEnum
    {
        public const int Pending = 0;
    }
}
