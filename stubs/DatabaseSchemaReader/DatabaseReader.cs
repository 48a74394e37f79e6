// Stand-in for DatabaseSchemaReader's DatabaseReader (not served): reads tables, views and their
// columns from the connection's own schema collections (DbConnection.GetSchema).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using DatabaseSchemaReader.DataSchema;

namespace DatabaseSchemaReader
{
    public class DatabaseReader : IDisposable
    {
        private readonly DbConnection _connection;
        private readonly bool _ownsConnection;
        private List<DatabaseColumn> _columns;

        /// <summary>Opens its own connection through the provider's factory.</summary>
        public DatabaseReader(string connectionString, string providerName)
        {
            _connection = GetFactory(providerName).CreateConnection();
            _connection.ConnectionString = connectionString;
            _ownsConnection = true;
        }

        /// <summary>Reads through a connection the caller owns; it is opened if closed.</summary>
        public DatabaseReader(DbConnection connection)
        {
            _connection = connection;
        }

        public DatabaseSchema DatabaseSchema { get; } = new DatabaseSchema();

        /// <summary>Loads the base tables with their columns into DatabaseSchema.Tables.</summary>
        public IList<DatabaseTable> TablesQuickView()
        {
            DataTable tables = GetSchema("Tables");
            DatabaseSchema.Tables.Clear();
            foreach (DataRow row in tables.Rows)
            {
                string type = Read(row, "TABLE_TYPE", "TYPE");
                if (!IsBaseTable(type)) continue;
                // Every table gets its columns filled in here, whereas DatabaseSchemaReader's
                // TablesQuickView returns the tables by name only, with no columns.
                DatabaseSchema.Tables.Add(Fill(new DatabaseTable(), row, "TABLE_NAME"));
            }
            return DatabaseSchema.Tables;
        }

        /// <summary>Loads the views with their columns into DatabaseSchema.Views.</summary>
        public IList<DatabaseView> AllViews()
        {
            DatabaseSchema.Views.Clear();
            DataTable views = TryGetSchema("Views");
            if (views != null)
            {
                foreach (DataRow row in views.Rows)
                    DatabaseSchema.Views.Add(Fill(new DatabaseView(), row, "TABLE_NAME", "VIEW_NAME"));
            }
            else
            {
                // Providers without a Views collection list views among the tables.
                foreach (DataRow row in GetSchema("Tables").Rows)
                {
                    if (string.Equals(Read(row, "TABLE_TYPE", "TYPE"), "VIEW", StringComparison.OrdinalIgnoreCase))
                        DatabaseSchema.Views.Add(Fill(new DatabaseView(), row, "TABLE_NAME"));
                }
            }
            return DatabaseSchema.Views;
        }

        public void Dispose()
        {
            if (_ownsConnection)
                _connection.Dispose();
        }

        /// <summary>
        /// Empty types and anything naming a table count as base tables; views and system tables
        /// do not (Oracle marks its own as "System", user tables as "User").
        /// </summary>
        internal static bool IsBaseTable(string type)
        {
            if (string.IsNullOrEmpty(type)) return true;
            string t = type.ToUpperInvariant();
            if (t.StartsWith("SYSTEM") || t.Contains("VIEW")) return false;
            return t.Contains("TABLE") || t == "USER";
        }

        /// <summary>Classifies a provider type name; null when the name is not recognised.</summary>
        internal static DataType Classify(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return null;
            string t = typeName.ToLowerInvariant();
            var type = new DataType { TypeName = typeName };
            if (t.Contains("date") || t.Contains("time"))
                type.IsDateTime = true;
            else if (t.Contains("int") || t.Contains("serial") || t == "bit" || t == "counter")
                type.IsInt = type.IsNumeric = true;
            else if (t.Contains("dec") || t.Contains("numeric") || t.Contains("number") || t.Contains("money")
                     || t.Contains("float") || t.Contains("double") || t.Contains("real") || t.Contains("single") || t == "currency")
                type.IsFloat = type.IsNumeric = true;
            else if (t.Contains("clob") || t == "text" || t == "ntext" || t.Contains("memo") || t.Contains("longvarchar"))
                type.IsString = type.IsStringClob = true;
            else if (t.Contains("char") || t.Contains("string") || t == "uuid" || t == "uniqueidentifier" || t == "guid")
                type.IsString = true;
            else
                return null;
            return type;
        }

