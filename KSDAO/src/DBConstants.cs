using System;

namespace KSDAO
{
    /// <summary>
    /// All the constants used accross the application
    /// </summary>
    public class DBConstants
    {
        /// <summary>
        /// These three strings are status filter values, not database object names.
        /// </summary>
        public const string PENDING_ITEMS = "pending";
        public const string COMPLETED_ITEMS = "completed";
        public const string ITEMS_WITH_ERROR = "error";
        /// <summary>
        /// Name of the connection string to connect KS_Object db
        /// </summary>
        public const string SQLCONNECTION = "KS_Object";
        /// <summary>
        /// Name of the connection string to connect KS_Inbox db
        /// </summary>
        public const string SQLCONNECTION_KSINBOX = "KS_Inbox";
        /// <summary>
        /// Name of the connection string to connect to KS_EPAK db
        /// </summary>
        public const string SQLCONNECTION_KSEPAK = "KS_Epak";
        /// <summary>
        /// stored procedure to clean epak database
        /// </summary>
        public const string SP_EP_CLEAN_EPAK_DATABASE = "dbo.ep_cleanepakdatabase";
        /// <summary>
        /// stored procedure to get epak information
        /// </summary>
        public const string SP_EP_GET_EPAK_INFORMATION = "dbo.ep_getepakinformation";
        /// <summary>
        /// stored procedure to get application information
        /// </summary>
        public const string SP_EP_GET_APPLICATION_INFORMATION = "dbo.ep_getapplicationinformation";
        /// <summary>
        /// stored procedure to get the information and settings of event pak table.
        /// </summary>
        public const string SP_GET_EVENT_PAK_INFO = "dbo.getEventPakInfo";
        /// <summary>
        /// stored procedure to save(update) information into and settings of event pak table.
        /// </summary>
        public const string SP_SAVE_UPDATE_EPACK_INFO = "dbo.saveUpdateEPakInfo";
        /// <summary>
        /// stored procedure to transfer Application into KSEpak.
        /// </summary>
        public const string SP_TRANSFER_APPLICATION = "dbo.transferApplication";
        /// <summary>
        /// stored procedure to transfer EPakAndConnection into KSEpak.
        /// </summary>
        public const string SP_TRANSFER_EPAK_CONNECTION = "dbo.transferEPakAndConnection";
        /// <summary>
        /// stored procedure to transfer UpdateDefaultValues.
        /// </summary>
        public const string SP_TRANSFER_UPDATE_DEFAULT_VALUES = "dbo.transferUpdateDefaultValues";
        /// <summary>
        /// Stored procedure to get files for script and report from KSEpak.
        /// </summary>
        public const string SP_GET_FILES_BY_APP_FROM_KS_EPAK = "dbo.getFilesForScriptAndReportFromKsEpak";
        /// <summary>
        /// These transfer file and application records between the KS_Epak and KS_Object databases.
        /// The direction is given by the name.
        /// </summary>
        public const string SP_TRANSFER_FILEPATH_OBJECT = "dbo.transferFileKSEpakToKSObject";
        public const string SP_TRANSFER_KSOBJECT_APP_KSEPACK = "dbo.transferApplicationKSObjectToKSEpak";
        /// <summary>
        /// stored procedure to transfer KSObject into KSEPak.
        /// </summary>
        public const string SP_TRANSFER_KSOBJECT_TO_EPACK = "dbo.transferKSObjectToKSEPak";
        /// <summary>
        /// stored procedure to create database backup Epak.
        /// </summary>
        public const string SP_CREATE_DB_BACKUP_EPAK = "dbo.createDBBackupEpak";
        /// <summary>
        /// Stored procedure to get files for script and report from KSObject.
        /// </summary>
        public const string SP_GET_FILES_BY_APP_FROM_KS_OBJECT = "dbo.getFilesForScriptAndReportFromKsObject";
        /// <summary>
        /// This is the reverse of SP_TRANSFER_FILEPATH_OBJECT and copies file records from
        /// KS_Object to KS_Epak.
        /// </summary>
        public const string SP_TRANSFER_FILEPATH_EPAK = "dbo.transferFileKSObjectToKSEpak";
        /// <summary>
        /// Stored procedure to get Name of tables Epak.
        /// </summary>
        public const string SP_GET_NAME_TABLES_EPAK = "dbo.getTableNamesEpak";
        /// <summary>
        /// Stored procedure to get eventPak Warnings.
        /// </summary>
        public const string SP_GET_EVENT_PAK_WARNINGS = "dbo.getEventPakWarnings";
        /// <summary>
        /// Stored procedure name to fetch the list of roles
        /// </summary>
        public const string SP_GET_LIST_OF_ROLES = "dbo.getListOfRoles";
        /// <summary>
        /// Stored procedure name to fetch the entitlements of a particular role
        /// </summary>
        public const string SP_GET_ENTITLEMENTS_ROLE = "dbo.getEntitlementsOfRole";
        /// <summary>
        /// Stored procedure name to save the role name and entitlements
        /// </summary>
        public const string SP_SAVE_ROLE = "dbo.saveUpdateRole";
        /// <summary>
        /// Stored procedure name to delete a role
        /// </summary>
        public const string SP_DELETE_ROLE = "dbo.deleteRole";
        /// <summary>
        /// Stored procedure name to fetch the list of ksusers
        /// </summary>
        public const string SP_GET_LIST_OF_KSUSERS = "dbo.getListOfKSUsers";
        /// <summary>
        /// Stored procedure name to fetch the ksuser definition details
        /// </summary>
        public const string SP_GET_KSUSER_DEFINITION = "dbo.getKSUserDefinition";
        /// <summary>
        /// Stored procedure name to save ksuser definition details
        /// </summary>
        public const string SP_SAVE_KSUSER_DEFINITION = "dbo.saveUpdateKSUser";
        /// <summary>
        /// Stored procedure name to duplicate a KS user
        /// </summary>
        public const string SP_DUPLICATE_KS_USER = "dbo.duplicateKSUser";
        /// <summary>
        /// Stored procedure name to delete ksuser
        /// </summary>
        public const string SP_DELETE_KSUSER = "dbo.deleteKSUser";
        /// <summary>
        /// Stored procedure name to fetch email transport settings
        /// </summary>
        public const string SP_GET_EMAIL_TRANSPORT = "dbo.getEmailTransport";
        /// <summary>
        /// These fetch the email id and the email transport matched by session state.
        /// </summary>
        public const string SP_GET_EMAIL_ID_BY_SESSION_STATE = "dbo.getEmailIdBySessionState";
        public const string SP_GET_EMAIL_TRANSPORT_BY_SESSION_STATE = "dbo.getEmailTransportBySessionState";
        /// <summary>
        /// Store procedure name to delete email transport by its ID
        /// </summary>
        public const string SP_DELETE_EMAIL_TRANSPORT = "dbo.deleteEmailTransport";
        /// <summary>
        /// Store procedure name to save/update email transport
        /// </summary>
        public const string SP_SAVE_EMAIL_TRANSPORT = "dbo.saveEmailTransport";
        /// <summary>
        /// Stored procedure name to save access_token
        /// </summary>
        public const string SP_SAVE_ACCESS_TOKEN_FOR_MAIL = "dbo.saveAccessTokenForMail";
        /// <summary>
        /// Store procedure name to get client credentials
        /// </summary>
        public const string SP_GET_CLIENT_CREDENTIALS = "dbo.getClientCredentials";
        /// <summary>
        /// This is the stored procedure name to fetch the list of OAuth2 email settings.
        /// </summary>
        public const string SP_GET_EMAIL_OAUTH2_LIST = "dbo.getEmailOauth2List";
        /// <summary>
        /// Stored Procedure to fetch the email details
        /// </summary>
        public const string SP_GETMESSAGEDETAILS = "dbo.getMessageDetails";
        /// <summary>
        /// Stored procedure to fetch the list of emails
        /// </summary>
        public const string SP_GETLISTOFEMAILS = "dbo.getListOfEmails";
        /// <summary>
        /// Stored procedure to fetch the list of sms per application
        /// </summary>
        public const string SP_GET_LIST_OF_SMS = "dbo.getListOfSMS";
        /// <summary>
        /// Store procedure name to fetch the email definition for a particular email id
        /// </summary>
        public const string SP_GETEMAILDETAILS = "dbo.getEmailDefinition";
        ///<summary>
        ///Stored procedure to get the list of transports.
        ///</summary>
        public const string SP_GETLISTOFTRANSPORTS = "dbo.getListOfEmailTransports";
        /// <summary>
        /// This is the stored procedure name to fetch the email transports available to a user.
        /// </summary>
        public const string SP_GETLISTOFTRANSPORTSFORUSER = "dbo.getListOfEmailTransportsForUser";
        /// <summary>
        /// Stored procedure to fetch the list of webcasters
        /// </summary>
        public const string SP_GETLISTOFWEBCASTERSFORUSER = "dbo.getWebcastersForUser";
        /// <summary>
        /// Stored procedure to fetch the list of sms providers
        /// </summary>
        public const string SP_GETLISTOFSMSPROVIDERSFORUSER = "dbo.getSMSListForKSUser";
        /// <summary>
        /// Stored procedure to update the ERS history for email account
        /// </summary>
        public const string SP_UPDATE_ERS_HISTORY = "dbo.updateEmailAccountHistory";
        /// <summary>
        /// This is the stored procedure name to fetch the SSRS list for a KS user.
        /// </summary>
        public const string SP_GETLISTOFSSRSFORKSUSER = "dbo.getSSRSListForKSUser";
        /// <summary>
        /// Stored Procedure to fetch the email details
        /// </summary>
        public const string SP_GETEMAILPACKAGEDETAILS = "dbo.getEmailPackageDetails";
        /// <summary>
        /// This is the stored procedure name to fetch a package by its id.
        /// </summary>
        public const string SP_GET_PACKAGE_BY_ID = "dbo.getPackageById";
        /// <summary>
        /// Stored Procedure to update the CopyFile details
        /// </summary>
        public const string SP_UPDATECOPYFILEDETAILS = "dbo.updateCopyFileDetails";
        /// <summary>
        /// Stored procedure to fetch the attached reports
        /// </summary>
        public const string SP_GETPACKAGEATTACHMENTS = "dbo.getPackageAttachments";
        /// <summary>
        /// Stored procedure to fetch the list of CopyFiles
        /// </summary>
        public const string SP_GETLISTOFCOPYFILES = "dbo.getListOfCopyFiles";
        /// <summary>
        /// Stored procedure to fetch the list of Actions
        /// </summary>
        public const string SP_GETLISTOFACTIONS = "dbo.getListOfActions";
        /// <summary>
        /// Store procedure name to fetch the script definition
        /// </summary>
        public const string SP_GETSCRIPTDEFINITION = "dbo.getScriptDefinition";
        /// <summary>
        /// Stored procedure to fetch the list of WebAPI
        /// </summary>
        public const string SP_GETLISTOFWEBAPI = "dbo.getListofWebAPI";
        /// <summary>
        /// Container stored procedure to fetch the WebAPI details
        /// </summary>
        public const string SP_GETWEBAPIDETAILS = "dbo.getWebAPIDetails";
        /// <summary>
        /// Stored procedure to Delete a WebAPI
        /// </summary>
        public const string SP_DELETEWEBAPI = "dbo.deleteWebApi";
        /// <summary>
        /// Stored procedure to fetch the list of webcasts
        /// </summary>
        public const string SP_GETLISTOFWEBCASTS = "dbo.getListofWebcasts";
        /// <summary>
        /// This is the stored procedure name to fetch only the valid webcasts, as opposed to
        /// SP_GETLISTOFWEBCASTS.
        /// </summary>
        public const string SP_GETLISTOFVALIDWEBCASTS = "dbo.getListofValidWebcasts";
        /// <summary>
        /// Stored procedure to get the report status by package id
        /// </summary>
        public const string SP_GETREPORTSTATUSBYPACKAGEID = "dbo.getReportStatusByPackageId";
        /// <summary>
        /// Stored procedure to fetch reports list attached to package
        /// </summary>
        public const string SP_GETPACKAGEATTACHREPORTS = "getPackageAttachmentReports";
        /// <summary>
        /// Stored procedure to fetch the list of webcasts
        /// </summary>
        public const string SP_GETWEBCASTLISTFORDELETION = "dbo.getListofWebcastsForDeletion";
        /// <summary>
        /// Container stored procedure to fetch the webcast details
        /// </summary>
        public const string SP_GETWEBCASTDETAILS = "dbo.getWebcastDetails";
        /// <summary>
        /// Store procedure name to delete delivery records of web cast
        /// </summary>
        public const string SP_DELETE_WEBCAST_TRACKRECORDS = "dbo.deleteWebcastTrackRecords";
        /// <summary>
        /// Store procedure name to update expired webcasts
        /// </summary>
        public const string SP_UPDATE_EXPIRED_WEBCASTS = "dbo.updateExpiredWebcasts";
        /// <summary>
        /// Stored procedure to fetch the list of reports
        /// </summary>
        public const string SP_GETLISTOFREPORTS = "dbo.getListofReports";
        /// <summary>
        /// Container stored procedure to fetch the report details
        /// </summary>
        public const string SP_GETREPORTDETAILS = "dbo.getReportDetails";
        /// <summary>
        /// Stored procedure to fetch the sub reports of composite parent report
        /// </summary>
        public const string SP_GET_SUB_REPORTS = "dbo.getSubReports";

