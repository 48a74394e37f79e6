/*
 * Deliverable that submits SQL statements against connections. Reading SqlStatements also
 * re-encodes the list into SubmitsqlDB, so the string matches the list only after that getter has
 * run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace MitaVel
{
    /// <summary>
    /// Represent the SubmitSQL deliverable entity
    /// </summary>
    public class SubmitSqlDeliverable : KSEntity, IDeliverable
    {
        public DeliverableTypes DeliverableType => DeliverableTypes.SubmitSQL;
        public int DeliverableOrder { get; set; } = -1;

        private List<SubmitSQL> _sqlStatements;
        string _submitsqlDB = "";

        public SubmitSqlDeliverable()
        {
            SqlStatements = new List<SubmitSQL>();
        }

        /// <summary>
        /// Returns the cached string unchanged. It holds an empty string or the last value set
        /// until SqlStatements is read with items.
        /// </summary>
        public string SubmitsqlDB
        {
            get
            {
                return _submitsqlDB;
            }

            set
            {
                _submitsqlDB = value;
            }
        }

        [JsonProperty(PropertyName = "sqlStatements")]
        public List<SubmitSQL> SqlStatements
        {
            // Each statement becomes three fields: connection Id, script text and a WaitForReports
            // flag written as -1 or 0, each followed by U+0001. Each record after the first starts
            // with an extra U+0001. Example: one statement on connection 5 with script s and no
            // wait gives 5, s, 0, each ended by U+0001. Every item needs a non-null Connection.
            get
            {
                if (_sqlStatements.Count > 0)
                {
                    try
                    {
                        StringBuilder sb = new StringBuilder();
                        short idx = 0;

                        foreach (SubmitSQL sql in _sqlStatements)
                        {
                            if (idx > 0)
                            {
                                sb.Append('\u0001');
                            }
                            sb.Append(sql.Connection.Id.ToString());
                            sb.Append('\u0001');
                            sb.Append(sql.SubmitSQLScript);
                            sb.Append('\u0001');
                            sb.Append(sql.WaitForReports ? "-1" : "0");
                            sb.Append('\u0001');
                            idx++;
                        }
                        _submitsqlDB = sb.ToString();
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                return _sqlStatements;
            }
            set
            {
                _sqlStatements = value;
            }
        }
    }
}
