/*
 * Holds the settings of one client connection: either a database reached through a data provider,
 * DSN and driver, or a web API reached through a URI. It is read from and written to JSON through
 * Newtonsoft, with explicit names on some properties. The string in databaseType drives the
 * SQL-building helpers: the Is* checks decide which date delimiters DateLeftFilterString and the
 * two right-hand strings return, and otherwise they fall back to DateChar and its mirrored
 * DateCharRight. determineDatabaseType turns a provider and driver pair into one of those type
 * codes. Equals chooses how to compare two connections from the kind of connection passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace MitaVel
{
    public class ClientConnection : KSEntity, IEquatable<ClientConnection>
    {
        private string dsn;
        private int dsnLess;
        private string driver;
        private string databaseType;
        private string dateChar;

        private string alias_char_left;
        private string alias_char_right;
        private string as_char;
        private string link_char_left;
        private string link_char_right;

        private string apiname;
        private string apiUsername;
        private string apiPassword;

        public ClientConnection()
            : base()
        {
            this._items = null;
            this._type = KSEntity.EntityTypes.ClientConnection;
        }

        public int CommandTimeout { get; set; }
        public string DataProvider { get; set; }
        public string Server { get; set; }
        public bool IsOdbc { get; set; }
        public string Database { get; set; }
        [JsonProperty("username")]
        public string Username { get; set; }
        [JsonProperty("password")]
        public string Password { get; set; }

        public bool IsWebApiConnection { get; set; }

        public string WebApiURI { get; set; }

        /// <summary>
        /// The backing field is also read directly by IsODBCConnection and Equals, so all three see
        /// the same value.
        /// </summary>
        public string Dsn
        {
            get
            {
                return dsn;
            }
            set
            {
                dsn = value;
            }
        }

        public bool IsODBCConnection
        {
            get
            {
                // False when Dsn is set but DataProvider is null; the provider comparison is
                // lower-cased, so any casing of System.Data.Odbc counts.
                return !String.IsNullOrEmpty(dsn) && !String.IsNullOrEmpty(DataProvider) && DataProvider.ToLower().Equals("system.data.odbc");
            }
        }

        public int DsnLess
        {
            get
            {
                return dsnLess;
            }
            set
            {
                dsnLess = value;
            }
        }
        public string Driver
        {
            get
            {
                return driver;
            }
            set
            {
                driver = value;
            }
        }

        [JsonProperty("databaseType")]
        public string DatabaseType
        {
            get
            {
                return databaseType;
            }
            set
            {
                databaseType = value;
            }
        }

        public string DateChar
        {
            get
            {
                return dateChar;
            }
            set
            {
                dateChar = value;
            }
        }

        /// <summary>
        /// Closing delimiter paired with DateChar. Brackets map to their mirror, so "[" gives "]"
        /// and "{" gives "}", while a quote or hash closes with itself. Null or any other value,
        /// including a multi-character string, yields an empty string.
        /// </summary>
        public string DateCharRight
        {
            get
            {
                switch (dateChar)
                {
                    case "(": return ")";
                    case "[": return "]";
                    case "{": return "}";
                    case "<": return ">";
                    case "'": return "'";
                    case "#": return "#";
                    default: return "";
                }
            }
        }

        [JsonProperty("aliasChar_left")]
        public string Alias_char_left
        {
            get { return alias_char_left; }
            set { alias_char_left = value; }
        }

        [JsonProperty("aliasChar_right")]
        public string Alias_char_right
        {
            get { return alias_char_right; }
            set { alias_char_right = value; }
        }

        [JsonProperty("asChar")]
        public string As_char
        {
            get { return as_char; }
            set { as_char = value; }
        }

        [JsonProperty("linkChar_left")]
        public string Link_char_left
        {
            get { return link_char_left; }
            set { link_char_left = value; }
        }

        [JsonProperty("linkChar_right")]
        public string Link_char_right
        {
            get { return link_char_right; }
            set { link_char_right = value; }
        }

        [JsonProperty("apiName")]
        public string Apiname
        {
            get { return apiname; }
            set { apiname = value; }
        }

        [JsonProperty("apiUsername")]
        public string ApiUsername
        {
            get { return apiUsername; }
            set { apiUsername = value; }
        }

        [JsonProperty("apiPassword")]
        public string ApiPassword
        {
            get { return apiPassword; }
            set { apiPassword = value; }
        }

        private bool remove_parentheses;
        [JsonProperty("removeParantheses")]
        public bool Remove_parentheses
        {
            get { return remove_parentheses; }
            set { remove_parentheses = value; }
        }

        #region Database-specific logic
        /// <summary>
        /// True for the three type codes that get special date delimiters below: oracle, pvx and
        /// codbc. Matching is exact and case-sensitive, so "Oracle" returns false;
        /// determineDatabaseType only produces lower-case codes.
        /// </summary>
        public bool IsOracleConnectionType()
        {
            if (String.IsNullOrEmpty(databaseType))
            {
                return false;
            }
            switch (databaseType)
            {
                case "oracle":
                case "pvx":
                case "codbc":
                    return true;
            }
            return false;
        }

        public bool IsProvidex()
        {          
            // The empty check is needed because Equals on a null databaseType would throw
            // NullReferenceException; IsCOdbc and IsOracle keep the same guard.
            if (String.IsNullOrEmpty(databaseType))
            {
                return false;
            }
            return databaseType.Equals("pvx");
        }

        public bool IsCOdbc()
        {
            if (String.IsNullOrEmpty(databaseType))
            {
                return false;
            }
            return databaseType.Equals("codbc");
        }

        public bool IsOracle()
        {
            if (String.IsNullOrEmpty(databaseType))
            {
                return false;
            }
            return databaseType.Equals("oracle");
        }

        /// <summary>
        /// Opening text placed before a date literal in a filter. Oracle gets a TO_DATE call, pvx
        /// and codbc get the ODBC date escape "{d'", and every other type falls back to DateChar.
        /// It must be paired with DateRightFilterString or DateTimeRightFilterString, which close
        /// the same construct.
        /// </summary>
        public string DateLeftFilterString
        {
            get
            {
                if (IsOracle())
                {
                    return "TO_DATE( ";
                }
                else
                {
                    if (IsProvidex())
                    {
                        return "{d'";
                    }
                    else
                    {
                        if (this.IsCOdbc())
                        {
                            return "{d'";
                        }
                    }
                }
                return this.DateChar;
            }
        }

        /// <summary>
        /// Closing text for a date literal. For oracle it appends DISPLAY_SEPARATOR and the
        /// culture's short date mask as the second TO_DATE argument, then the closing parenthesis.
        /// pvx and codbc close the escape with "'}", and other types use DateCharRight. For pvx the
        /// whole literal is "{d'" + value + "'}".
        /// </summary>
        public string DateRightFilterString
        {
            get 
            {
                if (IsOracle())
                {
                    return DISPLAY_SEPARATOR + OracleDateMask + ")";
                }
                else 
                {
                    if (IsProvidex())
                    {
                        return "'}";
                    }
                    else
                    {
                        if (this.IsCOdbc())
                        {
                            return "'}";
                        }
                    }
                }
                return this.DateCharRight;
            }
        }

        /// <summary>
        /// The opening is the same for dates and date-times; only the closing side differs, by
        /// carrying the longer Oracle mask.
        /// </summary>
        public string DateTimeLeftFilterString
        {
            get
            {
                return this.DateLeftFilterString;
            }
        }

        /// <summary>
        /// Same branches as DateRightFilterString except that oracle uses OracleDateTimeMask, so
        /// the literal between the two strings must carry both date and time parts.
        /// </summary>
        public string DateTimeRightFilterString
        {
            get
            {
                if (IsOracle())
                {
                    return DISPLAY_SEPARATOR + OracleDateTimeMask + ")";
                }
                else
                {
                    if (IsProvidex())
                    {
                        return "'}";
                    }
                    else
                    {
                        if (this.IsCOdbc())
                        {
                            return "'}";
                        }
                    }
                }
                return this.DateCharRight;
            }
        }

        /// <summary>
        /// Read from CultureInfo.CurrentCulture on every call, so the mask follows the thread
        /// culture at the moment the filter is built; under en-US it is "M/d/yyyy". Literals placed
        /// between the filter strings need to be formatted with that same culture.
        /// </summary>
        public static string OracleDateMask
        {
            get
            {
                return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
            }
        }

        /// <summary>
        /// Short date pattern, one space, then the short time pattern; under en-US this gives
        /// "M/d/yyyy h:mm tt".
        /// </summary>
        public static string OracleDateTimeMask
        {
            get
            {
                return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on "access", the code determineDatabaseType returns for .mdb
        /// ODBC drivers and for Jet OLE DB drivers.
        /// </summary>
        public bool IsAccess
        {
            get { return !String.IsNullOrEmpty(databaseType) && databaseType.Equals("access"); }
        }

        /// <summary>
        /// Set independently of databaseType, so a connection whose type is "sqlserver" still
        /// reports false here until this flag is assigned.
        /// </summary>
        private bool _isSqlServer = false;
        public bool IsSqlServer
        {
            get
            {
                return _isSqlServer;
            }
            set
            {
                _isSqlServer = value;
            }
        }

        private bool _connStrOverride = false;
        [JsonProperty("connStrOverride")]
        public bool ConnStrOverride
        {
            get
            {
                return _connStrOverride;
            }
            set
            {
                _connStrOverride = value;
            }
        }

        /// <summary>
        /// Starts as an empty string rather than null, so it reads as empty until a value, or an
        /// explicit null, is assigned.
        /// </summary>
        private string _connStrData = String.Empty;
        [JsonProperty("connStrData")]
        public string ConnStrData
        {
            get
            {
                return _connStrData;
            }
            set
            {
                _connStrData = value;
            }
        }

        /// <summary>
        /// _withDbOwnerType uses an inverted encoding relative to the flag: 1 means without owner
        /// and 0 means with owner.
        /// </summary>
        private bool _withDbOwner = false;
        private int _withDbOwnerType = 1;

        [JsonProperty("withDbOwner")]
        public bool WithDbOwner
        {
            get
            {
                return _withDbOwner;
            }
            set
            {
                _withDbOwner = value;
            }
        }

        /// <summary>
        /// The getter recomputes from _withDbOwner each time, so the bool is the source of truth.
        /// The setter treats only 1 as false: assigning 2 sets WithDbOwner true, and this getter
        /// then returns 0, not 2.
        /// </summary>
        public int WithDbOwnerType
        {
            get
            {
                _withDbOwnerType = _withDbOwner ? 0 : 1;
                return _withDbOwnerType;
            }
            set
            {
                _withDbOwnerType = value;
                _withDbOwner = _withDbOwnerType == 1 ? false : true;
            }
        }
        #endregion

        public List<ConnectionProperty> Properties { get; set; }

        /// <summary>
        /// Gets the database type based on the data provider and driver
        /// </summary>
        public static string determineDatabaseType(string dataProvider, string driver)
        {
            // Stays "unknown" when a recognised provider family has a driver that matches none of
            // the checks below.
            string ret = "unknown";
            if (String.IsNullOrEmpty(dataProvider))
            {
                return "unknown";
            }

            // Checked first, so any provider name containing "oracle" wins over the later SQL
            // Server and ODBC tests. Every comparison lower-cases with the current culture.
            if (dataProvider.ToLower().Contains("oracle"))
            {
                ret = "oracle";
            }
            else if (dataProvider.ToLower().StartsWith("system.data.sql"))
            {
                // Reached through a prefix test on "system.data.sql", so both
                // System.Data.SqlClient and System.Data.SqlServerCe give "sqlserver".
                ret = "sqlserver";
            }
            else if (dataProvider.ToLower().Equals("system.data.odbc"))
            {
                // An ODBC provider needs a driver name. The substrings below are tried in order
                // and the first hit wins: a driver string containing both ".mdb" and "oracle"
                // returns "access", and "SQL Server Native Client 11.0" returns "sqlserver".
                if (String.IsNullOrEmpty(driver))
                {
                    return "unknown";
                }
                if (driver.ToLower().Contains(".mdb"))
                {
                    ret = "access";
                }
                else if (driver.ToLower().Contains("sql server"))
                {
                    ret = "sqlserver";
                }
                else if (driver.ToLower().Contains("oracle"))
                {
                    ret = "oracle";
                }
                else if (driver.ToLower().Contains("mas 90"))
                {
                    ret = "pvx";
                }
                else if (driver.ToLower().Contains("c/odbc"))
                {
                    ret = "codbc";
                }
                else if (driver.ToLower().Contains("sybase"))
                {
                    ret = "sybase";
                }
                else if (driver.ToLower().Contains("informix"))
                {
                    ret = "informix";
                }
                else if (driver.ToLower().Contains("paradox"))
                {
                    ret = "paradox";
                }
                else if (driver.ToLower().Contains("db2"))
                {
                    ret = "db2";
                }
                else if (driver.ToLower().Contains("sqlbase"))
                {
                    ret = "sqlbase";
                }
                else if (driver.ToLower().Contains("maximizer") || driver.ToLower().Contains("btrieve"))
                {
                    // Two driver families share the "btrieve" code.
                    ret = "btrieve";
                }
                else if (driver.ToLower().Contains("pervasive"))
                {
                    ret = "psql";
                }
                else if (driver.ToLower().Contains("interbase"))
                {
                    ret = "interbase";
                }
            }
            else if (dataProvider.ToLower().Contains("oledb"))
            {
                // Reached for any provider containing "oledb", such as System.Data.OleDb; only
                // SQLOLEDB, Jet and MSDAORA drivers are recognised.
                if (String.IsNullOrEmpty(driver))
                {
                    return "unknown";
                }
                if (driver.ToLower().Contains("sqloledb"))
                {
                    ret = "sqlserver";
                }
                else if (driver.ToLower().Contains("jet"))
                {
                    ret = "access";
                }
                else if (driver.ToLower().Contains("msdaora"))
                {
                    ret = "oracle";
                }
            }
            return ret;
        }

        /// <summary>
        /// Null fields print as empty text, so this works on a connection with nothing set.
        /// </summary>
        public override string ToString()
        {
            return "Connection { DSN: " + (Dsn ?? string.Empty) + ", Server: " + (Server ?? string.Empty) + ", DataBase: " + (Database ?? string.Empty) + ", WebApiURI: " + (WebApiURI ?? string.Empty) + "}";
        }

        /// <summary>
        /// The branch is chosen from the argument, not this instance. An ODBC argument compares
        /// DSNs, a web API argument compares URI hosts, and anything else compares Server and
        /// DataProvider, all case-insensitively. Database, credentials and type are never compared,
        /// so two SQL Server connections on "SRV1" to different databases are equal. Empty values
        /// never match, so a connection with no Server is not equal even to itself. Because the
        /// argument decides the branch, a.Equals(b) can differ from b.Equals(a).
        /// </summary>
        public bool Equals(ClientConnection conn)
        {
            if (conn == null)
            {
                return false;
            }

            if (conn.IsODBCConnection)
            {
                return !String.IsNullOrEmpty(conn.dsn) && !String.IsNullOrEmpty(Dsn)
                    && Dsn.Equals(conn.dsn, StringComparison.InvariantCultureIgnoreCase);
            }

            if (conn.IsWebApiConnection)
            {
                return WebApiEquals(conn);
            }

            return !String.IsNullOrEmpty(conn.Server) && !String.IsNullOrEmpty(Server)
                && Server.Equals(conn.Server, StringComparison.InvariantCultureIgnoreCase) && !String.IsNullOrEmpty(conn.DataProvider)
                && !String.IsNullOrEmpty(DataProvider) && DataProvider.Equals(conn.DataProvider, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Only the host is compared, so two URIs that differ just in scheme, port, path or host
        /// casing match. The Uri constructor throws UriFormatException for a relative or malformed
        /// string, so both values must be absolute URIs.
        /// </summary>
        private bool WebApiEquals(ClientConnection connection)
        {
            if (!string.IsNullOrEmpty(connection.WebApiURI) && !String.IsNullOrEmpty(WebApiURI))
            {
                Uri existingUri = new Uri(connection.WebApiURI);
                Uri newUri = new Uri(WebApiURI);
                return existingUri.Host.Equals(newUri.Host, StringComparison.InvariantCultureIgnoreCase);
            }
            return false;
        }
    }
}
