/*
 * Reads and writes web API definitions in SQL Server through stored procedures, along with their
 * parameters, authorization entries and response items. SaveUpdateWebAPIDetails writes the
 * definition row first and takes back its ID. It then runs the child deletes and saves, an
 * event-definition update and a link-table update on the same connection and transaction, and
 * commits only when every step succeeds. Reads return one joined result set, which
 * GetWebAPIDetails folds into one definition with de-duplicated child lists. Credentials move
 * between an AES transport form and KSCrypt's storage form in both directions, and the connection
 * and command live in instance fields that each method reassigns.
 */
using System;
using System.Data.SqlClient;
using KSContracts;
using MitaVel;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GarbeTec;

namespace KSDAO
{
    /// <summary>
    /// Data access for web API definitions. _logger, _connectionString, _ksVersion, SetValue and
    /// the readInt, readString, readBoolean, readDateTime and readSmallInt row helpers are
    /// inherited from KSDAOBase rather than declared here.
    /// </summary>
    public class WebAPIDAO : KSDAOBase
    {
        #region class fields
        /// <summary>
        /// Shared by all methods. Public entry points open a new connection into this field. The
        /// private save helpers, DeleteWebApiDetail, UpdateEventdefinitionByWebAPIID and
        /// UpdateParametersInLinkTable reuse whatever it holds, so their commands run on the
        /// connection that began the save transaction. Because every call overwrites it, one
        /// instance can serve only one call at a time.
        /// </summary>
        SqlConnection con;
        /// <summary>
        /// Replaced with a new command for each stored procedure a method runs; earlier commands
        /// are not kept, so nothing can rely on cmd still holding a particular procedure after any
        /// other call.
        /// </summary>
        SqlCommand cmd;
        #endregion

        #region constructor
        /// <summary>
        /// The logger is handed to KSDAOBase, which exposes it as _logger for the entry, exit, info
        /// and error messages written by every method below.
        /// </summary>
        public WebAPIDAO(IKSLogger logger)
            : base(logger)
        {
            // _className is the first argument of every log call, so log lines from this DAO can
            // be grouped under one label.
            _className = "WebAPIDAO";
        }
        #endregion

        #region public methods

        /// <summary>
        /// Delete the selected WebAPI
        /// </summary>
        public int DeleteWebApi(WebAPIDefinition w)
        {
            // SPName holds this method's own name for the log entries. The procedure actually run
            // is named separately in GetSqlCommand; the same pattern holds in every method here.
            string SPName = "DeleteWebApi";

            // Stays -1 if anything throws. Otherwise it becomes ExecuteNonQuery's affected-row
            // count, which ADO.NET also reports as -1 when the procedure turns row counts off, so
            // -1 alone does not tell failure from success.
            int result = -1;
            // Most methods bracket their work with EntryMessage and an ExitMessage in finally, so
            // the exit line is logged even after an exception.
            _logger.EntryMessage(_className, SPName);
            try
            {
                // Get the connection
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                //Call the stored procedure to delete the Web API
                cmd = KSSQLHelper.GetSqlCommand("dbo.deleteWebApi", con);
                // Only w.Id is sent; every other property of the definition is ignored by the
                // delete.
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = w.Id;
                result = cmd.ExecuteNonQuery();
            }
            catch (Exception x)
            {
                // The exception is logged as text and not rethrown, so the caller only sees the -1
                // default.
                _logger.Error(_className, SPName, x.ToString());
            }
            finally
            {
                // Close and dispose of the connection object
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, SPName);
            }
            // Returned after finally has closed the connection, whether the delete succeeded or
            // failed.
            return result;
        }

        /// <summary>
        /// Saves or updates the Web API details and its dependencies. Returns the ID of the saved webAPI
        /// </summary>
        public int SaveUpdateWebAPIDetails(WebAPIDefinition apiDef, bool isFromUI = true)
        {
            /*
             * Updating an existing Web API definition updates its event definition as well.
             * Web API save request can come from
             * 1) UI
             * 2) Editor Toolbox
            */

            string SPName = "SaveUpdateWebAPIDetails";
            // Null until BeginTransaction runs. The catch block calls Rollback on it, so a failure
            // before the transaction exists (for example a null apiDef) makes Rollback throw. That
            // second exception is logged and rethrown instead of -1 being returned.
            SqlTransaction transaction = null;

            // Holds the ID returned by the procedure. The method returns it after Commit, or
            // returns -1 when the save was rolled back.
            int webAPIDefinitionRootID = -1;


            // Entry is logged before the try, so it is written even if apiDef is null.
            _logger.EntryMessage(_className, SPName);

            try
            {
                // Computed before apiDef.Id is overwritten with the saved ID, so it still reflects
                // what the caller sent. For example, isNew=false and Id=12 gives true, while
                // isNew=true or Id=0 gives false. Only a true value can lead to the
                // event-definition update further down.
                bool isUpdatedWebAPIDefinition = (!apiDef.isNew && apiDef.Id > 0) ? true : false;

                // Get the connection
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                // Setup the SQL statement
                cmd = KSSQLHelper.GetSqlCommand("dbo.saveUpdateWebAPI", con);
                // Opening the transaction after the command is created is fine, since the
                // transaction is attached to the command before it executes.
                transaction = con.BeginTransaction("WebAPI Save Transaction");

                //Set up Transaction Start
                cmd.Connection = con;
                // SqlClient refuses to execute a command without this transaction while its
                // connection has a pending local transaction. For that reason every helper below
                // sets cmd.Transaction again on its own new command.
                cmd.Transaction = transaction;


                // Now setup our parameters list and execute the query
                cmd.Parameters.Add(new SqlParameter("@isNew", SqlDbType.Bit)).Value = apiDef.isNew;
                // Both @isNew and @id are sent. In either case the code takes the procedure's
                // scalar result as the definition's ID.
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = apiDef.Id;
                cmd.Parameters.Add(new SqlParameter("@epak_id", SqlDbType.Int)).Value = SetValue(apiDef.EPAK_ID);
                cmd.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar)).Value = apiDef.Description;
                // apiDef.Application must be non-null, since its Id is read directly; a null here
                // throws and the save rolls back.
                cmd.Parameters.Add(new SqlParameter("@application_id", SqlDbType.Int)).Value = apiDef.Application.Id;
                cmd.Parameters.Add(new SqlParameter("@active", SqlDbType.Bit)).Value = apiDef.Active;
                cmd.Parameters.Add(new SqlParameter("@uri", SqlDbType.NVarChar)).Value = apiDef.URI;
                cmd.Parameters.Add(new SqlParameter("@resource", SqlDbType.NVarChar)).Value = SetValue(apiDef.Resource);
                cmd.Parameters.Add(new SqlParameter("@method", SqlDbType.NVarChar)).Value = SetValue(apiDef.Method);
                cmd.Parameters.Add(new SqlParameter("@format", SqlDbType.NVarChar)).Value = SetValue(apiDef.Format);
                cmd.Parameters.Add(new SqlParameter("@notes", SqlDbType.NVarChar)).Value = SetValue(apiDef.Notes);
                cmd.Parameters.Add(new SqlParameter("@combine_json_request_body", SqlDbType.Bit)).Value = SetValue(apiDef.CombineJsonRequestBody);
                cmd.Parameters.Add(new SqlParameter("@ignore_response_code", SqlDbType.Bit)).Value = SetValue(apiDef.IgnoreResponseCode);
                cmd.Parameters.Add(new SqlParameter("@use_json_template", SqlDbType.Bit)).Value = SetValue(apiDef.UseJsonTemplate);
                //Remove transport encryption and apply storage encryption before saving to DB. 
                apiDef.Username = AESCryption.DecryptStringAES(apiDef.Username);
                // The converted value is written back into apiDef.Username, so after the call the
                // caller's object holds the storage-encrypted form, not the transport form it
                // sent.
                apiDef.Username = KSCrypt.EncryptUser(apiDef.Username, false);
                cmd.Parameters.Add(new SqlParameter("@username", SqlDbType.NVarChar)).Value = SetValue(apiDef.Username);
                //Same as above, only when a password is given.
                if (apiDef.Password != null)
                {
                    // Only reached when Password is non-null. With a null Password the command
                    // carries no @password parameter at all, so the procedure's handling of an
                    // absent password applies. As with Username, apiDef.Password is overwritten
                    // with the storage-encrypted value.
                    apiDef.Password = AESCryption.DecryptStringAES(apiDef.Password);
                    apiDef.Password = KSCrypt.EncryptPassword(apiDef.Password, false);
                    cmd.Parameters.Add(new SqlParameter("@password", SqlDbType.NVarChar)).Value = SetValue(apiDef.Password);
                }

