/*
 * Chart definition: the shared report definition plus a chart type, defaulting to "".
 */
using Newtonsoft.Json;

namespace MitaVel
{
    public class KSChartDetails : KSReportDefinitionBase
    {
        [JsonProperty("type")]
        public string ChartType { get; set; } = "";
    }
}
