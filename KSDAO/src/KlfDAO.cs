/*
 * Reads and writes linked server records, and creates SQL Server linked servers and databases from
 * them. Each data method runs its own stored procedure through KSSQLHelper, on a connection built
 * from the inherited connection string. Each method logs entry and exit under _className and
 * closes its reader and connection in finally. On an exception it logs and rethrows, except
 * DeleteLinkedServer, which only logs. Linked table names travel as one string joined by the 0x01
 * control character: SaveLinkedServer joins them and GetLinkedServers splits them back.
 * CreateDatabaseFromLinkedServer stores the per-table errors it receives through
 * UpdateErrorInformation, and GetLinkedServers later returns them as TableLogs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using KSContracts;
using KSLogger;
using MitaVel;
using KSEnum;

namespace KSDAO
{
    /// <summary>
    /// Adds no fields of its own and relies on the base class for _logger, _connectionString and
    /// _ksVersion.
    /// </summary>
    public class KlfDAO : KSDAOBase
    {
        public KlfDAO(IKSLogger logger) : base(logger) 
        {
            // Sets the class name that every entry, exit and error log message in this class is
            // tagged with.
            _className = "KlfDAO";
        }

        /// <summary>
        /// Builds one LinkedServer per row of dbo.getLinkedServers and returns an empty list when
        /// the procedure yields no rows.
        /// </summary>
        public List<LinkedServer> GetLinkedServers(int userSessionId)
        {
            string methodName = "GetLinkedServers";
            _logger.EntryMessage(_className, methodName);
            List<LinkedServer> linkedServers = new List<LinkedServer>();
            SqlConnection cnn = null;
            SqlDataReader rdr = null;
            try
            {
                cnn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getLinkedServers", cnn);
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    using (rdr)
                    {
                        while (rdr.Read())
                        {
                            // Read first because it is split into a list below rather than copied
                            // as is.
                            string linkedTables = readString(rdr, "linked_tables", "");
                            LinkedServer linkedServer = new LinkedServer()
                            {
                                Id = readInt(rdr, "id", -1),
                                Name = readString(rdr, "name", ""),
                                OdbcDsn = readString(rdr, "odbc_dsn", ""),
                                LinkedTables = linkedTables.Split(new string[] { "\x01" },StringSplitOptions.None).ToList(),
                                CompanyPrefix = readString(rdr,"company_prefix",""),
                                CreatedBy = readString(rdr, "created_user", ""),
                                ModifiedBy = readString(rdr, "changed_user", ""),
                                CreateDate = readDateTime(rdr, "created_dt"),
                                ModifiedDate = readDateTime(rdr, "changed_dt"),                                
                                SqlServerName = readString(rdr, "sql_servername", ""),
                                SqlUserName = readString(rdr, "sql_username", ""),
                                SqlPassword = readString(rdr, "sql_password", ""),
                                TableLogs = readString(rdr, "error_information", ""),
                                IsEditable = true
                            };
                            linkedServers.Add(linkedServer);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                // The reader may still be null if the connection or ExecuteReader failed, so it is
                // closed only when it was created.
                if (rdr != null)
                    rdr.Close();
                KSSQLHelper.CloseSQLConnection(cnn);
                _logger.ExitMessage(_className, methodName);
            }
            return linkedServers;
        }

        /// <summary>
        /// Returns one name per row of dbo.getLinkedServerTables for the given linked server, or an
        /// empty list when no rows come back.
        /// </summary>
        public List<string> GetLinkedServerTables(string linkedServerName)
        {
            string methodName = "GetLinkedServerTables";
            _logger.EntryMessage(_className, methodName);
            List<string> linkedTables = new List<string>();
            SqlDataReader rdr = null;
            SqlConnection cnn = null;
            try
            {
                cnn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getLinkedServerTables", cnn);                
                cmd.Parameters.Add("@LinkedServer", SqlDbType.NVarChar).Value = linkedServerName;                
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        linkedTables.Add(readString(rdr, "tableName", ""));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                if (rdr != null)
                    rdr.Close();
                KSSQLHelper.CloseSQLConnection(cnn);
                _logger.ExitMessage(_className, methodName);
            }
            return linkedTables;
        }
        /// <summary>
        /// Builds a database named after the linked server from its selected tables and returns one
        /// message per table the procedure reports as failed. An empty list means no errors were
        /// reported.
        /// </summary>
        public List<string> CreateDatabaseFromLinkedServer(LinkedServer linkedServer)
        {
            string methodName = "CreateDatabaseFromLinkedServer";
            SqlDataReader rdr = null;
            SqlConnection cnn = null;
            List<string> missingTables = new List<string>();
            try
            {
                _logger.EntryMessage(_className, methodName);
                cnn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.createDatabaseFromLinkedServer", cnn);
                cmd.Parameters.Add("@dataBaseName", SqlDbType.NVarChar).Value = linkedServer.Name;
                // A timeout of 0 lets ADO.NET wait without limit, since copying every linked table
                // can outlast the default command timeout.
                cmd.CommandTimeout = 0;
                // One-column table that is sent to the procedure as a table-valued parameter;
                // AddWithValue with a DataTable makes it a structured parameter.
                DataTable linkedTables = new DataTable();
                linkedTables.Columns.Add("tableName", typeof(string));
                if (linkedServer.LinkedTables != null)
                {
                    foreach (string table in linkedServer.LinkedTables)
                    {
                        // Drops the empty entries that splitting an empty or trailing-separator
                        // string produces, so only real table names reach the procedure.
                        if(!string.IsNullOrWhiteSpace(table))
                            linkedTables.Rows.Add(new object[] {table});
                    }
                }
                cmd.Parameters.AddWithValue("@linkedTables", linkedTables);
                // An empty or null prefix is sent as null rather than as an empty string.
                cmd.Parameters.Add("@trackColumnPrefix", SqlDbType.NVarChar).Value = !string.IsNullOrEmpty(linkedServer.CompanyPrefix)
                    ? linkedServer.CompanyPrefix : null;
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        // Each row becomes text such as "Table: Orders; Error Message: ..." from
                        // the tableName and Error columns.
                        missingTables.Add("Table: " + readString(rdr, "tableName", "") 
                            + "; Error Message: " + readString(rdr, "Error", ""));
                    }
                }
                // Runs even when no errors came back; the join then gives an empty string, which
                // is written as the stored error information. A failure here is logged and
                // rethrown like one from the main procedure.
                UpdateErrorInformation(linkedServer.Id, string.Join("\n", missingTables));
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                if (rdr != null)
                    rdr.Close();
                KSSQLHelper.CloseSQLConnection(cnn);
                _logger.ExitMessage(_className, methodName);
            }
            return missingTables;
        }
        /// <summary>
        /// Writes the error text for one linked server id and returns the procedure's scalar as an
        /// int. Convert.ToInt32 gives 0 for a null result and throws on DBNull.
        /// </summary>
        public int UpdateErrorInformation(int linkedServerId, string errorInformation)
        {
            string methodName = "UpdateErrorInformation";
            int linkedServerIdOut = -1;
            SqlConnection cnn = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                cnn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.updateLinkedServerError", cnn);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = linkedServerId;
                cmd.Parameters.Add("@errorInformation", SqlDbType.NVarChar).Value = errorInformation;

                linkedServerIdOut = Convert.ToInt32(cmd.ExecuteScalar());                
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(cnn);
                _logger.ExitMessage(_className, methodName);
            }
            return linkedServerIdOut;
        }
        /// <summary>
        /// Inserts or updates a linked server record, writes the id returned by the procedure back
        /// onto the object, and returns it.
        /// </summary>
        public int SaveLinkedServer(LinkedServer linkedServer)
        {
            string methodName = "SaveLinkedServer";
            SqlConnection cnn = null;
            int linkedServerId = -1;
            try
            {
                _logger.EntryMessage(_className, methodName);
                cnn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.saveLinkedServer", cnn);
                // New records are always sent with id -1, whatever Id the object held, so the
                // procedure does not match an existing row by a leftover id.
                if (linkedServer.IsNew) { linkedServer.Id = -1; }
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = linkedServer.Id;
                cmd.Parameters.Add("@isNew", SqlDbType.Bit).Value = linkedServer.IsNew;
                cmd.Parameters.Add("@name", SqlDbType.NVarChar).Value = linkedServer.Name;
                cmd.Parameters.Add("@user", SqlDbType.NVarChar).Value = linkedServer.ModifiedBy;
                cmd.Parameters.Add("@odbcDsn", SqlDbType.NVarChar).Value = linkedServer.OdbcDsn;
                if (linkedServer.LinkedTables != null)
                {
                    // Joins with the same 0x01 separator that GetLinkedServers splits on, e.g.
                    // ["a","b"] is stored as "a\x01b".
                    cmd.Parameters.Add("@linkedTables", SqlDbType.NVarChar).Value = string.Join("\x01", linkedServer.LinkedTables);
                }
                else 
                {
                    // A null list cannot be joined, so it is passed through SetValue instead.
                    cmd.Parameters.Add("@linkedTables", SqlDbType.NVarChar).Value = SetValue(linkedServer.LinkedTables);
                }
                cmd.Parameters.Add("@companyPrefix", SqlDbType.NVarChar).Value = SetValue(linkedServer.CompanyPrefix);
                cmd.Parameters.Add("@sqlServerName", SqlDbType.NVarChar).Value = GarbeTec.StringUtility.GetDefaultString(linkedServer.SqlServerName);
                cmd.Parameters.Add("@sqlUserName", SqlDbType.NVarChar).Value = GarbeTec.StringUtility.GetDefaultString(linkedServer.SqlUserName);
                cmd.Parameters.Add("@sqlPassword", SqlDbType.NVarChar).Value = GarbeTec.StringUtility.GetDefaultString(linkedServer.SqlPassword);
                // The same version value is passed for both the created and changed version.
                cmd.Parameters.Add("@created_version", SqlDbType.NVarChar).Value = _ksVersion;
                cmd.Parameters.Add("@changed_version", SqlDbType.NVarChar).Value = _ksVersion;
                // Sends TableLogs as the error information, so saving keeps whatever table errors
                // the object currently carries.
                cmd.Parameters.Add("@errorInformation", SqlDbType.NVarChar).Value = linkedServer.TableLogs;

                linkedServerId = Convert.ToInt32(cmd.ExecuteScalar());
                // Written back so a new record's object holds its database id after saving.
                linkedServer.Id = linkedServerId;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(cnn);
                _logger.ExitMessage(_className, methodName);
            }
            return linkedServerId;
        }
        /// <summary>
        /// Asks dbo.createLinkedServer to register a server named after the record, using the
        /// record's ODBC DSN as data source and MSDASQL as provider. Returns the procedure's scalar
        /// as an int.
        /// </summary>
        public int CreateLinkedServer(LinkedServer linkedServer)
        {
            string methodName = "CreateLinkedServer";
            int success = -1;
            _logger.EntryMessage(_className, methodName);
            SqlConnection cnn = null;
            try
            {
                cnn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.createLinkedServer", cnn);
                cmd.Parameters.Add("@serverName", SqlDbType.NVarChar).Value = linkedServer.Name;
                // The product name is always sent empty.
                cmd.Parameters.Add("@productName", SqlDbType.NVarChar).Value = string.Empty;
                cmd.Parameters.Add("@providerName", SqlDbType.NVarChar).Value = "MSDASQL";
                cmd.Parameters.Add("@dataSource", SqlDbType.NVarChar).Value = linkedServer.OdbcDsn;
                success = Convert.ToInt32(cmd.ExecuteScalar());               
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(cnn);
                _logger.ExitMessage(_className, methodName);
            }
            return success;
        }
        /// <summary>
        /// Returns the procedure's scalar as a bool. A non-zero number gives true, and
        /// Convert.ToBoolean turns a null result into false.
        /// </summary>
        public bool CheckLinkedServer(string serverName)
        {
            string methodName = "CheckLinkedServer";
            bool isLinkedServerExist = false;
            _logger.EntryMessage(_className, methodName);
            SqlConnection cnn = null;
            try
            {
                cnn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.checkLinkedServer", cnn);
                cmd.Parameters.Add("@serverName", SqlDbType.NVarChar).Value = serverName;                
                isLinkedServerExist = Convert.ToBoolean(cmd.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(cnn);
                _logger.ExitMessage(_className, methodName);
            }
            return isLinkedServerExist;
        }
        /// <summary>
        /// Deletes by both record id and server name and returns the rows-affected count from
        /// ExecuteNonQuery.
        /// </summary>
        public int DeleteLinkedServer(int linkedServerId, string serverName)
        {
            string methodName = "DeleteLinkedServer";
            _logger.EntryMessage(_className, methodName);
            int count = -1;
            SqlConnection cnn = null;
            try
            {
                cnn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.deleteLinkedServer", cnn);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = linkedServerId;
                cmd.Parameters.Add("@server_name", SqlDbType.NVarChar).Value = serverName;
                count = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // The exception is logged but not rethrown, so on failure the caller receives the
                // initial -1 instead of an exception.
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(cnn);
                _logger.ExitMessage(_className, methodName);
            }
            return count;
        }
    }
}
