using KSContracts;
using KSContracts.KSDAO;
using KSDAO;
using MitaVel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace KSClientDAO.Services
{
    /// <summary>
    /// Query definitions as the designer and the event engine use them: loading a query with an
    /// event's parameter values, saving it, offering the columns of its tables, previewing its
    /// data and rewriting the queries of a connection whose naming settings changed.
    /// </summary>
    public class QueryService : KSClientBase
    {
        private readonly IQueriesDAO _queriesDao;
        private readonly IConnectionDAO _connectionDao;

        public QueryService(IKSLogger logger)
            : this(logger, new QueriesDAO(logger), new ConnectionDAO(logger))
        {
        }

        public QueryService(IKSLogger logger, IQueriesDAO queriesDao, IConnectionDAO connectionDao)
            : base(logger)
        {
            _className = "QueryService";
            _queriesDao = queriesDao;
            _connectionDao = connectionDao;
        }

        /// <summary>
        /// The stored query, with the parameter values the event gives it when the event exists
        /// (eventId above 0).
        /// </summary>
        public Query GetQueryDefinition(int eventId, Query query)
        {
            const string methodName = "GetQueryDefinition";
            _logger.EntryMessage(_className, methodName);
            Query definition = _queriesDao.GetQueryDetails(query);
            if (eventId > 0)
            {
                _queriesDao.FillQueryParameters(eventId, definition);
            }
            _logger.ExitMessage(_className, methodName);
            return definition;
        }

        /// <summary>
        /// Saves the query; one the designer could not validate is saved inactive, a valid one
        /// active. Returns the query id, or -1 when the save failed.
        /// </summary>
        public int SaveQuery(Query query, bool isValidQuery)
        {
            const string methodName = "SaveQuery";
            _logger.EntryMessage(_className, methodName);
            query.Active = isValidQuery;
            int id = _queriesDao.SaveQuery(query);
            _logger.ExitMessage(_className, methodName);
            return id;
        }

        /// <summary>The columns of the query's selected tables, read from the client database.</summary>
        public List<ColumnDefinition> BuildColumns(Query query)
        {
            const string methodName = "BuildColumns";
            _logger.EntryMessage(_className, methodName);
            ClientConnection connection = _connectionDao.GetConnectionDetails(new ClientConnection { Id = query.ConnectionId });
            List<ColumnDefinition> columns = new DbDataReaderDAO(_logger).GetTableColumns(connection, query.SelectedTables);
            _logger.ExitMessage(_className, methodName);
            return columns;
        }

        /// <summary>
        /// Runs the query text and returns its rows; columns of SQL type "date" come back as
        /// date-only text (see GenerateDataTable).
        /// </summary>
        public DataTable GetData(DbDataReader queryObject, bool forPreview)
        {
            const string methodName = "GetData";
            _logger.EntryMessage(_className, methodName);
            List<int> dateIndexes;
            DataTable data = new DbDataReaderDAO(_logger).GetData(queryObject, forPreview, out dateIndexes);
            if (dateIndexes.Count > 0)
            {
                DataTable converted = new DataTable(data.TableName);
                GenerateDataTable(converted, data, dateIndexes);
                data = converted;
            }
            _logger.ExitMessage(_className, methodName);
            return data;
        }

        /// <summary>
        /// Fills the empty dataTable with the columns and rows of source. The columns at
        /// dateIndexes (SQL "date", which carries no time of day) become text holding the short
        /// date of the current culture, so no midnight time is shown; null stays DBNull. Every
        /// other column keeps its type and value.
        /// </summary>
        public void GenerateDataTable(DataTable dataTable, DataTable source, List<int> dateIndexes)
        {
            foreach (DataColumn column in source.Columns)
            {
                Type type = dateIndexes.Contains(column.Ordinal) ? typeof(string) : column.DataType;
                dataTable.Columns.Add(column.ColumnName, type);
            }

            foreach (DataRow row in source.Rows)
            {
                object[] values = row.ItemArray;
                foreach (int index in dateIndexes)
                {
                    if (index < values.Length && values[index] is DateTime)
                    {
                        values[index] = ((DateTime)values[index]).ToShortDateString();
                    }
                }
                dataTable.Rows.Add(values);
            }
        }

        /// <summary>
        /// After a connection's quoting or owner settings change, points the selected tables and
        /// columns of each unprotected query on that connection at the names the connection now
        /// gives (tables), and saves the query, which regenerates its SQL. Tables no longer
        /// found keep their names. Returns how many queries were saved.
        /// </summary>
        public int UpgradeQueries(KS_Application application, List<TableDefintion> tables)
        {
            const string methodName = "UpgradeQueries";
            _logger.EntryMessage(_className, methodName);
            int upgraded = 0;
            ClientConnection connection = application.Connection;
            foreach (Query listed in _queriesDao.GetQueriesByConnectionId(application.ConnectionId))
            {
                // Protected queries (with a key) are not listed with their tables and stay as
                // they are.
                if (!string.IsNullOrEmpty(listed.Ukey))
                {
                    continue;
                }

                Query query = _queriesDao.GetQueryDetails(listed);
                if (query.SelectedTables == null || query.SelectedTables.Count == 0)
                {
                    continue;
                }

                RenameTables(query, tables, connection);
                if (_queriesDao.SaveQuery(query) > 0)
                {
                    upgraded++;
                }
                else
                {
                    _logger.Warning(_className, methodName, "Query " + query.Id + " could not be saved after the upgrade.");
                }
            }
            _logger.Info(_className, methodName, upgraded + " queries upgraded.");
            _logger.ExitMessage(_className, methodName);
            return upgraded;
        }

        /// <summary>
        /// Gives each selected table the name of the matching current table (same table name, and
        /// same owner when both have one); a table whose alias was its name takes the new name as
        /// alias too. The columns written against a renamed table are re-prefixed with its alias
        /// and re-quoted with the connection's alias characters, and so are the sort columns,
        /// filters and joins that name them (a join's tables take the new names too).
        /// </summary>
        internal static void RenameTables(Query query, List<TableDefintion> tables, ClientConnection connection)
        {
            var renamedColumns = new Dictionary<string, string>();
            foreach (TableDefintion selected in query.SelectedTables)
            {
                TableDefintion current = FindTable(selected.name, tables);
                if (current == null || current.name == selected.name)
                {
                    continue;
                }

                bool aliasIsName = string.IsNullOrEmpty(selected.alias) || selected.alias == selected.name;
                string oldPrefix = aliasIsName ? selected.name : selected.alias;
                foreach (TableJoin join in query.Links ?? new List<TableJoin>())
                {
                    if (join.TableName == selected.name) { join.TableName = current.name; if (aliasIsName && join.Table == oldPrefix) join.Table = current.name; }
                    if (join.LinkedToTableName == selected.name) { join.LinkedToTableName = current.name; if (aliasIsName && join.LinkedToTable == oldPrefix) join.LinkedToTable = current.name; }
                }
                selected.name = current.name;
                if (aliasIsName)
                {
                    selected.alias = current.name;
                }

                foreach (ColumnDefinition column in query.ColumnList ?? new List<ColumnDefinition>())
                {
                    if (column.Name == null || !column.Name.StartsWith(oldPrefix + "."))
                    {
                        continue;
                    }
                    string oldName = column.Name;
                    string bareColumn = Unquote(oldName.Substring(oldPrefix.Length + 1));
                    column.Name = selected.alias + "." + connection.Alias_char_left + bareColumn + connection.Alias_char_right;
                    renamedColumns[oldName] = column.Name;
                    if (column.Alias == oldName)
                    {
                        column.Alias = column.Name;
                    }
                }
            }

            string renamed;
            foreach (SortColumn sort in query.SortColumnList ?? new List<SortColumn>())
            {
                if (sort.Name != null && renamedColumns.TryGetValue(sort.Name, out renamed)) sort.Name = renamed;
            }
            foreach (FilterDefinition filter in (query.FilterList ?? new List<FilterDefinition>()).Concat(query.HavingFilters ?? new List<FilterDefinition>()))
            {
                if (filter.Column != null && renamedColumns.TryGetValue(filter.Column, out renamed)) filter.Column = renamed;
            }
            foreach (TableJoin join in query.Links ?? new List<TableJoin>())
            {
                if (join.Column != null && renamedColumns.TryGetValue(join.Column, out renamed)) join.Column = renamed;
                if (join.LinkedToColumn != null && renamedColumns.TryGetValue(join.LinkedToColumn, out renamed)) join.LinkedToColumn = renamed;
            }
        }

        private static TableDefintion FindTable(string name, List<TableDefintion> tables)
        {
            string[] wanted = NameParts(name);
            return tables.FirstOrDefault(t =>
            {
                string[] parts = NameParts(t.name);
                if (!string.Equals(parts.Last(), wanted.Last(), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                return parts.Length == 1 || wanted.Length == 1
                       || string.Equals(parts[parts.Length - 2], wanted[wanted.Length - 2], StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>"[dbo].[Orders]" gives {"dbo", "Orders"}.</summary>
        private static string[] NameParts(string name)
        {
            return (name ?? string.Empty).Split('.').Select(Unquote).ToArray();
        }

        private static string Unquote(string part)
        {
            return part.Trim().Trim('[', ']', '"', '`', '\'');
        }
    }
}
