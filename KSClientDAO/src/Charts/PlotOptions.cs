using Newtonsoft.Json;

namespace KSClientDAO.Charts
{
    /// <summary>
    /// Holds the options of the one chart type in use. They are written under the key
    /// "chartBase", which the builders then rename to the chart type ("column", "bar", "pie").
    /// </summary>
    public class PlotOptions
    {
        [JsonProperty("chartBase")]
        public ChartBase ChartBase { get; set; }
    }
}
