/*
 * Serves report-generation monitoring data: three POST actions return pending, completed and error
 * records for a user and a date range, and a fourth deletes records by id. Every action logs
 * entry, calls the shared ReportDAO in a try block, logs exit in finally and turns any exception
 * into a 500 response carrying the exception message. The KSAuthorization filter applies to every
 * action of the class.
 */
using KSContracts;
using KSDAO;
using DataWebApi.KSAPIFilters;
using MitaVel;
using KSLogger;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace DataWebApi.Controllers.Monitor
{
    /// <summary>
    /// ReportGeneration Controller
    /// </summary>
    [RoutePrefix("reportGeneration")]
    [KSAuthorization]
    public class ReportGenerationController : ApiController
    {
        /// <summary>
        /// Logger passed into ReportDAO, so the DAO and the controller write to the same named log.
        /// </summary>
        private readonly KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
        /// <summary>
        /// One ReportDAO per controller instance, shared by all four actions.
        /// </summary>
        private readonly ReportDAO _dao;
        private readonly string className;

        /// <summary>
        /// To call constructor of ReportGenerationController
        /// </summary>
        public ReportGenerationController()
        {
            _dao = new ReportDAO(logger);
            className = this.GetType().Name;
        }

        /// <summary>
        /// To get Pending Report Generation
        /// </summary>
        /// <param name="startDate">Start Date</param>
        /// <param name="endDate">End Date</param>
        /// <param name="request">HttpRequestMessage</param>
        /// <param name="user">User</param>
        [Route("getPendingReportGeneration")]
        [HttpPost]        
        public IHttpActionResult GetPendingReportGeneration([FromUri] DateTime startDate, [FromUri] DateTime endDate, HttpRequestMessage request, [FromBody] MitaVel.KSUser user)
        {
            string name = "GetPendingReportGeneration"; logger.EntryMessage(className, name);
            List<KSReportGeneration> KSReportGeneration;
            try
            {
                // Only the date part of each bound DateTime is passed, so times are dropped: a
                // start of 14:30 becomes midnight of that day. The user comes from the body; if it
                // is absent, user.Id throws inside the try and the caller gets a 500.
                KSReportGeneration = _dao.GetMonitorPendingReportGeneration(user.Id, startDate.Date, endDate.Date);
            }
            catch (Exception ex)
            {
                logger.Error(className, name, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent((string.Format(ex.Message))) });
            }
            finally { logger.ExitMessage(className, name); }
            // Reached only when the DAO call returned, since every failure path throws.
            return Ok(KSReportGeneration);
        }

        /// <summary>
        /// To get Completed Report Generation
        /// </summary>
        /// <param name="startDate">Start Date</param>
        /// <param name="endDate">End Date</param>
        /// <param name="request">HttpRequestMessage</param>
        /// <param name="user">User</param>
        [Route("getCompletedReportGeneration")]
        [HttpPost]        
        public IHttpActionResult GetCompletedReportGeneration([FromUri] DateTime startDate, [FromUri] DateTime endDate, HttpRequestMessage request, [FromBody] MitaVel.KSUser user)
        {
            string name = "GetCompletedReportGeneration"; logger.EntryMessage(className, name);
            List<KSReportGeneration> KSReportGeneration;
            try
            {
                // The same day truncation and user rules as the pending query apply, with
                // completed records asked of the DAO.
                KSReportGeneration = _dao.GetMonitorCompletedReportGeneration(user.Id, startDate.Date, endDate.Date);
            }
            catch (Exception ex)
            {
                logger.Error(className, name, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent((string.Format(ex.Message))) });
            }
            finally { logger.ExitMessage(className, name); }
            return Ok(KSReportGeneration);
        }

        /// <summary>
        /// To get Error Report Generation
        /// </summary>
        /// <param name="startDate">Start Date</param>
        /// <param name="endDate">End Date</param>
        /// <param name="request">HttpRequestMessage</param>
        /// <param name="user">User</param>
        [Route("getErrorReportGeneration")]
        [HttpPost]        
        public IHttpActionResult GetErrorReportGeneration([FromUri] DateTime startDate, [FromUri] DateTime endDate, HttpRequestMessage request, [FromBody] MitaVel.KSUser user)
        {
            string name = "GetErrorReportGeneration"; logger.EntryMessage(className, name);
            List<KSReportGeneration> KSReportGeneration;
            try
            {
                // Same shape for error records: the user id from the body and the two
                // day-truncated bounds go straight to the DAO.
                KSReportGeneration = _dao.GetMonitorErrorReportGeneration(user.Id, startDate.Date, endDate.Date);
            }
            catch (Exception ex)
            {
                logger.Error(className, name, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent((string.Format(ex.Message))) });
            }
            finally { logger.ExitMessage(className, name); }
            return Ok(KSReportGeneration);
        }

        /// <summary>
        /// To Delete Report Generation Records
        /// </summary>
        /// <param name="jObject">jObject</param>
        [Route("deleteReportGenerationRecords")]
        [HttpPost]
        public IHttpActionResult DeleteReportGenerationRecords(JObject jObject)
        {
            string name = "DeleteWebcastDeliveryRecords."; logger.EntryMessage(className, name);
            int returnValue = -1;

            try
            {               
                dynamic receivedData = jObject;
                // idsToDelete is read as one string and passed on unchanged, so how it is split
                // into ids is up to DeleteReportGenerationRecords. A body without that property
                // throws inside the try and produces a 500.
                string idsToDelete = receivedData.idsToDelete.ToObject<string>();
                returnValue = _dao.DeleteReportGenerationRecords(idsToDelete);
            }
            catch (Exception ex)
            {
                logger.Error(className, name, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent((string.Format(ex.Message))) });
            }
            finally { logger.ExitMessage(className, name); }
            // Returns the DAO's integer result; the -1 start value is never sent, since any
            // failure ends in an exception.
            return Ok(returnValue);
        }
    }
}
