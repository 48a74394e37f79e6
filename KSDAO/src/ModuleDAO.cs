/*
 * Reads and writes module status and application settings through stored procedures, and mirrors
 * some settings into the running process. The constructor loads the EventRetryDelay pick list once
 * into _timeIntervalRetry. That map translates the setting between the description callers see and
 * the value stored in the database: GetAppSettingParams maps stored values to descriptions, and
 * UpdateSetting maps them back. UpdateSettings writes each setting through UpdateSetting and
 * copies it into AppSettings. When a logging setting changed, it then has
 * ChangeConfigurationInLoggerForPortal reread the Portal settings from the database. Each method
 * opens its own connection, closes it in finally, and logs entry, exit and errors.
 */
#region

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using KSContracts;
using KSContracts.KSDAO;
using MitaVel;
using KSLogger;
using GarbeTec;

#endregion

namespace KSDAO
{
    public class ModuleDAO: KSDAOBase, IModuleDAO
    {
        /// <summary>
        /// Prefix for the status code of a server's pause switch; UpdateStateModuleStatus appends
        /// the ServerId, so ServerId 3 gives the code "Server Pause V10 3".
        /// </summary>
        private const string KeyModulePreposition = "Server Pause V10 ";
        /// <summary>
        /// Flag values for the pause switch; UpdateStateModuleStatus always writes the opposite of
        /// the module's current ModuleDisableStatus.
        /// </summary>
        private const string ServerWillNoBeStarted = "N";
        private const string ServerWillBeStarted = "Y";
        private readonly PickListDAO _pickListDAO;
        /// <summary>
        /// Maps each EventRetryDelay description to its stored value; filled once per instance in
        /// the constructor and used by reads, writes and GetIntervalTimeRetry.
        /// </summary>
        private readonly Dictionary<string, string> _timeIntervalRetry; 

        public ModuleDAO(IKSLogger logger) : base(logger) {
            _className = "ModuleDAO";
            _pickListDAO = new PickListDAO(logger);
            // The pick list is loaded during construction, so creating a ModuleDAO needs a
            // reachable database and fails with the exception PickListDAO rethrows otherwise.
            _timeIntervalRetry = _pickListDAO.GetPickListByTableName("param", "EventRetryDelay");
        }

        public ModuleDAO(IKSLogger logger, string connectionString) : base(logger, connectionString) {
            _className = "ModuleDAO";
            // The pick list is read through a PickListDAO built from the logger alone, not from
            // the connectionString given to this constructor.
            _pickListDAO = new PickListDAO(logger);
            _timeIntervalRetry = _pickListDAO.GetPickListByTableName("param", "EventRetryDelay");
        }

        /// <summary>
        /// Reports false only when the status query returns exactly one row whose Current is
        /// "shutdown" in any letter case; no rows, several rows or any other status give true. A
        /// null Current throws, and the exception is logged and rethrown.
        /// </summary>
        public void IsModuleRunning(int moduleId, out bool status) {
            string fName = "IsServiceRunning";
            try {
                _logger.EntryMessage(_className, fName);

                var localStatus = GetModuleStatus(moduleId);
                status = !(localStatus.Count == 1 && localStatus[0].Current.ToLower() == "shutdown");
            }
            catch (Exception ex) {
                _logger.Error(_className, fName, ex);
                throw ex;
            }
            finally {
                _logger.ExitMessage(_className, fName);
            }
        }

        /// <summary>
        /// Runs dbo.getMonitorModuleStatus for type "V10" and maps each row to a Status, reading
        /// missing ints as -1; the default -1 is passed to the procedure unchanged. A query with no
        /// rows returns an empty list.
        /// </summary>
        public List<Status> GetModuleStatus(int moduleID = -1)
        {
            const string fName = "GetModuleStatus";
            _logger.EntryMessage(_className, fName);
            var localModuleStatus = new List<Status>();
            SqlDataReader reader = null;
            SqlConnection connection = null;
            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getMonitorModuleStatus", connection);
                command.Parameters.Add("@type", SqlDbType.NVarChar).Value = "V10";
                command.Parameters.Add("@moduleId", SqlDbType.Int).Value = moduleID;
                reader = command.ExecuteReader();
                // The using block disposes the reader only when rows exist; the finally block
                // closes it in every case.
                if (reader.HasRows) {
                    using (reader) {
                        while (reader.Read()) {
                            var status = new Status();
                            status.Id = readInt(reader, "Id", -1);
                            status.ServerId = readInt(reader, "ServerId", -1);
                            status.Name = readString(reader, "Server");
                            status.Current = readString(reader, "Status");
                            status.ErrorMessage = readString(reader, "ErrorMessage");
                            status.ComputerName = readString(reader, "ComputerName");
                            status.Username = readString(reader, "Username");
                            status.OSPlatform = readString(reader, "Platform");
                            status.OSVersion = readString(reader, "OSVersion");
                            status.ModifiedDate = readDateTime(reader, "Updated");
                            status.ModuleDisableStatus = readString(reader, "ModuleDisableStatus");
                            localModuleStatus.Add(status);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, fName, ex.ToString());
                throw ex;
            }
            finally
            {
                if(reader != null) { reader.Close(); }
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, fName);
            }
            return localModuleStatus;
        }

