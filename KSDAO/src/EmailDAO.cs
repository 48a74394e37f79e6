/*
 * Reads and writes outgoing email records, their definitions, packages, attachments, sending
 * accounts and delivery monitor rows by calling stored procedures through the shared SQL helper
 * and mapping each result row onto contract objects. GetListOfEmails is the main read path. It
 * opens one connection with multiple active result sets and loads the account list once. Then, for
 * each email row, it runs the definition and package lookups on that same connection and matches
 * the sending account by the definition's Email_Id. The overloads that take a SqlConnection serve
 * that path and leave the connection open for their caller, while the other methods open and close
 * their own. Error handling differs by method: some log and rethrow, others log and return
 * whatever default or partial result they had built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using KSContracts;
using KSContracts.KSDAO;
using MitaVel;
using MitaVel.ERS;
using KSEnum;
using KSLogger;
using GarbeTec;

namespace KSDAO
{
    /// <summary>
    /// Data access for the email pipeline. It uses, without declaring them here, the connection
    /// string, logger, _className, _ksVersion and the readInt, readString, readBoolean and
    /// readDateTime column readers, which every mapping loop in the class relies on.
    /// </summary>
    public class EmailDAO : KSDAOBase, IKSEmailDAO
    {
        /// <summary>
        /// Created only by the logger constructor and used only by GetPackageAttachments to look up
        /// a report name and status for each attachment row; with the parameterless constructor it
        /// stays null.
        /// </summary>
        ReportDAO _reportDAO;
        /// <summary>
        /// Leaves _reportDAO null and _className unset, so attachment lookups need an instance
        /// built with the logger constructor.
        /// </summary>
        public EmailDAO()
        {
        }

        /// <summary>
        /// Passes the logger to the base class and sets the class name that every entry, exit and
        /// error log line from this class carries. It then builds the ReportDAO with the same
        /// logger.
        /// </summary>
        public EmailDAO(IKSLogger logger) : base(logger)
        {
            this._className = "EmailDAO";
            this._reportDAO = new ReportDAO(logger);
        }

        #region IKSEmailDAO Members

        /// <summary>
        /// Returns the email rows that dbo.getListOfEmails yields for the attempt limit, each
        /// filled with its definition, package and sending account. Any failure is logged and
        /// rethrown, so a caller gets either the whole list or an exception, never a partial list.
        /// </summary>
        public List<Email> GetListOfEmails(int maxAttempts)
        {
            string methodName = "GetListOfEmails";
            _logger.EntryMessage(_className, methodName);
            // Replaced by the loaded account list only when at least one email row exists.
            List<EmailTransport> emailTransports = new List<EmailTransport>();
            List<Email> emails = new List<Email>();

            SqlConnection sqlConnection = null;
            SqlDataReader sqlReader = null;

            try
            {
                // Multiple active result sets must be on because the account, definition and
                // package queries below run on this same connection while sqlReader still has the
                // email rows open. Without it, SqlClient rejects the second command because a
                // reader is already open on the connection.
                sqlConnection = KSSQLHelper.GetSqlConnection(this._connectionString + ";MultipleActiveResultSets=True");
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getListOfEmails", sqlConnection);
                // The attempt limit is handed to the procedure as is; which rows it excludes is
                // decided in the database.
                sqlCommand.Parameters.Add(new SqlParameter("@maxAttempts", SqlDbType.Int)).Value = maxAttempts;
                sqlReader = sqlCommand.ExecuteReader();
                // Accounts are queried only when there is at least one email, and only once for
                // the whole batch rather than once per row. With no rows the empty list is
                // returned without further queries.
                if (sqlReader.HasRows == true)
                {
                    // Uses the overload that shares this connection. That overload swallows its
                    // own errors, so a failed account load leaves a short or empty list, and the
                    // matching below then yields null senders.
                    emailTransports = this.GetEmailTransports(sqlConnection);
                    using (sqlReader)
                    {
                        // Each pass builds one Email from the current row plus two nested queries,
                        // so a batch of N emails costs 2N extra round trips on this connection.
                        while (sqlReader.Read())
                        {
                            Email email = new Email();
                            EmailDefinition emailDefinition = new EmailDefinition();
                            Package package = new Package();
                            EmailTransport emailSender = new EmailTransport();
                            EmailTransport emailReceiver = new EmailTransport();

                            // Every column read supplies its own fallback as the third argument:
                            // -1 for numbers, an empty string for text and false for flags.
                            // Callers should treat -1 ids accordingly.
                            email.Id = readInt(sqlReader, "id", -1);
                            email.Complete = readBoolean(sqlReader, "complete", false);
                            email.Status = readInt(sqlReader, "status", -1);
                            email.Address = readString(sqlReader, "address", "");
                            email.SMTPFromName = readString(sqlReader, "smtpfromname", "");                            
                            email.EmailReplyAddress = readString(sqlReader, "smtpfromname", "");
                            email.Section_Id = readInt(sqlReader, "section_id", -1);
                            email.Address_CC = readString(sqlReader, "address_cc", "");
                            email.Address_BCC = readString(sqlReader, "address_bcc", "");
                            email.Package_Id = readInt(sqlReader, "package_id", -1);
                            package.Id = readInt(sqlReader, "package_id", -1);
                            email.Application_id = readInt(sqlReader, "application_id", -1);
                            email.Application_name = readString(sqlReader, "application_name", "");
                            email.SendAttempts = readInt(sqlReader, "attempts", -1);
                            email.Email_Message_Is_Plain_Text = readBoolean(sqlReader, "is_plain_text", false);
                            // Starts each email's in-process attempt counter at zero, separate
                            // from SendAttempts, which comes from the stored attempts column.
                            email.ProcessAttempts = 0;
                            // Runs a nested query per email on the shared connection.
                            // GetEmailDefinition rethrows, so one failing definition aborts the
                            // whole batch, and the method throws instead of returning the emails
                            // read so far.
                            email.Definition = GetEmailDefinition(email, sqlConnection);                            
                            // The package lookup swallows its errors, so a failing package yields
                            // a Package holding only the fields set before the failure, and the
                            // batch continues.
                            email.EmailPackage = GetEmailPackageDetails(email.Package_Id, sqlConnection);
                            // Picks the first loaded account whose Id equals the definition's
                            // Email_Id. When none matches, for example a definition pointing at
                            // account 7 when only accounts 1 and 2 were loaded, EmailSenderServer
                            // is null and callers must handle that.
                            email.EmailSenderServer = emailTransports.FirstOrDefault(a => a.Id == email.Definition.Email_Id);
                            email.CreateDate = readDateTime(sqlReader, "created_dt");
                            emails.Add(email);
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
                // The using block normally disposes the reader already. This close covers the
                // paths where HasRows was false or an exception was thrown before that block.
                if (sqlReader != null)
                    sqlReader.Close();
                
                // Closes the connection the nested lookups shared, which is why the
                // connection-taking overloads must not close it themselves.
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return emails;
        }

        /// <summary>
        /// Asks dbo.countPendingEmails how many emails remain under the attempt limit. Because
        /// errors are rethrown, the initial -1 is never returned.
        /// </summary>
        public int CountPendingEmails(int maxAttempts)
        {
            string methodName = "CountPendingEmails";
            int count = -1;
            SqlConnection sqlConnection = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                // This count opens a plain connection without multiple active result sets, since
                // only one command runs on it.
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.countPendingEmails", sqlConnection);
                sqlCommand.Parameters.Add(new SqlParameter("@maxAttempts", SqlDbType.Int)).Value = maxAttempts;
                // ExecuteScalar returns null when the procedure yields no row, and Convert.ToInt32
                // turns that into 0. A database NULL in the first column would throw
                // InvalidCastException, which is logged and rethrown.
                count = Convert.ToInt32(sqlCommand.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return count;
        }

        /// <summary>
        /// Standalone version that opens and closes its own connection. It runs the same procedure
        /// and mapping as the shared-connection overload below and rethrows any failure.
        /// </summary>
        public EmailDefinition GetEmailDefinition(Email email)
        {
            string methodName = "GetEmailDefinition";
            _logger.EntryMessage(_className, methodName);
            EmailDefinition eDefn = new EmailDefinition(); ;
            SqlConnection sqlConnection = null;
            SqlDataReader sqlReader = null;

            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getEmailDefinition", sqlConnection);
                // The definition is looked up by the email's own Id, not by a definition id.
                sqlCommand.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int)).Value = email.Id;
                sqlReader = sqlCommand.ExecuteReader();
                // With no rows, the freshly constructed EmailDefinition is returned unchanged, so
                // callers get its default property values rather than null.
                if (sqlReader.HasRows == true)
                {
                    using (sqlReader)
                    {
                        // Each row overwrites every property, so if the procedure returns several
                        // rows for one id, the last row wins.
                        while (sqlReader.Read())
                        {
                            eDefn.Complete = readBoolean(sqlReader, "complete", false);
                            eDefn.Status = readInt(sqlReader, "status", -1);
                            eDefn.Description = readString(sqlReader, "description", "");
                            eDefn.Section = readInt(sqlReader, "section", -1);
                            eDefn.Section_Id = readInt(sqlReader, "section_id", -1);
                            eDefn.Package_Id = readInt(sqlReader, "package_id", -1);
                            eDefn.Target_Section = readInt(sqlReader, "target_section", -1);
                            eDefn.Target_Id = readInt(sqlReader, "target_id", -1);
                            eDefn.Email_Id = readInt(sqlReader, "email_id", -1);
                            eDefn.Email_Reports = readBoolean(sqlReader, "email_reports", false);
                            eDefn.Email_File = readBoolean(sqlReader, "email_files", false);
                            eDefn.Email_Wait = readBoolean(sqlReader, "email_wait", false);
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
                if (sqlReader != null)
                    sqlReader.Close();
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }
            return eDefn;
        }

        /// <summary>
        /// Shares the caller's open connection, which must allow multiple active result sets
        /// whenever the caller still has a reader open. It closes only its own reader and leaves
        /// the connection to the caller.
        /// </summary>
        public EmailDefinition GetEmailDefinition(Email email, SqlConnection connection)
        {
            string methodName = "GetEmailDefinition";
            _logger.EntryMessage(_className, methodName);
            EmailDefinition eDefn = new EmailDefinition(); ;
            SqlDataReader sqlReader = null;

            try
            {
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getEmailDefinition", connection);
                sqlCommand.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int)).Value = email.Id;
                sqlReader = sqlCommand.ExecuteReader();
                if (sqlReader.HasRows == true)
                {
                    using (sqlReader)
                    {
                        // Same column mapping as the standalone overload, with the last row
                        // winning; keep the two loops in step when the procedure's columns change.
                        while (sqlReader.Read())
                        {
                            eDefn.Complete = readBoolean(sqlReader, "complete", false);
                            eDefn.Status = readInt(sqlReader, "status", -1);
                            eDefn.Description = readString(sqlReader, "description", "");
                            eDefn.Section = readInt(sqlReader, "section", -1);
                            eDefn.Section_Id = readInt(sqlReader, "section_id", -1);
                            eDefn.Package_Id = readInt(sqlReader, "package_id", -1);
                            eDefn.Target_Section = readInt(sqlReader, "target_section", -1);
                            eDefn.Target_Id = readInt(sqlReader, "target_id", -1);
                            eDefn.Email_Id = readInt(sqlReader, "email_id", -1);
                            eDefn.Email_Reports = readBoolean(sqlReader, "email_reports", false);
                            eDefn.Email_File = readBoolean(sqlReader, "email_files", false);
                            eDefn.Email_Wait = readBoolean(sqlReader, "email_wait", false);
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
                // Only the reader is closed here; closing the connection would break the caller's
                // outer read loop.
                if (sqlReader != null)
                    sqlReader.Close();
                _logger.ExitMessage(_className, methodName);
            }
            return eDefn;
        }

        /// <summary>
        /// Loads one package with its own connection. Unlike the definition lookup, it logs and
        /// swallows any error, so on failure the caller gets a Package holding whatever fields were
        /// set before the error, or only defaults.
        /// </summary>
        public Package GetEmailPackageDetails(int ID)
        {
            string methodName = "GetEmailPackageDetails";
            _logger.EntryMessage(_className, methodName);
            Package package = new Package();
            SqlConnection sqlConnection = null;
            SqlDataReader sqlReader = null;

            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getEmailPackageDetails", sqlConnection);
                // The id here is the package id, which GetListOfEmails takes from the email's
                // package_id column.
                sqlCommand.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int)).Value = ID;
                sqlReader = sqlCommand.ExecuteReader();
                if (sqlReader.HasRows == true)
                {

                    using (sqlReader)
                    {
                        // IsHTMLMessage is derived from the message body: it is true only when the
                        // text contains the marker {BEGIN*HTML}. A message of
                        // {BEGIN*HTML}<p>Hi</p> is treated as HTML, and a plain Hello is not. The
                        // other fields copy their columns one to one.
                        while (sqlReader.Read())
                        {
                            // A new application object is built per row and assigned to the
                            // package, so with several rows the package ends up with the last
                            // row's application name.
                            KS_Application app = new KS_Application();
                            package.Id = readInt(sqlReader, "id", -1);
                            package.Complete = readInt(sqlReader, "complete", -1);
                            package.AttachmentCount = readInt(sqlReader, "attachment_count", -1);
                            app.Name = readString(sqlReader, "application", "");
                            package.Application = app;
                            package.Event = readString(sqlReader, "event", "");
                            package.Subject = readString(sqlReader, "subject", "");
                            package.Message = readString(sqlReader, "message", "");
                            package.Webcast_Message = readString(sqlReader, "webcast_message", "");
                            package.Webcast_Subject = readString(sqlReader, "webcast_subject", "");
                            package.IsHTMLMessage = package.Message != null && package.Message.Contains("{BEGIN*HTML}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors stop here. The partly filled package is returned, which keeps the batch
                // in GetListOfEmails processing other emails.
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                if (sqlReader != null)
                    sqlReader.Close();
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }
            return package;
        }

        /// <summary>
        /// Shared-connection twin of the method above, used inside the GetListOfEmails loop. It
        /// closes only its reader, never the connection.
        /// </summary>
        public Package GetEmailPackageDetails(int ID, SqlConnection connection)
        {
            string methodName = "GetEmailPackageDetails";
            _logger.EntryMessage(_className, methodName);
            Package package = new Package();
            SqlDataReader sqlReader = null;

            try
            {
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getEmailPackageDetails", connection);
                sqlCommand.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int)).Value = ID;
                sqlReader = sqlCommand.ExecuteReader();
                if (sqlReader.HasRows == true)
                {

                    using (sqlReader)
                    {
                        // Same mapping as the standalone overload, including the {BEGIN*HTML} test
                        // that sets IsHTMLMessage; keep the two in step when columns change.
                        while (sqlReader.Read())
                        {
                            KS_Application app = new KS_Application();
                            package.Id = readInt(sqlReader, "id", -1);
                            package.Complete = readInt(sqlReader, "complete", -1);
                            package.AttachmentCount = readInt(sqlReader, "attachment_count", -1);
                            app.Name = readString(sqlReader, "application", "");
                            package.Application = app;
                            package.Event = readString(sqlReader, "event", "");
                            package.Subject = readString(sqlReader, "subject", "");
                            package.Message = readString(sqlReader, "message", "");
                            package.Webcast_Message = readString(sqlReader, "webcast_message", "");
                            package.Webcast_Subject = readString(sqlReader, "webcast_subject", "");
                            package.IsHTMLMessage = package.Message != null && package.Message.Contains("{BEGIN*HTML}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Swallowed like the standalone version, so a bad package does not abort the
                // shared-connection batch.
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                if (sqlReader != null)
                    sqlReader.Close();
                _logger.ExitMessage(_className, methodName);
            }
            return package;
        }

        /// <summary>
        /// Lists the attachments of one package and, for each, fetches the report name and status
        /// from ReportDAO using that row's package_id. Failures are logged, and the attachments
        /// gathered up to that point are returned.
        /// </summary>
        public List<Attachment> GetPackageAttachments(int id)
        {
            string methodName = "GetPackageAttachments";
            _logger.EntryMessage(_className, methodName);
            List<Attachment> attachmentaList = new List<Attachment>();
            SqlDataReader sqlReader = null;
            SqlConnection sqlConnection = null;

            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getPackageAttachments", sqlConnection);
                sqlCommand.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int)).Value = id;
                sqlReader = sqlCommand.ExecuteReader();
                if (sqlReader.HasRows == true)
                {
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            // The package_id column is read once and used both for the attachment
                            // and for the report status query below.
                            int packageId = readInt(sqlReader, "package_id", -1);
                            Attachment attachment = new Attachment();
                            attachment.Id = readInt(sqlReader, "id", -1);
                            attachment.EPAK_ID = readInt(sqlReader, "epak_id", -1);
                            attachment.Section = readInt(sqlReader, "section", -1);
                            attachment.Section_ID = readInt(sqlReader, "section_id", -1);
                            attachment.Package_ID = packageId;
                            attachment.Report_ID = readInt(sqlReader, "report_id", -1);
                            attachment.WebcasterId = readInt(sqlReader, "webcaster_id", -1);
                            attachment.FileName = readString(sqlReader, "filename", "");
                            // Runs a separate ReportDAO query for every attachment row while this
                            // reader is still open. Only the first returned row is used, and an
                            // attachment whose package has no report rows keeps its default
                            // ReportStatus and ReportName.
                            var reportObjs = this._reportDAO.GetReportStatusByPackageId(packageId).Rows;
                            if (reportObjs != null && reportObjs.Count > 0)
                            {
                                var row = reportObjs[0];
                                // Field<int> throws when reportStatus is NULL. That exception ends
                                // the whole loop through the catch below rather than skipping just
                                // this attachment.
                                var reportObj = new { ReportName = row.Field<string>("reportName"), Status = row.Field<int>("reportStatus") };
                                attachment.ReportStatus = reportObj.Status;
                                attachment.ReportName = reportObj.ReportName;
                            }
                            attachmentaList.Add(attachment);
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
                if (sqlReader != null)
                    sqlReader.Close();
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return attachmentaList;
        }

    

        /// <summary>
        /// Writes the email's current Status and SendAttempts, with the given description, through
        /// dbo.updateEmailStatus. The change is stamped with user code E, local time and the
        /// running version. It returns nothing and only logs failures, so a caller cannot tell
        /// whether the update was stored.
        /// </summary>
        public void UpdateEmailStatus(Email email, string message)
        {
            string methodName = "UpdateEmailStatus";
            _logger.EntryMessage(_className, methodName);
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.updateEmailStatus", sqlConnection);
                sqlCommand.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int)).Value = email.Id;
                // Status and attempts are taken from the email object, so the caller must set them
                // before calling.
                sqlCommand.Parameters.Add(new SqlParameter("@StatusID", SqlDbType.Int)).Value = email.Status;
                sqlCommand.Parameters.Add(new SqlParameter("@Description", SqlDbType.NVarChar)).Value = message;
                sqlCommand.Parameters.Add(new SqlParameter("@attempts", SqlDbType.Int)).Value = email.SendAttempts;
                sqlCommand.Parameters.Add(new SqlParameter("@changed_user", SqlDbType.NVarChar)).Value = "E";
                // DateTime.Now is the local time of the machine running this code, not UTC.
                sqlCommand.Parameters.Add(new SqlParameter("@changed_dt", SqlDbType.DateTime)).Value = DateTime.Now;
                sqlCommand.Parameters.Add(new SqlParameter("@changed_version", SqlDbType.NVarChar)).Value = _ksVersion;
                sqlCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

        }

        /// <summary>
        /// Inserts or updates an email record and returns its id. For a new email, -1 is sent as
        /// the id and the id produced by the procedure is copied back into the object. For an
        /// existing email, the object's own id is returned and the procedure's scalar is ignored. A
        /// null email throws before any connection opens, and every error is logged and rethrown.
        /// </summary>
        public int SaveUpdateEmail(Email email, int includeCC = 0, int includeBCC = 0, int isFromSubscriber = 0)
        {
            string methodName = "SaveUpdateEmail";
            _logger.EntryMessage(_className, methodName);
            SqlConnection sqlConnection = null;
            try
            {
                if (email == null)
                {
                    throw new Exception("Email is null in SaveUpdateEmail");
                }

                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.saveUpdateEmail", sqlConnection);
                sqlCommand.Parameters.Add(new SqlParameter("@isNew", SqlDbType.Int)).Value = email.IsNew;
                // Forcing -1 for new rows means the id parameter does not depend on whatever the
                // object carried before saving.
                if (email.IsNew)
                {
                    email.Id = -1;
                }
                sqlCommand.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = email.Id;
                sqlCommand.Parameters.Add(new SqlParameter("@complete", SqlDbType.Bit)).Value = email.Complete;
                // Status is always written as 0 here, whatever email.Status holds.
                sqlCommand.Parameters.Add(new SqlParameter("@status", SqlDbType.Int)).Value = 0;
                sqlCommand.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar)).Value = email.Description;
                sqlCommand.Parameters.Add(new SqlParameter("@section", SqlDbType.Int)).Value = email.Section;
                sqlCommand.Parameters.Add(new SqlParameter("@section_id", SqlDbType.Int)).Value = email.Section_Id;
                sqlCommand.Parameters.Add(new SqlParameter("@package_id", SqlDbType.Int)).Value = email.Package_Id;
                sqlCommand.Parameters.Add(new SqlParameter("@target_section", SqlDbType.Int)).Value = email.Target_Section;
                sqlCommand.Parameters.Add(new SqlParameter("@target_id", SqlDbType.Int)).Value = email.Target_Id;
                sqlCommand.Parameters.Add(new SqlParameter("@email_files", SqlDbType.Bit)).Value = email.Email_File;
                sqlCommand.Parameters.Add(new SqlParameter("@email_reports", SqlDbType.Bit)).Value = email.Email_Reports;
                sqlCommand.Parameters.Add(new SqlParameter("@email_wait", SqlDbType.Bit)).Value = email.Email_Wait;
                sqlCommand.Parameters.Add(new SqlParameter("@email_id", SqlDbType.NVarChar)).Value = email.Email_Id;
                sqlCommand.Parameters.Add(new SqlParameter("@address", SqlDbType.NVarChar)).Value = email.Address;
                sqlCommand.Parameters.Add(new SqlParameter("@smtpfromname", SqlDbType.NVarChar)).Value = SetValue(email.SMTPFromName);
                // When isFromSubscriber is 0, both CC and BCC are always passed. Otherwise each is
                // passed only when its include flag is exactly 1, and is left out of the call
                // entirely when it is not. For example, isFromSubscriber 1, includeCC 1 and
                // includeBCC 0 sends only @address_cc, and includeCC 2 counts as not included.
                if (isFromSubscriber == 0)
                {
                    sqlCommand.Parameters.Add(new SqlParameter("@address_cc", SqlDbType.NVarChar)).Value = SetValue(email.Address_CC);
                    sqlCommand.Parameters.Add(new SqlParameter("@address_bcc", SqlDbType.NVarChar)).Value = SetValue(email.Address_BCC);
                }
                else
                {
                    if (includeCC == 1)
                    {
                        sqlCommand.Parameters.Add(new SqlParameter("@address_cc", SqlDbType.NVarChar)).Value = SetValue(email.Address_CC);
                    }
                    if (includeBCC == 1)
                    {
                        sqlCommand.Parameters.Add(new SqlParameter("@address_bcc", SqlDbType.NVarChar)).Value = SetValue(email.Address_BCC);
                    }
                }
                
                sqlCommand.Parameters.Add(new SqlParameter("@changed_user", SqlDbType.NVarChar)).Value = SetValue(email.ModifiedBy);
                sqlCommand.Parameters.Add(new SqlParameter("@created_user", SqlDbType.NVarChar)).Value = SetValue(email.CreatedBy);
                // Both the changed and created version stamps receive the same running version,
                // whether the row is new or existing.
                sqlCommand.Parameters.Add(new SqlParameter("@changed_version", SqlDbType.NVarChar)).Value = _ksVersion;
                sqlCommand.Parameters.Add(new SqlParameter("@created_version", SqlDbType.NVarChar)).Value = _ksVersion;
                sqlCommand.Parameters.Add(new SqlParameter("@created_dt", SqlDbType.DateTime)).Value = email.CreateDate;
                // The first column of the first result row is taken as the id; no row gives 0
                // through Convert.ToInt32.
                int resultId = Convert.ToInt32(sqlCommand.ExecuteScalar());
                // Existing emails keep their id even if the procedure returns something else.
                if (email.IsNew)
                {
                    email.Id = resultId;
                }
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

            return email.Id;
        }

        /// <summary>
        /// Loads every sending account with its own connection, reading the full column set,
        /// including token, client and recovery fields. Errors are logged and not rethrown, so the
        /// accounts read before a failing row are returned.
        /// </summary>
        public List<EmailTransport> GetEmailTransports()
        {
            string methodName = "GetEmailTransports";
            _logger.EntryMessage(_className, methodName);
            SqlConnection sqlConnection = null;
            List<EmailTransport> emailTransports = new List<EmailTransport>();
            SqlDataReader sqlReader = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getListOfEmailTransports", sqlConnection);
                sqlReader = sqlCommand.ExecuteReader();
                // No rows gives an empty list, which makes every sender lookup by account id fail
                // to match.
                if (sqlReader.HasRows == true)
                {
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            EmailTransport eTransport = new EmailTransport();
                            eTransport.Id = readInt(sqlReader, "id", -1);
                            eTransport.Description = readString(sqlReader, "description", "");
                            eTransport.MailType = readString(sqlReader, "mail_type", "");
                            eTransport.LoginName = readString(sqlReader, "loginname", "");
                            eTransport.Password = readString(sqlReader, "password", "");
                            eTransport.SMTPServerName = readString(sqlReader, "smtpservername", "");
                            // The stored integer is cast straight to the enum. A missing value
                            // gives the enum value for -1, and an unknown number gives an unnamed
                            // enum value rather than an error.
                            eTransport.SMTPServerType = (PELVONORMailType)readInt(sqlReader, "smtpservertype", -1);
                            eTransport.SMTPFromName = readString(sqlReader, "smtpfromname", "");
                            eTransport.AuthenticationMethods = readString(sqlReader, "authmethod", "");
                            // The ports are read only for POP3 accounts, so other mail types keep
                            // the default SMTPPort, as does a blank smtpport.
                            if (eTransport.MailType == TransportMailType.POP3.ToString())
                            {
                                eTransport.PopPort = readString(sqlReader, "popport", "");
                                string smtpPort = readString(sqlReader, "smtpport", "");
                                // Convert.ToInt32 throws FormatException for a non-numeric port
                                // such as 25a, and the catch turns that into an early end of the
                                // list.
                                if (!string.IsNullOrWhiteSpace(smtpPort))
                                    eTransport.SMTPPort = Convert.ToInt32(smtpPort);
                            }
                            // In case of authentication methods does not exist in database
                            if (string.IsNullOrEmpty(eTransport.AuthenticationMethods))
                            {
                                // When authmethod is empty, a description containing /SSL, such as
                                // Main /SSL, yields SSL followed by a trailing comma, and any
                                // other description yields an empty string.
                                eTransport.AuthenticationMethods = eTransport.Description.Contains("/SSL") ? "SSL," : string.Empty;
                            }
                            // The POP server name and the remaining POP settings are read for
                            // every mail type, unlike the ports above.
                            eTransport.PopServerName = readString(sqlReader, "popservername", "");
                            eTransport.PopChar = readString(sqlReader, "popchar", "");
                            eTransport.PopCycle = readInt(sqlReader, "popcycle", -1);
                            eTransport.PopPost = readBoolean(sqlReader, "poppost", false);
                            eTransport.PopDelete = readBoolean(sqlReader, "popdelete", false);
                            eTransport.PopLoad = readBoolean(sqlReader, "popload", false);
                            eTransport.PopKeep = readInt(sqlReader, "popkeep", -1);
                            eTransport.PopTable = readString(sqlReader, "poptable", "");
                            eTransport.Poprefuseatt = readBoolean(sqlReader, "poprefuseatt", false);
                            eTransport.IsTLSEnabled = readBoolean(sqlReader, "isTLSEnabled", false);
                            eTransport.PopConnection_ID = readInt(sqlReader, "popconnection_id", -1);
                            eTransport.Active = readBoolean(sqlReader, "active", false);
                            eTransport.AccessToken = readString(sqlReader, "access_token", "");
                            eTransport.RefreshToken = readString(sqlReader, "refresh_token", "");
                            eTransport.ExpiresOn = readDateTime(sqlReader, "expires_on");
                            eTransport.IsCredentialValid = readBoolean(sqlReader, "is_credential_valid", false);
                            eTransport.ClientSecret = readString(sqlReader, "client_secret", "");
                            eTransport.ClientId = readString(sqlReader, "client_id", "");
                            eTransport.History = readString(sqlReader, "history", "");
                            eTransport.LastDeltaRequest = readDateTime(sqlReader, "last_delta_request");
                            eTransport.NeedsRecovery = readBoolean(sqlReader, "needs_recovery", false);
                            eTransport.OAUTH2MessageFormat = readString(sqlReader, "oauth2_message_format", "");
                            emailTransports.Add(eTransport);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                // Better to continue to process email that does not require SMTP.
            }
            finally
            {
                if (sqlReader != null)
                    sqlReader.Close();
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }
            return emailTransports;
        }

        /// <summary>
        /// Counts pending ERS records through dbo.countPendingERSs with no parameters. A missing
        /// result row gives 0, and errors are logged and rethrown.
        /// </summary>
        public int CountPendingERSs()
        {
            string methodName = "CountPendingERSs";
            int count = -1;
            SqlConnection sqlConnection = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.countPendingERSs", sqlConnection);
                count = Convert.ToInt32(sqlCommand.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return count;
        }
        /// <summary>
        /// Shared-connection variant used by GetListOfEmails. It reads a narrower column set than
        /// the standalone loader, so SMTPServerType, RefreshToken, ClientId, ClientSecret, History,
        /// LastDeltaRequest, NeedsRecovery, OAUTH2MessageFormat and IsCredentialValid are not set
        /// on the accounts attached to queued emails. It also reads smtpport and popport for every
        /// mail type, not only POP3.
        /// </summary>
        public List<EmailTransport> GetEmailTransports(SqlConnection connection)
        {
            string methodName = "GetEmailTransports";
            _logger.EntryMessage(_className, methodName);
            List<EmailTransport> emailTransports = new List<EmailTransport>();
            SqlDataReader sqlReader = null;
            try
            {
                // Runs on the caller's connection while the caller's email reader is open, which
                // relies on multiple active result sets.
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getListOfEmailTransports", connection);
                sqlReader = sqlCommand.ExecuteReader();
                if (sqlReader.HasRows == true)
                {
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            EmailTransport eTransport = new EmailTransport();
                            eTransport.Id = readInt(sqlReader, "id", -1);
                            eTransport.Description = readString(sqlReader, "description", "");
                            eTransport.MailType = readString(sqlReader, "mail_type", "");
                            eTransport.LoginName = readString(sqlReader, "loginname", "");
                            eTransport.Password = readString(sqlReader, "password", "");
                            eTransport.SMTPServerName = readString(sqlReader, "smtpservername", "");
                            // A blank smtpport leaves the default SMTPPort for that account.
                            string smtpPort = readString(sqlReader, "smtpport", "");
                            if (!string.IsNullOrWhiteSpace(smtpPort))
                                eTransport.SMTPPort = Convert.ToInt32(smtpPort);
                            eTransport.SMTPFromName = readString(sqlReader, "smtpfromname", "");
                            eTransport.PopServerName = readString(sqlReader, "popservername", "");
                            eTransport.PopPort = readString(sqlReader, "popport", "");
                            eTransport.AuthenticationMethods = readString(sqlReader, "authmethod", "");
                            // In case of authentication methods does not exist in database
                            if (string.IsNullOrEmpty(eTransport.AuthenticationMethods))
                            {
                                // Same /SSL fallback as the standalone loader, so an empty
                                // authmethod with a description containing /SSL becomes SSL
                                // followed by a comma.
                                eTransport.AuthenticationMethods = eTransport.Description.Contains("/SSL") ? "SSL," : string.Empty;
                            }
                            eTransport.PopChar = readString(sqlReader, "popchar", "");
                            eTransport.PopCycle = readInt(sqlReader, "popcycle", -1);
                            eTransport.PopPost = readBoolean(sqlReader, "poppost", false);
                            eTransport.PopDelete = readBoolean(sqlReader, "popdelete", false);
                            eTransport.PopLoad = readBoolean(sqlReader, "popload", false);
                            eTransport.PopKeep = readInt(sqlReader, "popkeep", -1);
                            eTransport.PopTable = readString(sqlReader, "poptable", "");
                            eTransport.Poprefuseatt = readBoolean(sqlReader, "poprefuseatt", false);
                            eTransport.IsTLSEnabled = readBoolean(sqlReader, "isTLSEnabled", false);
                            eTransport.PopConnection_ID = readInt(sqlReader, "popconnection_id", -1);
                            eTransport.Active = readBoolean(sqlReader, "active", false);
                            eTransport.AccessToken = readString(sqlReader, "access_token", "");
                            eTransport.ExpiresOn = readDateTime(sqlReader, "expires_on");                            
                            emailTransports.Add(eTransport);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure leaves the list as read so far. In GetListOfEmails, that means emails
                // whose account was not reached get a null sender.
                _logger.Error(_className, methodName, ex);
                // Better to continue to process email that does not require SMTP.
            }
            finally
            {
                if (sqlReader != null)
                    sqlReader.Close();
                // The connection belongs to GetListOfEmails and stays open here.
                _logger.ExitMessage(_className, methodName);
            }
            return emailTransports;
        }

        /// <summary>
        /// Fetches the message text for a package as a scalar. No result row gives null, a NULL
        /// column gives an empty string through DBNull's ToString, and an error is logged and
        /// leaves the initial empty string.
        /// </summary>
        public string GetEmailMessage(int packageId)
        {
            string result = string.Empty;
            SqlConnection sqlConnection = null;
            string methodName = "GetEmailMessage";
            try
            {
                using (sqlConnection =
                    KSSQLHelper.GetSqlConnection(this._connectionString))
                {
                    using (SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getEmailMessage",
                        sqlConnection))
                    {
                        // The package id goes in as @package_id, so the message is looked up per
                        // package, not per email.
                        sqlCommand.Parameters.Add(new SqlParameter("@package_id", SqlDbType.Int)).Value = packageId;
                        result = sqlCommand.ExecuteScalar()?.ToString() ;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }
            return result;
        }

        #region email delivery

        /// <summary>
        /// Reads the report count for a package. The loop keeps the last row's REPORTCOUNT, a NULL
        /// value gives -1 and no rows gives 0. A failure is logged and also returns 0.
        /// </summary>
        public int GetReportsCount(Package package)
        {
            string methodName = "GetReportsCount";
            _logger.EntryMessage(_className, methodName);
            int count = 0;            
            SqlConnection sqlConnection = null;
            SqlDataReader sqlReader = null;

            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getReportsCount", sqlConnection);
                // AddWithValue infers the SQL type from the value, here an int package id.
                sqlCommand.Parameters.AddWithValue("package_id", package.Id);
                sqlReader = sqlCommand.ExecuteReader();
                if (sqlReader.HasRows == true)
                {
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            count = readInt(sqlReader, "REPORTCOUNT", -1);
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
                if (sqlReader != null)
                    sqlReader.Close();

                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return count;
        }

        public int CountFailedReports(int packageId, int maxAttempts)
        {
            string methodName = "CountFailedReports";
            _logger.EntryMessage(_className, methodName);
            int count = 0;
            SqlConnection sqlConnection = null;
            SqlDataReader sqlReader = null;

            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.countFailedReports", sqlConnection);
                sqlCommand.Parameters.AddWithValue("package_id", packageId);
                sqlCommand.Parameters.Add(new SqlParameter("@max_attempts", SqlDbType.Int)).Value = maxAttempts;
                sqlReader = sqlCommand.ExecuteReader();
                if (sqlReader.HasRows == true)
                {
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            count = readInt(sqlReader, "REPORTCOUNT", -1);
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
                if (sqlReader != null)
                    sqlReader.Close();

                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return count;
        }
        
        /// <summary>
        /// Lists file definitions for a section, optionally narrowed by package. packageId defaults
        /// to 0, which is passed to the procedure as is. Errors are logged and the rows read so far
        /// are returned.
        /// </summary>
        public List<FileDefinition> GetExistingAttachments(int sectionId, int packageId = 0)
        {
            string methodName = "GetExistingAttachments";
            _logger.EntryMessage(_className, methodName);
            List<FileDefinition> attachmentList = new List<FileDefinition>();
            SqlDataReader sqlReader = null;
            SqlConnection sqlConnection = null;

            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getExistingAttachments", sqlConnection);
                sqlCommand.Parameters.Add(new SqlParameter("@SectionID", SqlDbType.Int)).Value = sectionId;
                sqlCommand.Parameters.Add(new SqlParameter("@package_id", SqlDbType.Int)).Value = packageId;
                sqlReader = sqlCommand.ExecuteReader();
                if (sqlReader.HasRows == true)
                {
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            FileDefinition attachment = new FileDefinition();
                            attachment.Id = readInt(sqlReader, "id", -1);
                            attachment.Section = readInt(sqlReader, "section", -1);
                            attachment.Section_ID = readInt(sqlReader, "section_id", -1);
                            attachment.ASCII = readBoolean(sqlReader, "ascii", false);
                            attachment.OVERWRITE = readBoolean(sqlReader, "overwrite", false);
                            attachment.FileName = readString(sqlReader, "filename", "");
                            attachment.Description = readString(sqlReader, "description", "");

                            attachmentList.Add(attachment);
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
                if (sqlReader != null)
                    sqlReader.Close();
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return attachmentList;
        }

        /// <summary>
        /// Returns only the file name and description for each row of
        /// dbo.getExistingAndAttachmentFiles, leaving the other FileDefinition fields unset. Errors
        /// are logged and the rows read so far are returned.
        /// </summary>
        public List<FileDefinition> GetExistingAndAttachmentFiles(int sectionId, int packageId = 0)
        {
            string methodName = "GetExistingAndAttachmentFiles";
            _logger.EntryMessage(_className, methodName);
            List<FileDefinition> attachments = new List<FileDefinition>();
            SqlConnection sqlConnection = null;

            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getExistingAndAttachmentFiles", sqlConnection);
                sqlCommand.Parameters.Add(new SqlParameter("@section_id", SqlDbType.Int)).Value = sectionId;
                sqlCommand.Parameters.Add(new SqlParameter("@package_id", SqlDbType.Int)).Value = packageId;
                // The outer using disposes the reader whether or not rows exist, so finally only
                // has to close the connection.
                using (SqlDataReader sqlReader = sqlCommand.ExecuteReader())
                {
                    if (sqlReader.HasRows == true)
                    {
                        using (sqlReader)
                        {
                            while (sqlReader.Read())
                            {
                                FileDefinition attachment = new FileDefinition();
                                attachment.FileName = readString(sqlReader, "filename", "");
                                attachment.Description = readString(sqlReader, "description", "");
                                attachments.Add(attachment);
                            }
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
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return attachments;
        }

        public List<Email> GetPendingEmails(int user_id, DateTime startDate, DateTime endDate)
        {
            string methodName = "GetPendingEmails";
            _logger.EntryMessage(_className, methodName);
            List<Email> pendingEmails = new List<Email>();
            SqlDataReader sqlReader = null;
            SqlConnection sqlConnection = null;

            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getMonitorEmails", sqlConnection);
                // The @type string selects which monitor view the shared procedure returns; it
                // must match the values the procedure expects.
                sqlCommand.Parameters.Add("@type", SqlDbType.NVarChar).Value = "pending";
                sqlCommand.Parameters.Add("@userid", SqlDbType.Int).Value = user_id;
                sqlCommand.Parameters.Add("@startDate", SqlDbType.DateTime).Value = startDate;
                sqlCommand.Parameters.Add("@endDate", SqlDbType.DateTime).Value = endDate;

                sqlReader = sqlCommand.ExecuteReader();
                if (sqlReader.HasRows == true)
                {
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            Email pendingEmail = new Email();
                            pendingEmail.Id = readInt(sqlReader, "Id", -1);
                            pendingEmail.Application.Text = readString(sqlReader, "Application", "");
                            pendingEmail.EventDescription = readString(sqlReader, "Event Description", "");
                            pendingEmail.EmailAccountDescription = readString(sqlReader, "Email Account Description", "");
                            pendingEmail.EmailReplyAddress = readString(sqlReader, "Email Reply Address (Optional)", "");
                            // The Created column fills both Created and CreateDate.
                            pendingEmail.Created = readDateTime(sqlReader, "Created");
                            pendingEmail.Address = readString(sqlReader, "Email Address", "");
                            pendingEmail.Address_CC = readString(sqlReader, "Email CC Address", "");
                            pendingEmail.Address_BCC = readString(sqlReader, "Email BCC Address", "");
                            pendingEmail.Subject = readString(sqlReader, "Subject", "");
                            // Message text has its HTML tags removed by the string utility before
                            // it reaches the monitor list.
                            pendingEmail.MessageText = GarbeTec.StringUtility.GetMessageWithoutHtmlTag(readString(sqlReader, "Message Text", ""));
                            pendingEmail.CreateDate = readDateTime(sqlReader, "Created");
                            pendingEmail.ModifiedDate = readDateTime(sqlReader, "Changed");
                            pendingEmail.ModifiedBy = readString(sqlReader, "ChangedBy", "");
                            // In this view, Status carries the Error column and Description the
                            // Error Message column.
                            pendingEmail.Status = readInt(sqlReader, "Error", -1);
                            pendingEmail.Description = readString(sqlReader, "Error Message", "");
                            pendingEmail.Complete = readBoolean(sqlReader, "Complete", false);
                            pendingEmails.Add(pendingEmail);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception text is logged and nothing is rethrown, so the monitor gets
                // the rows read before the failure, or an empty list.
                _logger.Error(_className, methodName, ex.ToString());
            }
            finally
            {
                if (sqlReader != null)
                    sqlReader.Close();

                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }
            return pendingEmails;
        }

        /// <summary>
        /// Error view of the monitor; it maps the same headers as the pending view and also reads
        /// Username into CreatedBy.
        /// </summary>
        public List<Email> GetErrorEmails(int user_id, DateTime startDate, DateTime endDate)
        {
            string methodName = "GetErrorEmails";
            _logger.EntryMessage(_className, methodName);
            List<Email> errorEmails = new List<Email>();
            SqlDataReader sqlReader = null;
            SqlConnection sqlConnection = null;

            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getMonitorEmails", sqlConnection);
                // Same procedure as the pending view, selected with the error type string.
                sqlCommand.Parameters.Add("@type", SqlDbType.NVarChar).Value = "error";
                sqlCommand.Parameters.Add("@userid", SqlDbType.Int).Value = user_id;
                sqlCommand.Parameters.Add("@startDate", SqlDbType.DateTime).Value = startDate;
                sqlCommand.Parameters.Add("@endDate", SqlDbType.DateTime).Value = endDate;
                sqlReader = sqlCommand.ExecuteReader();
                if (sqlReader.HasRows == true)
                {
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            Email errorEmail = new Email();
                            errorEmail.Id = readInt(sqlReader, "Id", -1);
                            errorEmail.Status = readInt(sqlReader, "Error", -1);
                            errorEmail.Description = readString(sqlReader, "Error Message", "");
                            errorEmail.Application.Text = readString(sqlReader, "Application", "");
                            errorEmail.EventDescription = readString(sqlReader, "Event Description", "");
                            errorEmail.EmailAccountDescription = readString(sqlReader, "Email Account Description", "");
                            errorEmail.EmailReplyAddress = readString(sqlReader, "Email Reply Address (Optional)", "");
                            errorEmail.Address = readString(sqlReader, "Email Address", "");
                            errorEmail.Created = readDateTime(sqlReader, "Created");
                            errorEmail.Address_CC = readString(sqlReader, "Email CC Address", "");
                            errorEmail.Address_BCC = readString(sqlReader, "Email BCC Address", "");
                            errorEmail.Subject = readString(sqlReader, "Subject", "");
                            errorEmail.MessageText = GarbeTec.StringUtility.GetMessageWithoutHtmlTag(readString(sqlReader, "Message Text", ""));
                            errorEmail.CreateDate = readDateTime(sqlReader, "Created");
                            errorEmail.ModifiedDate = readDateTime(sqlReader, "Changed");
                            errorEmail.ModifiedBy = readString(sqlReader, "ChangedBy", "");
                            errorEmail.CreatedBy = readString(sqlReader, "Username", "");
                            errorEmail.Complete = readBoolean(sqlReader, "Complete", false);

                            errorEmails.Add(errorEmail);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
            }
            finally
            {
                if (sqlReader != null)
                    sqlReader.Close();

                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }
            return errorEmails;
        }

        /// <summary>
        /// Sent view of the monitor; it has no status, description or completion columns, and adds
        /// SentTime from the Sent column.
        /// </summary>
        public List<Email> GetSentEmails(int user_id, DateTime startDate, DateTime endDate)
        {
            string methodName = "GetSentEmails";
            _logger.EntryMessage(_className, methodName);
            List<Email> sentEmails = new List<Email>();
            SqlDataReader sqlReader = null;
            SqlConnection sqlConnection = null;

            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getMonitorEmails", sqlConnection);
                sqlCommand.Parameters.Add("@type", SqlDbType.NVarChar).Value = "sent";
                sqlCommand.Parameters.Add("@userid", SqlDbType.Int).Value = user_id;
                sqlCommand.Parameters.Add("@startDate", SqlDbType.DateTime).Value = startDate;
                sqlCommand.Parameters.Add("@endDate", SqlDbType.DateTime).Value = endDate;

                sqlReader = sqlCommand.ExecuteReader();
                if (sqlReader.HasRows == true)
                {
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            Email sentEmail = new Email();
                            sentEmail.Id = readInt(sqlReader, "Id", -1);
                            sentEmail.Application.Text = readString(sqlReader, "Application", "");
                            sentEmail.EventDescription = readString(sqlReader, "Event Description", "");
                            sentEmail.EmailAccountDescription = readString(sqlReader, "Email Account Description", "");
                            sentEmail.EmailReplyAddress = readString(sqlReader, "Email Reply Address (Optional)", "");
                            sentEmail.Address = readString(sqlReader, "Email Address", "");
                            sentEmail.Address_CC = readString(sqlReader, "Email CC Address", "");
                            sentEmail.Address_BCC = readString(sqlReader, "Email BCC Address", "");
                            sentEmail.Subject = readString(sqlReader, "Subject", "");
                            sentEmail.MessageText = GarbeTec.StringUtility.GetMessageWithoutHtmlTag(readString(sqlReader, "Message Text", ""));
                            // Sent time comes from its own column, while CreateDate still comes
                            // from Created.
                            sentEmail.SentTime = readDateTime(sqlReader, "Sent");
                            sentEmail.CreateDate = readDateTime(sqlReader, "Created");                           
                            sentEmail.ModifiedBy = readString(sqlReader, "ChangedBy", "");
                            sentEmail.CreatedBy = readString(sqlReader, "Username", "");
                            sentEmails.Add(sentEmail);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
            }
            finally
            {
                if (sqlReader != null)
                    sqlReader.Close();
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }
            return sentEmails;
        }

        /// <summary>
        /// Deletes monitor records given as a comma-separated id string by sending them as a
        /// one-column table-valued parameter. A blank string throws before any connection opens,
        /// and every error is logged and rethrown.
        /// </summary>
        public int DeleteEmailDeliveryRecords(string idsToDelete)
        {
            string methodName = "DeleteEmailDeliveryRecords";
            int ret = -1;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                if (string.IsNullOrWhiteSpace(idsToDelete))
                {
                    throw new Exception("Event Id is not a valid number.");
                }

                // Each piece must parse as an int. 3,17,42 becomes three rows: 3, 17 and 42.
                // Surrounding spaces, as in 3, 17, are accepted by Convert.ToInt32, while an empty
                // piece, as in 3,,17, throws FormatException.
                var listOfIds = idsToDelete.Split(',').ToList();
                DataTable table = new DataTable();
                if (listOfIds.Count > 0)
                {
                    // The single int column is named id, and its shape must match the table type
                    // the procedure declares.
                    table.Columns.Add("id", typeof(int));
                    for (int i = 0; i < listOfIds.Count(); i++)
                    {
                        table.Rows.Add(Convert.ToInt32(listOfIds[i]));
                    }
                }

                sqlConnection = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.deleteEmailDeliveryRecords", sqlConnection);
                // AddWithValue with a DataTable makes the parameter Structured, so the procedure
                // must declare @idsToDelete as a table type with one int column.
                sqlCommand.Parameters.AddWithValue("@idsToDelete", table);
                // Returns the rows affected as reported by SQL Server, which is -1 if the
                // procedure turns row counts off.
                ret = sqlCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }
            return ret;
        }

        /// <summary>
        /// Reads the latest created_dt for an inbox account from the separate KS_Inbox connection
        /// rather than the class connection string. With no rows it returns the current local time,
        /// and errors are logged and rethrown.
        /// </summary>
        public DateTime GetLastRegisterOfEmailResponse(int account_id)
        {
            string methodName = "GetLastRegisterOfEmailResponse";
            _logger.EntryMessage(_className, methodName);
            // Defaulting to now means an account with no stored response looks as if it had just
            // been checked.
            DateTime lastChecked = DateTime.Now; ;
            SqlConnection sqlConnection = null;
            SqlDataReader sqlReader = null;

            try
            {
                // The connection string is looked up by name on every call, independent of the one
                // this DAO was built with.
                sqlConnection = KSSQLHelper.GetSqlConnection(KSSQLHelper.GetConnectionStringByName("KS_Inbox"));
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getLastCheckedDateOfEmail", sqlConnection);
                sqlCommand.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int)).Value = account_id;
                sqlReader = sqlCommand.ExecuteReader();
                if (sqlReader.HasRows == true)
                {
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            // If several rows come back, the last one read wins.
                            lastChecked = readDateTime(sqlReader, "created_dt");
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
                if (sqlReader != null)
                    sqlReader.Close();
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return lastChecked;
        }

        /// <summary>
        /// Saves a change to one monitor row for the given type, recording the acting user's id and
        /// name and the email address. It returns the procedure's scalar as an int, with 0 when no
        /// row comes back, and errors are logged and rethrown.
        /// </summary>
        public int UpdateEmailDeliveryMonitorRow(Email emailDelivery, int type, KSUser user)
        {
            string methodName = "UpdateEmailDeliveryMonitorRow";
            int ret = -1;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.saveUpdateMonitorRow", sqlConnection);
                sqlCommand.Parameters.Add("@id", SqlDbType.Int).Value = emailDelivery.Id;
                sqlCommand.Parameters.Add("@type", SqlDbType.Int).Value = type;
                // The completion flag and address are taken from the email object, so the caller
                // must set them before calling.
                sqlCommand.Parameters.Add("@complete", SqlDbType.Bit).Value = emailDelivery.Complete;
                sqlCommand.Parameters.Add("@user_id", SqlDbType.Int).Value = user.Id;
                sqlCommand.Parameters.Add("@changed_user", SqlDbType.NVarChar).Value = user.UserName;
                sqlCommand.Parameters.Add("@emailAddress", SqlDbType.NVarChar).Value = emailDelivery.Address;
                ret = Convert.ToInt32(sqlCommand.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }
            return ret;
        }

        /// <summary>
        /// Asks dbo.retryMonitorRow to retry one monitor row for the given type on behalf of the
        /// user, returning its scalar as an int. A missing result row gives 0, and errors are
        /// logged and rethrown.
        /// </summary>
        public int RetryEmailDeliveryMonitorRow(int emailDeliverableMonitorId, int type, KSUser user)
        {
            string methodName = "RetryEmailDeliveryMonitorRow";
            int ret = -1;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(this._connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.retryMonitorRow", sqlConnection);
                sqlCommand.Parameters.Add("@id", SqlDbType.Int).Value = emailDeliverableMonitorId;
                sqlCommand.Parameters.Add("@type", SqlDbType.Int).Value = type;                
                // Only the user's id is sent here, unlike the update, which also sends the user
                // name.
                sqlCommand.Parameters.Add("@user_id", SqlDbType.Int).Value = user.Id;
                ret = Convert.ToInt32(sqlCommand.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }
            return ret;
        }

        #endregion
        #endregion
    }
}
