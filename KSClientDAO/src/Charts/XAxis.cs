using Newtonsoft.Json;
using System.Collections.Generic;

namespace KSClientDAO.Charts
{
    /// <summary>
    /// The category axis: its title and one category label per data point.
    /// </summary>
    public class XAxis
    {
        [JsonProperty("title")]
        public Title Title { get; set; } = new Title();

        [JsonProperty("categories")]
        public List<string> Categories { get; set; } = new List<string>();
    }
}
