/*
 * Flat record of one queued action for an event. The fields for every action kind sit side by
 * side: program run, SQL submission, file creation, script and Web API deliverable, plus status
 * and connection.
 */
using System;

namespace MitaVel
{
    public class KSOutAction : KSEntity
    {
        public Int32 EventID { get; set; }
        public Int32 ActionType { get; set; }
        public string TypeDescription { get; set; }
        public Int32 Priority { get; set; }
        public bool IsComplete { get; set; }
        public Int32 Status { get; set; }
        public string Description { get; set; }
        public int Runtime { get; set; }
        public Int32 Section { get; set; }
        public Int32 PackageID { get; set; }
        public Int32 ConnectionID { get; set; }
        public string ConnectionName { get; set; }

        public bool ActionWait { get; set; }
        public string RunProgram { get; set; }
        public string RunCommand { get; set; }
        public bool RunWait { get; set; }
        /// <summary>
        /// A double, so the wait can be fractional, for example 2.5.
        /// </summary>
        public double RunWaitSeconds { get; set; }
        public string SubmitSQL { get; set; }
        public string CreateFileSpec { get; set; }
        /// <summary>
        /// Append and overwrite are separate flags, and nothing in this record stops both from
        /// being true.
        /// </summary>
        public bool CreateFileAppend { get; set; }
        public bool CreateFileOverwrite { get; set; }
        public string CreateFileData { get; set; }
        public int ScriptID { get; set; }
        public string RunScript { get; set; }
        public Int32 WebApiDeliverableID { get; set; }
        public Int32 StartIndex { get; set; }
        public Int32 EndIndex { get; set; }

    }
}
