/*
 * Shared base for data-access classes: its constructors resolve a connection string, an
 * application version string and a logger, and its typed read helpers pull one named column from
 * the current SqlDataReader row. Each reader looks up the column ordinal and returns a default for
 * SQL NULL. It also catches any exception (missing column, wrong type, closed reader), logs it
 * through _logger under _className and returns a fallback instead of throwing. Subclasses set
 * _className and call these helpers inside their own read loops. protectString and
 * readProtectedString route values through KSCrypt when a key is given, and SetValue and
 * GetDefaultCommandTimeout help build commands.
 */
using System;
using System.Data.SqlClient;
using System.Configuration;
using KSContracts;
using KSEnum;
using MitaVel;
using System.Data;
using GarbeTec;

namespace KSDAO
{
    public class KSDAOBase
    {
        /// <summary>
        /// Holds the configured "KS_Object" connection string, or the literal "KS_Object" itself
        /// when that entry is absent, because KSSQLHelper.GetConnectionStringByName falls back to
        /// the name.
        /// </summary>
        protected string _connectionString;
        /// <summary>
        /// Stays null unless a subclass assigns it; it is only used as the class label in log
        /// calls.
        /// </summary>
        protected string _className;
        protected IKSLogger _logger;

        /// <summary>
        /// Holds "Version" from appSettings, or the fixed fallback literal when the setting is
        /// missing or blank; the same expression is repeated in all three constructors.
        /// </summary>
        protected string _ksVersion = string.Empty;

        /// <summary>
        /// This constructor uses the shared "DAO" logger, so readers that hit an exception log it
        /// and return the default.
        /// </summary>
        public KSDAOBase()
        {
            _connectionString = KSSQLHelper.GetConnectionStringByName("KS_Object");
            _ksVersion = !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["Version"]) ? ConfigurationManager.AppSettings["Version"] : "10.06.09";
            _logger = GetKsLogger(null);
        }

