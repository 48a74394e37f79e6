using System;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Reflection;
using System.Web;
using KSContracts;
using MitaVel;
using GarbeTec;

namespace KSClientDAO
{
    /// <summary>
    /// Repository for handling OLE DB connections and operations for SQL and Excel data.
    /// </summary>
    internal class OleDbRepository : DbProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OleDbRepository"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public OleDbRepository(IKSLogger logger) : base(logger)
        {
            _className = "OleDbRepository";
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OleDbRepository"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="conn">The client connection.</param>
        public OleDbRepository(IKSLogger logger, ClientConnection conn) : base(logger, conn)
        {
            _className = "OleDbRepository";
        }

        /// <summary>
        /// Gets the connection string for the specified client connection.
        /// </summary>
        /// <param name="conn">The client connection.</param>
        /// <returns>The connection string.</returns>
        public override string GetConnectionString(ClientConnection conn)
        {
            string methodName = "GetConnectionString";
            string connectionString = string.Empty;

            OleDbConnectionStringBuilder connStrBuilder = new OleDbConnectionStringBuilder();
            try
            {
                _logger.EntryMessage(_className, methodName);
                if (conn.ConnStrOverride)  // connectionstring has been entered manually by the user
                {
                    connectionString = AESCryption.DecryptStringAES(conn.ConnStrData);
                }
                else
                {
                    foreach (ConnectionProperty c in conn.Properties)
                    {
                        string determineValue = c.Encrypted ? AESCryption.DecryptStringAES(c.Value) : c.Value;

                        // This switch statement is to insure that the right keys are being sent to the data source
                        switch(c.Name)
                        {
                            case "Server Name":
                                c.Name = "Data Source";
                                break;
                            case "Database Name":
                                c.Name = "Initial Catalog";
                                break;
                            case "Username":
                                c.Name = "User Id";
                                break;
                        }

                        if (!string.IsNullOrEmpty(determineValue) && c.Name != "Initial Catalog") // Do not add empty properties. # Causing error for excel type data source
                        {
                            connStrBuilder.Add(c.Name, determineValue); // If values are encrypted, decrypt them and then create connectionstring
                        }
                    }
                    connectionString = connStrBuilder.ConnectionString;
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
        /// Checks if a specified table exists in the database.
        /// </summary>
        /// <param name="popPosttableName">The name of the table to check.</param>
        /// <param name="connection">The connection string for the database.</param>
        /// <returns>True if the table exists, otherwise false.</returns>
        public override bool CheckTableExists(string popPosttableName, string connection)
        {
            bool retVal = false;

            try
            {
                using (OleDbConnection conn = new OleDbConnection(connection))
                {
                    OleDbCommand cmd = new OleDbCommand("select * from " + popPosttableName + " where 1 = 0", conn);
                    conn.Open();
                    OleDbDataReader oleDbReader = cmd.ExecuteReader();
                    if (oleDbReader.GetSchemaTable() != null)
                    {
                        retVal = true;
                    }
                    oleDbReader.Close();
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

        public override int Upsert(DataTable inboxTableType, string connection, EmailTransport emailTransport)
        {
            OleDbConnection conn = null;
            int retVal = 0;
            try
            {
                string columnNames = string.Join(",", emailTransport.InboxColMapping.Select(c => c.DatabaseColumn));

                string columnValues = string.Join(",", emailTransport.InboxColMapping.Select(c => "?"));

                using (conn = new OleDbConnection(connection))
                {
                    OleDbCommand cmd = new OleDbCommand("INSERT INTO " + emailTransport.PopTable + "(" + columnNames + ") VALUES (" + columnValues + ")", conn);
                    foreach (InboxColumnMapping c in emailTransport.InboxColMapping)
                    {
                        string initialValue = inboxTableType.Rows[0][c.DatabaseColumn].ToString();
                        cmd.Parameters.AddWithValue(c.DatabaseColumn, initialValue);
                    }
                    conn.Open();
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

        public override bool TestConnection(ClientConnection conn)
        {
            bool retVal = false;
            try
            {
                string connectionString;
                if (!conn.ConnStrOverride)
                {
                    UpdateClientConnectionForTesting(conn);
                    connectionString = GetConnectionString(conn);
                }
                else
                {
                    connectionString = AESCryption.DecryptStringAES(conn.ConnStrData);
                }

                using (OleDbConnection connection = new OleDbConnection(connectionString))
                {
                    try
                    {
                        connection.Open();
                        retVal = true;
                    }
                    catch (OleDbException ex)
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
