/*
 * Runs one Basic Script deliverable of an event definition for an action and reports the outcome
 * as a KSActionTask. The constructor loads the event definition and the package from the database,
 * so that work happens when ActionFactory creates the executor, before Execute is called. Execute
 * loads connection details, runs the definition's triggers and sets the row range. It then loads
 * the matching script through ScriptingService, calls LoadModule and removes temp files. Any
 * exception becomes an errored task instead of propagating.
 */
using System;
using System.Linq;
using System.Threading;
using KSContracts;
using KSContracts.KSDAO;
using KSDAO;
using MitaVel;
using TorroTec;
using KSModule;
using KSScripting;
using GarbeTec.Exceptions;

namespace KSAction
{
    public class BasicScriptExecutor : IActionExecutor
    {
        private string _className;
        private MitaVel.KSAction _action;
        private KSEventDAO _eventDao;
        private PackageDAO _packageDao;
        private EventDefinition _eventDefinition;
        private Package _package;
        private IKSLogger _logger;
        private IModuleDAO _moduleDAO;
        private ISchedulerDAO _schedulerDAO;
        private IUtilityDAO _utilityDAO;
        private IConnectionDAO _connectionDAO;
        /// <summary>
        /// Shared with the execution context and the trigger executor that are created in Execute.
        /// </summary>
        private CancellationToken _token;

        public BasicScriptExecutor(MitaVel.KSAction action, CancellationToken token, IKSLogger logger)
        {
            this._className = "BasicScriptExecutor";
            this._action = action;
            this._logger = logger;
            this._eventDao = new KSEventDAO(this._logger);
            this._eventDefinition = new EventDefinition() { Id = action.SectonId };
            this._eventDao.GetEventDefinition(this._eventDefinition);
            this._packageDao = new PackageDAO(this._logger);
            this._package = _packageDao.GetPackageById(action.Package_ID);
            this._moduleDAO = new ModuleDAO(this._logger);
            this._schedulerDAO = new SchedulerDAO(this._logger);
            this._utilityDAO = new UtilityDAO(this._logger);
            this._connectionDAO = new ConnectionDAO(this._logger);
            this._token = token;
        }

        /// <summary>
        /// This is an explicit interface implementation, so it can only be called through an
        /// IActionExecutor reference, which is how AppActionsExecutor calls it.
        /// </summary>
        KSActionTask IActionExecutor.Execute()
        {
            var methodName = "Execute";
            this._logger.EntryMessage(this._className, methodName);

            KSActionTask task = new KSActionTask();
            task.ActionId = this._action.Id;
            // Attempts starts at the action's stored count, and AppActionsExecutor adds one after
            // Execute returns.
            task.Attempts = this._action.Attempts;
            task.TypeDescription = this._action.TypeDescription;
            try
            {
                EventExecutionContext eventExeContext = new EventExecutionContext(this._logger, this._token);
                eventExeContext.Event = new Event();

                _connectionDAO.GetConnectionDetails(this._eventDefinition.Application.Connection);

                eventExeContext.Event.EventDefinition = this._eventDefinition;
                // Clears UniqueColumn on the definition held by this executor before the triggers
                // run.
                eventExeContext.Event.EventDefinition.UniqueColumn = null;
                TriggerExecutor tri = new TriggerExecutor(this._logger, this._token, eventExeContext);
                tri.ExecuteTriggers();
                eventExeContext.ResultDataSetIndex = this._action.StartIndex;
                // EndIndex is treated as exclusive: StartIndex 0 and EndIndex 10 give a result
                // range of rows 0 to 9 inclusive.
                eventExeContext.ResultDataSetEndIndex = this._action.EndIndex - 1;

                // The script is chosen by the action's Script_Id; when none matches, nothing runs,
                // but the task is still marked complete with Success.
                RunBasicScript script = this._eventDefinition.RunBasicScriptDeliverable.RunBasicScripts.Where(x => x.Id == this._action.Script_Id).FirstOrDefault();

                if (script != null)
                {
                    ScriptingService scriptingService = new ScriptingService(this._logger, eventExeContext)
                    {
                        EventDefinition = this._eventDefinition,
                        Package = this._package,
                        KSEventDao = this._eventDao,
                        ScheduleDao = this._schedulerDAO,
                        UtilityDao = this._utilityDAO

                    };
                 

                    // The base directory comes from the ScriptFilePath application setting, which
                    // is read on each run.
                    scriptingService.LoadScript(script.FileSpec, this._moduleDAO.GetAppSettingByKey("ScriptFilePath"));

                    scriptingService.LoadModule(null);
                    
                    scriptingService.RemoveTempFiles();
                }
                task.IsComplete = true;
                task.ErrorMessage = KSActionConstants.SUCCESS;
            }
            catch (StatusCodeException ex)
            {
                // StatusCodeException is caught before Exception so that its status code reaches
                // ProcessStatus; the generic handler leaves ProcessStatus unset.
                task.IsComplete = false;
                task.IsErrorOut = true;
                task.ProcessStatus = ex.StatusCode.ToString();
                task.ErrorMessage = ex.StatusMessage;
                this._logger.Error(this._className, methodName, ex);
            }
            catch (Exception ex)
            {
                task.IsComplete = false;
                task.IsErrorOut = true;
                task.ErrorMessage = ex.Message;
                this._logger.Error(this._className, methodName, ex);
            }
            this._logger.ExitMessage(this._className, methodName);
            return task;
        }
    }
}