        /// <summary>
        /// Store procedure name to create or update license
        /// </summary>
        public const string SP_CreateUpdateLicense = "dbo.createUpdateLicense";
        /// <summary>
        /// Store procedure name to Save/Update SMS provider
        /// </summary>
        public const string SP_SaveUpdateSMSProvider = "dbo.saveUpdateSMSProvider";
        /// <summary>
        /// Store procedure name to delete SMS Provider
        /// </summary>
        public const string SP_DeleteSMSProvider = "dbo.deleteSMSProvider";
        /// <summary>
        /// Store procedure name to fetch the list of SMS providers
        /// </summary>
        public const string SP_GetListSMSProviders = "dbo.getListSMSProviders";
        /// <summary>
        /// Store procedure name to get SMS provider
        /// </summary>
        public const string SP_GET_SMS_PROVIDER_BY_ID = "dbo.getSMSProviderById";
        /// <summary>
        /// Store procedure name to update Report Excel Type
        /// </summary>
        public const string SP_UPDATE_REPORT_EXCEL_TYPE = "updateReportExcelType";
        /// <summary>
        /// Store procedure name to get quantity user info
        /// </summary>
        public const string SP_GET_QUANTITY_USER_INFO = "dbo.getQuantityUserInfo";
        /// <summary>
        /// This is user-facing message text, not a procedure name.
        /// </summary>
        public const string ERROR_QUANTITY_USER_INFO = "There is no a valid information about maximum user in the license.";
        /// <summary>
        /// Stored procedure name to fetch the list of events belongs to Synergy workflow
        /// </summary>
        public const string SP_GET_EVENT_SYNERGY_LIST = "dbo.getEventSynergyWorkflowList";
        /// <summary>
        /// Stored procedure to save an event belongs to Synergy workflow..
        /// </summary>
        public const string SP_SAVE_EVENT_SYNERGY = "dbo.saveEventSynergyWorkflow";
        /// <summary>
        /// Stored procedure to delete an deliverable of event belongs with Synergy workflow.
        /// </summary>
        public const string SP_DELETE_EVENT_SYNERGY = "dbo.deleteSynergyDeliverable";
        /// <summary>
        /// Stored procedure name to fetch the list of Synergy servers
        /// </summary>
        public const string SP_GET_SYNERGY_SERVER_LIST = "dbo.getSynergyServerList";
        /// <summary>
        /// Store procedure name to save/update Synergy server
        /// </summary>
        public const string SP_SAVE_SYNERGY_SERVER = "dbo.saveUpdateSynergyServer";
        /// <summary>
        /// Store procedure name to delete a Synergy server
        /// </summary>
        public const string SP_DELETE_SYNERGY_SERVER = "dbo.deleteSynergyServer";
        /// <summary>
        /// Store procedure name to get Synergy server by its id
        /// </summary>
        public const string SP_GET_SYNERGY_SERVER_BY_ID = "dbo.getSynergyServerById";
        /// <summary>
        /// Stored procedure to update the XML into the KS_Epak for scripts and reports.
        /// </summary>
        public const string SP_UPDATE_SYNERGY_XML_KS_EPAK = "dbo.updateSynergyXml_KsEPak";
        /// <summary>
        /// Stored procedure to fetch the XML from KS_Epak.
        /// </summary>
        public const string SP_GET_SYNERGY_XML_KS_EPAK = "dbo.getSynergyXmlKSEPak";
        /// <summary>
        /// Stored procedure to fetch the report generation monitor details
        /// </summary>
        public const string SP_GET_MONITOR_REPORT_GENERATION = "dbo.getMonitorReportGeneration";
        /// <summary>
        /// Store procedure name to delete particular report generation in monitor
        /// </summary>
        public const string SP_DELETE_REPORTGENERATION = "dbo.deleteReportGeneration";
        /// <summary>
        /// Stored procedure to get report server details
        /// </summary>
        public const string SP_GETREPORTSERVERDETAILS = "dbo.getReportServerDetails";
        /// <summary>
        /// Stored procedure to Save/Update report server details
        /// </summary>
        public const string SP_SAVEUPDATEREPORTSERVERDETAILS = "dbo.saveUpdateReportServerDetails";
        /// <summary>
        /// Store procedure name to update report status and error message in monitor
        /// </summary>
        public const string SP_UPDATEREPORTSTATUS = "dbo.updateReportStatus";
        /// <summary>
        /// Store procedure name to get connection details of report
        /// </summary>
        public const string SP_GETREPORTCONNECTION = "dbo.getReportConnectionDetails";
        /// <summary>
        /// Store procedure name to get report parameters
        /// </summary>
        public const string SP_GETREPORTPARAMETERS = "dbo.getReportParameters";
        /// <summary>
        /// Stored procedure to fetch the list of SSRS report servers
        /// </summary>
        public const string SP_GET_SSRSREPORT_SERVER_DEFS = "dbo.getSSRSReportServerDefs";

        /// <summary>
        /// Store procedure name to update status, number of attempts and error message in 
        /// delivery track records for web cast
        /// </summary>
        public const string SP_UPDATEWEBCASTStatus = "dbo.updateWebcastStatus";
        /// <summary>
        /// Store procedure name to update status, number of attempts and error message in 
        /// delivery track records for email
        /// </summary>
        public const string SP_UPDATEEMAILSTATUS = "dbo.updateEmailStatus";
        /// <summary>
        /// Store procedure name to update status and number of attempts of sms
        /// in delivery records
        /// </summary>
        public const string SP_UPDATE_SMS_STATUS = "dbo.updateSMSStatus";
        /// <summary>
        /// Store procedure name to delete delivery records of email
        /// </summary>
        public const string SP_DELETEEMAILRECORDS = "dbo.deleteEmailDeliveryRecords";

        /// <summary>
        /// Store procedure name to update status and number of attempts 
        /// of action in delivery records
        /// </summary>
        public const string SP_UPDATEACTIONDETAILS = "dbo.updateActionDetails";

        /// <summary>
        /// Stored procedure to save/update web api in web api screen
        /// </summary>
        public const string SP_SAVEUPDATEWEBAPI = "dbo.saveUpdateWebAPI";
        /// <summary>
        /// Stored procedure to save/update web api parameters in web api screen
        /// </summary>
        public const string SP_SAVEUPDATEWEBAPIPARAMETER = "dbo.saveUpdateWebAPIParameters";
        /// <summary>
        /// Stored procedure to save/update web api authorization in web api screen
        /// </summary>
        public const string SP_SAVEUPDATEWEBAPIPAUTHORIZATION = "dbo.saveUpdateWebAPIAuthorization";
        /// <summary>
        /// Stored procedure to save/update web api response in web api screen
        /// </summary>
        public const string SP_SAVEUPDATEWEBAPIRESPONSE = "dbo.saveUpdateWebAPIResponse";
        /// <summary>
        /// Stored Procedure to delete particular detail rows of web API
        /// </summary>
        public const string SP_DELETEWEBAPIDETAIL = "dbo.deleteWebAPIDetail";
        ///<summary>
        /// Stored procedure to get KSVersion
        /// </summary>
        public const string SP_GETKSVERSION = "dbo.getKSVersion";
        ///<summary>
        /// Stored procedure to clear all module status
        /// </summary>
        public const string SP_CLEARALLMODULES = "dbo.clearAllModules";
        ///<summary>
        /// Stored procedure to enable module
        /// </summary>
        public const string SP_ENABLEMODULE = "dbo.enableModule";
        ///<summary>
        ///Stored procedure to update status
        /// </summary>
        public const string SP_UPDATESTATUS = "dbo.updateStatus";

        /// <summary>
        /// Stored procedure to cleanup outfax
        /// </summary>
        public const string SP_CLEANUPOUTFAX = "dbo.cleanUpOutFax";

        /// <summary>
        /// Stored procedure to cleanup outIM
        /// </summary>
        public const string SP_CLEANUPOUTIM = "dbo.cleanUpOutIM";

        /// <summary>
        /// Stored procedure to cleanup outPage
        /// </summary>
        public const string SP_CLEANUPOUTPAGE = "dbo.cleanUpOutPage";

        /// <summary>
        /// Stored procedure to cleanup outReport
        /// </summary>
        public const string SP_CLEANUPOUTREPORT = "dbo.cleanUpOutReport";

        /// <summary>
        /// Stored procedure to cleanup outSQL
        /// </summary>
        public const string SP_CLEANUPOUTSQL = "dbo.cleanUpOutSQL";

        /// <summary>
        /// Stored procedure to cleanup outWebCast
        /// </summary>
        public const string SP_CLEANUPOUTWEBCAST = "dbo.cleanUpOutWebCast";

        /// <summary>
        /// Stored procedure to cleanup outSms
        /// </summary>
        public const string SP_CLEANUPOUTSMS = "dbo.cleanUpOutSms";

        /// <summary>
        /// Stored procedure to cleanup Package
        /// </summary>
        public const string SP_CLEANUPPACKAGE = "dbo.cleanUpPackage";

        /// <summary>
        /// Stored procedure to remove orphan packages. orphan package = the package without event.
        /// </summary>
        public const string SP_CLEANUPORPHANPACKAGES = "dbo.cleanUpOrphanPackages";

        /// <summary>
        /// Stored procedure to cleanup outAction
        /// </summary>
        public const string SP_CLEANUPOUTACTION = "dbo.cleanUpOutAction";

        /// <summary>
        /// Stored procedure to cleanup outCopy
        /// </summary>
        public const string SP_CLEANUPOUTCOPY = "dbo.cleanUpOutCopy";

        /// <summary>
        /// Stored procedure to cleanup email
        /// </summary>
        public const string SP_CLEANUPOUTEMAIL = "dbo.cleanUpOutEmail";

        /// <summary>
        /// Stored procedure to cleanup Notified
        /// </summary>
        public const string SP_CLEANUPNOTIFIED = "dbo.cleanUpNotified";

        /// <summary>
        /// Stored procedure to cleanup attachment
        /// </summary>
        public const string SP_CLEANUPATTACHMENT = "dbo.cleanUpAttachment";

        /// <summary>
        ///Store procedure to cleanup the login status records that are expired.
        /// </summary>
        public const string SP_CLEANUP_LOGIN_EXPIRED = "dbo.cleanUpLoginStatus";
        /// <summary>
        /// Stored procedure to fetch the schedule details
        /// </summary>
        public const string SP_SCHEDULEDETAILS = "dbo.getScheduleDetails";
        /// <summary>
        /// Stored procedure to fetch the list of queries
        /// </summary>
        public const string SP_GETLISTOFQUERIES = "dbo.getListOfQueries";
        /// <summary>
        /// Store procedure to get queries based on connection Id
        /// </summary>
        public const string SP_GET_QUERIES_BY_CONNECTION_ID = "dbo.getQueriesByConnectionId";

        /// <summary>
        /// This is the stored procedure name to fetch the list of applications.
        /// </summary>
        public const string SP_GETLISTOFAPPLICATIONS = "dbo.getListOfApplications";
        /// <summary>
        /// Store procedure to Save Login details into database
        /// </summary>
        public const string SP_SAVELOGINDETAILS = "dbo.saveLoginDetails";

        /// <summary>
        /// Store procedure to get the Login details from database
        /// </summary>
        public const string SP_GETLOGINDETAILS = "dbo.getLoginInfo";
        /// <summary>
        /// Stored procedure to fetch the report generation count
        /// </summary>
        public const string SP_GETREPORTSCOUNT = "dbo.getReportsCount";
        /// <summary>
        /// Stored Procedure to count the failed reports for mail notification
        /// </summary>
        public const string SP_COUNT_FAILED_REPORTS = "dbo.countFailedReports";
        /// <summary>
        /// Stored procedure to fetch the existing attachments
        /// </summary>
        public const string SP_GETEXISTINGATTACHMENTS = "dbo.getExistingAttachments";
        /// <summary>
        /// Stored procedure to fetch the attachments and files for attachments
        /// </summary>
        public const string SP_GETEXISTINGATTACHMENTS_FILES = "dbo.getExistingAndAttachmentFiles";
        /// <summary>
        /// Stored procedure to fetch the License and user details
        /// </summary>
        public const string SP_GETLISTOFLICENSES = "dbo.getLicenses";
        /// <summary>
        /// Stored Procedure to get the log in user's mapping details..
        /// </summary>
        public const string SP_SUBMAPPINGDETAILS = "dbo.getSubMappingDetails";      
        /// <summary>
        /// Stored Procedure to get the Subscriber details from Users tab..
        /// </summary>
        public const string SP_GETSUBSCRIBERUSERDETAILS = "dbo.getSubscriberUserDetails";
        /// <summary>
        /// Stored Procedure to get the Subscriber details from Computers tab..
        /// </summary>
        public const string SP_GETSUBSCRIBERCOMPUTERDETAILS = "dbo.getSubscriberComputerDetails";
        /// <summary>
        /// Stored Procedure to get the user definition information from database
        /// </summary>
        public const string SP_GET_USER_DEFINITION = "dbo.getUserDefinition";
        /// <summary>
        /// Stored Procedure to get the computer definition information from database
        /// </summary>
        public const string SP_GET_COMPUTER_DEFINITION = "dbo.getComputerDefinition";
        /// <summary>
        /// Stored Procedure to get the subscriber mapping from database
        /// </summary>
        public const string SP_GET_SUBSCRIBER_MAPPING = "dbo.getSubscriberMapping";
        /// <summary>
        /// Stored Procedure to get the all subscriber mapping from database
        /// </summary>
        public const string SP_GET_ALL_SUBSCRIBER_MAPPING = "dbo.getAllSubscriberMapping";
        /// <summary>
        /// Stored Procedure to save the groups from tree
        /// </summary>
        public const string SP_SAVE_GROUP_FOLDER_SUBS_TREE = "dbo.saveUpdateSubscriberGroup";
        /// <summary>
        /// Stored Procedure to save the users from users tab
        /// </summary>
        public const string SP_SAVE_USER_DEFINITION = "dbo.saveUserDefinition";
        /// <summary>
        /// Stored Procedure to save the user defined information about the computer
        /// </summary>
        public const string SP_SAVE_COMPUTER_DEFINITION = "dbo.saveComputerDefinition";
        /// <summary>
        /// Stored Procedure to get the subscriber item has children
        /// </summary>
        public const string SP_IF_SUBS_TREE_ITEM_HAS_CHILDREN = "dbo.subscriberItemHasChildren";
        /// <summary>
        /// Stored Procedure to delete the user/computer/group
        /// </summary>
        public const string SP_DELETE_SUBSCRIBER = "dbo.deleteSubscriber";
        /// <summary>
        /// Stored Procedure to save the subscriber mapping value from database
        /// </summary>
        public const string SP_SAVE_SUBSCRIBERMAPPING = "dbo.saveSubscriberMapping";
        /// <summary>
        /// Stored Procedure to map user's profile
        /// </summary>
        public const string SP_SUBSCRIBER_MAPPING_SYNC_USER = "dbo.subsMappingSyncUser";
        /// <summary>
        /// Stored procedure to delete stale subs users
        /// </summary>
        public const string SP_DELETE_STALE_SUBS_USERS = "dbo.deleteStaleSubsUsers";
        /// <summary>
        /// Stored Procedure to delete the subscriber mapping value from database
        /// </summary>
        public const string SP_DELETE_SUBSCRIBER_MAPPING = "dbo.deleteSubscriberMapping";

