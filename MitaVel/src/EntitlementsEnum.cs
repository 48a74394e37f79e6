/*
 * Holds permission names as public static string fields of one static class, so other code reads a
 * field to get the exact text for that permission. The names fall into blocks: login and admin
 * screens, monitor views, subscribers, event packs, events with their triggers, alerts and
 * actions, dashboards, reports, queries, web APIs and service operations. Each field is read
 * independently, and the order of declaration has no effect on any value.
 */
namespace MitaVel
{
    /// <summary>
    /// Despite the name this is a static class of strings, not a C# enum: there are no numeric
    /// values, members can't be listed without reflection, and because the fields are not const
    /// they cannot serve as case labels in a switch statement.
    /// </summary>
    public static class EntitlementsEnum
    {
        /// <summary>
        /// For most fields the value is the field name itself, e.g. LOGIN holds "LOGIN"; the
        /// entries whose value differs from the name are noted where they occur.
        /// </summary>
        public static string LOGIN = "LOGIN";
        public static string ADMIN_VIEW = "ADMIN_VIEW";
        /// <summary>
        /// Each value is a separate string; nothing in this class links a _VIEW entry to its _EDIT
        /// or _CREATE partner, so holding one name implies nothing about the others.
        /// </summary>
        public static string APPLICATIONS_VIEW = "APPLICATIONS_VIEW";
        public static string APPLICATIONS_EDIT = "APPLICATIONS_EDIT";
        public static string APPLICATIONS_CREATE = "APPLICATIONS_CREATE";
        public static string ADMIN_CONFIGURATION_EDIT = "ADMIN_CONFIGURATION_EDIT";
        public static string ADMIN_VIEW_SETTINGS = "ADMIN_VIEW_SETTINGS";
        public static string CONNECTION_VIEW = "CONNECTION_VIEW";
        public static string CONNECTION_EDIT = "CONNECTION_EDIT";
        public static string CONNECTION_CREATE = "CONNECTION_CREATE";
        public static string ADMIN_USERS_EDIT = "ADMIN_USERS_EDIT";
        public static string ADMIN_USERS_CREATE = "ADMIN_USERS_CREATE";
        public static string ADMIN_ROLES_EDIT = "ADMIN_ROLES_EDIT";
        public static string ADMIN_ROLES_CREATE = "ADMIN_ROLES_CREATE";
        public static string ADMIN_USERS_VIEW = "ADMIN_USERS_VIEW";
        public static string ADMIN_APPLICATION_SOFTWARESETUP = "ADMIN_APPLICATION_SOFTWARESETUP";
        public static string ADMIN_APPLICATION_HARDWARESETUP = "ADMIN_APPLICATION_HARDWARESETUP";
        public static string ADMIN_CORRECTIVE_ACTION = "ADMIN_CORRECTIVE_ACTION";
        public static string ADMIN_UPDATE_LICENSE = "ADMIN_UPDATE_LICENSE";
        public static string ADMIN_UPDATE_SETTINGS = "ADMIN_UPDATE_SETTINGS";
        /// <summary>
        /// The KLF, SYNERGY and HOLIDAY blocks each follow the same VIEW, CREATE, EDIT triple.
        /// </summary>
        public static string ADMIN_KLF_VIEW = "ADMIN_KLF_VIEW";
        public static string ADMIN_KLF_CREATE = "ADMIN_KLF_CREATE";
        public static string ADMIN_KLF_EDIT = "ADMIN_KLF_EDIT";
        public static string ADMIN_SYNERGY_VIEW = "ADMIN_SYNERGY_VIEW";
        public static string ADMIN_SYNERGY_CREATE = "ADMIN_SYNERGY_CREATE";
        public static string ADMIN_SYNERGY_EDIT = "ADMIN_SYNERGY_EDIT";
        public static string ADMIN_HOLIDAY_VIEW = "ADMIN_HOLIDAY_VIEW";
        public static string ADMIN_HOLIDAY_CREATE = "ADMIN_HOLIDAY_CREATE";
        public static string ADMIN_HOLIDAY_EDIT = "ADMIN_HOLIDAY_EDIT";
        /// <summary>
        /// Every MONITOR_ entry ends in _VIEW; none grants an edit or create.
        /// </summary>
        public static string MONITOR_VIEW = "MONITOR_VIEW";
        public static string MONITOR_SCHEDULER_VIEW = "MONITOR_SCHEDULER_VIEW";
        public static string MONITOR_EVENTS_VIEW = "MONITOR_EVENTS_VIEW";
        public static string MONITOR_REPORTS_VIEW = "MONITOR_REPORTS_VIEW";
        public static string MONITOR_EMAIL_VIEW = "MONITOR_EMAIL_VIEW";
        public static string MONITOR_EMAILRESPONSE_VIEW = "MONITOR_EMAILRESPONSE_VIEW";
        public static string MONITOR_FILES_VIEW = "MONITOR_FILES_VIEW";
        public static string MONITOR_IM_VIEW = "MONITOR_IM_VIEW";
        public static string MONITOR_WEBCAST_VIEW = "MONITOR_WEBCAST_VIEW";
        /// <summary>
        /// These _ACTION_VIEW names share their middle part (CREATEFILE, RUNPROGRAM,
        /// RUNBASICSCRIPT, SUBMITSQL, WEBAPI, SYNERGY) with the EVENTS_..._ACTION entries below,
        /// but only by naming.
        /// </summary>
        public static string MONITOR_CREATEFILE_ACTION_VIEW = "MONITOR_CREATEFILE_ACTION_VIEW";
        public static string MONITOR_RUNPROGRAM_ACTION_VIEW = "MONITOR_RUNPROGRAM_ACTION_VIEW";
        public static string MONITOR_RUNBASICSCRIPT_ACTION_VIEW = "MONITOR_RUNBASICSCRIPT_ACTION_VIEW";
        public static string MONITOR_SUBMITSQL_ACTION_VIEW = "MONITOR_SUBMITSQL_ACTION_VIEW";
        public static string MONITOR_WEBAPI_ACTION_VIEW = "MONITOR_WEBAPI_ACTION_VIEW";
        public static string MONITOR_SYNERGY_ACTION_VIEW = "MONITOR_SYNERGY_ACTION_VIEW";
        public static string MONITOR_SMS_VIEW = "MONITOR_SMS_VIEW";
        public static string MONITOR_STATUS_VIEW = "MONITOR_STATUS_VIEW";
        public static string MONITOR_WEBAPI_VIEW = "MONITOR_WEBAPI_VIEW";
        public static string SUBSCRIBERS_VIEW = "SUBSCRIBERS_VIEW";
        public static string SUBSCRIBERS_EDIT = "SUBSCRIBERS_EDIT";
        public static string SUBSCRIBERS_CREATE = "SUBSCRIBERS_CREATE";

