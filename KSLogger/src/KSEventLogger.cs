/*
 * Writes log messages straight to the Windows event log under one fixed source name, without going
 * through log4net. init registers that source under its own log if it is missing and reports
 * success as a bool, with any exception ending in false. Each public method builds "class:method -
 * message" text through KSLoggerUtil and hands it to one of two private writers; the exception
 * overloads add the exception text on a new line.
 */
using System;
using System.Diagnostics;

namespace KSLogger
{
    public static class KSEventLogger
    {
        #region Fields

        /// <summary>
        /// Source name used by every WriteEntry call below; init registers it under KS_LOG.
        /// </summary>
        private const string EVENT_LOGGER_NAME = "KS_Service_Log";
        private const string KS_LOG = "KSLogs";

        private const string ERROR = "[ERROR]: ";
        private const string WARN = "[WARN]: ";
        private const string INFO = "[INFO]: ";
        private const string DEBUG = "[DEBUG]: ";

        #endregion Fields

        /// <summary>
        /// Returns true only when the source already existed or was created and nothing threw; the
        /// write methods do not check this result.
        /// </summary>
        public static bool init()
        {
            bool flag = false;
            try
            {
                var eventLog = new EventLog();
                if (!EventLog.SourceExists(EVENT_LOGGER_NAME))
                {
                    EventLog.CreateEventSource(EVENT_LOGGER_NAME, KS_LOG);
                }

                eventLog.Source = EVENT_LOGGER_NAME;
                eventLog.Log = KS_LOG;
                flag = true;
            }
            catch (Exception)
            {
            }
            return flag;
        }

        #region public methods

        public static void Error(string __className, string methodName, string message)
        {
            var logMsg = KSLoggerUtil.getLogMessage(__className, methodName, message);
            logMessage(EventLogEntryType.Error, logMsg);
        }

        public static void Error(string __className, string methodName, string message, Exception ex)
        {
            var logMsg = KSLoggerUtil.getLogMessage(__className, methodName, message);
            logMessage(EventLogEntryType.Error, logMsg, ex);
        }

        /// <summary>
        /// Without a message the text is just "class:method", followed by a newline and the
        /// exception.
        /// </summary>
        public static void Error(string __className, string methodName, Exception ex)
        {
            var logMsg = KSLoggerUtil.getLogMessage(__className, methodName);
            logMessage(EventLogEntryType.Error, logMsg, ex);
        }

        public static void Info(string __className, string methodName, string message)
        {
            var logMsg = KSLoggerUtil.getLogMessage(__className, methodName, message);
            logMessage(EventLogEntryType.Information, logMsg);
        }

        public static void Warning(string __className, string methodName, string message)
        {
            var logMsg = KSLoggerUtil.getLogMessage(__className, methodName, message);
            logMessage(EventLogEntryType.Warning, logMsg);
        }

        public static void Warning(string __className, string methodName, string message, Exception e)
        {
            var logMsg = KSLoggerUtil.getLogMessage(__className, methodName, message);
            logMessage(EventLogEntryType.Warning, logMsg, e);
        }

        /// <summary>
        /// Example: ("Svc", "Run") writes an Information entry "Svc:Run - Enter:Run"; ExitMessage
        /// does the same with "Exit:".
        /// </summary>
        public static void EntryMessage(string __className, string methodName)
        {
            string message = "Enter:" + methodName;
            var logMsg = KSLoggerUtil.getLogMessage(__className, methodName, message);
            logMessage(EventLogEntryType.Information, logMsg);
        }

        public static void ExitMessage(string __className, string methodName)
        {
            string message = "Exit:" + methodName;
            var logMsg = KSLoggerUtil.getLogMessage(__className, methodName, message);
            logMessage(EventLogEntryType.Information, logMsg);
        }

        #endregion

        #region private methods

        private static void logMessage(EventLogEntryType logType, string msg)
        {
            EventLog.WriteEntry(EVENT_LOGGER_NAME, msg, logType);
        }

        /// <summary>
        /// e.ToString() includes the exception type, message and stack trace; a null e throws
        /// NullReferenceException here.
        /// </summary>
        private static void logMessage(EventLogEntryType logType, string msg, Exception e)
        {
            EventLog.WriteEntry(EVENT_LOGGER_NAME, msg + "\n" + e.ToString(), logType);
        }

        #endregion
    }
}
