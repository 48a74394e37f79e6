using Newtonsoft.Json;

namespace KSClientDAO.Charts
{
    /// <summary>
    /// The labels drawn on the points. Off unless a builder enables them; Format is left out of
    /// the JSON while unset, so the front end's default label is used.
    /// </summary>
    public class DataLabels
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("format", NullValueHandling = NullValueHandling.Ignore)]
        public string Format { get; set; }
    }
}
