/*
 * Reads and writes administration data (roles and their entitlements, users and their access
 * trees, email transports, webcast locations and user-count figures) by calling named stored
 * procedures through KSSQLHelper and mapping result columns with the base class read helpers. Most
 * public methods follow one shape: log entry, open a connection, build the command in the shared
 * cmd field, execute, map rows or a scalar, then close the reader and connection in finally and
 * log exit, rethrowing any error after logging it. Because cmd is reassigned on every call, a
 * method that calls another leaves cmd pointing at the inner command; the test methods depend on
 * this when InsertRecordInPackageTable clears the command set by RetrieveTestEventId. Several
 * methods hand work to other DAOs built from the same logger, and the Perform*Test methods chain a
 * test event lookup, a package insert and an outgoing-item save, then switch on the matching
 * module.
 */
namespace KSDAO
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;

    using KSContracts;
    using KSContracts.KSDAO;

    using MitaVel;

    using KSEnum;

    using GarbeTec;
    using GarbeTec.Exceptions;

    /// <summary>
    /// The Admin data access layer
    /// </summary>
    public class AdminDAO : KSDAOBase, IAdminDAO
    {
        /// <summary>
        /// Command shared by every method of the instance; each method replaces it with a fresh
        /// command from KSSQLHelper.GetSqlCommand, so after a nested call (restrictionEntitlements,
        /// RetrieveTestEventId, GetListOfRoles from GetKSUserDefinition) it holds the inner
        /// method's command, not the caller's.
        /// </summary>
        private SqlCommand cmd;

        /// <summary>
        /// Sets the logger and sets the class name
        /// </summary>
        /// <param name="logger">An instance of the KS logger</param>
        public AdminDAO(IKSLogger logger)
            : base(logger)
        {
            // The class name is passed as the first argument of every entry, exit, info and error
            // log call in this class, so log lines from it can be told apart from other DAOs.
            this._className = "AdminDAO";
        }

        /// <summary>
        /// Sets the connection string and sets the class name
        /// </summary>
        /// <param name="connection">Encrypted database connection string</param>
        public AdminDAO(string connection)
            : base(null, connection)
        {
            // Sets the same class name as the logger constructor, so log calls name this class
            // whichever constructor built the instance.
            this._className = "AdminDAO";
        }

        /// <summary>
        /// Gets the entitlements of a role.  
        /// </summary>
        /// <remarks>
        /// Entitlements contain all of the entitlements in the db with a 
        /// flag set for those that the role has access to.  
        /// </remarks>
        /// <param name="role">The role being looked up (with an Id and name)</param>
        /// <returns>The role passed in, with an added flag called Entitlements</returns>
        public KSRole GetEntitlementsOfRole(KSRole role)
        {
            string methodName = "GetEntitlementsOfRole";
            var entitlementsList = new List<KSEntitlement>();
            SqlDataReader dataReader = null;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                // The connection stays open until the finally block and is also handed to
                // restrictionEntitlements, so both queries of this method run on this one
                // connection.
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.getEntitlementsOfRole", sqlConnection);
                // The first query uses the id of the role being viewed; the second query in
                // restrictionEntitlements uses role.LoggedInRoleId instead.
                cmd.Parameters.Add("@roleId", SqlDbType.Int).Value = role.Id;
                dataReader = cmd.ExecuteReader();
                // With no rows, nothing on role is changed: the entitlement lists are not
                // assigned, restrictionEntitlements and ReadEntityFieldsByDefault are skipped, and
                // the caller gets back the role as it was passed in.
                if (dataReader.HasRows)
                {
                    int counter = 0;
                    using (dataReader)
                    {
                        while (dataReader.Read())
                        {
                            // Every row repeats the role's own columns next to one entitlement, so
                            // they are copied only from the first row. role.Id is overwritten here
                            // from RoleId, with -1 if that value cannot be read, which is why
                            // DuplicateRole saves the original id before calling this method.
                            if (counter == 0)
                            {
                                role.Id = readInt(dataReader, "RoleId", -1);
                                role.Description = readString(dataReader, "RoleDescription", "");
                                role.RoleName = readString(dataReader, "RoleName", "");
                                counter++;
                            }

                            // One entitlement per row; isChecked carries whether the viewed role
                            // holds it, and a missing value reads as false.
                            var newEntitlement = new KSEntitlement
                            {
                                EntitlementId = readInt(dataReader, "EntitlementId", -1),
                                EntitlementName = readString(dataReader, "EntitlementName", ""),
                                EntitlementDescription = readString(dataReader, "EntitlementDescription", ""),
                                EntitlementCategory = readString(dataReader, "EntitlementCategory", ""),
                                IsChecked = readBoolean(dataReader, "isChecked", false),
                                EntitlementLevel = readString(dataReader, "EntitlementLevel", "")
                            };
                            entitlementsList.Add(newEntitlement);
                        }

                        // Entitlements are split by exact, case-sensitive category text; a row
                        // whose category is neither "admin" nor "event" lands in neither list. For
                        // example rows with categories admin, event and report give one entry in
                        // each list, and the report row is dropped.
                        role.AdminAndSetupEntitlements = entitlementsList.Where(e => e.EntitlementCategory == "admin").ToList();
                        role.EventDesignerEntitlements = entitlementsList.Where(e => e.EntitlementCategory == "event").ToList();

                        // Runs after both lists are assigned, because it removes items from them.
                        // The open reader is passed in so it can be closed before a second
                        // ExecuteReader on the same connection, which cannot normally run while a
                        // reader is still open on it.
                        restrictionEntitlements(ref role, dataReader, sqlConnection);
                        // Runs after restrictionEntitlements has closed the reader, so it is not
                        // handed the reader and fills the role's remaining fields on its own.
                        KSSQLHelper.ReadEntityFieldsByDefault(role);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                // Covers the path where ExecuteReader succeeded but HasRows was false, so the
                // using block never took the reader; on the other paths the reader is already
                // closed by the using block or by restrictionEntitlements.
                if (dataReader != null && !dataReader.IsClosed)
                {
                    dataReader.Close();
                }

                // This method owns the connection; restrictionEntitlements uses it but leaves it
                // open, so it is closed only here.
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return role;
        }

        /// <summary>
        /// Re-reads getEntitlementsOfRole for the logged-in role and, for each admin or event row
        /// whose isChecked is false, calls List.Remove on the matching list of the viewed role.
        /// Remove finds its target through KSEntitlement's Equals, so the freshly built object
        /// removes an entry only when that equality matches it. The connection belongs to the
        /// caller and is not closed here; the reader passed in is the caller's.
        /// </summary>
        private void restrictionEntitlements(ref KSRole role, SqlDataReader dataReader, SqlConnection conn)
        {
            string methodName = "restrictionEntitlements";
            // The caller's reader is closed first because a second reader cannot be opened on this
            // connection while it is still open; the caller's using block later disposes the
            // already closed reader.
            if (dataReader != null && !dataReader.IsClosed)
            {
                dataReader.Close();
            }

            try
            {
                _logger.EntryMessage(_className, methodName);
                // Replaces the shared cmd; the caller does not use its own command after this
                // call, so nothing depends on the earlier value.
                cmd = KSSQLHelper.GetSqlCommand("dbo.getEntitlementsOfRole", conn);
                // LoggedInRoleId must be set on the role by the caller; the viewed role's Id is
                // not used in this query.
                cmd.Parameters.Add("@roleId", SqlDbType.Int).Value = role.LoggedInRoleId;
                dataReader = cmd.ExecuteReader();
                if (dataReader.HasRows)
                {
                    using (dataReader)
                    {
                        while (dataReader.Read())
                        {
                            var newEntitlement = new KSEntitlement
                            {
                                EntitlementId = readInt(dataReader, "EntitlementId", -1),
                                EntitlementName = readString(dataReader, "EntitlementName", ""),
                                EntitlementDescription = readString(dataReader, "EntitlementDescription", ""),
                                EntitlementCategory = readString(dataReader, "EntitlementCategory", ""),
                                IsChecked = readBoolean(dataReader, "isChecked", false),
                                EntitlementLevel = readString(dataReader, "EntitlementLevel", "")
                            };
                            // Example: a logged-in role row with category admin and isChecked
                            // false leads to a removal attempt on AdminAndSetupEntitlements;
                            // checked rows and rows of other categories leave both lists
                            // untouched.
                            if (newEntitlement.EntitlementCategory == "admin" && !newEntitlement.IsChecked)
                            {
                                role.AdminAndSetupEntitlements.Remove(newEntitlement);
                            }

                            if (newEntitlement.EntitlementCategory == "event" && !newEntitlement.IsChecked)
                            {
                                role.EventDesignerEntitlements.Remove(newEntitlement);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                // Only the reader is closed here; the connection stays open for the caller, which
                // closes it in its own finally block.
                if (dataReader != null && !dataReader.IsClosed)
                {
                    dataReader.Close();
                }

                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Gets a list of KSRoles
        /// </summary>
        /// <param name="loggedInUser">The logged in user</param>
        /// <param name="selectedUser">The user being edited</param>
        /// <returns>List of KSRoles</returns>
        public List<KSRole> GetListOfRoles(KSUser loggedInUser, KSUser selectedUser)
        {
            string methodName = "GetListOfRoles";
            var results = new List<KSRole>();
            SqlDataReader dataReader = null;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.getListOfRoles", sqlConnection);
                // Both user ids go to the procedure, which returns the roles visible to the
                // logged-in user and marks through is_selected the ones given to the selected
                // user.
                cmd.Parameters.Add("@loggedInUserID", SqlDbType.Int).Value = loggedInUser.Id;
                cmd.Parameters.Add("@selectedUserID", SqlDbType.Int).Value = selectedUser.Id;
                dataReader = cmd.ExecuteReader();
                // With no rows the method returns the empty list created above, never null.
                if (dataReader.HasRows)
                {
                    using (dataReader)
                    {
                        while (dataReader.Read())
                        {
                            var newRole = new KSRole();
                            newRole.Id = readInt(dataReader, "roleId", -1);
                            // The role name goes into Text, not RoleName as in
                            // GetEntitlementsOfRole; SaveRole reads Text when it sends @name.
                            newRole.Text = readString(dataReader, "RoleName", "");
                            newRole.Description = readString(dataReader, "RoleDescription", "");
                            newRole.SystemEntity = readBoolean(dataReader, "system_entity", false);
                            newRole.CreatedBy = readString(dataReader, "created_user", "");
                            newRole.CreateDate = readDateTime(dataReader, "created_dt");
                            newRole.ModifiedBy = readString(dataReader, "changed_user", "");
                            newRole.ModifiedDate = readDateTime(dataReader, "changed_dt");
                            // Only the value 1 marks a role as selected; 0, any other number, or
                            // the -1 default used when the value cannot be read all give false.
                            newRole.IsSelected = readInt(dataReader, "is_selected", -1) == 1;
                            results.Add(newRole);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                if (dataReader != null && !dataReader.IsClosed)
                {
                    dataReader.Close();
                }

                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return results;
        }

        /// <summary>
        /// Gets a list of KSRoles
        /// </summary>
        /// <param name="user">The logged in user</param>
        /// <returns>List of KSRoles</returns>
        public List<KSRole> GetListOfRoles(KSUser user)
        {
            string methodName = "GetListOfRoles";
            var results = new List<KSRole>();
            SqlDataReader dataReader = null;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                // Runs the same procedure as the two-user overload with no parameters attached;
                // rows are mapped the same way except is_selected, which this overload does not
                // read, so IsSelected keeps its default.
                cmd = KSSQLHelper.GetSqlCommand("dbo.getListOfRoles", sqlConnection);
                dataReader = cmd.ExecuteReader();
                if (dataReader.HasRows)
                {
                    using (dataReader)
                    {
                        while (dataReader.Read())
                        {
                            var newRole = new KSRole();
                            newRole.Id = readInt(dataReader, "roleId", -1);
                            newRole.Text = readString(dataReader, "RoleName", "");
                            newRole.Description = readString(dataReader, "RoleDescription", "");
                            newRole.SystemEntity = readBoolean(dataReader, "system_entity", false);
                            newRole.CreatedBy = readString(dataReader, "created_user", "");
                            newRole.CreateDate = readDateTime(dataReader, "created_dt");
                            newRole.ModifiedBy = readString(dataReader, "changed_user", "");
                            newRole.ModifiedDate = readDateTime(dataReader, "changed_dt");
                            results.Add(newRole);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                if (dataReader != null && !dataReader.IsClosed)
                {
                    dataReader.Close();
                }

                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return results;
        }

        /// <summary>
        /// Save the KS Role
        /// </summary>
        /// <param name="role">The role being saved</param>
        /// <returns>Returns the ID of the KS Role in the database</returns>
        public int SaveRole(KSRole role)
        {
            string methodName = "SaveRole";
            int roleId = -1;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.saveUpdateRole", sqlConnection);
                // Both @id and @isNew are sent; the procedure decides between insert and update,
                // and for a new role the id is whatever the object carries.
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = role.Id;
                cmd.Parameters.Add("@isNew", SqlDbType.Bit).Value = role.IsNew;
                cmd.Parameters.Add("@name", SqlDbType.NVarChar).Value = role.Text;
                cmd.Parameters.Add("@description", SqlDbType.NVarChar).Value = role.Description;
                // Builds a table-valued parameter with a single int column named id, holding only
                // checked entitlements from both lists. Example: admin entries 5 (checked) and 6
                // (unchecked) plus event entry 9 (checked) give rows 5 and 9. Both lists must be
                // non-null, or the foreach throws before anything is sent.
                var newDataTable = new DataTable();
                newDataTable.Columns.Add("id", typeof(int));
                foreach (var entitilement in role.AdminAndSetupEntitlements)
                {
                    if (entitilement.IsChecked)
                    {
                        newDataTable.Rows.Add(new object[] { entitilement.EntitlementId });
                    }
                }

                foreach (var entitilement in role.EventDesignerEntitlements)
                {
                    if (entitilement.IsChecked)
                    {
                        newDataTable.Rows.Add(new object[] { entitilement.EntitlementId });
                    }
                }

                // Given a DataTable, SqlClient infers a structured (table-valued) parameter; the
                // one-column layout must line up with the table type the procedure declares.
                cmd.Parameters.AddWithValue("@entitlements", newDataTable);
                // A new role records CreatedBy as the acting user, an existing one ModifiedBy.
                cmd.Parameters.Add("@user", SqlDbType.NVarChar).Value = role.IsNew ? role.CreatedBy : role.ModifiedBy;
                cmd.Parameters.Add("@userId", SqlDbType.NVarChar).Value = role.UserId;
                cmd.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = _ksVersion;
                // The direct cast requires the first column of the first row to be a boxed int; an
                // empty result or another numeric type throws, unlike DeleteRole, which goes
                // through Convert.ToInt32.
                roleId = (int)cmd.ExecuteScalar();
                // The procedure signals refusals with negative codes: -3 for a system role, -4 for
                // a role that does not exist. Any other value, including other negatives, is
                // returned unchanged as the role id.
                if (roleId == -3)
                {
                    throw new SystemAdminException(ExceptionConstants.CancelledOperation("role", "update", "a system role"));
                }
                if (roleId == -4)
                {
                    throw new SystemAdminException(ExceptionConstants.CancelledOperation("role", "update", "a nonexistent role"));
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown inside the try, including the SystemAdminException raised for
                // codes -3 and -4, pass through this catch, so refused saves are written to the
                // error log before reaching the caller.
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return roleId;
        }

        /// <summary>
        /// Delete the role
        /// </summary>
        /// <param name="role">The role being deleted</param>
        /// <returns>Returns the result of the delete; throws if the role has users, is a system role or does not exist</returns>
        public int DeleteRole(KSRole role)
        {
            string methodName = "DeleteRole";
            int roleId = -1;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.deleteRole", sqlConnection);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = role.Id;
                // Convert.ToInt32 accepts any numeric scalar type, and an empty result (null)
                // becomes 0 instead of throwing.
                roleId = Convert.ToInt32(cmd.ExecuteScalar());
                // Refusal codes: -2 when users still hold the role, -3 for a system role, -4 for a
                // missing role; each becomes a SystemAdminException, and any other value is
                // returned.
                if (roleId == -2)
                {
                    throw new SystemAdminException(ExceptionConstants.CancelledOperation("role", "delete", "assigned to some existing users"));
                }
                if (roleId == -3)
                {
                    throw new SystemAdminException(ExceptionConstants.CancelledOperation("role", "delete", "a system role"));
                }
                if (roleId == -4)
                {
                    throw new SystemAdminException(ExceptionConstants.CancelledOperation("role", "delete", "a nonexistent role"));
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return roleId;
        }

        /// <summary>
        /// Call stored procedure on the database to perform the copy of the role
        /// </summary>
        /// <param name="role">KS Role</param>
        /// <param name="user">The current logged-in user</param>
        /// <returns>Result of the operation</returns>
        public int DuplicateRole(KSRole role, KSUser user)
        {
            string methodName = "DuplicateRole";
            int result = -1;
            SqlConnection sqlConnection = null;
            try
            {
                // The original id is captured first because GetEntitlementsOfRole overwrites
                // role.Id from the RoleId column, with -1 when that value cannot be read.
                var idRoleOrigin = role.Id;
                // Runs before this method's entry log line, so its own entry and exit lines appear
                // first; it opens and closes its own connection and prunes by role.LoggedInRoleId,
                // so only entitlements that survive that step and are checked are copied.
                role = GetEntitlementsOfRole(role);
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.duplicateRole", sqlConnection);
                cmd.Parameters.Add("@roleID", SqlDbType.Int).Value = idRoleOrigin;
                cmd.Parameters.Add("@user", SqlDbType.NVarChar).Value = user.UserName;
                cmd.Parameters.Add("@userID", SqlDbType.NVarChar).Value = user.Id;
                cmd.Parameters.Add("@version", SqlDbType.NVarChar).Value = _ksVersion;
                // Same one-column id table as SaveRole, built from the checked entitlements of the
                // freshly loaded role, but sent under the name @roleEntitlements.
                var newDataTable = new DataTable();
                newDataTable.Columns.Add("id", typeof(int));
                foreach (var entitilement in role.AdminAndSetupEntitlements)
                {
                    if (entitilement.IsChecked)
                    {
                        newDataTable.Rows.Add(new object[] { entitilement.EntitlementId });
                    }
                }

                foreach (var entitilement in role.EventDesignerEntitlements)
                {
                    if (entitilement.IsChecked)
                    {
                        newDataTable.Rows.Add(new object[] { entitilement.EntitlementId });
                    }
                }

                cmd.Parameters.AddWithValue("@roleEntitlements", newDataTable);
                // ExecuteNonQuery returns the affected-row count reported by the server, not a
                // key; it is -1 when the procedure suppresses row counts, and that count is what
                // gets logged and returned.
                result = cmd.ExecuteNonQuery();
                _logger.Info(_className, methodName, "dbo.duplicateRole call successful. Duplicate Web API Definition created, ID = " + result);
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return result;
        }

        /// <summary>
        /// Gets a list of users for the User Admin page
        /// </summary>
        /// <param name="user">The logged in user</param>
        /// <returns>List of KSUsers</returns>
        public List<KSUser> GetListOfKSUsers(KSUser user)
        {
            string methodName = "GetListOfKSUsers";
            List<KSUser> KSUsersList = new List<KSUser>();
            SqlConnection sqlConnection = null;
            SqlDataReader dataReader = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.getListOfKSUsers", sqlConnection);
                // Only the logged-in user's id is sent; the procedure decides which users that
                // user may see.
                cmd.Parameters.Add("@loggedInUserID", SqlDbType.Int).Value = user.Id;
                dataReader = cmd.ExecuteReader();
                // With no rows the empty list is returned.
                if (dataReader.HasRows)
                {
                    using (dataReader)
                    {
                        while (dataReader.Read())
                        {
                            var newUser = new KSUser();
                            newUser.Id = readInt(dataReader, "id", -1);
                            newUser.UserName = readString(dataReader, "username", "");
                            newUser.UserNameDescription = readString(dataReader, "description", "");
                            // Each user gets a new KSRole filled from the row, so Role is never
                            // null on the users returned here.
                            newUser.Role = new KSRole();
                            newUser.Role.Id = readInt(dataReader, "roleId", -1);
                            newUser.Role.RoleName = readString(dataReader, "roleName", "");
                            newUser.Role.Description = readString(dataReader, "roleDescription", "");
                            newUser.Active = readBoolean(dataReader, "active", false);
                            newUser.SystemEntity = readBoolean(dataReader, "system_entity", false);
                            KSUsersList.Add(newUser);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                if (dataReader != null && !dataReader.IsClosed)
                {
                    dataReader.Close();
                }

                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return KSUsersList;
        }

        /// <summary>
        /// The Quantity user information
        /// </summary>
        /// <param name="currentUser">
        /// The current user.
        /// </param>
        /// <returns>
        /// The <see cref="List"/>.
        /// </returns>
        /// <exception cref="Exception">
        /// There is no a valid information about maximum user in the license.
        /// </exception>
        public List<KeyValuePair<string, int>> GetQuantityUserInfo(KSUser currentUser)
        {
            string methodName = "GetQuantityUserInfo";
            List<KeyValuePair<string, int>> quantityUserConfig = new List<KeyValuePair<string, int>>();
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.getQuantityUserInfo", sqlConnection);
                cmd.Parameters.Add("@userId", SqlDbType.Int).Value = currentUser.Id;
                // Only the first row is read; any further rows are ignored and the reader is
                // disposed by the using block.
                using (SqlDataReader dataReader = cmd.ExecuteReader())
                {
                    // A result with no row is treated as missing licence data; the exception is
                    // logged by the catch below and rethrown.
                    if (!dataReader.Read())
                    {
                        throw new Exception("There is no a valid information about maximum user in the license.");
                    }

                    // The five pairs are always added in this order: max_users, active_users,
                    // unlimited, no_more_active_users, current_active_user; a value that cannot be
                    // read becomes -1 rather than being left out.
                    quantityUserConfig.Add(new KeyValuePair<string, int>("max_users", readInt(dataReader, "max_users",  -1)));
                    quantityUserConfig.Add(new KeyValuePair<string, int>("active_users", readInt(dataReader, "active_users",  -1)));
                    quantityUserConfig.Add(new KeyValuePair<string, int>("unlimited", readInt(dataReader, "unlimited",  -1)));
                    quantityUserConfig.Add(new KeyValuePair<string, int>("no_more_active_users", readInt(dataReader, "no_more_active_users",  -1)));
                    quantityUserConfig.Add(new KeyValuePair<string, int>("current_active_user", readInt(dataReader, "current_active_user",  -1)));
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return quantityUserConfig;
        }

        /// <summary>
        /// Gets a KSUser for the User Admin page
        /// </summary>
        /// <param name="selectedUser">The selected user (PlaceHolder object)</param>
        /// <param name="loggedInUser">The logged in user</param>
        /// <returns>KSUser details</returns>
        public KSUser GetKSUserDefinition(KSUser selectedUser, KSUser loggedInUser)
        {
            string methodName = "GetKSUserDefinition";
            SqlDataReader dataReader = null;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.getKSUserDefinition", sqlConnection);
                // The placeholder must carry an Id and a non-null Role, because the row mapping
                // below writes Role.Id.
                cmd.Parameters.Add("@selectedUser", SqlDbType.Int).Value = selectedUser.Id;
                cmd.Parameters.Add("@loggedInUser", SqlDbType.Int).Value = loggedInUser.Id;
                dataReader = cmd.ExecuteReader();
                if (dataReader.HasRows)
                {
                    using (dataReader)
                    {
                        // Each row overwrites the same object, so if several rows come back the
                        // last one wins.
                        while (dataReader.Read())
                        {
                            selectedUser.UserName = readString(dataReader, "username", "");
                            selectedUser.UserNameDescription = readString(dataReader, "description", "");
                            selectedUser.Active = readBoolean(dataReader, "active", false);
                            selectedUser.Role.Id = readInt(dataReader, "role_id", -1);
                            // Each access and permission flag is true only for the value 1; any
                            // other value, or the -1 default when the value cannot be read, gives
                            // false.
                            selectedUser.AllRoles = readInt(dataReader, "accessAllRoles", -1) == 1;
                            selectedUser.AllAccounts = readInt(dataReader, "accessAllAccounts", -1) == 1;
                            selectedUser.AllApplications = readInt(dataReader, "accessAllApps", -1) == 1;
                            selectedUser.AllSubscribers = readInt(dataReader, "accessAllSubscribers", -1) == 1;
                            selectedUser.AllConnections = readInt(dataReader, "accessAllConnections", -1) == 1;

                            selectedUser.AllRolesPermission = readInt(dataReader, "allRolesPermission", -1) == 1;
                            selectedUser.AllAccountsPermission = readInt(dataReader, "allAccountsPermission", -1) == 1;
                            selectedUser.AllApplicationsPermission = readInt(dataReader, "allApplicationsPermission", -1) == 1;
                            selectedUser.AllSubscribersPermission = readInt(dataReader, "allSubscribersPermission", -1) == 1;
                            selectedUser.AllConnectionsPermission = readInt(dataReader, "allConnectionsPermission", -1) == 1;


                            // Called for every row after the specific columns are set, with the
                            // same reader and user.
                            KSSQLHelper.ReadEntityFields(dataReader, selectedUser, _logger);
                        }
                    }
                }

                // The trees load even when the definition query returned no rows. Each helper
                // opens its own connection while this method's connection is still open until
                // finally; GetListOfRoles also replaces the shared cmd.
                selectedUser.EmailTree = GetEmailTransportsForUser(loggedInUser, selectedUser);
                selectedUser.WebcastTree = GetWebcastLocations(loggedInUser, selectedUser);
                selectedUser.RoleTree = GetListOfRoles(loggedInUser, selectedUser);
                var smsdao = new SMSDAO(_logger);
                // Trees from other areas come from their own DAOs, each built with this instance's
                // logger.
                selectedUser.SMSTree = smsdao.GetSMSAccountsForKSUser(loggedInUser, selectedUser);
                var reportDAO = new ReportDAO(_logger);
                selectedUser.SSRSTree = reportDAO.GetSSRSLocationsForKSUser(loggedInUser, selectedUser);
                bool condMgmt = false;
                bool allowCategoryAssign = false;
                var appDAO = new KSApplicationsDAO(_logger);
                // Both options are passed as false for the user admin tree.
                selectedUser.AppTree = appDAO.GetApplicationsAndFolders(loggedInUser, condMgmt, selectedUser, allowCategoryAssign);
                var subDAO = new SubscriberDAO(_logger);
                // Only the Children of the returned root node are kept; the root itself is not
                // stored on the user.
                selectedUser.SubscriberTree = subDAO.GetSubscribersTreeWithoutChildren(loggedInUser, selectedUser).Children;
                var connDAO = new ConnectionDAO(_logger);
                selectedUser.ConnectionTree = connDAO.GetListOfConnections(loggedInUser, selectedUser);
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                if (dataReader != null && !dataReader.IsClosed)
                {
                    dataReader.Close();
                }

                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return selectedUser;
        }

        /// <summary>
        /// Save the KSUser
        /// </summary>
        /// <param name="user">The user</param>
        /// <returns>Returns the ID of the KSUser in the database</returns>
        public int SaveKSUser(KSUser user)
        {
            string methodName = "SaveKSUser";
            int KSUserID = -1;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.saveUpdateKSUser", sqlConnection);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = user.Id;
                cmd.Parameters.Add("@isNew", SqlDbType.Bit).Value = user.IsNew;
                cmd.Parameters.Add("@username", SqlDbType.NVarChar).Value = user.UserName;
                // A null password sends no @password parameter at all. A non-null one arrives
                // AES-encrypted, is decrypted, re-encrypted with KSCrypt.EncryptPassword and sent;
                // user.Password is overwritten along the way, so after the call it holds the
                // KSCrypt value, not the AES one.
                if (user.Password != null)
                {
                    user.Password = AESCryption.DecryptStringAES(user.Password);
                    user.Password = KSCrypt.EncryptPassword(user.Password);
                    cmd.Parameters.Add("@password", SqlDbType.NVarChar).Value = user.Password;
                }

                cmd.Parameters.Add("@description", SqlDbType.NVarChar).Value = user.UserNameDescription;
                cmd.Parameters.Add("@active", SqlDbType.Bit).Value = user.Active;
                // user.Role must be non-null, since its Id is read here.
                cmd.Parameters.Add("@roleid", SqlDbType.Int).Value = user.Role.Id;
                cmd.Parameters.Add("@allRoles", SqlDbType.Bit).Value = user.AllRoles;
                // The role, email, webcast, SSRS, SMS, application, subscriber and connection
                // assignments are each sent as one NVarChar string taken from the user's
                // ...StringDB properties.
                cmd.Parameters.Add("@roleIdsString", SqlDbType.NVarChar).Value = user.RoleIdsStringDB;
                cmd.Parameters.Add("@allAccounts", SqlDbType.Bit).Value = user.AllAccounts;
                cmd.Parameters.Add("@emailIdsString", SqlDbType.NVarChar).Value = user.EmailIdsStringDB;
                cmd.Parameters.Add("@webcastIdsString", SqlDbType.NVarChar).Value = user.WebcastIdsStringDB;
                cmd.Parameters.Add("@ssrsIdsString", SqlDbType.NVarChar).Value = user.SSRSIdsStringDB;
                cmd.Parameters.Add("@smsIdsString", SqlDbType.NVarChar).Value = user.SMSIdsStringDB;
                cmd.Parameters.Add("@allApplications", SqlDbType.Bit).Value = user.AllApplications;
                cmd.Parameters.Add("@appIdsString", SqlDbType.NVarChar).Value = user.AppIdsStringDB;
                cmd.Parameters.Add("@allSubscribers", SqlDbType.Bit).Value = user.AllSubscribers;
                cmd.Parameters.Add("@subIdsString", SqlDbType.NVarChar).Value = user.SubIdsStringDB;
                cmd.Parameters.Add("@allConnections", SqlDbType.Bit).Value = user.AllConnections;
                cmd.Parameters.Add("@connectionIdsString", SqlDbType.NVarChar).Value = user.connectionIdsStringDB;
                cmd.Parameters.Add("@user", SqlDbType.NVarChar).Value = user.IsNew ? user.CreatedBy : user.ModifiedBy;
                cmd.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = _ksVersion;
                // Direct cast: the procedure must return an int in the first column; refusal codes
                // -3 (system user) and -4 (missing user) follow, and any other value is returned
                // as the user id.
                KSUserID = (int)cmd.ExecuteScalar();
                if (KSUserID == -3)
                {
                    throw new SystemAdminException(ExceptionConstants.CancelledOperation("user", "update", "a system user"));
                }
                if (KSUserID == -4)
                {
                    throw new SystemAdminException(ExceptionConstants.CancelledOperation("user", "update", "a nonexistent user"));
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return KSUserID;
        }

        /// <summary>
        /// Delete the KSUser
        /// </summary>
        /// <param name="user">The KS user being deleted</param>
        /// <returns>Returns the result of the delete; throws if it is a system user or does not exist</returns>
        public int DeleteKSUser(KSUser user)
        {
            string methodName = "DeleteKSUser";
            int KSUserID = -1;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.deleteKSUser", sqlConnection);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = user.Id;
                // Convert.ToInt32 accepts other numeric types and turns an empty result into 0.
                // This procedure's refusal codes are -3 and -4; unlike DeleteRole there is no -2
                // check.
                KSUserID = Convert.ToInt32(cmd.ExecuteScalar());
                if (KSUserID == -3)
                {
                    throw new SystemAdminException(ExceptionConstants.CancelledOperation("user", "delete", "a system user"));
                }
                if (KSUserID == -4)
                {
                    throw new SystemAdminException(ExceptionConstants.CancelledOperation("user", "delete", "a nonexistent user"));
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return KSUserID;
        }

        /// <summary>
        /// Call stored procedure on the database to perform the copy of the user
        /// </summary>
        /// <param name="userToCopy">The KSUser instance</param>
        /// <returns>Result of the operation</returns>
        public int DuplicateKSUser(KSUser userToCopy)
        {
            string methodName = "DuplicateUser";
            int result = -1;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.duplicateKSUser", sqlConnection);
                // Unlike SaveKSUser there is no null check: the password is always converted from
                // its AES form to the KSCrypt form before the copy, and userToCopy.Password keeps
                // the converted value.
                userToCopy.Password = AESCryption.DecryptStringAES(userToCopy.Password);
                userToCopy.Password = KSCrypt.EncryptPassword(userToCopy.Password);
                cmd.Parameters.Add("@username", SqlDbType.NVarChar).Value = userToCopy.UserName;
                // @userId names the user being copied and @username the new user's name; the
                // acting user comes from CreatedBy and LoggedInUserId.
                cmd.Parameters.Add("@userId", SqlDbType.Int).Value = userToCopy.Id;
                cmd.Parameters.Add("@newUserPassword", SqlDbType.NVarChar).Value = userToCopy.Password;
                cmd.Parameters.Add("@userInSession", SqlDbType.NVarChar).Value = userToCopy.CreatedBy;
                cmd.Parameters.Add("@loggedInUserID", SqlDbType.Int).Value = userToCopy.LoggedInUserId;
                cmd.Parameters.Add("@version", SqlDbType.NVarChar).Value = _ksVersion;
                // Direct cast of the scalar; codes -3 and -4 raise SystemAdminException with
                // "update" as the operation text, and any other value is returned.
                result = (int)cmd.ExecuteScalar();
                if (result == -3)
                {
                    throw new SystemAdminException(ExceptionConstants.CancelledOperation("user", "update", "a system user"));
                }
                if (result == -4)
                {
                    throw new SystemAdminException(ExceptionConstants.CancelledOperation("user", "update", "a nonexistent user"));
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return result;
        }

        /// <summary>
        /// Gets a list of email transports for the user admin page
        /// </summary>
        /// <param name="loggedInUser">The logged in user</param>
        /// <param name="selectedUser">The selected user</param>
        /// <returns>List of EmailTransport objects </returns>
        public List<EmailTransport> GetEmailTransportsForUser(KSUser loggedInUser, KSUser selectedUser)
        {
            string methodName = "GetEmailTransportsForUser";
            List<EmailTransport> results = new List<EmailTransport>();
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.getListOfEmailTransportsForUser", sqlConnection);
                // A null logged-in user is sent as id 0; selectedUser must be non-null, since its
                // Id is read unconditionally.
                cmd.Parameters.Add(new SqlParameter("@loggedInUserID", SqlDbType.Int)).Value = loggedInUser != null ? loggedInUser.Id : 0;
                cmd.Parameters.Add(new SqlParameter("@selectedUserID", SqlDbType.Int)).Value = selectedUser.Id;
                reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            var email = new EmailTransport();
                            // Common entity fields are filled first, so the specific columns set
                            // below take precedence wherever both write the same property.
                            KSSQLHelper.ReadEntityFields(reader, email, _logger);
                            email.Description = readString(reader, "description", "");
                            email.MailType = readString(reader, "mail_type", "");
                            // Mail type is reduced to two values: the text of
                            // TransportMailType.Default is kept, and anything else, including an
                            // empty value, becomes the Global text.
                            email.MailType = email.MailType == TransportMailType.Default.ToString() ? TransportMailType.Default.ToString() : TransportMailType.Global.ToString();
                            email.LoginName = readString(reader, "loginname", "");
                            email.Active = readBoolean(reader, "active", false);
                            email.SMTPServerName = readString(reader, "smtpservername", "");
                            email.Password = readString(reader, "password", "");
                            int port = -1;
                            // The port is stored as text; TryParse sets port to 0 when parsing
                            // fails, so "25" gives 25 but "" or "abc" gives 0, not -1.
                            int.TryParse(readString(reader, "smtpport", ""), out port);
                            email.SMTPPort = port;
                            email.SMTPFromName = readString(reader, "smtpfromname", "");
                            email.PopServerName = readString(reader, "popservername", "");
                            email.PopPort = readString(reader, "popport", "");
                            email.AuthenticationMethods = readString(reader, "authmethod", "");
                            email.PopChar = readString(reader, "popchar", "");
                            email.IsTLSEnabled = readBoolean(reader, "isTLSEnabled", false);
                            // Only isSelected equal to 1 marks the transport as assigned to the
                            // selected user.
                            email.IsSelected = readInt(reader, "isSelected", -1) == 1;
                            email.PopLoad = readBoolean(reader, "popload", false);
                            results.Add(email);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                // Closes the reader whether or not the using block already disposed it; closing a
                // closed reader has no further effect.
                if (reader != null)
                {
                    reader.Close();
                }

                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return results;
        }

        /// <summary>
        ///     Get an instance of the mail transport
        /// </summary>
        /// <param name="email"> The mail transport </param>
        /// <returns> The mail transport entity </returns>
        public EmailTransport GetEmailTransport(EmailTransport email)
        {
            string className = this._className;
            string methodName = "GetEmailTransport";
            // Both start as null so the finally block can tell whether they were ever opened.
            var dataReader = default(SqlDataReader);
            var conn = default(SqlConnection);
            try
            {
                _logger.EntryMessage(className, methodName);
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                this.cmd = KSSQLHelper.GetSqlCommand("dbo.getEmailTransport", conn);
                // Only email.Id is used as input; the same object is filled and returned, so the
                // caller's instance is changed in place.
                this.cmd.Parameters.Add("@id", SqlDbType.Int).Value = email.Id;
                dataReader = this.cmd.ExecuteReader();

                if (dataReader.HasRows)
                {
                    using (dataReader)
                    {
                        // Each row overwrites the same fields, so the last row wins; with no rows
                        // the object comes back exactly as passed in.
                        while (dataReader.Read())
                        {
                            email.Description = this.readString(dataReader, "description", "");
                            email.Active = this.readBoolean(dataReader, "active", false);
                            email.MailType = this.readString(dataReader, "mail_type", "");
                            // Same two-value normalisation of the mail type as the list query, so
                            // both reads agree on the stored text.
                            email.MailType = email.MailType == TransportMailType.Default.ToString() ? TransportMailType.Default.ToString() : TransportMailType.Global.ToString();
                            email.LoginName = this.readString(dataReader, "loginname", "");
                            email.Notes = this.readString(dataReader, "notes", "");
                            email.SMTPServerName = this.readString(dataReader, "smtpservername", "");
                            email.SMTPFromName = this.readString(dataReader, "smtpfromname", "");
                            int port = -1;
                            // Same parsing as the list query: text that is not a number gives port
                            // 0.
                            int.TryParse(this.readString(dataReader, "smtpport", ""), out port);
                            email.SMTPPort = port;
                            email.PostOffice = this.readString(dataReader, "postoffice", "");
                            email.AuthenticationMethods = this.readString(dataReader, "authmethod", "");
                            email.IsTLSEnabled = this.readBoolean(dataReader, "isTLSEnabled", false);
                            email.PopServerName = this.readString(dataReader, "popservername", "");
                            email.PopPort = this.readString(dataReader, "popport", "");
                            email.AuthenticationMethods = this.readString(dataReader, "authmethod", "");
                            email.PopChar = this.readString(dataReader, "popchar", "");
                            email.CreateDate = this.readDateTime(dataReader, "created_dt");
                            email.CreatedBy = this.readString(dataReader, "created_user", "");
                            email.Created_version = this.readString(dataReader, "created_version", "");
                            email.ModifiedDate = this.readDateTime(dataReader, "changed_dt");
                            email.ModifiedBy = this.readString(dataReader, "changed_user", "");
                            email.Modified_version = this.readString(dataReader, "changed_version", "");
                            email.PopCycle = this.readInt(dataReader, "popcycle", -1);
                            email.PopKeep = this.readInt(dataReader, "popkeep", -1);
                            email.PopLoad = this.readBoolean(dataReader, "popload", false);
                            email.Poprefuseatt = this.readBoolean(dataReader, "poprefuseatt", false);
                            email.PopDelete = this.readBoolean(dataReader, "popdelete", false);
                            email.PopPost = this.readBoolean(dataReader, "poppost", false);
                            email.PopConnection_ID = this.readInt(dataReader, "popconnection_id", -1);
                            email.PopTable = this.readString(dataReader, "poptable", "");
                            // OAuth fields (message format, grant type, tokens, session state) are
                            // read for every transport, whatever its mail type.
                            email.OAUTH2MessageFormat = this.readString(dataReader, "oauth2_message_format", "");
                            email.GrantType = this.readString(dataReader, "grant_type", "");
                            email.AccessToken = this.readString(dataReader, "access_token", "");
                            email.RefreshToken = this.readString(dataReader, "refresh_token", "");
                            email.History = this.readString(dataReader, "history", "");
                            email.SessionState = this.readString(dataReader, "session_state", "");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(className, methodName, ex);
                throw ex;
            }
            finally
            {
                if (dataReader != null && !dataReader.IsClosed)
                {
                    dataReader.Close();
                }

                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(className, methodName);
            }

            return email;
        }

        /// <summary>
        ///     Save the email Transport
        /// </summary>
        /// <param name="email"> The email transport </param>
        /// <returns>Returns the ID of the email transport </returns>
        public int SaveEmailTransport(EmailTransport email)
        {
            string methodName = "SaveEmailTransport";
            int result = -1;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.saveEmailTransport", sqlConnection);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = email.Id;
                cmd.Parameters.Add("@isNew", SqlDbType.Bit).Value = email.IsNew;
                cmd.Parameters.Add("@description", SqlDbType.NVarChar).Value = SetValue(email.Description);
                // The mail type is normalised on the object before it is sent, so the Default
                // branch below tests the normalised value and the caller sees it changed.
                email.MailType = email.MailType == TransportMailType.Default.ToString() ? TransportMailType.Default.ToString() : TransportMailType.Global.ToString();
                cmd.Parameters.Add("@mailtype", SqlDbType.NVarChar).Value = SetValue(email.MailType);
                cmd.Parameters.Add("@loginname", SqlDbType.NVarChar).Value = email.LoginName;
                // A null password sends no @password parameter; otherwise the AES-encrypted value
                // is decrypted and re-encrypted with KSCrypt.EncryptEmailPassword (not
                // EncryptPassword, as user passwords use) and email.Password is overwritten with
                // it.
                if (email.Password != null)
                {
                    email.Password = AESCryption.DecryptStringAES(email.Password);
                    email.Password = KSCrypt.EncryptEmailPassword(email.Password);
                    cmd.Parameters.Add("@password", SqlDbType.NVarChar).Value = email.Password;
                }
                cmd.Parameters.Add("@active", SqlDbType.Bit).Value = email.Active;
                cmd.Parameters.Add("@smtpservername", SqlDbType.NVarChar).Value = SetValue(email.SMTPServerName);
                cmd.Parameters.Add("@smtpport", SqlDbType.Int).Value = email.SMTPPort.ToString();
                // Null or empty from-name is sent as an empty string instead of going through
                // SetValue.
                cmd.Parameters.Add("@smtpfromname", SqlDbType.NVarChar).Value = string.IsNullOrEmpty(email.SMTPFromName) ? "" : email.SMTPFromName;
                cmd.Parameters.Add("@popservername", SqlDbType.NVarChar).Value = SetValue(email.PopServerName);
                cmd.Parameters.Add("@popport", SqlDbType.NVarChar).Value = SetValue(email.PopPort);
                cmd.Parameters.Add("@notes", SqlDbType.NVarChar).Value = SetValue(email.Notes);
                cmd.Parameters.Add("@postoffice", SqlDbType.NVarChar).Value = SetValue(email.PostOffice);
                cmd.Parameters.Add("@authmethod", SqlDbType.NVarChar).Value = SetValue(email.AuthenticationMethods);
                cmd.Parameters.Add("@isTLSEnabled", SqlDbType.Bit).Value = email.IsTLSEnabled;
                // A new transport records CreatedBy as the acting user, an existing one
                // ModifiedBy.
                cmd.Parameters.Add("@user", SqlDbType.NVarChar).Value = email.IsNew ? email.CreatedBy : email.ModifiedBy;
                cmd.Parameters.Add("@userId", SqlDbType.Int).Value = email.UserId;
                cmd.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = _ksVersion;
                cmd.Parameters.Add("@popchar", SqlDbType.NVarChar).Value = SetValue(email.PopChar);
                cmd.Parameters.Add("@popload", SqlDbType.Bit).Value = SetValue(email.PopLoad);
                cmd.Parameters.Add("@poprefuseatt", SqlDbType.Bit).Value = SetValue(email.Poprefuseatt);
                cmd.Parameters.Add("@popdelete", SqlDbType.Bit).Value = SetValue(email.PopDelete);
                cmd.Parameters.Add("@poppost", SqlDbType.Bit).Value = SetValue(email.PopPost);
                cmd.Parameters.Add("@popcycle", SqlDbType.Int).Value = SetValue(email.PopCycle);
                cmd.Parameters.Add("@popkeep", SqlDbType.Int).Value = SetValue(email.PopKeep);
                cmd.Parameters.Add("@poptable", SqlDbType.NVarChar).Value = SetValue(email.PopTable);
                cmd.Parameters.Add("@popconnection_id", SqlDbType.Int).Value = SetValue(email.PopConnection_ID);
                cmd.Parameters.Add("@history", SqlDbType.NVarChar).Value = SetValue(email.History);
                cmd.Parameters.Add("@session_state", SqlDbType.NVarChar).Value = SetValue(email.SessionState);
                // Tokens are sent only for the OAuth2 flow; for other flows these parameters are
                // not added at all.
                if (email.AuthFlow == KSOAuthFlow.OAUTH2)
                {
                    cmd.Parameters.Add("@access_token", SqlDbType.NVarChar).Value = SetValue(email.AccessToken);
                    cmd.Parameters.Add("@refresh_token", SqlDbType.NVarChar).Value = SetValue(email.RefreshToken);
                    // DateTime.MinValue is treated as unset; it also lies outside the range of the
                    // SQL datetime type, which starts in 1753, so it is never sent.
                    if (email.ExpiresOn != DateTime.MinValue)
                    {
                        cmd.Parameters.Add("@expires_on", SqlDbType.DateTime).Value = SetValue(email.ExpiresOn);
                    }
                }

                // Client credentials are only sent for the Default mail type, each only when
                // non-null, and each is passed through StringUtility.DecryptFrontendEncryptBackend
                // before sending.
                if (email.MailType == TransportMailType.Default.ToString())
                {
                    if (email.ClientId != null)
                    {
                        cmd.Parameters.Add("@client_id", SqlDbType.NVarChar).Value =
                            SetValue(StringUtility.DecryptFrontendEncryptBackend(email.ClientId));
                    }
                    
                    if (email.TenantId != null)
                    {
                        cmd.Parameters.Add("@tenant_id", SqlDbType.NVarChar).Value =
                            SetValue(StringUtility.DecryptFrontendEncryptBackend(email.TenantId));
                    }
                    
                    if (email.ClientSecret != null)
                    {
                        cmd.Parameters.Add("@client_secret", SqlDbType.NVarChar).Value =
                            SetValue(StringUtility.DecryptFrontendEncryptBackend(email.ClientSecret));
                    }

                    cmd.Parameters.Add("@oauth2_message_format", SqlDbType.NVarChar).Value =
                        SetValue(email.OAUTH2MessageFormat);

                    // Grant type is sent as it is, without SetValue, unlike the other optional
                    // fields.
                    cmd.Parameters.Add("@grant_type", SqlDbType.NVarChar).Value = email.GrantType;
                    // Every save that reaches this branch marks the credentials as valid.
                    cmd.Parameters.Add("@is_credential_valid", SqlDbType.Bit).Value = true;
                }

                // Direct cast: the procedure must return an int as its first value, which becomes
                // the transport id.
                result = (int)cmd.ExecuteScalar();
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return result;
        }

        /// <summary>
        ///     Delete the email transport
        /// </summary>
        /// <param name="email"> The email transport being deleted </param>
        /// <returns>Returns the number of records affected </returns>
        public int DeleteEmailTransport(EmailTransport email)
        {
            string methodName = "DeleteEmailTransport";
            int result = -1;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.deleteEmailTransport", sqlConnection);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = email.Id;
                // Returns the affected-row count reported by the server.
                result = cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return result;
        }

        /// <summary>
        /// Gets a list of webcasters for the user admin page
        /// </summary>
        /// <param name="user">The logged in user</param>
        /// <returns>List of KSWebcastDetails objects </returns>
        public List<KSWebcastDetails> GetWebcastDetailsForUser(KSUser user)
        {
            string methodName = "GetWebcastDetailsForUser";
            var webcastDetailsList = new List<KSWebcastDetails>();
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.getWebcastersForUser", sqlConnection);
                // A null user is sent as id 0; only the logged-in user's id is passed to the
                // procedure.
                cmd.Parameters.Add(new SqlParameter("@loggedInUserID", SqlDbType.Int)).Value = user != null ? user.Id : 0;
                reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            var webcastDetails = new KSWebcastDetails();
                            // IsNew is cleared before the common fields are read, and Id is set
                            // again afterwards from the id column.
                            webcastDetails.IsNew = false;
                            KSSQLHelper.ReadEntityFields(reader, webcastDetails, _logger);
                            webcastDetails.Id = readInt(reader, "id", -1);
                            webcastDetails.Description = readString(reader, "description", "");
                            webcastDetails.Ukey = readString(reader, "ukey", "");
                            webcastDetails.Epak_id = readInt(reader, "epak_id", -1);
                            webcastDetails.IsActive = readBoolean(reader, "active", false);
                            webcastDetails.Stage_Location = readString(reader, "stage_location", "");
                            webcastDetails.Publish_Location = readString(reader, "publish_location", "");
                            webcastDetails.HTML_Spec = readString(reader, "html_spec", "");
                            webcastDetails.IsFTP = readBoolean(reader, "ftp", false);
                            webcastDetails.FTP_Host = readString(reader, "ftp_host", "");
                            webcastDetails.LoginName = readString(reader, "loginname", "");
                            webcastDetails.Notes = readString(reader, "notes", "");
                            webcastDetailsList.Add(webcastDetails);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Unlike the other reads, the error is only logged and not rethrown, so the caller
                // gets the list with whatever rows were read before the failure, possibly none.
                _logger.Error(_className, methodName, e);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return webcastDetailsList;
        }

        /// <summary>
        /// Gets email transport ID based on the session ID
        /// </summary>
        /// <param name="sessionId">The user session ID</param>
        /// <returns> The Email transport id.</returns>
        public int GetEmailTransportIdBySessionId(string sessionId)
        {
            string methodName = "GetEmailTransportIdBySessionId";
            int emailTransportId = -1;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.getEmailTransportBySessionState", sqlConnection);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@session_state", SqlDbType.NVarChar).Value = sessionId;
                // ExecuteScalar returns null when no row comes back and DBNull when the first
                // column is NULL. Traced: no row gives Convert.ToInt32(null) = 0; a NULL id leaves
                // -1; a value of 12 gives 12.
                var id = cmd.ExecuteScalar();
                if (id != DBNull.Value)
                {
                    emailTransportId = Convert.ToInt32(id);
                }

                // Leaves the shared cmd with no parameters after the call.
                cmd.Parameters.Clear();
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return emailTransportId;
        }

        /// <summary>
        /// Gets email transport by session state.
        /// </summary>
        /// <param name="sessionState">The session state.</param>
        /// <returns> The email transport by session state.</returns>
        public EmailTransport GetEmailTransportBySessionState(string sessionState)
        {
            string methodName = "GetEmailTransportBySessionState";
            _logger.EntryMessage(_className, methodName);
            // A new transport is returned even when nothing matches, with every property at its
            // default.
            EmailTransport emailTransport = new EmailTransport();
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.getEmailTransportBySessionState", sqlConnection);
                cmd.Parameters.Add("@session_state", SqlDbType.NVarChar).Value = sessionState;
                using (SqlDataReader dataReader = cmd.ExecuteReader())
                {
                    if (dataReader.HasRows)
                    {
                        using (dataReader)
                        {
                            // Only the tokens and login name are copied; with several matching
                            // rows the last one wins.
                            while (dataReader.Read())
                            {
                                emailTransport.AccessToken = readString(dataReader, "access_token", "");
                                emailTransport.RefreshToken = readString(dataReader, "refresh_token", "");
                                emailTransport.LoginName = readString(dataReader, "loginname", "");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return emailTransport;
        }

        /// <summary>
        /// Gets a list of webcaster locations for the user admin page
        /// </summary>
        /// <param name="loggedInUser">The logged in user</param>
        /// <param name="selectedUser">The selected user</param>
        /// <returns>List of KSWebcastDetails objects</returns>
        public List<KSWebcastDetails> GetWebcastLocations(KSUser loggedInUser, KSUser selectedUser)
        {
            string methodName = "GetWebcastLocations";
            _logger.EntryMessage(_className, methodName);
            var webcasterList = new List<KSWebcastDetails>();
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.getWebcastersForUser", sqlConnection);
                // Both users must be non-null; the procedure is the same one
                // GetWebcastDetailsForUser calls, here with the selected user added so it can mark
                // assignments.
                cmd.Parameters.Add("@loggedInUserID", SqlDbType.Int).Value = loggedInUser.Id;
                cmd.Parameters.Add("@selectedUserID", SqlDbType.Int).Value = selectedUser.Id;
                reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            var webcaster = new KSWebcastDetails();
                            webcaster.Id = readInt(reader, "id", -1);
                            webcaster.Description = readString(reader, "description", "");
                            webcaster.HTML_Spec = readString(reader, "html_spec", "");
                            webcaster.Publish_Location = readString(reader, "publish_location", "");
                            webcaster.IsActive = readBoolean(reader, "active", false);
                            webcaster.IsFTP = readBoolean(reader, "ftp", false);
                            webcaster.Notes = readString(reader, "notes", "");
                            webcaster.CreatedBy = readString(reader, "created_user", "");
                            webcaster.CreateDate = readDateTime(reader, "created_dt");
                            webcaster.ModifiedBy = readString(reader, "changed_user", "");
                            webcaster.ModifiedDate = readDateTime(reader, "changed_dt");
                            // Only isSelected equal to 1 marks the location as assigned to the
                            // selected user.
                            webcaster.IsSelected = readInt(reader, "isSelected", -1) == 1;
                            webcasterList.Add(webcaster);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return webcasterList;
        }

        /// <summary>
        /// Saves the webcastLocation to the database
        /// </summary>
        /// <param name="webcastLocation">The webcastLocation</param>
        /// <returns>The number of records affected</returns>
        public int SaveWebcastLocation(KSWebcastDetails webcastLocation)
        {
            string methodName = "SaveWebcastLocation";
            _logger.EntryMessage(_className, methodName);
            SqlConnection sqlConnection = null;
            int result = -1;
            try
            {
                // Null notes are sent as an empty string.
                string notes = webcastLocation.Notes != null ? webcastLocation.Notes : "";
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.saveUpdateWebcaster", sqlConnection);
                cmd.Parameters.Add("@isNew", SqlDbType.Bit).Value = webcastLocation.IsNew;
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = webcastLocation.Id;
                cmd.Parameters.Add("@epak_id", SqlDbType.Int).Value = webcastLocation.Epak_id;
                cmd.Parameters.Add("@description", SqlDbType.NVarChar).Value = webcastLocation.Description;
                cmd.Parameters.Add("@active", SqlDbType.Bit).Value = webcastLocation.IsActive;
                // Staging location, FTP host, login name and password are always sent as empty
                // strings, whatever the object holds; only the fields below come from the object.
                cmd.Parameters.Add("@stage_location", SqlDbType.NVarChar).Value = "";
                cmd.Parameters.Add("@publish_location", SqlDbType.NVarChar).Value = webcastLocation.Publish_Location;
                cmd.Parameters.Add("@html_spec", SqlDbType.NVarChar).Value = webcastLocation.HTML_Spec;
                cmd.Parameters.Add("@ftp", SqlDbType.Bit).Value = webcastLocation.IsFTP;
                cmd.Parameters.Add("@ftp_host", SqlDbType.NVarChar).Value = "";
                cmd.Parameters.Add("@loginname", SqlDbType.NVarChar).Value = "";
                cmd.Parameters.Add("@password", SqlDbType.NVarChar).Value = "";
                cmd.Parameters.Add("@notes", SqlDbType.NVarChar).Value = notes;
                cmd.Parameters.Add("@user_id", SqlDbType.Int).Value = webcastLocation.UserId;
                // The acting user is CreatedBy when it is set and ModifiedBy otherwise, rather
                // than being chosen by IsNew as in the other saves.
                cmd.Parameters.Add("@user", SqlDbType.NVarChar).Value = webcastLocation.CreatedBy == null ? webcastLocation.ModifiedBy : webcastLocation.CreatedBy;
                // The version is sent as an empty string here, not _ksVersion.
                cmd.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = "";
                // Returns the affected-row count; the cast on the int result does not change it.
                result = (int)cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return result;
        }

        /// <summary>
        /// Delete the webcast location
        /// </summary>
        /// <param name="webcast">The webcast location being deleted</param>
        /// <returns>Returns the number of records affected</returns>
        public int DeleteWebcastLocation(KSWebcastDetails webcast)
        {
            string methodName = "DeleteWebcastLocation";
            _logger.EntryMessage(_className, methodName);
            int result = -1;
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                cmd = KSSQLHelper.GetSqlCommand("dbo.deleteWebcaster", sqlConnection);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = webcast.Id;
                // Returns the affected-row count for the deleted location.
                result = (int)cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return result;
        }

        /// <summary>
        /// Performs a webcast test with the current user name
        /// </summary>
        /// <param name="webcast">The webcast detail</param>
        /// <param name="enteredWebName">The webcast name entered for the test</param>
        /// <returns>Status of the insert operation</returns>
        public int PerformWebcastTest(KSWebcastDetails webcast, string enteredWebName)
        {
            string methodName = "PerformWebcastTest";
            _logger.EntryMessage(_className, methodName);
            int evenTableKey = -1;
            int packageKey = -1;
            int newWebcastKey = -1;
            try
            {
                // The test needs the shared test event; a package is inserted only when the event
                // id is positive. If either step fails, no webcast row is saved.
                evenTableKey = this.RetrieveTestEventId(webcast.CreatedBy);
                Uri outUri = null;
                Uri stageLocation = null;
                if (evenTableKey > 0)
                {
                    packageKey = this.InsertRecordInPackageTable(evenTableKey, webcast.CreatedBy);
                }

                int status = 0;
                string desc = "";
                // The path checks run whether or not the package insert succeeded; they only
                // decide the status and text recorded on the test row.
                bool notValidPath = !Directory.Exists(webcast.Publish_Location);
                // Both flags test whether Publish_Location parses as an absolute URI; the FTP and
                // SFTP pattern checks below run only when that parse succeeds.
                bool outNotValidUri = !Uri.TryCreate(webcast.Publish_Location, UriKind.Absolute, out outUri) || null == outUri;
                // StartsWith is case-sensitive, and "sftp..." does not start with "ftp", so at
                // most one of the two prefix flags is true.
                bool ftpUri = webcast.Publish_Location.StartsWith("ftp");
                bool stageLocationNotValidPath = !Uri.TryCreate(webcast.Publish_Location, UriKind.Absolute, out stageLocation) || null == stageLocation;
                bool sFtpUri = webcast.Publish_Location.StartsWith("sftp");
                // Status codes: 76 when the HTML spec file is missing, 75 when the publish folder
                // does not exist and the location is not FTP or SFTP. The FTP (77) and SFTP (78)
                // checks below run afterwards and can overwrite these, so the last failing check
                // wins.
                if (!File.Exists(webcast.HTML_Spec))
                {
                    status = 76;
                    desc = "File not found " + webcast.HTML_Spec + ".";
                }
                else if (notValidPath && !ftpUri && !sFtpUri)
                {
                    status = 75;
                    desc = "Folder '" + webcast.Publish_Location + "' could not found for publish location.";
                }

                if (ftpUri && !outNotValidUri && !StringUtility.HasFtpFormat(webcast.Publish_Location))
                {
                    status = 77;
                    desc = "The pattern of the FTP '" + webcast.Publish_Location + "' is invalid.";
                }

                if (sFtpUri && !stageLocationNotValidPath && !StringUtility.HasSFtpFormat(webcast.Publish_Location))
                {
                    status = 78;
                    desc = "The pattern of the SFTP '" + webcast.Publish_Location + "' is invalid.";
                }

                // The test row is saved even when a check failed; the failure travels in its
                // Status and Description.
                if (packageKey > 0)
                {
                    var newWeb = new KSOutWebcast();
                    var webcastDAO = new WebcasterDAO(_logger);
                    newWeb.Id = -1;
                    newWeb.IsNew = true;
                    newWeb.IsComplete = false;
                    newWeb.Status = status;
                    newWeb.Description = desc;
                    newWeb.Target_Id = 0;
                    newWeb.Target_Section = 0;
                    // The row is tied to the test event and package found above, with the tested
                    // webcast's id and the entered name.
                    newWeb.Section = (int)KSEnum.ObjectTypes.Event;
                    newWeb.Section_Id = evenTableKey;
                    newWeb.Package_Id = packageKey;
                    newWeb.Webcast_Id = webcast.Id;
                    newWeb.BackgroundColor = "D";
                    newWeb.WebcastName = enteredWebName;
                    newWeb.CreatedBy = newWeb.ModifiedBy = webcast.CreatedBy;
                    newWeb.Expiry_Date = DateTime.Now;
                    newWeb.CreateDate = DateTime.Now;
                    newWebcastKey = webcastDAO.SaveUpdateWebcast(newWeb);
                }

                // The webcast module is switched on only after a test row was saved.
                if (newWebcastKey > 0)
                {
                    var utilityDAO = new UtilityDAO(_logger);
                    utilityDAO.EnableModule((int)KSEnum.ModuleType.Webcast);
                }

                // The sign carries the outcome: a saved key of 42 with status 0 is returned as 42,
                // and with status 76 as -42.
                newWebcastKey *= status > 0 ? -1 : 1;
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            return newWebcastKey;
        }

        /// <summary>
        /// Performs a email test with the current user name
        /// </summary>
        /// <param name="email">The email.</param>
        /// <param name="enteredEmailAddress">The address the test is sent to</param>
        /// <returns>Status of the insert operation</returns>
        public int PerformEmailTest(EmailTransport email, string enteredEmailAddress)
        {
            string methodName = "PerformEmailTest";
            _logger.EntryMessage(_className, methodName);
            int evenTableKey = -1;
            int packageKey = -1;
            int newEmailKey = -1;
            try
            {
                // Same event and package steps as the webcast test; without both, no email row is
                // saved and -1 is returned.
                evenTableKey = this.RetrieveTestEventId(email.CreatedBy);
                if (evenTableKey > 0)
                {
                    packageKey = this.InsertRecordInPackageTable(evenTableKey, email.CreatedBy);
                }

                // The test email is queued with status 0 and an empty description; no checks run
                // before saving.
                if (packageKey > 0)
                {
                    var newEmail = new Email();
                    var emailDAO = new EmailDAO(_logger);
                    newEmail.Id = -1;
                    newEmail.IsNew = true;
                    newEmail.Complete = false;
                    newEmail.Status = 0;
                    newEmail.Description = "";
                    newEmail.Target_Id = 0;
                    newEmail.Target_Section = 0;
                    newEmail.Section = (int)KSEnum.ObjectTypes.Event;
                    newEmail.Section_Id = evenTableKey;
                    newEmail.Package_Id = packageKey;
                    newEmail.Email_Id = email.Id;
                    // The entered address is the recipient; email.Id links the queued email to the
                    // transport being tested.
                    newEmail.Address = enteredEmailAddress;
                    newEmail.CreatedBy = newEmail.ModifiedBy = email.CreatedBy;
                    newEmail.CreateDate = DateTime.Now;
                    newEmailKey = emailDAO.SaveUpdateEmail(newEmail, 0, 0, 0);
                }

                // The email module is switched on only when a test email row was saved.
                if (newEmailKey > 0)
                {
                    var utilityDAO = new UtilityDAO(_logger);
                    utilityDAO.EnableModule((int)KSEnum.ModuleType.Email);
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            return newEmailKey;
        }

        /// <summary>
        /// Performs a SMS test with the current user name
        /// </summary>
        /// <param name="sms">The SMS.</param>
        /// <param name="enteredSMSNumber">The number the test is sent to</param>
        /// <returns>Status of the insert operation</returns>
        public int PerformSMSTest(SMSProvider sms, string enteredSMSNumber)
        {
            string methodName = "PerformSMSTest";
            _logger.EntryMessage(_className, methodName);
            int evenTableKey = -1;
            int packageKey = -1;
            int newSMSKey = -1;
            try
            {
                // Same event and package steps as the other tests; without both, no SMS row is
                // saved and -1 is returned.
                evenTableKey = this.RetrieveTestEventId(sms.CreatedBy);
                if (evenTableKey > 0)
                {
                    packageKey = this.InsertRecordInPackageTable(evenTableKey, sms.CreatedBy);
                }

                if (packageKey > 0)
                {
                    var newSMS = new SMS();
                    var smsDAO = new SMSDAO(_logger);
                    newSMS.Id = -1;
                    newSMS.IsNew = true;
                    newSMS.Complete = false;
                    newSMS.Status = 0;
                    newSMS.SendAttempts = 0;
                    newSMS.Description = string.Empty;
                    newSMS.TargetId = 1;
                    newSMS.TargetSection = 3000;
                    newSMS.Section = (int)KSEnum.ObjectTypes.Event;
                    newSMS.SectionId = evenTableKey;
                    newSMS.PackageId = packageKey;
                    // The provider's ID links the SMS to the provider under test, and the
                    // provider's Text is used as the sender number.
                    newSMS.SMSId = sms.ID;
                    newSMS.SenderNumber = sms.Text;
                    newSMS.Number = enteredSMSNumber;
                    newSMS.CreatedBy = newSMS.ModifiedBy = sms.CreatedBy;
                    newSMSKey = smsDAO.SaveUpdateSMS(newSMS);
                }

                // The SMS module is switched on only when a test SMS row was saved.
                if (newSMSKey > 0)
                {
                    var utilityDAO = new UtilityDAO(_logger);
                    utilityDAO.EnableModule((int)KSEnum.ModuleType.SMS);
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            return newSMSKey;
        }

        /// <summary>
        /// Retrieves the event id of the default 'Perform Admin Test' event
        /// </summary>
        /// <param name="userName">The name of the user running the test</param>
        /// <returns>The id of the event</returns>
        private int RetrieveTestEventId(string userName)
        {
            string methodName = "RetrieveTestEventId";
            int evenTableKey = -1;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                // Sets the shared cmd that InsertRecordInPackageTable clears next; all three test
                // methods call this method first.
                cmd = KSSQLHelper.GetSqlCommand("dbo.retrieveTestEvent", sqlConnection);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@active", SqlDbType.Bit).Value = -1;
                // The event is identified by this fixed description and the lookup KSTESTEVENT,
                // and the other values are fixed as well, so every test run reuses the same event
                // definition.
                cmd.Parameters.Add("@description", SqlDbType.NVarChar).Value = "Perform Admin Test";
                cmd.Parameters.Add("@lookup", SqlDbType.NVarChar).Value = "KSTESTEVENT";
                cmd.Parameters.Add("@priority", SqlDbType.Int).Value = 0;
                cmd.Parameters.Add("@report_schedule", SqlDbType.Bit).Value = 0;
                cmd.Parameters.Add("@holidays", SqlDbType.Bit).Value = -1;
                cmd.Parameters.Add("@schedule_type", SqlDbType.Int).Value = -1;
                cmd.Parameters.Add("@recordset", SqlDbType.Bit).Value = 0;
                cmd.Parameters.Add("@reset", SqlDbType.Bit).Value = 0;
                cmd.Parameters.Add("@application", SqlDbType.NVarChar).Value = "KnowledgeSync";
                cmd.Parameters.Add("@unique_type", SqlDbType.Int).Value = 0;
                cmd.Parameters.Add("@unique_column", SqlDbType.NVarChar).Value = "";
                cmd.Parameters.Add("@ksuser", SqlDbType.NVarChar).Value = userName;
                cmd.Parameters.Add("@ksversion", SqlDbType.NVarChar).Value = _ksVersion;
                // Direct cast: the procedure must return an int; the test methods treat only
                // positive values as a usable event id.
                evenTableKey = (int)cmd.ExecuteScalar();
                // Leaves the shared cmd on the field with no parameters.
                cmd.Parameters.Clear();
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return evenTableKey;
        }

        /// <summary>
        /// Inserts the record in the Package Table
        /// </summary>
        /// <param name="eventId">
        /// The event Id.
        /// </param>
        /// <param name="username">
        /// The user name.
        /// </param>
        /// <returns>
        /// Status of the insert operation
        /// </returns>
        private int InsertRecordInPackageTable(int eventId, string username)
        {
            string methodName = "InsertRecordInPackageTable";
            int packageKey = -1;
            try
            {
                _logger.EntryMessage(_className, methodName);
                var newPackage = new Package();
                var packageDAO = new PackageDAO(_logger);
                var utilityDAO = new UtilityDAO(_logger);
                newPackage.Id = -1;
                newPackage.isNew = true;
                newPackage.SectionID = eventId;
                newPackage.AttachmentCount = 0;
                // DateTime.Now is read separately for each text and formatted with the current
                // culture, so the texts can differ if the clock passes a second while they are
                // built.
                newPackage.Subject = "Performing Test " + DateTime.Now.ToString();
                newPackage.Page_Message = "Performing Test " + DateTime.Now.ToString();
                newPackage.Message = "Performing Test " + DateTime.Now.ToString();
                newPackage.Fax_Coverage = "1";
                newPackage.Event = "Perform Test";
                newPackage.Application = new KS_Application();
                // The application name comes from the OEM configuration value ProductName, fetched
                // on every call.
                newPackage.Application.Text = utilityDAO.GetOEMConfiguration("ProductName");
                newPackage.Fax_Message = "Performing Test " + DateTime.Now.ToString();
                newPackage.Fax_Comments = "Performing Test " + DateTime.Now.ToString();
                newPackage.Webcast_Subject = "Performing Test " + DateTime.Now.ToString();
                newPackage.Webcast_Message = "Performing Test " + DateTime.Now.ToString();
                newPackage.IM_Message = "Performing Test " + DateTime.Now.ToString();
                newPackage.SMS_Message = "Performing Test " + DateTime.Now.ToString();
                newPackage.CreatedBy = newPackage.ModifiedBy = username;
                // Clears the shared cmd, which must already be set; in all three callers
                // RetrieveTestEventId has just assigned it, and a null cmd here would throw.
                cmd.Parameters.Clear();
                // Returns the key from PackageDAO; callers go on to save their test item only when
                // it is positive.
                packageKey = packageDAO.SaveUpdatePackage(newPackage);
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            return packageKey;
        }
    }
}
