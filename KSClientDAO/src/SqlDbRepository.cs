using DatabaseSchemaReader;
using KSContracts;
using MitaVel;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using GarbeTec;

namespace KSClientDAO
{
    /// <summary>
    /// DAO layer calls for SQL Server databases
    /// </summary>
    class SqlDbRepository : DbProvider
    {
        public SqlDbRepository(IKSLogger logger) : base(logger)
        {
            _className = "SqlDbRepository";
        }

        /// <summary>
        /// Constructor defined with connection and logger
        /// </summary>
        public SqlDbRepository(IKSLogger logger, ClientConnection conn) : base(logger, conn)
        {
            _className = "SqlDbRepository";
        }

        /// <summary>
        /// Get Connection String for SQL
        /// </summary>
        /// <param name="conn">ClientConnection object that has all connection data</param>
        /// <returns>Connection string</returns>
        public override string GetConnectionString(ClientConnection conn)
        {
            SqlConnectionStringBuilder cb = new SqlConnectionStringBuilder();
            var methodName = "GetConnectionString";
            var connectionString = string.Empty;

            try
            {
                _logger.EntryMessage(_className, methodName);
                // An override flag skips the builder; the stored string is decrypted and returned
                // as is.
                if (conn.ConnStrOverride)
                {
                    (connectionString = AESCryption.DecryptStringAES(conn.ConnStrData)).ToString();
                }
                else {
                    // Keeps the password out of the connection string once the connection is open.
                    cb["Persist Security Info"] = false;
                    cb["user ID"] = conn.Username;
                    cb["Password"] = conn.Password;
                    cb["Initial Catalog"] = conn.Database;
                    cb["Server"] = conn.Server;
                    connectionString = cb.ToString();
                }
                
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                // Rethrowing with "throw ex" resets the stack trace to this method.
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
                using (SqlConnection conn = new SqlConnection(connection))
                {
                    // "where 1 = 0" returns no rows, so this reads column metadata only; a missing
                    // table makes the command throw rather than return false.
                    SqlCommand command = new SqlCommand("select * from " + QuoteName(popPosttableName) + " where 1 = 0", conn);
                    conn.Open();
                    SqlDataReader reader = command.ExecuteReader();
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
            SqlConnection conn = null;
            try
            {
                var quoter = new SqlCommandBuilder();
                // Column names come from the DataTable itself, not from the inbox mapping, so the
                // table's columns must match the target table's names.
                string col = string.Join(",", inboxTableType.Columns.Cast<DataColumn>().Select(c => quoter.QuoteIdentifier(c.ColumnName)));
                // Parameter names use the column ordinal, e.g. a third column becomes "@p2".
                string val = string.Join(",", inboxTableType.Columns.Cast<DataColumn>().Select(c => string.Format("@p{0}", c.Ordinal)));
                // The table is prefixed with "dbo." only when PopTable does not already contain a
                // schema.
                string sqlInsert = $"INSERT INTO {(emailTransport.PopTable.Contains(".") ? "" : "dbo.")}{QuoteName(emailTransport.PopTable)}({col}) VALUES ({val})";

                using (conn = new SqlConnection(connection))
                {
                    using (SqlCommand command = new SqlCommand(sqlInsert, conn))
                    {
                        conn.Open();
                        // Parameters are reset for every row and the insert runs once per row.
                        foreach (DataRow r in inboxTableType.Rows)
                        {
                            command.Parameters.Clear();
                            foreach (DataColumn c in inboxTableType.Columns)
                            {
                                command.Parameters.AddWithValue("@p" + c.Ordinal, r[c]);
                            }

                            // One execution inserts one row, so the return is the sum over all
                            // rows.
                            insertreturn += command.ExecuteNonQuery();
                        }

                        conn.Close();
                    }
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
        /// Test Connection for SQLDB
        /// </summary>
        /// <param name="conn">Client Connection Object</param>
        /// <returns>true if successful</returns>
        public override bool TestConnection(ClientConnection conn)
        {
            bool result = false;
            try
            {
                string connectionString;

                // This adjusts the connection for testing before the string is built; the override
                // branch skips that step.
                if (!conn.ConnStrOverride)
                {
                    UpdateClientConnectionForTesting(conn);
                    connectionString = GetConnectionString(conn);

                }
                else {
                    connectionString = AESCryption.DecryptStringAES(conn.ConnStrData);
                }

                using (SqlConnection sqlConn = new SqlConnection(connectionString))
                {
                    try
                    {
                        // Any open failure propagates to the outer catch, so a failed test is
                        // thrown, never returned as false.
                        sqlConn.Open();
                        result = true;
                    }
                    catch (SqlException x)
                    {
                        throw (x);
                    }
                    finally
                    {
                        sqlConn.Close();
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

        /// <summary>
        /// Quotes each part of a (possibly schema qualified) SQL Server name
        /// </summary>
        private static string QuoteName(string name)
        {
            var builder = new SqlCommandBuilder();
            return string.Join(".", name.Split('.').Select(part =>
            {
                var p = part.Trim();
                // A part already in brackets is unquoted first, so it is not quoted twice.
                if (p.Length > 1 && p.StartsWith("[") && p.EndsWith("]"))
                    p = builder.UnquoteIdentifier(p);
                // QuoteIdentifier wraps the part in brackets and doubles any "]", e.g. a]b becomes
                // [a]]b].
                return builder.QuoteIdentifier(p);
            }));
        }
    }
}
