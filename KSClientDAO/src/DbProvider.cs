/*
 * Base repository that reaches client databases through ADO.NET provider factories chosen by the
 * client connection's DataProvider name; subclasses override connection building and opening for
 * specific drivers. GetConnectionString turns a ClientConnection into a connection string,
 * decrypting stored values; GetConnection opens it; ExecuteCommand, CheckTableExists, Upsert and
 * TestConnection build on those two. The conn and cmd fields hold the most recently opened
 * connection and command, so each new call replaces them and CloseConnection acts only on the
 * latest one. _clientConn comes from the constructor or from the last GetConnectionString call,
 * and CheckTableExists, Upsert and GetDatabaseReader read its provider, so one of those must run
 * first. Property names read from app settings let UpdateClientConnectionForTesting copy matching
 * connection properties into the ClientConnection's named fields.
 */
using DatabaseSchemaReader;
using KSContracts;
using MitaVel;
using KSEnum;
using GarbeTec;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Linq;
using System.Data.Odbc;
using KSDAO;
using System.Reflection;


namespace KSClientDAO
{
    /// <summary>
    /// Provides methods to perform database operations using various data providers.
    /// </summary>
    public class DbProvider : IDbRepository
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="DbProvider"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public DbProvider(IKSLogger logger)
        {
            _className = "DbProvider";
            _logger = logger;
            _utilityDao = new UtilityDAO(logger);
            FillConnPropertiesFromConfigFile();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DbProvider"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="conn">The client connection.</param>
        public DbProvider(IKSLogger logger, ClientConnection conn = null) : this(logger)
        {
            // Stores the connection whose DataProvider CheckTableExists, Upsert and
            // GetDatabaseReader use; it may be null here and set later by GetConnectionString.
            _clientConn = conn;
            _logger = logger;
            _utilityDao = new UtilityDAO(logger);
            FillConnPropertiesFromConfigFile();
        }

        /// <summary>
        /// Fills the connection properties from the configuration file.
        /// </summary>
        public void FillConnPropertiesFromConfigFile()
        {
            // Each app setting is parsed by UtilityDAO into key/value entries; the common, ODBC
            // and Oracle lists are refreshed together on every call.
            _commonConnectionProperties = _utilityDao.GetConfigurationConnectionProperties(ConfigurationManager.AppSettings["CommonConnectionProperties"]);
            _odbcConnectionProperties = _utilityDao.GetConfigurationConnectionProperties(ConfigurationManager.AppSettings["OdbcConnectionProperties"]);
            _oracleConnectionProperties = _utilityDao.GetConfigurationConnectionProperties(ConfigurationManager.AppSettings["OracleConnectionProperties"]);
            // Keys match exactly and case-sensitively, FirstOrDefault keeps the first of duplicate
            // keys, and a missing key leaves the property name null, so that name then matches
            // nothing in UpdateClientConnectionForTesting.
            UserProperty = _commonConnectionProperties.FirstOrDefault(config => config.Key.Equals("user"))?.Value;
            PasswordProperty = _commonConnectionProperties.FirstOrDefault(config => config.Key.Equals("password"))?.Value;
            ServerProperty = _commonConnectionProperties.FirstOrDefault(config => config.Key.Equals("server"))?.Value;
            DatabaseProperty = _commonConnectionProperties.FirstOrDefault(config => config.Key.Equals("database"))?.Value;
            DsnProperty = _odbcConnectionProperties.FirstOrDefault(config => config.Key.Equals("dsn"))?.Value;
            DriverProperty = _odbcConnectionProperties.FirstOrDefault(config => config.Key.Equals("driver"))?.Value;
        }

        #region Protected/Private Functions
        /// <summary>
        /// Gets the connection for the specified provider.
        /// </summary>
        /// <param name="provider">The provider.</param>
        /// <param name="connStr">The connection string.</param>
        /// <returns>The database connection.</returns>
        protected virtual IDbConnection GetConnection(string provider, string connStr)
        {
            string MethodName = "GetConnection";
            _logger.EntryMessage(_className, MethodName);
            // The provider string must be an invariant name registered with DbProviderFactories,
            // otherwise GetFactory throws before any connection exists.
            DbProviderFactory pFactory = DbProviderFactories.GetFactory(provider);
            conn = pFactory.CreateConnection();
            conn.ConnectionString = connStr;
            // The connection is opened before it is returned and also kept in the conn field for
            // CloseConnection.
            conn.Open();
            _logger.ExitMessage(_className, MethodName);
            return conn;
        }

        /// <summary>
        /// Executes the command with the specified connection string, client connection, and query string.
        /// </summary>
        /// <param name="_connStr">The connection string.</param>
        /// <param name="clientConnection">The client connection.</param>
        /// <param name="queryString">The query string.</param>
        /// <returns>The data reader.</returns>
        public virtual IDataReader ExecuteCommand(string _connStr, ClientConnection clientConnection, string queryString)
        {
            string MethodName = "ExecuteCommand";
            try
            {
                _logger.EntryMessage(_className, MethodName);
                // The connection stays open after this method returns because the returned reader
                // needs it; CloseConnection closes it through the conn field.
                conn = GetConnection(clientConnection.DataProvider, _connStr);
                cmd = conn.CreateCommand();
                cmd.CommandText = queryString;
                cmd.CommandType = CommandType.Text;
                // The timeout is derived from the client connection's CommandTimeout setting by
                // NumericUtility.
                cmd.CommandTimeout = NumericUtility.GetCommandTimeout(clientConnection.CommandTimeout);
            }
            catch (Exception e)
            {
                _logger.Error(_className, MethodName, e);
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, MethodName);
            }
            // Runs after the finally block, so an exception thrown while executing the query
            // reaches the caller without the Error log above.
            return cmd.ExecuteReader();
        }

