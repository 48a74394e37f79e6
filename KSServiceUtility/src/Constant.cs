/*
 * Gathers the fixed strings that the service utility shares. These are service names and status
 * texts, stored procedure names and their "@" parameter names, log level names, lookup keys,
 * version values and messages for users. Nothing here runs; each member is a compile-time string
 * constant.
 */
using System;

namespace KSServiceUtility
{
    /// <summary>
    /// Every member is const, so the C# compiler copies each value into any assembly that reads it.
    /// After a value changes, those assemblies must be rebuilt to see the new value.
    /// </summary>
    public class Constant
    {

        #region INTERFACE CONSTANTS

        /// <summary>
        /// Ends in the same "V10" text held by VERSION.
        /// </summary>
        public  const string SERVICE_NAME = "KnowledgeSyncV10";
        public  const string ALL_SERVICES = "All_Services";
        /// <summary>
        /// Same value as SERVICE_DESKTOP, so a comparison against either gives the same result.
        /// </summary>
        public  const string DESKTOP = "desktop";
        public  const string KSSERVICE_ADMIN = "KS_Service_Admin";
        /// <summary>
        /// Ends in a space, so appending a state word reads as a sentence: "Windows Service is " +
        /// "running" equals SERVICE_START.
        /// </summary>
        public  const string WINDOWS_SERVICE = "Windows Service is ";
        public  const string SHUTDOWN = "Shutdown";
        public  const string START = "Start";
        public  const string PAUSE = "Pause";
        public  const string RESUME = "Resume";
        public  const string DIAG_LEVEL = "Set Diag Level";
        /// <summary>
        /// START, START_WINDOWS_SERVICE and START_DESKTOP_SERVICE all hold "Start", so comparing a
        /// string against them cannot tell which one was meant.
        /// </summary>
        public  const string START_WINDOWS_SERVICE = "Start";
        public const string START_DESKTOP_SERVICE = "Start";
        public const string SERVICE_SHUTDOWN = "Windows Service is stopped";
        /// <summary>
        /// Same text as SERVICE_RESUMED, so a resumed service shows the same status text as a
        /// started one.
        /// </summary>
        public const string SERVICE_START = "Windows Service is running";
        public const string SERVICE_PAUSED = "Windows Service is paused";
        public const string SERVICE_RESUMED = "Windows Service is running";
        public const string SERVICE_DESK_START = "Desktop Service is running";
        public const string SERVICE_DESK_SHUTDOWN = "Desktop Service is stopped";
        public const string SERVICE_DESKTOP = "desktop";
        #endregion

        #region STORED PROCEDURE CONSTANTS

        public const string SP_GETMESSAGEDETAILS = "dbo.getMessageDetails";
        public const string SP_GETEMAILDETAILS = "dbo.getEmailDetails";
        public const string SP_GETKSVERSION = "dbo.getKSVersion";
        public const string SP_CLEARALLMODULES  = "dbo.clearAllModules";
        public const string SP_UPDATESTATUS = "dbo.updateStatus";

        #endregion

        #region LOGGING CONSTANTS

        /// <summary>
        /// Level names use a leading capital only, so a case-sensitive match needs "Debug", not
        /// "DEBUG".
        /// </summary>
        public  const string DEBUG = "Debug";
        public  const string WARN = "Warn";
        public  const string ERROR = "Error";
        public  const string INFO = "Info";
        /// <summary>
        /// Same path as the one written to by GarbeTecWrapper.WriteToFile; keep the two in step.
        /// </summary>
        public  const string SECONDARY_LOGGING_PATH = @"C://Temp//Log//ServiceLog.txt";

        #endregion

        #region EMAIL PROCESSING CONSTANTS

        public const string READ_STATUS = "ReadStatus";
        public const string SERVER_ID = "serverID";
        
        #endregion

        #region CODE LOOKUP CONSTANTS

        public const string CODE = "CODE";
        public const string CODEVALUE = "CODEVALUE";

        #endregion

        #region VALIDATION CONSTANTS

        public  const string VERSION = "V10";

        #endregion

        #region STORED PROCEDURE PARAMETER CONSTANTS

        public const string SYSTEM_USERNAME = "SYSTEM";
       
        /// <summary>
        /// A dotted three-part version string, kept apart from the short VERSION value used for
        /// validation.
        /// </summary>
        public const string KSCURRENTVERSION = "2018.10.0";

        #region STATUS  PARAMETER CONSTANTS

        /// <summary>
        /// Each parameter name keeps its leading "@", the form SQL Server uses for named
        /// parameters.
        /// </summary>
        public const string CHANGED_VERSION = "@CHANGED_VERSION";
        public const string CURRENT = "@CURRENT";
        public const string COMPUTERNAME = "@COMPUTERNAME";
        public const string USERNAME = "@USERNAME";
        public const string OSPLATFORM = "@OSPLATFORM";
        public const string OSVERSION = "@OSVERSION";

        #endregion

        #region Database Action PARAMETER CONSTANTS

        public const string CHANGEDUSER = "@CHANGEDUSER";
        public const string CHANGEDDATE = "@CHANGED_DT";
        /// <summary>
        /// Differs from SERVER_ID only by the "@" prefix and letter case, so the two are not
        /// interchangeable.
        /// </summary>
        public const string SERVERID = "@SERVERID";

        #endregion

        #endregion

        #region MESSAGE CONSTANTS

        public const string NO_DATA_FOUND = "No Records Found";
        public const string NO_LOG_OPTION_SELECTED = "There is not a log level option selected.";
        public const string WINDOWS_FORM_INITIALIZED = "Windows form components are initailized";
        public const string WINDOWS_FORM_COMPONENTS = "Windows form components are assigned the required value";
        public const string WINDOWS_PAUSE_RESUME = "Pause/Resume the windows service";
        public const string WINDOWS_START_SHUTDOWN = "Shutdown/Restart the service";
        public const string WINDOWS_SET_LOGGER = "Change the logger level";
        public const string INVALID_VERSION = "The KS Version does not match.Please contact System Administrator for future processing";
        public const string KS_SERVICE_START = "KS Service started";
        public const string KS_SERVICE_STOPPED = "KS Service stopped";
        #endregion
    }
}
