/*
 * Reads, saves, exports and imports the event pak data held in the database named KS_Epak by
 * default. Each public method opens its own connection from _connectionString and logs entry and
 * exit around its work. On error each public method logs and rethrows the exception; only the
 * private GetEpakDataTable returns null instead. GetEPakInformation also loads the application
 * list. GetAllDataTablesKsEpak serializes every table named by dbo.getTableNamesEpak to JSON
 * through Serializer. ImportDataTablesToKsEpak takes such JSON and bulk copies each table into an
 * existing target table of the same name, reporting the tables and columns it skips.
 */
using KSContracts.KSDAO;
using MitaVel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace KSDAO
{
    public class KSEventPakDAO : KSDAOBase, IKSEventPakDAO
    {
        /// <summary>
        /// Shared by the export and import paths to turn tables into JSON and back.
        /// </summary>
        private Serializer _serializer = new Serializer();

        /// <summary>
        /// Builds its own logger from the factory and always uses the KS_Epak connection string.
        /// </summary>
        [Obsolete]
        public KSEventPakDAO()
        {
            _className = this.GetType().Name;
            _logger = KSLogger.KSLoggerFactory.getInstance().getKSLogger("DAO");
            _connectionString = KSSQLHelper.GetConnectionStringByName("KS_Epak");
        }

        /// <summary>
        /// connectionString is a connection string name, not a connection string. It is looked up
        /// with GetConnectionStringByName, and null or empty falls back to KS_Epak. The lookup
        /// result is assigned after the base constructor runs, so it is the value the other methods
        /// use.
        /// </summary>
        public KSEventPakDAO(KSContracts.IKSLogger logger, string connectionString): base(logger, connectionString)
        {
            _className = "KSEventPakDAO";
            if (string.IsNullOrEmpty(connectionString))
            {
                _connectionString = KSSQLHelper.GetConnectionStringByName("KS_Epak");
            }
            else
            {
                _connectionString = KSSQLHelper.GetConnectionStringByName(connectionString);
            }
        }

        /// <summary>
        /// Runs dbo.ep_cleanepakdatabase with no parameters and no result; what it removes is
        /// decided entirely by the procedure.
        /// </summary>
        public void CleanEpakDatabase()
        {
            string method = "CleanEpakDatabase";
            _logger.EntryMessage(_className, method);

            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.ep_cleanepakdatabase", sqlConnection);
                sqlCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                _logger.Error(_className, method, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, method);
            }
        }

        /// <summary>
        /// Fills a KSEPak from dbo.ep_getepakinformation and then attaches the application list.
        /// Every row overwrites the same fields, so with several rows the last one wins. With no
        /// rows the caller gets a freshly constructed KSEPak plus the application list.
        /// </summary>
        public KSEPak GetEPakInformation()
        {
            string method = "GetEPakInformation";
            _logger.EntryMessage(_className, method);

            KSEPak ePak = new KSEPak();                       

            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                using (SqlDataReader reader = KSSQLHelper.GetSqlCommand("dbo.ep_getepakinformation", sqlConnection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ePak.Id = readInt(reader, "id", -1);
                        ePak.Description = readString(reader, "description");
                        ePak.Company = readString(reader, "company");
                        ePak.ContactSalesName = readString(reader, "contact_sales");
                        ePak.ContactSalesPhone = readString(reader, "contact_sales_phone");
                        ePak.ContactSalesEmail = readString(reader, "contact_sales_email");
                        ePak.ContactSalesWebSite = readString(reader, "contact_sales_website");
                        ePak.Version = readString(reader, "version");
                        ePak.Release = readDateTime(reader, "release_dt");
                        ePak.Notes = readString(reader, "notes");
                        ePak.Created_version = readString(reader, "created_version");
                    }
                }

                // GetEPakApplicationList opens a second connection of its own while this one is
                // still open. An exception from it is logged there, logged again here, and
                // rethrown.
                ePak.EventPakApplications =  GetEPakApplicationList();
            }
            catch (Exception e)
            {
                _logger.Error(_className, method, e.ToString());
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, method);
            }

            return ePak;
        }

        /// <summary>
        /// Reads the full record, including address, license, audit fields and all contact groups,
        /// from dbo.getEventPakInfo. As in GetEPakInformation, the last row wins and no rows leave
        /// a default KSEPak, but the application list is not loaded here.
        /// </summary>
        public KSEPak GetEventPakInfo()
        {
            string method = "GetEventPakInfo";
            _logger.EntryMessage(_className, method);

            KSEPak ePak = new KSEPak();

            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                using (SqlDataReader reader = KSSQLHelper.GetSqlCommand("dbo.getEventPakInfo", sqlConnection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ePak.Id = readInt(reader, "id", -1);
                        ePak.Description = readString(reader, "description");
                        ePak.Company = readString(reader, "company");
                        ePak.ContactSalesName = readString(reader, "contact_sales");
                        ePak.ContactSalesPhone = readString(reader, "contact_sales_phone");
                        ePak.ContactSalesEmail = readString(reader, "contact_sales_email");
                        ePak.ContactSalesWebSite = readString(reader, "contact_sales_website");
                        ePak.Version = readString(reader, "version");
                        ePak.Release = readDateTime(reader, "release_dt");
                        ePak.Notes = readString(reader, "notes");
                        ePak.Ukey = readString(reader, "ukey");
                        ePak.License = readString(reader, "license");
                        ePak.Division = readString(reader, "division");
                        ePak.Address1 = readString(reader, "address1");
                        ePak.Address2 = readString(reader, "address2");
                        ePak.CityTown = readString(reader, "city");
                        ePak.StateProvince = readString(reader, "state");
                        ePak.ZipPostalCode = readString(reader, "postal_code");
                        ePak.Country = readString(reader, "country");
                        ePak.AdministrativeContactName = readString(reader, "contact_admin");
                        ePak.AdministrativePhoneNumber = readString(reader, "contact_admin_phone");
                        ePak.AdministrativeFaxAddress = readString(reader, "contact_admin_fax");
                        ePak.AdministrativeEmailAddress = readString(reader, "contact_admin_email");
                        ePak.EngineeringContactName = readString(reader, "contact_eng");
                        ePak.EngineeringPhoneNumber = readString(reader, "contact_eng_phone");
                        ePak.EngineeringFaxAddress = readString(reader, "contact_eng_fax");
                        ePak.EngineeringEmailAddress = readString(reader, "contact_eng_email");
                        ePak.SupportContactName = readString(reader, "contact_supp");
                        ePak.SupportPhoneNumber = readString(reader, "contact_supp_phone");
                        ePak.SupportFaxNumber = readString(reader, "contact_supp_fax");
                        ePak.ContactFaxNumber = readString(reader, "contact_sales_fax");
                        ePak.SupportEmailAddres = readString(reader, "contact_supp_email");
                        ePak.ModifiedBy = readString(reader, "changed_user");
                        ePak.CreatedBy = readString(reader, "created_user");
                        ePak.ModifiedDate = readDateTime(reader, "changed_dt");
                        ePak.CreateDate = readDateTime(reader, "created_dt");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, method, e.ToString());
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, method);
            }

            return ePak;
        }

        /// <summary>
        /// Inserts or updates the pak through dbo.saveUpdateEPakInfo and returns its id. For a new
        /// pak with Id 12, -1 is sent, the procedure returns 57, and both eventPak.Id and the
        /// return value become 57. For an existing pak with Id 8, the returned scalar is converted
        /// and then discarded, and 8 is returned.
        /// </summary>
        public int SaveEventPakInfo(KSEPak eventPak)
        {
            // Log entries carry this label rather than the method's own name.
            string method = "SaveEPakInformation";
            _logger.EntryMessage(_className, method);

            SqlConnection sqlConnection = null;
            try
            {
                // The null check sits inside the try, so a null pak is logged as an error before
                // the exception is rethrown.
                if (eventPak == null)
                {
                    throw new Exception("EventPak is null in SaveEPakInformation");
                }

                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.saveUpdateEPakInfo", sqlConnection);

                sqlCommand.Parameters.Add(new SqlParameter("@isNew", SqlDbType.Int)).Value = eventPak.IsNew;

                if (eventPak.IsNew)
                {
                    // This changes the caller's object before the call, so if the procedure then
                    // fails, a new pak is left with Id -1.
                    eventPak.Id = -1;
                }
                sqlCommand.Parameters.Add(new SqlParameter("@id", SqlDbType.VarChar)).Value = eventPak.Id;
                sqlCommand.Parameters.Add(new SqlParameter("@ukey", SqlDbType.VarChar)).Value = eventPak.Ukey;
                sqlCommand.Parameters.Add(new SqlParameter("@license", SqlDbType.VarChar)).Value = eventPak.License;
                sqlCommand.Parameters.Add(new SqlParameter("@description", SqlDbType.VarChar)).Value = eventPak.Description;
                sqlCommand.Parameters.Add(new SqlParameter("@version", SqlDbType.VarChar)).Value = eventPak.Version;
                sqlCommand.Parameters.Add(new SqlParameter("@company", SqlDbType.VarChar)).Value = eventPak.Company;
                sqlCommand.Parameters.Add(new SqlParameter("@division", SqlDbType.VarChar)).Value = eventPak.Division;
                sqlCommand.Parameters.Add(new SqlParameter("@address1", SqlDbType.VarChar)).Value = eventPak.Address1;
                sqlCommand.Parameters.Add(new SqlParameter("@address2", SqlDbType.VarChar)).Value = eventPak.Address2;
                sqlCommand.Parameters.Add(new SqlParameter("@city", SqlDbType.VarChar)).Value = eventPak.CityTown;
                sqlCommand.Parameters.Add(new SqlParameter("@state", SqlDbType.VarChar)).Value = eventPak.StateProvince;
                sqlCommand.Parameters.Add(new SqlParameter("@postal_code", SqlDbType.VarChar)).Value = eventPak.ZipPostalCode;
                sqlCommand.Parameters.Add(new SqlParameter("@country", SqlDbType.VarChar)).Value = eventPak.Country;
                sqlCommand.Parameters.Add(new SqlParameter("@contact_admin", SqlDbType.VarChar)).Value = eventPak.AdministrativeContactName;
                sqlCommand.Parameters.Add(new SqlParameter("@contact_admin_phone", SqlDbType.VarChar)).Value = eventPak.AdministrativePhoneNumber;
                sqlCommand.Parameters.Add(new SqlParameter("@contact_admin_fax", SqlDbType.VarChar)).Value = eventPak.AdministrativeFaxAddress;
                sqlCommand.Parameters.Add(new SqlParameter("@contact_admin_email", SqlDbType.VarChar)).Value = eventPak.AdministrativeEmailAddress;
                sqlCommand.Parameters.Add(new SqlParameter("@contact_eng", SqlDbType.VarChar)).Value = eventPak.EngineeringContactName;
                sqlCommand.Parameters.Add(new SqlParameter("@contact_eng_phone", SqlDbType.VarChar)).Value = eventPak.EngineeringPhoneNumber;
                sqlCommand.Parameters.Add(new SqlParameter("@contact_eng_fax", SqlDbType.VarChar)).Value = eventPak.EngineeringFaxAddress;
                sqlCommand.Parameters.Add(new SqlParameter("@contact_eng_email", SqlDbType.VarChar)).Value = eventPak.EngineeringEmailAddress;
                sqlCommand.Parameters.Add(new SqlParameter("@contact_supp", SqlDbType.VarChar)).Value = eventPak.SupportContactName;
                sqlCommand.Parameters.Add(new SqlParameter("@contact_supp_phone", SqlDbType.VarChar)).Value = eventPak.SupportPhoneNumber;
                sqlCommand.Parameters.Add(new SqlParameter("@contact_supp_fax", SqlDbType.VarChar)).Value = eventPak.SupportFaxNumber;
                sqlCommand.Parameters.Add(new SqlParameter("@contact_supp_email", SqlDbType.VarChar)).Value = eventPak.SupportEmailAddres;
                sqlCommand.Parameters.Add(new SqlParameter("@contact_sales", SqlDbType.VarChar)).Value = eventPak.ContactSalesName;
                sqlCommand.Parameters.Add(new SqlParameter("@contact_sales_phone", SqlDbType.VarChar)).Value = eventPak.ContactSalesPhone;
                sqlCommand.Parameters.Add(new SqlParameter("@contact_sales_fax", SqlDbType.VarChar)).Value = eventPak.ContactFaxNumber;
                sqlCommand.Parameters.Add(new SqlParameter("@contact_sales_email", SqlDbType.VarChar)).Value = eventPak.ContactSalesEmail;
                sqlCommand.Parameters.Add(new SqlParameter("@contact_sales_website", SqlDbType.VarChar)).Value = eventPak.ContactSalesWebSite;
                sqlCommand.Parameters.Add(new SqlParameter("@notes", SqlDbType.VarChar)).Value = eventPak.Notes;
                sqlCommand.Parameters.Add(new SqlParameter("@changed_user", SqlDbType.VarChar)).Value = SetValue(eventPak.ModifiedBy);
                // A pak without CreatedBy is recorded as created by ModifiedBy.
                sqlCommand.Parameters.Add(new SqlParameter("@created_user", SqlDbType.VarChar)).Value = SetValue(eventPak.CreatedBy ?? eventPak.ModifiedBy);
                // Both version parameters receive the same inherited _ksVersion value.
                sqlCommand.Parameters.Add(new SqlParameter("@changed_version", SqlDbType.VarChar)).Value = _ksVersion;
                sqlCommand.Parameters.Add(new SqlParameter("@created_version", SqlDbType.VarChar)).Value = _ksVersion;

                // Convert.ToInt32 gives 0 for a null scalar and throws for DBNull, and this
                // conversion runs for existing paks too.
                int ePakId = Convert.ToInt32(sqlCommand.ExecuteScalar());
                if (eventPak.IsNew)
                {
                    eventPak.Id = ePakId;
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, method, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, method);
            }

            return eventPak.Id;
        }

        /// <summary>
        /// Returns one KSEventPakApplication per row of dbo.ep_getapplicationinformation, in reader
        /// order, or an empty list when there are no rows.
        /// </summary>
        public List<KSEventPakApplication> GetEPakApplicationList()
        {
            string method = "GetEPakApplicationList";
            _logger.EntryMessage(_className, method);

            List<KSEventPakApplication> ePakApplicationList = new List<KSEventPakApplication>();            

            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                using (SqlDataReader reader = KSSQLHelper.GetSqlCommand("dbo.ep_getapplicationinformation", sqlConnection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        KSEventPakApplication ePakApplication = new KSEventPakApplication();
                        // Application is written through directly, so a new KSEventPakApplication
                        // must already hold a non-null Application.
                        ePakApplication.Application.Id = readInt(reader, "id", -1);
                        ePakApplication.Application.Description = readString(reader, "description");

                        ePakApplicationList.Add(ePakApplication);
                    }
                }                
            }
            catch (Exception e)
            {
                _logger.Error(_className, method, e.ToString());
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, method);
            }

            return ePakApplicationList;
        }

        /// <summary>
        /// Exports every table named by dbo.getTableNamesEpak as JSON. Each table's rows are
        /// serialized on their own and keyed by table name, and the whole dictionary is then
        /// serialized again into the returned string. A failure on any table stops the export, and
        /// the exception is rethrown.
        /// </summary>
        public string GetAllDataTablesKsEpak()
        {
            string method = "GetAllDataTablesKsEpak";
            _logger.EntryMessage(_className, method);

            string result = string.Empty;
            Dictionary<string, string> dictTables = new Dictionary<string, string>();

            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                using (SqlDataReader reader = KSSQLHelper.GetSqlCommand("dbo.getTableNamesEpak", sqlConnection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string tableName = readString(reader, "TABLE_NAME");                        
                        // GetDataTableKsEpak opens another connection while this reader is still
                        // open, so each table costs one extra connection. A repeated name would
                        // replace the earlier entry in the dictionary.
                        dictTables[tableName] = GetDataTableKsEpak(tableName);
                    }
                }

                result = _serializer.GetJsonOfTables(dictTables);                
            }
            catch (Exception e)
            {
                _logger.Error(_className, method, e.ToString());
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, method);
            }

            return result;
        }

        /// <summary>
        /// Loads all rows of one table with SELECT * and returns them serialized as JSON by
        /// Serializer.
        /// </summary>
        private string GetDataTableKsEpak(string tableName)
        {
            string method = "GetDataTableKsEpak";
            _logger.EntryMessage(_className, method);

            SqlConnection sqlConnection = null;
            string result = string.Empty;

            DataTable dataTable = new DataTable();
            SqlDataAdapter sqlDataAdapter = null;
            // The whole name becomes one bracketed identifier, so a schema-qualified name like
            // "dbo.x" becomes "[dbo.x]", a single table literally named dbo.x.
            string query = "SELECT * FROM " + QuoteTableName(tableName);
            // The connection is opened before the try, so a failure to connect here is not logged
            // by this method.
            sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
            try
            {
                sqlDataAdapter = new SqlDataAdapter(new SqlCommand(query, sqlConnection));
                sqlDataAdapter.Fill(dataTable);
                result = _serializer.GetDataJsonOfTable(dataTable);
            }
            catch (Exception e)
            {
                _logger.Error(_className, method, e);
                throw e;
            }
            finally
            {
                sqlDataAdapter.Dispose();
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, method);
            }

            return result;
        }

        /// <summary>
        /// Imports JSON shaped like the output of GetAllDataTablesKsEpak and returns notes about
        /// what was skipped. Each table's rows are appended with SqlBulkCopy. A table whose schema
        /// query fails, such as one missing in the target, is skipped with a message, as is every
        /// source column the target lacks. Any other error stops the import and is rethrown, and
        /// tables already written stay written.
        /// </summary>
        public List<string> ImportDataTablesToKsEpak(string jsonContent)
        {
            List<string> messages = new List<string>();
            string method = "ImportDataTablesToKsEpak";
            _logger.EntryMessage(_className, method);

            SqlConnection sqlConnection = null;
            try
            {
                // Blank content is rejected inside the try, so it is logged as an error before
                // being rethrown.
                if (string.IsNullOrWhiteSpace(jsonContent))
                {
                    throw new Exception("The content of the file is empty.");
                }

                Dictionary<string, Object> dict = _serializer.GetTablesOfJson(jsonContent);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);

                foreach (var entry in dict)
                {
                    string tableName = entry.Key;
                    // Each dictionary value is one table's JSON, which Serializer deserializes
                    // into a DataTable with column types of its own choosing.
                    DataTable dataTable = _serializer.GetDataTableOfJson(entry.Value.ToString());
                    DataTable epakDataTable = GetEpakDataTable(tableName);
                    if (epakDataTable == null)
                    {
                        messages.Add($"The table '{tableName}' has not been installed due to does not exist in target database.");
                    }
                    else
                    {
                        // A binobject column arrives as base64 text and is rebuilt as byte[]. The
                        // clone keeps every column and moves binobject to the end with the new
                        // type, but only id, pid, type, filename and binobject are copied. Any
                        // other column of such a table therefore reaches the target as null, the
                        // five named columns must all exist, and a null binobject throws.
                        if(dataTable.Columns.Contains("binobject"))
                        {
                            DataTable convertToArrayBytesDataTable = dataTable.Clone();
                            convertToArrayBytesDataTable.Columns.Remove("binobject");
                            convertToArrayBytesDataTable.Columns.Add("binobject", typeof(byte[]));
                            foreach(DataRow row in dataTable.Rows)
                            {                                
                                Byte[] bytes = Convert.FromBase64String(row.Field<String>("binobject"));
                                DataRow dr = convertToArrayBytesDataTable.NewRow();
                                dr["id"] = row["id"];
                                dr["pid"] = row["pid"];
                                dr["type"] = row["type"];
                                dr["filename"] = row["filename"];
                                dr["binobject"] = bytes;
                                convertToArrayBytesDataTable.Rows.Add(dr);
                            }
                            dataTable = convertToArrayBytesDataTable;
                        }

                        // SqlBulkCopy opens its own connection from the connection string rather
                        // than using sqlConnection, with a timeout of 60 seconds. KeepIdentity
                        // writes the source id values into identity columns instead of letting the
                        // server generate new ones.
                        using (SqlBulkCopy bulk = new SqlBulkCopy(_connectionString, SqlBulkCopyOptions.KeepIdentity))
                        {
                            bulk.BulkCopyTimeout = 60;
                            
                            LinkedList<DataColumn> dataCols = new LinkedList<DataColumn>();
                            for (int i = 0; i < dataTable.Columns.Count; i++)
                                dataCols.AddLast(dataTable.Columns[i]);

                            // next is read before any removal because removing current detaches it
                            // from the list and clears its Next link.
                            LinkedListNode<DataColumn> current = dataCols.First;
                            while (current != null)
                            {
                                LinkedListNode<DataColumn> next = current.Next;
                                if (!epakDataTable.Columns.Contains(current.Value.ColumnName))
                                {
                                    messages.Add($"The column '{current.Value.ColumnName}' from table '{tableName}' has not been imported because it does not exist in the target database.");
                                    dataCols.Remove(current);
                                }
                                current = next;
                            }

                            // Columns are mapped by name, so source order need not match the
                            // target, and unmapped source columns are left out of the copy. If no
                            // column matched, no mappings are added and SqlBulkCopy maps every
                            // column by position instead.
                            foreach (DataColumn column in dataCols)
                            {
                                DataColumn hostColumn = epakDataTable.Columns[column.ColumnName];
                                bulk.ColumnMappings.Add(column.ColumnName, hostColumn.ColumnName);
                            }
                            bulk.DestinationTableName = tableName;
                            bulk.WriteToServer(dataTable);
                            bulk.Close();
                        }                        

                    }

                }

            }
            catch (Exception e)
            {
                _logger.Error(_className, method, e);
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, method);
            }

            return messages;
        }

        /// <summary>
        /// Returns the target table's columns with no rows: WHERE 1 = 2 matches nothing, while Fill
        /// still builds the schema. NOLOCK keeps this read from waiting on locks. Any failure, such
        /// as a missing table, is logged and turned into null, which ImportDataTablesToKsEpak
        /// reports as a table that does not exist.
        /// </summary>
        private DataTable GetEpakDataTable(string tableName)
        {
            string method = "GetEpakDataTable";
            _logger.EntryMessage(_className, method);

            SqlConnection sqlConnection = null;

            DataTable dataTable = new DataTable();
            SqlDataAdapter sqlDataAdapter = null;
            string query = "SELECT * FROM " + QuoteTableName(tableName) + " WITH(NOLOCK) WHERE 1 = 2";
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                sqlDataAdapter = new SqlDataAdapter(new SqlCommand(query, sqlConnection));
                sqlDataAdapter.Fill(dataTable);
            }
            catch (Exception e)
            {
                _logger.Error(_className, method, e);
                return null;
            }
            finally
            {
                sqlDataAdapter?.Dispose();
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, method);
            }

            return dataTable;
        }

        /// <summary>
        /// Wraps the name in brackets and doubles every closing bracket so the result stays one
        /// quoted identifier. For example "a]b" becomes "[a]]b]", and null becomes "[]".
        /// </summary>
        private static string QuoteTableName(string tableName)
        {
            return "[" + (tableName ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Returns the warning column of every row from dbo.getEventPakWarnings and logs each one
        /// as a warning. type is not sent to the procedure and only prefixes the logged text, so
        /// type "Import: " and warning "x" log "Import: x".
        /// </summary>
        public List<string> GetEventPakWarnings(string type)
        {
            // Log entries carry this label rather than the method's own name.
            string method = "GetWarningsOfEventPak";
            _logger.EntryMessage(_className, method);

            List<string> warnings = new List<string>();
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                using (SqlDataReader reader = KSSQLHelper.GetSqlCommand("dbo.getEventPakWarnings", sqlConnection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        warnings.Add(readString(reader, "warning"));
                        _logger.Warning(_className, method, type + readString(reader, "warning"));                      
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error(_className, method, e.ToString());
                throw e;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, method);
            }

            return warnings;
        }
    }
}
