using DatabaseSchemaReader.DataSchema;
using System.Linq;

namespace DataWebApi.ExtensionMethods{
    public static class DatabaseTableExtension
    {
        
        /// <summary>
        /// Get fully qualified name of a table, with or without schema owner as part of name..
        /// </summary>
        /// <param name="dt">DatabaseTable</param>
        /// <param name="withSchemaOwner">including schema owner in the name or not</param>
        /// <returns>tablename (withSchemaOwner=False) or schema.tablename (withSchemaOwner=True)</returns>
        public static string FullyQualifiedName(this DatabaseTable dt, bool withSchemaOwner)
        {
            string name = null;
            
            if(!string.IsNullOrEmpty(dt.SchemaOwner) && withSchemaOwner)
            {
              name = dt.SchemaOwner + "." + dt.Name;
            }
            else
            {
              name = dt.Name;
            }

            return name;
        }
    }
}