        private T Fill<T>(T table, DataRow row, params string[] nameColumns) where T : DatabaseTable
        {
            table.Name = Read(row, nameColumns);
            table.SchemaOwner = Read(row, "TABLE_SCHEMA", "TABLE_SCHEM", "OWNER") ?? string.Empty;
            table.Columns.AddRange(Columns().Where(c => c.TableName == table.Name && c.SchemaOwner == table.SchemaOwner));
            return table;
        }

        private List<DatabaseColumn> Columns()
        {
            if (_columns != null) return _columns;
            _columns = new List<DatabaseColumn>();
            DataTable columns = GetSchema("Columns");
            IEnumerable<DataRow> rows = columns.Rows.Cast<DataRow>();
            string ordinal = FindColumn(columns, "ORDINAL_POSITION", "ORDINAL", "ID");
            if (ordinal != null)
                rows = rows.OrderBy(r => r[ordinal] is DBNull ? 0 : Convert.ToInt64(r[ordinal]));
            foreach (DataRow row in rows)
            {
                string typeName = Read(row, "DATA_TYPE", "TYPE_NAME", "DATATYPE");
                int code;
                if (_connection is System.Data.OleDb.OleDbConnection && int.TryParse(typeName, out code))
                    typeName = ((System.Data.OleDb.OleDbType)code).ToString();
                int length;
                var column = new DatabaseColumn
                {
                    Name = Read(row, "COLUMN_NAME"),
                    TableName = Read(row, "TABLE_NAME"),
                    DbDataType = typeName,
                    Length = int.TryParse(Read(row, "CHARACTER_MAXIMUM_LENGTH", "COLUMN_SIZE", "LENGTH"), out length) ? length : (int?)null,
                    DataType = Classify(typeName),
                    SchemaOwner = Read(row, "TABLE_SCHEMA", "TABLE_SCHEM", "OWNER") ?? string.Empty
                };
                _columns.Add(column);
            }
            return _columns;
        }

        private DataTable GetSchema(string collection)
        {
            if (_connection.State != ConnectionState.Open)
                _connection.Open();
            return _connection.GetSchema(collection);
        }

        private DataTable TryGetSchema(string collection)
        {
            if (_connection.State != ConnectionState.Open)
                _connection.Open();
            DataTable collections = _connection.GetSchema("MetaDataCollections");
            string nameColumn = FindColumn(collections, "CollectionName");
            bool exists = nameColumn != null && collections.Rows.Cast<DataRow>()
                .Any(r => string.Equals(Convert.ToString(r[nameColumn]), collection, StringComparison.OrdinalIgnoreCase));
            return exists ? _connection.GetSchema(collection) : null;
        }

        private static string FindColumn(DataTable table, params string[] names)
        {
            foreach (string name in names)
            {
                foreach (DataColumn column in table.Columns)
                {
                    if (string.Equals(column.ColumnName, name, StringComparison.OrdinalIgnoreCase))
                        return column.ColumnName;
                }
            }
            return null;
        }

        private static string Read(DataRow row, params string[] names)
        {
            string column = FindColumn(row.Table, names);
            if (column == null || row[column] is DBNull) return null;
            return Convert.ToString(row[column]);
        }

        /// <summary>
        /// The registered factory, else the provider assembly's own DbProviderFactory (its static
        /// Instance), so providers that are referenced but not registered (e.g. Npgsql) work too.
        /// </summary>
        private static DbProviderFactory GetFactory(string providerName)
        {
            try
            {
                return DbProviderFactories.GetFactory(providerName);
            }
            catch (ArgumentException)
            {
                Assembly assembly = Assembly.Load(providerName);
                Type type = assembly.GetExportedTypes().FirstOrDefault(t => typeof(DbProviderFactory).IsAssignableFrom(t) && !t.IsAbstract);
                FieldInfo instance = type == null ? null : type.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
                if (instance == null) throw;
                return (DbProviderFactory)instance.GetValue(null);
            }
        }
    }
}
