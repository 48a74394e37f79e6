/*
 * Reads and writes client connection definitions in a repository database through stored
 * procedures, and maps each connection's property rows onto ClientConnection fields. The
 * constructors load, from app settings, which property names mean user, password, server,
 * database, DSN and driver; every later mapping compares row names against those loaded names. On
 * reads, KSCrypt-encrypted values are decrypted and re-encrypted with AES before being returned.
 * On saves, AES values are decrypted and re-encrypted with KSCrypt. Each public method opens its
 * own SqlConnection and closes it in finally, while the private property overload borrows an
 * already open connection that runs with MARS. Failures are logged and then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using KSContracts;
using KSContracts.KSDAO;
using MitaVel;
using KSEnum;
using GarbeTec;

namespace KSDAO
{
    /// <summary>
    /// Data access for connection definitions. _connectionString, _logger, _className, _ksVersion
    /// and the readInt/readString/readBoolean/readDateTime/SetValue helpers used here are not
    /// declared in this class, so they come from KSDAOBase.
    /// </summary>
    public class ConnectionDAO : KSDAOBase, IConnectionDAO
    {

        /// <summary>
        /// Used only by FillConnPropertiesFromConfigFile, to turn the two connection-property app
        /// settings into key/value lists.
        /// </summary>
        private readonly UtilityDAO _utilityDao;
        /// <summary>
        /// These six fields hold repository property names, not credentials or server values.
        /// GetConnectionDetails and SetConnectionBasedOnProperties compare each
        /// ConnectionProperty.Name against them to decide which ClientConnection field a row fills.
        /// </summary>
        private string _userProperty;
        private string _passwordProperty;
        private string _serverProperty;
        private string _databaseProperty;
        /// <summary>
        /// The driver and DSN names are looked up only in the ODBC list. The other four are looked
        /// up only in the common list.
        /// </summary>
        private string _driverProperty;
        private string _dsnProperty;
        /// <summary>
        /// Both lists start empty but are replaced by FillConnPropertiesFromConfigFile during
        /// construction, so these initial instances are never read.
        /// </summary>
        private List<ConfigConnectionProperty> _commonConnectionProperties = new List<ConfigConnectionProperty>();
        private List<ConfigConnectionProperty> _odbcConnectionProperties = new List<ConfigConnectionProperty>();

        /// <summary>
        /// Passes no logger to the base. The UtilityDAO created below therefore receives whatever
        /// _logger the base leaves in place after that call.
        /// </summary>
        public ConnectionDAO(string connection)
            : base(null, connection)
        {
            // _className is the source tag passed to every logger call in this class.
            _className = "ConnectionDAO";
            _utilityDao = new UtilityDAO(_logger);
            // Must run in the constructor because both property-mapping loops rely on the name
            // fields. Without it, no repository property would be routed to Username, Password,
            // Dsn, Server, Database or Driver.
            FillConnPropertiesFromConfigFile();
        }

        /// <summary>
        /// The connection string is left to the base constructor. This overload hands its logger
        /// straight to UtilityDAO.
        /// </summary>
        public ConnectionDAO(IKSLogger logger)
            : base(logger)
        {
            _className = "ConnectionDAO";
            _utilityDao = new UtilityDAO(logger);
            FillConnPropertiesFromConfigFile();
        }

        /// <summary>
        /// Returns the configured name of the driver property, not a driver taken from any
        /// connection.
        /// </summary>
        public string DriverProperty()
        {
            return _driverProperty;
        }

        /// <summary>
        /// Property names come from the CommonConnectionProperties and OdbcConnectionProperties app
        /// settings; a missing key leaves the matching field null, and because Equals(null) is
        /// false, no property is then recognized for that role.
        /// </summary>
        public void FillConnPropertiesFromConfigFile()
        {
            // The two lists are assigned before the fields below, because every field is derived
            // from them.
            _commonConnectionProperties = _utilityDao.GetConfigurationConnectionProperties(ConfigurationManager.AppSettings["CommonConnectionProperties"]);
            _odbcConnectionProperties = _utilityDao.GetConfigurationConnectionProperties(ConfigurationManager.AppSettings["OdbcConnectionProperties"]);
            // Key matching uses string.Equals, so it is exact and case-sensitive: "User" does not
            // match "user". If a key appears twice, FirstOrDefault keeps the first entry. A
            // missing key gives null through the ?. operator.
            _userProperty = _commonConnectionProperties.FirstOrDefault(config => config.Key.Equals("user"))?.Value;
            _passwordProperty = _commonConnectionProperties.FirstOrDefault(config => config.Key.Equals("password"))?.Value;
            _serverProperty = _commonConnectionProperties.FirstOrDefault(config => config.Key.Equals("server"))?.Value;
            _databaseProperty = _commonConnectionProperties.FirstOrDefault(config => config.Key.Equals("database"))?.Value;
            _dsnProperty = _odbcConnectionProperties.FirstOrDefault(config => config.Key.Equals("dsn"))?.Value;
            _driverProperty = _odbcConnectionProperties.FirstOrDefault(config => config.Key.Equals("driver"))?.Value;            
        }

        /// <summary>
        /// Returns the connections listed for selectedUser as seen by loggedInUser, or an empty
        /// list when the procedure returns no rows. A null user throws inside the try, so the
        /// failure is logged and rethrown.
        /// </summary>
        public List<ClientConnection> GetListOfConnections(KSUser loggedInUser, KSUser selectedUser)
        {
            string methodName = "GetListOfConnections";
            var connList = new List<ClientConnection>();
            // Declared outside the try so that finally can close whatever was opened, even when a
            // later step fails.
            SqlConnection connection = null;
            SqlDataReader dr = null;
            try
            {
                _logger.EntryMessage(_className, methodName);

                // ExecuteReader is called on this connection without an Open call, so the helper
                // must hand back an open connection.
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getListOfConnections", connection);
                cmd.Parameters.Add("@loggedInUserID", SqlDbType.Int).Value = loggedInUser.Id;
                cmd.Parameters.Add("@selectedUserID", SqlDbType.Int).Value = selectedUser.Id;

                dr = cmd.ExecuteReader();
                // With no rows, the reader is left for finally to close and the empty list is
                // returned, never null.
                if (dr.HasRows)
                {
                    // The using block and the finally block both close the reader.
                    // SqlDataReader.Close on a reader that is already closed does nothing, so the
                    // double close has no effect.
                    using (dr)
                    {
                        while (dr.Read())
                        {
                            var conn = new ClientConnection();
                            // -1 is passed as readInt's default for id, and "" as readString's
                            // default for each text column.
                            conn.Id = readInt(dr, "id", -1);
                            conn.Text = readString(dr, "description", "");
                            conn.DatabaseType = readString(dr, "odbctype", "");
                            conn.DataProvider = readString(dr, "data_provider", "");
                            // IsSelected is true only when the column equals exactly 1. For
                            // example, 0, 2, or the -1 default all give false.
                            conn.IsSelected = (readInt(dr, "isSelected", -1) == 1);
                            connList.Add(conn);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the full exception text, including the stack, before rethrowing.
                _logger.Error(_className, methodName, e.ToString());
                throw e;
            }
            finally
            {
                // dr is still null when the failure happened before ExecuteReader returned.
                if (dr != null)
                {
                    dr.Close();
                }
                // The reader is closed before its connection, which is the order SqlDataReader
                // needs.
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, methodName);
            }
            return connList;
        }

        /// <summary>
        /// Fills and returns the same instance that was passed in. Only conn.Id is used as input,
        /// and every other field is overwritten from the repository. If no row comes back, the
        /// object is returned exactly as received.
        /// </summary>
        public ClientConnection GetConnectionDetails(ClientConnection conn)
        {
            string methodName = "GetConnectionDetails";
            SqlConnection connection = null;
            SqlDataReader dr = null;
            
            try
            {
                _logger.EntryMessage(_className, methodName);

                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getConnectionDetails", connection);
                // A null conn throws here, inside the try, and is logged before being rethrown.
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = conn.Id;
                dr = cmd.ExecuteReader();
                // With no matching row, none of the assignments below run, so the caller's field
                // values survive.
                if (dr.HasRows)
                {
                    using (dr)
                    {
                        // The id is expected to match a single row; if several rows came back,
                        // each would overwrite the same object and the last one would win.
                        while (dr.Read())
                        {
                            // Id is rewritten from the row, so it ends up as -1 only if the column
                            // reads as missing.
                            conn.Id = readInt(dr, "ID", -1);
                            conn.Text = readString(dr, "Description", "");
                            conn.Epak_id = readInt(dr, "epak_id", -1);
                            // Opens a separate connection for the property query because this
                            // method's reader is still open on its own connection without MARS.
                            conn.Properties = GetConnectionProperties(conn.Id);

                            // Each property goes through an if/else chain, so only the first
                            // matching name applies. For example, if the user and DSN settings
                            // named the same property, it would fill only Username. Encrypted
                            // properties that match none of the names are still converted to AES
                            // in the final branch.
                            foreach (ConnectionProperty property in conn.Properties)
                            {
                                // Property names are matched against the names read from
                                // configuration, so renaming a property in the repository without
                                // updating CommonConnectionProperties or OdbcConnectionProperties
                                // leaves the matching field unset.
                                if (property.Name.Equals(_userProperty))
                                {
                                    // Encrypted user values are converted from the repository's
                                    // encryption to AES, and the property itself is overwritten
                                    // with the AES value so callers never receive the repository
                                    // ciphertext.
                                    if (property.Encrypted)
                                    {
                                       conn.Username = KSCrypt.DecryptUser(property.Value);
                                        conn.Username = AESCryption.EncryptStringAES(conn.Username);
                                        property.Value = conn.Username;
                                    }
                                    else
                                    {
                                        // An unencrypted username is still returned AES-encrypted,
                                        // so Username is always AES output whether or not the
                                        // stored row was encrypted; the property value itself
                                        // stays plain in this case.
                                        conn.Username = AESCryption.EncryptStringAES(property.Value);
                                    }
                                }
                                else if (property.Name.Equals(_passwordProperty))
                                {
                                    // Mirrors the user branch, except that the repository value is
                                    // decoded with DecryptPassword. Every other encrypted property
                                    // in this loop is decoded with DecryptUser.
                                    if (property.Encrypted)
                                    {
                                        conn.Password = KSCrypt.DecryptPassword(property.Value);
                                        conn.Password = AESCryption.EncryptStringAES(conn.Password);
                                        property.Value = conn.Password;
                                    }
                                    else
                                    {
                                        // Password is always returned AES-encrypted. The property
                                        // row keeps its plain value here, just as in the
                                        // unencrypted user branch.
                                        conn.Password = AESCryption.EncryptStringAES(property.Value);
                                        
                                    }                                 
                                }
                                else if (property.Name.Equals(_dsnProperty))
                                {
                                    // DSN, server, database and driver are exposed in plain text
                                    // on the connection object, but an encrypted property value is
                                    // replaced with its AES form.
                                    if (property.Encrypted)
                                    {
                                        conn.Dsn = KSCrypt.DecryptUser(property.Value);
                                        property.Value = AESCryption.EncryptStringAES(conn.Dsn);
                                    }
                                    else
                                    {
                                        conn.Dsn = property.Value;
                                    }
                                  
                                }
                                else if (property.Name.Equals(_serverProperty))
                                {
                                    if (property.Encrypted)
                                    {
                                        conn.Server = KSCrypt.DecryptUser(property.Value);
                                        property.Value = AESCryption.EncryptStringAES(conn.Server);
                                    }
                                    else
                                    {
                                        conn.Server = property.Value;
                                    }
                                   
                                }
                                else if (property.Name.Equals(_databaseProperty))
                                {
                                    if (property.Encrypted)
                                    {
                                        conn.Database = KSCrypt.DecryptUser(property.Value);
                                        property.Value = AESCryption.EncryptStringAES(conn.Database);
                                    }
                                    else
                                    {
                                        conn.Database = property.Value;
                                    }
                                  
                                }
                                else if (property.Name.Equals(_driverProperty))
                                {
                                    if (property.Encrypted)
                                    {
                                        conn.Driver = KSCrypt.DecryptUser(property.Value);
                                       property.Value = AESCryption.EncryptStringAES(conn.Driver);
                                    }
                                    else
                                    {
                                        conn.Driver = property.Value;
                                    }                                  
                                }
                                else if (property.Encrypted)
                                {
                                    // A property whose name is not one of the six configured names
                                    // fills no field. If it is encrypted, its value is still
                                    // converted to AES, so the returned Properties list holds no
                                    // KSCrypt ciphertext.
                                    property.Value = KSCrypt.DecryptUser(property.Value);                                  
                                    property.Value = AESCryption.EncryptStringAES(property.Value);
                                }
                            }
                            // These columns are read after the property loop. That works because
                            // GetConnectionProperties used its own connection and left this
                            // reader's position unchanged.
                            conn.WithDbOwnerType = readInt(dr, "type", -1);
                            conn.DsnLess = readInt(dr, "dsnless", -1);
                            conn.DatabaseType = readString(dr, "odbctype", "");
                            conn.DateChar = readString(dr, "date_char", "");
                            conn.Alias_char_left = readString(dr, "alias_char_left", "");
                            conn.Alias_char_right = readString(dr, "alias_char_right", "");
                            conn.As_char = readString(dr, "as_char", "");
                            // The stored timeout goes through GetCommandTimeout, so a missing
                            // value read as -1 is normalized there and does not go straight onto
                            // the connection.
                            conn.CommandTimeout = readInt(dr, "command_timeout", -1)
                                .GetCommandTimeout();
                            conn.Link_char_left = readString(dr, "link_char_left", "");
                            conn.Link_char_right = readString(dr, "link_char_right", "");
                            conn.Apiname = readString(dr, "apiname", "");
                            conn.ApiUsername = readString(dr, "apiusername", "");
                            conn.ApiPassword = readString(dr, "apipassword", "");
                            // readBoolean is called here without a DBNull check.
                            // conn_string_override, by contrast, is checked first.
                            conn.Remove_parentheses = readBoolean(dr, "link_remparen");

                            // readString is given "" as its default, so this null branch is
                            // reached only if readString itself can return null; an empty stored
                            // value still passes through decryption.
                            if (conn.ApiUsername != null)
                            {
                                // ApiUsername is decoded with DecryptUser and ApiPassword with
                                // DecryptPassword. Both are then re-encrypted with AES for
                                // callers.
                                conn.ApiUsername = KSCrypt.DecryptUser(conn.ApiUsername);
                                conn.ApiUsername = AESCryption.EncryptStringAES(conn.ApiUsername);
                            }
                            else
                            {
                                conn.ApiUsername = string.Empty;
                            }

                            if (conn.ApiPassword != null)
                            {
                                conn.ApiPassword = KSCrypt.DecryptPassword(conn.ApiPassword);
                                conn.ApiPassword = AESCryption.EncryptStringAES(conn.ApiPassword);
                            }
                            else
                            {
                                conn.ApiPassword = string.Empty;
                            }

                            // DataProvider is read after the API credentials. The order does not
                            // matter, because each assignment reads its own column independently.
                            conn.DataProvider = readString(dr, "data_provider", "");

                            // conn_string_override is checked for DBNull first so a missing flag
                            // reads as false instead of being handed to readBoolean.
                            if (dr["conn_string_override"] != DBNull.Value)
                            {
                                conn.ConnStrOverride = readBoolean(dr, "conn_string_override");
                            }
                            else
                            {
                                conn.ConnStrOverride = false;
                            }

                            // ConnStrData is read only when the override flag is set; otherwise it
                            // keeps whatever value the caller's object already held.
                            if (conn.ConnStrOverride)
                            {
                                // Unlike GetAllConnectionDetails, the plain connection string is
                                // not parsed here. Server, Database, Dsn and credentials come only
                                // from the properties loaded above, even when override is set.
                                conn.ConnStrData = readString(dr, "conn_string_data", "");
                                conn.ConnStrData = KSCrypt.DecryptPassword(conn.ConnStrData);
                                conn.ConnStrData = AESCryption.EncryptStringAES(conn.ConnStrData);
                            }

                            // Dates are assigned only when present, so a null column leaves
                            // ModifiedDate or CreateDate at its existing value.
                            if (dr["changed_dt"] != DBNull.Value)
                            {
                                conn.ModifiedDate = readDateTime(dr, "changed_dt");
                            }
                            // ModifiedBy and CreatedBy are always overwritten, even when the
                            // matching date column is null and the date is kept.
                            conn.ModifiedBy = readString(dr, "changed_user", "");
                           
                            if (dr["created_dt"] != DBNull.Value)
                            {
                                conn.CreateDate = readDateTime(dr, "created_dt");
                            }
                            conn.CreatedBy = readString(dr, "created_user", "");
                            // The version columns record which application version created or last
                            // changed the row.
                            conn.Modified_version = readString(dr, "changed_version", "");
                            conn.Created_version = readString(dr, "created_version", "");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e.ToString());
                // Rethrows the original exception after logging, so callers still see the failure
                // and its stack.
                throw;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                }
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, methodName);
            }
            // The return value is the same object as the argument, now updated in place.
            return conn;
        }

        /// <summary>
        /// Returns every connection in the repository, or an empty list if there are none. Each
        /// row's server, database, DSN and credentials come either from its parsed connection
        /// string (when override is set, and then Properties is not loaded) or from its property
        /// rows read over the same open connection.
        /// </summary>
        public List<ClientConnection> GetAllConnectionDetails()
        {
            string methodName = "GetAllConnectionDetails";
            SqlConnection connection = null;
            SqlDataReader dr = null;
            List<ClientConnection> connections = new List<ClientConnection>();

            try
            {
                _logger.EntryMessage(_className, methodName);
                // MultipleActiveResultSets is appended because SetConnectionBasedOnProperties runs
                // a second reader on this same connection while the outer reader is still open;
                // without it the nested ExecuteReader fails.
                connection = KSSQLHelper.GetSqlConnection(_connectionString + ";MultipleActiveResultSets=True");
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getAllConnectionDetails", connection);
                dr = cmd.ExecuteReader();

                if (dr.HasRows)
                {
                    using (dr)
                    {
                        while (dr.Read())
                        {
                            // A fresh object is built per row, so no values carry over between
                            // connections.
                            var conn = new ClientConnection();
                            conn.Id = readInt(dr, "ID", -1);
                            conn.Text = readString(dr, "Description", "");
                            // The field reads below match those in GetConnectionDetails, except
                            // that the property mapping depends on the override flag.
                            conn.Epak_id = readInt(dr, "epak_id", -1);                                        
                            conn.WithDbOwnerType = readInt(dr, "type", -1);
                            conn.DsnLess = readInt(dr, "dsnless", -1);
                            conn.DatabaseType = readString(dr, "odbctype", "");
                            conn.DateChar = readString(dr, "date_char", "");
                            conn.Alias_char_left = readString(dr, "alias_char_left", "");
                            conn.Alias_char_right = readString(dr, "alias_char_right", "");
                            conn.As_char = readString(dr, "as_char", "");
                            // Goes through GetCommandTimeout, as in GetConnectionDetails, so both
                            // read paths normalize the stored value the same way.
                            conn.CommandTimeout = readInt(dr, "command_timeout", -1)
                                .GetCommandTimeout();
                            conn.Link_char_left = readString(dr, "link_char_left", "");
                            conn.Link_char_right = readString(dr, "link_char_right", "");
                            conn.Apiname = readString(dr, "apiname", "");
                            conn.ApiUsername = readString(dr, "apiusername", "");
                            conn.ApiPassword = readString(dr, "apipassword", "");
                            conn.Remove_parentheses = readBoolean(dr, "link_remparen");

                            // The same two-step conversion as in GetConnectionDetails: KSCrypt
                            // decryption, then AES encryption.
                            if (conn.ApiUsername != null)
                            {
                                conn.ApiUsername = KSCrypt.DecryptUser(conn.ApiUsername);
                                conn.ApiUsername = AESCryption.EncryptStringAES(conn.ApiUsername);
                            }
                            else
                            {
                                conn.ApiUsername = string.Empty;
                            }

                            if (conn.ApiPassword != null)
                            {
                                conn.ApiPassword = KSCrypt.DecryptPassword(conn.ApiPassword);
                                conn.ApiPassword = AESCryption.EncryptStringAES(conn.ApiPassword);
                            }
                            else
                            {
                                conn.ApiPassword = string.Empty;
                            }

                            conn.DataProvider = readString(dr, "data_provider", "");

                            // A DBNull flag is treated as false, so such rows take the property
                            // path below.
                            if (dr["conn_string_override"] != DBNull.Value)
                            {
                                conn.ConnStrOverride = readBoolean(dr, "conn_string_override");
                            }
                            else
                            {
                                conn.ConnStrOverride = false;
                            }

                            // Connection-string data is decrypted from the repository format
                            // first, parsed while in plain text to fill server, database, DSN and
                            // credentials, and only then re-encrypted with AES; moving the AES
                            // step before parsing would hand the parser ciphertext.
                            if (conn.ConnStrOverride)
                            {
                                conn.ConnStrData = readString(dr, "conn_string_data", "");
                                conn.ConnStrData = KSCrypt.DecryptPassword(conn.ConnStrData);
                                SetConnectionBasedOnConnectionString(conn, conn.ConnStrData);
                                conn.ConnStrData = AESCryption.EncryptStringAES(conn.ConnStrData);
                            }
                            else
                            {

                                // Passes the open repository connection so property rows are read
                                // without opening one connection per row; this only works with the
                                // MARS setting added when the connection was opened.
                                SetConnectionBasedOnProperties(conn, connection);

                            }

                            // A null changed_dt or created_dt leaves the date at the value the new
                            // ClientConnection starts with.
                            if (dr["changed_dt"] != DBNull.Value)
                            {
                                conn.ModifiedDate = readDateTime(dr, "changed_dt");
                            }
                            conn.ModifiedBy = readString(dr, "changed_user", "");

                            if (dr["created_dt"] != DBNull.Value)
                            {
                                conn.CreateDate = readDateTime(dr, "created_dt");
                            }
                            conn.CreatedBy = readString(dr, "created_user", "");
                            conn.Modified_version = readString(dr, "changed_version", "");
                            conn.Created_version = readString(dr, "created_version", "");

                            // The connection is added only after every field is set, so a failure
                            // partway through a row leaves that row out of the list. The exception
                            // still propagates to the caller, so the list is never returned.
                            connections.Add(conn);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e.ToString());
                throw;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                }
                // Property readers for each row were closed inside GetConnectionProperties.
                // Closing the outer reader first leaves only the shared connection to close here.
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, methodName);
            }
            return connections;
        }

        /// <summary>
        /// Fills connection fields from a parsed connection string, accepting either the ADO.NET or
        /// ODBC spelling of each key; "initial catalog" wins over "database", "data source" over
        /// "server", "user id" over "uid", and "password" over "pwd" when both appear.
        /// </summary>
        private void SetConnectionBasedOnConnectionString(ClientConnection conn, string connStrData)
        {
            // All lookups below use lower-case keys. A key written in another case is found only
            // if GetDictionaryProperties normalizes keys or builds a dictionary that ignores case.
            Dictionary<string, string> dict = GarbeTec.StringUtility.GetDictionaryProperties(connStrData);
            string database;
            // When neither spelling is present, conn.Database keeps its previous value. For a row
            // built in GetAllConnectionDetails, that means it stays unset.
            if (dict.TryGetValue("initial catalog", out database) || dict.TryGetValue("database", out database))
            {
                conn.Database = database;
            }
            string server;
            if (dict.TryGetValue("data source", out server) || dict.TryGetValue("server", out server))
            {
                conn.Server = server;
            }
            string dsn;
            // DSN has a single accepted spelling. A connection string without it leaves Dsn
            // unchanged.
            if (dict.TryGetValue("dsn", out dsn))
            {
                conn.Dsn = dsn;
            }
            string username;
            if (dict.TryGetValue("user id", out username) || dict.TryGetValue("uid", out username))
            {
                // Username and password are handed to callers AES-encrypted, matching what the
                // property path produces, while server, database and DSN stay plain.
                conn.Username = AESCryption.EncryptStringAES(username);
            }

            string password;
            // As with the username, a missing password key leaves Password unchanged rather than
            // clearing it.
            if (dict.TryGetValue("password", out password) || dict.TryGetValue("pwd", out password))
            {
                conn.Password = AESCryption.EncryptStringAES(password);
            }
        }

        /// <summary>
        /// Uses the same name-to-field mapping and encryption conversions as the loop in
        /// GetConnectionDetails. It reads the property rows over the caller's open connection, and
        /// conn.Id must already be set.
        /// </summary>
        private void SetConnectionBasedOnProperties(ClientConnection conn, SqlConnection con)
        {
            // Replaces any Properties list already on conn with the rows read for conn.Id.
            conn.Properties = GetConnectionProperties(conn.Id,con);

            foreach (ConnectionProperty property in conn.Properties)
            {
                // Uses the same first-match if/else chain as GetConnectionDetails. A name equal to
                // several configured names fills only the earliest field in this chain.
                if (property.Name.Equals(_userProperty))
                {
                    if (property.Encrypted)
                    {
                        conn.Username = KSCrypt.DecryptUser(property.Value);
                        conn.Username = AESCryption.EncryptStringAES(conn.Username);
                        property.Value = conn.Username;
                    }
                    else
                    {
                        conn.Username = AESCryption.EncryptStringAES(property.Value);
                    }
                }
                else if (property.Name.Equals(_passwordProperty))
                {
                    // Credentials for the password property are decoded with DecryptPassword. All
                    // other encrypted properties here use DecryptUser.
                    if (property.Encrypted)
                    {
                        conn.Password = KSCrypt.DecryptPassword(property.Value);
                        conn.Password = AESCryption.EncryptStringAES(conn.Password);
                        property.Value = conn.Password;
                    }
                    else
                    {
                        conn.Password = AESCryption.EncryptStringAES(property.Value);

                    }
                }
                else if (property.Name.Equals(_dsnProperty))
                {
                    if (property.Encrypted)
                    {
                        conn.Dsn = KSCrypt.DecryptUser(property.Value);
                        property.Value = AESCryption.EncryptStringAES(conn.Dsn);
                    }
                    else
                    {
                        conn.Dsn = property.Value;
                    }
                }
                else if (property.Name.Equals(_serverProperty))
                {
                    if (property.Encrypted)
                    {
                        conn.Server = KSCrypt.DecryptUser(property.Value);
                        property.Value = AESCryption.EncryptStringAES(conn.Server);
                    }
                    else
                    {
                        conn.Server = property.Value;
                    }

                }
                else if (property.Name.Equals(_databaseProperty))
                {
                    if (property.Encrypted)
                    {
                        conn.Database = KSCrypt.DecryptUser(property.Value);
                        property.Value = AESCryption.EncryptStringAES(conn.Database);
                    }
                    else
                    {
                        conn.Database = property.Value;
                    }

                }
                else if (property.Name.Equals(_driverProperty))
                {
                    if (property.Encrypted)
                    {
                        conn.Driver = KSCrypt.DecryptUser(property.Value);
                        property.Value = AESCryption.EncryptStringAES(conn.Driver);
                    }
                    else
                    {
                        conn.Driver = property.Value;
                    }
                }
                else if (property.Encrypted)
                {
                    // Unmapped encrypted properties are converted to AES in place, so callers get
                    // the same form as from GetConnectionDetails.
                    property.Value = KSCrypt.DecryptUser(property.Value);
                    property.Value = AESCryption.EncryptStringAES(property.Value);
                }
            }
        }


        /// <summary>
        /// Opens and closes its own connection for each call. GetConnectionDetails relies on this
        /// while its own reader is still open.
        /// </summary>
        public List<ConnectionProperty> GetConnectionProperties(int connectionId)
        {
            string methodName = "GetConnectionProperties";
            SqlDataReader dr = null;
            SqlConnection connection = null;
            var lstProperties = new List<ConnectionProperty>();

            try
            {                
                _logger.EntryMessage(_className, methodName);

                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getConnectionProperties", connection);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = connectionId;
                dr = cmd.ExecuteReader();

                // A connection with no property rows yields an empty list, not null.
                if (dr.HasRows)
                {
                    using (dr)
                    {
                        while (dr.Read())
                        {
                            // Name and Value default to "" through readString. Encrypted is read
                            // with readBoolean and no default.
                            var lstProperty = new ConnectionProperty
                            {
                                Name = readString(dr, "name", ""),
                                Value = readString(dr, "value", ""),
                                Encrypted = readBoolean(dr, "encrypted")                                
                            };
                            lstProperties.Add(lstProperty);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e.ToString());
                throw;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                }
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, methodName);
            }
            return lstProperties;
        }

        /// <summary>
        /// Reuses the caller's open connection and, unlike the public overload, never closes it;
        /// the caller owns the connection and must keep it open until this returns.
        /// </summary>
        private List<ConnectionProperty> GetConnectionProperties(int connectionId, SqlConnection connection)
        {
            // Uses the same method name as the public overload, so log entries from the two
            // overloads look identical.
            string methodName = "GetConnectionProperties";
            SqlDataReader dr = null;
            var lstProperties = new List<ConnectionProperty>();

            try
            {
                _logger.EntryMessage(_className, methodName);

                // The command runs on the borrowed connection. If the caller's reader is still
                // open, that connection needs MultipleActiveResultSets for ExecuteReader to
                // succeed.
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getConnectionProperties", connection);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = connectionId;
                dr = cmd.ExecuteReader();

                if (dr.HasRows)
                {
                    using (dr)
                    {
                        while (dr.Read())
                        {
                            var lstProperty = new ConnectionProperty
                            {
                                Name = readString(dr, "name", ""),
                                Value = readString(dr, "value", ""),
                                Encrypted = readBoolean(dr, "encrypted")
                            };
                            lstProperties.Add(lstProperty);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e.ToString());
                throw;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                }
                // The connection is deliberately left open here because it belongs to the caller
                // and its outer reader is still iterating.
                _logger.ExitMessage(_className, methodName);
            }
            return lstProperties;
        }



        /// <summary>
        /// Returns the scalar produced by createUpdateConn, or -1 when the call throws before it
        /// runs. Credentials arrive AES-encrypted and are converted back to the repository's
        /// encryption before being written.
        /// </summary>
        public int SaveConnection(ClientConnection conn)
        {
            // Mutates the passed object: on success, ApiUsername, ApiPassword and, under override,
            // ConnStrData hold KSCrypt ciphertext instead of AES text.
            string methodName = "SaveConnection";
            var returnValue = -1;
            SqlConnection connection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);

                // Rejected before any connection is opened. Like every failure in this try, it is
                // logged and rethrown.
                if (conn == null)
                {
                    throw new Exception("Connection object is null in SaveConnection method.");
                }

                // Validation runs before any connection is opened, so an out-of-range timeout
                // never reaches the database.
                ValidateCommandTimeout(conn);

                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.createUpdateConn", connection);

                // ApiUsername is converted unconditionally, so callers must supply an
                // AES-encrypted value here, unlike ApiPassword, which is converted only when not
                // null.
                conn.ApiUsername = AESCryption.DecryptStringAES(conn.ApiUsername);
                // If ApiUsername is not valid AES output, the decryption above throws, and the
                // save stops before any command runs.
                conn.ApiUsername = KSCrypt.EncryptUser(conn.ApiUsername);

                if (conn.ApiPassword != null)
                {
                    conn.ApiPassword = AESCryption.DecryptStringAES(conn.ApiPassword);
                    conn.ApiPassword = KSCrypt.EncryptPassword(conn.ApiPassword);
                    // When ApiPassword is null the @apipassword parameter is not added at all,
                    // leaving the stored procedure to apply its own default.
                    cmd.Parameters.Add("@apipassword", SqlDbType.NVarChar).Value = SetValue(conn.ApiPassword);
                }


                // Together with isNew, the id tells createUpdateConn which row to update, or that
                // a new row is being created.
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = conn.Id;
                cmd.Parameters.Add("isNew", SqlDbType.Bit).Value = conn.IsNew;
                cmd.Parameters.Add("@description", SqlDbType.NVarChar).Value = SetValue(conn.Text);
                // epak_id is always written as NULL, whatever conn.Epak_id holds.
                cmd.Parameters.Add("@epak_id", SqlDbType.Int).Value = DBNull.Value;
                cmd.Parameters.Add("@dsnless", SqlDbType.Int).Value = SetValue(conn.DsnLess);
                cmd.Parameters.Add("@type", SqlDbType.Int).Value = SetValue(conn.WithDbOwnerType);
                cmd.Parameters.Add("@odbctype", SqlDbType.NVarChar).Value = SetValue(conn.DatabaseType);
                cmd.Parameters.Add("@date_char", SqlDbType.NVarChar).Value = SetValue(conn.DateChar);
                cmd.Parameters.Add("@data_provider", SqlDbType.NVarChar).Value = SetValue(conn.DataProvider);
                cmd.Parameters.Add("@conn_string_override", SqlDbType.Bit).Value = SetValue(conn.ConnStrOverride);
                cmd.Parameters.Add("@alias_char_left", SqlDbType.NVarChar).Value = SetValue(conn.Alias_char_left);
                cmd.Parameters.Add("@alias_char_right", SqlDbType.NVarChar).Value = SetValue(conn.Alias_char_right);
                cmd.Parameters.Add("@as_char", SqlDbType.NVarChar).Value = SetValue(conn.As_char);
                // New connections record CreatedBy and existing ones ModifiedBy. This value is not
                // passed through SetValue, so a null name leaves the parameter with a null Value,
                // which SqlClient does not send.
                cmd.Parameters.Add("@user", SqlDbType.NVarChar).Value = (conn.IsNew ? conn.CreatedBy : conn.ModifiedBy);
                cmd.Parameters.Add("@userId", SqlDbType.Int).Value = conn.UserId;
                // The application version from the base class is stored alongside the change.
                cmd.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = _ksVersion;
                cmd.Parameters.Add("@link_char_left", SqlDbType.NVarChar).Value = SetValue(conn.Link_char_left);
                cmd.Parameters.Add("@link_char_right", SqlDbType.NVarChar).Value = SetValue(conn.Link_char_right);
                cmd.Parameters.Add("@apiname", SqlDbType.NVarChar).Value = SetValue(conn.Apiname);
                cmd.Parameters.Add("@apiusername", SqlDbType.NVarChar).Value = SetValue(conn.ApiUsername);
                cmd.Parameters.Add("@remove_parans", SqlDbType.Bit).Value = SetValue(conn.Remove_parentheses);
                // Validation above checked the raw CommandTimeout. The value sent here is passed
                // through GetCommandTimeout first.
                cmd.Parameters.Add("@command_timeout", SqlDbType.Int).Value = SetValue(conn.CommandTimeout
                    .GetCommandTimeout());

                // ConnStrData is converted back to repository encryption only under override;
                // otherwise it is written exactly as received.
                if (conn.ConnStrOverride)
                {
                    // The AES-to-KSCrypt conversion uses EncryptPassword, matching the
                    // DecryptPassword used when this field is read back.
                    conn.ConnStrData = AESCryption.DecryptStringAES(conn.ConnStrData);
                    conn.ConnStrData = KSCrypt.EncryptPassword(conn.ConnStrData);
                }

                cmd.Parameters.Add("@conn_string_data", SqlDbType.NVarChar).Value = SetValue(conn.ConnStrData);
                // Convert.ToInt32 turns a null scalar (no result set) into 0. A DBNull scalar
                // throws InvalidCastException and is logged and rethrown.
                returnValue = Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e.ToString());
                throw;
            }
            finally
            {
                // SaveConnection uses no reader, so only the connection has to be closed.
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, methodName);
            }
            return returnValue;
        }

        /// <summary>
        /// Accepts timeouts from 30 seconds up to MaxCommandTimeout, which defaults to 180 when the
        /// setting is missing or unparsable. For example, 25 and 200 are rejected under the
        /// default, while 30 and 180 pass.
        /// </summary>
        private void ValidateCommandTimeout(ClientConnection conn)
        {
            // The maximum is read and parsed from app settings on every call. The bound is
            // inclusive: a timeout equal to the maximum passes.
            if (conn.CommandTimeout > ConfigurationManager.AppSettings[Constants.MaxCommandTimeout].ParseStringToInt(Constants.KS_MAX_DEFAULT_COMMAND_TIMEOUT))
            {
                throw new Exception("Command time out exceeds maximum value allowed.");
            }

            // Checks the raw value before any GetCommandTimeout normalization. A timeout left at
            // -1 therefore fails here as below the minimum.
            if (conn.CommandTimeout < Constants.KS_MIN_COMMAND_TIMEOUT)
            {
                throw new Exception($"Command time out cannot be lower than {Constants.KS_MIN_COMMAND_TIMEOUT} seconds.");
            }
        }

        /// <summary>
        /// Records, for one application, which connection it uses, together with the connection
        /// type and schema owner derived from the connection's driver, provider and connection
        /// string.
        /// </summary>
        public void SaveTableNameByConnection(ClientConnection connection, int applicationId)
        {
            string methodName = "SaveTableNameByConnection";
            SqlConnection connectionSQl = null;
            try
            {
                _logger.EntryMessage(_className, methodName);

                connectionSQl = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.saveConnectionConfiguration", connectionSQl);

                // connection.Id is read before GetTypeConnectionString runs, so a null connection
                // throws here. The failure is logged and rethrown.
                cmd.Parameters.Add("@connection_id", SqlDbType.Int).Value = connection.Id;
                cmd.Parameters.Add("@application_id", SqlDbType.Int).Value = applicationId;

                // Item1 is the ConnectionType value and Item2 the owner, either "dbo" or empty.
                var schemaInformation = GetTypeConnectionString(connection);
                cmd.Parameters.Add("@type", SqlDbType.Int).Value = schemaInformation.Item1;
                cmd.Parameters.Add("@dbo", SqlDbType.NVarChar).Value = schemaInformation.Item2;

                // No result is read back, so success is signalled only by the absence of an
                // exception.
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e.ToString());
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(connectionSQl);
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Replaces the stored property set for the connection with the rows passed as a
        /// table-valued parameter; a null Properties list sends an empty table.
        /// </summary>
        public void SaveConnectionProperties(ClientConnection connection)
        {
            string methodName = "SaveConnectionProperties";
            SqlConnection connectionSql = null;
            try
            {
                _logger.EntryMessage(_className, methodName);

                connectionSql = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.saveConnectionProperties", connectionSql);

                cmd.Parameters.Add("@connectionId", SqlDbType.Int).Value = connection.Id;

                // The column order and types must match the table type behind
                // @connectionProperties, because the rows of a DataTable passed as a table-valued
                // parameter are matched to it by position.
                DataTable dt = new DataTable();
                dt.Columns.Add("connection_Id", typeof(int));
                dt.Columns.Add("name", typeof(string));
                dt.Columns.Add("value", typeof(string));
                dt.Columns.Add("encrypted", typeof(bool));

                if (connection.Properties != null)
                {
                    foreach (ConnectionProperty connectionProp in connection.Properties)
                    {
                        // Encrypted values are expected to arrive in AES form and are converted to
                        // the repository's encryption. Only the password property uses password
                        // encryption; every other encrypted property uses user encryption,
                        // mirroring how GetConnectionDetails decrypts them.
                        if (connectionProp.Encrypted && connectionProp.Value != null)
                        {
                            // This mutates the caller's property objects in place, so after the
                            // call their Values hold repository ciphertext instead of AES text.
                            connectionProp.Value = AESCryption.DecryptStringAES(connectionProp.Value);
                            connectionProp.Value = connectionProp.Name.Equals(_passwordProperty) ? KSCrypt.EncryptPassword(connectionProp.Value) : KSCrypt.EncryptUser(connectionProp.Value);
                        }
                        DataRow row = dt.NewRow();
                        // Every row is stamped with connection.Id, so all properties are stored
                        // under the connection being saved.
                        row["connection_Id"] = connection.Id;
                        row["name"] = connectionProp.Name;
                        row["value"] = connectionProp.Value;
                        row["encrypted"] = connectionProp.Encrypted;
                        dt.Rows.Add(row);
                    }
                }

                // AddWithValue with a DataTable creates a structured (table-valued) parameter. An
                // empty table still replaces the stored set.
                cmd.Parameters.AddWithValue("@connectionProperties", dt);
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e.ToString());
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(connectionSql);
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Derives the stored connection type and schema owner. SQL Server is chosen when "SQL" and
        /// "Server" both appear in the connection string or driver, or the provider names
        /// System.Data.SqlClient, and it takes precedence over Access. Everything else, including a
        /// null connection, falls back to ODBC with an empty owner.
        /// </summary>
        private Tuple<int, string> GetTypeConnectionString(ClientConnection connection)
        {
            // Defaults that are returned unchanged when connection is null or when no SQL Server
            // or Access marker is found.
            string dbOwner = string.Empty;
            int typeid = (int)ConnectionType.ODBC;

            if (connection != null)
            {
                bool isSql = false;
                bool isMdb = false;
                bool isMysql = false;

                // Each source is checked only when it is non-null, so a connection with no
                // connection string, driver or provider stays ODBC.
                if (connection.ConnStrData != null)
                {
                    // Contains is case-sensitive here, so "sql server" in lower case is not
                    // detected as SQL Server.
                    isSql = connection.ConnStrData.Contains("SQL") && connection.ConnStrData.Contains("Server");
                    isMdb = connection.ConnStrData.Contains(".mdb");
                }
                if (connection.Driver != null)
                {
                    // The flags are combined with |=, so any one source is enough. For example,
                    // the driver "SQL Server Native Client" makes the connection SQL Server even
                    // when ConnStrData is null. A ConnStrData containing "Dbq=C:\data\app.mdb"
                    // marks it as Access.
                    isSql |= connection.Driver.Contains("SQL") && connection.Driver.Contains("Server");
                    isMdb |= connection.Driver.Contains(".mdb");
                }
                if (connection.DataProvider !=null)
                {
                    isSql |= connection.DataProvider.Contains("System.Data.SqlClient");
                    // isMysql is computed but does not affect the result, so a MySQL provider
                    // still ends up as ODBC.
                    isMysql = connection.DataProvider.Contains("MySql");
                }

                // SQL Server is tested first, so a string that contains both "SQL Server" and
                // ".mdb" is typed as SQL Server with owner "dbo".
                if (isSql)
                {
                    typeid = (int)ConnectionType.MSSQLServer;
                    dbOwner = "dbo";
                }
                else if (isMdb)
                {
                    // Access keeps the empty owner. Only SQL Server gets "dbo".
                    typeid = (int)ConnectionType.Access;
                }
            }

            return Tuple.Create(typeid, dbOwner);
        }

        /// <summary>
        /// Returns the number of rows affected as reported by deleteConnection, or -1 if the call
        /// throws before it runs.
        /// </summary>
        public int DeleteConnection(ClientConnection conn)
        {
            string methodName = string.Empty;
            SqlConnection connection = null;
            int returnValue = -1;
            try
            {
                _logger.EntryMessage(_className, methodName);
                // Rejected before any connection is opened, and logged like any other failure.
                if (conn == null)
                {
                    throw new Exception("Connection Object is null in DeleteConnection.");
                }

                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.deleteConnection", connection);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = conn.Id;
                // ExecuteNonQuery returns the rows affected by the procedure. If the procedure
                // sets NOCOUNT ON, SqlClient reports -1 even when the delete succeeded.
                returnValue = cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // This call passes the exception object itself. The other methods pass
                // e.ToString().
                _logger.Error(_className, methodName, e);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, methodName);
            }
            return returnValue;
        }
    }
}
