/*
 * Publishes webcasts as HTML pages built from a template file. For each webcast it first checks
 * that the report package is complete and that no report has failed. It then splits the template
 * into a prefix, a repeated block of rows holding {EVENT_ placeholders, and a postfix, and fills
 * one row for each webcast listed under the same name. Older webcasts with that name are expired
 * and their files removed before the current attachments are copied next to the page. Local
 * targets are written directly; FTP and SFTP targets are staged under the attachment path and
 * queued as package, attachment and copy records. Per-webcast state travels on the KSOutWebcast
 * object, whose location, file path and Copy_ flags are set right before the steps that read them,
 * and its status is saved through the webcast DAO.
 */
using KSDAO;
using MitaVel;
using GarbeTec;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;

namespace KSWebcast
{
    /// <summary>
    /// One instance keeps its DAOs and formatter for its lifetime and can publish many webcasts;
    /// nothing in its fields ties it to a single webcast.
    /// </summary>
    public class WebcastPublisher
    {
        #region Private Variables
        /// <summary>
        /// Passed as the class argument to every logger call.
        /// </summary>
        private readonly string _className;
        private KSContracts.IKSLogger _logger;
        /// <summary>
        /// Supplies the webcast lists and attachment report rows, and saves webcast statuses and
        /// expiry.
        /// </summary>
        private WebcasterDAO _webDAO;
        /// <summary>
        /// Used here only to save the attachment records behind queued FTP and SFTP copies.
        /// </summary>
        private KSDBDAO _almelixDAO;
        /// <summary>
        /// Saves the package created for an FTP or SFTP copy when the webcast has none.
        /// </summary>
        private PackageDAO _packDAO;
        /// <summary>
        /// Saves the out-copy records that describe each queued transfer.
        /// </summary>
        private CopyDAO _copyDAO;
        /// <summary>
        /// Gives the outstanding report count for a package and the plain file attachments of a
        /// webcast.
        /// </summary>
        private EmailDAO _emailDAO;
        /// <summary>
        /// Base folder for report files named without "com:" and the staging root for FTP and SFTP
        /// pages; CreateHTMLFile may append a backslash to it, which then stays for later calls.
        /// </summary>
        private string _attachmentpath;
        private string _reqURLs = string.Empty;
        /// <summary>
        /// Fills color and text placeholders in template rows and in the prefix.
        /// </summary>
        private WebcastFormatter _formatter;
        /// <summary>
        /// Reads the name and status of each report in a package.
        /// </summary>
        private ReportDAO _reportDAO;
        #endregion [Private Variables]

        #region Constructor
        public WebcastPublisher(KSContracts.IKSLogger logger)
        {
            _logger = logger;
            // AppSettings returns null for a missing key, so without an AttachmentPath entry the
            // ToString call throws and no publisher is created.
            _attachmentpath = ConfigurationManager.AppSettings["AttachmentPath"].ToString().GetFolderWithBackslash();
            _className = "WebcastPublisher";

            _webDAO = new WebcasterDAO(logger);
            _almelixDAO = new KSDBDAO(logger);
            _packDAO = new PackageDAO(logger);
            _copyDAO = new CopyDAO(logger);
            _emailDAO = new EmailDAO(logger);
            _reportDAO = new ReportDAO(logger);
            _formatter = new WebcastFormatter(logger);
        }
        #endregion [Constructor]

