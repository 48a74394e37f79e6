/*
 * Pie-specific plot options with inner size and legend flags. Numeric and flag members default to
 * 0 and false, while DataLabels starts as a new instance rather than null.
 */
using Newtonsoft.Json;

namespace KSClientDAO.Charts
{
    public class Pie : ChartBase
    {
        [JsonProperty("allowPointSelect")]
        public bool AllowPointSelect { get; set; }

        [JsonProperty("cursor")]
        public string Cursor { get; set; }

        [JsonProperty("depth")]
        public int Depth { get; set; }

        [JsonProperty("innerSize")]
        public int InnerSize { get; set; }

        [JsonProperty("showInLegend")]
        public bool ShowInLegend { get; set; }

        [JsonProperty("dataLabels")]
        public DataLabels DataLabels { get; set; }
            = new DataLabels();
    }
}
