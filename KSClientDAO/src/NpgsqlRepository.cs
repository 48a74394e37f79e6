using KSContracts;
using MitaVel;
using GarbeTec;
using DatabaseSchemaReader;
using System;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace KSClientDAO
{
    /// <summary>
    /// Manages database operations using Npgsql connections.
    /// </summary>
    public class NpgsqlRepository : DbProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NpgsqlRepository"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public NpgsqlRepository(IKSLogger logger) : base(logger)
        {
            _className = "NpgsqlRepository";
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NpgsqlRepository"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="conn">The client connection.</param>
        public NpgsqlRepository(IKSLogger logger, ClientConnection conn) : base(logger, conn)
        {
            _className = "NpgsqlRepository";
        }

        #region Protected/Private Functions

        /// <summary>
        /// Gets the connection string for the specified client connection.
        /// </summary>
        /// <param name="conn">The client connection.</param>
        /// <returns>The connection string.</returns>
        public override  string GetConnectionString(ClientConnection conn)
        {
            NpgsqlConnectionStringBuilder connStrBuilder = new NpgsqlConnectionStringBuilder();
            string methodName = "GetConnectionString";
            string connectionString = string.Empty;
            _clientConn = conn;
            try
            {
                _logger.EntryMessage(_className, methodName);
                // A manually entered connection string takes precedence over the property list and
                // is stored encrypted as a whole. The individual Username, Password, Database and
                // Server fields are ignored in that case.
                if (conn.ConnStrOverride)  // connectionstring has been entered manually by the user
                {
                    connectionString = AESCryption.DecryptStringAES(conn.ConnStrData);
                }
                else if (conn.Properties != null && conn.Properties.Count > 0)
                {
                    // The first property is written without a leading ';' and later ones are
                    // appended after a ';', giving for example "Host=db;Port=5432". Names and
                    // values are joined exactly as stored, without quoting.
                    ConnectionProperty kp = conn.Properties[0];
                    // Only values flagged as Encrypted are decrypted. Other values are used as
                    // stored.
                    string value = kp.Encrypted ? AESCryption.DecryptStringAES(kp.Value) : kp.Value;
                    connectionString = kp.Name + '=' + value;
                    for (int i = 1; i < conn.Properties.Count; i++)
                    {
                        kp = conn.Properties[i];
                        value = kp.Encrypted ? AESCryption.DecryptStringAES(kp.Value) : kp.Value;
                        connectionString = connectionString + ';' + kp.Name + '=' + value;
                    }
                }
                else
                {
                    // The builder is used only when there is no override and no properties.
                    connStrBuilder["User ID"] = conn.Username;
                    connStrBuilder["Password"] = conn.Password;
                    connStrBuilder["Database"] = conn.Database;
                    connStrBuilder["Server"] = conn.Server;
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
                // Runs on both success and failure, so every entry message is paired with an exit
                // message.
                _logger.ExitMessage(_className, methodName);
            }
            return connectionString;
        }

        /// <summary>
        /// Gets the connection for the specified provider.
        /// </summary>
        /// <param name="provider">The provider.</param>
        /// <param name="connStr">The connection string.</param>
        /// <returns>The database connection.</returns>
        protected override IDbConnection GetConnection(string provider, string connStr)
        {
            string MethodName = "GetConnection";
            _logger.EntryMessage(_className, MethodName);
            // The connection is kept in the shared field and returned already open. If Open
            // throws, the exception propagates and no exit message is logged.
            conn = new NpgsqlConnection(connStr);
            conn.ConnectionString = connStr;
            conn.Open();
            _logger.ExitMessage(_className, MethodName);
            return conn;
        }

        #endregion Protected/Private Functions
    }
}
