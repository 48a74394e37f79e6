/*
 * Loads an event pak file into a staging database, then installs its applications under an
 * existing folder. Install checks the file and resolves the folder, then calls
 * BulkDataKSEFileToDatabase to clear and fill staging. It reads the staged pak back through the
 * first DAO, retargets and renames every application, and passes them to the application DAO for
 * migration. Any import warnings from the second DAO then become an exception. The static
 * DbSchemaWarnings list is shared by all instances and replaced on each flat-file load.
 */
using KSContracts.KSDAO;
using MitaVel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace KSEventPak
{
    public class EventPakBuilder
    {
        private KSContracts.IKSLogger _logger;
        private string _className;
        private IKSEventPakDAO _epakDao;
        private IKSEventPakDAO _epakObjectDao;
        private IApplicationDAO _appDAO;
        private const string EXTENSION_EPAK_FILE = ".kse";
        private const string EXTENSION_BAK_FILE = ".epk";
        public static List<string> DbSchemaWarnings = new List<string>();

        public EventPakBuilder(KSContracts.IKSLogger logger, IKSEventPakDAO epakDao, IKSEventPakDAO epakObjectDao, IApplicationDAO appDAO)
        {
            if (logger == null)
            {
                _logger = KSLogger.KSLoggerFactory.getInstance().getKSLogger("DAO");
            }
            else
            {
                _logger = logger;
            }
            _epakDao = epakDao;
            _epakObjectDao = epakObjectDao;
            _appDAO = appDAO;
            _className = "EventPakBuilder";
        }

        public void Install(string kseFile, string destinationFolder, string appPrefix)
        {
            if (!File.Exists(kseFile)) { throw new Exception("The event pak file does not exist"); }
            int InOutMode = -1, pChildId = -1;
            var folders = _appDAO.GetAlldFolders(pChildId, InOutMode, true);
            // Folder names are compared case-insensitively. A null destinationFolder throws here,
            // before anything is loaded.
            var destFolder = folders.FirstOrDefault(x => string.Equals(x.Text.ToLower(), destinationFolder.ToLower()));
            if (destFolder == null) { throw new Exception("The destination folder does not exist"); }
            var bulkProcess = BulkDataKSEFileToDatabase(kseFile);
            if (!bulkProcess.Key) { throw new Exception(bulkProcess.Value); }
            KSEPak eventPakMigration = _epakDao.GetEPakInformation();
            if (eventPakMigration.EventPakApplications.Count == 0) { throw new Exception("There is not any application on this event pak file"); }
            foreach (var app in eventPakMigration.EventPakApplications)
            {
                app.IsInToFolder = true;
                app.DestinationAppOrFolder.Id = destFolder.Id;
                // The prefix and a space go in front of the existing description, so prefix QA and
                // description Billing give QA Billing.
                app.Application.Description = appPrefix + " " + app.Application.Description;
            }
            _appDAO.MigrateEPakDatabase(eventPakMigration.EventPakApplications);
            var activationCodes = _epakObjectDao.GetEventPakWarnings("[Import]");
            // Warnings tagged [Import] count as a failed install even though migration has already
            // run. They are joined with commas into one message.
            if (activationCodes.Count > 0) { throw new Exception(string.Join(",", activationCodes)); }
        }

        public KeyValuePair<bool, string> BulkDataKSEFileToDatabase(string kseFile)
        {
            string methodname = "BulkDataKSEFileToDatabase";
            _logger.EntryMessage(_className, methodname);
            try
            {
                // Staging is emptied before the extension is examined. A file that matches neither
                // extension therefore leaves staging empty and still returns success.
                _epakDao.CleanEpakDatabase();
                // IndexOf > 0 matches the extension anywhere after the first character, not only
                // at the end. Because .kse is tested first, a name containing both extensions
                // takes this branch.
                if (kseFile.ToLower().IndexOf(EXTENSION_EPAK_FILE) > 0)
                {
                    var dbStruct = new SqlServerDatabaseStructure(_logger);
                    AccessDatabaseStructure accDb = new AccessDatabaseStructure(_logger, kseFile);
                    _logger.Debug(_className, methodname, "kseFile:" + kseFile);
                    foreach (string table in accDb.GetTableList())
                    {
                        // Tables are copied one by one. A table whose write fails stops the load.
                        dbStruct.CopyDataByTable(table, accDb.GetSourceConnectionString);
                    }
                }
                else if (kseFile.ToLower().IndexOf(EXTENSION_BAK_FILE) > 0)
                {
                    List<string> dbSchemWarnings = _epakDao.ImportDataTablesToKsEpak(GarbeTec.FileOperations.ReadFlatFile(kseFile));
                    DbSchemaWarnings.Clear();
                    DbSchemaWarnings.AddRange(dbSchemWarnings);
                }
            }
            catch (Exception err)
            {
                _logger.Error(_className, methodname, err.Message);
                // Only the exception message is logged. The caller receives this fixed failure
                // text, which Install throws.
                return new KeyValuePair<bool, string>(false, "Bulk Process failed");
            }
            _logger.ExitMessage(_className, methodname);
            return new KeyValuePair<bool, string>(true, "Bulk Process succeed");
        }
    }
}