        /// <summary>
        /// SUBSCRIBERBRANCH_ADD is the only entry ending in ADD; the EVENTPAK pair uses BUILD and
        /// INSTALL instead.
        /// </summary>
        public static string SUBSCRIBERBRANCH_ADD = "SUBSCRIBERBRANCH_ADD";
        public static string EVENTPAK_BUILD = "EVENTPAK_BUILD";
        public static string EVENTPAK_INSTALL = "EVENTPAK_INSTALL";

        public static string EVENTS_SUBSCRIBERS_VIEW = "EVENTS_SUBSCRIBERS_VIEW";
        public static string EVENTS_VIEW = "EVENTS_VIEW";
        public static string EVENTS_EDIT = "EVENTS_EDIT";
        public static string EVENTS_CREATE = "EVENTS_CREATE";
        /// <summary>
        /// The DB, SCRIPT and WEBAPI trigger names each have a Service_..._Trigger field further
        /// down whose value is the same text with SERVICE_ in place of EVENTS_.
        /// </summary>
        public static string EVENTS_DB_TRIGGER = "EVENTS_DB_TRIGGER";
        public static string EVENTS_SCRIPT_TRIGGER = "EVENTS_SCRIPT_TRIGGER";
        public static string EVENTS_WEBAPI_TRIGGER = "EVENTS_WEBAPI_TRIGGER";
        public static string EVENTS_EMAIL_ALERT = "EVENTS_EMAIL_ALERT";
        public static string EVENTS_SMS_ALERT = "EVENTS_SMS_ALERT";
        public static string EVENTS_WEBCAST_ALERT = "EVENTS_WEBCAST_ALERT";
        public static string EVENTS_ATTACH_FILES = "EVENTS_ATTACH_FILES";
        public static string EVENTS_REPORTS = "EVENTS_REPORTS";
        public static string EVENTS_CREATEFILE_ACTION = "EVENTS_CREATEFILE_ACTION";
        public static string EVENTS_RUNPROGRAM_ACTION = "EVENTS_RUNPROGRAM_ACTION";
        public static string EVENTS_RUNBASICSCRIPT_ACTION = "EVENTS_RUNBASICSCRIPT_ACTION";
        public static string EVENTS_SUBMITSQL_ACTION = "EVENTS_SUBMITSQL_ACTION";
        public static string EVENTS_WEBAPI_ACTION = "EVENTS_WEBAPI_ACTION";
        public static string EVENTS_SYNERGY_ACTION = "EVENTS_SYNERGY_ACTION";
        /// <summary>
        /// The field name has no underscore between SCHEDULE and EDIT but the value does: it holds
        /// "EVENTS_SCHEDULE_EDIT", so text built from the field name would not match.
        /// </summary>
        public static string EVENTS_SCHEDULEEDIT = "EVENTS_SCHEDULE_EDIT";

