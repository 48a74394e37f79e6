/*
 * ODBC variant of the base repository that works with local OdbcConnection objects in using blocks
 * instead of the shared conn and cmd fields. Its connection string comes from the
 * ClientConnection's Dsn, Username, Password and related fields rather than its Properties list,
 * so TestConnection first fills those fields from the properties with the base
 * UpdateClientConnectionForTesting. A DSN is resolved against the list of ODBC sources to find its
 * driver; when it is not found, a DSN-less connection with the driver, server and database is
 * built, or an error is thrown. Upsert inserts a single row with positional ? parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;
using System.Reflection;
using System.Web;
using KSContracts;
using MitaVel;
using GarbeTec;

namespace KSClientDAO
{
    /// <summary>
    /// OdbcRepository object to support DB2
    /// </summary>
    public class OdbcRepository : DbProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OdbcRepository"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public OdbcRepository(IKSLogger logger) : base(logger)
        {
            // Name used in this class's log messages.
            _className = "OdbcRepository";
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OdbcRepository"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="conn">The client connection.</param>
        public OdbcRepository(IKSLogger logger, ClientConnection conn) : base(logger, conn)
        {
            _className = "OdbcRepository";
        }

        /// <summary>
        /// Checks whether the specified table exists.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="connection">The connection string for the database.</param>
        /// <returns>True if the table exists, false otherwise.</returns>
        public override bool CheckTableExists(string tableName, string connection)
        {
            bool retVal = false;

            try
            {
                // The where 1 = 0 query returns no rows; a readable table yields a schema and
                // true, and any failure such as a missing table is logged and rethrown.
                using (OdbcConnection conn = new OdbcConnection(connection))
                {
                    OdbcCommand cmd = new OdbcCommand("select * from " + tableName + " where 1 = 0", conn);
                    conn.Open();
                    OdbcDataReader odbcReader = cmd.ExecuteReader();
                    if (odbcReader.GetSchemaTable() != null)
                    {
                        retVal = true;
                    }
                    odbcReader.Close();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex.ToString());
                throw;
            }
            return retVal;
        }

        /// <summary>
        /// Unlike the base version this does not set _clientConn, and it reads the
        /// ClientConnection's fields rather than its Properties.
        /// </summary>
        public override string GetConnectionString(ClientConnection conn)
        {
            string methodName = "GetConnectionString";
            string connectionString = string.Empty;
            OdbcConnectionStringBuilder connStrBuilder = new OdbcConnectionStringBuilder();
            try
            {
                _logger.EntryMessage(_className, methodName);
                if (conn.ConnStrOverride)  // connectionstring has been entered manually by the user
                {
                    connectionString = AESCryption.DecryptStringAES(conn.ConnStrData);
                }
                else
                {
                    List<KSEntity> odbcSources = new List<KSEntity>();
                    // Each source is expected as text with a name and driver separated by a
                    // semicolon.
                    odbcSources = OdbcReader.GetListODBCsources(true);
                    Dictionary<string, string> lstOdbcDrivers = new Dictionary<string, string>();
                    connStrBuilder.Dsn = conn.Dsn;
                    connStrBuilder["uid"] = conn.Username;
                    connStrBuilder["pwd"] = conn.Password;
                    foreach (KSEntity source in odbcSources)
                    {
                        // Entries are split at the first semicolon, so "Sales;SQL Server" maps key
                        // "Sales" to driver "SQL Server"; entries without a semicolon are skipped,
                        // and a repeated name makes Add throw, which is logged and rethrown.
                        if (source.Text.IndexOf(";") > -1)
                        {
                            string dsnSource = source.Text.Substring(0, source.Text.IndexOf(";"));
                            string dsnText = source.Text.Substring(source.Text.IndexOf(";") + 1);
                            lstOdbcDrivers.Add(dsnSource, dsnText);
                        }
                    }
                    // A DSN found among the sources keeps Dsn, uid and pwd and adds its driver.
                    if (lstOdbcDrivers.Count > 0 && lstOdbcDrivers.ContainsKey(conn.Dsn))
                    {
                        // If we have a valid dsn, assigning it to driver for connectionString Creation.
                        connStrBuilder.Driver = lstOdbcDrivers[conn.Dsn];
                    }
                    else if (conn.DsnLess == 1)
                    {
                        // DSN-less mode drops the Dsn key and connects by driver instead.
                        connStrBuilder.Remove("Dsn");
                        // The database type "access" stores conn.Database under Dbq without a
                        // server; other types set Database and Server.
                        if (conn.DatabaseType != "access")
                        {
                            connStrBuilder["Database"] = conn.Database;
                            connStrBuilder["Server"] = conn.Server;
                        }
                        else
                        {
                            connStrBuilder["Dbq"] = conn.Database;
                        }
                        connStrBuilder.Driver = conn.Driver;
                    }
                    else
                    {
                        // Reached when the DSN is unknown and DSN-less mode is off.
                        throw new Exception("The specified DSN is not present in the ODBC sources.");
                    }
                    connectionString = connStrBuilder.ToString();
                }
            }
            catch (Exception ex)
            {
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
        /// Inserts only the first row of the table, with every value converted to a string; an
        /// empty table throws at Rows[0]. The table name is used as given, without the base class's
        /// dbo prefix.
        /// </summary>
        public override int Upsert(DataTable inboxTableType, string connection, EmailTransport emailTransport)
        {
            int retVal = 0;
            OdbcConnection conn = null;
            try
            {
                string columnNames = string.Join(",", emailTransport.InboxColMapping.Select(c => c.DatabaseColumn));

                // ODBC binds ? placeholders by position, so parameters are added below in the same
                // mapping order as the column list.
                string columnValues = string.Join(",", emailTransport.InboxColMapping.Select(c => "?"));

                using (conn = new OdbcConnection(connection))
                {
                    OdbcCommand cmd = new OdbcCommand("INSERT INTO " + emailTransport.PopTable + "(" + columnNames + ") VALUES (" + columnValues + ")", conn);
                    foreach (InboxColumnMapping c in emailTransport.InboxColMapping)
                    {
                        string initialValue = inboxTableType.Rows[0][c.DatabaseColumn].ToString();
                        cmd.Parameters.AddWithValue(c.DatabaseColumn, initialValue);
                    }
                    conn.Open();
                    // Returns the affected row count of the single insert.
                    retVal = cmd.ExecuteNonQuery();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex.ToString());
                throw;
            }
            return retVal;
        }

        /// <summary>
        /// Returns true once the connection opens; every failure is logged and rethrown rather than
        /// returned as false.
        /// </summary>
        public override bool TestConnection(ClientConnection conn)
        {
            bool retVal = false;
            try
            {
                string connectionString;
                if (!conn.ConnStrOverride)
                {
                    // Fills Username, Password, Server, Database, Driver and Dsn on the passed
                    // object from its properties, since GetConnectionString reads those fields.
                    UpdateClientConnectionForTesting(conn);
                    connectionString = GetConnectionString(conn);
                }
                else
                {
                    // An overridden connection string is decrypted and used directly, skipping DSN
                    // resolution.
                    connectionString = AESCryption.DecryptStringAES(conn.ConnStrData);
                }

                using (OdbcConnection connection = new OdbcConnection(connectionString))
                {
                    try
                    {
                        connection.Open();
                        retVal = true;
                    }
                    catch (OdbcException ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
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
            return retVal;
        }
    }
}
