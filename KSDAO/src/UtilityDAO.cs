/*
 * Runs SQL Server stored procedures for version lookup, parameter settings, module switching,
 * status and message updates, and date-bounded purges of outbound and related tables, plus a few
 * pure string and password converters. Most database methods share one shape: log entry, get a
 * connection from KSSQLHelper using the inherited _connectionString, build and execute a command,
 * log any error, then close the connection and log exit in finally. The two read methods,
 * GetKSVersion and GetParamSettingsByKey, log and rethrow failures, while every write and cleanup
 * method logs and swallows them, so their callers never see an error. cleanUpOTTables opens a
 * single connection and hands it through a fixed sequence of per-table cleanup methods, none of
 * which closes it. GetOEMConfiguration layers application settings over the database parameter
 * table.
 */
using KSContracts;
using KSContracts.KSDAO;
using MitaVel;
using GarbeTec;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Web;


namespace KSDAO
{
    /// <summary>
    /// Relies on _logger, _className, _connectionString and _ksVersion, none of which is declared
    /// here, so they come from KSDAOBase; the class is used through IUtilityDAO.
    /// </summary>
    public class UtilityDAO : KSDAOBase, IUtilityDAO
    {

        #region CONSTRUCTOR

        /// <summary>
        /// The logger is handed to the base class, which stores it as _logger for every method
        /// below.
        /// </summary>
        public UtilityDAO(IKSLogger logger)
            : base(logger)
        {
            // Every Entry, Exit, Debug and Error call passes _className, so this label is what
            // identifies this class in the log.
            this._className = "UtilityDAO";
        }

        #endregion

