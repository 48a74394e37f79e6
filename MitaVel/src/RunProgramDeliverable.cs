/*
 * Deliverable that runs external programs. Reading RunPrograms also re-encodes the list into
 * RunProgramDB, so that string matches the list only after the getter has been read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace MitaVel
{

    /// <summary>
    /// Represents the Run a Program deliverable entity
    /// </summary>
    public class RunProgramDeliverable : KSEntity, IDeliverable
    {
        public DeliverableTypes DeliverableType => DeliverableTypes.RunProgram;
        public int DeliverableOrder { get; set; } = -1;

        private List<RunProgram> _runPrograms;

        string _runProgramDB = "";
        public RunProgramDeliverable()
        {
            RunPrograms = new List<RunProgram>();
        }

        /// <summary>
        /// Returns the cached string as it is. It holds an empty string or the last value set until
        /// RunPrograms is read with at least one item.
        /// </summary>
        public string RunProgramDB
        {
            get
            {
                return _runProgramDB;
            }

            set
            {
                _runProgramDB = value;
            }
        }

        [JsonProperty(PropertyName = "runPrograms")]
        public List<RunProgram> RunPrograms
        {
            // Each program becomes four fields: name, AllowMultiple, command and RunWait, each
            // followed by U+0001, with flags written as -1 for true and 0 for false. Each record
            // after the first starts with one more U+0001, so records are split by a doubled
            // separator. Example: A (allow multiple, command x, no wait) followed by B gives A,
            // -1, x, 0, then an empty field, then B's four fields.
            get
            {
                if (_runPrograms.Count > 0)
                {
                    try
                    {
                        StringBuilder sb = new StringBuilder();
                        short idx = 0;

                        foreach (RunProgram rp in _runPrograms)
                        {
                            if (idx > 0)
                            {
                                sb.Append('\u0001');
                            }

                            sb.Append(rp.RunProgramName);
                            sb.Append('\u0001');
                            sb.Append(rp.AllowMultiple ? "-1" : "0");
                            sb.Append('\u0001');


                            sb.Append(rp.RunCommand);
                            sb.Append('\u0001');
                            sb.Append(rp.RunWait ? "-1" : "0");
                            sb.Append('\u0001');
                            idx++;
                        }
                        _runProgramDB = sb.ToString();
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                return _runPrograms;
            }
            set
            {
                _runPrograms = value;
            }
        }
    }
}
