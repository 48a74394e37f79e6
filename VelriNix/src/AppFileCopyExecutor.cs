/*
 * Copies one application's pending copy records to their destinations and stores each outcome in
 * the database. CopyFiles walks the records in order, and ProcessFile handles each one. When
 * reports are required, ProcessFile first checks that no related report failed and that
 * GetReportsCount returns zero. SendFile then copies webcast or report attachments and, if
 * Copy_Files is set, the package's existing files. Every source path ends in CopyFile, which picks
 * an FTP, SFTP or local IFileCopy handler, and SetFileStatus and UpdateStatus write the result
 * onto the CopyFile object and persist it.
 */
namespace VelriNix
{
    using MitaVel;
    using KSLogger;
    using KSContracts;
    using KSEnum;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using KSDAO;
    using GarbeTec;

    /// <summary>
    /// Copies files for an application
    /// </summary>
    internal class AppFileCopyExecutor
    {
        #region members

        /// <summary>
        /// Logger given by the module; it is also handed to both DAOs this executor creates.
        /// </summary>
        IKSLogger logger;
        private readonly string _className;
        /// <summary>
        /// The copy and email DAOs are created per executor.
        /// </summary>
        private CopyDAO _copyDao;
        private EmailDAO _emailDao;
        /// <summary>
        /// Comes from the caller; in VelriNixModule the same instance is passed to every executor,
        /// including those running concurrently on separate tasks.
        /// </summary>
        private UtilityDAO _utilityDao;

        #endregion

        #region ctor
        internal AppFileCopyExecutor(IKSLogger kslogger, UtilityDAO utilityDao)
        {
            logger = kslogger;
            _className = "AppFileCopyExecutor";
            _copyDao = new CopyDAO(logger);
            _emailDao = new EmailDAO(logger);
            _utilityDao = utilityDao;
        }
        #endregion

        #region methods