        #region Public Member Methods
        /// <summary>
        /// Publishes the given webcasts one by one in list order; appId appears only in the debug
        /// log.
        /// </summary>
        public void PublishApplicationWebCast(int appId, List<KSOutWebcast> webList, CancellationToken token)
        {
            string functionName = "PublishApplicationWebCast";
            _logger.EntryMessage(_className, functionName);
            _logger.Debug(_className, functionName, "Publish web casts for applicationId: " + appId.ToString());
            try
            {
                foreach (KSOutWebcast outWebcast in webList)
                {
                    // Cancellation is checked only between webcasts, so a webcast already inside
                    // PublishWebcast finishes, and the remaining ones keep their SendAttempts
                    // unchanged.
                    if (token.IsCancellationRequested)
                    {
                        _logger.Info(_className, functionName, "cancellation of task has been requested");
                        break;
                    }
                    // The counter is raised before the attempt, so a first try logs Attempts: 1.
                    outWebcast.SendAttempts += 1;
                    _logger.Info(_className, functionName, $"Webcast Id: {outWebcast.Id} | Attempts: {outWebcast.SendAttempts}");
                    // PublishWebcast catches its own exceptions, so one failing webcast does not
                    // stop the loop; the outer catch covers failures outside it, such as a null
                    // list.
                    PublishWebcast(outWebcast);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
            }
            _logger.ExitMessage(_className, functionName);
        }

        /// <summary>
        /// Runs the readiness check, then the template parse, then page generation and a single
        /// status save. The template is read even when the webcast is not ready, so a bad template
        /// is recorded at once.
        /// </summary>
        public void PublishWebcast(KSOutWebcast webcast)
        {
            string functionName = "PublishWebcast";
            _logger.EntryMessage(_className, functionName);
            try
            {
                VerifyWebcastForProcessing(webcast);
                HtmlSnippets htmlSnippets = GetHtmlSnippets(webcast.WebcastDetails.HTML_Spec);

                // A valid template on a webcast that is not ready leads to no status save on this
                // pass.
                if (htmlSnippets.IsValid())
                {
                    if (webcast.ReadyToProcess)
                    {
                        CreateHTMLData(webcast, htmlSnippets);
                        _webDAO.UpdateWebastStatus(webcast);
                    }
                }
                else
                {
                    string strMessage = "The template is invalid.";
                    _logger.Error(_className, functionName, strMessage);
                    // -1 with a description is the same failure marker ValidateAttachedReports
                    // uses.
                    webcast.Status = -1;
                    webcast.Description = strMessage;
                    _webDAO.UpdateWebastStatus(webcast);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                // Any failure, such as a missing template file, a failed report or a rethrown copy
                // error, is saved with the exception's HResult as status and its message as
                // description. For a failed report, this second save replaces the -1 written
                // earlier with the HResult, while the description text is the same.
                webcast.Status = ex.HResult;
                webcast.Description = ex.Message;
                _webDAO.UpdateWebastStatus(webcast);
            }
            _logger.ExitMessage(_className, functionName);
        }
        #endregion [Public Member Methods]

        #region Private Helper Methods
        private void ValidateAttachedReports(KSOutWebcast outWebcast)
        {
            // Each row gives "reportName" and "reportStatus" for the webcast's package; the first
            // row with a negative status ends the check.
            DataTable dtblAttachmentReports = _reportDAO.GetReportStatusByPackageId(outWebcast.WebCastPackage.Id);
            foreach (DataRow dr in dtblAttachmentReports.Rows)
            {
                var report = new { Name = dr.Field<string>("reportName"), Status = dr.Field<int>("reportStatus") };
                if (report.Status < 0)
                {
                    // Marks the webcast with -1 and the report name before the throw aborts
                    // PublishWebcast, whose catch saves the status again.
                    outWebcast.Status = -1;
                    outWebcast.Description = "The report with name '" + report.Name + "' has failed.";
                    // update the status here for task and webcast, so that the email will be send with failure
                    _webDAO.UpdateWebastStatus(outWebcast);
                    throw new Exception("The report with name '" + report.Name + "' has failed.");
                }
            }
        }

        /// <summary>
        /// Sets ReadyToProcess. Webcasts flagged Webcast_Reports or Webcast_Wait become ready only
        /// when their package has 0 outstanding reports. This method never sets the flag to false,
        /// so with reports still pending it keeps whatever value it had.
        /// </summary>
        private void VerifyWebcastForProcessing(KSOutWebcast outWebcast)
        {
            string functionName = "VerifyWebcastForProcessing";
            _logger.EntryMessage(_className, functionName);
            //if the webcast is embedded or the webcast waits for report the compelete reports and the webcast is not an old webcast
            if (outWebcast.Webcast_Reports || outWebcast.Webcast_Wait)
            {
                // check if reports are complete
                if (_emailDAO.GetReportsCount(outWebcast.WebCastPackage) == 0)
                {
                    //if all processing are complete then move it to copy
                    outWebcast.ReadyToProcess = true;
                }
                // Failed reports are checked even while others are outstanding, so one failure
                // ends the webcast early instead of waiting.
                ValidateAttachedReports(outWebcast);
            }
            else
            {
                // Webcasts that neither embed nor wait for reports need no check.
                outWebcast.ReadyToProcess = true;
            }
            _logger.ExitMessage(_className, functionName);
        }

        /// <summary>
        /// Scans the template's &lt;tr&gt; blocks from the start of the file. Rows containing
        /// "{EVENT_" form the repeated template, consecutive ones are joined, and the first later
        /// row without it ends the scan. Example:
        /// "&lt;table&gt;&lt;tr&gt;&lt;th&gt;H&lt;/th&gt;&lt;/tr&gt;&lt;tr&gt;&lt;td&gt;{EVENT_SUBJECT}&lt;/td&gt;&lt;/tr&gt;&lt;tr&gt;&lt;td&gt;F&lt;/td&gt;&lt;/tr&gt;&lt;/table&gt;"
        /// gives the prefix "&lt;table&gt;&lt;tr&gt;&lt;th&gt;H&lt;/th&gt;&lt;/tr&gt;", the
        /// template "&lt;tr&gt;&lt;td&gt;{EVENT_SUBJECT}&lt;/td&gt;&lt;/tr&gt;" and the postfix
        /// "&lt;tr&gt;&lt;td&gt;F&lt;/td&gt;&lt;/tr&gt;&lt;/table&gt;".
        /// </summary>
        private HtmlSnippets GetHtmlSnippets(String htmlSpecLocation)
        {
            string functionName = "GetHtmlSnippets";
            _logger.EntryMessage(_className, functionName);

            // ReadAllText throws on a missing or unreadable spec path, and PublishWebcast records
            // that as the webcast's failure.
            string strHTML = File.ReadAllText(htmlSpecLocation);
            HtmlSnippets htmlSnippets;
            htmlSnippets = new HtmlSnippets();
            string strCData = string.Empty;
            string keyMessage = "{EVENT_MESSAGE}";
            string NewLine = "\r\n";
            // Search position for the next <tr>; it moves to one past each found tag so the same
            // row is not matched twice.
            int startOfTable = 0;
            // Position of the first event row's <tr>; the next field tracks the </tr> of the last
            // joined event row. Both stay -1 until an event row is found.
            int firstStartOfContent = -1;
            int firstEndOfContent = -1;
            int lastEndOfContent = -1;
            bool bFound = false;
            do
            {
                int start = strHTML.IndexOf("<tr>", startOfTable);
                if (start > -1)
                {
                    lastEndOfContent = strHTML.IndexOf("</tr>", start + 1);
                    lastEndOfContent = lastEndOfContent == -1 ? strHTML.Length : lastEndOfContent;
                    // The +5 is the length of "</tr>", so each block includes its closing tag.
                    strCData = strHTML.Substring(start, lastEndOfContent - start + 5);
                    if (!strCData.Contains("{EVENT_"))
                    {
                        // Rows before the first event row, such as headers, are skipped; a plain
                        // row after event rows stops the scan.
                        if (firstStartOfContent > -1)
                        {
                            //loop stop
                            htmlSnippets.htmlPrefix = strHTML.Substring(0, firstStartOfContent);
                            // The postfix begins right after the last event row's closing tag, so
                            // it includes the plain row that stopped the scan.
                            htmlSnippets.htmlPostFix = strHTML.Substring(firstEndOfContent + 5);
                            bFound = true;
                        }
                        else
                        {
                            startOfTable = start + 1;
                        }
                    }
                    else
                    {
                        if (firstStartOfContent == -1)
                        {
                            firstStartOfContent = start;
                            firstEndOfContent = lastEndOfContent;
                            // The first event row starts the template and fixes where the prefix
                            // ends.
                            htmlSnippets.htmlTemplate = strCData;
                        }
                        else
                        {
                            // Only the row blocks are joined, so text between two event rows, such
                            // as line breaks, appears in neither the template nor the prefix or
                            // postfix.
                            htmlSnippets.htmlTemplate += strCData;
                            firstEndOfContent = lastEndOfContent;
                        }
                        startOfTable = start + 1;
                    }
                }
                else
                {
                    // Reached when no further <tr> follows. If no plain row closed the event rows,
                    // the prefix and postfix are cut around them here, and the postfix runs from
                    // the last event row to the end of the file.
                    if (!bFound)
                    {
                        htmlSnippets.htmlPrefix = strHTML.Substring(0, firstStartOfContent);
                        htmlSnippets.htmlPostFix = strHTML.Substring(firstEndOfContent + 5);
                        string strTrimmed = strHTML.Trim();
                        if (strTrimmed.Equals(keyMessage + NewLine) || strTrimmed.Equals(keyMessage) || strTrimmed.Equals(NewLine + keyMessage))
                        {
                            htmlSnippets.htmlPostFix = keyMessage;
                        }
                        bFound = true;
                    }
                }
            }
            while (!bFound);

            _logger.ExitMessage(_className, functionName);
            // Any part left null or empty makes IsValid false, which PublishWebcast saves as an
            // invalid template.
            return htmlSnippets;
        }

        private void CreateHTMLData(KSOutWebcast outWebcast, HtmlSnippets htmlSnippets)
        {
            string functionName = "CreateHTMLData";
            string strHTML = string.Empty;

            _logger.EntryMessage(_className, functionName);

            // Success is set first, so it is what PublishWebcast saves unless a later step throws.
            outWebcast.Status = 0;
            outWebcast.Description = "Success";
            // The publish location must be completed before the deletion and row steps, since both
            // read it. Old files are removed before the current attachments are copied, so the
            // cleanup cannot delete a fresh copy with the same name.
            SetWebcastPublishLocation(outWebcast);
            //Delete older webcasts before publishing teh latest
            DeleteOldNotExpiredWebcasts(outWebcast);
            //Publish all valid webcasts
            strHTML = ProcessValidWebcasters(outWebcast, htmlSnippets);

            //Create the html file
            CreateHTMLFile(outWebcast, strHTML, htmlSnippets);

            // For FTP and SFTP the page was written to the staging path that CreateHTMLFile stored
            // in HTMLFileSpecForSave; only Copy_Webcast is set, so the queued job carries the page
            // itself.
            if (outWebcast.IsFTP || outWebcast.IsSFTP)
            {
                outWebcast.Copy_Webcast = true;
                outWebcast.Copy_Reports = false;
                outWebcast.Copy_Files = false;
                copyFTPFile(outWebcast, "wof: ");
            }
            _logger.ExitMessage(_className, functionName);
        }

        private void SetWebcastPublishLocation(KSOutWebcast outWebcast)
        {
            string functionName = "SetWebcastPublishLocation";
            _logger.EntryMessage(_className, functionName);

            string publishLocation = outWebcast.WebcastDetails.Publish_Location;

            if (outWebcast.IsFTP || outWebcast.IsSFTP)
            {
                publishLocation = publishLocation.EndsWith("/") ? publishLocation : $"{publishLocation}/";
            }
            else
            {
                publishLocation = publishLocation.EndsWith("\\") ? publishLocation : $@"{publishLocation}\";
            }
            if (Path.HasExtension(outWebcast.WebcastName))
            {
                // A name with an extension is a page file name, so only its directory part becomes
                // the folder. Path.GetDirectoryName returns backslashes on Windows, and they are
                // turned into forward slashes here.
                publishLocation += Path.GetDirectoryName(outWebcast.WebcastName).Replace("\\", "/");
            }
            else
            {
                publishLocation += outWebcast.WebcastName;
            }

            outWebcast.WebcastDetails.Publish_Location = publishLocation;
            _logger.Debug(_className, functionName, $"Publish Location for webcast {outWebcast.WebcastName}: {publishLocation}");
            _logger.ExitMessage(_className, functionName);
        }

        /// <summary>
        /// Collects the non-expired webcasts that share the current name and lets deleteOldWebcasts
        /// clean up for each one. The DAO is called with 0 as its second argument, unlike the call
        /// in ProcessValidWebcasters. A null or empty result does nothing.
        /// </summary>
        private void DeleteOldNotExpiredWebcasts(KSOutWebcast currentWebcast)
        {
            //Get all valid (not expired) webcasts with the same named
            List<KSOutWebcast> webcastList = _webDAO.GetListOfValidWebcasters(currentWebcast.WebcastName, 0);
            //if webcast list is empty or null
            if (!(webcastList == null || webcastList.Count < 1))
            {
                //if not loop through the webcast list and delete the reports
                foreach (KSOutWebcast validWebcast in webcastList)
                {
                    deleteOldWebcasts(validWebcast, currentWebcast);
                }

            }
        }

        /// <summary>
        /// For one valid webcast, asks the DAO which webcasts under the current name are due for
        /// deletion, marks them expired in one call, then removes their report and file attachments
        /// from the current publish location. Passing specialCase true lets deleteWebCastReport
        /// keep report files that match their print file name. Any exception is logged and
        /// swallowed, so a cleanup failure does not stop publishing.
        /// </summary>
        private void deleteOldWebcasts(KSOutWebcast validWebcast, KSOutWebcast currentWebcast)
        {
            string functionName = "DeleteOldWebcasts";
            _logger.EntryMessage(_className, functionName);

            List<KSOutWebcast> expiredWebcasts = new List<KSOutWebcast>();
            try
            {
                expiredWebcasts = _webDAO.GetListofWebcastForDeletion(validWebcast, currentWebcast.WebcastName);
                if (expiredWebcasts != null && expiredWebcasts.Count > 0)
                {
                    //update the expired webcasts
                    _webDAO.UpdateExpiredWebcasts(expiredWebcasts);
                    //delete each attachments
                    foreach (KSOutWebcast webcast in expiredWebcasts)
                    {
                        // The files are removed from the current webcast's publish folder, because
                        // webcasts sharing a name share that folder.
                        copyRemoveAttachments(currentWebcast.WebcastDetails.Publish_Location, FileAction.Delete, webcast.Package_Id, true, webcast);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
            }

            _logger.ExitMessage(_className, functionName);
        }

        /// <summary>
        /// Reports are handled before plain files. The report step logs and swallows its own
        /// errors, while the file step rethrows, so only a failing file reaches the caller.
        /// </summary>
        private void copyRemoveAttachments(string publishLocation, FileAction mode, int package_Id, bool specialCase, KSOutWebcast outWebcast)
        {
            //add or remove reports attachments
            copyRemoveReportsAttachments(publishLocation, mode, package_Id, specialCase, outWebcast);

            //add or remove existing files attachments
            copyRemoveExistingAttachments(outWebcast, mode, publishLocation);
        }

        public void copyRemoveExistingAttachments(KSOutWebcast outWebcast, FileAction mode, string publishLocation)
        {
            string functionName = "AddRemoveExistingAttachments";
            _logger.EntryMessage(_className, functionName);

            try
            {
                if (outWebcast.Webcast_File || mode == FileAction.Delete)
                {
                    List<FileDefinition> files = new List<FileDefinition>();
                    files = _emailDAO.GetExistingAndAttachmentFiles(outWebcast.Section_Id, outWebcast.Package_Id);

                    if (files != null && files.Count > 0)
                    {
                        foreach (FileDefinition f in files)
                        {
                            if (f != null && !string.IsNullOrWhiteSpace(f.FileName))
                            {
                                foreach (string each in f.FileName.Split(',', '\u0001'))
                                {
                                    switch (mode)
                                    {
                                        case FileAction.Copy:
                                            string singleFile = each;
                                            // Names containing "{" are passed through the
                                            // ProcessFiles extension before use.
                                            singleFile = singleFile.Contains("{") ? singleFile.ProcessFiles() : singleFile;
                                            string location = publishLocation;

                                            string strAttachment = Path.GetFileName(singleFile);
                                            // The default description is written back into the
                                            // FileDefinition, not only into the link.
                                            f.Description = !string.IsNullOrEmpty(f.Description) ? f.Description : "File attachment";
                                            // Only the file name goes into the href because the
                                            // file is placed in the same folder as the page. Links
                                            // accumulate on the webcast, one per file, across
                                            // calls.
                                            outWebcast.WebcasterFileURL += $"<a href=\"{strAttachment}\" target=new>{f.Description}</a><br />";
                                            if (outWebcast.IsFTP || outWebcast.IsSFTP)
                                            {
                                                // Each file becomes its own copy job with only
                                                // Copy_Files set; the fields are set right before
                                                // copyFTPFile because it reads them from the object.
                                                outWebcast.HTMLFileSpecForSave = singleFile;
                                                outWebcast.WebcastDetails.Publish_Location = location;
                                                outWebcast.Copy_Webcast = false;
                                                outWebcast.Copy_Reports = false;
                                                outWebcast.Copy_Files = true;
                                                copyFTPFile(outWebcast, "whf: ");
                                            }
                                            else
                                            {
                                                //copy the attachments from file path to the webcast local directory
                                                copyFile(singleFile, location, outWebcast.WebcastDetails.CreateNeededFolders);
                                            }
                                            break;
                                        case FileAction.Delete:
                                            if (!outWebcast.IsFTP || outWebcast.IsSFTP)
                                            {
                                                string fileName = Path.GetFileName(each);
                                                // The path is built from the file name alone inside
                                                // the publish folder, matching where Copy placed it,
                                                // and braces go through ProcessFiles as they do in
                                                // Copy.
                                                string file = publishLocation + "\\" + (fileName.Contains("{") ? fileName.ProcessFiles() : fileName);
                                                if (File.Exists(file))
                                                {
                                                    File.Delete(file);
                                                    _logger.Debug(_className, functionName, "Delete the required file from the target location: " + file);
                                                }
                                            }
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                // A rethrown error from a Copy pass travels up through CreateHTMLData to
                // PublishWebcast's catch and fails the webcast; from a Delete pass,
                // deleteOldWebcasts swallows it.
                throw ex;
            }

            _logger.ExitMessage(_className, functionName);
        }


        /*
         * Function Name: copyRemoveReportsAttachments

         * This Function is use to add/remove attachment reports to or from the webCast folder 
         * depending on the mode selected either Copy or Delete

         */
        private void copyRemoveReportsAttachments(string publishLocation, FileAction mode, int package_Id, bool specialCase, KSOutWebcast outWebcast)
        {
            // Reports come from the package's attachment rows. Copy requires Webcast_Reports,
            // while Delete runs regardless. Errors from either branch, including those rethrown by
            // copyWebCastReports, stop at this catch: the remaining reports of that package are
            // skipped and publishing goes on with the webcast still marked as a success.
            string functionName = "AddRemoveReportsAttachments";
            _logger.EntryMessage(_className, functionName);

            try
            {
                if (outWebcast.Webcast_Reports || mode == FileAction.Delete)
                {
                    DataTable dtWebCastReports = _webDAO.GetPackageAttachmentReports(package_Id);
                    if (dtWebCastReports != null && dtWebCastReports.Rows.Count > 0)
                    {
                        foreach (DataRow webCastReport in dtWebCastReports.Rows)
                        {
                            switch (mode)
                            {
                                case FileAction.Copy:
                                    //function to copy report files to webcast folder
                                    copyWebCastReports(publishLocation, webCastReport, outWebcast);
                                    break;
                                case FileAction.Delete:
                                    //function to delete the copied reports files from webcast folder
                                    if (!outWebcast.IsFTP || !outWebcast.IsSFTP)
                                    {
                                        deleteWebCastReport(publishLocation, webCastReport, specialCase);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
            }
            _logger.ExitMessage(_className, functionName);
        }

        /*
         * Function Name: copyWebCastReports
         * 
         * This function is used to copy the required files whether the locations are on local systems
         * or they are network based.
         * 
         */
        private void copyWebCastReports(string publishLocation, DataRow reportAttachment, KSOutWebcast outWebcast)
        {
            //--------Declarations------------------------------------------------

            string functionName = "CopyWebCastFiles";
            _logger.EntryMessage(_className, functionName);

            try
            {
                // Each report row supplies "filename" for the link and the source file, and
                // "reportName" for the link text.
                string strFileName = reportAttachment.Field<string>("filename");
                string strReportName = reportAttachment.Field<string>("reportName");
                // The link is appended before the copy is attempted, so it stays even if the copy
                // fails.
                outWebcast.WebcasterReportURL += $"<a href=\"{strFileName}\" target=new>{strReportName}</a><br />";

                string location = publishLocation;
                int posOfResName = strFileName.IndexOf("com:");
                // A file name containing "com:" is used from that marker onward; any other name is
                // taken relative to the attachment path. For example, "abc.pdf" with an attachment
                // path of "D:\attach\" gives "D:\attach\abc.pdf".
                string filePath = strFileName.Contains("com:") ? strFileName.Substring(posOfResName) : (_attachmentpath + strFileName);
                if (outWebcast.IsFTP || outWebcast.IsSFTP)
                {
                    // Queued as a report copy job, with only Copy_Reports set and the report file
                    // as the source.
                    outWebcast.HTMLFileSpecForSave = filePath;
                    outWebcast.WebcastDetails.Publish_Location = location;
                    outWebcast.Copy_Webcast = false;
                    outWebcast.Copy_Reports = true;
                    outWebcast.Copy_Files = false;
                    copyFTPFile(outWebcast, "wof: ");
                }
                else
                {
                    // Local target: copyFile places the file in the publish folder under its own
                    // name and creates folders only if CreateNeededFolders allows.
                    copyFile(filePath, location, outWebcast.WebcastDetails.CreateNeededFolders);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
                throw ex;
            }
            _logger.ExitMessage(_className, functionName);
        }


        /*
         * Function Name: deleteWebCastReport
         * 
         * This function is used to delete the required files whether the locations are on local systems
         * or they are network based.
         * 
         */
        public void deleteWebCastReport(string publishLocation, DataRow reportAttachment, bool specialCase)
        {
            // Deletes one report file from the publish folder; errors are logged and not rethrown.
            string functionName = "DeleteWebCastFile";
            _logger.EntryMessage(_className, functionName);

            try
            {
                string strFileName = reportAttachment.Field<string>("filename");
                string strReportName = reportAttachment.Field<string>("reportName");
                string deletedSingleFile = $@"{publishLocation}\{strFileName}";
                bool deleteSingle = true;
                // In the cleanup pass, a file whose base name equals the report's print file name
                // is kept. Example: filename "sales.pdf" with reportPrintFileName "out\sales.xls"
                // compares "sales" with "sales" and skips the delete. A null or empty print file
                // name never blocks it.
                if (specialCase)
                {
                    string attachName = Path.GetFileNameWithoutExtension(deletedSingleFile);
                    string reportPrintFileName = Path.GetFileNameWithoutExtension(reportAttachment.Field<string>("reportPrintFileName"));
                    if (!String.IsNullOrEmpty(reportPrintFileName))
                    {
                        if (reportPrintFileName.Equals(attachName))
                        {
                            deleteSingle = false;
                        }

                    }

                }
                if (File.Exists(deletedSingleFile) & deleteSingle)
                {
                    File.Delete(deletedSingleFile);
                    _logger.Debug(_className, functionName, "Delete the required file from the target location: " + deletedSingleFile);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
            }
            _logger.ExitMessage(_className, functionName);
        }


        /*
         * Function Name: ProcessValidWebcasters
         * 
         * This function is used to process the content of the template file and replace the codes with it's proper values
         */
        private string ProcessValidWebcasters(KSOutWebcast outWebcast, HtmlSnippets htmlSnippets)
        {
            // Builds the repeated rows. An already expired webcast lists only itself; otherwise
            // the DAO supplies the webcasts for the name, given the current id. Each listed
            // webcast gets its attachments copied and one filled copy of the row template,
            // appended in list order. Two listed webcasts yield two rows, and an empty list yields
            // an empty string, so the page holds only the prefix and postfix.
            string functionName = "ProcessValidWebcasters";
            _logger.EntryMessage(_className, functionName);

            String strProcessedContent = string.Empty;
            String strprocessedRow = string.Empty;
            List<KSOutWebcast> validWebcasters = new List<KSOutWebcast>();
            if (DateTime.Now > outWebcast.Expiry_Date)
            {
                validWebcasters.Add(outWebcast);
            }
            else
            {
                //load all non-expired reports with same name
                validWebcasters = _webDAO.GetListOfValidWebcasters(outWebcast.WebcastName, outWebcast.Webcast_Id);
            }
            _logger.Debug(_className, functionName, "Number Of Valid webcasts to be printed:" + validWebcasters.Count.ToString());

            if (validWebcasters.Any())
            {
                foreach (var cast in validWebcasters)
                {
                    // Attachments are copied before the row is translated, so the report and file
                    // link fields on that webcast are already filled when TranslateText runs.
                    copyRemoveAttachments(outWebcast.WebcastDetails.Publish_Location, FileAction.Copy, cast.Package_Id, false, cast);
                    // "D" skips recoloring; any other value is applied to all six color
                    // placeholders before the text placeholders are filled.
                    if (cast.BackgroundColor != "D")
                    {
                        strprocessedRow = _formatter.SetWebCastColor(htmlSnippets.htmlTemplate, cast.BackgroundColor, "{EVENT_DESCRIPTION_COLOR}");
                        strprocessedRow = _formatter.SetWebCastColor(strprocessedRow, cast.BackgroundColor, "{EVENT_APPLICATION_COLOR}");
                        strprocessedRow = _formatter.SetWebCastColor(strprocessedRow, cast.BackgroundColor, "{EVENT_SUBJECT_COLOR}");
                        strprocessedRow = _formatter.SetWebCastColor(strprocessedRow, cast.BackgroundColor, "{EVENT_MESSAGE_COLOR}");
                        strprocessedRow = _formatter.SetWebCastColor(strprocessedRow, cast.BackgroundColor, "{EVENT_DATE_COLOR}");
                        strprocessedRow = _formatter.SetWebCastColor(strprocessedRow, cast.BackgroundColor, "{EVENT_EXPIRE_COLOR}");
                        strProcessedContent += _formatter.TranslateText(strprocessedRow, cast);
                    }
                    else
                    {
                        strProcessedContent += _formatter.TranslateText(htmlSnippets.htmlTemplate, cast);
                    }
                }
            }

            _logger.ExitMessage(_className, functionName);
            return strProcessedContent;
        }

        /*
           * Function Name: CreateHTMLFile
           * 
           * This function is used to create Index (HTML) File after the job is completed
           * it will take the template file and process it and finaly save it on the required location
           */
        private void CreateHTMLFile(KSOutWebcast outWebcast, string htmlContent, HtmlSnippets htmlSnippets)
        {
            // Picks the page file name: the webcast name's file part when it has an extension,
            // else the template's file name, else "dashboard_template.htm". Example: WebcastName
            // "daily/index.htm" gives "index.htm", and name "Ops" with template "C:\t\tmpl.htm"
            // gives "tmpl.htm".
            string functionName = "CreateHTMLFile";
            _logger.EntryMessage(_className, functionName);

            //Write the html file to the required location
            _logger.Debug(_className, functionName, "creating the HTML file at the required location");
            string htmlFile = string.Empty;
            string htmlFileName = string.Empty;
            //if the webcast name contains an extension then we use the webcastname to get the filename
            if (Path.HasExtension(outWebcast.WebcastName))
            {
                htmlFileName = Path.GetFileName(outWebcast.WebcastName);
            }
            else
            {
                //if not we use the template name if is not fount then we use dashboard_template.htm
                htmlFileName = Path.GetFileName(outWebcast.WebcastDetails.HTML_Spec);
                if (!Path.HasExtension(htmlFileName))
                {
                    htmlFileName = "dashboard_template.htm";
                }
            }

            // FTP and SFTP pages go to a staging folder under the attachment path that mirrors the
            // webcast folder, such as "D:\attach\Ops\tmpl.htm". The path is stored in
            // HTMLFileSpecForSave for the copy job queued in CreateHTMLData.
            if (outWebcast.IsFTP || outWebcast.IsSFTP)
            {
                //Add backslash to last _attachmentpath 
                _attachmentpath = _attachmentpath.EndsWith("\\") ? _attachmentpath : $@"{_attachmentpath}\";
                if (Path.HasExtension(outWebcast.WebcastName))
                {
                    htmlFile = $@"{_attachmentpath}{Path.GetDirectoryName(outWebcast.WebcastName)}\{htmlFileName}";
                }
                else
                {
                    htmlFile = $@"{_attachmentpath}{outWebcast.WebcastName}\{htmlFileName}";
                }

                outWebcast.HTMLFileSpecForSave = htmlFile;
            }
            else
            {
                // Local pages go straight into the completed publish folder.
                htmlFile = $@"{outWebcast.WebcastDetails.Publish_Location}\{htmlFileName}";
            }

            // On a first run the template is copied to the target, which creates the folder when
            // CreateNeededFolders allows and throws otherwise; the copy is then overwritten below.
            if (!File.Exists(htmlFile))
            {
                copyFile(outWebcast.WebcastDetails.HTML_Spec, htmlFile, outWebcast.WebcastDetails.CreateNeededFolders);
            }

            // Only the prefix goes through TranslateText here; the rows were already translated
            // per webcast, and the postfix is written as it is.
            string newHtmlContent = _formatter.TranslateText(htmlSnippets.htmlPrefix, outWebcast) + htmlContent + htmlSnippets.htmlPostFix;

            File.WriteAllText(htmlFile, newHtmlContent);

            _logger.Debug(_className, functionName, "HTML File Created successfully");
        }

        private void copyFTPFile(KSOutWebcast outWebcast, String type)
        {
            // Queues one FTP or SFTP transfer as database records instead of copying: a package
            // (reused when the webcast has one), an attachment naming the source with the given
            // type prefix, and an out-copy record for Publish_Location. It then enables the FTP
            // module. Callers must set HTMLFileSpecForSave, Publish_Location and the three Copy_
            // flags first.
            string functionName = "copyFTPFile";
            _logger.EntryMessage(_className, functionName);

            string copyType = outWebcast.IsSFTP ? "SFTP" : "FTP";
            // The new package id is not stored on the webcast, so a webcast without a package gets
            // a fresh package on every call; if creation fails, 0 is used.
            int packageId = outWebcast.Package_Id != 0 ? outWebcast.Package_Id : createPackage(outWebcast);
            _logger.Debug(_className, functionName, "New package created for " + copyType + " copy, Package ID: " + packageId);
            createAttachment(outWebcast, type + outWebcast.HTMLFileSpecForSave, packageId);
            _logger.Debug(_className, functionName, "New attachment created for " + copyType + " copy");
            int outCopyId = createOutCopy(outWebcast, packageId, outWebcast.WebcastDetails.Publish_Location);
            _logger.Debug(_className, functionName, "New OutCopy created for " + copyType + " copy, OutCopy ID: " + outCopyId);

            //EnableModule
            UtilityDAO utilityDAO = new UtilityDAO(_logger);
            utilityDAO.EnableModule((int)KSEnum.ModuleType.FTP);

            _logger.ExitMessage(_className, functionName);
        }

        /*
         * Function Name: copyFile
         * 
         * This function is used to copy the required files whether the locations are on local systems
         * or they are network based.
         * 
         * @param string CopyFrom - Source Copy File
         * @param string CopyTo - Destination Folder or full file path
         * @param bool allowCreateFolders - Create the Folder if it does not exist
         */
        public void copyFile(string CopyFrom, string CopyTo, bool allowCreateFolders)
        {
            // A destination with an extension is taken as a full file path; otherwise the source
            // file name is appended. Example: "D:\a\r.pdf" to "D:\web\Ops" copies to
            // "D:\web\Ops\r.pdf". A folder whose last part contains a dot therefore counts as a
            // file path.
            string functionName = "CopyFile";
            _logger.EntryMessage(_className, functionName);

            string file = Path.GetFileName(CopyFrom);
            string copyPath = string.Empty;

            // if the copyTo path has an extension, then we will consider it a full file path,
            // and we don't need to extract the filename from the copyFrom values
            if (Path.HasExtension(CopyTo))
            {
                copyPath = CopyTo;
            }
            else
            {
                copyPath = Path.Combine(CopyTo, file);
            }
            // A missing folder is an error unless creating folders is allowed.
            if (!Directory.Exists(Path.GetDirectoryName(copyPath)))
            {
                if (!allowCreateFolders)
                {
                    throw new Exception($"The directory \"{Path.GetDirectoryName(copyPath)}\" doesn't exist.");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(copyPath));
                _logger.Debug(_className, functionName, "New folder created successfully");
            }

            // An existing file at the target is overwritten.
            File.Copy(CopyFrom, copyPath, true);
            _logger.Debug(_className, functionName, "Successfully Copied the required file: " + copyPath);

            _logger.ExitMessage(_className, functionName);
        }

        private void createAttachment(KSOutWebcast outWebcast, string fileName, int packageId)
        {
            // Records the source file of a queued copy with Report_ID 0 and "W" as creator and
            // modifier. Failures are only logged, so the out-copy record is still created
            // afterwards.
            string functionName = "createAttachment";
            _logger.EntryMessage(_className, functionName);

            MitaVel.Attachment attachment = new MitaVel.Attachment();
            try
            {
                attachment.Section = outWebcast.Section;
                attachment.WebcasterId = outWebcast.Webcast_Id;
                attachment.Section_ID = outWebcast.Section_Id;
                attachment.Package_ID = packageId;
                attachment.Report_ID = 0;
                attachment.FileName = fileName;
                attachment.CreatedBy = "W";
                attachment.ModifiedBy = "W";
                attachment.CreateDate = DateTime.Now;
                attachment.ModifiedDate = DateTime.Now;

                _almelixDAO.CreateAttachment(attachment);

            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
            }

            _logger.ExitMessage(_className, functionName);
        }

        private int createPackage(KSOutWebcast outWebcast)
        {
            // Creates a placeholder package whose text fields all carry "FTP" or "SFTP". Returns
            // the saved id, or 0 when saving fails.
            string functionName = "createPackage";
            _logger.EntryMessage(_className, functionName);

            Int32 packageId = 0;
            Package package = new Package();
            try
            {
                string copyType = outWebcast.IsSFTP ? "SFTP" : "FTP";

                package.isNew = true;
                package.Complete = 0;
                package.Section = outWebcast.Section;
                package.SectionID = outWebcast.Section_Id;
                package.AttachmentCount = 0;
                package.Subject = copyType;
                package.Page_Message = copyType;
                package.Message = copyType;
                package.Fax_Coverage = "0";
                package.Event = copyType;
                package.Fax_Subject = copyType;
                package.Fax_Message = copyType;
                package.Fax_Comments = copyType;
                package.Webcast_Message = copyType;
                package.Webcast_Subject = copyType;
                package.CreatedBy = "W";
                package.ModifiedBy = "W";
                package.Application = new KS_Application();
                package.Application.Text = copyType;
                packageId = _packDAO.SaveUpdatePackage(package);

            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
            }

            _logger.ExitMessage(_className, functionName);

            return packageId;
        }

        private int createOutCopy(KSOutWebcast outWebcast, int packageId, string targetlocation)
        {
            // Fills the copy record from the webcast's target, sections and Copy_ flags, with
            // Overwrite false. Returns the saved id, or 0 when any step fails.
            string functionName = "createOutCopy";
            _logger.EntryMessage(_className, functionName);

            int ID = 0;
            CopyFile copyfile = new CopyFile();
            try
            {
                copyfile.Complete = false;
                copyfile.Status = 0;
                copyfile.Description = "";
                copyfile.Target = outWebcast.Target_Id;
                copyfile.Target_Section = outWebcast.Target_Section;
                copyfile.Section = outWebcast.Section;
                copyfile.Section_Id = outWebcast.Section_Id;
                copyfile.Package_Id = packageId;
                copyfile.Copy_Reports = outWebcast.Copy_Reports;
                copyfile.Copy_Files = outWebcast.Copy_Files;
                copyfile.Copy_Webcast = outWebcast.Copy_Webcast;
                copyfile.WebcasterId = outWebcast.Webcast_Id;
                copyfile.Overwrite = false;
                copyfile.CreatedBy = "W";
                copyfile.ModifiedBy = "W";
                targetlocation = outWebcast.IsSFTP ? targetlocation.Remove(0, "sftp://".Length) : targetlocation.Remove(0, "ftp://".Length);
                // The trimmed location is stored only in the form returned by
                // KSCrypt.EncryptLocation.
                copyfile.Location = KSCrypt.EncryptLocation(targetlocation.Trim());
                copyfile.Copy_Type = outWebcast.IsSFTP ? "SFTP" : "FTP";
                copyfile.CreateDate = outWebcast.CreateDate;
                ID = _copyDAO.SaveUpdateCopyFileDetails(copyfile);

            }
            catch (Exception ex)
            {
                _logger.Error(_className, functionName, ex);
            }
            _logger.ExitMessage(_className, functionName);

            return ID;
        }
        #endregion [Private Helper Methods]

        #region Public enum

        /// <summary>
        /// Selects the branch in the attachment helpers: Copy places files beside the page, and
        /// Delete removes them from a publish folder.
        /// </summary>
        public enum FileAction
        {
            Copy,
            Delete
        }
        #endregion [Public enum]
    }

    /// <summary>
    /// The three parts of a parsed template: the text before the event rows, the joined event rows,
    /// and the text after them.
    /// </summary>
    struct HtmlSnippets
    {
        public string htmlPrefix;
        public string htmlPostFix;
        public string htmlTemplate;

        /// <summary>
        /// All three parts must be non-empty, so a template with nothing after its last event row
        /// is rejected as invalid.
        /// </summary>
        public bool IsValid()
        {
            return !(string.IsNullOrEmpty(htmlPrefix) || string.IsNullOrEmpty(htmlTemplate) || string.IsNullOrEmpty(htmlPostFix));
        }

    }
}
