/*
 * Holds the data for one email message: recipients, subject and body, status and error fields,
 * send and process attempt counters, the sending and receiving transports, and the owning
 * application. Properties with a JsonProperty attribute are serialized by Newtonsoft.Json under
 * the given lowercase names, and the other public properties keep their C# names. The only logic
 * is in the constructor, which creates an application object so that Application is not null on a
 * new instance.
 */
using KSEnum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace MitaVel
{
    public class Email : KSEntity
    {
        /// <summary>
        /// Backing field for Application, created by the constructor; deserializing an explicit
        /// JSON null for "application" replaces it with null through the setter.
        /// </summary>
        private KS_Application _application;

        public Email()
        {
            _application = new KS_Application();
        }
        [JsonProperty("complete")]
        public bool Complete { get; set; }

        /// <summary>
        /// The JSON name "error" maps to Status and "errorMessage" maps to Description, so the wire
        /// names differ from the C# names.
        /// </summary>
        [JsonProperty("error")]
        public int Status { get; set; }

        [JsonProperty("errorMessage")]
        public string Description { get; set; }

        [JsonProperty("section")]
        public int Section { get; set; }

        /// <summary>
        /// Properties without a JsonProperty attribute, such as these ids, serialize under their
        /// own names.
        /// </summary>
        public int Section_Id { get; set; }
        public int Package_Id { get; set; }
        public int Target_Section { get; set; }
        public int Target_Id { get; set; }

        public bool Email_File { get; set; }
        public bool Email_Reports { get; set; }
        public bool Email_Wait { get; set; }
        public bool Email_Message_Is_Plain_Text { get; set; }
        public int Email_Id { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; }
        public EmailDefinition Definition { get; set; }
        public Package EmailPackage { get; set; }

        /// <summary>
        /// These counters are plain integers; nothing here increments or bounds them.
        /// </summary>
        public int SendAttempts { get; set; }
        public int ProcessAttempts { get; set; }

        public string SMTPFromName { get; set; }

        [JsonProperty("addressCC")]
        public string Address_CC { get; set; }

        [JsonProperty("addressBCC")]
        public string Address_BCC { get; set; }


        public bool ReadyToSend { get; set; }

        [JsonProperty("sent")]
        public bool Sent { get; set; }

        [JsonProperty("application")]
        public KS_Application Application { get { return _application; } set { _application = value; } }
        public string Application_name { get; set; }
        public int Application_id { get; set; }

        public EmailTransport EmailSenderServer { get; set; }
        public EmailTransport EmailReceiverServer { get; set; }

        [JsonProperty("eventDesc")]
        public string EventDescription { get; set; }

        [JsonProperty("emailAccount")]
        public string EmailAccountDescription { get; set; }

        [JsonProperty("emailReplyAddress")]
        public string EmailReplyAddress { get; set; }

        [JsonProperty("subject")]
        public string Subject { get; set; }

        [JsonProperty("messageText")]
        public string MessageText { get; set; }

        /// <summary>
        /// Created and SentTime are non-nullable, so an unset value reads as default(DateTime) and
        /// not null.
        /// </summary>
        [JsonProperty("created")]
        public DateTime Created { get; set; }

        [JsonProperty("sentTime")]
        public DateTime SentTime { get; set; }
    }
}
