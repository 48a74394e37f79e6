/*
 * Provides the shared base for trigger executors. A subclass fills the shared ExecutionContext's
 * response dataset in Execute, and the base then records which rows of the executor's context
 * table have already been seen. UpdateOrInsertTriggeredItems needs _className and
 * _contextTableName to be set by the subclass, and EventTrigger, Event and ExecutionContext to be
 * assigned, before it runs. Rows whose unique value is already in the triggered-item store are
 * updated there and removed from the table. Unseen values are inserted, then old entries are
 * cleaned up by date. RemoveRowFromResponseTables lets a subclass drop one row position from the
 * other response tables and step ResultDataSetIndex back.
 */
using KSContracts;
using KSDAO;
using MitaVel;
using GarbeTec;
using System;
using System.Data;

namespace TorroTec
{
    public abstract class ExecutorBase
    {
        protected KSDBDAO _dbDAO;
        private UtilityDAO _utilityDAO;
        protected IKSLogger logger = null;
        /// <summary>
        /// Name of the response table this executor owns, such as "Query:7". Subclasses set it
        /// during Execute, so base methods that look it up see it only after Execute.
        /// </summary>
        protected string _contextTableName = null;
        protected string _className;

        public Trigger EventTrigger { get; set; }
        public Event Event { get; set; }
        public EventExecutionContext ExecutionContext { get; set; }
        /// <summary>
        /// Row position in the first response table that the current linked run targets;
        /// RemoveRowFromResponseTables lowers it by one when it removes a row, and TriggerExecutor
        /// watches for that drop.
        /// </summary>
        public int ResultDataSetIndex { get; set; }
        /// <summary>
        /// When true, executors import every result row for a main row instead of only the first
        /// one.
        /// </summary>
        public bool GetAllRows { get; set; }

        public ExecutorBase(IKSLogger loggerIns)
        {
            logger = loggerIns;
            _dbDAO = new KSDBDAO(logger);
            _utilityDAO = new UtilityDAO(logger);
        }

        /// <summary>
        /// Does nothing here; index is the main-table row used for context substitution, and
        /// triggerOrBehavior selects how QueryExecutor treats an empty result.
        /// </summary>
        public virtual void Execute(int index, bool triggerOrBehavior)
        {

        }
        /// <summary>
        /// Lets every connection pass by default; QueryExecutor builds query text only when this
        /// returns true.
        /// </summary>
        public virtual bool ValidateConnections()
        {
            return true;
        }

        /// <summary>
        /// No-op by default; QueryExecutor overrides it to filter rows by tracked column changes.
        /// </summary>
        public virtual void FilterChangedItems()
        {

        }

