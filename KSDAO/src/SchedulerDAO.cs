/*
 * Reads and writes scheduling data through named stored procedures: holidays, schedules, outgoing
 * events, and schedule definitions that are created, updated and deleted. Every method opens its
 * own connection from the inherited connection string and builds one command. The read methods
 * copy each reader row column by column onto a contract object. A finally block closes the
 * connection and writes the exit log entry. The run-time GetScheduleDetails overload takes a
 * holiday list, such as the one GetHolidayDetails returns, attaches it to each schedule and
 * computes the next run date. Failure handling differs per method: some log and rethrow, others
 * log and return what they have or a default.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

using MitaVel;
using KSContracts;
using KSContracts.KSDAO;
using GarbeTec;

namespace KSDAO
{
    /// <summary>
    /// Implements ISchedulerDAO on top of KSDAOBase, which supplies _logger, _className,
    /// _connectionString, _ksVersion and the readInt, readString, readDateTime, readBoolean and
    /// SetValue helpers used throughout, since none of them is declared here.
    /// </summary>
    public class SchedulerDAO : KSDAOBase, ISchedulerDAO
    {
        /// <summary>
        /// Used only by InsertEventDetails to obtain the id sent to the insert procedure; it is
        /// built with the same logger as this object.
        /// </summary>
        KSEventDAO _eventDao;
        public SchedulerDAO(IKSLogger logger):base(logger)
        {
            _className = "SchedulerDAO";
            _eventDao = new KSEventDAO(logger);
        }

        /// <summary>
        /// Returns one Holiday per row of dbo.getHolidayDetails, or an empty list when the result
        /// set has no rows; any failure is logged and rethrown, so a caller never receives a
        /// partially filled list.
        /// </summary>
        public List<Holiday> GetHolidayDetails()
        {
            string _action = "GetHolidayDetails";
            _logger.EntryMessage(_className, _action);

            List<Holiday> holidayItems = new List<Holiday>();
            SqlDataReader reader = null;
            SqlConnection connection = null;

            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                reader = KSSQLHelper.GetSqlCommand("dbo.getHolidayDetails", connection).ExecuteReader();

                if (reader.HasRows)
                {
                    // The using block disposes the reader after the loop; the finally block still
                    // checks IsClosed because the reader stays open when HasRows is false or when
                    // an exception escapes before the using block is entered.
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            Holiday holiday = new Holiday();

                            holiday.Id = readInt(reader, "id");
                            holiday.Description = readString(reader, "DESCRIPTION");
                            holiday.DayOff_D = readDateTime(reader, "DAYOFF_D");
                            // Perpetual and Active are copied as stored; no row is skipped here,
                            // so inactive holidays are returned as well.
                            holiday.Perpetual = readBoolean(reader, "PERPETUAL");
                            holiday.Active = readBoolean(reader, "ACTIVE");

                            holidayItems.Add(holiday);
                        }
                    }
                }
            }
            catch (Exception ex) { _logger.Error(_className, _action, ex); throw; }
            finally
            {
                // Runs on success and on failure, so the reader and connection are released before
                // the exception is rethrown or the list is returned.
                if (reader != null && !reader.IsClosed)
                    reader.Close();

                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, _action);
            }
            return holidayItems;
        }

        /// <summary>
        /// Loads schedule rows from dbo.getScheduleDetails for one user, attaches holidayList to
        /// each, and has each compute its next run date from currentDate before it is kept;
        /// exceptions are logged but not rethrown, so a failure mid-read returns whatever schedules
        /// were built before it.
        /// </summary>
        public List<Schedule> GetScheduleDetails(int numberOfEvents, List<Holiday> holidayList, DateTime currentDate, string userId)
        {
            string _action = "GetScheduleDetails";
            _logger.EntryMessage(_className, _action);

            List<Schedule> scheduleitems = new List<Schedule>();

            SqlDataReader reader = null;
            SqlConnection connection = null;
            int num = 0;

            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getScheduleDetails", connection);
                // A non-positive count is replaced by num, which is 0: for example, -5 and 0 are
                // both sent as 0, while 10 is sent unchanged.
                command.Parameters.Add(new SqlParameter("@NUMBER_OF_EVENTS", SqlDbType.Int)).Value = numberOfEvents > 0 ? numberOfEvents : num;
                // A null or empty userId is sent as the string "-1", so the parameter always
                // carries a non-empty value.
                command.Parameters.Add(new SqlParameter("@userId", SqlDbType.VarChar)).Value = string.IsNullOrEmpty(userId) ? "-1" : userId;
                reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    // dt is shared by all the TryParse calls below; it is only read in the branch
                    // where the parse just succeeded, so a value from an earlier column never
                    // carries over.
                    DateTime dt;
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            Schedule schedule = new Schedule();

                            schedule.ID = readInt(reader, "id");
                            schedule.SectionId = readInt(reader, "section_id");
                            schedule.Section = readInt(reader, "section");
                            schedule.EventDescription = readString(reader, "event_description");
                            schedule.FrequencyDescription = readString(reader, "frequency_description");
                            schedule.ApplicationName = readString(reader, "application_name");

                            // A NULL column arrives as DBNull, whose ToString is an empty string;
                            // TryParse then fails and the property becomes null rather than
                            // DateTime.MinValue.
                            if (DateTime.TryParse(reader["Last_dt"].ToString(), out dt))
                                schedule.Last_date = dt;
                            else
                                schedule.Last_date = null;

                            schedule.Days_7 = readString(reader, "Days_7");
                            schedule.Months_12 = readString(reader, "Months_12");

                            if (DateTime.TryParse(reader["First_dt"].ToString(), out dt))
                                schedule.First_date = dt;
                            else
                                schedule.First_date = null;

                            // Unlike the nullable dates, an unparsable Start_time is replaced by
                            // DateCalculation.GetSqlDateTime applied to the freshly constructed
                            // schedule's Start_Time with true; End_time below does the same with
                            // false, the same pairing SaveSchedule uses when writing these times.
                            if (DateTime.TryParse(reader["Start_time"].ToString(), out dt))
                                schedule.Start_Time = dt;
                            else
                                schedule.Start_Time = DateCalculation.GetSqlDateTime(schedule.Start_Time, true);

                            if (DateTime.TryParse(reader["End_time"].ToString(), out dt))
                                schedule.End_Time = dt;
                            else
                                schedule.End_Time = DateCalculation.GetSqlDateTime(schedule.End_Time, false);

                            schedule.Holidays = readBoolean(reader, "Holidays");
                            schedule.Minutes = readInt(reader, "Minutes");
                            schedule.Week_Day = readInt(reader, "Week_day");
                            schedule.Month_Day = readInt(reader, "Month_day");
                            schedule.Annual_day = readInt(reader, "Annual_day");

                            if (DateTime.TryParse(reader["Annual_dt"].ToString(), out dt))
                                schedule.Annual_date = dt;
                            else
                                schedule.Annual_date = null;

                            // Daily_time, changed_dt and last_run_date go through readDateTime
                            // instead of the TryParse-to-null pattern, so their empty value is
                            // whatever readDateTime yields.
                            schedule.Daily_Time = readDateTime(reader, "Daily_time");
                            schedule.ScheduleType = readInt(reader, "Type");
                            schedule.Connection_ID = readInt(reader, "Connection_id");
                            schedule.Priority = readInt(reader, "Priority");
                            schedule.ReUse = readBoolean(reader, "ReUse");
                            // EventId comes from the Sched_id column, while ID above holds the
                            // row's id column.
                            schedule.EventId = readInt(reader, "Sched_id");
                            schedule.JobStreamId = readInt(reader, "JobStreamId");
                            schedule.JobStreamName = readString(reader, "JobStreamName");

                            if (DateTime.TryParse(reader["LastCheckedDate"].ToString(), out dt))
                                schedule.LastCheckedDate = dt;
                            else
                                schedule.LastCheckedDate = null;

                            schedule.Mapping = readString(reader, "MAPPING");
                            schedule.ApplicationID = readInt(reader, "ApplicationID");
                            schedule.Created_version = readString(reader, "created_version");
                            // This result set names the column Freq; the UI queries further down
                            // read it as frequency.
                            schedule.Frequency = readString(reader, "Freq");

                            // Every schedule receives the same list reference, not a copy, so a
                            // change to the list is visible through all of them.
                            schedule.HolidayList = holidayList;

                            schedule.ModifiedDate = readDateTime(reader, "changed_dt");
                            schedule.LastRunDateTime = readDateTime(reader, "last_run_date");

                            // Rows whose Days_7 or Months_12 is null or empty are dropped: they
                            // get no next-date calculation and are not added to the result.
                            if (!string.IsNullOrEmpty(schedule.Days_7) && !string.IsNullOrEmpty(schedule.Months_12))
                            {
                                // A LastRunDateTime equal to DateTime.MinValue is passed as null
                                // instead of that sentinel value.
                                schedule.CalculateNextScheduleDate(currentDate, schedule.LastRunDateTime == DateTime.MinValue ? null : schedule.LastRunDateTime);
                                scheduleitems.Add(schedule);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { _logger.Error(_className, _action, ex); }
            finally
            {
                if (reader != null && !reader.IsClosed)
                    reader.Close();

                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, _action);
            }
            // Also reached after a logged failure, so the list can be partial or empty.
            return scheduleitems;
        }

        /// <summary>
        /// Reads events from dbo.getOutEventDetails for the given section and job stream ids; each
        /// is marked IsNew = false because it comes from a stored row, and errors are logged and
        /// swallowed, returning the events read so far.
        /// </summary>
        public List<Event> GetEventDetails(int sectionID, int jobstreamId)
        {
            string _action = "GetEventDetails";
            _logger.EntryMessage(_className, _action);

            List<Event> output = new List<Event>();
            SqlConnection connection = null;
            SqlDataReader reader = null;

            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getOutEventDetails", connection);
                command.Parameters.Add(new SqlParameter("@Section_Id", SqlDbType.Int)).Value = sectionID;
                command.Parameters.Add(new SqlParameter("@JobStreamId", SqlDbType.Int)).Value = jobstreamId;
                reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    DateTime dt;
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            Event eventsql = new Event();
                            eventsql.IsNew = false;

                            eventsql.ID = readInt(reader, "id");
                            eventsql.Priority = readInt(reader, "priority");
                            eventsql.Status = readInt(reader, "status");
                            eventsql.Complete = readBoolean(reader, "complete");
                            eventsql.Description = readString(reader, "description");
                            eventsql.Runtime = readInt(reader, "runtime");
                            eventsql.ScheduledType = readInt(reader, "schedule_type");
                            eventsql.Triggered = readInt(reader, "triggered");
                            eventsql.Section = readInt(reader, "section");
                            eventsql.SectionID = readInt(reader, "section_id");
                            eventsql.Connection_Id = readInt(reader, "connection_id");
                            eventsql.Changed_User = readString(reader, "changed_user");

                            // changed_dt and created_dt use the same DBNull-to-null parse as the
                            // schedule dates.
                            if (DateTime.TryParse(reader["changed_dt"].ToString(), out dt))
                                eventsql.Changed_DT = dt;
                            else
                                eventsql.Changed_DT = null;

                            eventsql.Created_User = readString(reader, "created_user");

                            if (DateTime.TryParse(reader["created_dt"].ToString(), out dt))
                                eventsql.Created_DT = dt;
                            else
                                eventsql.Created_DT = null;

                            eventsql.Changed_Version = readString(reader, "changed_version");
                            eventsql.Created_Version = readString(reader, "created_version");
                            eventsql.IsComplete = readBoolean(reader, "IsComplete");
                            eventsql.IsReuse = readBoolean(reader, "IsReuse");
                            // The attempts column fills SendAttempts, which UpdateEventDetails
                            // writes back.
                            eventsql.SendAttempts = readInt(reader, "attempts");
                            output.Add(eventsql);
                        }
                    }
                }
            }
            catch (Exception ex) { _logger.Error(_className, _action, ex); }
            finally
            {
                if (reader != null && !reader.IsClosed)
                    reader.Close();

                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, _action);
            }
            return output;
        }

        /// <summary>
        /// Writes an event's mutable fields back through dbo.updateEventDetails. It stamps
        /// changed_dt with the current time and both version parameters with _ksVersion. Failures
        /// are only logged: nothing is rethrown or returned, so the caller is not told whether the
        /// update happened.
        /// </summary>
        public void UpdateEventDetails(Event sqlobj)
        {
            string _action = "UpdateEventDetails";
            _logger.EntryMessage(_className, _action);

            SqlConnection connection = null;

            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.updateEventDetails", connection);
                command.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = sqlobj.ID.ToString();
                command.Parameters.Add(new SqlParameter("@section_id", SqlDbType.Int)).Value = sqlobj.SectionID.ToString();
                command.Parameters.Add(new SqlParameter("@complete", SqlDbType.Bit)).Value = sqlobj.Complete;
                command.Parameters.Add(new SqlParameter("attempts", SqlDbType.Int)).Value = sqlobj.SendAttempts;
                command.Parameters.Add(new SqlParameter("@status", SqlDbType.Int)).Value = sqlobj.Status;
                command.Parameters.Add(new SqlParameter("@runtime", SqlDbType.Int)).Value = sqlobj.Runtime;
                command.Parameters.Add(new SqlParameter("@priority", SqlDbType.Int)).Value = sqlobj.Priority;
                command.Parameters.Add(new SqlParameter("@triggered", SqlDbType.Int)).Value = sqlobj.Triggered;
                command.Parameters.Add(new SqlParameter("@connection_id", SqlDbType.Int)).Value = sqlobj.Connection_Id;
                command.Parameters.Add(new SqlParameter("@schedule_type", SqlDbType.Int)).Value = sqlobj.ScheduledType;
                command.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar)).Value = sqlobj.Description;
                command.Parameters.Add(new SqlParameter("@changed_user", SqlDbType.NVarChar)).Value = sqlobj.Changed_User;
                // DateTime.Now is the local clock of the process running this code, not the
                // database server's clock.
                command.Parameters.Add(new SqlParameter("@changed_dt", SqlDbType.DateTime)).Value = DateTime.Now;
                command.Parameters.Add(new SqlParameter("@changed_version", SqlDbType.NVarChar)).Value = _ksVersion;
                command.Parameters.Add(new SqlParameter("@created_version", SqlDbType.NVarChar)).Value = _ksVersion;
                command.ExecuteNonQuery();
            }
            catch (Exception ex) { _logger.Error(_className, _action, ex); }
            finally
            {
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, _action);
            }
        }

        /// <summary>
        /// Inserts a new event through dbo.insertRowOutSql with complete, attempts, status and
        /// runtime all set to 0. It writes the id the procedure returns into sqlobj.ID and returns
        /// that id. On failure it logs and rethrows, and sqlobj.ID keeps its previous value because
        /// the assignment is never reached.
        /// </summary>
        public int InsertEventDetails(Event sqlobj)
        {
            string _action = "InsertEventDetails";
            int result = -1;
            SqlConnection connection = null;
            _logger.EntryMessage(_className, _action);

            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.insertRowOutSql", connection);
                // The @id value is not sqlobj.ID but whatever _eventDao returns for this section,
                // with false as its second argument.
                command.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = _eventDao.GetLastEventCheckedDetailsInMonitorIfHasTheOption(sqlobj.SectionID, false);
                command.Parameters.Add(new SqlParameter("@section_id", SqlDbType.Int)).Value = SetValue(sqlobj.SectionID);
                command.Parameters.Add(new SqlParameter("@complete", SqlDbType.Int)).Value = 0;
                command.Parameters.Add(new SqlParameter("@attempts", SqlDbType.Int)).Value = 0;
                command.Parameters.Add(new SqlParameter("@status", SqlDbType.Int)).Value = 0;
                command.Parameters.Add(new SqlParameter("@runtime", SqlDbType.Int)).Value = 0;
                command.Parameters.Add(new SqlParameter("@section", SqlDbType.Int)).Value = SetValue(sqlobj.Section);
                command.Parameters.Add(new SqlParameter("@priority", SqlDbType.Int)).Value = SetValue(sqlobj.Priority);
                command.Parameters.Add(new SqlParameter("@triggered", SqlDbType.Int)).Value = SetValue(sqlobj.Triggered);
                command.Parameters.Add(new SqlParameter("@connection_id", SqlDbType.Int)).Value = SetValue(sqlobj.Connection_Id);
                command.Parameters.Add(new SqlParameter("@schedule_type", SqlDbType.Int)).Value = SetValue(sqlobj.ScheduledType);
                command.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar)).Value = SetValue(sqlobj.Description);
                command.Parameters.Add(new SqlParameter("@user", SqlDbType.NVarChar)).Value = sqlobj.Created_User;
                command.Parameters.Add(new SqlParameter("@ksVersion", SqlDbType.NVarChar)).Value = _ksVersion;

                // The procedure returns the new event's id, which is stored as the event's ID and returned.
                result = Convert.ToInt32(command.ExecuteScalar());
                sqlobj.ID = result;
            }
            catch (Exception ex) 
            { 
                _logger.Error(_className, _action, ex); 
                throw ex; 
            }
            finally 
            { 
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, _action);
            }
            
            return result;
        }

        /// <summary>
        /// Returns the schedule definitions from dbo.getListOfSchedules with their editing fields:
        /// notes, audit users and dates, and versions. It does no next-date calculation and drops
        /// no row, unlike the run-time GetScheduleDetails overload. Errors are logged and the list
        /// read so far is returned.
        /// </summary>
        public List<Schedule> GetListOfSchedules()
        {
            string _action = "GetListOfSchedules";
           
            List<Schedule> outputList = new List<Schedule>();
            SqlDataReader reader = null;
            SqlConnection connection = null;

            try
            {
                // The entry log call sits inside the try, so an exception from it is caught and
                // logged like a database error, and the exit entry in finally is still written.
                _logger.EntryMessage(_className, _action);

                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                reader = KSSQLHelper.GetSqlCommand("dbo.getListOfSchedules", connection).ExecuteReader();
                
                if (reader != null && reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            Schedule s = new Schedule();

                            s.Id = readInt(reader, "id");
                            s.Text = readString(reader, "description");
                            s.Active = readBoolean(reader, "active");
                            s.Annual_day = readInt(reader, "annual_day");
                            s.Week_Day = readInt(reader, "week_day");
                            s.Month_Day = readInt(reader, "month_day");
                            s.Daily_Time = readDateTime(reader, "daily_time");
                            // Here the annual, first, start and end dates use readDateTime rather
                            // than TryParse, so a missing value does not become null the way it
                            // does in the run-time overload.
                            s.Annual_date = readDateTime(reader, "annual_dt");
                            s.Minutes = readInt(reader, "minutes");
                            s.Days_7 = readString(reader, "days");
                            s.Months_12 = readString(reader, "months");
                            s.First_date = readDateTime(reader, "first_dt");
                            s.Start_Time = readDateTime(reader, "start_time");
                            s.End_Time = readDateTime(reader, "end_time");
                            s.Notes = readString(reader, "notes");
                            s.Notes_show = readString(reader, "notes_show");
                            s.Frequency = readString(reader, "frequency");
                            s.CreateDate = readDateTime(reader, "created_dt");
                            s.CreatedBy = readString(reader, "created_user");
                            s.ModifiedDate = readDateTime(reader, "changed_dt");
                            s.ModifiedBy = readString(reader, "changed_user");
                            s.Created_version = readString(reader, "created_version");
                            s.Modified_version = readString(reader, "changed_version");

                            outputList.Add(s);
                        }
                    }
                }
            }
            catch (Exception ex) { _logger.Error(_className, _action, ex); }
            finally
            {
                if (reader != null && !reader.IsClosed)
                    reader.Close();

                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, _action);
            }
            return outputList;
        }

        /// <summary>
        /// Fills the caller's own Schedule from dbo.getScheduleDetailsForUI and returns that same
        /// instance. It requires s to be non-null with Id of at least 1. Every failure, including a
        /// failed check, is logged and rethrown.
        /// </summary>
        public Schedule GetScheduleDetails(Schedule s)
        {
            string _action = "GetScheduleDetails";

            SqlDataReader reader = null;
            SqlConnection connection = null;

            try
            {
                _logger.EntryMessage(_className, _action);

                // The check is inside the try, so this exception is logged before it is rethrown;
                // for example, an Id of 0 or -1 fails here and never reaches the database.
                if (s == null || s.Id < 1) throw new Exception("Schedule Id is needed to get complete Details.");

                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getScheduleDetailsForUI", connection);
                command.Parameters.Add("@id", SqlDbType.Int).Value = s.Id;
                reader = command.ExecuteReader();

                if (reader != null && reader.HasRows)
                {
                    using (reader)
                    {
                        // With no matching row, s comes back with its original values; if several
                        // rows come back, each overwrites the previous, so the last one read wins.
                        while (reader.Read())
                        {
                            s.Id = readInt(reader, "id");
                            s.Text = readString(reader, "description");
                            s.Active = readBoolean(reader, "active");
                            s.Frequency = readString(reader, "frequency");
                            s.Annual_day = readInt(reader, "annual_day");
                            s.Week_Day = readInt(reader, "week_day");
                            s.Month_Day = readInt(reader, "month_day");
                            s.Daily_Time = readDateTime(reader, "daily_time");
                            s.Annual_date = readDateTime(reader, "annual_dt");
                            s.Minutes = readInt(reader, "minutes");
                            s.Days_7 = readString(reader, "days");
                            s.Months_12 = readString(reader, "months");
                            s.First_date = readDateTime(reader, "first_dt");
                            s.Start_Time = readDateTime(reader, "start_time");
                            s.End_Time = readDateTime(reader, "end_time");
                            s.Notes = readString(reader, "notes");
                            s.Notes_show = readString(reader, "notes_show");
                            s.CreateDate = readDateTime(reader, "created_dt");
                            s.CreatedBy = readString(reader, "created_user");
                            s.ModifiedDate = readDateTime(reader, "changed_dt");
                            s.ModifiedBy = readString(reader, "changed_user");
                            s.Created_version = readString(reader, "created_version");
                            s.Modified_version = readString(reader, "changed_version");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, _action, ex); throw ex;
            }
            finally
            {
                if (reader != null && !reader.IsClosed)
                    reader.Close();

                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, _action);
            }
            return s;
        }

        /// <summary>
        /// Saves a schedule through dbo.saveUpdateSchedule, passing s.IsNew and s.Id with the
        /// definition, and returns the single value the procedure selects; failures are logged and
        /// rethrown.
        /// </summary>
        public int SaveSchedule(Schedule s)
        {
            string _action = "SaveSchedule";
            _logger.EntryMessage(_className, _action);
            int output = -1;

            SqlConnection connection = null;

            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);

                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.saveUpdateSchedule", connection);
                command.Parameters.Add("@isNew", SqlDbType.Int).Value = s.IsNew;
                command.Parameters.Add("@id", SqlDbType.Int).Value = s.Id;
                // @ukey, epak_id and @runtime always receive fixed empty or zero values; no
                // Schedule property feeds them.
                command.Parameters.Add("@ukey", SqlDbType.NVarChar).Value = "";
                command.Parameters.Add("epak_id", SqlDbType.Int).Value = 0;
                command.Parameters.Add("@active", SqlDbType.Int).Value = s.Active;
                command.Parameters.Add("@description", SqlDbType.NVarChar).Value = s.Text;
                command.Parameters.Add("@frequency", SqlDbType.NVarChar).Value = SetValue(s.Frequency);
                command.Parameters.Add("@annual_day", SqlDbType.Int).Value = SetValue(s.Annual_day);
                command.Parameters.Add("@annual_dt", SqlDbType.DateTime).Value = SetValue(s.Annual_date);
                command.Parameters.Add("@month_day", SqlDbType.Int).Value = SetValue(s.Month_Day);
                command.Parameters.Add("@week_day", SqlDbType.Int).Value = SetValue(s.Week_Day);
                command.Parameters.Add("@daily_time", SqlDbType.DateTime).Value = SetValue(s.Daily_Time);
                command.Parameters.Add("@minutes", SqlDbType.Int).Value = SetValue(s.Minutes);
                command.Parameters.Add("@days", SqlDbType.NVarChar).Value = SetValue(s.Days_7);
                command.Parameters.Add("@months", SqlDbType.NVarChar).Value = SetValue(s.Months_12);
                command.Parameters.Add("@first_dt", SqlDbType.DateTime).Value = SetValue(s.First_date);
                // Start and end times bypass SetValue and go through
                // DateCalculation.GetSqlDateTime, with true for the start and false for the end.
                command.Parameters.Add("@start_time", SqlDbType.DateTime).Value = DateCalculation.GetSqlDateTime(s.Start_Time, true);
                command.Parameters.Add("@end_time", SqlDbType.DateTime).Value = DateCalculation.GetSqlDateTime(s.End_Time, false);
                command.Parameters.Add("@runtime", SqlDbType.NVarChar).Value = "";
                command.Parameters.Add("@notes", SqlDbType.NVarChar).Value = SetValue(s.Notes);
                command.Parameters.Add("@notes_show", SqlDbType.NVarChar).Value = SetValue(s.Notes_show);
                // @username comes from CreatedBy for both new and existing schedules; ModifiedBy
                // is never sent.
                command.Parameters.Add("@username", SqlDbType.NVarChar).Value = s.CreatedBy;
                command.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = _ksVersion;

                // The scalar is cast straight to Int32, so a null or non-integer result throws
                // here and is then logged and rethrown like a database error.
                output = (Int32)command.ExecuteScalar();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, _action, ex); throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, _action);
            }
            return output;
        }

        /// <summary>
        /// Deletes a schedule by Id and returns the ExecuteNonQuery count, or -1 when s is null or
        /// the call fails; failures are logged as text and not rethrown.
        /// </summary>
        public int DeleteSchedule(Schedule s)
        {
            string _action = "DeleteSchedule";
            _logger.EntryMessage(_className, _action);
            int output = -1;

            SqlConnection connection = null;

            try
            {
                // Because this check is inside the try, a null schedule is logged and the method
                // returns -1 instead of throwing.
                if (s == null) throw new Exception("Schedule is null in DeleteSchedule.");

                connection = KSSQLHelper.GetSqlConnection(_connectionString);

                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.deleteSchedule", connection);
                command.Parameters.Add("@id", SqlDbType.Int).Value = s.Id;
                // ExecuteNonQuery also returns -1 when the procedure suppresses row counts, so -1
                // alone does not prove that the delete failed.
                output = command.ExecuteNonQuery();
            }
            catch (Exception ex) { _logger.Error(_className, _action, ex.ToString()); }
            finally
            {
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, _action);
            }
            return output;
        }
    }
}
