/*
 * Record of checking one email account and of one received message: error code and text, a
 * Messages number, recipient, sender path, subject, body, attachments and posting state.
 */
using System;

namespace MitaVel
{
    public class KSEmailResponse: KSEntity
    {
        public string EmailAccountDescription { get; set; }
        public string EmailType { get; set; }

        public int Error { get; set; }

        public string ErrorMessage { get; set; }

        public int Messages { get; set; }    

        /// <summary>
        /// Nullable dates keep "not set" apart from DateTime.MinValue. CheckedDateTime, Received
        /// and TimePosted start as null.
        /// </summary>
        public DateTime? CheckedDateTime { get; set; }
    
        public string To { get; set; }        

        public string FromPath { get; set; }        

        public string Subject { get; set; }        

        public string MessageText { get; set; }        

        public string Attachments { get; set; }        

        public DateTime? Received { get; set; }

        public bool Posted { get; set; }

        public DateTime? TimePosted { get; set; }

    }
}