        /// <summary>
        /// Toggles a server's pause flag: a ModuleDisableStatus of "N" in any letter case writes
        /// "Y", and any other value, including "Y" or an empty string, writes "N". A null
        /// ModuleDisableStatus throws before the connection opens. Returns the procedure's scalar
        /// as an int, which is 0 when no value comes back.
        /// </summary>
        public int UpdateStateModuleStatus(Status moduleStatus)
        {
            const string fName = "UpdateStateModuleStatus";
            var success = -1;
            _logger.EntryMessage(_className, fName);
            SqlConnection connection = null;
            try
            {
                var status = ServerWillNoBeStarted;
                if (moduleStatus.ModuleDisableStatus.ToLower().Equals(ServerWillNoBeStarted.ToLower()))
                {
                    status = ServerWillBeStarted;
                }
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.updateStatusModuleStatus", connection);
                command.Parameters.Add("@Code", SqlDbType.NVarChar).Value = KeyModulePreposition + moduleStatus.ServerId;
                command.Parameters.Add("@Status", SqlDbType.NVarChar).Value = status;
                command.Parameters.Add("@ModifiedBy", SqlDbType.NVarChar).Value = moduleStatus.ModifiedBy;
                command.Parameters.Add("@ModifiedVersion", SqlDbType.NVarChar).Value = moduleStatus.Modified_version;
                success = Convert.ToInt32(command.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, fName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, fName);
            }
            return success;
        }

