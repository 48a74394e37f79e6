/*
 * Wraps stored-procedure calls for the event-processing tables. Each query method opens its own
 * connection from the inherited connection string, binds typed parameters, runs one procedure and
 * maps the result into contract objects, counts or booleans. The methods share no state beyond the
 * inherited logger, class name, connection string and version value, so they can be called in any
 * order. Every query method logs its exit in a finally block, and some also log entry. Error
 * handling differs per method: some log and return a default, some log and rethrow, and some let
 * the exception pass without logging.
 */
using KSContracts;
using MitaVel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using GarbeTec;

namespace KSDAO
{
    /// <summary>
    /// Data-access class over SQL Server stored procedures; the logger, connection string, class
    /// name and version fields it uses come from KSDAOBase.
    /// </summary>
    public class KSDBDAO : KSDAOBase
    {
        public KSDBDAO(IKSLogger logger)
            : base(logger)
        {
            // _className is the first argument of every log call in this class, so it tags each
            // log entry with this DAO's name.
            _className = "KSDBDAO";
        }

        /// <summary>
        /// Runs dbo.getListOfPendingEvents with the attempt limit and maps each returned row into
        /// an Event. Failures are logged and not rethrown, so the caller gets the rows read before
        /// the error, or an empty list; an empty list therefore does not prove there are no pending
        /// events.
        /// </summary>
        public List<Event> GetListOfPendingEvents(int maxAttempts)
        {
            List<Event> events = new List<Event>();

            string METHODNAME = "GetListOfPendingEvents";
            _logger.EntryMessage(_className, METHODNAME);

            SqlConnection sqlConnection = null;
            // Declared outside the try so the finally block can close the reader even when reading
            // fails partway.
            SqlDataReader sqlDataReader = null;

            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getListOfPendingEvents", sqlConnection);

                // maxAttempts is passed straight to the procedure; any filtering by attempt count
                // happens there.
                sqlCommand.Parameters.Add(new SqlParameter("@maxAttempts", SqlDbType.Int)).Value = maxAttempts;
                
                sqlDataReader = sqlCommand.ExecuteReader();

                // When the procedure returns no rows the loop is skipped, and the empty list
                // created above is returned.
                if (sqlDataReader.HasRows)
                {
                    using (SqlDataReader reader = sqlDataReader)
                    {
                        while (sqlDataReader.Read())
                        {

                            Event entity = new Event();
                            entity.IsNew = false;
                            // Numeric columns are read through readInt with -1 passed as the
                            // fallback argument, strings with an empty string and flags with
                            // false.
                            entity.ID = readInt(sqlDataReader, "id", -1);
                            entity.Priority = readInt(sqlDataReader, "priority", -1);
                            entity.Status = readInt(sqlDataReader, "status", -1);
                            entity.Complete = readBoolean(sqlDataReader, "complete", false);
                            entity.SendAttempts = readInt(sqlDataReader, "attempts", -1);
                            entity.Description = readString(sqlDataReader, "description", "");
                            entity.Runtime = readInt(sqlDataReader, "runtime", -1);
                            entity.ScheduledType = readInt(sqlDataReader, "schedule_type", -1);
                            entity.Triggered = readInt(sqlDataReader, "triggered", -1);
                            entity.Section = readInt(sqlDataReader, "section", -1);
                            entity.SectionID = readInt(sqlDataReader, "section_id", -1);
                            entity.Connection_Id = readInt(sqlDataReader, "connection_id", -1);
                            entity.Changed_User = readString(sqlDataReader, "changed_user", "");
                            DateTime dateValue;
                            // The date is rendered as text and parsed back with DateTime.TryParse,
                            // both using the current culture. A database NULL arrives as DBNull,
                            // whose string form is empty, so the parse fails and Changed_DT is set
                            // to null instead of throwing.
                            if (DateTime.TryParse(sqlDataReader["changed_dt"].ToString(), out dateValue))
                            {
                                entity.Changed_DT = dateValue;

                            }
                            else
                            {
                                entity.Changed_DT = null;
                            }

                            entity.Created_User = readString(sqlDataReader, "created_user", "");
                            // dateValue is reused here; TryParse always overwrites it, so the
                            // changed date cannot leak into Created_DT.
                            if (DateTime.TryParse(sqlDataReader["created_dt"].ToString(), out dateValue))
                            {
                                entity.Created_DT = dateValue;
                            }
                            else
                            {
                                entity.Created_DT = null;
                            }
                            entity.Changed_Version = readString(sqlDataReader, "changed_version", "");
                            entity.Created_Version = readString(sqlDataReader, "created_version", "");
                            entity.IsComplete = readBoolean(sqlDataReader, "IsComplete", false);
                            entity.IsReuse = readBoolean(sqlDataReader, "IsReuse", false);
                            events.Add(entity);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is not rethrown, so a connection or mapping error ends the loop
                // early without signalling the caller.
                _logger.Error(_className, METHODNAME, e);
            }
            finally
            {
                // Closes the reader before its connection. When rows were read, the using block
                // has already disposed the reader, and closing it again has no effect.
                if (sqlDataReader != null)
                {
                    sqlDataReader.Close();
                }

                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, METHODNAME);
            }
            // Reached both on success and after a logged failure.
            return events;
            
        }

        /// <summary>
        /// Returns the number of pending events reported by dbo.countPendingEvents for the given
        /// attempt limit. Unlike GetListOfPendingEvents, this method logs errors and then rethrows
        /// them.
        /// </summary>
        public int CountPendingEvents(int maxAttempts)
        {
            string METHODNAME = "CountPendingEvents";
            int eventCount = -1;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, METHODNAME);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.countPendingEvents", sqlConnection);

                sqlCommand.Parameters.Add(new SqlParameter("@maxAttempts", SqlDbType.Int)).Value = maxAttempts;

                // ExecuteScalar reads the first column of the first row. If no row comes back it
                // returns null, which Convert.ToInt32 turns into 0.
                eventCount = Convert.ToInt32(sqlCommand.ExecuteScalar());
            }
            catch (Exception e)
            {
                _logger.Error(_className, METHODNAME, e);
                // The bare throw keeps the original stack trace, and the finally block still
                // closes the connection and logs exit.
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, METHODNAME);
            }

