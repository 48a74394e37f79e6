using Newtonsoft.Json;
using System.Collections.Generic;

namespace KSClientDAO.Charts
{
    /// <summary>
    /// One data series: its name, its points in row order and whether each point is coloured on
    /// its own.
    /// </summary>
    public class Series
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("colorByPoint")]
        public bool ColorByPoint { get; set; }

        [JsonProperty("data")]
        public List<object> Data { get; set; } = new List<object>();
    }
}
