/*
 * Rewrites stored credentials in place: each pass reads selected columns of a table, turns each
 * value into plain text (V9-decrypting, AES-decrypting with keys from EncryptionKeys, or keeping
 * it as is) and writes it back through KSCrypt encryption. GetElementList and
 * GetElementListByWhere do the reading and decrypting, while SaveEncryptedInAes and
 * SaveEncryptedElementInAes write values back by row id. EncryptTableToAes runs the passes table
 * by table, and the connection and web API passes also handle their name/value property tables.
 * Every helper opens its own connection into the shared _con and _cmd fields and closes it before
 * returning, so these fields only refer to the latest statement.
 */
using KSContracts;
using MitaVel;
using GarbeTec;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace KSDAO
{
    public class EncryptKsToAes : KSDAOBase
    {
        /// <summary>
        /// Overwritten by every helper call; the finally blocks of the public methods close
        /// whichever connection was opened last, which that helper's own finally has also passed to
        /// CloseSQLConnection.
        /// </summary>
        private SqlConnection _con;
        private SqlCommand _cmd;

        /// <summary>
        /// When true, values not in the V9 form are AES-decrypted before re-encryption; when false,
        /// they are taken as plain text. Values in the V9 form are V9-decrypted in either mode.
        /// </summary>
        public bool UseAesForDataDecryption { get; set; }

        public EncryptKsToAes(IKSLogger logger)
            : base(logger)
        {
            _className = "EncryptKsToAes";
        }

        /// <summary>
        /// Runs the passes in a fixed order: admin, connection with its properties, user, computer,
        /// email, es, reportserver, then web API with its authorization rows. Each pass reads all
        /// of its rows before writing any, and an exception stops the passes that remain. The
        /// column lists given to GetElementList and SaveEncryptedInAes must match, since values
        /// travel by position in Column1 to Column5.
        /// </summary>
        public void EncryptTableToAes()
        {
            // Encrypt admin password
            var adminPasswwaords = GetElementList("[admin]", "passwd");
            if (adminPasswwaords.Count > 0)
            {
                foreach (var admin in adminPasswwaords)
                {
                    SaveEncryptedInAes(admin, "[admin]", "passwd");
                }
            }

            //Encrypt Connection and connection properties
            EncryptConnectionToAes();

            // Encrypt user ftp_username1,ftp_username2,ftp_password1,ftp_password2
            var userColumnsList = GetElementList("[user]", "ftp_username1,ftp_username2,ftp_password1,ftp_password2");
            if (userColumnsList.Count > 0)
            {
                foreach (var user in userColumnsList)
                {
                    SaveEncryptedInAes(user, "[user]", "ftp_username1,ftp_username2,ftp_password1,ftp_password2");
                }
            }

            //Encrypt Computer ftp_username1,ftp_username2,ftp_password1,ftp_password2
            var computerColumnsList = GetElementList("[computer]", "ftp_username1,ftp_username2,ftp_password1,ftp_password2");
            if (computerColumnsList.Count > 0)
            {
                foreach (var computer in computerColumnsList)
                {
                    SaveEncryptedInAes(computer, "[computer]", "ftp_username1,ftp_username2,ftp_password1,ftp_password2");
                }
            }

            //Encrypt Email password
            var emailElements = GetElementList("[email]", "password");
            if (emailElements.Count > 0)
            {
                foreach (var email in emailElements)
                {
                    SaveEncryptedInAes(email, "[email]", "password");
                }
            }

            //Encrypt  element username and password
            var esElements = GetElementList("[es]", "username,password");
            if (esElements.Count > 0)
            {
                foreach (var es in esElements)
                {
                    SaveEncryptedInAes(es, "[es]", "username,password");
                }
            }

            //Encrypt  reportserver username and password
            var reportserverElements = GetElementList("[reportserver]", "username,password");
            if (reportserverElements.Count > 0)
            {
                foreach (var report in reportserverElements)
                {
                    SaveEncryptedInAes(report, "[reportserver]", "username,password");
                }
            }

            //Encrypt web api 
            EncryptWebApiToAes();
        }

        /// <summary>
        /// eventPakId is handed to the statement builders; EncryptTableToAes uses the default 0.
        /// The five listed columns fill Column1 to Column5 in that order.
        /// </summary>
        public void EncryptConnectionToAes(int eventPakId = 0)
        {

            const string methodName = "EncryptConnectionToAes";
            try
            {

                var connectionElementsList = GetElementList("[connection]", "username,password,conn_string_data,apiusername,apipassword", eventPakId);
                var preValue = -1;
                if (connectionElementsList.Count > 0)
                {
                    foreach (var connetionElement in connectionElementsList)
                    {
                        SaveEncryptedInAes(connetionElement, "[connection]", "username,password,conn_string_data,apiusername,apipassword", eventPakId);

                        //Save and encrypt the connection properties 
                        if (preValue != connetionElement.Id)
                        {
                            preValue = connetionElement.Id;
                            // For connection 12 the filter reads encrypted = 1 AND
                            // connection_id=12, so only properties flagged as encrypted are
                            // rewritten.
                            var query = string.Format("encrypted = 1 AND connection_id={0}", connetionElement.Id);
                            var connectionPropertyesList = GetElementListByWhere("[connection_properties]", query);
                            if (connectionPropertyesList.Count > 0)
                            {
                                foreach (var conPropEntity in connectionPropertyesList)
                                {
                                    SaveEncryptedElementInAes("[connection_properties]", conPropEntity);
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(_con);
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Returns early when there are no webapi rows, and webapi_authorization is then left
        /// untouched. The authorization pass ignores eventPakId and takes every row whose name is
        /// exactly username or password.
        /// </summary>
        public void EncryptWebApiToAes(int eventPakId = 0)
        {
            const string methodName = "EncryptWebApiToAes";
            try
            {
                var webApiList = GetElementList("[webapi]", "username,password", eventPakId);
                if (webApiList.Count <= 0)
                {
                    return;
                }

                foreach (var webApi in webApiList)
                {
                    SaveEncryptedInAes(webApi, "[webapi]", "username,password", eventPakId);
                }

                string where = "[name] IN ('username', 'password')";
                var webApiAuthorizationList = GetElementListByWhere("[webapi_authorization]", where);
                if (webApiAuthorizationList.Count <= 0)
                {
                    return;
                }

                foreach (var webApiAuthorization in webApiAuthorizationList)
                {
                    SaveEncryptedElementInAes("[webapi_authorization]", webApiAuthorization);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(_con);
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Builds one EntityToEncrypt per row, putting the value of the i-th listed column in
        /// Column(i+1); only the first five columns are mapped. Blank or null values are skipped
        /// and leave their ColumnN null. A column whose name contains user in any case, such as
        /// ftp_username1 or apiusername, goes through the user routines, and the rest through the
        /// password routines; under V9, [email] uses the email routine.
        /// </summary>
        private List<EntityToEncrypt> GetElementList(string tableName, string columns, int eventPakId = 0)
        {
            string methodName = "GetElementList";
            _logger.EntryMessage(_className, methodName);
            var elements = new List<EntityToEncrypt>();
            try
            {
                _con = KSSQLHelper.GetSqlConnection(_connectionString);
                // The statement text comes from DBConstants; its result needs a non-null int id
                // column and each listed column as a string, or Field<T> throws a cast exception.
                _cmd = new SqlCommand(DBConstants.SqlSelectFromTable(tableName, columns, eventPakId), _con);

                // Positions in this array match Column1 to Column5 and the parameter order used in
                // SaveEncryptedInAes.
                var columnsArray = columns.Split(',');

                using (var reader = _cmd.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        var dataTable = new DataTable();
                        // Loading into a DataTable reads every row before the loop starts.
                        dataTable.Load(reader);

                        foreach (DataRow row in dataTable.Rows)
                        {
                            EntityToEncrypt login = new EntityToEncrypt()
                            {
                                Id = row.Field<int>("id")
                            };

                            for (int i = 0; i < columnsArray.Length; i++)
                            {
                                string columnEncrypted = row.Field<string>(columnsArray[i]);
                                if (!string.IsNullOrWhiteSpace(columnEncrypted))
                                {
                                    var decrypted = string.Empty;
                                    // The V9 form takes priority in both modes; otherwise AES mode
                                    // decrypts with AES, and the other mode keeps the stored text.
                                    // Example: with AES mode on, 16ABC is V9-decrypted, while a
                                    // value containing = is AES-decrypted.
                                    if (UseAesForDataDecryption)
                                    {
                                        if (UseLegacyV9EncryptionAlgorithm(columnEncrypted))
                                        {
                                            decrypted = columnsArray[i].IndexOf("user", StringComparison.OrdinalIgnoreCase) >= 0 ? KSCryptV9.DecryptUser(columnEncrypted) : ((tableName == "[email]") ? KSCryptV9.DecryptEmailPassword(columnEncrypted) : KSCryptV9.DecryptPassword(columnEncrypted));
                                        }
                                        else
                                        {                                            
                                            decrypted = columnsArray[i].IndexOf("user", StringComparison.OrdinalIgnoreCase) >= 0 ? AESCryption.DecryptStringAES(columnEncrypted, EncryptionKeys.UserKeyBytes256, EncryptionKeys.Iv256) : AESCryption.DecryptStringAES(columnEncrypted, EncryptionKeys.PwdKeyBytes256, EncryptionKeys.Iv256);
                                            // A decrypted AES value that begins with @K: loses
                                            // those three characters, so @K:secret becomes secret.
                                            if (!string.IsNullOrEmpty(decrypted) && decrypted.StartsWith("@K:"))
                                            {
                                                //Remove prefix 
                                                decrypted = decrypted.Substring(3);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (UseLegacyV9EncryptionAlgorithm(columnEncrypted))
                                        {
                                            decrypted = columnsArray[i].IndexOf("user", StringComparison.OrdinalIgnoreCase) >= 0 ? KSCryptV9.DecryptUser(columnEncrypted) : ((tableName == "[email]") ? KSCryptV9.DecryptEmailPassword(columnEncrypted) : KSCryptV9.DecryptPassword(columnEncrypted));
                                        }
                                        else
                                        {
                                            decrypted = columnEncrypted;
                                        }
                                    }
                                    switch (i)
                                    {
                                        case 0:
                                            login.Column1 = decrypted;
                                            break;
                                        case 1:
                                            login.Column2 = decrypted;
                                            break;
                                        case 2:
                                            login.Column3 = decrypted;
                                            break;
                                        case 3:
                                            login.Column4 = decrypted;
                                            break;
                                        case 4:
                                            login.Column5 = decrypted;
                                            break;
                                    }
                                    // The entity is added once for each non-blank column, so a row
                                    // with two filled columns appears twice, adjacent and as the
                                    // same object. SaveEncryptedInAes then writes that row once
                                    // per appearance.
                                    elements.Add(login);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(_con);
                _logger.ExitMessage(_className, methodName);
            }

            return elements;
        }

        /// <summary>
        /// Reads name/value rows: Column1 holds the name, which picks the user or password routine,
        /// and Column2 holds the value, which is decrypted in place. Unlike GetElementList, every
        /// row is kept whatever its value.
        /// </summary>
        private List<EntityToEncrypt> GetElementListByWhere(string tableName, string whereOption)
        {
            string methodName = "GetElementListByWhere";
            _logger.EntryMessage(_className, methodName);
            var elements = new List<EntityToEncrypt>();
            try
            {
                _con = KSSQLHelper.GetSqlConnection(_connectionString);
                _cmd = new SqlCommand(DBConstants.SelectElementsByWhere(tableName, whereOption), _con);

                using (var reader = _cmd.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        var dataTable = new DataTable();
                        dataTable.Load(reader);

                        foreach (DataRow row in dataTable.Rows)
                        {
                            var connProp = new EntityToEncrypt()
                            {
                                Id = row.Field<int>("id"),
                                Column1 = row.Field<string>("name"),
                                Column2 = row.Field<string>("value")
                            };

                            // This AES branch has no prefix removal, unlike GetElementList. Legacy
                            // values go to the V9 branch.
                            if (UseAesForDataDecryption && !UseLegacyV9EncryptionAlgorithm(connProp.Column2))
                            {
                                // The property name decides the key here: a property named
                                // username uses the user key, and any other name uses the password
                                // key.
                                var decryptedValue = connProp.Column1.IndexOf("user", StringComparison.OrdinalIgnoreCase) >= 0 ? AESCryption.DecryptStringAES(connProp.Column2, EncryptionKeys.UserKeyBytes256, EncryptionKeys.Iv256) : AESCryption.DecryptStringAES(connProp.Column2, EncryptionKeys.PwdKeyBytes256, EncryptionKeys.Iv256);
                                connProp.Column2 = decryptedValue;
                                elements.Add(connProp);
                            }
                            else
                            {
                                if (UseLegacyV9EncryptionAlgorithm(connProp.Column2))
                                {
                                    var decryptedValue = connProp.Column1.IndexOf("user", StringComparison.OrdinalIgnoreCase) >= 0 ? KSCryptV9.DecryptUser(connProp.Column2) : KSCryptV9.DecryptPassword(connProp.Column2);
                                    connProp.Column2 = decryptedValue;
                                    elements.Add(connProp);
                                }
                                else
                                {
                                    connProp.Column2 = connProp.Column2;
                                    elements.Add(connProp);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(_con);
                _logger.ExitMessage(_className, methodName);
            }

            return elements;
        }

        private int SaveEncryptedInAes(EntityToEncrypt entityToEncrypt, string tableName, string columns, int eventPakId = 0)
        {
            string methodName = "SaveEncryptedInAes";
            var rowsAffected = -1;
            try
            {
                _logger.EntryMessage(_className, methodName);
                var columnsArray = columns.Split(',');

                var columnPart = string.Empty;
                for (int i = 0; i < columnsArray.Length; i++)
                {
                    columnPart += columnsArray[i] + "=@" + columnsArray[i];
                    if (i < (columnsArray.Length - 1))
                    {
                        columnPart += ",";
                    }
                }
                _con = KSSQLHelper.GetSqlConnection(_connectionString);
                _cmd = new SqlCommand(DBConstants.SqlUpdateToEncrypt(tableName, columnPart, eventPakId), _con);

                _cmd.Parameters.Add("@id", SqlDbType.Int).Value = entityToEncrypt.Id;

                for (int i = 0; i < columnsArray.Length; i++)
                {
                    var columnValue = string.Empty;
                    switch (i)
                    {
                        case 0:
                            columnValue = entityToEncrypt.Column1;
                            break;
                        case 1:
                            columnValue = entityToEncrypt.Column2;
                            break;
                        case 2:
                            columnValue = entityToEncrypt.Column3;
                            break;
                        case 3:
                            columnValue = entityToEncrypt.Column4;
                            break;
                        case 4:
                            columnValue = entityToEncrypt.Column5;
                            break;
                    }
                    // EncryptKsCryptAlgorithm returns an empty string for null or blank input, so
                    // both outcomes of the null check below agree when the value is null.
                    var encrypted = EncryptKsCryptAlgorithm(tableName, columnsArray[i], columnValue);
                    _cmd.Parameters.Add("@" + columnsArray[i], SqlDbType.NVarChar).Value = (columnValue != null) ? encrypted : string.Empty;
                }

                rowsAffected = _cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(_con);
                _logger.ExitMessage(_className, methodName);
            }

            return rowsAffected;
        }

        private int SaveEncryptedElementInAes(string tableName, EntityToEncrypt entityToEncrypt)
        {
            string methodName = "SaveEncryptedElementInAes";
            var rowsAffected = -1;
            try
            {
                _logger.EntryMessage(_className, methodName);

                _con = KSSQLHelper.GetSqlConnection(_connectionString);
                _cmd = new SqlCommand(DBConstants.SqlUpdateElementToEncrypt(tableName), _con);

                _cmd.Parameters.Add("@id", SqlDbType.Int).Value = entityToEncrypt.Id;

                var encrypted = EncryptKsCryptAlgorithm(tableName, entityToEncrypt.Column1, entityToEncrypt.Column2);
                _cmd.Parameters.Add("@value", SqlDbType.NVarChar).Value = (entityToEncrypt.Column2 != null) ? encrypted : string.Empty;
                rowsAffected = _cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(_con);
                _logger.ExitMessage(_className, methodName);
            }

            return rowsAffected;
        }

        /// <summary>
        /// Treats a value as V9 when it is blank, or when it starts with 16 or 9A and contains no =
        /// character. Examples: 16F0 gives true, 9AB= gives false, abc gives false, and an empty or
        /// whitespace string gives true.
        /// </summary>
        private bool UseLegacyV9EncryptionAlgorithm(string stringEncrypted)
        {
            var result = string.IsNullOrWhiteSpace(stringEncrypted);
            if (!result)
            {
                result = (stringEncrypted.StartsWith("16") || stringEncrypted.StartsWith("9A")) && !(stringEncrypted.Contains("="));
            }
            return result;
        }

        /// <summary>
        /// Returns the value to store. Blank input gives an empty string. Input containing = is
        /// returned unchanged when the matching KSCrypt decrypt call succeeds, or is encrypted when
        /// that call throws. Any other input is encrypted. The routine is chosen as in the readers:
        /// user when the column name contains user, email password for [email], password otherwise,
        /// so a value already in KSCrypt form is not encrypted twice.
        /// </summary>
        private string EncryptKsCryptAlgorithm(string tableName, string columnName, string columnValue)
        {
            var methodName = "useKSCryptAlgorithm";
            var result = string.Empty;

            if (!string.IsNullOrWhiteSpace(columnValue))
            {
                if (columnValue.Contains("="))
                {
                    // Only whether the decrypt call throws is used; the decrypted text is
                    // discarded.
                    try
                    {
                        // The check is on the column name here, as in the encrypt calls.
                        if (columnName.IndexOf("user", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            // Callers pass bracketed names such as "[email]".
                            if (tableName == "[email]")
                            {
                                var encrypt = KSCrypt.DecryptEmailPassword(columnValue);
                            }
                            else
                            {
                                var encrypt = KSCrypt.DecryptPassword(columnValue, false);
                            }                            
                        }
                        else
                        {
                            var encrypt = KSCrypt.DecryptUser(columnValue, false);
                        }
                        _logger.Info(_className, methodName, "A value of the column " + columnName + " for the table: " + tableName + " is already encrypted.");
                        result = columnValue;
                    }
                    catch (Exception)
                    {
                        _logger.Info(_className, methodName, "A value of the column " + columnName + " for the table: " + tableName + " was encrypted.");
                        return columnName.IndexOf("user", StringComparison.OrdinalIgnoreCase) >= 0 ? KSCrypt.EncryptUser(columnValue, false) : ((tableName == "[email]") ? KSCrypt.EncryptEmailPassword(columnValue) : KSCrypt.EncryptPassword(columnValue, false));
                    }
                }
                else
                {
                    _logger.Info(_className, methodName, "A value of the column " + columnName + " for the table: " + tableName + " was encrypted.");
                    result = columnName.IndexOf("user", StringComparison.OrdinalIgnoreCase) >= 0 ? KSCrypt.EncryptUser(columnValue, false) : ((tableName == "[email]") ? KSCrypt.EncryptEmailPassword(columnValue) : KSCrypt.EncryptPassword(columnValue, false));
                }
            }

            return result;
        }
    }
}