        /// <summary>
        /// This methods gets file details from db and sends file to respective locations
        /// </summary>
        internal void CopyFiles(int appId, List<CopyFile> fileList, string fileAttachmentPath, CancellationToken token)
        {
            const string methodName = "CopyFiles";
            logger.EntryMessage(_className, methodName);
            logger.Debug(_className, methodName, "Copy files for applicationId: " + appId.ToString());
            // ProcessFile catches its own errors, so this catch only sees exceptions that escape
            // it; such an exception ends the loop and the remaining records are left unprocessed.
            try
            {
                foreach (var file in fileList)
                {
                    // Cancellation is checked only between records: a record already inside
                    // ProcessFile runs to the end, and records after the break are neither sent
                    // nor updated.
                    if (token.IsCancellationRequested)
                    {
                        logger.Info(_className, methodName, "cancellation of task has been requested");
                        break;
                    }
                    ProcessFile(file, fileAttachmentPath);
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
            logger.ExitMessage(_className, methodName);
        }

        /// <summary>
        /// Process copy request for single file.
        /// </summary>
        /// <param name="copyFile"></param>
        private void ProcessFile(CopyFile copyFile, string fileAttachmentPath)
        {
            const string methodName = "ProcessFile";
            logger.EntryMessage(_className, methodName);

            try
            {
                // When related reports failed, ValidateFailedReports has already persisted the
                // failure and set Processed, and ReadyToProcess is not set, so nothing more
                // happens here.
                VerifyCopyFileForProcessing(copyFile);
                if (copyFile.ReadyToProcess)
                {
                    // The attempt is counted before sending, so a send that throws still counts as
                    // an attempt.
                    copyFile.SendAttempts++;
                    logger.Info(_className, methodName, string.Format("Copy File Id: {0} | Attempts: {1} ", copyFile.Id, copyFile.SendAttempts));
                    SendFile(copyFile, fileAttachmentPath);
                    // Set even when SendFile reported failure, because SendFile has already stored
                    // that outcome.
                    copyFile.Processed = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
                // Any exception from verification or sending, including one thrown by an IFileCopy
                // handler, becomes the record's Description and is persisted as a failure.
                copyFile.Description = ex.Message;
                SetFileStatus(copyFile, false);
                UpdateStatus(copyFile);
                copyFile.Processed = true;
            }
            logger.ExitMessage(_className, methodName);
        }

        private void VerifyCopyFileForProcessing(CopyFile copyFile)
        {
            const string methodName = "VerifyCopyFileForProcessing";
            logger.EntryMessage(_className, methodName);

            // Records without Copy_Reports are always ready. With it, two checks must both give
            // zero: the failed-report count, which also persists the failure when it is non-zero,
            // and GetReportsCount for the package. Otherwise ReadyToProcess is not assigned here.
            if (copyFile.Copy_Reports)
            {
                // Only Id is filled in, since it is all GetReportsCount is given to look up the
                // package.
                Package package = new Package()
                {
                    Id = copyFile.Package_Id
                };

                if (this.ValidateFailedReports(copyFile) == 0)
                {
                    if (_emailDao.GetReportsCount(package) == 0)
                    {
                        copyFile.ReadyToProcess = true;
                    }
                }
            }
            else
            {
                copyFile.ReadyToProcess = true;
            }

            logger.ExitMessage(_className, methodName);
        }

        //If the copy requires reports then check for failed reports first. 
        //If any report fails the copy should also fail.
        private int ValidateFailedReports(CopyFile copyFile)
        {
            const string methodName = "ValidateFailedReports";
            int MaxAttempts;
            // A missing or non-numeric ReportMaxAttempts setting falls back to 1, e.g. "abc" gives
            // 1 and "3" gives 3; the setting is fetched again for every record.
            if (!int.TryParse(_utilityDao.GetParamSettingsByKey("ReportMaxAttempts"), out MaxAttempts))
            {
                MaxAttempts = 1;
            }
            int count = 0;
            count = _emailDao.CountFailedReports(copyFile.Package_Id, MaxAttempts);
            if (count > 0)
            {
                // The attempt is counted although nothing is sent.
                copyFile.SendAttempts++;
                copyFile.Status = (int)FileProcessingState.RelatedAttachmentFailed;
                copyFile.Description = "The copy fails because one or more associated reports failed.";
                copyFile.Complete = false;
                string message = string.Format("Copy File Id: {0} | Attemtps : {1}| {2}", copyFile.Id, copyFile.SendAttempts, copyFile.Description);
                logger.Error(_className, methodName, message);
                // The failure is persisted and Processed is set here, so ProcessFile does nothing
                // more with this record.
                this.UpdateStatus(copyFile);
                copyFile.Processed = true;
            }
            return count;
        }

        /// <summary>
        /// Update status in the db.
        /// </summary>
        /// <param name="file"></param>
        private void UpdateStatus(CopyFile file)
        {
            const string methodName = "UpdateStatus";
            logger.EntryMessage(_className, methodName);

            try
            {
                // Stamps local time and the fixed ModifiedBy value "C" before saving.
                file.ModifiedDate = DateTime.Now;
                file.ModifiedBy = "C";
                _copyDao.UpdateCopyFileStatus(file);
            }
            catch (Exception ex)
            {
                // Database errors are logged and not rethrown, so the in-memory status can differ
                // from the stored one.
                logger.Error(_className, methodName, ex);
            }
            logger.ExitMessage(_className, methodName);
        }

        /// <summary>
        /// Handles sending of file to a destination.
        /// </summary>
        /// <param name="file"></param>
        private void SendFile(CopyFile file, string fileAttachmentPath)
        {
            const string methodName = "SendFile";
            const char comma = ',';
            const char semicolon = ';';
            
            logger.EntryMessage(_className, methodName);

            // The attachment result is kept apart from the copies below, so a failed attachment
            // still marks the file as failed when Copy_Files is set.
            bool attachmentsValid = CopyWebcastOrReportFiles(file, fileAttachmentPath, semicolon);
            // valid starts from the attachment result but is overwritten by each Copy_Files entry,
            // so it ends up holding only the last entry's result; anyFailed keeps the failures of
            // earlier entries.
            bool valid = attachmentsValid;
            bool anyFailed = false;

            if (file.Copy_Files)
            {
                //Copy the existing files from file system
                List<FileDefinition> fdefList = _emailDao.GetExistingAndAttachmentFiles(file.Section_Id, file.Package_Id);
                if (fdefList != null && fdefList.Count > 0)
                {
                    foreach (var fdef in fdefList)
                    {
                        if (fdef != null && !string.IsNullOrEmpty(fdef.FileName))
                        {
                            const string systemRecordSeparator = "\x01";
                            var fname = fdef.FileName;
                            // Entries are split on commas and on the \x01 character. A name such
                            // as "a.txt,b.txt" gives two parts that are copied separately, while a
                            // name with neither character stays whole.
                            var parts = fname.Split(comma, Convert.ToChar(systemRecordSeparator)); /*the name of the file may have comma in file-name*/
                            if (parts.Length > 1)
                            {
                                foreach (var file1 in parts)
                                {
                                    // The brace test looks at the whole entry name, not at the
                                    // part, so every part of an entry containing { goes through
                                    // FileOperations.ProcessFiles.
                                    var filedetails = fname.Contains("{") ? FileOperations.ProcessFiles(file1) : file1;
                                    valid = this.CopyFile(filedetails, file);
                                    if (!valid)
                                    {
                                        // The first failed part stops the remaining parts of this
                                        // entry only. Later entries in fdefList are still copied.
                                        break;
                                    }
                                   
                                }
                            }
                            else
                            {
                                var filedetails = fname.Contains("{") ? FileOperations.ProcessFiles(fname) : fname;
                                valid = CopyFile(filedetails, file);
                            }
                            anyFailed |= !valid;
                        }
                    }
                }
            }

            // Example: attachments succeed, the first entry fails and the last succeeds. valid is
            // then true but anyFailed is true, so the record is marked failed.
            this.SetFileStatus(file, valid && attachmentsValid && !anyFailed);
            this.UpdateStatus(file);

            logger.ExitMessage(_className, methodName);
        }

        private bool CopyWebcastOrReportFiles(CopyFile file, string fileAttachmentPath, char separator)
        {
            // With neither Copy_Webcast nor Copy_Reports set, nothing is fetched and the result is
            // true.
            bool valid = true;
            //Get the attachments to send either total attachment files/report files by passing Report_ID
            if (file.Copy_Webcast || file.Copy_Reports)
            {
                List<Attachment> attachList = _emailDao.GetPackageAttachments(file.Package_Id);
                if (file.Copy_Webcast)
                {
                    // A copy of the list is filtered, so the report filter below still sees the
                    // full list of attachments.
                    List<Attachment> webcastList = new List<Attachment>(attachList);
                    // Webcast attachments are those with Report_ID 0 whose WebcasterId matches the
                    // record's.
                    webcastList.RemoveAll(attach => attach.Report_ID != 0 || file.WebcasterId != attach.WebcasterId);
                    valid = ProcessAttachmentList(webcastList, file, fileAttachmentPath, separator);
                }
                if (file.Copy_Reports)
                {
                    // This filters the original list in place, keeping only attachments tied to a
                    // report. The call on the next line comes before && valid, so reports are
                    // still sent after a webcast failure.
                    attachList.RemoveAll(attach => attach.Report_ID == 0);
                    // With both flags set, the report result is combined with the webcast result.
                    valid = ProcessAttachmentList(attachList, file, fileAttachmentPath, separator) && valid;
                }
            }

            return valid;
        }

        /// <summary>
        /// Iterate the list of attachments received to send each file to the specified destination
        /// </summary>
        /// <param name="attachList">Attachment list</param>
        /// <param name="file">The copy file object containing details about the copy</param>
        private bool ProcessAttachmentList(List<Attachment> attachList, CopyFile file, string fileAttachmentPath, char semiColon)
        {
            // valid starts false, so a null or empty list, or one whose entries all have an empty
            // FileName, returns false. With Copy_Reports set and no report attachments, the record
            // therefore fails.
            bool valid = false;
            bool anyFailed = false;
            if (attachList != null && attachList.Count > 0)
            {
                foreach (var attach in attachList)
                {
                    if (attach != null && !string.IsNullOrEmpty(attach.FileName))
                    {
                        const string systemRecordSeparator = "\x01";

                        // A name such as "r1.pdf;r2.pdf" sends two files, and the loop stops at
                        // the first one that fails.
                        var parts = attach.FileName.Split(semiColon, Convert.ToChar(systemRecordSeparator));
                        if (parts.Length > 1)
                        {
                            foreach (var partfile in parts)
                            {
                                // Here the split is on the separator passed in by the caller,
                                // which is a semicolon from SendFile, together with \x01.
                                valid = SendFileToPath(partfile, file, fileAttachmentPath);
                                if (!valid)
                                {
                                    break;
                                }
                            }

                        }
                        else
                        {
                            // valid holds this entry's result; any failed entry is remembered
                            // and reaches the caller.
                            valid = SendFileToPath(attach.FileName, file, fileAttachmentPath);
                        }
                        anyFailed |= !valid;
                    }
                }
            }

            // True only when the last entry succeeded and no earlier entry failed.
            return valid && !anyFailed;
        }

        private bool SendFileToPath(string path, CopyFile file, string fileAttachmentPath)
        {
            const string methodName = "SendFileToPath";

            string destinationName = path;
            // Any name under five characters is rejected as a failure, whether or not it starts
            // with a tag.
            if (string.IsNullOrEmpty(destinationName) || destinationName.Length < 5)
            {
                logger.Error(_className, methodName, "Attachment file name [" + destinationName + "] not long enough to process further. Skipping...");
                return false;
            }

            string fileFullPath = string.Empty;

            //Determine the attachment type
            switch (destinationName.Substring(0, 4))
            {
                case "com:":
                    file.IsBinary = true;
                    file.IsReadyforDelete = false;
                    break;
                case "whf:":
                    file.IsWebcaster = true;
                    file.IsBinary = false;
                    file.IsReadyforDelete = true;
                    break;
                case "wof:":
                    file.IsWebcaster = false;
                    file.IsBinary = true;
                    file.IsReadyforDelete = false;
                    break;
                default:
                    // An untagged rooted path is used as it is; otherwise it is appended to
                    // fileAttachmentPath, e.g. "r.pdf" with "D:\att\" becomes "D:\att\r.pdf".
                    fileFullPath = (Path.IsPathRooted(path)) ? destinationName :
                  (fileAttachmentPath + destinationName);
                    break;
            }

            // Tagged names leave fileFullPath empty and lose the tag plus the character after it,
            // e.g. "com: C:\x.doc" becomes "C:\x.doc".
            fileFullPath = string.IsNullOrEmpty(fileFullPath) ? destinationName.Substring(5) : fileFullPath;

            var valid = CopyFile(fileFullPath, file);
            return valid;
        }

        /// <summary>
        /// Copy the file from source to respective destinations.
        /// </summary>
        /// <param name="sourcefilePath"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        private bool CopyFile(string sourcefilePath, CopyFile file)
        {
            const string methodName = "CopyFile";
            logger.EntryMessage(_className, methodName);

            string destinationLocation = file.Location;
            bool valid = true;
            // A missing source is not an exception: Description is set and false is returned, and
            // SetFileStatus later decides the final status.
            if (File.Exists(sourcefilePath))
            {
                IFileCopy fileHandler;
                if (string.IsNullOrEmpty(file.Copy_Type))
                {
                    if (destinationLocation.ToLower().StartsWith("ftp://"))
                    {
                        fileHandler = new FTPFileCopy();
                    }
                    else if (destinationLocation.ToLower().StartsWith("sftp://"))
                    {
                        fileHandler = new SFTPFileCopy();
                    }
                    else
                    {
                        fileHandler = new LocalFileCopy();
                    }
                }
                else
                {
                    // A set Copy_Type is matched case-sensitively; any other value, e.g. "ftp",
                    // gives a local copy.
                    switch (file.Copy_Type)
                    {
                        case "FTP":
                            fileHandler = new FTPFileCopy();
                            break;
                        case "SFTP":
                            fileHandler = new SFTPFileCopy();
                            break;
                        default:
                            fileHandler = new LocalFileCopy();
                            break;
                    }
                }

                // Handler exceptions are not caught here; they pass through SendFile to
                // ProcessFile, which records them as a failure.
                valid = fileHandler.CopyFile(sourcefilePath, file);

                if (valid)
                {
                    logger.Info(_className, methodName, string.Format("Copy File ID: {0} Source File: '{1}'", file.Id, sourcefilePath));
                }
            }
            else
            {
                logger.Info(_className, methodName, "File : " + sourcefilePath + " not found.");
                file.Description = "File: " + sourcefilePath + " not found.";
                valid = false;
            }

            logger.ExitMessage(_className, methodName);
            return valid;
        }

        /// <summary>
        /// Sets the send status of the file based on the valid status returned by copying the file to the destinations
        /// </summary>
        /// <param name="file"></param>
        /// <param name="status"></param>
        private void SetFileStatus(CopyFile file, bool status)
        {
            const string methodName = "SetFileStatus";
            logger.EntryMessage(_className, methodName);
            try
            {
                if (status == true)
                {
                    file.Status = (int)FileProcessingState.Complete;
                    file.Description = "Success";
                    file.Complete = true;
                }
                else
                {
                    // A RelatedAttachmentFailed status set by ValidateFailedReports is kept with
                    // its own description. Any other failure becomes Failed and keeps whatever
                    // Description was set earlier, such as a not-found message.
                    if (file.Status == (int)FileProcessingState.RelatedAttachmentFailed)
                    {
                        file.Description = "The copy fails because one or more associated reports failed.";
                    }
                    else
                    {
                        file.Status = (int)FileProcessingState.Failed;
                    }
                    file.Complete = false;
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
            logger.ExitMessage(_className, methodName);
        }

        #endregion
    }
}
