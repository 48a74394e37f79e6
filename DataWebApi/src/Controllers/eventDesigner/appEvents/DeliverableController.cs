/*
 * Serves an authorized POST endpoint under "appEvents/deliverables" that returns the deliverables
 * for an application event. Each controller instance gets its own logger from the "KSPortalLogger"
 * factory entry and its own DeliverableDAO, and the action wraps the DAO call in entry and exit
 * logging, turning any failure into a 500 carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using KSContracts;
using MitaVel;
using KSLogger;

using KSDAO;
using DataWebApi.KSAPIFilters;

namespace DataWebApi.Controllers.EventDesigner.AppEvents
{
    [RoutePrefix("appEvents/deliverables")]
    [KSAuthorization]
    public class DeliverableController : ApiController
    {
       
        private DeliverableDAO deliverableDAO;
        private string className;
        /// <summary>
        /// Field initializers run before the constructor body, so the logger exists when
        /// DeliverableDAO is built with it.
        /// </summary>
        private KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");

        public DeliverableController()
        {
            deliverableDAO = new DeliverableDAO(logger);
            className = GetType().Name;
        }

        [Route("getDeliverables")]
        [HttpPost]
        public IHttpActionResult GetDeliverables(Event applicationEvent)
        {
            string methodBase = "GetDeliverables";
            logger.EntryMessage(className, methodBase);

            List<KSDeliverable> deliverables = new List<KSDeliverable>();

            try
            {                           
                deliverables = deliverableDAO.GetListOfDeliverables(applicationEvent);                
            }
            catch (Exception ex)
            {
                logger.Error(className, methodBase, ex.ToString());
                // The full exception text is logged, but only its message is sent to the client.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message)) });
            }
            finally
            {
                logger.ExitMessage(className, methodBase);
            }
            return Ok(deliverables);
        }
    }
}
