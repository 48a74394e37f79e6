/*
 * Calls a stored Web API definition for the action's WebAPI deliverable and records the outcome as
 * a KSActionTask. The constructor loads the definition named by the deliverable. Execute copies
 * the authorisation and credentials from that definition onto the deliverable's WebApi, merges
 * parameters, checks the connection limit for the URI, and then calls the API. Any exception after
 * construction becomes an errored-out task with the exception message.
 */
using KSClientDAO;
using KSConnectionsConfiguration;
using KSContracts;
using KSDAO;
using MitaVel;
using System;
using System.Collections.Generic;
using static KSConnectionsConfiguration.ConnectionsHolder;

namespace KSAction
{
    internal class WebApiActionExecutor : IActionExecutor
    {
        private string _className;
        private WebAPIDAO _webapiDAO;
        private WebAPIDeliverable _webAPIDeliverable;
        private WebApiExecutor _webApiExecutor;
        private WebAPIDefinition _webApiDefitinition;
        private MitaVel.KSAction _action;
        private IKSLogger _logger;

        public WebApiActionExecutor(MitaVel.KSAction action, IKSLogger logger)
        {
            // Log entries from this class use this name.
            this._className = "WebApiExecutor";
            this._webAPIDeliverable = action.WebAPI;
            this._logger = logger;
            this._action = action;

            this._webapiDAO = new WebAPIDAO(this._logger);
            // This helper performs the actual HTTP call in Execute.
            this._webApiExecutor = new WebApiExecutor(this._logger);
            // Definition is loaded in the constructor, so a lookup failure throws from the
            // factory, not into the task result.
            this._webApiDefitinition = this._webapiDAO.GetWebAPIDetails(this._webAPIDeliverable.WebApi);
        }

        KSActionTask IActionExecutor.Execute()
        {
            string methodName = "Execute";
            this._logger.EntryMessage(this._className, methodName);
            KSActionTask task = new KSActionTask();
            task.ActionId = this._webAPIDeliverable.KSAction_Id;
            task.Attempts = this._action.Attempts;
            task.TypeDescription = this._action.TypeDescription;
            try
            {
                // Credentials and authorisation always come from the stored definition and replace
                // those on the deliverable.
                this._webAPIDeliverable.WebApi.Authorizations = this._webApiDefitinition.Authorizations;
                this._webAPIDeliverable.WebApi.AuthorizationType = this._webApiDefitinition.AuthorizationType;
                this._webAPIDeliverable.WebApi.Username = this._webApiDefitinition.Username;
                this._webAPIDeliverable.WebApi.Password = this._webApiDefitinition.Password;
                // The deliverable's parameter list is replaced by the merged list, so later reads
                // of it see the merged values.
                this._webAPIDeliverable.WebApi.Parameters = GetWebApiParameters(this._webAPIDeliverable);

                ConnectionsHolder.Logger = _logger;

                // For this check, the connection is identified only by the API's URI.
                ClientConnection connection = new ClientConnection
                {
                    IsWebApiConnection = true,
                    WebApiURI = this._webAPIDeliverable.WebApi.URI
                };
                // Checked before the call so a connection limit surfaces as a task error.
                Instance.ValidateNumberOfConnections(connection, OperationType.WebApiAction);

                this._webApiExecutor.ExecuteWebApi(this._webAPIDeliverable.WebApi, true, false);
                // The task is marked complete only if the call returned without throwing.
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
        /// Keeps the definition's order and parameter set; a deliverable value replaces a
        /// same-named default, and deliverable parameters with no match in the definition are
        /// dropped. Name match is case-sensitive.
        /// </summary>
        private List<WebAPIParameter> GetWebApiParameters(WebAPIDeliverable webApiDeliverable)
        {
            // For example, definition parameters [a=1, b=2] and deliverable parameters [b=9, c=5]
            // give [a=1, b=9]; c is dropped.
            List<WebAPIParameter> list = new List<WebAPIParameter>();
            // The flag tells whether the current definition parameter got a deliverable value. It
            // is reset after each definition parameter.
            bool isdeafult = false;
            foreach (WebAPIParameter param in this._webApiDefitinition.Parameters)
            {
                foreach (WebAPIParameter deliParam in webApiDeliverable.WebApi.Parameters)
                {
                    if (param.Name.Equals(deliParam.Name))
                    {
                        // Only the first deliverable parameter with a matching name is used; any
                        // later duplicates are ignored.
                        list.Add(deliParam);
                        isdeafult = true;
                        break;
                    }
                }
                if (!isdeafult)
                {
                    // With no match, the definition's own parameter and value are kept.
                    list.Add(param);
                }
                isdeafult = false;
            }
            return list;
        }
    }
}