        /// <summary>
        /// The return value reflects only the last row for which an item could be built, which is
        /// row 0 after the backward loop, not whether any row was tracked.
        /// </summary>
        public virtual bool UpdateOrInsertTriggeredItems()
        {
            const string METHOD_NAME = "UpdateOrInsertTriggeredItems";
            bool isTracked = false;
            try
            {
                logger.EntryMessage(_className, METHOD_NAME);

                // Tracking is skipped entirely when the event has UniqueType 0 or allows repeat
                // notifications.
                if (Event.EventDefinition.UniqueType == 0 || Event.EventDefinition.Repeat)
                {
                    logger.ExitMessage(_className, METHOD_NAME);
                    return isTracked;
                }

                if (ExecutionContext.ResponseDataset.Tables != null && ExecutionContext.ResponseDataset.Tables.Count > 0)
                {
                    DataTable contextTable = ExecutionContext.ResponseDataset.Tables[_contextTableName];
                    // Tracking needs a non-empty context table that contains the configured unique
                    // column; otherwise nothing is stored or cleaned up.
                    if (contextTable != null && contextTable.Rows.Count > 0 && !string.IsNullOrEmpty(Event.EventDefinition.UniqueColumn) && contextTable.Columns.Contains(Event.EventDefinition.UniqueColumn))
                    {
                        int oldCount = contextTable.Rows.Count;
                        // Walking from the last row to the first keeps the indexes of unvisited
                        // rows valid while tracked rows are removed; with 3 rows, removing row 2
                        // leaves rows 0 and 1 where they were.
                        int idxForStart = contextTable.Rows.Count - 1;
                        // One timestamp is stamped on every item built in this pass and then
                        // passed to CleanUpTriggeredItems.
                        DateTime lastDate = DateTime.Now;
                        int newItems = 0;


                        for (int i = idxForStart; i >= 0; i--)
                        {
                            KSTriggeredItem triggeredItem = BuildTriggeredObject(contextTable.Rows[i], lastDate);
                            if (triggeredItem != null)
                            {
                                // A value already in the store is updated and its row removed from
                                // the context table, so only rows with new values stay in the
                                // result; new values are inserted and counted.
                                isTracked = _dbDAO.FetchTriggered(triggeredItem);
                                if (isTracked)
                                {
                                    _dbDAO.UpdateTriggered(triggeredItem);
                                    contextTable.Rows.Remove(contextTable.Rows[i]);
                                }
                                else
                                {
                                    _dbDAO.InsertTriggered(triggeredItem);
                                    newItems++;
                                }
                            }
                        }

                        // Commits the table state after the removals so later readers see no
                        // pending row changes.
                        contextTable.AcceptChanges();
                        logger.Info(_className,
                                       METHOD_NAME,
                                       $"[Tracked Items] Application: {Event.EventDefinition.Application.Id} - {Event.EventDefinition.Application.Text} | " +
                                       $"Event: {Event.EventDefinition.Id} - {Event.EventDefinition.Text} | " +
                                       $"Repeat Notification: {Event.EventDefinition.Repeat} | Unique Column: {Event.EventDefinition.UniqueColumn} | " +
                                       $"Total Rows: {oldCount} | New Rows: {newItems}");
                        // TriggerTable is looked up by UniqueType, the same key used when each
                        // item was built.
                        _dbDAO.CleanUpTriggeredItems(Event.EventDefinition.Id, ALMELIXHelper.TriggerTable[Event.EventDefinition.UniqueType], lastDate);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the caller continues with whatever rows
                // remain.
                logger.Error(_className, METHOD_NAME, ex);
            }
            logger.ExitMessage(_className, METHOD_NAME);
            return isTracked;
        }

        /// <summary>
        /// Removes the row at resultSetIndex from every response table except this executor's own,
        /// skipping tables too short to hold it. If any row was removed, ResultDataSetIndex is
        /// decremented; for example, removing row 2 drops it from 2 to 1, which TriggerExecutor
        /// detects to revisit position 2.
        /// </summary>
        protected virtual void RemoveRowFromResponseTables(int resultSetIndex)
        {
            bool isRemoved = false;
            for (int i = 0; i < ExecutionContext.ResponseDataset.Tables.Count; i++)
            {
                DataTable table = ExecutionContext.ResponseDataset.Tables[i];
                if (!table.TableName.Equals(_contextTableName))
                {
                    if (resultSetIndex < table.Rows.Count)
                    {
                        table.Rows.RemoveAt(resultSetIndex);
                        table.AcceptChanges();
                        isRemoved = true;
                    }
                }
            }
            if (isRemoved)
            {
                ResultDataSetIndex--;
            }
        }

        /// <summary>
        /// Builds one item keyed by the row's unique-column value. Any failure, including a
        /// TriggerBigMaxValue setting that does not parse as an int, is logged and yields null, and
        /// the caller then skips that row.
        /// </summary>
        private KSTriggeredItem BuildTriggeredObject(DataRow row, DateTime lastDate)
        {
            const string METHOD_NAME = "BuildTriggeredObject";
            KSTriggeredItem triggeredItem = null;
            try
            {
                triggeredItem = new KSTriggeredItem(int.Parse(_utilityDAO.GetParamSettingsByKey("TriggerBigMaxValue")))
                {
                    EventID = Event.EventDefinition.Id,
                    UniqueValue = row[Event.EventDefinition.UniqueColumn],
                    UniqueType = Event.EventDefinition.UniqueType,
                    TriggerTable = ALMELIXHelper.TriggerTable[Event.EventDefinition.UniqueType],
                    LastDate = lastDate
                };
                triggeredItem.TruncateData();
            }
            catch (Exception ex)
            {
                logger.Error(_className, METHOD_NAME, ex);
            }
            logger.ExitMessage(_className, METHOD_NAME);
            return triggeredItem;
        }
    }
}
