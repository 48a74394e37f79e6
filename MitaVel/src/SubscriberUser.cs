/*
 * Describes one subscriber on top of SubscriberBase: identity, contact details and delivery
 * settings for the copy, email, SMS, fax, IM, webcast, pager and printer channels. For webcast,
 * email, copy and SMS, a days string is tied to a primary and a secondary SubscriptionSchedule.
 * Setting the string passes it with that pair to the inherited parseSubscriptionSchedule. Reading
 * it rebuilds the string from the pair with constructSubscriptionScheduleString, so the schedules
 * decide what is read back. The constructor creates all eight schedules and the mapping before any
 * setter can use them, and most members carry explicit Newtonsoft JSON names.
 */
using GarbeTec;

namespace MitaVel
{
    public class SubscriberUser : SubscriberBase
    {
        /// <summary>
        /// Created in the constructor, so SubscriberMapping is non-null until a caller assigns null
        /// through the property.
        /// </summary>
        private SubscriberMapping _subscriberMapping;
        private bool _createdThroughMapping;
        private bool _copy;
        private bool _email;
        private bool _fax;
        private bool _im;
        private bool _webcast;
        /// <summary>
        /// SectionId reads -1 until assigned.
        /// </summary>
        private int _sectionId = -1;
        /// <summary>
        /// Each schedule field is shared by its Primary or Secondary property and by the matching
        /// days property; assigning a new object through the property changes which schedule later
        /// days reads and writes use.
        /// </summary>
        private SubscriptionSchedule _primaryCopy;
        private SubscriptionSchedule _secondaryCopy;
        private SubscriptionSchedule _primaryEmail;
        private SubscriptionSchedule _secondaryEmail;
        private SubscriptionSchedule _primaryWebcast;
        private SubscriptionSchedule _secondaryWebcast;
        /// <summary>
        /// Backing strings for the days properties, each overwritten with the rebuilt string on
        /// every get, so a value set earlier lasts only until the next read; _email_days and
        /// smsDays are public and show whatever the last get or set stored.
        /// </summary>
        private string _webcast_days = string.Empty;
        public string _email_days = string.Empty;
        private string _copy_days = string.Empty;
        public string smsDays = string.Empty;
        /// <summary>
        /// Starts as a new KSEntity, so DatabaseField is non-null unless replaced.
        /// </summary>
        private KSEntity _databaseField = new KSEntity();

        /// <summary>
        /// The schedules must exist before any days setter runs, because each setter hands its pair
        /// to parseSubscriptionSchedule; PrimarySMS and SecondarySMS are auto-properties, so they
        /// are filled here as well.
        /// </summary>
        public SubscriberUser()
        {
            _primaryCopy = new SubscriptionSchedule();
            _secondaryCopy = new SubscriptionSchedule();
            _primaryEmail = new SubscriptionSchedule();
            _secondaryEmail = new SubscriptionSchedule();
            _primaryWebcast = new SubscriptionSchedule();
            _secondaryWebcast = new SubscriptionSchedule();
            _subscriberMapping = new SubscriberMapping();
            PrimarySMS = new SubscriptionSchedule();
            SecondarySMS = new SubscriptionSchedule();
        }

        public int TargetSection { get; set; }

        public int TargetId { get; set; }
        public int EPAK_ID { get; set; }

        [Newtonsoft.Json.JsonProperty(propertyName: "lookup")]
        public string LookUp { get; set; }
        [Newtonsoft.Json.JsonProperty(propertyName: "group")]
        public string Group { get; set; }

        /// <summary>
        /// JSON names differ from the property names here: Last is lastName, First is firstName and
        /// Name is fullName, so renaming a property does not change the wire key.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(propertyName: "lastName")]
        public string Last { get; set; }

        [Newtonsoft.Json.JsonProperty(propertyName: "firstName")]
        public string First { get; set; }

        [Newtonsoft.Json.JsonProperty(propertyName: "fullName")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty(propertyName: "title")]
        public string Title { get; set; }

        [Newtonsoft.Json.JsonProperty(propertyName: "companyName")]
        public string Company { get; set; }

        [Newtonsoft.Json.JsonProperty(propertyName: "phoneNumber")]
        public string Phone { get; set; }

        [Newtonsoft.Json.JsonProperty(propertyName: "webcasterName1")]
        public string Webcast_Name1 { get; set; }

        [Newtonsoft.Json.JsonProperty(propertyName: "webcasterName2")]
        public string Webcast_Name2 { get; set; }

