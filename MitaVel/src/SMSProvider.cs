namespace MitaVel {
    public class SMSProvider : KSEntity {
        /// <summary>
        ///  ID, similar to BaseId
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// SMS type of provider
        /// </summary>
        public SMSProviderType SMSType { get; set; }

        /// <summary>
        /// SMS Description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Twilio Account SID, placeholder in Twilio
        /// </summary>
        public string AccountSID { get; set; }

        /// <summary>
        /// Authorization token for provider account
        /// </summary>
        public string AuthToken { get; set; }

        /// <summary>
        /// SMS status
        /// </summary>
        public bool Active { get; set; }
    }
}
