/*
 * Reads and writes subscriber data through SQL Server stored procedures. The data covers the
 * subscriber tree of root, user and computer groups and folders, the users and computers in it,
 * their event subscriptions, and the query mappings used to fill user groups. Most public methods
 * follow one pattern: log entry, open a connection with KSSQLHelper, build a stored-procedure
 * command with typed parameters, read rows into entity objects or take a scalar id, then close the
 * reader and connection in finally and log exit. The two tree builders run several result sets
 * over one connection and link rows into parents by ParentID, and OrderByText sorts the result by
 * display text. GetSubscriberMapping supplies the column map that SyncSubscriberUsersUsingMapping
 * uses to upsert query rows as users and then delete stale ones, all in one transaction.
 */
namespace KSDAO
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using KSContracts;
    using KSContracts.KSDAO;
    using MitaVel;
    using KSEnum;
    /// <summary>
    /// Keeps no per-call state apart from what KSDAOBase provides (logger, connection string,
    /// version string, class name) plus Udao. Each method opens and closes its own connection, so
    /// calls never share a connection or a transaction, and one call's failure leaves no open
    /// resources for the next. _className is the label passed to every entry, exit and error log
    /// call in this class.
    /// </summary>
    public class SubscriberDAO : KSDAOBase, ISubscriberDAO
    {
        /// <summary>
        /// Helper used only by the three save methods, which pass FTP passwords through its
        /// ChangePasswordFormatToDB before writing them. Both constructors build it from the logger
        /// this instance ends up using, so its messages go to the same log as the DAO's own.
        /// </summary>
        UtilityDAO Udao;
        /// <summary>
        /// Connection-string constructor. The base receives a null logger together with the string,
        /// and Udao is then built from whatever _logger the base holds after that call. The same
        /// logger reference is therefore shared by this DAO and its helper.
        /// </summary>
        public SubscriberDAO(string connection)
            : base(null, connection)
        {
            _className = "SubscriberDAO";
            Udao = new UtilityDAO(_logger);
        }
        /// <summary>
        /// Logger-only constructor. No connection string is passed here, so _connectionString is
        /// whatever KSDAOBase sets up from this call. Udao is given the same logger that was passed
        /// in.
        /// </summary>
        public SubscriberDAO(IKSLogger logger)
            : base(logger)
        {   
            _className = "SubscriberDAO";
            Udao = new UtilityDAO(logger);
        }
        /// <summary>
        /// Returns whole subscriber tree
        /// </summary>
        /// <returns><see cref="SubscriberBase"/></returns>
        public SubscriberBase GetSubscribersTree(KSUser user)
        {
            // Builds the whole subscriber tree in three passes over one open connection. First,
            // group and folder rows from getSubscriberGroups create every node that can act as a
            // parent. Second, individual users from getSubscribers with "user" are attached.
            // Third, individual computers from the same procedure with "computer" are attached.
            // The method returns the section 1000 root node, or null when no such row arrives.
            const string functionName = "GetSubscribersTree";
            SqlDataReader reader = null;
            // returnVal becomes the root node once its row is read. subuserGroups and
            // subcompGroups are the top Users and Computers nodes, set when their rows are
            // recognised. They serve as fallback parents for groups and folders whose own parent
            // cannot be found.
            SubscriberBase returnVal = null;
            SubscriberUser subuserGroups = null;
            SubscriberComputer subcompGroups = null;

            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, functionName);
                // The connection stays open across all three commands. Each reader has to be
                // closed before the next ExecuteReader on this connection, because a SqlConnection
                // allows only one open data reader at a time unless multiple active result sets
                // are enabled. That is why reader is closed between passes.
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getSubscriberGroups", sqlConnection);
                // Only the logged-in user's id is sent. The procedure decides which groups and
                // folders come back for that user and in what order, and the parent search below
                // depends on that order.
                command.Parameters.Add(new SqlParameter("@loggedInUserID", System.Data.SqlDbType.Int)).Value = user.Id;
                reader = command.ExecuteReader();
                // Flat list of every root, group and folder node read in the first pass, searched
                // by Id to find parents. Individual users and computers from the later passes are
                // never added to it, so they can never become parents of anything.
                var allsubscribers = new List<SubscriberBase>();
                // With no rows the using block is skipped. The reader is still closed below before
                // the next command is built, and returnVal stays null, so the method returns null
                // after the later passes find no parents.
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            // section picks the kind of node built from the row: 1000 for the
                            // root, 2000 for computer-side groups and folders, 3000 for user-side
                            // groups and folders.
                            var section = readInt(reader, "section");

                            SubscriberBase subscriber = null;
                            switch (section)
                            {
                                // The root row becomes returnVal. Rows in the later cases compare
                                // their ParentID with returnVal.Id when their description is "C"
                                // or "U", so the root row must be read before any such row;
                                // otherwise returnVal is still null at that comparison.
                                case 1000:
                                    subscriber = new SubscriberBase();
                                    KSSQLHelper.ReadEntityFields(reader, subscriber, _logger);
                                    subscriber.ParentId = readInt(reader, "ParentID");
                                    subscriber.Text = readString(reader, "description");
                                    subscriber.iCode = readString(reader, "iCode");
                                    subscriber.SubscriberType = SubscriberTypes.Root;
                                    subscriber.Section = section;
                                    subscriber.IsRootItem = true;
                                    returnVal = subscriber;
                                    break;
                                case 2000:
                                    var subComp = new SubscriberComputer();
                                    subscriber = subComp;
                                    KSSQLHelper.ReadEntityFields(reader, subComp, _logger);
                                    subscriber.ParentId = readInt(reader, "ParentID");
                                    subscriber.Section = section;
                                    subscriber.iCode = readString(reader, "iCode");
                                    // An iCode of exactly "0" marks a computer-tree folder. Any
                                    // other value, null included, makes the row a ComputerGroup
                                    // with the group icon. The branch below may then override the
                                    // type and icon for the top node.
                                    if (subscriber.iCode == "0")
                                    {
                                        subComp.SubscriberType = SubscriberTypes.computerTreeFolder;
                                        subscriber.ImageUrl= "Content/web/treeview/folder-icon-2.png";
                                    }
                                    else
                                    {
                                        subComp.SubscriberType = SubscriberTypes.ComputerGroup;
                                        subComp.ImageUrl = "Content/web/treeview/computer-group-2.png";
                                    }
                                    // Description and Text receive the same string. The test that
                                    // follows reads Description, so renaming the node rewrites
                                    // both fields to stay in step.
                                    subComp.Description = subscriber.Text = readString(reader, "description");
                                    // A computer row described exactly "C" whose parent is the
                                    // root is the top Computers node. It is renamed, typed Root,
                                    // flagged as a root item and kept in subcompGroups. Example:
                                    // with root Id 5, a row "C" with ParentID 5 becomes
                                    // "Computers", while the same row with ParentID 7 stays an
                                    // ordinary group named "C". The comparison is case-sensitive.
                                    if (subComp.Description == "C" && subscriber.ParentId == returnVal.Id)
                                    {
                                        subComp.Description = "Computers";
                                        subscriber.Text = "Computers";
                                        subComp.SubscriberType = SubscriberTypes.Root;
                                        subComp.ImageUrl = "Content/web/treeview/computer-group-2.png";
                                        subcompGroups = subComp;
                                        subComp.IsRootItem = true;
                                    }
                                    else
                                    {
                                        subComp.IsRootItem = false;
                                    }
                                    break;
                                case 3000:
                                    var subUser = new SubscriberUser();
                                    subscriber = subUser;
                                    KSSQLHelper.ReadEntityFields(reader, subUser, _logger);
                                    subscriber.ParentId = readInt(reader, "ParentID");
                                    subscriber.Section = section;
                                    subUser.iCode = readString(reader, "iCode");
                                    // Same folder-or-group rule as the computer side. iCode "0"
                                    // gives a user-tree Folder with the folder icon. Any other
                                    // value, including null, gives a UserGroup.
                                    if (subUser.iCode == "0")
                                    {
                                        subUser.ImageUrl = "Content/web/treeview/folder-icon-2.png";
                                        subUser.SubscriberType = SubscriberTypes.Folder;//:4-User Tree Folder
                                    }
                                    else
                                    {
                                        subUser.ImageUrl = "Content/web/treeview/user-group-2.png";
                                        subUser.SubscriberType = SubscriberTypes.UserGroup;
                                    }
                                    subUser.Name = subUser.Text = readString(reader, "description");
                                    // A user row named exactly "U" directly under the root is the
                                    // top Users node. It is renamed "Users", typed Root and stored
                                    // in subuserGroups as the fallback parent for user groups and
                                    // folders. A lowercase "u", or a "U" under another parent,
                                    // stays an ordinary group.
                                    if (subUser.Name == "U" && subUser.ParentId == returnVal.Id)
                                    {
                                        subuserGroups = subUser;
                                        subUser.Text = "Users";
                                        subUser.Name = "Users";
                                        subUser.SubscriberType = SubscriberTypes.Root;
                                        subUser.ImageUrl = "Content/web/treeview/user-group-2.png";
                                        subUser.IsRootItem = true;
                                    }
                                    else
                                    {
                                        subUser.IsRootItem = false;
                                    }

                                    break;
                            }
                            // The node is added to the list before the parent search, so the
                            // search below also visits the node itself. A parent has to be in the
                            // list already, which means the procedure must return each parent row
                            // before the rows of its children.
                            allsubscribers.Add(subscriber);
                            var appendedTogroup = false;
                            // Every listed node whose Id matches the new node's ParentID receives
                            // it as a child, not just the first one. Duplicate Ids would therefore
                            // attach the same child more than once. The root row normally finds no
                            // parent here.
                            foreach (var grp in allsubscribers)
                            {
                                if (grp.Id == subscriber.ParentId)
                                {
                                    grp.addChild(subscriber);
                                    appendedTogroup = true;
                                }
                            }
                            // Nodes whose parent was not found fall back by type: user groups and
                            // folders go under the Users node, and computer groups and folders
                            // under the Computers node. Root-typed nodes, and any node read before
                            // the matching top node exists, stay unattached. They remain in
                            // allsubscribers and can still be parents for later rows.
                            if (!appendedTogroup)
                            {
                                switch (subscriber.SubscriberType)
                                {
                                    case SubscriberTypes.UserGroup:
                                    case SubscriberTypes.Folder:

                                        if (subuserGroups != null)
                                        {
                                            subuserGroups.addChild(subscriber);
                                        }
                                        break;
                                    case SubscriberTypes.ComputerGroup:
                                    case SubscriberTypes.computerTreeFolder:
                                        if (subcompGroups != null)
                                        {
                                            subcompGroups.addChild(subscriber);
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }

                // Closing here frees the connection for the next ExecuteReader. When the using
                // block ran, the reader is already disposed, and closing a closed SqlDataReader
                // again has no effect.
                if (reader != null)
                {
                    reader.Close();
                }

                // Second pass: individual users. The same procedure is called again below with
                // @subType "computer" for the third pass, each time through a fresh command object
                // on the same connection.
                command = KSSQLHelper.GetSqlCommand("dbo.getSubscribers", sqlConnection);

                command.Parameters.Add(new SqlParameter("@subType", System.Data.SqlDbType.VarChar)).Value = "user";
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            // Each user is built from its full row and then attached to the first
                            // node in allsubscribers whose Id equals its ParentID. A user whose
                            // group was not returned by the first pass is read but left out of the
                            // tree.
                            var subUser = new SubscriberUser();
                            KSSQLHelper.ReadEntityFields(reader, subUser, _logger);
                            subUser.ParentId = readInt(reader, "ParentID");
                            subUser.Section = readInt(reader, "section");
                            subUser.iCode = readString(reader, "iCode");
                            subUser.SubscriberType = SubscriberTypes.User;
                            subUser.Name = subUser.Text = readString(reader, "name");
                            subUser.Title = readString(reader, "title");
                            subUser.Company = readString(reader, "company");
                            subUser.Last = readString(reader, "last");
                            subUser.First = readString(reader, "first");
                            subUser.Phone = readString(reader, "phone");
                            // FirstOrDefault stops at the first match, so a user is attached at
                            // most once. The group pass above instead attaches to every node with
                            // a matching Id.
                            var obj = allsubscribers.FirstOrDefault(t => t.Id == subUser.ParentId);
                            if (obj != null)
                            {
                                obj.addChild(subUser);
                            }
                        }
                    }
                }
                if (reader != null)
                {
                    reader.Close();
                }
                // Third pass: individual computers. The previous reader is closed at this point.
                // The new one is closed by its using block or, if the read throws first, by the
                // finally block.
                command = KSSQLHelper.GetSqlCommand("dbo.getSubscribers", sqlConnection);

                command.Parameters.Add(new SqlParameter("@subType", System.Data.SqlDbType.VarChar)).Value = "computer";

                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            // Computers are placed by the same ParentID lookup as users. The copy
                            // settings, group, lookup and active flag are carried for display but
                            // play no part in where the node is attached. Computers with no
                            // matching parent are dropped.
                            var subComp = new SubscriberComputer();
                            KSSQLHelper.ReadEntityFields(reader, subComp, _logger);
                            subComp.ParentId = readInt(reader, "ParentID");
                            subComp.Section = readInt(reader, "section");
                            subComp.iCode = readString(reader, "iCode");
                            subComp.SubscriberType = SubscriberTypes.Computer;
                            subComp.Text = readString(reader, "description");
                            subComp.ComputerName = readString(reader, "computername");
                            subComp.Copy1 = readString(reader, "copy1");
                            subComp.Copy2 = readString(reader, "copy2");
                            subComp.Copy_Days = readString(reader, "copy_days");
                            subComp.Group = readString(reader, "group");
                            subComp.LookUp = readString(reader, "lookup");
                            subComp.Active = readBoolean(reader, "active");

                            var obj = allsubscribers.FirstOrDefault(t => t.Id == subComp.ParentId);
                            if (obj != null)
                            {
                                obj.addChild(subComp);
                            }
                        }
                    }
                }              
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                // The error is logged with the class and method names and then passed back to the
                // caller. The finally block still closes whichever reader and connection were
                // opened, so a failure in any pass releases both.
                throw ex;
            }
            finally
            {
                // Runs on success and on failure. reader may already be closed or may still be
                // null. CloseSQLConnection is given whatever connection GetSqlConnection returned,
                // which is null if that call itself threw.
                if (reader != null)
                {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }

            // Sorting happens after the connection is closed and starts at the root's direct
            // children. Because OrderByText recurses, every level below the root is sorted by Text
            // as well. When there is no root, sorting is skipped and null is returned.
            if (returnVal != null && returnVal.Children != null)
            {
                returnVal.Children = OrderByText(returnVal.Children, true);
            }
            return returnVal;
        }
        /// <summary>
        /// Gets output columns of a query
        /// </summary>
        /// <param name="q">query entity</param>
        /// <returns>Returns a list of columns</returns>
        public List<KSEntity> GetOutputColumnsOfQuery(Query q)
        {
            // Builds the column list from the query's own column definitions, with no database
            // call. Each ColumnDefinition's Id becomes the entity Id and its Alias becomes the
            // Text, kept in ColumnList order. Example: columns (3, "Email") and (7, "Name") give
            // two entities in that order. An empty ColumnList returns an empty list. A null
            // ColumnList makes Count() throw, and that exception is logged and rethrown.
            const string functionName = "GetOutputColumnsOfQuery";
            var retVal = new List<KSEntity>();
            try
            {
                _logger.EntryMessage(_className, functionName);
                if (q.ColumnList.Count() > 0)
                {
                    foreach (ColumnDefinition cd in q.ColumnList)
                    {
                        var ent = new KSEntity();
                        ent.Id = cd.Id;
                        ent.Text = cd.Alias;
                        retVal.Add(ent);
                    }
                }
            }
            catch (Exception e)
            {
                // Here the exception is logged through its ToString text, and throw; passes the
                // original exception on with its stack trace unchanged.
                _logger.Error(_className, functionName, e.ToString());
                throw;
            }
            finally
            {
                _logger.ExitMessage(_className, functionName);
            }
            return retVal;
        }
        /// <summary>
        /// Returns whole subscriber tree without children
        /// </summary>
        /// <returns><see cref="SubscriberBase"/></returns>
        public SubscriberBase GetSubscribersTreeWithoutChildren(KSUser loggedInUser, KSUser selectedUser)
        {

            // Builds only the root, group and folder part of the tree, for a pair of users. Both
            // the logged-in and the selected user's ids go to getSubscriberGroups, and each node
            // is flagged IsSelected from its row. No individual users or computers are loaded.
            // User groups also receive their mapping id. The row-to-node logic matches
            // GetSubscribersTree, including its need for parents before children.
            const string functionName = "GetSubscribersTreeWithoutChildren";
            SqlDataReader reader = null;
            SubscriberBase returnVal = null;
            SubscriberUser subuserGroups = null;
            SubscriberComputer subcompGroups = null;

            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, functionName);

                // Only loggedInUser is checked here. selectedUser is dereferenced for its Id two
                // lines below, so it must also be non-null. A null there surfaces as a
                // NullReferenceException, which the catch block logs and rethrows.
                if (loggedInUser == null)
                {
                    throw new Exception("Logged in user entity is null.");
                }

                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getSubscriberGroups", sqlConnection);

                command.Parameters.Add(new SqlParameter("@loggedInUserID", System.Data.SqlDbType.Int)).Value = loggedInUser.Id;
                command.Parameters.Add(new SqlParameter("@selectedUserID", System.Data.SqlDbType.Int)).Value = selectedUser.Id;
                // A single reader serves the whole method, since no second pass follows. It is
                // closed by its using block, or by finally when HasRows is false or an error
                // occurs.
                reader = command.ExecuteReader();
                var allsubscribers = new List<SubscriberBase>();
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            // Same section codes as the full tree: 1000 root, 2000 computer side,
                            // 3000 user side. The root row again has to come before any "C" or "U"
                            // row that compares its parent with returnVal.Id.
                            var section = readInt(reader, "section");

                            SubscriberBase subscriber = null;
                            switch (section)
                            {
                                case 1000:
                                    subscriber = new SubscriberBase();
                                    KSSQLHelper.ReadEntityFields(reader, subscriber, _logger);
                                    subscriber.ParentId = readInt(reader, "ParentID");
                                    subscriber.Text = readString(reader, "description");
                                    subscriber.iCode = readString(reader, "iCode");
                                    subscriber.SubscriberType = SubscriberTypes.Root;
                                    subscriber.Section = section;
                                    subscriber.IsRootItem = true;
                                    returnVal = subscriber;
                                    break;
                                case 2000:
                                    var subComp = new SubscriberComputer();
                                    subscriber = subComp;
                                    KSSQLHelper.ReadEntityFields(reader, subComp, _logger);
                                    subscriber.ParentId = readInt(reader, "ParentID");
                                    subscriber.Section = section;
                                    subscriber.iCode = readString(reader, "iCode");
                                    if (subscriber.iCode == "0")
                                    {
                                        subComp.SubscriberType = SubscriberTypes.computerTreeFolder;
                                        subscriber.ImageUrl = "Content/web/treeview/folder-icon-2.png";
                                    }
                                    else
                                    {
                                        subComp.SubscriberType = SubscriberTypes.ComputerGroup;
                                        subComp.ImageUrl = "Content/web/treeview/computer-group-2.png";
                                    }
                                    subComp.Description = subscriber.Text = readString(reader, "description");
                                    // Same top-Computers detection as in GetSubscribersTree:
                                    // description exactly "C" directly under the root renames the
                                    // node and makes it the computer-side fallback parent.
                                    if (subComp.Description == "C" && subscriber.ParentId == returnVal.Id)
                                    {
                                        subComp.Description = "Computers";
                                        subscriber.Text = "Computers";
                                        subComp.SubscriberType = SubscriberTypes.Root;
                                        subComp.ImageUrl = "Content/web/treeview/computer-group-2.png";
                                        subcompGroups = subComp;
                                        subComp.IsRootItem = true;
                                    }
                                    else
                                    {
                                        subComp.IsRootItem = false;
                                    }
                                    break;
                                case 3000:
                                    var subUser = new SubscriberUser();
                                    subscriber = subUser;
                                    KSSQLHelper.ReadEntityFields(reader, subUser, _logger);
                                    subscriber.ParentId = readInt(reader, "ParentID");
                                    subscriber.Section = section;
                                    subUser.iCode = readString(reader, "iCode");
                                    // Each user-side node carries its subscriber mapping id from
                                    // the row. This is the id GetSubscriberMapping later sends as
                                    // @id. SubscriberMapping is dereferenced here, so a new
                                    // SubscriberUser must already hold a SubscriberMapping
                                    // instance.
                                    subUser.SubscriberMapping.Id = readInt(reader, "mapping_id");

                                    if (subUser.iCode == "0")
                                    {
                                        subUser.ImageUrl = "Content/web/treeview/folder-icon-2.png";
                                        subUser.SubscriberType = SubscriberTypes.Folder;//:4-User Tree Folder
                                    }
                                    else
                                    {
                                        subUser.ImageUrl = "Content/web/treeview/user-group-2.png";
                                        subUser.SubscriberType = SubscriberTypes.UserGroup;
                                    }
                                    subUser.Name = subUser.Text = readString(reader, "description");
                                    // Same top-Users detection: a case-sensitive "U" directly
                                    // under the root becomes "Users" and the fallback parent for
                                    // user groups and folders.
                                    if (subUser.Name == "U" && subUser.ParentId == returnVal.Id)
                                    {
                                        subuserGroups = subUser;
                                        subUser.Text = "Users";
                                        subUser.Name = "Users";
                                        subUser.SubscriberType = SubscriberTypes.Root;
                                        subUser.ImageUrl = "Content/web/treeview/user-group-2.png";
                                        subUser.IsRootItem = true;
                                    }
                                    else
                                    {
                                        subUser.IsRootItem = false;
                                    }
                                    break;
                            }
                            // As in the full tree, the node joins the list before the parent
                            // search. Parents must therefore already be listed when their children
                            // arrive.
                            allsubscribers.Add(subscriber);
                            var appendedTogroup = false;
                            foreach (var grp in allsubscribers)
                            {
                                if (grp.Id == subscriber.ParentId)
                                {
                                    grp.addChild(subscriber);
                                    appendedTogroup = true;
                                }
                            }
                            // Fallback placement by type when no parent matched. Nodes read before
                            // the Users or Computers node exists stay unattached, but they still
                            // remain available as parents.
                            if (!appendedTogroup)
                            {
                                switch (subscriber.SubscriberType)
                                {
                                    case SubscriberTypes.UserGroup:
                                    case SubscriberTypes.Folder:

                                        if (subuserGroups != null)
                                        {
                                            subuserGroups.addChild(subscriber);
                                        }
                                        break;
                                    case SubscriberTypes.ComputerGroup:
                                    case SubscriberTypes.computerTreeFolder:
                                        if (subcompGroups != null)
                                        {
                                            subcompGroups.addChild(subscriber);
                                        }
                                        break;
                                }
                            }
                            // isSelected is read after the node is placed. Only the value 1 marks
                            // it selected; 0 or any other integer leaves it unselected. Every node
                            // type gets this flag, the root included.
                            subscriber.IsSelected = readInt(reader, "isSelected") == 1 ? true : false;
                        }

                        // Only the children of the Users and Computers nodes are sorted here,
                        // recursively, and this happens inside the reader block. The root's direct
                        // children keep the order in which they were read, unlike
                        // GetSubscribersTree, which sorts from the root down.
                        if (subuserGroups != null && subuserGroups.Children != null)
                        {
                            subuserGroups.Children = OrderByText(subuserGroups.Children, true);
                        }
                        if (subcompGroups != null && subcompGroups.Children != null)
                        {
                            subcompGroups.Children = OrderByText(subcompGroups.Children, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                throw ex;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }

            return returnVal;
        }
        /// <summary>
        /// Ordering a list by child nodes recursively
        /// </summary>
        /// <param name="elements"></param>
        /// <param name="hasChildren"></param>
        /// <returns></returns>
        List<SubscriberBase> OrderByText(List<SubscriberBase> elements, bool hasChildren)
        {
            // Sorts depth-first. Each element's Children list is first replaced by its own sorted
            // copy, and then this level is returned as a new list ordered by Text. Elements whose
            // Children is null are left out of the recursion, so leaves cost nothing extra.
            foreach (var element in elements.Where(element => element?.Children != null))
            {
                element.Children = OrderByText(element.Children, element.Children.Count > 0);

            }

            // OrderBy uses the default culture-aware string comparison and is stable. Example:
            // Text values "b", "A", "c" come back as "A", "b", "c". Equal texts keep the order in
            // which they were read, and a null Text sorts ahead of every other value.
            return elements.OrderBy(u => u.Text).ToList();
        }

        public List<SubscriberUser> GetUsersOfGroup(SubscriberUser userGroup)
        {
            // Returns the members of a user group as lightweight SubscriberUser objects that carry
            // only Id, Name, Active and the User type. The group's Id is sent as
            // @outline_owner_id. No rows give an empty list, never null, and errors are logged and
            // rethrown.
            const string strfunctionname = "GetUsersOfGroup";
            SqlDataReader reader = null;
            var resultSet = new List<SubscriberUser>();
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, strfunctionname);
                if (sqlConnection == null)
                    sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getUsersOfGroup", sqlConnection);

                // The group is identified only by its Id. Other fields of userGroup, such as its
                // type, are not sent, so the caller decides which node is treated as a group.
                command.Parameters.Add(new SqlParameter("@outline_owner_id", System.Data.SqlDbType.VarChar)).Value = userGroup.Id;
                reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            var user = new SubscriberUser();
                            user.Id = readInt(reader, "id");
                            user.Name = readString(reader, "name");
                            user.Active = readBoolean(reader, "active");
                            user.SubscriberType = SubscriberTypes.User;
                            resultSet.Add(user);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, strfunctionname, ex);
                throw ex;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                if (sqlConnection != null)
                {
                    KSSQLHelper.CloseSQLConnection(sqlConnection);
                }
                _logger.ExitMessage(_className, strfunctionname);
            }
            return resultSet;
        }
        public List<SubscriberComputer> GetComputersOfGroup(SubscriberComputer computerGroup)
        {
            // Computer counterpart of GetUsersOfGroup. Members come back with Id, Description,
            // Active and the Computer type only. ComputerName and the copy settings are left at
            // their defaults.
            const string strfunctionname = "GetComputersOfGroup";
            SqlDataReader reader = null;
            var resultSet = new List<SubscriberComputer>();
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, strfunctionname);
                if (sqlConnection == null)
                    sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getComputersOfGroup", sqlConnection);

                // As with users, only the group's Id is sent as @outline_owner_id. The result list
                // is empty, not null, when the group has no computers.
                command.Parameters.Add(new SqlParameter("@outline_owner_id", System.Data.SqlDbType.VarChar)).Value = computerGroup.Id;
                reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            var computer = new SubscriberComputer();
                            computer.Id = readInt(reader, "id");
                            computer.Description = readString(reader, "description");
                            computer.Active = readBoolean(reader, "active");
                            computer.SubscriberType = SubscriberTypes.Computer;
                            resultSet.Add(computer);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, strfunctionname, ex);
                throw ex;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                if (sqlConnection != null)
                {
                    KSSQLHelper.CloseSQLConnection(sqlConnection);
                }
                _logger.ExitMessage(_className, strfunctionname);
            }
            return resultSet;
        }
        /// <summary>
        /// Get Computer Subscribers of an Event
        /// </summary>
        /// <param name="ev">Event</param>
        /// <returns>Computers of Event</returns>
        public List<SubscriberComputer> GetEventComputerSubscribers(EventDefinition ev)
        {
            // Lists the computers and computer groups subscribed to an event, with one flag per
            // delivery channel. A failure is logged but not rethrown. The method then returns the
            // computers added before the error, which may be an empty list, so callers cannot tell
            // an error from an event with no subscribers.
            const string functionName = "GetEventComputerSubscribers";
            var retVal = new List<SubscriberComputer>();
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, functionName);

                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getEventSubscribers", sqlConnection);
                // The subscriber kind is chosen by the "computer" value of @subType.
                // GetEventUserSubscribers calls the same procedure with "user".
                command.Parameters.Add("@subType", System.Data.SqlDbType.NVarChar).Value = "computer";
                command.Parameters.Add("@eventid", System.Data.SqlDbType.Int).Value = ev.Id;
                reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {

                            var computer = new SubscriberComputer();
                            computer.Id = readInt(reader, "id");
                            computer.Description = readString(reader, "description");
                            computer.ComputerName = readString(reader, "computername");
                            computer.Copy1 = readString(reader, "copy1");
                            computer.SectionId = readInt(reader, "section_id");
                            // Each channel flag is true only when its column holds exactly 1. A
                            // value of 0, 2 or any other integer reads as false.
                            computer.Copy = readInt(reader, "copy") == 1 ? true : false;
                            computer.Email = readInt(reader, "email") == 1 ? true : false;
                            computer.Fax = readInt(reader, "fax") == 1 ? true : false;
                            computer.Webcast = readInt(reader, "webcast") == 1 ? true : false;
                            // is_group decides the node type: a value of 1 gives ComputerGroup,
                            // anything else gives Computer. Groups and single computers therefore
                            // arrive mixed in one list.
                            var is_group = readInt(reader, "is_group") == 1 ? true : false;
                            computer.SubscriberType = is_group ? SubscriberTypes.ComputerGroup : SubscriberTypes.Computer;
                            retVal.Add(computer);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error(_className, functionName, e);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }
            return retVal;
        }
        /// <summary>
        /// Get Users Subscribers of an Event
        /// </summary>
        /// <param name="ev">Event</param>
        /// <returns>Users of Event</returns>
        public List<SubscriberUser> GetEventUserSubscribers(EventDefinition ev)
        {
            // User counterpart of GetEventComputerSubscribers, calling the same procedure with
            // @subType "user". It also reads SMS and IM flags and the mapping id. Unlike the
            // computer version, errors are logged and then rethrown.
            const string functionName = "GetEventUserSubscribers";
            var retVal = new List<SubscriberUser>();
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, functionName);

                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getEventSubscribers", sqlConnection);
                command.Parameters.Add("@subType", System.Data.SqlDbType.NVarChar).Value = "user";
                command.Parameters.Add("@eventid", System.Data.SqlDbType.Int).Value = ev.Id;
                reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {

                            var user = new SubscriberUser();
                            user.Id = readInt(reader, "id");
                            user.Name = readString(reader, "name");
                            user.Title = readString(reader, "title");
                            user.Company = readString(reader, "company");
                            user.SectionId = readInt(reader, "section_id");
                            user.Copy = readInt(reader, "copy") == 1 ? true : false;
                            user.Email = readInt(reader, "email") == 1 ? true : false;
                            user.Fax = readInt(reader, "fax") == 1 ? true : false;
                            user.Webcast = readInt(reader, "webcast") == 1 ? true : false;
                            user.SMS = readInt(reader, "sms") == 1 ? true : false;
                            user.IM = readInt(reader, "im") == 1 ? true : false;
                            // The mapping id travels with each subscriber row, so a caller can
                            // tell users placed by a subscriber mapping from those added by hand.
                            // That distinction is inferred from the column name only.
                            user.Mapping_Id = readInt(reader, "mapping_id");
                            var is_group = readInt(reader, "is_group") == 1 ? true : false;
                            // As for computers, is_group equal to 1 marks a UserGroup and any
                            // other value a single User.
                            user.SubscriberType = is_group ? SubscriberTypes.UserGroup : SubscriberTypes.User;
                            retVal.Add(user);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error(_className, functionName, e);
                throw e;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }
            return retVal;
        }
        public List<SubscriberUser> GetEventAllSubscriberUsers(EventDefinition ev)
        {
            // Loads the full delivery profile of every user subscribed to an event. This covers
            // channel flags, SMS numbers, target section and id, addresses, day strings, webcast
            // and pager settings and FTP credentials. Values are copied as stored. Unlike
            // GetCompleteUserDefinition, FTP user names are not passed through DecryptUser here.
            const string functionName = nameof(GetEventAllSubscriberUsers);
            var retVal = new List<SubscriberUser>();
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, functionName);

                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getEventAllSubscriberUsers", sqlConnection);
                // Only the event id is sent. Which users belong to the event, and whether groups
                // are expanded into their members, is left to the procedure.
                command.Parameters.Add("@eventid", System.Data.SqlDbType.Int).Value = ev.Id;
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            var user = new SubscriberUser();
                            user.Id = readInt(reader, "id"); // user id

                            user.Email = readInt(reader, "email") == 1 ? true : false;
                            user.Copy = readInt(reader, "copy") == 1 ? true : false;
                            user.Webcast = readInt(reader, "webcast") == 1 ? true : false;
                            user.SMS = readInt(reader, "sms") == 1 ? true : false;
                            // SMS numbers and sms_days are read here but not in
                            // GetSubscriberByUserGroup or GetSubscriberByLookup, which otherwise
                            // fill the same set of fields in the same way.
                            user.SMSPrimaryPhoneNumber = readString(reader, "sms_phone_number1");
                            user.SMSSecondaryPhoneNumber = readString(reader, "sms_phone_number2");
                            user.TargetSection = readInt(reader, "target_section");
                            user.TargetId = readInt(reader, "target_id");
                            user.Active = readBoolean(reader, "active");
                            user.Ukey = readString(reader, "ukey");
                            user.Epak_id = readInt(reader, "epak_id");
                            user.OutLineOwnerId = readInt(reader, "outline_owner_id");
                            user.Last = readString(reader, "last");
                            user.First = readString(reader, "first");
                            user.Email_Address1 = readString(reader, "email_address1");
                            user.Email_Address2 = readString(reader, "email_address2");
                            user.LookUp = readString(reader, "lookup");
                            user.Company = readString(reader, "company");
                            user.Name = readString(reader, "name");
                            // Day strings are read with readStringWithoutTrim, while other text
                            // columns use readString. Three of these day fields are the ones
                            // SyncSubscriberUsersUsingMapping fills with a run of 336 '1'
                            // characters.
                            user.Email_Days = readStringWithoutTrim(reader, "email_days");
                            user.Copy_Days = readStringWithoutTrim(reader, "copy_days");
                            user.Copy1 = readString(reader, "copy1");
                            user.Copy1_Type = readString(reader, "copy1_type");
                            user.Copy2 = readString(reader, "copy2");
                            user.Copy2_Type = readString(reader, "copy2_type");
                            user.Webcast_Days = readStringWithoutTrim(reader, "webcast_days");
                            user.Webcast_Default = readInt(reader, "webcast_default");
                            user.Webcast_Emergency = readInt(reader, "webcast_emergency");
                            user.Webcast_Name1 = readString(reader, "webcast_name1");
                            user.Webcast_Name2 = readString(reader, "webcast_name2");
                            user.Webcaster_Id1 = readInt(reader, "webcaster_id1");
                            user.Webcaster_Id2 = readInt(reader, "webcaster_id2");
                            user.Pager_Days = readStringWithoutTrim(reader, "pager_days");
                            user.Page_Default = readInt(reader, "page_default");
                            user.Page_Emergency = readInt(reader, "page_emergency");
                            user.Pager_Id1 = readInt(reader, "pager_id1");
                            user.Pager_Id2 = readInt(reader, "pager_id2");
                            user.Pager_Id1_Alt = readString(reader, "pager_id1_alt");
                            user.Pager_Id2_Alt = readString(reader, "pager_id2_alt");
                            user.FTP_Username1 = readString(reader, "ftp_username1");
                            user.FTP_Password1 = readString(reader, "ftp_password1");
                            user.FTP_Username2 = readString(reader, "ftp_username2");
                            user.FTP_Password2 = readString(reader, "ftp_password2");
                            user.SMSDays = readStringWithoutTrim(reader, "sms_days");

                            retVal.Add(user);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error(_className, functionName, e);
                throw e;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }
            return retVal;
        }
        public List<SubscriberUser> GetSubscriberByUserGroup(string userGroup)
        {
            // Returns every subscriber user stored under the given group name. Each user gets the
            // same field set as GetEventAllSubscriberUsers, except the SMS numbers and days. The
            // group is matched by its name string rather than by a node Id.
            const string functionName = "GetSubscriberByUserGroup";
            var retVal = new List<SubscriberUser>();
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, functionName);
                // A null or empty group name returns the empty list before any connection is
                // opened. The finally block still runs, logging exit and passing the still-null
                // connection to CloseSQLConnection.
                if (string.IsNullOrEmpty(userGroup)) return retVal;
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getSubscriberByUserGroup", sqlConnection);
                command.Parameters.Add("@userGroup", System.Data.SqlDbType.VarChar).Value = userGroup;
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            var user = new SubscriberUser();
                            user.Id = readInt(reader, "id"); // user id

                            user.Email = readInt(reader, "email") == 1 ? true : false;
                            user.Copy = readInt(reader, "copy") == 1 ? true : false;
                            user.Webcast = readInt(reader, "webcast") == 1 ? true : false;
                            user.TargetSection = readInt(reader, "target_section");
                            user.TargetId = readInt(reader, "target_id");
                            user.Active = readBoolean(reader, "active");
                            user.Ukey = readString(reader, "ukey");
                            user.Epak_id = readInt(reader, "epak_id");
                            user.OutLineOwnerId = readInt(reader, "outline_owner_id");
                            user.Last = readString(reader, "last");
                            user.First = readString(reader, "first");
                            user.Email_Address1 = readString(reader, "email_address1");
                            user.Email_Address2 = readString(reader, "email_address2");
                            user.LookUp = readString(reader, "lookup");
                            user.Company = readString(reader, "company");
                            user.Name = readString(reader, "name");
                            user.Email_Days = readStringWithoutTrim(reader, "email_days");
                            user.Copy_Days = readStringWithoutTrim(reader, "copy_days");
                            user.Copy1 = readString(reader, "copy1");
                            user.Copy1_Type = readString(reader, "copy1_type");
                            user.Copy2 = readString(reader, "copy2");
                            user.Copy2_Type = readString(reader, "copy2_type");
                            user.Webcast_Days = readStringWithoutTrim(reader, "webcast_days");
                            user.Webcast_Default = readInt(reader, "webcast_default");
                            user.Webcast_Emergency = readInt(reader, "webcast_emergency");
                            user.Webcast_Name1 = readString(reader, "webcast_name1");
                            user.Webcast_Name2 = readString(reader, "webcast_name2");
                            user.Webcaster_Id1 = readInt(reader, "webcaster_id1");
                            user.Webcaster_Id2 = readInt(reader, "webcaster_id2");
                            user.Pager_Days = readStringWithoutTrim(reader, "pager_days");
                            user.Page_Default = readInt(reader, "page_default");
                            user.Page_Emergency = readInt(reader, "page_emergency");
                            user.Pager_Id1 = readInt(reader, "pager_id1");
                            user.Pager_Id2 = readInt(reader, "pager_id2");
                            user.Pager_Id1_Alt = readString(reader, "pager_id1_alt");
                            user.Pager_Id2_Alt = readString(reader, "pager_id2_alt");
                            user.FTP_Username1 = readString(reader, "ftp_username1");
                            user.FTP_Password1 = readString(reader, "ftp_password1");
                            user.FTP_Username2 = readString(reader, "ftp_username2");
                            user.FTP_Password2 = readString(reader, "ftp_password2");

                            retVal.Add(user);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, functionName, e);
                throw e;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }
            return retVal;
        }
        /// <summary>
        /// Gets the subscribers by looking the user up based on lookup id
        /// </summary>
        /// <param name="lookup"></param>
        /// <returns></returns>
        public List<SubscriberUser> GetSubscriberByLookup(string lookup)
        {
            // Same field mapping as GetSubscriberByUserGroup, but filtered by a lookup value.
            // Lookup is the key SyncSubscriberUsersUsingMapping writes from the query's unique
            // column. More than one row may match, so a list is returned rather than a single
            // user.
            const string functionName = "GetSubscriberByLookup";
            var retVal = new List<SubscriberUser>();
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, functionName);
                // A null or empty lookup returns the empty list at once, before any connection is
                // opened, the same as the group-name variant.
                if (string.IsNullOrEmpty(lookup)) return retVal;
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getSubscriberByLookup", sqlConnection);
                command.Parameters.Add("@lookup", System.Data.SqlDbType.VarChar).Value = lookup;
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            var user = new SubscriberUser();
                            user.Id = readInt(reader, "id"); // user id

                            user.Email = readInt(reader, "email") == 1 ? true : false;
                            user.Copy = readInt(reader, "copy") == 1 ? true : false;
                            user.Webcast = readInt(reader, "webcast") == 1 ? true : false;
                            user.TargetSection = readInt(reader, "target_section");
                            user.TargetId = readInt(reader, "target_id");
                            user.Active = readBoolean(reader, "active");
                            user.Ukey = readString(reader, "ukey");
                            user.Epak_id = readInt(reader, "epak_id");
                            user.OutLineOwnerId = readInt(reader, "outline_owner_id");
                            user.Last = readString(reader, "last");
                            user.First = readString(reader, "first");
                            user.Email_Address1 = readString(reader, "email_address1");
                            user.Email_Address2 = readString(reader, "email_address2");
                            user.LookUp = readString(reader, "lookup");
                            user.Company = readString(reader, "company");
                            user.Name = readString(reader, "name");
                            user.Email_Days = readStringWithoutTrim(reader, "email_days");
                            user.Copy_Days = readStringWithoutTrim(reader, "copy_days");
                            user.Copy1 = readString(reader, "copy1");
                            user.Copy1_Type = readString(reader, "copy1_type");
                            user.Copy2 = readString(reader, "copy2");
                            user.Copy2_Type = readString(reader, "copy2_type");
                            user.Webcast_Days = readStringWithoutTrim(reader, "webcast_days");
                            user.Webcast_Default = readInt(reader, "webcast_default");
                            user.Webcast_Emergency = readInt(reader, "webcast_emergency");
                            user.Webcast_Name1 = readString(reader, "webcast_name1");
                            user.Webcast_Name2 = readString(reader, "webcast_name2");
                            user.Webcaster_Id1 = readInt(reader, "webcaster_id1");
                            user.Webcaster_Id2 = readInt(reader, "webcaster_id2");
                            user.Pager_Days = readStringWithoutTrim(reader, "pager_days");
                            user.Page_Default = readInt(reader, "page_default");
                            user.Page_Emergency = readInt(reader, "page_emergency");
                            user.Pager_Id1 = readInt(reader, "pager_id1");
                            user.Pager_Id2 = readInt(reader, "pager_id2");
                            user.Pager_Id1_Alt = readString(reader, "pager_id1_alt");
                            user.Pager_Id2_Alt = readString(reader, "pager_id2_alt");
                            user.FTP_Username1 = readString(reader, "ftp_username1");
                            user.FTP_Password1 = readString(reader, "ftp_password1");
                            user.FTP_Username2 = readString(reader, "ftp_username2");
                            user.FTP_Password2 = readString(reader, "ftp_password2");

                            retVal.Add(user);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, functionName, e);
                throw e;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }
            return retVal;
        }
        /// <summary>
        /// Gets the default values for subscriber user without any channels
        /// Channels will be no, webcast time defult
        /// call screen name needed for webcast
        /// </summary>
        /// <returns></returns>
        public SubscriberUser GetSubscriberByDefault()
        {
            // Builds an unsaved user with email, webcast and SMS enabled and a schedule that
            // covers all seven days, with no database access. Id, names and addresses are left at
            // their defaults for the caller to fill.
            var su = new SubscriberUser()
            {
                Email = true,
                Webcast = true,
                SMS = true,
                PrimaryWebcast = new SubscriptionSchedule()
                {
                    Sunday = true,
                    Monday = true,
                    Tuesday = true,
                    Wednesday = true,
                    Thursday = true,
                    Friday = true,
                    Saturday = true,
                    FromTime = "12:00 AM",
                    ToTime = "23:59 PM"
                }
            };
            // All four Primary schedules point at one SubscriptionSchedule object. Changing a day
            // or a time on any of them changes all four, so a separate instance is needed before
            // one channel's schedule can be edited alone.
            su.PrimaryEmail =su.PrimaryWebcast;
            su.PrimarySMS = su.PrimaryWebcast;
            su.PrimaryCopy = su.PrimaryWebcast;
            return su;
             
        }
        /// <summary>
        /// Get Computer Subscribers of an Event
        /// </summary>
        /// <param name="ev">Event</param>
        /// <returns>Computers of Event</returns>
        public List<SubscriberComputer> GetEventAllSubscriberComputer(EventDefinition ev)
        {
            // The log name is taken by reflection from the running method, not from a constant as
            // elsewhere, so it follows a rename of the method.
            string functionName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            var retVal = new List<SubscriberComputer>();
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, functionName);

                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getEventAllSubscriberComputers", sqlConnection);
                // Only the event id is sent. The rows carry ComputerID instead of id, which is why
                // the Id column name differs from the other computer readers.
                command.Parameters.Add("@eventid", System.Data.SqlDbType.Int).Value = ev.Id;
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            var computer = new SubscriberComputer();
                            computer.Id = readInt(reader, "ComputerID");
                            computer.Active = readBoolean(reader, "active");
                            // Ukey is read as an int for computers, while the user readers read it
                            // as a string.
                            computer.Ukey = readInt(reader, "ukey");
                            computer.Epak_id = readInt(reader, "epak_id");
                            computer.OutLineOwnerId = readInt(reader, "outline_owner_id");
                            computer.Copy1 = readString(reader, "copy1");
                            computer.Copy2 = readString(reader, "copy2");
                            computer.IPAddress = readString(reader, "ipaddress");
                            computer.ComputerName = readString(reader, "computername");
                            computer.Copy_Days = readString(reader, "copy_days");
                            computer.Copy = readInt(reader, "copy") == 1 ? true : false;
                            // Overwrite keeps the raw integer. The copy column next to it is
                            // reduced to a bool by testing for exactly 1.
                            computer.Overwrite = readInt(reader, "overwrite");
                            computer.FTP_Username1 = readString(reader, "ftp_username1");
                            computer.FTP_Password1 = readString(reader, "ftp_password1");
                            computer.FTP_Username2 = readString(reader, "ftp_username2");
                            computer.FTP_Password2 = readString(reader, "ftp_password2");
                            computer.Copy1_Type = readString(reader, "copy1_type");
                            computer.Copy2_Type = readString(reader, "copy2_type");
                            retVal.Add(computer);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error(_className, functionName, e);
                throw e;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }
            return retVal;
        }
        public SubscriberUser GetSubscriberUserDetails(int target_id)
        {
            // Loads one user's descriptive and audit fields by target id into a new object. Each
            // row overwrites the same object, so when several rows come back the last one wins,
            // and with none a default SubscriberUser is returned. Errors are logged and not
            // rethrown, so the caller receives the object as far as it was filled.
            const string functionName = nameof(GetSubscriberUserDetails);
            _logger.EntryMessage(_className, functionName);

            var subscriberUser = new SubscriberUser();
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getSubscriberUserDetails", sqlConnection);
                // target_id is sent as given. Nothing checks it, so 0 or a negative id simply
                // returns a default object when no row matches.
                command.Parameters.Add(new SqlParameter("@target_id", System.Data.SqlDbType.Int)).Value = target_id;

                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            subscriberUser.Id = readInt(reader, "id");
                            subscriberUser.Ukey = readString(reader, "ukey");
                            subscriberUser.EPAK_ID = readInt(reader, "epak_id");
                            subscriberUser.LookUp = readString(reader, "lookup");
                            subscriberUser.OutLineOwnerId = readInt(reader, "outline_owner_id");
                            subscriberUser.ComputerName = readString(reader, "computername");
                            subscriberUser.Group = readString(reader, "group");
                            subscriberUser.Last = readString(reader, "last");
                            subscriberUser.First = readString(reader, "first");
                            subscriberUser.Name = readString(reader, "name");
                            subscriberUser.Title = readString(reader, "title");
                            subscriberUser.Company = readString(reader, "company");
                            subscriberUser.Phone = readString(reader, "phone");
                            subscriberUser.Webcast_Name1 = readString(reader, "webcast_name1");
                            subscriberUser.Webcast_Name2 = readString(reader, "webcast_name2");
                            subscriberUser.Webcast_Days = readStringWithoutTrim(reader, "webcast_days");
                            subscriberUser.Webcaster_Id1 = readInt(reader, "webcaster_id1");
                            subscriberUser.Webcaster_Id2 = readInt(reader, "webcaster_id2");
                            subscriberUser.ModifiedDate = readDateTime(reader, "changed_dt");
                            subscriberUser.ModifiedBy = readString(reader, "changed_user");
                            subscriberUser.CreateDate = readDateTime(reader, "created_dt");
                            subscriberUser.CreatedBy = readString(reader, "created_user");
                            subscriberUser.Modified_version = readString(reader, "changed_version");
                            subscriberUser.Created_version = readString(reader, "created_version");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }
            return subscriberUser;
        }
        public SubscriberComputer GetSubscriberComputerDetails(int target_id)
        {
            // Computer counterpart of GetSubscriberUserDetails. It fills a new SubscriberComputer
            // by target id; the last row wins, no rows give a default object, and errors are
            // logged without being rethrown.
            const string functionName = nameof(GetSubscriberComputerDetails);
            _logger.EntryMessage(_className, functionName);

            var subscriberComputer = new SubscriberComputer();
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getSubscriberComputerDetails", sqlConnection);
                command.Parameters.Add(new SqlParameter("@target_id", System.Data.SqlDbType.Int)).Value = target_id;

                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {

                            // Ukey is read as an int here, as in the other computer readers.
                            // Copy_Days is read without trimming, like the day strings on the user
                            // side.
                            subscriberComputer.Id = readInt(reader, "id");
                            subscriberComputer.Ukey = readInt(reader, "ukey");
                            subscriberComputer.EPAK_ID = readInt(reader, "epak_id");
                            subscriberComputer.ComputerName = readString(reader, "computername");
                            subscriberComputer.Description = readString(reader, "description");
                            subscriberComputer.Group = readString(reader, "group");
                            subscriberComputer.LookUp = readString(reader, "lookup");
                            subscriberComputer.IPAddress = readString(reader, "ipaddress");
                            subscriberComputer.OutLineOwnerId = readInt(reader, "outline_owner_id");
                            subscriberComputer.Active = readBoolean(reader, "active");
                            subscriberComputer.Copy1 = readString(reader, "copy1");
                            subscriberComputer.Copy2 = readString(reader, "copy2");
                            subscriberComputer.Copy_Days = readStringWithoutTrim(reader, "copy_days");
                            subscriberComputer.ModifiedDate = readDateTime(reader, "changed_dt");
                            subscriberComputer.ModifiedBy = readString(reader, "changed_user");
                            subscriberComputer.CreateDate = readDateTime(reader, "created_dt");
                            subscriberComputer.CreatedBy = readString(reader, "created_user");
                            subscriberComputer.Modified_version = readString(reader, "changed_version");
                            subscriberComputer.Created_version = readString(reader, "created_version");

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }
            return subscriberComputer;
        }
        /// <summary>
        /// Get subscriber user complete definition
        /// Get Complete subscriber user definition for the user Id passed in as an parameter
        /// </summary>
        /// <returns>Entity object filled with values from the backend</returns>
        public SubscriberUser GetCompleteUserDefinition(SubscriberUser user)
        {
            // Fills the passed user in place from getUserDefinition, keyed by its current Id, and
            // returns that same instance, so the caller's object is changed. With no rows the
            // object comes back untouched. Unlike the details methods, errors are rethrown after
            // logging.
            const string functionName = nameof(GetCompleteUserDefinition);
            _logger.EntryMessage(_className, functionName);
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getUserDefinition", sqlConnection);
                // The incoming Id selects the row. Id is then rewritten from the row's id column,
                // which normally holds the same value.
                command.Parameters.Add(new SqlParameter("@id", System.Data.SqlDbType.Int)).Value = user.Id;

                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            user.Id = readInt(reader, "id");
                            user.Ukey = readString(reader, "ukey");
                            user.EPAK_ID = readInt(reader, "epak_id");
                            user.LookUp = readString(reader, "lookup");
                            user.OutLineOwnerId = readInt(reader, "outline_owner_id");
                            user.ComputerName = readString(reader, "computername");
                            user.Group = readString(reader, "group");
                            user.Last = readString(reader, "last");
                            user.First = readString(reader, "first");
                            user.Name = readString(reader, "name");
                            user.Title = readString(reader, "title");
                            user.Company = readString(reader, "company");
                            user.Phone = readString(reader, "phone");
                            user.IPAddress = readString(reader, "ipaddress");
                            user.Copy_Days = readStringWithoutTrim(reader, "copy_days");
                            user.Copy1 = readString(reader, "copy1");
                            user.Copy2 = readString(reader, "copy2");
                            user.Active = readBoolean(reader, "active");
                            user.Email_Days = readStringWithoutTrim(reader, "email_days");
                            user.Email_Address1 = readString(reader, "email_address1");
                            user.Email_Address2 = readString(reader, "email_address2");
                            user.Webcast_Name1 = readString(reader, "webcast_name1");
                            user.Webcast_Name2 = readString(reader, "webcast_name2");
                            user.Webcast_Days = readStringWithoutTrim(reader, "webcast_days");
                            user.Webcaster_Id1 = readInt(reader, "webcaster_id1");
                            user.Webcaster_Id2 = readInt(reader, "webcaster_id2");
                            user.Mapping_Id = readInt(reader, "mapping_id");
                            user.ModifiedDate = readDateTime(reader, "changed_dt");
                            user.ModifiedBy = readString(reader, "changed_user");
                            user.CreateDate = readDateTime(reader, "created_dt");
                            user.CreatedBy = readString(reader, "created_user");
                            user.Modified_version = readString(reader, "changed_version");
                            user.Created_version = readString(reader, "created_version");
                            user.Copy1_Type = readString(reader, "copy1_type");
                            user.Copy2_Type = readString(reader, "copy2_type");
                            user.FTP_Username1 = readString(reader, "ftp_username1");
                            user.SMSPrimaryPhoneNumber = readString(reader, "sms_phone_number1");
                            user.SMSSecondaryPhoneNumber = readString(reader, "sms_phone_number2");
                            user.SMSDays = readStringWithoutTrim(reader, "sms_days");

                            // Stored FTP user names are decrypted when present; a null stays null.
                            // Passwords are not read, so they keep whatever value the object
                            // already held before this call.
                            if (user.FTP_Username1 != null) { user.FTP_Username1 = GarbeTec.KSCrypt.DecryptUser(user.FTP_Username1); }
                            user.FTP_Username2 = readString(reader, "ftp_username2");
                            if (user.FTP_Username2 != null) user.FTP_Username2 = GarbeTec.KSCrypt.DecryptUser(user.FTP_Username2);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                throw ex;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }

            return user;
        }
        /// <summary>
        /// Get complete subscriber computer definition
        /// Get Complete subscriber computer definition for the computer Id passed in as an parameter
        /// </summary>
        /// <returns>Entity object filled with values from the backend</returns>
        public SubscriberComputer GetCompleteComputerDefinition(SubscriberComputer computer)
        {
            // Computer counterpart of GetCompleteUserDefinition. It fills and returns the passed
            // computer by its Id and decrypts both FTP user names when present. Passwords keep
            // their earlier values, and errors are rethrown.
            const string functionName = nameof(GetCompleteComputerDefinition);
            _logger.EntryMessage(_className, functionName);
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getComputerDefinition", sqlConnection);
                command.Parameters.Add(new SqlParameter("@id", System.Data.SqlDbType.Int)).Value = computer.Id;

                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            computer.Id = readInt(reader, "id");
                            computer.Ukey = readInt(reader, "ukey");
                            computer.EPAK_ID = readInt(reader, "epak_id");
                            computer.ComputerName = readString(reader, "computername");
                            computer.Description = readString(reader, "description");
                            computer.Group = readString(reader, "group");
                            computer.LookUp = readString(reader, "lookup");
                            computer.IPAddress = readString(reader, "ipaddress");
                            computer.OutLineOwnerId = readInt(reader, "outline_owner_id");
                            computer.Active = readBoolean(reader, "active");
                            computer.Copy1 = readString(reader, "copy1");
                            computer.Copy2 = readString(reader, "copy2");
                            computer.Copy_Days = readStringWithoutTrim(reader, "copy_days");
                            computer.ModifiedDate = readDateTime(reader, "changed_dt");
                            computer.ModifiedBy = readString(reader, "changed_user");
                            computer.CreateDate = readDateTime(reader, "created_dt");
                            computer.CreatedBy = readString(reader, "created_user");
                            computer.Modified_version = readString(reader, "changed_version");
                            computer.Created_version = readString(reader, "created_version");
                            computer.Copy1_Type = readString(reader, "copy1_type");
                            computer.FTP_Username1 = readString(reader, "ftp_username1");
                            // Each user name is decrypted right after it is read. Both names are
                            // decrypted on every row, so the result is decrypted exactly once per
                            // read.
                            if (computer.FTP_Username1 != null) { computer.FTP_Username1 = GarbeTec.KSCrypt.DecryptUser(computer.FTP_Username1); }
                            computer.Copy2_Type = readString(reader, "copy2_type");
                            computer.FTP_Username2 = readString(reader, "ftp_username2");
                            if (computer.FTP_Username2 != null) computer.FTP_Username2 = GarbeTec.KSCrypt.DecryptUser(computer.FTP_Username2);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                throw ex;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }

            return computer;
        }
        public int SaveGroupOrFolderInSubsTree(SubscriberBase subscriber, int mappingId)
        {
            // Inserts or updates one group or folder node through saveUpdateSubscriberGroup and
            // returns the scalar the procedure selects, taken as the record id. IsNew tells the
            // procedure which operation to perform. mappingId is passed through as @mapping_id.
            const string functionName = "SaveGroupOrFolderInSubsTree";
            var returnRecordId = -1;
            _logger.EntryMessage(_className, functionName);
            SqlConnection sqlConnection = null;
            try
            {
                if (sqlConnection == null)
                {
                    sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                }
                var command = KSSQLHelper.GetSqlCommand("dbo.saveUpdateSubscriberGroup", sqlConnection);
                command.Parameters.Clear();
                command.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = subscriber.Id;
                command.Parameters.Add("@isNew", System.Data.SqlDbType.Bit).Value = subscriber.IsNew;
                command.Parameters.Add("@ukey", System.Data.SqlDbType.NVarChar).Value = System.DBNull.Value; // This is as per old ks
                command.Parameters.Add("@epak_id", System.Data.SqlDbType.Int).Value = System.DBNull.Value;  // This is as per old ks
                command.Parameters.Add("@lookup", System.Data.SqlDbType.NVarChar).Value = System.DBNull.Value; // This is as per old ks
                // iCode decides whether the saved node is a folder or a group in later tree reads:
                // "0" comes back as a folder and anything else as a group.
                command.Parameters.Add("@icode", System.Data.SqlDbType.NVarChar).Value = subscriber.iCode;
                command.Parameters.Add("@description", System.Data.SqlDbType.NVarChar).Value = subscriber.Description;
                command.Parameters.Add("@connection_id", System.Data.SqlDbType.Int).Value = subscriber.ConnectionId;
                command.Parameters.Add("@owner_id", System.Data.SqlDbType.Int).Value = subscriber.OutLineOwnerId;
                command.Parameters.Add("@section", System.Data.SqlDbType.Int).Value = subscriber.Section;
                command.Parameters.Add("@end_node", System.Data.SqlDbType.Int).Value = subscriber.EndNode;
                command.Parameters.Add("@detail_id", System.Data.SqlDbType.Int).Value = subscriber.DetailId;
                command.Parameters.Add("@level", System.Data.SqlDbType.Int).Value = subscriber.Level;
                command.Parameters.Add("@userId", System.Data.SqlDbType.Int).Value = subscriber.UserId;
                // The audit user is CreatedBy for a new record and ModifiedBy otherwise. The same
                // rule is used by every save in this class.
                command.Parameters.Add("@user", System.Data.SqlDbType.NVarChar).Value = subscriber.IsNew ? subscriber.CreatedBy : subscriber.ModifiedBy;
                command.Parameters.Add("@ksVersion", System.Data.SqlDbType.NVarChar).Value = _ksVersion;
                command.Parameters.Add("@mapping_id", System.Data.SqlDbType.Int).Value = mappingId;

                // Convert.ToInt32 turns a missing scalar (null) into 0 and throws for a DB null.
                // The initial -1 is never returned from this method, since every exception is
                // rethrown.
                returnRecordId = Convert.ToInt32(command.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }
            return returnRecordId;
        }
        public int SaveUserDefinition(SubscriberUser user)
        {
            // Writes the complete user definition through saveUserDefinition and returns the id
            // the procedure selects. Optional fields go through SetValue. FTP user names are
            // encrypted and FTP passwords converted by Udao on the passed object itself, so
            // afterwards the object holds the stored forms, and saving the same object again would
            // transform them a second time.
            const string functionName = nameof(SaveUserDefinition);
            var returnRecordId = -1;
            _logger.EntryMessage(_className, functionName);
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);

                var command = KSSQLHelper.GetSqlCommand("dbo.saveUserDefinition", sqlConnection);
                command.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = user.Id;
                command.Parameters.Add("@isNew", System.Data.SqlDbType.Bit).Value = user.IsNew;
                command.Parameters.Add("@ukey", System.Data.SqlDbType.NVarChar).Value = System.DBNull.Value; // This is as per old ks
                command.Parameters.Add("@epak_id", System.Data.SqlDbType.Int).Value = System.DBNull.Value;  // This is as per old ks
                // Unlike SaveGroupOrFolderInSubsTree, lookup is taken from the user. ukey and
                // epak_id are still sent as DB null for every save.
                command.Parameters.Add("@lookup", System.Data.SqlDbType.NVarChar).Value = user.LookUp;
                command.Parameters.Add("@outline_owner_id", System.Data.SqlDbType.Int).Value = user.OutLineOwnerId;
                command.Parameters.Add("@group", System.Data.SqlDbType.NVarChar).Value = user.Group;
                command.Parameters.Add("@last", System.Data.SqlDbType.NVarChar).Value = user.Last;
                command.Parameters.Add("@first", System.Data.SqlDbType.NVarChar).Value = user.First;
                command.Parameters.Add("@name", System.Data.SqlDbType.NVarChar).Value = user.Name;
                command.Parameters.Add("@title", System.Data.SqlDbType.NVarChar).Value = SetValue(user.Title);
                command.Parameters.Add("@company", System.Data.SqlDbType.NVarChar).Value = SetValue(user.Company);
                command.Parameters.Add("@phone", System.Data.SqlDbType.NVarChar).Value = SetValue(user.Phone);
                command.Parameters.Add("@webcast_name1", System.Data.SqlDbType.NVarChar).Value = SetValue(user.Webcast_Name1);
                command.Parameters.Add("@webcast_name2", System.Data.SqlDbType.NVarChar).Value = SetValue(user.Webcast_Name2);
                //This is an instance where we dont allow null value to be passed to the
                //database, hence the SetValue function is not used and directly the property value is 
                //copied.
                command.Parameters.Add("@webcast_days", System.Data.SqlDbType.NVarChar).Value = user.Webcast_Days;
                command.Parameters.Add("@webcaster_id1", System.Data.SqlDbType.Int).Value = SetValue(user.Webcaster_Id1);
                command.Parameters.Add("@webcaster_id2", System.Data.SqlDbType.Int).Value = SetValue(user.Webcaster_Id2);
                command.Parameters.Add("@active", System.Data.SqlDbType.Bit).Value = user.Active;
                command.Parameters.Add("@page_default", System.Data.SqlDbType.Int).Value = SetValue(user.Page_Default);
                command.Parameters.Add("@page_emergency", System.Data.SqlDbType.Int).Value = SetValue(user.Page_Emergency);
                command.Parameters.Add("@email_default", System.Data.SqlDbType.Int).Value = SetValue(user.Email_Default);
                command.Parameters.Add("@email_emergency", System.Data.SqlDbType.Int).Value = SetValue(user.Email_Emergency);
                command.Parameters.Add("@webcast_default", System.Data.SqlDbType.Int).Value = SetValue(user.Webcast_Default);
                command.Parameters.Add("@webcast_emergency", System.Data.SqlDbType.Int).Value = SetValue(user.Webcast_Emergency);
                command.Parameters.Add("@fax_default", System.Data.SqlDbType.Int).Value = SetValue(user.Fax_Default);
                command.Parameters.Add("@fax_emergency", System.Data.SqlDbType.Int).Value = SetValue(user.Fax_Emergency);
                command.Parameters.Add("@printer_default", System.Data.SqlDbType.Int).Value = SetValue(user.Printer_Default);
                command.Parameters.Add("@printer_emergency", System.Data.SqlDbType.Int).Value = SetValue(user.Printer_Emergency);
                command.Parameters.Add("@copy_default", System.Data.SqlDbType.Int).Value = SetValue(user.Copy_Default);
                command.Parameters.Add("@copy_emergency", System.Data.SqlDbType.Int).Value = SetValue(user.Copy_Emergency);
                //This is an instance where we dont allow null value to be passed to the
                //database, hence the SetValue function is not used and directly the property value is 
                //copied.
                command.Parameters.Add("@ipaddress", System.Data.SqlDbType.NVarChar).Value = user.IPAddress;
                command.Parameters.Add("@computername", System.Data.SqlDbType.NVarChar).Value = user.ComputerName;
                command.Parameters.Add("@email_address1", System.Data.SqlDbType.NVarChar).Value = user.Email_Address1;
                command.Parameters.Add("@email_address2", System.Data.SqlDbType.NVarChar).Value = user.Email_Address2;
                //This is an instance where we dont allow null value to be passed to the
                //database, hence the SetValue function is not used and directly the property value is 
                //copied.
                command.Parameters.Add("@email_days", System.Data.SqlDbType.NVarChar).Value = user.Email_Days;
                command.Parameters.Add("@pager_id1", System.Data.SqlDbType.Int).Value = SetValue(user.Pager_Id1);
                command.Parameters.Add("@pager_id2", System.Data.SqlDbType.Int).Value = SetValue(user.Pager_Id2);
                command.Parameters.Add("@pager_pin1", System.Data.SqlDbType.NVarChar).Value = SetValue(user.Pager_Pin1);
                command.Parameters.Add("@pager_pin2", System.Data.SqlDbType.NVarChar).Value = SetValue(user.Pager_Pin2);
                command.Parameters.Add("@pager_days", System.Data.SqlDbType.NVarChar).Value = SetValue(user.Pager_Days);
                command.Parameters.Add("@fax1", System.Data.SqlDbType.NVarChar).Value = SetValue(user.Fax1);
                command.Parameters.Add("@fax2", System.Data.SqlDbType.NVarChar).Value = SetValue(user.Fax2);
                command.Parameters.Add("@fax_days", System.Data.SqlDbType.NVarChar).Value = SetValue(user.Fax_Days);
                command.Parameters.Add("@printer", System.Data.SqlDbType.NVarChar).Value = SetValue(user.Printer);
                command.Parameters.Add("@printer_days", System.Data.SqlDbType.NVarChar).Value = SetValue(user.Printer_Days);
                //This is an instance where we dont allow null value to be passed to the
                //database, hence the SetValue function is not used and directly the property value is 
                //copied.
                command.Parameters.Add("@copy1", System.Data.SqlDbType.NVarChar).Value = user.Copy1;
                command.Parameters.Add("@copy2", System.Data.SqlDbType.NVarChar).Value = user.Copy2;
                //This is an instance where we dont allow null value to be passed to the
                //database, hence the SetValue function is not used and directly the property value is 
                //copied.
                command.Parameters.Add("@copy_days", System.Data.SqlDbType.NVarChar).Value = user.Copy_Days;
                // @user follows the new-or-modified rule, and @ksVersion sends the _ksVersion
                // string with each save.
                command.Parameters.Add("@user", System.Data.SqlDbType.NVarChar).Value = user.IsNew ? user.CreatedBy : user.ModifiedBy;
                command.Parameters.Add("@ksVersion", System.Data.SqlDbType.NVarChar).Value = _ksVersion;
                // Mapping_Id is sent without SetValue. Users created by the mapping sync keep
                // their link when saved through this path only if the object was loaded with that
                // id.
                command.Parameters.Add("@mapping_id", System.Data.SqlDbType.Int).Value = user.Mapping_Id;
                command.Parameters.Add("@pager_id1_alt", System.Data.SqlDbType.NVarChar).Value = SetValue(user.Pager_Id1_Alt);
                command.Parameters.Add("@pager_id2_alt", System.Data.SqlDbType.NVarChar).Value = SetValue(user.Pager_Id2_Alt);
                command.Parameters.Add("@im_id1", System.Data.SqlDbType.Int).Value = SetValue(user.IM_Id1);
                command.Parameters.Add("@im_id2", System.Data.SqlDbType.Int).Value = SetValue(user.IM_Id2);
                command.Parameters.Add("@im_username1", System.Data.SqlDbType.NVarChar).Value = SetValue(user.IM_UserName1);
                command.Parameters.Add("@im_username2", System.Data.SqlDbType.NVarChar).Value = SetValue(user.IM_UserName2);
                command.Parameters.Add("@im_days", System.Data.SqlDbType.NVarChar).Value = SetValue(user.IM_Days);
                command.Parameters.Add("@im_id1_alt", System.Data.SqlDbType.NVarChar).Value = SetValue(user.IM_Id1_Alt);
                command.Parameters.Add("@im_id2_alt", System.Data.SqlDbType.NVarChar).Value = SetValue(user.IM_Id2_Alt);
                command.Parameters.Add("@copy1_type", System.Data.SqlDbType.NVarChar).Value = SetValue(user.Copy1_Type);
                command.Parameters.Add("@copy2_type", System.Data.SqlDbType.NVarChar).Value = SetValue(user.Copy2_Type);
                // SMS numbers and days are passed as-is, without SetValue, like the fields marked
                // by the comments above.
                command.Parameters.Add("@sms_phone_number1", System.Data.SqlDbType.NVarChar).Value = user.SMSPrimaryPhoneNumber;
                command.Parameters.Add("@sms_phone_number2", System.Data.SqlDbType.NVarChar).Value = user.SMSSecondaryPhoneNumber;
                command.Parameters.Add("@sms_days", System.Data.SqlDbType.NVarChar).Value = user.SMSDays;
                //Encrypt the user names for ftp
                if (user.FTP_Username1 != null) { user.FTP_Username1 = GarbeTec.KSCrypt.EncryptUser(user.FTP_Username1); }
                // The user-name parameter is always added. SetValue receives null when there was
                // no name and the encrypted name otherwise.
                command.Parameters.Add("@ftp_username1", System.Data.SqlDbType.NVarChar).Value = SetValue(user.FTP_Username1);
                //Encrypt the passwords for ftp
                if (user.FTP_Password1 != null)
                {
                    // Each password parameter is added only when the password is non-null. A null
                    // password therefore sends no @ftp_password parameter at all, rather than a DB
                    // null.
                    user.FTP_Password1 = Udao.ChangePasswordFormatToDB(user.FTP_Password1);
                    command.Parameters.Add("@ftp_password1", System.Data.SqlDbType.NVarChar).Value = SetValue(user.FTP_Password1);
                }
                //Encrypt the user names for ftp
                if (user.FTP_Username2 != null) { user.FTP_Username2 = GarbeTec.KSCrypt.EncryptUser(user.FTP_Username2); }
                command.Parameters.Add("@ftp_username2", System.Data.SqlDbType.NVarChar).Value = SetValue(user.FTP_Username2);
                //Encrypt the passwords for ftp
                if (user.FTP_Password2 != null)
                {
                    user.FTP_Password2 = Udao.ChangePasswordFormatToDB(user.FTP_Password2);
                    command.Parameters.Add("@ftp_password2", System.Data.SqlDbType.NVarChar).Value = SetValue(user.FTP_Password2);
                }



                // ExecuteScalar runs the save, and the first column of the first returned row
                // becomes the id. A null result gives 0.
                returnRecordId = Convert.ToInt32(command.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }

            return returnRecordId;
        }
        public int SaveComputerDefinition(SubscriberComputer computer)
        {
            // Computer counterpart of SaveUserDefinition, with the same new-or-modified audit rule
            // and the same in-place FTP encryption on the passed computer. Most text fields are
            // sent as they are. Only the copy types and the FTP fields go through SetValue.
            const string functionName = nameof(SaveComputerDefinition);
            var returnRecordId = -1;
            _logger.EntryMessage(_className, functionName);
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);

                var command = KSSQLHelper.GetSqlCommand("dbo.saveComputerDefinition", sqlConnection);
                command.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = computer.Id;
                command.Parameters.Add("@isNew", System.Data.SqlDbType.Bit).Value = computer.IsNew;
                command.Parameters.Add("@ukey", System.Data.SqlDbType.NVarChar).Value = System.DBNull.Value; // This is as per old ks
                command.Parameters.Add("@epak_id", System.Data.SqlDbType.Int).Value = System.DBNull.Value;  // This is as per old ks
                command.Parameters.Add("@lookup", System.Data.SqlDbType.NVarChar).Value = computer.LookUp;
                command.Parameters.Add("@computername", System.Data.SqlDbType.NVarChar).Value = computer.ComputerName;
                command.Parameters.Add("@description", System.Data.SqlDbType.NVarChar).Value = computer.Description;
                command.Parameters.Add("@group", System.Data.SqlDbType.NVarChar).Value = computer.Group;
                command.Parameters.Add("@ipaddress", System.Data.SqlDbType.NVarChar).Value = computer.IPAddress;
                command.Parameters.Add("@outline_owner_id", System.Data.SqlDbType.Int).Value = computer.OutLineOwnerId;
                command.Parameters.Add("@active", System.Data.SqlDbType.Bit).Value = computer.Active;
                command
                    .Parameters.Add("@copy1", System.Data.SqlDbType.NVarChar).Value = computer.Copy1;
                command.Parameters.Add("@copy2", System.Data.SqlDbType.NVarChar).Value = computer.Copy2;
                command.Parameters.Add("@copy_days", System.Data.SqlDbType.NVarChar).Value = computer.Copy_Days;
                command.Parameters.Add("@user", System.Data.SqlDbType.NVarChar).Value = computer.IsNew ? computer.CreatedBy : computer.ModifiedBy;
                command.Parameters.Add("@ksVersion", System.Data.SqlDbType.NVarChar).Value = _ksVersion;
                command.Parameters.Add("@copy1_type", System.Data.SqlDbType.NVarChar).Value = SetValue(computer.Copy1_Type);
                command.Parameters.Add("@copy2_type", System.Data.SqlDbType.NVarChar).Value = SetValue(computer.Copy2_Type);
                //Encrypt the user names for ftp
                if (computer.FTP_Username1 != null) { computer.FTP_Username1 = GarbeTec.KSCrypt.EncryptUser(computer.FTP_Username1); }
                command.Parameters.Add("@ftp_username1", System.Data.SqlDbType.NVarChar).Value = SetValue(computer.FTP_Username1);
                //Encrypt the passwords for ftp
                if (computer.FTP_Password1 != null)
                {
                    computer.FTP_Password1 = Udao.ChangePasswordFormatToDB(computer.FTP_Password1);
                    command.Parameters.Add("@ftp_password1", System.Data.SqlDbType.NVarChar).Value = SetValue(computer.FTP_Password1);
                }
                //Encrypt the user names for ftp
                if (computer.FTP_Username2 != null) { computer.FTP_Username2 = GarbeTec.KSCrypt.EncryptUser(computer.FTP_Username2); }
                command.Parameters.Add("@ftp_username2", System.Data.SqlDbType.NVarChar).Value = SetValue(computer.FTP_Username2);
                //Encrypt the passwords for ftp
                if (computer.FTP_Password2 != null)
                {
                    // As for users, a null password adds no parameter; only non-null passwords are
                    // converted by Udao and sent.
                    computer.FTP_Password2 = Udao.ChangePasswordFormatToDB(computer.FTP_Password2);
                    command.Parameters.Add("@ftp_password2", System.Data.SqlDbType.NVarChar).Value = SetValue(computer.FTP_Password2);
                }

                returnRecordId = Convert.ToInt32(command.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }

            return returnRecordId;
        }
        /// <summary>
        /// This function checks if the selected iTree item, group or folder
        /// has any children
        /// </summary>
        /// <returns>Status of whether it has children -- bool</returns>
        public bool SelectedItemHasChildren(SubscriberBase subscriber)
        {
            // Asks subscriberItemHasChildren for the count of child records under the node's Id. A
            // null scalar converts to 0 and reads as having no children. Only Id is sent, so the
            // node's type does not affect the query.
            const string functionName = "SelectedItemHasChildren";
            _logger.EntryMessage(_className, functionName);
            var status = false;
            SqlConnection sqlConnection = null;
            try
            {

                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.subscriberItemHasChildren", sqlConnection);
                // Example: the procedure returns 3 and the method returns true; it returns 0 and
                // the method returns false.
                command.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = subscriber.Id;
                //Check for greater than 0 because we get a count of matching records from the stored procedure
                //If the count is more than 0, then the record has child records
                status = Convert.ToInt32(command.ExecuteScalar()) > 0 ? true : false;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }
            return status;
        }

        public int DeleteSubscriber(SubscriberBase subscriber)
        {
            // Deletes one node through deleteSubscriber, sending its Id together with
            // SubscriberTypeString as @type, and returns the scalar the procedure selects. No
            // transaction is opened here, so any multi-step work is left to the procedure.
            const string functionName = nameof(DeleteSubscriber);
            _logger.EntryMessage(_className, functionName);
            var retValue = -1;
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.deleteSubscriber", sqlConnection);
                command.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = subscriber.Id;
                command.Parameters.Add("@type", System.Data.SqlDbType.NVarChar).Value = subscriber.SubscriberTypeString;
                retValue = Convert.ToInt32(command.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }
            return retValue;
        }


        /// <summary>
        /// Get subscriberMapping of the subscriber user
        /// </summary>
        /// <returns>retVal returns the mapping of subscriber user</returns>

        public SubscriberMapping GetSubscriberMapping(SubscriberUser userGroup)
        {
            // Loads the mapping identified by userGroup.SubscriberMapping.Id into that same object
            // and returns it, so the group's mapping changes in place. When the row names a query,
            // the full query definition replaces the Query object. When the id is -1 or 0 after
            // reading, for example a group with no mapping id and no row returned, the default
            // column list below is installed.
            const string functionName = nameof(GetSubscriberMapping);
            _logger.EntryMessage(_className, functionName);
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getSubscriberMapping", sqlConnection);
                // The mapping id read by GetSubscribersTreeWithoutChildren from mapping_id is the
                // value sent here. A group whose mapping was never loaded sends its default id.
                command.Parameters.Add(new SqlParameter("@id", System.Data.SqlDbType.Int)).Value = userGroup.SubscriberMapping.Id;

                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            userGroup.SubscriberMapping.Id = readInt(reader, "id");
                            // Query.Id is set before the check below, so GetQueryDetails is given
                            // this Query object with its Id already in place.
                            userGroup.SubscriberMapping.Query.Id = readInt(reader, "sqlobject_id");
                            userGroup.SubscriberMapping.Active = readBoolean(reader, "active");
                            userGroup.SubscriberMapping.MappingTextDB = readString(reader, "mapping");
                            userGroup.SubscriberMapping.Notes = readString(reader, "notes");
                            if (readInt(reader, "sqlobject_id") > 0)
                            {
                                // The new Query() is replaced straight away by GetQueryDetails'
                                // result. A QueriesDAO is created for each row and shares this
                                // instance's logger.
                                var q = new Query();
                                var qd = new QueriesDAO(_logger);
                                q = qd.GetQueryDetails(userGroup.SubscriberMapping.Query);
                                userGroup.SubscriberMapping.Query = q;
                            }
                        }
                    }
                }
                // Each default column has a LinkedToDBField Text of "". getStringResult turns that
                // into an empty string, so a sync run with this default map fills the fourteen
                // user fields with "" until real result columns are linked. The UserColumn keys
                // here are exactly the ones SyncSubscriberUsersUsingMapping looks up.
                if (userGroup.SubscriberMapping.Id == -1 || userGroup.SubscriberMapping.Id == 0)
                {
                    //////////////////////////////////////////////////
                    // We use 14 linked fields for backward 
                    // compatibliity with older versions of KSNotification
                    //////////////////////////////////////////////////
                    userGroup.SubscriberMapping.Columns = new List<MappingColumn>()
                    {
                        new MappingColumn() {SubscriberField="Subscriber Name",LinkedToDBField={Id=1,Text=""},UserColumn = "name",Id=1},
                        new MappingColumn() {SubscriberField="Last Name",LinkedToDBField={Id=1,Text=""},UserColumn = "last",Id=2},
                        new MappingColumn() {SubscriberField="First Name",LinkedToDBField={Id=1,Text=""},UserColumn = "first",Id=3},
                        new MappingColumn() {SubscriberField="Title",LinkedToDBField={Id=1,Text=""},UserColumn = "title",Id=4},
                        new MappingColumn() {SubscriberField="Company Name",LinkedToDBField={Id=1,Text=""},UserColumn = "company",Id=5},
                        new MappingColumn() {SubscriberField="Phone Number",LinkedToDBField={Id=1,Text=""},UserColumn = "phone",Id=6},
                        new MappingColumn() {SubscriberField="Computer Name",LinkedToDBField={Id=1,Text=""},UserColumn = "computername",Id=7},
                        new MappingColumn() {SubscriberField="IP Address",LinkedToDBField={Id=1,Text=""},UserColumn = "ipaddress",Id=8},
                        new MappingColumn() {SubscriberField="Email Address 1",LinkedToDBField={Id=1,Text=""},UserColumn = "email1",Id=9},
                        new MappingColumn() {SubscriberField="Email Address 2",LinkedToDBField={Id=1,Text=""},UserColumn = "email2",Id=10},
                        new MappingColumn() {SubscriberField="Webcast Name 1",LinkedToDBField={Id=1,Text=""},UserColumn = "web1",Id=11},
                        new MappingColumn() {SubscriberField="Webcast Name 2",LinkedToDBField={Id=1,Text=""},UserColumn = "web2",Id=12},
                        new MappingColumn() {SubscriberField="Copy Location 1",LinkedToDBField={Id=1,Text=""},UserColumn = "copy1",Id=13},
                        new MappingColumn() {SubscriberField="Copy Location 2",LinkedToDBField={Id=1,Text=""},UserColumn = "copy2",Id=14}
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                throw ex;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }

            return userGroup.SubscriberMapping;

        }
        /// <summary>
        /// Get all SubscriberMapping
        /// </summary>
        /// <returns>retVal returns all the subscriber mappings</returns>

        public List<SubscriberMapping> GetAllSubscriberMapping()
        {
            // Lists every mapping with its group name, outline id and change date. For each row
            // that names a query, the full query details are loaded while this reader is still
            // open, with one GetQueryDetails call per row. No rows give an empty list.
            const string functionName = nameof(GetAllSubscriberMapping);
            _logger.EntryMessage(_className, functionName);
            var resultset = new List<SubscriberMapping>();
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getAllSubscriberMapping", sqlConnection);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            var sm = new SubscriberMapping();
                            sm.Id = readInt(reader, "id");
                            sm.Query.Id = readInt(reader, "sqlobject_id");
                            sm.Active = readBoolean(reader, "active");
                            sm.MappingTextDB = readString(reader, "mapping");
                            sm.Notes = readString(reader, "notes");
                            sm.ModifiedDate = readDateTime(reader, "changed_dt");
                            sm.UserGroupName = readString(reader, "user_group_name");
                            sm.OutlineId = readInt(reader, "outline_id");
                            // Only a positive sqlobject_id triggers the query load. A mapping with
                            // 0 keeps the bare Query object holding that id.
                            if (readInt(reader, "sqlobject_id") > 0)
                            {
                                var q = new Query();
                                var qd = new QueriesDAO(_logger);
                                q = qd.GetQueryDetails(sm.Query);
                                sm.Query = q;
                            }
                            resultset.Add(sm);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                throw ex;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }

            return resultset;

        }

        public int SaveSubscriberMapping(SubscriberMapping sm, SubscriberBase userGroup)
        {
            // Saves a mapping for a user group inside a transaction and returns the new or
            // existing id, also writing it back to sm.Id. The mapping is always saved as active,
            // and its description is the group's Text. On failure the transaction is rolled back,
            // -1 is set and the original exception is rethrown; if the rollback itself fails, that
            // error is thrown instead.
            const string functionName = nameof(SaveSubscriberMapping);
            var returnRecordId = -1;
            SqlTransaction transaction = null;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, functionName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.saveSubscriberMapping", sqlConnection);
                // The command was created before the transaction began, so its Connection and
                // Transaction are set explicitly. SqlCommand will not execute on a connection with
                // a pending local transaction unless the command is enlisted in it.
                transaction = sqlConnection.BeginTransaction("Save Sub-Mapping Transaction");
                command.Connection = sqlConnection;
                command.Transaction = transaction;
                command.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = sm.Id;
                command.Parameters.Add("@isNew", System.Data.SqlDbType.Bit).Value = sm.IsNew;
                command.Parameters.Add("@description", System.Data.SqlDbType.NVarChar).Value = userGroup.Text;
                command.Parameters.Add("@active", System.Data.SqlDbType.Bit).Value = true;
                command.Parameters.Add("@sqlobject_id", System.Data.SqlDbType.Int).Value = sm.Query.Id;
                command.Parameters.Add("@mapping", System.Data.SqlDbType.NVarChar).Value = sm.MappingTextDB;
                command.Parameters.Add("@subscriberUserGroupId", System.Data.SqlDbType.Int).Value = userGroup.Id;
                command.Parameters.Add("@notes", System.Data.SqlDbType.NVarChar).Value = SetValue(sm.Notes);
                command.Parameters.Add("@user", System.Data.SqlDbType.NVarChar).Value = sm.IsNew ? sm.CreatedBy : sm.ModifiedBy;
                command.Parameters.Add("@ksVersion", System.Data.SqlDbType.NVarChar).Value = _ksVersion;
                command.Parameters.Add("@mapping_type", System.Data.SqlDbType.NVarChar).Value = sm.MappingType;
                returnRecordId = Convert.ToInt32(command.ExecuteScalar());

                // SyncSubscriberUsersUsingMapping sends sm.Id as @mapping_id, so after this line a
                // newly saved mapping object can be passed straight to it.
                sm.Id = returnRecordId;
                transaction.Commit();

            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                try
                {
                    transaction.Rollback();
                    returnRecordId = -1;
                }
                catch (Exception ex2)
                {
                    // This catch block will handle any errors that may have occurred
                    // on the server that would cause the rollback to fail, such as
                    // a closed connection.
                    _logger.Error(_className, functionName, ex2);
                    throw ex2;
                }
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }
            return returnRecordId;
        }

        public int SyncSubscriberUsersUsingMapping(DataTable dtResults, SubscriberMapping sm, SubscriberBase userGroup)
        {
            // Logs under the name SaveUserDefinitionsWithMapping, not the method name.
            // Synchronises a group's users with a query result in one transaction. Each DataRow is
            // upserted through subsMappingSyncUser with one shared changedDate, then
            // deleteStaleSubsUsers removes this mapping's users left with an older stamp. Returns
            // the delete procedure's scalar, or -1 after a rollback.
            const string functionName = "SaveUserDefinitionsWithMapping";
            var returnRecordId = -1;
            SqlTransaction transaction = null;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, functionName);
                // One timestamp covers the whole run. Every upserted user is stamped with exactly
                // this value, and the same value is sent to the stale-user delete, which is how
                // step 2 tells rows touched in this run from older ones.
                var changedDate = DateTime.Now;
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.subsMappingSyncUser", sqlConnection);
                transaction = sqlConnection.BeginTransaction("SubsLink Sync");
                command.Connection = sqlConnection;
                command.Transaction = transaction;
                // This string of 336 '1' characters is sent as @email_days, @webcast_days and
                // @copy_days for every synced row, whatever the result table contains.
                var dateKs = new string('1', 336);
                // Rows are processed in table order. An empty table skips the loop and goes
                // straight to the stale-user delete with the fresh timestamp.
                foreach (DataRow dr in dtResults.Rows)
                {
                    var user = new SubscriberUser();
                    // Each field is looked up by its UserColumn key in sm.Columns. All fourteen
                    // keys must be present, because getStringResult dereferences the column it is
                    // given; the default map from GetSubscriberMapping supplies every one.
                    user.Name = getStringResult(dr, sm.Columns.FirstOrDefault(c => c.UserColumn == "name"));
                    user.First = getStringResult(dr, sm.Columns.FirstOrDefault(c => c.UserColumn == "first"));
                    user.Last = getStringResult(dr, sm.Columns.FirstOrDefault(c => c.UserColumn == "last"));
                    user.Title = getStringResult(dr, sm.Columns.FirstOrDefault(c => c.UserColumn == "title"));
                    user.Company = getStringResult(dr, sm.Columns.FirstOrDefault(c => c.UserColumn == "company"));
                    user.Phone = getStringResult(dr, sm.Columns.FirstOrDefault(c => c.UserColumn == "phone"));
                    user.ComputerName = getStringResult(dr, sm.Columns.FirstOrDefault(c => c.UserColumn == "computername"));
                    user.IPAddress = getStringResult(dr, sm.Columns.FirstOrDefault(c => c.UserColumn == "ipaddress"));
                    user.Email_Address1 = getStringResult(dr, sm.Columns.FirstOrDefault(c => c.UserColumn == "email1"));
                    user.Email_Address2 = getStringResult(dr, sm.Columns.FirstOrDefault(c => c.UserColumn == "email2"));
                    user.Webcast_Name1 = getStringResult(dr, sm.Columns.FirstOrDefault(c => c.UserColumn == "web1"));
                    user.Webcast_Name2 = getStringResult(dr, sm.Columns.FirstOrDefault(c => c.UserColumn == "web2"));
                    user.Copy1 = getStringResult(dr, sm.Columns.FirstOrDefault(c => c.UserColumn == "copy1"));
                    user.Copy2 = getStringResult(dr, sm.Columns.FirstOrDefault(c => c.UserColumn == "copy2"));
                    // Placement comes from userGroup, not from the data. Its Id becomes the owner
                    // and its Text the group name on every synced user.
                    user.OutLineOwnerId = userGroup.Id;
                    user.Group = userGroup.Text;
                    user.Email_Days = dateKs;
                    user.Copy_Days = dateKs;
                    user.Webcast_Days = dateKs;
                    // The lookup key is the row's value in the query's unique column, converted
                    // with ToString, so a DB null becomes "". A UniqueColumnName missing from the
                    // table makes the DataRow indexer throw ArgumentException, which rolls back
                    // the whole run.
                    user.LookUp = dr[sm.Query.UniqueColumnName].ToString();
                    user.ModifiedDate = changedDate;
                    user.Active = true;
                    // Name falls back to "Last, First". Example: Last "Smith" and First "Ann" give
                    // "Smith, Ann". With both empty the name becomes ", ".
                    if (string.IsNullOrEmpty(user.Name))
                    {
                        user.Name = user.Last + ", " + user.First;
                    }
                    // One command object is reused for every row, so its parameters are cleared
                    // and added again on each pass. Without the Clear, the second row would add
                    // duplicate parameter names.
                    command.Parameters.Clear();
                    command.Parameters.Add("@active", System.Data.SqlDbType.Bit).Value = user.Active;
                    command.Parameters.Add("@epak_id", System.Data.SqlDbType.Int).Value = System.DBNull.Value;
                    command.Parameters.Add("@name", System.Data.SqlDbType.NVarChar).Value = user.Name;
                    command.Parameters.Add("@first", System.Data.SqlDbType.NVarChar).Value = user.First;
                    command.Parameters.Add("@last", System.Data.SqlDbType.NVarChar).Value = user.Last;
                    command.Parameters.Add("@group", System.Data.SqlDbType.NVarChar).Value = user.Group;
                    command.Parameters.Add("@title", System.Data.SqlDbType.NVarChar).Value = user.Title;
                    command.Parameters.Add("@company", System.Data.SqlDbType.NVarChar).Value = user.Company;
                    command.Parameters.Add("@phone", System.Data.SqlDbType.NVarChar).Value = user.Phone;
                    command.Parameters.Add("@computername", System.Data.SqlDbType.NVarChar).Value = user.ComputerName;
                    command.Parameters.Add("@ipaddress", System.Data.SqlDbType.NVarChar).Value = user.IPAddress;
                    command.Parameters.Add("@email1", System.Data.SqlDbType.NVarChar).Value = user.Email_Address1;
                    command.Parameters.Add("@email2", System.Data.SqlDbType.NVarChar).Value = user.Email_Address2;
                    command.Parameters.Add("@email_days", System.Data.SqlDbType.NVarChar).Value = user.Email_Days;
                    command.Parameters.Add("@webcast1", System.Data.SqlDbType.NVarChar).Value = user.Webcast_Name1;
                    command.Parameters.Add("@webcast2", System.Data.SqlDbType.NVarChar).Value = user.Webcast_Name2;
                    command.Parameters.Add("@webcast_days", System.Data.SqlDbType.NVarChar).Value = user.Webcast_Days;
                    command.Parameters.Add("@copy1", System.Data.SqlDbType.NVarChar).Value = user.Copy1;
                    command.Parameters.Add("@copy2", System.Data.SqlDbType.NVarChar).Value = user.Copy2;
                    command.Parameters.Add("@copy_days", System.Data.SqlDbType.NVarChar).Value = user.Copy_Days;
                    command.Parameters.Add("@lookup", System.Data.SqlDbType.NVarChar).Value = user.LookUp;
                    command.Parameters.Add("@mapping_id", System.Data.SqlDbType.Int).Value = sm.Id;
                    command.Parameters.Add("@outline_owner_id", System.Data.SqlDbType.Int).Value = userGroup.Id;
                    // The audit user comes from the mapping rather than from a user object,
                    // following the same new-or-modified rule as the saves.
                    command.Parameters.Add("@user", System.Data.SqlDbType.NVarChar).Value = sm.IsNew ? sm.CreatedBy : sm.ModifiedBy;
                    command.Parameters.Add("@ksVersion", System.Data.SqlDbType.NVarChar).Value = _ksVersion;
                    command.Parameters.Add("@changedDate", System.Data.SqlDbType.DateTime).Value = user.ModifiedDate;
                    // A negative scalar from the upsert is turned into an exception. That sends
                    // control to the catch block, which rolls back every row already upserted in
                    // this run.
                    returnRecordId = Convert.ToInt32(command.ExecuteScalar());
                    if (returnRecordId < 0)
                    { throw new Exception("Exception raised during Upsert"); }
                }
                //Step 2: Delete Subscriber users who are not part of the results set (with the help of changeddate column)
                command = KSSQLHelper.GetSqlCommand("dbo.deleteStaleSubsUsers", sqlConnection);
                // A command newly obtained from GetSqlCommand is not enlisted in the open
                // transaction until its Transaction is set here.
                command.Transaction = transaction;
                command.Parameters.Clear();
                command.Parameters.Add("@mapping_id", System.Data.SqlDbType.Int).Value = sm.Id;
                command.Parameters.Add("@outline_owner_id", System.Data.SqlDbType.Int).Value = userGroup.Id;
                command.Parameters.Add("@changedDate", System.Data.SqlDbType.DateTime).Value = changedDate;
                returnRecordId = Convert.ToInt32(command.ExecuteScalar());
                // Commit happens only on a non-negative result. A negative result leaves the
                // transaction uncommitted and is returned as it is, with CloseSQLConnection
                // running next in finally.
                if (returnRecordId >= 0)
                {
                    transaction.Commit();
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                try
                {
                    transaction.Rollback();
                    returnRecordId = -1;
                }
                catch (Exception ex2)
                {
                    // This catch block will handle any errors that may have occurred
                    // on the server that would cause the rollback to fail, such as
                    // a closed connection.
                    _logger.Error(_className, functionName, ex2);
                    throw ex2;
                }
                // After a successful rollback, throw; passes the original exception on with its
                // stack trace. If the rollback fails, its own error is thrown instead.
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }

            return returnRecordId;
        }

        string getStringResult(DataRow drow, MappingColumn column)
        {
            // Returns "" for a column linked to no result field, meaning its Text is null or
            // empty. Otherwise it returns the row's value in the linked column as text, with DB
            // null becoming "" through ToString. Example: a column linked to "Dept" returns
            // dr["Dept"], such as "Sales". A linked name missing from the table throws
            // ArgumentException.
            if (string.IsNullOrEmpty(column.LinkedToDBField.Text))
            {
                return "";
            }
            var ret = drow[column.LinkedToDBField.Text].ToString();
            return ret ?? "";
        }

        public int DuplicateSubscriberComputer(SubscriberComputer sc, int target_group_id, int userID)
        {
            // Copies a computer into another group through duplicateSubscriberComputer and returns
            // the scalar as the new id, which is also written to the debug log. The acting KS user
            // id and _ksVersion are passed along with the copy.
            const string functionName = nameof(DuplicateSubscriberComputer);
            _logger.EntryMessage(_className, functionName);
            var status = -1;
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.duplicateSubscriberComputer", sqlConnection);
                command.Parameters.Add(new SqlParameter("@subComputerID", System.Data.SqlDbType.Int)).Value = sc.Id;
                command.Parameters.Add(new SqlParameter("@targetGroupID", System.Data.SqlDbType.Int)).Value = target_group_id;
                command.Parameters.Add(new SqlParameter("@KSuserID", System.Data.SqlDbType.Int)).Value = userID;
                command.Parameters.Add(new SqlParameter("@KSversion", System.Data.SqlDbType.VarChar)).Value = _ksVersion;
                status = Convert.ToInt32(command.ExecuteScalar());
                _logger.Debug(_className, functionName, "Duplicate Computer saved. ID: " + status.ToString());
            }
            catch (Exception e)
            {
                _logger.Error(_className, functionName, e.ToString());
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }
            return status;
        }
        public int DuplicateSubscriberUser(SubscriberUser su, int target_group_id, int userID)
        {
            // User counterpart of DuplicateSubscriberComputer. It copies the user into
            // target_group_id, logs the new id at debug level and rethrows any error after logging
            // its text.
            const string functionName = nameof(DuplicateSubscriberUser);
            _logger.EntryMessage(_className, functionName);
            var status = -1;
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.duplicateSubscriberUser", sqlConnection);
                command.Parameters.Add(new SqlParameter("@subUserID", System.Data.SqlDbType.Int)).Value = su.Id;
                command.Parameters.Add(new SqlParameter("@targetGroupID", System.Data.SqlDbType.Int)).Value = target_group_id;
                command.Parameters.Add(new SqlParameter("@KSuserID", System.Data.SqlDbType.Int)).Value = userID;
                command.Parameters.Add(new SqlParameter("@KSversion", System.Data.SqlDbType.VarChar)).Value = _ksVersion;
                status = Convert.ToInt32(command.ExecuteScalar());
                _logger.Debug(_className, functionName, "Duplicate User saved. ID: " + status.ToString());
            }
            catch (Exception e)
            {
                _logger.Error(_className, functionName, e.ToString());
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }
            return status;
        }


        public List<EventSubscription> GetEventSubscriptions(SubscriberBase sub)
        {
            // Lists the events a subscriber is on, with one flag per channel. Id and
            // SubscriberTypeString together identify the subscriber, so the same Id can return
            // different events for a user and for a computer.
            const string functionName = "GetEventSubscriptions";
            var retVal = new List<EventSubscription>();
            SqlDataReader reader = null;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, functionName);

                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getEventsForSubscriber", sqlConnection);
                command.Parameters.Add("@subscriberID", System.Data.SqlDbType.Int).Value = sub.Id;
                command.Parameters.Add("@subscriberType", System.Data.SqlDbType.NVarChar).Value = sub.SubscriberTypeString;
                reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {

                            var ev = new EventSubscription();
                            ev.EventID = readInt(reader, "EventID");
                            ev.EventDescription = readString(reader, "description");
                            ev.Application = readString(reader, "application");
                            // Each channel flag is true only for the value 1. Any other integer,
                            // including 2, reads as not subscribed.
                            ev.EmailSubscribed = readInt(reader, "emailSub") == 1;
                            ev.CopySubscribed = readInt(reader, "copySub") == 1;
                            ev.WebcastSubscribed = readInt(reader, "webcastSub") == 1;
                            ev.SMSSubscribed = readInt(reader, "smsSub") == 1;
                            retVal.Add(ev);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error(_className, functionName, e);
                throw e;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }
            return retVal;
        }


        public int DeleteSubsLinkAndUsers(SubscriberUser userGroup)
        {
            // Removes a group's mapping together with its mapped users. deleteSubscriberMapping is
            // called with deleteType "bothMappingAndUsers" inside a transaction. On failure the
            // work is rolled back, the error is rethrown, and an error during the rollback
            // replaces the original one.
            const string functionName = nameof(DeleteSubsLinkAndUsers);
            var returnRecordId = -1;
            SqlTransaction transaction = null;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, functionName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.deleteSubscriberMapping", sqlConnection);
                transaction = sqlConnection.BeginTransaction("Delete Sub-Mapping Trans");
                command.Connection = sqlConnection;
                command.Transaction = transaction;
                command.Parameters.Add("@usergroupId", System.Data.SqlDbType.Int).Value = userGroup.Id;
                // The deleteType string is the only difference from DeleteOnlySubscriberLink, and
                // the procedure receives it verbatim.
                command.Parameters.Add("@deleteType", System.Data.SqlDbType.NVarChar).Value = "bothMappingAndUsers";
                returnRecordId = Convert.ToInt32(command.ExecuteScalar());
                transaction.Commit();

            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                try
                {
                    transaction.Rollback();
                    returnRecordId = -1;
                }
                catch (Exception ex2)
                {
                    _logger.Error(_className, functionName, ex2);
                    throw ex2;
                }
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }
            return returnRecordId;
        }

        public int DeleteOnlySubscriberLink(SubscriberUser userGroup)
        {
            // Same transaction pattern as DeleteSubsLinkAndUsers, sending deleteType "onlyMapping"
            // for the group's Id. Returns the procedure's scalar, or rethrows after a rollback.
            const string functionName = nameof(DeleteOnlySubscriberLink);
            var returnRecordId = -1;
            SqlTransaction transaction = null;
            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, functionName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.deleteSubscriberMapping", sqlConnection);
                transaction = sqlConnection.BeginTransaction("Delete Only SubLink Trans");
                command.Connection = sqlConnection;
                command.Transaction = transaction;
                command.Parameters.Add("@usergroupId", System.Data.SqlDbType.Int).Value = userGroup.Id;
                command.Parameters.Add("@deleteType", System.Data.SqlDbType.NVarChar).Value = "onlyMapping";
                returnRecordId = Convert.ToInt32(command.ExecuteScalar());
                transaction.Commit();

            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                try
                {
                    transaction.Rollback();
                    returnRecordId = -1;
                }
                catch (Exception ex2)
                {
                    _logger.Error(_className, functionName, ex2);
                    throw ex2;
                }
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, functionName);
            }
            return returnRecordId;
        }
    }
}
