/*
 * Reads from client databases whose connection details are looked up by id. Each query method
 * builds a ClientConnection from the id and gets a provider-specific repository plus the filled
 * connection from DbFactory.GetRepository. It then runs SQL through that repository, and in
 * finally closes the reader and the repository connection. Query text first passes through
 * ReplaceVariablesWithValues, which swaps each {name} token for a translated date value. Schema
 * browsing goes through GetSchemaOfConnection, which reads tables and views with
 * DatabaseSchemaReader and caches the schema in memory under the connection id. GetTablesAndViews,
 * GetTableColumns and GetColumns then match schema objects to TableDefintion entries by the quoted
 * name that GetQualifiedTableNameUsingConnection builds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using KSContracts;
using MitaVel;
using System.Text.RegularExpressions;
using KSClientDAO.DbDataReaderHelper;
using KSDAO;
using System.Security;
using System.Runtime.ExceptionServices;
using System.Web.Configuration;
using System.Security.Claims;
using System.Security.Principal;
using System.Web;
using BelveRel;
using System.Web.Script.Serialization;

namespace KSClientDAO
{
    /// <summary>
    /// Most methods wrap their work in _logger entry and exit messages. Failures are logged with
    /// _className and the method name, then rethrown or replaced.
    /// </summary>
    public class DbDataReaderDAO : KSClientBase
    {
        string _tbConnectionString;

        /// <summary>
        /// Relative image paths stored on table, view and column entries built by
        /// GetTablesAndViewsList and GetColumns.
        /// </summary>
        const string TableImageUrl = "Content/web/treeview/table.png";
        const string ViewImageUrl = "Content/web/treeview/view-icon.png";
        const string ColumnImageUrl = "Content/web/treeview/column.png";

        public DbDataReaderDAO(IKSLogger logger)
            : base(logger)
        {
            // _className is the tag passed with every log message from this class.
            _className = "DbDataReaderDAO";
            _tbConnectionString = null;
        }

        /// <summary>
        /// Retrieves distinct column values from a specified table and column.
        /// </summary>
        /// <param name="queryObject">The database query object containing column and table information.</param>
        /// <returns>A collection of key-value pairs representing the distinct column values.</returns>
        public ICollection<KeyValuePair<int, string>> GetDataOfColumn(DbDataReader queryObject)
        {
            string methodName = "GetDataOfColumn";
            _logger.EntryMessage(_className, methodName);
            // Stays empty and is still returned when the column or table name is null or empty; no
            // database call is made in that case.
            ICollection<KeyValuePair<int, string>> result = new List<KeyValuePair<int, string>>();

            IDataReader dataReader = null;
            IDbRepository dbrepository = null;
            try
            {
                string column_name = queryObject.ColumnName;
                string table_name = queryObject.TableName;
                if ((!string.IsNullOrEmpty(column_name)) && (!string.IsNullOrEmpty(table_name)))
                {
                    // Only the id is set here. GetRepository fills in the rest of this record from
                    // stored details, and the returned conn is that filled record.
                    ClientConnection conn = new ClientConnection() { Id = queryObject.ConnectionId };
                    // An id of 0 is rejected before any lookup; the catch below logs and rethrows
                    // it.
                    if (conn.Id == 0)
                    {
                        throw new Exception("Recieved Connection ID is 0 in DbDataReaderDAO");
                    }
                    (dbrepository, conn) = DbFactory.GetRepository(_logger, conn);
                    string connectionString = dbrepository.GetConnectionString(conn);
                    // The repository supplies the query text for the column and table. The names
                    // are passed exactly as received.
                    string selectQuery = dbrepository.GetDistinctColumnQuery(column_name, table_name);
                    dataReader = dbrepository.ExecuteCommand(connectionString, conn, selectQuery);

                    // Keys are 1-based running numbers in read order: rows 'A', 'B', 'C' give
                    // (1,'A'), (2,'B'), (3,'C'). Only the first column of each row is read, and a
                    // DBNull value becomes an empty string through ToString.
                    int sno = 1;
                    while (dataReader.Read())
                    {
                        var values = new KeyValuePair<int, string>(sno, dataReader[0].ToString());
                        result.Add(values);
                        sno++;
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
                // The reader is closed before the repository connection, whether or not the query
                // failed. Either may still be null if the failure came before it was assigned.
                if (dataReader != null) { dataReader.Close(); };
                if (dbrepository != null) { dbrepository.CloseConnection(); };
                _logger.ExitMessage(_className, methodName);
            }

            return result;
        }

        /// <summary>
        /// Retrieves data from a specified client connection based on the provided query object.
        /// </summary>
        /// <param name="queryObject">The database query object containing the SQL text and connection information.</param>
        /// <param name="bForPreview">Indicates whether the data is being retrieved for preview purposes.</param>
        /// <returns>A data table containing the retrieved data.</returns>
        public DataTable GetData(DbDataReader queryObject, bool bForPreview)
        {
            string methodName = "GetData";
            _logger.EntryMessage(_className, methodName);
            IDataReader dataReader = null;
            IDbRepository dbrepository = null;
            DataTable dataTable = new DataTable();

            try
            {
                string selectQuery = queryObject.SqlText;

                //If Query contains dates replace it with values
                selectQuery = ReplaceVariablesWithValues(selectQuery);

                // The id check and repository lookup follow the same rules as in GetDataOfColumn.
                ClientConnection conn = new ClientConnection() { Id = queryObject.ConnectionId };
                if (conn.Id == 0)
                {
                    throw new Exception("Connection Id is 0 in GetPreviewData method.");
                }

                (dbrepository, conn) = DbFactory.GetRepository(_logger, conn);

                string connectionString = dbrepository.GetConnectionString(conn);
                // When the stored connection sets ConnStrOverride, the repository-built string is
                // discarded. The connection string is then taken from ConnStrData after AES
                // decryption with the same helper DbFactory uses for credentials.
                if (conn.ConnStrOverride)
                {
                    connectionString = GarbeTec.AESCryption.DecryptStringAES(conn.ConnStrData, null, null);
                }
                dataReader = dbrepository.ExecuteCommand(connectionString, conn, selectQuery);
                // DataTable.Load reads every row and column of the reader into the table. The
                // whole result set is held in memory before the reader is closed in finally.
                dataTable.Load(dataReader);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                if (dataReader != null) { dataReader.Close(); };
                if (dbrepository != null) { dbrepository.CloseConnection(); };
                _logger.ExitMessage(_className, methodName);
            }
            return dataTable;
        }

        /// <summary>
        /// Same flow as the two-argument GetData, but also reports which result columns the
        /// provider names as date type.
        /// </summary>
        public DataTable GetData(DbDataReader queryObject, bool bForPreview, out List<int> dateTypeIndexes)
        {
            string methodName = "GetPreviewData";
            _logger.EntryMessage(_className, methodName);
            IDataReader dataReader = null;
            IDbRepository dbrepository = null;
            DataTable dataTable = new DataTable();

            try
            {
                string selectQuery = queryObject.SqlText;

                //If Query contains dates replace it with values
                selectQuery = ReplaceVariablesWithValues(selectQuery);

                ClientConnection conn = new ClientConnection() { Id = queryObject.ConnectionId };
                if (conn.Id == 0)
                {
                    throw new Exception("Connection Id is 0 in GetPreviewData method.");
                }

                (dbrepository, conn) = DbFactory.GetRepository(_logger, conn);

                string connectionString = dbrepository.GetConnectionString(conn);
                if (conn.ConnStrOverride)
                {
                    connectionString = GarbeTec.AESCryption.DecryptStringAES(conn.ConnStrData, null, null);
                }

                dataReader = dbrepository.ExecuteCommand(connectionString, conn, selectQuery);
                // Taken before Load, which reads the reader to its end; only column metadata is
                // needed here.
                dateTypeIndexes = GetIndexesToDateType(dataReader);
                dataTable.Load(dataReader);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                if (dataReader != null) { dataReader.Close(); };
                if (dbrepository != null) { dbrepository.CloseConnection(); };
                _logger.ExitMessage(_className, methodName);
            }

            return dataTable;
        }

        /// <summary>
        /// Returns the zero-based ordinals of columns whose provider type name, lower-cased, equals
        /// "date" exactly. Names such as "datetime" do not match. Example: columns id int, created
        /// date, updated datetime give [1].
        /// </summary>
        public List<int> GetIndexesToDateType(IDataReader reader)
        {
            List<int> dateTypeIndexes = new List<int>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (reader.GetDataTypeName(i).ToLower() == "date")
                {
                    dateTypeIndexes.Add(i);
                }
            }
            return dateTypeIndexes;
        }

        /// <summary>
        /// Retrieves the schema information for the client's data connection based on the provided query object.
        /// </summary>
        /// <param name="queryObject">The database query object containing the query string.</param>
        /// <returns>A DataTable object containing the schema information for the specified query.</returns>
        public DataTable GetSchema(DbDataReader queryObject)
        {
            string methodName = "GetSchema";
            _logger.EntryMessage(_className, methodName);
            IDataReader dataReader = null;
            IDbRepository dbrepository = null;
            DataTable dataTable;

            try
            {
                string selectQuery = queryObject.SqlText;

                //If Query contains dates replace it with values
                selectQuery = ReplaceVariablesWithValues(selectQuery);
                // Connection lookup and the ConnStrOverride rule match GetData.
                ClientConnection conn = new ClientConnection() { Id = queryObject.ConnectionId };
                if (conn.Id == 0)
                {
                    throw new Exception("Connection Id is 0 in GetSchema method.");
                }

                (dbrepository, conn) = DbFactory.GetRepository(_logger, conn);
                string connectionString = dbrepository.GetConnectionString(conn);
                if (conn.ConnStrOverride)
                {
                    connectionString = GarbeTec.AESCryption.DecryptStringAES(conn.ConnStrData, null, null);
                }
                dataReader = dbrepository.ExecuteCommand(connectionString, conn, selectQuery);
                // GetSchemaTable returns one row per result column describing that column, not the
                // query's data. No data rows are copied here.
                dataTable = dataReader.GetSchemaTable();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                if (dataReader != null) { dataReader.Close(); };
                if (dbrepository != null) { dbrepository.CloseConnection(); };
                _logger.ExitMessage(_className, methodName);
            }
            return dataTable;
        }

        /// <summary>
        /// Replaces each {...} token in the query with the text returned by the date-variable
        /// translator for the token's inner name. Any text in braces is sent to the translator. The
        /// lazy pattern makes "{a} and {b}" two matches with inner names a and b, not one match
        /// spanning both. A null query throws, and the error is logged and rethrown.
        /// </summary>
        private string ReplaceVariablesWithValues(string strQueryString)
        {
            string methodName = "ReplaceVariablesWithValues";
            try
            {
                _logger.EntryMessage(_className, methodName);
                Regex pattern = new Regex(@"{(.*?)}");
                var dateVariables = pattern.Matches(strQueryString);
                if (dateVariables.Count > 0)
                {
                    foreach (Match match in dateVariables)
                    {
                        string variableName = match.Groups[1].Value;
                        string matchValue = match.Value;
                        // Replace swaps every occurrence of the token at once, so a later match of
                        // a repeated token finds nothing left to replace.
                        strQueryString = strQueryString.Replace(matchValue, GarbeTec.DateCalculation.TranslateDateVariable(variableName));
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
                _logger.ExitMessage(_className, methodName);
            }
            return strQueryString;
        }

        #region Private Methods
        
        /// <summary>
        /// Loads the stored connection details for the id and returns the matching repository with
        /// the filled connection. Unlike the query methods, an id of 0 is not rejected here.
        /// </summary>
        public Tuple<IDbRepository, ClientConnection> GetClientConnectionDetails(int connectionID)
        {
            string methodName = "GetClientConnectionDetails";
            _logger.EntryMessage(_className, methodName);

            ClientConnection conn = new ClientConnection() { Id = connectionID };
            var resultTuple = DbFactory.GetRepository(_logger, conn);

            _logger.ExitMessage(_className, methodName);
            return resultTuple;
        }

        /// <summary>
        /// Lists every table and then every view of the connection's schema as TableDefintion
        /// entries. Any failure, including a null schema, is logged and replaced by one generic
        /// exception carrying a user-facing message, so callers see only that message.
        /// </summary>
        public List<TableDefintion> GetTablesAndViews(ClientConnection conn)
        {
            string methodName = "GetTablesAndViews";
            _logger.EntryMessage(_className, methodName);
            List<TableDefintion> sourceTables;
            try
            {
                var schema = GetSchemaOfConnection(conn);

                if (schema == null)
                {
                    throw new Exception("Unable to load database schema. Please verify that your connection properties are correct.");
                }

                List<DatabaseSchemaReader.DataSchema.DatabaseTable> schemaTables = schema.Tables;
                List<DatabaseSchemaReader.DataSchema.DatabaseView> schemaViews = schema.Views;
                sourceTables = GetTablesAndViewsList(schemaTables, schemaViews, conn);
            }
            catch (Exception ex)
            {
                // ex.ToString() puts the exception type, message and stack trace into the log
                // before the detail is dropped.
                _logger.Error(_className, methodName, ex.ToString());
                throw new Exception("Unable to load database schema. Please verify that your connection properties are correct.");
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
            return sourceTables;
        }

        /// <summary>
        /// Collects the columns of each requested table. Each name is matched case-insensitively
        /// against the quoted names of schema tables first and views second, and an unmatched name
        /// adds nothing. Unlike GetTablesAndViews, errors are logged and swallowed, so a failed
        /// schema load returns an empty or partial list instead of throwing.
        /// </summary>
        public List<ColumnDefinition> GetTableColumns(ClientConnection conn, List<TableDefintion> tables)
        {
            string methodName = "GetTableColumns";
            _logger.EntryMessage(_className, methodName);
            List<ColumnDefinition> columns = new List<ColumnDefinition>();
            try
            {
                var schema = GetSchemaOfConnection(conn);

                if (schema == null)
                {
                    throw new Exception("Unable to load database schema. Please verify that your connection properties are correct.");
                }

                List<DatabaseSchemaReader.DataSchema.DatabaseTable> schemaTables = schema.Tables;
                List<DatabaseSchemaReader.DataSchema.DatabaseView> schemaViews = schema.Views;

                // A null or empty table list returns an empty column list, but only after the
                // schema has been loaded.
                if (tables != null && tables.Count > 0)
                {
                    foreach (var table in tables)
                    {
                        // Check the table
                        var schemaResult = schemaTables.FirstOrDefault(p =>
                            GetQualifiedTableNameUsingConnection(p, conn).Equals(table.name, StringComparison.CurrentCultureIgnoreCase));


                        if (schemaResult == null)
                        {
                            schemaResult = schemaViews.FirstOrDefault(p =>
                                GetQualifiedTableNameUsingConnection(p, conn).Equals(table.name, StringComparison.CurrentCultureIgnoreCase));

                        }

                        if (schemaResult != null)
                        {
                            foreach (var item in schemaResult.Columns)
                            {
                                ColumnDefinition column = new ColumnDefinition();
                                column.Table = table.QualifiedName;
                                // Prefix is the table alias, or the table's QualifiedName when the
                                // alias is blank, and the quote characters wrap the column name.
                                // Example: alias t, quotes [ and ], column Id gives t.[Id]. Name
                                // and Alias get the same string.
                                column.Name = column.Alias = (string.IsNullOrWhiteSpace(table.alias) ? column.Table : table.alias) + "." + conn.Alias_char_left + item.Name + conn.Alias_char_right;
                                columns.Add(column);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Only this fixed message is logged; the caught exception's details are not
                // recorded.
                _logger.Error(_className, methodName, "Unable to load database schema. Please verify that your connection properties are correct.");
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
            return columns;
        }
        /// <summary>
        /// Same lookup and naming as the loop body of GetTableColumns, for one table with the
        /// schema lists already loaded.
        /// </summary>
        private List<ColumnDefinition> GetColumnsName(List<DatabaseSchemaReader.DataSchema.DatabaseTable> schemaTables, List<DatabaseSchemaReader.DataSchema.DatabaseView> schemaViews, ClientConnection conn, TableDefintion table)
        {
            List<ColumnDefinition> columns = new List<ColumnDefinition>();

            // Check the table
            var schemaResult = schemaTables.FirstOrDefault(p =>
                GetQualifiedTableNameUsingConnection(p, conn).Equals(table.name, StringComparison.CurrentCultureIgnoreCase));
            

            if (schemaResult == null)
            {
                schemaResult = schemaViews.FirstOrDefault(p =>
                    GetQualifiedTableNameUsingConnection(p, conn).Equals(table.name, StringComparison.CurrentCultureIgnoreCase));

            }

            if (schemaResult != null)
            {
                foreach (var item in schemaResult.Columns)
                {
                    ColumnDefinition column = new ColumnDefinition();
                    column.Table = table.QualifiedName;
                    column.Name = column.Alias = (string.IsNullOrWhiteSpace(table.alias) ? column.Table : table.alias) + "." + conn.Alias_char_left + item.Name + conn.Alias_char_right;
                    columns.Add(column);
                }
            }
            return columns;
        }

        //
        // Summary:
        //     Get the Schema of Database using DatabaseSchemaReader Tool
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public DatabaseSchemaReader.DataSchema.DatabaseSchema GetSchemaOfConnection(ClientConnection conn)
        {
            // Returns the schema from the in-memory cache when an entry exists under the
            // connection id. Otherwise it reads tables and views through the repository's database
            // reader and caches the result. On .NET Framework, the two attributes above let the
            // AccessViolationException catch below receive that corrupted-state exception.
            string methodName = "GetSchemaOfConnection";
            DatabaseSchemaReader.DataSchema.DatabaseSchema result;
            DatabaseSchemaReader.DatabaseReader databaseReader = null;

            MemoryCacher cacher = new MemoryCacher();

            try
            {
                // The filled connection replaces conn before its Id is used as the cache key.
                var (dbrepository, ClientConn) = DbFactory.GetRepository(_logger, conn);

                conn = ClientConn;

                databaseReader = dbrepository.GetDatabaseReader();
                Object objschema = null;

                try
                {
                    // A cache read failure is logged only as a warning and treated as a miss, so
                    // the schema is read from the database.
                    objschema = cacher.GetValue(conn.Id.ToString());
                }
                catch (Exception ex)
                {
                    _logger.Warning(_className, methodName, ex.Message);
                }

                if (objschema == null)
                {
                    // TablesQuickView and AllViews load tables and views into
                    // databaseReader.DatabaseSchema, which is taken only after both calls.
                    databaseReader.TablesQuickView();
                    databaseReader.AllViews();

                    result = databaseReader.DatabaseSchema;

                    // Expiry in minutes comes from the Portal setting MemoryCacheExpTime when
                    // present, otherwise from the appSetting of the same name. Convert.ToInt32
                    // gives 0 for a missing appSetting and throws on non-numeric text; that error
                    // is logged and rethrown.
                    var settings = new ModuleDAO(_logger).GetAppSettingParams("Portal");
                    var settingResult = settings.FirstOrDefault(setting => setting.Name.Equals("MemoryCacheExpTime"));


                    //Get system settings 
                    int memoryCacheExpTimeOut;
                    if(settingResult!=null)
                    memoryCacheExpTimeOut = Convert.ToInt32(settingResult.Current);
                    else
                    memoryCacheExpTimeOut = Convert.ToInt32(WebConfigurationManager.AppSettings["MemoryCacheExpTime"]);

                    try
                    {
                        //Cache data into system temporary memory
                        cacher.Add(conn.Id.ToString(), result, DateTimeOffset.UtcNow.AddMinutes(memoryCacheExpTimeOut));
                    }
                    catch(Exception ex)
                    {
                        _logger.Warning(_className, methodName, ex.Message);
                    }
                    
                }
                else
                {
                    //Return Cached Data
                    result = objschema as DatabaseSchemaReader.DataSchema.DatabaseSchema;
                }
            }
            catch (AccessViolationException ave)
            {
                // Rethrown as a plain Exception carrying only the message, so callers' catch
                // (Exception) blocks handle it like any other failure.
                throw new Exception(ave.Message);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                if (databaseReader != null)
                {
                    // The database reader is disposed on every path, including cache hits where it
                    // was created but not read.
                    databaseReader.Dispose();
                }
            }
            return result;
        }


        /// <summary>
        /// Tables come first, then views, each in the order of the input lists. Name and alias both
        /// start as the quoted, optionally owner-qualified name. A null list throws, and the error
        /// is logged and rethrown.
        /// </summary>
        public List<TableDefintion> GetTablesAndViewsList(List<DatabaseSchemaReader.DataSchema.DatabaseTable> tables, List<DatabaseSchemaReader.DataSchema.DatabaseView> views, ClientConnection conn)
        {
            string methodName = "GetTablesAndViews";
            List<TableDefintion> sourceTables = new List<TableDefintion>();
            try
            {
                _logger.EntryMessage(_className, methodName);

                #region Adding tables

                foreach (DatabaseSchemaReader.DataSchema.DatabaseTable table in tables)
                {
                    TableDefintion sourceTable = new TableDefintion();
                    sourceTable.name = sourceTable.alias = GetQualifiedTableNameUsingConnection(table, conn);
                    sourceTable.imageUrl = TableImageUrl;
                    sourceTables.Add(sourceTable);
                }

                #endregion Adding tables
                #region Adding views

                foreach (DatabaseSchemaReader.DataSchema.DatabaseView view in views)
                {
                    TableDefintion sourceView = new TableDefintion();
                    sourceView.name = sourceView.alias = GetQualifiedTableNameUsingConnection(view, conn);
                    sourceView.imageUrl = ViewImageUrl;
                    sourceTables.Add(sourceView);
                }

                #endregion Adding views
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
            return sourceTables;
        }
        /// <summary>
        /// Builds column entries for one table or view, matched by name as in GetTableColumns, and
        /// adds type details and flags. The result is sorted by the prefixed column name.
        /// </summary>
        public List<ColumnDefinition> GetColumns(TableDefintion table, List<DatabaseSchemaReader.DataSchema.DatabaseTable> tables, List<DatabaseSchemaReader.DataSchema.DatabaseView> views, ClientConnection conn)
        {
            string methodName = "GetColumns";
            _logger.EntryMessage(_className, methodName);
            List<ColumnDefinition> columns = new List<ColumnDefinition>();
            try
            {
                // Check the table
                DatabaseSchemaReader.DataSchema.DatabaseTable selectedTable = tables.FirstOrDefault(p => GetQualifiedTableNameUsingConnection(p, conn).Equals(table.name, StringComparison.CurrentCultureIgnoreCase));
                // DatabaseView derives from DatabaseTable, so a matched view can be held in the
                // same variable.
                if (selectedTable == null)
                {
                    // Check the view
                    selectedTable = views.FirstOrDefault(p => GetQualifiedTableNameUsingConnection(p, conn).Equals(table.name, StringComparison.CurrentCultureIgnoreCase));
                }

                if (selectedTable != null)
                {
                    foreach (var item in selectedTable.Columns)
                    {
                        ColumnDefinition column = new ColumnDefinition();
                        // The prefix is always table.alias; there is no fallback to QualifiedName
                        // as in GetTableColumns.
                        column.Name = column.Alias = table.alias + "." + conn.Alias_char_left + item.Name + conn.Alias_char_right;
                        column.ImageUrl = ColumnImageUrl;

                        // Save datatypes
                        column.DbFieldType = item.DbDataType;
                        column.DbFieldLength = item.Length;

                        // Check the schema to see if we have a datatype associated with the column
                        if (item.DataType != null)
                        {
                            // When DatabaseSchemaReader has resolved a data type, its flags are
                            // copied as they are and the substring rules below do not apply.
                            column.IsDateTime = item.DataType.IsDateTime;
                            column.IsFloat = item.DataType.IsFloat;
                            column.IsInt = item.DataType.IsInt;
                            column.IsNumeric = item.DataType.IsNumeric;
                            column.IsString = item.DataType.IsString;
                            column.IsStringClob = item.DataType.IsStringClob;
                            column.ProviderDbType = item.DataType.ProviderDbType;
                        }
                        else if (!string.IsNullOrEmpty(item.DbDataType))
                        {
                            // Otherwise, if the datatype is stored as a string, try to parse it
                            string s = item.DbDataType;
                            // Substrings are tested case-insensitively in the order decimal, int,
                            // date, char, and the first hit wins. 'datetime' sets IsDateTime, and
                            // 'bigint' sets IsInt and IsNumeric. 'interval' also contains int, so
                            // it is treated as an integer. A name matching none, such as 'float',
                            // is flagged as string.
                            if (s.IndexOf("decimal", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                column.IsNumeric = column.IsFloat = true;
                            }
                            else if (s.IndexOf("int", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                column.IsInt = column.IsNumeric = true;
                            }
                            else if (s.IndexOf("date", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                column.IsDateTime = true;
                            }
                            else if (s.IndexOf("char", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                column.IsString = true;
                            }
                            else
                            { // If we can't do better, just cast as string
                                column.IsString = true;
                            }
                        }
                        else // Otherwise, cast as string by default
                        {
                            column.IsString = true;
                        }

                        column.Table = table.QualifiedName;
                        columns.Add(column);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
            // Every entry shares the same alias prefix, so ordering by Name orders by column name.
            return columns.OrderBy(col => col.Name).ToList();
        }

        /// <summary>
        /// Builds the name used to match schema objects to TableDefintion entries. With WithDbOwner
        /// set and a non-empty owner, both parts are quoted: owner dbo, table Orders and quotes [ ]
        /// give [dbo].[Orders]; otherwise only [Orders]. Changing the quoting here changes which
        /// tables GetTableColumns and GetColumns find.
        /// </summary>
        private string GetQualifiedTableNameUsingConnection(DatabaseSchemaReader.DataSchema.DatabaseTable table, ClientConnection conn)
        {
            string methodName = "GetQualifiedTableNameUsingConnection";
            _logger.EntryMessage(_className, methodName);
            string value;
            try
            {
                if (conn.WithDbOwner && !string.IsNullOrEmpty(table.SchemaOwner))
                {
                    value = (conn.Alias_char_left + table.SchemaOwner + conn.Alias_char_right + "." + conn.Alias_char_left + table.Name + conn.Alias_char_right);
                }
                else
                {
                    value = (conn.Alias_char_left + table.Name + conn.Alias_char_right);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw;
            }
            _logger.ExitMessage(_className, methodName);
            return value;
        }

        #endregion Private Methods
    }
}
