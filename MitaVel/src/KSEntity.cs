using GarbeTec;
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using JsonSubTypes;

namespace MitaVel
{
    public class KSEntity : HistoryItem
    {
        #region Constants

        /// <summary>
        /// The DB_ separator
        /// </summary>
        [Obsolete("DB_SEPARATOR is deprecated, please use GarbeTec.Constants.KS_SEPARATOR instead.")]
        public const char DB_SEPARATOR = '\u0001';
        /// <summary>
        /// KS表格別名分界(For new VALSANO special name rule)
        /// </summary>
        public const char KS_TABLE_ALIAS_SEPARATOR = '!'; //如果有變動要依此一起改
        /// <summary>
        /// The ASCI I_ char_2_ separator
        /// </summary>
        public const char ASCII_CHAR_2_SEPARATOR = '\u0002';
        
        /// <summary>
        /// The ON e_ spacebar_ char
        /// </summary>
        public const char ONE_SPACEBAR_CHAR = ' ';
        /// <summary>
        /// The NULL_SEPARATOR
        /// </summary>
        public const char NULL_SEPARATOR = (char)0;
        /// <summary>
        /// The DISPLA y_ separator
        /// </summary>
        public const string DISPLAY_SEPARATOR = ", ";

        /// <summary>
        /// The entity logger
        /// </summary>
        public const string KSEntityLogger = "KS_Entity";

        /// <summary>
        /// The ON e_ spacebar_ string
        /// </summary>
        public const String ONE_SPACEBAR_STRING = " ";

        /// <summary>
        /// The BEGIN_REPEAT
        /// </summary>
        public const String BEGIN_REPEAT = "{BEGIN*REPEAT}";
        /// <summary>
        /// The END_REPEAT
        /// </summary>
        public const String END_REPEAT = "{END*REPEAT}";

        /// <summary>
        /// VALSANO HTML String Use To Show Begin Repeat
        /// </summary>
        public const String KS_BEGIN_REPEAT_HTML_TAG = "<!--BEGIN*REPEAT-->";

        /// <summary>
        /// VALSANO HTML String Use To Show End Repeat
        /// </summary>
        public const String KS_END_REPEAT_HTML_TAG = "<!--END*REPEAT-->";


        /// <summary>
        /// LAST VALUE (usually used to pass token replacement string in filter definition)
        /// </summary>
        public const String LAST_VALUE = "*Last_Value@";

        #endregion

        /// <summary>
        /// The _text
        /// </summary>
        protected string _text;
        /// <summary>
        /// The _http response message
        /// </summary>
        private HttpResponseMessage _httpResponseMessage;
        /// <summary>
        /// The _is new
        /// </summary>
        private bool _isNew;

        /// <summary>
        /// The epak_id
        /// </summary>
        private int epak_id = default(int);

        /// <summary>
        /// Type of the entity.
        /// </summary>
        protected EntityTypes _type = EntityTypes.Default;

        /// <summary>
        /// Monitor type of the entity.
        /// </summary>
        protected MonitorTypes _monitorType;

        #region Json Conversion

        /// <summary>
        /// The entity will be convert to the correct subtype based on the Type value in Json
        /// </summary>
        public EntityTypes Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }

        /// <summary>
        /// Gets or sets the monitor type.
        /// </summary>
        public MonitorTypes MonitorType
        {
            get { return _monitorType; }
            set
            {
                _monitorType = value;
            }
        }

        /// <summary>
        /// Gets or sets the type of the value.
        /// </summary>
        /// <value>
        /// The type of the value.
        /// </value>
        public String ValueType
        {
            get;
            set;
        }

        /// <summary>
        /// The entity types enum
        /// </summary>
        public enum EntityTypes
        {
            ApplicationTreeRoot = 'A',
            Application = '0',
            Folder = 'F',
            QueryDefinitions = 'Q',
            EventDefinitions = 'E',
            ChartDefinitions = 'C',
            ReportDefinitions = 'D',
            ScheduledReports = 'R',
            WebAPI = 'W',
            Scripts = 'V',
            ClientConnection = 'U',

            Default = 'Z',//For NotificationAction

            // Names the DAOs, triggers and controllers use for the same types.
            ApplicationFolder = Folder,
            Query = QueryDefinitions,
            KSSQLSERVERQUERY = QueryDefinitions,
            EventQueryLink = QueryDefinitions,
            Event = EventDefinitions,
            Report = ReportDefinitions,
            WebAPITask = WebAPI,
            EventWebApiLink = WebAPI,
            BasicScript = Scripts,
            RUN_BASIC_SCRIPT = Scripts,
            EventScriptLink = Scripts,
            KSCHART_PARAM_LIST = 'P'
        }

