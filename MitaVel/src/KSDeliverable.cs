/*
 * One deliverable for an event. It holds report details and one object for each delivery kind:
 * webcast, email, action, attachment, subscriber, SQL submission, program run and file creation.
 * Nothing here enforces which of these are set.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MitaVel
{
    public class KSDeliverable : KSEntity
    {
        [JsonProperty("userUpsizeTS")]
        public DateTime UserUpsizeTS { get; set; }

        [JsonProperty("reportID")]
        public string ReportID { get; set; }

        [JsonProperty("item")]
        public string Item { get; set; }
        
        //action, for listing
        //web cast, for listing
        //email, for listing
        //report, for listing
        public KSOutWebcast Webcast { get; set; }
        /// <summary>
        /// Delivery objects without a JsonProperty attribute are serialized by Json.NET under their
        /// C# names, such as EmailDelivery, unlike the camelCase keys elsewhere.
        /// </summary>
        public Email EmailDelivery { get; set; }
        public KSAction Action { get; set; }
        [JsonProperty("reportName")]
        public string ReportName { get; set; }
        [JsonProperty("reportSize")]
        public string ReportSize { get; set; }
        public Attachment AttachmentDelivery { get; set; }
        [JsonProperty("attachmentFileName")]
        public List<string> AttachmentFileName { get; set; }

        public SubscriberUser User { get; set; }
        public SubmitSQL SubmitSql { get; set; }
        public RunProgram RunProgram { get; set; }
        public CreateFileDeliverable CreateFile { get; set; }

        [JsonProperty("attachmentPackageId")]
        public int AttachmentPackageId { get; set; }

        /// <summary>
        /// HaveAttachedFile is stored on its own and is not derived from AttachmentFileName, which
        /// stays null unless assigned.
        /// </summary>
        [JsonProperty("haveAttachedFile")]
        public bool HaveAttachedFile { get; set; }

        [JsonProperty("webApiDescription")]
        public string WebApiDescription { get; set; }

    }
}
