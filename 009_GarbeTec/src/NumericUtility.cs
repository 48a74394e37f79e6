namespace GarbeTec
{
    public class NumericUtility
    {
        public static int GetCommandTimeout(int commandTimeout)
        {
            return commandTimeout < 30 ? 30 : commandTimeout;
        }
    }
}
