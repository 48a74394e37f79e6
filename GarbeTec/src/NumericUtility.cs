namespace GarbeTec
{
    public static class NumericUtility
    {
        public static int GetCommandTimeout(this int commandTimeout)
        {
            return commandTimeout < 30 ? 30 : commandTimeout;
        }
    }
}
