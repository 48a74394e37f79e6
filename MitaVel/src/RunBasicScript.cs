/*
 * Describes the script payload of a KSAction: its name, description and file path, the owning
 * application and database connection, and column settings, all bound to camelCase JSON keys.
 * Every backing field has an initializer, so a new instance returns no nulls from its getters
 * unless a caller assigns null.
 */
using Newtonsoft.Json;

namespace MitaVel
{
    /// <summary>
    /// This class is used along with the KSAction.  This is for the RunBasicScript instance of a KSAction.  This class is added to the KSAction parent class within the KSAction.
    /// </summary>
    public class RunBasicScript : KSEntity
    {
        public RunBasicScript() { }
        private string _name = string.Empty;
        private string _description = string.Empty;
        private string _fileSpec = string.Empty;
        /// <summary>
        /// Each instance gets its own KS_Application and ClientConnection objects, so edits made
        /// through App or Connection stay within one script.
        /// </summary>
        private KS_Application _app = new KS_Application();
        private ClientConnection _connection = new ClientConnection();
        /// <summary>
        /// OutlineOwnerId and UniqueType start at -1 rather than 0 until set.
        /// </summary>
        private int _outlineOwnerId = -1;
        private string _columnsTextDB = string.Empty;
        private string _uniqueColumn = string.Empty;
        private int _uniqueType = -1;
        private string _columnsType = string.Empty;

        [JsonProperty("name")]
        public string Name
        {
            get { return this._name; }
            set { this._name = value; }
        }

        [JsonProperty("description")]
        public string Description
        {
            get { return this._description; }
            set { this._description = value; }
        }

        [JsonProperty("fileSpec")]
        public string FileSpec
        {
            get { return this._fileSpec; }
            set { this._fileSpec = value; }
        }

        [JsonProperty("app")]
        public KS_Application App
        {
            get { return this._app; }
            set { this._app = value; }
        }

        [JsonProperty("connection")]
        public ClientConnection Connection
        {
            get { return this._connection; }
            set { this._connection = value; }
        }

        [JsonProperty("outlineOwnerId")]
        public int OutlineOwnerId
        {
            get { return this._outlineOwnerId; }
            set { this._outlineOwnerId = value; }
        }

        [JsonProperty("columnsTextDB")]
        public string ColumnsTextDB
        {
            get { return this._columnsTextDB; }
            set { this._columnsTextDB = value; }
        }

        [JsonProperty("uniqueColumn")]
        public string UniqueColumn
        {
            get { return this._uniqueColumn; }
            set { this._uniqueColumn = value; }
        }

        [JsonProperty("uniqueType")]
        public int UniqueType
        {
            get { return this._uniqueType; }
            set { this._uniqueType = value; }
        }

        /// <summary>
        /// Serialized under the singular key columnType, not under a name matching ColumnsType, so
        /// payloads must use that key.
        /// </summary>
        [JsonProperty("columnType")]
        public string ColumnsType
        {
            get { return this._columnsType; }
            set { this._columnsType = value; }
        }
    }
}
