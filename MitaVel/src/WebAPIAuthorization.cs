/*
 * A named value tied to a web API by WebAPI_ID, with a runtime-parameter flag; WebAPIDefinition
 * keeps a list of these in Authorizations.
 */
using Newtonsoft.Json;
using System.Security.Policy;

namespace MitaVel
{
    public class WebAPIAuthorization : KSEntity
    {
        public int WebAPI_ID { get; set; }
        public string Description { get; set; }
        [JsonProperty(propertyName: "name")]
        public string Name { get; set; }
        [JsonProperty(propertyName: "value")]
        public string Value { get; set; }
        [JsonProperty(propertyName: "isRuntimeParam")]
        public bool IsRuntimeParam { get; set; }
    }
}
