/*
 * Web API controller under the emailResponse route prefix, guarded by KSAuthorization, that reads
 * and deletes email response records through a KSEmailResponseDAO. A GET returns the responses of
 * one type within a date range for the user named in the userId request header. A POST deletes
 * records selected by an id string and a type. Failures in the DAO calls are logged and returned
 * as a 500 response with the exception message.
 */
using DataWebApi.KSAPIFilters;
using KSDAO;
using MitaVel;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
namespace DataWebApi.Controllers.Monitor
{
    [RoutePrefix("emailResponse")]
    [KSAuthorization]
    public class EmailResponseController : ApiController
    {
        /// <summary>
        /// Created in the constructor with this controller's logger, so each controller instance
        /// has its own DAO.
        /// </summary>
        private KSEmailResponseDAO _dao;
        private readonly string className;
        private KSLogger.KSLogger logger = KSLogger.KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
        public EmailResponseController()
        {
            _dao = new KSEmailResponseDAO(this.logger);
            this.className = this.GetType().Name;
        }

        [Route("getEmailResponses")]
        [HttpGet]
        public IHttpActionResult GetEmailResponsesByType([FromUri] DateTime startDate, [FromUri] DateTime endDate, [FromUri] string type, HttpRequestMessage request)
        {
            string methodName = "GetEmailResponses";
            IEnumerable<string> userId;
            // If the userId header is absent, userId stays null and FirstOrDefault throws. This
            // happens before the try block, so that failure does not become the 500 response
            // below.
            this.Request.Headers.TryGetValues("userId", out userId);
            string currentUserId = userId.FirstOrDefault();

            this.logger.EntryMessage(className, methodName);
            List<KSEmailResponse> emailResponses = new List<KSEmailResponse>();
            try
            {  
                // Date drops the time part, so a start of 14:30 on a given day is passed as 00:00
                // of that day. The same applies to the end date.
                emailResponses = _dao.GetEmailResponses(type, startDate.Date, endDate.Date, currentUserId);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }
            return Ok(emailResponses);
        }

        [Route("deleteEmailResponses")]
        [HttpPost]
        public IHttpActionResult DeleteEmailResponsesRecords(JObject request)
        {
            string methodName = "DeleteEmailResponsesRecords.";
            this.logger.EntryMessage(className, methodName);
            // This -1 is overwritten on success and is never returned, because the catch block
            // always throws.
            int deleteResponse = -1;

            try
            {
                // Read through dynamic, so the body must contain idsToDelete and type properties.
                // idsToDelete is converted to a single string rather than an array. A missing
                // property throws inside the try block and is returned as a 500.
                dynamic data = request;
                string idsToDelete = data.idsToDelete.ToObject<string>();
                string type = data.type.ToObject<string>();
                deleteResponse = _dao.DeleteEmailResponses(idsToDelete, type);
            }
            catch (Exception ex)
            {
                this.logger.Error(className, methodName, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                });
            }
            finally
            {
                this.logger.ExitMessage(className, methodName);
            }
            return Ok(deleteResponse);
        }
    }
}
