/*
 * Serves POST endpoints under "appEvents" that list, delete and render charts stored as report
 * definitions, and gather query data for charting. Each action logs entry and exit around a call
 * into a data-access object or chart builder. ReportDAO is created once per controller instance in
 * the constructor, while the query-information action creates its own QueriesDAO. Failures while
 * listing, deleting or building are logged and rethrown as HTTP error responses carrying the
 * exception message, whereas the query-information action logs failures and still returns what it
 * gathered.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using KSContracts;
using MitaVel;
using KSLogger;
using KSClientDAO.Charts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using KSDAO;

namespace DataWebApi.Controllers.EventDesigner.AppEvents
{
    [RoutePrefix("appEvents")]
    public class ChartController : BaseController
    {
        /// <summary>
        /// Built in the constructor with the inherited logger, so it lives as long as the
        /// controller instance; the list and delete actions use it.
        /// </summary>
        private ReportDAO dao;

        public ChartController()
        {
            // Every logger call in this class passes className first, so entries are tagged
            // "ChartController".
            className = GetType().Name;
            dao = new ReportDAO(logger);
        }

        [Route("getListOfCharts")]
        [HttpPost]
        public IHttpActionResult GetListOfCharts(KS_Application app)
        {
            string methodBase = "GetListOfCharts";
            List<KSReportDefinitionBase> lstReportDefBase = null;
            try
            {
                logger.EntryMessage(className, methodBase);
                // With both flags false the DAO is asked for the definitions without report
                // linkages or deliverables.
                bool includeReportLinkages = false;
                bool includedDeliverables = false;
                lstReportDefBase = dao.GetListOfReportDefinitions(app, includeReportLinkages, includedDeliverables);

            }
            catch (Exception ex)
            {
                logger.Error(className, methodBase, ex);
                // Any failure becomes a 500 whose body is the exception message; the finally block
                // still logs the exit before the response leaves.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message)) });
            }
            finally
            {
                logger.ExitMessage(className, methodBase);
            }
            return Ok(lstReportDefBase);
        }

        [Route("deleteChart")]
        [HttpPost]
        public IHttpActionResult DeleteChart(KSReportDetails report)
        {
            string methodBase = "DeleteChart";

            int result = -1;
            try
            {
                logger.EntryMessage(className, methodBase);
                result = dao.DeleteReport(report);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodBase, ex);
                // Delete failures are reported as 404, not 500, with the exception message as the
                // body.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent(string.Format(ex.Message)) });
            }
            finally
            {
                logger.ExitMessage(className, methodBase);
            }
            // The value from DeleteReport is passed back to the client unchanged.
            return Ok(result);
        }


        [Route("getChart")]
        [HttpPost]
        public IHttpActionResult GetChart([FromBody] JObject chartObject)
        {
            string methodBase = "GetChart";
            string json;
            Query query;

            try
            {
                logger.EntryMessage(className, methodBase);
                // Reading the JObject as dynamic lets chart.query and chart.parameters address
                // JSON properties by name; a missing or unconvertible property throws, and the
                // catch turns that into a 404.
                dynamic chart = chartObject;
                query = chart.query.ToObject<Query>();

                string parameterValue = chart.parameters.ToObject<string>();
                logger.EntryMessage(className, methodBase);
                // The factory returns a builder for this query and parameter string, and
                // BuildChart produces the string that Ok sends back.
                json = ChartBuilderFactory.CreateChartBuilder(query, parameterValue , logger).BuildChart();

            }
            catch (Exception ex)
            {
                logger.Error(className, methodBase, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent(string.Format(ex.Message)) });
            }
            finally
            {
                logger.ExitMessage(className, methodBase);
            }
            return Ok(json);
        }
        [Route("getQueryInformationToChart")]
        [HttpPost]
        public IHttpActionResult GetAllChartInformation([FromBody] JObject chartObject)
        {
            string methodBase = "GetAllChartInformation";
            logger.EntryMessage(className, methodBase);
            dynamic chart = chartObject;
            // These reads and Convert.ToInt32 run before any try block, so exceptions from them
            // leave the action without the logging below.
            KS_Application app = chart.application.ToObject<KS_Application>();
            string queryId = chart.queryId.ToObject<string>();
            QueriesDAO queriesDAO = new QueriesDAO(logger);
            List<Query> lstQueries = new List<Query>();
            Query queryToFind = null;
            // Converts the queryId text, for example "42" to 42, for comparison with Query.Id; a
            // null queryId gives 0.
            int matchingId = Convert.ToInt32(queryId);
            // This empty Query is what gets returned when the details cannot be loaded.
            Query queryDetails = new Query();

            try
            {
                lstQueries = queriesDAO.GetListOfQueries(app);
                // With no queries the details lookup is skipped and queryDetails stays empty.
                if (lstQueries.Count > 0)
                {                   
                    try
                    {
                        // Find yields null when no query has the id, and that null goes to
                        // GetQueryDetails; any exception here is logged and the empty Query kept.
                        queryToFind = lstQueries.Find(item => item.Id == matchingId);
                        queryDetails = queriesDAO.GetQueryDetails(queryToFind);
                    }
                    catch(Exception ex)
                    {
                        logger.Error(className, methodBase, ex.ToString());
                    }
                }              

            }
            catch (Exception e)
            {

                // A failure while listing is logged and the action carries on, returning the
                // initial empty list.
                logger.Error(className, methodBase, e.ToString());

            }

            logger.ExitMessage(className, methodBase);
            var jsonQueries = JsonConvert.SerializeObject(lstQueries);
            var jsonQueryDetails = JsonConvert.SerializeObject(queryDetails);

            // Each property holds a serialized JSON string rather than a nested object, so the
            // client receives {"QueryDetails":"{...}","Queries":"[...]"} and must parse each value
            // again.
            var concatJsonS = new JObject(
                       new JProperty("QueryDetails", jsonQueryDetails),
                       new JProperty("Queries", jsonQueries));

            return Ok(concatJsonS);
        }
    }
}
