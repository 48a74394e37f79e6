/*
 * Carries one Gmail account's settings as plain settable properties. The exception is
 * ErsAttachment, which is looked up in the application settings every time it is read.
 */
using System;
using System.Configuration;
namespace MitaVel.ERS
{
    /// <summary>
    /// Gmail account settings. Unlike PELVONORTransport, this carries a refresh token, numeric tenant
    /// and partner ids, and the AI options.
    /// </summary>
    public class PELVONORTranportGmail
    {
        public int AccountId { get; set; }
        public string AccountName { get; set; }
        public string LoginName { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string History { get; set; }
        /// <summary>
        /// Tenant is numeric, and TenantGuid holds a separate string. Nothing here keeps the two in
        /// step.
        /// </summary>
        public int Tenant { get; set; }
        public string TenantGuid { get; set; }
        public int Partner { get; set; }
        public string FileShareName { get; set; }
        /// <summary>
        /// Each read looks up ERSAttachmentPath. If that key is absent, the indexer returns null
        /// and ToString throws a NullReferenceException.
        /// </summary>
        public string ErsAttachment
        {
            get { return ConfigurationManager.AppSettings["ERSAttachmentPath"].ToString(); }
        }
        public bool RefuseAttachments { get; set; }
        public string OAUTH2MessageFormat { get; set; }
        public bool DeleteMessage { get; set; }
        /// <summary>
        /// This is a non-nullable DateTime, so until it is set it holds DateTime.MinValue.
        /// </summary>
        public DateTime Datetimeoffset { get; set; }
        public bool IsValidToken { get; set; }
        public bool AIEnabled { get; set; }
        public string AIPrompt { get; set; }
        public int AIAppId { get; set; }
        public bool IsEnabledAiView { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }
}
