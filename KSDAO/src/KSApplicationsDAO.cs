/*
 * Reads and writes the application and folder tree in SQL Server through stored procedures, and
 * moves applications together with their report and script files between the event-package store
 * and the object store. Each read method gets its own connection, turns reader rows into KSEntity,
 * KSFolder or KS_Application objects, and closes the reader and the connection in finally.
 * GetApplicationsAndFolders also nests those rows into a tree through the recursive insertItem.
 * The two migrate methods pass one connection and one transaction through the private Transfer
 * helpers, and each helper must attach that transaction to its own command. They commit only after
 * every step has run, and a method that catches an exception logs it and then rethrows it.
 */
using KSContracts;
using KSContracts.KSDAO;
using KSEnum;
using MitaVel;
using GarbeTec;
using KSDAO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Configuration;
namespace KSDAO
{
    /// <summary>
    /// Works on top of KSDAOBase: _className, _logger, _connectionString and _ksVersion are used
    /// here but are not declared in this class.
    /// </summary>
    public class KSApplicationsDAO : KSDAOBase, IApplicationDAO
    {
        /// <summary>
        /// Helper DAO used to fill in the connection details of each application row and to save
        /// table names by connection.
        /// </summary>
        ConnectionDAO _connectionDAO;

        /// <summary>
        /// GetListOfApplications, GetApplicationsAndFolders and SaveTableNameByApplication all call
        /// _connectionDAO, and this is the constructor that creates it.
        /// </summary>
        public KSApplicationsDAO(IKSLogger logger)
            : base(logger)
        {
            // _className is the first argument of every EntryMessage, Error and ExitMessage call
            // in this class.
            _className = "KSApplicationsDAO";
            _connectionDAO = new ConnectionDAO(logger);
        }

        /// <summary>
        /// Passes the given connection string to the base, together with a null logger.
        /// </summary>
        public KSApplicationsDAO(string connection)
            : base(null,connection)
        {
            _className = "KSApplicationsDAO";
        }

