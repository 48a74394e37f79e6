/*
 * Exposes POST endpoints under "webcastDelivery" that fetch webcast delivery records for a date
 * range, split into pending, complete and error lists, and one endpoint that deletes records named
 * in a JSON string. It follows the email delivery pattern, but passes the whole KSUser object to
 * the WebcasterDAO instead of just its Id. On any exception it logs the full exception text and
 * throws a 500 whose body is only the message. Exit is logged in a finally block on both paths.
 */
using DataWebApi.KSAPIFilters;
using KSDAO;
using MitaVel;
using KSLogger;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json.Linq;

namespace DataWebApi.Controllers
{
    [RoutePrefix("webcastDelivery")]
    [KSAuthorization]
    public class WebcastDeliveryController : ApiController
    {
        /// <summary>
        /// Built once in the constructor and shared by all four actions.
        /// </summary>
        private WebcasterDAO _dao;
        private string className;
        /// <summary>
        /// The same "KSPortalLogger" name as the other controllers.
        /// </summary>
        private KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");

        public WebcastDeliveryController()
        {
            _dao = new WebcasterDAO(logger);
            className = this.GetType().Name;
        }

        /// <summary>
        /// Dates come from the query string and the user object from the JSON body.
        /// </summary>
        [Route("getPendingWebcast")]
        [HttpPost]
        public IHttpActionResult GetPendingWebcast([FromUri] DateTime startDate, [FromUri] DateTime endDate, [FromBody] KSUser userObject)
        {
            string methodName = "GetPendingWebcast";
            logger.EntryMessage(className, methodName);
            // Never returned empty by default: the DAO call either replaces it or the method
            // throws.
            List<KSOutWebcast> details = new List<KSOutWebcast>();

            try
            {
                // .Date drops the time of day, so a 3:30 PM endDate reaches the DAO as midnight at
                // the start of that day. The user object is passed through as received.
                details = _dao.getMonitorPendingWebcasts(userObject, startDate.Date, endDate.Date);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                var resp = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                };
                throw new HttpResponseException(resp);
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }

            return Ok(details);
        }

        [Route("getSentWebcast")]
        [HttpPost]
        public IHttpActionResult GetSentWebcast([FromUri] DateTime startDate, [FromUri] DateTime endDate, [FromBody] KSUser userObject)
        {
            // The log records this action under "GetSentEmails", not under its own name.
            string methodName = "GetSentEmails";
            logger.EntryMessage(className, methodName);
            List<KSOutWebcast> details = new List<KSOutWebcast>();

            try
            {
                // Sent records come from the DAO's complete-webcast query, with the same date
                // truncation as the pending query.
                details = _dao.getMonitorCompleteWebcasts(userObject, startDate.Date, endDate.Date);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                var resp = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                };
                throw new HttpResponseException(resp);
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }

            return Ok(details);
        }


        [Route("getErrorWebcast")]
        [HttpPost]
        public IHttpActionResult GetErrorWebcast([FromUri] DateTime startDate, [FromUri] DateTime endDate, [FromBody] KSUser userObject)
        {
            // Logged with a lowercase first letter, unlike the other method names here.
            string methodName = "getErrorWebcast";
            logger.EntryMessage(className, methodName);
            List<KSOutWebcast> details = new List<KSOutWebcast>();

            try
            {
                // Same date truncation and user pass-through as the pending and sent queries.
                details = _dao.getMonitorErrorWebcasts(userObject, startDate.Date, endDate.Date);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                var resp = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                };
                throw new HttpResponseException(resp);
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }

            return Ok(details);
        }

        [Route("deleteWebcastDeliveryRecords")]
        [HttpPost]
        public IHttpActionResult DeleteWebcastDeliveryRecords(JObject idsToDelete)
        {
            // The trailing period is part of the name written to the log.
            string methodName = "DeleteWebcastDeliveryRecords.";
            logger.EntryMessage(className, methodName);
            // -1 reaches the client only if the DAO returns it, because every exception path
            // throws.
            int returnValue = -1; //failure
            try
            {
                // Reads the "idsToDelete" property as a string and passes it unparsed to the DAO.
                // A missing property gives a null token, and the resulting NullReferenceException
                // becomes a 500.
                String idsToDeleteString = idsToDelete["idsToDelete"].ToObject<string>();
                returnValue = _dao.DeleteWebcastDeliveryRecords(idsToDeleteString);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                var resp = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(String.Format(ex.Message))
                };
                throw new HttpResponseException(resp);
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }

            // Returns the DAO's integer result as a 200 response.
            return Ok(returnValue);
        }

    }
}
