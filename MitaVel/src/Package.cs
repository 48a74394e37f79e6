/*
 * Data holder that extends KSEntity with a subject and message body, separate text fields named
 * for webcast, page, fax, IM and SMS, section and count values, an application value, and lists of
 * attachments, email reports and email transports.
 */
using MitaVel;
using KSEnum;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MitaVel
{
    public class Package : KSEntity
    {
        /// <summary>
        /// The numeric fields start at 0 and both Boolean flags start at false, but the strings and
        /// the three lists stay null until assigned, so readers must check them first.
        /// </summary>
        public Boolean isNew { get; set; }
        public int Section { get; set; } = 0;
        public int SectionID { get; set; } = 0;
        public int AttachmentCount { get; set; } = 0;
        public Boolean IsHTMLMessage { get; set; } = false;
        public string Event { get; set; }
        public string Message { get; set; }
        public string Subject { get; set; }
        public int Complete { get; set; } = 0;
        public string Webcast_Subject { get; set; }
        public string Webcast_Message { get; set; }
        public string Page_Message { get; set; }
        public string Fax_Subject { get; set; }
        public string Fax_Message { get; set; }
        public string Fax_Comments { get; set; }
        public string Fax_Coverage { get; set; }
        public string IM_Message { get; set; }
        public string SMS_Message { get; set; }
        public KS_Application Application { get; set; }
        public List<Attachment> Attachments { get; set; }
        public List<EmailReports> Reports { get; set; }
        public List<EmailTransport> EmailTransport { get; set; }
    }
}
