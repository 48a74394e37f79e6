/*
 * Serves module status records under "moduleStatus": a read of the statuses and an update of one
 * module's status. Before saving, the update replaces the client's Modified_version with the
 * server version taken from UtilityDAO. Both actions log entry and exit, turn any exception into a
 * 500 whose body is the exception message, and return the DAO result with 200.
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

namespace DataWebApi.Controllers
{
    [RoutePrefix("moduleStatus")]
    [KSAuthorization]
    public class ModuleStatusController : ApiController
    {
        /// <summary>
        /// Built once in the constructor and used by both actions.
        /// </summary>
        private ModuleDAO _dao;
        private string className;
        private KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");

        public ModuleStatusController()
        {
            _dao = new ModuleDAO(logger);
            className = this.GetType().Name;
        }

        [Route("getModuleStatus")]
        [HttpGet]
        public IHttpActionResult GetModuleStatus(HttpRequestMessage request)
        {
            string methodName = "GetModuleStatus";

            logger.EntryMessage(className, methodName);

            List<Status> details = new List<Status>();
            try
            {
                // The argument is fixed at -1 and is not taken from the request.
                details = _dao.GetModuleStatus(-1);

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

            return Ok(details);
        }

        [Route("updateStatusModuleStatus")]
        [HttpPost]
        public IHttpActionResult UpdateStatusModuleStatus(Status moduleInformation)
        {
            string methodName = "UpdateStatusModuleStatus";
            // -1 reaches the client only if the DAO returns it, because every exception path
            // throws.
            int status = -1; //default value

            try
            {
                // The version lookup comes first. If it fails, nothing is saved and the client
                // gets a 500.
                var verDao = new UtilityDAO(logger);
                var mostRecentServerVersion = verDao.GetKSVersion();
                // Whatever Modified_version the client sent is overwritten with the server
                // version's CodeValue.
                moduleInformation.Modified_version = mostRecentServerVersion.CodeValue;
                // Entry is logged only after the version lookup, so a lookup failure produces
                // error and exit entries with no entry message.
                logger.EntryMessage(className, methodName);
                status = _dao.UpdateStateModuleStatus(moduleInformation);

            }
            catch (Exception ex)
            {
                // Passes the exception object itself to the logger, not ex.ToString() as the other
                // catches do.
                logger.Error(className, methodName, ex);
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

            return Ok(status);
        }
    }
}
