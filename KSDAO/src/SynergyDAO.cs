/*
 * Reads and writes Synergy server records, and the Synergy workflow and document deliverables
 * attached to events, each through a stored procedure. Server credentials are stored
 * KSCrypt-encrypted. The list read re-encrypts the decrypted password with AESCryption, the save
 * reverses that, and the by-id read returns it fully decrypted. The Fill methods append at most
 * one deliverable to an event and return the next display order. The matching Save methods upsert
 * each mapping row under the caller's transaction, then call a delete procedure with the ids just
 * kept. Every public method writes entry and exit log messages around its work.
 */
using KSDAO;
using MitaVel;
using MitaVel.Synergy;
using GarbeTec;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using KSContracts;

namespace KSDAO
{
    /// <summary>
    /// The connection string, application version, logger and the
    /// readInt/readString/readBoolean/readDateTime helpers used below are inherited, not declared
    /// here.
    /// </summary>
    public class SynergyDAO : KSDAOBase
    {
        public SynergyDAO(IKSLogger logger)
            : base(logger)
        {
            // Used as the class label in every entry, exit and error log message written by the
            // methods below.
            _className = "SynergyDAO";
        }

        /// <summary>
        /// Returns every row of dbo.getSynergyServerList for the user, passing the same user id as
        /// both the logged-in and the selected user. An empty result gives an empty list, never
        /// null. Any failure is logged and rethrown, and the connection is closed in finally either
        /// way.
        /// </summary>
        public List<SynServer> GetSynergyServerList(KSUser user)
        {
            var methodNmae = "GetSynergyServerList";
            _logger.EntryMessage(_className, methodNmae);
            List<SynServer> synergyServerList = new List<SynServer>();

            SqlConnection con = null;
            try
            {
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand com = KSSQLHelper.GetSqlCommand("dbo.getSynergyServerList", con);
                com.Parameters.Add("@loggedInUserID", SqlDbType.Int).Value = user.Id;
                com.Parameters.Add("@selectedUserID", SqlDbType.Int).Value = user.Id;
                using (var dr = com.ExecuteReader())
                {
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            SynServer synergyServer = new SynServer();
                            // -1 is the fallback handed to readInt for these integer columns, so
                            // callers should treat -1 as a missing id or epak_id.
                            synergyServer.Id = readInt(dr, "id", -1);
                            synergyServer.Ukey = readString(dr, "ukey");
                            synergyServer.Epak_id = readInt(dr, "epak_id", -1);
                            synergyServer.Active = readBoolean(dr, "active");
                            synergyServer.Description = readString(dr, "description");
                            synergyServer.Url = readString(dr, "url");
                            synergyServer.Server = readString(dr, "server");
                            synergyServer.Database = readString(dr, "database");
                            synergyServer.Username = readString(dr, "username");
                            // Credentials are held KSCrypt-encrypted in the table; a null column
                            // skips decryption and stays null.
                            if (synergyServer.Username != null)
                            {
                                synergyServer.Username = KSCrypt.DecryptUser(synergyServer.Username, false);
                            }
                            synergyServer.Password = readString(dr, "password");
                            if (synergyServer.Password != null)
                            {
                                // The password leaves this method AES-encrypted rather than in
                                // plain text: it is KSCrypt-decrypted and then
                                // AESCryption-encrypted. SaveUpdateSynergyServer expects this same
                                // AES form back and reverses both steps, so changing one side
                                // means changing the other.
                                synergyServer.Password = KSCrypt.DecryptPassword(synergyServer.Password, false);
                                synergyServer.Password = AESCryption.EncryptStringAES(synergyServer.Password);
                            }
                            synergyServer.Notes = readString(dr, "notes");
                            synergyServer.ModifiedDate = readDateTime(dr, "changed_dt");
                            synergyServer.ModifiedBy = readString(dr, "changed_user");
                            synergyServer.CreateDate = readDateTime(dr, "created_dt");
                            synergyServer.CreatedBy = readString(dr, "created_user");
                            synergyServer.Modified_version = readString(dr, "changed_version");
                            synergyServer.Created_version = readString(dr, "created_version");
                            // Only a stored value of 1 marks the server as selected; 0, any other
                            // number or the -1 fallback all give false.
                            synergyServer.IsSelected = readInt(dr, "is_selected", -1) == 1 ? true : false;
                            synergyServer.PopulateEntityFieldValues = readBoolean(dr, "populate_entity_field_values");
                            synergyServerList.Add(synergyServer);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodNmae, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodNmae);
            }
            return synergyServerList;
        }

