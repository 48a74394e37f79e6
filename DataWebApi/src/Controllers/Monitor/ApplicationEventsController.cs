/*
 * Serves application event records under the applicationEvents prefix. Four POST endpoints each
 * read one category of Event (pending, checked, triggered or error) through its own KSEventDAO
 * method, and a fifth deletes records by an id string. The read endpoints take the date range from
 * the query string and the KSUser from the body. They pass day-truncated dates and the user's Id
 * to the DAO and return the list with 200. Every endpoint logs entry, logs the full exception on
 * failure, converts it into a 500 carrying only the message, and logs exit in a finally block.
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
    [RoutePrefix("applicationEvents")]
    [KSAuthorization]
    public class ApplicationEventsController : ApiController
    {
        /// <summary>
        /// Built in the constructor and used by all five endpoints of the instance.
        /// </summary>
        private KSEventDAO _dao;
        private KSLogger.KSLogger logger = KSLogger.KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
        private string className;

        public ApplicationEventsController()
        {
            // This relies on the logger field initializer having run first, which C# guarantees
            // before the constructor body.
            _dao = new KSEventDAO(logger);
            // GetType returns the runtime type, so log lines carry the name of the class actually
            // instantiated.
            className = this.GetType().Name;
        }

        [Route("getPendingApplicationEvents")]
        [HttpPost]
        public IHttpActionResult GetPendingApplicationEvents([FromUri]DateTime startDate, [FromUri]DateTime endDate, [FromBody]KSUser user)
        {
            string methodName = "GetPendingApplicationEvents";
            logger.EntryMessage(className, methodName);

            List<Event> pendingApplicationEvents = new List<Event>();
            try
            {
                // Only the Date part of each bound DateTime is sent, so both ends of the range
                // land on midnight. Whether the end day itself is included is decided by the DAO.
                pendingApplicationEvents = _dao.GetPendingApplicationEvents(user.Id, startDate.Date, endDate.Date);
                // Returning from inside try still runs the finally, so the exit message is logged
                // after the result is built.
                return Ok(pendingApplicationEvents);
            }
            catch (Exception error)
            {
                logger.Error(className, methodName, error.ToString());
                // The full exception text goes to the log above, while the client sees only
                // error.Message with status 500.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(error.Message) });
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }
        }

        [Route("getCheckedApplicationEvents")]
        [HttpPost]
        public IHttpActionResult GetCheckedApplicationEvents([FromUri]DateTime startDate, [FromUri]DateTime endDate, HttpRequestMessage request, [FromBody]KSUser user)
        {
            string methodName = "GetCheckedApplicationEvents";
            logger.EntryMessage(className, methodName);

            List<Event> completedApplicationEvents = new List<Event>();
            try
            {
                // This has the same shape as the pending query. A null user from a missing body
                // fails at user.Id and surfaces as a 500.
                completedApplicationEvents = _dao.GetCheckedApplicationEvents(user.Id, startDate.Date, endDate.Date);
                return Ok(completedApplicationEvents);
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

        [Route("getTriggeredApplicationEvents")]
        [HttpPost]
        public IHttpActionResult GetTriggeredApplicationEvents([FromUri]DateTime startDate, [FromUri]DateTime endDate, HttpRequestMessage request, [FromBody]KSUser user)
        {
            string methodName = "GetTriggeredApplicationEvents";
            logger.EntryMessage(className, methodName);

            List<Event> triggeredApplicationEvents = new List<Event>();
            try
            {
                // Triggered events come back for the same user and day-truncated range.
                triggeredApplicationEvents = _dao.GetTriggeredApplicationEvents(user.Id, startDate.Date, endDate.Date);
                return Ok(triggeredApplicationEvents);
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

        [Route("getErrorApplicationEvents")]
        [HttpPost]
        public IHttpActionResult GetErrorApplicationEvents([FromUri]DateTime startDate, [FromUri]DateTime endDate, HttpRequestMessage request, [FromBody]KSUser user)
        {
            string methodName = "GetErrorApplicationEvents";
            logger.EntryMessage(className, methodName);

            List<Event> errorApplicationEvents = new List<Event>();
            try
            {
                // Error events come back with the same arguments as the other three queries.
                errorApplicationEvents = _dao.GetErrorApplicationEvents(user.Id, startDate.Date, endDate.Date);
                return Ok(errorApplicationEvents);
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

        [Route("deleteApplicationEventsRecords")]
        [HttpPost]
        public IHttpActionResult DeleteApplicationEventsRecords(JObject j)
        {
            string methodName = "DeleteApplicationEventsRecords.";
            logger.EntryMessage(className, methodName);
            int deletedRecords = -1;
            try
            {
                // idsToDelete is read through dynamic binding on the JObject and converted to a
                // string. A missing property or an empty body fails at runtime and is reported as
                // a 500.
                string ids = ((dynamic)j).idsToDelete.ToObject<string>();

                // The id string is forwarded as received, and its format is whatever
                // DeleteApplicationEventsRecords expects.
                deletedRecords = _dao.DeleteApplicationEventsRecords(ids);
                return Ok(deletedRecords);
            }
            catch (Exception error)
            {
                logger.Error(className, methodName, error.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(error.Message)) });
            }
            finally
            {
                // Logged on success and on failure, after the response or exception is fixed.
                logger.ExitMessage(className, methodName);
            }
        }
    }
}