        /// <summary>
        /// Trace: setting "x" stores it in _webcast_days and calls parseSubscriptionSchedule("x",
        /// _primaryWebcast, _secondaryWebcast); the next get discards the stored value and returns
        /// constructSubscriptionScheduleString over the same two schedules. It has no JsonProperty,
        /// so it serializes under its own name.
        /// </summary>
        public string Webcast_Days
        {
            get
            {
                _webcast_days = constructSubscriptionScheduleString(_primaryWebcast, _secondaryWebcast);
                return _webcast_days;
            }

            set { _webcast_days = value; parseSubscriptionSchedule(_webcast_days, _primaryWebcast, _secondaryWebcast); }
        }

        [Newtonsoft.Json.JsonProperty(propertyName: "webcasterId1")]
        public int Webcaster_Id1 { get; set; }

        [Newtonsoft.Json.JsonProperty(propertyName: "webcasterId2")]
        public int Webcaster_Id2 { get; set; }

        /// <summary>
        /// These per-channel default and emergency integers have no JSON names, and none is tied to
        /// a schedule or to the channel's on/off flag.
        /// </summary>
        public int Page_Default { get; set; }

        public int Page_Emergency { get; set; }

        public int Email_Default { get; set; }

        public int Email_Emergency { get; set; }

        public int Webcast_Default { get; set; }

        public int Webcast_Emergency { get; set; }

        public int Fax_Default { get; set; }

        public int Fax_Emergency { get; set; }

        public int Printer_Default { get; set; }

        public int Printer_Emergency { get; set; }

        public int Copy_Default { get; set; }

        public int Copy_Emergency { get; set; }

        [Newtonsoft.Json.JsonProperty(propertyName: "ipAddress")]
        public string IPAddress { get; set; }

        [Newtonsoft.Json.JsonProperty(propertyName: "computerName")]
        public string ComputerName { get; set; }

        [Newtonsoft.Json.JsonProperty(propertyName: "emailAddress1")]
        public string Email_Address1 { get; set; }

        [Newtonsoft.Json.JsonProperty(propertyName: "emailAddress2")]
        public string Email_Address2 { get; set; }

        /// <summary>
        /// Same pattern as Webcast_Days, over _primaryEmail and _secondaryEmail.
        /// </summary>
        public string Email_Days
        {
            get
            {
                _email_days = constructSubscriptionScheduleString(_primaryEmail, _secondaryEmail);
                return _email_days;
            }

            set { _email_days = value; parseSubscriptionSchedule(_email_days, _primaryEmail, _secondaryEmail); }
        }

        public int Pager_Id1 { get; set; }

        public int Pager_Id2 { get; set; }

        public string Pager_Pin1 { get; set; }

        public string Pager_Pin2 { get; set; }

        /// <summary>
        /// Pager_Days, Fax_Days, Printer_Days and IM_Days are plain strings with no schedule pair
        /// behind them, unlike Webcast_Days, Email_Days, Copy_Days and SMSDays.
        /// </summary>
        public string Pager_Days { get; set; }

        public string Fax1 { get; set; }

        public string Fax2 { get; set; }

        public string Fax_Days { get; set; }

        public string Printer { get; set; }

        public string Printer_Days { get; set; }


        [Newtonsoft.Json.JsonProperty(propertyName: "copy1")]
        public string Copy1 { get; set; }

        [Newtonsoft.Json.JsonProperty(propertyName: "copy2")]
        public string Copy2 { get; set; }

        /// <summary>
        /// Same pattern as Webcast_Days, over _primaryCopy and _secondaryCopy.
        /// </summary>
        public string Copy_Days
        {
            get
            {
                _copy_days = constructSubscriptionScheduleString(_primaryCopy, _secondaryCopy);
                return _copy_days;
            }

            set { _copy_days = value; parseSubscriptionSchedule(_copy_days, _primaryCopy, _secondaryCopy); }
        }

        [Newtonsoft.Json.JsonProperty(propertyName: "mappingId")]
        public int Mapping_Id { get; set; }

        /// <summary>
        /// Plain wrapper over _subscriberMapping; a null assigned here is returned as is.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(propertyName: "subscriberMapping")]
        public SubscriberMapping SubscriberMapping
        {
            get { return _subscriberMapping; }
            set { _subscriberMapping = value; }
        }

        [Newtonsoft.Json.JsonProperty(propertyName: "createdThroughMapping")]
        public bool CreatedThroughMapping
        {
            get { return _createdThroughMapping; }
            set { _createdThroughMapping = value; }
        }

        public string Pager_Id1_Alt { get; set; }

        public string Pager_Id2_Alt { get; set; }

        //Gets or sets the ID of the primary IM service.
        public int IM_Id1 { get; set; }
        //Gets or sets the ID of the secondary IM service.
        public int IM_Id2 { get; set; }
        //Gets or sets the IM (Instant Messenger) user name for IM instance 1.        
        public string IM_UserName1 { get; set; }
        //Gets or sets the IM (Instant Messenger) user name for IM instance 2.        
        public string IM_UserName2 { get; set; }
        //Gets or sets the days binary string for IMs.        
        public string IM_Days { get; set; }
        //Gets or sets the alternate primary service ID for IMs.
        public string IM_Id1_Alt { get; set; }
        //Gets or sets the alternate secondary service ID for IM.
        public string IM_Id2_Alt { get; set; }

