/*
 * Keeps one shared factory that creates and caches KSLogger instances by name, applies levels from
 * the level file and can give each logger its own rolling log file. getKSLogger returns a cached
 * logger or builds one, sets its level from the level handler and, when AllowMultipleLogFile is
 * on, attaches a RollingFileAppender built from the settings stored by UpdateSettingsForLogger.
 * Those settings and the layout stay null until UpdateSettingsForLogger runs, and
 * ConfigureAppender does nothing without settings. modifyLogLevel rewrites the level file; the
 * watcher then calls updateAllLoggerLevels to reapply levels to cached loggers.
 */
using log4net.Appender;
using log4net.Layout;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace KSLogger
{
    public class KSLoggerFactory
    {
        #region Fields

        private static KSLoggerFactory factory;
        private KSLogLevelHandler logLevelHandler;
        private readonly string _className;
        private Dictionary<string, string> _loggerSettings;
        private ILayout _patternLayout;

        /// <summary>
        /// Cache keyed by logger name; every logger handed out is stored here, including the fixed
        /// ones below.
        /// </summary>
        private ConcurrentDictionary<string, KSLogger> loggers = new ConcurrentDictionary<string, KSLogger>();

        /// <summary>
        /// getKSLogger gives these names no level from the file and no own appender, though
        /// UpdateAllLoggerAppenders still reaches them through the cache.
        /// </summary>
        private ReadOnlyCollection<string> _staticLoggerList = new ReadOnlyCollection<string>(new string[]
        {
            LoggerConstants.KSFORM_LOGGER,
            LoggerConstants.KSDAO_LOGGER
        });

        #endregion Fields

        #region Properties

        /// <summary>
        /// When true, new loggers get their own file, and UpdateSettingsForLogger rebuilds files
        /// for cached ones.
        /// </summary>
        public bool AllowMultipleLogFile { get; set; }

        #endregion

        #region Constructor

        private KSLoggerFactory()
        {
            _className = GetType().Name;
        }

        #endregion

        #region public methods

        /// <summary>
        /// The first call creates the factory and the level handler, which reads the level file;
        /// there is no lock.
        /// </summary>
        public static KSLoggerFactory getInstance()
        {
            if (factory == null)
            {
                factory = new KSLoggerFactory();
                factory.logLevelHandler = KSLogLevelHandler.getInstance();
            }

            return factory;
        }

        /// <summary>
        /// Synchronized locks on the instance, so two threads cannot both miss the cache and build
        /// separate wrappers for one name.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] // callers on several threads share the cache
        public KSLogger getKSLogger(string loggerName)
        {
            string methodName = "getKSLogger";
            if (string.IsNullOrEmpty(loggerName))
            {
                KSEventLogger.Error(_className, methodName, "loggerName cannot be empty");
                throw new ArgumentException("loggerName cannot be empty");
            }

            KSLogger ksLogger = null;
            // A cached logger comes back as is; level changes reach it through
            // updateAllLoggerLevels instead.
            if (loggers.TryGetValue(loggerName, out ksLogger))
            {
                return ksLogger;
            }

            ksLogger = new KSLogger(loggerName);
            loggers[loggerName] = ksLogger;
            if (_staticLoggerList.Contains(loggerName))
            {
                return ksLogger;
            }

            string logLevel = null;
            // A name missing from the level file keeps the level it inherits from log4net
            // configuration.
            if (logLevelHandler.TryGetValue(loggerName, out logLevel))
            {
                ksLogger.updateLogLevel(logLevel);
            }

            if (AllowMultipleLogFile)
            {
                getInstance().UpdateLoggerAppender(loggerName, ksLogger);
            }

            return ksLogger;
        }

        /// <summary>
        /// All_Services sets every name already in the file; any other name must already be
        /// present, or this throws, so new names are never added here. Loggers are not touched
        /// directly; they change only when the watcher sees the rewritten file.
        /// </summary>
        public void modifyLogLevel(string loggerName, string logLevel)
        {
            if (loggerName.Equals(LoggerConstants.ALL_SERVICES))
            {
                // ConcurrentDictionary.Keys returns a snapshot, so assigning inside the loop is
                // allowed.
                foreach (var key in logLevelHandler.Keys)
                {
                    logLevelHandler[key] = logLevel;
                }
            }
            else if (logLevelHandler.ContainsKey(loggerName))
            {
                logLevelHandler[loggerName] = logLevel;
            }
            else
            {
                throw new ArgumentOutOfRangeException(loggerName + " entry not found in logLevelHandler");
            }

            logLevelHandler.writeToFile();
        }

        /// <summary>
        /// Takes new log settings (path, rolling style, sizes, AllowMultipleLogFiles) and applies
        /// them to the appenders of every cached logger when each logger has its own file.
        /// </summary>
        public static void UpdateSettingsForLogger(Dictionary<string, string> settings)
        {
            var instance = getInstance();
            string allowMultiple;
            // True only when the key is present and its value is "Yes" in any case; a missing key
            // turns per-logger files off.
            instance.AllowMultipleLogFile = settings.TryGetValue(LoggerConstants.APP_LOG_ALLOW_MULTIPLE, out allowMultiple) && LoggerConstants.YES.Equals(allowMultiple, StringComparison.OrdinalIgnoreCase);
            instance.AddLoggerSettings(settings);
            // The layout is chosen once: the one from the configured appender named KSAppender, or
            // a fixed pattern if none exists; later calls keep it.
            if (instance._patternLayout == null)
            {
                var configured = log4net.LogManager.GetRepository().GetAppenders().OfType<AppenderSkeleton>().FirstOrDefault(a => a.Name == LoggerConstants.KSAPPENDER);
                instance.SetAppenderLayout(configured != null ? configured.Layout : new PatternLayout("%date [%thread] %-5level %logger - %message%newline"));
            }
            if (instance.AllowMultipleLogFile)
            {
                instance.UpdateAllLoggerAppenders();
            }
        }

        #endregion

        #region private methods

        private void AddLoggerSettings(Dictionary<string, string> settings)
        {
            _loggerSettings = settings;
        }

        private void SetAppenderLayout(ILayout layout)
        {
            _patternLayout = layout;
        }

        private void UpdateAllLoggerAppenders()
        {
            foreach (var loggerEntry in loggers)
            {
                UpdateLoggerAppender(loggerEntry.Key, loggerEntry.Value);
            }
        }

        /// <summary>
        /// Drops every appender on the logger, including ones from configuration, then adds a fresh
        /// rolling appender named after the logger.
        /// </summary>
        private void UpdateLoggerAppender(string loggerName, KSLogger ksLogger)
        {
            if (ksLogger == null)
            {
                return;
            }

            ksLogger.CleanLoggerAppenders();
            var rollingAppender = new RollingFileAppender();
            rollingAppender.Name = loggerName + "Appender";
            rollingAppender.Layout = _patternLayout;
            // Passing the logger name makes each logger's file name carry "-name".
            getInstance().ConfigureAppender(ref rollingAppender, loggerName);
            ksLogger.AddLoggerAppender(rollingAppender);
        }

        /// <summary>
        /// Example: "C:\logs\app.log" with "Service" gives "C:\logs\app-Service.log";
        /// "C:\logs.d\app" has its only dot before the last slash, so it gives
        /// "C:\logs.d\app-Service.log".
        /// </summary>
        private string UpdateLoggerAppenderFile(string baseName, string customAppenderName)
        {
            string fileName;
            int extensionIndex = baseName.LastIndexOf('.');
            if (extensionIndex > baseName.LastIndexOfAny(new char[] { '\\', '/' }))
            {
                fileName = baseName.Substring(0, extensionIndex) + "-" + customAppenderName + baseName.Substring(extensionIndex);
            }
            else
            {
                fileName = baseName + "-" + customAppenderName + LoggerConstants.LOG_EXTENSION;
            }

            return fileName;
        }

        private void ConfigureAppender(ref RollingFileAppender rollingAppender, string rollingAppenderFile = null)
        {
            // Without settings the appender stays unconfigured and ActivateOptions is never
            // called.
            if (_loggerSettings == null)
            {
                return;
            }

            string rollingStyle = string.Empty;
            // ContainsValue scans every value, not a particular key; the blocks run in order Once,
            // Date, Size, Composite, so the last matching one sets the flags, while
            // MaxSizeRollBackups = -1 from Once stays unless a setting replaces it.
            if (_loggerSettings.ContainsValue("Once"))
            {
                rollingStyle = "Once";
                rollingAppender.StaticLogFileName = true;
                rollingAppender.AppendToFile = true;
                rollingAppender.MaxSizeRollBackups = -1;
            }

            if (_loggerSettings.ContainsValue("Date"))
            {
                rollingStyle = "Date";
                rollingAppender.StaticLogFileName = false;
                rollingAppender.AppendToFile = true;
                rollingAppender.PreserveLogFileNameExtension = true;
            }

            if (_loggerSettings.ContainsValue("Size"))
            {
                rollingStyle = "Size";
                rollingAppender.StaticLogFileName = true;
                rollingAppender.AppendToFile = true;
                rollingAppender.PreserveLogFileNameExtension = true;
            }

            if (_loggerSettings.ContainsValue("Composite"))
            {
                rollingStyle = "Composite";
                rollingAppender.StaticLogFileName = false;
                rollingAppender.AppendToFile = true;
                rollingAppender.PreserveLogFileNameExtension = true;
            }

            // Keys match by substring, so both the Portal and Service forms of each setting apply,
            // and the last one enumerated wins. The style gates below use rollingStyle as it
            // stands when each key comes up.
            foreach (var setting in _loggerSettings)
            {
                string key = setting.Key;
                string value = setting.Value;
                if (key.Contains("LogFilePath"))
                {
                    if (!string.IsNullOrEmpty(rollingAppenderFile))
                    {
                        string appenderFileName = rollingAppenderFile;
                        // DB and Web loggers write to files named ApplicationEvents and Webcast,
                        // the names listed in GetEngineLogNames.
                        if (appenderFileName.Equals("DB"))
                        {
                            appenderFileName = "ApplicationEvents";
                        }
                        else if (appenderFileName.Equals("Web"))
                        {
                            appenderFileName = "Webcast";
                        }

                        rollingAppender.File = getInstance().UpdateLoggerAppenderFile(value, appenderFileName);
                    }
                    else
                    {
                        rollingAppender.File = value;
                    }
                }
                else if (key.Contains("RollingStyle"))
                {
                    // Enum.Parse is case-sensitive here, so a value such as "size" throws
                    // ArgumentException out of UpdateSettingsForLogger.
                    rollingAppender.RollingStyle = (RollingFileAppender.RollingMode)Enum.Parse(typeof(RollingFileAppender.RollingMode), value);
                    rollingStyle = value;
                }
                else if (key.Contains("MaximumFileSize") && (rollingStyle == "Size" || rollingStyle == "Composite"))
                {
                    // The setting is a count of megabytes: "10" becomes "10MB".
                    rollingAppender.MaximumFileSize = value + "MB";
                }
                else if (key.Contains("MaxSizeRollBackups") && (rollingStyle == "Size" || rollingStyle == "Date" || rollingStyle == "Composite"))
                {
                    // "5000" becomes -1, which log4net treats as unlimited backups; "20" stays 20.
                    // A non-number throws FormatException.
                    rollingAppender.MaxSizeRollBackups = int.Parse(value) > 1000 ? -1 : int.Parse(value);
                }
                else if (key.Contains("DatePattern") && (rollingStyle == "Date" || rollingStyle == "Composite"))
                {
                    rollingAppender.DatePattern = value;
                }
            }

            // ActivateOptions applies the properties and opens the file; without it the appender
            // does not take the new settings.
            rollingAppender.ActivateOptions();
        }

        /// <summary>
        /// The watcher's Changed handler: re-reads the file, then sets the level of each cached
        /// logger listed there. Each cached name missing from the file, such as a fixed logger with
        /// no entry, adds an event log entry on every change.
        /// </summary>
        internal void updateAllLoggerLevels(object source, FileSystemEventArgs e)
        {
            logLevelHandler.readFile();
            foreach (var loggerName in loggers.Keys)
            {
                string logLevel = null;
                if (logLevelHandler.TryGetValue(loggerName, out logLevel))
                {
                    KSLogger ksLogger = null;
                    if (loggers.TryGetValue(loggerName, out ksLogger))
                    {
                        ksLogger.updateLogLevel(logLevel);
                    }
                    else
                    {
                        EventLog.WriteEntry("KS_Service_Log", "[WARN] Logger with namae: " + loggerName + " not found in application loggers list. Cannot update logger level.");
                    }
                }
                else
                {
                    EventLog.WriteEntry("KS_Service_Log", "[ERROR] Logger name: " + loggerName + " not found in file: " + KSLogLevelHandler.FILE_PATH + ". Cannot update logger level.");
                }
            }
        }

        #endregion
    }
}
