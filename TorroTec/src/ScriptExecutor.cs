/*
 * Runs a script trigger. Execute names the context table "Script:{trigger id}" and loads the
 * script file using the ScriptFilePath app setting through ScriptingService, which works on the
 * shared ExecutionContext. It then loads the module under that table name and removes temporary
 * files. EventTrigger, Event and ExecutionContext must be assigned before Execute, which
 * TriggerExecutor does.
 */
using KSContracts;
using KSDAO;
using MitaVel;
using KSScripting;

namespace TorroTec
{
    public class ScriptExecutor : ExecutorBase
    {
        private KSContracts.KSDAO.IModuleDAO _moduleDAO;

        public ScriptExecutor(IKSLogger logger) : base(logger)
        {
            _className = "ScriptExecutor";
            _moduleDAO = new ModuleDAO(logger);
        }

        public override void Execute(int resultSetIndex, bool triggerOrBehavior)
        {
            const string METHOD_NAME = "Execute";
            logger.EntryMessage(_className, METHOD_NAME);

            // Throws if the assigned trigger is not an EventScriptLink.
            EventScriptLink triggerInfo = (EventScriptLink)EventTrigger;
            _contextTableName = string.Format("Script:{0}", triggerInfo.Id);

            ScriptingService scriptingService = new ScriptingService(logger, ExecutionContext)
            {
                EventDefinition = Event.EventDefinition
            };

            scriptingService.LoadScript(triggerInfo.BasicScript.FileSpec, _moduleDAO.GetAppSettingByKey("ScriptFilePath"));
            scriptingService.LoadModule(_contextTableName);
            scriptingService.RemoveTempFiles();
            logger.ExitMessage(_className, METHOD_NAME);
        }
    }
}
