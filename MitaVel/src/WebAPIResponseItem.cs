/*
 * Describes one named response value of a web API, with a path string in JPath, a data type code
 * and a tracked flag.
 */
using KSEnum;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;

namespace MitaVel
{
    public class WebAPIResponseItem : KSEntity
    {
        [JsonProperty(propertyName: "epak_id")]
        public int EPAK_ID { get; set; }
        [JsonProperty(propertyName: "webApi_id")]
        public int WebAPI_ID { get; set; }
        [JsonProperty(propertyName: "data_type")]
        public int Data_Type { get; set; }
        [JsonProperty(propertyName: "name")]
        public string Name { get; set; }
        [JsonProperty(propertyName: "path")]
        public string JPath { get; set; }
        /// <summary>
        /// Unique and Order have no JsonProperty, so they use their own names; WebAPIDefinition
        /// maps its Unique to uniqueColumn instead.
        /// </summary>
        public string Unique { get; set; }
        [JsonProperty(propertyName: "tracked")]
        public bool Tracked { get; set; }
        public int Order { get; set; }
    }
}
