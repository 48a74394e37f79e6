/*
 * Runs one application's actions in order and keeps tasks that neither completed nor errored so
 * that a later pass can match them again. For each action, ExecuteApplicationActions checks
 * readiness, finds any kept task with the same action id, builds an executor through ActionFactory
 * and passes both to executeAction. Finished or errored results are saved through ActionDAO and
 * their kept task is dropped. isIdle reports whether any kept task remains, and the module uses
 * that to decide whether to discard this executor.
 */
using KSDAO;
using MitaVel;
using KSLogger;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace KSAction
{
  internal class AppActionsExecutor
  {
    private readonly string _className;
    private int _appId;
    /// <summary>
    /// Holds tasks whose last result was neither complete nor errored; executeAction adds a task
    /// only when none was found for that action id.
    /// </summary>
    private List<KSActionTask> _pendingActions;
    private ActionDAO _actionDAO;
    private EmailDAO _emailDAO;
    private ReportDAO _reportDAO;
    private KSLogger.KSLogger logger;

    internal AppActionsExecutor(int appId)
    {
      logger = KSLoggerFactory.getInstance().getKSLogger("Action");
      this._className = this.GetType().Name;
      this._appId = appId;
      this._actionDAO = new ActionDAO(logger);
      this._emailDAO = new EmailDAO(logger);
            this._reportDAO = new ReportDAO(logger);
            this._pendingActions = new List<KSActionTask>();
    }

    internal void ExecuteApplicationActions(List<MitaVel.KSAction> actions, CancellationToken token)
    {
      string methodName = "ExecuteApplicationActions";
      logger.EntryMessage(this._className, methodName);
      try
      {
        foreach (MitaVel.KSAction action in actions)
        {
          if (token.IsCancellationRequested)
          {
            logger.Info(this._className, methodName, "cancellation of task has been requested");
            break;
          }
          action.ReadyToProcess = ReadyForProcessing(action);
          if (action.ReadyToProcess)
          {
            List<KSActionTask> list = _pendingActions.Where(t => t.ActionId == action.Id).ToList();
            KSActionTask previousTask = list.Count > 0 ? list.ElementAt(0) : null;
            IActionExecutor actionExecutor = ActionFactory.getActionExecutor(action, token);
            this.executeAction(actionExecutor, previousTask);
          }
        }
      }
      catch (Exception ex)
      {
        // An exception from any action, including the factory's ArgumentException for an unknown
        // type, ends the loop, so the remaining actions of this application wait for a later
        // invocation.
        logger.Error(this._className, methodName, ex);
      }
      finally
      {
        logger.ExitMessage(this._className, methodName);
      }
    }

    private bool ReadyForProcessing(MitaVel.KSAction action)
    {
      string methodName = "ReadyForProcessing";
      logger.EntryMessage(this._className, methodName);
      // && binds tighter than ||, so the report check applies only to Submit SQL actions with
      // WaitForReports and to Run Program actions with RunWait; every other action is ready at
      // once.
      if (action.TypeDescription == "Submit SQL" && action.SubmitSQL.WaitForReports || action.TypeDescription == "Run Program" && action.RunProgram.RunWait)
      {
        Package package = new Package();
        package.Id = action.Package_ID;
        // The action is ready when the package has no reports or every report row is completed;
        // when the count is zero, ValidateAttachedReports is not called.
        return this._emailDAO.GetReportsCount(package) == 0 || this.ValidateAttachedReports(action);
      }
      return true;
    }

        /// <summary>
        /// True only when every report row is completed. An empty table returns true.
        /// </summary>
        private bool ValidateAttachedReports(MitaVel.KSAction action)
        {
            string methodName = "ValidateAttachedReports";
            bool flag = true;
            logger.EntryMessage(this._className, methodName);

            DataTable reportStatusTable = this._reportDAO.GetReportStatusByPackageId(action.Package_ID);
            foreach (DataRow row in reportStatusTable.Rows)
            {
                var (name, status, completed) = (row.Field<string>("reportName"), row.Field<int>("reportStatus"), row.Field<bool>("reportCompleted"));

                if (completed)
                {
                    // Report is considered completed
                    continue;
                }
                else if (status < 0)
                {
                    // Report failed (-1 or negative status code)
                    KSActionTask task = new KSActionTask()
                    {
                        ActionId = action.Id,
                        Attempts = ++action.Attempts,
                        TypeDescription = action.TypeDescription,
                        IsComplete = false,
                        IsErrorOut = true,
                        ProcessStatus = "-1",
                        ErrorMessage = $"The report with name '{name}' has failed."
                    };
                    // Each failed report raises action.Attempts by one and writes its own failure
                    // status, so two failed reports in one check add two attempts.
                    this.updateActionStatus(task); // Update action status with failure
                    flag = false;
                }
                else
                {
                    // Report is in progress or queued
                    flag = false;
                }
            }

            return flag;
        }



        internal void updateActionStatus(KSActionTask task) => this._actionDAO.UpdateActionStatus(task);

    internal bool isIdle()
    {
      lock (this._pendingActions)
      {
        if (this._pendingActions.Count > 0)
          return false;
      }
      return true;
    }

    private void executeAction(IActionExecutor actionExecutor, KSActionTask previousTask)
    {
      string methodName = "executeAction";
      if (actionExecutor == null)
      {
        return;
      }
      // Execute returns a new task whose Attempts is copied from the action, and one is added here
      // for this run; for example, an action with 2 attempts is logged and saved with 3.
      KSActionTask action = actionExecutor.Execute();
      action.Attempts = action.Attempts + 1;
      logger.Info(this._className, methodName, string.Format("Action Id: {0} | Attempts: {1}", action.ActionId, action.Attempts));
      // A completed or errored task is final: its status is saved and its kept task is removed,
      // which lets isIdle become true.
      if (action.IsComplete || action.IsErrorOut)
      {
        this.updateActionStatus(action);
        if (previousTask != null)
          this._pendingActions.Remove(previousTask);
        logger.Info(this._className, methodName, string.Format("Action Id: {0} | Type: {1} | Attempts: {2}", action.ActionId, action.TypeDescription, action.Attempts));
      }
      else
      {
        // An action that is already kept is not added again, so the earlier task object and its
        // attempt count stay in the list.
        if (previousTask != null)
          return;
        this._pendingActions.Add(action);
      }
    }
  }
}
