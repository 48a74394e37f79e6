/*
 * Saves packages and reads them back by id through stored procedures. SaveUpdatePackage sends
 * every field of a Package and lets its isNew flag choose between insert and update. For a new
 * package, it writes the id the procedure returns back into the same object. GetPackageById fills
 * a fresh Package from the query and returns it even when the query fails.
 */
#region

using System;
using System.Data;
using System.Data.SqlClient;

using KSContracts;
using MitaVel;

#endregion

namespace KSDAO
{
    public class PackageDAO : KSDAOBase
    {
        public PackageDAO(IKSLogger logger) : base(logger)
        {
            _className = "PackageDAO";
        }
        /// <summary>
        /// Inserts when isNew is true and otherwise updates the row with pack.Id, then returns the
        /// package's id. For a new package, Id is set to -1 before sending and replaced by the
        /// returned scalar, so a result of 57 leaves pack.Id at 57. A null pack throws before any
        /// connection opens, and a null Application throws while the parameters are built. Errors
        /// are logged and rethrown.
        /// </summary>
        public int SaveUpdatePackage(Package pack)
        {
            const string fName = "SaveUpdatePackage";
            _logger.EntryMessage(_className, fName);
            SqlConnection connection = null;
            try
            {
                if (pack == null)
                {
                    throw new Exception("Package is null in SaveUpdatePackage");
                }
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.saveUpdatePackage", connection);
                command.Parameters.Add(new SqlParameter("@isNew", SqlDbType.Int)).Value = pack.isNew ? 1 : 0;
                if (pack.isNew) {
                    pack.Id = -1;
                }
                command.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = pack.Id;
                command.Parameters.Add(new SqlParameter("@complete", SqlDbType.Bit)).Value = pack.Complete;
                command.Parameters.Add(new SqlParameter("@section", SqlDbType.Int)).Value = pack.Section;
                command.Parameters.Add(new SqlParameter("@section_id", SqlDbType.Int)).Value = pack.SectionID;
                command.Parameters.Add(new SqlParameter("@attachment_count", SqlDbType.Int)).Value = pack.AttachmentCount;
                command.Parameters.Add(new SqlParameter("@application_id", SqlDbType.Int)).Value = pack.Application.Id;
                command.Parameters.Add(new SqlParameter("@application", SqlDbType.NVarChar)).Value = pack.Application.Text;
                command.Parameters.Add(new SqlParameter("@event", SqlDbType.NVarChar)).Value = pack.Event;
                command.Parameters.Add(new SqlParameter("@webcast_subject", SqlDbType.NVarChar)).Value = pack.Webcast_Subject;
                command.Parameters.Add(new SqlParameter("@webcast_message", SqlDbType.NVarChar)).Value = pack.Webcast_Message;
                command.Parameters.Add(new SqlParameter("@message", SqlDbType.NVarChar)).Value = pack.Message;
                command.Parameters.Add(new SqlParameter("@subject", SqlDbType.NVarChar)).Value = pack.Subject;
                command.Parameters.Add(new SqlParameter("@fax_subject", SqlDbType.NVarChar)).Value = SetValue(pack.Fax_Subject);
                command.Parameters.Add(new SqlParameter("@fax_message", SqlDbType.Text)).Value = pack.Fax_Message;
                command.Parameters.Add(new SqlParameter("@page_message", SqlDbType.Text)).Value = pack.Page_Message;
                command.Parameters.Add(new SqlParameter("@fax_comments", SqlDbType.NVarChar)).Value = pack.Fax_Comments;
                command.Parameters.Add(new SqlParameter("@fax_coverpage", SqlDbType.Int)).Value = pack.Fax_Coverage;
                command.Parameters.Add(new SqlParameter("@im_message", SqlDbType.Text)).Value = pack.IM_Message;
                command.Parameters.Add(new SqlParameter("@sms_message", SqlDbType.Text)).Value = pack.SMS_Message;
                command.Parameters.Add(new SqlParameter("@changed_user", SqlDbType.NVarChar)).Value = pack.ModifiedBy;
                command.Parameters.Add(new SqlParameter("@created_user", SqlDbType.NVarChar)).Value = pack.CreatedBy;
                // Both version parameters get this DAO's version, and the creator is sent as well,
                // on inserts and updates alike.
                command.Parameters.Add(new SqlParameter("@changed_version", SqlDbType.NVarChar)).Value = _ksVersion;
                command.Parameters.Add(new SqlParameter("@created_version", SqlDbType.NVarChar)).Value = _ksVersion;
                // The command's current timeout is passed to GetDefaultCommandTimeout, and the
                // command uses whatever value it returns.
                command.CommandTimeout = GetDefaultCommandTimeout(command.CommandTimeout);
                var result = Convert.ToInt32(command.ExecuteScalar());
                
                // Only new packages take the scalar as their id; for an update, the result is read
                // but not used.
                if (pack.isNew)
                {
                    pack.Id = result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, fName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, fName);
            }
            return pack.Id;
        }

        /// <summary>
        /// Returns a Package filled from the row for ID, or an empty Package when no row matches.
        /// Exceptions are logged but not rethrown, so a failure also yields an empty or partly
        /// filled object. Only some columns are read, and the application gets just its Name.
        /// </summary>
        public Package GetPackageById(int ID) {
            const string fName = "GetPackageById";
            _logger.EntryMessage(_className, fName);
            Package packageObj = new Package();
            SqlDataReader reader = null;
            SqlConnection connection = null;
            try {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);

                var command = KSSQLHelper.GetSqlCommand("dbo.getPackageById", connection);
                command.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int)).Value = ID;

                reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    using (reader)
                    {
                        // If the procedure yields several rows, each one overwrites the same
                        // object, so the last row wins.
                        while (reader.Read())
                        {
                            KS_Application app = new KS_Application();
                            packageObj.Id = readInt(reader, "id");
                            packageObj.Complete = readInt(reader, "complete");
                            packageObj.AttachmentCount = readInt(reader, "attachment_count");
                            app.Name = readString(reader, "application");
                            packageObj.Application = app;
                            packageObj.Event = readString(reader, "event");
                            packageObj.Subject = readString(reader, "subject");
                            packageObj.Message = readString(reader, "message");
                            packageObj.Webcast_Message = readString(reader, "webcast_message");
                            packageObj.Webcast_Subject = readString(reader, "webcast_subject");
                            packageObj.IM_Message = readString(reader, "im_message");
                            packageObj.SMS_Message = readString(reader, "sms_message");
                        }
                    }
                }
            }
            catch (Exception ex) {
                _logger.Error(_className, fName, ex);
            }
            finally {
                if (reader != null) { reader.Close(); }
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, fName);
            }
            return packageObj;
        }
    }
}
