/*
 * Renders a batch of pending reports for one application, one report at a time, and writes each
 * outcome back through ReportDAO. RenderReport walks the list until it ends or cancellation is
 * requested. CreateReportOutput picks a chart, SSRS or Crystal executor by report type and records
 * success or failure on the report. UpdateStatus stamps and persists that result. KSReportModule
 * creates a fresh instance inside each task it starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KSClientDAO.ReportExecutor;
using KSConnectionsConfiguration;
using KSContracts;
using KSCrystalReportExecutor;
using KSDAO;
using MitaVel;
namespace KSReport
{
    class AppReportExecutor
    {
        private IKSLogger _logger;
        private readonly string _className;
        private ReportDAO _reportDAO;
        /// <summary>
        /// Replaced for every report in CreateReportOutput, so it only holds the executor of the
        /// report being rendered.
        /// </summary>
        private IReportExecutor _reportExecutor;

        internal AppReportExecutor(IKSLogger logger)
        {
            _className = "AppReportExecutor";
            _reportDAO = new ReportDAO(logger);
            _logger = logger;
        }

        /// <summary>
        /// appId is only passed in here; the reports are rendered in list order and null entries
        /// are skipped.
        /// </summary>
        internal void RenderReport(int appId, List<KSOutReport> reportList, System.Threading.CancellationToken token)
        {
            string methodName = "RenderReport";
            try
            {
                _logger.Info(_className, methodName, String.Format("Total pending reports: {0}", reportList.Count()));
                foreach (KSOutReport report in reportList)
                {
                    // Checked before each report, so a report that has already started rendering
                    // finishes, and the rest of the list is left pending.
                    if (token.IsCancellationRequested)
                    {
                        _logger.Info(_className, methodName, "cancellation of task has been requested");
                        break;
                    }
                    if (report != null)
                    {
                        CreateReportOutput(report);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception that escapes here ends the loop, so the remaining reports in this
                // batch are not rendered in this run.
                _logger.Error(_className, methodName, ex);
            }           
        }

        private void CreateReportOutput(KSOutReport report)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            _logger.EntryMessage(_className, methodName);          
            try
            {
                // Counted before rendering, so a failed attempt also counts toward the
                // ReportMaxAttempts limit that KSReportModule passes to GetListOfReports.
                report.SendAttempts++;
                _logger.Info(_className, methodName,
                                String.Format("Application: {0} - {1}, Event Id: {2}, Report Id: {3} , Report Name: {4} , Report Print Name: {5} , Type: {6:F} , Attempts: {7}", report.Application.Id, report.Application.Description, report.Section_Id, report.Id, report.ReportDetails.Description, report.PrintFileName,
                                report.ReportDetails.ReportType, report.SendAttempts));

                _logger.Info(_className, methodName, String.Format("Report Id: {0} | Attempts: {1}", report.Id, report.SendAttempts));
                // The static logger is set before Instance is used, so the shared holder logs
                // through this executor's logger.
                ConnectionsHolder.Logger = _logger;
                // Any exception thrown by this check skips rendering and goes to the failure path
                // below.
                ConnectionsHolder.Instance.ValidateNumberOfConnections(report.ReportConnection, ConnectionsHolder.OperationType.Report);    
                // Charts and SSRS get their own executors; every other report type falls through
                // to Crystal.
                if (report.ReportDetails.ReportType == KSReportDefinitionBase.ReportTypes.Charts)
                {
                    _reportExecutor = new ChartReportExecutor(_logger);
                }
                else if (report.ReportDetails.ReportType == KSReportDefinitionBase.ReportTypes.SSRS)
                {
                    _reportExecutor = new SSRSReportExecutor(_logger);
                }
                else
                {
                    _reportExecutor = new CrystalReportExecutor(_logger);
                }
                _logger.Info(_className, methodName, "Application Name: " + report.Application.Description);
                
                _reportExecutor.CreateOutput(report);
                report.Status = 0;//success
                report.Description = "Success";
                // UpdateStatus catches its own errors, so a failed database write here does not
                // turn a rendered report into a failure.
                UpdateStatus(report);


            }
            catch (Exception ex)
            {
                // Status -1 and the exception message are stored so the failure is recorded in the
                // database with its cause.
                report.Status = -1;//failure;
                report.Description = ex.Message;
                UpdateStatus(report);
                _logger.Error(_className, methodName, ex);
            }
            _logger.ExitMessage(_className, methodName);
        }

        private void UpdateStatus(KSOutReport report)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            _logger.EntryMessage(_className, methodName);           
            try
            {
                // Stamps local time and the "R" marker before the DAO call, so the database row
                // records this update.
                report.ModifiedDate = DateTime.Now;
                report.ModifiedBy = "R";
                _reportDAO.UpdateReportStatus(report);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            _logger.ExitMessage(_className, methodName);
        }
    }
}
