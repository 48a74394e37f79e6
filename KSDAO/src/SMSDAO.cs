/*
 * Reads and writes SMS provider accounts and queued SMS messages through stored procedures. Every
 * method follows the same pattern: log entry, get a connection from the inherited connection
 * string, bind typed parameters to a named procedure, execute it, then close the connection and
 * log exit in a finally block. The connection is therefore released whether the call returns or
 * throws. GetListOfSMS builds each message from its row, then attaches a package through
 * _packageDAO and a provider through GetSMSProvidersById while its own reader is still open. Most
 * methods log failures and rethrow them, but UpdateSMSStatus and GetMonitorSMS log them and return
 * normally.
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
    /// Data access for SMS providers and messages. _logger, _className, _connectionString,
    /// _ksVersion and the read helpers are not declared here; they come from KSDAOBase.
    /// </summary>
    public class SMSDAO : KSDAOBase
    {
        /// <summary>
        /// Only GetListOfSMS uses this field, to load the package for every queued message it
        /// reads. The constructor builds it with the same logger.
        /// </summary>
        private PackageDAO _packageDAO;

        public SMSDAO(IKSLogger logger) : base(logger)
        {
            // This tag is passed to every entry, exit and error log call made by this class.
            _className = "SMSDAO";
            _packageDAO = new PackageDAO(logger);
        }

        /// <summary>
        /// Saves a provider through saveUpdateSMSProvider and returns its id. A null provider
        /// throws inside the try before any connection is made, so it is logged and rethrown the
        /// same way as a database error. The provider object passed in is modified in place when
        /// the procedure returns an id.
        /// </summary>
        public int CreateUpdateSMSProvider(SMSProvider provider)
        {
            string methodName = "SaveUpdateSMSProvider";

            _logger.EntryMessage(_className, methodName);
            SqlConnection sqlConn = null;

            try
            {
                if (provider == null) {
                    throw new Exception("Provider is null in SaveUpdateSMSProvider");
                }

                sqlConn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.saveUpdateSMSProvider", sqlConn);

                // @userId takes the provider's UserId, while @user below separately takes
                // ModifiedBy. @KSVersion and @version both receive the same _ksVersion.
                cmd.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int)).Value = provider.UserId;
                cmd.Parameters.Add(new SqlParameter("@KSVersion", SqlDbType.NVarChar)).Value = _ksVersion;

                cmd.Parameters.Add(new SqlParameter("@provider_id", SqlDbType.Int)).Value = provider.ID;
                cmd.Parameters.Add(new SqlParameter("@provider_type", SqlDbType.Int)).Value = provider.SMSType;
                cmd.Parameters.Add(new SqlParameter("@provider_description", SqlDbType.NVarChar)).Value = provider.Description;
                cmd.Parameters.Add(new SqlParameter("@provider_SID", SqlDbType.NVarChar)).Value = provider.AccountSID;
                cmd.Parameters.Add(new SqlParameter("@provider_auth", SqlDbType.NVarChar)).Value = provider.AuthToken;
                cmd.Parameters.Add(new SqlParameter("@provider_active", SqlDbType.Bit)).Value = provider.Active;
                cmd.Parameters.Add(new SqlParameter("@user", SqlDbType.NVarChar)).Value = provider.ModifiedBy;
                cmd.Parameters.Add(new SqlParameter("@version", SqlDbType.NVarChar)).Value = _ksVersion;

                // The procedure's scalar, when it returns one, is taken as the provider id. When it
                // returns none, the caller's id is kept.
                object providerID = cmd.ExecuteScalar();
                // Example: if the procedure selects 17, provider.ID becomes 17 and 17 is returned.
                // A DBNull or empty result returns whatever ID the caller passed in.
                if (providerID != null && providerID != DBNull.Value) { provider.ID = Convert.ToInt32(providerID); }
                return provider.ID;
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                // The error is already in the log when the caller sees the exception.
                throw e;
            }
            finally
            {
                // This runs on both paths. When the null-provider check threw, sqlConn is still
                // null at this point.
                KSSQLHelper.CloseSQLConnection(sqlConn);
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Writes an SMS's status, attempt count and a free-text description through
        /// updateSMSStatus, stamping the change with user "E" and the current local time. Any
        /// failure, including a null sms throwing inside the try, is logged and swallowed. The
        /// caller cannot tell from the return whether the update was stored.
        /// </summary>
        public void UpdateSMSStatus(SMS sms, String message)
        {
            string methodName = "UpdateSMSStatus";

            _logger.EntryMessage(_className, methodName);
            SqlConnection sqlConn = null;

            try
            {
                sqlConn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.updateSMSStatus", sqlConn);

                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = sms.Id;
                cmd.Parameters.Add(new SqlParameter("@status_id", SqlDbType.Int)).Value = sms.Status;
                cmd.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar)).Value = message;
                cmd.Parameters.Add(new SqlParameter("@attempts", SqlDbType.Int)).Value = sms.SendAttempts;
                cmd.Parameters.Add(new SqlParameter("@changed_user", SqlDbType.NVarChar)).Value = "E";
                // DateTime.Now reads the local clock of the machine running this code, not UTC.
                cmd.Parameters.Add(new SqlParameter("@changed_dt", SqlDbType.DateTime)).Value = DateTime.Now;
                cmd.Parameters.Add(new SqlParameter("@changed_version", SqlDbType.NVarChar)).Value = _ksVersion;

                cmd.ExecuteNonQuery();
                return;
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                return;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConn);
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Deletes a provider by id and returns ExecuteNonQuery's result. With SqlCommand that
        /// result is the affected-row count, or -1 if the procedure suppresses row counts, so zero
        /// or -1 does not by itself mean the id was missing.
        /// </summary>
        public int DeleteSMSProvider(int providerID)
        {
            string methodName = "DeleteSMSProvider";
            _logger.EntryMessage(_className, methodName);
            int returnValue;
            SqlConnection sqlConn = null;
            try
            {
                sqlConn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.deleteSMSProvider", sqlConn);
                cmd.Parameters.Add(new SqlParameter("@provider_id", SqlDbType.Int)).Value = providerID;
                returnValue = cmd.ExecuteNonQuery();
                return returnValue;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConn);
                _logger.ExitMessage(_className, methodName);
            }
        }




        /// <summary>
        /// Lists SMS providers by passing both users' ids to getSMSListForKSUser; any filtering
        /// happens in the procedure. Each row also carries an is_selected flag. The result is an
        /// empty list rather than null when no rows come back. A null user throws, and the
        /// exception is logged and rethrown.
        /// </summary>
        public List<SMSProvider> GetSMSAccountsForKSUser(KSUser loggedInUser, KSUser selectedUser)
        {
            string method_name = "GetSMSAccountsForKSUser";
            _logger.EntryMessage(_className, method_name);
            List<SMSProvider> providerList = new List<SMSProvider>();
            SqlDataReader sqlReader = null;
            SqlConnection sqlConn = null;

            try
            {
                sqlConn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getSMSListForKSUser", sqlConn);
                cmd.Parameters.Add("@loggedInUserID", SqlDbType.Int).Value = loggedInUser.Id;
                cmd.Parameters.Add("@selectedUserID", SqlDbType.Int).Value = selectedUser.Id;
                sqlReader = cmd.ExecuteReader();
                // When there are no rows, the using block is skipped and the reader is closed only
                // by the finally block.
                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            SMSProvider provider = new SMSProvider();
                            provider.ID = readInt(sqlReader, "provider_id", -1);
                            // The raw integer is cast straight to SMSProviderType, and a C# enum
                            // cast does not check range. An unexpected value, or the -1 fallback,
                            // becomes an enum value that may have no named member rather than
                            // causing an error.
                            provider.SMSType = (SMSProviderType)readInt(sqlReader, "provider_type", -1);
                            provider.Description = readString(sqlReader, "provider_description", "");
                            provider.AccountSID = readString(sqlReader, "provider_SID", "");
                            provider.AuthToken = readString(sqlReader, "provider_Auth", "");
                            provider.Active = readBoolean(sqlReader, "provider_active", false);
                            provider.CreateDate = readDateTime(sqlReader, "created_dt");
                            provider.CreatedBy = readString(sqlReader, "created_user", "");
                            provider.ModifiedDate = readDateTime(sqlReader, "changed_dt");
                            provider.ModifiedBy = readString(sqlReader, "changed_user", "");
                            provider.Created_version = readString(sqlReader, "created_version", "");
                            provider.Modified_version = readString(sqlReader, "changed_version", "");
                            // A provider counts as selected only when is_selected reads exactly 1;
                            // any other value, or the -1 fallback, gives false.
                            provider.IsSelected = (readInt(sqlReader, "is_selected", -1) == 1) ? true : false;

                            providerList.Add(provider);
                        }
                    }
                }
                return providerList;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, method_name, ex);
                throw ex;
            }
            finally
            {
                // The using block has already disposed the reader on the normal path, and closing
                // a closed SqlDataReader again does nothing. This line matters when HasRows was
                // false or an exception was thrown before the using block.
                if (sqlReader != null) { sqlReader.Close(); }
                KSSQLHelper.CloseSQLConnection(sqlConn);
                _logger.ExitMessage(_className, method_name);
            }
        }

        /// <summary>
        /// Loads one provider by id into a single new SMSProvider. When no row matches, the
        /// default-constructed object is returned rather than null, so callers must check its
        /// fields, not the reference. If several rows came back, each would overwrite the same
        /// object and the last would win. IsSelected is never read here.
        /// </summary>
        public SMSProvider GetSMSProvidersById(int id)
        {
            string method_name = "GetListOfSMSProviders";
            _logger.EntryMessage(_className, method_name);
            SMSProvider provider = new SMSProvider();
            SqlDataReader sqlReader = null;
            SqlConnection sqlConn = null;
            try
            {
                sqlConn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getSMSProviderById", sqlConn);
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = id;
                sqlReader = cmd.ExecuteReader();
                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            provider.ID = readInt(sqlReader, "provider_id", -1);
                            provider.SMSType = (SMSProviderType)readInt(sqlReader, "provider_type", -1);
                            provider.Description = readString(sqlReader, "provider_description", "");
                            provider.AccountSID = readString(sqlReader, "provider_SID", "");
                            provider.AuthToken = readString(sqlReader, "provider_Auth", "");
                            provider.Active = readBoolean(sqlReader, "provider_active", false);
                            provider.CreateDate = readDateTime(sqlReader, "created_dt");
                            provider.CreatedBy = readString(sqlReader, "created_user", "");
                            provider.ModifiedDate = readDateTime(sqlReader, "changed_dt");
                            provider.ModifiedBy = readString(sqlReader, "changed_user", "");
                            provider.Created_version = readString(sqlReader, "created_version", "");
                            provider.Modified_version = readString(sqlReader, "changed_version", "");
                        }
                    }
                }
                return provider;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, method_name, ex);
                throw ex;
            }
            finally
            {
                if (sqlReader != null) { sqlReader.Close(); }
                KSSQLHelper.CloseSQLConnection(sqlConn);
                _logger.ExitMessage(_className, method_name);
            }
        }

        /// <summary>
        /// Loads queued messages from getListOfSMS, handing maxAttempts to the procedure. For every
        /// row it makes two further lookups: the package through _packageDAO and the provider
        /// through GetSMSProvidersById, which opens its own connection. A failure in either lookup
        /// is caught here, logged and rethrown, and the whole list is discarded.
        /// </summary>
        public List<SMS> GetListOfSMS(int maxAttempts)
        {
            string method_name = "GetListOfSMS";
            _logger.EntryMessage(_className, method_name);
            List<SMS> smsList = new List<SMS>();
            SqlDataReader sqlReader = null;
            SqlConnection sqlConn = null;
            try
            {
                sqlConn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getListOfSMS", sqlConn);
                cmd.Parameters.Add(new SqlParameter("@maxAttempts", SqlDbType.Int)).Value = maxAttempts;
                sqlReader = cmd.ExecuteReader();
                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            SMS sms = new SMS();
                            sms.Id = readInt(sqlReader, "id", -1);
                            sms.Description = readString(sqlReader, "description", "");
                            sms.Number = readString(sqlReader, "number", "");
                            sms.SenderNumber = readString(sqlReader, "sender_number", "");
                            // SendAttempts is the value that UpdateSMSStatus and SaveUpdateSMS
                            // later write back through @attempts.
                            sms.SendAttempts = readInt(sqlReader, "attempts", -1);
                            sms.Status = readInt(sqlReader, "status", -1);
                            sms.Section = readInt(sqlReader, "section", -1);
                            sms.SectionId = readInt(sqlReader, "section_id", -1);
                            sms.PackageId = readInt(sqlReader, "package_id", -1);
                            // PackageId is read on the line above, so whatever readInt produced
                            // there, including the -1 fallback, is what GetPackageById receives.
                            sms.SMSPackage = this._packageDAO.GetPackageById(sms.PackageId);
                            sms.TargetSection = readInt(sqlReader, "target_section", -1);
                            sms.TargetId = readInt(sqlReader, "target_id", -1);
                            sms.SMSId = readInt(sqlReader, "sms_id", -1);
                            // The sms_id column is used as a provider id here. An unmatched id
                            // yields a default SMSProvider, not null, so Definition is never null
                            // on this path.
                            sms.Definition = this.GetSMSProvidersById(sms.SMSId);
                            sms.SmsWait = readBoolean(sqlReader, "sms_wait", false);
                            smsList.Add(sms);
                        }
                    }
                }
                return smsList;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, method_name, ex);
                throw ex;
            }
            finally
            {
                if (sqlReader != null) { sqlReader.Close(); }
                KSSQLHelper.CloseSQLConnection(sqlConn);
                _logger.ExitMessage(_className, method_name);
            }
        }

        /// <summary>
        /// Returns the scalar from countPendingSMSs as an int. Convert.ToInt32 turns a null result
        /// (no row at all) into 0 but throws on DBNull, and that exception is logged and rethrown.
        /// </summary>
        public int CountPendingSMSs(int maxAttempts)
        {
            String methodName = "CountPendingSMSs";
            int returnValue = -1;
            SqlConnection sqlConn = null;
            try
            {
                _logger.EntryMessage(_className, methodName);

                sqlConn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.countPendingSMSs", sqlConn);
                cmd.Parameters.Add(new SqlParameter("@maxAttempts", SqlDbType.Int)).Value = maxAttempts;

                returnValue = Convert.ToInt32(cmd.ExecuteScalar());

                return returnValue;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConn);
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Saves a queued SMS through saveUpdateSMS and returns its id. For a new message, the id
        /// sent is forced to -1 and then replaced by the procedure's scalar. For an existing
        /// message, the scalar is converted but not used, and the original Id is returned. The
        /// conversion still throws on a DBNull result in both cases.
        /// </summary>
        public int SaveUpdateSMS(SMS sms)
        {
            string methodName = "SaveUpdateSMS";

            _logger.EntryMessage(_className, methodName);
            SqlConnection sqlConn = null;

            try
            {
                if (sms == null)
                {
                    throw new Exception("SMS is null in SaveUpdateSMS");
                }

                sqlConn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.saveUpdateSMS", sqlConn);

                // The flag is bound before the id reset below, so a new message always reaches the
                // procedure with both this flag and an id of -1.
                cmd.Parameters.Add(new SqlParameter("@isNew", SqlDbType.Int)).Value = sms.IsNew;

                // Example: a new SMS carrying Id 42 is sent as -1; if the procedure returns 105,
                // sms.Id becomes 105 and 105 is returned.
                if (sms.IsNew) { sms.Id = -1; }
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = sms.Id;

                cmd.Parameters.Add(new SqlParameter("@complete", SqlDbType.Bit)).Value = sms.Complete;
                cmd.Parameters.Add(new SqlParameter("@status", SqlDbType.Int)).Value = sms.Status;
                cmd.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar)).Value = sms.Description;
                cmd.Parameters.Add(new SqlParameter("@section", SqlDbType.Int)).Value = sms.Section;
                cmd.Parameters.Add(new SqlParameter("@section_id", SqlDbType.Int)).Value = sms.SectionId;
                cmd.Parameters.Add(new SqlParameter("@package_id", SqlDbType.Int)).Value = sms.PackageId;
                cmd.Parameters.Add(new SqlParameter("@target_section", SqlDbType.Int)).Value = sms.TargetSection;
                cmd.Parameters.Add(new SqlParameter("@target_id", SqlDbType.Int)).Value = sms.TargetId;
                cmd.Parameters.Add(new SqlParameter("@sms_id", SqlDbType.Int)).Value = sms.SMSId;
                cmd.Parameters.Add(new SqlParameter("@sender_number", SqlDbType.NVarChar)).Value = sms.SenderNumber;
                cmd.Parameters.Add(new SqlParameter("@number", SqlDbType.NVarChar)).Value = sms.Number;
                cmd.Parameters.Add(new SqlParameter("@attempts", SqlDbType.Int)).Value = sms.SendAttempts;
                // ModifiedBy and CreatedBy pass through the inherited SetValue before binding; the
                // other string fields are bound as they are.
                cmd.Parameters.Add(new SqlParameter("@changed_user", SqlDbType.NVarChar)).Value = SetValue(sms.ModifiedBy);
                cmd.Parameters.Add(new SqlParameter("@created_user", SqlDbType.NVarChar)).Value = SetValue(sms.CreatedBy);
                // The changed and created version parameters both receive the running _ksVersion.
                cmd.Parameters.Add(new SqlParameter("@changed_version", SqlDbType.NVarChar)).Value = _ksVersion;
                cmd.Parameters.Add(new SqlParameter("@created_version", SqlDbType.NVarChar)).Value = _ksVersion;
                cmd.Parameters.Add(new SqlParameter("@sms_wait", SqlDbType.Bit)).Value = sms.SmsWait;

                int id = Convert.ToInt32(cmd.ExecuteScalar());
                if (sms.IsNew) { sms.Id = id; }

                return sms.Id;
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConn);
                _logger.ExitMessage(_className, methodName);
            }
        }


        /// <summary>
        /// GetPendingSMS, GetSentSMS and GetErrorSMS each fix the monitorType string and add entry
        /// and exit logging around GetMonitorSMS. They inherit its behaviour of returning a
        /// possibly partial list instead of throwing.
        /// </summary>
        public List<SMS> GetPendingSMS(int user_id, DateTime startDate, DateTime endDate)
        {
            string methodname = "GetPendingSms";
            _logger.EntryMessage(_className, methodname);
            List<SMS> returnList = this.GetMonitorSMS(user_id, "Pending", startDate, endDate);
            _logger.ExitMessage(_className, methodname);
            return returnList;
        }

        public List<SMS> GetSentSMS(int user_id, DateTime startDate, DateTime endDate)
        {
            string methodName = "GetSentSMS";
            _logger.EntryMessage(_className, methodName);
            List<SMS> returnList = this.GetMonitorSMS(user_id, "Sent", startDate, endDate);
            _logger.ExitMessage(_className, methodName);
            return returnList;
        }

        public List<SMS> GetErrorSMS(int user_id, DateTime startDate, DateTime endDate)
        {
            string methodName = "GetErrorSMS";
            _logger.EntryMessage(_className, methodName);
            List<SMS> returnList = this.GetMonitorSMS(user_id, "Error", startDate, endDate);
            _logger.ExitMessage(_className, methodName);
            return returnList;
        }

        /// <summary>
        /// Reads monitor rows from getMonitorSMS for one user, one type string and a date range. On
        /// any error it logs ex.ToString() and returns the list built so far. A failure during the
        /// read gives a partial list, and one at connect time gives an empty list, with no
        /// exception in either case.
        /// </summary>
        public List<SMS> GetMonitorSMS(int user_id, string monitorType, DateTime startDate, DateTime endDate)
        {

            string methodname = "GetErrorSMS";
            _logger.EntryMessage(_className, methodname);
            List<SMS> returnList = new List<SMS>();
            SqlDataReader sqlReader = null;
            SqlConnection sqlConn = null;
            try
            {
                sqlConn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getMonitorSMS", sqlConn);
                cmd.Parameters.Add("@type", SqlDbType.NVarChar).Value = monitorType;
                cmd.Parameters.Add("@user_id", SqlDbType.Int).Value = user_id;
                cmd.Parameters.Add("@startDate", SqlDbType.DateTime).Value = startDate;
                cmd.Parameters.Add("@endDate", SqlDbType.DateTime).Value = endDate;

                sqlReader = cmd.ExecuteReader();
                if (sqlReader.HasRows)
                {
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            SMS sms = new SMS();
                            sms.Id = readInt(sqlReader, "smsID", -1);
                            sms.SenderNumber = readString(sqlReader, "senderNumber", "");
                            sms.Number = readString(sqlReader, "receiverNumber", "");
                            // The smsMessage column fills both sms.SMSMessage and, below, the
                            // package's SMS_Message.
                            sms.SMSMessage = readString(sqlReader, "smsMessage", "");
                            sms.Status = readInt(sqlReader, "status", -1);
                            sms.Description = readString(sqlReader, "description", "");
                            sms.CreateDate = readDateTime(sqlReader, "createdDate");
                            sms.ModifiedDate = readDateTime(sqlReader, "changedDate");
                            sms.ModifiedBy = readString(sqlReader, "changedBy", "");
                            sms.CreatedBy = readString(sqlReader, "username", "");
                            sms.Complete = readBoolean(sqlReader, "complete", false);
                            // Application and SMSPackage are built only from this row's columns.
                            // Unlike GetListOfSMS, no package or provider lookup is made, so their
                            // other fields keep their defaults.
                            sms.Application = new KS_Application();
                            sms.Application.Id = readInt(sqlReader, "applicationID", -1);
                            sms.Application.Text = readString(sqlReader, "applicationName", "");
                            sms.SMSPackage = new Package();
                            sms.SMSPackage.Event = readString(sqlReader, "eventName", "");
                            sms.SMSPackage.SMS_Message = readString(sqlReader, "smsMessage", "");
                            returnList.Add(sms);
                        }
                    }
                }
                return returnList;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodname, ex.ToString());
                return returnList;
            }
            finally
            {
                if (sqlReader != null) { sqlReader.Close(); }
                KSSQLHelper.CloseSQLConnection(sqlConn);
                _logger.ExitMessage(_className, methodname);
            }
        }

        /// <summary>
        /// Saves edits to a monitor row through saveUpdateMonitorRow: the completion flag, receiver
        /// number and message text, stamped with the user's id and name. It returns the procedure's
        /// scalar as an int, or 0 when no row comes back. A null smsDelivery or user throws after
        /// the connection is opened; the exception is logged and rethrown, and finally still closes
        /// the connection.
        /// </summary>
        public int UpdateSMSDeliveryMonitorRow(SMS smsDelivery, int type, KSUser user)
        {
            string methodName = "UpdateSMSDeliveryMonitorRow";
            int returnValue = -1;
            SqlConnection sqlConn = null;
            try
            {
                _logger.EntryMessage(_className, methodName);

                sqlConn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.saveUpdateMonitorRow", sqlConn);
                cmd.Parameters.Add("@type", SqlDbType.Int).Value = type;
                cmd.Parameters.Add("@complete", SqlDbType.Bit).Value = smsDelivery.Complete;
                cmd.Parameters.Add("@user_id", SqlDbType.Int).Value = user.Id;
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = smsDelivery.Id;
                cmd.Parameters.Add("@changed_user", SqlDbType.NVarChar).Value = user.UserName;
                cmd.Parameters.Add("@smsReceiverNumber", SqlDbType.NChar).Value = smsDelivery.Number;
                cmd.Parameters.Add("@smsText", SqlDbType.NText).Value = smsDelivery.SMSMessage;

                returnValue = Convert.ToInt32(cmd.ExecuteScalar());

                return returnValue;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConn);
                _logger.ExitMessage(_className, methodName);
            }

        }

        /// <summary>
        /// Asks retryMonitorRow to act on a monitor row by id, type and user, and returns the
        /// scalar as an int. A null user throws only after the connection is opened, and the
        /// finally block still closes it.
        /// </summary>
        public int RetrySMSDeliveryMonitorRow(int smsMonitorId, int type, KSUser user)
        {
            string methodName = "RetrySMSDeliveryMonitorRow";
            int returnValue = -1;
            SqlConnection sqlConn = null;
            try
            {
                _logger.EntryMessage(_className, methodName);

                sqlConn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.retryMonitorRow", sqlConn);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = smsMonitorId;
                cmd.Parameters.Add("@type", SqlDbType.Int).Value = type;
                cmd.Parameters.Add("@user_id", SqlDbType.Int).Value = user.Id;

                returnValue = Convert.ToInt32(cmd.ExecuteScalar());

                return returnValue;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConn);
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Deletes delivery records listed in a comma-separated id string. It sends all ids to
        /// deleteSMSDeliveryRecords as one table-valued parameter and returns ExecuteNonQuery's row
        /// count. Null, empty or blank input throws before any connection is made.
        /// </summary>
        public int DeleteSMSDeliveryRecords(string idsToDelete)
        {
            string methodName = "DeleteSMSDeliveryRecords";
            int returnValue = -1;
            SqlConnection sqlConn = null;
            try
            {
                _logger.EntryMessage(_className, methodName);

                if (string.IsNullOrWhiteSpace(idsToDelete))
                {
                    throw new Exception("Event Id is not a valid number.");
                }

                List<string> listIds = idsToDelete.Split(',').ToList();
                DataTable dtEmails = new DataTable();

                if (listIds.Count > 0)
                {
                    dtEmails.Columns.Add("id", typeof(int));
                    for (int i = 0; i < listIds.Count(); i++)
                    {
                        // Each piece must parse as an int. Example: "3, 7,12" gives rows 3, 7 and
                        // 12, because surrounding spaces are accepted. "3,,7" or "3,x" throws
                        // FormatException here, before anything is sent, so nothing is deleted.
                        dtEmails.Rows.Add(Convert.ToInt32(listIds[i]));
                    }
                }

                sqlConn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.deleteSMSDeliveryRecords", sqlConn);
                // AddWithValue with a DataTable creates a structured (table-valued) parameter, so
                // the single int column named id has to match the procedure's table type.
                cmd.Parameters.AddWithValue("@idsToDelete", dtEmails);

                returnValue = cmd.ExecuteNonQuery();

                return returnValue;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConn);
                _logger.ExitMessage(_className, methodName);
            }
        }


    }
}