        /// <summary>
        /// Stored procedure to fetch the list of applications and folders in Account Settings tree view
        /// </summary>
        public const string SP_GETAPPSANDFOLDERS = "dbo.getAppsAndFolders";
        /// <summary>
        /// StoredProcedure to fetch all the folders from database
        /// </summary>
        public const string SP_GET_ALL_FOLDERS = "dbo.getAllFolders";
        /// <summary>
        /// Store procedure name to insert query into database
        /// </summary>
        public const string SP_INSERTQUERY = "dbo.insertQuery";
        /// <summary>
        /// Store procedure name to save(update) the query into database
        /// </summary>
        public const string SP_SAVEQUERY = "dbo.saveQuery";
        /// <summary>
        /// Store procedure name to delete the query from database
        /// </summary>
        public const string SP_DELETEQUERY = "dbo.deleteQuery";
        /// <summary>
        /// These are the stored procedure names to save folders in the applications tree and to
        /// delete an application or folder.
        /// </summary>
        public const string SP_SAVEUPDATEFOLDERSINAPPSTREE = "dbo.saveUpdateAppsList";
        public const string SP_DELETEAPPORFOLDER = "dbo.deleteAppOrFolder";

        /// <summary>
        /// Stored procedure to delete particular Connection
        /// </summary>
        public const string SP_DELETE_CONNECTION = "dbo.deleteConnection";
        /// <summary>
        /// Stored procedure to get the item Id from the query string
        /// #from a screen to the SaveQuery() method
        /// </summary>
        public const string SP_GETID_OFKSENTITY_ITEM = "dbo.getIdofKSEntityItem";

        /// <summary>
        /// Stored procedure to Get All the connections for all applications
        /// </summary>
        public const string SP_GETLISTOFCONNECTIONS = "dbo.getListOfConnections";
        /// <summary>
        /// Stored procedure to save the Connection Configuration and Update the Attribute tables
        /// </summary>
        public const string SP_SAVECONNECTIONCONFIG_TABLES = "dbo.saveConnectionConfiguration";
        /// <summary>
        /// Stored procedure to save the Connection Properties
        /// </summary>
        public const string SP_SAVECONNECTIONPROPERTIES = "dbo.saveConnectionProperties";
        /// <summary>
        /// Stored procedure to fetch the connection configuration properties
        /// </summary>
        public const string SP_GETCONNECTIONDETAILS = "dbo.getConnectionDetails";

        /// <summary>
        /// This is the stored procedure name to fetch the details of all connections, as opposed to
        /// SP_GETCONNECTIONDETAILS for one.
        /// </summary>
        public const string SP_GET_ALL_CONNECTION_DETAILS = "dbo.getAllConnectionDetails";
        /// <summary>
        /// Stored procedure to fetch the Connection Properties
        /// </summary>
        public const string SP_GETCONNECTIONPROPERTIES = "dbo.getConnectionProperties";

        /// <summary>
        /// This is the stored procedure name to create or update connections.
        /// </summary>
        public const string SP_CREATEUPDATECONNECTIONS = "dbo.createUpdateConn";

        /// <summary>
        /// This is the stored procedure name to update message details.
        /// </summary>
        public const string SP_UPDATEMESSAGEDETAILS = "dbo.updateMessageDetails";

        /// <summary>
        /// Stored procedure to get out event details from database
        /// </summary>
        public const string SP_GETOUTEVENTDETAILS = "dbo.getOutEventDetails";
        /// <summary>
        /// Stored procedure to update event details in database
        /// </summary>
        public const string SP_UPDATEEVENTDETAILS = "dbo.updateEventDetails";
        /// <summary>
        /// Stored procedure to insert event details in database
        /// </summary>
        public const string SP_INSERTEVENTDETAILS = "dbo.insertEventDetails";
        /// <summary>
        /// Stored procedure to fetch the list of pending events
        /// </summary>
        public const string SP_GET_LIST_OF_PENDING_EVENTS = "dbo.getListOfPendingEvents";
        /// <summary>
        /// Stored procedure to fetch the list of events
        /// </summary>
        public const string SP_GETLISTOFEVENTS = "dbo.getListOfEvents";
        /// <summary>
        /// Stored procedure to fetch the list of Basic Scripts that belongs to a particular as
        /// </summary>
        public const string SP_GETBASICSCRIPTS_OFAPP = "dbo.getBasicScriptsOfApp";
        /// <summary>
        /// Stored procedure to save(update) the basic script into database
        /// </summary>
        public const string SP_SAVE_BASICSCRIPT = "dbo.saveBasicScript";
        /// <summary>
        /// Stored procedure to delete the basic script from database
        /// </summary>
        public const string SP_DELETE_BASICSCRIPT = "dbo.deleteBasicScript";
        /// <summary>
        /// Stored procedure to fetch the report definition list
        /// </summary>
        public const string SP_REPORTDEFINITIONS = "dbo.getListofReportDefinitions";
        /// <summary>
        /// Stored procedure to save(update) the report, export and special output information
        /// </summary>
        public const string SP_SAVEREPORT = "dbo.saveReportDefinition";
        /// <summary>
        /// Stored procedure to delete the sub reports
        /// </summary>
        public const string SP_DELETE_SUB_REPORTS = "dbo.deleteSubReports";
        /// <summary>
        /// Stored procedure to save(update) sub report
        /// </summary>
        public const string SP_SAVE_SUB_REPORT = "dbo.saveSubReport";
        /// <summary>
        /// Store procedure name to Count Pending Reports
        /// </summary>
        public const string SP_COUNT_PENDING_REPORTS = "dbo.countPendingReports";

        /// <summary>
        /// Store procedure name to Count Pending Email
        /// </summary>
        public const string SP_COUNT_PENDING_EMAILS = "dbo.countPendingEmails";

        /// <summary>
        /// Store procedure name to count pending actions
        /// </summary>
        public const string SP_COUNT_PENDING_ACTIONS = "dbo.countPendingActions";
        /// <summary>
        /// Store procedure name to count pending copy files
        /// </summary>
        public const string SP_COUNT_PENDING_COPY_FILES = "dbo.countPendingCopyFiles";
        /// <summary>
        /// Store procedure name to count pending exchange based response statuses
        /// </summary>
        public const string SP_COUNT_PENDING_ERSS = "dbo.countPendingERSs";
        /// <summary>
        /// This is the stored procedure name to count pending events, grouped with the other
        /// pending counters.
        /// </summary>
        public const string SP_COUNT_PENDING_EVENTS = "dbo.countPendingEvents";
        /// <summary>
        /// Store procedure name to count pending sms
        /// </summary>
        public const string SP_COUNT_PENDING_SMSS = "dbo.countPendingSMSs";

        /// <summary>
        /// Store procedure name to Count Pending WebCast
        /// </summary>
        public const string SP_COUNT_PENDING_WEBCASTS = "dbo.countPendingWebcasts";

        /// <summary>
        /// Stored procedure to delete the report from database
        /// </summary>
        public const string SP_DELETE_REPORT = "dbo.deleteReport";
        /// <summary>
        /// This is the stored procedure name to delete a report server.
        /// </summary>
        public const string SP_DELETE_REPORT_SERVER = "dbo.deleteReportServer";

        /// <summary>
        /// Stored procedure to get event definition from event definition tab
        /// </summary>
        public const string SP_GETEVENTDEFINITION = "dbo.getEventDefinition";

        /// <summary>
        /// Stored Procedure to fetch the event track records while considering the event_id
        /// and status
        /// </summary>
        public const string SP_GETEVENT_TRACKRECORDS = "dbo.getEventTrackRecords";

        /// <summary>
        /// Stored procedure to delete event track records belong to a particular event
        /// </summary>
        public const string SP_DELETE_EVENT_TRACKRECORDS = "dbo.deleteEventTrackRecords";

        /// <summary>
        /// Stored procedure to fetch the event dependencies information
        /// </summary>
        public const string SP_GETEVENTDEPENDENCIES = "dbo.getEventDependencies";

        /// <summary>
        /// Stored procedure to fetch event definition attached files information
        /// </summary>
        public const string SP_GETEVENTDEF_FILES = "dbo.getEventDefFiles";

        /// <summary>
        /// Stored procedure to fetch the event triggers
        /// </summary>
        public const string SP_GETEVENT_TRIGGERS = "dbo.getEventTriggers";

        /// <summary>
        /// Stored procedure to get the event definition parameters
        /// </summary>
        public const string SP_GET_EVENT_PARAMETERS = "dbo.getEventParameters";

        /// <summary>
        /// Stored procedure to fetch the event reports,charts and attachments
        /// </summary>
        public const string SP_GETEVENT_REPORTS_CHARTS = "dbo.getEventReportsCharts";

        /// <summary>
        /// Stored procedure to save(update) the chart
        /// </summary>
        public const string SP_SAVE_UPDATE_CHART = "dbo.saveUpdateChart";
        /// <summary>
        /// Stored procedure to fetch the chart based on the query id for multi charts
        /// </summary>
        public const string SP_GET_LIST_OF_CHART = "dbo.getListOfChart";

        /// <summary>
        /// Stored procedure to get the list of event webAPI deliverables
        /// </summary>
        public const string SP_GETEVENT_WEBAPI_DELIVERABLES = "dbo.getEventWebApiDeliverables";

        /// <summary>
        /// Stored procedure to fetch the event deliverables like email,webcast and so on
        /// </summary>
        public const string SP_GET_EVENT_DELIVERABLES = "dbo.getEventDeliverables";

        /// <summary>
        /// Stored procedure to get the deliverable details
        /// </summary>
        public const string SP_GET_DELIVERABLE_DETAILS = "dbo.getDeliverableDetails";

        /// <summary>
        /// Stored procedure to get the listof deliverable parameters
        /// </summary>
        public const string SP_GET_DELIVERABLE_PARAMS = "dbo.getDeliverableParams";

        /// <summary>
        /// Stored procedure to get the Run basicscript scripts of event action
        /// </summary>
        public const string SP_GET_RUNBASICSCRIPTS_OF_EVENTACTION = "dbo.getRunBasicScriptsOfEventAction";

        /// <summary>
        /// Stored procedure to get the columns text of script
        /// </summary>
        public const string SP_GET_OUTPUTCOLUMNS_SCRIPT = "dbo.getColumnsTextOfScript";

        /// <summary>
        /// Stored procedure to get the output variables associated like basicscript
        /// </summary>
        public const string SP_GETEVENT_OUTPUTVARIABLES = "dbo.getEventOutputVariables";

        /// <summary>
        /// Stored procedure to save(update) event definition
        /// </summary>
        public const string SP_SAVEEVENTDEFINITION = "dbo.saveUpdateEventDefinition";

        /// <summary>
        /// Stored procedure to save(update) event file
        /// </summary>
        public const string SP_SAVEEVENTFILE = "dbo.saveEventFile";

        /// <summary>
        /// Stored procedure to delete file deliverable
        /// </summary>
        public const string SP_DELETE_FILE_DELIVERABLE = "dbo.deleteFileDeliverable";

        /// <summary>
        /// Stored procedure to save event triggers
        /// </summary>
        public const string SP_SAVEEVENTTRIGGERS = "dbo.saveEventTriggers";

        /// <summary>
        /// Stored procedure to delete event triggers
        /// </summary>
        public const string SP_DELETE_EVENTTRIGGERS = "dbo.deleteEventTriggers";

        /// <summary>
        /// Stored procedure to save event dependencies
        /// </summary>
        public const string SP_SAVEEVENTDEPENDENCIES = "dbo.saveEventDependencies";

        /// <summary>
        /// Stored procedure to fetch the list of schedules in Schedule Tab
        /// </summary>
        public const string SP_GETLISTOFSCHEDULES = "dbo.getListOfSchedules";

        /// <summary>
        /// Stored procedure to fetch the details of a particular schedule
        /// </summary>
        public const string SP_GETSCHEDULEDETAILS = "dbo.getScheduleDetailsForUI";

        /// <summary>
        /// Stored procedure to save(update) the schedule information
        /// </summary>
        public const string SP_SAVESCHEDULE = "dbo.saveUpdateSchedule";

        /// <summary>
        /// Store procedure name to delete particular schedule in schedule tab
        /// </summary>
        public const string SP_DELETESCHEDULE = "dbo.deleteSchedule";

