/*
 * Chooses the chart builder for a parameter string by reading its chart type and mapping it to a
 * concrete ChartBuilder.
 */
using KSContracts;
using KSDAO;
using MitaVel;
using System;

namespace KSClientDAO.Charts
{
    public static class ChartBuilderFactory
    {
        public static ChartBuilder CreateChartBuilder(Query query, string chartParameters, IKSLogger logger)
        {
            //extracts the chart type: bar, line, pie etc.
            string chartType = GetChartType(chartParameters);
            ChartBuilder chartBuilder = null;

            // A null or empty type yields a null builder, as does any enum member without a case
            // below, so callers must check for null.
            if (!string.IsNullOrEmpty(chartType))
            {
                // Enum.Parse is case-sensitive here and throws ArgumentException for a name that
                // is not a ChartType member.
                switch ((ChartType)Enum.Parse(typeof(ChartType), chartType))
                {
                    // Bar charts share ColumnBuilder, which writes the parsed type, such as "bar",
                    // into the JSON itself.
                    case ChartType.Bar:
                        chartBuilder = new ColumnBuilder(query, chartParameters, logger);
                        break;

                    case ChartType.Column:
                        chartBuilder = new ColumnBuilder(query, chartParameters, logger);
                        break;

                    case ChartType.Pie:
                        chartBuilder = new PieBuilder(query, chartParameters, logger);
                        break;
                        //Take in mind: lines, areas, scatters and gauges are not supported.
                }
            }

            return chartBuilder;
        }

        private static string GetChartType(string chartParameters)
        {
            return UtilityDAO.GetChartType(chartParameters);
        }
    }
}
