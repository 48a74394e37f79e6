/*
 * Holds an id, display text and order, bound to the JSON keys id and text.
 */
using Newtonsoft.Json;

namespace MitaVel
{
    /// <summary>
    /// DEPRECATED
    /// </summary>
    public class QueryChangeDefinition
    {
        /// <summary>
        /// Id reads -1 until assigned.
        /// </summary>
        private int _id = -1;

        [JsonProperty("id")]
        public int Id
        {
            get { return this._id; }
            set { this._id = value; }
        }
     
        [JsonProperty("text")]
        public string Name { get; set; }
        public int Order { get; set; }
    }
}