        /// <summary>
        /// Stored procedure to save target to database
        /// </summary>
        public const string SP_SAVETARGET = "dbo.saveTarget";

        /// <summary>
        /// Stored procedure to save report deliverable
        /// </summary>
        public const string SP_SAVEREPORT_DELIVERABLE = "dbo.saveReportDeliverable";

        /// <summary>
        /// Stored procedure to save deliverable to database
        /// </summary>
        public const string SP_SAVE_DELIVERABLE = "dbo.saveDeliverable";

        /// <summary>
        /// Store procedure name to save deliverable params to database
        /// </summary>
        public const string SP_SAVE_DELIVERABLE_PARAM = "dbo.saveDeliverableParam";

        /// <summary>
        /// Stored procedure to save deliverable detail to database
        /// </summary>
        public const string SP_SAVE_DELIVERABLE_DETAIL = "dbo.saveDeliverableDetail";

        /// <summary>
        /// Stored procedure to delete deliverable detail from database
        /// </summary>
        public const string SP_DELETE_DELIVERABLE_DETAIL = "dbo.deleteDeliverableDetail";

        /// <summary>
        /// Stored procedure to delete particular report deliverable in event definition
        /// </summary>
        public const string SP_DELETE_REPORT_DELIVERABLE = "dbo.deleteReportDeliverable";

        /// <summary>
        /// Stored Procedure to delete the deliverable
        /// </summary>
        public const string SP_DELETE_DELIVERABLE = "dbo.deleteDeliverable";

        /// <summary>
        /// Stored Procedure to delete the event
        /// </summary>
        public const string SP_DELETEEVENT = "dbo.deleteEvent";

        /// <summary>
        /// Stored procedure to fetch the holiday details
        /// </summary>
        public const string SP_GETHOLIDAYDETAILS = "dbo.getHolidayDetails";

        /// <summary>
        /// Store procedure name to update status in actions taken 
        /// of the action in queue after processing action done
        /// </summary>
        public const string SP_UPDATEACTIONSTATUS = "dbo.updateActionStatus";

        /// <summary>
        /// Store procedure name to delete delivery records of actions
        /// </summary>
        public const string SP_DELETE_ACTIONS_RECORDS = "dbo.deleteActionsTakenRecords";

        /// <summary>
        /// Stored procedure to save/update attachment in database
        /// </summary>
        public const string SP_SAVEUPDATEATTACHMENT = "dbo.saveUpdateAttachment";

        /// <summary>
        /// Stored procedure to save/update package in database
        /// </summary>
        public const string SP_SAVEUPDATEPACKAGE = "dbo.saveUpdatePackage";

        /// <summary>
        /// Stored Procedure to save/update the CopyFile details
        /// </summary>
        public const string SP_SAVEUPDATECOPYFILEDETAILS = "dbo.saveUpdateCopyFileDetails";

        /// <summary>
        /// Stored procedure fetch the SQL query from database
        /// </summary>
        public const string SP_GETQUERYDETAILS = "dbo.getQueryDetails";
        /// <summary>
        /// Stored procedure to execute the insert query
        /// </summary>
        public const string SP_INSERTROWOUTSQL = "dbo.insertRowOutSql";

        /// <summary>
        /// Store procedure name to fetch the message details in monitor email 
        /// </summary>
        public const string SP_GETMONITOREMAILS = "dbo.getMonitorEmails";

        /// <summary>
        /// Stored procedure to fetch the list of subscribers in subscribers tab
        /// </summary>
        public const string SP_GETSUBSCRIBERSTREE = "dbo.getSubscribersTree";

        /// <summary>
        /// Stored procedure to fetch the list of subscribers mapping event definition
        /// Return List of Subscribers
        /// </summary>
        public const string SP_GETEVENTSUBSCRIBERS = "dbo.getEventSubscribers";
        /// <summary>
        /// Store procedure to get all subscriber users
        /// </summary>
        public const string SP_GET_EVENT_ALL_SUBSCRIBER_USERS = "dbo.getEventAllSubscriberUsers";
        /// <summary>
        /// Store procedure to get the list of subscriber users by providing lookup...
        /// </summary>
        public const string SP_GET_SUBSCRIBER_BY_USER_GROUP = "dbo.getSubscriberByUserGroup";
        /// <summary>
        /// Store procedure to get lookup
        /// </summary>
        public const string SP_GET_SUBSCRIBER_BY_LOOKUP = "dbo.getSubscriberByLookup";
        /// <summary>
        /// Store procedure to get all subscriber computers
        /// </summary>
        public const string SP_GET_EVENT_ALL_SUBSCRIBER_COMPUTER = "dbo.getEventAllSubscriberComputers";
        /// <summary>
        /// Store procedure to get all the event definition which contains result from query id.
        /// This result_id contains in scripts.
        /// </summary>
        public const string SP_GET_EVENTDEFINITION_BY_QUERYID = "dbo.getEventDefinitionByQueryID";
        /// <summary>
        /// Store procedure to update the event definition by query id used in query task thread
        /// </summary>
        public const string SP_UPDATE_EVENTDEFINITION_BY_QUERYID = "dbo.updateEventUniqueIDByQueryID";
        /// <summary>
        /// Store procedure to update the event definition by web api id used in webapi task thread
        /// </summary>
        public const string SP_UPDATE_EVENTDEFINITION_BY_WEBAPIID = "dbo.updateEventUniqueIDByWebAPIID";
        /// <summary>
        /// Store procedure to get all the event definition which contains result from webapi id.
        /// This result_id contains in scripts.
        /// </summary>
        public const string SP_GET_EVENTDEFINITION_BY_WEBAPIID = "dbo.getEventDefinitionByWebAPIID";
        /// <summary>
        /// Stored procedure to save(update) Email Status
        /// </summary>
        public const string SP_SAVE_UPDATE_EMAIL = "dbo.saveUpdateEmail";
        /// <summary>
        /// Stored procedure to save(udpate) SMS Status
        /// </summary>
        public const string SP_SAVE_UPDATE_SMS = "dbo.saveUpdateSMS";
        /// <summary>
        /// Stored procedure to save(update) Notified Status
        /// </summary>
        public const string SP_SAVE_UPDATE_NOTIFIED = "dbo.saveUpdateNotified";
        /// <summary>
        /// Stored procedure to save(update) WebCast Status
        /// </summary>
        public const string SP_SAVE_UPDATE_WEBCAST = "dbo.saveUpdateWebcast";
        /// <summary>
        /// Stored procedure to save(update) Action Status
        /// </summary>
        public const string SP_SAVE_UPDATE_OUT_ACTION = "dbo.saveUpdateOutAction";

        /// <summary>
        /// Stored procedure to fetch the all the subscriber groups(users/computers)
        /// </summary>
        public const string SP_GETSUBSCRIBERGROUPS = "dbo.getSubscriberGroups";

        /// <summary>
        /// Stored procedure to fetch the list of
        /// subscribers(users/computers) depending on the group
        /// </summary>
        public const string SP_GETSUBSCRIBERS = "dbo.getSubscribers";

        /// <summary>
        /// Stored procedure to fetch the computers mapping group
        /// </summary>
        public const string SP_GET_COMPUTERS_OF_GROUP = "dbo.getComputersOfGroup";
        /// <summary>
        /// Stored procedure to fetch the users mapping group
        /// </summary>
        public const string SP_GET_USERS_OF_GROUP = "dbo.getUsersOfGroup";

        /// <summary>
        /// Stored procedure to get webapi deliverable
        /// </summary>
        public const string SP_GET_WEBAPI_DELIVERABLE = "dbo.getWebApiDeliverable";

        /// <summary>
        /// Stored procedure to insert replaced parameters in deliverable to database
        /// </summary>
        public const string SP_INSERT_DELIVERABLE_REPLACED_PARAM = "dbo.insertDeliverableReplacedParam";

        /// <summary>
        /// Store procedure to update deliverable replaced parameters
        /// </summary>
        public const string SP_UPDATE_DELIVERABLE_REPLACED_PARAM = "dbo.updateDeliverableReplacedParam";

        /// <summary>
        /// Stored procedure to get replaced parameters
        /// </summary>
        public const string SP_GET_DELIVERABLE_REPLACED_PARAMS = "dbo.getDeliverableReplacedParams";

        /// <summary>
        /// Stored procedure to get pending event
        /// </summary>
        public const string SP_GET_PENDING_EVENT = "dbo.getPendingEvent";

        /// <summary>
        /// This is the stored procedure name to fetch events for a given user id.
        /// </summary>
        public const string SP_GET_EVENTS_BY_USER_ID = "dbo.getEventsByUserId";

        /// <summary>
        /// Stored procedure to udpate email into Email Address Book
        /// </summary>
        public const string SP_UPDATE_EMAIL_ID_IN_SQLALERT = "dbo.updateEmailIdInSqlalert";

        /// <summary>
        /// Stored procedure to fetch the message details in email package
        /// </summary>
        public const string SP_GET_EMAIL_MESSAGE = "dbo.getEmailMessage";

        /// <summary>
        /// Store procedure name to fetch the list of events available for subscriber
        /// </summary>
        public const string SP_GETEVENTSFORSUBSCRIBER = "dbo.getEventsForSubscriber";

        /// <summary>
        /// Store procedure to fetch the events for (simple) job stream
        /// </summary>
        public const string SP_RETRIEVE_EVENTS_FOR_JOB_STREAM = "dbo.getEventsForJobStream";

        /// <summary>
        /// StoredProcedure to delete the job stream
        /// </summary>
        public const string SP_DELETE_JOB_STREAM = "dbo.deleteJobStream";

        /// <summary>
        /// Stored procedure to user resources
        /// </summary>
        public const string SP_GETUSERRESOURCES = "dbo.getUserResources";

        /// <summary>
        /// Stored procedure to update parameters in Link table
        /// </summary>
        public const string SP_UPDATE_PARAMETERS_IN_LINK_TABLE = "dbo.updateParametersInLinkTable";

        /// <summary>
        /// Store procedure to get the module status
        /// </summary>
        public const string SP_GETMODULESTATUS = "dbo.getMonitorModuleStatus";

        /// <summary>
        /// Store procedure to update status, error message and last date in module status
        /// </summary>
        public const string SP_UPDATESTATUSMODULESTATUS = "dbo.updateStatusModuleStatus";

        /// <summary>
        /// Store stored procedure name to get app setting params
        /// </summary>
        public const string SP_GET_APP_SETTING_PARAMS = "dbo.getAppSettingParams";

        /// <summary>
        /// Store stored procedure name to get app setting by key
        /// </summary>
        public const string SP_GET_APP_SETTING_BY_KEY = "dbo.getAppSettingByKey";

        /// <summary>
        /// Store procedure name to fetch the data pick list by table name
        /// </summary>
        public const string SP_GET_PICK_LIST_BY_TABLE_NAME = "dbo.getPickListByTableName";

        /// <summary>
        /// Const for event retry delay
        /// </summary>
        public const string EVENT_RETRY_DELAY = "EventRetryDelay";

        /// <summary>
        /// param of the table
        /// </summary>
        public const string TABLE_PARAM = "param";

        /// <summary>
        /// Stored procedure to fetch the web cast monitor details
        /// </summary>
        public const string SP_GETMONITORWEBCASTS = "dbo.getMonitorWebcasts";

        /// <summary>
        /// Stored procedure to fetch the deliverable information for the monitor
        /// </summary>
        public const string SP_GET_MONITOR_DELIVERABLES = "dbo.getDeliverableInformation";

        /// <summary>
        /// Stored procedured to get the monitor actions taken list
        /// </summary>
        public const string SP_GET_MONITOR_ACTIONS_TAKEN = "dbo.getMonitorActions";

        /// <summary>
        /// Stored procedure to fetch the application events monitor
        /// details
        /// </summary>
        public const string SP_GET_MONITOR_APPLICATIONS_EVENTS = "dbo.getMonitorAppEvents";

        /// <summary>
        /// Stored procedure to fetch the sms monitor
        /// details
        /// </summary>
        public const string SP_GET_MONITOR_SMS = "dbo.getMonitorSMS";

        /// <summary>
        /// Store procedure name to delete delivery records of sms
        /// </summary>
        public const string SP_DELETE_SMS_RECORDS = "dbo.deleteSMSDeliveryRecords";

        /// <summary>
        /// Stored procedure to delete application events records
        /// </summary>
        public const string SP_DELETE_APPLICATION_EVENTS_RECORDS = "dbo.deleteApplicationEventsRecords";

        /// <summary>
        /// This is the stored procedure name to delete the event details checked in the monitor.
        /// </summary>
        public const string SP_DELETE_EVENT_DETAILS_RECORDS = "dbo.deleteEventCheckedDetailsInMonitor";

        /// <summary>
        /// Stored procedure to get attachments of event deliverables while executing
        /// </summary>
        public const string SP_GET_ATTACHMENT_FOR_EVENT_DELIVERABLES = "dbo.getAttachmentForEventDeliverables";

        /// <summary>
        /// Stored procedure to save/update monitor row on the queue
        /// </summary>
        public const string SP_SAVE_UPDATE_MONITOR_ROW = "dbo.saveUpdateMonitorRow";

        /// <summary>
        /// Stored Procedure to Retry Row in Monitor Tab
        /// </summary>
        public const string SP_RETRY_MONITOR_ROW = "dbo.retryMonitorRow";

        /// <summary>
        /// Stored procedure to fetch the monitor copy location details
        /// </summary>
        public const string SP_GET_MONITOR_COPY_LOCATION = "dbo.getMonitorCopyLocation";

        /// <summary>
        /// Stored procedure to fetch the event, list of scheduled daily events
        /// </summary>
        public const string SP_GET_SHEDULERS = "dbo.getScheduleDetails";

