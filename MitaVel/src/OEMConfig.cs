/*
 * Carries branding, build and default settings, together with connection property lists per data
 * provider. Every property is a plain get and set with no validation, so any unset string or list
 * stays null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MitaVel
{
    /// <summary>
    /// Turns off code analysis rule S4487 for this class only.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S4487:Unread \"private\" fields should be removed", Justification = "<Pending>")]
    public class OEMConfig
    {
        /// <summary>
        /// Backing fields for the five connection property lists. None is initialized, so each list
        /// is null until its setter runs.
        /// </summary>
        private List<ConfigConnectionProperty> _commonConnectionProperties;
        private List<ConfigConnectionProperty> _odbcConnectionProperties;
        private List<ConfigConnectionProperty> _oledbConnectionProperties;
        private List<ConfigConnectionProperty> _npgsqlConnectionProperties;
        private List<ConfigConnectionProperty> _oracleConnectionProperties;

        public string CompanyName { get; set; }
        public string ProductName { get; set; }
        public string LogoURL { get; set; }
        /// <summary>
        /// Binary logo content, kept apart from LogoURL; neither value is derived from the other.
        /// </summary>
        public byte[] LogoFile { get; set; } = null;
        public string Version { get; set; }
        /// <summary>
        /// The full and short commit identifiers are separate strings; nothing here derives
        /// ShortCommit from FullCommit.
        /// </summary>
        public string FullCommit { get; set; }
        public string ShortCommit { get; set; }
        public string SynergyModule { get; set; }
        public bool TreatAllEmailsAsPlainText { get; set; } // Gets or sets the value indicating whether all email formtatting is stripped or not
        public string DefaultEmailEditorMode { get; set; }

        public string OAuth2GrantType { get; set; }
        public string OAuth2RedirectURI { get; set; } // Gets or sets the oauth2 redirect URI

        /// <summary>
        /// The common list is kept separate from the four lists named after data providers, each
        /// holding Key and Value entries.
        /// </summary>
        public List<ConfigConnectionProperty> CommonConnectionProperties
        {
            get{ return _commonConnectionProperties; }
            set { _commonConnectionProperties = value; }
        }
        public List<ConfigConnectionProperty> OdbcConnectionProperties
        {
            get { return _odbcConnectionProperties; }
            set { _odbcConnectionProperties = value; }
        }
        public List<ConfigConnectionProperty> OledbConnectionProperties
        {
            get { return _oledbConnectionProperties; }
            set { _oledbConnectionProperties = value; }
        }
        public List<ConfigConnectionProperty> NpgsqlConnectionProperties
        {
            get { return _npgsqlConnectionProperties; }
            set { _npgsqlConnectionProperties = value; }
        }
        public List<ConfigConnectionProperty> OracleConnectionProperties
        {
            get { return _oracleConnectionProperties; }
            set { _oracleConnectionProperties = value; }
        }
    }
}
