/*
 * Builds the text every logger writes: class name, a colon, method name, then " - message" when
 * message is not null; ("Svc", "Run", "ok") gives "Svc:Run - ok", and a null message gives
 * "Svc:Run".
 */
using System.Text;

namespace KSLogger
{
    internal static class KSLoggerUtil
    {
        internal static string getLogMessage(string __className, string methodName)
        {
            return getLogMessage(__className, methodName, null);
        }

        internal static string getLogMessage(string __className, string methodName, string message)
        {
            var sb = new StringBuilder();
            sb.Append(__className);
            sb.Append(":");
            sb.Append(methodName);
            if (message != null)
            {
                sb.Append(" - ");
                sb.Append(message);
            }

            return sb.ToString();
        }
    }
}
