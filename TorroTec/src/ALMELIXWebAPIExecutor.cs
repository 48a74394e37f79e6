/*
 * Runs one configured web API trigger of an event and turns its response into rows of a table in
 * the execution context's shared ResponseDataset. The constructor picks the trigger by index and
 * validates the number of connections for it. Execute substitutes the current result-set values
 * into the parameters and resource, calls the API, and hands the response text to LoadDataTable.
 * LoadDataTable pulls each column's values out by that column's JPath, and ALMELIXWebApiBuilder
 * orders them, fills gaps, lays them out as a row matrix and copies them into the table, which is
 * keyed in the dataset by "WebApi:" plus the trigger id. FilterChangedItems is not called by
 * Execute; it compares tracked columns with stored values through the data access object and
 * records changed items in the context.
 */
namespace TorroTec
{
    using KSClientDAO;
    using KSContracts;
    using MitaVel;
    using KSModule;
    using KSConnectionsConfiguration;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    /// <summary>
    /// Holds one trigger's link, executor and builder for the life of the object;
    /// _contextTableName, set by Execute, is read by FilterChangedItems and the table-building
    /// methods, so Execute must run before them.
    /// </summary>
    public class ALMELIXWebAPIExecutor : ExecutorBase
    {
        private WebApiExecutor _webApiExecutor;
        private EventWebApiLink _eventWebApi;
        private ALMELIXWebApiBuilder _webApiBuilder;

        public ALMELIXWebAPIExecutor(IKSLogger logger, EventExecutionContext exeContext, int triggerIndex) : base(logger)
        {
            _className = "ALMELIXWebAPIExecutor";
            _webApiBuilder = new ALMELIXWebApiBuilder(logger);
            _webApiExecutor = new WebApiExecutor(logger);

            ExecutionContext = exeContext;
            Event = ExecutionContext.Event;
            // The trigger is taken by position from the event definition, so triggerIndex must lie
            // within Triggers or the lookup throws.
            EventTrigger = ExecutionContext.Event.EventDefinition.Triggers[triggerIndex];
            _eventWebApi = EventTrigger as EventWebApiLink;

            // ConnectionsHolder.Logger is static, so this assignment affects every user of
            // ConnectionsHolder, and the most recently constructed executor's logger is the one it
            // keeps.
            KSConnectionsConfiguration.ConnectionsHolder.Logger = logger;
            ConnectionsHolder.Instance.ValidateNumberOfConnections(_eventWebApi.Connection, ConnectionsHolder.OperationType.WebApiTrigger);
        }

        public override void Execute(int resultSetIndex, bool triggerOrBehavior)
        {
            string _methodName = "Execute";
            this.logger.EntryMessage(_className, _methodName);
            try
            {
                // Key under which this trigger's table lives in ResponseDataset; for a link whose
                // Id is 12 it is "WebApi:12". LoadDataTable and FilterChangedItems both look the
                // table up by it.
                _contextTableName = string.Format("WebApi:{0}", _eventWebApi.Id);
                List<WebAPIParameter> parameters = _eventWebApi.Parameters;
                string resouce = _eventWebApi.WebApi.Resource;
                // The substituted copies go on WebApi.Parameters while the template objects in
                // _eventWebApi.Parameters stay untouched, so every call substitutes from the
                // configured values.
                _eventWebApi.WebApi.Parameters = this.ReplaceLinkingField(parameters, resultSetIndex);
                // The resource text is also a template: it is replaced for this call and put back
                // right after it, so the next Execute for another result-set index substitutes
                // from the original text again.
                _eventWebApi.WebApi.Resource = this.ExecutionContext.SubstituteText(resouce, resultSetIndex, -1);
                string webApiResponse = _webApiExecutor.ExecuteWebApi(_eventWebApi.WebApi, true, false);
                _eventWebApi.Parameters = parameters;
                _eventWebApi.WebApi.Resource = resouce;
                // Loading has to come first, because the index step works on whatever tables are
                // in the dataset at that point and only acts when there is exactly one.
                this.LoadDataTable(webApiResponse, resultSetIndex, triggerOrBehavior);
                this.AddIndexToFilterChangeditems();
            }
            catch (Exception ex)
            {
                this.logger.Error(_className, _methodName, ex);
                // Errors are logged here and rethrown, whereas the helper methods below log and
                // carry on with partial results.
                throw ex;
            }
            this.logger.ExitMessage(_className, _methodName);
        }