        /// <summary>
        /// Stored procedure to fetch the file delivery list
        /// </summary>
        public const string SP_GET_FILE_DELIVERY_LIST = "dbo.getMonitorCopy";
        
        /// <summary>
        /// Stored procedure to delete file delivery records
        /// </summary>
        public const string SP_DELETE_FILE_DELIVERY_RECORDS = "deleteFileDeliveryRecords";

        /// <summary>
        /// Stored procedure to fetch the list of holidays
        /// </summary>
        public const string SP_GET_HOLIDAYS = "dbo.getHolidays";
        /// <summary>
        /// Stored procedure to delete the holiday
        /// </summary>
        public const string SP_DELETE_HOLIDAY = "dbo.deleteHoliday";
        /// <summary>
        /// Stored procedure to update the holiday
        /// </summary>
        public const string SP_UPDATE_HOLIDAY = "dbo.updateHoliday";
        /// <summary>
        /// Stored procedure to insert the holiday
        /// </summary>
        public const string SP_INSERT_HOLIDAY = "dbo.createHoliday";

        /// <summary>
        /// Stored procedure to fetch the list of webcast locations
        /// </summary>
        public const string SP_GET_WEBCASTLOCATIONS = "dbo.getWebcastersForUser";
        /// <summary>
        /// Stored procedure to fetch the webcaster by name
        /// </summary>
        public const string SP_GET_WEBCASTER_BY_NAME = "dbo.getWebcasterByName";
        /// <summary>
        /// Stored procedure to save(update) the webcast location
        /// </summary>
        public const string INSERT_OR_UPDATE_WEBCASTLOCATION = "dbo.saveUpdateWebcaster";
        /// <summary>
        /// Stored procedure to delete the webcast location
        /// </summary>
        public const string SP_DELETE_WEBCASTLOCATION = "dbo.deleteWebcaster";

        /// <summary>
        /// Stored procedure to retrieve the test event
        /// </summary>
        public const string SP_RETRIEVE_TEST_EVENT = "dbo.retrieveTestEvent";

        /// <summary>
        /// Store procedure to fetch the login status list
        /// </summary>
        public const string SP_GETMONITORLOGINSTATUS = "dbo.getMonitorLoginStatus";
        /// <summary>
        /// Store procedure to delete the login status rows
        /// </summary>
        public const string SP_DELETE_LOGIN_STATUS = "dbo.deleteLoginStatus";
        /// <summary>
        /// Store procedure name to find the login status by token
        /// </summary>
        public const string SP_FIND_LOGIN_STATUS_BY_TOKEN = "dbo.findLoginStatusByToken";
        /// <summary>
        /// Store procedure to save the login status rows
        /// </summary>
        public const string SP_SAVELOGINSTATUS = "dbo.saveLoginStatus";
        /// <summary>
        /// Store procedure to udpate the login status rows
        /// </summary>
        public const string SP_UPDATE_LOGIN_STATUS = "dbo.updateLoginStatus";
        /// <summary>
        /// Store procedure to get the login status given session id
        /// </summary>
        public const string SP_GET_LOGIN_STATUS = "dbo.getLoginStatus";

        /// <summary>
        /// Stored procedure for last check
        /// </summary>
        public const string GET_LASTDATEOFEMAIL = "dbo.getLastCheckedDateOfEmail";
        /// <summary>
        /// Stored procedure to get the email response
        /// </summary>
        public const string GET_EMAILRESPONSE = "dbo.getEmailResponse";
        /// <summary>
        /// Store procedure to delete the email response
        /// </summary>
        public const string DELETE_EMAILRESPONSE = "dbo.deleteEmailResponsesRecords";
        /// <summary>
        /// Stored procedure to insert into or update into ersInboxStatus.
        /// </summary>
        public const string SP_INBOXSTATUSINSERT = "dbo.ERSInboxStatusUpsert";
        /// <summary>
        /// Stored procedure to get the schema of Inbox table in KS_Epak..
        /// </summary>
        public const string SP_GETINBOXSCHEMA = "dbo.GetInboxTableSchemaInfo";
        /// <summary>
        /// Stored procedure to get the exchange based alert details in history
        /// </summary>
        public const string SP_GETERSALERTS = "dbo.GetERSAlertInfo";
        /// <summary>
        /// Store procedure to get messageId from email_delivery table.
        /// </summary>
        public const string SP_GET_MESSAGE_ID = "dbo.getERSmessageId";

        /// <summary>
        /// This is the stored procedure name to fetch the list of job streams.
        /// </summary>
        public const string SP_GET_LIST_OF_JOB_STREAMS = "dbo.getListOfJobStreams";

        /// <summary>
        /// The stored procedure names from here down serve the linked server operations.
        /// </summary>
        public const string SP_CREATE_LINKED_SERVER = "dbo.createLinkedServer";
        public const string SP_CHECK_LINKED_SERVER = "dbo.checkLinkedServer";
        public const string SP_GET_LINKED_SERVERS = "dbo.getLinkedServers";
        public const string SP_DELETE_LINKED_SERVER = "dbo.deleteLinkedServer";
        public const string SP_SAVE_LINKED_SERVER = "dbo.saveLinkedServer";
        public const string SP_GET_LINKED_SERVER_TABLES = "dbo.getLinkedServerTables";
        public const string SP_CREATE_DATABASE_FROM_LINKED_SERVER = "dbo.createDatabaseFromLinkedServer";
        public const string SP_UPDATE_LINKED_SERVER_ERROR = "dbo.updateLinkedServerError";

        /// <summary>
        /// Stored procedure to fetch the out count of incomplete deliverables
        /// for an application(event) for the current
        /// </summary>
        public const string SP_GETDELIVERABLESCOUNT = "dbo.getIncompleteDeliverablesCount";

        /// <summary>
        /// This is the stored procedure name to fetch the pending deliverables count, alongside
        /// SP_GETDELIVERABLESCOUNT above.
        /// </summary>
        public const string SP_GET_PENDING_DELIVERABLES_COUNT = "dbo.getPendingDeliverablesCount";
        /// <summary>
        /// Stored procedure to insert triggered item to table TriggeredItems
        /// </summary>
        public const string SP_INSERTTRIGGERED = "dbo.insertTrigeredItem";
        /// <summary>
        /// Stored procedure to fetch the triggered items with status pending
        /// </summary>
        public const string SP_FETCHTRIGGERED = "dbo.getTriggeredItem";
        /// <summary>
        /// Stored procedure to update the row in TriggeredItems
        /// </summary>
        public const string SP_UPDATETRIGGERED = "dbo.updateTriggeredItem";
        /// <summary>
        /// Stored procedure to truncate the changed items in changedItem table
        /// </summary>
        public const string SP_FILTER_CHANGEDITEMS = "dbo.filterChangeditems";
        /// <summary>
        /// Stored procedure to get old value of changed item in changedItem table
        /// </summary>
        public const string SP_GET_CHANGED_ITEM_OLD_VALUE = "dbo.getChangedItemOldValue";
        /// <summary>
        /// Stored procedure to update the row in ChangedItems
        /// </summary>
        public const string SP_UPDATE_CHANGEDITEM = "dbo.updateChangeditem";

        /// <summary>
        /// Stored procedure to insert or update lastCheckedTable with the table name
        /// and last checked date..
        /// </summary>
        public const string SP_UPDATEINSERTLASTCHECKEDDATE = "dbo.upsertLastCheckedDate";

        /// <summary>
        /// Stored procedure to create or update row in package table
        /// </summary>
        public const string SP_CREATEUPDATEPACKAGE = "dbo.createUpdatePackage";

        /// <summary>
        /// Stored procedure to create row in out report table
        /// </summary>
        public const string SP_CREATEOUTREPORT = "dbo.createOutReport";

        /// <summary>
        /// Stored procedure to create or update row in attachment table
        /// </summary>
        public const string SP_CREATEATTACHMENT = "dbo.createAttachment";

        /// <summary>
        /// Stored procedure to delete triggered items that are old
        /// </summary>
        public const string SP_CLEAN_UP_TRIGGERED_ITEMS = "dbo.cleanUpTriggeredItems";

        /// <summary>
        /// Stored procedure to insert existing replaced values.
        /// </summary>
        public const string SP_INSERT_EXISTING_REPLACED_VALUES = "dbo.insertExistingReplacedValues";

        /// <summary>
        /// Stored procedure to duplicate subscriber computer
        /// </summary>
        public const string SP_DUPLICATE_SUBSCRIBERCOMPUTER = "dbo.duplicateSubscriberComputer";
        /// <summary>
        /// Stored procedure to duplicate subscriber user
        /// </summary>
        public const string SP_DUPLICATE_SUBSCRIBERUSER = "dbo.duplicateSubscriberUser";
        /// <summary>
        /// Stored procedure to duplicate event
        /// </summary>
        public const string SP_DUPLICATE_EVENT = "dbo.duplicateEvent";
        /// <summary>
        /// Stored procedure to duplicate query
        /// </summary>
        public const string SP_DUPLICATE_QUERY = "dbo.duplicateQuery";
        /// <summary>
        /// Stored procedure to duplicate script
        /// </summary>
        public const string SP_DUPLICATE_SCRIPT = "dbo.duplicateScript";
        /// <summary>
        /// Stored procedure to duplicate report
        /// </summary>
        public const string SP_DUPLICATE_REPORT = "dbo.duplicateReport";
        /// <summary>
        /// Stored procedure to duplicate web API
        /// </summary>
        public const string SP_DUPLICATE_WEBAPI = "dbo.duplicateWebApiDefinition";
        /// <summary>
        /// Stored procedure to duplicate role
        /// </summary>
        public const string SP_DUPLICATE_ROLE = "dbo.duplicateRole";
        /// <summary>
        /// Stored procedure to get duplicate event look up
        /// </summary>
        public const string SP_EXIST_DUPLICATE_LOOKUP_EVENT = "dbo.existDuplicateEventLookup";
        /// <summary>
        /// Stored procedure to get event by look up
        /// </summary>
        public const string SP_GET_EVENT_ID_BY_LOOKUP = "dbo.getEventIdByLookup";

        /// <summary>
        /// Store procedure to get the charts by query id in charts definition
        /// </summary>
        public const string SP_GET_CHARTS_BY_QUERY_ID = "dbo.getChartsByQueryId";

        /// <summary>
        /// Store procedure to update parameter to chart
        /// </summary>
        public const string SP_UPDATE_PARAMETER_CHARTS_BY_ID = "dbo.updateChartParametersById";


        /// <summary>
        /// Stored procedure name to fetch the entitlements and its category mapping role info
        /// </summary>
        public const string SP_GETENTITLEMENTOFUSER = "dbo.getEntitlementsOfUser";
        /// <summary>
        /// Database column name of Role Id
        /// </summary>
        public const string ROLE_ROLEID = "RoleId";
        /// <summary>
        /// Database column name of Role Name
        /// </summary>
        public const string ROLE_ROLENAME = "RoleName";
        /// <summary>
        /// Database column name of Role's description
        /// </summary>
        public const string ROLE_ROLEDESCRIPTION = "RoleDescription";
        /// <summary>
        /// Database column name of entitlement Id
        /// </summary>
        public const string ENTITLEMENT_ENTITLEMENTID = "EntitlementId";
        /// <summary>
        /// Database column name of Entitlement Name
        /// </summary>
        public const string ENTITLEMENT_ENTITLEMENTNAME = "EntitlementName";
        /// <summary>
        /// Database column name of Entitlement Description
        /// </summary>
        public const string ENTITLEMENT_ENTITLEMENTDESCRIPTION = "EntitlementDescription";
        /// <summary>
        /// Database column name of Entitlement Level
        /// </summary>
        public const string ENTITLEMENT_ENTITLEMENTLEVEL = "EntitlementLevel";
        /// <summary>
        /// Database column name of Entitlement Category
        /// </summary>
        public const string ENTITLEMENT_ENTITLEMENTCATEGORY = "EntitlementCategory";

        #region Stored procedure keyNames

        /// <summary>
        /// Key of KSUser in stored procedure
        /// </summary>
        public const string KSUSER = "@user";
        /// <summary>
        /// The "@" prefix marks this as a stored procedure parameter name, not a column name.
        /// </summary>
        public const string KSUSERID = "@userId";
        public const string KSVERSION = "@ksVersion";

        #endregion

        #region Literals

        /// <summary>
        /// Stands for connection selected.
        /// </summary>
        public const string IS_SELECTED = "isSelected";
        /// <summary>
        /// Stands for readstatus text.
        /// </summary>
        public const string READ_STATUS = "ReadStatus";
        /// <summary>
        /// Stands for Servier Id..
        /// </summary>
        public const string SERVER_ID = "serverID";
        /// <summary>
        /// Stands for checking whether the server is paused or not..
        /// </summary>
        public const string SERVERPAUSED = "serverPause";
        /// <summary>
        /// Stands for server name.. Working as key in ListViewItem..
        /// </summary>
        public const string SERVER_NAME = "serverName";
        /// <summary>
        /// Stands for "CODE".
        /// </summary>
        public const string CODE = "CODE";
        /// <summary>
        /// Stands for "CODEVALUE".
        /// </summary>
        public const string CODEVALUE = "CODEVALUE";
        /// <summary>
        /// Stands for "id" db column.
        /// </summary>
        public const string ID = "id";

        /// <summary>
        /// Stands for "complete" db column.
        /// </summary>
        public const string COMPLETE = "complete";

        /// <summary>
        /// Stands for "status" column in DB
        /// </summary>
        public const string STATUS = "status";

        /// <summary>
        /// Stands for "description" column in DB
        /// </summary>
        public const string DESCRIPTION = "description";

        /// <summary>
        /// Stands for "ukey" db column.
        /// </summary>
        public const string UKEY = "ukey";

