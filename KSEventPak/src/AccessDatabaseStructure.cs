/*
 * Reads the structure and contents of an Access-style file through the Jet OLE DB provider. The
 * constructor fills the connection string with the file path. Each public method opens its own
 * short-lived connection, runs one schema query or SELECT, and closes it again. No connection
 * state is kept between calls, so the methods can be called in any order. Every method logs entry
 * and exit and catches its own exceptions, logging the message instead of throwing, so a failure
 * shows up only as an empty or partial result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using KSContracts;

namespace KSEventPak
{
    public class AccessDatabaseStructure
    {
        private readonly string className;
        private readonly IKSLogger logger;
        /// <summary>
        /// Starts as a template whose {0} the constructor replaces with the file path, so
        /// C:\pak\a.kse gives Provider=...;Data Source=C:\pak\a.kse.
        /// </summary>
        private readonly string connectionString = @"Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0}";

        public AccessDatabaseStructure(IKSLogger logge, string fileName)
        {
            className = GetType().Name;
            connectionString = string.Format(connectionString, fileName);
            logger = logge;
        }

        public string GetSourceConnectionString
        {
            get { return connectionString; }
        }

        public List<string> GetTableList()
        {
            string methodname = "GetTableList";
            logger.EntryMessage(className, methodname);
            var list = new List<string>();
            using (OleDbConnection nameSource = new OleDbConnection(connectionString))
            {
                try
                {
                    nameSource.Open();
                    // The four restrictions are catalog, schema, table name and table type. Only
                    // the type is fixed, to TABLE, so views and system tables are left out. In the
                    // Tables rowset, column 2 is TABLE_NAME.
                    DataTable schemaTables = nameSource.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[4] { null, null, null, "TABLE" });
                    if (schemaTables != null && schemaTables.Rows != null && schemaTables.Rows.Count > 0)
                    {
                        foreach (DataRow schemaTable in schemaTables.Rows)
                        {
                            list.Add(schemaTable.ItemArray[2].ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed open or schema query is swallowed here, so the caller gets whatever
                    // names were gathered before the failure, often an empty list.
                    logger.Error(className, methodname, ex.Message);
                }
            }
            logger.ExitMessage(className, methodname);
            return list;
        }

        public List<string> GetColumnsNamesByTable(string tableName)
        {
            string methodname = "GetColumnsNamesByTable";
            logger.EntryMessage(className, methodname);
            var list = new List<string>();
            using (OleDbConnection nameSource = new OleDbConnection(connectionString))
            {
                try
                {
                    nameSource.Open();
                    // Only the third slot, the table name, is restricted, so the query returns
                    // that table's columns. Column 3 of the Columns rowset is COLUMN_NAME.
                    DataTable schemaTables = nameSource.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[4] { null, null, tableName, null });
                    if (schemaTables != null && schemaTables.Rows != null && schemaTables.Rows.Count > 0)
                    {
                        foreach (DataRow schemaTable in schemaTables.Rows)
                        {
                            list.Add(schemaTable.ItemArray[3].ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(className, methodname, ex.Message);
                }
            }
            logger.ExitMessage(className, methodname);
            return list;
        }

        public List<string> GetPrimaryKeyNamesByTable(string tableName)
        {
            string methodname = "GetPrimaryKeyNamesByTable";
            logger.EntryMessage(className, methodname);
            var list = new List<string>();
            using (OleDbConnection nameSource = new OleDbConnection(connectionString))
            {
                try
                {
                    nameSource.Open();
                    // Primary_Keys takes three restrictions. A compound key yields one row per key
                    // column, so the list can hold several names, again read from column 3,
                    // COLUMN_NAME.
                    DataTable schemaTables = nameSource.GetOleDbSchemaTable(OleDbSchemaGuid.Primary_Keys, new object[3] { null, null, tableName });
                    if (schemaTables != null && schemaTables.Rows != null && schemaTables.Rows.Count > 0)
                    {
                        foreach (DataRow schemaTable in schemaTables.Rows)
                        {
                            list.Add(schemaTable.ItemArray[3].ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(className, methodname, ex.Message);
                }
            }
            logger.ExitMessage(className, methodname);
            return list;
        }

        public void GetDataByTable(string tableName, List<string> columnNames)
        {
            string methodname = "GetDataByTable";
            logger.EntryMessage(className, methodname);
            // Doubling ] keeps the name inside the brackets, so a]b becomes SELECT * FROM [a]]b].
            // A null name gives an empty bracket pair.
            string select = String.Format("SELECT * FROM [{0}]", (tableName ?? string.Empty).Replace("]", "]]"));
            using (OleDbConnection nameSource = new OleDbConnection(connectionString))
            {
                OleDbCommand nameCommand = new OleDbCommand(select, nameSource);
                try
                {
                    nameSource.Open();
                    using (OleDbDataReader nameReader = nameCommand.ExecuteReader())
                    {
                        while (nameReader.Read())
                        {
                            // Each row writes one log entry per requested column, tagged with the
                            // table name. A column name the reader lacks throws, which ends the
                            // loop and is logged by the catch below.
                            foreach (string column in columnNames)
                            {
                                logger.Error(className, methodname, string.Format("{2} - {0}: {1}", column, nameReader[column].ToString(), tableName));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(className, methodname, ex.Message);
                }
            }
            logger.ExitMessage(className, methodname);
        }
    }
}
