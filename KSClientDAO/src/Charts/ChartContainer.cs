/*
 * Root object serialized to chart JSON, with lowercase keys set by JsonProperty.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace KSClientDAO.Charts
{
    public class ChartContainer
    {
        [JsonProperty("chart")]
        public Chart Chart { get; set; } = new Chart();

        [JsonProperty("title")]
        public Title Title { get; set; } = new Title();

        /// <summary>
        /// XAxis and YAxis start null, unlike the other members, so a builder must create them
        /// before setting their titles.
        /// </summary>
        [JsonProperty("xAxis")]
        public XAxis XAxis { get; set; }

        [JsonProperty("yAxis")]
        public YAxis YAxis { get; set; }

        [JsonProperty("plotOptions")]
        public PlotOptions PlotOptions { get; set; } = new PlotOptions();

        [JsonProperty("series")]
        public List<Series> Series { get; set; } = new List<Series>();
    }
}
