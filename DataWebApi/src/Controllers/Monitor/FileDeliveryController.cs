/*
 * Lists and deletes file delivery records, held as CopyFile, through CopyDAO under the
 * fileDelivery prefix. One read endpoint covers every status. The status comes from the query
 * string and goes straight to the DAO together with the user's Id and the day-truncated date
 * range. Deletion takes the full list of CopyFile objects from the body rather than an id string.
 */
using DataWebApi.KSAPIFilters;
using KSContracts;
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
    [RoutePrefix("fileDelivery")]
    [KSAuthorization]
    public class FileDeliveryController : ApiController
    {
        private CopyDAO _dao;
        private KSLogger.KSLogger logger = KSLogger.KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
        private string className;

        public FileDeliveryController()
        {
            _dao = new CopyDAO(logger);
            className = this.GetType().Name;
        }


        [Route("getFileDeliveryByStatus")]
        [HttpPost]
        public IHttpActionResult GetFileDeliveryByStatus([FromUri]DateTime startDate, [FromUri]DateTime endDate, [FromUri]string status, [FromBody]KSUser user)
        {
            // The status is appended to the logged method name, so status=error logs as
            // GetFileDeliveryByStatuserror, and a null status leaves just GetFileDeliveryByStatus.
            var methodName = string.Format("GetFileDeliveryByStatus{0}", status);
            logger.EntryMessage(className, methodName);

            List<CopyFile> copyFiles = new List<CopyFile>();
            try
            {
                // status reaches the DAO unchecked as its first argument, and startDate and
                // endDate lose their time of day.
                copyFiles = _dao.GetFileDeliveryListByStatus(status, user.Id, startDate.Date, endDate.Date);
            }
            catch (Exception error)
            {
                logger.Error(className, methodName, error.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(error.Message)) });
            }
            // Reached only if the DAO returned, since the exception path leaves through the throw
            // above.
            return Ok(copyFiles);
        }

        [Route("deleteFileDeliveryRecords")]
        [HttpPost]
        public IHttpActionResult DeleteFileDeliveryRecords([FromBody]List<CopyFile> copyFiles)
        {
            string methodName = "DeleteFileDeliveryRecords";
            logger.EntryMessage(className, methodName);
            int deletedRecords = -1;
            try
            {
                // copyFiles is bound from the JSON body. A null or empty list is handed to the DAO
                // as is, and any exception the DAO throws becomes a 500.
                deletedRecords = _dao.DeleteFileDeliveryRecords(copyFiles);
                return Ok(deletedRecords);
            }
            catch (Exception error)
            {
                logger.Error(className, methodName, error.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(error.Message)) });
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }
        }

    }
}
