/*
 * Models chart settings serialized to JSON under lowercase names: a chart type that defaults to
 * line, and a block of 3D options.
 */
using Newtonsoft.Json;
using System;

namespace KSClientDAO.Charts
{
    public class Chart
    {
        [JsonProperty("type")]
        public string Type { get; set; } = "line";
        [JsonProperty("options3d")]
        public Options3d Option3D { get; set; } = new Options3d();
    }

    public class Options3d
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
        [JsonProperty("alpha")]
        public int Alpha { get; set; }
        [JsonProperty("beta")]
        public int Beta { get; set; }
    }
}