                cmd.Parameters.Add(new SqlParameter("@json_body", SqlDbType.NVarChar)).Value = SetValue(apiDef.JsonBody);
                cmd.Parameters.Add(new SqlParameter("@user", SqlDbType.NVarChar)).Value = SetValue(apiDef.ModifiedBy);
                // _ksVersion stamps the row with the running version; the child helpers send the
                // same value so all rows of one save match.
                cmd.Parameters.Add(new SqlParameter("@ksVersion", SqlDbType.NVarChar)).Value = SetValue(_ksVersion);
                cmd.Parameters.Add(new SqlParameter("@authorization_type", SqlDbType.SmallInt)).Value = SetValue(apiDef.AuthorizationType);

                //Execute and get ID
                webAPIDefinitionRootID = Convert.ToInt32(cmd.ExecuteScalar());

                //Update the ID for newly saved object.
                apiDef.Id = webAPIDefinitionRootID;


                /*If there are IDs of parameters marked to be deleted,
                * delete them first using its ID and type. */
                if (apiDef.ParameterIdsToDelete != null)
                {
                    // By now apiDef.Id holds the ID returned by the procedure, and the child
                    // helpers send apiDef.Id as @webapi_id. Convert.ToInt32 turns a null scalar
                    // from a procedure that returns no row into 0. Each deletion runs on the same
                    // transaction, so a failed delete also undoes the definition row already
                    // written.
                    foreach (int paramIdToBeDeleted in apiDef.ParameterIdsToDelete)
                    {
                        DeleteWebApiDetail(1, paramIdToBeDeleted, transaction); // 1 denotes parameter
                    }
                }
                // Save parameters
                if (apiDef.Parameters.Count > 0)
                {
                    // Parameters must not be null, as its Count is read without a check. Each
                    // parameter is written in list order through its own command and procedure
                    // call.
                    foreach (var webAPI in apiDef.Parameters)
                    {
                        SaveUpdateWebAPIParameter(webAPI, apiDef, transaction);
                    }
                }

                // Save authorizations
                if (apiDef.Authorizations.Count > 0)
                {
                    // SingleOrDefault yields null when no entry is named authorization_code, and
                    // List.Remove(null) then removes nothing. Two or more such entries make
                    // SingleOrDefault throw, which rolls back the whole save. The entry is removed
                    // from the caller's own list, not a copy.
                    apiDef.Authorizations.Remove(apiDef.Authorizations.SingleOrDefault(auth => auth.Name == "authorization_code"));
                    foreach (var api in apiDef.Authorizations)
                    {
                        // Only entries named exactly expires_in with a non-empty value are
                        // converted; all others go to the helper untouched.
                        if (api.Name.Equals("expires_in") && !String.IsNullOrEmpty(api.Value))
                        {
                            int expiresInSeconds;
                            // A value that is not a whole Int32 number, such as "1h" or a
                            // previously converted date string, is left exactly as sent.
                            if (Int32.TryParse(api.Value, out expiresInSeconds))
                            {
                                // DateTime.Now is local server time, so the stored moment depends
                                // on the server's time zone.
                                var now = DateTime.Now;
                                now = now.AddSeconds(expiresInSeconds);
                                // The relative seconds become an absolute time. For example,
                                // "3600" turns into the local time one hour from now, written in
                                // the invariant culture's general pattern (month/day/year
                                // hours:minutes:seconds). The result replaces api.Value on the
                                // caller's object.
                                api.Value = now.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                        // The helper may rewrite api.Value again for username and password entries
                        // before writing it.
                        SaveUpdateWebAPIAuthorization(api, apiDef, transaction);
                    }
                }

                /*If there are IDs of responses marked to be deleted,
                 * delete them first using its ID and type. */
                if (apiDef.ResponseIdsToDelete != null)
                {
                    // Response deletions run even when the response saves below are skipped
                    // because isFromUI is false.
                    foreach (int responseIdToBeDeleted in apiDef.ResponseIdsToDelete)
                    {
                        DeleteWebApiDetail(2, responseIdToBeDeleted, transaction); // 2 denotes response
                    }
                }

                /* Save response list, in case button click is from UI and not from editor toolbox.*/
                if (apiDef.ResponseList.Count > 0 & isFromUI) // if not called from editor toolbox
                {
                    // Reached only when isFromUI is true and at least one response item exists. An
                    // editor-toolbox save, or a UI save with an empty list, leaves stored
                    // responses and the event definition as they were, apart from the deletions
                    // above.
                    foreach (var responseItem in apiDef.ResponseList)
                    {
                        SaveUpdateWebAPIResponse(responseItem, apiDef, transaction);
                    }

                    /* If new apiDef is created, then its event must have not been saved yet. */
                    if (isUpdatedWebAPIDefinition)
                    {
                        // These defaults are sent when no response item is marked unique: an empty
                        // name and data type -1.
                        string uniqueColumnNameOfChangedWebAPI = String.Empty;
                        int uniqueColumnDatatypeOfChangedWebAPI = -1;
                        // An item counts as the unique column only when Unique is exactly the
                        // string "true" (case-sensitive). The first match wins, so any later
                        // marked item is ignored.
                        WebAPIResponseItem itemToBeUpdated = apiDef.ResponseList.FirstOrDefault(e => ((e.Unique != null) && e.Unique.Equals("true")));
                        if (itemToBeUpdated != null)
                        {
                            uniqueColumnNameOfChangedWebAPI = itemToBeUpdated.Name;
                            uniqueColumnDatatypeOfChangedWebAPI = itemToBeUpdated.Data_Type;
                        }
                        // The procedure receives the marked item's Name and Data_Type, or the
                        // empty name and -1 when none is marked.
                        UpdateEventdefinitionByWebAPIID(webAPIDefinitionRootID, uniqueColumnNameOfChangedWebAPI, uniqueColumnDatatypeOfChangedWebAPI, transaction);
                    }
                }

                // apiDef.Id was set from webAPIDefinitionRootID right after the definition row was
                // written, and the helpers in between do not assign it. This block therefore runs
                // on every save that gets this far.
                if (webAPIDefinitionRootID.Equals(apiDef.Id))
                {
                    //Update Parameter names and values in Mapping table as based on the variable names.
                    string paramNames = string.Empty;
                    // paramNames and paramValues are built in step, so position n in one string
                    // matches position n in the other.
                    string paramValues = string.Empty;
                    // Iterates the same Parameters list that was saved above, in the same order.
                    foreach (var item in apiDef.Parameters)
                    {
                        if (apiDef.Parameters.Count > 1 && paramNames.Length > 0)
                        {
                            paramNames += "\u0001" + item.Name;
                            paramValues += "\u0001" + item.Value;
                        }
                        else
                        {
                            paramNames = item.Name;
                            paramValues = item.Value;
                        }
                    }

                    // Runs inside the same transaction, after the parameter rows are written, and
                    // passes apiDef so the procedure gets its Id and ModifiedBy.
                    UpdateParametersInLinkTable(paramNames, paramValues, apiDef, transaction);

                }

                // Reached only if no step threw. The parameter, authorization, response, delete
                // and link-table helpers log and rethrow their errors, so a failed child write
                // rolls back the whole save.
                transaction.Commit();
                // The ID is returned only after Commit succeeds; the finally block still closes
                // the connection afterwards.
                return webAPIDefinitionRootID;
            }
            catch (Exception ex)
            {
                // The original exception is logged here and not rethrown; the caller learns of it
                // only through the -1 return.
                _logger.Error(_className, SPName, ex);
                try
                {
                    // Rollback undoes the definition row and every child write made so far. Any
                    // changes made to apiDef in memory, such as the new Id or the re-encrypted
                    // credentials, are not undone.
                    transaction.Rollback();
                    return -1;
                }
                catch (Exception ex2)
                {
                    _logger.Error(_className, SPName, ex2);
                    // Only a failed rollback escapes to the caller, carrying the rollback
                    // exception rather than the original error.
                    throw ex2;
                }
            }
            finally
            {
                // Close and dispose of the connection object
                KSSQLHelper.CloseSQLConnection(con);
                // The finally block closes whatever con holds. That is the save's own connection,
                // because the helpers find con set and do not replace it.
                _logger.ExitMessage(_className, SPName);
            }
        }