        /// <summary>
        /// Uses the caller's connection string as given, without looking it up by name.
        /// </summary>
        public KSDAOBase(IKSLogger logger, string connectionString)
        {
            _connectionString = connectionString;
            _ksVersion = !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["Version"]) ? ConfigurationManager.AppSettings["Version"] : "10.06.09";
            _logger = GetKsLogger(logger);
        }

        public KSDAOBase(IKSLogger logger)
        {
            _connectionString = KSSQLHelper.GetConnectionStringByName("KS_Object");
            _ksVersion = !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["Version"]) ? ConfigurationManager.AppSettings["Version"] : "10.06.09";
            _logger = GetKsLogger(logger);
        }

        /// <summary>
        /// A passed logger wins; otherwise the factory's shared "DAO" logger is used.
        /// </summary>
        private IKSLogger GetKsLogger(IKSLogger logger)
        {
            return logger ?? KSLogger.KSLoggerFactory.getInstance().getKSLogger("DAO");
        }

        /// <summary>
        /// NULL and any failure both return defaultValue, so with the default of -1 a caller cannot
        /// tell a NULL column from a missing or non-int one.
        /// </summary>
        public int readInt(SqlDataReader dataReader, string columnName, int defaultValue = -1)
        {
            string methodName = "readInt";
            try
            {
                // GetOrdinal throws for an unknown column name, and the catch turns that into a
                // logged default.
                int _ordinalID = dataReader.GetOrdinal(columnName);

                if (!dataReader.IsDBNull(_ordinalID))
                {
                    return dataReader.GetInt32(_ordinalID);
                }
                else
                {
                    return defaultValue;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                return defaultValue;
            }
        }

        /// <summary>
        /// A defaultValue of 0 is replaced with -1 before reading, so callers cannot get 0 as the
        /// fallback, while passing 5 keeps 5. The Int16 value is widened to int on return.
        /// </summary>
        public int readSmallInt(SqlDataReader dataReader, string columnName, int defaultValue)
        {
            string methodName = "readSmallInt";
            if (defaultValue == 0)
            {
                defaultValue = -1;
            }

            try
            {
                int _ordinalID = dataReader.GetOrdinal(columnName);

                if (!dataReader.IsDBNull(_ordinalID))
                {
                    return dataReader.GetInt16(_ordinalID);
                }
                else
                {
                    return defaultValue;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                return defaultValue;
            }
        }

        public long readLong(SqlDataReader dataReader, string columnName, long defaultValue = -1)
        {
            string methodName = "readLong";
            try
            {
                int _ordinalID = dataReader.GetOrdinal(columnName);

                if (!dataReader.IsDBNull(_ordinalID))
                {
                    return dataReader.GetInt64(_ordinalID);
                }
                else
                {
                    return defaultValue;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                return defaultValue;
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue both for NULL and on failure, the same sentinel
        /// ReadEntityFieldsByDefault assigns.
        /// </summary>
        public DateTime readDateTime(SqlDataReader dataReader, string columnName)
        {
            string methodName = "readDateTime";
            try
            {
                int _ordinalID = dataReader.GetOrdinal(columnName);

                if (!dataReader.IsDBNull(_ordinalID))
                {
                    return dataReader.GetDateTime(_ordinalID);
                }
                else
                {
                    return DateTime.MinValue;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                return DateTime.MinValue;
            }
        }

        public bool readBoolean(SqlDataReader dataReader, string columnName, bool defaultValue = false)
        {
            string methodName = "readBoolean";

            try
            {
                int _ordinalID = dataReader.GetOrdinal(columnName);

                if (!dataReader.IsDBNull(_ordinalID))
                {
                    return dataReader.GetBoolean(_ordinalID);
                }
                else
                {
                    return defaultValue;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                return defaultValue;
            }
        }

        /// <summary>
        /// Trims leading and trailing whitespace, so a padded value "abc   " comes back as "abc".
        /// For NULL it returns defaultValue untrimmed, and an exception yields null.
        /// </summary>
        public string readString(SqlDataReader dataReader, string columnName, string defaultValue = "")
        {
            string methodName = "readString";
            try
            {
                int _ordinalID = dataReader.GetOrdinal(columnName);

                if (!dataReader.IsDBNull(_ordinalID))
                {
                    return dataReader.GetString(_ordinalID).Trim();
                }
                else
                {
                    return defaultValue;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                return null;
            }
        }

        /// <summary>
        /// Behaves like readString but keeps the stored whitespace.
        /// </summary>
        public string readStringWithoutTrim(SqlDataReader dataReader, string columnName, string defaultValue = "")
        {
            string methodName = "readString";
            try
            {
                int _ordinalID = dataReader.GetOrdinal(columnName);

                if (!dataReader.IsDBNull(_ordinalID))
                {
                    return dataReader.GetString(_ordinalID);
                }
                else
                {
                    return defaultValue;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                return null;
            }
        }

        //reads a protected string from a sql data reader
        public string readProtectedString(SqlDataReader dataReader, string ukey, string columnName)
        {
            string methodName = "readProtectedString";
            string s = "";

            try
            {
                // readString already catches its own errors and yields "" for NULL, so the value
                // passed on may be "" or null.
                string ciphertext = readString(dataReader, columnName);

                // With a null or empty key the column value is returned as stored, without
                // decryption.
                if (!string.IsNullOrEmpty(ukey))
                {
                    s = KSCrypt.DecryptEPAKData(ukey, ciphertext); //decrypt with key that is defined in sdt_epak
                }
                else
                {
                    s = ciphertext;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                return null;
            }

            return s;
        }

        /// <summary>
        /// Maps null to DBNull.Value, which ADO.NET uses to send SQL NULL as a parameter value; any
        /// other value passes through unchanged.
        /// </summary>
        public object SetValue(object value)
        {
            if (value != null)
            {
                return value;
            }
            else
            {
                return DBNull.Value;
            }
        }

        /// <summary>
        /// Counterpart of readProtectedString: with a non-empty key the value goes through
        /// KSCrypt.EncryptEPAKData, otherwise it is returned as plain text.
        /// </summary>
        public string protectString(string ukey, string s)
        {
            _logger.Debug(_className, "protectString", "protecting data");
            if (!string.IsNullOrEmpty(ukey))
                return KSCrypt.EncryptEPAKData(ukey, s);
            else
                return s;
        }

        /// <summary>
        /// Reads via GetDouble, so the column must hold a float; NULL and failures return
        /// defaultValue, which is -1 by default.
        /// </summary>
        public double ReadDouble(SqlDataReader dataReader, string columnName, double defaultValue = -1)
        {
            string methodName = "ReadDouble";
            try
            {
                int _ordinalID = dataReader.GetOrdinal(columnName);

                if (!dataReader.IsDBNull(_ordinalID))
                {
                    return dataReader.GetDouble(_ordinalID);
                }
                else
                {
                    return defaultValue;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                return defaultValue;
            }
        }
        /// <summary>
        /// Returns the larger of connectionTimeout and the integer "DefaultCommandTimeout" setting.
        /// With 15 and a setting of "60" the result is 60, and with 90 it stays 90; a missing or
        /// non-numeric setting leaves connectionTimeout.
        /// </summary>
        public int GetDefaultCommandTimeout(int connectionTimeout)
        {
            int defaultCommandTimeout = connectionTimeout;
            int defaultTimeout;
            if (int.TryParse(ConfigurationManager.AppSettings["DefaultCommandTimeout"], out defaultTimeout))
            {
                if (connectionTimeout < defaultTimeout)
                {
                    defaultCommandTimeout = defaultTimeout;
                }
            }
            return defaultCommandTimeout;
        }
    }
}
