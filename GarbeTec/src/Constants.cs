using System;
using System.Collections.Generic;
using KSEnum;

namespace GarbeTec
{
    public class Constants
    {
        // regex check if the location string have parameter and value
        public const string REGEX_LOCATION_SEPARATOR = @"@|sftp://|ftp://";

        // constants that used for ksreserved/ksreservedquoted
        public const char LOCATION_SEPARATOR1 = '@';
        public const char MULTI_PARAM_SEPARATOR = ',';
        public const char LOCATION_SEPARATOR2 = ':';
        /// <summary>
        /// Separates the pieces of a setting value that holds several values (automatedCleanup, V10AutoCompleted).
        /// </summary>
        public const char AppSettingsSplitChar = '|';
        public const string FtpPrefix = "ftp://";
        public const string SftpPrefix = "sftp://";
        public const string FtpPathSeparator = "/";
        public const string FtpType = "FTP";
        public const string SftpType = "SFTP";
        public const string CopyType = "COPY";

        public const string DefaultWebcastTemplate = "DEFAULT";

        public const string ATTACHED_REPORTNAME = "reportName";
        public const string ATTACHED_REPORTSTATUS = "reportStatus";
        public const string REPORT_COMPLETED = "reportCompleted";

        // Setting name of the command timeout
        public const string MaxCommandTimeout = "MaxCommandTimeout";

        // this is a control character used to separate tokens
        // in a trigger file
        public const string KS_SEPARATOR = "\x0001";
        // used to separate key/value pairs in a stream value.
        public const char KEY_VALUE_SEPARATOR = '\x0004';

        // used to separate destination and username/password in a stream value
        public const char KEY_RANGE_SEPARATOR = '\x0005';

        public const int KS_MAX_DEFAULT_COMMAND_TIMEOUT = 180;
        public const int KS_MIN_COMMAND_TIMEOUT = 30;

        public static List<string> NumericSettingsMinOne = new List<string> {ReportExcelensePortalConfigOptionEnum.ERSTimer.ToString(),
                                                                            ReportExcelensePortalConfigOptionEnum.ERSMailBeeTimeout.ToString(),
                                                                            ReportExcelensePortalConfigOptionEnum.refreshTokenTime.ToString(),
                                                                            ReportExcelensePortalConfigOptionEnum.LogMaxSizeRollBackupsPortal.ToString(),
                                                                            ReportExcelensePortalConfigOptionEnum.LogMaxSizeRollBackupsService.ToString()
                                                                            };

        public static List<string> NumericSettingsMinFive = new List<string>() { ReportExcelensePortalConfigOptionEnum.refreshTokenTime.ToString(),
                                                                                ReportExcelensePortalConfigOptionEnum.LogMaximumFileSizePortal.ToString(),
                                                                                ReportExcelensePortalConfigOptionEnum.LogMaximumFileSizeService.ToString()
                                                                                };

        public static List<string> AutomatedCleanupDescription = new List<string>
        {
            "Scheduled time",
            "Keep Records For (Days)",
            "Schedule This Task"
        };

        public static List<string> AutomatedCleanupKey = new List<string>
        {
            ReportExcelensePortalConfigOptionEnum.ScheduledTime.ToString(),
            ReportExcelensePortalConfigOptionEnum.KeepRecords.ToString(),
            ReportExcelensePortalConfigOptionEnum.ScheduleCheck.ToString()
        };

        // KS specific keywords
        public const string KS_RETURN_STATUS = "ksreturnstatus";
        public const string KS_RETURN_MESSAGE = "ksreturnmessage";
        public const string KS_RETURN_COMPLETE = "ksreturncomplete";

        // Visual Basic Keywords
        public const string KS_CONST = "const";
        public const string KS_DECLARE = "declare";
        public const string KS_TYPE = "type";

        // key names in ks_appInfo query results
        public const string COMPANY_NAME = "CompanyName";
        public const string PRODUCT_NAME = "ProductName";
        public const string LOGO_URL = "LogoURL";
        public const string VERSION = "Version";
        public const string FULL_COMMIT = "FullCommit";
        public const string SHORT_COMMIT = "ShortCommit";
        public const string BUILD_NUMBER = "BuildNumber";

        // keys used to customize various aspects of our UI
        public const string TREAT_ALL_EMAILS_AS_PLAIN_TEXT = "TreatAllEmailsAsPlainText";
        public const string DEFAULT_EMAIL_EDITOR_MODE = "DefaultEmailEditorMode";
        public const string KS_VERSION = "10.06.09";

        // names of envirionement variables that Report Manager digest
        public const string KS_ENV_COMPANY = "KS_COMPANY";
        public const string KS_ENV_PRODUCT = "KS_PRODUCT";
        public const string KS_ENV_VERSION = "KS_VERSION";
        public const string KS_ENV_COMMIT = "KS_COMMIT";
        public const string KS_ENV_BUILD_NUMBER = "KS_BUILD_NUMBER";

