/*
 * Exposes POST actions under the appEvents prefix, behind the KSAuthorization filter, for managing
 * report definitions (Crystal, SSRS and chart), SSRS report server entries and Crystal subreports.
 * Most actions pass their body straight to one ReportDAO call, or to a Crystal or SSRS executor
 * created for that request, and return the result with Ok. SaveReport combines both. It first
 * reads the report's parameters from the report file or report server, then saves the definition,
 * and finally saves or deletes subreports depending on the report type and the
 * KeepReportConnection flag. Every action logs entry inside the try block and exit in finally.
 * Failures become HttpResponseException with the exception message as the body: status 404 for the
 * two delete actions and 500 for the others.
 */
namespace DataWebApi.Controllers.EventDesigner.AppEvents
{
    using DataWebApi.KSAPIFilters;
    using KSClientDAO.ReportExecutor;
    using KSDAO;
    using MitaVel;
    using KSLogger;
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Web.Http;

    [RoutePrefix("appEvents")]
    [KSAuthorization]
    public class ReportController : ApiController
    {
        private string className;

        private KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
        /// <summary>
        /// One DAO per controller instance, built with the shared logger and used by every action
        /// except the executor-only GetSSRSreports and GetSubReports.
        /// </summary>
        private ReportDAO _reportDAO;

        public ReportController()
        {
            this.className = GetType().Name;
            _reportDAO = new ReportDAO(logger);
        }

