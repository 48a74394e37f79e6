/*
 * Serves HTTP endpoints under the appEvents route prefix for event definitions, schedules, event
 * tracking records, lookups and event subscriptions, and passes each request to a data-access
 * object whose result it returns. Every action except ExistFile follows one pattern: log entry,
 * call a DAO, and on any exception log it and throw an HttpResponseException carrying status 500
 * with the exception message, with the exit logged in finally. Event definition work goes through
 * the shared dao field and the EventService built on it. Scheduler, module and utility calls
 * create their own DAO inside the action. Two actions read a raw JObject body through dynamic
 * property access instead of a bound model.
 */
using KSDAO;
using MitaVel;
using KSScripting;
using WelraBex;
using GarbeTec;
using Microsoft.Owin.Security;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace DataWebApi.Controllers.eventDesigner.appEvents
{
    [RoutePrefix("appEvents")]
    public class EventController : BaseController
    {
        /// <summary>
        /// Used by most actions here, and also handed to _eventService in the constructor, so
        /// direct DAO calls and service calls work on the same instance.
        /// </summary>
        private KSEventDAO dao;
        private KSClientDAO.Services.EventService _eventService;

        #region constructor

        /// <summary>
        /// dao has to be built before the EventService because the service takes it. logger and
        /// className are not declared here, so they come from BaseController, and className is set
        /// from the runtime type so log lines carry this controller's name.
        /// </summary>
        public EventController()
        {
            dao = new KSEventDAO(logger);
            className = this.GetType().Name;
            _eventService = new KSClientDAO.Services.EventService(dao);
            
        }

        #endregion constructor

        #region EventDesigner Page
        [Route("eventsList")]
        [HttpPost]
        public List<EventDefinition> GetListOfEvents(KS_Application app)
        {
            string METHOD_NAME = "GetListOfEvents";
            List<EventDefinition> eventList = null;
            logger.EntryMessage(className, METHOD_NAME);

            // Throwing HttpResponseException from the catch makes Web API send that 500 response
            // with ex.Message as plain text. The finally block still runs first, so the exit
            // message is logged on both the success and the failure path.
            try
            {
                eventList = dao.GetListOfEvents(app);
            }
            catch (Exception ex)
            {
                //log the error   
                logger.Error(className, METHOD_NAME, ex.ToString());


                //Return an error code to the client
                var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(ex.Message)
                };


                throw new HttpResponseException(httpResponse);
            }
            finally
            {
                logger.ExitMessage(className, METHOD_NAME);
            }

            return eventList;
        }


        /// <summary>
        /// Replaces the posted definition with the one the DAO loads, then passes two of its
        /// deliverable properties to SynergyHelper before returning it.
        /// </summary>
        [Route("getEventDefinition")]
        [HttpPost]
        public IHttpActionResult GetEventDefinition(EventDefinition e)
        {
            string METHOD_NAME = "GetEventDefinition";

            logger.EntryMessage(className, METHOD_NAME);

            try
            {
                // If the DAO returns null, reading the deliverable properties on the next lines
                // throws, and that ends in the 500 response like any other failure.
                e=dao.GetEventDefinition(e);
                // Anything the helper calls return is discarded, so the response carries e as it
                // stands after both calls.
                SynergyHelper.BuildDeliverableToObject(e.SynergyWorkFlowDeliverable);
                SynergyHelper.BuildDeliverableDocToObject(e.SynergyDocumentDeliverable);
                return Ok(e);
            }
            catch (Exception ex)
            {
                //log the error   
                logger.Error(className, METHOD_NAME, ex.ToString());


                //Return an error code to the client
                var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(ex.Message)
                };


                throw new HttpResponseException(httpResponse);
            }
            finally
            {
                logger.ExitMessage(className, METHOD_NAME);
            }
        }





        /// <summary>
        /// Saving goes through _eventService instead of calling dao directly. The int it returns is
        /// passed to the client unchanged.
        /// </summary>
        [Route("saveEvent")]
        [HttpPost]
        public int SaveEvent(EventDefinition ev)
        {
            string METHOD_NAME = "SaveEvent";
            // The entry message is logged inside the try here, but the finally still pairs it with
            // an exit message.
            try
            {
                logger.EntryMessage(className, METHOD_NAME);
                return _eventService.SaveEventDefinition(ev);
            }
            catch (Exception ex)
            {
                //log the error   
                logger.Error(className, METHOD_NAME, ex.ToString());


                //Return an error code to the client
                var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(ex.Message)
                };


                throw new HttpResponseException(httpResponse);
            }
            finally
            {
                logger.ExitMessage(className, METHOD_NAME);
            }
        }



        [Route("deleteEvent")]
        [HttpPost]
        public int DeleteEvent(EventDefinition ev)
        {
            string METHOD_NAME = "DeleteEvent";
            // On success the DAO result replaces this start value. On failure the method throws,
            // so -1 is never returned from the error path.
            int returnValue = -1;

            try
            {
                logger.EntryMessage(className, METHOD_NAME);
                returnValue = dao.DeleteEvent(ev);
            }
            catch (Exception ex)
            {

                //log the error   
                logger.Error(className, METHOD_NAME, ex);


                //Return an error code to the client
                var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(ex.Message)
                };


                throw new HttpResponseException(httpResponse);
            }
            finally
            {
                logger.ExitMessage(className, METHOD_NAME);
            }

            return returnValue;
        }

        [Route("isServiceRunning")]
        [HttpPost]
        // finds out if Scheduler Service is running
        public IHttpActionResult IsServiceRunning(KSUser user)
        {
            bool returnValue = false;
            string METHOD_NAME = "IsServiceRunning";

            // This DAO is built before the try, so a failure in its constructor is not turned into
            // the 500 response, and no entry or exit message is logged for it.
            ModuleDAO moduleDAO = new ModuleDAO(logger);

            try
            {
                logger.EntryMessage(className, METHOD_NAME);

                // The enum member is cast to its integer value to serve as the module id. The
                // running state comes back through the out parameter, and the method's own return
                // value is not read.
                int moduleId = (int)KSEnum.ModuleType.Scheduler;
                moduleDAO.IsModuleRunning(moduleId, out returnValue);
            }
            catch (Exception ex)
            {
                //log the error   
                logger.Error(className, METHOD_NAME, ex.ToString());


                //Return an error code to the client
                var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(ex.Message)
                };


                throw new HttpResponseException(httpResponse);
            }
            finally
            {
                logger.ExitMessage(className, METHOD_NAME);
            }


            return Ok(returnValue);
        }

        /// <summary>
        /// Inserts the posted event's details through SchedulerDAO and then enables the module
        /// identified by KSEnum.ModuleType.DB through UtilityDAO. The insert runs first, so a
        /// failed insert leaves the module untouched. A failure in EnableModule still returns 500
        /// even though the insert has already run. The returned int is the insert result.
        /// </summary>
        [Route("runNow")]
        [HttpPost]
        public int RunNowBtnClick(Event e)
        {
            string METHOD_NAME = "RunNowBtnClick";
            int returnValue = -1;

            try
            {
                logger.EntryMessage(className, METHOD_NAME);
                SchedulerDAO objSchedulerDAO = new SchedulerDAO(logger);
                UtilityDAO objUtilityDAO = new UtilityDAO(logger);
                returnValue = objSchedulerDAO.InsertEventDetails(e);

                objUtilityDAO.EnableModule((int)KSEnum.ModuleType.DB);

            }
            catch (Exception ex)
            {
                //log the error   
                logger.Error(className, METHOD_NAME, ex.ToString());


                //Return an error code to the client
                var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(ex.Message)
                };


                throw new HttpResponseException(httpResponse);
            }
            finally
            {
                logger.ExitMessage(className, METHOD_NAME);
            }
            return returnValue;
        }


        [Route("getOutputVariables")]
        [HttpPost]
        public List<ColumnDefinition> GetOutputVariables(EventDefinition e)
        {
            string METHOD_NAME = "GetOutputVariables";
            List<ColumnDefinition> variablesList = null;
            logger.EntryMessage(className, METHOD_NAME);

            try
            {
                // The DAO method called here is GetOutputVariablesOfTriggers, so the list comes
                // from the definition's triggers. The result is returned as the DAO gives it.
                variablesList = dao.GetOutputVariablesOfTriggers(e);
            }
            catch (Exception ex)
            {
                //log the error   
                logger.Error(className, METHOD_NAME, ex.ToString());

                //Return an error code to the client
                var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(ex.Message)
                };

                throw new HttpResponseException(httpResponse);
            }
            finally
            {
                logger.ExitMessage(className, METHOD_NAME);
            }
            return variablesList;
        }
        #endregion
        #region Schedule Page
        /// <summary>
        /// A GET with no input. The empty list set up below is replaced by the DAO result on
        /// success and is never returned on failure, because the catch throws.
        /// </summary>
        [Route("getSchedules")]
        [HttpGet]
        public List<Schedule> GetSchedulesList()
        {
            string METHOD_NAME = "GetSchedulesList";
            List<Schedule> scheduleDetails = new List<Schedule>();
            // The SchedulerDAO is created outside the try, so a constructor failure escapes
            // without the 500 wrapping. Setting the local to null in finally only clears this
            // method's reference.
            SchedulerDAO objSchedulerDAO = new SchedulerDAO(logger);
            logger.EntryMessage(className, METHOD_NAME);

            try
            {
                scheduleDetails = objSchedulerDAO.GetListOfSchedules();
            }
            catch (Exception ex)
            {
                //log the error   
                logger.Error(className, METHOD_NAME, ex.ToString());


                //Return an error code to the client
                var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(ex.Message)
                };


                throw new HttpResponseException(httpResponse);
            }
            finally
            {
                objSchedulerDAO = null;
                logger.ExitMessage(className, METHOD_NAME);
            }

            return scheduleDetails;
        }



        /// <summary>
        /// Returns the DAO's int result. The -1 start value is only a placeholder, because a DAO
        /// failure throws instead of returning.
        /// </summary>
        [Route("saveSchedule")]
        [HttpPost]
        public int SaveSchedule(Schedule s)
        {
            string METHOD_NAME = "SaveSchedule";
            SchedulerDAO objSchedulerDAO = new SchedulerDAO(logger);
            int returnValue = -1;
            logger.EntryMessage(className, METHOD_NAME);

            try
            {
                returnValue = objSchedulerDAO.SaveSchedule(s);
            }
            catch (Exception ex)
            {
                //log the error   
                logger.Error(className, METHOD_NAME, ex.ToString());


                //Return an error code to the client
                var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(ex.Message)
                };


                throw new HttpResponseException(httpResponse);
            }
            finally
            {
                objSchedulerDAO = null;
                logger.ExitMessage(className, METHOD_NAME);
            }


            return returnValue;
        }

        /// <summary>
        /// Same shape as SaveSchedule: the posted schedule goes to the SchedulerDAO and its int
        /// result goes back to the client.
        /// </summary>
        [Route("deleteSchedule")]
        [HttpPost]
        public int DeleteSchedule(Schedule s)
        {
            string METHOD_NAME = "DeleteSchedule";
            SchedulerDAO objSchedulerDAO = new SchedulerDAO(logger);
            int returnValue = -1;
            logger.EntryMessage(className, METHOD_NAME);

            try
            {
                returnValue = objSchedulerDAO.DeleteSchedule(s);
            }
            catch (Exception ex)
            {
                //log the error   
                logger.Error(className, METHOD_NAME, ex.ToString());


                //Return an error code to the client
                var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(ex.Message)
                };


                throw new HttpResponseException(httpResponse);
            }
            finally
            {
                objSchedulerDAO = null;
                logger.ExitMessage(className, METHOD_NAME);
            }


            return returnValue;
        }

        [Route("getScheduleDetails")]
        [HttpPost]
        public Schedule GetScheduleDetails(Schedule s)
        {
            // Log entries for this action use this string exactly as written, including the
            // lower-case first letter and the trailing period.
            string METHOD_NAME = "getScheduleDetails.";
            SchedulerDAO objSchedulerDAO = new SchedulerDAO(logger);
            logger.EntryMessage(className, METHOD_NAME);

            try
            {
                // The posted schedule is replaced by the one the DAO returns, so the response
                // holds what the DAO loaded, not what the client sent.
                s = objSchedulerDAO.GetScheduleDetails(s);

            }
            catch (Exception ex)
            {
                //log the error   
                logger.Error(className, METHOD_NAME, ex.ToString());


                //Return an error code to the client
                var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(ex.Message)
                };


                throw new HttpResponseException(httpResponse);
            }
            finally
            {
                objSchedulerDAO = null;
                logger.ExitMessage(className, METHOD_NAME);
            }

            return s;
        }
        #endregion
        #region Event tracker page
        /// <summary>
        /// Returns the DAO's DataTable through Ok, so the table's column names decide the field
        /// names the client receives.
        /// </summary>
        [Route("getEventTrackRecords")]
        [HttpPost]
        public IHttpActionResult  GetEventTrackRecords(EventDefinition ev)
        {
            string METHOD_NAME = "GetEventTrackRecords.";
            
            logger.EntryMessage(className, METHOD_NAME);
            DataTable dt = null;
            try
            {
                dt = dao.GetEventTrackRecords(ev);
            }
            catch (Exception ex)
            {
                //log the error   
                logger.Error(className, METHOD_NAME, ex.ToString());


                //Return an error code to the client
                var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(ex.Message)
                };


                throw new HttpResponseException(httpResponse);
            }
            finally
            {
                
                logger.ExitMessage(className, METHOD_NAME);
            }
            return Ok(dt);
        }



        /// <summary>
        /// Takes an untyped JSON body. eventId, deleteAll and idsToDelete must all be present. A
        /// missing property yields null, calling ToObject on it fails at run time, and that ends in
        /// the 500 response.
        /// </summary>
        [Route("deleteEventTrackRecords")]
        [HttpPost]
        public IHttpActionResult DeleteEventTrackRecords(JObject j)
        {
            string METHOD_NAME = "DeleteEventTrackRecords.";

            logger.EntryMessage(className, METHOD_NAME);
            int recCount = -1;
            try
            {
                dynamic request = j;
                // Each value is converted with ToObject. For example,
                // {"eventId":5,"deleteAll":true,...} gives eventId 5 and deleteAll true.
                // idsToDelete stays a single string whose format only the DAO interprets.
                int eventId = request.eventId.ToObject<int>();
                bool deleteAll = request.deleteAll.ToObject<bool>();
                string idsToDelete = request.idsToDelete.ToObject<string>();
                // The DAO's count replaces the -1 start value, which is never returned because a
                // failure throws.
                recCount = dao.DeleteEventTrackRecords(eventId, deleteAll, idsToDelete);
            }
            catch (Exception ex)
            {
                //log the error   
                logger.Error(className, METHOD_NAME, ex.ToString());


                //Return an error code to the client
                var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(ex.Message)
                };


                throw new HttpResponseException(httpResponse);
            }
            finally
            {

                logger.ExitMessage(className, METHOD_NAME);
            }
            return Ok(recCount);
        }

        /// <summary>
        /// The file name comes from the query string. This action has no entry, exit or error
        /// logging, and only the 500 response reports a failure.
        /// </summary>
        [Route("existFileInSystem")]
        [HttpGet]
        public IHttpActionResult ExistFile([FromUri]string filename)
        {
            bool returnValue = false;
            try
            {
               
                returnValue = GarbeTec.FileOperations.ExistFile(filename);

            }
            catch (System.Exception ex)
            {
                //Return an error code to the client
                var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(String.Format(ex.Message))
                };

                throw new HttpResponseException(httpResponse);
            }
           
            return Ok(returnValue);
        }
        
        #endregion

        #region Lookup

        /// <summary>
        /// Only the posted definition's Id and Lookup reach the DAO. A null body makes reading
        /// ev.Id throw, which becomes the 500 response.
        /// </summary>
        [Route("existDuplicateEventLookup")]
        [HttpPost]
        public IHttpActionResult ExistDuplicateEventLookup(EventDefinition ev)
        {
            string METHOD_NAME = "ExistDuplicateEventLookup.";

            logger.EntryMessage(className, METHOD_NAME);
            bool returnValue = false;
            try
            {
                // The result is returned as the DAO gives it. Passing the definition's own Id
                // along with the lookup lets the DAO check the lookup against other events.
                returnValue = dao.ExistDuplicateEventLookup(ev.Id, ev.Lookup);
            }
            catch (Exception ex)
            {
                //log the error   
                logger.Error(className, METHOD_NAME, ex.ToString());


                //Return an error code to the client
                var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(ex.Message)
                };


                throw new HttpResponseException(httpResponse);
            }
            finally
            {

                logger.ExitMessage(className, METHOD_NAME);
            }
            return Ok(returnValue);
        }
        #endregion Lookup

        #region Event Executor
        
        /// <summary>
        /// Only SectionID is read from the posted event. The DAO's boolean is returned unchanged
        /// inside Ok.
        /// </summary>
        [Route("isNotEventPending")]
        [HttpPost]
        public IHttpActionResult IsNotEventPending(Event e)
        {
            bool returnValue = false;
            string METHOD_NAME = "IsNotEventPending";

            try
            {

                logger.EntryMessage(className, METHOD_NAME);



                returnValue = dao.IsNotEventPending(e.SectionID);
            }
            catch (Exception ex)
            {
                //log the error   
                logger.Error(className, METHOD_NAME, ex.ToString());


                //Return an error code to the client
                var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(ex.Message)
                };


                throw new HttpResponseException(httpResponse);
            }
            finally
            {
                logger.ExitMessage(className, METHOD_NAME);
            }


            return Ok(returnValue);
        }
        #endregion Event Executor



        /// <summary>
        /// Reads two integers from an untyped JSON body. The JSON property names differ from the
        /// locals they fill: userId becomes orgLevelId and emailAccountId becomes primaryUserId.
        /// </summary>
        [Route("eventsByUserId")]
        [HttpPost]
        public List<EventSubscription> GetListOfEventsByUserId(JObject rObject)
        {
            string METHOD_NAME = "GetListOfEventsByUserId";
            List<EventSubscription> _listEventsSubscription = null;
            logger.EntryMessage(className, METHOD_NAME);

            try
            {
                dynamic request = rObject;
                // For example, {"userId":3,"emailAccountId":7} leads to dao.GetEvents(3, 7). If
                // either property is missing, the ToObject call fails and the client gets the 500
                // response.
                int orgLevelId = request.userId.ToObject<int>();
                int primaryUserId = request.emailAccountId.ToObject<int>();

                _listEventsSubscription = dao.GetEvents(orgLevelId, primaryUserId);
            }
            catch (Exception ex)
            {
                //log the error   
                logger.Error(className, METHOD_NAME, ex.ToString());


                //Return an error code to the client
                var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(ex.Message)
                };


                throw new HttpResponseException(httpResponse);
            }
            finally
            {
                logger.ExitMessage(className, METHOD_NAME);
            }

            // Returns the DAO's list as it came back.
            return _listEventsSubscription;
        }
    }
}
