using KSContracts;
using MitaVel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;

namespace KSClientDAO.Charts
{
    /// <summary>
    /// Builds a pie chart from a query whose first column is the slice name and whose second
    /// column is the slice value. A pie has no axes, so XAxis and YAxis stay null.
    /// </summary>
    public class PieBuilder : ChartBuilder
    {
        private Query _query;
        private string _chartParameters;

        public PieBuilder(Query query, string chartParameters, IKSLogger logger) : base(logger)
        {
            _className = "PieBuilder";
            _query = query;
            _chartParameters = chartParameters;
        }

        public override string BuildChart()
        {
            string method = "BuildPieChart";
            _logger.EntryMessage(_className, method);
            string output = string.Empty;

            try
            {
                ChartParameters chartParameters = ParseToChartParameters(_chartParameters);
                DataTable schemaTable = ExecuteQuery(_query);
                string type = chartParameters.Type.ToString().ToLower();

                // One point per row, named by column 0 and sized by column 1.
                List<object> datapoints = new List<object>();
                for (int i = 0; i < schemaTable.Rows.Count; i++)
                {
                    datapoints.Add(new PiePoint
                    {
                        Name = Convert.ToString(schemaTable.Rows[i][0]),
                        Y = schemaTable.Rows[i][1]
                    });
                }

                ChartContainer container = new ChartContainer()
                {
                    Chart =
                    {
                        Type = type,
                    }
                };
                // Slices are named in the legend and labelled on the chart.
                Pie pie = new Pie();
                pie.ShowInLegend = true;
                pie.DataLabels.Enabled = true;
                container.PlotOptions.ChartBase = pie;
                container.Title.Text = chartParameters.Title;

                // Every slice of a pie gets its own colour.
                Series serie = new Series();
                serie.ColorByPoint = true;
                serie.Data = datapoints;
                serie.Name = chartParameters.Title;
                container.Series.Add(serie);

                output = JsonConvert.SerializeObject(container);
                // As in ColumnBuilder, the generic "chartBase" key becomes the chart type.
                output = output.Replace("chartBase", type);
                _logger.Info(_className, method, "The chart '" + type + "' was created succesfully.");
            }
            catch (Exception ex)
            {
                _logger.Error(_className, method, ex);
                throw ex;
            }
            _logger.ExitMessage(_className, method);
            return output;
        }

        /// <summary>
        /// A named pie slice, written as {"name": ..., "y": ...}.
        /// </summary>
        private class PiePoint
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("y")]
            public object Y { get; set; }
        }
    }
}
