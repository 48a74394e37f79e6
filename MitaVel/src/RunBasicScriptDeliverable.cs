/*
 * Deliverable that runs a list of basic scripts and can flatten their ids into one delimited
 * string for storage.
 */
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace MitaVel
{
    /// <summary>
    /// Represent the RunBasicScript deliverable entity
    /// </summary>
    public class RunBasicScriptDeliverable : KSEntity, IDeliverable
    {
        public DeliverableTypes DeliverableType => DeliverableTypes.RunBasicScript;
        public int DeliverableOrder { get; set; } = -1;

        private string _runScriptDB = string.Empty;
        private List<RunBasicScript> _runBasicScripts = new List<RunBasicScript>();

        /// <summary>
        /// When the list has items, each read rebuilds the string as every script Id followed by
        /// U+0001. Example: ids 3 and 7 give 3, U+0001, 7, U+0001. When the list is empty, the read
        /// returns the last value set or built. The list must be non-null.
        /// </summary>
        public string RunScriptDB
        {
            get
            {
                try
                {
                    if (_runBasicScripts.Count > 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (RunBasicScript rb in _runBasicScripts)
                        {
                            sb.Append(rb.Id);
                            sb.Append('\u0001');
                        }

                        _runScriptDB = sb.ToString();
                    }
                }
                catch (System.Exception)
                {
                    throw;
                }

                return _runScriptDB;
            }

            // A value set here lasts only while RunBasicScripts is empty; otherwise the next read
            // overwrites it.
            set
            {
                _runScriptDB = value;
            }
        }

        [JsonProperty(PropertyName = "runBasicScripts")]
        public List<RunBasicScript> RunBasicScripts
        {
            get { return _runBasicScripts; }
            set { _runBasicScripts = value; }
        }
    }
}