        /// <summary>
        /// Calls dbo.getKSVersion with no parameters; when no rows come back the freshly
        /// constructed KSVersion is returned untouched, and a database failure is logged and
        /// rethrown.
        /// </summary>
        public KSVersion GetKSVersion()
        {
            string strMethodName = "GetKSVersion";
            _logger.EntryMessage(_className, strMethodName);
            KSVersion objKSVerion = new KSVersion();
            SqlDataReader objDataReader = null;
            SqlConnection con = null;

            try
            {
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.getKSVersion", con);
                objDataReader = objCommand.ExecuteReader();
                // When there are no rows the using block is skipped, so the finally block is what
                // closes the reader on that path and when an exception occurs after ExecuteReader.
                if (objDataReader.HasRows == true)
                {
                    using (objDataReader)
                    {
                        // Each row overwrites both properties, so with several rows the result
                        // holds only the last row's CODE and CODEVALUE.
                        while (objDataReader.Read())
                        {
                            // A NULL column arrives as DBNull, whose ToString gives an empty
                            // string, so Code and CodeValue are never set to null here.
                            objKSVerion.Code = objDataReader["CODE"].ToString();
                            objKSVerion.CodeValue = objDataReader["CODEVALUE"].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged here and then rethrown, unlike the write methods below, so callers must
                // handle database errors from this read; finally still closes everything first.
                this._logger.Error(this._className, strMethodName, ex);
                throw ex;

            }
            finally
            {
                // The reader stays null if getting the connection or command failed before
                // ExecuteReader ran.
                if (objDataReader != null)
                {
                    objDataReader.Close();
                }
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, strMethodName);
            }
            return objKSVerion;
        }

        /// <summary>
        /// Application settings win over the database: a key missing from config (AppSettings
        /// returns null) or set to an empty string falls through to the parameter table, so only a
        /// non-empty config value skips the database, and a database failure propagates since
        /// GetParamSettingsByKey rethrows.
        /// </summary>
        public string GetOEMConfiguration(string key)
        {
            string oEMConfiguration = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrEmpty(oEMConfiguration))
            {
                oEMConfiguration = GetParamSettingsByKey(key);
            }
            return oEMConfiguration;

        }

        //Function to get parameter setting
        public string GetParamSettingsByKey(string paramCode)
        {
            // Calls getParamSetting with paramCode and returns the codevalue column of the last
            // row read; with no rows the result stays an empty string rather than null.
            string strMethodName = "GetParamSettingsByKey";
            _logger.EntryMessage(_className, strMethodName);
            string value = string.Empty;

            SqlDataReader objDataReader = null;
            SqlConnection con = null;

            try
            {
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("getParamSetting", con);
                // The key is bound as an NVarChar parameter instead of being concatenated into the
                // command text.
                cmd.Parameters.Add("@paramCode", SqlDbType.NVarChar).Value = paramCode;
                objDataReader = cmd.ExecuteReader();

                if (objDataReader.HasRows == true)
                {
                    using (objDataReader)
                    {
                        while (objDataReader.Read())
                        {
                            // Like GetKSVersion, repeated rows overwrite each other, so duplicates
                            // for one paramCode resolve to whichever row the procedure returns
                            // last.
                            value = objDataReader["codevalue"].ToString();

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this._logger.Error(this._className, strMethodName, ex);
                // Rethrown after logging, so GetOEMConfiguration and other callers receive the
                // database exception.
                throw ex;
            }
            finally
            {
                if (objDataReader != null)
                {
                    objDataReader.Close();
                }
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, strMethodName);
            }
            return value;
        }

        /// <summary>
        /// Clear all modules.
        /// </summary>
        public void ClearAllModules()
        {
            // Runs dbo.clearAllModules with no parameters; the error is logged as text and not
            // rethrown, so a caller cannot tell whether the clear succeeded.
            string strMethodName = "ClearAllModules";
            _logger.EntryMessage(_className, strMethodName);

            SqlConnection con = null;

            try
            {
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.clearAllModules", con);
                objCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                this._logger.Error(this._className
                    , strMethodName
                    , ex.ToString()
                );
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                this._logger.ExitMessage(this._className, strMethodName);
            }
        }

        /// <summary>
        /// Enable Module.
        /// </summary>
        /// <param name="moduleID"></param>
        public void EnableModule(int moduleID)
        {
            // Runs dbo.enableModule with moduleID bound to @Id; no entry message is logged, only
            // the exit message in finally, and failures are logged and swallowed.
            string strMethodName = "EnableModule";

            SqlConnection con = null;

            try
            {
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.enableModule", con);
                objCommand.Parameters.Add(new SqlParameter("@Id", SqlDbType.Int)).Value = moduleID;
                objCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                this._logger.ExitMessage(this._className, strMethodName);
            }
        }

        /// <summary>
        /// Update  status.
        /// </summary>
        /// <param name="objStatus"></param>
        public void UpdateStatus(Status objStatus)
        {
            // Records a status row through dbo.updateStatus, combining fields of objStatus with
            // the inherited _ksVersion and facts about the process running this code; failures are
            // logged and swallowed.
            string strMethodName = "UpdateStatus";
            _logger.EntryMessage(_className, strMethodName);
            SqlConnection con = null;

            try
            {
                con = KSSQLHelper.GetSqlConnection(_connectionString);

                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.updateStatus", con);
                // @CHANGED_VERSION comes from the inherited _ksVersion, not from objStatus.
                objCommand.Parameters.Add(new SqlParameter("@CHANGED_VERSION", SqlDbType.NVarChar)).Value = _ksVersion;
                objCommand.Parameters.Add(new SqlParameter("@CURRENT", SqlDbType.NVarChar)).Value = objStatus.Current;
                // Description falls back to Current only when it is null: Current "Running" with
                // Description null sends "Running", but an empty Description is sent as an empty
                // string.
                string des = (objStatus.Description == null) ? objStatus.Current : objStatus.Description;
                // Machine and user names describe the process executing this DAO, not the user
                // named in objStatus.ModifiedBy.
                objCommand.Parameters.Add(new SqlParameter("@COMPUTERNAME", SqlDbType.NVarChar)).Value = Environment.MachineName;
                objCommand.Parameters.Add(new SqlParameter("@USERNAME", SqlDbType.NVarChar)).Value = Environment.UserName;
                // Only the major version number is sent, so an OS at 10.0.x is recorded as "10";
                // the platform is the enum name, such as "Win32NT".
                objCommand.Parameters.Add(new SqlParameter("@OSVERSION", SqlDbType.NVarChar)).Value = Environment.OSVersion.Version.Major.ToString();
                objCommand.Parameters.Add(new SqlParameter("@OSPLATFORM", SqlDbType.NVarChar)).Value = Environment.OSVersion.Platform.ToString();
                objCommand.Parameters.Add(new SqlParameter("@DESCRIPTION", SqlDbType.NVarChar)).Value = des;
                // The timestamp is local server time from DateTime.Now, not UTC.
                objCommand.Parameters.Add(new SqlParameter("@CHANGED_DT", SqlDbType.DateTime)).Value = DateTime.Now;
                objCommand.Parameters.Add(new SqlParameter("@CHANGEDUSER", SqlDbType.NVarChar)).Value = objStatus.ModifiedBy;
                objCommand.Parameters.Add(new SqlParameter("@SERVERID", SqlDbType.Int)).Value = objStatus.ServerId;
                objCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        /// <summary>
        /// Function to delete the OUT_ Table Rows 
        /// </summary>
        /// <param name="requiredDate"></param>
        public void cleanUpOUTTables(DateTime requiredDate)
        {
            // Purges rows older than requiredDate across the outbound and related tables by
            // calling the per-table methods in a fixed order over one connection.
            string strMethodName = "cleanUpOUTTables";
            _logger.EntryMessage(_className, strMethodName);
            // The connection is taken before the try block, so a failure to connect goes straight
            // to the caller: it is not logged here and no exit message is written.
            SqlConnection con = KSSQLHelper.GetSqlConnection(_connectionString);

            try
            {

                // Each per-table method catches and logs its own exceptions, so one failing
                // procedure does not stop the later ones; the outer catch only sees errors raised
                // outside those methods.
                cleanUpOUTSQL(requiredDate, con);
                cleanUpOUTPAGE(requiredDate, con);
                cleanUpOUTFAX(requiredDate, con);
                cleanUpOUTREPORT(requiredDate, con);
                cleanUpOUTCOPY(requiredDate, con);
                cleanUpOUTACTION(requiredDate, con);
                cleanUpOUTEMAIL(requiredDate, con);
                cleanUpOUTIM(requiredDate, con);
                cleanUpOUTWebcast(requiredDate, con);
                CleanUpOutSms(requiredDate, con);
                cleanUpNotified(requiredDate, con);
                cleanUpPackage(requiredDate, con);
                // The orphan-package procedure takes no date, so this step is not bounded by
                // requiredDate; it runs after cleanUpPackage and before cleanUpAttachment in this
                // sequence.
                CleanUpOrphanPackages(con);
                cleanUpAttachment(requiredDate, con);

            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                // The shared connection is closed only here, after every step has run, since none
                // of the per-table methods close it.
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        /// <summary>
        /// Function to delete the OUT_SQL Rows 
        /// </summary>
        /// <param name="requiredDate"></param>
        /// <param name="con"></param>
        public void cleanUpOUTSQL(DateTime requiredDate, SqlConnection con)
        {
            // Runs dbo.cleanUpOutSQL on the caller's connection with requiredDate as @ReqDate and
            // logs the affected-row count at debug level; it does not open or close the
            // connection, so a caller must supply one that is ready to use.
            string strMethodName = "cleanUpOUTSQL";
            _logger.EntryMessage(_className, strMethodName);
            int returnValue = 0;
            try
            {
                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.cleanUpOutSQL", con);
                objCommand.Parameters.Add(new SqlParameter("@ReqDate", SqlDbType.DateTime)).Value = requiredDate;
                // The current timeout is passed to GetDefaultCommandTimeout and replaced by its
                // result; methods without this line keep whatever timeout GetSqlCommand gave the
                // command.
                objCommand.CommandTimeout = GetDefaultCommandTimeout(objCommand.CommandTimeout);
                // For a stored procedure ExecuteNonQuery returns the affected rows summed over its
                // statements, or -1 when the procedure reports no counts, so the logged number can
                // be -1.
                returnValue = objCommand.ExecuteNonQuery();
                this._logger.Debug(_className, strMethodName, "Number of Rows deleted in out_sql are" + returnValue.ToString());
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, which lets cleanUpOUTTables continue with the
                // next table.
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        /// <summary>
        /// Function to delete the OUT_PAGE Rows 
        /// </summary>
        /// <param name="requiredDate"></param>
        /// <param name="con"></param>
        public void cleanUpOUTPAGE(DateTime requiredDate, SqlConnection con)
        {
            // Same pattern against dbo.cleanUpOutPage, but without the timeout override, so a long
            // purge here is bound by the command's existing timeout.
            string strMethodName = "cleanUpOUTPAGE";
            _logger.EntryMessage(_className, strMethodName);
            int returnValue = 0;
            try
            {
                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.cleanUpOutPage", con);
                objCommand.Parameters.Add(new SqlParameter("@ReqDate", SqlDbType.DateTime)).Value = requiredDate;
                returnValue = objCommand.ExecuteNonQuery();
                this._logger.Debug(_className, strMethodName, "Number of Rows deleted in out_page are" + returnValue.ToString());
            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        /// <summary>
        /// Calls dbo.cleanUpOutFax on the shared connection; like cleanUpOUTPAGE it leaves the
        /// command timeout as GetSqlCommand set it.
        /// </summary>
        public void cleanUpOUTFAX(DateTime requiredDate, SqlConnection con)
        {
            string strMethodName = "cleanUpOUTFAX";
            _logger.EntryMessage(_className, strMethodName);
            int returnValue = 0;
            try
            {

                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.cleanUpOutFax", con);
                objCommand.Parameters.Add(new SqlParameter("@ReqDate", SqlDbType.DateTime)).Value = requiredDate;
                returnValue = objCommand.ExecuteNonQuery();
                this._logger.Debug(_className, strMethodName, "Number of Rows deleted in out_fax are" + returnValue.ToString());
            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        /// <summary>
        /// Calls dbo.cleanUpOutReport with requiredDate and the adjusted timeout from
        /// GetDefaultCommandTimeout.
        /// </summary>
        public void cleanUpOUTREPORT(DateTime requiredDate, SqlConnection con)
        {
            string strMethodName = "cleanUpOUTREPORT";
            _logger.EntryMessage(_className, strMethodName);
            int returnValue = 0;
            try
            {
                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.cleanUpOutReport", con);
                objCommand.Parameters.Add(new SqlParameter("@ReqDate", SqlDbType.DateTime)).Value = requiredDate;
                objCommand.CommandTimeout = GetDefaultCommandTimeout(objCommand.CommandTimeout);
                returnValue = objCommand.ExecuteNonQuery();
                this._logger.Debug(_className, strMethodName, "Number of Rows deleted in out_reports are" + returnValue.ToString());
            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        /// <summary>
        /// Calls dbo.cleanUpOutCopy with requiredDate and the adjusted timeout; errors stay inside
        /// this method.
        /// </summary>
        public void cleanUpOUTCOPY(DateTime requiredDate, SqlConnection con)
        {
            string strMethodName = "cleanUpOUTCOPY";
            _logger.EntryMessage(_className, strMethodName);
            int returnValue = 0;
            try
            {
                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.cleanUpOutCopy", con);
                objCommand.Parameters.Add(new SqlParameter("@ReqDate", SqlDbType.DateTime)).Value = requiredDate;
                objCommand.CommandTimeout = GetDefaultCommandTimeout(objCommand.CommandTimeout);
                returnValue = objCommand.ExecuteNonQuery();
                this._logger.Debug(_className, strMethodName, "Number of Rows deleted in out_copy are" + returnValue.ToString());
            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        /// <summary>
        /// Calls dbo.cleanUpOutAction with requiredDate and the adjusted timeout, logging the
        /// returned count.
        /// </summary>
        public void cleanUpOUTACTION(DateTime requiredDate, SqlConnection con)
        {
            string strMethodName = "cleanUpOUTACTION";
            _logger.EntryMessage(_className, strMethodName);
            int returnValue = 0;
            try
            {
                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.cleanUpOutAction", con);
                objCommand.Parameters.Add(new SqlParameter("@ReqDate", SqlDbType.DateTime)).Value = requiredDate;
                objCommand.CommandTimeout = GetDefaultCommandTimeout(objCommand.CommandTimeout);
                returnValue = objCommand.ExecuteNonQuery();
                this._logger.Debug(_className, strMethodName, "Number of Rows deleted in out_action are" + returnValue.ToString());
            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        /// <summary>
        /// Calls dbo.cleanUpOutEmail with requiredDate and the adjusted timeout on the connection
        /// owned by the caller.
        /// </summary>
        public void cleanUpOUTEMAIL(DateTime requiredDate, SqlConnection con)
        {
            string strMethodName = "cleanUpOUTEMAIL";
            _logger.EntryMessage(_className, strMethodName);
            int returnValue = 0;
            try
            {
                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.cleanUpOutEmail", con);
                objCommand.Parameters.Add(new SqlParameter("@ReqDate", SqlDbType.DateTime)).Value = requiredDate;
                objCommand.CommandTimeout = GetDefaultCommandTimeout(objCommand.CommandTimeout);
                returnValue = objCommand.ExecuteNonQuery();
                this._logger.Debug(_className, strMethodName, "Number of Rows deleted in out_email are" + returnValue.ToString());
            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        /// <summary>
        /// Calls dbo.cleanUpOutIM with requiredDate and no timeout adjustment.
        /// </summary>
        public void cleanUpOUTIM(DateTime requiredDate, SqlConnection con)
        {
            string strMethodName = "cleanUpOUTIM";
            _logger.EntryMessage(_className, strMethodName);
            int returnValue = 0;
            try
            {
                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.cleanUpOutIM", con);
                objCommand.Parameters.Add(new SqlParameter("@ReqDate", SqlDbType.DateTime)).Value = requiredDate;
                returnValue = objCommand.ExecuteNonQuery();
                this._logger.Debug(_className, strMethodName, "Number of Rows deleted in out_im are" + returnValue.ToString());
            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        /// <summary>
        /// Calls dbo.cleanUpOutWebCast with requiredDate and the adjusted timeout.
        /// </summary>
        public void cleanUpOUTWebcast(DateTime requiredDate, SqlConnection con)
        {
            string strMethodName = "cleanUpOUTWebcast";
            _logger.EntryMessage(_className, strMethodName);
            int returnValue = 0;
            try
            {
                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.cleanUpOutWebCast", con);
                objCommand.Parameters.Add(new SqlParameter("@ReqDate", SqlDbType.DateTime)).Value = requiredDate;
                objCommand.CommandTimeout = GetDefaultCommandTimeout(objCommand.CommandTimeout);
                returnValue = objCommand.ExecuteNonQuery();
                this._logger.Debug(_className, strMethodName, "Number of Rows deleted in out_webcast are" + returnValue.ToString());
            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        /// <summary>
        /// Calls dbo.cleanUpOutSms with requiredDate and the adjusted timeout; it runs after the
        /// webcast step in cleanUpOUTTables.
        /// </summary>
        public void CleanUpOutSms(DateTime requiredDate, SqlConnection con)
        {
            string strMethodName = "CleanUpOutSms";
            _logger.EntryMessage(_className, strMethodName);
            int returnValue = 0;
            try
            {
                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.cleanUpOutSms", con);
                objCommand.Parameters.Add(new SqlParameter("@ReqDate", SqlDbType.DateTime)).Value = requiredDate;
                objCommand.CommandTimeout = GetDefaultCommandTimeout(objCommand.CommandTimeout);
                returnValue = objCommand.ExecuteNonQuery();
                this._logger.Debug(_className, strMethodName, "Number of Rows deleted in out_sms are" + returnValue.ToString());
            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        /// <summary>
        /// Calls dbo.cleanUpNotified with requiredDate and no timeout adjustment.
        /// </summary>
        public void cleanUpNotified(DateTime requiredDate, SqlConnection con)
        {
            string strMethodName = "cleanUpNotified";
            _logger.EntryMessage(_className, strMethodName);
            int returnValue = 0;
            try
            {
                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.cleanUpNotified", con);
                objCommand.Parameters.Add(new SqlParameter("@ReqDate", SqlDbType.DateTime)).Value = requiredDate;
                returnValue = objCommand.ExecuteNonQuery();
                this._logger.Debug(_className, strMethodName, "Number of Rows deleted in notified table are" + returnValue.ToString());
            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        /// <summary>
        /// Calls dbo.cleanUpPackage with requiredDate and the adjusted timeout; it runs just before
        /// the orphan-package step in cleanUpOUTTables.
        /// </summary>
        public void cleanUpPackage(DateTime requiredDate, SqlConnection con)
        {
            string strMethodName = "cleanUpPackage";
            _logger.EntryMessage(_className, strMethodName);
            int returnValue = 0;
            try
            {
                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.cleanUpPackage", con);
                objCommand.Parameters.Add(new SqlParameter("@ReqDate", SqlDbType.DateTime)).Value = requiredDate;
                objCommand.CommandTimeout = GetDefaultCommandTimeout(objCommand.CommandTimeout);
                returnValue = objCommand.ExecuteNonQuery();
                this._logger.Debug(_className, strMethodName, "Number of Rows deleted in Package table are" + returnValue.ToString());
            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        public void CleanUpOrphanPackages(SqlConnection con)
        {
            string strMethodName = "CleanUpOrphanPackages";
            _logger.EntryMessage(_className, strMethodName);
            int returnValue = 0;
            try
            {
                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.cleanUpOrphanPackages", con);
                objCommand.CommandTimeout = GetDefaultCommandTimeout(objCommand.CommandTimeout);
                returnValue = objCommand.ExecuteNonQuery();
                this._logger.Debug(_className, strMethodName, "Number of orphan packages deleted :" + returnValue.ToString());
            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        /// <summary>
        /// Final step of cleanUpOUTTables, calling dbo.cleanUpAttachment with requiredDate and no
        /// timeout adjustment.
        /// </summary>
        public void cleanUpAttachment(DateTime requiredDate, SqlConnection con)
        {
            string strMethodName = "cleanUpAttachment";
            _logger.EntryMessage(_className, strMethodName);
            int returnValue = 0;
            try
            {
                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.cleanUpAttachment", con);
                objCommand.Parameters.Add(new SqlParameter("@ReqDate", SqlDbType.DateTime)).Value = requiredDate;
                returnValue = objCommand.ExecuteNonQuery();
                this._logger.Debug(_className, strMethodName, "Number of Rows deleted in attachment are" + returnValue.ToString());
            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        /// <summary>
        /// Opens its own connection and calls dbo.cleanUpLoginStatus for one user name with an
        /// expiry value read from configuration; failures, including a bad configuration value, are
        /// logged and swallowed.
        /// </summary>
        public void cleanUpLoginStatus(string username)
        {
            string strMethodName = "cleanUpLoginStatus";
            _logger.EntryMessage(_className, strMethodName);
            int returnValue = 0;

            SqlConnection con = null;

            try
            {
                int defaultExpireTime = 120;
                // A missing refreshTokenTime gives 120; "30" gives 30; a present but non-numeric
                // or empty value makes int.Parse throw, which is caught below, so the procedure is
                // not run at all.
                int expirationTime = (ConfigurationManager.AppSettings["refreshTokenTime"] != null) ? int.Parse(ConfigurationManager.AppSettings["refreshTokenTime"]) : defaultExpireTime;
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.cleanUpLoginStatus", con);
                // The expiry is sent as a plain integer, so its unit is whatever
                // dbo.cleanUpLoginStatus interprets it as.
                objCommand.Parameters.Add(new SqlParameter("@expiredTime", SqlDbType.Int)).Value = expirationTime;
                objCommand.Parameters.Add(new SqlParameter("@ksname", SqlDbType.NVarChar)).Value = username;
                returnValue = objCommand.ExecuteNonQuery();
                this._logger.Debug(_className, strMethodName, "Number of Rows deleted in attachment are" + returnValue.ToString());
            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        /// <summary>
        /// Update MsgDetails.
        /// </summary>
        /// <param name="objMsg"></param>
        public void UpdateMessageDetails(Message objMsg)
        {
            // Sends a server id and read flag from objMsg to dbo.updateMessageDetails on its own
            // connection; failures are logged and swallowed.
            string strMethodName = "UpdateMessageDetails";
            _logger.EntryMessage(_className, strMethodName);
            SqlConnection con = null;

            try
            {
                con = KSSQLHelper.GetSqlConnection(_connectionString);

                SqlCommand objCommand = KSSQLHelper.GetSqlCommand("dbo.updateMessageDetails", con);

                // The value is the string form of Server_ID placed in an Int parameter, so it must
                // parse as an integer when the command executes, or the call fails and the error
                // is only logged.
                objCommand.Parameters.Add(new SqlParameter("@SERVERID", SqlDbType.Int)).Value = objMsg.Server_ID.ToString();
                // Read is turned to text and back: Convert.ToBoolean accepts "True" or "False" in
                // any case, and any other text throws a FormatException that the catch below
                // absorbs.
                objCommand.Parameters.Add(new SqlParameter("@READ", SqlDbType.Bit)).Value = (Convert.ToBoolean(objMsg.Read.ToString()));
                objCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                this._logger.Error(_className, strMethodName, ex.ToString());
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, strMethodName);
            }
        }

        /// <summary>
        /// Function to change pass word format and encrpty with client in DB
        /// </summary>
        /// <param name="password"></param>
        public string ChangePasswordFormatToClient(string password)
        {
            // Works only in memory, with no database call, logging or error handling: the value is
            // decrypted with KSCrypt and re-encrypted with AESCryption, the mirror of
            // ChangePasswordFormatToDB, so decryption errors reach the caller.
            password = KSCrypt.DecryptPassword(password, false);
            password = AESCryption.EncryptStringAES(password, null, null);
            return password;
        }

        /// <summary>
        /// Function to change pass word format and encrpty with server in DB
        /// </summary>
        /// <param name="password"></param>
        public string ChangePasswordFormatToDB(string password)
        {
            // Reverses ChangePasswordFormatToClient: AES-decrypts with the same null arguments,
            // then encrypts with KSCrypt using the same false flag.
            password = AESCryption.DecryptStringAES(password, null, null);
            password = KSCrypt.EncryptPassword(password, false);

            return password;
        }

        /// <summary>
        /// Extracts the chart type from a parameter string whose segments are separated by two
        /// U+0001 characters, each segment holding a name and value separated by one. For "{type}"
        /// U+0001 "bar" U+0001 U+0001 "{title}" U+0001 "Sales" the first segment matches and "bar"
        /// becomes "Bar". The first segment containing "{type}" wins; a match with no single
        /// separator throws IndexOutOfRangeException, and null input throws.
        /// </summary>
        public static string GetChartType(string chartParameters)
        {
            string[] split = chartParameters.Split(new string[] {
                Convert.ToString('\x0001') + Convert.ToString('\x0001') }, StringSplitOptions.None);

            string type = string.Empty;
            foreach (string s in split)
            {
                if (s.IndexOf("{type}") != -1)
                {
                    type = s.Split('\x0001')[1].Trim();
                    break;
                }
            }

            // When no segment mentions "{type}" the empty string is returned without casing.
            if (!string.IsNullOrEmpty(type))
            {
                // A fixed en-US culture with user overrides off keeps the casing the same on any
                // server; ToTitleCase turns "line chart" into "Line Chart" but leaves an
                // all-capitals word such as "PIE" unchanged.
                CultureInfo idCulture = new CultureInfo("en-US", false);
                type = idCulture.TextInfo.ToTitleCase(type);
            }

            return type;
        }

        /// <summary>
        /// Gets the configuration connection properties.
        /// </summary>
        /// <param name="properties">The properties.</param>
        public List<ConfigConnectionProperty> GetConfigurationConnectionProperties(string properties)
        {
            // Parses text such as "host:db1;port:1433" into Key/Value pairs in input order; null
            // or empty input gives an empty list, and duplicate keys are all kept.
            var connectionProperties = new List<ConfigConnectionProperty>();
            if (!string.IsNullOrEmpty(properties))
            {
                var splittedText = properties.Split(';');
                foreach (var kpText in splittedText)
                {
                    // Parts are not trimmed, so " host : db1" keeps its spaces in both Key and
                    // Value.
                    var kpSplit = kpText.Split(':');
                    // Segments without a colon, including the empty one after a trailing
                    // semicolon, are skipped; "k:" still has two parts and is kept with an empty
                    // Value.
                    if (kpSplit.Length < 2)
                    {
                        continue;
                    }
                    ConfigConnectionProperty connectionProperty = new ConfigConnectionProperty
                    {
                        Key = kpSplit[0],
                        Value = kpSplit[1]
                    };
                    connectionProperties.Add(connectionProperty);
                }
            }
            return connectionProperties;
        }

    }//End of class
}//End of namespace
