/*
 * Represents a user: login data, entitlements, licenses, a role, "all" flags, and several trees of
 * selectable resources. GetEntitlements converts entitlement names through the table built by
 * GetEntitlementsMapping into constant strings and stores them in Entitlements, which isAuthorized
 * then checks. Each *IdsStringDB getter turns the selected nodes of one tree into a
 * comma-terminated id list unless its matching All flag is set, and caches the result in a backing
 * field. The constructor creates empty trees so these getters can read Count on a new user.
 */
using KSEnum;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MitaVel
{
    public class KSUser : KSEntity
    {
        /// <summary>
        /// Holds the mapped entitlement constants; backs Entitlements and is what isAuthorized
        /// searches.
        /// </summary>
        List<string> entitlementsListEnum = new List<string>();
        /// <summary>
        /// Lookup table from entitlement name to constant; each call to GetEntitlementsMapping
        /// replaces it.
        /// </summary>
        Dictionary<string, string> entitlementMapping = new Dictionary<string, string>();
        private KSRole _role;
        private List<KSEntity> _resources;
        [JsonProperty("username")]
        public string UserName { get; set; }

        [JsonProperty("loggedInUserId")]
        public int LoggedInUserId { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("userNameDescription")]
        public string UserNameDescription { get; set; }

        [JsonProperty("entitlements")]
        public List<string> Entitlements
        {
            get { return entitlementsListEnum; }
            set { entitlementsListEnum = value; }
        }

        /// <summary>
        /// A non-empty input replaces the stored list, and only names found in the table are added,
        /// so unknown names are dropped without error. Example: names Login, Foo and Reports_View
        /// give the two constants for Login and Reports_View. Duplicate names produce duplicate
        /// entries. An empty input returns a new empty list and leaves the stored Entitlements
        /// untouched. A null input throws at Count.
        /// </summary>
        public List<string> GetEntitlements(List<KSEntitlement> entitlements)
        {
            if (entitlements.Count > 0)
            {
                this.entitlementsListEnum = new List<string>();

                // Must run before the loop, because the lookup below reads the entitlementMapping
                // field that this call rebuilds.
                GetEntitlementsMapping();
                foreach (KSEntitlement item in entitlements)
                {
                    string entMap;
                    // Dictionary lookup with the default string comparer is case-sensitive, so
                    // "login" does not match "Login".
                    bool found = entitlementMapping.TryGetValue(item.EntitlementName, out entMap);
                    if (found)
                    {
                        entitlementsListEnum.Add(entMap);
                    }
                }

                // Returns the same list instance that Entitlements exposes, so changes the caller
                // makes to it also change what isAuthorized sees.
                return this.entitlementsListEnum;
            }
            else
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Builds a new name-to-constant table on every call and stores it in the field before
        /// returning it. Dictionary.Add throws ArgumentException on a repeated key, so each name
        /// added here must be unique.
        /// </summary>
        public Dictionary<string, string> GetEntitlementsMapping()
        {
            entitlementMapping = new Dictionary<string, string>();
            entitlementMapping.Add("Login", EntitlementsEnum.LOGIN);
            entitlementMapping.Add("Admin_View", EntitlementsEnum.ADMIN_VIEW);
            entitlementMapping.Add("Admin_Users_Edit", EntitlementsEnum.ADMIN_USERS_EDIT);
            entitlementMapping.Add("Admin_Users_Create", EntitlementsEnum.ADMIN_USERS_CREATE);
            entitlementMapping.Add("Admin_Roles_Edit", EntitlementsEnum.ADMIN_ROLES_EDIT);
            entitlementMapping.Add("Admin_Roles_Create", EntitlementsEnum.ADMIN_ROLES_CREATE);
            entitlementMapping.Add("Admin_Configuration_Edit", EntitlementsEnum.ADMIN_CONFIGURATION_EDIT);
            entitlementMapping.Add("Admin_CorrectiveAction", EntitlementsEnum.ADMIN_CORRECTIVE_ACTION);
            entitlementMapping.Add("Admin_Update_License", EntitlementsEnum.ADMIN_UPDATE_LICENSE);
            entitlementMapping.Add("Admin_Update_Settings", EntitlementsEnum.ADMIN_UPDATE_SETTINGS);
            entitlementMapping.Add("Admin_KLF_View", EntitlementsEnum.ADMIN_KLF_VIEW);
            entitlementMapping.Add("Admin_KLF_Create", EntitlementsEnum.ADMIN_KLF_CREATE);
            entitlementMapping.Add("Admin_KLF_Edit", EntitlementsEnum.ADMIN_KLF_EDIT);
            entitlementMapping.Add("Admin_Synergy_View", EntitlementsEnum.ADMIN_SYNERGY_VIEW);
            entitlementMapping.Add("Admin_Synergy_Create", EntitlementsEnum.ADMIN_SYNERGY_CREATE);
            entitlementMapping.Add("Admin_Synergy_Edit", EntitlementsEnum.ADMIN_SYNERGY_EDIT);
            entitlementMapping.Add("Admin_Holiday_View", EntitlementsEnum.ADMIN_HOLIDAY_VIEW);
            entitlementMapping.Add("Admin_Holiday_Create", EntitlementsEnum.ADMIN_HOLIDAY_CREATE);
            entitlementMapping.Add("Admin_Holiday_Edit", EntitlementsEnum.ADMIN_HOLIDAY_EDIT);
            entitlementMapping.Add("Monitor_Status_View", EntitlementsEnum.MONITOR_STATUS_VIEW);
            entitlementMapping.Add("Monitor_Scheduler_View", EntitlementsEnum.MONITOR_SCHEDULER_VIEW);
            entitlementMapping.Add("Monitor_Events_View", EntitlementsEnum.MONITOR_EVENTS_VIEW);
            entitlementMapping.Add("Monitor_Reports_View", EntitlementsEnum.MONITOR_REPORTS_VIEW);
            entitlementMapping.Add("Monitor_Email_View", EntitlementsEnum.MONITOR_EMAIL_VIEW);
            entitlementMapping.Add("Monitor_Files_View", EntitlementsEnum.MONITOR_FILES_VIEW);
            entitlementMapping.Add("Monitor_SMS_View", EntitlementsEnum.MONITOR_SMS_VIEW);
            entitlementMapping.Add("Monitor_Webcast_View", EntitlementsEnum.MONITOR_WEBCAST_VIEW);
            entitlementMapping.Add("Monitor_CreateFile_Action_View", EntitlementsEnum.MONITOR_CREATEFILE_ACTION_VIEW);
            entitlementMapping.Add("Monitor_RunProgram_Action_View", EntitlementsEnum.MONITOR_RUNPROGRAM_ACTION_VIEW);
            entitlementMapping.Add("Monitor_RunBasicScript_Action_View", EntitlementsEnum.MONITOR_RUNBASICSCRIPT_ACTION_VIEW);
            entitlementMapping.Add("Monitor_SubmitSQL_Action_View", EntitlementsEnum.MONITOR_SUBMITSQL_ACTION_VIEW);
            entitlementMapping.Add("Monitor_WebAPI_Action_View", EntitlementsEnum.MONITOR_WEBAPI_ACTION_VIEW);
            entitlementMapping.Add("Monitor_Synergy_Action_View", EntitlementsEnum.MONITOR_SYNERGY_ACTION_VIEW);
            entitlementMapping.Add("Monitor_EmailResponse_View", EntitlementsEnum.MONITOR_EMAILRESPONSE_VIEW);
            entitlementMapping.Add("Monitor_WebAPI_View", EntitlementsEnum.MONITOR_WEBAPI_VIEW);
            entitlementMapping.Add("Applications_View", EntitlementsEnum.APPLICATIONS_VIEW);
            entitlementMapping.Add("Applications_Edit", EntitlementsEnum.APPLICATIONS_EDIT);
            entitlementMapping.Add("Applications_Create", EntitlementsEnum.APPLICATIONS_CREATE);
            entitlementMapping.Add("Admin_View_Settings", EntitlementsEnum.ADMIN_VIEW_SETTINGS);
            entitlementMapping.Add("Connection_View", EntitlementsEnum.CONNECTION_VIEW);
            entitlementMapping.Add("Connection_Edit", EntitlementsEnum.CONNECTION_EDIT);
            entitlementMapping.Add("Connection_Create", EntitlementsEnum.CONNECTION_CREATE);
            entitlementMapping.Add("Reports_Create", EntitlementsEnum.REPORTS_CREATE);
            entitlementMapping.Add("Queries_Create", EntitlementsEnum.QUERIES_CREATE);
            entitlementMapping.Add("WebAPI_Create", EntitlementsEnum.WEBAPI_CREATE);
            entitlementMapping.Add("Reports_Edit", EntitlementsEnum.REPORTS_EDIT);
            entitlementMapping.Add("Reports_View", EntitlementsEnum.REPORTS_VIEW);
            entitlementMapping.Add("Queries_Edit", EntitlementsEnum.QUERIES_EDIT);
            entitlementMapping.Add("Queries_View", EntitlementsEnum.QUERIES_VIEW);
            entitlementMapping.Add("WebAPI_Edit", EntitlementsEnum.WEBAPI_EDIT);
            entitlementMapping.Add("WebAPI_View", EntitlementsEnum.WEBAPI_VIEW);
            entitlementMapping.Add("Events_View", EntitlementsEnum.EVENTS_VIEW);
            entitlementMapping.Add("Events_Edit", EntitlementsEnum.EVENTS_EDIT);
            entitlementMapping.Add("Events_Create", EntitlementsEnum.EVENTS_CREATE);
            entitlementMapping.Add("Events_DB_Trigger", EntitlementsEnum.EVENTS_DB_TRIGGER);
            entitlementMapping.Add("Events_Script_Trigger", EntitlementsEnum.EVENTS_SCRIPT_TRIGGER);
            entitlementMapping.Add("Events_WebAPI_Trigger", EntitlementsEnum.EVENTS_WEBAPI_TRIGGER);
            entitlementMapping.Add("Events_Email_Alert", EntitlementsEnum.EVENTS_EMAIL_ALERT);
            entitlementMapping.Add("Events_SMS_Alert", EntitlementsEnum.EVENTS_SMS_ALERT);
            entitlementMapping.Add("Events_Webcast_Alert", EntitlementsEnum.EVENTS_WEBCAST_ALERT);
            entitlementMapping.Add("Events_Attach_Files", EntitlementsEnum.EVENTS_ATTACH_FILES);
            entitlementMapping.Add("Events_Reports", EntitlementsEnum.EVENTS_REPORTS);
            entitlementMapping.Add("Events_CreateFile_Action", EntitlementsEnum.EVENTS_CREATEFILE_ACTION);
            entitlementMapping.Add("Events_RunProgram_Action", EntitlementsEnum.EVENTS_RUNPROGRAM_ACTION);
            entitlementMapping.Add("Events_RunBasicScript_Action", EntitlementsEnum.EVENTS_RUNBASICSCRIPT_ACTION);
            entitlementMapping.Add("Events_SubmitSQL_Action", EntitlementsEnum.EVENTS_SUBMITSQL_ACTION);
            entitlementMapping.Add("Events_WebAPI_Action", EntitlementsEnum.EVENTS_WEBAPI_ACTION);
            entitlementMapping.Add("Events_Synergy_Action", EntitlementsEnum.EVENTS_SYNERGY_ACTION);
            entitlementMapping.Add("Events_Schedule_Edit", EntitlementsEnum.EVENTS_SCHEDULEEDIT);
            // Key names and constant names do not always match (this key maps to a _VIEW
            // constant), so look up by the key and not by the constant's spelling.
            entitlementMapping.Add("Events_Subscribers", EntitlementsEnum.EVENTS_SUBSCRIBERS_VIEW);
            entitlementMapping.Add("Subscribers_View", EntitlementsEnum.SUBSCRIBERS_VIEW);
            entitlementMapping.Add("Subscribers_Edit", EntitlementsEnum.SUBSCRIBERS_EDIT);
            entitlementMapping.Add("Subscribers_Create", EntitlementsEnum.SUBSCRIBERS_CREATE);
            entitlementMapping.Add("ClientDashboard_View", EntitlementsEnum.CLIENT_DASHBOARD_VIEW);
            entitlementMapping.Add("ClientDashboard_Edit", EntitlementsEnum.CLIENT_DASHBOARD_EDIT);
            entitlementMapping.Add("EventPak_Build", EntitlementsEnum.EVENTPAK_BUILD);
            entitlementMapping.Add("EventPak_Install", EntitlementsEnum.EVENTPAK_INSTALL);
            // Names with the Service_ prefix map to constants written in mixed case, unlike the
            // uppercase constants above.
            entitlementMapping.Add("Service_Start", EntitlementsEnum.Service_Start);
            entitlementMapping.Add("Service_DB_Trigger", EntitlementsEnum.Service_DB_Trigger);
            entitlementMapping.Add("Service_RunEvent", EntitlementsEnum.Service_RunEvent);
            entitlementMapping.Add("Service_WebAPI_Trigger", EntitlementsEnum.Service_WebAPI_Trigger);
            entitlementMapping.Add("Service_Generate_Reports", EntitlementsEnum.Service_Generate_Reports);
            entitlementMapping.Add("Service_Generate_Webcast", EntitlementsEnum.Service_Generate_Webcast);
            entitlementMapping.Add("Service_Generate_Actions", EntitlementsEnum.Service_Generate_Actions);
            entitlementMapping.Add("Service_Generate_WebAPI", EntitlementsEnum.Service_Generate_WebAPI);
            entitlementMapping.Add("Service_Script_Trigger", EntitlementsEnum.Service_Script_Trigger);
            entitlementMapping.Add("Service_Generate_Action_SubmitSQL", EntitlementsEnum.Service_Generate_Action_SubmitSQL);
            entitlementMapping.Add("Service_Generate_Action_RunProgram", EntitlementsEnum.Service_Generate_Action_RunProgram);
            entitlementMapping.Add("Service_Generate_Action_CreateFile", EntitlementsEnum.Service_Generate_Action_CreateFile);
            entitlementMapping.Add("Service_Generate_Action_RunScript", EntitlementsEnum.Service_Generate_Action_RunScript);
            entitlementMapping.Add("Service_Generate_Action_Synergy", EntitlementsEnum.Service_Generate_Action_Synergy);
            entitlementMapping.Add("Service_Generate_Alerts_Email", EntitlementsEnum.Service_Generate_Alerts_Email);
            entitlementMapping.Add("Service_Generate_Alerts_SMS", EntitlementsEnum.Service_Generate_Alerts_SMS);
            entitlementMapping.Add("Service_Generate_Copy_File", EntitlementsEnum.Service_Generate_Copy_File);

            return entitlementMapping;
        }

        /// <summary>
        /// The setter stores the list and then scans it for MASTER-level licenses. If several
        /// exist, the last one in list order wins. If the list is null or has no master,
        /// MasterLicense keeps whatever value it had before.
        /// </summary>
        [JsonProperty("licenseByUser")]
        public List<KSLicense> LicenseByUser
        {
            get
            {
                return licenses;
            }
            set
            {
                licenses = value;

                if (licenses != null)
                {
                    foreach (KSLicense license in licenses)
                    {
                        if (license.LicenseLevel == KSLicense.LicenseLevels.MASTER)
                        {
                            MasterLicense = license;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Assigned only by the LicenseByUser setter inside this class.
        /// </summary>
        [JsonProperty("masterLicense")]
        public KSLicense MasterLicense { get; private set; }

        [JsonProperty("isValidMasterLicense")]
        public Boolean IsValidMasterLicense { get; set; }

        public String UserEntitlementsDB
        {
            get { return null; }
            set { }
        }

        [JsonProperty("role")]
        public KSRole Role
        {
            get
            {
                return _role;
            }
            set
            {
                _role = value;
            }
        }

        /// <summary>
        /// Exact, case-sensitive membership test against the mapped constants, so callers must pass
        /// an EntitlementsEnum value and not the raw entitlement name.
        /// </summary>
        public bool isAuthorized(string entitlement)
        {
            return this.Entitlements.Contains(entitlement);
        }
        /// <summary>
        /// Gives the same result as the one-argument overload, because the check reads only this
        /// user's Entitlements list.
        /// </summary>
        public bool isAuthorized(KS_Application ksapp, string entitlement)
        {
            return this.Entitlements.Contains(entitlement);
        }

        /// <summary>
        /// When true, RoleIdsStringDB skips rebuilding and returns its cached string, which is
        /// empty unless an earlier read computed a value.
        /// </summary>
        private bool _allRoles;
        [JsonProperty("allRoles")]
        public bool AllRoles
        {
            get
            {
                return _allRoles;
            }

            set
            {
                _allRoles = value;
            }
        }

        private bool _allRolesPermission;
        [JsonProperty("allRolesPermission")]
        public bool AllRolesPermission
        {
            get
            {
                return _allRolesPermission;
            }

            set
            {
                _allRolesPermission = value;
            }
        }


        /// <summary>
        /// AllAccounts gates four getters: EmailIdsStringDB, WebcastIdsStringDB, SMSIdsStringDB and
        /// SSRSIdsStringDB.
        /// </summary>
        private bool _allAccounts;
        [JsonProperty("allAccounts")]
        public bool AllAccounts
        {
            get
            {
                return _allAccounts;
            }

            set
            {
                _allAccounts = value;
            }
        }

        private bool _allAccountsPermission;
        [JsonProperty("allAccountsPermission")]
        public bool AllAccountsPermission
        {
            get
            {
                return _allAccountsPermission;
            }

            set
            {
                _allAccountsPermission = value;
            }
        }

        private bool _allApplicationsPermission;
        [JsonProperty("allApplicationsPermission")]
        public bool AllApplicationsPermission
        {
            get
            {
                return _allApplicationsPermission;
            }

            set
            {
                _allApplicationsPermission = value;
            }
        }

        private bool _allSubscribersPermission;
        [JsonProperty("allSubscribersPermission")]
        public bool AllSubscribersPermission
        {
            get
            {
                return _allSubscribersPermission;
            }

            set
            {
                _allSubscribersPermission = value;
            }
        }

        private bool _allConnectionsPermission;
        [JsonProperty("allConnectionsPermission")]
        public bool AllConnectionsPermission
        {
            get
            {
                return _allConnectionsPermission;
            }

            set
            {
                _allConnectionsPermission = value;
            }
        }


        /// <summary>
        /// When true, AppIdsStringDB skips the tree walk and returns its cached string.
        /// </summary>
        private bool _allApplications;
        [JsonProperty("allApplications")]
        public bool AllApplications
        {
            get
            {
                return _allApplications;
            }

            set
            {
                _allApplications = value;
            }
        }

        /// <summary>
        /// When true, SubIdsStringDB skips the tree walk and returns its cached string.
        /// </summary>
        private bool _allSubscribers;
        [JsonProperty("allSubscribers")]
        public bool AllSubscribers
        {
            get
            {
                return _allSubscribers;
            }

            set
            {
                _allSubscribers = value;
            }
        }

        /// <summary>
        /// When true, connectionIdsStringDB skips the scan and returns its cached string.
        /// </summary>
        private bool _allConnections;
        [JsonProperty("allConnections")]
        public bool AllConnections
        {
            get
            {
                return _allConnections;
            }

            set
            {
                _allConnections = value;
            }
        }

        /// <summary>
        /// Resource trees whose nodes' IsSelected flags decide which ids the *IdsStringDB getters
        /// emit. The constructor creates each one empty. Setting one to null makes its getter throw
        /// when the matching All flag is false, because the getter reads Count.
        /// </summary>
        private List<EmailTransport> _emailTree;
        private List<KSWebcastDetails> _webcastTree;
        private List<SMSProvider> _smsTree;
        private List<KSReportServerDetails> _ssrsTree;

        /// <summary>
        /// The role, application and subscriber trees are walked recursively; the email, webcast,
        /// SMS, SSRS and connection lists are read one level deep only.
        /// </summary>
        private List<KSRole> _roleTree;
        private List<KSEntity> _appTree;
        private List<SubscriberBase> _subsTree;
        private List<ClientConnection> _connectionTree;

        [JsonProperty("emailTree")]
        public List<EmailTransport> EmailTree
        {
            get
            {
                return _emailTree;
            }

            set
            {
                _emailTree = value;
            }
        }

        [JsonProperty("webcastTree")]
        public List<KSWebcastDetails> WebcastTree
        {
            get
            {
                return _webcastTree;
            }

            set
            {
                _webcastTree = value;
            }
        }

        [JsonProperty("smsTree")]
        public List<SMSProvider> SMSTree
        {
            get
            {
                return _smsTree;
            }

            set
            {
                _smsTree = value;
            }
        }

        [JsonProperty("ssrsTree")]
        public List<KSReportServerDetails> SSRSTree
        {
            get
            {
                return _ssrsTree;
            }

            set
            {
                _ssrsTree = value;
            }
        }


        [JsonProperty("roleTree")]
        public List<KSRole> RoleTree
        {
            get
            {
                return _roleTree;
            }

            set
            {
                _roleTree = value;
            }
        }

        [JsonProperty("appTree")]
        public List<KSEntity> AppTree
        {
            get
            {
                return _appTree;
            }

            set
            {
                _appTree = value;
            }
        }

        /// <summary>
        /// Cache for RoleIdsStringDB. It is overwritten only when the tree is walked, so an empty
        /// tree or AllRoles set to true returns the last computed string.
        /// </summary>
        private string _roleIdsStringDB = string.Empty;
        /// <summary>
        /// Walks each root in order with the application-tree rule. Example: root id 1 unselected,
        /// with child id 2 selected (which has a selected child id 3) and child id 4 unselected
        /// with no children, yields "2,". Id 3 is skipped because its selected parent already
        /// covers it. A non-empty result always ends with a comma.
        /// </summary>
        public String RoleIdsStringDB
        {
            get
            {
                if (!_allRoles && _roleTree.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (KSEntity root in _roleTree)
                    {
                        GetSelectedAppsTreeIdsUsingRecursion(root, sb);
                    }
                    _roleIdsStringDB = sb.ToString();

                }

                return _roleIdsStringDB;
            }
        }

        /// <summary>
        /// Cache for AppIdsStringDB; like the role cache, it is kept when the walk is skipped.
        /// </summary>
        private string _appIdsStringDB = string.Empty;
        public String AppIdsStringDB
        {
            get
            {
                // Uses the same recursion as the role tree, so a selected node stands for its
                // whole subtree.
                if (!_allApplications && _appTree.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (KSEntity root in _appTree)
                    {
                        GetSelectedAppsTreeIdsUsingRecursion(root, sb);
                    }
                    _appIdsStringDB = sb.ToString();

                }

                return _appIdsStringDB;
            }
        }

        /// <summary>
        /// Pre-order walk: a selected node appends "id," and stops descending, and an unselected
        /// node recurses into its Items. Only the topmost selected node of each branch is emitted.
        /// </summary>
        private void GetSelectedAppsTreeIdsUsingRecursion(KSEntity parent, StringBuilder sb)
        {
            if (parent.IsSelected)
            {
                sb.Append(parent.Id.ToString() + ",");
            }

            if (!parent.IsSelected && parent.Items.Count > 0)
            {
                foreach (KSEntity item in parent.Items)
                {
                    GetSelectedAppsTreeIdsUsingRecursion(item, sb);
                }
            }
        }

        [JsonProperty("subscriberTree")]
        public List<SubscriberBase> SubscriberTree
        {
            get
            {
                return _subsTree;
            }

            set
            {
                _subsTree = value;
            }
        }

        [JsonProperty("connectionTree")]
        public List<ClientConnection> ConnectionTree
        {
            get
            {
                return _connectionTree;
            }

            set
            {
                _connectionTree = value;
            }
        }

        /// <summary>
        /// Cache for SubIdsStringDB, overwritten only when the subscriber tree is walked.
        /// </summary>
        private string _subIdsStringDB = string.Empty;
        public String SubIdsStringDB
        {
            get
            {
                // Walks subscribers with their own rule (see below), not the application-tree
                // rule.
                if (!_allSubscribers && _subsTree.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (SubscriberBase item in _subsTree)
                    {
                        GetSelectedSubsTreeIdsUsingRecursion(item, sb);

                    }
                    _subIdsStringDB = sb.ToString();

                }

                return _subIdsStringDB;
            }
        }

        /// <summary>
        /// Unlike the application walk, root items are never emitted even when selected, and the
        /// walk always descends into Children regardless of selection. Example: a selected root
        /// with selected child id 5, whose selected child is id 7, yields "5,7,".
        /// </summary>
        private void GetSelectedSubsTreeIdsUsingRecursion(SubscriberBase subscriber, StringBuilder sb)
        {
            if (subscriber.IsSelected && !subscriber.IsRootItem)
            {
                sb.Append(subscriber.Id.ToString() + ",");
            }

            if (subscriber.Children.Count > 0)
            {
                foreach (SubscriberBase item in subscriber.Children)
                {
                    GetSelectedSubsTreeIdsUsingRecursion(item, sb);
                }
            }
        }

        /// <summary>
        /// Cache for EmailIdsStringDB, kept when AllAccounts is true or the list is empty.
        /// </summary>
        private string _emailIdsStringDB = string.Empty;
        public string EmailIdsStringDB
        {
            get
            {
                // Reads only the top-level list with no recursion; selected ids appear in list
                // order, for example ids 3 and 8 selected give "3,8,".
                if (!_allAccounts && _emailTree.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (KSEntity root in _emailTree)
                    {
                        if (root.IsSelected)
                        {
                            sb.Append(root.Id.ToString() + ",");
                        }
                    }
                    _emailIdsStringDB = sb.ToString();
                }

                return _emailIdsStringDB;
            }
        }

        private string _webcastIdsStringDB = string.Empty;
        public string WebcastIdsStringDB
        {
            get
            {
                // Same AllAccounts gate and flat scan as the email list, applied to webcast
                // entries.
                if (!_allAccounts && _webcastTree.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (KSEntity root in _webcastTree)
                    {
                        if (root.IsSelected)
                        {
                            sb.Append(root.Id.ToString() + ",");
                        }
                    }
                    _webcastIdsStringDB = sb.ToString();
                }

                return _webcastIdsStringDB;
            }
        }

        private string _smsIdsStringDB = string.Empty;
        public string SMSIdsStringDB
        {
            get
            {
                // Same AllAccounts gate and flat scan; SMS providers expose their id as ID, not
                // Id.
                if (!_allAccounts && _smsTree.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (SMSProvider root in _smsTree)
                    {
                        if (root.IsSelected)
                        {
                            sb.Append(root.ID.ToString() + ",");
                        }
                    }
                    _smsIdsStringDB = sb.ToString();
                }

                return _smsIdsStringDB;
            }
        }

        private String _ssrsIdsStringDB = string.Empty;
        public String SSRSIdsStringDB
        {
            get
            {
                // Same AllAccounts gate and flat scan, applied to report server entries.
                if (!_allAccounts && _ssrsTree.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (KSEntity root in _ssrsTree)
                    {
                        if (root.IsSelected)
                        {
                            sb.Append(root.Id.ToString() + ",");
                        }
                    }
                    _ssrsIdsStringDB = sb.ToString();
                }

                return _ssrsIdsStringDB;
            }
        }

        private String _connectionIdsStringDB = string.Empty;
        public String connectionIdsStringDB
        {
            get
            {
                // Gated by AllConnections, not AllAccounts; otherwise the same flat scan of
                // selected ids.
                if (!_allConnections && _connectionTree.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (ClientConnection root in _connectionTree)
                    {
                        if (root.IsSelected)
                        {
                            sb.Append(root.Id.ToString() + ",");
                        }
                    }
                    _connectionIdsStringDB = sb.ToString();
                }

                return _connectionIdsStringDB;
            }
        }

        /// <summary>
        /// Creates a default role and all eight resource lists empty so the *IdsStringDB getters
        /// can read Count without a null check. Entitlements starts as an empty list, and licenses
        /// stays null until LicenseByUser is set.
        /// </summary>
        public KSUser()
        {
            _role = new KSRole();
            _emailTree = new List<EmailTransport>();
            _webcastTree = new List<KSWebcastDetails>();
            _smsTree = new List<SMSProvider>();
            _ssrsTree = new List<KSReportServerDetails>();
            _roleTree = new List<KSRole>();
            _appTree = new List<KSEntity>();
            _subsTree = new List<SubscriberBase>();
            _connectionTree = new List<ClientConnection>();
        }

        /// <summary>
        /// Backing list for LicenseByUser; its setter assigns it and derives MasterLicense from it.
        /// </summary>
        List<KSLicense> licenses;
        bool _active;

        [JsonProperty("active")]
        public bool Active
        {
            get { return _active; }
            set { _active = value; }
        }

    }
}
