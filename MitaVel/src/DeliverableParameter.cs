/*
 * Describes one named deliverable parameter: its value, its type and whether it is supplied at run
 * time.
 */
using Newtonsoft.Json;

namespace MitaVel
{
    public class DeliverableParameter : KSEntity
    {
        /// <summary>
        /// DeliverableId and Description have no JSON name attribute, so they serialize under their
        /// C# names.
        /// </summary>
        public int DeliverableId { get; set; }
        public string Description { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }

        [JsonProperty(PropertyName = "isRuntimeParam")]
        public bool IsRuntimeParam { get; set; }

        [JsonProperty(PropertyName = "parameterType")]
        public string ParameterType { get; set; }
    }
}
