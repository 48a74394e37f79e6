using System;
using KSContracts;
using KSDAO;
using MitaVel;
using MitaVel.Synergy;
using WelraBex.Services;

namespace KSAction
{
    /// <summary>
    /// Runs a "Synergy Workflow" action: creates one request in the ERP (WelraBex's RequestService)
    /// from the request XML the event stored in the action (RunCommand, already substituted), on
    /// the Synergy server whose id the action carries in Script_Id.
    /// </summary>
    internal class SynergyExecutor : IActionExecutor
    {
        private string _className;
        private MitaVel.KSAction _action;
        private IKSLogger _logger;

        public SynergyExecutor(MitaVel.KSAction action, IKSLogger logger)
        {
            this._className = "SynergyExecutor";
            this._action = action;
            this._logger = logger;
        }

        KSActionTask IActionExecutor.Execute()
        {
            string methodName = "Execute";
            this._logger.EntryMessage(this._className, methodName);
            KSActionTask task = new KSActionTask();
            task.ActionId = this._action.Id;
            task.Attempts = this._action.Attempts;
            task.TypeDescription = this._action.TypeDescription;
            try
            {
                SynServer server = GetServer(this._action.Script_Id, this._logger);
                new RequestService(server).Create(this._action.RunCommand, server);
                task.IsComplete = true;
                task.ErrorMessage = KSActionConstants.SUCCESS;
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

        /// <summary>
        /// The stored server (user and password decrypted); the DAO gives an empty server when no row
        /// matches (the event stores -1 when it had no server), which fails here.
        /// </summary>
        internal static SynServer GetServer(int serverId, IKSLogger logger)
        {
            SynServer server = new SynergyDAO(logger).GetServerSynergyById(serverId);
            if (server == null || string.IsNullOrEmpty(server.Url))
            {
                throw new Exception(string.Format("Synergy server with id {0} could not be found.", serverId));
            }
            return server;
        }
    }
}
