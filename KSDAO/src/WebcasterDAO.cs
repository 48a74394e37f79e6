/*
 * Reads and writes webcast delivery records through named database commands: listing webcasts due
 * to be sent, counting pending ones, feeding a monitor view filtered by status and date range,
 * updating status, expiry and retry state, and deleting records by id. Every method that touches
 * the database opens its own connection through KSSQLHelper and closes it in a finally block, so
 * no connection is held between calls. The two list builders that prepare webcasts for sending
 * call SubscriberDAO and EmailDAO once per row to attach the target user, computer and package.
 * Some methods log and swallow errors, returning empty or partial results, while others log and
 * rethrow.
 */
using KSContracts;
using MitaVel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace KSDAO
{
    /// <summary>
    /// Data access for webcasts, built on KSDAOBase, which supplies the logger, connection string,
    /// version string and the readInt/readString/readBoolean/readDateTime column readers used
    /// throughout.
    /// </summary>
    public class WebcasterDAO : KSDAOBase
    {
        /// <summary>
        /// Used to load the subscriber user and computer for a webcast whose Target_Id is non-zero.
        /// </summary>
        private SubscriberDAO _subscriberDAO;
        /// <summary>
        /// Used to load the package for every webcast row, whatever its target.
        /// </summary>
        private EmailDAO _emailDAO;

        /// <summary>
        /// Both helper DAOs share the logger passed in here, so their log output goes to the same
        /// place as this class's output.
        /// </summary>
        public WebcasterDAO(IKSLogger logger) : base(logger)
        {           
            // Every log call in this class passes this name together with the method name.
            _className = "WebcasterDAO";
            _subscriberDAO = new SubscriberDAO(logger);
            _emailDAO = new EmailDAO(logger);
        }

        #region public methods
        /// <summary>
        /// Returns webcasts for sending, with maxAttempts passed to the query. Each row becomes a
        /// KSOutWebcast with its application, webcaster details, package and, when targeted, its
        /// user and computer. Any error is logged and swallowed. The caller then gets whatever rows
        /// were added before the failure, or an empty list, and cannot tell that from a real empty
        /// result.
        /// </summary>
        public List<KSOutWebcast> GetListOfWebcasters(int maxAttempts)
        {
            string methodName = "GetListOfWebcasters";
            _logger.EntryMessage(_className, methodName);

            List<KSOutWebcast> webcasts = new List<KSOutWebcast>();

            // Declared outside the try block so the finally block can close them even when the
            // command throws.
            SqlDataReader reader = null;
            SqlConnection conn = null;

            try
            {                
                conn = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getListofWebcasts", conn);

                cmd.Parameters.Add(new SqlParameter("@maxAttempts", SqlDbType.Int)).Value = maxAttempts;
                reader = cmd.ExecuteReader();

                // With no rows the using block never runs, which is why the finally block still
                // closes the reader.
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            KSOutWebcast web = new KSOutWebcast();
                            KSWebcastDetails webDetail = new KSWebcastDetails();
                            // Start as empty objects rather than null, so a webcast with Target_Id
                            // 0 still carries non-null User and Computer values.
                            SubscriberUser user = new SubscriberUser();
                            SubscriberComputer pc = new SubscriberComputer();
                            Package pack = new Package();
                            KS_Application app = new KS_Application();

                            web.Id = readInt(reader, "id");
                            web.IsComplete = readBoolean(reader, "complete");
                            web.SendAttempts = readInt(reader, "attempts");
                            web.Description = readString(reader, "description");
                            web.Section = readInt(reader, "section");
                            web.Section_Id = readInt(reader, "section_id");
                            web.Target_Id = readInt(reader, "target_id");
                            web.Target_Section = readInt(reader, "target_section");
                            web.Package_Id = readInt(reader, "package_id");
                            web.Webcast_File = readBoolean(reader, "webcast_files");
                            web.Webcast_Reports = readBoolean(reader, "webcast_reports");
                            web.Webcast_Wait = readBoolean(reader, "webcast_wait");
                            web.WebcastName = readString(reader, "webname");
                            // The same webcaster_id column fills both the webcast's Webcast_Id and
                            // the Id of the attached details object.
                            web.Webcast_Id = readInt(reader, "webcaster_id");                            
                            web.Expiry_Date = readDateTime(reader, "expire_dt");
                            web.IsExpired = readBoolean(reader, "expired");
                            web.BackgroundColor = readString(reader, "bgcolor");
                            // The application is built from two joined columns, application_name
                            // and application_id, and hung on the webcast below.
                            app.Description = readString(reader, "application_name");
                            app.Id = readInt(reader, "application_id");
                            web.Application = app;
                            
                            web.ModifiedDate = readDateTime(reader, "changed_dt");
                            web.ModifiedBy = readString(reader, "changed_user");
                            web.CreateDate = readDateTime(reader, "created_dt");
                            web.CreatedBy = readString(reader, "created_user");
                            web.Modified_version = readString(reader, "changed_version");
                            web.Created_version = readString(reader, "created_version");
                            
                            // The det_ prefixed columns come from the webcaster definition joined
                            // to each webcast row and fill a separate KSWebcastDetails object.
                            webDetail.Id = readInt(reader, "webcaster_id");
                            webDetail.IsActive = readBoolean(reader, "det_active");
                            webDetail.Stage_Location = readString(reader, "det_stage_location");
                            webDetail.Publish_Location = readString(reader, "det_publish_location");
                            webDetail.HTML_Spec = readString(reader, "det_html_Spec");
                            webDetail.IsFTP = readBoolean(reader, "det_is_ftp");
                            webDetail.FTP_Host = readString(reader, "det_ftp_host");
                            webDetail.LoginName = readString(reader, "det_loginName");
                            webDetail.Password = readString(reader, "det_password");
                            webDetail.Notes = readString(reader, "det_notes");
                            webDetail.CreateNeededFolders = readBoolean(reader, "det_is_ftp");

                            // A Target_Id of 0 means there is no target subscriber, so the two
                            // lookups are skipped. Otherwise each row costs two more database
                            // calls here, plus one for its package.
                            if (web.Target_Id != 0)
                            {
                                user = _subscriberDAO.GetSubscriberUserDetails(web.Target_Id);
                                pc = _subscriberDAO.GetSubscriberComputerDetails(web.Target_Id);
                            }
                          
                            // Called for every row, including rows whose Package_Id is 0, so what
                            // a webcast gets here depends entirely on EmailDAO.
                            pack = _emailDAO.GetEmailPackageDetails(web.Package_Id);

                            web.WebCastPackage = pack;
                            web.WebcastDetails = webDetail;
                            web.User = user;
                            web.Computer = pc;

                            webcasts.Add(web);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                // Runs on both the success and failure paths, so the reader is closed whether or
                // not the using block ran.
                if (reader != null)
                {
                    reader.Close();
                }

                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return webcasts;
        }

        /// <summary>
        /// Returns the scalar from dbo.countPendingWebcasts as an int. A null scalar converts to 0.
        /// Failures, including a DBNull scalar that Convert.ToInt32 cannot convert, are logged and
        /// rethrown, so callers see an exception rather than the -1 starting value.
        /// </summary>
        public int CountPendingWebcasts(int maxAttempts)
        {
            string methodName = "CountPendingWebcasts";
            int totalWebcast = -1;                        
            SqlConnection conn = null;
            
            try
            {
                // The entry message is written inside the try, after methodName is set, so even
                // this call is covered by the catch.
                _logger.EntryMessage(_className, methodName);
                                               
                conn = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.countPendingWebcasts", conn);

                cmd.Parameters.Add(new SqlParameter("@maxAttempts", SqlDbType.Int)).Value = maxAttempts;
                totalWebcast = Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {               
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
           
            return totalWebcast;
        }

        /// <summary>
        /// Monitor rows with the status string "error" for the given user and date range. It only
        /// delegates to getMonitorWebcasts and adds entry and exit log lines.
        /// </summary>
        public List<KSOutWebcast> getMonitorErrorWebcasts(KSUser userinfo, DateTime startDate, DateTime endDate)
        {            
            string methodName = "getMonitorErrorWebcasts";

            _logger.EntryMessage(_className, methodName);

            List<KSOutWebcast> ErrorMonitorWebcasts = getMonitorWebcasts(userinfo, "error", startDate, endDate);

            _logger.ExitMessage(_className, methodName);

            return ErrorMonitorWebcasts;
        }

        /// <summary>
        /// Same as the error variant, but passes "pending" as the status string.
        /// </summary>
        public List<KSOutWebcast> getMonitorPendingWebcasts(KSUser userinfo, DateTime startDate, DateTime endDate)
        {
            string methodName = "getMonitorPendingWebcasts";

            _logger.EntryMessage(_className, methodName);

            List<KSOutWebcast> PendingMonitorWebcasts = getMonitorWebcasts(userinfo, "pending", startDate, endDate);

            _logger.ExitMessage(_className, methodName);

            return PendingMonitorWebcasts;
        }

        /// <summary>
        /// Same as the error variant, but passes "completed" as the status string. Note it is
        /// "completed", not "complete".
        /// </summary>
        public List<KSOutWebcast> getMonitorCompleteWebcasts(KSUser userinfo, DateTime startDate, DateTime endDate)
        {
            string methodName = "getMonitorCompleteWebcasts";

            _logger.EntryMessage(_className, methodName);

            List<KSOutWebcast> CompleteMonitorWebcasts = getMonitorWebcasts(userinfo, "completed", startDate, endDate);

            _logger.ExitMessage(_className, methodName);

            return CompleteMonitorWebcasts;
        }

        public List<KSOutWebcast> getMonitorWebcasts(KSUser userinfo, string status, DateTime startDate, DateTime endDate)
        {
            string methodName = "getMonitorWebcasts";
            _logger.EntryMessage(_className, methodName);

            List<KSOutWebcast> webcasts = new List<KSOutWebcast>();

            SqlDataReader reader = null;
            SqlConnection conn = null;
            
            try
            {
                conn = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getMonitorWebcasts", conn);

                // Only the user's Id is sent. The rest of the KSUser object is not used.
                cmd.Parameters.Add("@userID", SqlDbType.Int).Value = userinfo.Id;
                cmd.Parameters.Add("@type", SqlDbType.NVarChar).Value = status;
                cmd.Parameters.Add("@startDate", SqlDbType.DateTime).Value = startDate;
                cmd.Parameters.Add("@endDate", SqlDbType.DateTime).Value = endDate;

                reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            KSOutWebcast newWebcast = new KSOutWebcast();

                            newWebcast.Id = readInt(reader, "ID");
                            // The Complete column fills both IsComplete and Complete, so the two
                            // properties always agree for monitor rows.
                            newWebcast.IsComplete = readBoolean(reader, "Complete");
                            newWebcast.Complete = readBoolean(reader, "Complete");
                            // In monitor rows the Error column is read into Status, and
                            // ErrorMessage is read into Description.
                            newWebcast.Status = readInt(reader, "Error");
                            newWebcast.Description = readString(reader, "ErrorMessage");

                            newWebcast.Application = new KS_Application();
                            newWebcast.Application.Id = readInt(reader, "ApplicationID");
                            newWebcast.Application.Name = readString(reader, "Application");

                            newWebcast.WebcastName = readString(reader, "WebcastName");

                            newWebcast.WebCastPackage = new Package();
                            newWebcast.WebCastPackage.Event = readString(reader, "EventDescription");
                            // The webcaster message has its HTML tags removed before it is stored,
                            // so the monitor gets plain text rather than the markup held in the
                            // database.
                            newWebcast.WebCastPackage.Webcast_Message = GarbeTec.StringUtility.GetMessageWithoutHtmlTag(readString(reader, "WebcasterMessage"));
                            newWebcast.WebCastPackage.Webcast_Subject = readString(reader, "WebcasterSubject");

                            newWebcast.CreateDate = readDateTime(reader, "Created");
                            newWebcast.ModifiedDate = readDateTime(reader, "Changed");
                            newWebcast.ModifiedBy = readString(reader, "ChangedBy");

                            // The Username column is what populates CreatedBy for monitor rows.
                            newWebcast.CreatedBy = readString(reader, "Username");
                            
                            webcasts.Add(newWebcast);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return webcasts;
        }

        /// <summary>
        /// Fills one KSWebcastDetails for the given webcaster id. Every row read overwrites the
        /// same object, so if the query returns several rows the last one wins. With no rows, or on
        /// a logged and swallowed error, the caller gets a default KSWebcastDetails whose fields
        /// were never set.
        /// </summary>
        public KSWebcastDetails GetWebcastDetails(int ID)
        {
            string methodName = "GetWebcastDetails";
            _logger.EntryMessage(_className, methodName);

            KSWebcastDetails details = new KSWebcastDetails();

            SqlDataReader reader = null;
            SqlConnection conn = null;

            try
            {
                conn = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getWebcastDetails", conn);

                cmd.Parameters.Add("@Id", SqlDbType.Int).Value = ID;

                reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            //base KSEntity
                            KSSQLHelper.ReadEntityFields(reader, details, _logger);
                            
                            // These column names have no det_ prefix, unlike the joined columns in
                            // the list queries, because this query reads the webcaster definition
                            // directly.
                            details.Description = readString(reader, "description");                           
                            details.IsActive = readBoolean(reader, "active");
                            details.Stage_Location = readString(reader, "stage_location");
                            details.Publish_Location = readString(reader, "publish_location");
                            details.HTML_Spec = readString(reader, "html_spec");
                            details.IsFTP = readBoolean(reader, "ftp");
                            details.FTP_Host = readString(reader, "ftp_host");
                            details.LoginName = readString(reader, "loginname");
                            details.Password = readString(reader, "password");
                            details.Notes = readString(reader, "notes");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return details;
        }

        /// <summary>
        /// Writes a webcast's status, description, attempt count and expiry date back by Id. Errors
        /// are logged and swallowed, so the caller gets no signal that the update failed. A null
        /// web is caught and logged the same way.
        /// </summary>
        public void UpdateWebastStatus(KSOutWebcast web)
        {
            string methodName = "UpdateWebastStatus";
            SqlConnection conn = null;

            try
            {
              
                conn = KSSQLHelper.GetSqlConnection(this._connectionString);

                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.updateWebcastStatus", conn);

                cmd.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int)).Value = web.Id;
                cmd.Parameters.Add(new SqlParameter("@StatusID", SqlDbType.Int)).Value = web.Status;
                cmd.Parameters.Add(new SqlParameter("@Description", SqlDbType.NVarChar)).Value = web.Description;
                cmd.Parameters.Add(new SqlParameter("@attempts", SqlDbType.Int)).Value = web.SendAttempts;
                // The changed_user is always the fixed value "W", whatever user or process made
                // the change. The version comes from the base class _ksVersion.
                cmd.Parameters.Add(new SqlParameter("@changed_user", SqlDbType.NVarChar)).Value = "W";
                cmd.Parameters.Add(new SqlParameter("@ExpiryDate", SqlDbType.DateTime)).Value = web.Expiry_Date;
                cmd.Parameters.Add(new SqlParameter("@changed_version", SqlDbType.NVarChar)).Value = this._ksVersion;

                cmd.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }

            return;
        }

        /// <summary>
        /// Works like GetListOfWebcasters, but the rows are selected by webcast name and webcaster
        /// id rather than by attempt limit. It also reads the status column, but no application,
        /// attempt count or audit columns other than created_dt. Per-row subscriber and package
        /// lookups follow the same Target_Id rule. Errors are swallowed, and partial results are
        /// returned.
        /// </summary>
        public List<KSOutWebcast> GetListOfValidWebcasters(string webcastName, int webcastID)
        {
            string methodName = "GetListOfValidWebcasters";
            _logger.EntryMessage(_className, methodName);

            List<KSOutWebcast> webcasts = new List<KSOutWebcast>();

            SqlDataReader reader = null;
            SqlConnection conn = null;

            try
            {
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getListofValidWebcasts", conn);

                cmd.Parameters.Add(new SqlParameter("@webname", SqlDbType.NVarChar)).Value = webcastName;
                cmd.Parameters.Add(new SqlParameter("@webcasterID", SqlDbType.Int)).Value = webcastID;

                reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            KSOutWebcast web = new KSOutWebcast();
                            KSWebcastDetails webDetail = new KSWebcastDetails();
                            SubscriberUser user = new SubscriberUser();
                            SubscriberComputer pc = new SubscriberComputer();
                            Package pack = new Package();

                            web.Id = readInt(reader, "id");
                            web.IsComplete = readBoolean(reader, "complete");
                            web.Status = readInt(reader, "status");
                            web.Description = readString(reader, "description");
                            web.Section = readInt(reader, "section");
                            web.Section_Id = readInt(reader, "section_id");
                            web.Package_Id = readInt(reader, "package_id");
                            web.Target_Id = readInt(reader, "target_id");
                            web.Target_Section = readInt(reader, "target_section");
                            web.Webcast_File = readBoolean(reader, "webcast_files");
                            web.Webcast_Reports = readBoolean(reader, "webcast_reports");
                            web.Webcast_Wait = readBoolean(reader, "webcast_wait");
                            web.WebcastName = readString(reader, "webname");
                            web.Webcast_Id = readInt(reader, "webcaster_id");
                            web.Expiry_Date = readDateTime(reader, "expire_dt");
                            web.IsExpired = readBoolean(reader, "expired");
                            web.BackgroundColor = readString(reader, "bgcolor");
                            webDetail.Id = readInt(reader, "webcaster_id");
                            webDetail.IsActive = readBoolean(reader, "det_active");
                            webDetail.Stage_Location = readString(reader, "det_stage_location");
                            webDetail.Publish_Location = readString(reader, "det_publish_location");
                            webDetail.HTML_Spec = readString(reader, "det_html_Spec");
                            webDetail.IsFTP = readBoolean(reader, "det_is_ftp");
                            webDetail.FTP_Host = readString(reader, "det_ftp_host");
                            webDetail.LoginName = readString(reader, "det_loginName");
                            webDetail.Password = readString(reader, "det_password");
                            webDetail.Notes = readString(reader, "det_notes");
                            webDetail.CreateNeededFolders = readBoolean(reader, "det_is_ftp");

                            web.CreateDate = readDateTime(reader, "created_dt");

                            if (web.Target_Id != 0)
                            {
                                user = _subscriberDAO.GetSubscriberUserDetails(web.Target_Id);
                                pc = _subscriberDAO.GetSubscriberComputerDetails(web.Target_Id);
                            }

                            pack = _emailDAO.GetEmailPackageDetails(web.Package_Id);

                            web.WebCastPackage = pack;
                            web.WebcastDetails = webDetail;
                            web.User = user;
                            web.Computer = pc;

                            webcasts.Add(web);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return webcasts;
        }

        /// <summary>
        /// Returns the result of getPackageAttachmentReports for the given id as a DataTable. When
        /// there are no rows, or on a swallowed error, the table is empty and has no columns, so
        /// callers must not assume any column exists. Load reads the reader through to the end
        /// before the finally block closes it.
        /// </summary>
        public DataTable GetPackageAttachmentReports(int id)
        {
            string methodName = "GetPackageAttachmentReports";
            DataTable dt = new DataTable();

            SqlDataReader reader = null;
            SqlConnection conn = null;
            
            try
            {                
                conn = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("getPackageAttachmentReports", conn);

                cmd.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int)).Value = id;
                reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    dt.Load(reader);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
              
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return dt;
        }

        /// <summary>
        /// Deletes delivery tracking rows for a comma-separated list of ids. For example, "4,7,9"
        /// becomes a one-column table holding 4, 7 and 9, which is sent as a single parameter.
        /// Input is checked and converted before any connection is opened. Null or whitespace input
        /// throws at once, and an entry that is not an integer, such as the empty entry in "4,,9",
        /// throws FormatException from Convert.ToInt32. All errors are logged and rethrown.
        /// </summary>
        public int DeleteWebcastDeliveryRecords(string idsToDelete)
        {
            string methodName = "DeleteWebcastDeliveryRecords";
            int rowsAffected = -1;                        
            SqlConnection conn = null;
            
            try
            {
                _logger.EntryMessage(_className, methodName);
                
                if (string.IsNullOrWhiteSpace(idsToDelete))
                {
                    throw new Exception("Event Id is not a valid number.");
                }

                // Split always returns at least one entry, so the Count check below passes for any
                // input that got past the whitespace test.
                List<string> deleteList = idsToDelete.Split(',').ToList();
                DataTable webcastIdsToDelete = new DataTable();

                if (deleteList.Count() > 0)
                {
                    webcastIdsToDelete.Columns.Add("id", typeof(int));
                   
                    for (int i = 0; i < deleteList.Count(); i++)
                    {
                        // Convert.ToInt32 accepts leading and trailing spaces, so "4, 7" also
                        // works, while a value outside the int range throws OverflowException.
                        webcastIdsToDelete.Rows.Add(Convert.ToInt32(deleteList[i]));
                    }
                }
                                               
                conn = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.deleteWebcastTrackRecords", conn);

                // AddWithValue with a DataTable sends it as a table-valued parameter, whose only
                // column is the int column "id" added above.
                cmd.Parameters.AddWithValue("@idsToDelete", webcastIdsToDelete);
                // ExecuteNonQuery reports the rows affected, or -1 when the procedure suppresses
                // row counts.
                rowsAffected = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {                
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName); 
            }

            return rowsAffected;
        }

        /// <summary>
        /// Finds webcasts that match the given webcast's section and target and the given name,
        /// using the current local time as the expiry cut-off. Only Id, Package_Id, Section_Id and
        /// CreateDate are filled in on the results. Errors are swallowed, so a failure looks like a
        /// partial or empty list.
        /// </summary>
        public List<KSOutWebcast> GetListofWebcastForDeletion(KSOutWebcast web, string webName)
        {
            string methodName = "GetListofWebcastForDeletion";
            _logger.EntryMessage(_className, methodName);

            List<KSOutWebcast> webcasts = new List<KSOutWebcast>();

            SqlDataReader reader = null;
            SqlConnection conn = null;

            try
            {                
                conn = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getListofWebcastsForDeletion", conn);

                cmd.Parameters.Add(new SqlParameter("@section_id", SqlDbType.Int)).Value = web.Section_Id;
                cmd.Parameters.Add(new SqlParameter("@target_id", SqlDbType.Int)).Value = web.Target_Id;
                cmd.Parameters.Add(new SqlParameter("@webname", SqlDbType.NVarChar)).Value = webName;
                // DateTime.Now is local server time, so the comparison depends on stored expiry
                // dates using the same clock.
                cmd.Parameters.Add(new SqlParameter("@expiry_dt", SqlDbType.DateTime)).Value = System.DateTime.Now;

                reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    // Unlike the other readers this loop is not wrapped in using. The reader is
                    // closed only by the finally block.
                    while (reader.Read())
                    {
                        KSOutWebcast webcast = new KSOutWebcast();

                        webcast.Id = readInt(reader, "id");
                        webcast.Package_Id = readInt(reader, "package_id");
                        webcast.Section_Id = readInt(reader, "section_id");
                        webcast.CreateDate = readDateTime(reader, "created_dt");

                        webcasts.Add(webcast);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                              
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return webcasts;
        }

        /// <summary>
        /// Sends the Ids of the given webcasts as one table-valued parameter to
        /// dbo.updateExpiredWebcasts and returns the rows-affected count. An empty list still sends
        /// a zero-row table. A null list throws inside the try, where it is logged and rethrown
        /// after the connection, already opened here, is closed.
        /// </summary>
        public int UpdateExpiredWebcasts(List<KSOutWebcast> expiredWebcasts)
        {
            string methodName = "UpdateExpiredWebcasts";
            int rowsAffected = -1;
            SqlConnection conn = null;

            try
            {
                _logger.EntryMessage(_className, methodName);

                conn = KSSQLHelper.GetSqlConnection(this._connectionString);

                DataTable webcastIdsToDelete = new DataTable();
                webcastIdsToDelete.Columns.Add("id", typeof(int));

                // Only each webcast's Id is copied into the table. The rest of its fields are not
                // sent.
                foreach (var item in expiredWebcasts)
                {
                    webcastIdsToDelete.Rows.Add(item.Id);
                }

                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.updateExpiredWebcasts", conn);

                cmd.Parameters.AddWithValue("@expiredWebcasts", webcastIdsToDelete);

                rowsAffected = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return rowsAffected;
        }

        /// <summary>
        /// Inserts or updates one webcast and returns its Id. For a new webcast the Id is forced to
        /// -1 before the call, and the scalar returned by the command becomes the new Id. For an
        /// existing webcast the scalar is ignored and the current Id is returned. Because the
        /// object is changed in place, a failed insert leaves the caller's webcast with Id -1. A
        /// null webcast is rejected up front, and all errors are logged and rethrown.
        /// </summary>
        public int SaveUpdateWebcast(KSOutWebcast webcast)
        {
            string methodName = "SaveUpdateWebcast";
            _logger.EntryMessage(_className, methodName);
           
            SqlConnection conn = null;

            try
            {
                if (webcast == null)
                {
                    throw new Exception("webcast is null in SaveUpdateWebcast");
                }

                conn = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.saveUpdateWebcast", conn);

                cmd.Parameters.Add(new SqlParameter("@isNew", SqlDbType.Int)).Value = webcast.IsNew;
                if (webcast.IsNew)
                {
                    webcast.Id = -1;
                }
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = webcast.Id;
                cmd.Parameters.Add(new SqlParameter("@complete", SqlDbType.Bit)).Value = webcast.IsComplete;
                // Status is always written as 0 here, whatever webcast.Status holds.
                cmd.Parameters.Add(new SqlParameter("@status", SqlDbType.Int)).Value = 0;
                cmd.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar)).Value = webcast.Description;
                cmd.Parameters.Add(new SqlParameter("@section", SqlDbType.Int)).Value = webcast.Section;
                cmd.Parameters.Add(new SqlParameter("@section_id", SqlDbType.Int)).Value = webcast.Section_Id;
                cmd.Parameters.Add(new SqlParameter("@package_id", SqlDbType.Int)).Value = webcast.Package_Id;
                cmd.Parameters.Add(new SqlParameter("@target_section", SqlDbType.Int)).Value = webcast.Target_Section;
                cmd.Parameters.Add(new SqlParameter("@target_id", SqlDbType.Int)).Value = webcast.Target_Id;
                cmd.Parameters.Add(new SqlParameter("@webname", SqlDbType.NVarChar)).Value = webcast.WebcastName;
                cmd.Parameters.Add(new SqlParameter("@webcast_files", SqlDbType.Bit)).Value = webcast.Webcast_File;
                cmd.Parameters.Add(new SqlParameter("@webcast_reports", SqlDbType.Bit)).Value = webcast.Webcast_Reports;
                cmd.Parameters.Add(new SqlParameter("@webcast_wait", SqlDbType.Bit)).Value = webcast.Webcast_Wait;
                cmd.Parameters.Add(new SqlParameter("@webcaster_id", SqlDbType.NVarChar)).Value = webcast.Webcast_Id;
                cmd.Parameters.Add(new SqlParameter("@expire_dt", SqlDbType.DateTime)).Value = webcast.Expiry_Date;
                cmd.Parameters.Add(new SqlParameter("@bgcolor", SqlDbType.Char)).Value = webcast.BackgroundColor;

                cmd.Parameters.Add(new SqlParameter("@changed_user", SqlDbType.NVarChar)).Value = webcast.ModifiedBy;
                cmd.Parameters.Add(new SqlParameter("@created_user", SqlDbType.NVarChar)).Value = webcast.CreatedBy;
                // Both version parameters receive the current _ksVersion. For an update it is up
                // to the procedure whether the created version is kept or overwritten.
                cmd.Parameters.Add(new SqlParameter("@changed_version", SqlDbType.NVarChar)).Value = _ksVersion;
                cmd.Parameters.Add(new SqlParameter("@created_version", SqlDbType.NVarChar)).Value = _ksVersion;
                cmd.Parameters.Add(new SqlParameter("@created_dt", SqlDbType.DateTime)).Value = webcast.CreateDate;
               
                // A null scalar converts to 0, which for a new webcast would become its Id.
                int id = Convert.ToInt32(cmd.ExecuteScalar());

                if (webcast.IsNew)
                {
                    webcast.Id = id;
                }              
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return webcast.Id;
        }

        /// <summary>
        /// Returns every webcaster definition that dbo.getWebcasterByName matches for the given
        /// name, or an empty list when nothing matches. Only the descriptive, flag and audit
        /// columns are read: staging location and FTP login fields stay unset here. Errors are
        /// logged and rethrown.
        /// </summary>
        public List<KSWebcastDetails> GetWebcasterByName(string webcasterName)
        {
            string methodName = "GetWebcasterByName";

            _logger.EntryMessage(_className, methodName);
            List<KSWebcastDetails> totalWebcaster = new List<KSWebcastDetails>();

            SqlDataReader reader = null;
            SqlConnection conn = null;
            
            try
            {                
                conn = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getWebcasterByName", conn);

                cmd.Parameters.Add("@webcasterName", SqlDbType.NVarChar).Value = webcasterName;

                reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            KSWebcastDetails webDetail = new KSWebcastDetails();

                            webDetail.Id = readInt(reader, "id");
                            webDetail.Description = readString(reader, "description");
                            webDetail.HTML_Spec = readString(reader, "html_spec");
                            webDetail.Publish_Location = readString(reader, "publish_location");
                            webDetail.IsActive = readBoolean(reader, "active");
                            webDetail.IsFTP = readBoolean(reader, "ftp");
                            webDetail.Notes = readString(reader, "notes");
                            webDetail.CreatedBy = readString(reader, "created_user");
                            webDetail.CreateDate = readDateTime(reader, "created_dt");
                            webDetail.ModifiedBy = readString(reader, "changed_user");
                            webDetail.ModifiedDate = readDateTime(reader, "changed_dt");

                            totalWebcaster.Add(webDetail);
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
                if (reader != null)
                {
                    reader.Close();
                }

                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return totalWebcaster;
        }

        /// <summary>
        /// Saves the monitor row's completion flag and webcast name under the given type for the
        /// acting user, and returns the command's scalar result as an int. The log lines for this
        /// method use the name held in methodName, so search the logs for that string. A null user
        /// or webcastDelivery throws inside the try and is logged and rethrown.
        /// </summary>
        public int UpdateWebcastDeliveryMonitorRow(KSOutWebcast webcastDelivery, int type, KSUser user)
        {
            string methodName = "UpdateEmailDeliveryMonitorRow";
            int rowsAffected = -1;
            SqlConnection conn = null;
            
            try
            {
                _logger.EntryMessage(_className, methodName);

                conn = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.saveUpdateMonitorRow", conn);

                cmd.Parameters.Add("@id", SqlDbType.Int).Value = webcastDelivery.Id;
                cmd.Parameters.Add("@type", SqlDbType.Int).Value = type;
                cmd.Parameters.Add("@complete", SqlDbType.Bit).Value = webcastDelivery.Complete; 
                cmd.Parameters.Add("@user_id", SqlDbType.Int).Value = user.Id;
                // The user's name is recorded as the changed_user for the update, alongside the
                // user Id sent above.
                cmd.Parameters.Add("@changed_user", SqlDbType.NVarChar).Value = user.UserName;
                cmd.Parameters.Add("@webcastName", SqlDbType.NVarChar).Value = webcastDelivery.WebcastName;                 

                rowsAffected = Convert.ToInt32(cmd.ExecuteScalar());   
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }

            return rowsAffected;
        }

        /// <summary>
        /// Asks dbo.retryMonitorRow to retry the monitor row with this id and type on behalf of the
        /// user, and returns its scalar result as an int. Errors are logged and rethrown, so the -1
        /// starting value is never returned on failure.
        /// </summary>
        public int RetryWebcastDeliveryMonitorRow(int webcastDeliveryId, int type, KSUser user)
        {
            string methodName = "RetryWebcastDeliveryMonitorRow";
            int rowsAffected = -1;
            SqlConnection conn = null;
           
            try
            {
                _logger.EntryMessage(_className, methodName);

                conn = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.retryMonitorRow", conn);

                cmd.Parameters.Add("@id", SqlDbType.Int).Value = webcastDeliveryId;
                cmd.Parameters.Add("@type", SqlDbType.Int).Value = type;
                cmd.Parameters.Add("@user_id", SqlDbType.Int).Value = user.Id;
             
                rowsAffected = Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return rowsAffected;
        }
        #endregion
    }
}
