/*
 * Carries one named connection property value, together with a flag that marks whether that value
 * is stored encrypted.
 */
using Newtonsoft.Json;

namespace MitaVel
{
    public class ConnectionProperty
    {
        [JsonProperty(PropertyName ="propertyName")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "propertyValue")]
        public string Value { get; set; }
        [JsonProperty(PropertyName = "isEncrypted")]
        public bool Encrypted { get; set; }
    }
}