        /// <summary>
        /// Stands for "epak_id" db column.
        /// </summary>
        public const string EPAK_ID = "epak_id";

        /// <summary>
        /// Stands for "section" db column.
        /// </summary>
        public const string SECTION = "section";

        /// <summary>
        /// Stands for "section_id" db column.
        /// </summary>
        public const string SECTION_ID = "section_id";

        /// <summary>
        /// Stands for "package_id" db column.
        /// </summary>
        public const string PACKAGE_ID = "package_id";

        /// <summary>
        /// Stands for "target_section" db column.
        /// </summary>
        public const string TARGET_SECTION = "target_section";

        /// <summary>
        /// Stands for "target_id" db column.
        /// </summary>
        public const string TARGET_ID = "target_id";

        /// <summary>
        /// Stands for "email_id" db column.
        /// </summary>
        public const string EMAIL_ID = "email_id";

        /// <summary>
        /// Stands for "address" db column.
        /// </summary>
        public const string ADDRESS = "address";

        /// <summary>
        /// Stands for "changed_dt" db column.
        /// </summary>
        public const string CHANGED_DT = "changed_dt";

        /// <summary>
        /// Stands for "changed_user" db column.
        /// </summary>
        public const string CHANGED_USER = "changed_user";

        /// <summary>
        /// Stands for "created_dt" db column.
        /// </summary>
        public const string CREATED_DT = "created_dt";

        /// <summary>
        /// Stands for "created_user" db column.
        /// </summary>
        public const string CREATED_USER = "created_user";

        /// <summary>
        /// Stands for "changed_version" db column.
        /// </summary>
        public const string CHANGED_VERSION = "changed_version";

        /// <summary>
        /// Stands for "created_version" db column.
        /// </summary>
        public const string CREATED_VERSION = "created_version";

        /// <summary>
        /// Stands for "smtpfromname" db column.
        /// </summary>
        public const string SMPTPFROMNAME = "smtpfromname";

        /// <summary>
        /// Stands for "address_cc" db column.
        /// </summary>
        public const string ADDRESS_CC = "address_cc";

        /// <summary>
        /// Stands for "address_bcc" db column.
        /// </summary>
        public const string ADDRESS_BCC = "address_bcc";

        /// <summary>
        /// Stands for "application_name" db column.
        /// </summary>
        public const string APPLICATION_NAME = "application_name";

        /// <summary>
        /// Stands for "application_id" db column.
        /// </summary>
        public const string APPLICATION_ID = "application_id";

        /// <summary>
        /// Stands for "event_description" db column.
        /// </summary>
        public const string EVENT_DESCRIPTION = "event_description";

        /// <summary>
        /// Stands for "event_id" db column.
        /// </summary>
        public const string EVENT_ID = "event_id";

        /// <summary>
        /// Stands for "email_files" db column.
        /// </summary>
        public const string EMAIL_FILES = "email_files";

        /// <summary>
        /// Stands for "email_reports" db column.
        /// </summary>
        public const string EMAIL_REPORTS = "email_reports";

        /// <summary>
        /// Stands for "email_wait" db column.
        /// </summary>
        public const string EMAIL_WAIT = "email_wait";

        /// <summary>
        /// This is the column name of the ascii option in the email package table, alongside
        /// EXISTING_OVERWRITE below.
        /// </summary>
        public const string EXISTING_ASCII = "ascii";
        /// <summary>
        /// Column name of overwrite option in db for email package table.
        /// </summary>
        public const string EXISTING_OVERWRITE = "overwrite";

        /// <summary>
        /// Stands for "provider_id" column in provider, action and ddl providers table.
        /// </summary>
        public const string PROVIDER_ID = "provider_id";
        
        /// <summary>
        /// Stands for "provider_type" column in provider.
        /// </summary>
        public const string PROVIDER_TYPE = "provider_type";
        
        /// <summary>
        /// Stands for "provider_name" column in provider.
        /// </summary>
        public const string PROVIDER_NAME = "provider_name";
        
        /// <summary>
        /// Stands for "provider_description" column in provider.
        /// </summary>
        public const string PROVIDER_DESCRIPTION = "provider_description";
        
        /// <summary>
        /// Stands for "provider_SID" column in provider table.
        /// </summary>
        public const string PROVIDER_SID = "provider_SID";
        
        /// <summary>
        /// Stands for "provider_Auth" column in provider table.
        /// </summary>
        public const string PROVIDER_AUTH = "provider_Auth";
        
        /// <summary>
        /// Stands for "provider_active" column in provider table.
        /// </summary>
        public const string PROVIDER_ACTIVE = "provider_active";

        /// <summary>
        /// Column name of created_date in database
        /// </summary>
        public const string PROVIDER_CREATED_DATE = "created_dt";
        /// <summary>
        /// Column name of created_by in database
        /// </summary>
        public const string PROVIDER_CREATED_BY = "created_user";
        /// <summary>
        /// Column name of changed_date in database
        /// </summary>
        public const string PROVIDER_CHANGED_DATE = "changed_dt";
        /// <summary>
        /// Column name of changed_by in database
        /// </summary>
        public const string PROVIDER_CHANGED_BY = "changed_user";

        /// <summary>
        /// Column name of Created Version
        /// </summary>
        public const string PROVIDER_CREATED_VERSION = "created_version";

        /// <summary>
        /// Column name of Changed Version
        /// </summary>
        public const string PROVIDER_CHANGED_VERSION = "changed_version";

        /// <summary>
        /// Column name of chart id
        /// </summary>
        public const string CHART_ID = "id";
        /// <summary>
        /// Column name of application
        /// </summary>
        public const string CHART_APPLICATION = "application";
        /// <summary>
        /// Column name of chart name
        /// </summary>
        public const string CHART_NAME = "name";
        /// <summary>
        /// Column name of chart type
        /// </summary>
        public const string CHART_TYPE = "ch_type";
        /// <summary>
        /// Column name of chart format
        /// </summary>
        public const string CHART_FORMAT = "ch_format";
        /// <summary>
        /// Column name of chart style
        /// </summary>
        public const string CHART_STYLE = "ch_style";
        /// <summary>
        /// Column name of chart multy color for same type of chart
        /// </summary>
        public const string CHART_MULTY_COLOR = "multy_color";
        /// <summary>
        /// Column name of chart query
        /// </summary>
        public const string CHART_QUERY = "ch_query";
        /// <summary>
        /// Column name of chart title
        /// </summary>
        public const string CHART_TITLE = "ch_title";
        /// <summary>
        /// Column name of chart Y-Axis Title
        /// </summary>
        public const string CHART_Y_AXIS_TITLE = "y_axis_title";
        /// <summary>
        /// Column name of chart X-Axis Title
        /// </summary>
        public const string CHART_X_AXIS_TITLE = "x_axis_title";
        /// <summary>
        /// Column name of chart output file
        /// </summary>
        public const string CHART_OUTPUT_FILE = "output_file";

        /// <summary>
        /// Column name of created date
        /// </summary>
        public const string CHART_CREATED_DATE = "created_dt";
        /// <summary>
        /// Column name of created by
        /// </summary>
        public const string CHART_CREATED_BY = "created_user";
        /// <summary>
        /// Column name of changed date
        /// </summary>
        public const string CHART_CHANGED_DATE = "changed_dt";
        /// <summary>
        /// Column name of changed by
        /// </summary>
        public const string CHART_CHANGED_BY = "changed_user";

        /// <summary>
        /// Column name of Created Version
        /// </summary>
        public const string CHART_CREATED_VERSION = "created_version";

        /// <summary>
        /// Column name of Changed Version
        /// </summary>
        public const string CHART_CHANGED_VERSION = "changed_version";

        /// <summary>
        /// Column name of webcast location Id
        /// </summary>
        public const string WEBCASTLOCATION_ID = "id";
        /// <summary>
        /// Column name of webcast location description
        /// </summary>
        public const string WEBCASTLOCATION_DESCRIPTION = "description";
        /// <summary>
        /// Column name of webcast location Spec
        /// </summary>
        public const string WEBCASTLOCATION_HTMLTEMPLATE = "html_spec";
        /// <summary>
        /// Column name of webcast's publish location
        /// </summary>
        public const string WEBCASTLOCATION_PUBLISHLOCATION = "publish_location";
        /// <summary>
        /// Column name of webcast location active
        /// </summary>
        public const string WEBCASTLOCATION_ACTIVE = "active";
        /// <summary>
        /// Column name of webcast location "ftp"
        /// </summary>
        public const string WEBCASTLOCATION_DINAMICALLYCREATE = "ftp";
        /// <summary>
        /// Column name of webcast location "notes"
        /// </summary>
        public const string WEBCASTLOCATION_NOTES = "notes";

        /// <summary>
        /// Column name of Holiday ID
        /// </summary>
        public const string HOLIDAY_ID = "ID";
        /// <summary>
        /// Column name of Holiday DESCRIPTION
        /// </summary>
        public const string HOLIDAY_DESCRIPTION = "DESCRIPTION";
        /// <summary>
        /// Column name of Holiday DAYSOFF
        /// </summary>
        public const string HOLIDAY_DAYSOFF = "DAYOFF_D";
        /// <summary>
        /// Column name of Holiday PERPETUAL
        /// </summary>
        public const string HOLIDAY_PERPETUAL = "PERPETUAL";
        /// <summary>
        /// Column name of Holiday ACTIVE
        /// </summary>
        public const string HOLIDAY_ACTIVE = "ACTIVE";
        /// <summary>
        /// Column name of Holiday NOTES
        /// </summary>
        public const string HOLIDAY_NOTES = "NOTES";
        /// <summary>
        /// Column name of Holiday CREATEDBY
        /// </summary>
        public const string HOLIDAY_CREATED_BY = "CREATED_BY";

        // schedule table field names

        /// <summary>
        /// database column name for schedule id
        /// </summary>
        public const string SCHEDULE_ID = "id";
        /// <summary>
        /// database column name for schedule section
        /// </summary>
        public const string SCHEDULE_SECTION = "section";
        /// <summary>
        /// database column name for schedule frequency
        /// </summary>
        public const string SCHEDULE_FREQUENCY = "Freq";
        /// <summary>
        /// Database column name for schedule frequency description
        /// </summary>
        public const string SCHEDULE_FREQUENCY_DESCRIPTION = "frequency_description";
        /// <summary>
        /// database column name for last date
        /// </summary>
        public const string SCHEDULE_LAST_DATE = "Last_dt";
        /// <summary>
        /// database column name for next date
        /// </summary>
        public const string SCHEDULE_NEXT_DATE = "Next_dt";
        /// <summary>
        /// database column name for days of the week
        /// </summary>
        public const string SCHEDULE_DAYS_7 = "Days_7";
        /// <summary>
        /// database column name for month of the year
        /// </summary>
        public const string SCHEDULE_MONTHS_12 = "Months_12";
        /// <summary>
        /// database column name for first date
        /// </summary>
        public const string SCHEDULE_FIRST_DATE = "First_dt";
        /// <summary>
        /// database column name for start time
        /// </summary>
        public const string SCHEDULE_START_TIME = "Start_time";
        /// <summary>
        /// database column name for end time
        /// </summary>
        public const string SCHEDULE_END_TIME = "End_time";
        /// <summary>
        /// database column name for holidays
        /// </summary>
        public const string SCHEDULE_HOLIDAYS = "Holidays";
        /// <summary>
        /// database column name for minutes
        /// </summary>
        public const string SCHEDULE_MINUTES = "Minutes";
        /// <summary>
        /// database column name for week day
        /// </summary>
        public const string SCHEDULE_WEEK_DAY = "Week_day";
        /// <summary>
        /// database column name for month day
        /// </summary>
        public const string SCHEDULE_MONTH_DAY = "Month_day";
        /// <summary>
        /// database column name for annual day
        /// </summary>
        public const string SCHEDULE_ANNUAL_DAY = "Annual_day";
        /// <summary>
        /// database column name for annual date
        /// </summary>
        public const string SCHEDULE_ANNUAL_DT = "Annual_dt";
        /// <summary>
        /// database column name for daily time
        /// </summary>
        public const string SCHEDULE_DAILYTIME = "Daily_time";
        /// <summary>
        /// database column name for type
        /// </summary>
        public const string SCHEDULE_TYPE = "Type";
        /// <summary>
        /// database column name for connection Id
        /// </summary>
        public const string SCHEDULE_CONNECTIONID = "Connection_id";
        /// <summary>
        /// database column name for Priority
        /// </summary>
        public const string SCHEDULE_PRIORITY = "Priority";
        /// <summary>
        /// database column name for ReUse
        /// </summary>
        public const string SCHEDULE_REUSE = "ReUse";
        /// <summary>
        /// database column name for Sched_id
        /// </summary>
        public const string SCHEDULE_EVENTID = "Sched_id";
        /// <summary>
        /// database column name for JobStreamId
        /// </summary>
        public const string SCHEDULE_JOBSTREAMID = "JobStreamId";
        /// <summary>
        /// database column name for JobStreamName
        /// </summary>
        public const string SCHEDULE_JOBSTREAMNAME = "JobStreamName";

        /// <summary>
        /// database column name for LastCheckedDate
        /// </summary>
        public const string SCHEDULE_LASTCHECKEDDATE = "LastCheckedDate";

        #region job streams

        /// <summary>
        /// database column name for JobStream id
        /// </summary>
        public const string JOBSTREAM_ID = "id";

        /// <summary>
        /// database column name for Job Stream description
        /// </summary>
        public const string JOBSTREAM_DESCRIPTION = "description";

        /// <summary>
        /// database column name for Job Stream active
        /// </summary>
        public const string JOBSTREAM_ACTIVE = "active";

