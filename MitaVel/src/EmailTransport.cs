/*
 * Holds the settings of one mail transport, covering SMTP sending, POP inbox loading and OAuth
 * tokens, and is serialized through Newtonsoft with explicit names on most properties. Inbox
 * parsing rules live in InboxColMapping and are stored as one delimited string through PopChar.
 * ValidAuthenticationMethods is stored as comma-separated text through AuthenticationMethods.
 * History is kept only while the transport is both active and loading POP mail.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace MitaVel
{
    public class EmailTransport : KSEntity
    {
        /// <summary>
        /// Evaluated each time an instance is created. The OAuth2GrantType app setting must name a
        /// KSOAuthFlow member exactly, because this Enum.Parse overload is case-sensitive.
        /// Otherwise construction throws ArgumentException, or ArgumentNullException if the setting
        /// is missing.
        /// </summary>
        public KSEnum.KSOAuthFlow AuthFlow { get; set; } = (KSEnum.KSOAuthFlow)Enum.Parse(typeof(KSEnum.KSOAuthFlow), ConfigurationManager.AppSettings["OAuth2GrantType"]);

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("mailType")]
        public string MailType { get; set; }

        [JsonProperty("loginName")]
        public string LoginName { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("notes")]
        public string Notes { get; set; }

        [JsonProperty("smtpServerName")]
        public string SMTPServerName { get; set; }

        [JsonProperty("smtpServerType")]
        public MitaVel.ERS.PELVONORMailType SMTPServerType { get; set; }

        [JsonProperty("smtpPort")]
        public int SMTPPort { get; set; }

        [JsonProperty("smtpFromName")]
        public string SMTPFromName { get; set; }

        [JsonProperty("postOffice")]
        public string PostOffice { get; set; }

        [JsonProperty("popLoad")]
        public bool PopLoad { get; set; }

        [JsonProperty("popRefuseatt")]
        public bool Poprefuseatt { get; set; }

        [JsonProperty("popServerName")]
        public string PopServerName { get; set; }

        [JsonProperty("popPort")]
        public string PopPort { get; set; }

        [JsonProperty("popKeep")]
        public int PopKeep { get; set; }

        [JsonProperty("popDelete")]
        public bool PopDelete { get; set; }

        [JsonProperty("popPost")]
        public bool PopPost { get; set; }

        [JsonProperty("popConnectionId")]
        public int PopConnection_ID { get; set; }

        [JsonProperty("popCycle")]
        public int PopCycle { get; set; }

        [JsonProperty("popTable")]
        public string PopTable { get; set; }

        [JsonProperty("popMapping")]
        public string PopMapping { get; set; }

        [JsonProperty("senderFrom")]
        public List<int> SenderFrom { get; set; }

        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public DateTime ExpiresOn { get; set; }

        public string ExpiresIn { get; set; }

        public bool IsCredentialValid { get; set; }

        [JsonProperty("tenantId")]
        public string TenantId { get; set; }

        [JsonProperty("clientSecret")]
        public string ClientSecret { get; set; }

        [JsonProperty("clientId")]
        public string ClientId { get; set; }

        private string _history;
        [JsonProperty("history")]
        public string History
        {
            get
            {
                return _history;
            }
            // The flags are read at assignment time, so PopLoad and Active must already be true
            // when History is assigned, including in whatever order incoming JSON supplies them.
            // Setting them afterwards does not bring back a discarded value.
            set
            {
                _history = value;

                if (!PopLoad || !Active)
                {
                    _history = null;
                }
            }
        }

        //actual delta timestamp to use;
        public DateTime? LastDeltaRequest { get; set; }

        //flag to indicate if the transport needs to be recovered when starting
        public bool NeedsRecovery { get; set; }

        [JsonProperty("oauth2MessageFormat")]
        public string OAUTH2MessageFormat { get; set; }

        [JsonProperty("grantType")]
        public string GrantType { get; set; }

        #region Inbox Column Mapping

        //used for populating the POP_MAPPING
        public List<InboxColumnMapping> InboxColMapping { get; set; }

        public string PopChar
        {
            get
            {
                return String.Join(Convert.ToChar(1).ToString(),InboxColMapping.Select(m => m.ToStringDB()).ToArray());
            }
            set
            {
                // Null or empty keeps the current mappings. Any other value replaces the list
                // entirely, with one InboxColumnMapping per U+0001 piece, empty pieces included.
                if (String.IsNullOrEmpty(value))
                {
                    return;
                }

                InboxColMapping = new List<InboxColumnMapping>();
                char separator = Convert.ToChar(1);
                string[] inboxMapping = value.Split(separator);
                foreach (string mapping in inboxMapping)
                {
                    InboxColumnMapping map = new InboxColumnMapping(mapping);
                    InboxColMapping.Add(map);

                }
            }
        }

        [JsonProperty("authMethods")]
        public string[] ValidAuthenticationMethods { get; set; }

        /// <summary>
        /// Comma-joined view of ValidAuthenticationMethods. Assigning null leaves the array
        /// unchanged. Other values are split without trimming, so "a, b" yields "a" and " b", and
        /// an empty string yields one empty entry.
        /// </summary>
        public string AuthenticationMethods
        {
            get
            {
                if (ValidAuthenticationMethods != null)
                {
                    return String.Join(",", ValidAuthenticationMethods);
                }

                return null;
            }
            set
            {
                if (value != null)
                {
                    ValidAuthenticationMethods = value.Split(',');
                }
            }
        }

        [JsonProperty("isTLSEnabled")]
        public bool IsTLSEnabled { get; set; }
        #endregion

        public EmailTransport()
        {
            // Starts with an empty list so that PopChar's getter returns an empty string on a new
            // transport.
            InboxColMapping = new List<InboxColumnMapping>();
        }

        //Session State For Oauth Server
        public string SessionState { get; set; }
    }
}
