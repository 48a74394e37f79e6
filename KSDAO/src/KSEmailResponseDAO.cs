/*
 * Reads and deletes email response records in the KS_Inbox database through two stored procedures.
 * Both methods look up the connection string by name on every call and store it in the inherited
 * _connectionString field before opening a connection. Both also close the connection and write an
 * exit log entry in finally. GetEmailResponses maps each returned row into a KSEmailResponse and
 * swallows errors. DeleteEmailResponses passes the ids as a one-column table and rethrows errors
 * after logging them.
 */
using MitaVel;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using KSContracts;
using System.Data;

namespace KSDAO
{
    public class KSEmailResponseDAO : KSDAOBase
    {
        /// <summary>
        /// _className is the label passed with every entry, exit and error log call made by this
        /// class.
        /// </summary>
        public KSEmailResponseDAO(IKSLogger logger): base(logger)
        {
            _className = "KSEmailResponseDAO";
        }

        /// <summary>
        /// Returns the rows of dbo.getEmailResponse, passing the four arguments unchanged as
        /// parameters. Any exception is logged and not rethrown, so on failure the caller gets the
        /// rows read before the error, or an empty list, with no sign that anything failed.
        /// </summary>
        public List<KSEmailResponse> GetEmailResponses(string type, DateTime startDate, DateTime endDate, string userId)
        {
            _connectionString = KSSQLHelper.GetConnectionStringByName("KS_Inbox");
            // Log entries for this method carry this label rather than the method's own name.
            string method = "GetReceivedEmailResponse";

            _logger.EntryMessage(_className, method);

            List<KSEmailResponse> list = new List<KSEmailResponse>();
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getEmailResponse", sqlConnection);
                command.Parameters.Add(new SqlParameter("@type", SqlDbType.NVarChar)).Value = type;
                command.Parameters.Add(new SqlParameter("@startDate", SqlDbType.DateTime)).Value = startDate;
                command.Parameters.Add(new SqlParameter("@endDate", SqlDbType.DateTime)).Value = endDate;
                command.Parameters.Add(new SqlParameter("@userId", SqlDbType.NVarChar)).Value = userId;
                
                reader = command.ExecuteReader();
                // The using block only wraps the reader when rows exist; the finally block below
                // closes it in the other case as well.
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            KSEmailResponse item = new KSEmailResponse();
                            // -1 is passed as the fallback value for the integer columns ID, Error
                            // and Messages.
                            item.Id = readInt(reader, "ID", -1);
                            item.EmailAccountDescription = readString(reader, "EmailAccountDescription");
                            item.EmailType = readString(reader, "EmailType");
                            item.Error = readInt(reader, "Error", -1);
                            item.ErrorMessage = readString(reader, "ErrorMessage");
                            item.Messages = readInt(reader, "Messages", -1);
                            item.CheckedDateTime = readDateTime(reader, "CheckedDateTime");
                            item.To = readString(reader, "To");
                            item.FromPath = readString(reader, "FromPath");
                            item.Subject = readString(reader, "Subject");
                            item.MessageText = readString(reader, "MessageText");
                            item.Attachments = readString(reader, "Attachments");
                            item.Received = readDateTime(reader, "Received");
                            item.Posted = readBoolean(reader, "Posted");
                            item.TimePosted = readDateTime(reader, "TimePosted");

                            list.Add(item);
                        }

                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error(_className, method, e);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, method);
            }

            return list;
        }


        /// <summary>
        /// Deletes the records whose ids are listed in idsToDelete as comma-separated integers,
        /// such as "4,7,12", together with type, through dbo.deleteEmailResponsesRecords. It
        /// returns the rows-affected count that ExecuteNonQuery reports. Null or blank input throws
        /// before any connection is opened, and every error is logged and then rethrown.
        /// </summary>
        public int DeleteEmailResponses(string idsToDelete, string type)
        {
            string method = "DeleteEmailResponses";
            _connectionString = KSSQLHelper.GetConnectionStringByName("KS_Inbox");
            int result = -1;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, method);

                if (string.IsNullOrWhiteSpace(idsToDelete))
                {
                    throw new Exception("Email Response Id is not a valid number.");
                }
                // Each piece goes through Convert.ToInt32, so an empty piece as in "4,,7" or a
                // non-numeric one throws a FormatException, while surrounding spaces as in "4, 7"
                // still parse.
                List<string> ids = idsToDelete.Split(',').ToList();
                DataTable tableDel = new DataTable();

                if (ids.Count > 0)
                {
                    tableDel.Columns.Add("id", typeof(Int32));
                    for (Int32 i = 0; i < ids.Count(); i++)
                    {
                        tableDel.Rows.Add(Convert.ToInt32(ids[i]));
                    }
                }

                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.deleteEmailResponsesRecords", sqlConnection);

                // For "4,7,12" the table holds rows 4, 7 and 12 in column id. AddWithValue with a
                // DataTable sends it as a structured table-valued parameter, so the procedure's
                // table type has to accept this single int column.
                command.Parameters.AddWithValue("@idsToDelete", tableDel);
                command.Parameters.Add(new SqlParameter("@type", SqlDbType.NVarChar)).Value = type;
                result = command.ExecuteNonQuery();


            }
            catch (Exception e)
            {
                _logger.Error(_className, method, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, method);
            }

            return result;
        }

        
    }
}
