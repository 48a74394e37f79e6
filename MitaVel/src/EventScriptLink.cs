/*
 * Trigger that runs a basic script. The field initializer makes the script object non-null until
 * it is replaced.
 */
using Newtonsoft.Json;

namespace MitaVel
{
    public class EventScriptLink : Trigger
    {
        private RunBasicScript _basicScript = new RunBasicScript();

        [JsonProperty(PropertyName = "basicScript")]
        public RunBasicScript BasicScript
        {
            get { return _basicScript; }
            set { _basicScript = value; }
        }
    }
}