        /// <summary>
        /// database column name for Job Stream sqlobject_id
        /// </summary>
        /// <remarks> note: this is used to create events which are
        /// members of job stream</remarks>
        public const string JOBSTREAM_SQLOBJECTID = "sqlobject_id";
        /// <summary>
        /// database column name for Job Stream mapping
        /// </summary>
        /// <remarks> note: this is used to map events on start
        /// or at the end of the jobstream</remarks>
        public const string JOBSTREAM_MAPPING = "mapping";

        /// <summary>
        /// database column name for Job Stream notes
        /// </summary>
        public const string JOBSTREAM_NOTES = "notes";
        /// <summary>
        /// database column name for Job Stream changed date
        /// </summary>
        public const string JOBSTREAM_CHANGED_DATE = "changed_dt";
        /// <summary>
        /// database column name for Job Stream changed user
        /// </summary>
        public const string JOBSTREAM_CHANGED_USER = "changed_user";
        /// <summary>
        /// database column name for Job Stream created date
        /// </summary>
        public const string JOBSTREAM_CREATED_DATE = "created_dt";

        /// <summary>
        /// Database column name for Job Stream created user
        /// </summary>
        public const string JOBSTREAM_CREATED_USER = "created_user";

        /// <summary>
        /// Database column name for Job Stream created version
        /// </summary>
        public const string JOBSTREAM_CREATED_VERSION = "created_version";

        /// <summary>
        /// Database column name for Job Stream changed version
        /// </summary>
        public const string JOBSTREAM_CHANGED_VRESION = "changed_version";
        #endregion

        #region out sql table

        /// <summary>
        /// outsql table columns
        /// </summary>
        public const string OUTSQL_ID = "id";
        /// <summary>
        /// Column Name for OutSQL Priority
        /// </summary>
        public const string OUTSQL_PRIORITY = "priority";
        /// <summary>
        /// Column Name for OutSQL Complete
        /// </summary>
        public const string OUTSQL_COMPLETE = "complete";
        /// <summary>
        /// Column Name for OutSQL Attempts
        /// </summary>
        public const string OUTSQL_ATTEMPTS = "attempts";
        /// <summary>
        /// Column Name for OutSQL Status
        /// </summary>
        public const string OUTSQL_STATUS = "status";
        /// <summary>
        /// Column Name for OutSQL Desciption
        /// </summary>
        public const string OUTSQL_DESCRIPTION = "description";
        /// <summary>
        /// Column Name for OutSQL RunTime
        /// </summary>
        public const string OUTSQL_RUNTIME = "runtime";
        /// <summary>
        /// Column Name for OutSQL SchdeuleType
        /// </summary>
        public const string OUTSQL_SCHEDULED_TYPE = "schedule_type";
        /// <summary>
        /// Column Name for OutSQL Triggered
        /// </summary>
        public const string OUTSQL_TRIGGERED = "triggered";
        /// <summary>
        /// Column Name for OutSQL Section
        /// </summary>
        public const string OUTSQL_SECTION = "section";
        /// <summary>
        /// Column Name for OutSQL SectionID
        /// </summary>
        public const string OUTSQL_SECTIONID = "section_id";
        /// <summary>
        /// Column Name for OutSQL ConnectionID
        /// </summary>
        public const string OUTSQL_CONNECTIONID = "connection_id";
        /// <summary>
        /// Column Name for OutSQL Changed Date
        /// </summary>
        public const string OUTSQL_CHANGED_DATE = "changed_dt";
        /// <summary>
        /// Column Name for OutSQL Changed User
        /// </summary>
        public const string OUTSQL_CHANGED_USER = "changed_user";
        /// <summary>
        /// Column Name for OutSQL Created Date
        /// </summary>
        public const string OUTSQL_CREATED_DATE = "created_dt";
        /// <summary>
        /// Column Name for OutSQL Created User
        /// </summary>
        public const string OUTSQL_CREATED_USER = "created_user";

        /// <summary>
        /// Column name for OutSQL Created Version
        /// </summary>
        public const string OUTSQL_CREATED_VERSION = "created_version";

        /// <summary>
        /// Column name for OutSQL Changed Version
        /// </summary>
        public const string OUTSQL_CHANGED_VRESION = "changed_version";
        #endregion

        #region Parameters

        /// <summary>
        /// The parameter names in this block carry the "@" prefix that ADO.NET SqlParameter names
        /// use for stored procedure arguments. Changing the text here must match the procedure's
        /// declared argument names.
        /// </summary>
        public const string CHANGED_VERSION_PARAM = "@CHANGED_VERSION";
        public const string CURRENT = "@CURRENT";
        public const string COMPUTERNAME = "@COMPUTERNAME";
        public const string USERNAME = "@USERNAME";
        public const string OSPLATFORM = "@OSPLATFORM";
        public const string OSVERSION = "@OSVERSION";
        public const string CHANGEDUSER = "@CHANGEDUSER";
        public const string CHANGEDDATE = "@CHANGED_DT";
        public const string SERVERID = "@SERVERID";
        public const string NUMBER_OF_EVENTS = "@NUMBER_OF_EVENTS";
        /// <summary>
        /// This has the same text as SERVERID above, so both names bind the same stored procedure
        /// parameter.
        /// </summary>
        public const string MESSAGE_SERVERID = "@SERVERID";
        public const string MESSAGE_READ = "@READ";

        /// <summary>
        /// parameter for outsql id
        /// </summary>
        public const string OUTSQL_PARAM_ID = "@id";
        /// <summary>
        /// parameter for outsql priority
        /// </summary>
        public const string OUTSQL_PARAM_PRIORITY = "@priority";
        /// <summary>
        /// parameter for outsql complete
        /// </summary>
        public const string OUTSQL_PARAM_COMPLETE = "@complete";
        /// <summary>
        /// parameter for outsql attempts
        /// </summary>
        public const string OUTSQL_PARAM_ATTEMPTS = "@attempts";
        /// <summary>
        /// parameter for outsql status
        /// </summary>
        public const string OUTSQL_PARAM_STATUS = "@status";
        /// <summary>
        /// parameter for outsql description
        /// </summary>
        public const string OUTSQL_PARAM_DESCRIPTION = "@description";
        /// <summary>
        /// parameter for outsql runtime
        /// </summary>
        public const string OUTSQL_PARAM_RUNTIME = "@runtime";
        /// <summary>
        /// parameter for outsql schedule type
        /// </summary>
        public const string OUTSQL_PARAM_SCHEDULED_TYPE = "@schedule_type";
        /// <summary>
        /// parameter for outsql triggered
        /// </summary>
        public const string OUTSQL_PARAM_TRIGGERED = "@triggered";
        /// <summary>
        /// parameter for outsql Section
        /// </summary>
        public const string OUTSQL_PARAM_SECTION = "@section";
        /// <summary>
        /// parameter for outsql Section Id
        /// </summary>
        public const string OUTSQL_PARAM_SECTIONID = "@section_id";
        /// <summary>
        /// parameter for outsql Connection Id
        /// </summary>
        public const string OUTSQL_PARAM_CONNECTIONID = "@connection_id";
        /// <summary>
        /// parameter for outsql Changed Date
        /// </summary>
        public const string OUTSQL_PARAM_CHANGED_DATE = "@changed_dt";
        /// <summary>
        /// parameter for outsql Changed User
        /// </summary>
        public const string OUTSQL_PARAM_CHANGED_USER = "@changed_user";
        /// <summary>
        /// parameter for outsql Created Date
        /// </summary>
        public const string OUTSQL_PARAM_CREATED_DATE = "@created_dt";
        /// <summary>
        /// parameter for outsql Created User
        /// </summary>
        public const string OUTSQL_PARAM_CREATED_USER = "@created_user";
        /// <summary>
        /// parameter for outsql Created Version
        /// </summary>
        public const string OUTSQL_PARAM_CREATED_VERSION = "@created_version";
        /// <summary>
        /// parameter for outsql Changed Version
        /// </summary>
        public const string OUTSQL_PARAM_CHANGED_VERSION = "@changed_version";
        /// <summary>
        /// Parameter name for checking the event is incomplete
        /// </summary>
        public const string OUTSQL_PARAM_ISINCOMPLETE = "@IsInComplete";
        #endregion

        #region icons
        /// <summary>
        /// icon path for folder
        /// </summary>
        public const string FOLDER_ICON_PATH = "Content/web/treeview/folder-icon-2.png";
        /// <summary>
        /// icon path  for single app
        /// </summary>
        public const string APP_ICON_PATH = "Content/web/treeview/app-icon-2.png";
        /// <summary>
        /// user group icon path
        /// </summary>
        public const string USER_GROUP_ICON_PATH = "Content/web/treeview/user-group-2.png";
        /// <summary>
        /// computer group icon path
        /// </summary>
        public const string COMPUTER_GROUP_ICON_PATH = "Content/web/treeview/computer-group-2.png";
        #endregion

        #region icode constants
        /// <summary>
        /// icode value of application root
        /// </summary>
        public const string ICODE_APPLICATION_ROOT_ITEM = "A";
        /// <summary>
        /// icode value of folder
        /// </summary>
        public const string ICODE_FOLDER = "F";
        /// <summary>
        /// icode value of application
        /// </summary>
        public const string ICODE_APPLICATION = "0";
        #endregion

        #region parameters out_email
        /// <summary>
        /// email_id parameter
        /// </summary>
        public const string OUT_EMAIL_ID = "@ID";
        /// <summary>
        /// address email parameter
        /// </summary>
        public const string EMAIL_ADDRESS = "@ADDRESS";
        /// <summary>
        /// status parameter
        /// </summary>
        public const string OUT_EMAIL_STATUS = "@StatusID";
        /// <summary>
        /// description parameter
        /// </summary>
        public const string OUT_EMAIL_DESCRIPTION = "@Description";
        #endregion

        #region parameters exisiting_attachment

        /// <summary>
        /// Parameter for section id.
        /// </summary>
        public const string EXISTING_SECTIONID = "@SectionID";
        #endregion

        #region parameters package

        /// <summary>
        /// Column name for package attachment count.
        /// </summary>
        public const string PACKAGE_ATTACHMENTCOUNT = "attachment_count";
        /// <summary>
        /// Column name for package application.
        /// </summary>
        public const string PACKAGE_APPLICATION = "application";
        /// <summary>
        /// Column name for package event.
        /// </summary>
        public const string PACKAGE_EVENT = "event";
        /// <summary>
        /// Column name for package subject.
        /// </summary>
        public const string PACKAGE_SUBJECT = "subject";
        /// <summary>
        /// Column name for package email message.
        /// </summary>
        public const string PACKAGE_MESSAGE = "message";

        #endregion

        #region parameters package attachment

        /// <summary>
        /// Column name for package attachment id.
        /// </summary>
        public const string PACKAGE_ATTACHMENT_ID = "id";
        /// <summary>
        /// This has the same value as EPAK_ID and PACKAGE_ATTACHMENT_ID's sibling columns
        /// elsewhere. These constants name the same column text in different tables.
        /// </summary>
        public const string PACKAGE_ATTACHMENT_EPAKID = "epak_id";
        /// <summary>
        /// Column name for package attachment section
        /// </summary>
        public const string PACKAGE_ATTACHMENT_SECTION = "section";
        /// <summary>
        /// Column name for package attachment section id
        /// </summary>
        public const string PACKAGE_ATTACHMENT_SECTIONID = "section_id";
        /// <summary>
        /// Column name for package attachment package id
        /// </summary>
        public const string PACKAGE_ATTACHMENT_PACKAGEID = "package_id";
        /// <summary>
        /// Column name for package attachment report id
        /// </summary>
        public const string PACKAGE_ATTACHMENT_REPORTID = "report_id";
        /// <summary>
        /// Column name for package attachment report status
        /// </summary>
        public const string PACKAGE_ATTACHMENT_REPORTSTATUS = "reportStatus";
        /// <summary>
        /// Column name for package attachment filename
        /// </summary>
        public const string PACKAGE_ATTACHMENT_FILENAME = "filename";

        #endregion

        #region parameters report count
        /// <summary>
        /// parameter for report count
        /// </summary>
        public const string REPORTCOUNT = "REPORTCOUNT";
        #endregion

        #region parameters email transport
        /// <summary>
        /// Column name for email transport type.
        /// </summary>
        public const string TRANSPORT_MAIL_TYPE = "mail_type";
        /// <summary>
        /// Column name for email transport login name.
        /// </summary>
        public const string TRANSPORT_LOGIN_NAME = "loginname";
        /// <summary>
        /// Column name for email transport password.
        /// </summary>
        public const string TRANSPORT_PASSWORD = "password";
        /// <summary>
        /// Column name for email transport server name.
        /// </summary>
        public const string TRANSPORT_SERVER_NAME = "smtpservername";
        /// <summary>
        /// Column name for email transport server type.
        /// </summary>
        public const string TRANSPORT_SERVER_TYPE = "smtpservertype";

        /// <summary>
        /// Column name for email transport access_token.
        /// </summary>
        public const string TRANSPORT_ACCESS_TOKEN = "access_token";
        /// <summary>
        /// Column name for tenant id.
        /// </summary>
        public const string TENANT_ID = "tenant_id";
        /// <summary>
        /// Column name for access token.
        /// </summary>
        public const string ACCESS_TOKEN = "access_token";
        /// <summary>
        /// Column name for refresh token.
        /// </summary>
        public const string REFRESH_TOKEN = "refresh_token";
        /// <summary>
        /// Column name for expires on.
        /// </summary>
        public const string EXPIRES_ON = "expires_on";
        /// <summary>
        /// Column name for is valid.
        /// </summary>
        public const string IS_VALID = "is_credential_valid";
        /// <summary>
        /// Column name for client secret.
        /// </summary>
        public const string CLIENT_SECRET = "client_secret";
        /// <summary>
        /// Column name for client id.
        /// </summary>
        public const string CLIENT_ID = "client_id";
        /// <summary>
        /// Column name for history.
        /// </summary>
        public const string HISTORY = "history";
        /// <summary>
        /// Column name for last_delta_request.
        /// </summary>
        public const string LASTDELTAREQUEST = "last_delta_request";
        /// <summary>
        /// Column name for needs_recovery.
        /// </summary>
        public const string NEEDSRECOVERY = "needs_recovery";

