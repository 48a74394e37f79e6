/*
 * Runs the "Action" module. Each invokeOperation call reads the pending actions within the attempt
 * limit, groups them by application, runs each application's list on its own task and waits for
 * all of them to finish. One AppActionsExecutor per application id is kept in
 * appActionsExecutorMap across calls, so the unfinished tasks it holds can be matched on the next
 * pass. CleanupExecutors drops executors that have no such tasks left. The module also writes
 * Processing, Idle and Shutdown statuses through UtilityDAO, and HasPendingItems uses the same
 * attempt limit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using KSContracts;
using KSDAO;
using MitaVel;
using KSEnum;
using KSModule;

namespace KSAction
{
    public class KSActionModule : KSModule.KSModule
    {
        private static KSModule.KSModule module;
        private UtilityDAO _utilityDAO;
        private ActionDAO _actionDao;
        private int _moduleID;
        private int _maxAttempts;
        /// <summary>
        /// Keyed by application id; entries stay between invokeOperation calls until
        /// CleanupExecutors finds them idle.
        /// </summary>
        private Dictionary<int, AppActionsExecutor> appActionsExecutorMap = new Dictionary<int, AppActionsExecutor>();

        protected KSActionModule(int id , ILicenseValidator licenseValidator)
          : base(id, "Action", licenseValidator)
        {
            this._moduleID = id;
            this._utilityDAO = new UtilityDAO(logger);
            this._actionDao = new ActionDAO(logger);
            // A missing or non-numeric ActionMaxAttempts setting falls back to one attempt.
            if (!int.TryParse(this._utilityDAO.GetParamSettingsByKey("ActionMaxAttempts"), out this._maxAttempts))
                this._maxAttempts = 1;
        }

        public static KSModule.KSModule getInstance(int id, ILicenseValidator licenseValidator)
        {
            // Only the first call constructs the module; later calls return that instance, and
            // their id and licenseValidator arguments are ignored.
            if (module == null)
            {
                module = new KSActionModule(id , licenseValidator);
            }
            return module;
        }

        public override void shutdown()
        {
            Status moduleStatus = module.getModuleStatus(this._moduleID, KSModuleStatusEnum.Shutdown.ToString());
            this._utilityDAO.UpdateStatus(moduleStatus);
            this.logger.Debug(this._className, "shutdown", "Updated the status of Action module to Shutdown");
        }

        public override void invokeOperation(CancellationToken token)
        {
            string methodName = "invokeOperation - KSAction Module";
            Status moduleStatus = KSAction.KSActionModule.module.getModuleStatus(this._moduleID, KSModuleStatusEnum.Processing.ToString());
            this._utilityDAO.UpdateStatus(moduleStatus);
            this.logger.EntryMessage(this._className, methodName);

            if (!ValidateEntitlement(EntitlementsEnum.Service_Generate_Actions))
            {
                this.logger.Error(this._className, methodName, "The entitlement " + EntitlementsEnum.Service_Generate_Actions + " is not allowed in current license!");
                // Without the entitlement, processing continues after the log entry unless
                // cancellation was already requested, in which case ThrowIfCancellationRequested
                // throws OperationCanceledException.
                if (token.IsCancellationRequested)
                {
                    this.logger.Info(this._className, methodName, "Cancellation has been requested so exiting the process");
                    token.ThrowIfCancellationRequested();
                }

            }

            try
            {
                // Idle executors are removed before the actions are read, so only applications
                // with unfinished tasks keep their executor.
                this.CleanupExecutors();
                moduleStatus = KSAction.KSActionModule.module.getModuleStatus(this._moduleID, KSModuleStatusEnum.Idle.ToString());
                this._utilityDAO.UpdateStatus(moduleStatus);
                this.logger.Debug(this._className, methodName, "Updated the Status of Actions Module");
                List<MitaVel.KSAction> pendingActions = new ActionDAO(logger).GetListOfActions(this._maxAttempts);
                this.logger.Info(this._className, methodName, string.Format("Processing {0} pending actions.", pendingActions.Count));
                List<Task> taskList = new List<Task>();
                if (!this._token.IsCancellationRequested && pendingActions.Any<MitaVel.KSAction>())
                {
                    // Distinct application ids: for example, actions for apps 5, 7, 5 give [5, 7],
                    // so two tasks start and each gets only its own incomplete actions.
                    int[] array = pendingActions.Select(action => action.Application.Id).Distinct().ToArray();
                    for (int index = 0; index < array.Length; ++index)
                    {
                        int appId = array[index];
                        if (token.IsCancellationRequested)
                        {
                            this.logger.Info(this._className, methodName, "Cancellation has been requested so exiting the process");
                            break;
                        }
                        List<MitaVel.KSAction> appActionList = pendingActions.Where<MitaVel.KSAction>((System.Func<MitaVel.KSAction, bool>)(action => action.Application.Id == appId && !action.Complete)).ToList<MitaVel.KSAction>();
                        AppActionsExecutor appActionsExecutor;
                        lock (this.appActionsExecutorMap)
                        {
                            if (!this.appActionsExecutorMap.TryGetValue(appId, out appActionsExecutor))
                            {
                                appActionsExecutor = new AppActionsExecutor(appId);
                                this.appActionsExecutorMap[appId] = appActionsExecutor;
                            }
                        }
                        // appActionsExecutor and appActionList are declared inside the loop, so
                        // each lambda captures that iteration's values; if the token is already
                        // cancelled, StartNew returns a cancelled task.
                        taskList.Add(Task.Factory.StartNew((System.Action)(() => appActionsExecutor.ExecuteApplicationActions(appActionList , token)) , token));
                    }
                    // Blocks until each application's task ends; a cancelled or faulted task makes
                    // WaitAll throw an AggregateException, and the catch below logs its stack
                    // trace.
                    Task.WaitAll(taskList.ToArray());
                    taskList.Clear();
                }
            }
            catch (System.Exception ex)
            {
                this.logger.Error(this._className, methodName, ex.StackTrace.ToString());
            }
            this.logger.ExitMessage(this._className, methodName);
        }

        public override bool HasPendingItems() => this._actionDao.CountPendingActions(this._maxAttempts) > 0;

        private void CleanupExecutors()
        {
            if (this.appActionsExecutorMap.Keys.Count <= 0)
                return;
            lock (this.appActionsExecutorMap)
            {
                // The keys are copied with ToList before any removal, because removing from a
                // Dictionary while enumerating its Keys throws; the descending order does not
                // change which entries are removed.
                foreach (int key in appActionsExecutorMap.Keys.OrderByDescending(o => o).ToList())
                {
                    if (appActionsExecutorMap[key].isIdle())
                      appActionsExecutorMap.Remove(key);
                }
            }
        }
    }
}
