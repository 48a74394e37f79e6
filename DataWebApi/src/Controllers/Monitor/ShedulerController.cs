/*
 * Returns the schedule list for the user named in the "userId" request header, built from holiday
 * data and schedule details from the same SchedulerDAO, and sorts it by next run date before
 * sending it. Access passes through the KSAuthorization filter.
 */
using KSDAO;
using DataWebApi.KSAPIFilters;
using MitaVel;
using KSLogger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using KSContracts;

namespace DataWebApi.Controllers.Monitor
{
    /// <summary>
    /// Scheduler Controller
    /// </summary>
    [RoutePrefix("sheduler")]
    [KSAuthorization]
    public class ShedulerController : ApiController
    {
        private KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
        private SchedulerDAO schedulerDAO;
        string className;

        /// <summary>
        /// To call constructor of ShedulerController
        /// </summary>
        public ShedulerController()
        {
            schedulerDAO = new SchedulerDAO(logger);
            className = this.GetType().Name;
        }

        /// <summary>
        /// To get Schedule Details
        /// </summary>
        /// <param name="request"></param>
        [Route("getSchedulerDetails")]
        [HttpGet]
        public IHttpActionResult GetSchedulerDetails(HttpRequestMessage request)
        {
            string name = "GetSchedulerDetails"; logger.EntryMessage(className, name);
            List<Schedule> schedulers = new List<Schedule>();
            IEnumerable<string> headerValues;
            // If the header is missing, TryGetValues leaves headerValues null and FirstOrDefault
            // throws before the try block, so that failure is not logged here.
            Request.Headers.TryGetValues("userId", out headerValues);
            var currentLoggedInUserId = headerValues.FirstOrDefault();

            try
            {
                var holidays = schedulerDAO.GetHolidayDetails();
                // Holidays are loaded first because GetScheduleDetails takes them as input,
                // together with 0, the current local time and the header user id.
                schedulers = schedulerDAO.GetScheduleDetails(0, holidays, DateTime.Now, currentLoggedInUserId);
            }
            catch (Exception ex)
            {
                logger.Error(className, name, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message)) });
            }
            finally { logger.ExitMessage(className, name); }

            // sort the list before returning to front end in ascending order

            schedulers.Sort(delegate (Schedule firstElement, Schedule secondElement)
            {
                // Sorting runs after the finally block, so the exit message is already logged by
                // then; the earliest next date comes first. Next_Date.Value throws if any schedule
                // has no next date.
                return DateTime.Compare(firstElement.Next_Date.Value, secondElement.Next_Date.Value);
            });

            return Ok(schedulers);
        }

    }
}