        [HttpPost]
        [Route("getListOfReports")]
        public IHttpActionResult GetListOfReports(KS_Application app)
        {
            String methodName = "GetListOfReports";

            List<KSReportDefinitionBase> reports = null;
            try
            {
                logger.EntryMessage(this.className, methodName);
                // This flag pair selects report definitions and leaves out charts.
                // GetAllReportsCharts passes the opposite pair to the same DAO method.
                var isChart = false;
                var isReports = true;
                reports = _reportDAO.GetListOfReportDefinitions(app, isChart, isReports);
            }
            catch (Exception e)
            {
                logger.Error(this.className, methodName, e);

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(e.Message + ""))
                });
            }
            finally
            {
                logger.ExitMessage(this.className, methodName);

            }

            return Ok(reports);
        }

        [HttpPost]
        [Route("getListOfSSRS")]
        public IHttpActionResult GetListOfSSRS(KS_Application app)
        {
            String methodName = "GetListOfSSRS";

            List<KSReportServerDetails> reportService = new List<KSReportServerDetails>();
            try
            {
                logger.EntryMessage(this.className, methodName);
                
                
                // Passes null to the same lookup that SaveReport calls with a specific server id.
                reportService = _reportDAO.GetReportServerDetails(null);
            }
            catch (Exception e)
            {
                logger.Error(this.className, methodName, e);

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(e.Message + ""))
                });
            }
            finally
            {
                logger.ExitMessage(this.className, methodName);

            }

            return Ok(reportService);
        }
        [HttpPost]
        [Route("getListOfSSRSByUser")]
        public IHttpActionResult GetListOfSSRSByUser(KSUser user)
        {
            String methodName = "GetListOfSSRSByUser";

            List<KSReportServerDetails> reportService = new List<KSReportServerDetails>();
            try
            {
                logger.EntryMessage(this.className, methodName);
                // The same user object is passed as both arguments of the DAO call.
                reportService = _reportDAO.GetSSRSLocationsForKSUser(user, user);

            }
            catch (Exception e)
            {
                logger.Error(this.className, methodName, e);

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(e.Message + ""))
                });
            }
            finally
            {
                logger.ExitMessage(this.className, methodName);

            }

            return Ok(reportService);
        }
        [HttpPost]

        [Route("getSSRSreports")]
        public IHttpActionResult GetSSRSreports(KSReportDetails reportService)
        {
            String methodName = "GetSSRSreports";

            List<string> reports = new List<string>();
            try
            {
                logger.EntryMessage(this.className, methodName);

                // A new executor is created per request; the report list comes from the server
                // described by the posted KSReportDetails.
                var ssrsExecutor = new SSRSReportExecutor(logger);
                reports = ssrsExecutor.GetSSRSreports(reportService);
            }
            catch (Exception e)
            {
                logger.Error(this.className, methodName, e);

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(e.Message + ""))
                });
            }
            finally
            {
                logger.ExitMessage(this.className, methodName);

            }

            return Ok(reports);
        }


        [HttpPost]
        [Route("saveReportServerDetails")]
        public IHttpActionResult SaveReportServerDetails(KSReportServerDetails report)
        {
            String methodName = "SaveReportServerDetails";

            int id = -1;
            try
            {
                logger.EntryMessage(this.className, methodName);
                // ModifiedDate is always stamped with the web server's local time. CreateDate is
                // stamped only for new entries, so an existing entry keeps the CreateDate the
                // client sent back. A null body throws here and becomes a 500.
                report.ModifiedDate = DateTime.Now;
                report.CreateDate = report.IsNew ? DateTime.Now : report.CreateDate;
                // On success the DAO's id is returned; every failure throws, so the initial -1 is
                // never sent.
                id = _reportDAO.SaveUpdateReportServerDetails(report);
            }
            catch (Exception e)
            {
                logger.Error(this.className, methodName, e);

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(e.Message + ""))
                });
            }
            finally
            {
                logger.ExitMessage(this.className, methodName);

            }

            return Ok(id);
        }

        [HttpPost]
        [Route("getReportDef")]
        public IHttpActionResult GetReportDef(KSReportDetails report)
        {
            String methodName = "GetReportDef";

            try
            {
                logger.EntryMessage(this.className, methodName);
                // The posted object is replaced by whatever the DAO returns, and a null result is
                // sent back as null with status 200.
                report = _reportDAO.GetReportDetails(report);
            }
            catch (Exception e)
            {
                logger.Error(this.className, methodName, e);

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(e.Message + ""))
                });
            }
            finally
            {
                logger.ExitMessage(this.className, methodName);

            }

            return Ok(report);
        }

        [HttpPost]
        [Route("saveReport")]
        public IHttpActionResult SaveReport(KSReportDetails report)
        {
            String methodName = "SaveReport";
            // Carries the saved report's id back to the client, plus an optional warning in Text.
            KSEntity result = new KSEntity();
            KSReportServerDetails rsd = new KSReportServerDetails();

            try
            {
                logger.EntryMessage(this.className, methodName);

                List<KSReportParameter> rparams = new List<KSReportParameter>();

                // The Crystal file path is checked on the web server's own file system. When the
                // file is reachable, its parameters replace the posted ReportParameters. Otherwise
                // the report is still saved with the posted parameters, and the client gets a
                // warning in result.Text.
                if (report.ReportType == KSReportDetails.ReportTypes.CrystalReport)
                {
                    if (System.IO.File.Exists(report.FileSpec))
                    {
                        var crystalExecutor = new KSCrystalReportExecutor.CrystalReportExecutor(logger);
                        rparams = crystalExecutor.ReadReportParametersFromReport(report);
                        report.ReportParameters = rparams;
                    }
                    else
                    {
                        result.Text = "Item is saved. \n The specified file path is either not accessible or the file does not exist in the folder.";
                    }
                }
                else if (report.ReportType == KSReportDetails.ReportTypes.SSRS)
                {
                    // Reloads the full server entry by the posted id and uses the first match, so
                    // that the executor gets complete connection details. If no entry matches,
                    // indexing [0] throws, the report is not saved, and the client gets a 500.
                    rsd = _reportDAO.GetReportServerDetails(report.ReportServerDetails.Id)[0];
                    report.ReportServerDetails = rsd;
                    var ssrsExecutor = new SSRSReportExecutor(logger);
                    rparams = ssrsExecutor.ReadReportParametersFromReport(report);
                    report.ReportParameters = rparams;
                }

                // Chart reports are saved with the chart parameters exactly as the client posted
                // them.
                if (report.ReportType == KSReportDetails.ReportTypes.Chart)
                {
                    report.ChartParameters = report.ChartParameters;
                }




                // The save runs for every report type, after any parameters have been read, so the
                // stored definition includes them.
                result.Id = _reportDAO.SaveReport(report);


                // Subreports are stored only when the save returned a non-negative id, the report
                // is Crystal and KeepReportConnection is set. Each subreport is linked to the new
                // id first. For example, saving an SSRS report with id 12 takes the else branch
                // and calls DeleteSubReport(12). A null SubReports list in the first branch throws
                // and becomes a 500.
                if (result.Id >= 0 && report.ReportType == KSReportDetails.ReportTypes.CrystalReport && report.KeepReportConnection)
                {
                    foreach (KSSubReport sr in report.SubReports)
                    {
                        sr.ReportId = result.Id;
                        _reportDAO.SaveSubReport(sr);
                    }


                }
                else
                {
                    // This also runs when the save returned a negative id, passing that id to
                    // DeleteSubReport.
                    _reportDAO.DeleteSubReport(result.Id);
                }


            }
            catch (Exception e)
            {
                logger.Error(this.className, methodName, e);

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(e.Message + ""))
                });
            }
            finally
            {
                logger.ExitMessage(this.className, methodName);

            }

            return Ok(result);
        }

        [HttpPost]
        [Route("SubReports")]
        public IHttpActionResult GetSubReports(KSReportDetails report)
        {
            String methodName = "GetSubReports";

            List<KSSubReport> result = new List<KSSubReport>();

            try
            {
                logger.EntryMessage(this.className, methodName);
                // If the file is missing or not reachable from the server, the action returns an
                // empty list with status 200, not an error.
                if (System.IO.File.Exists(report.FileSpec))
                {
                    var crystalExecutor = new KSCrystalReportExecutor.CrystalReportExecutor(logger);
                    result = crystalExecutor.ReadSubReportsFromReport(report);
                }


            }
            catch (Exception e)
            {
                logger.Error(this.className, methodName, e);

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(e.Message + ""))
                });
            }
            finally
            {
                logger.ExitMessage(this.className, methodName);

            }

            return Ok(result);
        }


        [HttpPost]
        [Route("deleteReport")]
        public IHttpActionResult DeleteReport(KSReportDetails report)
        {
            String methodName = "DeleteReport";
            int result = -1;
            try
            {
                logger.EntryMessage(this.className, methodName);
              

                result = _reportDAO.DeleteReport(report);

            }
            catch (Exception e)
            {
                logger.Error(this.className, methodName, e);

                // Any failure here, whatever its cause, is reported to the client as 404 Not
                // Found.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    Content = new StringContent(string.Format(e.Message + ""))
                });
            }
            finally
            {
                logger.ExitMessage(this.className, methodName);

            }

            return Ok(result);
        }

        [HttpPost]
        [Route("deleteReportServer")]
        public IHttpActionResult DeleteReportServer(KSReportServerDetails report)
        {
            String methodName = "DeleteReportServer";
            int result = -1;
            try
            {
                logger.EntryMessage(this.className, methodName);

                result = _reportDAO.DeleteReportServer(report);

            }
            catch (Exception e)
            {
                logger.Error(this.className, methodName, e);

                // As in DeleteReport, every exception is reported as 404 Not Found with the
                // message as the body.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    Content = new StringContent(string.Format(e.Message + ""))
                });
            }
            finally
            {
                logger.ExitMessage(this.className, methodName);

            }

            return Ok(result);

        }

        [HttpPost]
        [Route("getAllReportsCharts")]
        public IHttpActionResult GetAllReportsCharts(KS_Application app)
        {
            String methodName = "GetAllReportsCharts";

            List<KSReportDefinitionBase> reports = null;
            try
            {
                logger.EntryMessage(this.className, methodName);
                var isChart = true;
                var isReports = false;
                reports = _reportDAO.GetListOfReportDefinitions(app, isChart, isReports);
            }
            catch (Exception e)
            {
                logger.Error(this.className, methodName, e);

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(e.Message + ""))
                });
            }
            finally
            {
                logger.ExitMessage(this.className, methodName);

            }

            return Ok(reports);
        }

        [HttpPost]
        [Route("getSSRSReportServerList")]
        public IHttpActionResult GetSSRSReportsList(KS_Application app)
        {
            String methodName = "GetSSRSReportsList";

            List<KSReportServerDetails> reports = null;
            try
            {
                logger.EntryMessage(this.className, methodName);
                // Unlike GetListOfSSRS, this lookup is scoped by the posted application.
                reports = _reportDAO.GetListOfReportServerDefs(app);
            }
            catch (Exception e)
            {
                logger.Error(this.className, methodName, e);

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(e.Message + ""))
                });
            }
            finally
            {
                logger.ExitMessage(this.className, methodName);

            }

            return Ok(reports);
        }
    }

}
