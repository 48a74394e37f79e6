/*
 * Column-specific plot options. ColumnBuilder leaves them at their defaults: point selection off,
 * no cursor, depth 0, and a new DataLabels instance.
 */
using Newtonsoft.Json;

namespace KSClientDAO.Charts
{
    public class Column : ChartBase
    {
        [JsonProperty("allowPointSelect")]
        public bool AllowPointSelect { get; set; }

        [JsonProperty("cursor")]
        public string Cursor { get; set; }

        [JsonProperty("depth")]
        public int Depth { get; set; }

        [JsonProperty("dataLabels")]
        public DataLabels DataLabels { get; set; }
            = new DataLabels();
    }
}
