/*
 * Maps an action's TypeDescription text to the executor that runs it and gives each executor the
 * shared "Action" logger; only the Basic Script executor also gets the cancellation token.
 * AppActionsExecutor calls getActionExecutor once per ready action and then runs the result.
 */
using System;
using System.Threading;
using KSContracts;
using MitaVel;
using KSLogger;
using WelraBex;

namespace KSAction
{
    internal class ActionFactory
    {
        private static KSLogger.KSLogger _logger = KSLoggerFactory.getInstance().getKSLogger("Action");
        private ActionFactory()
        {
        }

        public static IActionExecutor getActionExecutor(MitaVel.KSAction action , CancellationToken token)
        {
            // A null action yields a null executor, which executeAction treats as nothing to run.
            if(action == null)
            {
                return null;
            }
            switch (action.TypeDescription)
            {
                case "Create File":
                    return new CreateFileExecutor(action , _logger);
                case "Run Basic Script":
                    return new BasicScriptExecutor(action , token, _logger);
                case "Run Program":
                    return new BatchScriptExecutor(action , _logger);
                case "Submit SQL":
                    return new SubmitSQLExecutor(action, _logger);
                case "Web Api":
                    return new WebApiActionExecutor(action, _logger);
                case "Synergy Workflow":
                    return new SynergyExecutor(action, _logger);
                case "Synergy Document":
                    return new SynergyDocumentExecutor(action, _logger);
                // Any text that matches no case throws instead of returning null, including text
                // that differs only in case or spacing.
                default:
                    throw new ArgumentException("Invalid action found in input [" + action.GetType().ToString() + "]");
            }

        }

    }
}
