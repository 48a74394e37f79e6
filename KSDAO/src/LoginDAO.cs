/*
 * Reads and writes login data through SQL Server stored procedures: it creates users with stored
 * passwords, checks credentials, records, refreshes, finds and deletes login-status rows keyed by
 * tokens, and lists the entitlements a user's license allows. Each public method opens its own
 * connection from _connectionString and builds a command for one named procedure. Where a method
 * opens a connection inside its try, the reader (if any) and the connection are closed in finally,
 * so no connection is shared between calls. Passwords arrive AES-encrypted from the caller and are
 * decrypted here before KSCrypt is applied for storage or comparison. Errors are logged; some
 * methods swallow them and return a default value, while others rethrow.
 */
using KSContracts;
using MitaVel;
using KSEnum;
using KSLicenseUtility;
using GarbeTec;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace KSDAO
{
    /// <summary>
    /// Holds no per-call state besides the license helper, so one instance can serve any sequence
    /// of calls.
    /// </summary>
    public class LoginDAO : KSDAOBase
    {
        /// <summary>
        /// Obtained once in the constructor and used only by GetEntitlementsOfUser to filter the
        /// entitlements read from the database.
        /// </summary>
        private LicenseUtility licenseUtility;

        /// <summary>
        /// Default Constructor
        /// </summary>
        [Obsolete]
        public LoginDAO()
        {
            // This overload resolves the connection string from the name "KS_Object" itself. The
            // logger overload below does not assign _connectionString in its own body.
            _connectionString = KSSQLHelper.GetConnectionStringByName("KS_Object");
            // Uses the runtime type name, so a subclass built with this constructor logs under its
            // own name, while the logger overload always logs "LoginDAO".
            _className = GetType().Name;
            licenseUtility = LicenseUtility.getInstance();
        }

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        /// <param name="logger">VALSANO Logger</param>
        public LoginDAO(IKSLogger logger) : base(logger)
        {
            _className = "LoginDAO";
            licenseUtility = LicenseUtility.getInstance(logger);
        }

        /// <summary>
        /// To save Login Details for a valid user
        /// </summary>
        /// <param name="userObject">User Entity</param>
        /// <returns>returns Savestatus in String format</returns>
        public string SaveLoginDetails(KSUser userObject)
        {
            string methodName = "SaveLoginDetails";
            string returnVal = string.Empty; ;
            _logger.EntryMessage(_className, methodName);
            SqlConnection connection = null;
            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.saveLoginDetails", connection);

                // decrypting the received username and password, then encrypting the password for
                // storage; the name is stored as typed, as getLoginInfo looks it up
                userObject.UserName = AESCryption.DecryptStringAES(userObject.UserName);
                // The two password steps must stay in this order. KSCrypt must receive the plain
                // text left after the transport AES layer is removed, and GetLoginDetails later
                // reverses it with KSCrypt.DecryptPassword. The caller's userObject is changed in
                // place and ends up holding the KSCrypt form of the password.
                userObject.Password = AESCryption.DecryptStringAES(userObject.Password);
                userObject.Password = KSCrypt.EncryptPassword(userObject.Password);

                command.Parameters.Add("@userName", SqlDbType.VarChar).Value = userObject.UserName;
                command.Parameters.Add("@password", SqlDbType.VarChar).Value = userObject.Password;
                command.Parameters.Add("@roleId", System.Data.SqlDbType.Int).Value = 1; // Default value of the admin role for adding an user
                command.Parameters.Add("@type", System.Data.SqlDbType.Char).Value = 'I';
                // ExecuteNonQuery returns the number of rows the procedure affected. If the
                // procedure suppresses row counts, it returns -1, which ends as "Failure" below.
                int retRow = command.ExecuteNonQuery();

                // Exactly one affected row gives "Success", and any other count gives "Failure".
                // When an exception is thrown, returnVal keeps string.Empty, so callers can tell
                // an error apart from a failed insert.
                if (retRow == 1)
                    returnVal = "Success";
                else
                    returnVal = "Failure";
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, methodName);
            }
            return returnVal;
        }

        /// <summary>
        /// To get login Details for a valid user based on validation of his entered username and password,
        /// or, for a user already signed in (Id set from his token), of his username and id
        /// </summary>
        /// <param name="userObject">User Entity</param>
        /// <returns>returns user credential validation status including username , password along with role name</returns>
        public KSUser GetLoginDetails(KSUser userObject)
        {
            
            SqlDataReader sdrReader = null;
            string methodName = "GetLoginDetails";
            _logger.EntryMessage(_className, methodName);
            SqlConnection connection = null;
            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getLoginInfo", connection);

                // Only the password is AES-decrypted. The user name is sent to the lookup exactly
                // as the caller supplied it. If decryption throws, the catch logs the error and
                // userObject comes back otherwise unchanged.
                userObject.Password = AESCryption.DecryptStringAES(userObject.Password);
                command.Parameters.Add("@userName", SqlDbType.VarChar).Value = userObject.UserName;
                // The lookup is by name only. The password check happens in C# below, because the
                // stored value is in KSCrypt form and has to be decrypted first.
                sdrReader = command.ExecuteReader();
                if (sdrReader.HasRows)
                {
                    // Every returned row is tested, and each row that matches overwrites the
                    // fields below. When several rows match, the last one read wins.
                    while (sdrReader.Read())
                    {
                        var dbPassword = readString(sdrReader, "passwd", "");

                        // A row matches when the decrypted stored password equals the supplied
                        // plain password, or when the caller's Id already equals the row's id. For
                        // example, an Id of 42 set from a token matches a row with id 42 even if
                        // the password differs. A null supplied password never matches. If no row
                        // matches, the fields below keep whatever the caller set, so callers judge
                        // success from them.
                        if (dbPassword != null && userObject.Password != null && (userObject.Password.Equals(KSCrypt.DecryptPassword(dbPassword)) || userObject.Id == readInt(sdrReader, "id", -1)))
                        {
                            // Id and UserId both receive the database id, so they agree after a
                            // successful match.
                            userObject.Id = userObject.UserId = readInt(sdrReader, "id", -1);
                            // Clearing the password means the plain text decrypted above is not
                            // handed back on a match.
                            userObject.Password = string.Empty;
                            userObject.UserNameDescription = readString(sdrReader, "description", "");
                            // Role must already be non-null. Otherwise the NullReferenceException
                            // is caught and logged, and the object is returned with only the
                            // fields set before this line.
                            userObject.Role.Id = readInt(sdrReader, "role_id", -1);
                            userObject.Active = readBoolean(sdrReader, "active", false);
                            userObject.SystemEntity = readBoolean(sdrReader, "system_entity", false);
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
                if (sdrReader != null)
                {
                    sdrReader.Close();
                }
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, methodName);
            }
            return userObject;
        }

        /// <summary>
        /// To get Monitor Login Status Details of users
        /// </summary>
        /// <returns>returns details of active user</returns>

        public List<CurrentLoginEntity> GetMonitorLoginStatus()
        {
            string methodName = "GetMonitorLoginStatus";
            _logger.EntryMessage(_className, methodName);
            // Created up front, so an empty result set returns an empty list rather than null.
            List<CurrentLoginEntity> activeList = new List<CurrentLoginEntity>();
            SqlDataReader sdrReader = null;
            SqlConnection connection = null;
            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getMonitorLoginStatus", connection);

                sdrReader = command.ExecuteReader();
                if (sdrReader.HasRows)
                {
                    while (sdrReader.Read())
                    {
                        CurrentLoginEntity activeObj = new CurrentLoginEntity();
                        // Columns missing from a row fall back to -1 or an empty string, so every
                        // row still produces an entry.
                        activeObj.Id = readInt(sdrReader, "Id", -1);
                        activeObj.UserNameId = readString(sdrReader, "UserNameId", "");
                        activeObj.UserName = readString(sdrReader, "UserName", "");
                        activeObj.ComputerDescription = readString(sdrReader, "ComputerDescription", "");
                        activeObj.UserNameDescription = readString(sdrReader, "UserNameDescription", "");
                        activeObj.Program = readString(sdrReader, "Program", "");
                        activeObj.Platform = readString(sdrReader, "Platform", "");
                        activeObj.OsVersion = readString(sdrReader, "OSVersion", "");
                        activeObj.LoginDate = readDateTime(sdrReader, "LoginDate");
                        activeObj.ModifiedDate = readDateTime(sdrReader, "ChangedDate");
                        activeObj.CurrentDate = readDateTime(sdrReader, "Current_Date");
                        activeList.Add(activeObj);

                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                // Unlike the save and find methods, this one rethrows after logging. The finally
                // block still closes the reader and connection first.
                throw ex;
            }
            finally
            {
                if (sdrReader != null)
                {
                    sdrReader.Close();
                }
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, methodName);
            }
            return activeList;
        }

        /// <summary>
        /// To save login status in database
        /// </summary>
        /// <param name="loginObject">login details wherein Id indicates save or update as follow
        /// 1. if Id =-1 and action to Save
        /// 1. if Id !=-1 and action to Update</param>
        /// <param name="previousToken">token of the previous login</param>
        /// <returns>Save status in string</returns>

        public string SaveLoginStatus(CurrentLoginEntity loginObject, string previousToken)
        {
            string methodName = "SaveLoginStatus";
            string returnVal = string.Empty;
            _logger.EntryMessage(_className, methodName);
            SqlConnection connection = null;

            try
            {
                // The version is read through a separate UtilityDAO before this method opens its
                // own connection. If that read fails, the catch returns string.Empty without
                // calling saveLoginStatus.
                UtilityDAO utilityDAO = new UtilityDAO(_logger);
                KSVersion KSVersionCode = utilityDAO.GetKSVersion();
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.saveLoginStatus", connection);
                command.Parameters.Add("@id", SqlDbType.Int).Value = loginObject.Id;
                command.Parameters.Add("@userName", SqlDbType.VarChar).Value = loginObject.UserName;
                command.Parameters.Add("@computerDescription", SqlDbType.VarChar).Value = loginObject.ComputerDescription;
                command.Parameters.Add("@userNameDescription", SqlDbType.VarChar).Value = loginObject.UserNameDescription;
                command.Parameters.Add("@osplatform", SqlDbType.VarChar).Value = loginObject.Platform;
                command.Parameters.Add("@osversion", SqlDbType.VarChar).Value = loginObject.OsVersion;
                command.Parameters.Add("@program", SqlDbType.VarChar).Value = loginObject.Program;
                // The same version value goes into both the created and changed parameters. The
                // procedure decides which one applies, based on @id.
                command.Parameters.Add("@changed_version", SqlDbType.VarChar).Value = KSVersionCode.CodeValue;
                command.Parameters.Add("@created_version", SqlDbType.VarChar).Value = KSVersionCode.CodeValue;
                command.Parameters.Add("@loginToken", SqlDbType.VarChar).Value = loginObject.AuthenticationToken;
                // ADO.NET sends a parameter whose Value is null as "not supplied" rather than as
                // DBNull. So a null previousToken or token reaches the procedure as a missing
                // argument.
                command.Parameters.Add("@previousToken", SqlDbType.VarChar).Value = previousToken;

                int retRow = command.ExecuteNonQuery();

                // Uses the same mapping as SaveLoginDetails: one affected row gives "Success", any
                // other count gives "Failure", and an exception leaves string.Empty.
                if (retRow == 1)
                    returnVal = "Success";
                else
                    returnVal = "Failure";
            }


            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, methodName);
            }
            return returnVal;
        }

        /// <summary>
        /// Deletes the login history
        /// </summary>
        /// <param name="idToDelete">Id of login details to delete</param>
        /// <returns>number of deleted rows</returns>
        public int DeleteLoginStatus(string idToDelete)
        {
            string methodName = "DeleteLoginStatus";
            int returnVal = -1;
            SqlConnection connection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                // Null, empty or whitespace ids are rejected before any connection is opened. The
                // exception raised here passes through the catch below, so it is logged and
                // rethrown like a database error.
                if (string.IsNullOrWhiteSpace(idToDelete))
                {
                    throw new Exception("Event Id is not a valid number.");
                }
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.deleteLoginStatus", connection);
                // The id is passed as text without being parsed. Converting it to a number is left
                // to the procedure.
                command.Parameters.Add("@id", SqlDbType.NVarChar).Value = idToDelete;
                // Errors always propagate, so the -1 initial value is returned only if
                // ExecuteNonQuery itself reports -1, which happens when row counts are suppressed.
                returnVal = command.ExecuteNonQuery();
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
            return returnVal;
        }

        /// <summary>
        /// Reads every entitlement the procedure lists for userId, then returns only those that
        /// licenseUtility allows under the given license. If the user has no entitlement rows, the
        /// filter receives an empty list. Errors are logged and rethrown.
        /// </summary>
        public List<KSEntitlement> GetEntitlementsOfUser(int userId, KSLicense license)
        {
            var methodName = "GetEntitlementsOfUser";
            _logger.EntryMessage(_className, methodName);
            List<KSEntitlement> availableEntitlements = new List<KSEntitlement>();
            List<KSEntitlement> allowedEntitlements = new List<KSEntitlement>();
            SqlDataReader sdrReader = null;
            SqlConnection connection = null;

            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getEntitlementsOfUser", connection);
                command.Parameters.Add("@userId", SqlDbType.Int).Value = userId;

                sdrReader = command.ExecuteReader();
                if (sdrReader.HasRows)
                {
                    while (sdrReader.Read())
                    {
                        var entitlement = new KSEntitlement();

                        entitlement.EntitlementId = readInt(sdrReader, "EntitlementId", -1);
                        entitlement.EntitlementName = readString(sdrReader, "EntitlementName", "");
                        entitlement.EntitlementDescription = readString(sdrReader, "EntitlementDescription", "");
                        entitlement.EntitlementCategory = readString(sdrReader, "EntitlementCategory", "");
                        entitlement.EntitlementLevel = readString(sdrReader, "EntitlementLevel", "");

                        availableEntitlements.Add(entitlement);
                    }

                }

                // The filtered list replaces the empty initial list. What is returned is exactly
                // what GetAllowedEntitlements produces.
                allowedEntitlements = licenseUtility.GetAllowedEntitlements(availableEntitlements, license);

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                if (sdrReader != null)
                {
                    sdrReader.Close();
                }
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, methodName);
            }
            return allowedEntitlements;
        }

        /// <summary>
        /// Updates the change date and token of a login status
        /// </summary>
        /// <param name="token">Token to be updated</param>
        /// <param name="newToken">New token to be updated for the previous token in DB</param>
        public void UpdateLoginStatus(string token, string newToken)
        {
            string methodName = "UpdateLoginStatus";
            // The timestamp comes from the application server's local clock, not from the
            // database.
            DateTime updatedDt = DateTime.Now;
            // The connection and command are created before the try. A failure there propagates
            // without this method logging it, and the finally block does not run for it.
            SqlConnection connection = KSSQLHelper.GetSqlConnection(_connectionString);
            SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.updateLoginStatus", connection);
            try
            {
                command.Parameters.Add("@token", SqlDbType.NVarChar).Value = token;
                command.Parameters.Add("@changed_dt", SqlDbType.DateTime).Value = updatedDt;
                command.Parameters.Add("@newToken", SqlDbType.NVarChar).Value = newToken != string.Empty ? newToken : string.Empty;
                // The affected-row count is ignored, so a token that matches no row is not
                // reported to the caller.
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// To find if the login status exists
        /// </summary>
        /// <param name="token">refreshtoken</param>
        /// <returns>Retrievestatus in Bool format</returns>
        public bool FindLoginStatus(string token)
        {
            SqlDataReader sdrReader = null;
            string methodName = "FindLoginStatus";
            bool returnVal = false;
            _logger.EntryMessage(_className, methodName);
            SqlConnection connection = null;
            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.getLoginStatus", connection);
                command.Parameters.Add("@refreshToken", SqlDbType.VarChar).Value = token;
                sdrReader = command.ExecuteReader();
                // Only whether at least one row exists matters; the row contents are never read.
                // Because errors are caught and logged, a database failure also returns false, the
                // same as an unknown token.
                if (sdrReader.HasRows)
                {
                    returnVal = true;
                }
                else
                {
                    returnVal = false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
            }
            finally
            {
                if (sdrReader != null)
                {
                    sdrReader.Close();
                }
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, methodName);
            }
            return returnVal;
        }

        /// <summary>
        /// Looks up one login-status row by its token and copies its columns into a
        /// CurrentLoginEntity. If several rows come back, the last one read wins. Unlike
        /// GetMonitorLoginStatus, it does not read a current date. Errors are logged and not
        /// rethrown.
        /// </summary>
        public CurrentLoginEntity FindLoginStatusByToken(string token)
        {
            string methodName = "FindLoginStatusByToken";
            _logger.EntryMessage(_className, methodName);
            // Created before the query, so the method never returns null. When no row matches, or
            // an error occurs, callers get an entity with default property values.
            CurrentLoginEntity loginEntity = new CurrentLoginEntity();
            SqlDataReader sdrReader = null;
            SqlConnection connection = null;
            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.findLoginStatusByToken", connection);
                command.Parameters.Add("@logintoken", SqlDbType.VarChar).Value = token;
                sdrReader = command.ExecuteReader();
                if (sdrReader.HasRows)
                {
                    while (sdrReader.Read())
                    {
                        // Missing columns fall back to -1 or an empty string, the same defaults
                        // GetMonitorLoginStatus uses. As a result, an Id of -1 can mean either no
                        // matching row or a row without an id.
                        loginEntity.Id = readInt(sdrReader, "Id", -1);
                        loginEntity.UserNameId = readString(sdrReader, "UserNameId", "");
                        loginEntity.UserName = readString(sdrReader, "UserName", "");
                        loginEntity.ComputerDescription = readString(sdrReader, "ComputerDescription", "");
                        loginEntity.UserNameDescription = readString(sdrReader, "UserNameDescription", "");
                        loginEntity.Program = readString(sdrReader, "Program", "");
                        loginEntity.Platform = readString(sdrReader, "Platform", "");
                        loginEntity.OsVersion = readString(sdrReader, "OSVersion", "");
                        loginEntity.LoginDate = readDateTime(sdrReader, "LoginDate");
                        loginEntity.ModifiedDate = readDateTime(sdrReader, "ChangedDate");
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
            }
            finally
            {
                if (sdrReader != null)
                {
                    sdrReader.Close();
                }
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, methodName);
            }
            return loginEntity;
        }
    }
}
