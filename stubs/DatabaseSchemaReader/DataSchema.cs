// Stand-in for the schema model of DatabaseSchemaReader (not served): the tables, views and
// columns KSClientDAO and DataWebApi read.
using System.Collections.Generic;

namespace DatabaseSchemaReader.DataSchema
{
    public class DatabaseSchema
    {
        public List<DatabaseTable> Tables { get; } = new List<DatabaseTable>();
        public List<DatabaseView> Views { get; } = new List<DatabaseView>();
    }

    public class DatabaseTable
    {
        public string Name { get; set; }

        /// <summary>Schema (owner) of the table; empty when the provider has none.</summary>
        public string SchemaOwner { get; set; } = string.Empty;

        public List<DatabaseColumn> Columns { get; } = new List<DatabaseColumn>();
    }

    public class DatabaseView : DatabaseTable
    {
    }

    public class DatabaseColumn
    {
        public string Name { get; set; }
        public string TableName { get; set; }

        internal string SchemaOwner { get; set; }

        /// <summary>The provider's own type name, e.g. "int", "character varying".</summary>
        public string DbDataType { get; set; }

        public int? Length { get; set; }

        /// <summary>Kind of the type when its name is recognised; null otherwise.</summary>
        public DataType DataType { get; set; }
    }

    public class DataType
    {
        public string TypeName { get; set; }
        public bool IsDateTime { get; set; }
        public bool IsFloat { get; set; }
        public bool IsInt { get; set; }
        public bool IsNumeric { get; set; }
        public bool IsString { get; set; }
        public bool IsStringClob { get; set; }
        public int ProviderDbType { get; set; }
    }
}