        /// <summary>
        /// Column name for email transport port.
        /// </summary>
        public const string TRANSPORT_PORT = "smtpport";
        /// <summary>
        /// Column name for email transport from name.
        /// </summary>
        public const string TRANSPORT_FROM_NAME = "smtpfromname";
        /// <summary>
        /// Column name for POP server name.
        /// </summary>
        public const string POP_SERVER_NAME = "popservername";
        /// <summary>
        /// Column name for POP server port.
        /// </summary>
        public const string POP_SERVER_PORT = "popport";
        /// <summary>
        /// Column name for email transport auth method.
        /// </summary>
        public const string TRANSPORT_AUTH_METHOD = "authmethod";
        /// <summary>
        /// Column name for email transport is tls enabled.
        /// </summary>
        public const string TRANSPORT_ISTLSENABLED = "isTLSEnabled";
        /// <summary>
        /// Column name for POP char
        /// </summary>
        public const string POP_CHAR = "popchar";
        /// <summary>
        /// Column name for POP cycle
        /// </summary>
        public const string POP_CYCLE = "popcycle";
        /// <summary>
        /// Column name for POP refuse attachmenet
        /// </summary>
        public const string POP_REFUSE_ATTACHMENT = "poprefuseatt";
        /// <summary>
        /// Column name for POP delete
        /// </summary>
        public const string POP_DELETE = "popdelete";
        /// <summary>
        /// Column name for POP load
        /// </summary>
        public const string POP_LOAD = "popload";
        /// <summary>
        /// Column name for POP keep
        /// </summary>
        public const string POP_KEEP = "popkeep";
        /// <summary>
        /// Column name for POP table
        /// </summary>
        public const string POP_TABLE = "poptable";
        /// <summary>
        /// Column name for POP post
        /// </summary>
        public const string POP_POST = "poppost";
        /// <summary>
        /// Column name for email transport activeness
        /// </summary>
        public const string ACTIVE = "active";
        /// <summary>
        /// Column name for POP connection id
        /// </summary>
        public const string POP_CONNECTION = "popconnection_id";
        /// <summary>
        /// Column name for OAuth2 message format
        /// </summary>

        public const string OAUTH2_MESSAGE_FORMAT = "oauth2_message_format";

        #endregion

        #region parameters epak

        /// <summary>
        /// Column name for epak identity.
        /// </summary>
        public const string EPAK_IDENTITY = "id";
        /// <summary>
        /// Column name for epak description.
        /// </summary>
        public const string EPAK_DESCRIPTION = "description";
        /// <summary>
        /// Column name for epak company.
        /// </summary>
        public const string EPAK_COMPANY = "company";
        /// <summary>
        /// Column name for epak contact name.
        /// </summary>
        public const string EPAK_CONTACT_NAME = "contact_sales";
        /// <summary>
        /// Column name for epak contact phone.
        /// </summary>
        public const string EPAK_CONTACT_PHONE = "contact_sales_phone";
        /// <summary>
        /// Column name for epak contact mail.
        /// </summary>
        public const string EPAK_CONTACT_EMAIL = "contact_sales_email";
        /// <summary>
        /// Column name for epak contact fax.
        /// </summary>
        public const string EPAK_CONTACT_FAX = "contact_sales_fax"; 
        /// <summary>
        /// Column name for epak contact web site.
        /// </summary>
        public const string EPAK_CONTACT_WEBSITE = "contact_sales_website";
        /// <summary>
        /// Column name for epak version.
        /// </summary>
        public const string EPAK_VERSION = "version";
        /// <summary>
        /// Column name for epak release.
        /// </summary>
        public const string EPAK_RELEASE = "release_dt";
        /// <summary>
        /// Column name for epak notes.
        /// </summary>
        public const string EPAK_NOTES = "notes";
        /// <summary>
        /// Column name for epak ukey.
        /// </summary>
        public const string EPAK_UKEY = "ukey";
        /// <summary>
        /// Column name for epak license.
        /// </summary>
        public const string EPAK_LICENSE = "license";
        /// <summary>
        /// Column name for epak division.
        /// </summary>
        public const string EPAK_DIVISION = "division";
        /// <summary>
        /// Column name for epak address1.
        /// </summary>
        public const string EPAK_ADDRESS1 = "address1";
        /// <summary>
        /// Column name for epak address2.
        /// </summary>
        public const string EPAK_ADDRESS2 = "address2";
        /// <summary>
        /// Column name for epak city.
        /// </summary>
        public const string EPAK_CITY = "city";
        /// <summary>
        /// Column name for epak state.
        /// </summary>
        public const string EPAK_STATE = "state";
        /// <summary>
        /// Column name for epak region.
        /// </summary>
        public const string EPAK_REGION = "region";
        /// <summary>
        /// Column name for epak postal_code.
        /// </summary>
        public const string EPAK_POSTAL_CODE = "postal_code";
        /// <summary>
        /// Column name for epak country.
        /// </summary>
        public const string EPAK_COUNTRY = "country";
        /// <summary>
        /// Column name for epak contact admin.
        /// </summary>
        public const string EPAK_CONTACT_ADMIN = "contact_admin";
        /// <summary>
        /// Column name for epak contact admin phone.
        /// </summary>
        public const string EPAK_CONTACT_ADMIN_PHONE = "contact_admin_phone";
        /// <summary>
        /// Column name for epak contact admin fax.
        /// </summary>
        public const string EPAK_CONTACT_ADMIN_FAX = "contact_admin_fax";
        /// <summary>
        /// Column name for epak contact admin email.
        /// </summary>
        public const string EPAK_CONTACT_ADMIN_EMAIL = "contact_admin_email";
        /// <summary>
        /// Column name for epak contact engineering.
        /// </summary>
        public const string EPAK_CONTACT_ENG = "contact_eng";
        /// <summary>
        /// Column name for epak contact engineering phone.
        /// </summary>
        public const string EPAK_CONTACT_ENG_PHONE = "contact_eng_phone";
        /// <summary>
        /// Column name for epak contact engineering fax.
        /// </summary>
        public const string EPAK_CONTACT_ENG_FAX = "contact_eng_fax";
        /// <summary>
        /// Column name for epak contact engineering email.
        /// </summary>
        public const string EPAK_CONTACT_ENG_EMAIL = "contact_eng_email";
        /// <summary>
        /// Column name for epak contact support.
        /// </summary>
        public const string EPAK_CONTACT_SUPP = "contact_supp";
        /// <summary>
        /// Column name for epak contact supportphone.
        /// </summary>
        public const string EPAK_CONTACT_SUPP_PHONE = "contact_supp_phone";
        /// <summary>
        /// Column name for epak contact support fax.
        /// </summary>
        public const string EPAK_CONTACT_SUPP_FAX = "contact_supp_fax";
        /// <summary>
        /// Column name for epak contact support email.
        /// </summary>
        public const string EPAK_CONTACT_SUPP_EMAIL = "contact_supp_email";
        /// <summary>
        /// Column name for epak changed user.
        /// </summary>
        public const string EPAK_changed_user = "changed_user";
        /// <summary>
        /// Column name for epak created user.
        /// </summary>
        public const string EPAK_created_user = "created_user";
        /// <summary>
        /// Column name for epak changed version.
        /// </summary>
        public const string EPAK_changed_version = "changed_version";
        /// <summary>
        /// Column name for epak created version.
        /// </summary>
        public const string EPAK_created_version = "created_version";

        #endregion

        #region Pick list items

        /// <summary>
        /// Column name for outline identity.
        /// </summary>
        public const string OUTLINE_IDENTITY = "id";
        /// <summary>
        /// Column name for outline description.
        /// </summary>
        public const string OUTLINE_DESCRIPTION = "description";

        #endregion  Pick list items

        #region Replaced Special characters

        /// <summary>
        /// These strings are placeholder markers matched inside text. They must stay exactly as
        /// written, case included, for existing stored text to keep matching.
        /// </summary>
        public const string LAST_VALUE_AT = "{*Last_Value@";
        public const string FIRST_DATE = "ksV10FirstDt";
        public const string LAST_DATE = "ksV10LastDate";
        public const string UNIQUE = "ksV10Unique";

        #endregion

        #region Table param
        /// <summary>
        /// This is named without the "dbo." schema prefix, unlike most procedure names in this
        /// class. SQL Server therefore resolves it through the caller's default schema.
        /// </summary>
        public const string SP_GET_PARAM_SETTINGS = "getParamSetting";
        /// <summary>
        /// The constants from here down are setting keys looked up by name, not column or procedure
        /// names. Their text must match the stored keys exactly.
        /// </summary>
        public const string TASK_SLEEP_TIME = "TaskSleepTime";
        public const string SYNERGY_MODULE = "SynergyModule";
        public const string TRIGGERBIG_MAX_VALUE = "TriggerBigMaxValue";
        public const string EVENT_MAX_ATTEMPTS = "EventMaxAttempts";
        public const string EMAIL_MAX_ATTEMPTS = "EmailMaxAttempts";
        public const string WEBCAST_MAX_ATTEMPTS = "WebcastMaxAttempts";
        public const string SMS_MAX_ATTEMPTS = "SMSMaxAttempts";
        public const string REPORT_MAX_ATTEMPTS = "ReportMaxAttempts";
        public const string ACTION_MAX_ATTEMPTS = "ActionMaxAttempts";
        public const string COPY_MAX_ATTEMPTS = "CopyMaxAttempts";
        public const string DEFAULT_ATTEMPT = "DefaultAttempt";
        #endregion

        #endregion

        #region Member Functions
        /// <summary>
        /// Used to generate the select statement
        /// </summary>
        /// <param name="tableName">name of table</param>
        /// <param name="values">values to be selected</param>
        /// <param name="eventPakId">condition if provided</param>
        /// <returns></returns>
        public static string SqlSelectFromTable(string tableName, string values, Int32 eventPakId = 0)
        {
            // The id column is always put first, so callers get it at column ordinal 0 ahead of
            // whatever the values list names. The values text is inserted as written, so it must
            // be a comma-separated column list with no leading comma. Example:
            // SqlSelectFromTable("rtOutSetting", "name, value", 3) gives "SELECT id, name, value
            // FROM rtOutSetting WHERE epak_id = 3".
            String selectSql = "SELECT id, " + values + " FROM " + tableName;
            // Only a positive id adds the filter. The default 0, or any negative value, returns
            // every row of the table.
            if (eventPakId > 0)
            {
                // The id is appended as a number literal rather than a parameter. The command
                // needs no parameter for it, and an Int32 cannot add anything but digits and a
                // sign.
                selectSql += " WHERE epak_id = " + eventPakId;
            }

            // The result has no trailing semicolon, so callers may append further clauses after
            // it.
            return selectSql;
        }

        /// <summary>
        /// Used to generate the update statement
        /// </summary>
        /// <param name="tableName">table name in which the values should get updated</param>
        /// <param name="values">values to be updated</param>
        /// <param name="eventPakId">extra condition if provided</param>
        /// <returns></returns>
        public static string SqlUpdateToEncrypt(string tableName, string values, Int32 eventPakId = 0)
        {
            // The statement always ends in "WHERE id = @id", so the caller's command must supply
            // an @id parameter or execution fails. The values text is inserted after SET as
            // written, so it must be "column = @param" pairs, and each named parameter must also
            // be supplied. Example: SqlUpdateToEncrypt("t", "password = @password", 5) gives
            // "UPDATE t SET password = @password WHERE id = @id AND epak_id = 5".
            String updateSql = "UPDATE " + tableName + " SET " + values + " WHERE id = @id";
            // As in the select helper, 0 or a negative id leaves only the id condition. The update
            // then matches the row by id alone, with no restriction on epak_id.
            if (eventPakId > 0)
            {
                // This is joined with AND, so a row whose id matches but whose epak_id differs is
                // left unchanged and the affected-row count is 0.
                updateSql += " AND epak_id = " + eventPakId;
            }

            // The result has no trailing semicolon, so callers may append further clauses after
            // it.
            return updateSql;
        }

        /// <summary>
        /// Used to genarate the select statement with where condition
        /// for key-value tables like rtOutSetting and appReplacedValue
        /// </summary>
        /// <param name="tableName">table name</param>
        /// <param name="whereOption">where condition</param>
        /// <returns></returns>
        public static string SelectElementsByWhere(string tableName, string whereOption)
        {
            // This is for tables holding id, name and value columns. whereOption is inserted after
            // WHERE as written, so it must be a complete condition. An empty string leaves a
            // dangling WHERE, and the statement will not parse. Example:
            // SelectElementsByWhere("appReplacedValue", "name = @name") gives "SELECT id, name,
            // value FROM appReplacedValue WHERE name = @name".
            return "SELECT id, name, value FROM " + tableName + " WHERE " + whereOption;
        }

        /// <summary>
        /// Used to generate the update statement to update the connection table
        /// connection settings value
        /// </summary>
        /// <param name="tableName">table name</param>
        /// <returns></returns>
        public static string SqlUpdateElementToEncrypt(string tableName)
        {
            // The caller must supply both @value and @id. Only the value column is rewritten, and
            // the row is matched by id alone.
            return "UPDATE " + tableName + " SET value = @value WHERE id = @id";
        }
        #endregion
    }
}
