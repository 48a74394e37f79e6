/*
 * Exposes POST endpoints under the actionsTaken prefix that read and delete KSAction records
 * through ActionDAO. The three read endpoints differ only in the type string they pass to
 * getMonitorActionsByType. Each one binds a date range from the query string and a KSUser from the
 * body. The delete endpoint forwards an id string taken from a JSON body. Each failure is logged
 * and turned into a 500 response whose body is the exception message.
 */
using DataWebApi.KSAPIFilters;
using KSDAO;
using KSEnum;
using MitaVel;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace DataWebApi.Controllers.Monitor
{
    [RoutePrefix("actionsTaken")]
    [KSAuthorization]
    public class ActionTakenController : ApiController
    {
        /// <summary>
        /// Created in the constructor, and Web API builds a new controller for each request by
        /// default, so each request works with its own ActionDAO.
        /// </summary>
        private ActionDAO _dao;
        private KSLogger.KSLogger logger = KSLogger.KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
        private string className;

        public ActionTakenController()
        {
            // The logger field initializer runs before this constructor body, so the DAO receives
            // the already-initialized logger.
            _dao = new ActionDAO(logger);
            className = this.GetType().Name;
        }

        [Route("getPendingActionsTaken")]
        [HttpPost]
        public IHttpActionResult GetPendingActionsTaken([FromUri]DateTime startDate, [FromUri]DateTime endDate, HttpRequestMessage request, [FromBody]KSUser user)
        {
            string methodName = "GetPendingActionsTaken";
            logger.EntryMessage(className, methodName);

            List<KSAction> ActionsTakenRecords = new List<KSAction>();
            try
            {
                // Date drops the time of day, so a start of 14:30 reaches the DAO as midnight of
                // that day. A missing body leaves user null, so user.Id throws inside the try and
                // the request ends as a 500.
                ActionsTakenRecords = _dao.getMonitorActionsByType(user.Id, startDate.Date, endDate.Date, "pending");
            }
            catch (Exception error)
            {
                logger.Error(className, methodName, error.ToString());
                // Web API turns this exception into the response itself: status 500, with the raw
                // exception message as plain text content.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(error.Message)) });
            }
            // Reached only when the DAO call returned, and the list, which may be empty, is
            // serialized as the response body.
            return Ok(ActionsTakenRecords);
        }

        [Route("getCompletedActionsTaken")]
        [HttpPost]
        public IHttpActionResult GetCompletedActionsTaken([FromUri]DateTime startDate, [FromUri]DateTime endDate, HttpRequestMessage request, [FromBody]KSUser user)
        {
            string methodName = "GetCompletedActionTaken";
            logger.EntryMessage(className, methodName);

            List<KSAction> ActionsTakenRecords = new List<KSAction>();
            try
            {
                // This is the same query as the pending endpoint, with the completed type string
                // instead.
                ActionsTakenRecords = _dao.getMonitorActionsByType(user.Id, startDate.Date, endDate.Date, "completed");
            }
            catch (Exception error)
            {
                logger.Error(className, methodName, error.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(error.Message)) });
            }
            return Ok(ActionsTakenRecords);
        }

        [Route("getErrorActionsTaken")]
        [HttpPost]
        public IHttpActionResult GetErrorActionsTaken([FromUri]DateTime startDate, [FromUri]DateTime endDate, HttpRequestMessage request, [FromBody]KSUser user)
        {
            string methodName = "GetErrorActionTaken";
            logger.EntryMessage(className, methodName);

            List<KSAction> ActionsTakenRecords = new List<KSAction>();
            try
            {
                // This is the same query again, with the error type string.
                ActionsTakenRecords = _dao.getMonitorActionsByType(user.Id, startDate.Date, endDate.Date, "error");
            }
            catch (Exception error)
            {
                logger.Error(className, methodName, error.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(error.Message)) });
            }
            
            return Ok(ActionsTakenRecords);
        }


        [Route("deleteActionsTakenRecords")]
        [HttpPost]
        public IHttpActionResult DeleteWebcastDeliveryRecords(JObject j)
        {
            string methodName = "DeleteWebcastDeliveryRecords.";
            logger.EntryMessage(className, methodName);
            int deletedRecords = -1;
            try
            {
                // Dynamic access on the JObject reads the idsToDelete property. If the body or the
                // property is missing, the call throws and the catch answers 500. The string goes
                // to the DAO unparsed.
                string ids = ((dynamic)j).idsToDelete.ToObject<string>();
                
                deletedRecords = _dao.DeleteActionsTakenRecords(ids);
                // The DAO's return value is sent back as the response body.
                return Ok(deletedRecords);
            }
            catch (Exception error)
            {
                logger.Error(className, methodName, error.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(error.Message)) });
            }
            finally
            {
                // This runs after the return value or the thrown exception is set, so the exit is
                // logged on both paths.
                logger.ExitMessage(className, methodName);
            }
        }
    }
}
