/*
 * Declares the logging contract that the services, DAOs and report executors share. Every logging
 * member takes the calling class and method names, and error, warning and debug messages can also
 * carry an exception.
 */
using System;

namespace KSContracts
{
    /// <summary>
    /// A named logger; every message is written as "className:methodName - message".
    /// KSLogger.KSLogger is the implementation, handed out by KSLoggerFactory.
    /// </summary>
    public interface IKSLogger
    {
        string name { get; }
        string GetLogLevel();
        void Error(string __className, string methodName, string message);
        void Error(string __className, string methodName, string message, Exception ex);
        /// <summary>
        /// Logs only the exception, with no separate message text.
        /// </summary>
        void Error(string __className, string methodName, Exception ex);
        void Warning(string __className, string methodName, string message);
        void Warning(string __className, string methodName, string message, Exception e);
        void Info(string __className, string methodName, string message);
        void Debug(string __className, string methodName, string message);
        void Debug(string __className, string methodName, string message, Exception ex);
        /// <summary>
        /// Paired with ExitMessage. SQLGenerator.GetSQL logs exit in a finally block, so the exit
        /// is recorded even when the method throws.
        /// </summary>
        void EntryMessage(string __className, string methodName);
        void ExitMessage(string __className, string methodName);
    }
}
