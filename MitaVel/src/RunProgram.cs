/*
 * Describes a run-program payload: the program name, its command-line parameters, whether several
 * instances may run, and whether and how long to wait, with the main fields bound to JSON keys.
 */
using Newtonsoft.Json;

namespace MitaVel
{
    /// <summary>
    /// DEPRECTATED use KSAction instead 
    /// </summary>
    public class RunProgram : KSEntity
    {
        /// <summary>
        /// The strings start empty, so RunProgramName and RunCommand return "" until assigned.
        /// </summary>
        private string _runProgramName = "";
        private bool _allowMultiple;
        private string _runCommand = "";
        private bool _runWait;

        [JsonProperty("program")]
        public string RunProgramName
        {
            get { return _runProgramName; }
            set { this._runProgramName = value; }
        }

        [JsonProperty("allowMultiple")]
        public bool AllowMultiple
        {
            get { return _allowMultiple; }
            set { this._allowMultiple = value; }
        }

        /// <summary>
        /// RunCommand is exchanged under the key parameters and RunWait under waitForReports, while
        /// RunWaitSeconds, Section_Id and KSAction_Id have no attribute and use their own names.
        /// </summary>
        [JsonProperty("parameters")]
        public string RunCommand
        {
            get { return _runCommand; }
            set { this._runCommand = value; }
        }

        [JsonProperty("waitForReports")]
        public bool RunWait
        {
            get { return _runWait; }
            set { this._runWait = value; }
        }

        public double RunWaitSeconds { get; set; }

        public int Section_Id { get; set; }

        public int KSAction_Id { get; set; }
    }
}
