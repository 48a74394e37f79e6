/*
 * Holds display strings for the deliverable kinds as compile-time constants.
 */
namespace MitaVel
{
    /// <summary>
    /// Because these are const, callers in other assemblies compile the text into themselves, so
    /// changing a string needs those callers rebuilt.
    /// </summary>
    public static class DeliverableNames 
    {
        public const string EMAIL = "Email";
        public const string WEBCAST = "Webcast";
        public const string SMS = "SMS";
        public const string FILE = "File";
        /// <summary>
        /// Reports get two names here, while DeliverableTypes has a single Report member.
        /// </summary>
        public const string CRYSTALREPORT = "Crystal Report";
        public const string SSRSREPORT = "SSRS Report";
        public const string CREATEFILE = "Create File";
        public const string RUNBASICSCRIPT = "Run Basic Script";
        public const string RUNPROGRAM = "Run Program";
        public const string SUBMITSQL = "Submit SQL";
        public const string WEBAPI = "Web Api";
        /// <summary>
        /// These two names match the SynWorkFlow and SynDocument members of DeliverableTypes.
        /// </summary>
        public const string SYNERGY = "Synergy Workflow";
        public const string SYNERGY_DOC = "Synergy Document";
    }
}
