/*
 * Builds column or bar chart JSON from a query whose first column holds category labels and whose
 * second column holds the values. BuildChart parses the parameter string, runs the query, and
 * fills parallel category and data lists row by row. It then assembles a ChartContainer with a
 * title, axis labels and one series, and serializes it.
 */
using KSContracts;
using MitaVel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;

namespace KSClientDAO.Charts
{
    public class ColumnBuilder : ChartBuilder
    {
        private Query _query;
        private string _chartParameters;

        public ColumnBuilder(Query query, string chartParameters, IKSLogger logger) : base(logger)
        {
            _className = "ColumnBuilder";
            _query = query;
            _chartParameters = chartParameters;
        }

        public override string BuildChart()
        {
            string method = "BuilColumnChart";
            _logger.EntryMessage(_className, method);
            string output = string.Empty;

            try
            {
                ChartParameters chartParameters = ParseToChartParameters(_chartParameters);
                DataTable schemaTable = ExecuteQuery(_query);
                // The parameters must include Type. For example, "Column" becomes "column", which
                // is used both as chart.type and as the plot options key.
                string type = chartParameters.Type.ToString().ToLower();

                List<object> datapoints = new List<object>();
                List<string> categories = new List<string>();

                //iterates rows
                for (int i = 0; i < schemaTable.Rows.Count; i++)
                {
                    // The result must have at least two columns. Values stay as raw objects, so
                    // the serializer writes them with their own types.
                    object serieValue = schemaTable.Rows[i][1];
                    // A DBNull category becomes empty text; other types are converted to text.
                    string category = Convert.ToString(schemaTable.Rows[i][0]);

                    // Both lists grow together, so the i-th category labels the i-th data point.
                    datapoints.Add(serieValue);
                    categories.Add(category);
                }

                //builds the chart
                ChartContainer container = new ChartContainer()
                {
                    Chart =
                    {
                        Type = type,
                    }
                };
                //builds the column
                Column column = new Column();
                // This object holds the type-specific options, and its serialized key is renamed
                // to the chart type after serialization.
                container.PlotOptions.ChartBase = column;
                //builds the title
                container.Title.Text = chartParameters.Title;
                //builds the XAxis
                container.XAxis = new XAxis();
                container.XAxis.Title.Text = chartParameters.XAxis;
                container.XAxis.Categories = categories;
                //builds the YAxis
                container.YAxis = new YAxis();
                container.YAxis.Title.Text = chartParameters.YAxis;
                //assignment the column as chart type
                container.PlotOptions.ChartBase = column;
                //build serie with column's type
                Series serie = new Series();
                // Multicolor maps to ColorByPoint, and the series takes the chart title as its
                // name.
                serie.ColorByPoint = chartParameters.Multicolor;
                serie.Data = datapoints;
                serie.Name = chartParameters.Title;
                container.Series.Add(serie);

                output = JsonConvert.SerializeObject(container);
                // This is a plain text replace over the whole JSON, so every occurrence of
                // "chartBase", such as the plot options key, becomes the type, for example
                // "column".
                output = output.Replace("chartBase", type);//shows the real type
                _logger.Info(_className, method, "The chart '" + type +"' was created succesfully.");
            }
            catch (Exception ex)
            {
                _logger.Error(_className, method, ex);
                throw ex;
            }
            _logger.ExitMessage(_className, method);
            return output;
        }
    }
}