        public int SaveUpdateSynergyServer(SynServer synergyServer)
        {
            var methodNmae = "SaveUpdateSynergyServer";
            int ret = -1;
            SqlConnection con = null;
            try
            {
                _logger.EntryMessage(_className, methodNmae);
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand com = KSSQLHelper.GetSqlCommand("dbo.saveUpdateSynergyServer", con);
                com.Parameters.Add("@userId", SqlDbType.Int).Value = synergyServer.UserId;
                // The current application version is stamped into @KSVersion, changed_version and
                // created_version alike, whatever the object carries.
                com.Parameters.Add("@KSVersion", SqlDbType.NVarChar).Value = _ksVersion;
                com.Parameters.Add("@id", SqlDbType.Int).Value = synergyServer.Id;
                com.Parameters.Add("@isNew", SqlDbType.Bit).Value = synergyServer.IsNew;
                // ukey and epak_id are always sent as database null here, so values set on the
                // object are not saved through this call.
                com.Parameters.Add("@ukey", SqlDbType.NVarChar).Value = DBNull.Value;
                com.Parameters.Add("@epak_id", SqlDbType.Int).Value = DBNull.Value;
                com.Parameters.Add("@notes", SqlDbType.NVarChar).Value = synergyServer.Notes;
                com.Parameters.Add("@description", SqlDbType.NVarChar).Value = synergyServer.Description;
                com.Parameters.Add("@active", SqlDbType.Bit).Value = synergyServer.Active;
                // A null username is saved as an empty string rather than null; any other value is
                // KSCrypt-encrypted first.
                com.Parameters.Add("@username", SqlDbType.NVarChar).Value = (synergyServer.Username != null) ? KSCrypt.EncryptUser(synergyServer.Username, false) : string.Empty;
                // The incoming password must be in the AES form produced by GetSynergyServerList.
                // It is AES-decrypted and written back to the object in plain form, so the
                // caller's object changes, and it is then KSCrypt-encrypted for storage. With a
                // null password no @password parameter is added at all.
                if (synergyServer.Password != null)
                {
                    synergyServer.Password = AESCryption.DecryptStringAES(synergyServer.Password);
                    com.Parameters.Add("@password", SqlDbType.NVarChar).Value = KSCrypt.EncryptPassword(synergyServer.Password, false);
                }
                com.Parameters.Add("@url", SqlDbType.NVarChar).Value = synergyServer.Url;
                com.Parameters.Add("@server", SqlDbType.NVarChar).Value = synergyServer.Server;
                com.Parameters.Add("@database", SqlDbType.NVarChar).Value = synergyServer.Database;
                com.Parameters.Add("@changed_dt", SqlDbType.DateTime).Value = synergyServer.ModifiedDate;
                com.Parameters.Add("@changed_user", SqlDbType.NVarChar).Value = synergyServer.ModifiedBy;
                com.Parameters.Add("@created_dt", SqlDbType.DateTime).Value = synergyServer.CreateDate;
                com.Parameters.Add("@created_user", SqlDbType.NVarChar).Value = synergyServer.CreatedBy;
                com.Parameters.Add("@changed_version", SqlDbType.NVarChar).Value = _ksVersion;
                com.Parameters.Add("@created_version", SqlDbType.NVarChar).Value = _ksVersion;
                com.Parameters.Add("@populate_entity_field_values", SqlDbType.Bit).Value = synergyServer.PopulateEntityFieldValues;
                ret = com.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodNmae, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodNmae);
            }
            return ret;
        }

