/*
 * Trims old log files for the portal and the service, keeping only the newest few in each log
 * directory. Limits and paths come from application settings read through ModuleDAO.
 * GetPortalConfigLog and GetServiceConfigLog turn those settings into LoggerConfig objects, and
 * DeleteLogFiles deletes files by last write time. A config whose backup count is out of range
 * stays empty, and DeleteLogFiles treats an empty config as nothing to do. One shared instance is
 * handed out by GetInstance.
 */
using KSContracts;
using KSDAO;
using MitaVel;
using KSLogger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace KSClientDAO
{
    public class KSLoggerFileManager
    {
        /// <summary>
        /// Setting DAO Object
        /// </summary>
        private readonly ModuleDAO _settingDAO;
        
        private readonly IKSLogger _logger;

        /// <summary>
        /// The shared instance returned by GetInstance.
        /// </summary>
        private static KSLoggerFileManager _instance;

        private readonly string _className;



        #region Private Methods

        /// <summary>
        /// Default Class Constructor (Private Modifier to support Singleton Implementation)
        /// </summary>
        private KSLoggerFileManager(IKSLogger logger=null)
        {
            _className = "KSLoggerFileManager";
            // Without a logger, the Service category logger from the factory is used, and
            // ModuleDAO below receives the same logger.
            _logger = logger == null ? KSLoggerFactory.getInstance().getKSLogger(Category.Service.ToString()) : logger;
            _settingDAO = new ModuleDAO(_logger);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Get the common instance of KSLoggerFileManager
        /// </summary>
        public static KSLoggerFileManager GetInstance(IKSLogger logger = null)
        {
            // Created on the first call and reused afterwards. Only the logger given on that first
            // call is used; logger arguments on later calls have no effect.
            if (_instance == null)
            {
                _instance = new KSLoggerFileManager(logger);
            }

            return _instance;
        }

        /// <summary>
        /// Delete the files with the logger settings defined in the db, for the Service and Portal
        /// </summary>
        public void DeleteLogsForServiceAndPortal()
        {
            // Portal first, then service. Each DeleteLogFiles call catches its own errors, so a
            // failure on the portal logs does not stop the service cleanup.
            DeleteLogFiles(GetPortalConfigLog());
            DeleteLogFiles(GetServiceConfigLog());
        }

        /// <summary>
        /// Get the Portal Logger Config
        /// </summary>
        /// <returns></returns>
        private LoggerConfig GetPortalConfigLog()
        {
            LoggerConfig portalConfigLog = new LoggerConfig();
            int allowedBackup;
            // A missing or non-numeric setting leaves allowedBackup at 0, which fails the range
            // check below.
            int.TryParse(_settingDAO.GetAppSettingByKey("LogMaxSizeRollBackupsPortal"), out allowedBackup);

            string logRollingStyle = _settingDAO.GetAppSettingByKey("LogRollingStylePortal");
            // The "Once" rolling style keeps exactly one file, whatever the backup setting says.
            allowedBackup = logRollingStyle == "Once" ? 1 : allowedBackup;

            // Only counts from 1 to 999 fill the config. Otherwise Name stays null and
            // DeleteLogFiles skips it. For example, "5" with style "Size" keeps the five newest
            // files.
            if (allowedBackup < 1000 && allowedBackup > 0)
            {
                portalConfigLog.Name = "KSPortalLogger";
                portalConfigLog.FullPath = _settingDAO.GetAppSettingByKey("LogFilePathPortal");
                portalConfigLog.RollingStyle = logRollingStyle;
                portalConfigLog.MaxFilesAllowed = allowedBackup;
            }
            return portalConfigLog;
        }

        /// <summary>
        /// Get the Service Logger Config
        /// </summary>
        /// <returns></returns>
        private LoggerConfig GetServiceConfigLog()
        {
            LoggerConfig serviceConfigLog = new LoggerConfig();
            int.TryParse(_settingDAO.GetAppSettingByKey("LogMaxSizeRollBackupsService"), out int allowedBackup);

            var logRollingStyle = _settingDAO.GetAppSettingByKey("LogRollingStyleService");
            if (logRollingStyle == "Once")
            {
                allowedBackup = 1;
            }

            if (allowedBackup < 1000 && allowedBackup > 0)
            {
                // An empty value or "Yes" in any case allows module-specific files. Any other
                // value, such as "No", makes DeleteLogFiles treat the directory as one log.
                var value = _settingDAO.GetAppSettingByKey("AllowMultipleLogFiles");
                serviceConfigLog.Name = "Service";
                serviceConfigLog.FullPath = _settingDAO.GetAppSettingByKey("LogFilePathService");
                serviceConfigLog.RollingStyle = logRollingStyle;
                serviceConfigLog.MultipleFilesAllowed = string.IsNullOrEmpty(value) || value.Equals("Yes", StringComparison.CurrentCultureIgnoreCase);
                serviceConfigLog.MaxFilesAllowed = allowedBackup;
            }
            return serviceConfigLog;
        }



        /// <summary>
        /// Delete the files for the logger config provided
        /// </summary>
        /// <param name="loggerConfig">Service or Portal logger config</param>
        private void DeleteLogFiles(LoggerConfig loggerConfig)
        {
            var methodName = "DeleteLogFiles";

            try
            {
                // All three fields must be set, so a config rejected by the range check never
                // deletes anything.
                if (loggerConfig != null && !string.IsNullOrWhiteSpace(loggerConfig.Name) && !string.IsNullOrWhiteSpace(loggerConfig.FullPath) && !string.IsNullOrWhiteSpace(loggerConfig.RollingStyle))
                {
                    // Only the directory part of the configured path is used; files are chosen by
                    // extension, not by the configured file name.
                    string logFilePath = Path.GetDirectoryName(loggerConfig.FullPath);
                    //Check if directory with path exists
                    if (Directory.Exists(logFilePath))
                    {
                        // Portal logs and single-file service logs share one pool: every .log or
                        // .txt file in the directory counts toward the limit.
                        if (loggerConfig.Name == "KSPortalLogger" || !loggerConfig.MultipleFilesAllowed)
                        {
                            IEnumerable<FileInfo> fileInfoList = new DirectoryInfo(logFilePath)
                                .GetFiles()
                                .Where(x => x.Extension.Equals(".log", StringComparison.CurrentCultureIgnoreCase) ||
                                       x.Extension.Equals(".txt", StringComparison.CurrentCultureIgnoreCase));

                            // The query is lazy, so Count and the loop below each list the
                            // directory again.
                            var totalFilesToDelete = fileInfoList.Count();
                            if (totalFilesToDelete > 0)
                            {
                                //Delete logs based on a single log file instead of a module specific log
                                foreach (var item in fileInfoList
                                    .OrderByDescending(x => x.LastWriteTime)
                                    .Skip(loggerConfig.MaxFilesAllowed))
                                {
                                    item.Delete();
                                }

                                if (totalFilesToDelete > loggerConfig.MaxFilesAllowed)
                                    _logger.Info(_className, methodName, $"Log files deleted: {(totalFilesToDelete - loggerConfig.MaxFilesAllowed)} - Log: {loggerConfig.Name}");
                            }
                        }
                        else
                        {
                            //Get the module specific files
                            foreach (var moduleName in LoggerConstants.GetEngineLogNames())
                            {
                                // Each engine log name gets its own quota. Files whose full path
                                // contains a hyphen followed by that name, ignoring case, are
                                // counted and trimmed separately from the other modules.
                                IEnumerable<FileInfo> fileInfoList = new DirectoryInfo(logFilePath)
                                    .GetFiles()
                                    .Where(x => x.FullName.IndexOf($"-{moduleName}", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                        (x.Extension.Equals(".log", StringComparison.CurrentCultureIgnoreCase) ||
                                            x.Extension.Equals(".txt", StringComparison.CurrentCultureIgnoreCase)));

                                var totalFilesToDelete = fileInfoList.Count();
                                if (totalFilesToDelete > 0)
                                {
                                    foreach (var item in fileInfoList
                                        .OrderByDescending(x => x.LastWriteTime)
                                        .Skip(loggerConfig.MaxFilesAllowed))
                                    {
                                        item.Delete();
                                    }

                                    if (totalFilesToDelete > loggerConfig.MaxFilesAllowed)
                                        _logger.Info(_className, methodName, $"Log files deleted: {(totalFilesToDelete - loggerConfig.MaxFilesAllowed)} - Log: {loggerConfig.Name} - Module: {moduleName}");
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown. Deletions already made stay made, and the
                // rest of this config is skipped.
                _logger.Error(_className, methodName, ex);

            }
        }


        #endregion
    }
}
