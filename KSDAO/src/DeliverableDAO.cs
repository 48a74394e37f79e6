/*
 * Loads the deliverables of an event's package from a stored procedure and gathers each
 * deliverable's attachment file names. GetListOfDeliverables reads one row at a time into a
 * KSDeliverable and calls GetAttachmentForEventDeliverables, which opens its own connection, to
 * fetch the section's stored attachments. It then merges rows that share the same Id and Item into
 * a single entry. Both methods log entry and exit, log and rethrow any exception, and close their
 * reader and connection in finally.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using KSContracts;
using MitaVel;
using System.Linq;

namespace KSDAO
{
    /// <summary>
    /// Uses the connection string and logger held by KSDAOBase; _className tags every log message
    /// written by these methods.
    /// </summary>
    public class DeliverableDAO : KSDAOBase
    {
        public DeliverableDAO(IKSLogger logger)
            : base(logger)
        {
            _className = "DeliverableDAO";
        }

        /// <summary>
        /// Returns an empty list when the procedure yields no rows. Rows are merged by the pair
        /// (Id, Item): the first row for a pair becomes the list entry, and later rows only add
        /// their attachmentFileName to it. Example: rows (5, out_mail, a.pdf) and (5, out_mail,
        /// b.pdf) give one deliverable whose attachment list ends with a.pdf, b.pdf.
        /// </summary>
        public List<KSDeliverable> GetListOfDeliverables(Event applicationEvent)
        {
            const string methodName = "GetListOfDeliverables";
            SqlConnection sqlConn = null;
            _logger.EntryMessage(_className, methodName);
            List<KSDeliverable> deliverables = new List<KSDeliverable>();
            SqlDataReader dataReader = null;
            try
            {
                sqlConn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCmd = KSSQLHelper.GetSqlCommand("dbo.getDeliverableInformation", sqlConn);
                // Only the event's PackageID is sent to the procedure; nothing else on Event is
                // read.
                sqlCmd.Parameters.Add("@packageID", System.Data.SqlDbType.Int).Value = applicationEvent.PackageID;
                dataReader = sqlCmd.ExecuteReader();
                if (dataReader.HasRows)
                {
					// The using disposes the reader after the loop; the Close in finally covers
					// the no-rows path and exceptions thrown before this point.
					using (dataReader)
					{
						while (dataReader.Read())
						{
							var deliverable = new KSDeliverable();
							// Webcast is created for every row because IsComplete, Status and
							// Section_Id are stored on it whatever the Item is.
							deliverable.Webcast = new KSOutWebcast();
							deliverable.Item = readString(dataReader, "Item", "");
							deliverable.Id = readInt(dataReader, "outMailID", -1);
							deliverable.Webcast.IsComplete = readBoolean(dataReader, "outMailComplete", false);
							deliverable.Webcast.Status = readInt(dataReader, "outMailStatus", -1);
							deliverable.UserId = readInt(dataReader, "UserID", -1);
							deliverable.ModifiedDate = readDateTime(dataReader, "outMailChangedDT");
							deliverable.ReportName = readString(dataReader, "outMailReport", "");
							deliverable.ReportSize = readString(dataReader, "outMailAddress", "");

							// WebcastDetails and WebcastName are set only for out_webcast rows;
							// other items keep their defaults.
							if (deliverable.Item == "out_webcast")
							{
								deliverable.Webcast.WebcastDetails = new KSWebcastDetails();
								deliverable.Webcast.WebcastName = readString(dataReader, "outWebName", "");
							}
							deliverable.ReportID = readString(dataReader, "outMailFiles", "");
							deliverable.SubmitSql = new SubmitSQL();
							deliverable.SubmitSql.Text = readString(dataReader, "C6", "");
							deliverable.CreateFile = new CreateFileDeliverable();
							deliverable.CreateFile.Text = readString(dataReader, "C7", "");
							deliverable.RunProgram = new RunProgram();
							deliverable.RunProgram.RunProgramName = readString(dataReader, "outMailAddressCC", "");
							deliverable.User = new SubscriberUser();
							deliverable.CreatedBy = readString(dataReader, "userName", "");
							deliverable.User.Company = readString(dataReader, "userCompany", "");
							deliverable.Webcast.Section_Id = readInt(dataReader, "sectionID", -1);
							deliverable.AttachmentPackageId = readInt(dataReader, "attachmentPackId", -1);
							deliverable.HaveAttachedFile = readBoolean(dataReader, "haveFileAttached", false);
							deliverable.WebApiDescription = readString(dataReader, "webApiDescription", "");
							var attachementFileName = readString(dataReader, "attachmentFileName", "");
							var attachmentFiles = new List<string>();

							// Section attachments are fetched when the row has an attachment
							// package (not -1) or the haveFileAttached flag is set; otherwise the
							// list starts empty. In both branches attachmentFiles is the same list
							// object as deliverable.AttachmentFileName, so the Add below changes
							// the deliverable itself.
							if (deliverable.AttachmentPackageId != -1)
							{
								attachmentFiles = GetAttachmentForEventDeliverables(deliverable.Webcast.Section_Id);
								deliverable.AttachmentFileName = attachmentFiles;
							}
							else
							{
								if (deliverable.HaveAttachedFile)
								{
									attachmentFiles = GetAttachmentForEventDeliverables(deliverable.Webcast.Section_Id);
								}
								deliverable.AttachmentFileName = attachmentFiles;
							}

							// A linear search over the entries built so far, so merging costs grow
							// with the square of the row count.
							var exists = deliverables.Any(item => item.Id == deliverable.Id && item.Item == deliverable.Item);

							// A non-empty per-row file name goes onto the list of the first entry
							// for the pair: the new deliverable's own list when the pair is new,
							// otherwise the list of the entry already stored.
							if (attachementFileName != null && attachementFileName != string.Empty)
							{
								if (exists != true)
								{
									attachmentFiles.Add(attachementFileName);
								}
								else
								{
									var id_item = deliverables.FirstOrDefault(x => x.Id == deliverable.Id && x.Item == deliverable.Item);
									if (id_item != null)
									{
										id_item.AttachmentFileName.Add(attachementFileName);
									}
									deliverable.AttachmentFileName = id_item.AttachmentFileName;
								}
							}

							// A duplicate row's deliverable object is dropped here, after its file
							// name has been merged into the stored entry.
							if (exists != true)
								deliverables.Add(deliverable);
						}
					}
                }
                return deliverables;
            }
            catch (Exception ex)
            {
                // The exception is logged with the method name before it is rethrown; the finally
                // block still closes the reader and connection and logs the exit.
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                if (dataReader != null)
                    dataReader.Close();
                KSSQLHelper.CloseSQLConnection(sqlConn);
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Returns one name per row of dbo.getAttachmentForEventDeliverables for the section,
        /// reading a null filename as an empty string, or an empty list when there are no rows.
        /// Each call opens and closes its own connection.
        /// </summary>
        public List<string> GetAttachmentForEventDeliverables(int sectionID)
        {
            const string methodName = "GetAttachmentForEventDeliverables";
            _logger.EntryMessage(_className, methodName);
            SqlConnection sqlConn = null;
            List<string> AttachmentFile = new List<string>();
            SqlDataReader dataReader = null;
            try
            {
                sqlConn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCmd = KSSQLHelper.GetSqlCommand("dbo.getAttachmentForEventDeliverables", sqlConn);
                sqlCmd.Parameters.Add("@sectionId", System.Data.SqlDbType.Int).Value = sectionID;

                dataReader = sqlCmd.ExecuteReader();
                if (dataReader.HasRows)
                {
					using (dataReader)
					{
						while (dataReader.Read())
						{
							var filename = readString(dataReader, "filename", "");
							AttachmentFile.Add(filename);
						}
					}
                }
                return AttachmentFile;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                if (dataReader != null)
                    dataReader.Close();
                KSSQLHelper.CloseSQLConnection(sqlConn);
                _logger.ExitMessage(_className, methodName);
            }
        }
    }
}
