/*
 * Holds one mail account's connection settings: tokens, tenant and client ids, provider type and
 * OAuth flow, plus the attachments to process. MailType defaults to Gmail because that member is
 * 0.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using KSEnum;
using MitaVel.ERS;
using Newtonsoft.Json;

namespace MitaVel.ERS
{
    
    public class PELVONORTransport
    {
        public int AccountId { get; set; }
        public string AccountName { get; set; }
        public string LoginName { get; set; }
        public string AccessToken { get; set; }
        public string History { get; set; }
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public PELVONORMailType MailType { get; set; }
        public KSOAuthFlow AuthFlow { get; set; }
        public bool RefuseAttachments { get; set; }
        /// <summary>
        /// Read from the ERSAttachmentPath app setting on each access, as in PELVONORTranportGmail.
        /// A missing key throws when this is read.
        /// </summary>
        public string ErsAttachment
        {
            get { return ConfigurationManager.AppSettings["ERSAttachmentPath"].ToString(); }
        }
        public IEnumerable<PELVONORAttachment> Attachments { get; set; }
        public string OAUTH2MessageFormat { get; set; }
        /// <summary>
        /// Stays null until a delta request time is recorded.
        /// </summary>
        public DateTime? LastDeltaRequest { get; set; }
        public bool NeedsRecovery { get; set; }
    }
}
