/*
 * Starts the program named by the action's RunProgram deliverable, with optional arguments, and
 * turns what happens into a KSActionTask. The task takes its id from the deliverable and its
 * attempt count and type from the action. A blank program name, a non-zero exit code or any
 * exception gives an errored-out task with a message. A zero exit code, or a program still running
 * when checked, gives a complete task. The process handle is released in the finally block on
 * every path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Timers;
using KSContracts;
using MitaVel;

namespace KSAction
{
    /// <summary>
    /// One executor is built per action and holds only that action, its RunProgram deliverable and
    /// the logger, so each Execute call works on that single action.
    /// </summary>
    internal class BatchScriptExecutor : IActionExecutor
    {
        /// <summary>
        /// The timer is created per executor but never started.
        /// </summary>
        private Timer t = new Timer(5000.0);
        /// <summary>
        /// Supplies the program path, the argument string in RunCommand and the RunWait flag.
        /// </summary>
        private RunProgram _executeBatchScript;
        private string _className;
        private MitaVel.KSAction _action;
        private IKSLogger _logger;

        public BatchScriptExecutor(MitaVel.KSAction action, IKSLogger logger)
        {
            this._executeBatchScript = action.RunProgram;
            this._className = "BatchScriptExecutor";
            this._logger = logger;
            this._action = action;
        }

        /// <summary>
        /// This is an explicit interface implementation, so it can only be called through
        /// IActionExecutor, as the action factory's callers do.
        /// </summary>
        KSActionTask IActionExecutor.Execute()
        {
            string methodName = "execute";
            KSActionTask ksActionTask = new KSActionTask();
            this._logger.EntryMessage(this._className, methodName);
            // Gathers the same-named processes found below only so they can be logged; the list is
            // never returned or stored.
            List<KSActionTask> ksActionTasks = new List<KSActionTask>();
            // This runs before the blank check. Path.GetFileName returns null for a null name, so
            // this line does not throw in that case.
            string fileName = Path.GetFileName(this._executeBatchScript.RunProgramName);
            ksActionTask.ActionId = this._executeBatchScript.KSAction_Id;
            // The copied count is the action's current one; the caller adds one after Execute
            // returns.
            ksActionTask.Attempts = this._action.Attempts;
            ksActionTask.TypeDescription = this._action.TypeDescription;
            // The process is created outside the try so the finally block can close it, even when
            // nothing was started.
            Process process = new Process();
            try
            {
                string runCommand = this._executeBatchScript.RunCommand;
                bool runWait = this._executeBatchScript.RunWait;
                if (string.IsNullOrEmpty(this._executeBatchScript.RunProgramName))
                {
                    this._logger.Info(this._className, methodName, KSActionConstants.BLANKFILESPECIFICATION);
                    ksActionTask.IsErrorOut = true;
                    ksActionTask.ErrorMessage = KSActionConstants.BLANKFILESPECIFICATION;
                    // This return is inside the try, so the finally block still closes the unused
                    // Process, but the exit message below is not logged.
                    return ksActionTask;
                }
                // Without RunWait, running processes with the same name are only logged; the
                // program is still started.
                if (!runWait)
                {
                    // Processes are matched by file name without its extension, so "jobs/run.bat"
                    // looks for processes named "run".
                    foreach (Process process1 in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fileName)))
                    {
                        KSActionTask task = new KSActionTask();
                        task.ProcessID = process1.Id;
                        task.ProcessName = process1.ProcessName;
                        task.ProcessStatus = "In Progress";
                        ksActionTasks.Add(task);
                        // The task was just added, so this check is always true and the else
                        // branch never runs.
                        if (ksActionTasks.Any(task1 => task1.ProcessID == task.ProcessID))
                        {
                            this._logger.Debug(this._className, methodName, KSActionConstants.TASKSTILLRUNNING);
                        }
                        else
                        {
                            ksActionTasks.Remove(task);
                        }
                    }
                }
                // With UseShellExecute the program is resolved relative to WorkingDirectory, the
                // directory part of RunProgramName. Mono resolves it against the current
                // directory instead, so the whole name is given.
                process.StartInfo = new ProcessStartInfo()
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(this._executeBatchScript.RunProgramName),
                    FileName = this._executeBatchScript.RunProgramName,
                    CreateNoWindow = true
                };
                // Arguments stay unset when RunCommand is null or empty.
                if (!string.IsNullOrEmpty(runCommand))
                {
                    process.StartInfo.Arguments = runCommand;
                }
                // If the start fails, for example because the file is missing, the exception goes
                // to the catch and becomes an errored-out task carrying that message.
                process.Start();
                // Read right after Start, so most programs are still running; a still-running
                // program is marked complete.
                if (process.HasExited)
                {
                    int exitCode = process.ExitCode;
                    // For example, exit code 2 gives "Batch exited with code 2" with IsErrorOut
                    // set and IsComplete false.
                    if (exitCode != 0)
                    {
                        ksActionTask.IsComplete = false;
                        ksActionTask.IsErrorOut = true;
                        ksActionTask.ErrorMessage = "Batch exited with code " + exitCode;
                        this._logger.Debug(this._className, methodName, ksActionTask.ErrorMessage);
                    }
                    else
                    {
                        ksActionTask.IsComplete = true;
                        this._logger.Debug(this._className, methodName, "Batch Executed successfully");
                    }
                }
                else
                {
                    ksActionTask.IsComplete = true;
                    this._logger.Debug(this._className, methodName, "Batch script is still running");
                }
            }
            catch (Exception ex)
            {
                // The full exception is logged, while only its message goes into the task.
                this._logger.Error(this._className, methodName, ex);
                ksActionTask.IsComplete = false;
                ksActionTask.IsErrorOut = true;
                ksActionTask.ErrorMessage = ex.Message;
            }
            finally
            {
                // Close releases the handle only; the started program keeps running.
                process.Close();
            }
            this._logger.ExitMessage(this._className, methodName);
            return ksActionTask;
        }
    }
}
