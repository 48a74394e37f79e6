/*
 * Wraps one named log4net logger behind IKSLogger. Each public method formats "class:method -
 * message" through KSLoggerUtil and forwards it at the matching log4net level; EntryMessage and
 * ExitMessage log at Debug. The internal methods let the factory set the level and swap appenders;
 * they cast to log4net's Hierarchy Logger, so they throw InvalidCastException under any other
 * repository type.
 */
using KSContracts;
using log4net;
using log4net.Repository.Hierarchy;
using System;
using System.Reflection;

namespace KSLogger
{
    public class KSLogger : IKSLogger
    {
        #region Constructor

        /// <summary>
        /// log4net hands back the same logger for the same name within a repository, so two
        /// wrappers with one name share level and appenders.
        /// </summary>
        internal KSLogger (string loggerName)
        {
            name = loggerName;
            logger = LogManager.GetLogger(loggerName);
        }

        #endregion

        #region Properties

        public string name{get; }

        /// <summary>
        /// Create a private instance of logger
        /// from log4net once. Later use this
        /// instance for every method.
        /// </summary>
        static ILog _logger = null;

        static ILog Logger
        {
            get
            {
                if (_logger == null)
                {
                    _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
                }
                return _logger;
            }
        }

        /// <summary>
        /// Create local copy of logger
        /// object with its name.
        /// </summary>
        ILog logger;

        #endregion

        #region public methods

		public string GetLogLevel ()
		{
			// The cast needs log4net's hierarchy repository. EffectiveLevel is this logger's own level,
			// or the level inherited from its parents when none is set.
			return ((Logger)this.logger.Logger).EffectiveLevel.ToString();
		}

        public void Error(string __className, string methodName, string message)
        {
            string sb = KSLoggerUtil.getLogMessage(__className, methodName, message);
            logger.Error(sb);
        }

        public void Error(string __className, string methodName, string message, Exception ex)
        {
            string sb = KSLoggerUtil.getLogMessage(__className, methodName, message);
            logger.Error(sb, ex);
        }

        /// <summary>
        /// With no message the logged text is just "class:method", with the exception attached.
        /// </summary>
        public void Error(string __className, string methodName, Exception ex)
        {
            string sb = KSLoggerUtil.getLogMessage(__className, methodName);
            logger.Error(sb, ex);
        }

        public void Warning(string __className, string methodName, string message)
        {
            string sb = KSLoggerUtil.getLogMessage(__className, methodName, message);
            logger.Warn(sb);
        }

        public void Warning(string __className, string methodName, string message, Exception e)
        {
            string sb = KSLoggerUtil.getLogMessage(__className, methodName, message);
            logger.Warn(sb, e);
        }

        public void Info(string __className, string methodName, string message)
        {
            string sb = KSLoggerUtil.getLogMessage(__className, methodName, message);
            logger.Info(sb);
        }

        /// <summary>
        /// Debug entries appear only when the effective level is Debug or lower, which
        /// updateLogLevel or inherited configuration decides.
        /// </summary>
        public void Debug(string __className, string methodName, string message)
        {
            string sb = KSLoggerUtil.getLogMessage(__className, methodName, message);
            logger.Debug(sb);
        }

        public void Debug(string __className, string methodName, string message, Exception ex)
        {
            string sb = KSLoggerUtil.getLogMessage(__className, methodName, message);
            logger.Debug(sb, ex);
        }

        /// <summary>
        /// Example: ("Svc", "Run") logs "Svc:Run - Enter:Run" at Debug.
        /// </summary>
        public void EntryMessage(string __className, string methodName)
        {
            var message = "Enter:" + methodName;
            string sb = KSLoggerUtil.getLogMessage(__className, methodName, message);
            logger.Debug(sb); ;
        }

        public void ExitMessage(string __className, string methodName)
        {
            var message = "Exit:" + methodName;
            var logMsg = KSLoggerUtil.getLogMessage(__className, methodName, message);
            logger.Debug(logMsg);
        }

        #endregion

        #region private methods

        /// <summary>
        /// Sets this logger's own level from a level name of the level file (Debug, Info, Warn, Error).
        /// </summary>
        internal void updateLogLevel(string logLevel)
        {
            ((Logger)this.logger.Logger).Level = this.logger.Logger.Repository.LevelMap[logLevel];
        }

        /// <summary>
        /// log4net loggers are additive by default, so events still reach parent appenders as well
        /// as this one.
        /// </summary>
        internal void AddLoggerAppender(log4net.Appender.IAppender appender)
        {
            var logr = (Logger)this.logger.Logger;
            logr.AddAppender(appender);
        }

        /// <summary>
        /// The factory calls this before adding its rolling appender, so after each update the
        /// logger holds only that one appender of its own.
        /// </summary>
        internal void CleanLoggerAppenders()
        {
            var logr = (Logger)this.logger.Logger;
            if (logr.Appenders.Count > 0)
            {
                logr.RemoveAllAppenders();
            }
        }


        #endregion
    }
}
