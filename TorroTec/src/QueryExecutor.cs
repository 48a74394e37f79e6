/*
 * Runs a SQL trigger against a configured client connection and merges the result into the shared
 * response dataset. The constructor resolves the trigger at the given index, loads and decrypts
 * the connection details, and registers the connection with ConnectionsHolder; it throws when no
 * usable connection is configured. Execute builds the query text by substituting parameters and
 * then context variables, and ExecuteQuery runs it. ExecuteQuery then creates the context table
 * "Query:{trigger id}", appends rows to it, or handles an empty result by removing or padding a
 * row. FilterChangedItems later compares configured change columns with stored values and passes
 * the indexes of changed items to TriggerHelper to filter the context table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using KSClientDAO;
using KSClientDAO.Services;
using KSConnectionsConfiguration;
using KSContracts;
using KSDAO;
using MitaVel;
using GarbeTec;

namespace TorroTec
{
    public class QueryExecutor : ExecutorBase
    {
        private string _queryString = null;
        private DbDataReaderDAO _dbDataReaderDAO = null;
        /// <summary>
        /// Used to translate date variables in query parameter values against the event's
        /// LastChecked time.
        /// </summary>
        public ALMELIXHelper _dbHelper = null;

        private ConnectionDAO _connectionDAO = null;
        /// <summary>
        /// The trigger cast once at construction; it supplies the connection id for the connection
        /// lookup.
        /// </summary>
        private EventQueryLink _triggerinfo = null;
        private ClientConnection _clientConnection = null;
        private QueryService _queryService = null;

        /// <summary>
        /// Casting Triggers[triggerIndex] to EventQueryLink throws for any other trigger type;
        /// TriggerExecutor creates this executor only for EventQueryLink triggers.
        /// </summary>
        public QueryExecutor(IKSLogger loger, EventExecutionContext exeContext, int triggerIndex) : base(loger)
        {
            _className = "QueryExecuter";
            _dbDataReaderDAO = new DbDataReaderDAO(logger);
            _connectionDAO = new ConnectionDAO(logger);
            _dbHelper = new ALMELIXHelper(logger);
            _queryService = new QueryService(logger);

            ExecutionContext = exeContext;
            EventTrigger = ExecutionContext.Event.EventDefinition.Triggers[triggerIndex];
            Event = ExecutionContext.Event;

            _triggerinfo = (EventQueryLink)EventTrigger;
            // A connection id below 1 is rejected here, so no executor is created for a trigger
            // without a connection.
            if (_triggerinfo.Query.ConnectionId < 1)
            {
                throw new Exception("Connection could not be found. Please check your connection details and try again.");
            }

            _clientConnection = new ClientConnection()
            {
                Id = Convert.ToInt32(_triggerinfo.Query.ConnectionId)
            };
            // Fills the remaining connection properties of _clientConnection from the stored
            // details, looked up by its Id.
            _connectionDAO.GetConnectionDetails(_clientConnection);

            // Stored credentials are decrypted in place when a username is present, so repository
            // code later sees plain values.
            if (_clientConnection.Username != null)
            {
                _clientConnection.Username = AESCryption.DecryptStringAES(_clientConnection.Username);
                _clientConnection.Password = AESCryption.DecryptStringAES(_clientConnection.Password);
            }

            if (_clientConnection == null || string.IsNullOrWhiteSpace(_clientConnection.DataProvider))
            {
                throw new Exception("Connection is empty or invalid. Please check your connection details and try again.");
            }

            // The logger is set on ConnectionsHolder before its Instance is used. Any exception
            // from ValidateNumberOfConnections for the SQLTrigger operation type aborts
            // construction.
            ConnectionsHolder.Logger = logger;
            ConnectionsHolder.Instance.ValidateNumberOfConnections(_clientConnection, ConnectionsHolder.OperationType.SQLTrigger);
        }

        /// <summary>
        /// The query text must be built first because ExecuteQuery reads _queryString. Errors are
        /// logged and rethrown so TriggerExecutor sees them.
        /// </summary>
        public override void Execute(int resultSetIndex, bool triggerOrBehavior)
        {
            const string METHOD_NAME = "Execute";
            logger.EntryMessage(_className, METHOD_NAME);
            try
            {
                ConstructSQLQueryString(resultSetIndex);
                ExecuteQuery(resultSetIndex, triggerOrBehavior);
            }
            catch (Exception ex)
            {
                logger.Error(_className, METHOD_NAME, ex);
                throw;
            }
            logger.ExitMessage(_className, METHOD_NAME);
        }

        private void ExecuteQuery(int resultSetIndex, bool triggerOrBehavior)
        {
            const string METHOD_NAME = "ExecuteQuery";
            logger.EntryMessage(_className, METHOD_NAME);
            DataTable dataTableToMerge = null;

            try
            {
                EventQueryLink triggerInfo = (EventQueryLink)EventTrigger;
                // When no query text was built, the call returns before touching the response
                // dataset; the finally block still runs with dataTableToMerge still null.
                if (string.IsNullOrEmpty(_queryString))
                {
                    logger.Info(_className, METHOD_NAME, $"Query String is empty for ID + {triggerInfo.Query.Id}");
                    return;
                }

                // The context table name is set only here, so base-class tracking and
                // FilterChangedItems find this table only after Execute has run; trigger id 7
                // gives "Query:7".
                _contextTableName = string.Format("Query:{0}", triggerInfo.Id);
                DataTable dataTableSQLExecution = ExecuteSQLString(triggerInfo.Query.ConnectionId);

                int dataTableSize = GetSizeOfDataTable(dataTableSQLExecution);
                if (dataTableSize <= 0)
                {
                    logger.Info(_className, METHOD_NAME, $"Query returned no results. ID = {triggerInfo.Query.Id}");
                }
                DataTable dataTable = null;
                // Reuses this trigger's table if an earlier run already added it to the shared
                // dataset; otherwise a detached table is prepared.
                if (ExecutionContext.ResponseDataset.Tables.Count > 0 && ExecutionContext.ResponseDataset.Tables.Contains(_contextTableName))
                {
                    dataTable = ExecutionContext.ResponseDataset.Tables[_contextTableName];

                }
                else
                {
                    dataTable = new DataTable(_contextTableName);
                }
                // Scratch table for appending to an existing table; it is disposed in the finally
                // block.
                dataTableToMerge = new DataTable(_contextTableName);
                if (dataTableSize > 0)
                {
                    // An empty dataset means this is the first trigger to produce data. Its table
                    // gets an auto-incrementing ks_index column that numbers the merged rows 0, 1,
                    // 2 and so on. It becomes Tables[0], the table TriggerExecutor iterates for
                    // linked triggers.
                    if (ExecutionContext.ResponseDataset.Tables.Count == 0)
                    {
                        DataColumn dataColumn = dataTable.Columns.Add("ks_index", typeof(int));
                        dataColumn.AutoIncrement = true;
                        dataColumn.AutoIncrementSeed = 0;
                        dataColumn.AutoIncrementStep = 1;

                        dataTable.Merge(dataTableSQLExecution);
                        ExecutionContext.ResponseDataset.Tables.Add(dataTable);
                    }
                    else if (!TryBuildTable(_contextTableName, dataTable, dataTableSQLExecution))
                    {
                        dataTableToMerge.Merge(dataTableSQLExecution);
                        // With GetAllRows, TriggerHelper.PopulateTables receives the new rows and
                        // ResultDataSetIndex before every row is imported. Without it, only the
                        // first result row is appended.
                        if (GetAllRows)
                        {
                            TriggerHelper.PopulateTables(ExecutionContext, dataTableToMerge, ResultDataSetIndex);
                            foreach (DataRow row in dataTableToMerge.Rows)
                            {
                                dataTable.ImportRow(row);
                            }
                        }
                        else
                        {
                            dataTable.ImportRow(dataTableToMerge.Rows[0]);
                        }
                    }
                    logger.Debug(_className, METHOD_NAME, dataTableToMerge.Rows.Count.ToString());
                    // Only queries that returned rows are recorded in SQLQueries.
                    ExecutionContext.SQLQueries.Add(_queryString);
                }
                else if (ExecutionContext.ResponseDataset.Tables.Count > 0)
                {
                    // When triggerOrBehavior is false, the main row at resultSetIndex is removed
                    // from every other response table, so an empty linked result drops that row
                    // from the output.
                    if (!triggerOrBehavior)
                    {
                        RemoveRowFromResponseTables(resultSetIndex);
                    }
                    else
                    {
                        // When it is true, the main row stays and this trigger's table gets one
                        // blank row, either from TryBuildTable on first use or added here.
                        if (!TryBuildTable(_contextTableName, dataTable, dataTableSQLExecution))
                        {
                            DataRow newRow = dataTable.NewRow();
                            dataTable.Rows.Add(newRow);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, METHOD_NAME, ex);
                throw;
            }
            finally
            {
                dataTableToMerge?.Dispose();
            }
            logger.ExitMessage(_className, METHOD_NAME);
        }

        /// <summary>
        /// Returns the number of rows, or 0 when there are none; ExecuteQuery uses it to choose
        /// between the merge path and the empty-result path.
        /// </summary>
        private static int GetSizeOfDataTable(DataTable dataTable)
        {
            int indexForFilter = 0;
            if (dataTable.Rows != null && dataTable.Rows.Count > 0)
            {
                indexForFilter = dataTable.Rows.Count;
            }
            return indexForFilter;
        }

        /// <summary>
        /// On the first call where ChangeColumns is unset and the query has a unique column, stores
        /// the change columns, resolved table name and connection details on the shared context.
        /// When change columns exist and the context table has rows and the unique column, it
        /// copies the whole response dataset into ResponseDatasetChanges before filtering, so the
        /// unfiltered data stays available. Errors are logged and swallowed.
        /// </summary>
        public override void FilterChangedItems()
        {
            const string METHOD_NAME = "FilterChangedItems";
            logger.EntryMessage(_className, METHOD_NAME);
            try
            {
                EventQueryLink triggerinfo = (EventQueryLink)EventTrigger;
                // Connection details are fetched on every call but stored on the context only when
                // change tracking is first set up.
                Tuple<IDbRepository, ClientConnection> clientConnectionDetails = _dbDataReaderDAO.GetClientConnectionDetails(triggerinfo.Query.ConnectionId);
                DataTable contextTable = ExecutionContext.ResponseDataset.Tables[_contextTableName];
                if ((ExecutionContext.ChangeColumns == null) && (triggerinfo.Query.Unique_Column != null))
                {
                    ExecutionContext.ChangeColumns = triggerinfo.Query.Changes;
                    ExecutionContext.ChangeTable = GetTableByAlias(triggerinfo.Query.SelectedTables, triggerinfo.Query.UniqueColumnTable);
                    ExecutionContext.ChangeConnectionDetails = clientConnectionDetails;
                }
                if (contextTable != null && contextTable.Rows.Count > 0 &&
                    contextTable.Columns.Contains(Event.EventDefinition.UniqueColumn) &&
                    ExecutionContext.ChangeColumns != null && ExecutionContext.ChangeColumns.Count > 0)
                {
                    ExecutionContext.ResponseDatasetChanges = ExecutionContext.ResponseDataset.Copy();
                    FilterChangeditems(contextTable, triggerinfo);
                }
            }
            catch (Exception exception)
            {
                logger.Error(_className, METHOD_NAME, exception);
            }
            logger.ExitMessage(_className, METHOD_NAME);
        }

        /// <summary>
        /// For each change column, sends the unique value and that column's value from every row to
        /// the database and gets KSChangedItem results back. Each result is saved and recorded on
        /// the context. The indexes of items with a change date are then handed to TriggerHelper to
        /// filter the context table.
        /// </summary>
        private void FilterChangeditems(DataTable contextTable, EventQueryLink triggerinfo)
        {
            const string METHOD_NAME = "FilterChangeditems";

            List<QueryChangeDefinition> changecolumns = triggerinfo.Query.Changes;
            List<int> changeditemsNoChange = new List<int>();

            for (int i = 0; i < changecolumns.Count; i++)
            {
                QueryChangeDefinition changecolumn = changecolumns[i];
                // Column position is Order + 1, so a change definition with Order 0 reads
                // Columns[1]; in the first trigger's table, position 0 is the ks_index column
                // added before the merge.
                DataColumn changedColumn = contextTable.Columns[changecolumn.Order + 1];
                DataTable changeditemsTempTable = TriggerHelper.GetChangeditemsTempTable(contextTable, new string[] { Event.EventDefinition.UniqueColumn, changedColumn.ColumnName });

                logger.Info(_className, METHOD_NAME, $"Sending {changeditemsTempTable.Rows.Count} rows to database. Column Name: {changecolumn.Name}. EventId: {Event.EventDefinition.Id} ");
                List<KSChangedItem> changedItems = _dbDAO.FilterChangeditems(Event.EventDefinition.Id, changecolumn.Name, changeditemsTempTable);

                foreach (KSChangedItem changeditem in changedItems)
                {
                    // Only items whose ChangedLastDate is after DateTime.MinValue contribute their
                    // Index to the list passed to ClearChangeitemsWithoutChanges; every item is
                    // still saved and added to ChangedItems.
                    if (changeditem.ChangedLastDate > DateTime.MinValue)
                    {
                        changeditemsNoChange.Add(changeditem.Index);
                    }
                    UpdateChangeditem(changeditem);
                }
            }

            // An index is added once for each change column that flagged it, so with two change
            // columns the logged count can exceed the number of rows.
            TriggerHelper.ClearChangeitemsWithoutChanges(contextTable, changeditemsNoChange);
            logger.Info(_className, METHOD_NAME, $"{changeditemsNoChange.Count} rows to return after filter.");
        }

        /// <summary>
        /// Persists the item and appends it to the context's ChangedItems; only items with a
        /// ChangedLastDate set are logged.
        /// </summary>
        private void UpdateChangeditem(KSChangedItem changeditem)
        {
            const string METHOD_NAME = "UpdateChangeditem";
            _dbDAO.UpdateChangeditem(changeditem);
            ExecutionContext.ChangedItems.Add(changeditem);
            if (changeditem.ChangedLastDate > DateTime.MinValue)
            {
                logger.Info(_className, METHOD_NAME, "Changed Item, Name: " + changeditem.ChangedName + ", UniqueValue: " + changeditem.UniqueValue + ", NewValue: " + changeditem.NewChangedValue + ", LastValue: " + changeditem.LastChangedValue);
            }
        }

        /// <summary>
        /// Picks a repository by the connection's data provider, runs _queryString and loads the
        /// reader into a DataTable. The date-type column indexes are read from the reader before
        /// Load consumes it. If there are none, the loaded table is returned as is; otherwise
        /// QueryService.GenerateDataTable builds the returned table from the loaded one using those
        /// indexes.
        /// </summary>
        private DataTable ExecuteSQLString(int connectionID)
        {
            const string METHOD_NAME = "ExecuteSQLString";

            IDbRepository dbRepository = null;
            IDataReader sqlResults = null;
            string connectionString = null;
            DataTable dataTableToReturn = new DataTable();
            DataTable dataTable = new DataTable();

            logger.EntryMessage(_className, METHOD_NAME);
            try
            {
                dbRepository = DbFactory.GetRepositoryByDataProvider(logger, _clientConnection);
                connectionString = dbRepository.GetConnectionString(_clientConnection);
                sqlResults = dbRepository.ExecuteCommand(connectionString, _clientConnection, _queryString);
                List<int> indexesToDateType = _dbDataReaderDAO.GetIndexesToDateType(sqlResults);

                dataTableToReturn.Load(sqlResults);

                if (indexesToDateType.Count == 0)
                {
                    dataTable = dataTableToReturn;
                }
                else
                {
                    _queryService.GenerateDataTable(dataTable, dataTableToReturn, indexesToDateType);
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, METHOD_NAME, ex);
                throw;
            }
            finally
            {
                //Close the sqlResults
                sqlResults?.Close();
                // The reader and connection are closed on every path, including errors that are
                // rethrown.
                dbRepository?.CloseConnection();
                logger.ExitMessage(_className, METHOD_NAME);
            }
            return dataTable;
        }

        /// <summary>
        /// Starts from the stored query text and replaces each parameter's QualifiedName with its
        /// value, translated through TranslateDateVariable relative to the event's LastChecked.
        /// Only after that are context variables for row index substituted. A parameter value that
        /// itself contains a context variable is therefore substituted as well.
        /// </summary>
        private string ConstructSQLQueryString(int index)
        {
            const string METHOD_NAME = "ConstructSQLQueryString";
            logger.EntryMessage(_className, METHOD_NAME);
            try
            {
                EventQueryLink triggerInfo = (EventQueryLink)EventTrigger;
                // If this returned false, _queryString would keep its previous value; ExecuteQuery
                // skips execution only when that value is null or empty.
                if (ValidateConnections())
                {
                    _queryString = triggerInfo.Query.QueryString;
                    foreach (QueryParameter queryParameter in triggerInfo.Query.Parameters)
                    {
                        _queryString = _queryString.Replace(queryParameter.QualifiedName, _dbHelper.TranslateDateVariable(queryParameter.Value, Event.EventDefinition.LastChecked));
                    }
                    //last for substition of context variables
                    _queryString = ExecutionContext.SubstituteText(_queryString, index);

                    logger.Info(GetType().Name, METHOD_NAME, "Translated Query -- " + _queryString);
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, METHOD_NAME, ex);
                throw ex;
            }
            logger.ExitMessage(_className, METHOD_NAME);
            logger.Info(_className, METHOD_NAME, "Params Replaced Query -- " + _queryString);
            return _queryString;
        }

        /// <summary>
        /// Creates this trigger's table in the shared dataset when none named _contextTableName
        /// exists and returns true; otherwise it returns false and changes nothing. The new table
        /// copies the result's schema with its constraints removed and every column nullable, so a
        /// blank row can be added for an empty result. Assigning dataTable here replaces only the
        /// local reference; the caller's table is left unchanged.
        /// </summary>
        private bool TryBuildTable(string tableName, DataTable dataTable, DataTable dataTableSQLExecution)
        {
            if (!ExecutionContext.ResponseDataset.Tables.Contains(_contextTableName))
            {
                dataTable = dataTableSQLExecution.Clone();
                dataTable.TableName = tableName;
                dataTable.Constraints.Clear();

                foreach (DataColumn col in dataTable.Columns)
                {
                    col.AllowDBNull = true;
                }

                if (dataTableSQLExecution.Rows.Count > 0)
                {
                    if (GetAllRows)
                    {
                        foreach (DataRow row in dataTableSQLExecution.Rows)
                        {
                            dataTable.ImportRow(row);
                        }
                    }
                    else
                    {
                        dataTable.ImportRow(dataTableSQLExecution.Rows[0]);
                    }
                }
                else
                {
                    DataRow newRow = dataTable.NewRow();
                    dataTable.Rows.Add(newRow);
                }

                ExecutionContext.ResponseDataset.Tables.Add(dataTable);
                // With GetAllRows, PopulateTables runs only after the new table has been added to
                // the dataset.
                if (GetAllRows)
                {
                    TriggerHelper.PopulateTables(ExecutionContext, dataTable, ResultDataSetIndex);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the QualifiedName of the first table whose alias matches, or the alias itself
        /// when none does; for alias "o" with no match, the result is "o".
        /// </summary>
        public string GetTableByAlias(List<TableDefintion> tables, string alias)
        {
            TableDefintion matchingTable = tables.Where(x => x.alias == alias).FirstOrDefault();
            if (matchingTable == null)
            {
                return alias;
            }
            return matchingTable.QualifiedName;
        }
    }
}
