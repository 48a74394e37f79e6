/*
 * Runs the SQL text of the SubmitSQL deliverable against the client connection it names, and
 * records success or failure as a KSActionTask. ExecuteSQLScript gets a repository and full
 * connection from DbFactory, checks the connection limit, executes the script, loads the reader
 * into a DataTable, and closes the reader and then the connection. It throws on any failure.
 * Execute wraps that call and turns a thrown exception into an errored-out task with the
 * exception's message.
 */
using System;
using System.Data;
using KSContracts;
using MitaVel;
using KSClientDAO;
using KSConnectionsConfiguration;

namespace KSAction
{
    internal class SubmitSQLExecutor : IActionExecutor
    {
        private SubmitSQL _submitSQLScript;
        private string _className;
        private MitaVel.KSAction _action;
        private IKSLogger _logger;

        public SubmitSQLExecutor(MitaVel.KSAction action, IKSLogger logger)
        {
            this._submitSQLScript = action.SubmitSQL;
            this._className = nameof(SubmitSQLExecutor);
            this._logger = logger;
            this._action = action;
        }

        /// <summary>
        /// This is public and throws on every failure; Execute is the caller that turns those
        /// exceptions into task results.
        /// </summary>
        public DataTable ExecuteSQLScript(SubmitSQL submitSQL)
        {
            string methodName = "ExecuteSQLScript";
            string sqlString = submitSQL.SubmitSQLScript;
            // Only the id is set here; DbFactory returns the full connection that is used from
            // then on.
            ClientConnection connection = new ClientConnection { Id = submitSQL.Connection_Id };
            // Fails early when the deliverable has no connection set.
            if (connection.Id == 0)
            {
                throw new Exception("Connection Id is 0 in GetClientConnection method.");
            }
            var (dbRepository, clientConnection) = DbFactory.GetRepository(this._logger, connection);
            // The connection string comes from the repository chosen for this connection, so each
            // database kind builds its own.
            string connectionString = dbRepository.GetConnectionString(clientConnection);

            // Setting shared logger
            ConnectionsHolder.Logger = _logger;
            // Sets the shared static logger before the connection-count check, so concurrent
            // executors overwrite each other's logger.
            ConnectionsHolder.Instance.ValidateNumberOfConnections(clientConnection, ConnectionsHolder.OperationType.SQLScript);

            // The reader stays null until the command runs, so the finally block skips closing it
            // when execution never started.
            IDataReader connectionData = null;
            DataTable dataTable = new DataTable();

            try
            {
                connectionData = dbRepository.ExecuteCommand(connectionString, clientConnection, sqlString);
                // DataTable.Load reads every row, so the whole result is held in memory before the
                // connection closes.
                dataTable.Load(connectionData);
            }


            catch (Exception ex)
            {
                // throw ex resets the stack trace to this line.
                throw ex;
            }
            finally
            {
                // The reader is closed before the connection it reads from.
                if (connectionData != null)
                {
                    connectionData.Close();
                }

                if (dbRepository != null)
                {
                    // The connection is closed even when the command or load failed, before the
                    // exception leaves the method.
                    dbRepository.CloseConnection();
                }

                // The exit message is logged on both success and failure; this method logs no
                // entry message.
                this._logger.ExitMessage(this._className, methodName);
            }
            return dataTable;
        }

        KSActionTask IActionExecutor.Execute()
        {
            string methodName = "execute";
            _logger.EntryMessage(_className, methodName);
            DataTable dataTable = new DataTable();
            KSActionTask task = new KSActionTask();
            // The task id comes from the deliverable's KSAction_Id.
            task.ActionId = this._submitSQLScript.KSAction_Id;
            task.Attempts = this._action.Attempts;
            task.TypeDescription = this._action.TypeDescription;
            try
            {
                // The result table is loaded but discarded; only success or failure is recorded.
                dataTable = ExecuteSQLScript(this._submitSQLScript);
                task.IsComplete = true;
                // The SUCCESS constant is stored in ErrorMessage, so a successful task also
                // carries a message.
                task.ErrorMessage = KSActionConstants.SUCCESS;
            }
            catch (System.Exception ex)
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