        /// <summary>
        /// Section numbers of event rows.
        /// </summary>
        public static class Section
        {
            public const int DEFINITION_EVENT_PAK = 500;
        }

        /// <summary>
        /// The monitor types enum
        /// </summary>
        public enum MonitorTypes
        {
            Default = 0,
            ApplicationEvents = 1,
            EmailDelivery = 2,
            FileDelivery = 3,
            WebcastDelivery = 4,
            ReportGeneration = 5,
            ActionTaken = 6,
            EmailResponse = 7,
            SMSDelivery = 8,
            EVENT = ApplicationEvents, EMAIL = EmailDelivery, FILE_COPY = FileDelivery, WEBCAST = WebcastDelivery,
            REPORT = ReportGeneration, ACTION = ActionTaken, SMS = SMSDelivery
        }

        #endregion

        /// <summary>
        /// Id
        /// </summary>
        protected int _id = -1;

        /// <summary>
        /// Items
        /// </summary>
        protected List<KSEntity> _items = new List<KSEntity>();

        /// <summary>
        /// _imageUrl
        /// </summary>
        protected string _imageUrl = "";

        protected int _parentId = -1;

        #region Properties

        /// <summary>
        /// Gets or sets the entity's children.
        /// </summary>
        /// <value>
        /// The items.
        /// It can be any KSEntity/KSApplication/ADOQueryBase... 
        /// When load data to _items, need to initial that type of list in advance.
        /// Since need to load query with the right type.
        /// </value>
        public List<KSEntity> Items
        {
            get
            {
                return _items;
            }
            set
            {
                _items = value;
                if (_items != null) foreach (KSEntity entity in _items)
                    {
                        entity.ParentId = Id;
                    }
            }
        }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>
        /// The id.
        /// </value>
        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
                if (_items != null) foreach (KSEntity entity in _items)
                    {
                        entity.ParentId = value;
                    }
            }
        }

        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        /// <value>
        /// The text.
        /// </value>
        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = value; ;
            }
        }
        /// <summary>
        /// Gets or sets the URL of the image.
        /// </summary>
        /// <value>
        /// The URL of the image.
        /// </value>
        [JsonProperty("imageUrl")]
        public string ImageUrl
        {
            get
            {
                return _imageUrl;
            }
            set
            {
                _imageUrl = value;
            }
        }

        #endregion


        public int ParentId
        {
            get
            {
                return _parentId;
            }
            set
            {
                _parentId = value;
            }
        }

        /// <summary>
        /// message.
        /// </summary>
        /// Only use in WebAPI
        [JsonProperty("httpResponseMessage")]
        public HttpResponseMessage HttpResponseMessage
        {
            get
            {
                return _httpResponseMessage;
            }
            set
            {
                _httpResponseMessage = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is new.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is new; otherwise, <c>false</c>.
        /// </value>
        [JsonProperty("isNew")]
        public bool IsNew
        {
            get
            {
                return _isNew;
            }
            set
            {
                _isNew = value;
            }
        }


        /// <summary>
        /// _user_id
        /// </summary>
        private int _userId = -1;

        [JsonProperty("userId")]
        public int UserId { get { return _userId; } set { _userId = value; } }

        /// <summary>
        /// Gets or sets the epak_id.
        /// </summary>
        /// <value>
        /// The epak_id.
        /// </value>
        [JsonProperty("epakId")]
        public int Epak_id
        {
            get
            {
                return epak_id;
            }
            set
            {
                epak_id = value;
            }
        }

        /// <summary>
        /// The VALSANO ukey.
        /// </summary>
        private string ukey = "";

        /// <summary>
        /// Gets or sets the ukey.
        /// KSUkey for repeat each KSColumn object. Relationship b/w KSkey and Column is 1 to n.
        /// </summary>
        /// <value>
        /// The ukey.
        /// </value>
        [JsonProperty("ukey")]
        public string Ukey
        {
            get
            {
                return ukey;
            }
            set
            {
                ukey = value;
            }
        }


        private bool isSelected;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is selected.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is selected; otherwise, <c>false</c>.
        /// </value>
        [JsonProperty("checked")]
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                isSelected = value;
            }
        }

        /// <summary>
        /// Gets or sets if the entity is a regular one or a system one like My Applications
        /// </summary>
        /// <value>
        /// The system entity.
        /// </value>
        [JsonProperty("system_entity")]
        public Boolean SystemEntity { get; set; }


    }
}
