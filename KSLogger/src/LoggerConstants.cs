/*
 * Shared string constants: level names used in the level file, logger names, settings keys read by
 * the factory, and log file name parts. GetEngineLogNames lists the names of engine log files, two
 * of them being the file names the factory uses for the DB and Web loggers.
 */
using System.Collections.Generic;

namespace KSLogger
{
    public class LoggerConstants
    {
        /// <summary>
        /// Values written to the level file and passed to KSLogger.updateLogLevel for a log4net
        /// level lookup.
        /// </summary>
        public const string DEBUG = "Debug";
        public const string WARN = "Warn";
        public const string ERROR = "Error";
        public const string INFO = "Info";
        public const string KSFORM_LOGGER = "KSFormLogger";
        /// <summary>
        /// modifyLogLevel reads this name as "every entry in the level file".
        /// </summary>
        public const string ALL_SERVICES = "All_Services";

        /// <summary>
        /// Logger names serve as cache keys, log4net logger names and the suffix added to
        /// per-logger file names.
        /// </summary>
        public const string KSSERVICE_LOGGER = "Service";
        public const string VELRINIX_LOGGER = "Copy";
        public const string KSFAX_LOGGER = "Fax";
        public const string KSEMAIL_LOGGER = "Email";
        public const string BRINENIX_LOGGER = "SMS";
        public const string ALMELIX_LOGGER = "DB";
        public const string KSSched_LOGGER = "Scheduler";
        public const string PELVONOR_LOGGER = "ERS";
        public const string KSENGINE_LOGGER = "Engine";
        public const string KSACTION_LOGGER = "Action";
        public const string KSDAO_LOGGER = "DAO";
        public const string KSWEB_LOGGER = "Web";
        public const string KSREPORT_LOGGER = "Report";
        public const string KSCLIENTDAO_LOGGER = "ClientDAO";
        public const string KSPORTAL_LOGGER = "KSPortalLogger";
        /// <summary>
        /// The factory matches settings keys by substring ("LogFilePath", "RollingStyle",
        /// "MaxSizeRollBackups"), so the Portal and Service keys both match.
        /// </summary>
        public const string APP_LOG_PATH_FILE_PORTAL = "LogFilePathPortal";
        public const string APP_LOG_PATH_FILE_SERVICE = "LogFilePathService";
        public const string APP_LOG_MAX_FILES_PORTAL = "LogMaxSizeRollBackupsPortal";
        public const string APP_LOG_MAX_FILES_SERVICE = "LogMaxSizeRollBackupsService";
        /// <summary>
        /// Looked up by exact key; its value is compared with YES ignoring case.
        /// </summary>
        public const string APP_LOG_ALLOW_MULTIPLE = "AllowMultipleLogFiles";
        public const string APP_LOG_ROLLING_PORTAL = "LogRollingStylePortal";
        public const string APP_LOG_ROLLING_SERVICE = "LogRollingStyleService";
        public const string ROLLING_STYLE_ONCE = "Once";
        /// <summary>
        /// Name of the configured appender whose layout per-logger appenders reuse.
        /// </summary>
        public const string KSAPPENDER = "KSAppender";
        public const string YES = "Yes";
        /// <summary>
        /// Added to a log path that has no extension of its own.
        /// </summary>
        public const string LOG_EXTENSION = ".log";
        public const string TXT_EXTENSION = ".txt";
        public const string INVALID_CONNECTION = "Unable to load database schema. Please verify that your connection properties are correct.";
     

        /// <summary>
        /// Builds a new list on each call, so callers can change it freely.
        /// </summary>
        public static List<string> GetEngineLogNames()
        {
            return new List<string>()
            {
                KSSERVICE_LOGGER,
                KSSched_LOGGER,
                KSACTION_LOGGER,
                "ApplicationEvents",
                PELVONOR_LOGGER,
                KSREPORT_LOGGER,
                "Webcast",
                VELRINIX_LOGGER,
                KSEMAIL_LOGGER,
                BRINENIX_LOGGER
            };
        }
    }
}
