/*
 * Oracle implementation of DbProvider that builds connection strings from stored, possibly
 * AES-encrypted settings. It also checks that a table can be queried, tests a connection and
 * inserts mail inbox data. Every table and column name placed into SQL text passes through
 * QuoteName, while inserted values travel as bound parameters. TestConnection and
 * GetDatabaseReader both build their connection string with GetConnectionString.
 */
using DatabaseSchemaReader;
using KSContracts;
using MitaVel;
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using GarbeTec;
using Oracle.ManagedDataAccess.Client;

namespace KSClientDAO
{
    /// <summary>
    /// DAO layer calls for Oracle databases
    /// </summary>
    class OracleDbRepository : DbProvider
    {
        public OracleDbRepository(IKSLogger logger) : base(logger)
        {
            _className = "OracleDbRepository";
        }

        /// <summary>
        /// Constructor defined with connection and logger
        /// </summary>
        public OracleDbRepository(IKSLogger logger, ClientConnection conn) : base(logger, conn)
        {
            _className = "OracleDbRepository";
        }

        /// <summary>
        /// Get Connection String for Oracle
        /// </summary>
        /// <param name="conn">ClientConnection object that has all connection data</param>
        /// <returns>Connection string</returns>
        public override string GetConnectionString(ClientConnection conn)
        {
            var methodName = "GetConnectionString";
            var connectionString = string.Empty;

            OracleConnectionStringBuilder builder = new OracleConnectionStringBuilder();

            try
            {
                _logger.EntryMessage(_className, methodName);

                // With ConnStrOverride, the whole stored string is decrypted and used as is.
                // Otherwise each property becomes a builder keyword, and its value is decrypted
                // first when the property is flagged Encrypted.
                if (conn.ConnStrOverride)
                {
                    (connectionString = AESCryption.DecryptStringAES(conn.ConnStrData)).ToString();
                }
                else {

                    foreach (var entry in conn.Properties)
                    {
                        // Property Name is used directly as the Oracle builder keyword, so a
                        // repeated name overwrites the earlier value.
                        builder[entry.Name] = (entry.Encrypted) ? AESCryption.DecryptStringAES(entry.Value) : entry.Value;
                    }
                    connectionString = builder.ToString();
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and then rethrown to the caller.
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            return connectionString;
        }

        /// <summary>
        /// Check if the schema of the table can be read
        /// </summary>
        /// <param name="popPosttableName">Table Name to operate upon</param>
        /// <param name="connection">Connection String</param>
        /// <returns>true: If the table schema could be read</returns>
        public override bool CheckTableExists(string popPosttableName, string connection)
        {
            var result = false;
            try
            {
                using (OracleConnection conn = new OracleConnection(connection))
                {
                    // "where 1 = 0" returns no rows but still yields column metadata. A missing
                    // table makes Oracle raise an error, which is logged and rethrown rather than
                    // returned as false.
                    OracleCommand command = new OracleCommand("select * from " + QuoteName(popPosttableName) + " where 1 = 0", conn);
                    conn.Open();
                    OracleDataReader reader = (OracleDataReader)command.ExecuteReader();
                    DataTable schema = reader.GetSchemaTable();
                    if (schema != null)
                        result = true;

                    reader.Close();
                    conn.Close();
                }
            }
            catch(Exception ex)
            {
                _logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex.ToString());
                throw;
            }
            return result;
        }

        /// <summary>
        /// Upsert data into the MailService Inbox Table
        /// </summary>
        /// <param name="inboxTableType">Inbox Table as Data Table</param>
        /// <param name="connection">Connection String</param>
        /// <param name="emailTransport">Email Transport Object</param>
        /// <returns>Number of rows inserted</returns>
        public override int Upsert(DataTable inboxTableType, string connection, EmailTransport emailTransport)
        {
            int insertreturn = 0;
            OracleConnection conn = null;
            try
            {
                // Columns come from InboxColMapping rather than from the DataTable's columns, and
                // the placeholders are numbered in the same order. Mappings Subject and Sender
                // give ("SUBJECT","SENDER") VALUES (:p0,:p1).
                string col = string.Join(",", emailTransport.InboxColMapping.Select(c => { return QuoteName(c.DatabaseColumn); }));
                string val = string.Join(",", emailTransport.InboxColMapping.Select((c, index) => ":p" + index));

                using (conn = new OracleConnection(connection))
                {
                    OracleCommand command = new OracleCommand(@"INSERT INTO " + QuoteName(emailTransport.PopTable) + "(" + col + ") VALUES (" + val + ")", conn);
                    int paramIndex = 0;
                    foreach (var c in emailTransport.InboxColMapping)
                    {
                        // Only the first row supplies values, each converted to a string, with
                        // DBNull becoming an empty string. The DataTable needs a column named
                        // after each mapped DatabaseColumn, and an empty table throws here.
                        command.Parameters.Add(new OracleParameter("p" + paramIndex, inboxTableType.Rows[0][c.DatabaseColumn].ToString()));
                        paramIndex++;
                    }
                    conn.Open();
                    // Returns Oracle's affected row count for this single insert.
                    insertreturn = command.ExecuteNonQuery();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex.ToString());
                throw;
            }
            return insertreturn;
        }

        /// <summary>
        /// Test Connection for OracleDB
        /// </summary>
        /// <param name="conn">Client Connection Object</param>
        /// <returns>true if successful</returns>
        public override bool TestConnection(ClientConnection conn)
        {
            bool result = false;
            try
            {
                string connectionString;
                // Only the non-override path goes through UpdateClientConnectionForTesting before
                // the string is built; an override string is decrypted directly.
                if (!conn.ConnStrOverride)
                {
                    UpdateClientConnectionForTesting(conn);
                    connectionString = GetConnectionString(conn);

                }
                else {
                    connectionString = AESCryption.DecryptStringAES(conn.ConnStrData);
                }


                using (OracleConnection oracleConn = new OracleConnection(connectionString))
                {
                    try
                    {
                        oracleConn.Open();
                        // The result becomes true only if Open succeeds. Any failure is logged and
                        // rethrown, so the method never returns false.
                        result = true;
                    }
                    catch (OracleException x)
                    {
                        throw (x);
                    }
                    finally
                    {
                        oracleConn.Close();
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, "TestConnection", ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, "TestConnection");
            }
        }

        public override DatabaseReader GetDatabaseReader()
        {
            // Built from the settings in _clientConn. The connection is opened here and not closed
            // by this method, so it stays open for the returned reader.
            var conn = new OracleConnection(GetConnectionString(_clientConn));
            conn.Open();
            return new DatabaseReader(conn);
        }

        /// <summary>
        /// Quotes each part of a (possibly schema qualified) Oracle name, keeping Oracle's upper case rule for unquoted parts
        /// </summary>
        private static string QuoteName(string name)
        {
            // Each dot-separated part is trimmed. A part wrapped in double quotes keeps its case,
            // and other parts are upper-cased as Oracle does for unquoted names. app.Inbox becomes
            // "APP"."INBOX", and "Mixed".tbl becomes "Mixed"."TBL".
            return string.Join(".", name.Split('.').Select(part =>
            {
                var p = part.Trim();
                if (p.Length > 1 && p.StartsWith("\"") && p.EndsWith("\""))
                    p = p.Substring(1, p.Length - 2);
                else
                    p = p.ToUpperInvariant();
                // An empty part, as in "a..b", or a leftover double quote rejects the whole name,
                // so no raw quote reaches the SQL text.
                if (p.Length == 0 || p.Contains("\""))
                    throw new ArgumentException("Invalid identifier: " + name);
                return "\"" + p + "\"";
            }));
        }


    }
}
