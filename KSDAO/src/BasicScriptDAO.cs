/*
 * Lists, saves, deletes and duplicates run basic script records through stored procedures, using
 * the connection string, version text and logger inherited from the base class. Each method opens
 * its own connection, fills the parameters of one command, runs it and closes the connection in a
 * finally block, logging entry and exit around the work. Listing maps each returned row into a
 * RunBasicScript tagged as a run basic script entity. Saving and duplicating return the number
 * produced by their procedure. Errors are logged and rethrown, except in duplication, which logs
 * them and returns -1.
 */
#region Using Clauses

using System;
using System.Collections.Generic;
using KSContracts;
using MitaVel;
using System.Data.SqlClient;
using System.Data;

#endregion

namespace KSDAO
{
    public class BasicScriptDAO : KSDAOBase
    {
        public BasicScriptDAO(IKSLogger logger)
            : base(logger)
        {
            // Every entry, exit, info and error log call in this class passes this name, so log
            // lines can be traced to this data access class.
            _className = "BasicScriptDAO";
        }

        /// <summary>
        /// Retrieves a List of all basic scripts for the application provided.
        /// </summary>
        /// <param name="app"></param>
        /// <returns></returns>
        public List<RunBasicScript> GetListOfAllBasicScripts(KS_Application app)
        {
            string methodName = "GetListOfAllBasicScripts";
            // The list is created before the try, so a query with no rows yields an empty list
            // rather than null.
            List<RunBasicScript> basicScripts = new List<RunBasicScript>();
            SqlConnection conn = null;
            SqlDataReader sqlReader = null;

            try
            {
                _logger.EntryMessage(_className, methodName);

                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getBasicScriptsOfApp", conn);
                // The application's Id is read here without a null check; a null app fails at this
                // point, and the exception is logged and rethrown like any other error.
                cmd.Parameters.Add("@app_id", SqlDbType.Int).Value = app.Id;


                sqlReader = cmd.ExecuteReader();

                // When there are no rows, the using block is skipped; the reader is still closed
                // in the finally block.
                if (sqlReader.HasRows)
                {
                    // The using block disposes the reader after the loop. The Close in the finally
                    // block also covers the no-rows path and exceptions thrown before or during
                    // reading.
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            RunBasicScript bs = new RunBasicScript();

                            bs.Id = readInt(sqlReader, "id", -1);

                            // The application Id is copied from the argument rather than read from
                            // the row, so every script in the list carries the requested
                            // application's Id; only the application text comes from the result
                            // set.
                            bs.App.Id = app.Id;
                            bs.App.Text = readString(sqlReader, "application", "");
                            bs.Connection.Id = readInt(sqlReader, "connection_id", -1);
                            bs.Name = readString(sqlReader, "name", "");
                            bs.Description = readString(sqlReader, "description", "");
                            bs.FileSpec = readString(sqlReader, "filespec", "");

                            // / --- Get history columns
                            bs.CreateDate = readDateTime(sqlReader, "created_dt");
                            bs.CreatedBy = readString(sqlReader, "created_user", "");
                            bs.ModifiedBy = readString(sqlReader, "changed_user", "");
                            bs.ModifiedDate = readDateTime(sqlReader, "changed_dt");
                            // A row whose changed date reads as DateTime.MinValue, such as a
                            // script never edited, reports its creation date as its modification
                            // date. Callers therefore always see a real date here whenever
                            // created_dt holds one.
                            bs.ModifiedDate = bs.ModifiedDate.Equals(DateTime.MinValue) ? bs.CreateDate : bs.ModifiedDate; // if app modified date is empty, default it to the app create date
                            // \ ---
                            bs.Type = KSEntity.EntityTypes.RUN_BASIC_SCRIPT;

                            basicScripts.Add(bs);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw;
            }
            finally
            {
                if (sqlReader != null)
                {
                    sqlReader.Close();
                }
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }

            return basicScripts;
        }

        /// <summary>
        /// Saves run basic script to the database. If bs is a new object, it will be inserted in the database. If the
        /// script already exists in the DB, it will be updated. Returns an entity holding the id of the saved script.
        /// </summary>
        /// <param name="bs"></param>
        /// <returns></returns>
        public KSEntity SaveBasicScript(RunBasicScript bs)
        {
            string methodName = "SaveBasicScript";
            SqlConnection conn = null;
            // Only Id is set on this entity, from the procedure's scalar result converted with
            // Convert.ToInt32. The other fields keep their defaults.
            KSEntity result = new KSEntity();

            try
            {
                _logger.EntryMessage(_className, methodName);

                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.saveBasicScript", conn);

                cmd.Parameters.Add("@id", SqlDbType.Int).Value = bs.Id;
                // The procedure receives both the flag and the current Id. It decides whether to
                // insert or update, and the Id it returns is the one callers should keep for new
                // scripts.
                cmd.Parameters.Add("@isNew", SqlDbType.Bit).Value = bs.IsNew;
                cmd.Parameters.Add("@ukey", SqlDbType.NVarChar).Value = System.DBNull.Value; // Needed for EPAK, but not here.
                cmd.Parameters.Add("@epak_id", SqlDbType.Int).Value = System.DBNull.Value; // Needed for EPAK, but not here.
                cmd.Parameters.Add("@type", SqlDbType.Int).Value = System.DBNull.Value; // Needed for EPAK, but not here.
                cmd.Parameters.Add("@name", SqlDbType.NVarChar).Value = bs.Name;
                cmd.Parameters.Add("@appId", SqlDbType.Int).Value = bs.App.Id;
                cmd.Parameters.Add("@appName", SqlDbType.NVarChar).Value = bs.App.Text;
                cmd.Parameters.Add("@description", SqlDbType.NVarChar).Value = bs.Description;
                cmd.Parameters.Add("@filespec", SqlDbType.NVarChar).Value = bs.FileSpec;
                cmd.Parameters.Add("@connection_id", SqlDbType.Int).Value = bs.Connection.Id;
                cmd.Parameters.Add("@unique_column", SqlDbType.NVarChar).Value = System.DBNull.Value; // Needed for EPAK, but not here.
                cmd.Parameters.Add("@unique_type", SqlDbType.Int).Value = System.DBNull.Value; // Needed for Limbo, but not here.
                cmd.Parameters.Add("@columns_text", SqlDbType.NVarChar).Value = bs.ColumnsTextDB;
                cmd.Parameters.Add("@columns_type", SqlDbType.NVarChar).Value = System.DBNull.Value; // Needed for EPAK, but not here.
                cmd.Parameters.Add("@notes", SqlDbType.NVarChar).Value = System.DBNull.Value; // Needed for EPAK, but not here.
                // --- Add history columns
                cmd.Parameters.Add("@user", SqlDbType.NVarChar).Value = bs.IsNew ? bs.CreatedBy : bs.ModifiedBy;
                cmd.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = _ksVersion;
                // \ ---

                result.Id = Convert.ToInt32(cmd.ExecuteScalar());

            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }

            return result;
        }

        /// <summary>
        /// DeleteRunBasicScript
        /// </summary>
        /// <param name="bs"></param>
        /// <returns></returns>
        public int DeleteBasicScript(RunBasicScript bs)
        {
            string methodName = "DeleteBasicScript";
            // A failure rethrows, so the -1 start value never reaches the caller. The returned
            // count is whatever ExecuteNonQuery reports for the delete procedure.
            int count = -1;
            SqlConnection conn = null;

            try
            {
                _logger.EntryMessage(_className, methodName);

                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.deleteBasicScript", conn);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = bs.Id;
                count = cmd.ExecuteNonQuery();

            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return count;
        }

        /// <summary>
        /// @scriptID int,
        /// @KSVersion varchar(25),
        /// @userID int,
        /// @applicationID int
        /// Duplicates a basic script into the target application provided.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="targetApplicationID"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public int DuplicateBasicScript(RunBasicScript script, int targetApplicationID, KSUser user)
        {
            string methodName = "DuplicateBasicScript";
            // Despite its name, count receives the id of the new copy from the procedure. It stays
            // -1 when any step fails.
            int count = -1;
            SqlConnection conn = null;

            try
            {
                _logger.EntryMessage(_className, methodName);

                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.duplicateScript", conn);
                cmd.Parameters.Add("@scriptID", SqlDbType.Int).Value = script.Id;
                cmd.Parameters.Add("@KSVersion", SqlDbType.NVarChar).Value = _ksVersion;
                cmd.Parameters.Add("@userID", SqlDbType.Int).Value = user.Id;
                // The copy is attributed to the given user's Id and stamped with this build's
                // version text. The source script's own application is not sent; only the target
                // application is.
                cmd.Parameters.Add("@applicationID", SqlDbType.Int).Value = targetApplicationID;

                // Convert.ToInt32 is used on the scalar so that any numeric type the procedure
                // returns becomes an int.
                count = Convert.ToInt32(cmd.ExecuteScalar());
                _logger.Info(_className, methodName, "dbo.duplicateScript call successful. Duplicate Script created, ID = " + count);

            }
            catch (Exception e)
            {
                // This handler does not rethrow, unlike the other methods here. Callers can detect
                // a failed duplication only by the -1 return value.
                _logger.Error(_className, methodName, e);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }

            // This line is reached on success and on failure alike, because the exception is not
            // rethrown.
            return count;
        }
    }
}