        /// <summary>
        /// Returns a flat list of the user's applications from dbo.getListOfApplications, one
        /// KS_Application per row, each with its connection details loaded. The list is empty when
        /// the procedure returns no rows. A null user throws before any connection is made.
        /// </summary>
        public List<KS_Application> GetListOfApplications(KSUser user)
        {
            string methodName = "GetListOfApplications";
            List<KS_Application> apps = new List<KS_Application>();
            SqlConnection GSTRdbConnection = null;
            SqlDataReader dr = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                if (user == null)
                {
                    throw new Exception("User entity is empty.");
                }
                // The connection is taken here and passed to CloseSQLConnection in finally, so it
                // is released whether the loop below finishes or throws.
                GSTRdbConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand getAllAppsNFolders = KSSQLHelper.GetSqlCommand("dbo.getListOfApplications", GSTRdbConnection);   
                getAllAppsNFolders.Parameters.Add("@userid", SqlDbType.Int).Value = user.Id;
                dr = getAllAppsNFolders.ExecuteReader();
                // The using block runs only when rows exist. With no rows the reader is closed by
                // the finally block instead, and apps is returned empty.
                if (dr.HasRows)
                {
                    using (dr)
                    {
                        while (dr.Read())
                        {
                            KS_Application ks_App = new KS_Application();
                            // ID goes through Convert.ToInt32 directly, so a null ID throws
                            // InvalidCastException. ConnectionId and EpakId are read through
                            // readInt with -1 passed as the fallback.
                            ks_App.Id = Convert.ToInt32(dr["ID"]);
                            ks_App.Text = dr["Description"].ToString();
                            ks_App.ConnectionId = readInt(dr, "ConnectionId", -1);
                            ks_App.Epak_id = readInt(dr, "EpakId", -1);
                            // Connection.Id has to be set before the lookup, because
                            // GetConnectionDetails takes the Connection object and its return
                            // value replaces ks_App.Connection. The lookup runs for every row,
                            // including rows whose ConnectionId came back as -1.
                            ks_App.Connection.Id = ks_App.ConnectionId;
                            ks_App.Connection = _connectionDAO.GetConnectionDetails(ks_App.Connection);
                            apps.Add(ks_App);
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                _logger.Error(_className,methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                // This Close covers two cases: the reader had no rows and never entered the using
                // block, or an exception happened before the block. Calling Close on a reader that
                // is already closed does nothing.
                if (dr != null)
                    dr.Close();
                // close the connection from here.
                KSSQLHelper.CloseSQLConnection(GSTRdbConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return apps;
        }

        /// <summary>
        /// Gets all the apps and folders from database.
        /// </summary>
        public List<KSEntity> GetApplicationsAndFolders(KSUser loggedInUser, bool withAppsChildren, KSUser selectedUser, bool withRootItem)
        {
            // Builds the tree in one pass over dbo.getAppsAndFolders. Each row becomes an entity,
            // and insertItem then attaches it to its parent if that parent is already in the tree.
            string methodName = "GetApplicationsAndFolders";
            // Holds only top-level entries. Nested entries live in the Items list of their parent
            // entity.
            List<KSEntity> apps = new List<KSEntity>();
            SqlDataReader dr = null;
            SqlConnection GSTRdbConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                if (loggedInUser == null)
                {
                    throw new Exception("User entity is empty.");
                }
                GSTRdbConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                // @withRoot carries withRootItem. The procedure also receives the ids of both the
                // logged-in user and the selected user.
                SqlCommand getAllAppsNFolders = KSSQLHelper.GetSqlCommand("dbo.getAppsAndFolders", GSTRdbConnection);

                
                getAllAppsNFolders.Parameters.Add("@loggedInUserid", SqlDbType.Int).Value = loggedInUser.Id;
                getAllAppsNFolders.Parameters.Add("@selectedUserId", SqlDbType.Int).Value = selectedUser.Id;
                getAllAppsNFolders.Parameters.Add("@withRoot", SqlDbType.Bit).Value = withRootItem;
                
                dr = getAllAppsNFolders.ExecuteReader();
                if (dr.HasRows)
                {
                    using (dr)
                    {
                        while (dr.Read())
                        {
                            // Starts as a plain KSEntity. Rows with iCode F become a KSFolder and
                            // rows with iCode 0 become a KS_Application. Rows with A, or with any
                            // other code, keep the plain type.
                            KSEntity kSEntity = new KSEntity();
                            string icode = dr["iCode"].ToString();
                            // The iCode column selects the type. For example, "F" gives a Folder
                            // with the folder icon, "0" gives an Application with the app icon,
                            // and "A" gives an ApplicationFolder with no icon set. Any other code
                            // gives a plain KSEntity with the default Type.
                            if (icode == "F")
                            {
                                kSEntity = new KSFolder();
                                kSEntity.Type = KSEntity.EntityTypes.Folder;
                                kSEntity.ImageUrl = "Content/web/treeview/folder-icon-2.png";
                            }
                            else if (icode == "0")
                            {
                                KS_Application ks_App = new KS_Application();
                                kSEntity = ks_App;
                                // ConnectionId can be null on an application row. The description
                                // and the full connection details are loaded only when it has a
                                // value. Otherwise the defaults set by the KS_Application
                                // constructor stay.
                                if (!(dr["ConnectionId"] is System.DBNull))
                                {
                                    ks_App.ConnectionId = Convert.ToInt32(dr["ConnectionId"]);
                                    ks_App.ConnectionDesc = dr["ConnectionDescription"].ToString();
                                    ks_App.Connection.Id = ks_App.ConnectionId;
                                    ks_App.Connection = _connectionDAO.GetConnectionDetails(ks_App.Connection);
                                }
                                kSEntity.Type = KSEntity.EntityTypes.Application;
                                kSEntity.ImageUrl = "Content/web/treeview/app-icon-2.png";
                                // When the caller does not want application children, the
                                // application's Items is replaced by a new, empty list.
                                if (!withAppsChildren)
                                {
                                    ks_App.Items = new List<KSEntity>();
                                }
                            }
                            else if (icode == "A")
                            {
                                // A rows stay plain KSEntity objects. insertItem accepts plain
                                // KSEntity objects as parents, so other rows can nest under them.
                                kSEntity.Type = KSEntity.EntityTypes.ApplicationFolder;
                            }

                            kSEntity.Id = Convert.ToInt32(dr["ID"]);
                            kSEntity.Text = dr["Description"].ToString();
                            // Only an isSelected value of 1 marks the entity as selected. A value
                            // of 0, any other value, or the -1 fallback leaves it unselected.
                            kSEntity.IsSelected = readInt(dr, "isSelected", -1) == 1 ? true : false;

                            // A row nests under the entity whose Id equals its ParentId, but only
                            // if that entity is already in the tree. Otherwise it becomes a
                            // top-level entry; this includes a ParentId of -1 and a parent that
                            // comes later in the result set. For example, folder 1 with ParentId
                            // -1 followed by app 5 with ParentId 1 gives apps = [folder 1], with
                            // app 5 in folder 1's Items.
                            int parentId = readInt(dr, "ParentId", -1);
                            if (!insertItem(apps, parentId, kSEntity))
                            {
                                apps.Add(kSEntity);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className,methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                if (dr != null)
                    dr.Close();
                // close the connection from here.
                KSSQLHelper.CloseSQLConnection(GSTRdbConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return apps;
        }

        /// <summary>
        /// Returns a flat list from dbo.getAllFolders. No nesting is done, so every row is a
        /// top-level entry. showAllFolders is sent to the procedure as a bit.
        /// </summary>
        public List<KSEntity> GetAlldFolders(int loggedInUserId, int selectedUserId,bool showAllFolders)
        {
            string methodName = "GetAlldFolders";
            List<KSEntity> apps = new List<KSEntity>();
            SqlDataReader dr = null;
            SqlConnection GSTRdbConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                
                GSTRdbConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand getAllAppsNFolders = KSSQLHelper.GetSqlCommand("dbo.getAllFolders", GSTRdbConnection);


                getAllAppsNFolders.Parameters.Add("@loggedInUserid", SqlDbType.Int).Value = loggedInUserId;
                getAllAppsNFolders.Parameters.Add("@selectedUserId", SqlDbType.Int).Value = selectedUserId;
                getAllAppsNFolders.Parameters.Add("@showAllFolders", SqlDbType.Bit).Value = showAllFolders;
                
                dr = getAllAppsNFolders.ExecuteReader();
                if (dr.HasRows)
                {
                    using (dr)
                    {
                        while (dr.Read())
                        {
                            KSEntity kSEntity = new KSEntity();
                            // Only F rows become a KSFolder with the Folder type and folder icon.
                            // All other rows stay plain KSEntity objects with the default Type and
                            // no ImageUrl.
                            if (dr["iCode"].ToString() == "F")
                            {
                                kSEntity = new KSFolder();
                                kSEntity.Type = KSEntity.EntityTypes.Folder;
                                kSEntity.ImageUrl = "Content/web/treeview/folder-icon-2.png";
                            }
                            
                            kSEntity.Id = Convert.ToInt32(dr["ID"]);
                            kSEntity.Text = dr["Description"].ToString();
                            kSEntity.IsSelected = readInt(dr, "isSelected", -1) == 1 ? true : false;
                            int parentId = readInt(dr, "ParentId", -1);
                            apps.Add(kSEntity);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                if (dr != null)
                    dr.Close();
                // close the connection from here.
                KSSQLHelper.CloseSQLConnection(GSTRdbConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return apps;
        }

        /// <summary>
        /// Searches the tree depth-first for the entity whose Id is parentid, and adds itemtoAdd to
        /// that entity's Items. Returns true if the item was placed and false if it was not, in
        /// which case the caller adds it at the top level.
        /// </summary>
        private bool insertItem(List<KSEntity> itemList, int parentid, KSEntity itemtoAdd)
        {
            // A null or empty list is the recursion's base case: there is nothing at this level to
            // attach to. Leaves whose Items is null therefore end the search safely.
            if (itemList == null || itemList.Count == 0)
                return false;


            // Matches only the entries directly at this level. If several entries share the id,
            // the first one found receives the item.
            List<KSEntity> parent = itemList.Where(k => k.Id == parentid).ToList();
            if (!parent.Any())
            {
                // With no match at this level, each entry's children are searched in list order,
                // and the search stops at the first branch that accepts the item.
                foreach (var items in itemList)
                {
                    if (insertItem(items.Items, parentid, itemtoAdd))
                        return true;
                }
            }
            else
            {
                // The type check is exact. A KSFolder or a plain KSEntity parent accepts the
                // child, but a KS_Application or any other subclass does not. In that case the
                // search ends here with false and does not look deeper.
                if (parent[0].GetType() == typeof(KSFolder) || parent[0].GetType() == typeof(KSEntity))
                {
                    parent[0].Items.Add(itemtoAdd);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a flat list holding either folders or applications, chosen by isFoldersList,
        /// from the same procedure as GetApplicationsAndFolders with the root always requested.
        /// Nothing is nested; each entry carries its ParentId instead.
        /// </summary>
        public List<KSApplicationBase> GetAppsOrFolders(KSUser loggedInUser, bool withAppsChildren, KSUser selectedUser,bool isFoldersList)
        {
            string methodName = "GetAppsOrFolders";
            List<KSApplicationBase> apps = new List<KSApplicationBase>();
            SqlDataReader dr = null;
            SqlConnection GSTRdbConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                if (loggedInUser == null)
                {
                    throw new Exception("User entity is empty.");
                }
                GSTRdbConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand getAllAppsNFolders = KSSQLHelper.GetSqlCommand("dbo.getAppsAndFolders", GSTRdbConnection);
                getAllAppsNFolders.Parameters.Add("@loggedInUserid", SqlDbType.Int).Value = loggedInUser.Id;
                getAllAppsNFolders.Parameters.Add("@selectedUserId", SqlDbType.Int).Value = selectedUser.Id;
                getAllAppsNFolders.Parameters.Add("@withRoot", SqlDbType.Int).Value = true;
                dr = getAllAppsNFolders.ExecuteReader();
                if (dr.HasRows)
                {
                    using (dr)
                    {
                        while (dr.Read())
                        {
                            KSApplicationBase kSEntity = null;
                            string icode = dr["iCode"].ToString();
                            // For example, rows with iCodes F, A and 0 give two KSFolder entries
                            // when isFoldersList is true, and one KS_Application when it is false.
                            // A rows are turned into folders here, while GetApplicationsAndFolders
                            // keeps them as ApplicationFolder.
                            if ((icode == "F" || icode == "A") && isFoldersList)
                            {
                                kSEntity = new KSFolder();
                                kSEntity.Id = Convert.ToInt32(dr["ID"]);
                                kSEntity.Text = dr["Description"].ToString();
                                // ParentId goes through Convert.ToInt32 directly, so a null
                                // ParentId on any row that is kept throws InvalidCastException.
                                kSEntity.ParentId = Convert.ToInt32(dr["ParentId"]);
                                kSEntity.Type = KSEntity.EntityTypes.Folder;
                                kSEntity.ImageUrl = "Content/web/treeview/folder-icon-2.png";
                                apps.Add(kSEntity);
                            }
                            else if ((icode != "F" && icode != "A") && !isFoldersList)
                            {
                                KS_Application ks_App = new KS_Application();
                                kSEntity = ks_App;
                                kSEntity.Id = Convert.ToInt32(dr["ID"]);
                                kSEntity.Text = dr["Description"].ToString();
                                kSEntity.ParentId = Convert.ToInt32(dr["ParentId"]);
                                kSEntity.Type = KSEntity.EntityTypes.Application;
                                kSEntity.ImageUrl = "Content/web/treeview/app-icon-2.png";

                                // When application children are not wanted, Items is replaced by a
                                // new, empty list, the same as in GetApplicationsAndFolders.
                                if (!withAppsChildren)
                                {
                                    ks_App.Items = new List<KSEntity>();
                                }
                                apps.Add(kSEntity);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className,methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                if (dr != null)
                    dr.Close();
                // close the connection from here.
                KSSQLHelper.CloseSQLConnection(GSTRdbConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return apps;
        }

        public int SaveFolder(KSFolder folder)
        {
            // Log entries for this method carry the label InsertNewFolder, not the method's own
            // name.
            string methodName = "InsertNewFolder";
            int retVaue = -1;
            SqlConnection GSTRdbConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);

                if (folder == null)
                {
                    throw new Exception("Folder is null in SaveFolder.");
                }
                
                GSTRdbConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand saveFolder = KSSQLHelper.GetSqlCommand("dbo.saveUpdateAppsList", GSTRdbConnection);

                saveFolder.Parameters.Add("@id", SqlDbType.Int).Value = folder.Id;
                saveFolder.Parameters.Add("@isNew", SqlDbType.Bit).Value = folder.IsNew;
                saveFolder.Parameters.Add("@isApp", SqlDbType.Bit).Value = false;
                saveFolder.Parameters.Add("@connection_id", SqlDbType.Int).Value = folder.ConnectionId;
                saveFolder.Parameters.Add("@owner_id", SqlDbType.Int).Value = folder.Owner_id;
                saveFolder.Parameters.Add("@section", SqlDbType.Int).Value = folder.Section;
                
                saveFolder.Parameters.Add("@end_node", SqlDbType.Int).Value = folder.End_node;
                // The parameter sizes limit what is sent: 2 characters for icode, 128 for
                // description and 64 for the user name. ADO.NET truncates longer input strings to
                // the declared size.
                saveFolder.Parameters.Add("@icode", SqlDbType.NVarChar, 2).Value = folder.Icode;
                saveFolder.Parameters.Add("@description", SqlDbType.NVarChar, 128).Value = folder.Description;
                // New folders record CreatedBy and existing folders record ModifiedBy. This uses
                // the same IsNew flag that is sent as @isNew.
                saveFolder.Parameters.Add("@user", SqlDbType.NVarChar, 64).Value = folder.IsNew ? folder.CreatedBy : folder.ModifiedBy;
                saveFolder.Parameters.Add("@userId", SqlDbType.Int).Value = folder.UserId;
                saveFolder.Parameters.Add("@KSVersion", SqlDbType.NVarChar, 32).Value = _ksVersion;
                // @insertedId is an output parameter and is read only after ExecuteNonQuery. If
                // the procedure leaves it null, the int cast throws InvalidCastException, which is
                // logged and rethrown.
                saveFolder.Parameters.Add("@insertedId", SqlDbType.Int).Direction = ParameterDirection.Output;

                // execute the query and return the new inserted ID
                saveFolder.ExecuteNonQuery();
                retVaue = (int)saveFolder.Parameters["@insertedId"].Value;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                // close the connection from here.
                KSSQLHelper.CloseSQLConnection(GSTRdbConnection);
                _logger.ExitMessage(_className,methodName);
            }

            return retVaue;
        }


        /// <summary>
        /// Deletes an application or folder row through dbo.deleteAppOrFolder. Returns the
        /// affected-row count reported by the server, which is -1 when the procedure turns counts
        /// off. Throws when appOrFolder is null.
        /// </summary>
        public int DeleteAppOrFolder(KSEntity appOrFolder)
        {
            string methodName = "DeleteAppOrFolder";
            int retVaue = -1;
            SqlConnection GSTRdbConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);

                if (appOrFolder == null)
                {
                    throw new Exception("Folder is null in DeleteAppOrFolder.");
                }

                GSTRdbConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand deleteFolder = KSSQLHelper.GetSqlCommand("dbo.deleteAppOrFolder", GSTRdbConnection);

                deleteFolder.Parameters.Add("@appOrFolderId", SqlDbType.Int).Value = appOrFolder.Id;
                // The @type parameter is added only for the Application and Folder entity types.
                // For any other type the procedure is called without it.
                if (appOrFolder.Type == KSEntity.EntityTypes.Application)
                    deleteFolder.Parameters.Add("@type", SqlDbType.NVarChar).Value = "application";
                else if (appOrFolder.Type == KSEntity.EntityTypes.Folder)
                    deleteFolder.Parameters.Add("@type", SqlDbType.NVarChar).Value = "folder";

                retVaue = deleteFolder.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                // close the connection from here.
                KSSQLHelper.CloseSQLConnection(GSTRdbConnection);
                _logger.ExitMessage(_className,methodName);
            }

            return retVaue;
        }
        /// <summary>
        /// Migrates the given applications into a newly created event package within one
        /// transaction. The package row is created first because every later step needs its new id.
        /// Synergy XML is rewritten next. Then each application is moved, after which the
        /// package's report and script files are written out once. Default values are updated last.
        /// Everything up to Commit succeeds or rolls back as a unit.
        /// </summary>
        public void MigrateEPakDatabase(List<KSEventPakApplication> eventPakApplication)
        {
            string methodName = "MigrateEPakDatabase";
            SqlTransaction transaction = null;
            SqlConnection GSTRdbConnection = null;
            try
            {
                // The same name is passed to TransferEPakAndConnection, to every
                // TransferApplication call and to TransferUpdateDefaultValues.
                string defaultApplicationName = "Migrator Script";
                if (GSTRdbConnection == null || GSTRdbConnection.State == ConnectionState.Closed)
                {
                    GSTRdbConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                }
                // BeginTransaction needs an open connection, so this relies on GetSqlConnection
                // returning one that is already open. Every helper below attaches this transaction
                // to its own command.
                transaction = GSTRdbConnection.BeginTransaction("Migration  Script Transaction");
                _logger.EntryMessage(_className, methodName);
                // Creates the package row and returns its new id through an output parameter. The
                // switch, password, username and version arguments are all sent as empty strings.
                int newEpakId = TransferEPakAndConnection(GSTRdbConnection,transaction, string.Empty, string.Empty, string.Empty, string.Empty, defaultApplicationName, string.Empty);
                UpdateXMLelementForSynergy(GSTRdbConnection,transaction);
                foreach (KSEventPakApplication eventPak in eventPakApplication)
                {
                    // Each application is moved into the new package. Its destination id and
                    // IsInToFolder flag are passed through, and TransferApplication turns a
                    // destination of -1 into a new application.
                    TransferApplication(GSTRdbConnection,transaction, newEpakId, eventPak.DestinationAppOrFolder.Id, eventPak.Application.Id, eventPak.Application.Description, eventPak.IsInToFolder, defaultApplicationName);
                }
                // The package's files are fetched and copied once, after all applications moved.
                TransferFilesOfReportsAndScriptFromKSEpakToKSObject(GSTRdbConnection,transaction, newEpakId);
                // Runs inside the transaction after the files have been written, so a failure here
                // rolls back the package rows as well.
                TransferUpdateDefaultValues(GSTRdbConnection,transaction, newEpakId, defaultApplicationName);

                // Everything above becomes permanent here. The steps after this line run outside
                // the transaction and are not undone by the Rollback in catch.
                transaction.Commit();

                // Runs on the same connection after Commit, so its command carries no transaction.
                UpdateReportExcelType(GSTRdbConnection);

                // Encryption runs only for a positive package id, and it is done by a separate
                // EncryptKsToAes object created with this DAO's logger.
                if (newEpakId > 0 )
                {
                    EncryptKsToAes encryptKsToAes = new EncryptKsToAes(_logger);                    
                    encryptKsToAes.EncryptConnectionToAes(newEpakId);
                    encryptKsToAes.EncryptWebApiToAes(newEpakId);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className,methodName, ex.ToString());
                if (transaction != null)
                {
                    // Rollback is called only when BeginTransaction has succeeded. Without it, a
                    // failure during the transfer steps would leave the package's partial rows
                    // undecided.
                    transaction.Rollback();
                }
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className,methodName);
                // close the connection from here.
                KSSQLHelper.CloseSQLConnection(GSTRdbConnection);
            }
        }
        /// <summary>
        /// Builds a new package from objects in the object store inside one transaction: first the
        /// package row, then each application's rows and files. After the commit it returns the
        /// string produced by KSEventPakDAO.GetAllDataTablesKsEpak.
        /// </summary>
        public string MigrateDBObjectDatabase(KSEPak ePakInformation)
        {
            string methodName = "MigrateDBObjectDatabase";
            // ePakInformation is read here, before the try block, so a null argument throws
            // without being logged by this method.
            List<KSEventPakApplication> eventPakApplication = ePakInformation.EventPakApplications;
            SqlTransaction transaction = null;
            SqlConnection GSTRdbConnection = null;
            string allDataTables = string.Empty;
            try
            {
                string defaultApplicationName = "Build Script";
                if (GSTRdbConnection == null)
                {
                    GSTRdbConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                }
                // One transaction covers the package row and every application transfer, so a
                // failure in any of them rolls back all of them.
                transaction = GSTRdbConnection.BeginTransaction("Build  Script Transaction");
                _logger.EntryMessage(_className, methodName);
                // TransferDBObjectToDBPak creates the package row from ePakInformation and returns
                // its new id. Every application transfer below uses that id.
                int newEpakId = TransferDBObjectToDBPak(GSTRdbConnection, transaction, defaultApplicationName, ePakInformation);              
                foreach (KSEventPakApplication eventPak in eventPakApplication)
                {
                    // Each application's trigger selection is passed through as text, together
                    // with the application's previous package id.
                    TransferDBObjectApplication(GSTRdbConnection, transaction, newEpakId, eventPak, defaultApplicationName, eventPak.TriggersSelected);
                    // Files are copied per application, keyed by the source application id. The
                    // @id counter in the copy method starts again at 1 for every application.
                    TransferFilesOfReportsAndScriptFromKSObjectToKSEpak(GSTRdbConnection, transaction, eventPak.Application.Id);
                }
                transaction.Commit();
                // The data-table string is fetched after the commit, through a separate DAO that
                // is not part of this transaction.
                KSEventPakDAO eventPakDAO = new KSEventPakDAO();

                allDataTables = eventPakDAO.GetAllDataTablesKsEpak();

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                if (transaction != null)
                {
                    transaction.Rollback();
                }
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
                // close the connection from here.
                KSSQLHelper.CloseSQLConnection(GSTRdbConnection);
            }
            
            return allDataTables;
        }
        /// <summary>
        /// Rewrites every stored Synergy XML value in the package store. It first loads all (id,
        /// rsynxml) pairs, then writes each value back after passing it through
        /// StringUtility.ReplaceInXMLSynergy.
        /// </summary>
        private void UpdateXMLelementForSynergy(SqlConnection connection, SqlTransaction transaction)
        {
            string methodName = "UpdateXMLelementForSynergy";
            try
            {
                _logger.EntryMessage(_className, methodName);
                // All rows are loaded before any update runs, so the reader is closed first.
                // Running another command on a connection with an open reader fails unless MARS is
                // enabled.
                List<KSEntity> rsynList = GetXmlListFromKSEpak(connection, transaction);
                foreach (KSEntity item in rsynList)
                {
                    // Each update is a new command with the caller's transaction attached. A
                    // command left without it would throw while the transaction is pending.
                    SqlCommand updateRsynxml = KSSQLHelper.GetSqlCommand("dbo.updateSynergyXml_KsEPak", connection);
                    updateRsynxml.Transaction = transaction;
                    updateRsynxml.Parameters.Add("@id", SqlDbType.Int).Value = item.Id;
                    // The rewritten XML is sent as VarChar with no size set, so the parameter size
                    // comes from the value itself.
                    string replaceString = StringUtility.ReplaceInXMLSynergy(item.Text);
                    updateRsynxml.Parameters.Add("@rsynxml", SqlDbType.VarChar).Value = replaceString;
                    updateRsynxml.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Loads every row of dbo.getSynergyXmlKSEPak into KSEntity objects, with the id in Id and
        /// the XML in Text. The command joins the caller's transaction.
        /// </summary>
        private List<KSEntity> GetXmlListFromKSEpak(SqlConnection connection, SqlTransaction transaction)
        {
            string methodName = "GetXmlListFromKSEpak";
            List<KSEntity> list = new List<KSEntity>();
            try
            {
                _logger.EntryMessage(_className, methodName);
                SqlCommand syxml = KSSQLHelper.GetSqlCommand("dbo.getSynergyXmlKSEPak", connection);
                syxml.Transaction = transaction;
                // The using block closes the reader before the list is returned, which is what
                // lets the caller run update commands on the same connection.
                using (SqlDataReader dr = syxml.ExecuteReader())
                {
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            KSEntity entity = new KSEntity();
                            // id falls back to -1 and rsynxml falls back to an empty string when
                            // readInt and readString get no value.
                            entity.Id = readInt(dr, "id", -1);
                            entity.Text = readString(dr, "rsynxml", "");
                            list.Add(entity);
                        }
                    }
                }
                

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

            return list;
        }

        /// <summary>
        /// Copies one application's report and script files from disk into the package store. Each
        /// file becomes one row in dbo.transferFileKSObjectToKSEpak with its name, type and byte
        /// content.
        /// </summary>
        private void TransferFilesOfReportsAndScriptFromKSObjectToKSEpak(SqlConnection connection, SqlTransaction transaction, int application_id)
        {
            string methodName = "TransferFilesOfReportsAndScriptFromKSObjectToKSEpak";
            try
            {
                _logger.EntryMessage(_className, methodName);
                List<StoredFile> list = GetScriptReportFilesFromKsObject(connection, transaction, application_id);
                // @id numbers the files from 1 for each call. For example, an application with two
                // files sends ids 1 and 2, and the next application's files again start at 1.
                int counter = 1;
                foreach (StoredFile item in list)
                {
                    SqlCommand transferFile = KSSQLHelper.GetSqlCommand("dbo.transferFileKSObjectToKSEpak", connection);
                    transferFile.Transaction = transaction;
                    transferFile.Parameters.Add("@id", SqlDbType.Int).Value = counter;
                    transferFile.Parameters.Add("@owner_id", SqlDbType.Int).Value = item.Owner_ID;
                    transferFile.Parameters.Add("@filename", SqlDbType.VarChar).Value = item.Filename;
                    transferFile.Parameters.Add("@type", SqlDbType.VarChar).Value = (int)item.ElementType;
                    // Content holds the bytes read from disk by GetScriptReportFilesFromKsObject
                    // and is sent as VarBinary.
                    transferFile.Parameters.Add("@content", SqlDbType.VarBinary).Value = item.Content;
                    transferFile.ExecuteNonQuery();
                    counter = counter + 1;
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Lists the report and script file paths that the object store holds for application_id,
        /// then reads each existing file from disk. Only the files found on disk are returned, each
        /// with its filename and byte content.
        /// </summary>
        private List<StoredFile> GetScriptReportFilesFromKsObject(SqlConnection connection, SqlTransaction transaction, int application_id)
        {
            string methodName = "GetScriptReportFilesFromKsObject";
            List<StoredFile> resultFiles = new List<StoredFile>();
            SqlDataReader dr = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                SqlCommand getFileFromObject = KSSQLHelper.GetSqlCommand("dbo.getFilesForScriptAndReportFromKsObject", connection);
                getFileFromObject.Parameters.Add("@application_id", SqlDbType.Int).Value = @application_id;
                // The transaction must be attached because the caller has one pending on this
                // connection.
                getFileFromObject.Transaction = transaction;
                List<StoredFile> files = new List<StoredFile>();
                // Rows are collected in files first. Disk access starts only after the reader has
                // been consumed.
                dr = getFileFromObject.ExecuteReader();

                if (dr.HasRows)
                {
                    using (dr)
                    {
                        while (dr.Read())
                        {
                            StoredFile storedFile = new StoredFile();
                            storedFile.Owner_ID = readInt(dr, "owner_id", -1);
                            storedFile.Filespec = readString(dr, "filespec", "");
                            storedFile.ElementType = (ElementType)readInt(dr, "type", -1);
                            files.Add(storedFile);
                        }
                    }
                }

                // A path that no longer exists on disk is skipped, so the result can be shorter
                // than the number of rows read.
                foreach (var item in files)
                {

                    if (FileOperations.ExistFile(item.Filespec))
                    {
                        item.Filename = FileOperations.GetFilename(item.Filespec);
                        item.Content = FileOperations.GetContentOfFileInBytes(item.Filespec);
                        resultFiles.Add(item);
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                if (dr != null)
                    dr.Close();
                _logger.ExitMessage(_className, methodName);
            }
            return resultFiles;
        }

        /// <summary>
        /// Writes the package's report and script files to disk through
        /// GetScriptReportFilesFromKSEpak. It then records each written path in the object store
        /// with its type and owner id.
        /// </summary>
        private void TransferFilesOfReportsAndScriptFromKSEpakToKSObject(SqlConnection connection, SqlTransaction transaction, int epakId)
        {
            string methodName = "TransferFilesOfReportsAndScriptFromKSEpakToKSObject";
            try
            {
                _logger.EntryMessage(_className, methodName);
                // The returned list already has final paths, which may be renamed to avoid
                // clashes, and the files are already on disk at this point.
                List<StoredFile> list = GetScriptReportFilesFromKSEpak(connection, transaction,epakId);


                foreach (StoredFile item in list)
                {
                    SqlCommand transferFile = KSSQLHelper.GetSqlCommand("dbo.transferFileKSEpakToKSObject", connection);
                    transferFile.Transaction = transaction;

                    transferFile.Parameters.Add("@type", SqlDbType.Int).Value = (int)item.ElementType;
                    transferFile.Parameters.Add("@owner_id", SqlDbType.Int).Value = item.Owner_ID;
                    // Filespec is the path that was actually written, so any EPAK_ prefix from
                    // renaming is what gets stored.
                    transferFile.Parameters.Add("@filespec", SqlDbType.VarChar).Value = item.Filespec;
                    transferFile.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Reads all file rows from the package store, including the byte content, then writes each
        /// file to the configured report or script folder. Returns the files with their final
        /// Filespec. These disk writes are not part of the SQL transaction and stay in place if it
        /// later rolls back.
        /// </summary>
        private List<StoredFile> GetScriptReportFilesFromKSEpak(SqlConnection connection, SqlTransaction transaction, int epakId)
        {
            string methodName = "GetScriptReportFilesFromKSEpak";
            List<StoredFile> resultFiles = new List<StoredFile>();
            SqlDataReader dr = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                // The procedure is called without parameters. epakId is used only to build the
                // names of files that are renamed.
                SqlCommand getFileFromEpak = KSSQLHelper.GetSqlCommand("dbo.getFilesForScriptAndReportFromKsEpak", connection);
                getFileFromEpak.Transaction = transaction;

                List<StoredFile> files = new List<StoredFile>();
                dr = getFileFromEpak.ExecuteReader();

                if (dr.HasRows)
                {
                    using (dr)
                    {
                        while (dr.Read())
                        {
                            StoredFile storedFile = new StoredFile();
                            storedFile.Owner_ID = readInt(dr, "owner_id", -1);
                            storedFile.Filename = readString(dr, "filename", "");
                            storedFile.ElementType = (ElementType)readInt(dr, "type", -1);
                            // content is cast straight to byte[], so a null content column throws
                            // InvalidCastException.
                            storedFile.Content = (byte[])dr["content"];
                            files.Add(storedFile);
                        }
                    }
                }

                // Reports go to the ReportFilePath setting and DataElementRoutine files go to
                // ScriptFilePath. Any other type keeps an empty folder. If the needed setting is
                // missing, ToString on null throws.
                foreach (var item in files)
                {
                    string folderToCopy = string.Empty;
                    if (item.ElementType == ElementType.Report)
                    {
                       folderToCopy = ConfigurationManager.AppSettings["ReportFilePath"].ToString();
                    }
                    if (item.ElementType == ElementType.DataElementRoutine)
                    {
                        folderToCopy = ConfigurationManager.AppSettings["ScriptFilePath"].ToString();
                    }

                    item.Filespec = FileOperations.GetFullFilePath(folderToCopy, item.Filename);
                    
                    // FileDirectoryExists returns a message rather than throwing. A non-empty
                    // message is logged as an error, and processing continues with this file.
                    string retMessage = FileOperations.FileDirectoryExists(item.Filespec);
                    if (!string.IsNullOrEmpty(retMessage))
                    {
                        _logger.Error(_className, methodName, retMessage);
                    }

                    // If a file with this name is already there, the copy is renamed once to
                    // EPAK_{epakId}_{ownerId}_{name}. For example, package 12, owner 7 and
                    // sales.rpt give EPAK_12_7_sales.rpt in the same folder.
                    if (FileOperations.ExistFile(item.Filespec))
                    {
                        string[] fileNameParts = {"EPAK", epakId.ToString(),
                                          item.Owner_ID.ToString(), FileOperations.GetFilename(item.Filespec)};
                        item.Filename = string.Join("_", fileNameParts);
                        item.Filespec = FileOperations.GetFullFilePath(folderToCopy, item.Filename);                    
                    }

                    // The bytes are written to the final path, which is the renamed one if a clash
                    // was found.
                    FileOperations.CopyContentFileInBytesToFolder(item.Filespec,item.Content);

                    resultFiles.Add(item);
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                if (dr != null)
                    dr.Close();
                _logger.ExitMessage(_className, methodName);
            }
            return resultFiles;

        }

        public int SaveApplication(KS_Application app)
        {
            string methodName = "SaveApplication";
            int oldId = 0;
            SqlConnection GSTRdbConnection = null;
            try
            {
                // This connection is used only by the sub-item inserts. The first insert opens and
                // closes its own connection.
                GSTRdbConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                _logger.EntryMessage(_className, methodName);
                oldId = InsertAppAndSubItems(app);

                // temp solution to overcome the issue of reports not transfered if a new app has been created
                if (app.IsNew && oldId != 0)
                {

                    // The three fields overwritten in the loop are saved here so the caller's
                    // object can be restored afterwards.
                    var originalIcode = app.Icode;
                    var originalDescription = app.Description;
                    var originalOwnerId = app.Owner_id;
                    foreach (KSEntity item in app.Items)
                    {
                        // This is the same object as app, not a copy. Each iteration overwrites
                        // app's Icode, Description and Owner_id; they are restored after the loop.
                        KS_Application subItemApp = app;
                        // The item's Type enum is cast to char and used as a one-character icode,
                        // and its Id becomes the description. Id, IsNew, Connection_id and the
                        // other fields stay the parent's, so each sub-row is sent with @isNew
                        // true.
                        subItemApp.Icode = ((char)item.Type).ToString();
                        subItemApp.Description = item.Id.ToString();
                        subItemApp.Owner_id = oldId;
                        // This overload uses the shared connection and does not close it. The
                        // finally block of this method closes it.
                        InsertAppAndSubItems(subItemApp, GSTRdbConnection);
                    }
                    app.Icode = originalIcode;
                    app.Description = originalDescription;
                    app.Owner_id = originalOwnerId;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className,methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                // close the connection from here.
                KSSQLHelper.CloseSQLConnection(GSTRdbConnection);
                _logger.ExitMessage(_className, methodName);
            }


            return oldId;
        }

        private int InsertAppAndSubItems(KS_Application app)
        {
            int retVaue = 0;
            string methodName = "InserAppAndSubItems";
            SqlConnection GSTRdbConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);

                if (app == null)
                {
                    throw new Exception("App is null in InsertNewApplication.");
                }
                GSTRdbConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand insertApplication = KSSQLHelper.GetSqlCommand("dbo.saveUpdateAppsList", GSTRdbConnection);

                insertApplication.Parameters.Add("@id", SqlDbType.Int).Value = app.Id;
                insertApplication.Parameters.Add("@isNew", SqlDbType.Bit).Value = app.IsNew;
                insertApplication.Parameters.Add("@isApp", SqlDbType.Bit).Value = true;
                insertApplication.Parameters.Add("@connection_id", SqlDbType.Int).Value = app.Connection_id;
                insertApplication.Parameters.Add("@owner_id", SqlDbType.Int).Value = app.Owner_id;
                insertApplication.Parameters.Add("@section", SqlDbType.Int).Value = app.Section;               
                insertApplication.Parameters.Add("@end_node", SqlDbType.Int).Value = app.End_node;
                insertApplication.Parameters.Add("@icode", SqlDbType.NVarChar, 2).Value = app.Icode;
                insertApplication.Parameters.Add("@description", SqlDbType.NVarChar, 128).Value = app.Description;
                insertApplication.Parameters.Add("@user", SqlDbType.NVarChar, 64).Value = app.IsNew?app.CreatedBy:app.ModifiedBy;
                insertApplication.Parameters.Add("@userId", SqlDbType.Int).Value = app.UserId;
                insertApplication.Parameters.Add("@KSVersion", SqlDbType.NVarChar, 32).Value = _ksVersion;
                insertApplication.Parameters.Add("@insertedId", SqlDbType.Int).Direction = ParameterDirection.Output;

                insertApplication.ExecuteNonQuery();
                // The output parameter is read after execution. A null output makes the int cast
                // throw, which is logged and rethrown.
                retVaue = (int)insertApplication.Parameters["@insertedId"].Value; ;

            }

            catch (Exception ex)
            {
                _logger.Error(_className,methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                // close the connection from here.
                KSSQLHelper.CloseSQLConnection(GSTRdbConnection);
                _logger.ExitMessage(_className, methodName);
            }


            return retVaue; ;
        }
        /// <summary>
        /// Sends the same parameters as the overload above, but on a connection the caller
        /// supplies. No transaction is attached, so the connection must have none pending.
        /// </summary>
        private int InsertAppAndSubItems(KS_Application app,SqlConnection connection)
        {
            int retVaue = 0;
            string methodName = "InserAppAndSubItems";
            try
            {
                _logger.EntryMessage(_className, methodName);

                if (app == null)
                {
                    throw new Exception("App is null in InsertNewApplication.");
                }
                
                SqlCommand insertApplication = KSSQLHelper.GetSqlCommand("dbo.saveUpdateAppsList", connection);

                insertApplication.Parameters.Add("@id", SqlDbType.Int).Value = app.Id;
                insertApplication.Parameters.Add("@isNew", SqlDbType.Bit).Value = app.IsNew;
                insertApplication.Parameters.Add("@isApp", SqlDbType.Bit).Value = true;
                insertApplication.Parameters.Add("@connection_id", SqlDbType.Int).Value = app.Connection_id;
                insertApplication.Parameters.Add("@owner_id", SqlDbType.Int).Value = app.Owner_id;
                insertApplication.Parameters.Add("@section", SqlDbType.Int).Value = app.Section;               
                insertApplication.Parameters.Add("@end_node", SqlDbType.Int).Value = app.End_node;
                insertApplication.Parameters.Add("@icode", SqlDbType.NVarChar, 2).Value = app.Icode;
                insertApplication.Parameters.Add("@description", SqlDbType.NVarChar, 128).Value = app.Description;
                insertApplication.Parameters.Add("@user", SqlDbType.NVarChar, 64).Value = app.IsNew ? app.CreatedBy : app.ModifiedBy;
                insertApplication.Parameters.Add("@userId", SqlDbType.Int).Value = app.UserId;
                insertApplication.Parameters.Add("@KSVersion", SqlDbType.NVarChar, 32).Value = _ksVersion;
                insertApplication.Parameters.Add("@insertedId", SqlDbType.Int).Direction = ParameterDirection.Output;

                insertApplication.ExecuteNonQuery();
                retVaue = (int)insertApplication.Parameters["@insertedId"].Value; ;

            }

            catch (Exception ex)
            {
                _logger.Error(_className,methodName, ex.ToString());
                throw ex;
            }
            finally
            {
               
                // The connection is not closed here because the caller owns it.
                _logger.ExitMessage(_className,methodName);
            }


            return retVaue; ;
        }
        /// <summary>
        /// Moves one application into the new package through dbo.transferApplication, inside the
        /// caller's transaction.
        /// </summary>
        private void TransferApplication(SqlConnection connection, SqlTransaction transaction, int newEPakID, int targetApplicationID, int sourceApplicationID,
                                      string sourceApplicationName, bool isANewApplication, string defaultApplicationName)
        {
            string methodName = "TransferApplication";
            try
            {
                _logger.EntryMessage(_className, methodName);
                // A target of -1 means there is no destination. It is sent as target 0 with
                // @createNewAppForEpak true. For example, (-1, false) becomes (0, true), while
                // (42, false) is sent unchanged.
                if (targetApplicationID == -1)
                {
                    isANewApplication = true;
                    targetApplicationID = 0;
                }

                SqlCommand transferApplication = KSSQLHelper.GetSqlCommand("dbo.transferApplication", connection);
                transferApplication.Parameters.Add("@newEpakID", SqlDbType.Int).Value = newEPakID;
                transferApplication.Parameters.Add("@targetApplicationID", SqlDbType.Int).Value = targetApplicationID;
                transferApplication.Parameters.Add("@sourceApplicationID", SqlDbType.Int).Value = sourceApplicationID;
                transferApplication.Parameters.Add("@sourceApplicationName", SqlDbType.NVarChar).Value = sourceApplicationName;
                transferApplication.Parameters.Add("@createNewAppForEpak", SqlDbType.Bit).Value = isANewApplication;
                transferApplication.Parameters.Add("@gstrApplicationName", SqlDbType.NVarChar, 255).Value = defaultApplicationName;
                transferApplication.Transaction = transaction;

                transferApplication.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className,methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className,methodName);
            }
        }
        /// <summary>
        /// Copies one application from the object store into the new package through
        /// dbo.transferApplicationKSObjectToKSEpak. It sends the application's id, description and
        /// previous package id, plus the selected triggers.
        /// </summary>
        private void TransferDBObjectApplication(SqlConnection connection, SqlTransaction transaction, int newEPakID,
            KSEventPakApplication eventPakApp, string defaultApplicationName, string triggerSelected)
        {
            string methodName = "TransferDBObjectApplication";
            try
            {
                _logger.EntryMessage(_className, methodName);
                SqlCommand transferApplication = KSSQLHelper.GetSqlCommand("dbo.transferApplicationKSObjectToKSEpak", connection);
                transferApplication.Parameters.Add("@newEpakID", SqlDbType.Int).Value = newEPakID;
                transferApplication.Parameters.Add("@sourceApplicationID", SqlDbType.Int).Value = eventPakApp.Application.Id;
                transferApplication.Parameters.Add("@sourceApplicationName", SqlDbType.NVarChar).Value = eventPakApp.Application.Description;
                transferApplication.Parameters.Add("@gstrApplicationName", SqlDbType.NVarChar, 255).Value = defaultApplicationName;
                transferApplication.Parameters.Add("@triggerSelected", SqlDbType.NVarChar, 255).Value = triggerSelected;
                transferApplication.Parameters.Add("@oldEpakID", SqlDbType.NVarChar, 255).Value = eventPakApp.Application.Epak_id;
                transferApplication.Transaction = transaction;
                transferApplication.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className,methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className,methodName);
            }
        }
        private int TransferEPakAndConnection(SqlConnection connection, SqlTransaction transaction, string switchConnection, string switchODBC, string switchPassword,
                                      string switchUsername, string applicationName, string version)
        {
            int retVal = -1;
            string methodName = "TransferEPakAndConnection";
            try
            {
                _logger.EntryMessage(_className, methodName);
                SqlCommand transferEPakConnection = KSSQLHelper.GetSqlCommand("dbo.transferEPakAndConnection", connection);
                transferEPakConnection.Parameters.Add("@gstrEPAKSwitchConnection", SqlDbType.NVarChar, 255).Value = switchConnection;
                transferEPakConnection.Parameters.Add("@gstrEPAKSwitchODBC", SqlDbType.NVarChar, 255).Value = switchODBC;
                transferEPakConnection.Parameters.Add("@gstrEPAKSwitchPassword", SqlDbType.NVarChar, 255).Value = switchPassword;
                transferEPakConnection.Parameters.Add("@gstrEPAKSwitchUsername", SqlDbType.NVarChar, 255).Value = switchUsername;
                transferEPakConnection.Parameters.Add("@gstrApplicationName", SqlDbType.NVarChar, 255).Value = applicationName;
                transferEPakConnection.Parameters.Add("@gstrKSVersion", SqlDbType.NVarChar, 255).Value = version;
                transferEPakConnection.Parameters.Add("@newEpakID", SqlDbType.Int).Direction = ParameterDirection.Output;
                transferEPakConnection.Transaction = transaction;
                transferEPakConnection.ExecuteNonQuery();
                // The output is read only after ExecuteNonQuery. A null value makes the int cast
                // throw, and the caller's catch then rolls the transaction back.
                retVal = (int)transferEPakConnection.Parameters["@newEpakID"].Value;
            }
            catch (Exception ex)
            {
                _logger.Error(_className,methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className,methodName);
            }
            return retVal;
        }
        private int TransferDBObjectToDBPak(SqlConnection connection, SqlTransaction transaction, string applicationName,
           KSEPak ePakInformation)
        {
            int retVal = -1;
            // Log entries for this method carry the TransferEPakAndConnection label.
            string methodName = "TransferEPakAndConnection";
            try
            {
                _logger.EntryMessage(_className, methodName);
                // SqlDateTime.MinValue is the earliest value that SQL Server's datetime type can
                // hold.
                DateTime sMinDateTime = (DateTime)System.Data.SqlTypes.SqlDateTime.MinValue;
                SqlCommand transferEPakConnection = KSSQLHelper.GetSqlCommand("dbo.transferKSObjectToKSEPak", connection);
                transferEPakConnection.Parameters.Add("@gstrApplicationName", SqlDbType.NVarChar, 255).Value = applicationName;
                transferEPakConnection.Parameters.Add("@gstrKSVersion", SqlDbType.NVarChar, 32).Value = ePakInformation.Version;
                // A release date earlier than that minimum, including default(DateTime), is sent
                // as the minimum. The datetime parameter would otherwise reject it.
                transferEPakConnection.Parameters.Add("@releaseDate", SqlDbType.DateTime).Value = 
                                                  ((ePakInformation.Release < sMinDateTime) ? sMinDateTime : ePakInformation.Release);
                transferEPakConnection.Parameters.Add("@description", SqlDbType.NVarChar, 64).Value = ePakInformation.Description;
                transferEPakConnection.Parameters.Add("@notes", SqlDbType.NVarChar, 255).Value = ePakInformation.Notes;
                transferEPakConnection.Parameters.Add("@brandEventPak", SqlDbType.Bit).Value = ePakInformation.BrandVendor;
                transferEPakConnection.Parameters.Add("@newEpakID", SqlDbType.Int).Direction = ParameterDirection.Output;
                transferEPakConnection.Transaction = transaction;
                transferEPakConnection.ExecuteNonQuery();
                retVal = (int)transferEPakConnection.Parameters["@newEpakID"].Value;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
            return retVal;
        }
        /// <summary>
        /// Runs dbo.transferUpdateDefaultValues for the new package inside the caller's
        /// transaction. MigrateEPakDatabase calls it as its last step before Commit.
        /// </summary>
        private void TransferUpdateDefaultValues(SqlConnection connection, SqlTransaction transaction, int newEPakID, string applicationName)
        {
            string methodName = "TransferUpdateDefaultValues";
            try
            {
                _logger.EntryMessage(_className, methodName);
                SqlCommand transferEPakConnection = KSSQLHelper.GetSqlCommand("dbo.transferUpdateDefaultValues", connection);
                transferEPakConnection.Parameters.Add("@newEpakID", SqlDbType.Int, 255).Value = newEPakID;
                transferEPakConnection.Parameters.Add("@gstrApplicationName", SqlDbType.NVarChar, 255).Value = applicationName;
                transferEPakConnection.Transaction = transaction;
                transferEPakConnection.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className,methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className,methodName);
            }
        }
        /// <summary>
        /// Delegates to _connectionDAO, passing the application id as the key for saving the
        /// connection's table names. Logs any error and rethrows it.
        /// </summary>
        public void SaveTableNameByApplication(ClientConnection connection, int applicationId)
        {   string methodName = "SaveTableNameByApplication";
            try
            {
                _connectionDAO.SaveTableNameByConnection(connection, applicationId);
            }
            catch (Exception ex)
            {
                _logger.Error(_className,methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className,methodName);
            }
        }

        #region private method - database operations

        /// <summary>
        /// Runs dbo.createDBBackupEpak with the given backup path. No transaction is attached, so
        /// the connection must not have one pending.
        /// </summary>
        private void CreatebackupFileOfEPakDB(SqlConnection connection, string path)
        {
            string methodName = "CreatebackupFileOfEPakDB";
            try
            {
                _logger.EntryMessage(_className, methodName);
                SqlCommand createBackupFile = KSSQLHelper.GetSqlCommand("dbo.createDBBackupEpak", connection);
                createBackupFile.Parameters.Add("@pathBackupFile", SqlDbType.NVarChar, 255).Value = path;
                createBackupFile.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Called by MigrateEPakDatabase after Commit. Its change is therefore outside the
        /// migration's rollback unit.
        /// </summary>
        private void UpdateReportExcelType(SqlConnection connection)
        {
            string methodName = "UpdateReportExcelType";
            try
            {
                // Excel 2013 migration needed to change the type of report from excel to excelnew

                SqlCommand updateReportExcelType = KSSQLHelper.GetSqlCommand("updateReportExcelType", connection);

                // The bare throw in the catch below keeps the original stack trace of any failure
                // from this call.
                updateReportExcelType.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
        }
        #endregion
    }
}
