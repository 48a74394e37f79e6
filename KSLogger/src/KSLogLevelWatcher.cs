/*
 * Watches the level file for writes and, on each change, has the factory re-read it and reapply
 * levels to its cached loggers. There is one lazily created instance; building it also creates the
 * factory if needed. stop disposes the watcher.
 */
using System.IO;

namespace KSLogger
{
    public class KSLogLevelWatcher
    {
        #region Fields

        static KSLogLevelWatcher logLevelWatcher;
        private FileSystemWatcher fsWatcher;

        #endregion Fields

        public static KSLogLevelWatcher getInstance()
        {
            if (logLevelWatcher == null)
            {
                logLevelWatcher = new KSLogLevelWatcher();
            }

            return logLevelWatcher;
        }

        private KSLogLevelWatcher()
        {
            fsWatcher = new FileSystemWatcher(KSLogLevelHandler.FILE_LOCATION)
            {
                NotifyFilter = NotifyFilters.LastWrite,
            };

            // The handler is bound to the factory instance here; FileSystemWatcher raises Changed
            // on a thread-pool thread, often more than once per save.
            fsWatcher.Changed += new FileSystemEventHandler(KSLoggerFactory.getInstance().updateAllLoggerLevels);
            // Narrows events from the whole base directory to the level file only.
            fsWatcher.Filter = KSLogLevelHandler.FILE_NAME;
            fsWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Method to dispose fsWatcher. Must be called before stopping the application.
        /// </summary>
        public void stop()
        {
            if (fsWatcher != null)
            {
                fsWatcher.Dispose();
            }
        }
    }
}
