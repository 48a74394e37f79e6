/*
 * Calls the stored procedure dbo.saveUpdateNotified to save one Notified object, sending its
 * fields as parameters. For a new object, the scalar result is written back to its Id. Failures
 * are logged rather than rethrown, the connection is closed in every case, and the caller gets
 * back the object's current Id.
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
    /// <summary>
    /// Relies on the inherited _logger, _connectionString and _ksVersion, which the base
    /// constructor is expected to set up.
    /// </summary>
    public class NotifiedDAO : KSDBDAO
    {
        public NotifiedDAO(IKSLogger logger) : base(logger) {
            // Tags every entry and exit log line written by this class.
            _className = "NotifiedDAO";
        }
        /// <summary>
        /// Inserts or updates a delivery-choice row and returns its id. A new row's id is set to -1
        /// before the call and then replaced by the scalar result.
        /// </summary>
        public int SaveUpdateNotified(Notified notified) {
            string fName = "SaveUpdateNotified";
            _logger.EntryMessage(_className, fName);
            // Declared outside the try so that finally can close it; it is still null when the
            // null check throws.
            SqlConnection connection = null;
            try {
                // Throwing inside the try sends this case to the catch, so it is logged and the
                // method returns -1 instead of throwing.
                if (notified == null) {
                    throw new Exception("Notified is null in SaveUpdateNotified");
                }
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.saveUpdateNotified", connection);
                // Each boolean delivery flag is sent as 1 or 0.
                command.Parameters.Add(new SqlParameter("@isNew", SqlDbType.Int)).Value = notified.IsNew ? 1 : 0;
                if (notified.IsNew) {
                    // A new object loses any Id it had. If the call then fails, it keeps -1 and
                    // the method returns -1.
                    notified.Id = -1;
                }
                command.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = notified.Id;
                command.Parameters.Add(new SqlParameter("@section", SqlDbType.Int)).Value = notified.Section;
                command.Parameters.Add(new SqlParameter("@section_id", SqlDbType.Int)).Value = notified.SectionId;
                command.Parameters.Add(new SqlParameter("@target_section", SqlDbType.Int)).Value = notified.TargetSection;
                command.Parameters.Add(new SqlParameter("@target_id", SqlDbType.Int)).Value = notified.TargetId;
                command.Parameters.Add(new SqlParameter("@package_id", SqlDbType.Int)).Value = notified.PackageId;
                command.Parameters.Add(new SqlParameter("@copy", SqlDbType.SmallInt)).Value = notified.Copy ? 1 : 0;
                command.Parameters.Add(new SqlParameter("@email", SqlDbType.SmallInt)).Value = notified.Email ? 1 : 0;
                command.Parameters.Add(new SqlParameter("@webcast", SqlDbType.SmallInt)).Value = notified.WebCast ? 1 : 0;
                command.Parameters.Add(new SqlParameter("@fax", SqlDbType.SmallInt)).Value = notified.Fax ? 1 : 0;
                command.Parameters.Add(new SqlParameter("@page", SqlDbType.SmallInt)).Value = notified.Page ? 1 : 0;
                command.Parameters.Add(new SqlParameter("@printer", SqlDbType.SmallInt)).Value = notified.Printer ? 1 : 0;
                command.Parameters.Add(new SqlParameter("@udt1", SqlDbType.SmallInt)).Value = notified.Udt1 ? 1 : 0;
                command.Parameters.Add(new SqlParameter("@udt2", SqlDbType.SmallInt)).Value = notified.Udt2 ? 1 : 0;
                command.Parameters.Add(new SqlParameter("@udt3", SqlDbType.SmallInt)).Value = notified.Udt3 ? 1 : 0;
                command.Parameters.Add(new SqlParameter("@udt4", SqlDbType.SmallInt)).Value = notified.Udt4 ? 1 : 0;
                command.Parameters.Add(new SqlParameter("@udt5", SqlDbType.SmallInt)).Value = notified.Udt5 ? 1 : 0;
                command.Parameters.Add(new SqlParameter("@Im", SqlDbType.SmallInt)).Value = notified.Im ? 1 : 0;
                command.Parameters.Add(new SqlParameter("@changed_user", SqlDbType.NVarChar)).Value = notified.ModifiedBy;
                command.Parameters.Add(new SqlParameter("@created_user", SqlDbType.NVarChar)).Value = notified.CreatedBy;
                // The same version string goes to both changed and created parameters.
                command.Parameters.Add(new SqlParameter("@changed_version", SqlDbType.NVarChar)).Value = _ksVersion;
                command.Parameters.Add(new SqlParameter("@created_version", SqlDbType.NVarChar)).Value = _ksVersion;

                // For an existing row the result is read but ignored. A DBNull result makes
                // Convert.ToInt32 throw, and the catch below handles it.
                var result = Convert.ToInt32(command.ExecuteScalar());
                
                if (notified.IsNew) {
                    notified.Id = result;
                }
            }
            catch (Exception ex) {
                _logger.Error(_className, fName, ex);
            }
            finally {
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, fName);
            }
            // Returns -1 for a null argument; otherwise returns whatever Id the object now holds.
            return notified != null ? notified.Id : -1;
        }
    }
}
