/*
 * Reads ODBC data source settings from the local machine registry so reports can find their
 * database location and server name. Both public methods pass a fixed list of candidate value
 * names and a data source key to one shared helper, which returns the first non-empty string it
 * finds. Errors are logged, and the caller gets an empty string.
 */
using KSContracts;
using MitaVel;
using KSEnum;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;

namespace KSDAO
{
    public class ReportCommonFeatures
    {
        protected readonly string _className;
        protected IKSLogger _logger;

        public ReportCommonFeatures(IKSLogger logger)
        {
            _className = "ReportCommonFeatures";
            _logger = logger;
            // The path prefixes are read once here. If a setting is missing, the prefix is null
            // and the lookup uses the key alone.
            _32bitRegistryPath = ConfigurationManager.AppSettings["32bitRegistryPath"];
            _64bitRegistryPath = ConfigurationManager.AppSettings["64bitRegistryPath"];
        }

        /// <summary>
        /// Order matters: the first name in this list that holds a non-empty string value wins.
        /// </summary>
        private List<string> dbRegistryKeys = new List<string> { "Database", "DBQ", "DefaultDir", "DataDirectory", "DataFilePath", "SourceDB", "Directory", "DatabaseFile" };
        private List<string> serverRegistryKeys = new List<string> { "Server", "ServerName" };
        private string _32bitRegistryPath = string.Empty;
        private string _64bitRegistryPath = string.Empty;
               
        public string GetODBCDatabaseInfoForReport(string key)
        {
            string methodName = "GetODBCDatabaseInfoForReport";
            _logger.EntryMessage(_className, methodName);
            string dbInfo = string.Empty;
            try
            {
                dbInfo = GetRegisteryKeyValue(dbRegistryKeys, key);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            _logger.ExitMessage(_className, methodName);
            return dbInfo;
        }

        public string GetServerInfoForReport(string key)
        {
            string methodName = "GetServerInfoForReport";
            _logger.EntryMessage(_className, methodName);
            string serverInfo = string.Empty;
            try
            {
                serverInfo = GetRegisteryKeyValue(serverRegistryKeys, key);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            _logger.ExitMessage(_className, methodName);
            return serverInfo;
        }
        /// <summary>
        /// For each name, tries the 64-bit path first and then the 32-bit path. Once a value is
        /// found, later names skip both lookups. Example: if "Database" is absent but "DBQ" is set
        /// under the 32-bit path, the DBQ value is returned.
        /// </summary>
        private string GetRegisteryKeyValue(List<string> registryKeys, string key)
        {
            string value = string.Empty;
            foreach (string registryKey in registryKeys)
            {
                try
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        RegistryKey hKeyHKLM1 = Registry.LocalMachine.OpenSubKey(_64bitRegistryPath + key);
                        if (hKeyHKLM1 != null)
                        {
                            // Non-string registry values become null through "as", so the search
                            // moves on.
                            value = hKeyHKLM1.GetValue(registryKey) as string;
                        }
                    }
                    if (string.IsNullOrEmpty(value))
                    {
                        RegistryKey hKeyHKLM2 = Registry.LocalMachine.OpenSubKey(_32bitRegistryPath + key);
                        if (hKeyHKLM2 != null)
                        {
                            value = hKeyHKLM2.GetValue(registryKey) as string;
                        }
                    }
                }
                catch (Exception) { }
            }
            return value;
        }
    }   
}
