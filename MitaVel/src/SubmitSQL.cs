/*
 * Describes the SQL payload of a KSAction: the connection, its id and name, the statement to run
 * and whether to wait for reports.
 */
using Newtonsoft.Json;

namespace MitaVel
{
    public class SubmitSQL:KSEntity
    {
        /// <summary>
        /// Creates a connection so Connection is non-null on a new instance, and the script starts
        /// as "". Connection_Id and Connection_Name are separate values that are not synced with
        /// that object.
        /// </summary>
        public SubmitSQL() {
            _connection = new ClientConnection();
        }
        private ClientConnection _connection;
        private bool _waitForReports;
        private string _submitSQLScript = "";
        [JsonProperty("connection")]
        public ClientConnection Connection
        {
            get { return _connection; }
            set { _connection = value; }
        }

        public int Connection_Id { get; set; }
        public string Connection_Name { get; set; }
        public int KSAction_Id { get; set; }
  
        [JsonProperty("waitForReports")]
        public bool WaitForReports
        {
            get { return _waitForReports; }
            set { _waitForReports = value; }
        }

        [JsonProperty("sqlStatement")]
        public string SubmitSQLScript
        {
            get { return _submitSQLScript; }
            set { _submitSQLScript = value; }
        }
    }
}
