/*
 * Reads and writes inbox, status, alert and account-history data in SQL Server. At the start of
 * each public method it points the shared _connectionString field at the KS_Inbox or KS_Object
 * connection. Each method opens a connection through KSSQLHelper, runs a stored procedure or
 * parameterised SQL, and then closes the connection and logs exit in a finally block. Most
 * failures are logged and turned into a default result (0, false, or an empty or partial list)
 * rather than thrown. ExistMessageId sets no connection string, so it runs against whichever one
 * its caller last set; InsertEmailResponseToInbox sets KS_Inbox before calling it.
 */
using System;
using System.Data.SqlClient;
using System.Reflection;
using System.Data;
using MitaVel;
using KSEnum;
using System.Collections.Generic;
using KSContracts;
using System.Data.Common;
using System.Linq;

namespace KSDAO
{
    public class ERSDAO : KSDAOBase
    {
        public ERSDAO(IKSLogger logger) : base(logger)
        {
            // _className is the label passed with every logger call made from this class.
            _className = "ERSDAO";
        }

        /// <summary>
        /// To Insert or Update status for load to ksInbox status
        /// </summary>
        public int UpsertERSInboxStatus(int status, string description, string emailAcct, int emailAcctId, string mailType, int messageCount, DateTime createdDt, string createdVersion)
        {
            // Overwrites the instance-wide connection string, so later calls on this instance use
            // the inbox database until another method changes it.
            this._connectionString = KSSQLHelper.GetConnectionStringByName("KS_Inbox");

            string methodName = "UpdateERSInboxStatus";
            int affected = 0;
            SqlConnection conn = null;
            try
            {
                conn = KSSQLHelper.GetSqlConnection(this._connectionString);
                using (SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.ERSInboxStatusUpsert", conn))
                {
                    // The procedure returns the new or updated status row id through this output
                    // parameter, and that id becomes the method's return value.
                    SqlParameter newStatusId = new SqlParameter("@newstatusid", SqlDbType.Int) { Direction = ParameterDirection.Output };
                    cmd.Parameters.Add(newStatusId);
                    cmd.Parameters.Add("@status", SqlDbType.Int).Value = status;
                    cmd.Parameters.Add("@description", SqlDbType.NVarChar).Value = description;
                    cmd.Parameters.Add("@email_account", SqlDbType.NVarChar).Value = emailAcct;
                    cmd.Parameters.Add("@email_account_id", SqlDbType.Int).Value = emailAcctId;
                    cmd.Parameters.Add("@mail_type", SqlDbType.NVarChar).Value = mailType;
                    cmd.Parameters.Add("@message_count", SqlDbType.Int).Value = messageCount;
                    cmd.Parameters.Add("@created_date", SqlDbType.DateTime).Value = createdDt;
                    cmd.Parameters.Add("@created_version", SqlDbType.NVarChar).Value = createdVersion;
                    cmd.ExecuteNonQuery();
                    // If the procedure leaves the output as DBNull, this cast throws; the catch
                    // logs it and the method returns 0.
                    affected = (int)newStatusId.Value;
                }
            }
            catch (Exception ex)
            {
                this._logger.Error(this._className, methodName, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                this._logger.ExitMessage(this._className, methodName);
            }

            return affected;
        }

        /// <summary>
        /// Get inbox table data
        /// </summary>
        public List<InboxSchemaColumns> GetInboxSchemaColumns()
        {
            this._connectionString = KSSQLHelper.GetConnectionStringByName("KS_Inbox");

            string methodName = "GetInboxSchemaColumns";
            this._logger.EntryMessage(this._className, methodName);

            List<InboxSchemaColumns> schemaColumns = new List<InboxSchemaColumns>();
            SqlDataReader dr = null;
            SqlConnection conn = null;
            try
            {
                conn = KSSQLHelper.GetSqlConnection(this._connectionString);
                // An empty result set skips the loop, and the method returns an empty list.
                dr = KSSQLHelper.GetSqlCommand("dbo.GetInboxTableSchemaInfo", conn).ExecuteReader();
                if (dr.HasRows)
                {
                    // Disposing the reader here and closing it again in finally does no harm,
                    // because closing an already closed SqlDataReader does nothing.
                    using (dr)
                    {
                        while (dr.Read())
                        {
                            InboxSchemaColumns schemaColumn = new InboxSchemaColumns();
                            schemaColumn.ColummnName = base.readString(dr, "COLUMN_NAME", "");
                            schemaColumn.DataType = base.readString(dr, "DATA_TYPE", "");
                            // -1 is the default passed to readInt, so a -1 reading becomes a null
                            // MaxLength. A length of 50 gives 50, while -1 gives null. The
                            // non-null branch reads the column a second time.
                            schemaColumn.MaxLength = base.readInt(dr, "CHARACTER_MAXIMUM_LENGTH", -1) == -1 ? (int?)null : base.readInt(dr, "CHARACTER_MAXIMUM_LENGTH", -1);
                            schemaColumns.Add(schemaColumn);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                this._logger.Error(this._className, methodName, ex);
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                }
                KSSQLHelper.CloseSQLConnection(conn);
                this._logger.ExitMessage(this._className, methodName);
            }

            // After an error the list holds the rows read before the failure, which may be none.
            return schemaColumns;
        }

        public List<ERSAlertInfo> GetErsAlerts()
        {
            // Alert definitions come from the KS_Object database, not the inbox one.
            this._connectionString = KSSQLHelper.GetConnectionStringByName("KS_Object");

            // GetCurrentMethod uses reflection at run time to get this method's name for the log
            // entries.
            this._logger.EntryMessage(this._className, MethodBase.GetCurrentMethod().Name);
            List<ERSAlertInfo> schemaColumns = new List<ERSAlertInfo>();
            SqlDataReader dr = null;
            SqlConnection conn = null;
            try
            {
                conn = KSSQLHelper.GetSqlConnection(this._connectionString);
                dr = KSSQLHelper.GetSqlCommand("dbo.GetERSAlertInfo", conn).ExecuteReader();
                if (dr.HasRows)
                {
                    using (dr)
                    {
                        while (dr.Read())
                        {
                            ERSAlertInfo ersAlert = new ERSAlertInfo();
                            // -1 and false are the defaults passed to the read helpers, so they
                            // are what a field holds when its column gives no value.
                            ersAlert.EventID = base.readInt(dr, "id", -1);
                            ersAlert.EventPakID = base.readInt(dr, "epak_id", -1);
                            ersAlert.UKey = base.readString(dr, "ukey", "");
                            ersAlert.Priority = base.readInt(dr, "priority", -1);
                            ersAlert.ScheduleType = base.readInt(dr, "schedule_type", -1);
                            ersAlert.ReUse = base.readBoolean(dr, "reuse", false);
                            ersAlert.ConnectionID = base.readInt(dr, "connection_id", -1);
                            schemaColumns.Add(ersAlert);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                this._logger.Error(this._className, MethodBase.GetCurrentMethod().Name, ex);
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                }
                KSSQLHelper.CloseSQLConnection(conn);
                this._logger.ExitMessage(this._className, MethodBase.GetCurrentMethod().Name);
            }

            return schemaColumns;
        }

        /// <summary>
        /// This save ERS data in ksInbox
        /// </summary>
        public int InsertEmailResponseToInbox(DataTable inboxTableType, string tableName, string mailType)
        {
            this._connectionString = KSSQLHelper.GetConnectionStringByName("KS_Inbox");

            string methodName = "InsertEmailResponseToInbox";
            int val = 0;
            SqlConnection conn = null;

            try
            {
                // Column names and @-parameter names are built in the same column order, so each
                // placeholder lines up with its column. For example, columns message_id and
                // subject with table INBOX give INSERT INTO dbo.[INBOX](message_id,subject) VALUES
                // (@message_id,@subject).
                string columnsNames = string.Join(",", inboxTableType.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                string columnsValues = string.Join(",", inboxTableType.Columns.Cast<DataColumn>().Select(c => string.Format("@{0}", c.ColumnName)));

                // Each ] in tableName is doubled so the name stays inside the bracket quoting; a]b
                // becomes dbo.[a]]b].
                string query = "INSERT INTO dbo.[" + tableName.Replace("]", "]]") + "](" + columnsNames + ") VALUES (" + columnsValues + ")";

                foreach (DataRow row in inboxTableType.Rows)
                {
                    // The DataTable must have a message_id column. Otherwise this indexer throws,
                    // the catch logs it, and no further rows are inserted. A DBNull cell gives an
                    // empty string.
                    string messageId = row["message_id"]?.ToString();

                    // For Disco mail only, rows with no message id, or with one ExistMessageId
                    // already finds stored, are skipped. Every other mail type inserts all rows.
                    // The comparison uses the enum member's name as text.
                    if (mailType == string.Format("{0}", TransportMailType.Disco) && (string.IsNullOrEmpty(messageId) || ExistMessageId(messageId)))
                        continue;

                    // Each row gets its own connection and command, with no transaction around
                    // them. Rows inserted before an exception stay in the table.
                    using (conn = KSSQLHelper.GetSqlConnection(this._connectionString))
                    {
                        using (SqlCommand command = new SqlCommand(query, conn))
                        {
                            command.Parameters.Clear();

                            foreach (DataColumn col in inboxTableType.Columns)
                            {
                                // AddWithValue infers each parameter's SQL type from the .NET type
                                // of the cell value.
                                command.Parameters.AddWithValue("@" + col.ColumnName, row[col]);
                            }

                            // val is overwritten for each row. The result is the affected count of
                            // the last inserted row only, or 0 if the table was empty or every row
                            // was skipped.
                            val = command.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this._logger.Error(this._className, methodName, ex);
            }
            finally
            {
                // conn refers to the last row's connection, already disposed by its using block,
                // or is null if no row opened one.
                KSSQLHelper.CloseSQLConnection(conn);
                this._logger.ExitMessage(this._className, methodName);
            }

            return val;
        }


        /// <summary>
        /// Asks dbo.getERSmessageId for a count and treats any positive value as a match; a null
        /// scalar converts to 0, meaning no match. On failure it logs and returns false, so the
        /// caller inserts the row anyway.
        /// </summary>
        private bool ExistMessageId(string messageId)
        {
            bool exist = false;
            SqlConnection conn = null;
            string methodName = "ExistMessageId";

            try
            {
                using (conn = KSSQLHelper.GetSqlConnection(this._connectionString))
                {
                    using (SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getERSmessageId", conn))
                    {
                        cmd.Parameters.Add(new SqlParameter("@message_id", SqlDbType.NVarChar)).Value = messageId;
                        exist = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                this._logger.Error(this._className, methodName, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                this._logger.ExitMessage(this._className, methodName);
            }

            return exist;
        }

        public int CleanUpInbox(EmailTransport transport)
        {
            this._connectionString = KSSQLHelper.GetConnectionStringByName("KS_Inbox");

            string methodName = "CleanUpInbox";
            int val = 0;
            SqlConnection conn = null;

            try
            {
                // The cutoff is PopKeep days before now. With PopKeep 7, a run at noon deletes
                // this account's inbox rows created before noon seven days earlier. PopKeep 0
                // deletes every row created before this moment.
                DateTime historyDate = DateTime.Now.AddDays(-transport.PopKeep);
                string query = "DELETE FROM dbo.INBOX WHERE email_account_id = @email_account_id AND created_dt < @created_dt";

                using (conn = KSSQLHelper.GetSqlConnection(this._connectionString))
                {
                    using (SqlCommand command = new SqlCommand(query, conn))
                    {
                        command.Parameters.Add("@email_account_id", SqlDbType.Int).Value = transport.Id;
                        command.Parameters.Add("@created_dt", SqlDbType.DateTime).Value = historyDate;
                        // The return value is the number of rows deleted, or 0 if the delete
                        // failed.
                        val = command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                this._logger.Error(this._className, methodName, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                this._logger.ExitMessage(this._className, methodName);
            }

            return val;
        }

        /// <summary>
        /// Update email account history into DB
        /// </summary>
        public void UpdateEmailAccountHistory(int accountId, string history, bool needsRecovery = false)
        {
            // Account history lives in the KS_Object database, not the inbox one.
            this._connectionString = KSSQLHelper.GetConnectionStringByName("KS_Object");
            string methodName = "UpdateEmailAccountHistory";
            SqlConnection conn = null;

            this._logger.EntryMessage(this._className, methodName);

            try
            {
                using (conn = KSSQLHelper.GetSqlConnection(this._connectionString))
                {
                    using (SqlCommand updateEmailAccountHistoryCMD = KSSQLHelper.GetSqlCommand("dbo.updateEmailAccountHistory", conn))
                    {
                        updateEmailAccountHistoryCMD.Parameters.Add(new SqlParameter("@account_id", SqlDbType.Int)).Value = accountId;
                        updateEmailAccountHistoryCMD.Parameters.Add(new SqlParameter("@history", SqlDbType.NVarChar)).Value = history;
                        // The last delta request time is always the local time of this call, not a
                        // value the caller supplies.
                        updateEmailAccountHistoryCMD.Parameters.Add(new SqlParameter("@last_delta_request", SqlDbType.DateTime)).Value = DateTime.Now;
                        updateEmailAccountHistoryCMD.Parameters.Add(new SqlParameter("needs_recovery", SqlDbType.Bit)).Value = needsRecovery;

                        updateEmailAccountHistoryCMD.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                // Only SqlException is handled here, and only its message is logged. Any other
                // exception reaches the caller after the finally block closes the connection and
                // logs exit.
                this._logger.Error(this._className, methodName, ex.Message);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                this._logger.ExitMessage(this._className, methodName);
            }
        }
    }
}
