/*
 * Static helpers for ADO.NET plumbing: resolving named connection strings, opening connections and
 * stored-procedure commands, closing connections, and filling the common KSEntity audit columns.
 * They also extract the server name from a connection string and switch encryption of the
 * connectionStrings section on or off. DAO classes call GetSqlConnection and GetSqlCommand,
 * execute, and then hand the connection back to CloseSQLConnection in a finally block. The two
 * toggle methods open a specific configuration file and share ConfigureConnectionStringEncryption,
 * which decides from the running process's "EncryptConnectionString" setting.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using KSContracts;

namespace KSDAO
{
    public class KSSQLHelper
    {
        private string _connectionsstring = string.Empty;
        private const string _className = "KSSQLHelper";

        /// <summary>
        /// Returning the name when no entry exists lets a caller pass a full connection string in
        /// place of a name and have it used as is.
        /// </summary>
        public static string GetConnectionStringByName(string name)
        {
            ConnectionStringSettings connsSettings = ConfigurationManager.ConnectionStrings[name];

            // If the connection can not be found, return the name
            if (connsSettings == null)
                return name;

            return connsSettings.ConnectionString;
        }

        /// <summary>
        /// The connection is already open on return, and the caller owns it and must release it,
        /// for example via CloseSQLConnection. If Open fails the exception propagates.
        /// </summary>
        public static SqlConnection GetSqlConnection(string connstring)
        {
            SqlConnection appConnection = new SqlConnection(connstring);
            appConnection.Open();
            return appConnection;
        }

        /// <summary>
        /// With CommandType.StoredProcedure the command text is the procedure name, and arguments
        /// must be added as named parameters.
        /// </summary>
        public static SqlCommand GetSqlCommand(string strProcName, SqlConnection con)
        {
            SqlCommand cmd = new SqlCommand(strProcName, con);
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            return cmd;
        }

        /// <summary>
        /// Accepts null and skips connections already closed; otherwise Dispose closes and releases
        /// the connection.
        /// </summary>
        public static void CloseSQLConnection(SqlConnection sqlcon)
        {
            if (sqlcon != null && sqlcon.State != System.Data.ConnectionState.Closed)
            {
                sqlcon.Dispose();
            }
        }

        /// <summary>
        /// A throwaway KSDAOBase supplies the read helpers with the given logger. A missing or
        /// unreadable column therefore leaves -1, DateTime.MinValue or null in that field and is
        /// logged rather than thrown.
        /// </summary>
        public static void ReadEntityFields(SqlDataReader dataReader, MitaVel.KSEntity entity, IKSLogger logger)
        {
            KSDAOBase koDao = new KSDAOBase(logger);

            entity.Id = koDao.readInt(dataReader, "id");
            entity.Ukey = koDao.readString(dataReader, "ukey");
            entity.Epak_id = koDao.readInt(dataReader, "epak_id");
            entity.CreateDate = koDao.readDateTime(dataReader, "created_dt");
            entity.CreatedBy = koDao.readString(dataReader, "created_user");
            entity.ModifiedDate = koDao.readDateTime(dataReader, "changed_dt");
            entity.ModifiedBy = koDao.readString(dataReader, "changed_user");
            entity.Created_version = koDao.readString(dataReader, "created_version");
            entity.Modified_version = koDao.readString(dataReader, "changed_version");
        }

        /// <summary>
        /// Sets the same values the readers produce for NULL columns, for rows that could not be
        /// read.
        /// </summary>
        public static void ReadEntityFieldsByDefault(MitaVel.KSEntity entity)
        {
            entity.Id = -1;
            entity.Ukey = "";
            entity.Epak_id = -1;
            entity.CreateDate = DateTime.MinValue;
            entity.CreatedBy = "";
            entity.ModifiedDate = DateTime.MinValue;
            entity.ModifiedBy = "";
            entity.Created_version = "";
            entity.Modified_version = "";
        }

        /// <summary>
        /// Takes the value after '=' in the first ';'-separated segment whose lowercase text
        /// contains one of the server keywords. For example, "Data Source=DB01;Initial Catalog=X"
        /// yields "DB01"; with no match the result is empty.
        /// </summary>
        public static string GetSqlServerName(string database)
        {
            string connString = GetConnectionStringByName(database);
            if (string.IsNullOrEmpty(connString))
            {
                return string.Empty;
            }
            string[] ary = connString.Split(';');
            foreach (string str in ary)
            {
                string temp = str.ToLower();
                if (temp.Contains("data source") || temp.Contains("server") || temp.Contains("address") || temp.Contains("addr") || temp.Contains("network address"))
                {
                    return str.Split('=')[1].Trim();
                }
            }
            return string.Empty;
        }

        public static void ToggleServiceConnectionEncrypt(IKSLogger logger)
        {
            const string methodName = "ToggleServiceConnectionEncrypt";
            try
            {
                // Prefers a "bin" subfolder of the application base, falling back to the base
                // itself, and opens the configuration of KSService.exe found there. Errors are
                // logged, not rethrown.
                string servicePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin");
                if (!System.IO.Directory.Exists(servicePath))
                    servicePath = AppDomain.CurrentDomain.BaseDirectory;

                servicePath = System.IO.Path.Combine(servicePath, "KSService.exe");

                Configuration config = ConfigurationManager.OpenExeConfiguration(servicePath);
                ConfigureConnectionStringEncryption(config);
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
        }

        public static void TogglePortalConnectionEncrypt(IKSLogger logger)
        {
            const string methodName = "TogglePortalConnectionEncrypt";
            try
            {
                // "~" opens the root web.config of the current web application.
                System.Configuration.Configuration config = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~");
                ConfigureConnectionStringEncryption(config);
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
        }

        private static void ConfigureConnectionStringEncryption(System.Configuration.Configuration config)
        {
            ConnectionStringsSection strConnections = config.GetSection("connectionStrings") as ConnectionStringsSection;
            // The flag comes from the running process's appSettings, not from the file being
            // edited. Any value other than "true" (case-insensitive), including a missing setting,
            // unprotects the section.
            string encryptString = ConfigurationManager.AppSettings["EncryptConnectionString"]?.ToString().ToLower();
            if (encryptString == "true")
            {
                // The file is saved only when the protection state actually changes.
                if (!strConnections.SectionInformation.IsProtected)
                {
                    strConnections.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
                    config.Save();
                }
            }
            else
            {
                if (strConnections.SectionInformation.IsProtected)
                {
                    strConnections.SectionInformation.UnprotectSection();
                    config.Save();
                }
            }
        }
    }
}
