using KSClientDAO.Charts;
using KSContracts;
using KSContracts.KSDAO;
using KSDAO;
using MitaVel;
using System;
using System.Drawing.Imaging;
using System.IO;

namespace KSReport
{
    /// <summary>
    /// Produces a chart report: runs the chart's query through the KSClientDAO.Charts builder its
    /// parameters name (column, bar or pie) and writes the chart as a PNG, JPEG or SVG file at the
    /// report's print file name. A chart report names its query by id in its file spec.
    /// </summary>
    public class ChartReportExecutor : IReportExecutor
    {
        private readonly string _className;
        private readonly IKSLogger _logger;
        private readonly IQueriesDAO _queriesDao;

        public ChartReportExecutor(IKSLogger logger) : this(logger, new QueriesDAO(logger))
        {
        }

        public ChartReportExecutor(IKSLogger logger, IQueriesDAO queriesDao)
        {
            _className = "ChartReportExecutor";
            _logger = logger;
            _queriesDao = queriesDao;
        }

        /// <summary>Builds the chart from the live query data and renders it; any failure throws.</summary>
        public void CreateOutput(KSOutReport report)
        {
            const string methodName = "CreateOutput";
            _logger.EntryMessage(_className, methodName);
            KSReportDetails details = report.ReportDetails;
            int queryId;
            if (!int.TryParse(details.FileSpec, out queryId) || queryId <= 0)
            {
                throw new InvalidOperationException("The chart report '" + details.Name + "' names no query (file spec '" + details.FileSpec + "').");
            }

            Query query = _queriesDao.GetQueryDetails(new Query { Id = queryId });
            ChartBuilder builder = ChartBuilderFactory.CreateChartBuilder(query, details.ChartParameters, _logger);
            if (builder == null)
            {
                throw new NotSupportedException("The chart type '" + UtilityDAO.GetChartType(details.ChartParameters ?? string.Empty) + "' of report '" + details.Name + "' cannot be rendered.");
            }

            _logger.Info(_className, methodName, "Report Output Format: " + details.OutputFormat + ", Report Output File Path: " + report.PrintFileName);
            RenderReport(report, builder.BuildChart());
            _logger.ExitMessage(_className, methodName);
        }

        /// <summary>
        /// Writes the chart JSON (rpt) to report.PrintFileName in the report's output format:
        /// PNG, JPG or SVG. Other formats are not available for charts and throw.
        /// </summary>
        public void RenderReport(KSOutReport report, object rpt)
        {
            const string methodName = "RenderReport";
            _logger.EntryMessage(_className, methodName);
            ChartDrawing drawing = ChartDrawing.FromJson((string)rpt);
            KSReportDefinitionBase.ReportFormatEnum format = report.ReportDetails.OutputFormat;
            switch (format)
            {
                case KSReportDefinitionBase.ReportFormatEnum.SVG:
                    File.WriteAllText(report.PrintFileName, drawing.ToSvg());
                    break;
                case KSReportDefinitionBase.ReportFormatEnum.PNG:
                    drawing.SaveImage(report.PrintFileName, ImageFormat.Png);
                    break;
                case KSReportDefinitionBase.ReportFormatEnum.JPG:
                    drawing.SaveImage(report.PrintFileName, ImageFormat.Jpeg);
                    break;
                default:
                    throw new NotSupportedException("The output format " + format + " is not available for chart reports; use PNG, JPG or SVG.");
            }
            _logger.Info(_className, methodName, "Exported Chart: " + report.PrintFileName);
            _logger.ExitMessage(_className, methodName);
        }
    }
}