        /// <summary>
        /// Closes the current database connection.
        /// </summary>
        public void CloseConnection()
        {
            string MethodName = "CloseConnection";
            try
            {
                _logger.EntryMessage(_className, MethodName);
                // Skipping an already closed or never opened connection lets this be called
                // repeatedly.
                if (conn != null && conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                return;
            }
            catch (Exception e)
            {
                // Close failures are logged and not rethrown, so callers cannot tell whether the
                // connection closed.
                _logger.Error(_className, MethodName, e.ToString());
                return;
            }
            finally
            {
                _logger.ExitMessage(_className, MethodName);
            }
        }

        /// <summary>
        /// Builds the text only, for example ("Status", "Orders") gives "SELECT DISTINCT Status
        /// FROM Orders"; names are inserted as given with no quoting.
        /// </summary>
        public string GetDistinctColumnQuery(string columnName, string tableName)
        {
            string methodName = "GetDistinctColumnQuery";
            string query = string.Empty;
            try
            {
                _logger.EntryMessage(_className, methodName);
                query = "SELECT DISTINCT " + columnName + " FROM " + tableName;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                return query;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
            return query;
        }

        /// <summary>
        /// Joins the names with commas, for example ({"Id","Name"}, "T") gives "SELECT Id,Name FROM
        /// T"; a null or empty array gives an empty string.
        /// </summary>
        public string GetMultiColumnQuery(string[] columnNames, string tableName)
        {
            string methodName = "GetMultiColumnQuery";
            string query = string.Empty;
            try
            {
                _logger.EntryMessage(_className, methodName);
                // Check if columnNames is null or empty
                if (columnNames == null || columnNames.Length == 0)
                {
                    return query;
                }
                query = "SELECT ";
                query += string.Join(",", columnNames);

                // Append the table name
                query += " FROM " + tableName;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                return query;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
            return query;
        }

        public virtual string GetConnectionString(ClientConnection conn)
        {
            string MethodName = "GetConnectionString";
            string connectionString = string.Empty;
            // Side effect: this connection becomes _clientConn, which later CheckTableExists,
            // Upsert and GetDatabaseReader use for the provider name.
            _clientConn = conn;
            // Created before the try block, so an unknown provider name throws without the Error
            // log.
            DbConnectionStringBuilder connStrBuilder = DbProviderFactories.GetFactory(conn.DataProvider).CreateConnectionStringBuilder();
            try
            {
                _logger.EntryMessage(_className, MethodName);
                // The override branch uses the whole decrypted string and ignores Properties.
                if (conn.ConnStrOverride)  // connectionstring has been entered manually by the user
                {
                    connectionString = AESCryption.DecryptStringAES(conn.ConnStrData);
                }
                else if (connStrBuilder != null)  // Use ConnectionStringBuilder
                {
                    // A null Properties list throws here; the exception is logged and rethrown.
                    foreach (ConnectionProperty c in conn.Properties)
                    {
                        string determineValue = c.Encrypted ? AESCryption.DecryptStringAES(c.Value) : c.Value;
                        connStrBuilder.Add(c.Name, determineValue); // If values are encrypted, decrypt them and then create connectionstring
                    }
                    // The builder formats the added pairs itself, for example Server=db1 and
                    // Database=sales become a string containing both entries.
                    connectionString = connStrBuilder.ConnectionString;
                }
                else if (conn.Properties != null && conn.Properties.Any())
                {
                    // Manual join used only when the factory gives no builder: properties
                    // ("server","db1") and ("database","x") give "server=db1;database=x", with
                    // values neither quoted nor escaped.
                    ConnectionProperty kp = conn.Properties[0];
                    string value = kp.Encrypted ? AESCryption.DecryptStringAES(kp.Value) : kp.Value;
                    connectionString = kp.Name + '=' + value;
                    for (int i = 1; i < conn.Properties.Count; i++)
                    {
                        kp = conn.Properties[i];
                        value = kp.Encrypted ? AESCryption.DecryptStringAES(kp.Value) : kp.Value;
                        connectionString = connectionString + ';' + kp.Name + '=' + value;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, MethodName, ex.ToString());
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, MethodName);
            }
            // Empty when no branch produced a string, which makes TestConnection return false
            // without opening anything.
            return connectionString;
        }

        /// <summary>
        /// Requires _clientConn to be set; the query returns no rows, so it only checks that the
        /// table can be read, returning true on success and otherwise throwing, never returning
        /// false.
        /// </summary>
        public virtual bool CheckTableExists(string tableName, string connectionString)
        {
            bool retVal = false;

            try
            {
                if (_clientConn == null)
                {
                    throw new Exception("Data Provider has not been initialized.");
                }

                string Sql = "select * from " + tableName + " where 1 = 0";
                ExecuteCommand(connectionString, _clientConn, Sql);
                retVal = true;

            }
            catch (Exception ex)
            {
                _logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex.ToString());
                throw;
            }
            return retVal;
        }

        public virtual int Upsert(DataTable table, string connectionString, EmailTransport emailTransport)
        {
            int retVal = 0;
            // The column list and the @-prefixed placeholder list both come from InboxColMapping
            // in the same order, for example columns Subject,Body give "@Subject,@Body".
            string strTest = string.Join(",", emailTransport.InboxColMapping.Select(c => c.DatabaseColumn));

            string strSql = string.Join(",", emailTransport.InboxColMapping.Select(c => string.Format("@{0}", c.DatabaseColumn)));



            try
            {

                // A table name without a dot gets the "dbo." schema, so "Inbox" becomes dbo.Inbox
                // while "mail.Inbox" is used unchanged.
                string strQuery = $@"INSERT INTO {(emailTransport.PopTable.Contains(".") ? "" : "dbo.")}{emailTransport.PopTable}({strTest}) VALUES ({strSql})";

                // Uses the provider of _clientConn, so GetConnectionString or the constructor must
                // have set it.
                conn = GetConnection(_clientConn.DataProvider, connectionString);

                cmd = conn.CreateCommand();
                cmd.CommandText = strQuery;
                cmd.CommandType = CommandType.Text;

                foreach (DataRow row in table.Rows)
                {
                    // Parameters are rebuilt for each row; they are named after the DataTable's
                    // columns, so those names must match the mapping's DatabaseColumn values for
                    // the placeholders to bind.
                    cmd.Parameters.Clear();
                    foreach (DataColumn column in table.Columns)
                    {

                        var dbParam = cmd.CreateParameter();
                        dbParam.ParameterName = "@" + column.ColumnName;
                        dbParam.Value = row[column];
                        cmd.Parameters.Add(dbParam);
                    }
                    // Returns the sum of affected rows over all rows, for example 3 rows each
                    // inserting 1 gives 3.
                    retVal += cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, MethodBase.GetCurrentMethod().Name, e.ToString());
                throw;
            }
            finally
            {
                conn.Close();
            }
            return retVal;
        }

        public virtual bool TestConnection(ClientConnection conn)
        {
            bool retVal = false;
            string methodName = "TestConnection";

            try
            {
                // Building the string also sets _clientConn to conn, which the next line relies on
                // for the provider name.
                string connectionString = GetConnectionString(conn);

                if (!string.IsNullOrEmpty(connectionString))
                {
                    var connection = GetConnection(_clientConn.DataProvider, connectionString);

                    if (connection != null)
                    {
                        retVal = true;
                        // Closes the connection just opened, since GetConnection also stored it in
                        // the conn field.
                        CloseConnection();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
            return retVal;
        }

        public virtual DatabaseReader GetDatabaseReader()
        {
            var connectionString = GetConnectionString(_clientConn);

            // DatabaseReader from DatabaseSchemaReader is given the connection string and provider
            // name of _clientConn.
            DatabaseReader dbReader = new DatabaseReader(connectionString, _clientConn.DataProvider);
            return dbReader;
        }
        #endregion

        /// <summary>
        /// Copies connection properties into the ClientConnection's named fields when a property's
        /// name matches a configured name, ignoring case; values are decrypted first when flagged,
        /// and the first matching branch in this order wins.
        /// </summary>
        protected void UpdateClientConnectionForTesting(ClientConnection connection)
        {
            foreach (ConnectionProperty property in connection.Properties)
            {
                if (property.Name.Equals(UserProperty, StringComparison.CurrentCultureIgnoreCase))
                {
                    connection.Username = property.Encrypted ? AESCryption.DecryptStringAES(property.Value) : property.Value;
                }
                else if (property.Name.Equals(PasswordProperty, StringComparison.CurrentCultureIgnoreCase))
                {
                    connection.Password = property.Encrypted ? AESCryption.DecryptStringAES(property.Value) : property.Value;
                }
                else if (property.Name.Equals(ServerProperty, StringComparison.CurrentCultureIgnoreCase))
                {
                    connection.Server = property.Encrypted ? AESCryption.DecryptStringAES(property.Value) : property.Value;
                }
                else if (property.Name.Equals(DatabaseProperty, StringComparison.CurrentCultureIgnoreCase))
                {
                    connection.Database = property.Encrypted ? AESCryption.DecryptStringAES(property.Value) : property.Value;
                }
                else if (property.Name.Equals(DriverProperty, StringComparison.CurrentCultureIgnoreCase))
                {
                    connection.Driver = property.Encrypted ? AESCryption.DecryptStringAES(property.Value) : property.Value;
                }
                else if (property.Name.Equals(DsnProperty, StringComparison.CurrentCultureIgnoreCase) || property.Name.Equals(OdbcDsnProperty, StringComparison.CurrentCultureIgnoreCase))
                {
                    connection.Dsn = property.Encrypted ? AESCryption.DecryptStringAES(property.Value) : property.Value;
                }
            }
        }

        /// <summary>
        /// Helper that parses the configuration settings into connection property lists.
        /// </summary>
        private readonly UtilityDAO _utilityDao;
        private List<ConfigConnectionProperty> _commonConnectionProperties = new List<ConfigConnectionProperty>();
        private List<ConfigConnectionProperty> _odbcConnectionProperties = new List<ConfigConnectionProperty>();
        private List<ConfigConnectionProperty> _oracleConnectionProperties = new List<ConfigConnectionProperty>();

        /// <summary>
        /// Written into every log message; each subclass constructor overwrites it with its own
        /// name.
        /// </summary>
        protected string _className;
        /// <summary>
        /// These hold the property names read from configuration, not the values;
        /// UpdateClientConnectionForTesting compares connection property names against them.
        /// </summary>
        protected string UserProperty;
        protected string PasswordProperty;
        protected string ServerProperty;
        protected string DatabaseProperty;
        protected string DriverProperty;
        protected string DsnProperty;
        protected string ProviderProperty;
        protected string OdbcDsnProperty;

        protected IKSLogger _logger;
        protected ClientConnection _clientConn;
        /// <summary>
        /// Shared by GetConnection, ExecuteCommand, Upsert and CloseConnection, so overlapping
        /// calls on one instance replace each other's connection and command.
        /// </summary>
        protected IDbConnection conn;
        protected IDbCommand cmd;

        public IEventExecutionContext ExecutionContext { get; set; }
    }
}
