/*
 * Raises a timeout below Constants.KS_MIN_COMMAND_TIMEOUT to that minimum; larger values pass
 * through unchanged.
 */
namespace GarbeTec
{
    public static class NumericUtility
    {
        public static int GetCommandTimeout(this int commandTimeout)
        {
            return commandTimeout < Constants.KS_MIN_COMMAND_TIMEOUT ? Constants.KS_MIN_COMMAND_TIMEOUT : commandTimeout;
        }
    }
}