        public static string CLIENT_DASHBOARD_VIEW = "CLIENT_DASHBOARD_VIEW";
        public static string CLIENT_DASHBOARD_EDIT = "CLIENT_DASHBOARD_EDIT";

        public static string REPORTS_CREATE = "REPORTS_CREATE";
        public static string REPORTS_EDIT = "REPORTS_EDIT";
        public static string QUERIES_CREATE = "QUERIES_CREATE";
        public static string QUERIES_EDIT = "QUERIES_EDIT";
        public static string WEBAPI_CREATE = "WEBAPI_CREATE";
        public static string WEBAPI_EDIT = "WEBAPI_EDIT";
        public static string WEBAPI_VIEW = "WEBAPI_VIEW";
        /// <summary>
        /// These Service_ fields have mixed-case names but upper-case values, e.g. Service_Start
        /// holds "SERVICE_START".
        /// </summary>
        public static string Service_Start = "SERVICE_START";
        public static string Service_DB_Trigger = "SERVICE_DB_TRIGGER";
        public static string Service_RunEvent = "SERVICE_RUNEVENT";
        public static string Service_WebAPI_Trigger = "SERVICE_WEBAPI_TRIGGER";
        public static string Service_Generate_Reports = "SERVICE_GENERATE_REPORTS";
        public static string Service_Generate_Webcast = "SERVICE_GENERATE_WEBCAST";
        public static string Service_Generate_Actions = "SERVICE_GENERATE_ACTIONS";
        public static string Service_Generate_WebAPI = "SERVICE_GENERATE_WEBAPI";
        public static string Service_Script_Trigger = "SERVICE_SCRIPT_TRIGGER";
        /// <summary>
        /// From here on the value keeps the mixed-case field name, e.g.
        /// "Service_Generate_Action_SubmitSQL"; string equality with == is case-sensitive, so
        /// "SERVICE_GENERATE_ACTION_SUBMITSQL" would not match it.
        /// </summary>
        public static string Service_Generate_Action_SubmitSQL = "Service_Generate_Action_SubmitSQL";
        public static string Service_Generate_Action_RunProgram = "Service_Generate_Action_RunProgram";
        public static string Service_Generate_Action_CreateFile = "Service_Generate_Action_CreateFile";
        public static string Service_Generate_Action_RunScript = "Service_Generate_Action_RunScript";
        public static string Service_Generate_Action_Synergy = "Service_Generate_Action_Synergy";
        public static string Service_Generate_Alerts_Email = "Service_Generate_Alerts_Email";
        public static string Service_Generate_Alerts_SMS = "Service_Generate_Alerts_SMS";
        public static string Service_Generate_Copy_File = "Service_Generate_Copy_File";
        /// <summary>
        /// REPORTS_VIEW and QUERIES_VIEW sit apart from the other REPORTS_ and QUERIES_ entries;
        /// their position changes nothing, as each field is read by name.
        /// </summary>
        public static string REPORTS_VIEW = "REPORTS_VIEW";
        public static string QUERIES_VIEW = "QUERIES_VIEW";
    }
}
