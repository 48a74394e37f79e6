/*
 * Holds logger-name to level-name pairs read from serviceLogLevel.properties in the application
 * base directory, in one shared instance created on first use. The constructor reads the file at
 * once, readFile can run again to merge a fresh copy, and writeToFile writes every pair back as
 * key=value lines. Read errors go to the event log instead of being thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace KSLogger
{
    /// <summary>
    /// Class that inherits ConcurrentDictionary.
    /// </summary>
    internal class KSLogLevelHandler : ConcurrentDictionary<string, string>
    {
        static KSLogLevelHandler logLevelHandler = null;

        internal static readonly string FILE_LOCATION = AppDomain.CurrentDomain.BaseDirectory;
        internal static readonly string FILE_NAME = "serviceLogLevel.properties";
        internal static readonly string FILE_PATH = FILE_LOCATION + FILE_NAME;

        /// <summary>
        /// Lazy creation without a lock; the constructor's file read happens on this first call.
        /// </summary>
        internal static KSLogLevelHandler getInstance()
        {
            if (logLevelHandler == null)
            {
                logLevelHandler = new KSLogLevelHandler();
            }
            return logLevelHandler;
        }

        /// <summary>
        /// Private constructor.
        /// </summary>
        private KSLogLevelHandler()
            : base(1, 13)
        {
            readFile();
        }

        internal void writeToFile()
        {
            // An empty dictionary writes nothing, so the existing file is left as it is.
            if (logLevelHandler.Count() > 0)
            {
                var write = this.Select(llh => llh.Key + "=" + llh.Value).ToArray();
                File.WriteAllLines(FILE_PATH, write);
            }
        }

        internal void readFile()
        {
            try
            {
                var readLines = File.ReadAllLines(FILE_PATH);
                foreach (var line in readLines)
                {
                    // "Service=Debug" gives key Service and value Debug; a line without '=' makes
                    // tokens[1] throw, which stops the loop with earlier lines kept. Keys gone
                    // from the file stay in the dictionary, since nothing removes them.
                    var tokens = line.Split('=');
                    this.AddOrUpdate(tokens[0], tokens[1], (k, v) => tokens[1]);
                }
            }
            catch (Exception e)
            {
                // A missing file lands here too, leaving the dictionary unchanged.
                EventLog.WriteEntry("KS_Service_Log", "File read error for: " + FILE_PATH + " - " + e.ToString());
            }
        }
    }
}
