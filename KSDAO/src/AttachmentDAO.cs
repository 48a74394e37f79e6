#region Using Clauses

using System;
using KSContracts;
using MitaVel;
using System.Data.SqlClient;
using System.Data;

#endregion

namespace KSDAO
{
    /// <summary>
    /// Performs database operations on LIMS_ATTACHMENT table
    /// </summary>
    public class AttachmentDAO : KSDAOBase
    {
        /// <summary>
        /// AttachmentDAO constructor
        /// </summary>
        /// <param name="logger">ILogger</param>
        public AttachmentDAO(IKSLogger logger)
            : base(logger)
        {
            _className = "AttachmentDAO";
        }

        /// <summary>Saves or Updates an Attachment in the database based on the given Attachment</summary>
        /// <param name="attach">Attachment</param>
        /// <returns>Id of saved record</returns>
        public int SaveUpdateAttachments(Attachment attach)
        {
            // Any failure is logged and then rethrown to the caller, so no Id is returned for a
            // save that did not succeed.
            string methodName = "SaveUpdateAttachments";
            _logger.EntryMessage(_className, methodName);

            SqlConnection sqlConnection = null;
            try
            {
                if (attach == null)
                {
                    throw new Exception("Attachment is null in SaveUpdateAttachments");
                }

                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.saveUpdateAttachment", sqlConnection);

                cmd.Parameters.Add(new SqlParameter("@isNew", SqlDbType.Int)).Value = attach.IsNew;

                if (attach.IsNew)
                {
                    // Sends -1 as the id of a new record, so the procedure is never handed a
                    // leftover id; the real id replaces it only after the insert succeeds.
                    attach.Id = -1;
                }

                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = attach.Id;
                cmd.Parameters.Add(new SqlParameter("@ukey", SqlDbType.NVarChar)).Value = attach.Ukey;
                cmd.Parameters.Add(new SqlParameter("@epak_id", SqlDbType.Int)).Value = attach.EPAK_ID;
                cmd.Parameters.Add(new SqlParameter("@section", SqlDbType.Int)).Value = attach.Section;
                cmd.Parameters.Add(new SqlParameter("@section_id", SqlDbType.Int)).Value = attach.Section_ID;
                cmd.Parameters.Add(new SqlParameter("@filename", SqlDbType.NVarChar)).Value = attach.FileName;
                cmd.Parameters.Add(new SqlParameter("@package_id", SqlDbType.Int)).Value = attach.Package_ID;
                cmd.Parameters.Add(new SqlParameter("@report_id", SqlDbType.Int)).Value = attach.Report_ID;
                // Add history columns
                cmd.Parameters.Add(new SqlParameter("@changed_user", SqlDbType.NVarChar)).Value = attach.ModifiedBy;
                cmd.Parameters.Add(new SqlParameter("@created_user", SqlDbType.NVarChar)).Value = attach.CreatedBy;
                cmd.Parameters.Add(new SqlParameter("@changed_version", SqlDbType.NVarChar)).Value = _ksVersion;
                cmd.Parameters.Add(new SqlParameter("@created_version", SqlDbType.NVarChar)).Value = _ksVersion;

                // The procedure must return a single int value; a null or differently typed scalar
                // makes the cast throw, which lands in the catch below.
                int result = (int)cmd.ExecuteScalar();

                // Only new records take the returned value as their id; an update keeps the id it
                // already had.
                if (attach.IsNew)
                {
                    attach.Id = result;
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw;
            }
            finally
            {
                // Runs on success and on failure, so the connection is released even when the
                // exception is rethrown.
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }
            // A null attachment throws inside the try; it is logged, the finally block runs, and
            // the exception is rethrown, so this line is reached only after a successful save.
            return attach.Id;
        }
    }
}