        /// <summary>
        /// Builds new parameter objects rather than editing the source ones. For the event's main
        /// trigger, every parameter except the request body goes through SubstituteJsonTemplate;
        /// the request body, and all parameters of other triggers, go through SubstituteText. If
        /// substitution throws, the error is logged and the parameters built so far are returned,
        /// so the call may go out with fewer parameters.
        /// </summary>
        private List<WebAPIParameter> ReplaceLinkingField(List<WebAPIParameter> sourceParameters, int index)
        {
            string _methodName = "ReplaceLinkingField";
            List<WebAPIParameter> parameters = new List<WebAPIParameter>();
            this.logger.EntryMessage(_className, _methodName);
            try
            {
                foreach (var sourceParameter in sourceParameters)
                {
                    WebAPIParameter parameter = new WebAPIParameter();
                    parameter.Name = sourceParameter.Name;
                    parameter.ParameterType = sourceParameter.ParameterType;

                    if (this.ExecutionContext.MainTriggerId == this.EventTrigger.Id && sourceParameter.ParameterType != "Request Body")
                    {
                        this.logger.Info(_className, _methodName, "Json Template: " + sourceParameter.Value);
                        parameter.Value = this.ExecutionContext.SubstituteJsonTemplate(sourceParameter.Value, index, -1);
                        this.logger.Info(_className, _methodName, "Json Result: " + parameter.Value);
                    }
                    else
                    {
                        parameter.Value = this.ExecutionContext.SubstituteText(sourceParameter.Value, index, -1);
                    }
                    parameters.Add(parameter);
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(_className, _methodName, ex);
            }
            this.logger.ExitMessage(_className, _methodName);
            return parameters;
        }

        /// <summary>
        /// Creates an empty table named after _contextTableName with one column per response item,
        /// in ResponseList order; FilterChangeditems later finds a tracked column by that same
        /// position. Items whose type code has no mapping keep the DataColumn default type, string.
        /// A failure such as a repeated item name is logged, and the table is returned with the
        /// columns added before it.
        /// </summary>
        private DataTable BuildResponseDataTable()
        {
            string _methodName = "BuildResponseDataTable";
            this.logger.EntryMessage(_className, _methodName);
            DataTable dt = new DataTable(_contextTableName);
            try
            {
                foreach (var element in _eventWebApi.WebApi.ResponseList)
                {
                    DataColumn dc = new DataColumn();
                    Type columnType = this.GetDataColumnType(element.Data_Type);
                    if (columnType != null)
                        dc.DataType = columnType;
                    dc.ColumnName = element.Name;
                    dt.Columns.Add(dc);
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(_className, _methodName, ex);
            }
            this.logger.ExitMessage(_className, _methodName);
            return dt;
        }

        /// <summary>
        /// Maps the item's Data_Type code to a column type: 1 gives decimal, 2 gives DateTime, 6
        /// gives string, and any other code gives null, which leaves the caller's default type.
        /// </summary>
        private Type GetDataColumnType(int dataType)
        {
            Type type = null;
            switch (dataType)
            {
                case 1:
                    type = System.Type.GetType("System.Decimal");
                    break;
                case 2:
                    type = System.Type.GetType("System.DateTime");
                    break;
                case 6:
                    type = System.Type.GetType("System.String");
                    break;
            }
            return type;
        }

        /// <summary>
        /// Sets up ChangeColumns if it is still null, then filters only when this trigger's table
        /// exists with rows, contains the event's unique column, and at least one change column is
        /// defined. Errors are logged and not rethrown.
        /// </summary>
        public override void FilterChangedItems()
        {
            string _methodName = "FilterChangedItems";
            this.logger.EntryMessage(_className, _methodName);
            try
            {
                EventWebApiLink triggerinfo = (EventWebApiLink)this.EventTrigger;
                var contextTable = this.ExecutionContext.ResponseDataset.Tables[this._contextTableName];

                this.FilterChangedItemsForFirstTrigger(triggerinfo);

                if (contextTable != null && contextTable.Rows.Count > 0 &&
                    this.ExecutionContext.ResponseDataset.Tables.Count > 0 &&
                    contextTable.Columns.Contains(this.Event.EventDefinition.UniqueColumn) &&
                    this.ExecutionContext.ChangeColumns != null && ExecutionContext.ChangeColumns.Count > 0)
                {
                    this.FilterChangeditems(contextTable, triggerinfo);
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(_className, _methodName, ex);
            }
            this.logger.ExitMessage(_className, _methodName);
        }

        /// <summary>
        /// Numbers each response item by its position so the number doubles as the table column
        /// index; this holds because BuildResponseDataTable adds columns in the same order and
        /// ks_index is appended after them.
        /// </summary>
        private void FilterChangeditems(DataTable contextTable, EventWebApiLink triggerinfo)
        {
            string _methodName = "FilterChangeditems";
            int order = 0;
            foreach (var response in triggerinfo.WebApi.ResponseList)
            {
                response.Order = order;
                order++;
            }
            // For each tracked item, a two-column table of unique value and tracked value is sent
            // to the data access object, which returns the items it reports as changed; each is
            // saved and added to the context.
            var queryResponses = triggerinfo.WebApi.ResponseList.FindAll(response => response.Tracked);
            List<int> indexes = new List<int>();
            for (int ctrResponse = 0; ctrResponse < queryResponses.Count; ctrResponse++)
            {
                var response = queryResponses[ctrResponse];
                var responseDB = contextTable.Columns[response.Order];
                DataTable _changedItems = TriggerHelper.GetChangeditemsTempTable(contextTable, new[] { this.Event.EventDefinition.UniqueColumn, responseDB.ColumnName });
                this.logger.Info(_className, _methodName, string.Format("Sending {0} rows to database. Column Name: {1}. EventId: {2} ", _changedItems.Rows.Count, response.Name, this.Event.EventDefinition.Id));
                foreach (KSChangedItem changeditem in _dbDAO.FilterChangeditems(this.Event.EventDefinition.Id, response.Name, _changedItems))
                {
                    indexes.Add(changeditem.Index);
                    this.UpdateChangeditem(changeditem);
                }
            }

            // The gathered row indexes go to ClearChangeitemsWithoutChanges. A row that changed in
            // two tracked columns is listed twice, so the logged count is of changed items, not
            // distinct rows.
            TriggerHelper.ClearChangeitemsWithoutChanges(contextTable, indexes);
            this.logger.Info(_className, _methodName, string.Format("{0} rows to return after filter.", indexes.Count));
        }

        /// <summary>
        /// Persists the changed item first, then records it in the context's ChangedItems list.
        /// </summary>
        private void UpdateChangeditem(KSChangedItem changeditem)
        {
            string _methodName = "UpdateChangeditem";
            _dbDAO.UpdateChangeditem(changeditem);
            ExecutionContext.ChangedItems.Add(changeditem);
            this.logger.Info(_className, _methodName, "Changed Item, Name: " + changeditem.ChangedName + ", UniqueValue: " + changeditem.UniqueValue + ", NewValue: " + changeditem.NewChangedValue + ", LastValue: " + changeditem.LastChangedValue);
        }

        /// <summary>
        /// Acts only while ChangeColumns is null, and only if the first response item with a
        /// non-empty Unique has a value that is not just whitespace; a whitespace-only first match
        /// leaves ChangeColumns null even when later items have a Unique. The tracked items become
        /// the change columns and this trigger's table becomes ChangeTable; once set, later calls
        /// leave both alone.
        /// </summary>
        private void FilterChangedItemsForFirstTrigger(EventWebApiLink triggerinfo)
        {
            if (this.ExecutionContext.ChangeColumns == null)
            {
                var tracked = triggerinfo.WebApi.ResponseList.FirstOrDefault(response => !string.IsNullOrEmpty(response.Unique));
                if (tracked != null && !string.IsNullOrWhiteSpace(tracked.Unique))
                {
                    this.ExecutionContext.ChangeColumns = new List<QueryChangeDefinition>();
                    int order = 0;
                    triggerinfo.WebApi.ResponseList.FindAll(response => response.Tracked).ForEach(response =>
                   {
                       this.ExecutionContext.ChangeColumns.Add(new QueryChangeDefinition { Name = response.Name, Id = response.Id, Order = order });
                   });
                    this.ExecutionContext.ChangeTable = this._contextTableName;
                }
            }
        }

        /// <summary>
        /// Reuses this trigger's table if an earlier Execute already put it in ResponseDataset,
        /// otherwise starts from an empty table, so repeated runs for different result-set indexes
        /// append to one table.
        /// </summary>
        private void LoadDataTable(string webApiResponse, int resultSetIndex, bool triggerOrBehavior)
        {
            string _methodName = "LoadDataTable";
            this.logger.EntryMessage(_className, _methodName);

            DataTable responseTable = ExecutionContext.ResponseDataset.Tables.Count > 0 && ExecutionContext.ResponseDataset.Tables.Contains(_contextTableName)
                ? this.ExecutionContext.ResponseDataset.Tables[_contextTableName]
                : this.BuildResponseDataTable();

            List<WebAPIResponseItem> dataFields = this._eventWebApi.WebApi.ResponseList;
            Dictionary<string, List<ResponseData>> responses = new Dictionary<string, List<ResponseData>>();


            if (responseTable.Columns != null)
            {
                foreach (DataColumn column in responseTable.Columns)
                {
                    var dataType = column.DataType.Name;
                    // A table column with no response item of the same name is skipped.
                    var field = dataFields.FirstOrDefault(x => x.Name.Equals(column.ColumnName));
                    if (field == null)
                        continue;
                    var path = field.JPath;
                    // Keys are added in table column order, and GeColumnIndex in the builder uses
                    // a key's position as the table column index. Values come from the column's
                    // JPath, and a match with an empty value gets the default for the column's
                    // type name.
                    responses.Add(column.ColumnName, this.GetPathValue(webApiResponse, path, dataType));
                }
            }

            // Also true when no column matched a response item, since All is true for an empty
            // dictionary. With no data, a non-trigger call removes the current result-set row from
            // the response tables, while a trigger call adds one blank row and adds the table to
            // the dataset if it is missing.
            if (responses.All(item => item.Value.Count == 0))
            {
                this.logger.Info(_className, _methodName, string.Format("WebAPI returned no results. ID = {0}", _eventWebApi.WebApi.Id));
                if (!triggerOrBehavior)
                {
                    this.RemoveRowFromResponseTables(resultSetIndex);
                }
                else
                {
                    DataRow newRow = responseTable.NewRow();
                    responseTable.Rows.Add(newRow);
                    responseTable.AcceptChanges();
                    if (!ExecutionContext.ResponseDataset.Tables.Contains(_contextTableName))
                        this.ExecutionContext.ResponseDataset.Tables.Add(responseTable);
                }
                return;
            }
            else
            {
                // The builder steps run in this order: columns ordered deepest level first, the
                // row count derived from them, placeholder values inserted for missing rows, then
                // one matrix cell per row and table column.
                List<string> orderedColumns = _webApiBuilder.GetOrderedColumns(responses);
                int rowsNumber = _webApiBuilder.GetRowsNumber(responses);
                _webApiBuilder.CompleteMissingRows(responses, orderedColumns, rowsNumber);
                var responseMatrix = _webApiBuilder.GetResponseMatrix(responses, orderedColumns, rowsNumber);

                // Without GetAllRows, a load into a dataset with no tables copies every row, while
                // a load when the dataset already holds any table, even one from another trigger,
                // appends only the first row; for example, a 3-row response adds 3 rows the first
                // time and 1 row each later time.
                if(!this.GetAllRows)
                {
                    bool onlyAddFirstRow = ExecutionContext.ResponseDataset.Tables.Count > 0;
                    _webApiBuilder.CopyValuesToDataTable(responseTable, responseMatrix, rowsNumber, onlyAddFirstRow);
                }

                if (rowsNumber > 0)
                {
                    if (!ExecutionContext.ResponseDataset.Tables.Contains(_contextTableName))
                    {
                        this.ExecutionContext.ResponseDataset.Tables.Add(responseTable);
                        // With GetAllRows, rows are copied only after the table joins the dataset,
                        // and PopulateTables receives the whole table.
                        if(this.GetAllRows)
                        {
                            _webApiBuilder.CopyValuesToDataTable(responseTable, responseMatrix, rowsNumber, false);

                            TriggerHelper.PopulateTables(ExecutionContext, responseTable, this.ResultDataSetIndex);
                        }
                    }
                    else if (this.GetAllRows)
                    {
                        // For an existing table, the new rows are built in an empty clone and
                        // merged in, so PopulateTables receives only this call's rows.
                        DataTable tableToMerge = responseTable.Clone();
                        _webApiBuilder.CopyValuesToDataTable(tableToMerge, responseMatrix, rowsNumber, false);
                        responseTable.Merge(tableToMerge);

                        TriggerHelper.PopulateTables(ExecutionContext, tableToMerge, this.ResultDataSetIndex);
                    }
                }
                else if (this.ExecutionContext.ResponseDataset.Tables.Count > 0)
                {
                    // Reached with a row count of 0, which GetRowsNumber returns only when it
                    // fails; when other tables exist, this is handled like an empty response.
                    if (!triggerOrBehavior)
                    {
                        this.RemoveRowFromResponseTables(resultSetIndex);
                    }
                    else
                    {
                        DataRow newRow = responseTable.NewRow();
                        responseTable.Rows.Add(newRow);
                    }
                }
            }
            this.logger.ExitMessage(_className, _methodName);
        }

        /// <summary>
        /// Runs only when the dataset holds exactly one table. The rows are merged into a new table
        /// whose ks_index column auto-increments from 0, so three rows get 0, 1 and 2. The original
        /// table is then emptied and refilled from it, which keeps the same table object in the
        /// dataset and adds ks_index as its last column.
        /// </summary>
        private void AddIndexToFilterChangeditems()
        {
            if (ExecutionContext.ResponseDataset.Tables.Count == 1)
            {
                DataTable currentTable = ExecutionContext.ResponseDataset.Tables[0];

                DataTable newTable = new DataTable(currentTable.TableName);
                DataColumn columnWithIndex = newTable.Columns.Add("ks_index", typeof(int));
                columnWithIndex.AutoIncrement = true; ;
                columnWithIndex.AutoIncrementSeed = 0;
                columnWithIndex.AutoIncrementStep = 1;
                newTable.Merge(currentTable);
                newTable.AcceptChanges();

                currentTable.Rows.Clear();
                currentTable.Merge(newTable);
                currentTable.AcceptChanges();
            }
        }

        /// <summary>
        /// Each match of the path becomes one ResponseData holding its text, or the type's default
        /// when the text is empty, whether the path matched more than once, its nesting level, and
        /// the numeric bracket indexes from its alias. For an alias like a[2]['b'][0] the indexes
        /// are 2 and 0 and the level is 2. A parse failure is logged and returns the matches built
        /// so far.
        /// </summary>
        private List<ResponseData> GetPathValue(string webApiResponse, string path, string dataType)
        {
            string _methodName = "GetPathValue";
            this.logger.EntryMessage(_className, _methodName);
            List<ResponseData> responses = new List<ResponseData>();
            try
            {
                List<ColumnDefinition> dataMemebers = (List<ColumnDefinition>)this._webApiExecutor.ParseWebApiResponse(webApiResponse, path);
                int level = 0;
                foreach (var dataMember in dataMemebers)
                {
                    ResponseData response = new ResponseData();
                    response.initialized = true;
                    response.value = !string.IsNullOrEmpty(dataMember.Name) ? dataMember.Name : dataMember.getDefaultDBValue(dataType);
                    response.multivalue = dataMemebers.Count > 1;
                    // The level is taken from the first match whose alias gives a nonzero level,
                    // and is then kept for the remaining matches.
                    if (level == 0)
                        GetResponseLevel(dataMember.Alias, ref level);
                    response.level = level;

                    List<int> indexes = new List<int>();
                    GetResponseIndexes(dataMember.Alias, indexes);
                    response.indexes = indexes;
                    responses.Add(response);
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(_className, _methodName, ex);
            }
            this.logger.ExitMessage(_className, _methodName);
            return responses;
        }

        /// <summary>
        /// Counts each '[' not directly followed by a quote, recursing on the text after it, so
        /// quoted name brackets such as ['b'] add no level.
        /// </summary>
        private void GetResponseLevel(string responseAlias, ref int level)
        {
            if (!string.IsNullOrEmpty(responseAlias))
            {
                int beginIndexDelimiter = responseAlias.IndexOf('[');

                if (beginIndexDelimiter != -1)
                {
                    if (responseAlias[beginIndexDelimiter + 1] != '\'')
                        level++;

                    GetResponseLevel(responseAlias.Substring(beginIndexDelimiter + 1), ref level);
                }
            }
        }

        /// <summary>
        /// Reads the text between the first '[' and the first ']', keeps it as an integer unless it
        /// contains a quote, and repeats on the text after that ']'. Unquoted non-numeric text
        /// makes Convert.ToInt32 throw, which GetPathValue catches.
        /// </summary>
        private void GetResponseIndexes(string responseAlias, List<int> indexes)
        {
            if (!string.IsNullOrEmpty(responseAlias))
            {
                int beginIndexDelimiter = responseAlias.IndexOf('[');
                int endIndexDelimiter = responseAlias.IndexOf(']');

                if (beginIndexDelimiter != -1)
                {
                    string rowIndex = responseAlias.Substring(beginIndexDelimiter + 1, endIndexDelimiter - beginIndexDelimiter - 1);

                    if (!rowIndex.Contains('\''))
                        indexes.Add(Convert.ToInt32(rowIndex));

                    GetResponseIndexes(responseAlias.Substring(endIndexDelimiter + 1), indexes);
                }
            }
        }
    }
}