        /// <summary>
        /// Reads the settings of one type and returns one Status per row, except for
        /// "automatedCleanup", where each row is split into several entries. EventRetryDelay comes
        /// back as its description rather than its stored value.
        /// </summary>
        public List<Status> GetAppSettingParams(string type)
        {
            const string fName = "GetAppSettingParams";
            _logger.EntryMessage(_className, fName);
            var settings = new List<Status>();
            SqlDataReader reader = null;
            SqlConnection connection = null;
            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getAppSettingParams", connection);
                command.Parameters.Add("@type", SqlDbType.NVarChar).Value = type;
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            var status = new Status();
                            status.Id = readInt(reader, "id",-1);
                            status.Name = readString(reader, "code");
                            var value = readString(reader, "codevalue");
                            if (status.Name == "EventRetryDelay")
                            {
                                // Reverse lookup in the pick list: the first description whose
                                // stored value matches is used. An unmatched value gives null,
                                // because FirstOrDefault returns a default pair.
                                value = _timeIntervalRetry.FirstOrDefault(x => x.Value == value).Key;
                            }
                            status.Current = value;
                            status.Description = readString(reader, "description");
                            status.CreatedBy = readString(reader, "created_user");
                            status.ModifiedBy = readString(reader, "changed_user");
                            status.ModifiedDate = readDateTime(reader, "changed_dt");
                            status.CreateDate = readDateTime(reader, "created_dt");
                            status.Modified_version = readString(reader, "changed_version");
                            if (type != "automatedCleanup")
                            {
                                settings.Add(status);
                            }
                            else
                            {
                                // Each part of the row's value becomes its own entry, named and
                                // described by position, so part 0 takes AutomatedCleanupKey[0]. A
                                // value with more parts than those arrays hold throws
                                // IndexOutOfRangeException. CreatedBy and CreateDate are not
                                // carried into the split entries.
                                var autoClenningPeriods = status.Current.Split(Constants.AppSettingsSplitChar);
                                for (var i = 0; i < autoClenningPeriods.Length; i++)
                                {
                                    settings.Add(new Status
                                    {
                                        Id = status.Id,
                                        Name = Constants.AutomatedCleanupKey[i],
                                        Description = Constants.AutomatedCleanupDescription[i],
                                        Current = autoClenningPeriods[i],
                                        ModifiedBy = status.ModifiedBy,
                                        ModifiedDate = status.ModifiedDate,
                                        Modified_version = status.Modified_version
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, fName, ex.ToString());
                throw ex;
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, fName);
            }
            return settings;
        }

        /// <summary>
        /// Returns the codevalue of the last row the procedure yields for the key, or an empty
        /// string when there are no rows.
        /// </summary>
        public string GetAppSettingByKey(string key)
        {
            const string fName = "GetAppSettingByKey";
            _logger.EntryMessage(_className, fName);
            var resultado = String.Empty;
            SqlDataReader reader = null;
            SqlConnection connection = null;
            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getAppSettingByKey", connection);
                command.Parameters.Add("@key", SqlDbType.NVarChar).Value = key;
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            resultado = readString(reader, "codevalue");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, fName, ex.ToString());
                throw ex;
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, fName);
            }
            return resultado;
        }

        /// <summary>
        /// Writes each setting to the database and then applies it to the running process. The loop
        /// stops at the first failing setting, leaving earlier ones already written. The return
        /// value stays -1 because results from UpdateSetting are not collected.
        /// </summary>
        public int UpdateSettings(List<Status> settings)
        {
            const string fName = "UpdateSettings";
            var success = -1;
            _logger.EntryMessage(_className, fName);
            var portalSettingsChanged = 0;
            try
            {
                foreach (var setting in settings)
                {
                    UpdateSetting(setting);
                    // A V10AutoCompleted value must have at least three parts, or indexing throws.
                    // The third part decides what the companion "autocompleted" setting gets: with
                    // parts A, B and "true" it gets A, the separator and B; any other third part
                    // gives an empty first part followed by the separator.
                    if (setting.Name == "V10AutoCompleted")
                    {
                        var currentSetting = setting.Current.Split(Constants.AppSettingsSplitChar);
                        if (currentSetting[2] == "true")
                        {
                            var newSetting = new Status()
                            {
                                Name = "autocompleted",
                                Current = currentSetting[0] + Constants.AppSettingsSplitChar + currentSetting[1],
                                ModifiedBy = setting.ModifiedBy,
                                Modified_version = setting.Modified_version
                            };
                            UpdateSetting(newSetting);
                        }
                        else
                        {
                            Status newSetting = new Status()
                            {
                                Name = "autocompleted",
                                Current = String.Empty + Constants.AppSettingsSplitChar,
                                ModifiedBy = setting.ModifiedBy,
                                Modified_version = setting.Modified_version
                            };
                            UpdateSetting(newSetting);
                        }
                    }
                    // Names containing "Service" are written to the database only and never copied
                    // into AppSettings.
                    if (!setting.Name.Contains("Service"))
                    {
                        // Logging settings are only counted here, so the logger is reconfigured
                        // once after the loop instead of once per setting.
                        if (setting.Name.Contains("Log"))
                        {
                            portalSettingsChanged++;
                        }
                        else
                        {
                            // The name must be at least four characters long, since Substring
                            // throws on a negative start index.
                            var path = setting.Name.Length - 4;
                            if (setting.Name.Substring(path) == "Path")
                            {
                                // The folder is normalized only in memory, after UpdateSetting has
                                // already stored the value as given, so AppSettings can hold a
                                // different string than the database. A message from
                                // ProcessDirectory is logged at debug level and does not stop the
                                // loop.
                                setting.Current = StringUtility.GetFolderWithBackslash(setting.Current);
                                var msg = FileOperations.ProcessDirectory(setting.Current);
                                if (!String.IsNullOrEmpty(msg))
                                {
                                    _logger.Debug(_className, fName, msg);
                                }
                            }
                        }
                        ConfigurationManager.AppSettings[setting.Name] = setting.Current;
                    }
                }
                // This runs after all writes because ChangeConfigurationInLoggerForPortal rereads
                // the Portal settings from the database.
                if (portalSettingsChanged > 0)
                {
                    ChangeConfigurationInLoggerForPortal();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, fName, ex);
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, fName);
            }
            return success;
        }

        /// <summary>
        /// Writes one setting, keyed by its name, through the same procedure that stores server
        /// pause flags. EventRetryDelay is sent as the stored value looked up from its description,
        /// and an unknown description throws KeyNotFoundException. Returns the scalar result as an
        /// int.
        /// </summary>
        public int UpdateSetting(Status setting)
        {
            const string fName = "UpdateSetting";
            var success = -1;
            _logger.EntryMessage(_className, fName);
            SqlConnection connection = null;
            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.updateStatusModuleStatus", connection);
                command.Parameters.Add("@Code", SqlDbType.NVarChar).Value = setting.Name;
                command.Parameters.Add("@Status", SqlDbType.NVarChar).Value = setting.Name == "EventRetryDelay"
                                                                            ? _timeIntervalRetry[setting.Current] 
                                                                            : setting.Current;
                command.Parameters.Add("@ModifiedBy", SqlDbType.NVarChar).Value = setting.ModifiedBy;
                command.Parameters.Add("@ModifiedVersion", SqlDbType.NVarChar).Value = setting.Modified_version;
                success = Convert.ToInt32(command.ExecuteScalar());
            }
            catch  (Exception ex)
            {
                _logger.Error(_className, fName, ex);
                throw ex;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, fName);
            }
            return success;
        }

        /// <summary>
        /// Collects every Portal setting whose name contains "Log" into a name-to-value map, where
        /// a later duplicate name overwrites an earlier one, and hands the map to the logger
        /// factory.
        /// </summary>
        public void ChangeConfigurationInLoggerForPortal()
        {
            var portalSettings = this.GetAppSettingParams("Portal").FindAll((setting) => setting.Name.Contains("Log"));
            var newSettings = new Dictionary<string, string>();
            foreach (var setting in portalSettings)
            {
                newSettings[setting.Name] = setting.Current;
            }
            KSLoggerFactory.UpdateSettingsForLogger(newSettings);
        }

        /// <summary>
        /// Returns the dictionary itself rather than a copy, so changes made by a caller also
        /// change the translation this instance uses.
        /// </summary>
        public Dictionary<string, string> GetIntervalTimeRetry()
        {
            return _timeIntervalRetry;
        }
    }
}