        public const string KS_ENV_TIME_ZONE = "KS_TIME_ZONE";

        // Keywords used in app.config file
        public const string UI_KEY = "UiKey";
        public const string USER_KEY = "UserKey";
        public const string PASS_KEY = "PassKey";
        public const string OAUTH_KEY = "OAuthKey";

        // used to get the runtimeVersion for CR7
        public const string CR_RUNTIME_VERSION = "RuntimeVersion";
        public const string CR_RUNTIME_KEY = "SOFTWARE\\SAP BusinessObjects\\Crystal Reports for .NET Framework 4.0\\Crystal Reports";
        public const string CR_RUNTIME_VERSION_NAME = "CRRuntime32Version";
        public const string CR_MSM_VERSION_NAME = "CRRuntimeMSMVersion";

        // names of connection properties in the KSConnectionProperties.xml
        // configuration file
        // common properties should be added here

        // At the Common level: specifically used by FilterDataTable
        public const string COMMON_CONNECTION_PROPERTIES = "CommonConnectionProperties";

        // switch case statements move these from one operator to the other as required
        public const string ODBC_CONNECTION_PROPERTIES = "OdbcConnectionProperties";
        public const string OLEDB_CONNECTION_PROPERTIES = "OledbConnectionProperties";
        public const string NPGSQL_CONNECTION_PROPERTIES = "NpgsqlConnectionProperties";
        public const string ORACLE_CONNECTION_PROPERTIES = "OracleConnectionProperties";

        public const string USER_PROPERTY = "user";
        public const string USERNAME_PROPERTY = "username";
        public const string PASSWORD_PROPERTY = "password";
        public const string USER_ID_PROPERTY = "user id";
        public const string UID_PROPERTY = "uid";
        public const string PWD_PROPERTY = "pwd";

        public const string CATALOG_PROPERTY = "initial catalog";
        public const string DATASOURCE_PROPERTY = "data source";
        public const string DSN_PROPERTY = "dsn";
        public const string SERVER_PROPERTY = "server";
        public const string DATABASE_PROPERTY = "database";
        public const string DRIVER_PROPERTY = "driver";

        // OLEDB
        public const string PROVIDER_PROPERTY = "provider";

        //For IBM Power i follows ODBCMDA.dll ODBCDSN
        public const string ODBC_DSN_PROPERTY = "odbcDsn";

        public const string COMMANDTIMEOUT_PROPERTY = "commandTimeout";

        // SMTP properties values
        public const string SMTP_OFFICE365 = "smtp.office365.com";
        public const string SMTP_GMAIL = "smtp.gmail.com";
        public const string SMTP_OUTLOOK = "smtp-mail.outlook.com";

        // Npgsql Provider property properties values
        public const string NPGSQL_PROVIDER = "Npgsql";

        // string in which will validate if Oauth2 is the are authenticating using Oauth2
        public const string OAUTH2_AUTHENTICATION = "OAuth2GrantType";
        public const string OAUTH2_REDIRECT_URI = "OAuth2RedirectURI";
        public const string OAUTH2_ACTION_GET = "get";
        public const string OAUTH2_ACTION_TEST = "test";
        public const string OAUTH2_ACTION_LOAD = "load";


        // used to validate if the OAuth2 token is no longer valid use for refreshToken
        public const string INVALID_AUTHENTICATION_TOKEN = "InvalidAuthenticationToken";

        public const string JSON_REQUEST_COLUMN_NAME = "JSON_REQUEST";

        // Key used in EULA for the Copyright content
        public const string EULA_NUMBER = "e";

        public static Dictionary<EventErrorCodeEnum, string> EventDefinitionErrors = 
                                    new Dictionary<EventErrorCodeEnum, string>()
                                    {
                                        { EventErrorCodeEnum.MismatchReEmailTags, "Mismatched BEGIN*REPEAT/END*REPEAT tags found in email message." },
                                        { EventErrorCodeEnum.MismatchReSMSTags, "Mismatched BEGIN*REPEAT/END*REPEAT tags found in sms message." },
                                        { EventErrorCodeEnum.MismatchReWebcastTags, "Mismatched BEGIN*REPEAT/END*REPEAT tags found in webcast." }
                                    };

        // keywords to check for sql queries
        // based on KS Keywords -> add colors for highlighting
        public static List<string> KSKeyWords = new List<string> { KS_RETURN_STATUS, KS_RETURN_MESSAGE, KS_RETURN_COMPLETE };

        // keywords to check for sql queries
        // based on VB Keyword -> add colors for highlighting
        public static List<string> VBKeyWords = new List<string> { KS_CONST, KS_DECLARE, KS_TYPE };

        public static string LF = "\n";
        public static string CRLF = "\r\n";
    }
}
