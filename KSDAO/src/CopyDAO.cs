/*
 * Reads and writes copy and file-delivery records by running stored procedures. Each public method
 * opens its own connection through KSSQLHelper, runs one procedure with typed parameters, then
 * closes the connection and writes the exit log in a finally block. The two list readers turn rows
 * into CopyFile objects, putting a default value where a column is missing. Errors are handled in
 * two ways: some methods log and swallow the exception and return -1 or the list read so far, and
 * others log and rethrow. For FTP and SFTP copies, UpdateFileDeliveryMonitorRow first calls
 * GetEncryptLocation, which reads the stored location on a separate connection before the update
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using KSContracts;
using MitaVel;
using KSEnum;
using KSLogger;
using GarbeTec;

namespace KSDAO
{
    public class CopyDAO : KSDAOBase
    {
        public CopyDAO(IKSLogger logger) : base(logger)
        {
            // This label goes into every entry, exit and error log message from this class.
            _className = "CopyDAO";
        }

        /// <summary>
        /// Calls getMonitorCopy with a status text, a user and a date range. Failures are logged
        /// and swallowed, so the caller gets the rows read before the error, often an empty list,
        /// and cannot tell this from a query with no matches. Log entries for this method use the
        /// name GetFileDeliveryList.
        /// </summary>
        public List<CopyFile> GetFileDeliveryListByStatus(string status, int user_id, DateTime startDate, DateTime endDate)
        {
            List<CopyFile> copyFileList = new List<CopyFile>();
            var methodName = "GetFileDeliveryList";
            SqlConnection conn = null;
            // Entry is logged before the try, so the exit message in finally pairs with it on
            // every path, including errors.
            _logger.EntryMessage(_className, methodName);
            SqlDataReader reader = null;
            try
            {
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                var cmd = KSSQLHelper.GetSqlCommand("dbo.getMonitorCopy", conn);
                cmd.Parameters.Add(new SqlParameter("@type", SqlDbType.NVarChar)).Value = status;
                cmd.Parameters.Add(new SqlParameter("@user_id", SqlDbType.Int)).Value = user_id;
                cmd.Parameters.Add("@startDate", SqlDbType.DateTime).Value = startDate;
                cmd.Parameters.Add("@endDate", SqlDbType.DateTime).Value = endDate;

                reader = cmd.ExecuteReader();
                // With no rows, the using block is skipped and the reader is only closed by the
                // finally block. That block also covers exceptions thrown while reading.
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            CopyFile copyFile = new CopyFile();
                            // The base read helpers return the given default when a value is
                            // missing: -1 for ints, an empty string for text and false for flags.
                            // This procedure's columns have capitalised names that differ from
                            // those read in GetListOfCopyFiles.
                            copyFile.ApplicationName = readString(reader, "Application", "");
                            copyFile.Id = readInt(reader, "Id", -1);
                            // Status comes from the Error column and Description from
                            // ErrorMessage, so here both hold the outcome of the copy.
                            copyFile.Status = readInt(reader, "Error", -1);
                            copyFile.Description = readString(reader, "ErrorMessage", "");
                            copyFile.EventDescription = readString(reader, "EventDescription", String.Empty);
                            copyFile.Copy_Type = readString(reader, "CopyType", "");
                            // The stored location goes through FileOperations.GetHostName first,
                            // so this property does not hold the raw column value.
                            copyFile.Location = FileOperations.GetHostName(readString(reader, "Location", ""));
                            copyFile.CreateDate = readDateTime(reader, "Created");
                            copyFile.Changed_Date = readDateTime(reader, "Changed");
                            copyFile.Created_User = readString(reader, "Username", "");
                            copyFile.Changed_User = readString(reader, "ChangedBy", "");
                            copyFile.Complete = readBoolean(reader, "Complete", false);
                            copyFile.Overwrite = readBoolean(reader, "Overwrite", false);

                            copyFileList.Add(copyFile);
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
                    reader.Close();

                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }

            // Also reached after a swallowed exception, so the list may be partial.
            return copyFileList;
        }

        /// <summary>
        /// Sends every id in one call, as a single table parameter, instead of one call per record.
        /// Exceptions are logged and rethrown, so a failure never comes back as -1. The value
        /// returned is what ExecuteNonQuery reports, which ADO.NET gives as -1 when the procedure
        /// suppresses row counts.
        /// </summary>
        public int DeleteFileDeliveryRecords(List<CopyFile> copyFileList)
        {
            var methodName = "DeleteFileDeliveryRecords";
            int status = -1;
            SqlConnection connection = null;

            try
            {
                _logger.EntryMessage(_className, methodName);

                //converting list to datatable
                var dataTable = new DataTable();
                // The single int column must match the table type the procedure expects, because
                // table parameters map columns by position.
                dataTable.Columns.Add("id", typeof(int));
                // Duplicate ids in the list become duplicate rows, and an empty list still sends
                // an empty table. A null list throws here, and the exception is logged and
                // rethrown.
                copyFileList.ForEach(copyFileData => dataTable.Rows.Add(copyFileData.Id));
            
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                var cmd = KSSQLHelper.GetSqlCommand("deleteFileDeliveryRecords", connection);                
                // AddWithValue infers a structured, table-valued parameter from the DataTable.
                cmd.Parameters.AddWithValue("@idsToDelete", dataTable);
                status = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, methodName);
            }

            return status;
        }

        /// <summary>
        /// Reads copy jobs through getListOfCopyFiles, passing maxAttempts so the procedure can
        /// filter by attempt count. The result uses lowercase column names and also rebuilds each
        /// row's application. As in the other reader, errors are logged and a partial or empty list
        /// is returned.
        /// </summary>
        public List<CopyFile> GetListOfCopyFiles(int maxAttempts)
        {
            var methodName = "GetListOfCopyFiles";
            var copyFiles = new List<CopyFile>();
            SqlDataReader reader = null;
            SqlConnection conn = null;

            try
            {
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                var cmd = KSSQLHelper.GetSqlCommand("dbo.getListOfCopyFiles", conn);
                cmd.Parameters.Add(new SqlParameter("@maxAttempts", SqlDbType.Int)).Value = maxAttempts;
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            var file = new CopyFile();
                            file.Id = readInt(reader, "id", -1); 
                            file.Complete = readBoolean(reader, "complete", false);
                            file.Status = readInt(reader, "status", -1);
                            file.Description = readString(reader, "description", "");
                            file.Target_Section = readInt(reader, "target_section", -1);
                            file.Target = readInt(reader, "target_id", -1);
                            file.Section = readInt(reader, "section", -1);
                            file.Section_Id = readInt(reader, "section_id", -1);
                            file.Package_Id = readInt(reader, "package_id", -1);
                            // The attempt count read here is the value UpdateCopyFileStatus later
                            // writes back through @attempts.
                            file.SendAttempts = readInt(reader, "attempts", -1);
                            file.Location = readString(reader, "location", "");
                            file.Copy_Reports = readBoolean(reader, "copy_reports", false);
                            file.Copy_Files = readBoolean(reader, "copy_files", false);
                            file.Copy_Webcast = readBoolean(reader, "copy_webcast", false);
                            file.WebcasterId = readInt(reader, "webcaster_id", -1);
                            file.Overwrite = readBoolean(reader, "overwrite", false);
                            // ModifiedDate and ModifiedBy come from the changed_* columns, which
                            // UpdateCopyFileStatus sends back in the same roles.
                            file.ModifiedDate = readDateTime(reader, "changed_dt");
                            file.ModifiedBy = readString(reader, "changed_user", ""); 
                            file.CreateDate = readDateTime(reader, "created_dt");
                            file.Created_User = readString(reader, "created_user", "");  
                            file.Created_version = readString(reader, "created_version", ""); 
                            file.Modified_version = readString(reader, "changed_version", ""); 
                            file.Copy_Type = readString(reader, "copy_type", ""); 

                            // The row carries the application's fields directly, so a new
                            // KS_Application is built per row. Two files of the same application
                            // get separate instances.
                            var application = new KS_Application();
                            application.Id = readInt(reader, "application_id", -1); 
                            application.Name = readString(reader, "application_name", ""); 
                            file.Application = application; 

                            copyFiles.Add(file);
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
                    reader.Close();
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }

            return copyFiles;
        }

        /// <summary>
        /// Returns the procedure's single scalar. If there are no rows, ExecuteScalar gives null
        /// and Convert.ToInt32 turns that into 0. A SQL NULL comes back as DBNull, which makes the
        /// conversion throw, and that exception is logged and rethrown.
        /// </summary>
        public int CountPendingCopyFiles(int maxAttempts)
        {
            string methodName = "CountPendingCopyFiles";
            int count = -1;
            SqlConnection conn = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                var cmd = KSSQLHelper.GetSqlCommand("dbo.countPendingCopyFiles", conn);
                cmd.Parameters.Add(new SqlParameter("@maxAttempts", SqlDbType.Int)).Value = maxAttempts;
                count = Convert.ToInt32(cmd.ExecuteScalar());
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

            return count;
        }

        /// <summary>
        /// The result is the scalar the procedure selects, not a row count from ExecuteNonQuery. A
        /// null user throws when user.Id is read, and the exception is logged and rethrown.
        /// </summary>
        public int RetryFileMonitorRow(int fileMonitorId, int type, KSUser user)
        {
            string methodName = "RetryFileMonitorRow";
            int affectedRows = -1;
            SqlConnection conn = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                var cmd = KSSQLHelper.GetSqlCommand("dbo.retryMonitorRow", conn);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = fileMonitorId;
                cmd.Parameters.Add("@type", SqlDbType.Int).Value = type;
                cmd.Parameters.Add("@user_id", SqlDbType.Int).Value = user.Id;
                affectedRows = Convert.ToInt32(cmd.ExecuteScalar());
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

            return affectedRows;
        }

        /// <summary>
        /// Writes a job's progress fields back by id. The version comes from _ksVersion, not from
        /// the file. Errors are logged and swallowed.
        /// </summary>
        public int UpdateCopyFileStatus(CopyFile file)
        {
            string methodName = "UpdateCopyFileStatus";
            // Starts at -1, not 0, so a caller can tell a logged failure from an update that
            // matched no row.
            int affectedRows = -1;
            SqlConnection conn = null;

            try
            {
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                var cmd = KSSQLHelper.GetSqlCommand("dbo.updateCopyFileDetails", conn);
                //id, complete, status, description, changed_user, changed_dt, changed_version, attempts
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = file.Id;
                cmd.Parameters.Add(new SqlParameter("@complete", SqlDbType.Bit)).Value = file.Complete;
                cmd.Parameters.Add(new SqlParameter("@status", SqlDbType.Int)).Value = file.Status;
                // ADO.NET treats a null Value as not supplied, not as DBNull, so a null
                // Description, ModifiedBy or Location leaves the parameter to the procedure's
                // default or makes the call fail.
                cmd.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar)).Value = file.Description;
                cmd.Parameters.Add(new SqlParameter("@changed_user", SqlDbType.NVarChar)).Value = file.ModifiedBy;
                cmd.Parameters.Add(new SqlParameter("@changed_dt", SqlDbType.DateTime)).Value = file.ModifiedDate;
                cmd.Parameters.Add(new SqlParameter("@changed_version", SqlDbType.NVarChar)).Value = _ksVersion;
                cmd.Parameters.Add(new SqlParameter("@attempts", SqlDbType.Int)).Value = file.SendAttempts;
                affectedRows = cmd.ExecuteNonQuery();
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

            return affectedRows;
        }
        /// <summary>
        /// Inserts when IsNew is set and updates by Id otherwise, in one procedure. Every exception
        /// is caught and logged, including the one thrown for a null copyFile inside the try. The
        /// caller then gets -1 and no exception.
        /// </summary>
        public int SaveUpdateCopyFileDetails(CopyFile copyFile)
        {
            // Reflection supplies the running method's name, so the logs show
            // SaveUpdateCopyFileDetails.
            string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            _logger.EntryMessage(_className, methodName);
            int id = -1;
            SqlConnection conn = null;

            try
            {
                if (copyFile == null)
                    throw new Exception("Copy File is null in SaveUpdateCopyFileDetails");

                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                var cmd = KSSQLHelper.GetSqlCommand("dbo.saveUpdateCopyFileDetails", conn);
                cmd.Parameters.Add(new SqlParameter("@isNew", SqlDbType.Int)).Value = copyFile.IsNew;
                if (copyFile.IsNew)
                {
                    copyFile.Id = -1;
                }
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = copyFile.Id;
                cmd.Parameters.Add(new SqlParameter("@complete", SqlDbType.Bit)).Value = copyFile.Complete;
                cmd.Parameters.Add(new SqlParameter("@status", SqlDbType.Int)).Value = copyFile.Status;
                cmd.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar)).Value = copyFile.Description;
                cmd.Parameters.Add(new SqlParameter("@target_section", SqlDbType.Int)).Value = copyFile.Target_Section;
                cmd.Parameters.Add(new SqlParameter("@target_id", SqlDbType.Int)).Value = copyFile.Target;
                cmd.Parameters.Add(new SqlParameter("@section", SqlDbType.Int)).Value = copyFile.Section;
                cmd.Parameters.Add(new SqlParameter("@section_id", SqlDbType.Int)).Value = copyFile.Section_Id;
                cmd.Parameters.Add(new SqlParameter("@package_id", SqlDbType.Int)).Value = copyFile.Package_Id;
                cmd.Parameters.Add(new SqlParameter("@location", SqlDbType.NVarChar)).Value = copyFile.Location;
                cmd.Parameters.Add(new SqlParameter("@copy_reports", SqlDbType.Bit)).Value = copyFile.Copy_Reports;
                cmd.Parameters.Add(new SqlParameter("@copy_files", SqlDbType.Bit)).Value = copyFile.Copy_Files;
                cmd.Parameters.Add(new SqlParameter("@copy_webcast", SqlDbType.Bit)).Value = copyFile.Copy_Webcast;
                cmd.Parameters.Add(new SqlParameter("@webcaster_id", SqlDbType.Int)).Value = copyFile.WebcasterId;
                cmd.Parameters.Add(new SqlParameter("@overwrite", SqlDbType.Bit)).Value = copyFile.Overwrite;
                cmd.Parameters.Add(new SqlParameter("@copy_type", SqlDbType.NVarChar)).Value = copyFile.Copy_Type;
                cmd.Parameters.Add(new SqlParameter("@changed_user", SqlDbType.NVarChar)).Value = copyFile.ModifiedBy;
                cmd.Parameters.Add(new SqlParameter("@created_user", SqlDbType.NVarChar)).Value = copyFile.CreatedBy;
                cmd.Parameters.Add(new SqlParameter("@changed_version", SqlDbType.NVarChar)).Value = _ksVersion;
                // Both version parameters get the running version; the procedure decides which one
                // applies for an insert or an update.
                cmd.Parameters.Add(new SqlParameter("@created_version", SqlDbType.NVarChar)).Value = _ksVersion;
                cmd.Parameters.Add(new SqlParameter("@created_dt", SqlDbType.DateTime)).Value = copyFile.CreateDate;
                // The direct cast needs the scalar to be a boxed int. A null result or another
                // numeric type throws, and the catch then leaves id at -1.
                id = (int) cmd.ExecuteScalar();
                // Only new records take the returned value as their Id; for updates, whatever the
                // procedure returns is passed back to the caller.
                if (copyFile.IsNew) { copyFile.Id = id; }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
            }

            // Exit is logged after the finally block. Because the catch swallows errors, this line
            // runs on both the success and failure paths.
            _logger.ExitMessage(_className, methodName);

            return id;
        }

        /// <summary>
        /// Saves a user's edit to a monitor row. For FTP and SFTP copy types the location is stored
        /// in encrypted form, and for other types it is stored as given. Exceptions are logged and
        /// rethrown, and the return value is the procedure's scalar. Log entries use the name
        /// UpdateReportDeliveryMonitorRow.
        /// </summary>
        public int UpdateFileDeliveryMonitorRow(CopyFile fileDelivery, int type, KSUser user)
        {
            string methodName = "UpdateReportDeliveryMonitorRow";
            // Stays empty for non-FTP types and is only read in the FTP branch below.
            string str = String.Empty;
            int affectedRows = -1;
            SqlConnection conn = null;

            try
            {
                _logger.EntryMessage(_className, methodName);

                //getting file path
                if (fileDelivery.Copy_Type == "FTP" || fileDelivery.Copy_Type == "SFTP")
                {
                    //Encrypting new path to get up to date value for soon to be overridden rows
                    str = GetEncryptLocation(fileDelivery.Id, fileDelivery.Location);
                }

                // GetEncryptLocation has already opened and closed its own connection, so the two
                // connections are used one after the other, never at the same time.
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                var cmd = KSSQLHelper.GetSqlCommand("dbo.saveUpdateMonitorRow", conn);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = fileDelivery.Id;
                cmd.Parameters.Add("@type", SqlDbType.Int).Value = type;
                cmd.Parameters.Add("@complete", SqlDbType.Bit).Value = fileDelivery.Complete;
                cmd.Parameters.Add("@user_id", SqlDbType.Int).Value = user.Id;
                cmd.Parameters.Add("@changed_user", SqlDbType.NVarChar).Value = user.UserName;
                cmd.Parameters.Add("@overwrite", SqlDbType.Bit).Value = fileDelivery.Overwrite;
                

                // The check is a case-sensitive string comparison, so a value such as "ftp" takes
                // the plain-path branch.
                if (fileDelivery.Copy_Type == "FTP" || fileDelivery.Copy_Type == "SFTP")
                {
                    cmd.Parameters.Add("@location", SqlDbType.NVarChar).Value = str; 
                }
                else //Display Path
                {
                    cmd.Parameters.Add("@location", SqlDbType.NVarChar).Value = fileDelivery.Location;
                }
                affectedRows = Convert.ToInt32(cmd.ExecuteScalar());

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

            return affectedRows;
        }
        
        /// <summary>
        /// Reads the row's stored location through getMonitorCopyLocation, decrypts it into an
        /// array, and encrypts the new location with entries 0 and 1 used as password and user
        /// name. Other entries are ignored. A null scalar, or an array with fewer than two entries,
        /// throws; the exception is logged and rethrown, which aborts the caller's update.
        /// </summary>
        private string GetEncryptLocation(int fileDeliveryID, string newLocation)
        {
            string methodName = "GetEncryptLocation";
            string encryptedLocation = string.Empty;

            SqlConnection conn = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                conn = KSSQLHelper.GetSqlConnection(_connectionString);

                var cmd = KSSQLHelper.GetSqlCommand("dbo.getMonitorCopyLocation", conn);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = fileDeliveryID;

                // Calling ToString on the scalar turns a SQL NULL (DBNull) into an empty string
                // before decryption, but a missing row gives null here, which throws.
                string[] decryptedPassedRecords = FileOperations.DecryptLocation(cmd.ExecuteScalar().ToString());

                string newPassword = decryptedPassedRecords[0];
                string newUserName = decryptedPassedRecords[1];

                // The arguments go in the order location, password, user name, which is not the
                // order they are read from the array.
                encryptedLocation = FileOperations.EncryptLocation(newLocation, newPassword, newUserName);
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

            return encryptedLocation;
        }

        /// <summary>
        /// Stores a replaced value against an existing id, with its date and package. Errors are
        /// logged and swallowed, so -1 means either a failure or a procedure that suppresses row
        /// counts.
        /// </summary>
        public int InsertExistingReplacedValue(int existingId, string replacedValue, DateTime createdDate, int packageId)
        {
            string methodName = "InsertExistingReplacedValue";
            int status = -1;
            SqlConnection conn = null;

            try
            {
                _logger.EntryMessage(_className, methodName);

                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                var cmd = KSSQLHelper.GetSqlCommand("dbo.insertExistingReplacedValues", conn);
                
                cmd.Parameters.Add("@existingid", SqlDbType.Int).Value = existingId;
                cmd.Parameters.Add("@replacedvalue", SqlDbType.NVarChar).Value = replacedValue;
                cmd.Parameters.Add("@created_dt", SqlDbType.DateTime).Value = createdDate;
                cmd.Parameters.Add("@package_id", SqlDbType.Int).Value = packageId;
              
                // The status is the row count from ExecuteNonQuery, not a value selected by the
                // procedure.
                status = cmd.ExecuteNonQuery();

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

            return status;
        }


    }

}
