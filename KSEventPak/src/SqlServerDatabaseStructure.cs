/*
 * Copies rows from an OLE DB source into same-named dbo tables of the staging SQL Server database.
 * That database's connection string is read from configuration under KS_EPak when the object is
 * built. Both copy methods feed a data reader straight into SqlBulkCopy. InsertDataByTable maps
 * columns by position and logs write failures without throwing. CopyDataByTable maps columns by
 * name and lets failures reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;
using KSContracts;

namespace KSEventPak
{
    public class SqlServerDatabaseStructure
    {
        private readonly IKSLogger logger;
        private readonly string className;
        /// <summary>
        /// Field initializers run on each construction, so every instance reads the configuration
        /// again. A missing entry leaves this field null.
        /// </summary>
        private readonly string targetConnectionString = Constants.GetConnectionStringByName("KS_EPak");

        public SqlServerDatabaseStructure(IKSLogger logge)
        {
            className = GetType().Name;
            logger = logge;
        }

        public void InsertDataByTable(string tableName, List<string> columnNames, string sourceConnectionString)
        {
            string methodname = "InsertDataByTable";
            logger.EntryMessage(className, methodname);
            using (OleDbConnection cnnsource = new OleDbConnection(sourceConnectionString))
            {
                string sqlsc = "SELECT * FROM [" + (tableName ?? string.Empty).Replace("]", "]]") + "];";
                cnnsource.Open();
                OleDbCommand myCommandSource = new OleDbCommand(sqlsc, cnnsource);
                OleDbDataReader myReaderSource;
                // Open and ExecuteReader sit outside any try, so source errors propagate without
                // being logged here. Only the bulk write below is guarded.
                myReaderSource = myCommandSource.ExecuteReader();
                if (myReaderSource != null)
                {
                    using (SqlConnection cnntarget = new SqlConnection(targetConnectionString))
                    {
                        cnntarget.Open();
                        using (SqlBulkCopy s = new SqlBulkCopy(cnntarget))
                        {
                            // No column mappings are added, so SqlBulkCopy matches source and
                            // target columns by ordinal. The staging table must therefore list its
                            // columns in the source order.
                            s.DestinationTableName = "dbo." + tableName;
                            try
                            {
                                s.WriteToServer(myReaderSource);
                            }
                            catch (Exception ex)
                            {
                                // Write errors end here. They are logged, the reader is closed in
                                // finally, and the method returns normally.
                                logger.Error(className, methodname, ex.Message.ToString());
                            }
                            finally
                            {
                                myReaderSource.Close();
                                myReaderSource.Dispose();
                            }
                        }
                    }
                }
            }
            logger.ExitMessage(className, methodname);
        }

        /// <summary>
        /// Copies one source table into the staging table of the same name under dbo. Target errors
        /// are logged and rethrown, as are source-side failures.
        /// </summary>
        public void CopyDataByTable(string tableName, string sourceConnectionString)
        {
            string methodname = "CopyDataByTable";
            logger.EntryMessage(className, methodname);
            string select = String.Format("SELECT * FROM [{0}]", (tableName ?? string.Empty).Replace("]", "]]"));
            using (OleDbConnection nameSource = new OleDbConnection(sourceConnectionString))
            {
                OleDbCommand nameCommand = new OleDbCommand(select, nameSource);
                try
                {
                    nameSource.Open();
                    using (OleDbDataReader nameReader = nameCommand.ExecuteReader())
                    {
                        using (SqlConnection cnntarget = new SqlConnection(targetConnectionString))
                        {
                            cnntarget.Open();
                            using (SqlBulkCopy s = new SqlBulkCopy(cnntarget))
                            {
                                s.DestinationTableName = String.Format("dbo.{0}", tableName);
                                // Reads the source column names, for example Id and Name, and maps
                                // each one to the target column of the same name. Column order may
                                // then differ, but every source column must exist in the staging
                                // table.
                                var columns = Enumerable.Range(0, nameReader.FieldCount).Select(nameReader.GetName).ToList();
                                foreach (var c in columns)
                                {
                                    SqlBulkCopyColumnMapping sqlMap = new SqlBulkCopyColumnMapping(c, c);
                                    s.ColumnMappings.Add(sqlMap);
                                }
                                try
                                {
                                    s.WriteToServer(nameReader);
                                }
                                catch (Exception ex)
                                {
                                    logger.Error(className, methodname, ex.Message.ToString());
                                    throw;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Source-side failures, such as a failed open, reach the caller without a log
                    // entry here; BulkDataKSEFileToDatabase logs them. The exit message is written
                    // only when the copy succeeds.
                    throw ex;
                }
            }
            logger.ExitMessage(className, methodname);
        }
    }
}
