/*
 * Holds one event's configuration: triggers, a schedule, a mixed list of deliverables, subscriber
 * lists, dependencies and lookup settings, most of them mapped to JSON names through Newtonsoft
 * attributes. Typed accessors pull the first deliverable of one exact runtime type out of the
 * shared Deliverables list. The dynamic-address accessors pull the first SpecificDeliver or
 * advanced subscriber of one kind and return its database field text. Two DB-string properties
 * flatten the report deliverables into parallel comma-separated lists of ids and output formats.
 * SpecificDeliver and Dependency are small JSON-mapped records held in EventDefinition's lists,
 * and each Dependency builds its own empty EventDefinition when constructed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace MitaVel
{
    public class EventDefinition : KSEntity
    {

        #region Private Members

        private string scheduleDesc;
        private bool _hasEmail;
        private bool _hasFiles;

        private bool _reuse;

        private List<Trigger> _triggers;
        private List<IDeliverable> _deliverables;
        private Schedule _schedule;
        private List<KSEntity> _subscribers;
        private List<Dependency> _dependencies;

        /// <summary>
        /// Starts at -1 rather than 0, so an event whose priority was never assigned reads back as
        /// -1.
        /// </summary>
        private int _priority = -1;
        private string _notes = string.Empty;
        private bool _copyFiles;
        private bool _copyReports;
        private KS_Application _application;
        private List<SubscriberComputer> _computerSubs;
        private List<SubscriberUser> _userSubs;
        private List<SubscriberUser> _advancedSubsDbLookups;
        private List<SpecificDeliver> _specificDelivers;
        private bool _useQueryScript;
        private string _lookup = string.Empty;
        private string _uniqueColumn = string.Empty;
        /// <summary>
        /// Starts at -1 rather than 0 until UniqueType is assigned.
        /// </summary>
        private int _uniqueType = -1;
        private bool _saveWithoutRepeatValidation;
        /// <summary>
        /// Holds the last string built by ReportIdsDB; the getter only overwrites it when
        /// Deliverables has items, so an empty list returns whatever was built before, or the
        /// initial empty string.
        /// </summary>
        private string _reportIdsDB = string.Empty;
        /// <summary>
        /// Same role as _reportIdsDB, filled by ReportOutputFormatsDB under the same rule.
        /// </summary>
        private string _reportOutputFormatsDB = string.Empty;
        #endregion

        /// <summary>
        /// Every list, the schedule and the application start as empty instances, so callers can
        /// enumerate or Count them without null checks unless a setter later assigns null.
        /// </summary>
        public EventDefinition()
        {
            _application = new KS_Application();
            _triggers = new List<Trigger>();
            _deliverables = new List<IDeliverable>();
            _schedule = new Schedule();
            _subscribers = new List<KSEntity>();
            _dependencies = new List<Dependency>();
            _computerSubs = new List<SubscriberComputer>();
            _userSubs = new List<SubscriberUser>();
            _advancedSubsDbLookups = new List<SubscriberUser>();
            // Assigned through the property rather than the field; the effect is the same, since
            // the setter only stores the value.
            SpecificDelivers = new List<SpecificDeliver>();
        }
		public DateTime? LastChecked { get; set; }
        public KS_Application Application
        {
            get { return _application; }
            set { _application = value; }
        }
        [JsonProperty("active")]
        public bool Active { get; set; }
		/// <summary>
		/// String form of Active, "1" or "0". The setter clears Active first, so null and any value
		/// other than exactly "1" (for example "0", "true" or " 1") leave it false.
		/// </summary>
		public string ActiveDB
		{
			get { return Active ? "1" : "0"; }
			set
			{
				Active = false;
				if (value == null) return;
				Active = (value.Equals("1"));
			}
		}

        public Schedule EventSchedule
        {
            get { return _schedule; }
            set { _schedule = value; }
        }

        public string ScheduleDesc
        {
            get { return scheduleDesc; }
            set { scheduleDesc = value; }
        }

        public int Priority
        {
            get { return _priority; }
            set { _priority = value; }
        }

        public int ApplicationID { get; set; }
        public int ConnectionID { get; set; }

        /// <summary>
        /// Serialized under the name repeatNotifications rather than the property name.
        /// </summary>
        [JsonProperty("repeatNotifications")]
        public bool Repeat { get; set; }
        
        [JsonProperty("saveWithoutRepeatValidation")]
        public bool SaveWithoutRepeatValidation
        {
            get { return _saveWithoutRepeatValidation; }
            set { _saveWithoutRepeatValidation = value; }
        }

        public int ScheduleType { get; set; }

        [JsonProperty("notes")]
        public string Notes
        {
            get { return _notes; }
            set { _notes = value; }
        }

        [JsonProperty("triggers")]
        public List<Trigger> Triggers
        {
            get { return _triggers; }
            set { _triggers = value; }
        }

        [JsonProperty("deliverables")]
        public List<IDeliverable> Deliverables
        {
            get { return _deliverables; }
            set { _deliverables = value; }
        }



        /// <summary>
        /// Matches on GetType() equality, so a subclass of EmailDeliverable is not returned. Yields
        /// null when Deliverables is null, empty or has no exact match; with several matches, only
        /// the first in list order is returned.
        /// </summary>
        public EmailDeliverable EmailDeliverable
        {
            get
            {
                if (Deliverables != null && Deliverables.Count > 0)
                {
                    return (EmailDeliverable)Deliverables.Where(deliv => deliv.GetType() == typeof(EmailDeliverable)).FirstOrDefault();
                }
                return null;
            }
        }

        /// <summary>
        /// Same exact-type, first-match, null-on-absence lookup as EmailDeliverable, for
        /// SMSDeliverable.
        /// </summary>
        public SMSDeliverable SMSDeliverable
        {
            get
            {
                if (Deliverables != null && Deliverables.Count > 0)
                {
                    return (SMSDeliverable)Deliverables.Where(deliv => deliv.GetType() == typeof(SMSDeliverable)).FirstOrDefault();
                }
                return null;
            }
        }

        /// <summary>
        /// Filters on the DeliverableType value rather than the runtime type, and Cast throws
        /// InvalidCastException if an item reports Report but is not a ReportDeliverable. Returns
        /// null instead of an empty sequence when there are no report deliverables, so callers must
        /// null-check before enumerating.
        /// </summary>
        public IEnumerable<ReportDeliverable> ReportDeliverables
        {
            get
            {
                if (Deliverables != null && Deliverables.Count > 0)
                {
                    var reportDelivs = Deliverables.Where(deliv => deliv.DeliverableType == DeliverableTypes.Report).Cast<ReportDeliverable>().ToList();
                    if (reportDelivs != null)
                    {
                        if (reportDelivs.Count() != 0)
                        {
                            return reportDelivs;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Same pattern as ReportDeliverables for WebAPI-typed deliverables: null when none, and a
        /// cast exception if a WebAPI-typed item is not a WebAPIDeliverable.
        /// </summary>
        public IEnumerable<WebAPIDeliverable> WebAPIDeliverables
        {
            get
            {
                if (Deliverables != null && Deliverables.Count > 0)
                {
                    var webApiDelivs = Deliverables.Where(deliv => deliv.DeliverableType == DeliverableTypes.WebAPI).Cast<WebAPIDeliverable>().ToList();
                    if (webApiDelivs != null)
                    {
                        if (webApiDelivs.Count() != 0)
                        {
                            return webApiDelivs;
                        }
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Performs the same lookup as SubmitSQLDeliverable; both return the first exact-type
        /// SubmitSqlDeliverable, or null.
        /// </summary>
        public SubmitSqlDeliverable SQLDeliverable
        {
            get
            {
                if (Deliverables != null && Deliverables.Count > 0)
                {
                    return (SubmitSqlDeliverable)Deliverables.Where(deliv => deliv.GetType() == typeof(SubmitSqlDeliverable)).FirstOrDefault();
                }
                return null;
            }
        }

        public RunProgramDeliverable RunProgramDeliverable
        {
            get
            {
                if (Deliverables != null && Deliverables.Count > 0)
                {
                    return (RunProgramDeliverable)Deliverables.Where(deliv => deliv.GetType() == typeof(RunProgramDeliverable)).FirstOrDefault();
                }
                return null;
            }
        }

        /// <summary>
        /// Exact-type first match for CreateFileDeliverable; null when absent or when Deliverables
        /// is null or empty.
        /// </summary>
        public CreateFileDeliverable CreateFileDeliv
        {
            get
            {
                if (Deliverables != null && Deliverables.Count > 0)
                {
                    return (CreateFileDeliverable)Deliverables.Where(deliv => deliv.GetType() == typeof(CreateFileDeliverable)).FirstOrDefault();
                }
                return null;
            }
        }
        public RunBasicScriptDeliverable RunBasicScriptDeliverable
        {
            get
            {
                if (Deliverables != null && Deliverables.Count > 0)
                {
                    return (RunBasicScriptDeliverable)Deliverables.Where(deliv => deliv.GetType() == typeof(RunBasicScriptDeliverable)).FirstOrDefault();
                }
                return null;
            }
        }

        public WebcastDeliverable WebcastDeliverable
        {
            get
            {
                if (Deliverables != null && Deliverables.Count > 0)
                {
                    return (WebcastDeliverable)Deliverables.Where(deliv => deliv.GetType() == typeof(WebcastDeliverable)).FirstOrDefault();
                }
                return null;
            }
        }

        /// <summary>
        /// Identical in result to SQLDeliverable.
        /// </summary>
        public SubmitSqlDeliverable SubmitSQLDeliverable
        {
            get
            {
                if (Deliverables != null && Deliverables.Count > 0)
                {
                    return (SubmitSqlDeliverable)Deliverables.Where(deliv => deliv.GetType() == typeof(SubmitSqlDeliverable)).FirstOrDefault();
                }
                return null;
            }
        }

        public SynWorkFlowDeliverable SynergyWorkFlowDeliverable
        {
            get
            {
                if (Deliverables != null && Deliverables.Count > 0)
                {
                    return (SynWorkFlowDeliverable)Deliverables
                        .Where(deliv => deliv.GetType() == typeof(SynWorkFlowDeliverable))
                        .FirstOrDefault();
                }
                return null;
            }
        }

        /// <summary>
        /// The guard is written inverted, but the behaviour matches the other accessors: null for a
        /// null or empty list or no exact-type match, otherwise the first match.
        /// </summary>
        public SynDocumentDeliverable SynergyDocumentDeliverable
        {
            get
            {
                if (Deliverables == null || Deliverables.Count <= 0)
                {
                    return null;
                }
                return (SynDocumentDeliverable)Deliverables.FirstOrDefault(d => d.GetType() == typeof(SynDocumentDeliverable));
            }
        }

        /// <summary>
        /// Text of the database field on the first SpecificDeliver whose type is EMAIL. Because
        /// Email is an alias with the same value, entries created under either name match. Returns
        /// an empty string, not null, when there is no list, no items or no match.
        /// </summary>
        public string DynamicEmailAddress
        {
            get
            {
                if (SpecificDelivers != null && SpecificDelivers.Count > 0)
                {
                    SpecificDeliver spec = SpecificDelivers.Where(target => target.DeliverType == SpecificDeliver.SpecificDeliverTypes.EMAIL).FirstOrDefault();
                    if (spec != null)
                    {
                        return spec.DatabaseField.Text;
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Same lookup as DynamicEmailAddress, keyed on EMAILCC (alias CC).
        /// </summary>
        public string DynamicEmailCCAddress
        {
            get
            {
                if (SpecificDelivers != null && SpecificDelivers.Count > 0)
                {
                    SpecificDeliver spec = SpecificDelivers.Where(target => target.DeliverType == SpecificDeliver.SpecificDeliverTypes.EMAILCC).FirstOrDefault();
                    if (spec != null)
                    {
                        return spec.DatabaseField.Text;
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Same lookup as DynamicEmailAddress, keyed on EMAILBCC (alias BCC).
        /// </summary>
        public string DynamicEmailBCCAddress
        {
            get
            {
                if (SpecificDelivers != null && SpecificDelivers.Count > 0)
                {
                    SpecificDeliver spec = SpecificDelivers.Where(target => target.DeliverType == SpecificDeliver.SpecificDeliverTypes.EMAILBCC).FirstOrDefault();
                    if (spec != null)
                    {
                        return spec.DatabaseField.Text;
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Same lookup as DynamicEmailAddress, keyed on WEBCAST (alias Webcast).
        /// </summary>
        public string DynamicWebcastName
        {
            get
            {
                if (SpecificDelivers != null && SpecificDelivers.Count > 0)
                {
                    SpecificDeliver spec = SpecificDelivers.Where(target => target.DeliverType == SpecificDeliver.SpecificDeliverTypes.WEBCAST).FirstOrDefault();
                    if (spec != null)
                    {
                        return spec.DatabaseField.Text;
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads AdvancedSubsDbLookups rather than SpecificDelivers and returns the database field
        /// text of the first subscriber typed USER, or an empty string when none exists.
        /// </summary>
        public string InternalTargetUser
        {
            get
            {
                if (AdvancedSubsDbLookups != null && AdvancedSubsDbLookups.Count > 0)
                {
                    SubscriberUser spec = AdvancedSubsDbLookups.Where(target => target.SubscriberType == SubscriberTypes.USER).FirstOrDefault();
                    if (spec != null)
                    {
                        return spec.DatabaseField.Text;
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Same as InternalTargetUser but picks the first subscriber typed USERGROUP.
        /// </summary>
        public string InternalTargetGroup
        {
            get
            {
                if (AdvancedSubsDbLookups != null && AdvancedSubsDbLookups.Count > 0)
                {
                    SubscriberUser spec = AdvancedSubsDbLookups.Where(target => target.SubscriberType == SubscriberTypes.USERGROUP).FirstOrDefault();
                    if (spec != null)
                    {
                        return spec.DatabaseField.Text;
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Same lookup as DynamicEmailAddress, keyed on SMS, which has no alias.
        /// </summary>
        public string DynamicSMSNumber
        {
            get
            {
                if (SpecificDelivers != null && SpecificDelivers.Count > 0)
                {
                    SpecificDeliver spec = SpecificDelivers.Where(target => target.DeliverType == SpecificDeliver.SpecificDeliverTypes.SMS).FirstOrDefault();
                    if (spec != null)
                    {
                        return spec.DatabaseField.Text;
                    }
                }
                return string.Empty;
            }
        }

        [JsonProperty("triggerOrBehavior")]
        public bool TriggerOrBehavior { get; set; }

        [JsonProperty("hasEmail")]
        public bool HasEmail
        {
            get
            {
                return _hasEmail;
            }
            set { _hasEmail = value; }
        }

        [JsonProperty("hasFiles")]
        public bool HasFiles
        {
            get { return _hasFiles; }
            set { _hasFiles = value; }
        }

        [JsonProperty("copyFiles")]
        public bool CopyFiles
        {
            get { return _copyFiles; }
            set { _copyFiles = value; }
        }

        [JsonProperty("copyReports")]
        public bool CopyReports
        {
            get { return _copyReports; }
            set { _copyReports = value; }
        }

        [JsonProperty("dependencies")]
        public List<Dependency> Dependencies
        {
            get { return _dependencies; }
            set { _dependencies = value; }
        }

        [JsonProperty("computerSubs")]
        public List<SubscriberComputer> ComputerSubs
        {
            get { return _computerSubs; }
            set { _computerSubs = value; }
        }

        [JsonProperty("userSubs")]
        public List<SubscriberUser> UserSubs
        {
            get { return _userSubs; }
            set { _userSubs = value; }
        }

        [JsonProperty("advancedSubsDbLookups")]
        public List<SubscriberUser> AdvancedSubsDbLookups
        {
            get { return _advancedSubsDbLookups; }
            set { _advancedSubsDbLookups = value; }
        }

        [JsonProperty("specificDelivers")]
        public List<SpecificDeliver> SpecificDelivers
        {
            get { return _specificDelivers; }
            set { _specificDelivers = value; }
        }

        [JsonProperty("useQueryScript")]
        public bool UseQueryScript
        {
            get { return _useQueryScript; }
            set { _useQueryScript = value; }
        }

        [JsonProperty("uniqueColumn")]
        public string UniqueColumn
        {
            get { return _uniqueColumn; }
            set { _uniqueColumn = value; }
        }
        [JsonProperty("uniqueType")]
        public int UniqueType
        {
            get { return _uniqueType; }
            set { _uniqueType = value; }
        }

        /// <summary>
        /// Walks Deliverables in list order and joins the Report.Id of each Report-typed item with
        /// commas; the counter i puts a comma before every id but the first. Example: [Report 5,
        /// Email, Report 9] gives "5,9". A non-empty list with no reports stores and returns "". A
        /// null Deliverables throws on Count, and the catch rethrows it.
        /// </summary>
        public string ReportIdsDB
        {
            get
            {
                try
                {
                    if (Deliverables.Count > 0)
                    {
                        int i = 0;
                        var sb = new StringBuilder();
                        foreach (IDeliverable deliver in Deliverables)
                        {
                            if (deliver.DeliverableType == DeliverableTypes.Report)
                            {
                                ReportDeliverable reportDeliv = (ReportDeliverable)deliver;
                                if (i == 0)
                                {
                                    sb.Append(reportDeliv.Report.Id.ToString());
                                }
                                else
                                {
                                    sb.Append(",");
                                    sb.Append(reportDeliv.Report.Id.ToString());
                                }
                                i++;
                            }
                        }
                        _reportIdsDB = sb.ToString();
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                return _reportIdsDB;
            }
        }

        /// <summary>
        /// Builds the output-format list the same way as ReportIdsDB, writing each enum value as
        /// its integer. The ith entry here and the ith entry of ReportIdsDB describe the same
        /// report. Example: two reports with formats whose values are 1 and 3 give "1,3".
        /// </summary>
        public string ReportOutputFormatsDB
        {
            get
            {
                try
                {
                    if (Deliverables.Count > 0)
                    {
                        int i = 0;
                        var sb = new StringBuilder();
                        foreach (IDeliverable deliver in Deliverables)
                        {
                            if (deliver.DeliverableType == DeliverableTypes.Report)
                            {
                                ReportDeliverable reportDeliv = (ReportDeliverable)deliver;
                                if (i == 0)
                                {
                                    sb.Append(((int)reportDeliv.Report.OutputFormat).ToString());
                                }
                                else
                                {
                                    sb.Append(",");
                                    sb.Append(((int)reportDeliv.Report.OutputFormat).ToString());
                                }
                                i++;
                            }
                        }
                        _reportOutputFormatsDB = sb.ToString();
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                return _reportOutputFormatsDB;
            }
        }

        [JsonProperty("lookup")]
        public string Lookup
        {
            get { return _lookup; }
            set { _lookup = value; }
        }

        /// <summary>
        /// Serialized under keepLastCheckedRecord, which differs from the property name.
        /// </summary>
        [JsonProperty("keepLastCheckedRecord")]
        public bool ReUse
        { 
            get { return _reuse; }
            set { _reuse = value; }
        }
        
        [JsonProperty("getAllResults")]
        public bool GetAllResults { get; set; }

        [JsonProperty("includeCCAdvancedSubscriber")] 
        public bool IncludeCCAdvancedSubscriber { get; set; }

        [JsonProperty("includeBCCAdvancedSubscriber")]
        public bool IncludeBCCAndvancedSubscriber { get; set; }
    }

    public class SpecificDeliver
    {
        /// <summary>
        /// The second group of names are aliases that share the numeric values of the first, so
        /// EMAIL == Email and either compares equal in the lookups. Converting such a value to a
        /// string yields one of its names, and which one is not guaranteed.
        /// </summary>
        public enum SpecificDeliverTypes
        {
            EMAIL = 1,
            EMAILCC = 2,
            EMAILBCC = 3,
            FAX = 4,
            WEBCAST = 5,
            SMS = 6,
            Email = EMAIL,
            CC = EMAILCC,
            BCC = EMAILBCC,
            Fax = FAX,
            Webcast = WEBCAST
        }

        /// <summary>
        /// Defaults to -1 until an id is assigned.
        /// </summary>
        private int _id = -1;
        /// <summary>
        /// Starts as an empty KSEntity, so EventDefinition's accessors can read DatabaseField.Text
        /// on a fresh instance without a null check unless the setter assigns null.
        /// </summary>
        private KSEntity _databaseField = new KSEntity();
        private string _contains = string.Empty;
        SpecificDeliverTypes _deliverType;

        [JsonProperty("id")]
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        [JsonProperty("databaseField")]
        public KSEntity DatabaseField
        {
            get { return _databaseField; }
            set { _databaseField = value; }
        }

        [JsonProperty("contains")]
        public string Contains
        {
            get { return _contains; }
            set { _contains = value; }
        }

        [JsonProperty("deliverType")]
        public SpecificDeliverTypes DeliverType
        {
            get { return _deliverType; }
            set { _deliverType = value; }
        }
    }

    /// <summary>
    /// Ties section and id fields and a key string to an EventDefinition; instances are held in
    /// EventDefinition.Dependencies.
    /// </summary>
    public class Dependency : KSEntity
    {
        private int _section;
        private int _section_id;
        private int _sqlalert_id;
        private int _epak_id;
        private string _ukey;
        private EventDefinition _eventDefinition;
        /// <summary>
        /// Creates a fresh EventDefinition. That constructor only allocates empty lists and creates
        /// no Dependency, so building either object does not recurse.
        /// </summary>
        public Dependency()
        {
            _eventDefinition = new EventDefinition();
        }

        [JsonProperty("section")]
        public int Section
        {
            get { return _section; }
            set { _section = value; }
        }

        [JsonProperty("sectionId")]
        public int Section_id
        {
            get { return _section_id; }
            set { _section_id = value; }
        }

        [JsonProperty("sqlalertId")]
        public int Sqlalert_id
        {
            get { return _sqlalert_id; }
            set { _sqlalert_id = value; }
        }

        [JsonProperty("epakId")]
        public int Epak_id
        {
            get { return _epak_id; }
            set { _epak_id = value; }
        }

        [JsonProperty("ukey")]
        public string Ukey
        {
            get { return _ukey; }
            set { _ukey = value; }
        }

        [JsonProperty("eventDefinition")]
        public EventDefinition EventDefinition
        {
            get { return _eventDefinition; }
            set { _eventDefinition = value; }
        }
    }
}
