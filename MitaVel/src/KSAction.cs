/*
 * Defines an action to run while a package event is processed, and the task record that tracks one
 * run of it. KSAction carries its type, priority, status and section, plus optional payloads for
 * each kind of work: RunProgram, SubmitSQL, CreateFileDeliverable and WebAPIDeliverable objects, a
 * Web API address with parameters, and a command or script. KSActionTask records the process
 * running an action, its attempts and any error, and getCopy returns a separate snapshot of it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MitaVel
{
    /// <summary>
    /// This is a powerful discription of an Action that need to happen when a packaging and delivery even is being processed.  
    /// </summary>
    public class KSAction : KSEntity
    {
        public int ActionType { get; set; }
        public KS_Application Application { get; set; }
        public string TypeDescription { get; set; }
        public int Priority { get; set; }
        public bool Complete { get; set; }
        public int Status { get; set; }
        public string Description { get; set; }
        public int RunTime { get; set; }
        public int Section { get; set; }
        public int SectonId { get; set; }
        public int Package_ID { get; set; }
        public bool Action_Wait { get; set; }
        public string WebApiUri { get; set; }
        public string WebApiResource { get; set; }
        /// <summary>
        /// No constructor creates this list, so it is null until assigned.
        /// </summary>
        public List<WebAPIParameter> WebApiParameters { get; set; }
        /// <summary>
        /// Each payload property is an independent reference that starts null, and nothing here
        /// ties which one is filled to ActionType.
        /// </summary>
        public RunProgram RunProgram { get; set; }
        public SubmitSQL SubmitSQL { get; set; }
        public CreateFileDeliverable CreateFile { get; set; }
        public WebAPIDeliverable WebAPI { get; set; }
        public Package ActionPackage { get; set; }
        public string RunCommand { get; set; }
        public int Script_Id { get; set; }
        public string RunScript { get; set; }
        public int TargetId { get; set; }
        public int StartIndex { get; set; }
        public int EndIndex { get; set; }
        public int Attempts { get; set; }
        public bool ReadyToProcess { get; set; }
    }

    public class KSActionTask : KSEntity
    {
        public string ProcessName { get; set; }
        public int ProcessID { get; set; }
        public string ProcessStatus { get; set; }
        public int ActionId { get; set; }
        public bool IsComplete { get; set; }
        public int Attempts { get; set; }
        public string TypeDescription { get; set; }
        public bool IsErrorOut { get; set; }
        public string ErrorMessage { get; set; }


        /// <summary>
        /// Builds a new task holding eight fields: ActionId, ProcessID, ProcessName, ProcessStatus,
        /// IsComplete, IsErrorOut, ErrorMessage and Attempts. TypeDescription and any members
        /// inherited from KSEntity are not copied and keep their defaults on the copy. Later
        /// assignments to the copy's properties do not change this task.
        /// </summary>
        public KSActionTask getCopy()
        {
            return new KSActionTask
            {
                ActionId = this.ActionId,
                ProcessID = this.ProcessID,
                ProcessName = this.ProcessName,
                ProcessStatus = this.ProcessStatus,
                IsComplete = this.IsComplete,
                IsErrorOut = this.IsErrorOut,
                ErrorMessage = this.ErrorMessage,
                Attempts = this.Attempts
            };
        }
    }
}