        /// <summary>
        /// Saves or Updates WebAPI Detail. Transaction is maintained at the main function of this class.
        /// </summary>
        private void SaveUpdateWebAPIParameter(WebAPIParameter apiParam, WebAPIDefinition apiDefinition, SqlTransaction transaction)
        {
            // Writes one parameter row inside the caller's transaction and rethrows any error so
            // the whole save rolls back.
            string SPName = "SaveUpdateWebAPIParameter";
            _logger.EntryMessage(_className, SPName);

            try
            {
                // In the save path con already holds the connection that started the transaction,
                // so this branch is skipped. A command on a different connection could not use
                // that transaction.
                if (con == null)
                    con = KSSQLHelper.GetSqlConnection(_connectionString);

                // Clear the parameters and then setup the SQL statement
                cmd.Parameters.Clear();

                // Each child write gets a new command object on the shared connection, replacing
                // the field.
                cmd = KSSQLHelper.GetSqlCommand("dbo.saveUpdateWebAPIParameters", con);
                // Now setup our parameters list and execute the query
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = apiParam.Id;
                cmd.Parameters.Add(new SqlParameter("@epak_id", SqlDbType.Int)).Value = apiParam.EPAK_ID;
                cmd.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar)).Value = SetValue(apiParam.Description);
                // @webapi_id comes from the parent definition, not from apiParam.WebAPI_ID, so
                // every parameter in the list is tied to the definition being saved.
                cmd.Parameters.Add(new SqlParameter("@webapi_id", SqlDbType.Int)).Value = apiDefinition.Id;
                cmd.Parameters.Add(new SqlParameter("@parameter_type", SqlDbType.NVarChar)).Value = apiParam.ParameterType;
                cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar)).Value = apiParam.Name;
                cmd.Parameters.Add(new SqlParameter("@value", SqlDbType.NVarChar)).Value = apiParam.Value;
                cmd.Parameters.Add(new SqlParameter("@isRuntimeParam", SqlDbType.Bit)).Value = apiParam.IsRuntimeParam;
                // ModifiedBy and _ksVersion are sent without SetValue here, unlike the definition
                // row.
                cmd.Parameters.Add(new SqlParameter("@user", SqlDbType.NVarChar)).Value = apiDefinition.ModifiedBy;
                cmd.Parameters.Add(new SqlParameter("@ksVersion", SqlDbType.NVarChar)).Value = _ksVersion;

                // Must be set before executing; otherwise SqlClient raises an
                // InvalidOperationException because the connection has a pending transaction.
                cmd.Transaction = transaction;
                // Execute the query
                cmd.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                _logger.Error(_className, SPName, ex);
                // A bare throw keeps the original stack trace and lets SaveUpdateWebAPIDetails
                // roll back.
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, SPName);
            }
        }

        /// <summary>
        /// Writes one authorization entry inside the caller's transaction. Username and password
        /// values are converted from transport encryption to storage encryption on the way.
        /// </summary>
        private void SaveUpdateWebAPIAuthorization(WebAPIAuthorization param, WebAPIDefinition apiDefinition, SqlTransaction transaction)
        {
            string SPName = "SaveUpdateWebAPIAuthorization";
            _logger.EntryMessage(_className, SPName);

            try
            {
                if (con == null)
                    con = KSSQLHelper.GetSqlConnection(_connectionString);

                // Clear the parameters and then setup the SQL statement
                cmd.Parameters.Clear();

                cmd = KSSQLHelper.GetSqlCommand("dbo.saveUpdateWebAPIAuthorization", con);
                // Now setup our parameters list and execute the query
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = param.Id;
                cmd.Parameters.Add(new SqlParameter("@epak_id", SqlDbType.Int)).Value = param.Epak_id;
                cmd.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar)).Value = SetValue(param.Description);
                // As with parameters, @webapi_id comes from the parent definition rather than from
                // the entry itself.
                cmd.Parameters.Add(new SqlParameter("@webapi_id", SqlDbType.Int)).Value = apiDefinition.Id;
                cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar)).Value = param.Name;
                // A username value is converted even when null, while a password value is
                // converted only when non-null. Any other name is stored exactly as received. The
                // converted value is written back into param.Value on the caller's object.
                if (param.Name == "username")
                {
                    param.Value = AESCryption.DecryptStringAES(param.Value);
                    param.Value = KSCrypt.EncryptUser(param.Value, false);
                }
                else if (param.Name == "password" && param.Value != null)
                {
                    param.Value = AESCryption.DecryptStringAES(param.Value); 
                    param.Value = KSCrypt.EncryptPassword(param.Value, false);
                }
                // Sent after the conversion above, so the database receives the storage-encrypted
                // form for username and password.
                cmd.Parameters.Add(new SqlParameter("@value", SqlDbType.NVarChar)).Value = param.Value;
                cmd.Parameters.Add(new SqlParameter("@isRuntimeParam", SqlDbType.Bit)).Value = param.IsRuntimeParam;
                cmd.Parameters.Add(new SqlParameter("@user", SqlDbType.NVarChar)).Value = apiDefinition.ModifiedBy;
                cmd.Parameters.Add(new SqlParameter("@ksVersion", SqlDbType.NVarChar)).Value = _ksVersion;

                // Attached for the same reason as in the parameter helper: the shared connection
                // has a pending transaction.
                cmd.Transaction = transaction;
                // Execute the query
                cmd.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                _logger.Error(_className, SPName, ex);
                // Rethrown so the surrounding save rolls back.
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, SPName);
            }
        }

        public void UpdateParametersInLinkTable(string parameterNames, string parameterValues, WebAPIDefinition api, SqlTransaction transaction)
        {
            string SPName = "UpdateParametersInLinkTable";
            _logger.EntryMessage(_className, SPName);


            try
            {
                if (con == null)
                    con = KSSQLHelper.GetSqlConnection(_connectionString);

                // Unlike the other helpers, parameters are cleared on the new command rather than
                // on the previous one.
                cmd = KSSQLHelper.GetSqlCommand("dbo.updateParametersInLinkTable", con);

                cmd.Parameters.Clear();

                // api.Id must already be the saved ID; in the save path it was assigned from the
                // procedure's scalar result.
                cmd.Parameters.Add(new SqlParameter("@webapi_id", SqlDbType.Int)).Value = api.Id;
                cmd.Parameters.Add(new SqlParameter("@parameter_names", SqlDbType.NVarChar)).Value = parameterNames;
                cmd.Parameters.Add(new SqlParameter("@parameter_values", SqlDbType.NVarChar)).Value = parameterValues;
                cmd.Parameters.Add(new SqlParameter("@user", SqlDbType.NVarChar)).Value = api.ModifiedBy;
                cmd.Parameters.Add(new SqlParameter("@ksVersion", SqlDbType.NVarChar)).Value = _ksVersion;

                // Within the save this is the save transaction, so the link-table update commits
                // or rolls back together with the definition.
                cmd.Transaction = transaction;

                // Execute the query
                cmd.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                _logger.Error(_className, SPName, ex);
                // Rethrown so a failed link-table update fails the surrounding save.
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, SPName);
            }
        }

        /// <summary>
        /// Saves or Updates WebAPI Response. Transaction is maintained at the main function of this class.
        /// </summary>
        private void SaveUpdateWebAPIResponse(WebAPIResponseItem apiRes, WebAPIDefinition apiDefinition, SqlTransaction transaction)
        {
            // Writes one response item inside the caller's transaction.
            string SPName = "SaveUpdateWebAPIResponse";
            _logger.EntryMessage(_className, SPName);

            try
            {
                // Reuses the save's connection, which is already set when called from
                // SaveUpdateWebAPIDetails.
                if (con == null)
                    con = KSSQLHelper.GetSqlConnection(_connectionString);

                // Clear the parameters and then setup the SQL statement
                cmd.Parameters.Clear();

                // Replaces cmd with a command for the response procedure on the same connection.
                cmd = KSSQLHelper.GetSqlCommand("dbo.saveUpdateWebAPIResponse", con);
                // Now setup our parameters list and execute the query
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = apiRes.Id;
                cmd.Parameters.Add(new SqlParameter("@epak_id", SqlDbType.Int)).Value = apiRes.EPAK_ID;
                // As with parameters, @webapi_id is the parent definition's Id, not
                // apiRes.WebAPI_ID.
                cmd.Parameters.Add(new SqlParameter("@webapi_id", SqlDbType.Int)).Value = apiDefinition.Id;
                cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar)).Value = apiRes.Name;
                cmd.Parameters.Add(new SqlParameter("@jpath", SqlDbType.NVarChar)).Value = apiRes.JPath;
                cmd.Parameters.Add(new SqlParameter("@data_type", SqlDbType.Int)).Value = SetValue(apiRes.Data_Type);
                cmd.Parameters.Add(new SqlParameter("@user", SqlDbType.NVarChar)).Value = apiDefinition.ModifiedBy;
                cmd.Parameters.Add(new SqlParameter("@ksVersion", SqlDbType.NVarChar)).Value = _ksVersion;
                // @unique_column comes from the parent's Unique, not from apiRes.Unique, so every
                // response row written in one save receives the same value.
                cmd.Parameters.Add(new SqlParameter("@unique_column", SqlDbType.NVarChar)).Value = SetValue(apiDefinition.Unique);
                cmd.Parameters.Add(new SqlParameter("@tracked", SqlDbType.Bit)).Value = apiRes.Tracked;

                // Attached because the shared connection has a pending transaction.
                cmd.Transaction = transaction;
                // Execute the query
                cmd.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                _logger.Error(_className, SPName, ex);
                // Rethrown so the surrounding save rolls back.
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, SPName);
            }
        }

        /// <summary>
        /// Get a list of all WebAPIs
        /// </summary>
        public List<WebAPIDefinition> GetListOfWebAPI(KS_Application app)
        {
            // Lists every definition of one application, filling the header from the list
            // procedure and the child lists from a detail lookup per row.
            string SPName = "GetListOfWebAPI";
            _logger.EntryMessage(_className, SPName);

            // Returned even when reading fails. Errors are logged and the list holds whatever
            // definitions were built before the failure, possibly none.
            List<WebAPIDefinition> webAPIList = new List<WebAPIDefinition>();
            SqlDataReader apiReader = null;
            try
            {
                // Get the connection
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                //Call the stored procedure to get the Web APIs
                cmd = KSSQLHelper.GetSqlCommand("dbo.getListofWebAPI", con);
                // Now setup our parameters list and execute the query
                cmd.Parameters.Add(new SqlParameter("@applicationID", SqlDbType.Int)).Value = app.Id;

                // The reader stays open on con while the loop below runs a detail query for each
                // row.
                apiReader = cmd.ExecuteReader();

                // Did we get results?
                if (apiReader.HasRows)
                {
                    // The reader is disposed by this using only when it has rows; otherwise the
                    // finally block closes it.
                    using (apiReader)
                    {
                        while (apiReader.Read())
                        {
                            WebAPIDefinition api = new WebAPIDefinition();
                            // Each row is one definition. Unlike GetWebAPIDetails, the username
                            // and password columns are kept exactly as stored, without conversion
                            // to transport encryption, and use_json_template and
                            // authorization_type are not read.
                            api.Id = readInt(apiReader, "id", -1);
                            api.isNew = false;
                            api.EPAK_ID = readInt(apiReader, "epak_id", -1);
                            api.Description = readString(apiReader, "description", "");
                            api.Application.Description = readString(apiReader, "application", "");
                            api.Application.Id = readInt(apiReader, "application_id", -1);
                            api.Active = readBoolean(apiReader, "active", false);
                            api.URI = readString(apiReader, "uri", "");
                            api.Resource = readString(apiReader, "resource", "");
                            api.Method = readString(apiReader, "method", "");
                            api.Format = readString(apiReader, "format", "");
                            api.Notes = readString(apiReader, "notes", "");
                            api.CombineJsonRequestBody = readBoolean(apiReader, "combine_json_request_body", false);
                            api.IgnoreResponseCode = readBoolean(apiReader, "ignore_response_code", false);
                            api.Username= readString(apiReader, "username", "");
                            api.Password = readString(apiReader, "password", "");
                            api.JsonBody = readString(apiReader, "json_body", "");
                            api.ModifiedDate = readDateTime(apiReader, "changed_dt");
                            api.ModifiedBy = readString(apiReader, "changed_user", "");
                            api.CreateDate = readDateTime(apiReader, "created_dt");
                            api.CreatedBy = readString(apiReader, "created_user", "");
                            api.Modified_version = readString(apiReader, "changed_version", "");
                            api.Created_version = readString(apiReader, "created_version", "");
                            // Type is set here because the list procedure's rows carry no entity
                            // type.
                            api.Type = KSEntity.EntityTypes.WebAPI;

                            // GetWebAPIDetails(api) opens its own connection into the con field
                            // and closes it. Saving and restoring con keeps the field pointing at
                            // this method's connection, whose reader is still open, so the finally
                            // block below closes the right one.
                            SqlConnection outerCon = con;
                            // This is one extra database round trip per listed definition. The
                            // detail call logs and swallows its own errors, so a failed lookup
                            // leaves this definition with the child lists of a fresh definition
                            // instead of stopping the listing.
                            WebAPIDefinition apiWithDetails = GetWebAPIDetails(api);
                            con = outerCon;
                            // Only Parameters and Authorizations are copied; the detail call's
                            // ResponseList and its converted credentials are not used.
                            api.Parameters = apiWithDetails.Parameters;
                            api.Authorizations = apiWithDetails.Authorizations;
                            webAPIList.Add(api);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed; the partly filled list is still returned.
                _logger.Error(_className, SPName, ex.ToString());
            }
            finally
            {
                // Close and dispose of the reader object
                if (apiReader != null)
                    apiReader.Close();

                // Close and dispose of the connection object
                KSSQLHelper.CloseSQLConnection(con);
                // Exit is logged after the reader and connection are closed.
                _logger.ExitMessage(_className, SPName);
            }

            return webAPIList;
        }

        /// <summary>
        /// Gets Web API Details when no connection object is in place. Creates a new connection object under the hood and disposes of it.
        /// </summary>
        public WebAPIDefinition GetWebAPIDetails(WebAPIDefinition w)
        {
            // Opens its own connection, reads the joined detail rows for w.Id, and closes that
            // connection before returning.
            string SPName = "GetWebAPIDetails";
            _logger.EntryMessage(_className, SPName);
            // A fresh definition is returned even when no row matches or an error occurs. In that
            // case its Id was never set from a row.
            WebAPIDefinition apiDefinition = new WebAPIDefinition();
            SqlDataReader apiReader = null;

            try
            {
                // Get the connection
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                // Setup the SQL statement
                cmd = KSSQLHelper.GetSqlCommand("dbo.getWebAPIDetails", con);
                //Parameters are always needed
                cmd.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int)).Value = w.Id;

                // The procedure can return several rows for one definition. The definition columns
                // repeat on each row, and a child ID read as -1 means the row carries no child of
                // that kind.
                apiReader = cmd.ExecuteReader();


                if (apiReader.HasRows)
                {
                    using (apiReader)
                    {
                        while (apiReader.Read())
                        {
                            // Header fields are filled only while Id is still 0 or -1, which in
                            // practice means from the first row; later rows skip this block and
                            // add only children.
                            if (apiDefinition.Id == 0 || apiDefinition.Id == -1)
                            {
                                apiDefinition.Id = readInt(apiReader, "id", -1);
                                apiDefinition.isNew = false;
                                apiDefinition.EPAK_ID = readInt(apiReader, "epak_id", -1);
                                apiDefinition.Description = readString(apiReader, "description", "");
                                apiDefinition.Application.Description = readString(apiReader, "application", "");
                                apiDefinition.Application.Id = readInt(apiReader, "application_id", -1);
                                apiDefinition.Active = readBoolean(apiReader, "active", false);
                                apiDefinition.URI = readString(apiReader, "uri", "");
                                apiDefinition.Resource = readString(apiReader, "resource", "");
                                apiDefinition.Method = readString(apiReader, "method", "");
                                apiDefinition.Format = readString(apiReader, "format", "");
                                apiDefinition.Notes = readString(apiReader, "notes", "");
                                apiDefinition.CombineJsonRequestBody = readBoolean(apiReader, "combine_json_request_body", false);
                                apiDefinition.IgnoreResponseCode = readBoolean(apiReader, "ignore_response_code", false);
                                apiDefinition.UseJsonTemplate = readBoolean(apiReader, "use_json_template", false);
                                // Stored credentials are decrypted with KSCrypt and re-encrypted
                                // with AES, the reverse of the save path, so the definition comes
                                // back in the form SaveUpdateWebAPIDetails expects to receive.
                                apiDefinition.Username = KSCrypt.DecryptUser(readString(apiReader, "username", ""), false);
                                apiDefinition.Username = AESCryption.EncryptStringAES(apiDefinition.Username);
                                apiDefinition.Password = KSCrypt.DecryptPassword(readString(apiReader, "password", ""), false);
                                apiDefinition.Password = AESCryption.EncryptStringAES(apiDefinition.Password);
                                apiDefinition.JsonBody = readString(apiReader, "json_body", "");
                                apiDefinition.ModifiedDate = readDateTime(apiReader, "changed_dt");
                                apiDefinition.ModifiedBy = readString(apiReader, "changed_user", "");
                                apiDefinition.CreateDate = readDateTime(apiReader, "created_dt");
                                apiDefinition.CreatedBy = readString(apiReader, "created_user", "");
                                apiDefinition.Modified_version = readString(apiReader, "changed_version", "");
                                apiDefinition.Created_version = readString(apiReader, "created_version", "");
                                // authorization_type is read as a small int, defaulting to 1, and
                                // cast straight to AuthorizationTypeEnum. Any stored number is
                                // accepted, even one that no enum member names.
                                apiDefinition.AuthorizationType = (AuthorizationTypeEnum)readSmallInt(apiReader, "authorization_type", 1);
                                // This is the same column that is read per response item below;
                                // SaveUpdateWebAPIResponse sends the definition's Unique back as
                                // @unique_column.
                                apiDefinition.Unique = readString(apiReader, "response_unique_column", "");

                            }

                            // create parameter object and assign it to mapping web api definition object
                            if (readInt(apiReader, "param_id", -1) != -1)
                            {
                                WebAPIParameter param = new WebAPIParameter();
                                param.Id = readInt(apiReader, "param_id", -1);
                                // Checking by Id drops repeats caused by the joined rows; the
                                // first row that carries a given ID supplies all of that child's
                                // fields.
                                if (!apiDefinition.Parameters.Exists(element => element.Id == param.Id))
                                {
                                    param.ParameterType = readString(apiReader, "param_type", "");
                                    param.Name = readString(apiReader, "param_name", "");
                                    param.Value = readString(apiReader, "param_value", "");
                                    param.IsRuntimeParam = readBoolean(apiReader, "isRunTimeParam", false);
                                    // WebAPI_ID is taken from the definition's own id column on
                                    // the same row.
                                    param.WebAPI_ID = readInt(apiReader, "id", -1);
                                    param.Description = readString(apiReader, "param_desc", "");

                                    apiDefinition.Parameters.Add(param);
                                }
                            }

                            // create authorization object and assign it to webAPIDefinition object
                            if (readInt(apiReader, "auth_id", -1) != -1)
                            {
                                WebAPIAuthorization auth = new WebAPIAuthorization();
                                auth.Id = readInt(apiReader, "auth_id", -1);
                                // Authorizations are de-duplicated by ID in the same way as
                                // parameters.
                                if (!apiDefinition.Authorizations.Exists(element => element.Id == auth.Id))
                                {
                                    auth.Name = readString(apiReader, "auth_name", "");
                                    // Only entries named exactly username or password are
                                    // converted between storage and transport encryption; all
                                    // others keep the stored text.
                                    if (auth.Name == "username")
                                    {
                                        auth.Value = KSCrypt.DecryptUser(readString(apiReader, "auth_value", ""), false);
                                        auth.Value = AESCryption.EncryptStringAES(auth.Value);
                                    }
                                    else if (auth.Name == "password")
                                    {
                                        auth.Value = KSCrypt.DecryptPassword(readString(apiReader, "auth_value", ""), false);
                                        auth.Value = AESCryption.EncryptStringAES(auth.Value);
                                    }
                                    else
                                    {
                                        auth.Value = readString(apiReader, "auth_value", "");
                                    }
                                    auth.WebAPI_ID = readInt(apiReader, "id", -1);
                                    auth.Description = readString(apiReader, "auth_desc", "");

                                    apiDefinition.Authorizations.Add(auth);
                                }
                            }
                            // create response object, assign it to webAPIDefinition object
                            if (readInt(apiReader, "response_id", -1) != -1)
                            {
                                WebAPIResponseItem response = new WebAPIResponseItem();
                                response.Id = readInt(apiReader, "response_id", -1);

                                // Response items are de-duplicated by ID like the other children.
                                if (!apiDefinition.ResponseList.Exists(element => element.Id == response.Id))
                                {
                                    response.Name = readString(apiReader, "response_name", "");
                                    response.WebAPI_ID = readInt(apiReader, "id", -1);
                                    response.JPath = readString(apiReader, "response_jpath", "");
                                    response.Data_Type = readInt(apiReader, "response_dataType", -1);
                                    // A response item read here holds the stored
                                    // response_unique_column text in Unique, not the "true" marker
                                    // that the save path looks for.
                                    response.Unique = readString(apiReader, "response_unique_column", "");
                                    response.Tracked = readBoolean(apiReader, "response_tracked", false);
                                    // Logs one info line per distinct response item, including its
                                    // unique-column value.
                                    _logger.Info(_className, SPName, "WebApi response variables Name: " + response.Name + " - Path: " + response.JPath + " - Unique Name: " + response.Unique);
                                    apiDefinition.ResponseList.Add(response);
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown; the partly filled definition is returned.
                _logger.Error(_className, SPName, ex);
            }
            finally
            {
                if (apiReader != null)
                    apiReader.Close();
                // Close and dispose of the connection object
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, SPName);
            }
            return apiDefinition;
        }

        /// <summary>
        /// Gets Web API Details. Does NOT close the connection object.
        /// </summary>
        public WebAPIDefinition GetWebAPIDetails(WebAPIDefinition w, SqlConnection con)
        {
            // Here con is the parameter, which hides the field, so the con field is left alone
            // while the cmd field is still replaced. Unlike the one-argument overload, this one
            // does not read ignore_response_code, use_json_template or the definition's Unique.
            string SPName = "GetWebAPIDetails";
            _logger.EntryMessage(_className, SPName);
            WebAPIDefinition apiDefinition = new WebAPIDefinition();
            SqlDataReader apiReader = null;

            try
            {
                // Get the connection
                if (con == null)
                    con = KSSQLHelper.GetSqlConnection(_connectionString);
                // Setup the SQL statement
                cmd = KSSQLHelper.GetSqlCommand("dbo.getWebAPIDetails", con);
                //Parameters are always needed
                cmd.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int)).Value = w.Id;

                // The caller's connection must have no other reader open, since SqlClient allows
                // only one active reader per connection unless multiple active result sets are
                // enabled.
                apiReader = cmd.ExecuteReader();


                if (apiReader.HasRows)
                {
                    using (apiReader)
                    {
                        while (apiReader.Read())
                        {
                            // Uses the same first-row rule as the one-argument overload.
                            if (apiDefinition.Id == 0 || apiDefinition.Id == -1)
                            {
                                apiDefinition.Id = readInt(apiReader, "id", -1);
                                apiDefinition.isNew = false;
                                apiDefinition.EPAK_ID = readInt(apiReader, "epak_id", -1);
                                apiDefinition.Description = readString(apiReader, "description", "");
                                apiDefinition.Application.Description = readString(apiReader, "application", "");
                                apiDefinition.Application.Id = readInt(apiReader, "application_id", -1);
                                apiDefinition.Active = readBoolean(apiReader, "active", false);
                                apiDefinition.URI = readString(apiReader, "uri", "");
                                apiDefinition.Resource = readString(apiReader, "resource", "");
                                apiDefinition.Method = readString(apiReader, "method", "");
                                apiDefinition.Format = readString(apiReader, "format", "");
                                apiDefinition.Notes = readString(apiReader, "notes", "");
                                apiDefinition.CombineJsonRequestBody = readBoolean(apiReader, "combine_json_request_body", false);
                                // Credentials get the same storage-to-transport conversion as in
                                // the one-argument overload.
                                apiDefinition.Username = KSCrypt.DecryptUser(readString(apiReader, "username", ""), false);
                                apiDefinition.Username = AESCryption.EncryptStringAES(apiDefinition.Username);
                                apiDefinition.Password = KSCrypt.DecryptPassword(readString(apiReader, "password", ""), false);
                                apiDefinition.Password = AESCryption.EncryptStringAES(apiDefinition.Password);
                                apiDefinition.JsonBody = readString(apiReader, "json_body", "");
                                apiDefinition.ModifiedDate = readDateTime(apiReader, "changed_dt");
                                apiDefinition.ModifiedBy = readString(apiReader, "changed_user", "");
                                apiDefinition.CreateDate = readDateTime(apiReader, "created_dt");
                                apiDefinition.CreatedBy = readString(apiReader, "created_user", "");
                                apiDefinition.Modified_version = readString(apiReader, "changed_version", "");
                                apiDefinition.Created_version = readString(apiReader, "created_version", "");
                                apiDefinition.AuthorizationType = (AuthorizationTypeEnum)readSmallInt(apiReader, "authorization_type", 1);
                            }

                            // create parameter object and assign it to mapping web api definition object
                            if (readInt(apiReader, "param_id", -1) != -1)
                            {
                                WebAPIParameter param = new WebAPIParameter();
                                param.Id = readInt(apiReader, "param_id", -1);
                                // Children are de-duplicated by ID exactly as in the one-argument
                                // overload.
                                if (!apiDefinition.Parameters.Exists(element => element.Id == param.Id))
                                {
                                    param.ParameterType = readString(apiReader, "param_type", "");
                                    param.Name = readString(apiReader, "param_name", "");
                                    param.Value = readString(apiReader, "param_value", "");
                                    param.IsRuntimeParam = readBoolean(apiReader, "isRunTimeParam", false);
                                    param.WebAPI_ID = readInt(apiReader, "id", -1);
                                    param.Description = readString(apiReader, "param_desc", "");

                                    apiDefinition.Parameters.Add(param);
                                }
                            }

                            // create authorization object and assign it to webAPIDefinition object
                            if (readInt(apiReader, "auth_id", -1) != -1)
                            {
                                WebAPIAuthorization auth = new WebAPIAuthorization();
                                auth.Id = readInt(apiReader, "auth_id", -1);
                                if (!apiDefinition.Authorizations.Exists(element => element.Id == auth.Id))
                                {
                                    auth.Name = readString(apiReader, "auth_name", "");
                                    // Only entries named exactly username or password are
                                    // converted.
                                    if (auth.Name == "username")
                                    {
                                        auth.Value = KSCrypt.DecryptUser(readString(apiReader, "auth_value", ""), false);
                                        auth.Value = AESCryption.EncryptStringAES(auth.Value);
                                    }
                                    else if (auth.Name == "password")
                                    {
                                        auth.Value = KSCrypt.DecryptPassword(readString(apiReader, "auth_value", ""), false);
                                        auth.Value = AESCryption.EncryptStringAES(auth.Value);
                                    }
                                    else
                                    {
                                        auth.Value = readString(apiReader, "auth_value", "");
                                    }
                                    auth.WebAPI_ID = readInt(apiReader, "id", -1);
                                    auth.Description = readString(apiReader, "auth_desc", "");

                                    apiDefinition.Authorizations.Add(auth);
                                }
                            }
                            // create response object, assign it to webAPIDefinition object
                            if (readInt(apiReader, "response_id", -1) != -1)
                            {
                                WebAPIResponseItem response = new WebAPIResponseItem();
                                response.Id = readInt(apiReader, "response_id", -1);

                                if (!apiDefinition.ResponseList.Exists(element => element.Id == response.Id))
                                {
                                    response.Name = readString(apiReader, "response_name", "");
                                    response.WebAPI_ID = readInt(apiReader, "id", -1);
                                    response.JPath = readString(apiReader, "response_jpath", "");
                                    response.Data_Type = readInt(apiReader, "response_dataType", -1);
                                    response.Unique = readString(apiReader, "response_unique_column", "");
                                    response.Tracked = readBoolean(apiReader, "response_tracked", false);
                                    _logger.Info(_className, SPName, "WebApi response variables Name: " + response.Name + " - Path: " + response.JPath + " - Unique Name: " + response.Unique);
                                    apiDefinition.ResponseList.Add(response);
                                }
                            }
                        }
                        // Closed inside the using, before the caller gets the connection back for
                        // further commands.
                        apiReader.Close();
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; the partly filled definition is returned.
                _logger.Error(_className, SPName, ex);
            }
            finally
            {
                // The reader is closed again here when it exists; the connection itself is left
                // open for the caller.
                if (apiReader != null)
                    apiReader.Close();
                _logger.ExitMessage(_className, SPName);
            }
            return apiDefinition;
        }

        /// <summary>
        /// Duplicates the web API definition and persists the new web API definition in the database
        /// </summary>
        public int DuplicateWebAPIDefinition(WebAPIDefinition api, int targetApplicationID, KSUser user)
        {
            // The whole copy is done by the stored procedure. This method sends the source Id, the
            // target application, the user's Id and the version, and returns the scalar result as
            // the new definition's ID.
            string SPName = "DuplicateWebAPIDefinition";
            int newWebAPIDefinitionID = -1;
            try
            {

                // Entry is logged inside the try here, unlike DeleteWebApi and the save.
                _logger.EntryMessage(_className, SPName);
                // Get the connection
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                // Setup the SQL statement
                cmd = KSSQLHelper.GetSqlCommand("dbo.duplicateWebApiDefinition", con);
                // Now setup our parameters list and execute the query
                cmd.Parameters.Add("@webapiID", SqlDbType.Int).Value = api.Id;
                cmd.Parameters.Add("@KSVersion", SqlDbType.NVarChar).Value = _ksVersion;
                // The user's numeric Id is sent, whereas the save path sends ModifiedBy text as
                // @user.
                cmd.Parameters.Add("@userID", SqlDbType.Int).Value = user.Id;
                cmd.Parameters.Add("@applicationID", SqlDbType.Int).Value = targetApplicationID;
                //Execute and get ID
                newWebAPIDefinitionID = Convert.ToInt32(cmd.ExecuteScalar());

                // Logged only after the scalar has been converted to an int.
                _logger.Info(_className, SPName, "dbo.duplicateWebApiDefinition call successful. Duplicate Web API Definition created, ID = " + newWebAPIDefinitionID.ToString());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, SPName, ex);
                // Rethrown after logging. Unlike DeleteWebApi and the save, a failure here reaches
                // the caller instead of producing -1.
                throw ex;
            }
            finally
            {
                //Close connections
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, SPName);
            }
            // Reached only on success, so -1 is never returned from this method.
            return newWebAPIDefinitionID;
        }

        #endregion

        #region common data repository

        /// <summary>
        /// Deletes the Web API parameter or response from the database.
        /// </summary>
        private void DeleteWebApiDetail(int type, int id, SqlTransaction transaction)
        {
            // Used only inside the save transaction; the type number passed in tells the procedure
            // which child table the id belongs to.
            string SPName = "DeleteWebApiDetail";
            _logger.EntryMessage(_className, SPName);
            try
            {
                // Reuses the save's connection, so the delete belongs to the save transaction.
                if (con == null)
                    con = KSSQLHelper.GetSqlConnection(_connectionString);
                // Clear the parameters and then setup the SQL statement
                cmd.Parameters.Clear();

                // The delete gets its own command on the shared connection, replacing the field.
                cmd = KSSQLHelper.GetSqlCommand("dbo.deleteWebAPIDetail", con);

                // Now setup our parameters list and execute the query
                cmd.Parameters.Add(new SqlParameter("@type", SqlDbType.Int)).Value = type;
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = id;

                // Attached because the connection has a pending transaction.
                cmd.Transaction = transaction;
                // Execute the query
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, SPName, ex);
                // Rethrown so a failed delete rolls back the whole save.
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, SPName);
            }
        }

        /// <summary>
        /// Updates the event unique Id.
        /// </summary>
        private void UpdateEventdefinitionByWebAPIID(int webAPIDefinitionID, string uniqueColumnValue, int uniqueTypeValue, SqlTransaction transaction)
        {
            // Updates the event definition tied to a web API with the unique column's name and
            // data type, inside the save transaction.
            string SPName = "UpdateEventdefinitionByWebAPIID";
            try
            {
                // Entry is logged inside the try, after SPName is set.
                _logger.EntryMessage(_className, SPName);

                if (con == null)
                    con = KSSQLHelper.GetSqlConnection(_connectionString);

                // Clear the parameters and then setup the SQL statement
                cmd.Parameters.Clear();

                // Runs on the save's connection, which is already set when called from
                // SaveUpdateWebAPIDetails.
                cmd = KSSQLHelper.GetSqlCommand("dbo.updateEventUniqueIDByWebAPIID", con);

                cmd.Parameters.Add("@webAPIDefinitionID", SqlDbType.Int).Value = webAPIDefinitionID;
                cmd.Parameters.Add("@uniqueColumnValue", SqlDbType.NVarChar).Value = uniqueColumnValue;
                // The data type number is sent in an NVarChar parameter, so it reaches the
                // procedure as text; for example 3 is sent as "3", and the no-unique default -1 as
                // "-1".
                cmd.Parameters.Add("@uniqueTypeValue", SqlDbType.NVarChar).Value = uniqueTypeValue;

                // The scalar result is converted and discarded, so the procedure can signal
                // failure only by raising an error.
                cmd.Transaction = transaction;
                //Execute
                Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, SPName, ex.ToString());
                // Rethrown so the surrounding save rolls back.
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, SPName);
            }
        }          

        /// <summary>
        /// Compares the old and new response list, and gets the list of events by born kpi to show to user a warning 
        /// that the events that have been born from this changed webAPI will need tracking fix. 
        /// </summary>
        /// <param name="newWebAPIDefinition"></param>
        public List<EventDefinition> ValidationPreviousSaveWebAPI(WebAPIDefinition newWebAPIDefinition)
        {
            // Detects whether saving newWebAPIDefinition would change its unique response column.
            // It loads the stored version by Id, finds the stored and incoming unique column name
            // and data type, and returns the events tied to this web API if either differs,
            // otherwise an empty list.
            string SPName = "ValidationPreviousSaveWebAPI";
            _logger.EntryMessage(_className, SPName);

            // An empty name and -1 stand for no unique column, so two definitions without one
            // compare as equal.
            string uniqueColumnNameOfLastSavedWebAPI = String.Empty;
            int uniqueColumnDatatypeOfLastSavedWebAPI = -1;
            string uniqueColumnNameOfNewWebAPI = String.Empty;
            int uniqueColumnDatatypeOfNewWebAPI = -1;

            // Uses the one-argument GetWebAPIDetails, which manages its own connection. For a
            // definition with no stored row, the stored side stays at the defaults.
            WebAPIDefinition lastSavedWebAPIDefinition = GetWebAPIDetails(newWebAPIDefinition);

            if (lastSavedWebAPIDefinition.ResponseList.Count > 0)
            {
                // The first stored item's Unique is treated as a column name and matched against
                // the items' Names. By contrast, an incoming item marks itself with the string
                // "true".
                string uniqueName = lastSavedWebAPIDefinition.ResponseList[0].Unique;
                WebAPIResponseItem itemToBeUpdated = lastSavedWebAPIDefinition.ResponseList.FirstOrDefault(e => e.Name.Equals(uniqueName));
                if (itemToBeUpdated != null)
                {
                    uniqueColumnNameOfLastSavedWebAPI = itemToBeUpdated.Name;
                    uniqueColumnDatatypeOfLastSavedWebAPI = itemToBeUpdated.Data_Type;
                }

            }

            if (newWebAPIDefinition.ResponseList.Count > 0)
            {
                // Same rule as in the save: the first incoming item whose Unique is exactly
                // "true".
                WebAPIResponseItem itemToBeUpdated = newWebAPIDefinition.ResponseList.FirstOrDefault(e => ((e.Unique != null) && e.Unique.Equals("true")));
                if (itemToBeUpdated != null)
                {
                    uniqueColumnNameOfNewWebAPI = itemToBeUpdated.Name;
                    uniqueColumnDatatypeOfNewWebAPI = itemToBeUpdated.Data_Type;
                }
            }

            // Example: stored ("orderId", 2) against incoming ("orderId", 2) gives the empty list,
            // while incoming ("code", 2) or ("orderId", 5) returns the events. A stored unique
            // column against an incoming definition with none marked also differs, since "" and -1
            // are compared.
            if (!(uniqueColumnNameOfLastSavedWebAPI.Equals(uniqueColumnNameOfNewWebAPI)) || uniqueColumnDatatypeOfLastSavedWebAPI != uniqueColumnDatatypeOfNewWebAPI)
            {
                // GetEventDefinitionByWebAPIID opens its own connection and rethrows its errors,
                // so a database failure there reaches this method's caller.
                return GetEventDefinitionByWebAPIID(newWebAPIDefinition.Id);
            }

            _logger.ExitMessage(_className, SPName);
            return new List<EventDefinition>();
        }

        /// <summary>
        /// Gets the event definition by web API identifier.
        /// </summary>
        /// <param name="webAPIID">The web API identifier.</param>
        public List<EventDefinition> GetEventDefinitionByWebAPIID(int webAPIID)
        {
            // Lists the event definitions linked to one web API for display, through a separate
            // connection it opens and closes itself.
            string SPName = "GetEventDefinitionByWebAPIID";
            SqlDataReader eventDataReader = null;
            var eventDefinitionList = new List<EventDefinition>();
            try
            {
                _logger.EntryMessage(_className, SPName);

                // Get the connection
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                // Setup the SQL statement
                cmd = KSSQLHelper.GetSqlCommand("dbo.getEventDefinitionByWebAPIID", con);
                // Now setup our parameters list and execute the query
                cmd.Parameters.Add("@webAPIID", SqlDbType.Int).Value = webAPIID;
                // The reader is opened on the connection just created, so no other reader can be
                // active on it.
                eventDataReader = cmd.ExecuteReader();


                // Did we get results?
                if (eventDataReader.HasRows)
                {
                    using (eventDataReader)
                    {
                        while (eventDataReader.Read())
                        {
                            // Only descriptive and audit fields are filled; no event Id is read
                            // from the row.
                            var ed = new EventDefinition();
                            ed.Text = readString(eventDataReader, "description", "");
                            ed.Active = readBoolean(eventDataReader, "active", false);
                            ed.Notes = readString(eventDataReader, "notes", "");
                            ed.CreateDate = readDateTime(eventDataReader, "created_dt");
                            ed.CreatedBy = readString(eventDataReader, "created_user", "");
                            ed.ModifiedDate = readDateTime(eventDataReader, "changed_dt");
                            ed.ModifiedBy = readString(eventDataReader, "changed_user", "");
                            ed.Created_version = readString(eventDataReader, "created_version", "");
                            ed.Modified_version = readString(eventDataReader, "changed_version", "");

                            // Application must be non-null on a new EventDefinition, as its Text
                            // is set directly.
                            ed.Application.Text = readString(eventDataReader, "application", "");
                            eventDefinitionList.Add(ed);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, SPName, ex.ToString());
                // Rethrown after logging, so callers such as ValidationPreviousSaveWebAPI see the
                // failure.
                throw ex;
            }
            finally
            {
                // IsClosed is checked because the using block has already closed the reader
                // whenever it had rows.
                if (eventDataReader != null && !eventDataReader.IsClosed)
                    eventDataReader.Close();
                // Close and dispose of the connection object
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, SPName);
            }
            // Returned after the connection is closed; it is empty when the procedure returns no
            // rows.
            return eventDefinitionList;
        }

        #endregion

    }
}
