/*
 * Exposes POST endpoints under "emailDelivery" that fetch email delivery records for one user over
 * a date range, split into pending, sent and error lists, and one endpoint that deletes records
 * named in a JSON string. Each action runs the same pattern: it logs entry and calls the EmailDAO
 * built in the constructor. On any exception it logs the full exception text and throws an
 * HttpResponseException with status 500 whose body is only the exception message. A finally block
 * logs exit on both paths, and success returns 200 with the DAO result.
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
    /// <summary>
    /// The route prefix and the KSAuthorization attribute are set on the class, so they apply to
    /// every action below.
    /// </summary>
    [RoutePrefix("emailDelivery")]
    [KSAuthorization]
    public class EmailDeliveryController : ApiController
    {
        /// <summary>
        /// Created once in the constructor and shared by all four actions; it receives the same
        /// logger the controller writes to.
        /// </summary>
        private EmailDAO _dao;
        private string className;
        /// <summary>
        /// The "KSPortalLogger" name is the same one the other controllers use, so their entries go
        /// to the same logger.
        /// </summary>
        private KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");

        public EmailDeliveryController()
        {
            _dao = new EmailDAO(logger);
            // Uses the runtime type name, so a subclass would log under its own name; every log
            // call passes it as the first argument.
            className = this.GetType().Name;
        }

        /// <summary>
        /// Dates come from the query string and the user from the JSON body, which is why this read
        /// is a POST.
        /// </summary>
        [Route("getPendingEmails")]
        [HttpPost]
        public IHttpActionResult GetPendingEmails([FromUri] DateTime startDate, [FromUri] DateTime endDate, HttpRequestMessage request, [FromBody] KSUser user)
        {
            string methodName = "GetPendingEmails";
            logger.EntryMessage(className, methodName);
            // The empty list is never returned: the call below either replaces it or the method
            // throws.
            List<Email> details = new List<Email>();

            try
            {
                // .Date drops the time of day, so an endDate of 3:30 PM reaches the DAO as
                // midnight at the start of that day. If the body is missing, user is null, and the
                // NullReferenceException is turned into a 500 by the catch.
                details = _dao.GetPendingEmails(user.Id, startDate.Date, endDate.Date);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                var resp = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(ex.Message))
                };
                // The finally block still runs, logging exit before the exception leaves the
                // method.
                throw new HttpResponseException(resp);
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }

            return Ok(details);
        }

        [Route("getSentEmails")]
        [HttpPost]
        public IHttpActionResult GetSentEmails([FromUri] DateTime startDate, [FromUri] DateTime endDate, HttpRequestMessage request, [FromBody] KSUser user)
        {
            string methodName = "GetSentEmails";
            logger.EntryMessage(className, methodName);
            List<Email> details = new List<Email>();

            try
            {
                // Same date truncation and null-user handling as GetPendingEmails.
                details = _dao.GetSentEmails(user.Id, startDate.Date, endDate.Date);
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


        [Route("getErrorEmails")]
        [HttpPost]
        public IHttpActionResult GetErrorEmails([FromUri] DateTime startDate, [FromUri] DateTime endDate, HttpRequestMessage request, [FromBody] KSUser user)
        {
            string methodName = "GetErrorEmails";
            logger.EntryMessage(className, methodName);
            List<Email> details = new List<Email>();

            try
            {
                // Same date truncation and null-user handling as GetPendingEmails.
                details = _dao.GetErrorEmails(user.Id, startDate.Date, endDate.Date);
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


        [Route("deleteEmailDeliveryRecords")]
        [HttpPost]
        public IHttpActionResult DeleteEmailDeliveryRecords(JObject idsToDelete)
        {
            // The trailing period is part of the name written to the log.
            string methodName = "DeleteEmailDeliveryRecords.";
            logger.EntryMessage(className, methodName);
            // Any exception makes the method throw, so -1 reaches the client only if the DAO
            // itself returns it.
            int returnValue = -1; //failure
            try
            {
                // Reads the "idsToDelete" property as a string and hands it to the DAO unparsed. A
                // missing property makes the indexer return null, and the NullReferenceException
                // becomes a 500.
                String idsToDeleteString = idsToDelete["idsToDelete"].ToObject<string>();
                returnValue = _dao.DeleteEmailDeliveryRecords(idsToDeleteString);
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
