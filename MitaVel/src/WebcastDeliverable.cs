/*
 * Webcast deliverable that holds a subject, message, expiration, background color code and flags
 * for attaching files and reports. IsAggregate reports whether the message or subject contains a
 * repeat marker.
 */
using Newtonsoft.Json;

namespace MitaVel
{
    public class WebcastDeliverable : KSEntity, IDeliverable
    {
        public DeliverableTypes DeliverableType => DeliverableTypes.Webcast;
        public int DeliverableOrder { get; set; } = -1;

        /// <summary>
        /// Defaults are an empty subject and message, 7 expiration days and color code D, so new
        /// instances serialize these values rather than null or zero.
        /// </summary>
        private string _subject = string.Empty;
        private string _message = string.Empty;
        private int _expirationDays = 7;
        private string _colorCode = "D";
        private bool _webcastFiles;
        private bool _webcastReports;
        private bool _webcastWait;
        private bool _useEmailText;

        [JsonProperty(PropertyName = "subject")]
        public string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }

        [JsonProperty(PropertyName = "message")]
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        [JsonProperty(PropertyName = "expirationDays")]
        public int ExpirationDays
        {
            get { return _expirationDays; }
            set { _expirationDays = value; }
        }

        /// <summary>
        /// Exposed as BgColorCode in C# but serialized as colorCode.
        /// </summary>
        [JsonProperty(PropertyName = "colorCode")]
        public string BgColorCode
        {
            get { return _colorCode; }
            set { _colorCode = value; }
        }

        [JsonProperty(PropertyName = "webcastFiles")]
        public bool WebcastFiles
        {
            get { return _webcastFiles; }
            set { _webcastFiles = value; }
        }

        [JsonProperty(PropertyName = "webcastReports")]
        public bool WebcastReports
        {
            get { return _webcastReports; }
            set { _webcastReports = value; }
        }

        [JsonProperty(PropertyName = "webcastWait")]
        public bool WebcastWait
        {
            get { return _webcastWait; }
            set { _webcastWait = value; }
        }

        [JsonProperty(PropertyName = "useEmailText")]
        public bool UseEmailText
        {
            get { return _useEmailText; }
            set { _useEmailText = value; }
        }

        /// <summary>
        /// True when Message contains BEGIN_REPEAT or KS_BEGIN_REPEAT_HTML_TAG, or when Subject
        /// contains BEGIN_REPEAT; the HTML tag is not checked in Subject. Because &amp;&amp; binds
        /// tighter than ||, each text is checked for null or empty before its own Contains calls.
        /// The property is getter-only, so it is written to JSON and ignored on read.
        /// </summary>
        [JsonProperty(PropertyName = "isAggregate")]
        public bool IsAggregate
        {
            get
            {
                if (!string.IsNullOrEmpty(Message) && (Message.Contains(BEGIN_REPEAT) || Message.Contains(KS_BEGIN_REPEAT_HTML_TAG)) 
                    || !string.IsNullOrEmpty(Subject) && Subject.Contains(BEGIN_REPEAT))
                {
                    return true;
                }
                return false;
            }
        }
    }
}
