namespace MitaVel {
    using System;

    public class SMS : KSEntity {
        /// <summary>
        /// KS_Application class represents the application, for instance sections and fondspaks
        /// </summary>
        public KS_Application Application { get; set; }

        /// <summary>
        /// The provider used to send this message, including its account credentials.
        /// </summary>
        public SMSProvider Definition { get; set; }

        public Package SMSPackage { get; set; }

        public Int32 ApplicationId { get; set; }
        /// <summary>
        /// SMS is in determinant status, either complete or pending
        /// </summary>
        public bool Complete { get; set; }

        /// <summary>
        /// SMS status:
        /// 0 - pending
        /// 1 - complete with successful send
        /// 2 - complete with failure to send
        /// </summary>
        public Int32 Status { get; set; }

        /// <summary>
        /// SMS Description
        /// </summary>
        public String Description { get; set; }

        /// <summary>
        /// SMS Section
        /// </summary>
        public Int32 Section { get; set; } // Destination

        /// <summary>
        /// SMS Section Id
        /// </summary>
        public Int32 SectionId { get; set; } // Destination

        /// <summary>
        /// SMS Package Id
        /// </summary>
        public Int32 PackageId { get; set; } // Destination

        /// <summary>
        /// SMS Target Section
        /// </summary>
        public Int32 TargetSection { get; set; } // Destination

        /// <summary>
        /// SMS Target Id
        /// </summary>
        public Int32 TargetId { get; set; } // Destination

        /// <summary>
        /// Recipient's Phone Number
        /// </summary>
        public String Number { get; set; }

        /// <summary>
        /// Sender's Phone Number
        /// </summary>
        public String SenderNumber { get; set; }

        /// <summary>
        /// Id of the SMS in twilio system
        /// </summary>
        public Int32 SMSId { get; set; }

        /// <summary>
        /// Text to send via sms
        /// </summary>
        public String SMSMessage { get; set; }

        /// <summary>
        /// Number of attempts to make to get results thru.
        /// </summary>
        public Int32 SendAttempts { get; set; }

        /// <summary>
        /// SMS has been sent
        /// </summary>
        public bool Sent { get; set; }

        /// <summary>
        /// Is a watch state used?
        /// </summary>
        public bool SmsWait { get; set; }

        /// <summary>
        /// Exit nicely if text message isn't ready to send
        /// </summary>
        public bool ReadyToSend { get; set; }
    }
}
