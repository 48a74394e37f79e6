/*
 * SMS deliverable built on DeliverableBase that holds the message text, sender and provider
 * settings. IsAggregate reports whether the message contains a repeat marker.
 */
using Newtonsoft.Json;


namespace MitaVel
{
    public class SMSDeliverable : DeliverableBase, IDeliverable
    {
        public DeliverableTypes DeliverableType => DeliverableTypes.SMS;
        public int DeliverableOrder { get; set; } = -1;

        /// <summary>
        /// Runs after the base constructor, which has already created the Details and Parameters
        /// lists.
        /// </summary>
        public SMSDeliverable()
        {
            TargetType = "SMS";
        }

        [JsonProperty(PropertyName = "messageText")]
        public string MessageText { get; set; }

        [JsonProperty(PropertyName = "providerId")]
        public int ProviderId { get; set; }

        [JsonProperty(PropertyName = "senderNumber")]
        public string SenderNumber { get; set; }

        public string Message { get; set; }

        public bool UseEmailText { get; set; }

        [JsonProperty(PropertyName = "smsWait")]
        public bool SmsWait { get; set; }

        [JsonProperty(PropertyName = "smsProviderAccount")]
        public string SMSProvicerAccount { get; set; }

        /// <summary>
        /// Checks only Message, not MessageText. It is true when Message contains BEGIN_REPEAT or
        /// KS_BEGIN_REPEAT_HTML_TAG, and false when Message is null or empty. The property is
        /// getter-only, so it is written to JSON but not read back.
        /// </summary>
        [JsonProperty(PropertyName = "isAggregate")]
        public bool IsAggregate
        {
            get
            {
                if (!string.IsNullOrEmpty(Message))
                {
                    if (Message.Contains(BEGIN_REPEAT) || Message.Contains(KS_BEGIN_REPEAT_HTML_TAG))
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }
}
