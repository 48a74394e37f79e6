using Newtonsoft.Json;

namespace MitaVel
{
    /// <summary>
    /// One user's subscription to an event, with a flag per delivery channel.
    /// </summary>
    public class EventSubscription : KSEntity
    {
        [JsonProperty("eventId")]
        public int EventID { get; set; }
        [JsonProperty("eventDesc")]
        public string EventDescription { get; set; }    //Event Description
        [JsonProperty("application")]
        public string Application { get; set; }    //Application
        [JsonProperty("email")]
        public bool EmailSubscribed { get; set; }    // Is Email Subscribe = True / Unsubscribe = False
        [JsonProperty("sms")]
        public bool SMSSubscribed { get; set; }    // Is SMSShare = True
        [JsonProperty("webcast")]
        public bool WebcastSubscribed { get; set; }    // Is Webcast = True
        [JsonProperty("copy")]
        public bool CopySubscribed { get; set; }    // Is Copy = True   
        /// <summary>
        /// When true, the subscription is disabled regardless of Active or the channel flags.
        /// </summary>
        [JsonProperty("isSenderInEvent")]
        public bool IsSenderInEvent { get; set; }    // Is User Already in Event, as per Sender Email Address Query. Subscription is Disabled if True
        [JsonProperty("active")]
        public bool Active { get; set; }    //Enable disable subscription

    }
}