            return eventCount;
        }

        /// <summary>
        /// Sends the section, event ID and checked date to dbo.upsertLastCheckedDate; the procedure
        /// decides whether to insert or update. Errors are logged and swallowed, so the caller
        /// cannot tell whether the write happened.
        /// </summary>
        public void UpsertLastCheckedDate(KSLastChecked lastChecked)
        {
            string METHODNAME = "UpsertLastCheckedDate";
            try
            {
                using (SqlConnection sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString))
                {
                    using (SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.upsertLastCheckedDate", sqlConnection))
                    {
                        sqlCommand.Parameters.Add("@section", SqlDbType.NVarChar).Value = lastChecked.Section;
                        sqlCommand.Parameters.Add("@eventID", SqlDbType.Int).Value = lastChecked.EventID;
                        // The checked date is bound as NVarChar rather than a date type, so the
                        // procedure receives it as text.
                        sqlCommand.Parameters.Add("@lastCheckedDate", SqlDbType.NVarChar).Value = lastChecked.CheckedDate;
                        sqlCommand.ExecuteNonQuery();
                    }
                    KSSQLHelper.CloseSQLConnection(sqlConnection);
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, METHODNAME, e);
            }
            finally
            {
                _logger.ExitMessage(_className, METHODNAME);
            }
        }

        public bool AnyIncompleteDeliverable(int sectionID)
        {
            string METHODNAME = "AnyIncompleteDeliverable";
            int count = 0;
            SqlConnection sqlConnection = null;
            try 
            {
                using (sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString))
                {
                    using (SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getIncompleteDeliverablesCount", sqlConnection)) 
                    {
			                SqlParameter outParameter = new SqlParameter("@count", SqlDbType.Int);
                        outParameter.Direction = ParameterDirection.Output;
                        sqlCommand.Parameters.Add(outParameter);
                        sqlCommand.Parameters.Add("@sectionID", SqlDbType.Int).Value = sectionID;
                        sqlCommand.ExecuteNonQuery();
                        // The output parameter is read only after ExecuteNonQuery completes. A
                        // NULL output makes this cast throw, and the catch logs and rethrows it.
                        count = (int)outParameter.Value;
                    }
                }
            }
            catch (Exception e) 
            {
                _logger.Error(_className, METHODNAME, e);
                throw;
            }
            finally 
            {
                // sqlConnection is kept in an outer variable so that the finally block also covers
                // a failure before the using block takes ownership. After a normal exit the using
                // has already disposed the connection.
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, METHODNAME);
            }

            // Any nonzero count is true. Errors are logged and rethrown, so a failed query
            // reaches the caller.
            return (count != 0);
        }

        public bool AnyPendigDeliverable(int sectionID, int maxEvent, int maxEmail, int maxReport, int maxWeb, int maxAction, int maxSMS)
        {
            string METHODNAME = "AnyPendigDeliverable";
            int count = 0;
            SqlConnection sqlConnection = null;
            try
            {
                using (sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString))
                {
                    using (SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getPendingDeliverablesCount", sqlConnection))
                    {
                        SqlParameter outParameter = new SqlParameter("@count", SqlDbType.Int);
                        outParameter.Direction = ParameterDirection.Output;
                        sqlCommand.Parameters.Add(outParameter);
                        // These parameter names use underscores, unlike @sectionID in
                        // AnyIncompleteDeliverable; each name must match the declaration of its
                        // own procedure.
                        sqlCommand.Parameters.Add("@section_id", SqlDbType.Int).Value = sectionID;
                        sqlCommand.Parameters.Add("@max_event", SqlDbType.Int).Value = maxEvent;
                        sqlCommand.Parameters.Add("@max_email", SqlDbType.Int).Value = maxEmail;
                        sqlCommand.Parameters.Add("@max_report", SqlDbType.Int).Value = maxReport;
                        sqlCommand.Parameters.Add("@max_web", SqlDbType.Int).Value = maxWeb;
                        sqlCommand.Parameters.Add("@max_action", SqlDbType.Int).Value = maxAction;
                        sqlCommand.Parameters.Add("@max_sms", SqlDbType.Int).Value = maxSMS;
                        sqlCommand.ExecuteNonQuery();
                        // A NULL output makes this cast throw, and the catch logs and rethrows it.
                        count = (int)outParameter.Value;
                    }
                }
            }
            catch (Exception e)
            {
                // Logged and rethrown, so a failed count is never reported as false.
                _logger.Error(_className, METHODNAME, e);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, METHODNAME);
            }

            return (count != 0);
        }
        
        /// <summary>
        /// Updates a triggered-item row through dbo.updateTriggeredItem, keyed by trigger table,
        /// event ID and the string form of UniqueValue. Errors are logged and swallowed.
        /// </summary>
        public void UpdateTriggered(KSTriggeredItem triggered)
        {
            string METHODNAME = "UpdateTriggered";
            try
            {
                using (SqlConnection sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString))
                {
                    using (SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.updateTriggeredItem", sqlConnection))
                    {
                        sqlCommand.Parameters.Add("@triggerTable", SqlDbType.NVarChar).Value = triggered.TriggerTable;
                        sqlCommand.Parameters.Add("@eventID", SqlDbType.Int).Value = triggered.EventID;
                        // UniqueValue is sent as its ToString form, so it matches rows written by
                        // InsertTriggered and looked up by FetchTriggered, which convert it the
                        // same way.
                        sqlCommand.Parameters.Add("@unique", SqlDbType.NVarChar).Value = triggered.UniqueValue.ToString();
                        sqlCommand.Parameters.Add("@lastDate", SqlDbType.DateTime).Value = triggered.LastDate;
                        sqlCommand.ExecuteNonQuery();
                    }
                    KSSQLHelper.CloseSQLConnection(sqlConnection);
                }
                // This Info message only describes the update in SQL form for the log. It is
                // written after the procedure has run, and the text is never executed.
                _logger.Info(_className, METHODNAME, string.Format("UPDATE [{0}] SET [last_dt] = '{1}' ", triggered.TriggerTable, triggered.LastDate)
                + string.Format("WHERE [sqlalert_id] = {0} AND [unique] = '{1}'", triggered.EventID, triggered.UniqueValue));
            }
            catch (Exception e)
            {
                _logger.Error(_className, METHODNAME, e);
            }
            finally
            {
                _logger.ExitMessage(_className, METHODNAME);
            }
        }

        /// <summary>
        /// Inserts a triggered-item row through dbo.insertTrigeredItem, keyed like UpdateTriggered.
        /// Errors are logged and swallowed.
        /// </summary>
        public void InsertTriggered(KSTriggeredItem triggered)
        {
            string METHODNAME = "InsertTriggered";
            try
            {
                // When UniqueValue has an empty string form, the insert is skipped and the else
                // branch logs an Info message instead.
                if(!string.IsNullOrEmpty(triggered.UniqueValue.ToString()))
                {
                    using (SqlConnection sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString))
                    {
                        using (SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.insertTrigeredItem", sqlConnection))
                        {
                            sqlCommand.Parameters.Add("@triggerTable", SqlDbType.NVarChar).Value = triggered.TriggerTable;
                            sqlCommand.Parameters.Add("@eventID", SqlDbType.Int).Value = triggered.EventID;
                            sqlCommand.Parameters.Add("@unique", SqlDbType.NVarChar).Value = triggered.UniqueValue.ToString();
                            sqlCommand.Parameters.Add("@lastDate", SqlDbType.DateTime).Value = triggered.LastDate;
                            sqlCommand.ExecuteNonQuery();
                        }
                        KSSQLHelper.CloseSQLConnection(sqlConnection);
                    }
                    // Logged only after the insert succeeds. If ExecuteNonQuery throws, control
                    // jumps to the catch and this line is skipped. LastDate fills both date slots
                    // in the message.
                    _logger.Info(_className, METHODNAME, "INSERT INTO [" + triggered.TriggerTable + "] ([sqlalert_id],[unique],[first_dt],[last_dt]) "
                        + string.Format("VALUES ({0}, '{1}', '{2}', '{3}')", triggered.EventID, triggered.UniqueValue, triggered.LastDate, triggered.LastDate));
                }
                else
                {
                    _logger.Info(_className, METHODNAME, string.Format("Unique is NULL. Entry will not be inserted into the [{0}] table for Event ID: {1}.", triggered.TriggerTable, triggered.EventID));
                }
                
            }
            catch (Exception e)
            {
                _logger.Error(_className, METHODNAME, e);
            }
            finally
            {
                _logger.ExitMessage(_className, METHODNAME);
            }
        }

        /// <summary>
        /// Returns true when dbo.getTriggeredItem yields at least one row for the table, event ID
        /// and string form of UniqueValue. A failed call is logged and also returns false, so it
        /// looks the same as no match.
        /// </summary>
        public bool FetchTriggered(KSTriggeredItem triggered)
        {
            string METHODNAME = "FetchTriggered";
            bool result = false;
            try
            {
                using (SqlConnection sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString))
                {
                    using (SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getTriggeredItem", sqlConnection))
                    {
                        sqlCommand.Parameters.Add("@triggerTable", SqlDbType.NVarChar).Value = triggered.TriggerTable;
                        sqlCommand.Parameters.Add("@eventID", SqlDbType.Int).Value = triggered.EventID;
                        sqlCommand.Parameters.Add("@unique", SqlDbType.NVarChar).Value = triggered.UniqueValue.ToString();

                        // Only HasRows is checked; no row is read, so the row contents are not
                        // used.
                        result = sqlCommand.ExecuteReader().HasRows;
                    }
                    KSSQLHelper.CloseSQLConnection(sqlConnection);
                }
                
            }
            catch (Exception e)
            {
                // Swallowed, so result keeps its initial false.
                _logger.Error(_className, METHODNAME, e);
            }
            finally
            {
                _logger.ExitMessage(_className, METHODNAME);
            }

            return result;
        }

        /// <summary>
        /// Cleans up triggered items that are not considered 'result data' anymore.
        /// This cleans up the triggered items that are no longer relevant.
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="triggerTable"></param>
        /// <param name="lastDate"></param>
        /// <returns></returns>
        public int CleanUpTriggeredItems(int eventId, string triggerTable, DateTime lastDate)
        {
            // Calls dbo.cleanUpTriggeredItems for one event and trigger table with the reference
            // date, and returns the count from ExecuteNonQuery. The value stays -1 when the call
            // fails, because the error is logged and not rethrown. ExecuteNonQuery itself also
            // returns -1 when the procedure reports no row counts.
            string METHODNAME = "CleanUpTriggeredItems";
            int resultCount = -1;
            SqlConnection sqlConnection = null;

            try
            {
                _logger.EntryMessage(_className, METHODNAME);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.cleanUpTriggeredItems", sqlConnection);

                /* eventId */
                sqlCommand.Parameters.Add("@eventId", SqlDbType.Int).Value = eventId;

                /* triggered table */
                sqlCommand.Parameters.Add("@triggerTable", SqlDbType.NVarChar).Value = triggerTable;

                /* last date */
                sqlCommand.Parameters.Add("@lastDate", SqlDbType.DateTime).Value = lastDate;
                resultCount = sqlCommand.ExecuteNonQuery();

                // The log text describes the removal as rows for this event whose last date
                // differs from lastDate; it is descriptive only.
                _logger.Info(_className, METHODNAME, string.Format("DELETE FROM [{0}] WHERE [sqlalert_id] = {1} AND [last_dt] <> '{2}'", triggerTable, eventId, lastDate));
            }
            catch (Exception e)
            {
                _logger.Error(_className, METHODNAME, e);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, METHODNAME);
            }

            return resultCount;
        }

        /// <summary>
        /// Writes one out-report row through dbo.createOutReport. Parameters are added with
        /// AddWithValue, so each SQL type is inferred from the runtime type of its property. Errors
        /// are logged and swallowed.
        /// </summary>
        public void CreateOutReport(KSOutReport outReport)
        {
            string METHODNAME = "CreateOutReport";
            SqlConnection sqlConnection = null;
            try
            {
                using (sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString))
                {
                    using (SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.createOutReport", sqlConnection))
                    {
                        sqlCommand.Parameters.AddWithValue("@complete", outReport.IsComplete);
                        sqlCommand.Parameters.AddWithValue("@status", outReport.Status);
                        sqlCommand.Parameters.AddWithValue("@description", outReport.Description);
                        sqlCommand.Parameters.AddWithValue("@section", outReport.Section);
                        // Section_Id is bound to @sqlAlertid. Parameter names follow the
                        // procedure's signature, not the property names.
                        sqlCommand.Parameters.AddWithValue("@sqlAlertid", outReport.Section_Id);
                        sqlCommand.Parameters.AddWithValue("@packageid", outReport.Package_Id);
                        sqlCommand.Parameters.AddWithValue("@reportid", outReport.Report_Id);
                        sqlCommand.Parameters.AddWithValue("@printfileType", outReport.PrintFileType);
                        sqlCommand.Parameters.AddWithValue("@printfilename", outReport.PrintFileName);
                        sqlCommand.Parameters.AddWithValue("@databasetype", outReport.DatabaseType);
                        sqlCommand.Parameters.AddWithValue("@changedDate", outReport.ModifiedDate);
                        sqlCommand.Parameters.AddWithValue("@changedUser", outReport.ModifiedBy);
                        sqlCommand.Parameters.AddWithValue("@createdDate", outReport.CreateDate);
                        sqlCommand.Parameters.AddWithValue("@createdUser", outReport.CreatedBy);
                        sqlCommand.Parameters.AddWithValue("@changedVersion", outReport.Modified_version);
                        sqlCommand.Parameters.AddWithValue("@createdVersion", outReport.Created_version);
                        sqlCommand.Parameters.AddWithValue("@dbparams", outReport.ReportParameters);
                        sqlCommand.ExecuteNonQuery();
                    }
                    sqlConnection.Close();
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, METHODNAME, e);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, METHODNAME);
            }
        }

        /// <summary>
        /// Inserts an attachment through dbo.createAttachment and writes the identifier returned as
        /// a scalar back into ksAttachment.Id. Errors are logged and swallowed, and Id is left
        /// unchanged when that happens.
        /// </summary>
        public void CreateAttachment(Attachment ksAttachment)
        {
            string METHODNAME = "CreateAttachment";
            _logger.EntryMessage(_className, METHODNAME);

            SqlConnection sqlConnection = null;
            try
            {
                using (sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString))
                {
                    using (SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.createAttachment", sqlConnection))
                    {
                        sqlCommand.Parameters.AddWithValue("@section", ksAttachment.Section);
		                sqlCommand.Parameters.AddWithValue("@sqlAlertid", ksAttachment.Section_ID);
		                sqlCommand.Parameters.AddWithValue("@packageid", ksAttachment.Package_ID);
		                sqlCommand.Parameters.AddWithValue("@reportid", ksAttachment.Report_ID);
                        sqlCommand.Parameters.AddWithValue("@webcaster_id", ksAttachment.WebcasterId);
                        sqlCommand.Parameters.AddWithValue("@filename", ksAttachment.FileName);
                        sqlCommand.Parameters.AddWithValue("@changedDate", ksAttachment.ModifiedDate);
                        sqlCommand.Parameters.AddWithValue("@changedUser", ksAttachment.ModifiedBy);
                        sqlCommand.Parameters.AddWithValue("@createdDate", ksAttachment.CreateDate);
                        sqlCommand.Parameters.AddWithValue("@createdUser", ksAttachment.CreatedBy);
                        // Both version parameters take the inherited _ksVersion, not values from
                        // the attachment.
                        sqlCommand.Parameters.AddWithValue("@changedVersion", _ksVersion);
                        sqlCommand.Parameters.AddWithValue("@createdVersion", _ksVersion);
                        // If the procedure returns no row, ExecuteScalar gives null and
                        // Convert.ToInt32 turns it into 0, so Id becomes 0.
                        int attachmentId = Convert.ToInt32(sqlCommand.ExecuteScalar());
                        ksAttachment.Id = attachmentId;
                    }
                    sqlConnection.Close();
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, METHODNAME, e);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, METHODNAME);
            }
        }
        
        /// <summary>
        /// Looks up the last recorded value of a changed column through dbo.getChangedItemOldValue,
        /// falling back to originalValue. There is no catch, so any database error reaches the
        /// caller after the finally block closes the connection and logs exit.
        /// </summary>
        public string GetChangedItemOldValue(string originalValue, int eventId, string columnName, string uniqueColumn)
        {
            string METHODNAME = "GetChangedItemOldValue";
            _logger.EntryMessage(_className, METHODNAME);

            string lastChangedValue;
            SqlConnection sqlConnection = null;
            try
            {
                using (sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString))
                {
                    using (SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getChangedItemOldValue", sqlConnection))
                    {
                        // The command's timeout is replaced by whatever GetDefaultCommandTimeout
                        // returns for its current value.
                        sqlCommand.CommandTimeout = GetDefaultCommandTimeout(sqlCommand.CommandTimeout);
                        sqlCommand.Parameters.Add("@event_id", SqlDbType.Int).Value = eventId;
                        sqlCommand.Parameters.Add("@column_name", SqlDbType.NVarChar).Value = columnName;
                        sqlCommand.Parameters.Add("@unique_column", SqlDbType.NVarChar).Value = uniqueColumn;
                        var scalarValue = sqlCommand.ExecuteScalar();
                        // ExecuteScalar returns null when no row comes back, so originalValue is
                        // returned. A NULL column arrives as DBNull, whose ToString is an empty
                        // string, so that case returns an empty string instead.
                        lastChangedValue = (scalarValue != null) ? scalarValue.ToString() : originalValue;
                    }
                }
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, METHODNAME);
            }

            return lastChangedValue;
        }

        /// <summary>
        /// Sends the DataTable as a table-valued parameter to dbo.filterChangeditems and maps the
        /// returned rows to KSChangedItem objects for one event and column. Exceptions are not
        /// caught here and reach the caller.
        /// </summary>
        public List<KSChangedItem> FilterChangeditems(int sqlalertId, string columnName, DataTable dt)
        {
            string METHODNAME = "FilterChangeditems";
            _logger.EntryMessage(_className, METHODNAME);
            List<KSChangedItem> items = new List<KSChangedItem>();
            SqlConnection sqlConnection = null;
            try
            {
                using (sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString))
                {
                    using (SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.filterChangeditems", sqlConnection))
                    {
                        sqlCommand.CommandTimeout = GetDefaultCommandTimeout(sqlCommand.CommandTimeout);
                        // SqlDbType.Structured sends the DataTable as a table-valued parameter, so
                        // its columns must match the table type the procedure declares.
                        sqlCommand.Parameters.Add("@data_table", SqlDbType.Structured).Value = dt;
                        sqlCommand.Parameters.Add("@sqlalert_id", SqlDbType.Int).Value = sqlalertId;
                        sqlCommand.Parameters.Add("@column_name", SqlDbType.NVarChar).Value = columnName;
                        SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                        if (sqlDataReader.HasRows)
                        {
                            using (sqlDataReader)
                            {
                                while (sqlDataReader.Read())
                                {
                                    KSChangedItem item = new KSChangedItem();
                                    // Integers get -1 and strings an empty string as the fallback
                                    // argument, the same convention as GetListOfPendingEvents.
                                    item.Index = readInt(sqlDataReader, "ks_index", -1);
                                    item.Id = readInt(sqlDataReader, "id", -1);
                                    // ChangedName and EventID come from the arguments, not from
                                    // the row, so every item in the list carries the same column
                                    // name and event.
                                    item.ChangedName = columnName;
                                    item.UniqueValue = readString(sqlDataReader, "unique_value", "");
                                    item.LastChangedValue = readString(sqlDataReader, "last_value", "");
                                    item.NewChangedValue = readString(sqlDataReader, "new_value", "");
                                    item.ChangedLastDate = readDateTime(sqlDataReader, "changed_dt");
                                    item.EventID = sqlalertId;
                                    // A row is kept only when StringUtility.BothAreEmptyOrNull
                                    // returns false for its last and new values.
                                    if (!StringUtility.BothAreEmptyOrNull(item.LastChangedValue, item.NewChangedValue))
                                    {
                                        items.Add(item);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, METHODNAME);
            }

            return items;
        }

        /// <summary>
        /// Only Id and NewChangedValue are sent to dbo.updateChangeditem; no other item fields are
        /// used. There is no catch, so failures reach the caller after the connection is closed.
        /// </summary>
        public void UpdateChangeditem(KSChangedItem item)
        {
            SqlConnection sqlConnection = null;
            string METHODNAME = "UpdateChangeditem";
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                using (SqlCommand cmdInsert = KSSQLHelper.GetSqlCommand("dbo.updateChangeditem", sqlConnection))
                {
                    cmdInsert.Parameters.Add("@id", SqlDbType.Int).Value = item.Id;
                    cmdInsert.Parameters.Add("@new_value", SqlDbType.NVarChar).Value = item.NewChangedValue;
                    cmdInsert.ExecuteNonQuery();
                }

                // Logged at Debug after the procedure succeeds. The SQL-shaped text is for the log
                // only.
                _logger.Debug(_className, METHODNAME, string.Format("UPDATE [changeditems] SET last_value = {0} WHERE id = {1}", 
                    item.NewChangedValue, item.Id));
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, METHODNAME);
            }
        }

        /// <summary>
        /// Reads the comma-separated event mappings of a job stream from dbo.getSubMappingDetails.
        /// Returns the event listed just before eventId, or -1 when eventId is first, absent, or an
        /// error occurs.
        /// </summary>
        public int GetPreviousEventInJobStream(int jobStreamId, int eventId)
        {
            int ret = -1;
            SqlDataReader reader = null;
            string METHODNAME = "GetPreviousEventInJobStream";
            SqlConnection sqlConnection = null;
            try
            {
                using (sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString))
                {
                    using (SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getSubMappingDetails", sqlConnection))
                    {
                        sqlCommand.Parameters.Add("@jobStreamID", SqlDbType.Int).Value = jobStreamId;
                        using (reader = sqlCommand.ExecuteReader())
                        if (reader.HasRows)
                        {
                            using (reader)
                            {
                                while (reader.Read())
                                {
                                    // Convert the charactre separated string into an array
                                    string[] splittedString = reader["mapping"].ToString().Split(',');
                                    // Iterate through that array
                                    for (int i = 0; i < splittedString.Length; i++)
                                    {
                                        // Check if the Event Id is found in the array
                                        if (Convert.ToInt32(splittedString[i].Trim()) == eventId)
                                        {
                                            // When we found the event, get the index of the previous event.
                                            int nextIndex = i - 1;

                                            // Example: mapping "5, 7, 9" with eventId 7 matches at
                                            // index 1, so index 0 gives 5. With eventId 5 the
                                            // previous index is -1, the loop stops and ret stays
                                            // -1.
                                            if (nextIndex == -1)
                                            { break; }

                                            // Get the Id of the event of the found index.
                                            ret = Convert.ToInt32(splittedString[nextIndex].Trim());
                                            // This leaves only the inner for loop. The while loop
                                            // continues with the next mapping row, so a later row
                                            // containing eventId can overwrite ret.
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Convert.ToInt32 throws FormatException on any entry that is not a number,
                // including the single empty entry an empty mapping string splits into. The error
                // is logged here and the value found so far is returned.
                _logger.Error(_className, METHODNAME, ex.ToString());
            }
            finally
            {
                // The reader may already be disposed by its using blocks; Close on a closed reader
                // does nothing.
                if (reader != null) reader.Close();
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, METHODNAME);
            }

            return ret;
        }

        /// <summary>
        /// Returns every event ID listed in the job stream's mapping rows, in row order and then
        /// list order, with duplicates kept. Example: rows "3,4" and "4, 8" give [3, 4, 4, 8].
        /// </summary>
        public List<int> GetJobStreamsEvents(int jobStreamId)
        {
            List<int> eventIds = new List<int>();
            SqlDataReader reader = null;
            string METHODNAME = "GetJobStreamsEvents";
            SqlConnection sqlConnection = null;
            try
            {
                using (sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString))
                {
                    using (SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getSubMappingDetails", sqlConnection))
                    {
                        sqlCommand.Parameters.Add("@jobStreamID", SqlDbType.Int).Value = jobStreamId;
                        using (reader = sqlCommand.ExecuteReader())
                            if (reader.HasRows)
                            {
                                using (reader)
                                {
                                    while (reader.Read())
                                    {

                                        string[] splittedString = reader["mapping"].ToString().Split(',');

                                        for (int i = 0; i < splittedString.Length; i++)
                                        {
                                            // Trim strips the spaces after the commas before
                                            // conversion. A non-numeric entry throws, and the
                                            // catch below logs it and returns the IDs collected up
                                            // to that point.
                                            eventIds.Add(Convert.ToInt32(splittedString[i].Trim()));
                                        }
                                    }
                                }
                            }

                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, METHODNAME, ex.ToString());
            }
            finally
            {
                if (reader != null) reader.Close();
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, METHODNAME);
            }

            // An empty list means the job stream has no mapping rows, or the first entry failed to
            // convert.
            return eventIds;
        }
    }
}
