/*
 * Reads and writes action records through SQL Server stored procedures, mapping result columns
 * onto KSAction, KSOutAction and web API parameter objects. Each database method opens its own
 * connection from _connectionString through KSSQLHelper, logs entry and exit through _logger, and
 * closes the connection in its finally block. The pending-action and monitor queries build actions
 * row by row. When a row refers to a web API deliverable, further lookups load the deliverable and
 * its per-action replaced parameter values, and the monitor path merges these with the API
 * definition's parameters by name. Some methods log an exception and return a default (-1, or the
 * list built so far), while others log it and rethrow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using KSContracts;
using MitaVel;
using KSEnum;

namespace KSDAO
{
    /// <summary>
    /// Data access for actions. It inherits _connectionString, _ksVersion, _logger and the
    /// readInt/readString/readBoolean/readDateTime/ReadDouble column helpers from KSDAOBase.
    /// </summary>
    public class ActionDAO : KSDAOBase
    {
        /// <summary>
        /// Helper DAO, used only by getMonitorActionsByType to load the web API definition that
        /// deliverable parameters are merged against.
        /// </summary>
        private WebAPIDAO _webAPIDAO;

        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="logger">The logger for the application.</param>
        public ActionDAO(IKSLogger logger) : base(logger) {
            // _className is passed with every logger call, so log lines from this DAO are tagged
            // consistently.
            _className = "ActionDAO";
            // Built once with the same logger, so the monitor query can reuse it for every Web Api
            // row.
            _webAPIDAO = new WebAPIDAO(logger);
        }

        /// <summary>
        /// Get the list of Actions that need processed.
        /// </summary>
        /// <returns>list of actions to process</returns>
        public List<KSAction> GetListOfActions(int maxAttempts) {
            string methodName = "GetListOfActions";
            SqlConnection con = null;
            // Returned even on failure: if the query or a row throws, the catch only logs, so
            // callers get whatever rows were added before the error, or an empty list.
            List<KSAction> actions = new List<KSAction>();
            RunProgram runProgram;
            CreateFileDeliverable createFile;
            SubmitSQL submitSql;
            WebAPIDeliverable webApiDeliverable;
            SqlDataReader reader = null;

            _logger.EntryMessage(_className, methodName);
            try {
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getListOfActions", con);
                // maxAttempts is passed through to the procedure unchanged; this method does no
                // filtering on attempts itself.
                sqlCommand.Parameters.Add(new SqlParameter("@maxAttempts", SqlDbType.Int)).Value = maxAttempts;
                reader = sqlCommand.ExecuteReader();

                // With no rows the loop is skipped and the empty list is returned.
                if (reader.HasRows) {
                    // The using disposes the reader after the loop. The Close in finally also
                    // covers the path where an exception is thrown before this block is entered.
                    using (reader) {
                        while (reader.Read()) {
                            // Fresh objects are created for every row, so no deliverable or
                            // application instance is shared between two actions in the list.
                            KSAction ksAction = new KSAction();
                            runProgram = new RunProgram();
                            createFile = new CreateFileDeliverable();
                            submitSql = new SubmitSQL();
                            KS_Application ksApplication = new KS_Application();

                            // The same "id" column fills the KSAction_Id of every sub-deliverable
                            // and the action's own Id, which ties each part back to its action.
                            submitSql.KSAction_Id = readInt(reader, "id");
                            submitSql.SubmitSQLScript = readString(reader, "submitsql");
                            submitSql.Connection_Id = readInt(reader, "connection_id");
                            submitSql.Connection_Name = readString(reader, "connection_name");
                            // SubmitSQL.WaitForReports and RunProgram.RunWait are both read from
                            // the single "runwait" column, so they always carry the same value.
                            submitSql.WaitForReports = readBoolean(reader, "runwait");

                            createFile.FileSpec = readString(reader, "createfilespec");
                            createFile.FileData = readString(reader, "createfiledata");
                            createFile.IsFileAppend = readBoolean(reader, "createfileappend");
                            createFile.IsFileOverwrite = readBoolean(reader, "createfileoverwrite");
                            createFile.KSAction_Id = readInt(reader, "id");

                            // The run command is stored both on the action and on its RunProgram
                            // deliverable.
                            ksAction.RunCommand = readString(reader, "runcommand");
                            runProgram.RunCommand = readString(reader, "runcommand");
                            runProgram.RunProgramName = readString(reader, "runprogram");
                            runProgram.RunWait = readBoolean(reader, "runwait");
                            runProgram.RunWaitSeconds = ReadDouble(reader, "runwaitseconds");
                            runProgram.KSAction_Id = readInt(reader, "id");
                            runProgram.Section_Id = readInt(reader, "section_id");

                            ksAction.Id = readInt(reader, "id");
                            ksAction.ActionType = readInt(reader, "type");
                            // Description is set here from type_desc and then assigned again from
                            // "description" a few lines below, so the later value is the one that
                            // remains. type_desc also lands in TypeDescription.
                            ksAction.Description = readString(reader, "type_desc");
                            ksAction.Priority = readInt(reader, "priority");
                            ksAction.Complete = readBoolean(reader, "complete");
                            ksAction.Status = readInt(reader, "status");
                            ksAction.Description = readString(reader, "description");
                            ksAction.RunTime = readInt(reader, "runtime");
                            ksAction.Section = readInt(reader, "section");
                            ksAction.SectonId = readInt(reader, "section_id");
                            ksAction.Package_ID = readInt(reader, "package_id");
                            ksAction.CreateDate = readDateTime(reader, "created_dt");
                            ksAction.CreatedBy = readString(reader, "created_user");
                            ksAction.ModifiedDate = readDateTime(reader, "changed_dt");
                            ksAction.ModifiedBy = readString(reader, "changed_user");
                            ksAction.Modified_version = readString(reader, "changed_version");
                            ksAction.Created_version = readString(reader, "created_version");
                            ksAction.Script_Id = readInt(reader, "script_id");
                            ksAction.TypeDescription = readString(reader, "type_desc");
                            ksAction.RunScript = readString(reader, "runscript");

                            ksApplication.Id = readInt(reader, "application_id");
                            ksApplication.Name = readString(reader, "application_name");
                            ksAction.Application = ksApplication;

                            ksAction.RunProgram = runProgram;
                            ksAction.CreateFile = createFile;
                            ksAction.SubmitSQL = submitSql;

                            // A deliverable id of 0 or less means the row has no web API part, and
                            // ksAction.WebAPI is left unset.
                            int webApiDeliverableId = readInt(reader, "webapideliverable_id");
                            if(webApiDeliverableId > 0) {
                                webApiDeliverable = new WebAPIDeliverable();
                                // This makes two further queries per row on new connections, one
                                // for the deliverable and one for its replaced params. An
                                // exception from them ends the whole loop through the outer catch.
                                webApiDeliverable = GetWebApiDeliverable(webApiDeliverableId, ksAction.Id);
                                // Set after the lookup because GetWebApiDeliverable does not fill
                                // KSAction_Id itself.
                                webApiDeliverable.KSAction_Id = ksAction.Id;
                                ksAction.WebAPI = webApiDeliverable;
                            }

                            ksAction.StartIndex = readInt(reader, "start_index");
                            ksAction.EndIndex = readInt(reader, "end_index");
                            // Every action leaves this method marked as not ready to process,
                            // whatever its database state.
                            ksAction.ReadyToProcess = false;
                            // Attempts is read so the processing side can send an incremented
                            // count back through UpdateActionStatus.
                            ksAction.Attempts = readInt(reader, "attempts");

                            actions.Add(ksAction);                                                   
                        }
                    }
                }
            } catch (Exception ex) {
                _logger.Error(_className, methodName, ex);
            } finally {
                // The reader stays null if the connection or command failed, which is why it is
                // checked before closing.
                if (reader != null) {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
            return actions;
        }

        /// <summary>
        /// Get a count of the number of pending actions remaining.
        /// </summary>
        /// <param name="maxAttempts">The maximum number of processing attempts until erroring out</param>
        /// <returns>The count of actions left to process</returns>
        public int CountPendingActions(int maxAttempts) {
            string methodName = "CountPendingActions";
            SqlConnection con = null;
            // -1 distinguishes a failed query from a real count of zero; the catch below leaves it
            // at -1.
            int count = -1;
            try {
                _logger.EntryMessage(_className, methodName);
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.countPendingActions", con);
                sqlCommand.Parameters.Add(new SqlParameter("@maxAttempts", SqlDbType.Int)).Value = maxAttempts;
                // Convert.ToInt32 of a null scalar (no row returned) yields 0, while a DBNull
                // result throws and ends with -1.
                count = Convert.ToInt32(sqlCommand.ExecuteScalar());
            } catch (Exception ex) {
                _logger.Error(_className, methodName, ex);
            } finally {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
            return count;
        }

        /// <summary>
        /// Update or insert monitor row for action history
        /// </summary>
        public int UpdateActionDeliveryMonitorRow(KSAction actionDelivery, int type, KSUser user) {
            string methodName = "UpdateActionDeliveryMonitorRow";
            SqlConnection con = null;
            // -1 stays as the result only if the call throws. Here the catch rethrows, so callers
            // see the exception rather than -1.
            int action_id = -1;

            try {
                _logger.EntryMessage(_className, methodName);
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.saveUpdateMonitorRow", con);
                sqlCommand.Parameters.Add("@id", SqlDbType.Int).Value = actionDelivery.Id;
                sqlCommand.Parameters.Add("@type", SqlDbType.Int).Value = type;
                sqlCommand.Parameters.Add("@complete", SqlDbType.Bit).Value = actionDelivery.Complete;
                sqlCommand.Parameters.Add("@user_id", SqlDbType.Int).Value = user.Id;
                sqlCommand.Parameters.Add("@changed_user", SqlDbType.NVarChar).Value = user.UserName;
                // CreateFile and SubmitSQL are dereferenced without checks, so both must be set on
                // the action before calling.
                sqlCommand.Parameters.Add("@createFile", SqlDbType.NVarChar).Value = actionDelivery.CreateFile.Text;
                sqlCommand.Parameters.Add("@submitsql", SqlDbType.NVarChar).Value = actionDelivery.SubmitSQL.Text;

                // The procedure's scalar result becomes the first return value.
                action_id = Convert.ToInt32(sqlCommand.ExecuteScalar());

                // Only parameters flagged IsRuntimeParam are written back, each through its own
                // connection and UpdateDeliverableReplacedParam call.
                if (actionDelivery.WebApiParameters != null) {
                    foreach (WebAPIParameter param in actionDelivery.WebApiParameters) {
                        if (param.IsRuntimeParam) {
                            // This overwrites action_id. When runtime parameters exist, the method
                            // returns the last update's ExecuteNonQuery result (or -1 if that
                            // update failed) instead of the scalar from saveUpdateMonitorRow.
                            action_id = UpdateDeliverableReplacedParam(param.Id, param.Value, actionDelivery.Id);
                        }
                    }
                }
            } catch (Exception ex) {
                _logger.Error(_className, methodName, ex);
                throw;
            } finally {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
            return action_id;
        }

        /// <summary>
        /// Gets a list of the Action notifications with a status type passed in
        /// </summary>
        /// <param name="user_id">user to get action notifications for</param>
        /// <returns>List of KSActions</returns>
        public List<KSAction> getMonitorActionsByType(int user_id, DateTime startDate, DateTime endDate, string type) {
            string methodName = "getMonitorPendingActionTaken";
            SqlConnection con = null;
            _logger.EntryMessage(_className, methodName);
            List<KSAction> actionsTaken = new List<KSAction>();
            SqlDataReader reader = null;
            try {
                // MultipleActiveResultSets lets other commands run on this connection while the
                // reader below is still open, such as the one handed to GetWebAPIDetails inside
                // the loop.
                con = KSSQLHelper.GetSqlConnection(_connectionString + ";MultipleActiveResultSets=True");
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getMonitorActions", con);
                sqlCommand.Parameters.Add("@type", SqlDbType.NVarChar).Value = type;
                sqlCommand.Parameters.Add("@user_id", SqlDbType.Int).Value = user_id;
                sqlCommand.Parameters.Add("@startDate", SqlDbType.DateTime).Value = startDate;
                sqlCommand.Parameters.Add("@endDate", SqlDbType.DateTime).Value = endDate;

                reader = sqlCommand.ExecuteReader();
                // An empty result returns an empty list. Any exception is logged as text and the
                // rows read so far are returned.
                if (reader.HasRows) {
                    using (reader) {
                        while (reader.Read()) {
                            KSAction rowAction = new KSAction();
                            rowAction.Id = readInt(reader, "ID");
                            // Application and ActionPackage are created before their fields are
                            // assigned, since this query fills only a few of their members.
                            rowAction.Application = new KS_Application();
                            rowAction.ActionPackage = new Package();
                            rowAction.Application.Name = readString(reader, "Application");
                            rowAction.ActionPackage.Event = readString(reader, "EventDescription");
                            rowAction.TypeDescription = readString(reader, "ActionType");
                            rowAction.CreateFile = new CreateFileDeliverable();
                            rowAction.CreateFile.Text = readString(reader, "CreateFile");
                            rowAction.CreateFile.FileData = readString(reader, "CreateFileData");
                            rowAction.Application.ConnectionDesc = readString(reader, "ConnectionDescription");                           
                            rowAction.SubmitSQL = new SubmitSQL();
                            rowAction.SubmitSQL.Text = readString(reader, "SQLStatement");
                            rowAction.SubmitSQL.SubmitSQLScript = readString(reader, "BasicScriptName");                            
                            rowAction.RunProgram = new RunProgram();                         
                            rowAction.RunProgram.RunProgramName = readString(reader, "RunProgram");
                            rowAction.RunProgram.RunCommand = readString(reader, "CommandParameters");         
                            rowAction.SectonId = readInt(reader, "SourceID");
                            rowAction.CreateDate = readDateTime(reader, "Created");
                            rowAction.ModifiedDate = readDateTime(reader, "Changed");
                            rowAction.Status = readInt(reader, "Status");
                            rowAction.Description = readString(reader, "Description");
                            rowAction.TargetId = readInt(reader, "TargetID");
                            rowAction.ModifiedBy = readString(reader, "ChangedBy");
                            rowAction.CreatedBy = readString(reader, "Username");

                            // The exact string "Web Api" (case-sensitive) from the ActionType
                            // column selects the rows that need deliverable details. Other rows
                            // keep WebAPI and WebApiParameters unset.
                            if (rowAction.TypeDescription == "Web Api") {
                                // A TargetID of 0 or less is treated as having no deliverable to
                                // load.
                                if (rowAction.TargetId > 0) {
                                    // The overload with a connection is called, but it still opens
                                    // a new connection of its own and closes it when done. The con
                                    // passed in here is not the one it uses.
                                    rowAction.WebAPI = GetWebApiDeliverable(rowAction.TargetId, rowAction.Id, con);
                                    // Uri and Resource come from the monitor row itself, not from
                                    // the deliverable lookup above.
                                    rowAction.WebApiUri = readString(reader, "Uri");
                                    rowAction.WebApiResource = readString(reader, "Resource");
                                    // The definition lists every parameter the API declares. The
                                    // deliverable holds only those with stored replaced values for
                                    // this action.
                                    WebAPIDefinition webApi = _webAPIDAO.GetWebAPIDetails(rowAction.WebAPI.WebApi, con);
                                    // Produces the parameter list in definition order, preferring
                                    // the deliverable's values; see
                                    // GetWebApiParametersForDelivery.
                                    rowAction.WebApiParameters = GetWebApiParametersForDelivery(webApi, rowAction.WebAPI);
                                }
                            }
                            actionsTaken.Add(rowAction);
                        }
                    }
                }
            } catch (Exception e) {
                _logger.Error(_className, methodName, e.ToString());
            } finally {
                if (reader != null) {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }

            return actionsTaken;
        }

        /// <summary>
        /// Gets a list of the parameters for this web api target deliverable
        /// </summary>
        /// <param name="targetID">The target id for the deliverable</param>
        /// <returns>The list of WebAPIParameters for the deliverable</returns>
        public List<WebAPIParameter> GetWebApiParameters(int targetID) {
            List<WebAPIParameter> returnList = new List<WebAPIParameter>();
            string methodName = "GetWebApiParameters";
            SqlConnection con = null;
            _logger.EntryMessage(_className, methodName);
            SqlDataReader reader = null;

            // Sequence is the 0-based position in the order the procedure returns rows; for three
            // rows that is 0, 1, 2.
            int i = 0;  // keep track of parameter order
            try {
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getDeliverableParams", con);
                sqlCommand.Parameters.Add("@deliverable_id", SqlDbType.Int).Value = targetID;
                reader = sqlCommand.ExecuteReader();

                if (reader.HasRows) {
                    using (reader) {
                        while (reader.Read()) {
                            WebAPIParameter param = new WebAPIParameter();
                            param.Id = readInt(reader, "id");
                            param.ParameterType = readString(reader, "type");
                            param.Name = readString(reader, "name");
                            // Value here is the base value from the deliverable's parameter rows,
                            // not a per-action replaced value.
                            param.Value = readString(reader, "value");
                            param.Sequence = i;
                            returnList.Add(param);
                            i++;
                        }
                    }
                }
            } catch (Exception e) {
                _logger.Error(_className, methodName, e.ToString());
            } finally {
                if (reader != null) {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }

            return returnList;
        }

        /// <summary>
        /// Save the Action Status results
        /// </summary>
        public void UpdateActionStatus(KSActionTask action) {
            string methodName = "UpdateActionStatus";
            SqlConnection con = null;
            _logger.EntryMessage(_className, methodName);

            try {
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.updateActionStatus", con);
                sqlCommand.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int)).Value = action.ActionId;

                // In the error-out case the status comes from ProcessStatus: null maps to -1, and
                // a numeric string such as "3" becomes 3. A non-numeric string makes Int32.Parse
                // throw, which the catch logs, and the update is not executed.
                if (action.IsErrorOut) {
                    sqlCommand.Parameters.Add(new SqlParameter("@Status", SqlDbType.Int)).Value =
                        (action.ProcessStatus != null ? Int32.Parse(action.ProcessStatus) : -1);
                    sqlCommand.Parameters.Add(new SqlParameter("@Description", SqlDbType.NVarChar))
                        .Value = action.ErrorMessage;
                } else {
                    sqlCommand.Parameters.Add(new SqlParameter("@Description", SqlDbType.NVarChar)).Value = "Success";
                    sqlCommand.Parameters.Add(new SqlParameter("@Status", SqlDbType.Int)).Value = 0;
                }

                // Attempts is written as given; any incrementing happens before this call.
                sqlCommand.Parameters.Add(new SqlParameter("@attempts", SqlDbType.Int)).Value = action.Attempts;
                // A fixed "A" is recorded as the changing user for status updates from this path.
                sqlCommand.Parameters.Add(new SqlParameter("@changed_user", SqlDbType.NVarChar)).Value = "A";
                // _ksVersion is stamped on every status update so the row records which program
                // version changed it.
                sqlCommand.Parameters.Add(new SqlParameter("@changed_version", SqlDbType.NVarChar)).Value = _ksVersion;
                sqlCommand.ExecuteNonQuery();
            } catch (Exception ex) {
                // Errors are logged and swallowed, so callers get no signal that the status was
                // not saved.
                _logger.Error(_className, methodName, ex);
            } finally {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Save an out action in the database
        /// </summary>
        /// <param name="outAction">the out action for saving</param>
        public void SaveUpdateOutAction(KSOutAction outAction)
        {
            string methodName = "CreateOutAction";
            SqlConnection con = null;

            try
            {
                // The using blocks dispose the command and connection. con is also kept in the
                // outer variable so the finally can call CloseSQLConnection on it again.
                using (con = KSSQLHelper.GetSqlConnection(_connectionString)) {
                   using (SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.saveUpdateOutAction", con)) {
                        sqlCommand.Parameters.Add("@isNew", SqlDbType.Int).Value = outAction.IsNew;
                        // For a new record the Id is forced to -1 before it is sent, so any Id
                        // already on the object is ignored on insert.
                        if (outAction.IsNew) {
                            outAction.Id = -1;
                        }
                        sqlCommand.Parameters.Add("@id", SqlDbType.Int).Value = outAction.Id;
                        sqlCommand.Parameters.Add("@type", SqlDbType.Int).Value = outAction.Type;
                        sqlCommand.Parameters.Add("@typeDescription", SqlDbType.NVarChar).Value = outAction.TypeDescription;
                        sqlCommand.Parameters.Add("@priority", SqlDbType.Int).Value = outAction.Priority;
                        sqlCommand.Parameters.Add("@complete", SqlDbType.Int).Value = outAction.IsComplete;
                        sqlCommand.Parameters.Add("@status", SqlDbType.Int).Value = outAction.Status;
                        sqlCommand.Parameters.Add("@description", SqlDbType.NVarChar).Value = outAction.Description;
                        sqlCommand.Parameters.Add("@runtime", SqlDbType.Int).Value = outAction.Runtime;
                        sqlCommand.Parameters.Add("@section", SqlDbType.Int).Value = outAction.Section;
                        sqlCommand.Parameters.Add("@sqlalertid", SqlDbType.Int).Value = outAction.EventID;
                        sqlCommand.Parameters.Add("@packageid", SqlDbType.Int).Value = outAction.PackageID;
                        sqlCommand.Parameters.Add("@connectionid", SqlDbType.Int).Value = outAction.ConnectionID;
                        sqlCommand.Parameters.Add("@connectionname", SqlDbType.NVarChar).Value = outAction.ConnectionName;
                        sqlCommand.Parameters.Add("@actionwait", SqlDbType.Bit).Value = outAction.ActionWait;
                        sqlCommand.Parameters.Add("@runprogram", SqlDbType.NVarChar).Value = outAction.RunProgram;
                        sqlCommand.Parameters.Add("@runcommand", SqlDbType.NVarChar).Value = outAction.RunCommand;
                        sqlCommand.Parameters.Add("@runwait", SqlDbType.Bit).Value = outAction.RunWait;
                        sqlCommand.Parameters.Add("@runwaitseconds", SqlDbType.Int).Value = outAction.RunWaitSeconds;
                        sqlCommand.Parameters.Add("@submitsql", SqlDbType.NVarChar).Value = outAction.SubmitSQL;
                        sqlCommand.Parameters.Add("@createfilespec", SqlDbType.NVarChar).Value = outAction.CreateFileSpec;
                        sqlCommand.Parameters.Add("@createfileappend", SqlDbType.Bit).Value = outAction.CreateFileAppend;
                        sqlCommand.Parameters.Add("@createfileoverwrite", SqlDbType.Bit).Value = outAction.CreateFileOverwrite;
                        sqlCommand.Parameters.Add("@createfiledata", SqlDbType.NVarChar).Value = outAction.CreateFileData;
                        sqlCommand.Parameters.Add("@changeduser", SqlDbType.NVarChar).Value = outAction.ModifiedBy;
                        sqlCommand.Parameters.Add("@createduser", SqlDbType.NVarChar).Value = outAction.CreatedBy;
                        sqlCommand.Parameters.Add("@changedversion", SqlDbType.NVarChar).Value = outAction.Modified_version;
                        sqlCommand.Parameters.Add("@createdversion", SqlDbType.NVarChar).Value = outAction.Created_version;
                        sqlCommand.Parameters.Add("@scriptid", SqlDbType.Int).Value = outAction.ScriptID;
                        sqlCommand.Parameters.Add("@runscript", SqlDbType.NVarChar).Value = outAction.RunScript;
                        sqlCommand.Parameters.Add("@webapideliverableid", SqlDbType.Int).Value = outAction.WebApiDeliverableID;
                        sqlCommand.Parameters.Add("@start_index", SqlDbType.Int).Value = outAction.StartIndex;
                        sqlCommand.Parameters.Add("@end_index", SqlDbType.Int).Value = outAction.EndIndex;

                        // The procedure's scalar is taken as the saved row's id. It is written
                        // back only for new records, so an update keeps its existing Id.
                        int savedID = Convert.ToInt32(sqlCommand.ExecuteScalar());
                        if (outAction.IsNew) {
                            outAction.Id = savedID;
                        }
                    }
                    con.Close();
                }
            } catch (Exception ex) {
                // Failures are logged and swallowed; for a new record the Id then stays at -1.
                _logger.Error(_className, methodName, ex);
            } finally {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Delete actions given a comma-delimited list of action IDs.
        /// </summary>
        /// <param name="idsToDelete">List of Action IDs to delete</param>
        public int DeleteActionsTakenRecords(string idsToDelete) {
            string methodName = "DeleteActionsTakenRecords";
            SqlConnection con = null;
            int retValue = -1;
            try {
                _logger.EntryMessage(_className, methodName);

                // Null, empty or whitespace-only input is rejected before any connection is
                // opened. The exception is logged and rethrown by the catch below.
                if (String.IsNullOrWhiteSpace(idsToDelete)) {
                    throw new Exception("Event Id is not a valid number.");
                }

                // For input "3,7" this gives ["3","7"]. Split always returns at least one element,
                // so the Count check below always passes.
                List<string> idList = idsToDelete.Split(',').ToList<string>();

                DataTable idTbl = new DataTable();
                if (idList.Count > 0) {
                    idTbl.Columns.Add("id", typeof(int));
                    for (int i = 0; i < idList.Count(); i++) {
                        // Convert.ToInt32 accepts surrounding spaces, so "3, 7" works, but an
                        // empty entry such as "3,,7" or a non-number throws FormatException before
                        // the database is touched.
                        idTbl.Rows.Add(new object[] { Convert.ToInt32(idList[i]) });
                    }
                }

                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.deleteActionsTakenRecords", con);
                // Passing a DataTable through AddWithValue sends it as a table-valued parameter,
                // with one int "id" row per requested id.
                sqlCommand.Parameters.AddWithValue("@idsToDelete", idTbl);

                // The returned value is ExecuteNonQuery's affected-row count as reported by the
                // procedure.
                retValue = sqlCommand.ExecuteNonQuery();

            } catch (Exception ex) {
                _logger.Error(_className, methodName, ex);
                throw;
            } finally {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
            return retValue;
        }

        /// <summary>
        /// Gets web api deliverable info
        /// </summary>
        /// <param name="webApiDeliverableId">The target id for the deliverable</param>
        /// <returns>A WebApiDeliverable with the deliverable's info</returns>
        private WebAPIDeliverable GetWebApiDeliverable(int webApiDeliverableId, int actionId) {
            // Used by GetListOfActions. It opens its own connection and calls the two-argument
            // GetWebApiDeliverableReplacedParams, which opens another.
            string methodName = "GetWebApiDeliverable";
            SqlConnection con = null;
            SqlDataReader reader = null;
            // Returned as is when no row matches: the deliverable Id is then not set and WebApi
            // keeps whatever its constructor gives it.
            WebAPIDeliverable returnObject = new WebAPIDeliverable();

            try {
                _logger.EntryMessage(_className, methodName);

                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getWebApiDeliverable", con);
                sqlCommand.Parameters.Add("@webapideliverable_id", SqlDbType.Int).Value = webApiDeliverableId;
                reader = sqlCommand.ExecuteReader();

                if (reader.HasRows) {
                    using (reader) {
                        // Each row overwrites the same object, so if the procedure returns several
                        // rows, the last row's fields and parameter lookup are the ones kept.
                        while (reader.Read()) {
                            returnObject.WebApi.Id = readInt(reader, "id");
                            returnObject.WebApi.URI = readString(reader, "uri");
                            returnObject.WebApi.Resource = readString(reader, "resource");
                            returnObject.WebApi.Method = readString(reader, "method");
                            returnObject.WebApi.Format = readString(reader, "format");
                            returnObject.WebApi.CombineJsonRequestBody = readBoolean(reader, "combine_json_request_body");
                            returnObject.Id = webApiDeliverableId;
                            // The parameter values are the per-action replaced values, so the same
                            // deliverable can carry different values for different actions.
                            returnObject.WebApi.Parameters = GetWebApiDeliverableReplacedParams(returnObject.Id, actionId);
                        }
                        reader.Close();
                    }
                }
            } catch (Exception ex) {
                _logger.Error(_className, methodName, ex);
                // The exception is rethrown with throw ex, so its stack trace restarts at this
                // method. GetListOfActions catches it and stops reading further rows.
                throw ex;
            } finally {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
            return returnObject;
        }

        /// <summary>
        /// Overload method with additional parameter for connection
        /// Gets web api deliverable info
        /// </summary>
        /// <param name="webApiDeliverableId">The target id for the deliverable</param>
        /// <param name="actionId">The action id for the deliverable</param>
        /// <param name="con">The SQLConnection</param>
        /// <returns>A WebApiDeliverable with the deliverable's info</returns>
        private WebAPIDeliverable GetWebApiDeliverable(int webApiDeliverableId, int actionId, SqlConnection con) {
            string methodName = "GetWebApiDeliverable";
            SqlDataReader reader = null;
            // Works like the two-argument overload and returns the same shape; the connection
            // argument is reassigned before use.
            WebAPIDeliverable returnObject = new WebAPIDeliverable();

            try {
                _logger.EntryMessage(_className, methodName);

                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getWebApiDeliverable", con);
                sqlCommand.Parameters.Add("@webapideliverable_id", SqlDbType.Int).Value = webApiDeliverableId;
                reader = sqlCommand.ExecuteReader();

                if (reader.HasRows) {
                    using (reader) {
                        while (reader.Read()) {
                            returnObject.WebApi.Id = readInt(reader, "id");
                            returnObject.WebApi.URI = readString(reader, "uri");
                            returnObject.WebApi.Resource = readString(reader, "resource");
                            returnObject.WebApi.Method = readString(reader, "method");
                            returnObject.WebApi.Format = readString(reader, "format");
                            returnObject.WebApi.CombineJsonRequestBody = readBoolean(reader, "combine_json_request_body");
                            returnObject.Id = webApiDeliverableId;
                            // Passes con on to the replaced-params overload, which also reassigns
                            // it to a new connection.
                            returnObject.WebApi.Parameters = GetWebApiDeliverableReplacedParams(returnObject.Id, actionId, con);
                        }
                        reader.Close();
                    }
                }
            } catch (Exception ex) {
                _logger.Error(_className, methodName, ex);
                // Rethrown to getMonitorActionsByType, whose catch logs it and returns the rows
                // collected so far.
                throw ex;
            } finally {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
            return returnObject;
        }

        /// <summary>
        /// Gets a list of parameters with replaced values for web api deliverable
        /// </summary>
        /// <param name="webApiDeliverableId">The target id for the deliverable</param>
        /// <param name="actionId">The action id for the deliverable</param>
        /// <returns>The list of WebAPIParameters for the deliverable</returns>
        private List<WebAPIParameter> GetWebApiDeliverableReplacedParams(int webApiDeliverableId, int actionId) {
            // Shared by both deliverable lookups. The rows come from the per-action replaced
            // values, keyed by deliverable id and action id.
            string methodName = "GetWebApiDeliverableReplacedParams";
            SqlConnection con = null;
            SqlDataReader reader = null;
            List<WebAPIParameter> returnList = new List<WebAPIParameter>();

            try {
                _logger.EntryMessage(_className, methodName);
                int i = 0;  // keep track of parameter order

                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getDeliverableReplacedParams", con);
                sqlCommand.Parameters.Add("@deliverable_id", SqlDbType.Int).Value = webApiDeliverableId;
                sqlCommand.Parameters.Add("@actionid", SqlDbType.Int).Value = actionId;
                reader = sqlCommand.ExecuteReader();

                if (reader.HasRows) {
                    using (reader) {
                        while (reader.Read()) {
                            WebAPIParameter param = new WebAPIParameter();
                            param.Id = readInt(reader, "id");
                            // WebAPI_ID is set from the argument, not read from the row, so every
                            // parameter in the list points at the requested deliverable.
                            param.WebAPI_ID = webApiDeliverableId;
                            param.ParameterType = readString(reader, "type");
                            param.Name = readString(reader, "name");
                            // Value holds the per-action replaced_value, unlike
                            // GetWebApiParameters, which returns the base value column.
                            param.Value = readString(reader, "replaced_value");
                            // Sequence is 0-based in procedure row order.
                            // GetWebApiParametersForDelivery may later renumber it to follow the
                            // definition's order.
                            param.Sequence = i;
                            returnList.Add(param);
                            i++;
                        }
                        reader.Close();
                    }
                }
            } catch (Exception e) {
                _logger.Error(_className, methodName, e);
                // Exceptions propagate to the deliverable lookup, which logs and rethrows them
                // again.
                throw e;
            } finally {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
            return returnList;
        }

        /// <summary>
        /// Overload method with additional parameter for connection
        /// Gets a list of parameters with replaced values for web api deliverable
        /// </summary>
        /// <param name="webApiDeliverableId">The target id for the deliverable</param>
        /// <param name="actionId">The action id for the deliverable</param>
        /// <param name="con">The SQLConnection</param>
        /// <returns>The list of WebAPIParameters for the deliverable</returns>
        private List<WebAPIParameter> GetWebApiDeliverableReplacedParams(int webApiDeliverableId, int actionId, SqlConnection con) {
            // Same query and mapping as the two-argument overload. The con parameter is replaced
            // by a new connection from _connectionString, and that one is closed in finally.
            string methodName = "GetWebApiDeliverableReplacedParams";
            SqlDataReader reader = null;
            List<WebAPIParameter> returnList = new List<WebAPIParameter>();

            try {
                _logger.EntryMessage(_className, methodName);
                int i = 0;  // keep track of parameter order

                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getDeliverableReplacedParams", con);
                sqlCommand.Parameters.Add("@deliverable_id", SqlDbType.Int).Value = webApiDeliverableId;
                sqlCommand.Parameters.Add("@actionid", SqlDbType.Int).Value = actionId;
                reader = sqlCommand.ExecuteReader();

                if (reader.HasRows) {
                    using (reader) {
                        while (reader.Read()) {
                            WebAPIParameter param = new WebAPIParameter();
                            param.Id = readInt(reader, "id");
                            param.WebAPI_ID = webApiDeliverableId;
                            param.ParameterType = readString(reader, "type");
                            param.Name = readString(reader, "name");
                            param.Value = readString(reader, "replaced_value");
                            param.Sequence = i;
                            returnList.Add(param);
                            i++;
                        }
                        reader.Close();
                    }
                }
            } catch (Exception e) {
                _logger.Error(_className, methodName, e);
                throw e;
            } finally {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
            return returnList;
        }

        /// <summary>
        /// Inserts a record into the deliverable_replaced_param table
        /// </summary>
        /// <param name="deliverableParamId">The id to match up with deliverable in deliverable_param table</param>
        /// <param name="replacedValue">The new value for the web API parameter to replace it with</param>
        /// <param name="actionId">The action id this update is for</param>
        /// <returns>-1 on error, else any other number</returns>
        public int InsertDeliverableReplacedParam(int deliverableParamId, string replacedValue, int actionId) {
            // Inserts one replaced value for a deliverable parameter and action;
            // UpdateDeliverableReplacedParam is the matching update.
            string methodName = "InsertDeliverableReplacedParam";
            int retValue = -1;
            SqlConnection con = null;

            try {
                _logger.EntryMessage(_className, methodName);
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.insertDeliverableReplacedParam", con);

                sqlCommand.Parameters.Add("@deliverableparamid", SqlDbType.Int).Value = deliverableParamId;
                sqlCommand.Parameters.Add("@replacedvalue", SqlDbType.NVarChar).Value = replacedValue;
                sqlCommand.Parameters.Add("@outactionid", SqlDbType.Int).Value = actionId;
                // ExecuteNonQuery returns the affected-row count reported by the procedure. If the
                // procedure suppresses row counts this can also be -1, the same as the error
                // value.
                retValue = sqlCommand.ExecuteNonQuery();

            } catch (Exception ex) {
                // Errors are swallowed; callers can only tell failure from the -1 return value.
                _logger.Error(_className, methodName, ex);
            } finally {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
            return retValue;
        }

        /// <summary>
        /// Updates a record into the deliverable_replaced_param with new value being passed in
        /// </summary>
        /// <param name="deliverableParamId">The id to match up with deliverable in deliverable_param table</param>
        /// <param name="replacedValue">The new value for the web API parameter to replace it with</param>
        /// <param name="actionId">The action id this update is for</param>
        /// <returns>-1 on error, else any other number</returns>
        public int UpdateDeliverableReplacedParam(int deliverableParamId, string replacedValue, int actionId) {
            // Called from UpdateActionDeliveryMonitorRow for each runtime parameter, once per
            // call, each with its own connection.
            string methodName = "UpdateDeliverableReplacedParam";
            SqlConnection con = null;
            int retValue = -1;

            try {
                _logger.EntryMessage(_className, methodName);
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.updateDeliverableReplacedParam", con);

                sqlCommand.Parameters.Add("@deliverableparamid", SqlDbType.Int).Value = deliverableParamId;
                sqlCommand.Parameters.Add("@replacedvalue", SqlDbType.NVarChar).Value = replacedValue;
                sqlCommand.Parameters.Add("@outactionid", SqlDbType.Int).Value = actionId;
                // Its result becomes UpdateActionDeliveryMonitorRow's return value when runtime
                // parameters are present.
                retValue = sqlCommand.ExecuteNonQuery();

            } catch (Exception ex) {
                // Unlike the monitor-row save, failures here are only logged, so the calling loop
                // continues with the next parameter.
                _logger.Error(_className, methodName, ex);
            } finally {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
            return retValue;
        }

        /// <summary>
        /// Merges the API definition's parameters with the deliverable's by exact, case-sensitive
        /// name, keeping definition order. Example: definition [a, b, c] with deliverable [b] gives
        /// [def a (Sequence 0), deliverable b (Sequence 1, IsRuntimeParam copied from def b), def c
        /// (Sequence 2)]. Deliverable parameters whose names are not in the definition are dropped.
        /// The objects in both input lists are modified in place, not copied.
        /// </summary>
        private List<WebAPIParameter> GetWebApiParametersForDelivery(WebAPIDefinition webApiDef, WebAPIDeliverable webApiDeliverable) {
            int i = 0;  // parameter sequence
            List<WebAPIParameter> returnList = new List<WebAPIParameter>();
            bool foundInDeliverable = false;
            foreach (WebAPIParameter def in webApiDef.Parameters) {                
                foreach (WebAPIParameter del in webApiDeliverable.WebApi.Parameters) {
                    // The break takes the first deliverable parameter with a matching name, so
                    // later duplicates of that name are never used.
                    if (def.Name.Equals(del.Name)) {
                        // The runtime flag exists only on the definition, and it decides which
                        // values UpdateActionDeliveryMonitorRow writes back.
                        del.IsRuntimeParam = def.IsRuntimeParam;
                        del.Sequence = i;
                        returnList.Add(del);
                        foundInDeliverable = true;
                        break;
                    }
                }
                // With no stored value for this name, the definition's own parameter object is
                // added, with its default value.
                if (!foundInDeliverable) {
                    def.Sequence = i;
                    returnList.Add(def);
                }
                // Reset for every definition parameter, so one match does not carry over to the
                // next name.
                foundInDeliverable = false;
                // i advances for every definition parameter, matched or not, so Sequence always
                // equals the position in the returned list.
                i++;
            }
            return returnList;
        }

        /// <summary>
        /// Save the Action retry for the history tab
        /// </summary>
        /// <param name="type">the type of action monitor (In or Out)</param>
        /// <param name="user">the user that saved the record</param>
        public int RetryActionMonitorRow(int actionMonitorId, int type, KSUser user) {
            string methodName = "RetryReportMonitorRow";
            SqlConnection con = null;
            int retVal = -1;
            try {
                _logger.EntryMessage(_className, methodName);
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.retryMonitorRow", con);

                // actionMonitorId identifies the monitor row to retry. type is passed through as
                // given.
                sqlCommand.Parameters.Add("@id", SqlDbType.Int).Value = actionMonitorId;
                sqlCommand.Parameters.Add("@type", SqlDbType.Int).Value = type;
                sqlCommand.Parameters.Add("@user_id", SqlDbType.Int).Value = user.Id;
                // The result is the procedure's scalar converted to int. A null scalar gives 0;
                // any exception is logged and rethrown, so -1 is never actually returned.
                retVal = Convert.ToInt32(sqlCommand.ExecuteScalar());
            } catch (Exception ex) {
                _logger.Error(_className, methodName, ex);
                throw;
            } finally {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
            return retVal;
        }
    }
}
