/*
 * Writes the CreateFile deliverable's FileData as one line to the file named by its FileSpec, and
 * reports the outcome as a KSActionTask. Before writing, it checks that the spec is not blank,
 * that it has an extension, and that the extension is not in the blocked list; each failure
 * returns an errored-out task. A bare file name is moved under the folder set in the FilePath app
 * setting. An existing file is refused unless append or overwrite is set. Write errors are caught
 * into the task, and the writer is flushed and closed in every case.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using KSContracts;
using MitaVel;

namespace KSAction
{
    internal class CreateFileExecutor : IActionExecutor
    {
        /// <summary>
        /// Comparison ignores case, and entries match Path.GetExtension output.
        /// </summary>
        private static readonly string[] _invalidExtensions = new string[13]
        {
      ".exe",
      ".dll",
      ".tlb",
      ".ocx",
      ".386",
      ".mdb",
      ".hlp",
      ".drv",
      ".sys",
      ".vbx",
      ".vxd",
      ".ini",
      ".com"
        };
        /// <summary>
        /// The empty default is always replaced in the constructor.
        /// </summary>
        private string _filePath = string.Empty;
        private string _className;
        private CreateFileDeliverable _createFileObj;
        private MitaVel.KSAction _action;
        private IKSLogger _logger;

        public CreateFileExecutor(MitaVel.KSAction action, IKSLogger logger)
        {
            this._action = action;
            this._createFileObj = action.CreateFile;
            this._className = "CreateFileExecutor";
            // Throws NullReferenceException at construction if the FilePath setting is absent.
            this._filePath = ConfigurationManager.AppSettings["FilePath"].ToString();
            this._logger = logger;
        }

        KSActionTask IActionExecutor.Execute()
        {
            KSActionTask ksActionTask = new KSActionTask();
            string methodName = "execute";
            this._logger.EntryMessage(this._className, methodName);
            // The task id comes from the deliverable's KSAction_Id, not the action's Id.
            ksActionTask.ActionId = this._createFileObj.KSAction_Id;
            ksActionTask.Attempts = this._action.Attempts;
            ksActionTask.TypeDescription = this._action.TypeDescription;
            if (string.IsNullOrEmpty(this._createFileObj.FileSpec))
            {
                this._logger.Error(this._className, methodName, "Create file specification is blank.");
                ksActionTask.IsComplete = false;
                ksActionTask.IsErrorOut = true;
                ksActionTask.ErrorMessage = "Create file specification is blank.";
                return ksActionTask;
            }
            // A name that ends in a period, such as "report.", has an empty extension and is
            // rejected below.
            string extension = Path.GetExtension(this._createFileObj.FileSpec);
            if (string.IsNullOrEmpty(extension))
            {
                this._logger.Error(this._className, methodName, "Create file must have type (extension) specified.");
                ksActionTask.IsComplete = false;
                ksActionTask.IsErrorOut = true;
                ksActionTask.ErrorMessage = "Create file must have type (extension) specified.";
                return ksActionTask;
            }
            // For example, "OUT.Dll" gives ".Dll", which matches ".dll" and is refused.
            if (((IEnumerable<string>)_invalidExtensions).Contains<string>(extension, StringComparer.OrdinalIgnoreCase))
            {
                string str = "Unable to create output file of type *" + extension;
                this._logger.Debug(this._className, methodName, str);
                ksActionTask.IsComplete = false;
                ksActionTask.IsErrorOut = true;
                ksActionTask.ErrorMessage = str;
                return ksActionTask;
            }
            // Both flags are read before the path is resolved; when both are false, an existing
            // file is rejected.
            bool isFileAppend = this._createFileObj.IsFileAppend;
            bool isFileOverwrite = this._createFileObj.IsFileOverwrite;
            // The file name equals FileSpec only when the spec has no directory part; "out.txt"
            // matches, but "exports/out.txt" does not.
            string fileName = Path.GetFileName(this._createFileObj.FileSpec);
            // The writer stays null until a file is opened, so the finally block only closes a
            // writer that exists.
            StreamWriter streamWriter = null;
            try
            {
                // A bare file name is placed under the configured folder by plain concatenation,
                // so FilePath must end with a separator. The new path is written back onto the
                // deliverable.
                if (fileName == this._createFileObj.FileSpec)
                {
                    // For example, a FilePath of "exports/" and a spec of "out.txt" give
                    // "exports/out.txt".
                    this._createFileObj.FileSpec = this._filePath + fileName;
                }
                // Append wins over Overwrite; an existing file is refused only when both are
                // false.
                if (File.Exists(this._createFileObj.FileSpec) && !isFileAppend && !isFileOverwrite)
                {
                    string message = string.Format(KSActionConstants.FILE_ALREADY_EXISTS, this._createFileObj.FileSpec);
                    this._logger.Error(this._className, methodName, message);
                    ksActionTask.IsComplete = false;
                    ksActionTask.IsErrorOut = true;
                    ksActionTask.ErrorMessage = message;
                    return ksActionTask;
                }
                if (isFileAppend)
                {
                    // FileMode.Append creates the file when it is missing, so append also works
                    // for a new file.
                    streamWriter = new StreamWriter((Stream)System.IO.File.Open(this._createFileObj.FileSpec, FileMode.Append));
                    // WriteLine adds a line terminator after the data, so each append adds one
                    // line.
                    streamWriter.WriteLine(this._createFileObj.FileData);
                }
                else
                {
                    // FileMode.Create truncates an existing file.
                    streamWriter = new StreamWriter((Stream)System.IO.File.Open(this._createFileObj.FileSpec, FileMode.Create));
                    streamWriter.WriteLine(this._createFileObj.FileData);
                }
                // This is set only after the write call returns; the flush in the finally block
                // happens later.
                ksActionTask.IsComplete = true;
            }
            catch (Exception ex)
            {
                // Open failures, such as a missing directory or denied access, end up here as an
                // errored-out task with the exception message.
                this._logger.Error(this._className, methodName, ex);
                ksActionTask.IsComplete = false;
                ksActionTask.IsErrorOut = true;
                ksActionTask.ErrorMessage = ex.Message;
            }
            finally
            {
                // Flushing and closing here writes buffered data even after a failed write.
                if (streamWriter != null)
                {
                    streamWriter.Flush();
                    streamWriter.Close();
                }
            }
            this._logger.ExitMessage(this._className, methodName);
            return ksActionTask;
        }
    }
}
