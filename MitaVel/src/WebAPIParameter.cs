/*
 * One named parameter of a web API, linked by WebAPI_ID and EPAK_ID and ordered by Sequence, with
 * a value, a runtime flag, a type string and created and changed audit data.
 */
using Newtonsoft.Json;
using System;
using System.Security.Policy;

namespace MitaVel
{
    public class WebAPIParameter : KSEntity
    {
        public int Sequence { get; set; }
        public int EPAK_ID { get; set; }
        public int WebAPI_ID { get; set; }
        public string Description { get; set; }
        [JsonProperty(propertyName: "name")]
        public string Name { get; set; }
        [JsonProperty(propertyName: "value")]
        public string Value { get; set; }
        [JsonProperty(propertyName: "isRuntimeParam")]
        public bool IsRuntimeParam { get; set; }
        [JsonProperty(propertyName: "parameterType")]
        public string ParameterType { get; set; }
        /// <summary>
        /// The audit members carry no JSON names; the two DateTime values are non-nullable and read
        /// DateTime.MinValue when never set.
        /// </summary>
        public string Changed_User { get; set; }
        public DateTime Changed_Date { get; set; }
        public DateTime Created_Date { get; set; }
        public string Created_User { get; set; }
        public string Changed_Version { get; set; }
        public string Created_Version { get; set; }
    }
}
