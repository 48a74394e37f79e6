/*
 * Runs one event's triggers against a shared EventExecutionContext. The first trigger runs once,
 * and then base-class tracking and change filtering run on its executor; this fills the response
 * dataset whose first table drives the linked loop. When there is more than one trigger, each
 * later trigger runs for every main-table row. If an executor removes a row, the loop steps back
 * so the row now at that position is processed. Executors are chosen by trigger type and license
 * entitlement, and query and Web API executors are cached per trigger index. Cancellation and
 * other errors are logged and rethrown.
 */
using KSContracts;
using MitaVel;
using KSModule;
using GarbeTec;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace TorroTec
{
    public class TriggerExecutor
    {
        private IKSLogger _logger;
        private string _className;
        private readonly CancellationToken _token;
        private readonly EventExecutionContext execContext;
        private readonly SimpleLicenseValidator _simpleLicenseValidator;
        /// <summary>
        /// Caches executors by trigger index so query and Web API executors are reused across rows;
        /// script executors are created anew on each lookup.
        /// </summary>
        private Dictionary<int, ExecutorBase> _executors;

        public TriggerExecutor(IKSLogger logger, CancellationToken token, EventExecutionContext context)
        {
            _logger = logger;
            _token = token;
            execContext = context;
            _className = "TriggerExecutor";
            _simpleLicenseValidator = new SimpleLicenseValidator( _logger);
            _executors = new Dictionary<int, ExecutorBase>();
        }

        public void ExecuteTriggers()
        {
            const string METHOD_NAME = "ExecuteTriggers";
            _logger.EntryMessage(_className, METHOD_NAME);

            Stopwatch stopWatch = new Stopwatch();
            TimeSpan timeElapsed = TimeSpan.Zero;
            try
            {
                _token.ThrowIfCancellationRequested();

                bool triggerOrBehavior = execContext.Event.EventDefinition.TriggerOrBehavior;
                if (execContext.Event.EventDefinition.Triggers.Count > 0)
                {
                    int counter = 0;
                    // Trigger 0 is the main trigger. A null trigger, an unlicensed type or an
                    // unrecognised type gives null, so nothing runs for it, but the linked loop
                    // below is still reached.
                    ExecutorBase exec = GetExecutorInstance(0);
                    if (exec != null)
                    {
                        // These assignments repeat what QueryExecutor's constructor sets, so a
                        // ScriptExecutor, which receives only a logger, is fully prepared before
                        // Execute.
                        exec.EventTrigger = execContext.Event.EventDefinition.Triggers[0];
                        exec.Event = execContext.Event;
                        exec.ExecutionContext = execContext;
                        // counter becomes 1 here, so the summary log reads Triggers[counter - 1],
                        // which is trigger 0.
                        exec.ExecutionContext.TriggerCounter = counter++;

                        _token.ThrowIfCancellationRequested();

                        stopWatch.Restart();
                        exec.Execute(0, triggerOrBehavior);
                        stopWatch.Stop();
                        _logger.Info(_className, METHOD_NAME, $"[Trigger - Execution] Event: {execContext.Event.EventDefinition.Id} - {execContext.Event.EventDefinition.Text} | Execution Time: {DateCalculation.GetTimeFormat(stopWatch.Elapsed)}");
                        timeElapsed = timeElapsed + stopWatch.Elapsed;

                        stopWatch.Restart();
                        // Tracking runs before change filtering, so rows already tracked are
                        // removed from the context table before their columns are compared.
                        exec.UpdateOrInsertTriggeredItems();
                        stopWatch.Stop();
                        _logger.Info(_className, METHOD_NAME, $"[Trigger - Trigger Items] Event: {execContext.Event.EventDefinition.Id} - {execContext.Event.EventDefinition.Text} | Execution Time: {DateCalculation.GetTimeFormat(stopWatch.Elapsed)}");
                        timeElapsed = timeElapsed + stopWatch.Elapsed;

                        stopWatch.Restart();
                        exec.FilterChangedItems();
                        stopWatch.Stop();
                        timeElapsed = timeElapsed + stopWatch.Elapsed;
                        _logger.Info(_className, METHOD_NAME, $"[Trigger - Changed Items] Event: {execContext.Event.EventDefinition.Id} - {execContext.Event.EventDefinition.Text} | Execution Time: {DateCalculation.GetTimeFormat(stopWatch.Elapsed)}");

                        string uniqueColumn = string.IsNullOrEmpty(execContext.Event.EventDefinition.UniqueColumn) ? "<none>" : execContext.Event.EventDefinition.UniqueColumn;
                        _logger.Info(_className,
                            METHOD_NAME,
                            $"[Trigger - Summary Execution] " +
                            $"Application: {execContext.Event.EventDefinition.Application.Id} - {execContext.Event.EventDefinition.Application.Text} | " +
                            $"Event: {execContext.Event.EventDefinition.Id} - {execContext.Event.EventDefinition.Text} | " +
                            $"Triggers: {execContext.Event.EventDefinition.Triggers.Count} | " +
                            $"Trigger Type: {execContext.Event.EventDefinition.Triggers[counter - 1].GetType()} | " +
                            $"Number of Records (Rows): {(execContext.ResponseDataset?.Tables != null && execContext.ResponseDataset?.Tables.Count > 0 ? execContext.ResponseDataset?.Tables[0].Rows.Count : 0 )} | " +
                            $"Unique Column: {uniqueColumn} | " +
                            $"Repeat Notification: {execContext.Event.EventDefinition.Repeat} | " +
                            $"Tables: {(execContext.ResponseDataset?.Tables != null ? execContext.ResponseDataset?.Tables.Count : 0)} | " +
                            $"Execution Time: {DateCalculation.GetTimeFormat(timeElapsed)}");
                    }

                    // Linked triggers run only when the main trigger left at least one table and
                    // the event has more than one trigger.
                    if (execContext.ResponseDataset?.Tables != null &&
                        execContext.ResponseDataset?.Tables.Count > 0 &&
                        execContext.Event.EventDefinition.Triggers.Count > 1)
                    {
                        // The bound is re-read on every pass, so rows removed during the loop
                        // shorten it.
                        for (int mainTalbeIndex = 0; mainTalbeIndex < execContext.ResponseDataset.Tables[0].Rows.Count; mainTalbeIndex++)
                        {
                            // Triggers 1 through n-1 run in order for each main row; 3 main rows
                            // and 3 triggers give up to 6 executions.
                            for (int triggerIndex = 1; triggerIndex < execContext.Event.EventDefinition.Triggers.Count; triggerIndex++)
                            {
                                exec = GetExecutorInstance(triggerIndex);
                                if (exec != null)
                                {
                                    // With GetAllRows, a trigger runs for a row only when
                                    // TriggerHelper finds no existing row for that trigger and row
                                    // index. Either way, control then moves to the next trigger
                                    // without reaching the path below, and this time is not added
                                    // to timeElapsed.
                                    if (exec.GetAllRows)
                                    {
                                        if (!TriggerHelper.ExistRowByIndex(execContext.ResponseDataset.Tables, triggerIndex, mainTalbeIndex))
                                        {
                                            ExecuteTrigger(exec, mainTalbeIndex, triggerIndex, stopWatch);
                                            // A ResultDataSetIndex below the current row means the
                                            // executor removed that row. Setting the counter to it
                                            // and breaking lets the for increment return to the
                                            // same position; removing row 2 gives 1, then the loop
                                            // continues at 2.
                                            if (exec.ResultDataSetIndex < mainTalbeIndex)
                                            {
                                                mainTalbeIndex = exec.ResultDataSetIndex;
                                                break;
                                            }
                                            else
                                            {
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }
                                    // Without GetAllRows, each linked trigger runs once for every
                                    // main row.
                                    ExecuteTrigger(exec, mainTalbeIndex, triggerIndex, stopWatch);
                                    if (exec.ResultDataSetIndex < mainTalbeIndex)
                                    {
                                        mainTalbeIndex = exec.ResultDataSetIndex;
                                        break;
                                    }
                                    // Adds only this execution's time, since ExecuteTrigger
                                    // restarts the shared stopwatch.
                                    timeElapsed = timeElapsed + stopWatch.Elapsed;
                                }
                            }
                        }

                        string uniqueColumn = string.IsNullOrEmpty(execContext.Event.EventDefinition.UniqueColumn) ? "<none>" : execContext.Event.EventDefinition.UniqueColumn;
                        _logger.Info(_className,
                            METHOD_NAME,
                            $"[Linked - Summary Execution] " +
                            $"Application: {execContext.Event.EventDefinition.Application.Id} - {execContext.Event.EventDefinition.Application.Text} | " +
                            $"Event: {execContext.Event.EventDefinition.Id} - {execContext.Event.EventDefinition.Text} | " +
                            $"Triggers: {execContext.Event.EventDefinition.Triggers.Count} | " +
                            $"Number of Records (Rows): {execContext.ResponseDataset.Tables[0].Rows.Count} | " +
                            $"Unique Column: {uniqueColumn} | " +
                            $"Repeat Notification: {execContext.Event.EventDefinition.Repeat} | " +
                            $"Tables: {execContext.ResponseDataset.Tables.Count} | " +
                            $"Execution Time: {DateCalculation.GetTimeFormat(timeElapsed)}");
                    }
                }
            }
            catch(OperationCanceledException ex)
            {
                _logger.Info(_className, METHOD_NAME, $"Cancellation has been requested so exiting the process");
                _logger.Error(_className, METHOD_NAME, ex);
                throw;
            }
            catch(Exception ex)
            {
                _logger.Error(_className, METHOD_NAME, ex);
                stopWatch.Stop();
                _logger.Error(_className,
                            METHOD_NAME,
                            $"[Trigger - Failed] " +
                            $"Application: {execContext?.Event?.EventDefinition?.Application?.Id} - {execContext?.Event?.EventDefinition?.Application?.Text} " +
                            $"Event: {execContext?.Event?.EventDefinition?.Id} - {execContext?.Event?.EventDefinition?.Text} " +
                            $"Tables: {execContext?.ResponseDataset?.Tables?.Count} " +
                            $"Execution Time: {DateCalculation.GetTimeFormat(timeElapsed)}");
                throw;
            }
            _logger.ExitMessage(_className, METHOD_NAME);
        }

        /// <summary>
        /// Chooses an executor by the trigger's exact runtime type, so a subclass of a link type
        /// matches no branch and yields null. Each branch first checks its license entitlement;
        /// when it is missing, the method logs an error and returns null. For cached types,
        /// GetAllRows is refreshed from the event definition on every lookup.
        /// </summary>
        private ExecutorBase GetExecutorInstance(int triggerIndex)
        {
            ExecutorBase retVal = null;
            const string METHOD_NAME = "GetExecutorInstance";
            if(execContext.Event.EventDefinition.Triggers[triggerIndex] == null)
            {
                return retVal;
            }

            if (execContext.Event.EventDefinition.Triggers[triggerIndex].GetType() == typeof(EventQueryLink))
            {
                if (_simpleLicenseValidator.ValidateEntitlement(EntitlementsEnum.Service_DB_Trigger))
                {
                    if (_executors.ContainsKey(triggerIndex))
                    {
                        retVal = _executors[triggerIndex];
                    }
                    else
                    {
                        retVal = new QueryExecutor(_logger, execContext, triggerIndex);
                        _executors.Add(triggerIndex, retVal);
                    }
                    retVal.GetAllRows = execContext.Event.EventDefinition.GetAllResults;
                }
                else
                {
                    _logger.Error(_className, METHOD_NAME, $"The entitlement {EntitlementsEnum.Service_DB_Trigger} is not allowed in current license!");
                }
            }
            else if (execContext.Event.EventDefinition.Triggers[triggerIndex].GetType() == typeof(EventWebApiLink))
            {
                if (_simpleLicenseValidator.ValidateEntitlement(EntitlementsEnum.Service_WebAPI_Trigger))
                {
                    if (_executors.ContainsKey(triggerIndex))
                    {
                        retVal = _executors[triggerIndex];
                    }
                    else
                    {
                        retVal = new ALMELIXWebAPIExecutor(_logger, execContext, triggerIndex);
                        _executors.Add(triggerIndex, retVal);
                    }
                    retVal.GetAllRows = execContext.Event.EventDefinition.GetAllResults;
                }
                else
                {
                    _logger.Error(_className, METHOD_NAME, $"The entitlement {EntitlementsEnum.Service_WebAPI_Trigger} is not allowed in current license!");
                }
            }
            else if (execContext.Event.EventDefinition.Triggers[triggerIndex].GetType() == typeof(EventScriptLink))
            {
                if (_simpleLicenseValidator.ValidateEntitlement(EntitlementsEnum.Service_Script_Trigger))
                {
                    // A ScriptExecutor is not cached and keeps GetAllRows false.
                    retVal = new ScriptExecutor(_logger);
                }
                else
                {
                    _logger.Error(_className, METHOD_NAME, $"The entitlement {EntitlementsEnum.Service_Script_Trigger} is not allowed in current license!");
                }
            }
            return retVal;
        }

        /// <summary>
        /// Assigns the trigger, event and context, increments TriggerCounter and checks
        /// cancellation. It sets ResultDataSetIndex to the current main row before Execute, so the
        /// executor can lower it when it removes that row. The caller's stopwatch is restarted, so
        /// its Elapsed afterwards covers only this execution.
        /// </summary>
        private void ExecuteTrigger(ExecutorBase executor, int resultIndex, int triggerIndex, Stopwatch stopwatch)
        {
            const string METHOD_NAME = "ExecuteTrigger";
            executor.EventTrigger = execContext.Event.EventDefinition.Triggers[triggerIndex];
            executor.Event = execContext.Event;
            executor.ExecutionContext = execContext;
            executor.ExecutionContext.TriggerCounter++;

            _token.ThrowIfCancellationRequested();

            executor.ResultDataSetIndex = resultIndex;
            stopwatch.Restart();
            executor.Execute(resultIndex, execContext.Event.EventDefinition.TriggerOrBehavior);
            stopwatch.Stop();
            _logger.Info(_className, METHOD_NAME,
                $"[Linked - Row x Col] Event: {execContext.Event.EventDefinition.Id} - {execContext.Event.EventDefinition.Text} |" +
                $" Trigger Index: {triggerIndex} | " +
                $"Trigger Type: {executor.EventTrigger.GetType()} | " +
                $"Execution Time: {DateCalculation.GetTimeFormat(stopwatch.Elapsed)} | " +
                $"Result Index: {executor.ResultDataSetIndex}");
        }
    }
}