        public string Copy1_Type { get; set; }

        public string Copy2_Type { get; set; }

        /// <summary>
        /// Section ID from the source system. Do not use this value as it is populated in the backend by selecting corresponding value from the section this subscriber belongs to.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(propertyName: "sectionId")]
        public int SectionId { get { return _sectionId; } set { _sectionId = value; } }
        /// <summary>
        /// The channel flags only store a value; turning one off leaves that channel's days string,
        /// schedules and addresses unchanged.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(propertyName: "copy")]
        public bool Copy { get { return _copy; } set { _copy = value; } }
        [Newtonsoft.Json.JsonProperty(propertyName: "email")]
        public bool Email { get { return _email; } set { _email = value; } }
        [Newtonsoft.Json.JsonProperty(propertyName: "sms")]
        public bool SMS { get; set; }
        [Newtonsoft.Json.JsonProperty(propertyName: "fax")]
        public bool Fax { get { return _fax; } set { _fax = value; } }
        [Newtonsoft.Json.JsonProperty(propertyName: "im")]
        public bool IM { get { return _im; } set { _im = value; } }
        [Newtonsoft.Json.JsonProperty(propertyName: "webcast")]
        public bool Webcast { get { return _webcast; } set { _webcast = value; } }
        /// <summary>
        /// Computed from the inherited SubscriberType, where any non-zero value gives true; with no
        /// setter, Newtonsoft writes it out but does not read it back.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(propertyName: "isGroup")]
        public bool IsGroup { get { return ((int)SubscriberType) == 0 ? false : true; } }
        [Newtonsoft.Json.JsonProperty(propertyName: "databaseField")]
        public KSEntity DatabaseField { get { return _databaseField; } set { _databaseField = value; } }
        /// <summary>
        /// Replacing a schedule here also redirects Copy_Days, since that property reads and parses
        /// through these same fields.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(propertyName: "primaryCopy")]
        public SubscriptionSchedule PrimaryCopy { get { return _primaryCopy; } set { _primaryCopy = value; } }
        [Newtonsoft.Json.JsonProperty(propertyName: "secondaryCopy")]
        public SubscriptionSchedule SecondaryCopy { get { return _secondaryCopy; } set { _secondaryCopy = value; } }
        [Newtonsoft.Json.JsonProperty(propertyName: "primaryEmail")]
        public SubscriptionSchedule PrimaryEmail { get { return _primaryEmail; } set { _primaryEmail = value; } }
        [Newtonsoft.Json.JsonProperty(propertyName: "secondaryEmail")]
        public SubscriptionSchedule SecondaryEmail { get { return _secondaryEmail; } set { _secondaryEmail = value; } }
        /// <summary>
        /// Unlike the field-backed schedules, these are auto-properties; SMSDays reads them at call
        /// time, so a null assigned here reaches parse and construct as null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(propertyName: "primarySMS")]
        public SubscriptionSchedule PrimarySMS { get; set; }
        [Newtonsoft.Json.JsonProperty(propertyName: "secondarySMS")]
        public SubscriptionSchedule SecondarySMS { get; set; }
        [Newtonsoft.Json.JsonProperty(propertyName: "primaryWebcast")]
        public SubscriptionSchedule PrimaryWebcast { get { return _primaryWebcast; } set { _primaryWebcast = value; } }
        [Newtonsoft.Json.JsonProperty(propertyName: "secondaryWebcast")]
        public SubscriptionSchedule SecondaryWebcast { get { return _secondaryWebcast; } set { _secondaryWebcast = value; } }
        [Newtonsoft.Json.JsonProperty(propertyName: "smsPrimaryPhoneNumber")]
        public string SMSPrimaryPhoneNumber { get; set; }
        [Newtonsoft.Json.JsonProperty(propertyName: "smsSecondaryPhoneNumber")]
        public string SMSSecondaryPhoneNumber { get; set; }

        /// <summary>
        /// Same pattern as Webcast_Days, over PrimarySMS and SecondarySMS and kept in the public
        /// smsDays field; this getter names base explicitly, while the other days properties call
        /// the same method unqualified.
        /// </summary>
        public string SMSDays
        {
            get
            {
                smsDays = base.constructSubscriptionScheduleString(this.PrimarySMS, this.SecondarySMS);
                return smsDays;
            }
            set
            {
                smsDays = value;
                parseSubscriptionSchedule(smsDays, PrimarySMS, SecondarySMS);
            }
        }

    }

}
