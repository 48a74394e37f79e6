/*
 * Duplicates a copied item or subscriber into a target application or subscriber group through two
 * POST endpoints under "knowledgeSync". Each endpoint reads its JSON body dynamically: objectType
 * chooses the kind, the user and the target id must be positive, and copiedObject is deserialized
 * into the matching type and handed to a DAO built with the shared logger. The DAO's integer
 * result is returned with a 200 response. Any exception is logged and becomes a 500 response whose
 * body is the exception message, and entry and exit are logged around every call.
 */
using MitaVel;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace DataWebApi.Controllers
{
    [RoutePrefix("knowledgeSync")]
    public class CopyPasteController : BaseController
    {
        public CopyPasteController()
        {
            // className is taken from the runtime type and passed to every logger call in this
            // controller, so log lines name that type.
            className = this.GetType().Name;
        }

        /// <summary>
        /// Paste Item
        /// </summary>
        [Route("pasteItem")]
        [HttpPost]
        public IHttpActionResult PasteItem(JObject j)
        {
            string methodName = "PasteItem";
            // The switch has no default, so an entity type matching none of the five cases leaves
            // -1 and still returns 200.
            int result = -1;

            try
            {
                logger.EntryMessage(className, methodName);
                dynamic obj = j;

                // objectType is read only to pick the branch; the data to duplicate comes from
                // copiedObject. If a property is missing, the dynamic call fails and the catch
                // turns that into a 500.
                KSEntity ksEntity = obj.objectType.ToObject<KSEntity>();
                KSUser user = obj.user.ToObject<KSUser>();
                int applicationId = obj.appId.ToObject<int>();

                // For example, appId 0 or a user Id of -1 is rejected before any DAO runs, and the
                // caller sees "Request is not valid." with a 500.
                if(user.Id <= 0 || applicationId <= 0)
                {
                    throw (new Exception("Request is not valid."));
                }

                switch (ksEntity.Type)
                {
                    case KSEntity.EntityTypes.Query:
                        Query query = obj.copiedObject.ToObject<Query>();
                        // Every branch passes the target application id and the whole user object
                        // to its DAO's duplicate method.
                        result = (new KSDAO.QueriesDAO(logger).DuplicateQuery(query, applicationId, user));
                        break;

                    case KSEntity.EntityTypes.Event:
                        EventDefinition eventDef = obj.copiedObject.ToObject<EventDefinition>();
                        result = (new KSDAO.KSEventDAO(logger)).DuplicateEvent(eventDef, applicationId, user);
                        break;

                    case KSEntity.EntityTypes.BasicScript:
                        RunBasicScript basicScript = obj.copiedObject.ToObject<RunBasicScript>();
                        result = (new KSDAO.BasicScriptDAO(logger)).DuplicateBasicScript(basicScript, applicationId, user);
                        break;

                    case KSEntity.EntityTypes.Report:
                        KSReportDetails report = obj.copiedObject.ToObject<KSReportDetails>();
                        result = (new KSDAO.ReportDAO(logger)).DuplicateReport(report, applicationId, user);
                        break;

                    case KSEntity.EntityTypes.WebAPITask:
                        KSDAO.WebAPIDAO webAPIDAO = new KSDAO.WebAPIDAO(logger);
                        WebAPIDefinition webAPIDef = obj.copiedObject.ToObject<WebAPIDefinition>();
                        result = webAPIDAO.DuplicateWebAPIDefinition(webAPIDef, applicationId, user);
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex);
                // The HttpResponseException is thrown from inside the catch, so the finally block
                // still logs the exit.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message)) });
            }
            finally
            {
                // Runs on both success and failure, so each entry log line has a matching exit
                // line.
                logger.ExitMessage(className, methodName);
            }

            return Ok(result);
        }


        /// <summary>
        /// Paste Subscriber
        /// </summary>
        [Route("pasteSubscriber")]
        [HttpPost]
        public IHttpActionResult PasteSubscriber(JObject j)
        {
            string methodName = "PasteSubscriber";
            // As in PasteItem, a SubscriberType other than Users or Computers leaves -1 and
            // returns 200.
            int result = -1;

            try
            {
                logger.EntryMessage(className, methodName);
                dynamic obj = j;

                SubscriberBase subscriber = obj.objectType.ToObject<SubscriberBase>();
                KSUser user = obj.user.ToObject<KSUser>();
                int groupId = obj.groupId.ToObject<int>();

                if (user.Id <= 0 || groupId <= 0)
                {
                    throw (new Exception("Request is not valid."));
                }
               
                // A single DAO serves both branches. Unlike PasteItem, only the user's Id is
                // passed along with groupId, not the whole user.
                KSDAO.SubscriberDAO subscriberDAO = new KSDAO.SubscriberDAO(logger);

                switch (subscriber.SubscriberType) {
                    case SubscriberTypes.Users:
                        SubscriberUser subscriberUser = obj.copiedObject.ToObject<SubscriberUser>();
                        result = subscriberDAO.DuplicateSubscriberUser(subscriberUser, groupId, user.Id);
                        break;

                    case SubscriberTypes.Computers:
                        SubscriberComputer subscriberComputer = obj.copiedObject.ToObject<SubscriberComputer>();
                        result = subscriberDAO.DuplicateSubscriberComputer(subscriberComputer, groupId, user.Id);
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message)) });
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }

            return Ok(result);
        }
    }
}
