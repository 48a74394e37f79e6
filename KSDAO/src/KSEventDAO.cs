/*
 * Reads and writes event definitions and event-monitor rows in SQL Server through named dbo
 * procedures, mapping each row onto the contract objects with the inherited readInt, readString,
 * readBoolean and readDateTime helpers and the fallback values passed to them. The monitor lists,
 * deletes, retries and lookups each open their own connection and release it in finally.
 * GetEventDefinition opens one connection with multiple active result sets. While the event row is
 * current, a chain of Fill helpers adds deliverables in a fixed numbered order, then the
 * subscribers, dependencies and schedule are added, and the triggers follow once that reader is
 * closed. SaveEventDefinition writes the event row first inside one transaction, then passes the
 * same connection and transaction to a chain of Save helpers keyed by the event id, and commits
 * only after all of them return. Query, connection, Web API and Synergy details go through helper
 * DAOs that the constructor creates once.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using GarbeTec;
using KSContracts;
using MitaVel;
using KSContracts.KSDAO;

namespace KSDAO
{
    /// <summary>
    /// Every call is bracketed by EntryMessage and ExitMessage on _logger under _className, so log
    /// lines can be paired per method.
    /// </summary>
    public  class KSEventDAO : KSDAOBase, IKSEventDAO
    {
        /// <summary>
        /// The four helper DAOs are built once per instance with the caller's logger and then
        /// reused. The queries and Web API DAOs back trigger loading, the connection DAO backs
        /// Submit SQL statements, and the Synergy DAO fills and saves its two deliverable kinds
        /// inside this class's load and save chains.
        /// </summary>
        private QueriesDAO _queriesDAO;
        private ConnectionDAO _connectionDAO;
        private WebAPIDAO _webapiDAO;
        private SynergyDAO _synergyDAO;

        //constructor
        public KSEventDAO(IKSLogger logger) : base(logger)
        {
            // Every entry, exit and error line from this class carries this name. _logger,
            // _connectionString and _ksVersion are not declared in this class and are inherited
            // from the base.
            _className = "KSEventDAO";
            // Each helper receives the same logger instance, so their log lines land in the same
            // log as this class's.
            _queriesDAO = new QueriesDAO(logger);
            _connectionDAO = new ConnectionDAO(logger);
            _webapiDAO = new WebAPIDAO(logger);
            _synergyDAO = new SynergyDAO(logger);
        }

        #region Methods

        /// <summary>
        /// Lists the events of one application. Errors are logged and swallowed, so a failure
        /// returns the rows read so far, possibly none, and never throws.
        /// </summary>
        public List<EventDefinition> GetListOfEvents(KS_Application app)
        {
            // methodName only labels the log lines. It plays no part in the query.
            string methodName = "GetListOfEvents";
            // The list is created before try, so it can be returned even when the query fails
            // part-way.
            List<EventDefinition> events = new List<EventDefinition>();
            _logger.EntryMessage(_className, methodName);
            // The reader and connection are declared outside try so that finally can release
            // whichever of them was created before an error.
            SqlDataReader sqlReader = null;
            SqlConnection con = null;

            try
            {
                // The connection string comes from the base class. This call and everything after
                // it sit inside try, so a connection failure is logged and swallowed like any
                // other error.
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getListOfEvents", con);
                // A null app throws NullReferenceException here, inside try, so the caller gets an
                // empty list and a logged error instead of an exception.
                command.Parameters.Add("@app_id", SqlDbType.Int).Value = app.Id;
                //execute query             
                sqlReader = command.ExecuteReader();

                // When no rows come back, the using block is skipped and the reader is closed by
                // the finally block instead.
                if (sqlReader.HasRows)
                {
                    // using disposes the reader as soon as the loop ends. The later Close in
                    // finally then runs on an already closed reader, which SqlDataReader permits.
                    using (sqlReader)
                    {
                        //read data and add to collection
                        while (sqlReader.Read())
                        {
                            // One EventDefinition is built per row. It carries only the list
                            // fields, and the full definition must be loaded through
                            // GetEventDefinition.
                            var eventDef = new EventDefinition();
                            // ApplicationID comes from the argument, not from the row, because the
                            // procedure is already filtered by @app_id.
                            eventDef.ApplicationID = app.Id;
                            // Unlike readInt, Convert.ToInt32 throws on a NULL ID or Priority.
                            // That exception ends the loop, and the rows added before it are what
                            // the caller receives.
                            eventDef.Id = Convert.ToInt32(sqlReader["ID"]);
                            // Calling ToString on a DBNull value yields an empty string, so NULL
                            // Description or Schedule columns become "" rather than throwing.
                            eventDef.Text = sqlReader["Description"].ToString();
                            eventDef.Priority = Convert.ToInt32(sqlReader["Priority"]);
                            eventDef.ScheduleDesc = sqlReader["Schedule"].ToString();
                            // This column is read in lower case through readBoolean with false as
                            // its fallback, unlike the direct indexer reads above.
                            eventDef.Active = readBoolean(sqlReader, "active", false);

                            events.Add(eventDef);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is only logged. Control falls through finally to the return below, so
                // callers cannot tell a failure from an application with no events.
                _logger.Error(_className, methodName, ex.ToString());

            }
            finally
            {
                //close reader
                if (sqlReader != null) { sqlReader.Close(); }

                // The connection is handed to CloseSQLConnection on every path, after the reader
                // has been closed.
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
            return events;
        }
        public List<Event> GetPendingApplicationEvents(int user_id, DateTime startDate, DateTime endDate)
        {
            string methodName = "GetPendingApplicationEvents";
            _logger.EntryMessage(_className, methodName);
            var events = new List<MitaVel.Event>();
            SqlDataReader sqlReader = null;
            SqlConnection con = null;

            try
            {
                // Each monitor list opens a fresh connection per call, and none of them shares it
                // with another method.
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getMonitorAppEvents", con);
                // @type selects the result set inside the shared procedure. The four monitor lists
                // pass "pending", "checked", "error" and "triggered", and each one maps the column
                // names its own result set uses.
                command.Parameters.Add("@type", SqlDbType.NVarChar).Value = "pending";
                // user_id is passed straight through. Which rows it matches is decided inside the
                // procedure.
                command.Parameters.Add("@user_id", SqlDbType.Int).Value = user_id;
                // The window is sent as two DateTime parameters. Whether the bounds are inclusive
                // is decided by the procedure, not here.
                command.Parameters.Add("@startDate", SqlDbType.DateTime).Value = startDate;
                command.Parameters.Add("@endDate", SqlDbType.DateTime).Value = endDate;
                //execute query             
                sqlReader = command.ExecuteReader();

                // With no rows, the empty list is returned and the reader is closed in finally.
                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        //read data and add to collection
                        while (sqlReader.Read())
                        {
                            MitaVel.Event ev = new MitaVel.Event();
                            // Missing or null numeric columns become -1 and strings become "".
                            // Callers can tell "absent" from a real zero this way.
                            ev.ID = readInt(sqlReader, "ID", -1);
                            // A fresh KS_Application is created for every row and only its Name is
                            // filled. Its Id and other members keep their defaults, so callers
                            // cannot look up the application by id from these rows.
                            ev.Application = new KS_Application();
                            ev.Application.Name = readString(sqlReader, "Application", "");

                            ev.Description = readString(sqlReader, "EventDescription", "");
                            ev.Priority = readInt(sqlReader, "Priority", -1);
                            // readDateTime takes no fallback argument, unlike the int, string and
                            // boolean readers used around it.
                            ev.Created_DT = readDateTime(sqlReader, "Created");
                            ev.Changed_DT = readDateTime(sqlReader, "Changed");
                            ev.Changed_User = readString(sqlReader, "ChangedBy", "");
                            // Status holds the numeric value of the "Error" column, with the same
                            // -1 fallback as the other integers.
                            ev.Status = readInt(sqlReader, "Error", -1);
                            // The column name here contains a space ("Error Message"), while the
                            // error list reads "ErrorMessage". Each list reads the name its own
                            // @type result set returns.
                            ev.ErrorMessage = readString(sqlReader, "Error Message", "");
                            // Complete is the flag that UpdateAppEventMonitorRow later sends back
                            // as @complete.
                            ev.Complete = readBoolean(sqlReader, "Complete", false);

                            events.Add(ev);
                        }
                    }
                }

                // Returning inside try still runs finally first, so the reader and connection are
                // closed before the caller receives the list.
                return events;
            }
            catch (Exception ex)
            {
                // The full exception text is logged before the exception is thrown on to the
                // caller.
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                // This Close matters when HasRows was false and the using block never ran.
                // Otherwise the reader is already closed.
                if (sqlReader != null) { sqlReader.Close(); }
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);

            }

        }
        /// <summary>
        /// Checked rows also carry the run time in seconds, with -1 when absent, and the creating
        /// user.
        /// </summary>
        public List<Event> GetCheckedApplicationEvents(int user_id, DateTime startDate, DateTime endDate)
        {
            string methodName = "GetCheckedApplicationEvents";
            _logger.EntryMessage(_className, methodName);
            var events = new List<MitaVel.Event>();
            SqlDataReader sqlReader = null;
            SqlConnection con = null;

            try
            {
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getMonitorAppEvents", con);
                // "checked" selects the result set that also carries Username and RunTimeSeconds.
                command.Parameters.Add("@type", SqlDbType.NVarChar).Value = "checked";
                command.Parameters.Add("@user_id", SqlDbType.Int).Value = user_id;
                command.Parameters.Add("@startDate", SqlDbType.DateTime).Value = startDate;
                command.Parameters.Add("@endDate", SqlDbType.DateTime).Value = endDate;
                //execute query             
                sqlReader = command.ExecuteReader();


                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        //read data and add to collection
                        while (sqlReader.Read())
                        {
                            // Checked rows set no Status, ErrorMessage or Complete, so those keep
                            // whatever defaults a new Event has.
                            MitaVel.Event ev = new MitaVel.Event();
                            ev.ID = readInt(sqlReader, "ID", -1);
                            ev.Application = new KS_Application();
                            ev.Application.Name = readString(sqlReader, "Application", "");
                            ev.Description = readString(sqlReader, "EventDescription", "");
                            ev.Priority = readInt(sqlReader, "Priority", -1);
                            ev.Created_DT = readDateTime(sqlReader, "Created");
                            ev.Changed_DT = readDateTime(sqlReader, "Changed");
                            ev.Changed_User = readString(sqlReader, "ChangedBy", "");
                            // Created_User comes from the "Username" column of this result set.
                            // The pending list leaves it unset.
                            ev.Created_User = readString(sqlReader, "Username", "");
                            // RunTimeSeconds is copied as an int with -1 as its fallback, so a
                            // real run time of zero stays distinguishable from a missing one.
                            ev.Runtime = readInt(sqlReader, "RunTimeSeconds", -1);
                            events.Add(ev);
                        }
                    }

                }

                return events;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                if (sqlReader != null) { sqlReader.Close(); }
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);

            }

        }

        /// <summary>
        /// Error rows put the numeric error code into Status and the text into ErrorMessage.
        /// </summary>
        public List<Event> GetErrorApplicationEvents(int user_id, DateTime startDate, DateTime endDate)
        {
            string methodName = "GetErrorApplicationEvents";

            _logger.EntryMessage(_className, methodName);
            var events = new List<MitaVel.Event>();
            SqlDataReader sqlReader = null;
            SqlConnection con = null;

            try
            {
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getMonitorAppEvents", con);
                // "error" selects the result set whose message column is named "ErrorMessage"
                // without a space.
                command.Parameters.Add("@type", SqlDbType.NVarChar).Value = "error";
                command.Parameters.Add("@user_id", SqlDbType.Int).Value = user_id;
                command.Parameters.Add("@startDate", SqlDbType.DateTime).Value = startDate;
                command.Parameters.Add("@endDate", SqlDbType.DateTime).Value = endDate;
                //execute query             
                sqlReader = command.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        //read data and add to collection
                        while (sqlReader.Read())
                        {
                            // Error rows fill the widest set of fields of the four lists: error
                            // code and text, both users, both timestamps and the completion flag.
                            MitaVel.Event ev = new MitaVel.Event();
                            ev.ID = readInt(sqlReader, "ID", -1);
                            // The numeric error code is read into Status before the text, and both
                            // fall back to -1 and "" respectively.
                            ev.Status = readInt(sqlReader, "Error", -1);
                            ev.ErrorMessage = readString(sqlReader, "ErrorMessage", "");
                            ev.Application = new KS_Application();
                            ev.Application.Name = readString(sqlReader, "Application", "");
                            ev.Description = readString(sqlReader, "EventDescription", "");
                            ev.Priority = readInt(sqlReader, "Priority", -1);
                            ev.Created_DT = readDateTime(sqlReader, "Created");
                            ev.Changed_DT = readDateTime(sqlReader, "Changed");
                            ev.Changed_User = readString(sqlReader, "ChangedBy", "");
                            // As in the checked list, the creating user comes from "Username".
                            ev.Created_User = readString(sqlReader, "Username", "");
                            ev.Complete = readBoolean(sqlReader, "Complete", false);

                            events.Add(ev);
                        }
                    }
                }

                return events;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                if (sqlReader != null) { sqlReader.Close(); }
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Triggered rows carry the delivery package that was produced. Column names here use
        /// spaces ("Event Description", "Message Text") because this result set names them that
        /// way.
        /// </summary>
        public List<Event> GetTriggeredApplicationEvents(int user_id, DateTime startDate, DateTime endDate)
        {
            string methodName = "GetTriggeredApplicationEvents";
            _logger.EntryMessage(_className, methodName);
            var events = new List<MitaVel.Event>();
            SqlDataReader sqlReader = null;
            SqlConnection con = null;

            try
            {
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getMonitorAppEvents", con);
                // "triggered" selects the result set with the delivery package columns, whose
                // names contain spaces.
                command.Parameters.Add("@type", SqlDbType.NVarChar).Value = "triggered";
                command.Parameters.Add("@user_id", SqlDbType.Int).Value = user_id;
                command.Parameters.Add("@startDate", SqlDbType.DateTime).Value = startDate;
                command.Parameters.Add("@endDate", SqlDbType.DateTime).Value = endDate;
                //execute query             
                sqlReader = command.ExecuteReader();


                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        //read data and add to collection
                        while (sqlReader.Read())
                        {
                            MitaVel.Event ev = new MitaVel.Event();
                            // Triggered rows set no Status, ErrorMessage or Complete. Instead they
                            // carry the package and the unique value that triggered them.
                            ev.ID = readInt(sqlReader, "ID", -1);

                            ev.Application = new KS_Application();
                            ev.Application.Name = readString(sqlReader, "Application", "");
                            // This is the one list that reads the description from "Event
                            // Description" with a space. The other three read "EventDescription".
                            ev.Description = readString(sqlReader, "Event Description", "");
                            ev.Priority = readInt(sqlReader, "Priority", -1);
                            // Each row gets its own Package, whose message texts come from the
                            // email, pager, fax and SMS columns of that row.
                            ev.AppEventPackage = new Package();
                            ev.AppEventPackage.Subject = readString(sqlReader, "Subject", "");
                            // The email body is stored as HTML. The monitor list shows it with the
                            // tags stripped.
                            ev.AppEventPackage.Message = StringUtility.GetMessageWithoutHtmlTag(readString(sqlReader, "Message Text", ""));
                            // Pager, fax and SMS texts are copied as stored. Only the email body
                            // goes through tag stripping.
                            ev.AppEventPackage.Page_Message = readString(sqlReader, "Pager Message", "");
                            ev.AppEventPackage.Fax_Message = readString(sqlReader, "Fax Comments", "");
                            ev.AppEventPackage.SMS_Message = readString(sqlReader, "Sms Message", "");
                            // Section and SectionID are filled from "Source" and "Source ID", with
                            // -1 when no value is read.
                            ev.AppEventPackage.Section = readInt(sqlReader, "Source", -1);
                            ev.AppEventPackage.SectionID = readInt(sqlReader, "Source ID", -1);
                            ev.Created_DT = readDateTime(sqlReader, "Created");
                            ev.Changed_DT = readDateTime(sqlReader, "Changed");
                            ev.Changed_User = readString(sqlReader, "ChangedBy", "");
                            // UniqueColumn here holds the row's "Unique Column" value, which the
                            // shown code only copies through.
                            ev.UniqueColumn = readString(sqlReader, "Unique Column", "");

                            events.Add(ev);
                        }
                    }

                }
                return events;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                if (sqlReader != null) { sqlReader.Close(); }
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);

            }
        }

        /// <summary>
        /// Deletes monitor rows by id. idsToDelete is a comma-separated list such as "12,15,40". It
        /// is turned into a one-column int table and passed as a table-valued parameter.
        /// </summary>
        public int DeleteApplicationEventsRecords(string idsToDelete)
        {
            string methodName = "DeleteApplicationEventsRecords";
            // result starts at -1, but the only return sits after ExecuteNonQuery. Every failure
            // leaves through the rethrow instead of returning this value.
            int result = -1;
            SqlConnection con = null;

            try
            {
                // The entry is logged inside try, so even the validation exception below is paired
                // with the ExitMessage in finally.
                _logger.EntryMessage(_className, methodName);

                // An empty or blank list is rejected before any connection is opened.
                if (string.IsNullOrWhiteSpace(idsToDelete))
                {
                    // The message mentions a number, but this branch fires only for a null, empty
                    // or whitespace-only list. Bad pieces fail later, in Convert.ToInt32.
                    throw new Exception("Event Id is not a valid number.");
                }

                // Convert comma-separated string to DataTable object
                var idListInStringFormatList = idsToDelete.Split(',').ToList();
                var idListInIntFormatDataTable = new DataTable();
                // Split returns at least one element, so this branch runs for every string that
                // passed the blank check and the id column is always defined.
                if (idListInStringFormatList.Count > 0)
                {
                    idListInIntFormatDataTable.Columns.Add("id", typeof(int));
                    // Split keeps empty pieces, so "12,,15" or a trailing comma as in "12," yields
                    // a "" piece that Convert.ToInt32 rejects with a FormatException.
                    for (int i = 0; i < idListInStringFormatList.Count(); i++)
                    {
                        // Every piece must parse as an int. "12, x" throws a FormatException here,
                        // before the delete runs, so nothing is partially deleted. Surrounding
                        // spaces such as " 15" still parse.
                        idListInIntFormatDataTable.Rows.Add(Convert.ToInt32(idListInStringFormatList[i]));
                    }
                }

                // The connection is opened only after every id has parsed, so a malformed list
                // never reaches the database.
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.deleteApplicationEventsRecords", con);
                // AddWithValue with a DataTable makes this a structured parameter. The column
                // layout ("id" int) must match the table type the procedure declares.
                command.Parameters.AddWithValue("@idsToDelete", idListInIntFormatDataTable);

                // ExecuteNonQuery returns the affected-row count the server reports, and that
                // count goes back to the caller unchanged.
                result = command.ExecuteNonQuery();

                return result;
            }
            catch (Exception ex)
            {
                // This overload passes the exception object itself rather than its ToString text.
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }

        }

        /// <summary>
        /// Returns the events of a user together with whether the given email account is subscribed
        /// to each one. Errors are logged and the partial list is returned instead of thrown.
        /// </summary>
        public List<EventSubscription> GetEvents(int userId, int emailId)
        {
            string methodName = "GetEvents";
            // The list is created before try so that the catch can return whatever was collected.
            List<EventSubscription> events = new List<EventSubscription>();
            _logger.EntryMessage(_className, methodName);
            SqlDataReader sqlReader = null;
            SqlConnection con = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                // The procedure is given both ids. Which events come back for @user_id, and how
                // @email_id shapes emailSub, is decided inside it.
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getEventsByUserId", con);
                command.Parameters.Add("@user_id", SqlDbType.Int).Value = userId;
                command.Parameters.Add("@email_id", SqlDbType.Int).Value = emailId;



                //execute query             
                sqlReader = command.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        //read data and add to collection
                        while (sqlReader.Read())
                        {
                            // An emailSub of exactly 1 gives true. Any other value, including the
                            // -1 fallback used when no value is read, gives false. Both
                            // subscription flags use this same test.
                            var eventSubs = new EventSubscription
                            {
                                EventID = readInt(sqlReader, "EventID", -1),
                                EventDescription = readString(sqlReader, "description", ""),
                                Application = readString(sqlReader, "application", ""),
                                Active = readBoolean(sqlReader, "active", false),
                                EmailSubscribed = readInt(sqlReader, "emailSub", -1) == 1 ? true : false,
                                IsSenderInEvent = readInt(sqlReader, "emailSub", -1) == 1 ? true : false
                            };
                            // Each subscription row is independent, so one bad row ends the loop
                            // but keeps the rows already added.
                            events.Add(eventSubs);
                        }
                    }
                }
                return events;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                // Returning from catch still runs finally, so the reader and connection are closed
                // before the partial list goes back.
                return events;
            }
            finally
            {
                //close reader
                if (sqlReader != null) { sqlReader.Close(); }

                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Points an event at a different sender email account. It returns the scalar from the
        /// procedure, or 0 when the call fails, because the exception is swallowed.
        /// </summary>
        public int UpdateSenderOnEvent(int eventId, int emailId)
        {
            string methodName = "UpdateSenderOnEvent";
            _logger.EntryMessage(_className, methodName);
            SqlConnection con = null;
            // id stays 0 when the call throws. This is also the value Convert.ToInt32 gives for a
            // null scalar, so 0 alone does not tell failure from an empty reply.
            int id = 0;
            try
            {
                _logger.EntryMessage(_className, methodName);
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.updateEmailIdInSqlalert", con);
                // The event id selects the row to update and the email id is the account written
                // into it. Neither is checked here.
                command.Parameters.Add("@event_id", SqlDbType.Int).Value = eventId;
                command.Parameters.Add("@email_id", SqlDbType.Int).Value = emailId;

                // ExecuteScalar returns null when the procedure yields no result row, and
                // Convert.ToInt32(null) turns that into 0. A DBNull scalar throws
                // InvalidCastException instead, which the catch logs, again leaving 0.
                id = Convert.ToInt32(command.ExecuteScalar());
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the method returns normally with id 0.
                _logger.Error(_className, methodName, ex.ToString());

            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);

            }
            return id;
        }

        /// <summary>
        ///     Retrieves an Event Definition (by ID) in a lazy manner (i.e. only the first few details of the Event Definition are retrieved) and returns it.
        /// </summary>
        /// <param name="ev">EventDefinition Object being filled with an Id</param>
        /// <returns>The rest of details of the EventDefintion (not sent through the object)</returns>
        public EventDefinition GetEventDefinition(EventDefinition ev)
        {
            // The caller supplies ev with Id set. The same object is filled in place and returned,
            // so the caller's reference already holds the loaded values.
            string methodName = "GetEventDefinition";
            SqlDataReader sqlReader = null;
            // A SubscriberDAO is built per call with this class's logger. It is handed only ev,
            // not con.
            SubscriberDAO subDAO = new SubscriberDAO(_logger);
            SqlConnection con = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                // MARS is required. While the outer reader below is still open, the deliverable,
                // subscriber and dependency loaders run further commands on this same connection.
                // Without it those calls fail with an open-DataReader error.
                con = KSSQLHelper.GetSqlConnection(this._connectionString + ";MultipleActiveResultSets=True");
                // The procedure runs on the MARS connection opened above, and every nested loader
                // below receives this same con.
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getEventDefinition", con);
                // A null ev throws here, inside try, and that exception is logged and rethrown to
                // the caller.
                command.Parameters.Add("@event_id", SqlDbType.Int).Value = ev.Id;

                //execute query             
                sqlReader = command.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    // The whole mapping runs once per row read. ev's lists (deliverables, advanced
                    // subscribers, specific delivers and dependencies) therefore gain one batch
                    // for each row returned, while scalar fields end with the last row's values.
                    using (sqlReader)
                    {
                        //read data and add to collection
                        while (sqlReader.Read())
                        {
                            // Fields are read by column name, so the order of the reads below does
                            // not depend on the procedure's column order.
                            ev.Text = readString(sqlReader, "description", "");
                            ev.Lookup = readString(sqlReader, "lookup", "");
                            ev.Priority = readInt(sqlReader, "priority", -1);
                            ev.Active = readBoolean(sqlReader, "active", false);
                            ev.CopyReports = readBoolean(sqlReader, "copy_reports", false);
                            ev.Repeat = readBoolean(sqlReader, "repeat", false);
                            // TriggerOrBehavior, GetAllResults and ReUse are plain flags that
                            // SaveEventDefinition later writes back one to one.
                            ev.TriggerOrBehavior = readBoolean(sqlReader, "trigger_or_behavior", false);
                            ev.GetAllResults = readBoolean(sqlReader, "get_all_results", false);
                            // ReUse is the flag SaveEventDefinition checks after commit to decide
                            // whether to call GetLastEventCheckedDetailsInMonitorIfHasTheOption.
                            ev.ReUse = readBoolean(sqlReader, "reuse", false);
                            ev.Notes = readString(sqlReader, "notes", "");
                            ev.CreateDate = readDateTime(sqlReader, "created_dt");
                            ev.CreatedBy = readString(sqlReader, "created_user", "");
                            ev.ModifiedDate = readDateTime(sqlReader, "changed_dt");
                            ev.ModifiedBy = readString(sqlReader, "changed_user", "");
                            // The version strings are copied as stored. Saving sends _ksVersion
                            // rather than these values.
                            ev.Created_version = readString(sqlReader, "created_version", "");
                            ev.Modified_version = readString(sqlReader, "changed_version", "");
                            // ev.Application, ev.EventSchedule and the list members are written
                            // without null checks, so EventDefinition must create them before this
                            // method runs.
                            ev.Application.Id = readInt(sqlReader, "application_id", -1);
                            ev.Application.Text = readString(sqlReader, "application", "");
                            ev.Application.ConnectionId = readInt(sqlReader, "connection_id", -1);
                            // LastChecked is read from the event row and is not written by
                            // SaveEventDefinition.
                            ev.LastChecked = readDateTime(sqlReader, "LastChecked");
                            // The UseQueryScript flag read here is later sent as @usequeryscript
                            // when FillEventTriggers queries the triggers.
                            ev.UseQueryScript = readBoolean(sqlReader, "usequeryscript", false);
                            ev.CopyFiles = readBoolean(sqlReader, "copy_files", false);

                            // This must run while the current row is readable, because several
                            // deliverables are read from columns of this same row.
                            FillEventDeliverables(sqlReader, ev, con);

                            //Set User Subscribers
                            ev.UserSubs = subDAO.GetEventUserSubscribers(ev);

                            //Set Computer Subscribers
                            ev.ComputerSubs = subDAO.GetEventComputerSubscribers(ev);

                            //*************************
                            //Set Advanced Subscribers
                            //External Targets Field and internal copy/email/fax/txt bits - User
                            var advSubU = new SubscriberUser();
                            // Advanced subscribers use fixed ids: 1 is the user lookup and 2 is
                            // the group lookup. The save path tells them apart by IsGroup, not by
                            // these ids.
                            advSubU.Id = 1;
                            // The user lookup is added before the group lookup.
                            // SaveEventDefinition later picks the parameter set for each one by
                            // IsGroup, not by position or Id.
                            advSubU.SubscriberType = SubscriberTypes.User;
                            // DatabaseField is written without a null check, so a new
                            // SubscriberUser must already hold one.
                            advSubU.DatabaseField.Text = readString(sqlReader, "internal_target_u", "");
                            // The lookup's delivery flags come from the "_u" columns of the event
                            // row, each with false as its fallback.
                            advSubU.Email = readBoolean(sqlReader, "internal_email_u", false);
                            advSubU.Copy = readBoolean(sqlReader, "internal_copy_u", false);
                            advSubU.Fax = readBoolean(sqlReader, "internal_fax_u", false);
                            // Fax is read into the lookup here, and the save path sends only the
                            // email, copy, webcast, IM and SMS flags for these entries.
                            advSubU.Webcast = readBoolean(sqlReader, "internal_webcast_u", false);
                            advSubU.IM = readBoolean(sqlReader, "internal_im_u", false);
                            advSubU.SMS = readBoolean(sqlReader, "internal_sms_u", false);
                            ev.AdvancedSubsDbLookups.Add(advSubU);
                            //External Targets Field and internal copy/email/fax/txt bits - Group
                            var advSubG = new SubscriberUser();
                            advSubG.Id = 2;
                            // The group entry is typed UserGroup, and on save its values go to the
                            // "_g" parameters.
                            advSubG.SubscriberType = SubscriberTypes.UserGroup;
                            advSubG.DatabaseField.Text = readString(sqlReader, "internal_target_g", "");
                            advSubG.Email = readBoolean(sqlReader, "internal_email_g", false);
                            advSubG.Copy = readBoolean(sqlReader, "internal_copy_g", false);
                            advSubG.Fax = readBoolean(sqlReader, "internal_fax_g", false);
                            advSubG.Webcast = readBoolean(sqlReader, "internal_webcast_g", false);
                            advSubG.IM = readBoolean(sqlReader, "internal_im_g", false);
                            advSubG.SMS = readBoolean(sqlReader, "internal_sms_g", false);
                            ev.AdvancedSubsDbLookups.Add(advSubG);

                            // SpecificDeliver ids are fixed per kind: 1 email, 2 CC, 3 BCC, 5
                            // webcast, 6 SMS. The save path picks each parameter by DeliverType,
                            // so these ids are not sent.
                            SpecificDeliver specDelivTemp = new SpecificDeliver();

                            //Email Specific Delivers
                            specDelivTemp.Id = 1;
                            // DatabaseField.Text here names the column of trigger results that
                            // holds the address, and the value is saved back as @email_address.
                            specDelivTemp.DatabaseField.Text = readString(sqlReader, "email_address", "");
                            specDelivTemp.DeliverType = SpecificDeliver.SpecificDeliverTypes.Email;
                            // Contains is a fixed descriptive text per kind and is not read from
                            // the row.
                            specDelivTemp.Contains = "Contains Email Address to send to";
                            ev.SpecificDelivers.Add(specDelivTemp);

                            specDelivTemp = new SpecificDeliver();
                            specDelivTemp.Id = 2;
                            specDelivTemp.DatabaseField.Text = readString(sqlReader, "email_cc", "");
                            specDelivTemp.DeliverType = SpecificDeliver.SpecificDeliverTypes.CC;
                            specDelivTemp.Contains = "Contains Email CC Address to send to";
                            ev.SpecificDelivers.Add(specDelivTemp);

                            specDelivTemp = new SpecificDeliver();
                            specDelivTemp.Id = 3;
                            specDelivTemp.DatabaseField.Text = readString(sqlReader, "email_bcc", "");
                            specDelivTemp.DeliverType = SpecificDeliver.SpecificDeliverTypes.BCC;
                            specDelivTemp.Contains = "Contains Email BCC Address to send to";
                            ev.SpecificDelivers.Add(specDelivTemp);

                            // These two flags live on the event itself and are saved back through
                            // the include_*_advanced_subscriber parameters.
                            ev.IncludeCCAdvancedSubscriber = readBoolean(sqlReader, "include_cc_advanced_subscriber", false);
                            ev.IncludeBCCAndvancedSubscriber = readBoolean(sqlReader, "include_bcc_advanced_subscriber", false);


                            //Webcast Specific Delivers
                            specDelivTemp = new SpecificDeliver();
                            specDelivTemp.Id = 5;
                            // The webcast specific deliver reads "webcast_name" and is written
                            // back as @webcast_name.
                            specDelivTemp.DatabaseField.Text = readString(sqlReader, "webcast_name", "");
                            specDelivTemp.DeliverType = SpecificDeliver.SpecificDeliverTypes.Webcast;
                            specDelivTemp.Contains = "Contains WebCasting Name for web delivery";
                            ev.SpecificDelivers.Add(specDelivTemp);

                            //SMS Specific Delivers
                            specDelivTemp = new SpecificDeliver();
                            specDelivTemp.Id = 6;
                            // The SMS number column is read here, separately from the SMS
                            // deliverable rows that FillSMSDeliverable loads.
                            specDelivTemp.DatabaseField.Text = readString(sqlReader, "sms_number", "");
                            specDelivTemp.DeliverType = SpecificDeliver.SpecificDeliverTypes.SMS;
                            specDelivTemp.Contains = "Contains SMS Text Number to dial";
                            // The dependency loader called next runs a nested command on con while
                            // this reader still holds the event row, and it swallows its own
                            // errors.
                            ev.SpecificDelivers.Add(specDelivTemp);

                            //Set Dependencies of event
                            SetDependenciesForEvent(ev, con);

                            //Get Scheduled times if available
                            ev.ScheduleType = readInt(sqlReader, "schedule_type", -1);
                            // ScheduleType is read just above whether or not a schedule is linked.
                            // With no link, schedule_id gives -1 or 0 and the block below is
                            // skipped.
                            ev.EventSchedule.Id = readInt(sqlReader, "schedule_id", -1);
                            // Schedule columns are read only when a schedule is linked
                            // (schedule_id > 0). Otherwise EventSchedule keeps its defaults apart
                            // from Id.
                            if (ev.EventSchedule.Id > 0)
                            {
                                ev.EventSchedule.Text = readString(sqlReader, "sc_desc", "");
                                ev.EventSchedule.Active = readBoolean(sqlReader, "sc_active", false);
                                // Frequency is kept as the stored string. This method does not
                                // interpret it.
                                ev.EventSchedule.Frequency = readString(sqlReader, "sc_freq", "");
                                ev.EventSchedule.Annual_day = readInt(sqlReader, "sc_annual_day", -1);
                                ev.EventSchedule.Week_Day = readInt(sqlReader, "sc_week_day", -1);
                                ev.EventSchedule.Month_Day = readInt(sqlReader, "sc_month_day", -1);
                                ev.EventSchedule.Daily_Time = readDateTime(sqlReader, "sc_daily_time");
                                ev.EventSchedule.Annual_date = readDateTime(sqlReader, "sc_annual_dt");
                                ev.EventSchedule.Minutes = readInt(sqlReader, "sc_minutes", -1);
                                // Days_7 and Months_12 are copied as the stored strings, without
                                // splitting.
                                ev.EventSchedule.Days_7 = readString(sqlReader, "sc_days", "");
                                ev.EventSchedule.Months_12 = readString(sqlReader, "sc_months", "");
                                ev.EventSchedule.First_date = readDateTime(sqlReader, "sc_first_dt");
                                ev.EventSchedule.Start_Time = readDateTime(sqlReader, "sc_start_time");
                                ev.EventSchedule.End_Time = readDateTime(sqlReader, "sc_end_time");
                                ev.EventSchedule.Notes = readString(sqlReader, "sc_notes", "");
                                ev.EventSchedule.Notes_show = readString(sqlReader, "sc_notes_show", "");
                                ev.EventSchedule.CreateDate = readDateTime(sqlReader, "sc_created_dt");
                                ev.EventSchedule.CreatedBy = readString(sqlReader, "sc_created_user", "");
                                ev.EventSchedule.ModifiedDate = readDateTime(sqlReader, "sc_changed_dt");
                                ev.EventSchedule.ModifiedBy = readString(sqlReader, "sc_changed_user", "");
                                ev.EventSchedule.Created_version = readString(sqlReader, "sc_created_version", "");
                                ev.EventSchedule.Modified_version = readString(sqlReader, "sc_changed_version", "");

                                // The holidays flag is read only inside this block, even though
                                // its column name has no "sc_" prefix, so an event with no
                                // schedule keeps the default Holidays value.
                                ev.EventSchedule.Holidays = readBoolean(sqlReader, "holidays", false);
                            }

                            // UniqueColumn and UniqueType are read after the schedule, so they are
                            // set whether or not a schedule exists.
                            ev.UniqueColumn = readString(sqlReader, "unique_column", "");
                            // UniqueType is copied as an int with -1 as the fallback. The save
                            // path later recomputes it from the triggers.
                            ev.UniqueType = readInt(sqlReader, "unique_type", -1);
                        }
                    }
                }
                //close reader
                if (sqlReader != null) { sqlReader.Close(); }

                // Triggers are queried only after the event reader is closed, and they are queried
                // even when the id matched no row. In that case ev.UseQueryScript keeps the value
                // the caller passed in.
                FillEventTriggers(ev, con);
            }
            catch (Exception ex)
            {
                // The full exception text is logged once here, after the nested loaders have
                // already logged their own failure.
                _logger.Error(_className, methodName, ex.ToString());
                // A bare throw keeps the original stack trace. Callers receive the raw database or
                // parse error.
                throw;
            }
            finally
            {
                // con is closed only here, after the triggers, because every nested loader above
                // was handed this same connection.
                KSSQLHelper.CloseSQLConnection(con);
                con = null;
                _logger.ExitMessage(_className, methodName);
            }
            // The returned reference is the same object the caller passed in.
            return ev;
        }

        /// <summary>
        /// Loads the events this event depends on. Errors are logged and swallowed, so a failure
        /// leaves ev.Dependencies partly filled and the rest of GetEventDefinition carries on.
        /// </summary>
        private void SetDependenciesForEvent(EventDefinition ev, SqlConnection con)
        {
            string methodName = "SetDependenciesForEvent";
            _logger.EntryMessage(_className, methodName);
            SqlDataReader sqlReader = null;

            try
            {
                // This runs on the connection GetEventDefinition opened, while its event reader is
                // still open, and without a transaction.
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getEventDependencies", con);
                command.Parameters.Add("@event_id", SqlDbType.Int).Value = ev.Id;
                //execute query             
                sqlReader = command.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        //read data and add to collection
                        while (sqlReader.Read())
                        {
                            var dep = new Dependency();
                            // dep.Id is the dependency row's own id. The depended-on event's id
                            // goes into temDep.Id.
                            dep.Id = readInt(sqlReader, "id", -1);
                            // Each dependency gets its own EventDefinition. The columns describe
                            // the other event, and writing them into ev would overwrite the event
                            // being loaded.
                            var temDep = new EventDefinition(); //added this new event inorder not to mess up ev.Text
                            // Only a summary of the other event is built here: its application,
                            // name, schedule type, priority and connection id. It is not loaded
                            // through GetEventDefinition.
                            temDep.Application.Id = readInt(sqlReader, "app_id", -1);
                            temDep.Application.Text = readString(sqlReader, "app_name", "");
                            // dep_event_id is the id of the event this one depends on.
                            // SaveDependencies later sends it back as @sqlalert_id.
                            temDep.Id = readInt(sqlReader, "dep_event_id", -1);
                            temDep.Text = readString(sqlReader, "dep_event_name", "");
                            temDep.ScheduleType = readInt(sqlReader, "schedule_type", -1);
                            temDep.Priority = readInt(sqlReader, "priority", -1);
                            temDep.ConnectionID = readInt(sqlReader, "connection_id", -1);
                            dep.EventDefinition = temDep;
                            // Dependencies are appended, so loading into an ev that already holds
                            // dependencies adds to them.
                            ev.Dependencies.Add(dep);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged but not rethrown, so GetEventDefinition carries on with
                // whatever dependencies were added.
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                //close reader
                if (sqlReader != null && !sqlReader.IsClosed) { sqlReader.Close(); }

                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Builds ev.Deliverables in a fixed order, and each filler returns the next free order
        /// number. For example, email present, SMS rows absent and two reports gives Email=1,
        /// Report=2, Report=3. The sequence numbers therefore depend on this call order, and
        /// reordering the calls renumbers saved deliverables.
        /// </summary>
        private void FillEventDeliverables(SqlDataReader dataReader, EventDefinition ev, SqlConnection con)
        {
            string methodName = "SetEventDeliverables";
            int order;
            // Order numbers start at 1, and each filler returns the number the next deliverable
            // will get.
            order = 1;
            try
            {
                // The fillers called here read email, SMS provider, webcast, create-file,
                // run-program, submit-SQL and run-script values from dataReader, so this method
                // must run while that reader is positioned on the event row.
                _logger.EntryMessage(_className, methodName);

                //Fill E-mail Deliverable
                order = FillEmailDeliverable(dataReader, ev, order, con);
                //Fill SMS Deliverable
                order = FillSMSDeliverable(dataReader, ev, order, con);
                //Fill File Deliverable
                order = FillFileDeliverable(ev, order, con);
                //Fill Webcast Deliverable
                order = FillWebcastDeliverable(dataReader, ev, order, con);
                //Fill Other Deliverables
                order = FillCreateFileDeliverable(dataReader, ev, order, con);
                // Run Program and Submit SQL unpack '\x01'-separated strings from the event row. A
                // deliverable is added only when the column holds a non-empty string.
                order = FillRunProgramDeliverable(dataReader, ev, order, con);
                // Submit SQL loads each statement's connection through ConnectionDAO, so a bad
                // connection id fails the whole load.
                order = FillSubmitSQLDeliverable(dataReader, ev, order, con);
                // The Synergy fillers take only ev and order. They do not receive dataReader or
                // con.
                order = _synergyDAO.FillSynergyDeliverable(ev, order);
                order = _synergyDAO.FillSynergyDocDeliverable(ev, order);
                // Run Basic Script comes after the Synergy deliverables and before the per-row
                // reports and Web API deliverables, which are numbered last.
                order = FillRunBasicScriptDeliverable(dataReader, ev, order, con);

                //Fill Reports/Charts
                order = FillReportOrChartDeliverables(ev, order, con);

                //Fill Web Apis
                order = FillWebApiDeliverable(ev, order, con);

            }
            catch (Exception ex)
            {
                // Any filler exception is logged again here and passed up, so GetEventDefinition
                // fails as a whole instead of returning a partly filled list.
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
        }


        /// <summary>
        /// The "runscript" column holds script ids joined by '\x01' with a trailing separator. For
        /// example, "4\x017\x01" splits to ["4","7",""]. The loop stops one short of the end, so
        /// ids 4 and 7 are used and the empty tail is skipped.
        /// </summary>
        private int FillRunBasicScriptDeliverable(SqlDataReader dataReader, EventDefinition ev, int order, SqlConnection con)
        {
            string methodName = "FillRunBasicScriptDeliverable";
            SqlDataReader sqlReader = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                // The column is read from the outer event row, not from this method's own reader.
                var dbString = readString(dataReader, "runscript", "");
                var dbScripts = new List<string>();
                // readString returns the "" default for a null column. "" splits to one empty
                // element, the loop then adds no rows, and the procedure receives an empty table.
                if (dbString != null)
                {
                    dbScripts = dbString.Split('\x01').ToList();
                }

                // Split always returns at least one element, so this condition holds for every
                // string, including the "" fallback.
                if (dbScripts.Count() > 0)
                {
                    // Convert list object to DataTable object
                    var idListInIntFormatDataTable = new DataTable();

                    idListInIntFormatDataTable.Columns.Add("id", typeof(int));
                    // For "4\x017" without a trailing separator, the loop stops at index 0 and
                    // only id 4 is used, so the stored string must end with the separator.
                    for (int i = 0; i < dbScripts.Count() - 1; i++)
                    {
                        // Each id piece must parse as an int, and a non-numeric piece throws
                        // FormatException, which aborts the whole definition load.
                        idListInIntFormatDataTable.Rows.Add(Convert.ToInt32(dbScripts[i]));
                    }
                    // This nested command runs on con while the event reader is still open.
                    SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getRunBasicScriptsOfEventAction", con);
                    command.Parameters.AddWithValue("@list", idListInIntFormatDataTable);
                    //execute query             
                    sqlReader = command.ExecuteReader();

                    // When the procedure returns no scripts, no deliverable is added and order is
                    // returned unchanged.
                    if (sqlReader.HasRows)
                    {
                        using (sqlReader)
                        {
                            // All scripts go into one deliverable, which gets a single order
                            // number.
                            var runScriptDeliverable = new RunBasicScriptDeliverable();
                            runScriptDeliverable.Text = "Run Basic Script";
                            //read data and add to collection
                            while (sqlReader.Read())
                            {
                                var realRunBasicScript = new RunBasicScript();
                                realRunBasicScript.Id = readInt(sqlReader, "id", -1);
                                realRunBasicScript.Name = readString(sqlReader, "name", "");
                                realRunBasicScript.Description = readString(sqlReader, "description", "");
                                realRunBasicScript.FileSpec = readString(sqlReader, "filespec", "");
                                // Scripts are added in the order the procedure returns them, not
                                // in the order of ids in the packed string.
                                runScriptDeliverable.RunBasicScripts.Add(realRunBasicScript);
                            }
                            runScriptDeliverable.DeliverableOrder = order;
                            ev.Deliverables.Add(runScriptDeliverable);
                            order++;
                            // The reader is closed explicitly inside using. Disposal at the end of
                            // the block then runs on a closed reader.
                            sqlReader.Close();
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
            // The returned value is order plus one when a deliverable was added, and the incoming
            // order otherwise.
            return order;
        }

        /// <summary>
        /// An email deliverable exists when a subject or message is stored, or when an email
        /// account is linked (email_id &gt; 0). All three are columns of the event row.
        /// </summary>
        private int FillEmailDeliverable(SqlDataReader dataReader, EventDefinition ev, int order, SqlConnection con)
        {
            string methodName = "GetEmailDeliverable";
            _logger.EntryMessage(_className, methodName);
            try
            {
                // "subject" and "message" are read twice, once for this test and once when copying
                // them below.
                if (!string.IsNullOrEmpty(readString(dataReader, "subject", "")) || !string.IsNullOrEmpty(readString(dataReader, "message", ""))
                    || readInt(dataReader, "email_id", -1) > 0) // <-- retreives from SQLALERTS
                {
                    // HasEmail is only set to true here. This method never clears it.
                    ev.HasEmail = true;
                    var emailDeliver = new EmailDeliverable();
                    // The email deliverable takes the first free number, which is 1 because it is
                    // the first filler called.
                    emailDeliver.DeliverableOrder = order;
                    emailDeliver.Text = "Email";
                    emailDeliver.MessageSubject = readString(dataReader, "subject", "");
                    emailDeliver.MessageText = readString(dataReader, "message", "");
                    // The plain-text flag is read before the message conversion because it decides
                    // whether that conversion runs.
                    emailDeliver.MessageIsPlainText = readBoolean(dataReader, "is_plain_text", false);
                    if (!string.IsNullOrEmpty(emailDeliver.MessageText))
                    {
                        // HTML bodies have their stored repeat markers turned back into editor
                        // tags on load. The save path applies the reverse conversion
                        // (UpdateMessageToReplaceCustomTags). Plain-text bodies are left untouched
                        // both ways.
                        if (!emailDeliver.MessageIsPlainText)
                            emailDeliver.MessageText = HTMLUtility.UpdateMessageToAddCustomRepeatTags(emailDeliver.MessageText);
                        else
                            emailDeliver.MessageText = emailDeliver.MessageText;
                    }

                    // The reports, wait and files flags default to false when no value is read.
                    emailDeliver.EmailReports = readBoolean(dataReader, "email_reports", false);
                    emailDeliver.EmailWait = readBoolean(dataReader, "email_wait", false);
                    emailDeliver.EmailFiles = readBoolean(dataReader, "email_files", false);
                    // A new KSEntity replaces any default EmailAccount. Only its Id and Text are
                    // filled from the row.
                    emailDeliver.EmailAccount = new KSEntity();
                    emailDeliver.EmailAccount.Id = readInt(dataReader, "email_id", -1);
                    emailDeliver.EmailAccount.Text = readString(dataReader, "email_desc", "");
                    // EmailReplyAddress comes from "smtpfromname", and SaveEventDefinition writes
                    // it back to @smtpfromname.
                    emailDeliver.EmailReplyAddress = readString(dataReader, "smtpfromname", "");
                    ev.Deliverables.Add(emailDeliver);
                    order++;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            return order;
        }

        /// <summary>
        /// SMS deliverables live in their own table, one row per deliverable with target_type 'S'.
        /// The provider and the wait flag, however, come from the event row (dataReader), not from
        /// those rows.
        /// </summary>
        private int FillSMSDeliverable(SqlDataReader dataReader, EventDefinition ev, int order, SqlConnection con)
        {
            string methodName = "FillSMSDeliverable";
            _logger.EntryMessage(_className, methodName);
            SqlDataReader sqlReader = null;

            try
            {

                // dbo.getEventDeliverables returns every deliverable row of the event. Rows of
                // other target types are passed over in the loop below.
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getEventDeliverables", con);
                command.Parameters.Add("@event_id", SqlDbType.Int).Value = ev.Id;

                //execute query             
                sqlReader = command.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        // Only rows with target_type "S" are taken. Other deliverable types in
                        // this result set are handled by their own fillers, for example 'A' for
                        // Web API.
                        while (sqlReader.Read())
                        {
                            if (readString(sqlReader, "target_type", "") == "S")
                            {
                                SMSDeliverable smsDeliv = new SMSDeliverable();
                                smsDeliv.Id = readInt(sqlReader, "deliverable_id", -1);
                                smsDeliv.Text = "SMS";
                                // These two values come from the outer event row, so every SMS
                                // deliverable built in one call shares the same provider and wait
                                // flag.
                                smsDeliv.ProviderId = readInt(dataReader, "sms_id", -1); //<-- retreives from SQLALERTS
                                smsDeliv.SmsWait = readBoolean(dataReader, "sms_wait", false);
                                // Details and parameters are loaded by nested commands on con
                                // while this reader and the event reader are still open.
                                smsDeliv.Details = FillDeliverableDetail(smsDeliv.Id, con);
                                smsDeliv.Parameters = FillDeliverableParam(smsDeliv.Id, con);
                                // Each SMS row gets its own order number, so two 'S' rows starting
                                // at order 2 take 2 and 3.
                                smsDeliv.DeliverableOrder = order;
                                // The message text is the second detail row (index 1). With fewer
                                // than two details, or a null value, the message is "".
                                smsDeliv.Message = smsDeliv.Details != null && smsDeliv.Details.Count > 1 && smsDeliv.Details[1].Value != null ? smsDeliv.Details[1].Value : string.Empty;
                                ev.Deliverables.Add(smsDeliv);
                                order++;
                            }
                        }
                        // The reader is closed after all rows are scanned, even when none had
                        // target_type "S".
                        sqlReader.Close();
                    }

                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
            return order;
        }

        /// <summary>
        /// All attached files go into one File deliverable with one order number. No rows means no
        /// deliverable, and HasFiles stays as it was.
        /// </summary>
        private int FillFileDeliverable(EventDefinition ev, int order, SqlConnection con)
        {
            string methodName = "GetFileDeliverable";
            _logger.EntryMessage(_className, methodName);
            SqlDataReader sqlReader = null;
            try
            {
                // The files are queried by event id on the shared connection while the event
                // reader is still open.
                SqlCommand command = KSSQLHelper. GetSqlCommand("dbo.getEventDefFiles", con);
                command.Parameters.Add("@event_id", SqlDbType.Int).Value = ev.Id;
                sqlReader = command.ExecuteReader();
                // Get all files related to queries of the condition set event
                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        // HasFiles is set before any row is read. A query with rows therefore
                        // marks the event as having files, even if reading them fails later.
                        ev.HasFiles = true;
                        var fileDeliver = new FileDeliverable();
                        fileDeliver.Text = "File";
                        while (sqlReader.Read())
                        {
                            // Each row becomes one FileDefinition. Its Id is the one
                            // SaveEventFileDeliverable sends back as @id and keeps in its
                            // keep-list.
                            FileDefinition file = new FileDefinition();
                            file.ASCII = readBoolean(sqlReader, "ascii", false);
                            file.Id = readInt(sqlReader, "id", -1);
                            file.Text = readString(sqlReader, "description", "");
                            file.FileName = readString(sqlReader, "filename", "");
                            fileDeliver.Files.Add(file);
                        }
                        // The order number is assigned after all files are read, and the whole
                        // file set takes that one number.
                        fileDeliver.DeliverableOrder = order;
                        ev.Deliverables.Add(fileDeliver);
                        order++;
                        sqlReader.Close();
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
            return order;
        }
        /// <summary>
        /// A webcast deliverable exists when a subject or message is stored, or when it reuses the
        /// email text.
        /// </summary>
        private int FillWebcastDeliverable(SqlDataReader dataReader, EventDefinition ev, int order, SqlConnection con)
        {
            string methodName = "FillWebcastDeliverable";

            try
            {
                _logger.EntryMessage(_className, methodName);
                // webcast_subject and webcast_message are read twice, once for this test and again
                // when they are copied below.
                if (!string.IsNullOrEmpty(readString(dataReader, "webcast_subject", "")) || !string.IsNullOrEmpty(readString(dataReader, "webcast_message", ""))
                    || readBoolean(dataReader, "webcast_use_email_text", false)) // <-- will retrieve from SQLALERTS
                {
                    WebcastDeliverable webcastDeliver = new WebcastDeliverable();
                    webcastDeliver.Text = "Webcast";
                    webcastDeliver.Subject = readString(dataReader, "webcast_subject", "");
                    webcastDeliver.Message = readString(dataReader, "webcast_message", "");
                    // Unlike the email filler, there is no plain-text flag here, so any non-empty
                    // webcast message goes through the tag conversion.
                    webcastDeliver.Message = (!string.IsNullOrEmpty(webcastDeliver.Message)) ? HTMLUtility.UpdateMessageToAddCustomRepeatTags(webcastDeliver.Message) : webcastDeliver.Message; // Replacing Tags for Message in WebcastDeliverable
                    // The files, reports and wait flags mirror the email ones and fall back to
                    // false.
                    webcastDeliver.WebcastFiles = readBoolean(dataReader, "webcast_files", false);
                    webcastDeliver.WebcastReports = readBoolean(dataReader, "webcast_reports", false);
                    webcastDeliver.WebcastWait = readBoolean(dataReader, "webcast_wait", false);
                    // Expiration days is a smallint column. The default -2 marks "not stored" and
                    // stays apart from -1.
                    webcastDeliver.ExpirationDays = readSmallInt(dataReader, "webcast_expdays", -2);
                    // BgColorCode is read as the stored string. On save only one character of it
                    // is sent.
                    webcastDeliver.BgColorCode = readString(dataReader, "webcast_bgcolor", "");
                    // UseEmailText is read both for the existence test above and here.
                    webcastDeliver.UseEmailText = readBoolean(dataReader, "webcast_use_email_text", false);
                    webcastDeliver.DeliverableOrder = order;
                    ev.Deliverables.Add(webcastDeliver);
                    order++;
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            return order;
        }

        /// <summary>
        /// A create-file deliverable exists when any of its four columns holds a value.
        /// </summary>
        private int FillCreateFileDeliverable(SqlDataReader dataReader, EventDefinition ev, int order, SqlConnection con)
        {
            string methodName = "FillCreateFileDeliverable";

            try
            {
                _logger.EntryMessage(_className, methodName);
                // Each of the four columns is read twice, once for this test and once when copying
                // below.
                if (!string.IsNullOrEmpty(readString(dataReader, "createfilespec", "")) || readBoolean(dataReader, "createfileappend", false)
                    || readBoolean(dataReader, "createfileoverwrite", false) || !string.IsNullOrEmpty(readString(dataReader, "createfiledata", ""))) // <-- will retrieve from SQLALERTS
                {
                    CreateFileDeliverable createFileDeliv = new CreateFileDeliverable();
                    createFileDeliv.Text = "Create File";
                    // Append and overwrite are two independent flags. Nothing here stops both from
                    // being true.
                    createFileDeliv.IsFileAppend = readBoolean(dataReader, "createfileappend", false);
                    // FileData is saved later as a Text parameter, so it may be longer than an
                    // NVarChar value.
                    createFileDeliv.FileData = readString(dataReader, "createfiledata", "");
                    createFileDeliv.FileSpec = readString(dataReader, "createfilespec", "");
                    createFileDeliv.IsFileOverwrite = readBoolean(dataReader, "createfileoverwrite", false);
                    createFileDeliv.DeliverableOrder = order;
                    ev.Deliverables.Add(createFileDeliv);
                    order++;
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            return order;
        }

        /// <summary>
        /// The "runprogram" column packs programs as groups of five '\x01'-separated fields: name,
        /// allow-multiple, command, wait, plus a fifth field that is not read. Flags use "-1" for
        /// true. For example, "A\x01-1\x01a.exe\x010\x01\x01" gives one program A that allows
        /// multiple runs and does not wait. The stored string must hold whole groups of five, or
        /// the index i+3 runs past the end.
        /// </summary>
        private int FillRunProgramDeliverable(SqlDataReader dataReader, EventDefinition ev, int order, SqlConnection con)
        {
            string methodName = "FillRunProgramDeliverable";

            try
            {
                _logger.EntryMessage(_className, methodName);
                var runProgRunprogram = readString(dataReader, "runprogram", "");
                // readString's fallback is "", so this check mainly skips events whose runprogram
                // column is empty.
                if (runProgRunprogram != null && runProgRunprogram != string.Empty)
                {
                    var runProgArray = runProgRunprogram.Split('\x01');

                    // Split always returns at least one element, so this branch runs for every
                    // non-empty string. A string with fewer than four pieces gives a deliverable
                    // with no programs.
                    if (runProgArray.Count() > 0)
                    {
                        var programDeliver = new RunProgramDeliverable();
                        programDeliver.Text = "Run Program";
                        // For the summary's example the split gives six pieces. i=0 passes (3 <
                        // 6), and i=5 fails (8 < 6), so exactly one program is read.
                        for (int i = 0; i + 3 < runProgArray.Count(); i = i + 5)
                        {
                            RunProgram rp = new RunProgram();
                            // The name and command are taken as stored, without trimming.
                            rp.RunProgramName = runProgArray[i];
                            // "-1" is the stored true value, and anything else is false.
                            rp.AllowMultiple = runProgArray[i + 1] == "-1" ? true : false;
                            rp.RunCommand = runProgArray[i + 2];
                            rp.RunWait = runProgArray[i + 3] == "-1" ? true : false;
                            programDeliver.RunPrograms.Add(rp);
                        }
                        // All programs share one deliverable and one order number.
                        programDeliver.DeliverableOrder = order;
                        ev.Deliverables.Add(programDeliver);
                        order++;
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
            return order;
        }

        /// <summary>
        /// The "submitsql" column packs statements as groups of four '\x01'-separated fields:
        /// connection id, script, wait-for-reports ("-1" = true), plus a fourth field that is not
        /// read. The first field must parse as an int.
        /// </summary>
        private int FillSubmitSQLDeliverable(SqlDataReader dataReader, EventDefinition ev, int order, SqlConnection con)
        {
            string methodName = "FillSubmitSQLDeliverable";

            try
            {
                _logger.EntryMessage(_className, methodName);
                var subSql = readString(dataReader, "submitsql", "");
                // As with runprogram, an empty column means no Submit SQL deliverable and order is
                // returned unchanged.
                if (subSql != null && subSql != string.Empty)
                {
                    var subArray = subSql.Split('\x01');

                    if (subArray.Count() > 0)
                    {
                        var subDel = new SubmitSqlDeliverable();
                        subDel.Text = "Submit SQL";
                        // The loop reads i+1 and i+2 with no bound check, so the piece count must
                        // hold whole groups. For example, "3\x01select 1\x01-1\x01" splits into
                        // four pieces and gives exactly one statement.
                        for (int i = 0; i < subArray.Count(); i = i + 4)
                        {
                            SubmitSQL subSQL = new SubmitSQL();
                            // Connection is written without a null check, so a new SubmitSQL must
                            // already hold one.
                            subSQL.Connection.Id = Convert.ToInt32(subArray[i]);
                            // Each statement's connection is reloaded with full details through
                            // ConnectionDAO, which uses its own connection.
                            subSQL.Connection = _connectionDAO.GetConnectionDetails(subSQL.Connection); //subArray[i] is ConnectionID, pulling connection details
                            // The script text is taken as stored, including any whitespace.
                            subSQL.SubmitSQLScript = subArray[i + 1];
                            subSQL.WaitForReports = subArray[i + 2] == "-1" ? true : false;
                            subDel.SqlStatements.Add(subSQL);
                        }
                        // All statements share one deliverable and one order number.
                        subDel.DeliverableOrder = order;
                        ev.Deliverables.Add(subDel);
                        order++;
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
            return order;
        }

        /// <summary>
        /// Each report or chart row becomes its own deliverable with its own order number.
        /// </summary>
        private int FillReportOrChartDeliverables(EventDefinition ev, int order, SqlConnection con)
        {
            string methodName = "FillReportOrChartDeliverables";
            SqlDataReader sqlReader = null;


            try
            {
                _logger.EntryMessage(_className, methodName);
                // The report query runs on the shared connection while the event reader is still
                // open.
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getEventReportsCharts", con);
                command.Parameters.Add("@event_id", SqlDbType.Int).Value = ev.Id;
                //execute query             
                sqlReader = command.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        // A single KSReportParameter instance is reused for every row and passed
                        // to its own setParameters.
                        var ksRp = new KSReportParameter();
                        //read data and add to collection
                        while (sqlReader.Read())
                        {
                            var reportDeliverable = new ReportDeliverable();
                            reportDeliverable.Report.Id = readInt(sqlReader, "id", -1);
                            // The integer "type" column is cast straight to ReportTypes, and that
                            // value decides the chart branch below.
                            reportDeliverable.Report.ReportType = (KSReportDefinitionBase.ReportTypes)readInt(sqlReader, "type", -1);
                            reportDeliverable.Report.Text = readString(sqlReader, "name", "");
                            reportDeliverable.Report.Description = readString(sqlReader, "description", "");
                            // The display text joins type, name and description with "- ". For a
                            // report named Sales with description Monthly, it reads "<type
                            // string>- Sales- Monthly".
                            reportDeliverable.Text = reportDeliverable.Report.ReportTypeString + "- " + reportDeliverable.Report.Text + "- " + reportDeliverable.Report.Description;
                            reportDeliverable.Report.DatabaseType = readInt(sqlReader, "databasetype", -1);
                            reportDeliverable.Report.Application.Text = readString(sqlReader, "application", "");
                            // These are the report column names. The chart branch below swaps
                            // them.
                            var paramNames = "parameter_names";
                            var paramTypes = "parameter_types";
                            var paramPrompts = "parameter_prompts";
                            // Charts keep their parameter metadata in different columns
                            // ("lastpnames", "reportparamTypes", "reportparamPrompts"). For
                            // charts, "parameter_types" holds the chart type, which replaces the
                            // description in the display text.
                            if (reportDeliverable.Report.ReportType == KSReportDefinitionBase.ReportTypes.Chart)
                            {
                                paramNames = "lastpnames";
                                paramTypes = "reportparamTypes";
                                paramPrompts = "reportparamPrompts";
                                // For charts, "parameter_types" is read under its own name only to
                                // get the chart type. The packed types themselves then come from
                                // "reportparamTypes".
                                var chartType = UtilityDAO.GetChartType(readString(sqlReader, "parameter_types", ""));
                                reportDeliverable.Text = reportDeliverable.Report.ReportTypeString + "- " + reportDeliverable.Report.Text + "- " + chartType;

                            }
                            // These values are read without trimming. The packed parameter strings
                            // keep their spacing, since padding may be part of a value.
                            var eventParamNames = readStringWithoutTrim(sqlReader, paramNames, "");
                            var paramTypesDB = readStringWithoutTrim(sqlReader, paramTypes, "");
                            var paramPromptsDB = readStringWithoutTrim(sqlReader, paramPrompts, "");
                            var paramValuesDB = readStringWithoutTrim(sqlReader, "parameter_values", "");
                            var paramDefaultDB = readStringWithoutTrim(sqlReader, "parameter_defaults", "");

                            // discreteOrRange is the one parameter string read with the trimming
                            // reader.
                            var discOrRange = readString(sqlReader, "discreteOrRange", "");

                            // The packed strings are handed to setParameters, which builds the
                            // parameter list on the report.
                            reportDeliverable.Report.ReportParameters = ksRp.setParameters(eventParamNames, paramTypesDB, paramDefaultDB, paramPromptsDB, paramValuesDB, ksRp, discOrRange);
                            // The deliverable's Id is the "reportparamid" row id, not the report's
                            // id. SaveReportDeliverable sends it as @id and keeps it in its
                            // keep-list.
                            reportDeliverable.Id = readInt(sqlReader, "reportparamid", -1);

                            // output_style is cast straight to ReportFormatEnum, with -1 as the
                            // fallback when no value is read.
                            reportDeliverable.Report.OutputFormat = (KSReportDefinitionBase.ReportFormatEnum)readInt(sqlReader, "output_style", -1);
                            reportDeliverable.Report.PrintFileName = readString(sqlReader, "printfilename", "");
                            reportDeliverable.DeliverableOrder = order;
                            ev.Deliverables.Add(reportDeliverable);
                            // Each report gets its own order number, so three reports after an
                            // email take 2, 3 and 4.
                            order++;
                        }
                        sqlReader.Close();
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
            return order;
        }

        /// <summary>
        /// Web API deliverables are stored with target_type 'A'. Each one loads its own runtime
        /// parameters on the shared connection.
        /// </summary>
        private int FillWebApiDeliverable(EventDefinition ev, int order, SqlConnection con)
        {
            string methodName = "FillWebApiDeliverable";
            SqlDataReader sqlReader = null;


            try
            {
                _logger.EntryMessage(_className, methodName);
                // The Web API deliverables are queried last, so they take the highest order
                // numbers.
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getEventWebApiDeliverables", con);
                command.Parameters.Add("@event_id", SqlDbType.Int).Value = ev.Id;
                //execute query             
                sqlReader = command.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        //read data and add to collection
                        while (sqlReader.Read())
                        {
                            var webApiDeliverable = new WebAPIDeliverable();
                            // WebApi.Id is the Web API definition, while deliverable_id below is
                            // this event's deliverable row.
                            webApiDeliverable.WebApi.Id = readInt(sqlReader, "id", -1);
                            webApiDeliverable.WebApi.Text = readString(sqlReader, "description", "");
                            // Both Text and Description of the Web API are filled from the same
                            // "description" column.
                            webApiDeliverable.WebApi.Description = readString(sqlReader, "description", "");
                            webApiDeliverable.WebApi.URI = readString(sqlReader, "uri", "");
                            webApiDeliverable.WebApi.Resource = readString(sqlReader, "resource", "");
                            webApiDeliverable.WebApi.Method = readString(sqlReader, "method", "");
                            webApiDeliverable.WebApi.Format = readString(sqlReader, "format", "");
                            // The display text is fixed as "Web API Action - " followed by the
                            // description.
                            webApiDeliverable.Text = "Web API Action - " + webApiDeliverable.WebApi.Description;
                            webApiDeliverable.WebApi.Application.Text = readString(sqlReader, "application", "");
                            // Both Text and Description of the application are filled from the
                            // same "application" column.
                            webApiDeliverable.WebApi.Application.Description = readString(sqlReader, "application", "");
                            // This id keys the parameter lookup below, and SaveWebAPIDeliverables
                            // keeps it in its keep-list.
                            webApiDeliverable.Id = readInt(sqlReader, "deliverable_id", -1);
                            // This is a nested command on con while sqlReader is open, which
                            // relies on MARS.
                            webApiDeliverable.WebApi.Parameters = FillWebApiDeliverableParam(webApiDeliverable.Id, con);
                            webApiDeliverable.DeliverableOrder = order;
                            ev.Deliverables.Add(webApiDeliverable);
                            // Each Web API deliverable gets its own order number.
                            order++;
                        }
                        sqlReader.Close();
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
            return order;
        }
        /// <summary>
        /// Loads the saved parameter values of one Web API deliverable. The values are marked as
        /// runtime parameters.
        /// </summary>
        private List<WebAPIParameter> FillWebApiDeliverableParam(int webApiDeliverableId, SqlConnection con)
        {
            string methodName = "FillWebApiDeliverableParam";
            SqlDataReader sqlReader = null;
            // The list is created before the query, so a deliverable with no stored parameters
            // yields an empty list, not null.
            var webApiParams = new List<WebAPIParameter>();
            try
            {
                _logger.EntryMessage(_className, methodName);
                // The same dbo.getDeliverableParams query serves both Web API and SMS
                // deliverables.
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getDeliverableParams", con);
                command.Parameters.Add("@deliverable_id", SqlDbType.Int).Value = webApiDeliverableId;

                //execute query             
                sqlReader = command.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        //read data and add to collection
                        while (sqlReader.Read())
                        {
                            var webApiParam = new WebAPIParameter();
                            webApiParam.Id = readInt(sqlReader, "id", -1);
                            // WebAPI_ID is set to the deliverable id passed in, not to the Web API
                            // definition's id.
                            webApiParam.WebAPI_ID = webApiDeliverableId;
                            webApiParam.ParameterType = readString(sqlReader, "type", "");
                            webApiParam.Name = readString(sqlReader, "name", "");
                            webApiParam.Value = readString(sqlReader, "value", "");
                            // Every parameter loaded here is flagged as a runtime parameter,
                            // whatever its stored type.
                            webApiParam.IsRuntimeParam = true;
                            webApiParams.Add(webApiParam);
                        }
                        sqlReader.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
            return webApiParams;
        }
        /// <summary>
        /// This uses the same procedure as the Web API parameters, but maps the rows to
        /// DeliverableParameter for SMS deliverables.
        /// </summary>
        private List<DeliverableParameter> FillDeliverableParam(int deliverableId, SqlConnection con)
        {
            string methodName = "FillDeliverableParam";
            SqlDataReader sqlReader = null;
            // The list is created before the query, so a deliverable with no parameter rows yields
            // an empty list.
            var deliverableParams = new List<DeliverableParameter>();
            try
            {
                _logger.EntryMessage(_className, methodName);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getDeliverableParams", con);
                command.Parameters.Add("@deliverable_id", SqlDbType.Int).Value = deliverableId;

                //execute query             
                sqlReader = command.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        //read data and add to collection
                        while (sqlReader.Read())
                        {
                            var deliverableParam = new DeliverableParameter();
                            deliverableParam.Id = readInt(sqlReader, "id", -1);
                            deliverableParam.DeliverableId = deliverableId;
                            deliverableParam.ParameterType = readString(sqlReader, "type", "");
                            deliverableParam.Name = readString(sqlReader, "name", "");
                            deliverableParam.Value = readString(sqlReader, "value", "");
                            // SMS parameters are flagged as runtime parameters in the same way as
                            // Web API ones.
                            deliverableParam.IsRuntimeParam = true;
                            deliverableParams.Add(deliverableParam);
                        }
                        sqlReader.Close();
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            return deliverableParams;
        }
        /// <summary>
        /// Loads the detail rows of a deliverable. For SMS, the row at index 1 supplies the message
        /// text.
        /// </summary>
        private List<DeliverableDetail> FillDeliverableDetail(int deliverableId, SqlConnection con)
        {
            string methodName = "FillDeliverableParam";
            SqlDataReader sqlReader = null;
            // An empty list comes back when the deliverable has no detail rows. The SMS message
            // then falls back to "".
            var deliverableDetail = new List<DeliverableDetail>();
            try
            {
                _logger.EntryMessage(_className, methodName);
                // Details come from dbo.getDeliverableDetails, a separate procedure from the
                // parameter lookup.
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getDeliverableDetails", con);
                command.Parameters.Add("@deliverable_id", SqlDbType.Int).Value = deliverableId;

                //execute query             
                sqlReader = command.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        //read data and add to collection
                        while (sqlReader.Read())
                        {
                            var detail = new DeliverableDetail();
                            // detail.Id and detail.DeliverableId both hold deliverable ids: Id
                            // from the row's deliverable_id column, and DeliverableId from the
                            // argument.
                            detail.Id = readInt(sqlReader, "deliverable_id", -1);
                            detail.DeliverableId = deliverableId;
                            detail.DataType = readInt(sqlReader, "data_type", -1);
                            // section_id is cast straight to SectionIdEnum, with -1 as the
                            // fallback.
                            detail.SectionId = (SectionIdEnum)readInt(sqlReader, "section_id", -1);
                            // Detail rows are kept in the order the procedure returns them, which
                            // decides which one sits at index 1.
                            detail.Value = readString(sqlReader, "value", "");
                            deliverableDetail.Add(detail);
                        }
                        sqlReader.Close();
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            return deliverableDetail;
        }

        /// <summary>
        /// Appends ev's triggers from dbo.getEventTriggers in the order the procedure returns them,
        /// building a query, Web API or script link from each row's link_type. It runs on the
        /// caller's connection after the event reader has closed. Query and Web API details come
        /// from the helper DAOs, and any exception is logged and rethrown, so GetEventDefinition
        /// fails as a whole.
        /// </summary>
        private void FillEventTriggers(EventDefinition ev, SqlConnection con)
        {
            string methodName = "GetEventTriggers";
            SqlDataReader sqlReader = null;

            try
            {
                _logger.EntryMessage(_className, methodName);

                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getEventTriggers", con);
                command.Parameters.Add("@event_id", SqlDbType.Int).Value = ev.Id;
                // UseQueryScript, read earlier from the event row, is passed to the procedure,
                // which can use it to choose which trigger rows to return.
                command.Parameters.Add("@usequeryscript", SqlDbType.Bit).Value = ev.UseQueryScript;
                //execute query             
                sqlReader = command.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        //read data and add to collection
                        while (sqlReader.Read())
                        {
                            // A Trigger is created only to hold the decoded type. A null or empty
                            // link_type reads as "", and taking its first character then throws
                            // IndexOutOfRangeException, which aborts the whole load.
                            var trigger = new Trigger();
                            // link_type is a one-letter code whose char value is cast straight to
                            // the EntityTypes enum. The save path writes 'Q', 'W' and 'V'. Rows
                            // whose letter matches none of the three branches are skipped.
                            trigger.Type = (KSEntity.EntityTypes)readString(sqlReader, "link_type", "").ToCharArray()[0];

                            if (trigger.Type == KSEntity.EntityTypes.EventQueryLink)
                            {
                                var link = new EventQueryLink();
                                Query que = new Query();
                                // For query links, trigger_id is the query's id.
                                que.Id = readInt(sqlReader, "trigger_id", -1);
                                // The full query definition is fetched through QueriesDAO, which
                                // uses its own connection.
                                que = _queriesDAO.GetQueryDetails(que);
                                link.Query = que;
                                link.Id = readInt(sqlReader, "id", -1);
                                // The link's display text is the query's Description as returned
                                // by QueriesDAO.
                                link.Text = que.Description;
                                link.Type = KSEntity.EntityTypes.EventQueryLink;
                                // Sequence is the trigger's stored position. SaveEventTriggers
                                // sends it back as @sequence.
                                link.Sequence = readInt(sqlReader, "sequence", -1);
                                // AndOr is kept as the stored int. Query links are the only kind
                                // that set it here.
                                link.AndOr = readInt(sqlReader, "andor", -1);
                                var queParameters = readString(sqlReader, "parameters", "");
                                var queParameterNames = readString(sqlReader, "parameter_names", "");
                                var queParameterValues = readString(sqlReader, "parameter_values", "");
                                // The three packed strings are handed, untouched, to setParameters
                                // together with the full query.
                                link.setParameters(queParameters, queParameterNames, queParameterValues, que);
                                link.CreateDate = readDateTime(sqlReader, "created_dt");
                                link.CreatedBy = readString(sqlReader, "created_user", "");
                                link.ModifiedDate = readDateTime(sqlReader, "changed_dt");
                                link.ModifiedBy = readString(sqlReader, "changed_user", "");
                                link.Created_version = readString(sqlReader, "created_version", "");
                                link.Modified_version = readString(sqlReader, "changed_version", "");
                                // Triggers are appended, so ev.Triggers keeps any entries it
                                // already had.
                                ev.Triggers.Add(link);
                            }
                            else if (trigger.Type == KSEntity.EntityTypes.EventWebApiLink)
                            {
                                var link = new EventWebApiLink();
                                var webApi = new WebAPIDefinition();
                                // For Web API links, trigger_id is the Web API definition id,
                                // which WebAPIDAO then loads in full.
                                webApi.Id = readInt(sqlReader, "trigger_id", -1);
                                webApi = _webapiDAO.GetWebAPIDetails(webApi);
                                link.Id = readInt(sqlReader, "id", -1);
                                link.Sequence = readInt(sqlReader, "sequence", -1);
                                link.WebApi = webApi;
                                // The link text is the reloaded Web API's Description.
                                link.Text = webApi.Description;
                                // The type is copied from the decoded trigger, which here is
                                // always EventWebApiLink.
                                link.Type = trigger.Type;
                                var webApiParameterNames = readString(sqlReader, "parameter_names", "");
                                // Only names and values are stored for Web API links. Their types
                                // come from the Web API definition.
                                var webApiParameterValues = readString(sqlReader, "parameter_values", "");
                                // Stored names and values are merged onto the Web API's declared
                                // parameters. The merged list then replaces the API's own list, so
                                // both point at the same values.
                                link.setParameters(webApi.Parameters, webApiParameterNames, webApiParameterValues);
                                link.WebApi.Parameters = link.Parameters;
                                link.CreateDate = readDateTime(sqlReader, "created_dt");
                                link.CreatedBy = readString(sqlReader, "created_user", "");
                                link.ModifiedDate = readDateTime(sqlReader, "changed_dt");
                                link.ModifiedBy = readString(sqlReader, "changed_user", "");
                                // The connection id is set to the link id, not to a database
                                // connection. It marks this as a Web API source through
                                // IsWebApiConnection.
                                link.Connection = new ClientConnection
                                {
                                    Id = link.Id,
                                    WebApiURI = webApi.URI,
                                    IsWebApiConnection = true
                                };
                                ev.Triggers.Add(link);
                            }
                            else if (trigger.Type == KSEntity.EntityTypes.EventScriptLink)
                            {
                                var link = new EventScriptLink();
                                // A script link's own Id is the link row id, while the script's id
                                // comes from trigger_id below.
                                link.Id = readInt(sqlReader, "id", -1);
                                // The same "description" column feeds the link text and both the
                                // Text and Description of the script.
                                link.Text = readString(sqlReader, "description", "");
                                link.Type = KSEntity.EntityTypes.EventScriptLink;

                                // SaveEventTriggers writes this script id back as @script_id, and
                                // SaveEventDefinition uses it as @queryscript when this link is
                                // the first trigger.
                                link.BasicScript.Id = readInt(sqlReader, "trigger_id", -1);
                                link.BasicScript.Description = link.BasicScript.Text = readString(sqlReader, "description", "");
                                link.BasicScript.FileSpec = readString(sqlReader, "script_file_spec", "");
                                link.BasicScript.Name = readString(sqlReader, "script_name", "");
                                ev.Triggers.Add(link);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                // The exception is passed up to GetEventDefinition, which logs it again and
                // rethrows.
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
                // The reader is closed in finally because this method has no outer close. The
                // caller still owns and closes con.
                if (sqlReader != null) { sqlReader.Close(); }
            }
        }

        /// <summary>
        ///     Uses the database to create the unique test event and retrieves the unique ID.
        /// </summary>
        /// <param name="testEvent">KSTestEvent object</param>
        public int RetrieveTestEvent(KSTestEvent testEvent)
        {
            string methodName = "RetrieveTestEvent";
            // eventId stays -1 only until ExecuteScalar returns, because every failure is
            // rethrown.
            int eventId = -1;
            SqlDataReader dataReader = null;
            _logger.EntryMessage(_className, methodName);

            SqlConnection con = null;

            try
            {
                // con is always null at this point, so a new connection is opened on every call.
                if (con == null) { con = KSSQLHelper.GetSqlConnection(_connectionString); }

                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.retrieveTestEvent", con);
                command.Parameters.Clear();
                // Each KSTestEvent property maps one to one to a procedure parameter, with no
                // SetValue wrapping.
                command.Parameters.Add("@active", SqlDbType.Bit).Value = testEvent.Active;
                command.Parameters.Add("@description", SqlDbType.NVarChar).Value = testEvent.Description;
                command.Parameters.Add("@lookup", SqlDbType.NVarChar).Value = testEvent.Lookup;
                command.Parameters.Add("@priority", SqlDbType.Int).Value = testEvent.Priority;
                command.Parameters.Add("@report_schedule", SqlDbType.Bit).Value = testEvent.ReportSchedule;
                command.Parameters.Add("@holidays", SqlDbType.Bit).Value = testEvent.Holidays;
                command.Parameters.Add("@schedule_type", SqlDbType.Int).Value = testEvent.ScheduleType;
                command.Parameters.Add("@recordset", SqlDbType.Bit).Value = testEvent.Recordset;
                command.Parameters.Add("@reset", SqlDbType.Bit).Value = testEvent.Reset;
                command.Parameters.Add("@application", SqlDbType.NVarChar).Value = testEvent.Application;
                command.Parameters.Add("@unique_type", SqlDbType.Int).Value = testEvent.UniqueType;
                command.Parameters.Add("@unique_column", SqlDbType.NVarChar).Value = testEvent.UniqueColumn;
                command.Parameters.Add("@ksuser", SqlDbType.NVarChar).Value = testEvent.Ksuser;
                command.Parameters.Add("@ksversion", SqlDbType.NVarChar).Value = testEvent.Ksversion;
                // The procedure's first scalar is taken as the new test event id. A null scalar
                // would give 0.
                eventId = Convert.ToInt32(command.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
            return eventId;
        }

        /// <summary>
        /// Returns the tracking rows as a DataTable whose columns mirror the result set schema,
        /// including uniqueness, nullability and identity flags.
        /// </summary>
        public DataTable GetEventTrackRecords(EventDefinition ev)
        {
            string methodName = "GetEventTrackRecords";
            // The table is created before try, and its columns are built from the reader's schema
            // rather than declared here.
            DataTable dataTable = new DataTable();
            SqlDataReader sqlReader = null;
            SqlConnection con = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                //Conn Builder
                con = KSSQLHelper.GetSqlConnection(_connectionString);

                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getEventTrackRecords", con);
                // Only the event's Id is used for the query. UseQueryScript and UniqueColumn are
                // read later for the renames.
                command.Parameters.Add("@eventId", SqlDbType.Int).Value = ev.Id;

                //execute query             
                sqlReader = command.ExecuteReader();

                List<DataColumn> trackingColumns = new List<DataColumn>();
                // The schema rows describe each result column in order, giving its name, CLR type
                // and flags.
                DataTable schemaInfo = sqlReader.GetSchemaTable(); //schema info (columns)
                // With a null schema the table gets no columns, and the read loop below then adds
                // empty rows.
                if (schemaInfo != null)
                {
                    foreach (DataRow row in schemaInfo.Rows) //querying the schema info
                    {
                        // The column's type is the CLR type the reader reports, so values copied
                        // below keep their types.
                        DataColumn column = new DataColumn(Convert.ToString(row["ColumnName"]), (Type)(row["DataType"]));
                        column.Unique = (bool)row["IsUnique"];
                        column.AllowDBNull = (bool)row["AllowDBNull"];
                        column.AutoIncrement = (bool)row["IsAutoIncrement"];
                        trackingColumns.Add(column);
                        // The same DataColumn instance sits in both trackingColumns and the table,
                        // so the renames below also apply to the list.
                        dataTable.Columns.Add(column);
                    }
                }

                while (sqlReader.Read())
                {
                    DataRow dataRow = dataTable.NewRow(); //reading data
                    // Every row copies all columns in schema order.
                    for (int i = 0; i < trackingColumns.Count; i++)
                    {
                        // Values are copied by ordinal. This works because trackingColumns was
                        // built in schema order.
                        dataRow[trackingColumns[i]] = sqlReader[i];
                    }
                    // Each row is added as soon as it is filled, so rows read before an error are
                    // discarded with the table when the exception is rethrown.
                    dataTable.Rows.Add(dataRow);
                }

                // Internal column names are renamed for display only when at least one row exists.
                // An empty table keeps the internal names "ksV10Unique", "ksV10FirstDt" and
                // "ksV10LastDate".
                if (dataTable.Rows.Count > 0)
                {
                    // The three ksV10 columns must exist whenever rows exist. Columns["name"]
                    // returns null for a missing one, and setting its ColumnName then throws.
                    if (ev.UseQueryScript)
                    {
                        // Script-based events have no named unique column, so a fixed caption is
                        // used. Otherwise the event's own unique column name becomes the header.
                        dataTable.Columns["ksV10Unique"].ColumnName = "KS Unique Column";
                    }
                    else
                    {
                        // The new name must not clash with another result column.
                        // DataColumnCollection throws DuplicateNameException when two columns
                        // share a name.
                        dataTable.Columns["ksV10Unique"].ColumnName = ev.UniqueColumn;
                    }
                    // These two captions are fixed, whatever the event's trigger kind.
                    dataTable.Columns["ksV10FirstDt"].ColumnName = "Triggered Date/Time";
                    dataTable.Columns["ksV10LastDate"].ColumnName = "Last Checked Date/Time";
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                // The reader is not closed separately. Only the connection is passed to
                // CloseSQLConnection.
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
            return dataTable;
        }

        /// <summary>
        /// Deletes tracking rows of one event. With deleteAll set, the procedure is given an empty
        /// or partial id list. Otherwise idsToDelete ("3,8") selects the rows. eventId must be
        /// positive.
        /// </summary>
        public int DeleteEventTrackRecords(int eventId, bool deleteAll, string idsToDelete)
        {
            string methodName = "DeleteEventTrackRecords";
            int result = -1;
            SqlConnection con = null;

            try
            {
                _logger.EntryMessage(_className, methodName);

                // Only the event id is validated up front. The id list is checked piece by piece
                // below.
                if (eventId <= 0)
                {
                    throw new Exception("Event Id is not a valid number.");
                }

                // Convert comma-separated string to DataTable object
                List<string> idListInStringFormatList = new List<string>();
                // A null or empty idsToDelete leaves the list empty, so the table-valued parameter
                // goes out with no rows.
                if (!string.IsNullOrEmpty(idsToDelete))
                {
                    idListInStringFormatList = idsToDelete.Split(',').ToList();
                }
                var idListInIntFormatDataTable = new DataTable();
                // The id column is always defined, so the table-valued parameter has its shape
                // even when idsToDelete is null or empty.
                idListInIntFormatDataTable.Columns.Add("id", typeof(int));
                if (idListInStringFormatList.Count() > 0)
                {
                    for (int i = 0; i < idListInStringFormatList.Count(); i++)
                    {
                        // As in DeleteApplicationEventsRecords, an empty or non-numeric piece
                        // throws FormatException before the connection opens.
                        idListInIntFormatDataTable.Rows.Add(Convert.ToInt32(idListInStringFormatList[i]));
                    }
                }

                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.deleteEventTrackRecords", con);
                command.Parameters.Add("@eventId", SqlDbType.Int).Value = eventId;
                // deleteAll and the id table are both sent. How they combine is decided by the
                // procedure.
                command.Parameters.Add("@deleteAll", SqlDbType.Bit).Value = deleteAll;
                command.Parameters.AddWithValue("@idsToDelete", idListInIntFormatDataTable);

                // The affected-row count reported by the server is returned.
                result = command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                // The bare throw keeps the original stack trace.
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }
            return result;
        }

        /// <summary>
        /// Builds the variable list the UI offers for messages, in trigger order. Only the first
        /// query or Web API trigger that has a unique column adds the "{*Last_Value@...}" columns.
        /// Later triggers add only their plain columns.
        /// </summary>
        public List<ColumnDefinition> GetOutputVariablesOfTriggers(EventDefinition ev)
        {
            string methodName = "GetOutputVariablesOfTriggers";
            List<ColumnDefinition> outputVariables = new List<ColumnDefinition>();

            try
            {
                _logger.EntryMessage(_className, methodName);
                // A separate QueriesDAO is created here instead of reusing _queriesDAO, with the
                // same logger.
                QueriesDAO queriesDAO = new QueriesDAO(_logger);

                // This flag makes the first query or Web API trigger with a unique column the
                // primary one. For triggers [query without unique, Web API with unique, query with
                // unique], only the Web API trigger adds Last_Value columns.
                bool isColumnSetToPrimaryTrigger = false;

                foreach (Trigger trigger in ev.Triggers)
                {
                    // Each trigger's columns are built into a fresh list and appended below, so
                    // the result follows trigger order.
                    List<ColumnDefinition> tempOutputVariables = new List<ColumnDefinition>();

                    if (trigger.Type == KSEntity.EntityTypes.EventQueryLink)
                    {
                        bool setPrimaryQueryColumns = false;
                        EventQueryLink queryTrigger = (EventQueryLink)trigger;
                        // The query is reloaded because the stored link may lack the unique column
                        // and the result fields.
                        queryTrigger.Query = queriesDAO.GetQueryDetails(queryTrigger.Query); // forcing the query to be retrieved, in order to get unique column / result_fields.
                        // A blank or whitespace UniqueColumnName does not count, so that trigger
                        // adds only its plain columns.
                        if (!isColumnSetToPrimaryTrigger && !string.IsNullOrWhiteSpace(queryTrigger.Query.UniqueColumnName))
                        {
                            setPrimaryQueryColumns = true;
                            isColumnSetToPrimaryTrigger = true;
                        }
                        tempOutputVariables = GetOutputColumnsOfQueryTrigger(queryTrigger, setPrimaryQueryColumns);

                    }
                    else if (trigger.Type == KSEntity.EntityTypes.EventScriptLink)
                    {
                        // Script triggers never take the primary role, and they add only their
                        // plain columns.
                        EventScriptLink scriptTrigger = (EventScriptLink)trigger;
                        tempOutputVariables = GetOutputColumnsOfScriptTrigger(scriptTrigger);
                    }
                    else if (trigger.Type == KSEntity.EntityTypes.EventWebApiLink)
                    {
                        bool setPrimaryWebApiColumns = false;
                        EventWebApiLink webApiTrigger = (EventWebApiLink)trigger;
                        // The primary test uses the ResponseList already on the link, while
                        // GetOutputColumnsOfWebApiTrigger reloads the Web API before building
                        // columns.
                        WebAPIResponseItem responseItemWithUnique = webApiTrigger.WebApi.ResponseList.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.Unique));
                        // A Web API counts as having a unique column when any response item has a
                        // non-blank Unique value.
                        if (!isColumnSetToPrimaryTrigger && responseItemWithUnique != null)
                        {
                            setPrimaryWebApiColumns = true;
                            isColumnSetToPrimaryTrigger = true;
                        }
                        tempOutputVariables = GetOutputColumnsOfWebApiTrigger(webApiTrigger, setPrimaryWebApiColumns);
                    }

                    // Triggers of any other type add an empty list and so contribute nothing.
                    outputVariables.AddRange(tempOutputVariables);

                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            return outputVariables;
        }

        /// <summary>
        /// Returns the change columns (primary trigger only) followed by the query's own columns.
        /// For example, a change named Amount gives "{*Last_Value@Amount}", and a column with alias
        /// Total gives Text "Total" and Alias "{Total}".
        /// </summary>
        private List<ColumnDefinition> GetOutputColumnsOfQueryTrigger(EventQueryLink trigger, bool isPrimaryQueryTrigger)
        {
            string methodName = "GetOutputColumnsOfQueryTrigger";
            // Change columns are added first, so they come before the query's own columns in the
            // result.
            List<ColumnDefinition> outputColumns = new List<ColumnDefinition>();

            try
            {
                _logger.EntryMessage(_className, methodName);

                // The non-short-circuit & evaluates both sides. Count() must not throw here, so
                // Changes must be non-null.
                if ((trigger.Query.Changes.Count() > 0) & isPrimaryQueryTrigger)
                {
                    // The changes are added in the order the query lists them.
                    foreach (QueryChangeDefinition change in trigger.Query.Changes)
                    {
                        ColumnDefinition lastValCol = new ColumnDefinition();
                        lastValCol.Text = "{*Last_Value@" + change.Name + "}";
                        lastValCol.Alias = lastValCol.Text;
                        outputColumns.Add(lastValCol);
                    }
                }

                // Count() is called on ColumnList without a null check, so the query must provide
                // one.
                if (trigger.Query.ColumnList.Count() > 0)
                {
                    // This rewrites the query's ColumnDefinition objects in place. Running it
                    // twice on the same Query would wrap the aliases again, for example
                    // "{{Total}}".
                    foreach (ColumnDefinition definition in trigger.Query.ColumnList)
                    {
                        // Text takes the alias, and the alias gains braces. A column with alias
                        // Total ends as Text "Total" and Alias "{Total}".
                        definition.Text = definition.Alias;
                        definition.Alias = "{" + definition.Alias + "}";
                    }
                    // The same ColumnDefinition objects are added to the result, so callers share
                    // them with trigger.Query.ColumnList.
                    outputColumns.AddRange(trigger.Query.ColumnList);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            return outputColumns;
        }

        /// <summary>
        /// Script output columns come from "columns_text", packed as '\x01'-separated names with a
        /// trailing separator. For example, "Id\x01Name\x01" gives {Id} and {Name}.
        /// </summary>
        private List<ColumnDefinition> GetOutputColumnsOfScriptTrigger(EventScriptLink trigger)
        {
            string methodName = "GetOutputColumnsOfScriptTrigger";
            List<ColumnDefinition> outputColumns = new List<ColumnDefinition>();
            SqlDataReader sqlReader = null;
            // This method opens its own connection instead of using one from the caller.
            SqlConnection con = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                //Conn Builder
                con = KSSQLHelper.GetSqlConnection(_connectionString);

                //execute query
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getColumnsTextOfScript", con);
                // The script's id selects the row that holds its packed column names.
                command.Parameters.Add("@id", SqlDbType.Int).Value = trigger.BasicScript.Id;
                sqlReader = command.ExecuteReader();
                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        // Every returned row's names are appended, so two rows produce both sets
                        // of columns.
                        while (sqlReader.Read())
                        {
                            string columnsText = readString(sqlReader, "columns_text", "");
                            // The last split element is the empty tail after the trailing
                            // separator and is skipped by the loop bound below.
                            string[] result = (columnsText != null) ? columnsText.Split('\x01') : new string[0];

                            // Without a trailing separator the last name is dropped. For example,
                            // "Id\x01Name" yields only {Id}.
                            for (int i = 0; i < result.Count() - 1; i++)
                            {
                                ColumnDefinition column = new ColumnDefinition();
                                // Text keeps the bare name, and the alias is then wrapped in
                                // braces on the next line.
                                column.Text = column.Alias = result[i];
                                column.Alias = "{" + column.Alias + "}";
                                outputColumns.Add(column);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }

            return outputColumns;

        }

        /// <summary>
        /// Every response item becomes a "{name}" column tagged with the trigger's id and
        /// description. On the primary trigger, each tracked item also gets a "{*Last_Value@name}"
        /// column placed before it.
        /// </summary>
        private List<ColumnDefinition> GetOutputColumnsOfWebApiTrigger(EventWebApiLink trigger, bool isPrimaryWebApiTrigger)
        {
            string methodName = "GetOutputColumnsOfWebApiTrigger";
            List<ColumnDefinition> outputColumns = new List<ColumnDefinition>();

            try
            {
                _logger.EntryMessage(_className, methodName);

                // ColumnDefinitions for WebApi Triggers have an additional property TriggerDescription, not present in ColumnDefinition for Query Triggers or Script Triggers. 
                // We need ColumnDefinition for WebApi Triggers because we are putting alias for each respons item in the variable, i.e {modules[0].createint} 
                // So in order to distinguish variables of each webapi trigger, we have to keep track of the trigger description and combine it with descripton of the response item
                trigger.WebApi = _webapiDAO.GetWebAPIDetails(trigger.WebApi);

                // The loop runs over the reloaded Web API's response list, in its stored order.
                for (int i = 0; i < trigger.WebApi.ResponseList.Count(); i++)
                {
                    WebAPIResponseItem responseItem = trigger.WebApi.ResponseList[i];
                    // Last_Value columns are added only on the primary trigger, and only for
                    // response items marked Tracked.
                    if (isPrimaryWebApiTrigger && responseItem.Tracked)
                    {
                        ColumnDefinition lastValCol = new ColumnDefinition();
                        lastValCol.Text = "{*Last_Value@" + responseItem.Name + "}";
                        // The Last_Value column uses the same string for Text and Alias, with no
                        // extra braces.
                        lastValCol.Alias = lastValCol.Text;
                        lastValCol.TriggerID = trigger.WebApi.Id;
                        lastValCol.TriggerDescription = trigger.WebApi.Description;
                        outputColumns.Add(lastValCol);
                    }
                    ColumnDefinition column = new ColumnDefinition();
                    // Unlike the query and script columns, Web API columns also set Name to the
                    // response item name.
                    column.Text = column.Alias = column.Name = responseItem.Name;
                    column.Alias = "{" + column.Alias + "}";
                    // TriggerID and TriggerDescription carry the Web API's own id and description,
                    // which tells apart columns with the same name from different Web API
                    // triggers.
                    column.TriggerID = trigger.WebApi.Id;
                    column.TriggerDescription = trigger.WebApi.Description;
                    outputColumns.Add(column);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            return outputColumns;
        }

        /// <summary>
        ///     Save an Event Definition to Database.
        /// </summary>
        /// <param name="eventDef">The Event Object</param>
        /// <returns>The ESTATUS returned from database - for success is greater than 0</returns>
        public int SaveEventDefinition(EventDefinition eventDef)
        {
            string methodName = "SaveEventDefinition";
            // result stays -1 until the event row is written. On failure it is reset to -1 just
            // before the rethrow.
            int result = -1;
            _logger.EntryMessage(_className, methodName);
            SqlTransaction transaction = null;
            SqlConnection con = null;

            try
            {
                // A null definition is rejected inside try, so it is logged and rethrown like any
                // other failure.
                if (eventDef == null)
                {
                    throw new Exception("EventDefinition is null in SaveEventDefinition");
                }

                con = KSSQLHelper.GetSqlConnection(_connectionString);
                // The command is created before the transaction begins and receives the
                // transaction just after.
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.saveUpdateEventDefinition", con);

                // Every later command, including those built inside the Save* helpers, must have
                // this transaction assigned. SQL Server rejects a command on a connection with a
                // pending local transaction that has no Transaction set.
                transaction = con.BeginTransaction("Event Save Transaction");
                command.Connection = con;
                command.Transaction = transaction;

                // @isNew tells the procedure to insert rather than update, and the id sent below
                // is -1 for new events.
                command.Parameters.Add(new SqlParameter("@isNew", SqlDbType.Bit)).Value = eventDef.IsNew;
                if (eventDef.IsNew)
                {
                    // New events are sent with id -1. The procedure returns the real id, which is
                    // written back after ExecuteScalar.
                    eventDef.Id = -1; 
                }
                command.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = eventDef.Id;
                // @ukey and @epak_id are sent as fixed values, and the child saves below send the
                // same fixed values.
                command.Parameters.Add(new SqlParameter("@ukey", SqlDbType.NVarChar)).Value = "";
                command.Parameters.Add(new SqlParameter("@epak_id", SqlDbType.Int)).Value = 0;
                command.Parameters.Add(new SqlParameter("@priority", SqlDbType.Int)).Value = SetValue(eventDef.Priority);
                command.Parameters.Add(new SqlParameter("@active", SqlDbType.Bit)).Value = SetValue(eventDef.Active);
                command.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar)).Value = SetValue(eventDef.Text);
                command.Parameters.Add(new SqlParameter("@application", SqlDbType.NVarChar)).Value = SetValue(eventDef.Application.Name);
                // Owner_id of the application is sent as @outline_id.
                command.Parameters.Add(new SqlParameter("@outline_id", SqlDbType.Int)).Value = SetValue(eventDef.Application.Owner_id);
                command.Parameters.Add(new SqlParameter("@application_id", SqlDbType.Int)).Value = SetValue(eventDef.Application.Id);
                // The schedule id and schedule type are taken from EventSchedule, not from
                // eventDef.ScheduleType.
                command.Parameters.Add(new SqlParameter("@schedule_id", SqlDbType.Int)).Value = SetValue(eventDef.EventSchedule.Id);
                command.Parameters.Add(new SqlParameter("@schedule_type", SqlDbType.Int)).Value = SetValue(eventDef.EventSchedule.ScheduleType);
                // Holidays and Lookup are sent as they are, without going through SetValue.
                command.Parameters.Add(new SqlParameter("@holidays", SqlDbType.Bit)).Value = eventDef.EventSchedule.Holidays;
                command.Parameters.Add(new SqlParameter("@lookup", SqlDbType.NVarChar)).Value = eventDef.Lookup;
                // @report_schedule is always sent as false.
                command.Parameters.Add(new SqlParameter("@report_schedule", SqlDbType.Bit)).Value = false; //Not used
                
                // The audit user is the creator for new events and the last modifier otherwise.
                // Every child save uses the same rule.
                command.Parameters.Add(new SqlParameter("@user", SqlDbType.NVarChar)).Value = eventDef.IsNew ? eventDef.CreatedBy : eventDef.ModifiedBy;
                // _ksVersion, inherited from the base, stamps every row written in this save.
                command.Parameters.Add(new SqlParameter("@ksVersion", SqlDbType.NVarChar)).Value = _ksVersion;
                command.Parameters.Add(new SqlParameter("@notes", SqlDbType.NVarChar)).Value = SetValue(eventDef.Notes);
                command.Parameters.Add(new SqlParameter("@reuse", SqlDbType.Bit)).Value = eventDef.ReUse;
                command.Parameters.Add(new SqlParameter("@repeat", SqlDbType.Bit)).Value = SetValue(eventDef.Repeat);
                command.Parameters.Add(new SqlParameter("@trigger_or_behavior", SqlDbType.Bit)).Value = eventDef.TriggerOrBehavior;
                command.Parameters.Add(new SqlParameter("@get_all_results", SqlDbType.Bit)).Value = eventDef.GetAllResults;

                // Each deliverable kind starts as an empty default object. Kinds absent from
                // eventDef.Deliverables are therefore saved with empty or false columns, which
                // clears them. SMS alone starts null, so "no SMS" can be told apart.
                EmailDeliverable emailDeliver = new EmailDeliverable();
                // The webcast defaults apply only when the event has no webcast deliverable, and
                // then its columns are saved empty or false.
                WebcastDeliverable webcastDeliv = new WebcastDeliverable();
                SMSDeliverable smsDeliv = null;
                FileDeliverable fileDeliverable = new FileDeliverable();
                CreateFileDeliverable createFileDeliv = new CreateFileDeliverable();
                SubmitSqlDeliverable submitSqlDeliv = new SubmitSqlDeliverable();
                RunProgramDeliverable runProgDeliv = new RunProgramDeliverable();
                RunBasicScriptDeliverable runScriptDeliv = new RunBasicScriptDeliverable();
                SynWorkFlowDeliverable synWorkflowDeliverable = new SynWorkFlowDeliverable();
                SynDocumentDeliverable synDocDeliverable = new SynDocumentDeliverable();

                // Report and Web API deliverables are collected as lists and saved row by row
                // after the event row.
                List<ReportDeliverable> reportDeliverables = new List<ReportDeliverable>();
                List<WebAPIDeliverable> webApiDeliverables = new List<WebAPIDeliverable>();

                //Fill all deliverable records
                if (eventDef.Deliverables.Count() > 0)
                {
                    // For single-instance kinds, a later deliverable of the same type overwrites
                    // an earlier one. Only reports and Web API deliverables are kept as lists.
                    foreach (IDeliverable deliverable in eventDef.Deliverables)
                    {
                        // Deliverable types not listed in this switch are ignored by the save.
                        switch (deliverable.DeliverableType)
                        {
                            case DeliverableTypes.Email:
                                {
                                    // Only the email fields listed below are copied into the
                                    // default object, so anything else on the incoming deliverable
                                    // is not saved.
                                    EmailDeliverable ev = (EmailDeliverable)deliverable;
                                    emailDeliver.MessageSubject = ev.MessageSubject;
                                    emailDeliver.EmailReplyAddress = ev.EmailReplyAddress;                                    
                                    emailDeliver.MessageIsPlainText = ev.MessageIsPlainText;
                                    // HTML bodies have editor tags converted to the stored form
                                    // before saving. This is the reverse of the load conversion.
                                    emailDeliver.MessageText = (!string.IsNullOrEmpty(ev.MessageText) && !emailDeliver.MessageIsPlainText) ? HTMLUtility.UpdateMessageToReplaceCustomTags(ev.MessageText) : ev.MessageText;
                                    emailDeliver.EmailReports = ev.EmailReports;
                                    emailDeliver.EmailFiles = ev.EmailFiles;
                                    emailDeliver.EmailWait = ev.EmailWait;
                                    // Only the account Id is copied. The default EmailDeliverable
                                    // must therefore create its EmailAccount, or this line throws.
                                    emailDeliver.EmailAccount.Id = ev.EmailAccount.Id;
                                    break;
                                }
                            case DeliverableTypes.Webcast:
                                {
                                    WebcastDeliverable ev = (WebcastDeliverable)deliverable;
                                    webcastDeliv.Subject = ev.Subject;
                                    webcastDeliv.Message = ev.Message;
                                    // Webcast messages are converted whenever they are non-empty,
                                    // with no plain-text check, which matches the load path.
                                    webcastDeliv.Message = (!string.IsNullOrEmpty(webcastDeliv.Message)) ? HTMLUtility.UpdateMessageToReplaceCustomTags(webcastDeliv.Message) : webcastDeliv.Message;
                                    // ExpirationDays is copied as it is, so the -2 "not stored"
                                    // marker from loading is written back unchanged.
                                    webcastDeliv.ExpirationDays = ev.ExpirationDays;
                                    webcastDeliv.BgColorCode = ev.BgColorCode;
                                    webcastDeliv.WebcastFiles = ev.WebcastFiles;
                                    webcastDeliv.WebcastReports = ev.WebcastReports;
                                    webcastDeliv.WebcastWait = ev.WebcastWait;
                                    webcastDeliv.UseEmailText = ev.UseEmailText;
                                    break;
                                }
                            case DeliverableTypes.Sms:
                                {
                                    // The incoming SMS object itself is kept and handed to
                                    // SaveSMSDeliverable at the end of the chain.
                                    smsDeliv = (SMSDeliverable)deliverable;
                                    break;
                                }
                            case DeliverableTypes.File:
                                {
                                    FileDeliverable ev = (FileDeliverable)deliverable;
                                    // The Files list is assigned, not copied, so ids that
                                    // SaveEventFileDeliverable writes into new files also reach
                                    // the caller's FileDeliverable.
                                    fileDeliverable.Files = ev.Files;
                                    break;
                                }
                            case DeliverableTypes.CreateFile:
                                {
                                    // Unlike email and webcast, the incoming create-file object
                                    // replaces the default as a whole.
                                    createFileDeliv = (CreateFileDeliverable)deliverable;
                                    break;
                                }
                            case DeliverableTypes.SubmitSQL:
                                {
                                    submitSqlDeliv = (SubmitSqlDeliverable)deliverable;
                                    break;
                                }
                            case DeliverableTypes.RunProgram:
                                {
                                    runProgDeliv = (RunProgramDeliverable)deliverable;
                                    break;
                                }
                            case DeliverableTypes.Report:
                                {
                                    // Every report deliverable is kept, in the order of
                                    // eventDef.Deliverables.
                                    reportDeliverables.Add((ReportDeliverable)deliverable);
                                    break;
                                }
                            case DeliverableTypes.RunBasicScript:
                                {
                                    runScriptDeliv = (RunBasicScriptDeliverable)deliverable;
                                    break;
                                }
                            case DeliverableTypes.WebApi:
                                {
                                    // Every Web API deliverable is kept, in list order, and each
                                    // is saved with its own DeliverableOrder.
                                    webApiDeliverables.Add((WebAPIDeliverable)deliverable);
                                    break;
                                }
                            case DeliverableTypes.SynWorkFlow:
                                {
                                    // The workflow and document objects are kept so that the
                                    // server id and their own saves can use them below.
                                    synWorkflowDeliverable = (SynWorkFlowDeliverable)deliverable;
                                    break;
                                }
                            case DeliverableTypes.SynDoc:
                                {
                                    synDocDeliverable = (SynDocumentDeliverable)deliverable;
                                    break;
                                }
                        }

                    }
                }
                // Only the first trigger decides the script id. A script trigger anywhere else in
                // the list leaves @queryscript null.
                if (eventDef.Triggers.Count > 0 && eventDef.Triggers[0].Type == KSEntity.EntityTypes.EventScriptLink)
                {
                    // Only the script's id is sent. Its other details are not saved with the
                    // event.
                    command.Parameters.Add(new SqlParameter("@queryscript", SqlDbType.Int)).Value =
                        ((EventScriptLink)eventDef.Triggers[0]).BasicScript.Id;
                }
                else
                {
                    command.Parameters.Add(new SqlParameter("@queryscript", SqlDbType.Int)).Value = DBNull.Value;
                }
                // UseQueryScript is sent as it is, separately from the @queryscript id above.
                command.Parameters.Add(new SqlParameter("@usequeryscript", SqlDbType.Bit)).Value = eventDef.UseQueryScript;

                // The email columns come from emailDeliver, which still holds its defaults when
                // the event has no email deliverable.
                command.Parameters.Add(new SqlParameter("@subject", SqlDbType.NVarChar)).Value = SetValue(emailDeliver.MessageSubject);
                command.Parameters.Add(new SqlParameter("@message", SqlDbType.NVarChar)).Value = SetValue(emailDeliver.MessageText);
                command.Parameters.Add(new SqlParameter("@is_plain_text", SqlDbType.Bit)).Value = SetValue(emailDeliver.MessageIsPlainText);
                command.Parameters.Add(new SqlParameter("@email_reports", SqlDbType.Bit)).Value = SetValue(emailDeliver.EmailReports);
                command.Parameters.Add(new SqlParameter("@email_files", SqlDbType.Bit)).Value = SetValue(emailDeliver.EmailFiles);
                command.Parameters.Add(new SqlParameter("@email_wait", SqlDbType.Bit)).Value = SetValue(emailDeliver.EmailWait);
                // A default EmailAccount id is saved when no email deliverable exists.
                command.Parameters.Add(new SqlParameter("@email_id", SqlDbType.Int)).Value = SetValue(emailDeliver.EmailAccount.Id);
                command.Parameters.Add(new SqlParameter("@smtpfromname", SqlDbType.NVarChar)).Value = SetValue(emailDeliver.EmailReplyAddress);

                // The copy-files and copy-reports flags come from the event itself, not from a
                // deliverable.
                command.Parameters.Add(new SqlParameter("@copy_files", SqlDbType.Bit)).Value = eventDef.CopyFiles;
                command.Parameters.Add(new SqlParameter("@copy_reports", SqlDbType.Bit)).Value = eventDef.CopyReports;

                command.Parameters.Add(new SqlParameter("@webcast_subject", SqlDbType.NVarChar)).Value = SetValue(webcastDeliv.Subject);
                command.Parameters.Add(new SqlParameter("@webcast_message", SqlDbType.NVarChar)).Value = SetValue(webcastDeliv.Message);
                command.Parameters.Add(new SqlParameter("@webcast_files", SqlDbType.Bit)).Value = SetValue(webcastDeliv.WebcastFiles);
                command.Parameters.Add(new SqlParameter("@webcast_reports", SqlDbType.Bit)).Value = SetValue(webcastDeliv.WebcastReports);
                command.Parameters.Add(new SqlParameter("@webcast_wait", SqlDbType.Bit)).Value = SetValue(webcastDeliv.WebcastWait);
                // Expiration days go out as Int even though the loader reads them as a smallint.
                command.Parameters.Add(new SqlParameter("@webcast_expdays", SqlDbType.Int)).Value = SetValue(webcastDeliv.ExpirationDays);
                // The parameter size is 1, so only the first character of the colour code is sent.
                command.Parameters.Add(new SqlParameter("@webcast_bgcolor", SqlDbType.NVarChar, 1)).Value = SetValue(webcastDeliv.BgColorCode);
                command.Parameters.Add(new SqlParameter("@webcast_use_email_text", SqlDbType.Bit)).Value = SetValue(webcastDeliv.UseEmailText);

                // The four SMS columns of the event row are filled from the incoming SMS
                // deliverable when one exists.
                if (smsDeliv != null)
                {
                    command.Parameters.Add(new SqlParameter("@sms_id", SqlDbType.Int)).Value = SetValue(smsDeliv.ProviderId);
                    // Message is written to the event row here. The loader, however, takes the SMS
                    // message from detail row 1, so both stores are written during one save.
                    command.Parameters.Add(new SqlParameter("@sms_message", SqlDbType.NVarChar)).Value = SetValue(smsDeliv.Message);
                    command.Parameters.Add(new SqlParameter("@sms_use_email_text", SqlDbType.Bit)).Value = SetValue(smsDeliv.UseEmailText);
                    command.Parameters.Add(new SqlParameter("@sms_wait", SqlDbType.Bit)).Value = SetValue(smsDeliv.SmsWait);
                }
                else
                {
                    // With no SMS deliverable, the event columns are reset to neutral values
                    // instead of left unchanged.
                    command.Parameters.Add(new SqlParameter("@sms_id", SqlDbType.Int)).Value = 0;
                    // An empty string rather than DBNull is sent as the message when there is no
                    // SMS deliverable.
                    command.Parameters.Add(new SqlParameter("@sms_message", SqlDbType.NVarChar)).Value = string.Empty;
                    command.Parameters.Add(new SqlParameter("@sms_use_email_text", SqlDbType.Bit)).Value = false;
                    command.Parameters.Add(new SqlParameter("@sms_wait", SqlDbType.Bit)).Value = false;
                }

                command.Parameters.Add(new SqlParameter("@createfilespec", SqlDbType.NVarChar)).Value = SetValue(createFileDeliv.FileSpec);
                command.Parameters.Add(new SqlParameter("@createfileappend", SqlDbType.Bit)).Value = SetValue(createFileDeliv.IsFileAppend);
                command.Parameters.Add(new SqlParameter("@createfileoverwrite", SqlDbType.Bit)).Value = SetValue(createFileDeliv.IsFileOverwrite);
                // The file data goes out as Text, matching the Text type used for the packed
                // strings below.
                command.Parameters.Add(new SqlParameter("@createfiledata", SqlDbType.Text)).Value = SetValue(createFileDeliv.FileData);

                // The packed string comes from the deliverable's SubmitsqlDB property.
                // FillSubmitSQLDeliverable later splits this same column on '\x01' in groups of
                // four.
                command.Parameters.Add(new SqlParameter("@submitsql", SqlDbType.Text)).Value = submitSqlDeliv.SubmitsqlDB;

                // RunProgramDB must produce the groups-of-five layout that
                // FillRunProgramDeliverable reads back.
                command.Parameters.Add(new SqlParameter("@runprogram", SqlDbType.Text)).Value = runProgDeliv.RunProgramDB;

                // RunScriptDB must produce the '\x01'-separated ids with a trailing separator that
                // FillRunBasicScriptDeliverable reads back.
                command.Parameters.Add(new SqlParameter("@runscript", SqlDbType.Text)).Value = runScriptDeliv.RunScriptDB;

                // The workflow and document deliverables share one server column. The document's
                // server wins when it is set (> 0).
                var synergyServerId = synDocDeliverable.SynergyServerId > 0 ? synDocDeliverable.SynergyServerId : synWorkflowDeliverable.SynergyServerId;
                // With neither Synergy deliverable present, the default objects' server id is
                // sent.
                command.Parameters.Add(new SqlParameter("@es_id", SqlDbType.Int)).Value = SetValue(synergyServerId);
                #region Advanced Subscribers
                //Advanced Subscribers - External Targets Field and internal copy/email/fax/txt bits
                foreach (SubscriberUser subs in eventDef.AdvancedSubsDbLookups)
                {
                    // When the list holds no group entry (or no user entry), the matching "_g" (or
                    // "_u") parameters are not added at all.
                    if (subs.IsGroup)
                    {
                        // The group's target column text is sent through SetValue, while its five
                        // flags are sent as they are.
                        command.Parameters.Add(new SqlParameter("@internal_target_g", SqlDbType.NVarChar)).Value = SetValue(subs.DatabaseField.Text);
                        command.Parameters.Add(new SqlParameter("@internal_email_g", SqlDbType.Bit)).Value = subs.Email;
                        command.Parameters.Add(new SqlParameter("@internal_copy_g", SqlDbType.Bit)).Value = subs.Copy;
                        command.Parameters.Add(new SqlParameter("@internal_webcast_g", SqlDbType.Bit)).Value = subs.Webcast;
                        command.Parameters.Add(new SqlParameter("@internal_im_g", SqlDbType.Bit)).Value = subs.IM;
                        command.Parameters.Add(new SqlParameter("@internal_sms_g", SqlDbType.Bit)).Value = subs.SMS;
                    }
                    else
                    {
                        // The user entry's target column and five flags mirror the group branch
                        // but go to the "_u" parameters.
                        command.Parameters.Add(new SqlParameter("@internal_target_u", SqlDbType.NVarChar)).Value = SetValue(subs.DatabaseField.Text);
                        command.Parameters.Add(new SqlParameter("@internal_email_u", SqlDbType.Bit)).Value = subs.Email;
                        command.Parameters.Add(new SqlParameter("@internal_copy_u", SqlDbType.Bit)).Value = subs.Copy;
                        command.Parameters.Add(new SqlParameter("@internal_webcast_u", SqlDbType.Bit)).Value = subs.Webcast;
                        command.Parameters.Add(new SqlParameter("@internal_im_u", SqlDbType.Bit)).Value = subs.IM;
                        command.Parameters.Add(new SqlParameter("@internal_sms_u", SqlDbType.Bit)).Value = subs.SMS;
                    }
                }
                #endregion

                #region SpecificDelivers
                // These two flags were read on load from the columns of the same names.
                command.Parameters.Add(new SqlParameter("@include_cc_advanced_subscriber", SqlDbType.Bit)).Value = SetValue(eventDef.IncludeCCAdvancedSubscriber);
                command.Parameters.Add(new SqlParameter("@include_bcc_advanced_subscriber", SqlDbType.Bit)).Value = SetValue(eventDef.IncludeBCCAndvancedSubscriber);

                //SpecificDelivers
                foreach (SpecificDeliver specDeliver in eventDef.SpecificDelivers)
                {
                    // A kind missing from SpecificDelivers adds no parameter, so its column is
                    // left to the procedure's own handling of an absent parameter.
                    switch (specDeliver.DeliverType)
                    {
                        case SpecificDeliver.SpecificDeliverTypes.Email:
                            {
                                command.Parameters.Add(new SqlParameter("@email_address", SqlDbType.NVarChar)).Value = SetValue(specDeliver.DatabaseField.Text);
                                break;
                            }
                        case SpecificDeliver.SpecificDeliverTypes.CC:
                            {
                                command.Parameters.Add(new SqlParameter("@email_cc", SqlDbType.NVarChar)).Value = SetValue(specDeliver.DatabaseField.Text);
                                break;
                            }
                        case SpecificDeliver.SpecificDeliverTypes.BCC:
                            {
                                command.Parameters.Add(new SqlParameter("@email_bcc", SqlDbType.NVarChar)).Value = SetValue(specDeliver.DatabaseField.Text);
                                break;
                            }
                        case SpecificDeliver.SpecificDeliverTypes.Fax:
                            {
                                // Fax has a parameter here even though GetEventDefinition builds
                                // no fax specific deliver.
                                command.Parameters.Add(new SqlParameter("@fax_number", SqlDbType.NVarChar)).Value = SetValue(specDeliver.DatabaseField.Text);
                                break;
                            }
                        case SpecificDeliver.SpecificDeliverTypes.Webcast:
                            {
                                command.Parameters.Add(new SqlParameter("@webcast_name", SqlDbType.NVarChar)).Value = SetValue(specDeliver.DatabaseField.Text);
                                break;
                            }
                        case SpecificDeliver.SpecificDeliverTypes.SMS:
                            {
                                command.Parameters.Add(new SqlParameter("@sms_number", SqlDbType.NVarChar)).Value = SetValue(specDeliver.DatabaseField.Text);
                                break;
                            }
                    }
                }
                #endregion

                //Triggers
                if (eventDef.Triggers != null)
                {
                    // The loop stops at the first trigger that marks a unique column. For [script,
                    // query with UniqueColumnName OrderId], the script sets UniqueColumn to
                    // "Script Unique Data", then the query overwrites it with OrderId, sends both
                    // parameters and breaks.
                    var uniqueColumnSet = false;
                    foreach (Trigger trigger in eventDef.Triggers)
                    {
                        switch (trigger.Type)
                        {
                            case KSEntity.EntityTypes.EventQueryLink:
                                var queryLink = ((EventQueryLink)trigger);
                                // A query trigger counts only when its query names a unique
                                // column. Otherwise the loop moves on to the next trigger.
                                if (!string.IsNullOrEmpty(queryLink.Query.UniqueColumnName))
                                {
                                    eventDef.UniqueColumn = queryLink.Query.UniqueColumnName;
                                    eventDef.UniqueType = queryLink.Query.UniqueColumnType;
                                    // UniqueColumnSelected is set on the trigger object, and
                                    // SaveEventTriggers sends it as @uniqueColumnSelected.
                                    trigger.UniqueColumnSelected = true;
                                    uniqueColumnSet = true;
                                }
                                break;
                            case KSEntity.EntityTypes.EventWebApiLink:
                                var webApiLink = ((EventWebApiLink)trigger);
                                // A fresh definition carrying only the id is passed to WebAPIDAO,
                                // so the link's own copy is replaced by the reloaded one.
                                var webApi = new WebAPIDefinition();
                                webApi.Id = webApiLink.WebApi.Id;
                                // The Web API definition is reloaded so its response items show
                                // the current unique field. A response item is the unique column
                                // when its Unique value equals its own Name.
                                webApi = _webapiDAO.GetWebAPIDetails(webApi);
                                // The reloaded Web API replaces the one on the link, so values
                                // merged onto the link's parameters at load time are no longer
                                // referenced from it.
                                webApiLink.WebApi = webApi;
                                foreach (WebAPIResponseItem item in webApiLink.WebApi.ResponseList)
                                {
                                    // item.Unique must be non-null, since Equals is called on it.
                                    // When several items match, the last one decides UniqueColumn
                                    // and UniqueType.
                                    if (item.Unique.Equals(item.Name))
                                    {
                                        eventDef.UniqueColumn = item.Unique;
                                        eventDef.UniqueType = item.Data_Type;
                                        trigger.UniqueColumnSelected = true;
                                        uniqueColumnSet = true;
                                    }
                                }
                                break;
                            case KSEntity.EntityTypes.EventScriptLink:
                                var scriptLink = ((EventScriptLink)trigger);
                                // A script trigger sets the event's unique fields but not
                                // uniqueColumnSet, so the loop goes on and a later query or Web
                                // API trigger can still override them.
                                eventDef.UniqueColumn = "Script Unique Data";
                                eventDef.UniqueType = 6;
                                break;
                            default:
                                break;
                        }

                        // Once a unique column is sent, break leaves the loop, and later triggers
                        // are neither inspected nor flagged.
                        if (uniqueColumnSet)
                        {
                            command.Parameters.Add(new SqlParameter("@unique_column", SqlDbType.NVarChar)).Value = eventDef.UniqueColumn;
                            command.Parameters.Add(new SqlParameter("@unique_type", SqlDbType.Int)).Value = eventDef.UniqueType;
                            break;
                        }
                    }

                    // With no unique column found, both parameters go out as DBNull, even when a
                    // script trigger changed eventDef's unique fields.
                    if (!uniqueColumnSet)
                    {
                        command.Parameters.Add(new SqlParameter("@unique_column", SqlDbType.NVarChar)).Value = DBNull.Value;
                        command.Parameters.Add(new SqlParameter("@unique_type", SqlDbType.Int)).Value = DBNull.Value;
                    }
                }

                // These packed report strings come from the event object, apart from the report
                // deliverables saved later.
                command.Parameters.Add(new SqlParameter("@report", SqlDbType.NVarChar)).Value = eventDef.ReportIdsDB;
                // ReportOutputFormatsDB is the matching packed string of output formats for the
                // ids in @report.
                command.Parameters.Add(new SqlParameter("@report_type", SqlDbType.NVarChar)).Value = eventDef.ReportOutputFormatsDB;

                // The procedure's scalar is the event status, and for new events it is also the
                // new id.
                result = Convert.ToInt32(command.ExecuteScalar());

                // The event id is known only now, and every child row below is keyed by it.
                if (eventDef.IsNew)
                {
                    // eventDef.Id is updated only for new events. Existing events keep the id they
                    // were sent with.
                    eventDef.Id = result;
                }

                // File deliverables are saved only when the event row reported success (> 0). A
                // result of 0 skips files, but the later steps still run.
                if (result > 0)
                {
                    // The file save returns the delete's affected-row count, so result becomes
                    // that count. For example, a status of 57 with no files removed turns into 0,
                    // and the chain continues.
                    result = SaveEventFileDeliverable(eventDef, fileDeliverable, transaction, con);
                }

                // From here on, each step runs only while result is non-negative. A negative value
                // skips the rest but still reaches the commit.
                if (result >= 0)
                {
                    // The Synergy saves receive the same transaction and connection, so they
                    // commit or roll back with the event row.
                    result = _synergyDAO.SaveEventSynergyDeliverable(eventDef, synWorkflowDeliverable, transaction, con);
                }
                if (result >= 0)
                {
                    result = _synergyDAO.SaveEventSynergyDocDeliverable(eventDef, synDocDeliverable, transaction, con);
                }
                if (result >= 0)
                {
                    // Triggers are saved after the event row, so evDef.Id is already the real id
                    // for new events.
                    result = SaveEventTriggers(eventDef, transaction, con);
                }
                if (result >= 0)
                {
                    // Dependencies and subscribers are rewritten with a clear-then-insert pattern,
                    // inside the same transaction.
                    result = SaveDependencies(eventDef, transaction, con);
                }
                if (result >= 0)
                {
                    result = SaveStandardSubscribers(eventDef, transaction, con);
                }
                if (result >= 0)
                {
                    // Reports are saved before Web API deliverables and SMS, which has no effect
                    // on the order numbers the load assigns.
                    result = SaveReportDeliverable(eventDef, reportDeliverables, transaction, con);
                }
                if (result >= 0)
                {
                    result = SaveWebAPIDeliverables(eventDef, webApiDeliverables, transaction, con);
                }
                if (result >= 0)
                {
                    // SMS runs last, so its return value becomes the method's result when every
                    // earlier step succeeded.
                    result = SaveSMSDeliverable(eventDef, smsDeliv, transaction, con);
                }


                // Commit is reached whenever no exception was thrown, whatever value result holds.
                // Several Save helpers throw on a negative procedure result, which sends control
                // to the rollback instead.
                transaction.Commit();
                // This runs after the commit because it opens its own connection and must see the
                // committed row. Passing true skips reloading the whole definition.
                if (eventDef.ReUse)
                {
                    GetLastEventCheckedDetailsInMonitorIfHasTheOption(eventDef.Id, eventDef.ReUse);
                }
            }
            catch (Exception ex)
            {
                // The original failure is logged before the rollback is attempted.
                _logger.Error(_className, methodName, ex);
                // A failing rollback is logged and its exception is rethrown instead of the
                // original one.
                try
                {
                    // transaction is null when the failure came before BeginTransaction, such as
                    // the null check or opening the connection.
                    if (transaction != null)
                    {
                        transaction.Rollback();
                    }
                    result = -1;
                }
                catch (Exception ex1)
                {
                    _logger.Error(_className, methodName, ex1);
                    throw ex1;
                }
                // After a successful rollback the original exception is rethrown, so callers never
                // receive -1 as a return value.
                throw ex;
            }
            finally
            {
                // The connection is released on both paths, after commit or after rollback.
                KSSQLHelper.CloseSQLConnection(con);
            }
            // Unlike most methods here, ExitMessage sits after the finally block, so it is written
            // only when the save returns normally.
            _logger.ExitMessage(_className, methodName);
            // On success this is the last chain step's result: 0 from SaveSMSDeliverable when
            // there is no SMS deliverable, and otherwise the new SMS deliverable id. The event id
            // itself is on eventDef.Id.
            return result;
        }

        /// <summary>
        /// Upserts each file row under the event, then removes the event's file rows whose ids were
        /// not just saved. An empty Files list deletes them all.
        /// </summary>
        private int SaveEventFileDeliverable(EventDefinition ev, FileDeliverable fd, SqlTransaction transaction, SqlConnection con)
        {
            string methodName = "SaveEventFileDeliverable";
            int result = -1;
            _logger.EntryMessage(_className, methodName);

            try
            {
                // The save path always passes a connection. This fallback connection would have no
                // transaction, and the helper would not close it.
                if (con == null) { con = KSSQLHelper.GetSqlConnection(_connectionString); }

                // One command is reused for every file, with its parameters cleared at the top of
                // each pass.
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.saveEventFile", con);

                foreach (FileDefinition file in fd.Files)
                {
                    command.Parameters.Clear();

                    // Existing files send their stored id. For new files, the id and IsNew decide
                    // insert or update inside the procedure.
                    command.Parameters.Add("@id", SqlDbType.Int).Value = file.Id;
                    command.Parameters.Add("@isNew", SqlDbType.Bit).Value = file.IsNew;
                    command.Parameters.Add("@ukey", SqlDbType.NVarChar).Value = "";
                    command.Parameters.Add("@epak_id", SqlDbType.Int).Value = 0;
                    command.Parameters.Add("@filename", SqlDbType.NVarChar).Value = file.FileName;
                    // The file rows are keyed by the Event object type plus the event id, so the
                    // same table can hold files of other object types.
                    command.Parameters.Add("@section", SqlDbType.Int).Value = (int)KSEnum.ObjectTypes.Event;
                    command.Parameters.Add("@section_id", SqlDbType.Int).Value = ev.Id;
                    command.Parameters.Add("@description", SqlDbType.NVarChar).Value = SetValue(file.Text);
                    command.Parameters.Add("@ascii", SqlDbType.Bit).Value = file.ASCII;
                    command.Parameters.Add("@overwrite", SqlDbType.Bit).Value = file.OVERWRITE;
                    // The audit user follows the same creator-or-modifier rule as the event row.
                    command.Parameters.Add("@user", SqlDbType.NVarChar).Value = ev.IsNew ? ev.CreatedBy : ev.ModifiedBy;
                    command.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = _ksVersion;

                    // The transaction is set before each execution, because a command on this
                    // connection without it is rejected.
                    command.Transaction = transaction;
                    result = Convert.ToInt32(command.ExecuteScalar());
                    // New rows take the id returned by the procedure. That id must be in place
                    // before idList is built below, or the new rows would be deleted as "not
                    // kept".
                    if (result > 0)
                    {
                        file.Id = result;
                    }
                }

                // The keep-list is empty here, and deleteAll=true tells the procedure to remove
                // every file row of the event.
                if (fd.Files.Count == 0)
                {
                    command.Parameters.Clear();
                    DataTable idListInIntFormatDataTable = new DataTable();
                    idListInIntFormatDataTable.Columns.Add("id", typeof(int));
                    // A new command replaces the save command, so clearing the old one's
                    // parameters just before has no effect on the delete.
                    command = KSSQLHelper.GetSqlCommand("dbo.deleteFileDeliverable", con);
                    command.Parameters.Add("@eventId", SqlDbType.Int).Value = ev.Id;
                    command.Parameters.Add("@deleteAll", SqlDbType.Bit).Value = true;
                    // The empty keep-list table still carries its int column, so the structured
                    // parameter has the shape the procedure expects.
                    command.Parameters.AddWithValue("@idsNotToDelete", idListInIntFormatDataTable);
                    command.Transaction = transaction;
                    result = command.ExecuteNonQuery();
                }
                else
                {
                    // Ids are gathered after the save loop, so they include the ids just assigned
                    // to new files.
                    int[] idList = fd.Files.Select(file => file.Id).ToArray();

                    // Convert list object to DataTable object
                    var idListInIntFormatDataTable = new DataTable();

                    idListInIntFormatDataTable.Columns.Add("id", typeof(int));
                    for (int i = 0; i < idList.Count(); i++)
                    {
                        idListInIntFormatDataTable.Rows.Add(Convert.ToInt32(idList[i]));
                    }

                    command.Parameters.Clear();
                    command = KSSQLHelper.GetSqlCommand("dbo.deleteFileDeliverable", con);
                    command.Parameters.Add("@eventId", SqlDbType.Int).Value = ev.Id;
                    // deleteAll false makes the procedure delete only the rows whose ids are not
                    // in the keep-list.
                    command.Parameters.Add("@deleteAll", SqlDbType.Bit).Value = false;
                    command.Parameters.AddWithValue("@idsNotToDelete", idListInIntFormatDataTable);
                    command.Transaction = transaction;
                    // The return value is the delete's affected-row count, not a file id. For
                    // example, removing two old files gives 2.
                    result = command.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            return result;
        }

        /// <summary>
        ///     Saves Standard Triggers.
        /// </summary>
        /// <param name="evDef">An Event Object</param>
        /// <returns>The ESTATUS returned from database - for success is greater than 0</returns>
        private int SaveEventTriggers(EventDefinition evDef, SqlTransaction transaction, SqlConnection con)
        {
            string methodName = "SaveEventTriggers";
            int result = -1;

            try
            {
                _logger.EntryMessage(_className, methodName);

                // The save path always passes a connection, so this fallback applies only to other
                // callers.
                if (con == null) { con = KSSQLHelper.GetSqlConnection(_connectionString); }

                //saves Triggers
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.saveEventTriggers", con);
                // The command is reused for every trigger, and its parameters are cleared at the
                // start of each pass.
                command.Parameters.Clear();
                foreach (Trigger trigger in evDef.Triggers)
                {
                    command.Parameters.Clear();
                    // A trigger of any other type adds no parameters, yet the procedure is still
                    // executed for it.
                    switch (trigger.Type)
                    {
                        case KSEntity.EntityTypes.EventQueryLink:
                            {
                                EventQueryLink ev = (EventQueryLink)trigger;

                                // A trigger loaded from the database sends its stored id, and a
                                // new one sends whatever id it carries, flagged by IsNew.
                                command.Parameters.Add("@id", SqlDbType.Int).Value = ev.Id;
                                command.Parameters.Add("@isNew", SqlDbType.Bit).Value = ev.IsNew;
                                command.Parameters.Add("@ukey", SqlDbType.NVarChar).Value = DBNull.Value;
                                command.Parameters.Add("@epak_id", SqlDbType.Int).Value = 0;
                                command.Parameters.Add("@sqlalert_id", SqlDbType.Int).Value = evDef.Id;
                                // For query links, @sqlobject_id carries the query's id.
                                command.Parameters.Add("@sqlobject_id", SqlDbType.Int).Value = SetValue(ev.Query.Id);
                                command.Parameters.Add("@sequence", SqlDbType.Int).Value = trigger.Sequence;
                                // Only query links send a real AndOr value. The other kinds send
                                // DBNull.
                                command.Parameters.Add("@andor", SqlDbType.Int).Value = ev.AndOr;

                                command.Parameters.Add("@compare_value", SqlDbType.NVarChar).Value = DBNull.Value;
                                command.Parameters.Add("@compare_operation", SqlDbType.NVarChar).Value = DBNull.Value;
                                command.Parameters.Add("@compare_andor", SqlDbType.NVarChar).Value = DBNull.Value;
                                // The packed names and values come from the link's *DB properties,
                                // in the form FillEventTriggers hands back to setParameters.
                                command.Parameters.Add("@parameter_names", SqlDbType.NVarChar).Value = ev.ParameterNamesDB;
                                command.Parameters.Add("@parameter_values", SqlDbType.NVarChar).Value = ev.ParameterValuesDB;
                                command.Parameters.Add("@user", SqlDbType.NVarChar).Value = evDef.IsNew ? evDef.CreatedBy : evDef.ModifiedBy;
                                command.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = _ksVersion;
                                // The link type goes out as one character, and on load it is cast
                                // back to EntityTypes.
                                command.Parameters.Add("@link_type", SqlDbType.NVarChar, 1).Value = 'Q';
                                // -1 marks the link ids that do not apply to this trigger type.
                                command.Parameters.Add("@script_id", SqlDbType.Int).Value = -1;
                                command.Parameters.Add("@webapi_id", SqlDbType.Int).Value = -1;
                                // The flag was set by SaveEventDefinition only on the trigger that
                                // supplied the unique column, and on no later trigger.
                                command.Parameters.Add("@uniqueColumnSelected", SqlDbType.Bit).Value = ev.UniqueColumnSelected;

                                break;
                            }
                        case KSEntity.EntityTypes.EventWebApiLink:
                            {
                                EventWebApiLink ev = (EventWebApiLink)trigger;

                                command.Parameters.Add("@id", SqlDbType.Int).Value = ev.Id;
                                command.Parameters.Add("@isNew", SqlDbType.Bit).Value = ev.IsNew;
                                command.Parameters.Add("@ukey", SqlDbType.NVarChar).Value = DBNull.Value;
                                command.Parameters.Add("@epak_id", SqlDbType.Int).Value = 0;
                                command.Parameters.Add("@sqlalert_id", SqlDbType.Int).Value = evDef.Id;
                                // Web API links have no query, so @sqlobject_id is DBNull, and the
                                // definition's id goes in @webapi_id.
                                command.Parameters.Add("@sqlobject_id", SqlDbType.Int).Value = DBNull.Value;
                                command.Parameters.Add("@sequence", SqlDbType.Int).Value = trigger.Sequence;
                                command.Parameters.Add("@andor", SqlDbType.Int).Value = DBNull.Value;

                                command.Parameters.Add("@compare_value", SqlDbType.NVarChar).Value = DBNull.Value;
                                command.Parameters.Add("@compare_operation", SqlDbType.NVarChar).Value = DBNull.Value;
                                command.Parameters.Add("@compare_andor", SqlDbType.NVarChar).Value = DBNull.Value;
                                command.Parameters.Add("@parameter_names", SqlDbType.NVarChar).Value = ev.ParameterNamesDB;
                                command.Parameters.Add("@parameter_values", SqlDbType.NVarChar).Value = ev.ParameterValuesDB;
                                command.Parameters.Add("@user", SqlDbType.NVarChar).Value = evDef.IsNew ? evDef.CreatedBy : evDef.ModifiedBy;
                                command.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = _ksVersion;
                                command.Parameters.Add("@link_type", SqlDbType.NVarChar, 1).Value = 'W';
                                command.Parameters.Add("@script_id", SqlDbType.Int).Value = -1;
                                // The Web API definition id is saved here. On load it comes back
                                // as trigger_id.
                                command.Parameters.Add("@webapi_id", SqlDbType.Int).Value = ev.WebApi.Id;
                                command.Parameters.Add("@uniqueColumnSelected", SqlDbType.Bit).Value = ev.UniqueColumnSelected;

                                break;
                            }
                        case KSEntity.EntityTypes.EventScriptLink:
                            {
                                EventScriptLink ev = (EventScriptLink)trigger;

                                command.Parameters.Add("@id", SqlDbType.Int).Value = ev.Id;
                                command.Parameters.Add("@isNew", SqlDbType.Bit).Value = ev.IsNew;
                                command.Parameters.Add("@ukey", SqlDbType.NVarChar).Value = DBNull.Value;
                                command.Parameters.Add("@epak_id", SqlDbType.Int).Value = 0;
                                command.Parameters.Add("@sqlalert_id", SqlDbType.Int).Value = evDef.Id;
                                command.Parameters.Add("@sqlobject_id", SqlDbType.Int).Value = DBNull.Value;
                                command.Parameters.Add("@sequence", SqlDbType.Int).Value = trigger.Sequence;
                                command.Parameters.Add("@andor", SqlDbType.Int).Value = DBNull.Value;

                                command.Parameters.Add("@compare_value", SqlDbType.NVarChar).Value = DBNull.Value;
                                command.Parameters.Add("@compare_operation", SqlDbType.NVarChar).Value = DBNull.Value;
                                command.Parameters.Add("@compare_andor", SqlDbType.NVarChar).Value = DBNull.Value;
                                // Script links store no parameter names or values.
                                command.Parameters.Add("@parameter_names", SqlDbType.NVarChar).Value =
                                    DBNull.Value;
                                command.Parameters.Add("@parameter_values", SqlDbType.NVarChar).Value =
                                    DBNull.Value;
                                command.Parameters.Add("@user", SqlDbType.NVarChar).Value = evDef.IsNew ? evDef.CreatedBy : evDef.ModifiedBy;
                                command.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = _ksVersion;
                                command.Parameters.Add("@link_type", SqlDbType.NVarChar, 1).Value = 'V';
                                // The script id goes in @script_id. On load it returns as
                                // trigger_id of a 'V' row.
                                command.Parameters.Add("@script_id", SqlDbType.Int).Value = ev.BasicScript.Id;
                                command.Parameters.Add("@webapi_id", SqlDbType.Int).Value = -1;
                                // Script links are never flagged as the unique-column trigger.
                                command.Parameters.Add("@uniqueColumnSelected", SqlDbType.Bit).Value = false;

                                break;
                            }
                    }
                    command.Transaction = transaction;
                    // The procedure returns the trigger's id. A positive value replaces trigger.Id
                    // so the keep-list below contains it.
                    result = Convert.ToInt32(command.ExecuteScalar());
                    if (result > 0)
                    {
                        trigger.Id = result;
                    }
                }

                // With no triggers left on the event, every stored trigger row of it is removed.
                if (evDef.Triggers.Count == 0)
                {
                    command.Parameters.Clear();
                    DataTable idListInIntFormatDataTable = new DataTable();
                    idListInIntFormatDataTable.Columns.Add("id", typeof(int));
                    command = KSSQLHelper.GetSqlCommand("dbo.deleteEventTriggers", con);
                    command.Parameters.Add("@eventId", SqlDbType.Int).Value = evDef.Id;
                    command.Parameters.Add("@deleteAll", SqlDbType.Bit).Value = true;
                    // The empty keep-list table still carries its id column so the structured
                    // parameter keeps its shape.
                    command.Parameters.AddWithValue("@idsNotToDelete", idListInIntFormatDataTable);
                    command.Transaction = transaction;
                    result = command.ExecuteNonQuery();
                }
                else
                {
                    // idList is built after the loop so that it includes ids just assigned to new
                    // triggers.
                    int[] idList = evDef.Triggers.Select(t => t.Id).ToArray();

                    // Convert list object to DataTable object
                    var idListInIntFormatDataTable = new DataTable();

                    idListInIntFormatDataTable.Columns.Add("id", typeof(int));
                    for (int i = 0; i < idList.Count(); i++)
                    {
                        idListInIntFormatDataTable.Rows.Add(Convert.ToInt32(idList[i]));
                    }

                    command.Parameters.Clear();
                    command = KSSQLHelper.GetSqlCommand("dbo.deleteEventTriggers", con);
                    command.Parameters.Add("@eventId", SqlDbType.Int).Value = evDef.Id;
                    // deleteAll false removes only stored triggers whose ids are missing from the
                    // list, such as one the user dropped.
                    command.Parameters.Add("@deleteAll", SqlDbType.Bit).Value = false;
                    command.Parameters.AddWithValue("@idsNotToDelete", idListInIntFormatDataTable);
                    command.Transaction = transaction;
                    result = command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {

                _logger.ExitMessage(_className, methodName);
            }

            // The result is the delete's affected-row count. A negative count would stop the
            // remaining steps of the save chain.
            return result;
        }

        /// <summary>
        /// Rewrites all dependencies. The first call (deleteRelevantDeps=true, id 0) clears the
        /// event's existing rows, and each later call inserts one dependency. The loop therefore
        /// runs Count+1 times: two dependencies means three calls. With no dependencies, only the
        /// clearing call runs.
        /// </summary>
        private int SaveDependencies(EventDefinition ev, SqlTransaction transaction, SqlConnection con)
        {
            string methodName = "SaveDependencies";
            int result = -1;
            SqlCommand command = null;

            try
            {
                _logger.EntryMessage(_className, methodName);

                if (con == null) { con = KSSQLHelper.GetSqlConnection(_connectionString); }

                // The transaction is set once here because the same command object serves every
                // call in the loop.
                command = KSSQLHelper.GetSqlCommand("dbo.saveEventDependencies", con);
                command.Transaction = transaction;
                bool first = true;
                for (int i = 0; i < ev.Dependencies.Count + 1; i++)
                {
                    command.Parameters.Clear();
                    Dependency dep = new Dependency();
                    // Index i-1 is used because iteration 0 is the clearing call.
                    dep = first ? new Dependency() : ev.Dependencies[i - 1];

                    // deleteRelevantDeps is true only on the first pass, so only that call clears
                    // the stored dependencies.
                    command.Parameters.Add("@deleteRelevantDeps", SqlDbType.Bit).Value = first;
                    command.Parameters.Add("@section", SqlDbType.Int).Value = (int)KSEnum.ObjectTypes.Event;
                    command.Parameters.Add("@section_id", SqlDbType.Int).Value = ev.Id;
                    // On the clearing call the dependency id is 0. After that, each call sends the
                    // depended-on event's id from dep.EventDefinition.
                    command.Parameters.Add("@sqlalert_id", SqlDbType.Int).Value = first ? 0 : dep.EventDefinition.Id;
                    command.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = _ksVersion;
                    command.Parameters.Add("@epak_id", SqlDbType.Int).Value = 0;
                    command.Parameters.Add("@ukey", SqlDbType.NVarChar).Value = DBNull.Value;
                    // Every dependency row is stamped with the same audit user as the event row.
                    command.Parameters.Add("@user", SqlDbType.NVarChar).Value = ev.IsNew ? ev.CreatedBy : ev.ModifiedBy;

                    // The procedure's scalar is checked for each call. A null scalar becomes 0 and
                    // counts as success.
                    result = Convert.ToInt32(command.ExecuteScalar());
                    // A negative return aborts the whole save through the exception and rollback.
                    if (result < 0)
                    {
                        throw new Exception("Error while adding a Dependency to Event.");
                    }
                    // first is cleared only after a successful call, so a failing clearing call
                    // never reaches the inserts.
                    first = false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            // The value returned is the last call's scalar: the clearing call's when there are no
            // dependencies, otherwise the last insert's.
            return result;
        }

        /// <summary>
        /// Rewrites user and computer subscribers with the same pattern as dependencies: one
        /// clearing call (deleteRelevantTargets=true), then one insert per subscriber. Users and
        /// computers each get their own clearing call, with target_section 3000 and 2000
        /// respectively.
        /// </summary>
        private int SaveStandardSubscribers(EventDefinition ev, SqlTransaction transaction, SqlConnection con)
        {
            string methodName = "SaveStandardSubscribers";
            int result = -1;
            SqlCommand command = null;

            try
            {
                _logger.EntryMessage(_className, methodName);

                if (con == null) { con = KSSQLHelper.GetSqlConnection(_connectionString); }

                // One command is reused for both the user and the computer loops, and the
                // transaction is set once.
                command = KSSQLHelper.GetSqlCommand("dbo.saveTarget", con);
                command.Transaction = transaction;

                bool first = true;
                 #region User Subs
                // Count+1 passes: one clearing call, then one insert per user subscriber. Two
                // users means three calls.
                for (int i = 0; i < ev.UserSubs.Count + 1; i++)
                {
                    command.Parameters.Clear();
                    SubscriberUser sub = new SubscriberUser();
                    // The clearing pass uses a fresh SubscriberUser, so its flags are that
                    // object's defaults.
                    sub = first ? new SubscriberUser() : ev.UserSubs[i - 1];

                    command.Parameters.Add("@deleteRelevantTargets", SqlDbType.Bit).Value = first;
                    command.Parameters.Add("@section", SqlDbType.Int).Value = (int)KSEnum.ObjectTypes.Event;
                    command.Parameters.Add("@section_id", SqlDbType.Int).Value = ev.Id;
                    // A group goes in target_id with detail_id 0, and a single user goes in
                    // detail_id with target_id 0. The clearing call sends 0 for both.
                    command.Parameters.Add("@target_id", SqlDbType.Int).Value = first ? 0 : sub.IsGroup ? sub.Id : 0;
                    // Every row in this loop uses target_section 3000, which separates user
                    // targets from the 2000 computer targets below.
                    command.Parameters.Add("@target_section", SqlDbType.Int).Value = 3000;
                    command.Parameters.Add("@detail_id", SqlDbType.Int).Value = first ? 0 : sub.IsGroup ? 0 : sub.Id;
                    command.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = _ksVersion;
                    command.Parameters.Add("@copy", SqlDbType.Bit).Value = sub.Copy;
                    command.Parameters.Add("@email", SqlDbType.Bit).Value = sub.Email;
                    command.Parameters.Add("@fax", SqlDbType.Bit).Value = sub.Fax;
                    command.Parameters.Add("@webcast", SqlDbType.Bit).Value = sub.Webcast;
                    command.Parameters.Add("@im", SqlDbType.Bit).Value = sub.IM;
                    // The SMS flag is sent in an Int parameter while the other flags are Bit.
                    command.Parameters.Add("@sms", SqlDbType.Int).Value = sub.SMS;
                    command.Parameters.Add("@epak_id", SqlDbType.Int).Value = 0;
                    command.Parameters.Add("@user", SqlDbType.NVarChar).Value = ev.IsNew ? ev.CreatedBy : ev.ModifiedBy;

                    // A null scalar becomes 0 and counts as success. Only a negative value aborts
                    // the save.
                    result = Convert.ToInt32(command.ExecuteScalar());
                    if (result < 0)
                    {
                        throw new Exception("Error while adding a Target to Event.");
                    }
                    first = false;
                }
                #endregion

                #region Computer Targets
                // first is reset so that computer targets get their own clearing call before their
                // inserts.
                first = true;
                for (int i = 0; i < ev.ComputerSubs.Count + 1; i++)
                {
                    command.Parameters.Clear();
                    SubscriberComputer sub = new SubscriberComputer();
                    // The clearing pass uses a fresh SubscriberComputer with default flags.
                    sub = first ? new SubscriberComputer() : ev.ComputerSubs[i - 1];

                    command.Parameters.Add("@deleteRelevantTargets", SqlDbType.Bit).Value = first;
                    command.Parameters.Add("@section", SqlDbType.Int).Value = (int)KSEnum.ObjectTypes.Event;
                    command.Parameters.Add("@section_id", SqlDbType.Int).Value = ev.Id;
                    // Computers follow the same rule as users: a group goes in target_id, and a
                    // single computer goes in detail_id.
                    command.Parameters.Add("@target_id", SqlDbType.Int).Value = first ? 0 : sub.IsGroup ? sub.Id : 0;
                    command.Parameters.Add("@target_section", SqlDbType.Int).Value = 2000;
                    command.Parameters.Add("@detail_id", SqlDbType.Int).Value = first ? 0 : sub.IsGroup ? 0 : sub.Id;
                    command.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = _ksVersion;
                    command.Parameters.Add("@copy", SqlDbType.Bit).Value = sub.Copy;
                    command.Parameters.Add("@email", SqlDbType.Bit).Value = sub.Email;
                    command.Parameters.Add("@fax", SqlDbType.Bit).Value = sub.Fax;
                    command.Parameters.Add("@webcast", SqlDbType.Bit).Value = sub.Webcast;
                    command.Parameters.Add("@im", SqlDbType.Bit).Value = sub.IM;
                    command.Parameters.Add("@sms", SqlDbType.Int).Value = sub.SMS;
                    command.Parameters.Add("@epak_id", SqlDbType.Int).Value = 0;
                    command.Parameters.Add("@user", SqlDbType.NVarChar).Value = ev.IsNew ? ev.CreatedBy : ev.ModifiedBy;

                    // Computer rows use ExecuteNonQuery, so result is a row count here, not the
                    // procedure's status value as in the user loop.
                    result = command.ExecuteNonQuery();
                    // ExecuteNonQuery can return -1 when the server reports no row count, and that
                    // also raises this exception.
                    if (result < 0)
                    {
                        throw new Exception("Error while adding a Target to Event.");
                    }
                    first = false;
                }
                #endregion
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            // The value returned is the last computer call's result, a row count.
            return result;
        }
        /// <summary>
        /// Upserts each report deliverable with its parameter set packed into the *DB strings, then
        /// deletes report rows not kept. report.Id is overwritten with the returned id before the
        /// keep-list is built.
        /// </summary>
        private int SaveReportDeliverable(EventDefinition eventDef, List<ReportDeliverable> reportDeliverables, SqlTransaction transaction, SqlConnection con)
        {
            string methodName = "SaveReportDeliverable";
            int result = -1;
            SqlCommand command = null;

            try
            {
                _logger.EntryMessage(_className, methodName);

                if (con == null) { con = KSSQLHelper.GetSqlConnection(_connectionString); }

                // One command is reused for every report, with the transaction set once.
                command = KSSQLHelper.GetSqlCommand("dbo.saveReportDeliverable", con);
                command.Transaction = transaction;
                foreach (ReportDeliverable report in reportDeliverables)
                {
                    // A fresh KSReportParameter per report keeps one report's packed strings from
                    // leaking into the next.
                    var ksRp = new KSReportParameter();
                    command.Parameters.Clear();
                    // ParameterList is assigned so that the *DB properties below pack this
                    // report's parameters.
                    ksRp.ParameterList = report.Report.ReportParameters;

                    // report.Id is the deliverable row id (reportparamid on load), while
                    // @report_id below carries the report definition's id.
                    command.Parameters.Add("@id", SqlDbType.Int).Value = report.Id;
                    command.Parameters.Add("@isNew", SqlDbType.Int).Value = report.IsNew;
                    command.Parameters.Add("@ukey", SqlDbType.Int).Value = DBNull.Value;
                    command.Parameters.Add("@epak_id", SqlDbType.Int).Value = 0;
                    command.Parameters.Add("@section", SqlDbType.Int).Value = (int)KSEnum.ObjectTypes.Event;
                    command.Parameters.Add("@section_id", SqlDbType.Int).Value = eventDef.Id;
                    command.Parameters.Add("@report_id", SqlDbType.Int).Value = report.Report.Id;
                    command.Parameters.Add("@parameter_names", SqlDbType.NVarChar).Value = ksRp.ParameterNamesDB;
                    command.Parameters.Add("@parameter_values", SqlDbType.NVarChar).Value = ksRp.ParameterValuesDB;
                    command.Parameters.Add("@parameter_types", SqlDbType.NVarChar).Value = ksRp.ParameterTypesDB;
                    command.Parameters.Add("@parameter_defaults", SqlDbType.NVarChar).Value = ksRp.ParameterDefaultsDB;
                    command.Parameters.Add("@parameter_prompts", SqlDbType.NVarChar).Value = ksRp.ParameterPromptsDB;
                    command.Parameters.Add("@record_selection", SqlDbType.NVarChar).Value = DBNull.Value;
                    // The enum value of OutputFormat goes in an Int parameter, and the loader
                    // casts it back from output_style.
                    command.Parameters.Add("@output_style", SqlDbType.Int).Value = report.Report.OutputFormat;
                    command.Parameters.Add("@user", SqlDbType.NVarChar).Value = eventDef.IsNew ? eventDef.CreatedBy : eventDef.ModifiedBy;
                    command.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = _ksVersion;

                    // A negative scalar aborts the save. A null scalar becomes 0 and is stored as
                    // the report's id.
                    result = Convert.ToInt32(command.ExecuteScalar());
                    if (result < 0)
                    {
                        throw new Exception("Error while saving Report Delieverable.");
                    }
                    // report.Id is overwritten on every pass, including existing rows, so the
                    // keep-list uses the ids the procedure returned.
                    report.Id = result;
                }

                // With no report deliverables left, every report row of the event is removed.
                if (reportDeliverables.Count == 0)
                {
                    DataTable idListInIntFormatDataTable = new DataTable();
                    idListInIntFormatDataTable.Columns.Add("id", typeof(int));
                    SqlCommand deleteCommand = KSSQLHelper.GetSqlCommand("dbo.deleteReportDeliverable", con);
                    deleteCommand.Parameters.Clear();
                    deleteCommand.Parameters.Add("@eventId", SqlDbType.Int).Value = eventDef.Id;
                    deleteCommand.Parameters.Add("@deleteAll", SqlDbType.Bit).Value = true;
                    deleteCommand.Parameters.AddWithValue("@idsNotToDelete", idListInIntFormatDataTable);
                    deleteCommand.Transaction = transaction;
                    result = deleteCommand.ExecuteNonQuery();
                }
                else
                {
                    // The keep-list is built from the updated report ids after the loop.
                    int[] idList = reportDeliverables.Select(report => report.Id).ToArray();

                    // Convert list object to DataTable object
                    var idListInIntFormatDataTable = new DataTable();

                    idListInIntFormatDataTable.Columns.Add("id", typeof(int));
                    for (int i = 0; i < idList.Count(); i++)
                    {
                        idListInIntFormatDataTable.Rows.Add(Convert.ToInt32(idList[i]));
                    }

                    SqlCommand deleteCommand = KSSQLHelper.GetSqlCommand("dbo.deleteReportDeliverable", con);
                    deleteCommand.Parameters.Clear();
                    deleteCommand.Parameters.Add("@eventId", SqlDbType.Int).Value = eventDef.Id;
                    deleteCommand.Parameters.Add("@deleteAll", SqlDbType.Bit).Value = false;
                    deleteCommand.Parameters.AddWithValue("@idsNotToDelete", idListInIntFormatDataTable);
                    deleteCommand.Transaction = transaction;
                    // The result is the delete's affected-row count, which feeds the next step's
                    // non-negative check.
                    result = deleteCommand.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            return result;
        }
        /// <summary>
        /// Saves each Web API deliverable (target_type 'A'), then deletes the event's 'A' rows
        /// whose ids are not in the list. SaveWebAPIDeliverable updates the ids first, so new rows
        /// are kept.
        /// </summary>
        private int SaveWebAPIDeliverables(EventDefinition eventDef, List<WebAPIDeliverable> webApiDeliverables, SqlTransaction transaction, SqlConnection con)
        {
            int result = -1;
            string methodName = "SaveWebAPIDeliverables";

            try
            {
                _logger.EntryMessage(_className, methodName);

                if (con == null) { con = KSSQLHelper.GetSqlConnection(_connectionString); }
                // Building Deliverables
                foreach (WebAPIDeliverable webApiDeliverable in webApiDeliverables)
                {
                    // The helper's return value is not used here. It throws on its own negative
                    // result, which aborts the save.
                    SaveWebAPIDeliverable(eventDef, webApiDeliverable, transaction, con);
                }
                if (webApiDeliverables.Count == 0) // Handle the case where there is no WebApi Deliverable associated with the event being saved.
                {
                    DataTable idListInIntFormatDataTable = new DataTable();
                    idListInIntFormatDataTable.Columns.Add("id", typeof(int));
                    SqlCommand deleteCommand = KSSQLHelper.GetSqlCommand("dbo.deleteDeliverable", con);
                    deleteCommand.Parameters.Clear();
                    deleteCommand.Parameters.Add("@eventId", SqlDbType.Int).Value = eventDef.Id;
                    // target_type 'A' limits the delete to Web API rows, so SMS 'S' rows in the
                    // same table are untouched.
                    deleteCommand.Parameters.Add("@target_type", SqlDbType.Char).Value = 'A';
                    deleteCommand.Parameters.Add("@deleteAll", SqlDbType.Bit).Value = true;
                    deleteCommand.Parameters.AddWithValue("@idsNotToDelete", idListInIntFormatDataTable);
                    deleteCommand.Transaction = transaction;
                    // With no Web API deliverables, every 'A' row of the event is deleted.
                    result = deleteCommand.ExecuteNonQuery();
                }
                else // Handle the case where there are 1 or more WebApi Deliverables 
                {
                    // The ids gathered here already include those set by SaveWebAPIDeliverable in
                    // the loop above.
                    int[] idList = webApiDeliverables.Select(report => report.Id).ToArray();

                    // Convert list object to DataTable object
                    var idListInIntFormatDataTable = new DataTable();

                    idListInIntFormatDataTable.Columns.Add("id", typeof(int));
                    for (int i = 0; i < idList.Count(); i++)
                    {
                        idListInIntFormatDataTable.Rows.Add(Convert.ToInt32(idList[i]));
                    }


                    SqlCommand deleteCommand = KSSQLHelper.GetSqlCommand("dbo.deleteDeliverable", con);
                    deleteCommand.Parameters.Clear();
                    deleteCommand.Parameters.Add("@eventId", SqlDbType.Int).Value = eventDef.Id;
                    deleteCommand.Parameters.Add("@target_type", SqlDbType.Char).Value = 'A';
                    deleteCommand.Parameters.Add("@deleteAll", SqlDbType.Bit).Value = false;
                    deleteCommand.Parameters.AddWithValue("@idsNotToDelete", idListInIntFormatDataTable);
                    deleteCommand.Transaction = transaction;
                    // The return value is the delete's row count, which feeds the next step's
                    // check.
                    result = deleteCommand.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            return result;
        }

        /// <summary>
        /// Upserts one Web API deliverable, then adds its parameter rows. No existing parameter
        /// rows are deleted here.
        /// </summary>
        private int SaveWebAPIDeliverable(EventDefinition eventDef, WebAPIDeliverable webApiDeliverable, SqlTransaction transaction, SqlConnection con)
        {
            int result = -1;
            string methodName = "SaveWebAPIDeliverable";
            SqlCommand command = null;
            try
            {
                _logger.EntryMessage(_className, methodName);

                if (con == null) { con = KSSQLHelper.GetSqlConnection(_connectionString); }

                // The deliverable row goes in through dbo.saveDeliverable, the same procedure
                // SaveSMSDeliverable uses with target_type 'S'.
                command = KSSQLHelper.GetSqlCommand("dbo.saveDeliverable", con);
                command.Transaction = transaction;
                command.Parameters.Clear();
                command.Parameters.Add("@id", SqlDbType.Int).Value = webApiDeliverable.Id;
                command.Parameters.Add("@isNew", SqlDbType.Bit).Value = webApiDeliverable.IsNew;
                command.Parameters.Add("@epak_id", SqlDbType.Int).Value = 0;
                command.Parameters.Add("@event_id", SqlDbType.Int).Value = eventDef.Id;
                // The sequence is the DeliverableOrder the loader assigned, so it reflects the
                // fixed fill order.
                command.Parameters.Add("@sequence", SqlDbType.Int).Value = webApiDeliverable.DeliverableOrder;
                // target_id is the Web API definition's id. The deliverable's own id goes in @id.
                command.Parameters.Add("@target_id", SqlDbType.Int).Value = webApiDeliverable.WebApi.Id;
                command.Parameters.Add("@target_type", SqlDbType.Char).Value = 'A';
                command.Parameters.Add("@user", SqlDbType.NVarChar).Value = eventDef.IsNew ? eventDef.CreatedBy : eventDef.ModifiedBy;

                result = Convert.ToInt32(command.ExecuteScalar());
                if (result < 0)
                {
                    throw new Exception("Error while saving WebAPI Deliverable.");
                }
                // The returned id replaces the deliverable's id before any parameter is saved, so
                // new parameters attach to the right row.
                webApiDeliverable.Id = result;

                // Each parameter is written with a fresh command under the same transaction. The
                // loader reads these rows back through dbo.getDeliverableParams.
                foreach (WebAPIParameter param in webApiDeliverable.WebApi.Parameters)
                {
                    command.Parameters.Clear();
                    command = KSSQLHelper.GetSqlCommand("dbo.saveDeliverableParam", con);
                    command.Transaction = transaction;
                    command.Parameters.Add("@deliverable_id", SqlDbType.Int).Value = webApiDeliverable.Id;
                    command.Parameters.Add("@type", SqlDbType.NVarChar).Value = param.ParameterType;
                    command.Parameters.Add("@name", SqlDbType.NVarChar).Value = param.Name;
                    command.Parameters.Add("@value", SqlDbType.Text).Value = param.Value;
                    // The scalar from each parameter save is not checked.
                    command.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            // The returned value is the deliverable's id, and SaveWebAPIDeliverables does not use
            // it.
            return result;
        }
        /// <summary>
        /// Replaces the SMS deliverable. All 'S' rows of the event are deleted first, then at most
        /// one is inserted with id 0. A null deliverable returns 0, so the save chain continues.
        /// </summary>
        private int SaveSMSDeliverable(EventDefinition eventDef, SMSDeliverable smsDeliverable, SqlTransaction transaction, SqlConnection con)
        {
            int result = -1;
            string methodName = "SaveSMSDeliverable";
            SqlCommand command = null;
            try
            {
                _logger.EntryMessage(_className, methodName);

                if (con == null) { con = KSSQLHelper.GetSqlConnection(_connectionString); }

                DataTable idListInIntFormatDataTable = new DataTable();
                idListInIntFormatDataTable.Columns.Add("id", typeof(int));
                // The delete runs even when smsDeliverable is null, so removing the SMS
                // deliverable from the event clears its stored rows.
                command = KSSQLHelper.GetSqlCommand("dbo.deleteDeliverable", con);
                command.Parameters.Clear();
                command.Parameters.Add("@eventId", SqlDbType.Int).Value = eventDef.Id;
                command.Parameters.Add("@target_type", SqlDbType.Char).Value = 'S';
                command.Parameters.Add("@deleteAll", SqlDbType.Bit).Value = true;
                // The keep-list is empty and deleteAll is true, so every 'S' row of the event is
                // removed before the insert.
                command.Parameters.AddWithValue("@idsNotToDelete", idListInIntFormatDataTable);
                command.Transaction = transaction;
                command.ExecuteNonQuery();

                if (smsDeliverable == null)
                {
                    // Returning 0 lets the caller's chain treat "no SMS" as success.
                    return 0;
                }

                command = KSSQLHelper.GetSqlCommand("dbo.saveDeliverable", con);
                command.Transaction = transaction;
                command.Parameters.Clear();
                // Id 0 with the delete above means the SMS deliverable always receives a new id on
                // save.
                command.Parameters.Add("@id", SqlDbType.Int).Value = 0;
                // IsNew is still sent as given, while the id is forced to 0.
                command.Parameters.Add("@isNew", SqlDbType.Bit).Value = smsDeliverable.IsNew;
                command.Parameters.Add("@epak_id", SqlDbType.Int).Value = 0;
                command.Parameters.Add("@event_id", SqlDbType.Int).Value = eventDef.Id;
                // The sequence is the order number the SMS deliverable was given when loaded or
                // built.
                command.Parameters.Add("@sequence", SqlDbType.Int).Value = smsDeliverable.DeliverableOrder;
                // ProviderId is saved as target_id here, while the loader reads it from the event
                // row's "sms_id" column.
                command.Parameters.Add("@target_id", SqlDbType.Int).Value = smsDeliverable.ProviderId;
                command.Parameters.Add("@target_type", SqlDbType.Char).Value = 'S';
                command.Parameters.Add("@user", SqlDbType.NVarChar).Value = eventDef.IsNew ? eventDef.CreatedBy : eventDef.ModifiedBy;

                // A negative scalar aborts the save, and a null scalar becomes id 0.
                result = Convert.ToInt32(command.ExecuteScalar());
                if (result < 0)
                {
                    throw new Exception("Error while saving SMS Deliverable.");
                }
                smsDeliverable.Id = result;

                // The old detail rows are removed before the current set is written, so details do
                // not accumulate across saves.
                command.Parameters.Clear();
                command = KSSQLHelper.GetSqlCommand("dbo.deleteDeliverableDetail", con);
                command.Transaction = transaction;
                // Old details are deleted by the new deliverable id, which after the delete above
                // matches no earlier row.
                command.Parameters.Add("@deliverable_id", SqlDbType.Int).Value = smsDeliverable.Id;
                command.ExecuteScalar();

                // Details are written in list order. The loader takes the message from whichever
                // detail the procedure returns second.
                foreach (DeliverableDetail detail in smsDeliverable.Details)
                {
                    command.Parameters.Clear();
                    command = KSSQLHelper.GetSqlCommand("dbo.saveDeliverableDetail", con);
                    command.Transaction = transaction;
                    command.Parameters.Add("@deliverable_id", SqlDbType.Int).Value = smsDeliverable.Id;
                    command.Parameters.Add("@section_id", SqlDbType.Int).Value = detail.SectionId;
                    command.Parameters.Add("@data_type", SqlDbType.Int).Value = detail.DataType;
                    command.Parameters.Add("@value", SqlDbType.Text).Value = detail.Value;
                    command.ExecuteScalar();
                }
                // Parameters are saved with the same procedure the Web API deliverables use, keyed
                // by the new SMS id.
                foreach (DeliverableParameter param in smsDeliverable.Parameters)
                {
                    command.Parameters.Clear();
                    command = KSSQLHelper.GetSqlCommand("dbo.saveDeliverableParam", con);
                    command.Transaction = transaction;
                    command.Parameters.Add("@deliverable_id", SqlDbType.Int).Value = smsDeliverable.Id;
                    command.Parameters.Add("@type", SqlDbType.NVarChar).Value = param.ParameterType;
                    command.Parameters.Add("@name", SqlDbType.NVarChar).Value = param.Name;
                    command.Parameters.Add("@value", SqlDbType.Text).Value = param.Value;
                    command.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            // The new SMS deliverable id is returned and becomes SaveEventDefinition's result.
            return result;
        }

        /// <summary>
        ///     Deletes an event from the database.
        /// </summary>
        /// <param name="ev">An EventDefinition object</param>
        /// <returns>The ESTATUS returned from database - for success is greater than 0</returns>
        public int DeleteEvent(EventDefinition ev)
        {
            string methodName = "DeleteEvent";
            int result = -1;
            SqlConnection con = null;

            try
            {
                // Entry is logged inside try, so a connection failure still pairs with the
                // ExitMessage in finally.
                _logger.EntryMessage(_className, methodName);
                //Conn Builder
                con = KSSQLHelper.GetSqlConnection(_connectionString);

                //deletes all records for the Event, returns number of deleted records (including records from sqlalerts)
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.deleteEvent", con);
                // Only ev.Id is used. A null ev throws inside try and is logged and rethrown.
                command.Parameters.Add("@eventID", SqlDbType.Int).Value = ev.Id;
                // The count the server reports is returned as is.
                result = command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }

            return result;
        }


        /// <summary>
        ///     Duplicates an privided event. See dbo.duplicateEvent for details
        /// </summary>
        /// <param name="ev">The event to duplicate</param>
        /// <returns>The new event Id if successful, -1 if failure</returns>
        public int DuplicateEvent(EventDefinition ev, int targetApplicationID, KSUser user)
        {
            string methodName = "DuplicateEvent";
            int result = -1;
            SqlConnection con = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                //Conn Builder
                con = KSSQLHelper.GetSqlConnection(_connectionString);

                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.duplicateEvent", con);
                // The source event's id, the target application and the acting user go to the
                // procedure, which does all the copying.
                command.Parameters.Add("@eventID", SqlDbType.Int).Value = ev.Id;
                command.Parameters.Add("@KSVersion", SqlDbType.NVarChar).Value = _ksVersion;
                // The user's numeric Id is sent, while other methods here send the user name.
                command.Parameters.Add("@userID", SqlDbType.Int).Value = user.Id;
                command.Parameters.Add("@applicationID", SqlDbType.Int).Value = targetApplicationID;

                // The procedure's scalar is taken as the new event id.
                result = Convert.ToInt32(command.ExecuteScalar());

                // The info line records the id as returned, even when it is 0 or negative.
                _logger.Info(_className, methodName, "dbo.duplicateEvent call successful. Duplicate Event created, ID = " + result);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }

            return result;
        }

        /// <summary>
        /// Retrieves all event ids selected for a job stream
        /// </summary>
        /// <param name="idsToRetrieve">comma-delimited event Ids string</param>
        /// <returns>A list of EventDefinition objects containing all the info of the events</returns>
        public List<EventDefinition> RetrieveEventsForJobStream(string idsToRetrieve)
        {
            var methodName = "RetrieveEventsToJobStream";
            SqlDataReader sqlReader = null;
            var retrievedEvents = new List<EventDefinition>();
            SqlConnection con = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                // An empty input returns an empty list. finally still runs, passing the still-null
                // connection to CloseSQLConnection and writing the exit message.
                if (string.IsNullOrEmpty(idsToRetrieve)) { return retrievedEvents; }
                var idListInStringFormatList = idsToRetrieve.Split(',').ToList();
                var idListInIntFormatDataTable = new DataTable();

                // Split returns at least one element, so this branch always runs for a non-empty
                // string.
                if (idListInStringFormatList.Count > 0)
                {
                    idListInIntFormatDataTable.Columns.Add("id", typeof(int));
                    for (int i = 0; i < idListInStringFormatList.Count(); i++)
                    {
                        // Each piece must be an int, and an empty piece such as the one after a
                        // trailing comma throws FormatException.
                        idListInIntFormatDataTable.Rows.Add(Convert.ToInt32(idListInStringFormatList[i]));
                    }
                }
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getEventsForJobStream", con);
                // The id table goes out as a structured parameter, as in the delete methods.
                command.Parameters.AddWithValue("@idsToRetrieve", idListInIntFormatDataTable);
                //execute query             
                sqlReader = command.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            // Each row gives a light EventDefinition with only id, description,
                            // application name and active flag filled.
                            var eventDef = new EventDefinition();
                            eventDef.Id = readInt(sqlReader, "ID", -1);
                            eventDef.Text = readString(sqlReader, "description", "");
                            // A new KS_Application is assigned per row, and only its Name is set.
                            eventDef.Application = new KS_Application();
                            eventDef.Application.Name = readString(sqlReader, "application", "");
                            eventDef.Active = readBoolean(sqlReader, "active", false);
                            retrievedEvents.Add(eventDef);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }

            return retrievedEvents;
        }

        /// <summary>
        ///     Deletes the Event Track row - if the appropriate setting in Admin-.NET "Re-use input data after triggered" is turned to true
        /// </summary>
        /// <param name="event_id">Event ID being queried</param>
        /// <param name="keepLastChecked">Whether </param>
        /// <returns>The ESTATUS returned from database - for success is greater than 0</returns>
        public int GetLastEventCheckedDetailsInMonitorIfHasTheOption(int event_id, bool keepLastChecked = false)
        {
            string methodName = "GetLastEventCheckedDetailsInMonitorIfHasTheOption";
            // result stays 0 when neither the flag nor the stored ReUse setting asks for the
            // delete.
            int result = 0;
            SqlConnection con = null;
            // GetEventDefinition throws on failure, and that exception is not caught here.
            if (keepLastChecked || GetEventDefinition(new EventDefinition() { Id = event_id }).ReUse)
            {
                // Inside the branch, -1 is only a starting value. Every failure is rethrown
                // instead of being returned.
                result = -1;
                try
                {
                    // Entry and exit are logged only when the delete branch runs, so skipped calls
                    // write nothing.
                    _logger.EntryMessage(_className, methodName);
                    //Conn Builder
                    con = KSSQLHelper.GetSqlConnection(_connectionString);

                    //this stored procedure returns 1 on success, 0 - on failure
                    SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.deleteEventCheckedDetailsInMonitor", con);
                    // AddWithValue infers an int parameter from event_id.
                    command.Parameters.AddWithValue("@event_id", event_id);

                    // The cast unboxes the scalar, so a null result throws NullReferenceException
                    // and a non-int result throws InvalidCastException.
                    result = (int)command.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    _logger.Error(_className, methodName, ex);
                    throw ex;
                }
                finally
                {
                    KSSQLHelper.CloseSQLConnection(con);
                    _logger.ExitMessage(_className, methodName);
                }
            }
            return result;
        }

        /// <summary>
        ///     Checks if a Lookup field value is unique enough or if there are any other events that have the same value for their Lookup field.
        /// </summary>
        /// <param name="eventId">The event id</param>
        /// <param name="lookupKey">The lookup key being queried</param>
        /// <returns>True, if the provided lookup field value is not unique enough</returns>
        public bool ExistDuplicateEventLookup(int eventId, string lookupKey)
        {
            string methodName = "ExistDuplicateEventLookup";
            // true is only a starting value. The scalar replaces it or the exception is rethrown.
            bool result = true;
            SqlConnection con = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                //Conn Builder
                con = KSSQLHelper.GetSqlConnection(_connectionString);

                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.existDuplicateEventLookup", con);
                command.Parameters.Add("@eventID", SqlDbType.Int).Value = eventId;
                // The event's own id is passed with the key, so the procedure can leave that event
                // out of the comparison.
                command.Parameters.Add("@lookupKey", SqlDbType.NVarChar).Value = lookupKey;

                // The cast unboxes the scalar, so the procedure must return a bit. A null result
                // throws NullReferenceException.
                result = (bool)command.ExecuteScalar();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }

            return result;
        }

        /// <summary>
        ///     Retrieves an Event Definition by lookup key.
        /// </summary>
        /// <param name="lookup">the lookup key to query for</param>
        /// <returns>A lazily retrieved (not all details are filled) Event Definition object</returns>
        public EventDefinition GetEventDefinitionByLookup(string lookup)
        {
            string methodName = "GetEventDefinitionByLookup";
            // With no matching row, this new EventDefinition is returned with its default Id.
            EventDefinition eventDef = new EventDefinition();
            SqlDataReader sqlReader = null;

            SqlConnection con = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                //Conn Builder
                con = KSSQLHelper.GetSqlConnection(_connectionString);

                //execute lookup query
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getEventIdByLookup", con);
                command.Parameters.Add("@lookup", SqlDbType.NVarChar).Value = lookup;

                // This reader stays open on con while GetEventDefinition opens its own separate
                // connection below.
                sqlReader = command.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        //read data and add to collection
                        while (sqlReader.Read())
                        {
                            // A NULL ID would throw here, because Convert.ToInt32 does not accept
                            // DBNull.
                            eventDef.Id = Convert.ToInt32(sqlReader["ID"]);
                            // Each matching row reloads into the same eventDef, so its list
                            // members collect entries from every load.
                            GetEventDefinition(eventDef);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }

            return eventDef;
        }

        /// <summary>
        ///     Saves a Monitor Event Row.
        /// </summary>
        /// <param name="ev">The event to save</param>
        /// <param name="type">The action type</param>
        /// <param name="user">The user performing the action</param>
        /// <returns>The ESTATUS returned from database - for success is greater than 0</returns>
        public int UpdateAppEventMonitorRow(Event ev, int type, KSUser user)
        {
            string methodName = "UpdateAppEventMonitorRow";
            int result = -1;
            SqlConnection con = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                //Conn Builder
                con = KSSQLHelper.GetSqlConnection(_connectionString);

                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.saveUpdateMonitorRow", con);
                // The monitor row id, action type and completion flag go to the procedure together
                // with the acting user's name.
                command.Parameters.Add("@id", SqlDbType.Int).Value = ev.ID;
                command.Parameters.Add("@type", SqlDbType.Int).Value = type;
                command.Parameters.Add("@complete", SqlDbType.Bit).Value = ev.Complete;
                // The user is recorded by UserName here, while RetryEventMonitorRow sends the
                // user's Id.
                command.Parameters.Add("@changed_user", SqlDbType.NVarChar).Value = user.UserName;

                // The procedure's scalar is returned as the status value.
                result = Convert.ToInt32(command.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }

            return result;
        }

        /// <summary>
        ///     Checks if an Event Definition is not currently executing.
        /// </summary>
        /// <param name="eventId">The event id to check</param>
        /// <returns>True, if the event is not currently executing</returns>
        public bool IsNotEventPending(int eventId)
        {
            string methodName = "IsNotEventPending";
            SqlDataReader sqlReader = null;
            bool notPending = false;
            SqlConnection con = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                //Conn Builder
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getPendingEvent", con);
                command.Parameters.Add("@eventID", SqlDbType.Int).Value = eventId;

                // Only HasRows is checked. No row is read, so any row at all means the event is
                // pending.
                sqlReader = command.ExecuteReader();

                if (!sqlReader.HasRows)
                {
                    // notPending turns true only when the procedure returned no rows.
                    notPending = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                //close reader
                if (sqlReader != null) { sqlReader.Close(); }

                // The reader is closed before the connection, as in the list methods.
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }

            return notPending;
        }

        /// <summary>
        /// Retries execution of an event
        /// </summary>
        /// <param name="eventMonitorId">The event monitor row id to retry</param>
        /// <param name="type">KSAuditType</param>
        /// <param name="user">KSUser</param>
        /// <returns>The ESTATUS returned from database - for success is greater than 0</returns>
        public int RetryEventMonitorRow(int eventMonitorId, int type, KSUser user)
        {
            string methodName = "RetryEventMonitorRow";
            int result = -1;
            SqlConnection con = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                //Conn Builder
                con = KSSQLHelper.GetSqlConnection(_connectionString);

                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.retryMonitorRow", con);
                command.Parameters.Add("@id", SqlDbType.Int).Value = eventMonitorId;
                command.Parameters.Add("@type", SqlDbType.Int).Value = type;
                // The user's numeric Id is sent with the monitor row id and action type.
                command.Parameters.Add("@user_id", SqlDbType.Int).Value = user.Id;

                // The scalar from dbo.retryMonitorRow is returned as the status, and a null scalar
                // becomes 0.
                result = Convert.ToInt32(command.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                // The bare throw keeps the original stack trace for callers.
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodName);
            }

            return result;
        }
        #endregion
    }
}
