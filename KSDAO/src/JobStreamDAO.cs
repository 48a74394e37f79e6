/*
 * Reads, saves and deletes job stream records through three stored procedures. Each call opens its
 * own connection from the inherited connection string via KSSQLHelper and closes it in a finally
 * block. The list method maps each result row onto a JobStream and derives CanBeEdited from a
 * per-row count. Save and list log failures and rethrow them, while delete logs them and returns
 * -1. Each method writes entry and exit messages through the shared logger, keyed by the
 * _className set in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using KSContracts;
using MitaVel;

namespace KSDAO
{
    /// <summary>
    /// Data access for JobStream rows; it relies on the base class for _logger, _connectionString
    /// and the readInt, readString, readBoolean and readDateTime helpers.
    /// </summary>
    public class JobStreamDAO : KSDAOBase
    {
        /// <summary>
        /// Sets _className so that every log message from these methods names this class.
        /// </summary>
        public JobStreamDAO(IKSLogger logger)
            : base(logger)
        {
            _className = "JobStreamDAO";
        }

        /// <summary>
        /// Returns the job streams from dbo.getListOfJobStreams for the given session user, or an
        /// empty list when the procedure returns no rows.
        /// </summary>
        public List<JobStream> GetListOfJobStreams(int userInSessionID)
        {
            const string methodName = "GetListOfJobStreams";
            _logger.EntryMessage(_className, methodName);
            List<JobStream> listOfJobStreams = new List<JobStream>();
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getListOfJobStreams", sqlConnection);
                // The session user is the procedure's only input, so any filtering by user happens
                // on the server.
                sqlCommand.Parameters.Add("@userInSessionID", System.Data.SqlDbType.Int).Value = userInSessionID;

                reader = sqlCommand.ExecuteReader();
                // With no rows the list stays empty and the reader is closed only by the finally
                // block.
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            JobStream jobStream = new JobStream();
                            jobStream.ID = readInt(reader, "id", -1);
                            jobStream.Description = readString(reader, "description", "");
                            jobStream.Active = readBoolean(reader, "active", false);
                            jobStream.SQLObject_Id = readInt(reader, "sqlobject_id", -1);
                            jobStream.Mapping = readString(reader, "mapping", "");
                            jobStream.Notes = readString(reader, "notes", "");
                            jobStream.Created_User = readString(reader, "created_user", "");
                            jobStream.Changed_User = readString(reader, "changed_user", "");
                            jobStream.Created_DT = readDateTime(reader, "created_dt");
                            jobStream.Changed_DT = readDateTime(reader, "changed_dt");
                            jobStream.Created_Version = readString(reader, "created_version", "");
                            jobStream.Changed_Version = readString(reader, "changed_version", "");
                            jobStream.MappingType = readString(reader, "mapping_type", "");
                            int appsWithNoEditPermission = readInt(reader, "appsWithNoEditPermission", -1);
                            // A row is editable only when the count is zero or negative. For
                            // example, a count of 2 gives false, while 0 or -1 gives true.
                            jobStream.CanBeEdited = appsWithNoEditPermission <= 0;
                            listOfJobStreams.Add(jobStream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                // The exception is logged here and passed on, so callers still see the failure
                // after the finally block has closed the reader and connection.
                throw ex;
            }
            finally
            {
                // The reader stays null if opening the connection or building the command threw,
                // so this check keeps the finally block from failing.
                if (reader != null)
                {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }
            return listOfJobStreams;
        }

        /// <summary>
        /// Sends every JobStream field to dbo.saveSubscriberMapping and returns the first column of
        /// the first row as an int. Convert.ToInt32 turns a null scalar into 0.
        /// </summary>
        public int SaveJobStreamInSubmapping(JobStream sm)
        {
            const string methodName = "SaveSubmapping";
            int subscriberMappingId = -1;
            int retVal = -1;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.saveSubscriberMapping", sqlConnection);
                // IsNew goes in as an Int parameter, so the procedure, not this code, decides
                // between insert and update.
                sqlCommand.Parameters.Add("@isNew", System.Data.SqlDbType.Int).Value = sm.IsNew;
                sqlCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = sm.ID;
                sqlCommand.Parameters.Add("@description", System.Data.SqlDbType.NVarChar).Value = sm.Description;
                sqlCommand.Parameters.Add("@active", System.Data.SqlDbType.Bit).Value = sm.Active;
                sqlCommand.Parameters.Add("@sqlobject_id", System.Data.SqlDbType.Int).Value = sm.SQLObject_Id;
                sqlCommand.Parameters.Add("@mapping", System.Data.SqlDbType.NVarChar).Value = sm.Mapping;
                sqlCommand.Parameters.Add("@notes", System.Data.SqlDbType.NVarChar).Value = sm.Notes;
                // Only the Changed_ version and user are sent, and the Created_ fields are not
                // passed.
                sqlCommand.Parameters.Add("@ksVersion", System.Data.SqlDbType.NVarChar).Value = sm.Changed_Version;
                sqlCommand.Parameters.Add("@user", System.Data.SqlDbType.NVarChar).Value = sm.Changed_User;
                sqlCommand.Parameters.Add("@mapping_type", System.Data.SqlDbType.NVarChar).Value = sm.MappingType;
                sqlCommand.Parameters.Add("@subscriberUserGroupId", System.Data.SqlDbType.Int).Value = subscriberMappingId;

                retVal = Convert.ToInt32(sqlCommand.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }
            return retVal;
        }
        /// <summary>
        /// Runs dbo.deleteJobStream for one id and returns what ExecuteNonQuery reports.
        /// </summary>
        public int DeleteJobStreamData(int jobStreamId)
        {
            const string methodName = "DeleteJobStreamData";
            _logger.EntryMessage(_className, methodName);
            int retVal = -1;
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.deleteJobStream", sqlConnection);
                sqlCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = jobStreamId;
                // ExecuteNonQuery gives the affected row count, and SQL Server reports -1 when the
                // procedure sets NOCOUNT ON, so -1 here does not by itself mean failure.
                retVal = sqlCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Unlike the other two methods, the error is only logged and not rethrown, so
                // callers receive the initial -1.
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }
            return retVal;
        }
    }
}
