/*
 * Email deliverable that holds a subject, body, reply address and sending account, plus flags for
 * attaching reports and files and for waiting. Every property except IsAggregate passes straight
 * through to its backing field.
 */
using Newtonsoft.Json;

namespace MitaVel
{
    /// <summary>
    /// Represents the email deliverable.
    /// </summary>
    public class EmailDeliverable : KSEntity, IDeliverable
    {
        /// <summary>
        /// The kind is fixed per class, so it needs no stored value. DeliverableOrder starts at -1
        /// until it is set.
        /// </summary>
        public DeliverableTypes DeliverableType => DeliverableTypes.Email;
        public int DeliverableOrder { get; set; } = -1;

        private string messageSubject;
        private string messageText;
        private string emailReplyAddress;
        private KSEntity emailAccount;
        private bool emailReports;
        private bool emailFiles;
        private bool emailWait;
        private bool messageIsPlainText;

        /// <summary>
        /// Creates an empty account entity so that EmailAccount is non-null on a new instance.
        /// </summary>
        public EmailDeliverable()
        {
            emailAccount = new KSEntity();
        }

        [JsonProperty(PropertyName = "messageSubject")]
        public string MessageSubject
        {
            get { return messageSubject; }
            set { messageSubject = value; }
        }

        [JsonProperty(PropertyName = "messageText")]
        public string MessageText
        {
            get { return messageText; }
            set { messageText = value; }
        }

        [JsonProperty(PropertyName = "messageIsPlainText")]
        public bool MessageIsPlainText
        {
            get { return messageIsPlainText; }
            set { messageIsPlainText = value; }
        }

        [JsonProperty(PropertyName = "emailReplyAddress")]
        public string EmailReplyAddress
        {
            get { return emailReplyAddress; }
            set { emailReplyAddress = value; }
        }

        [JsonProperty(PropertyName = "emailAccount")]
        public KSEntity EmailAccount
        {
            get { return emailAccount; }
            set { emailAccount = value; }
        }

        [JsonProperty(PropertyName = "emailReports")]
        public bool EmailReports
        {
            get { return emailReports; }
            set { emailReports = value; }
        }

        [JsonProperty(PropertyName = "emailFiles")]
        public bool EmailFiles
        {
            get { return emailFiles; }
            set { emailFiles = value; }
        }

        [JsonProperty(PropertyName = "emailWait")]
        public bool EmailWait
        {
            get { return emailWait; }
            set { emailWait = value; }
        }

        /// <summary>
        /// True when MessageText contains BEGIN_REPEAT or KS_BEGIN_REPEAT_HTML_TAG, or when
        /// MessageSubject contains BEGIN_REPEAT; the HTML tag is not checked in the subject.
        /// Because &amp;&amp; binds tighter than ||, each null-or-empty check guards only its own
        /// text, so a null subject still lets the body return true. The property is getter-only, so
        /// Newtonsoft.Json writes it but skips it when reading.
        /// </summary>
        [JsonProperty(PropertyName = "isAggregate")]
        public bool IsAggregate
        {
            get
            {
                if (!string.IsNullOrEmpty(MessageText)
                    && (MessageText.Contains(BEGIN_REPEAT) || MessageText.Contains(KS_BEGIN_REPEAT_HTML_TAG))
                    || !string.IsNullOrEmpty(MessageSubject) && MessageSubject.Contains(BEGIN_REPEAT))
                {
                    return true;
                }
                return false;
            }
        }
    }
}