        /// <summary>
        /// Deletes by Id alone through dbo.deleteSynergyServer; every other field of the argument
        /// is ignored. Failures are logged and rethrown.
        /// </summary>
        public int DeleteSynergyServer(SynServer synergyServer)
        {
            var methodNmae = "DeleteSynergyServer";
            int ret = -1;
            SqlConnection con = null;
            try
            {
                _logger.EntryMessage(_className, methodNmae);
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand com = KSSQLHelper.GetSqlCommand("dbo.deleteSynergyServer", con);
                com.Parameters.Add("@id", SqlDbType.Int).Value = synergyServer.Id;
                ret = com.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodNmae, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodNmae);
            }
            return ret;
        }

        /// <summary>
        /// Loads one server's connection details through dbo.getSynergyServerById. It fills only
        /// the id, description, url, server, database and credentials, and returns the password
        /// KSCrypt-decrypted with no AES step. Errors are logged and not rethrown. With no matching
        /// row or a failure, a new SynServer is returned holding default values, or whatever was
        /// filled before the failure, and never null.
        /// </summary>
        public SynServer GetServerSynergyById(int id)
        {
            var methodNmae = "GetServerSynergyById";
            _logger.EntryMessage(_className, methodNmae);
            SynServer synergyServer = new SynServer();

            SqlConnection con = null;
            try
            {
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand com = KSSQLHelper.GetSqlCommand("dbo.getSynergyServerById", con);
                com.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = id;

                using (var dr = com.ExecuteReader())
                {
                    if (dr.HasRows)
                    {
                        // If more than one row comes back, each overwrites the same object, so the
                        // last row's values are kept.
                        while (dr.Read())
                        {
                            synergyServer.Id = readInt(dr, "id", -1);
                            synergyServer.Description = readString(dr, "description");
                            // The url is passed through StringUtility.GetPathWithSlash before it
                            // is stored on the object.
                            synergyServer.Url = StringUtility.GetPathWithSlash(readString(dr, "url"));
                            synergyServer.Server = readString(dr, "server");
                            synergyServer.Database = readString(dr, "database");
                            synergyServer.Username = readString(dr, "username");
                            if (synergyServer.Username != null)
                            {
                                synergyServer.Username = KSCrypt.DecryptUser(synergyServer.Username, false);
                            }
                            synergyServer.Password = readString(dr, "password");
                            if (synergyServer.Password != null)
                            {
                                synergyServer.Password = KSCrypt.DecryptPassword(synergyServer.Password, false);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodNmae, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodNmae);
            }
            return synergyServer;
        }

        /// <summary>
        /// Loads the event's Synergy Workflow rows and, only when there is at least one, appends a
        /// single SynWorkFlowDeliverable to ev.Deliverables. Returns the order for the next
        /// deliverable. With order 3 and some rows, the deliverable gets 3 and 4 is returned; with
        /// no rows nothing is added and 3 is returned. Failures are logged and rethrown.
        /// </summary>
        public int FillSynergyDeliverable(EventDefinition ev, int order)
        {
            var methodNmae = "GetSynergyDeliverable";
            _logger.EntryMessage(_className, methodNmae);

            SqlConnection con = null;
            try
            {
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand com = KSSQLHelper.GetSqlCommand("dbo.getEventSynergyWorkflowList", con);
                com.Parameters.Add("@event_id", SqlDbType.Int).Value = ev.Id;
                com.Parameters.Add("@type", SqlDbType.VarChar).Value = "Synergy Workflow";
                // The same type text is sent to the procedure and set as the deliverable's Text.
                // The document methods use their own type string, which keeps the two kinds of
                // rows apart in the shared procedures.
                SynWorkFlowDeliverable synWorkflowDeliverable = new SynWorkFlowDeliverable() { Text = "Synergy Workflow" };
                using (var dr = com.ExecuteReader())
                {

                    if (dr.HasRows)
                    {
                        synWorkflowDeliverable.DeliverableOrder = order;
                        // MappingInfoList is created only when rows exist; without rows the
                        // deliverable object is never attached to the event.
                        synWorkflowDeliverable.MappingInfoList = new List<SynWorkflowDefinition>();
                        while (dr.Read())
                        {
                            SynParam synParam = new SynParam();
                            synParam.Id = readInt(dr, "id", -1);
                            synParam.SynType = readString(dr, "rsyntype");
                            synParam.SynXML = readString(dr, "rsynxml");
                            // Each row becomes one definition that shares its Id with its
                            // SynParam, gets a MappingInfo with the fixed name Name, and keeps the
                            // stored rsyntype in sqlStatement.
                            synWorkflowDeliverable.MappingInfoList.Add(new SynWorkflowDefinition()
                            {
                                Id = synParam.Id,
                                SynParam = synParam,
                                MappingInfo = new MappingInfo() { Name = "Name" },
                                sqlStatement = synParam.SynType,
                            });

                            // es_id is read on every row, so the deliverable keeps the server id
                            // of the last row.
                            synWorkflowDeliverable.SynergyServerId = readInt(dr, "es_id", -1);
                        }

                        ev.Deliverables.Add(synWorkflowDeliverable);
                        // order advances only when a deliverable was added, so chaining Fill calls
                        // on the returned value gives consecutive positions with no gaps.
                        order++;
                        dr.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodNmae, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodNmae);
            }
            return order;
        }

        /// <summary>
        /// Saves each mapping of a workflow deliverable for ev, then calls
        /// dbo.deleteSynergyDeliverable with the ids just saved. Every command is given the passed
        /// transaction, so the caller's commit or rollback covers the upserts and the delete
        /// together. A null con is replaced with one from KSSQLHelper. The returned value is the
        /// delete command's ExecuteNonQuery result, not a saved id. Failures are logged and
        /// rethrown.
        /// </summary>
        public int SaveEventSynergyDeliverable(EventDefinition ev, SynWorkFlowDeliverable sd, SqlTransaction transaction, SqlConnection con)
        {
            var methodNmae = "SaveEventSynergyDeliverable";
            int ret = -1;
            _logger.EntryMessage(_className, methodNmae);
            try
            {
                if (con == null)
                {
                    con = KSSQLHelper.GetSqlConnection(_connectionString);
                }

                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.saveEventSynergyWorkflow", con);
                int index = 0;
                sd.MappingInfoList.ForEach(e =>
                {
                    // The type text saved for each mapping comes from the Description of the first
                    // field whose Name contains rSynType, matched case-sensitively. It replaces
                    // the rsyntype read by FillSynergyDeliverable; with no such field an empty
                    // string is saved.
                    Field field = e.MappingInfo.Fields.FirstOrDefault(mi => mi.Name.Contains("rSynType"));
                    e.SynParam.SynType = field != null ? field.Description : string.Empty;

                    // One command object is reused for every mapping, so its parameters are
                    // cleared before each row's set is added.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@id", SqlDbType.Int).Value = e.Id;
                    cmd.Parameters.Add("@isNew", SqlDbType.Bit).Value = e.IsNew;
                    cmd.Parameters.Add("@epak_id", SqlDbType.Int).Value = 0;
                    // @sequence is the position among the rows saved so far, and index advances
                    // only when the procedure returns a positive id. With three mappings where the
                    // second gets 0 back, the sequences sent are 0, 1 and 1.
                    cmd.Parameters.Add("@sequence", SqlDbType.Int).Value = index;
                    cmd.Parameters.Add("@section", SqlDbType.Int).Value = (int)KSEnum.ObjectTypes.Event;
                    cmd.Parameters.Add("@section_id", SqlDbType.Int).Value = ev.Id;
                    cmd.Parameters.Add("@rsyntype", SqlDbType.NVarChar).Value = e.SynParam.SynType;
                    cmd.Parameters.Add("@rsynxml", SqlDbType.NVarChar).Value = e.SynParam.SynXML;
                    // The acting user is the event's creator when the event is new, and its last
                    // modifier otherwise.
                    cmd.Parameters.Add("@user", SqlDbType.NVarChar).Value = ev.IsNew ? ev.CreatedBy : ev.ModifiedBy;
                    cmd.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = _ksVersion;
                    cmd.Transaction = transaction;
                    // The scalar is taken as the row's id. A positive value is written back to the
                    // mapping so the following delete step includes it, and a null scalar converts
                    // to 0.
                    ret = Convert.ToInt32(cmd.ExecuteScalar());
                    if (ret > 0)
                    {
                        e.Id = ret;
                        index++;
                    }
                });

                // With no mappings, @deleteAll is sent as true along with an empty id table,
                // scoped to this event and the Synergy Workflow type.
                if (sd.MappingInfoList.Count == 0)
                {
                    cmd.Parameters.Clear();
                    DataTable dt = new DataTable();
                    dt.Columns.Add("id", typeof(Int32));

                    cmd = KSSQLHelper.GetSqlCommand("dbo.deleteSynergyDeliverable", con);
                    cmd.Parameters.Add("@eventId", SqlDbType.Int).Value = ev.Id;
                    cmd.Parameters.Add("@type", SqlDbType.VarChar).Value = "Synergy Workflow";
                    cmd.Parameters.Add("@deleteAll", SqlDbType.Bit).Value = true;
                    // AddWithValue with a DataTable produces a table-valued (Structured)
                    // parameter; its single int column id is built just above.
                    cmd.Parameters.AddWithValue("@idsNotToDelete", dt);
                    cmd.Transaction = transaction;
                    ret = cmd.ExecuteNonQuery();
                }
                else
                {
                    // Ids are collected after the save loop, so newly inserted rows carry their
                    // new ids. A mapping whose save returned no positive id keeps its earlier Id
                    // in this list.
                    int[] ids = sd.MappingInfoList.Select(synWorkflow => synWorkflow.Id).ToArray();
                    DataTable dt = new DataTable();
                    dt.Columns.Add("id", typeof(Int32));
                    for (int i = 0; i < ids.Count(); i++)
                    {
                        dt.Rows.Add(Convert.ToInt32(ids[i]));
                    }
                    cmd.Parameters.Clear();
                    cmd = KSSQLHelper.GetSqlCommand("dbo.deleteSynergyDeliverable", con);
                    cmd.Parameters.Add("@eventId", SqlDbType.Int).Value = ev.Id;
                    cmd.Parameters.Add("@type", SqlDbType.VarChar).Value = "Synergy Workflow";
                    // With at least one mapping, @deleteAll is false and the table lists the ids
                    // to keep for this event and type.
                    cmd.Parameters.Add("@deleteAll", SqlDbType.Bit).Value = false;
                    cmd.Parameters.AddWithValue("@idsNotToDelete", dt);
                    cmd.Transaction = transaction;
                    ret = cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodNmae, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodNmae);
            }
            return ret;
        }

        /// <summary>
        /// Follows the same pattern as FillSynergyDeliverable for Synergy Document rows, and also
        /// reads the body text and the report and file attachment flags. Unlike the workflow
        /// version, a failure is only logged, not rethrown, and order is returned as it stood at
        /// that point.
        /// </summary>
        public int FillSynergyDocDeliverable(EventDefinition ev, int order)
        {
            var methodNmae = "FillSynergyDocDeliverable";
            _logger.EntryMessage(_className, methodNmae);

            SqlConnection con = null;
            try
            {
                con = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand com = KSSQLHelper.GetSqlCommand("dbo.getEventSynergyWorkflowList", con);
                com.Parameters.Add("@event_id", SqlDbType.Int).Value = ev.Id;
                com.Parameters.Add("@type", SqlDbType.VarChar).Value = "Synergy Document";
                SynDocumentDeliverable synDocDeliverable = new SynDocumentDeliverable() { Text = "Synergy Document" };
                
                using (var dr = com.ExecuteReader())
                {
                    if (dr.HasRows)
                    {
                        synDocDeliverable.DeliverableOrder = order;
                        synDocDeliverable.MappingInfoList = new List<SynDocumentDefinition>();
                        while (dr.Read())
                        {
                            SynParam synParam = new SynParam();
                            synParam.Id = readInt(dr, "id", -1);
                            synParam.SynType = readString(dr, "rsyntype");
                            synParam.SynXML = readString(dr, "rsynxml");
                            // rsyntext is read into Body; the save side sends the same value back
                            // as @rsynbody.
                            synParam.Body = readString(dr, "rsyntext");
                            synParam.UseReports = readBoolean(dr, "rsynreports");
                            synParam.UseFiles = readBoolean(dr, "rsynfiles");
                            synDocDeliverable.MappingInfoList.Add(new SynDocumentDefinition()
                            {
                                Id = synParam.Id,
                                SynParam = synParam,
                                MappingInfo = new MappingInfo() { Name = "Name" },
                                DocumentTypeDescription = synParam.SynType,
                                Body = synParam.Body,
                                UseReportAsAttachment = synParam.UseReports,
                                UseFileAsAttachment = synParam.UseFiles
                            });

                            // As in the workflow fill, the last row's es_id is the one kept.
                            synDocDeliverable.SynergyServerId = readInt(dr, "es_id", -1);
                        }

                        ev.Deliverables.Add(synDocDeliverable);
                        order++;
                        dr.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodNmae, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(con);
                _logger.ExitMessage(_className, methodNmae);
            }
            return order;
        }

        /// <summary>
        /// Mirrors SaveEventSynergyDeliverable for document deliverables. It uses the same save
        /// procedure, sequence rule and keep-list delete, adds the body and both attachment flags
        /// to each row's parameters, and uses Synergy Document as the delete type. Returns the
        /// delete command's ExecuteNonQuery result, and failures are logged and rethrown.
        /// </summary>
        public int SaveEventSynergyDocDeliverable(EventDefinition ev, SynDocumentDeliverable sd, SqlTransaction transaction, SqlConnection con)
        {
            var methodNmae = "SaveEventSynergyDocDeliverable";
            int ret = -1;
            _logger.EntryMessage(_className, methodNmae);
            try
            {
                if (con == null)
                {
                    con = KSSQLHelper.GetSqlConnection(_connectionString);
                }

                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.saveEventSynergyWorkflow", con);
                int index = 0;
                sd.MappingInfoList.ForEach(e =>
                {
                    // SynType is again taken from the first field whose Name contains rSynType, or
                    // is left empty. This overrides the rsyntype value loaded into SynParam, while
                    // DocumentTypeDescription is left unchanged.
                    Field field = e.MappingInfo.Fields.FirstOrDefault(mi => mi.Name.Contains("rSynType"));
                    e.SynParam.SynType = field != null ? field.Description : string.Empty;

                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@id", SqlDbType.Int).Value = e.Id;
                    cmd.Parameters.Add("@isNew", SqlDbType.Bit).Value = e.IsNew;
                    cmd.Parameters.Add("@epak_id", SqlDbType.Int).Value = 0;
                    cmd.Parameters.Add("@sequence", SqlDbType.Int).Value = index;
                    cmd.Parameters.Add("@section", SqlDbType.Int).Value = (int)KSEnum.ObjectTypes.Event;
                    cmd.Parameters.Add("@section_id", SqlDbType.Int).Value = ev.Id;
                    cmd.Parameters.Add("@rsyntype", SqlDbType.NVarChar).Value = e.SynParam.SynType;
                    cmd.Parameters.Add("@rsynreports", SqlDbType.Bit).Value = e.SynParam.UseReports;
                    cmd.Parameters.Add("@rsynfiles", SqlDbType.Bit).Value = e.SynParam.UseFiles;
                    cmd.Parameters.Add("@rsynbody", SqlDbType.NVarChar).Value = e.SynParam.Body;
                    cmd.Parameters.Add("@rsynxml", SqlDbType.NVarChar).Value = e.SynParam.SynXML;
                    cmd.Parameters.Add("@user", SqlDbType.NVarChar).Value = ev.IsNew ? ev.CreatedBy : ev.ModifiedBy;
                    cmd.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = _ksVersion;
                    cmd.Transaction = transaction;
                    // As in the workflow save, a positive returned id is written back to the
                    // mapping and advances the sequence; any other result leaves both unchanged.
                    ret = Convert.ToInt32(cmd.ExecuteScalar());
                    if (ret > 0)
                    {
                        e.Id = ret;
                        index++;
                    }
                });

                // With an empty list, @deleteAll is true and the keep table is empty, scoped to
                // this event's Synergy Document rows.
                if (sd.MappingInfoList.Count == 0)
                {
                    cmd.Parameters.Clear();
                    DataTable dt = new DataTable();
                    dt.Columns.Add("id", typeof(Int32));
                    
                    cmd = KSSQLHelper.GetSqlCommand("dbo.deleteSynergyDeliverable", con);
                    cmd.Parameters.Add("@eventId", SqlDbType.Int).Value = ev.Id;
                    cmd.Parameters.Add("@type", SqlDbType.VarChar).Value = "Synergy Document";
                    cmd.Parameters.Add("@deleteAll", SqlDbType.Bit).Value = true;
                    cmd.Parameters.AddWithValue("@idsNotToDelete", dt);
                    cmd.Transaction = transaction;
                    ret = cmd.ExecuteNonQuery();
                }
                else
                {
                    // The keep list is built after the upserts, so it includes ids newly returned
                    // by the save procedure.
                    int[] ids = sd.MappingInfoList.Select(synWorkflow => synWorkflow.Id).ToArray();
                    DataTable dt = new DataTable();
                    dt.Columns.Add("id", typeof(Int32));
                    for (int i = 0; i < ids.Count(); i++)
                    {
                        dt.Rows.Add(Convert.ToInt32(ids[i]));
                    }
                    cmd.Parameters.Clear();
                    cmd = KSSQLHelper.GetSqlCommand("dbo.deleteSynergyDeliverable", con);
                    cmd.Parameters.Add("@eventId", SqlDbType.Int).Value = ev.Id;
                    cmd.Parameters.Add("@type", SqlDbType.VarChar).Value = "Synergy Document";
                    cmd.Parameters.Add("@deleteAll", SqlDbType.Bit).Value = false;
                    cmd.Parameters.AddWithValue("@idsNotToDelete", dt);
                    cmd.Transaction = transaction;
                    ret = cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodNmae, ex);
                throw ex;
            }
            finally
            {                
                _logger.ExitMessage(_className, methodNmae);
            }
            return ret;
        }
    }
}
