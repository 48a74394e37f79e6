/*
 * Reports SMS records under the smsDelivery prefix in three states (pending, sent and error), each
 * through a separate SMSDAO query. It also deletes SMS records by an id string taken from a JSON
 * body. Each read endpoint binds a date range from the query string and a KSUser from the body,
 * truncates both dates to the day, and returns the DAO's list with 200. Errors are logged in full
 * and rethrown as HttpResponseException with status 500 and the exception message. Exit is logged
 * in finally on both paths.
 */
using DataWebApi.KSAPIFilters;
using KSDAO;
using MitaVel;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace DataWebApi.Controllers.Monitor
{
    [RoutePrefix("smsDelivery")]
    [KSAuthorization]
    public class SMSDeliveryController : ApiController
    {
        /// <summary>
        /// One SMSDAO per controller instance, constructed with the same named logger the
        /// controller writes to.
        /// </summary>
        private SMSDAO _dao;
        private KSLogger.KSLogger logger = KSLogger.KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
        private string className;

        public SMSDeliveryController()
        {
            // The logger field initializer runs before this constructor body, so the DAO gets the
            // already-initialized logger field.
            _dao = new SMSDAO(logger);
            className = this.GetType().Name;
        }

        [Route("getPendingSMS")]
        [HttpPost]
        public IHttpActionResult GetPendingSMS([FromUri]DateTime startDate, [FromUri]DateTime endDate, HttpRequestMessage request, [FromBody]KSUser user)
        {
            string methodName = "GetPendingSMS";
            logger.EntryMessage(className, methodName);

            List<SMS> SMSDeliveryRecords = new List<SMS>();
            try
            {
                // Date cuts off the time part, so an endDate of 18:45 arrives as midnight of that
                // day. user.Id throws when the body is missing, and that ends as a 500.
                SMSDeliveryRecords = _dao.GetPendingSMS(user.Id, startDate.Date, endDate.Date);

                // The finally block still runs after this return and logs the exit.
                return Ok(SMSDeliveryRecords);
            }
            catch (Exception error)
            {
                logger.Error(className, methodName, error.ToString());
                // Only the message reaches the client, while the full ToString with its stack
                // trace stays in the log.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(error.Message) });
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }
        }

        [Route("getSentSMS")]
        [HttpPost]
        public IHttpActionResult GetSentSMS([FromUri]DateTime startDate, [FromUri]DateTime endDate, HttpRequestMessage request, [FromBody]KSUser user)
        {
            string methodName = "GetSentSMS";
            logger.EntryMessage(className, methodName);

            List<SMS> SMSDeliveryRecords = new List<SMS>();
            try
            {
                // Sent records come back for the same user and day-truncated range.
                SMSDeliveryRecords = _dao.GetSentSMS(user.Id, startDate.Date, endDate.Date);

                return Ok(SMSDeliveryRecords);
            }
            catch (Exception error)
            {
                logger.Error(className, methodName, error.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(error.Message) });
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }
        }

        [Route("getErrorSMS")]
        [HttpPost]
        public IHttpActionResult GetErrorSMS([FromUri]DateTime startDate, [FromUri]DateTime endDate, HttpRequestMessage request, [FromBody]KSUser user)
        {
            string methodName = "GetErrorSMS";
            logger.EntryMessage(className, methodName);

            List<SMS> SMSDeliveryRecords = new List<SMS>();
            try
            {
                // Error records come back with the same arguments as the other two queries.
                SMSDeliveryRecords = _dao.GetErrorSMS(user.Id, startDate.Date, endDate.Date);

                return Ok(SMSDeliveryRecords);
            }
            catch (Exception error)
            {
                logger.Error(className, methodName, error.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(error.Message) });
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }
        }

        [Route("deleteSMSDeliveryRecords")]
        [HttpPost]
        public IHttpActionResult DeleteSMSDeliveryRecords(JObject j)
        {
            string methodName = "DeleteSMSDeliveryRecords";
            logger.EntryMessage(className, methodName);
            int deletedRecords = -1;
            try
            {
                // idsToDelete is read by dynamic binding. If it is missing or the body is empty,
                // the runtime binder throws and the catch replies 500.
                string ids = ((dynamic)j).idsToDelete.ToObject<string>();

                // The id string is passed to the DAO unparsed.
                deletedRecords = _dao.DeleteSMSDeliveryRecords(ids);
                // The DAO's result is returned as the response body.
                return Ok(deletedRecords);
            }
            catch (Exception error)
            {
                logger.Error(className, methodName, error.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(error.Message) });
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }
        }
    }
}
