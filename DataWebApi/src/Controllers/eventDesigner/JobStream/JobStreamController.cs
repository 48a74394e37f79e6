/*
 * Exposes POST actions under the jobStream prefix, all behind the KSAuthorization filter, that
 * read and change job streams and the events they can order. Each action brackets one data-access
 * call with entry and exit logging. Any exception is turned into an HttpResponseException with
 * status 500 and the exception message as a plain-text body, and the finally block still logs the
 * exit. Job stream calls share the JobStreamDAO built in the constructor, while the event actions
 * create a new KSEventDAO on every call.
 */
using Newtonsoft.Json.Linq;


namespace DataWebApi.Controllers.EventDesigner.JobStream
{
    using DataWebApi.KSAPIFilters;
    using KSDAO;
    using MitaVel;
    using KSLogger;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Timers;
    using System.Web;
    using System.Web.Http;

    [RoutePrefix("jobStream")]
    [KSAuthorization]
    public class JobStreamController : ApiController
    {
        /// <summary>
        /// Created once per controller instance with the shared portal logger and used by the job
        /// stream actions; the event actions do not use it.
        /// </summary>
        private JobStreamDAO jobStreamDAO;
        private String _className = string.Empty;

        private KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");


        public JobStreamController()
        {
            // GetType().Name gives the runtime type's name, so log lines carry the concrete
            // controller name.
            this._className = GetType().Name;
            jobStreamDAO = new JobStreamDAO(logger);
        }

        [HttpPost]
        [Route("getJobStreams")]
        public IHttpActionResult GetJobStreams([FromBody] int userInSession)
        {
            String methodName = "GetJobStreams";
            logger.EntryMessage(this._className, methodName);

            List<MitaVel.JobStream> listOfJobs = new List<MitaVel.JobStream>();
            try
            {
                // The DAO's list replaces the empty default; if the DAO returns null, the client
                // receives null with status 200.
                listOfJobs = jobStreamDAO.GetListOfJobStreams(userInSession);
            }
            catch (Exception e)
            {
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(e.Message + ""))
                });
            }
            finally
            {
                logger.ExitMessage(this._className, methodName);
            }


            return Ok(listOfJobs);
        }

        [HttpPost]
        [Route("eventsList")]
        public List<EventDefinition> GetListOfEvents(KS_Application app)
        {
            var _evDAO = new KSEventDAO(logger);
            var methodName = "GetListOfEvents";
            List<EventDefinition> events = null;
            logger.EntryMessage(this._className, methodName);
            try
            {
                events = _evDAO.GetListOfEvents(app);
                // If the DAO returns null, reading Count throws, and the catch turns that into a
                // 500. An empty list skips the filter and is returned as it is.
                if(events.Count> 0)
                {
                    // Keeps only events whose Active flag is true. For example, three events with
                    // one inactive return the other two.
                    events = events.Where(ev => (ev.Active == true)).ToList();
                }
            }
            catch (Exception e)
            {
                logger.Error(this._className, methodName, e.ToString());

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(e.Message + ""))
                });
            }
            finally
            {
                logger.ExitMessage(this._className, methodName);
            }


            return events;
        }

        [HttpPost]
        [Route("retrieveEventsRecordsForJobStreamOrder")]
        public IHttpActionResult RetrieveEventsRecordsForJobStreamOrder(JObject j)
        {
            var _evDAO = new KSEventDAO(logger);
            var methodName = "RetrieveEventsRecordsForJobStreamOrder.";
            logger.EntryMessage(this._className, methodName);
            List<EventDefinition> events = null;
            try
            {
                dynamic json = j;

                // Reads the idsToRetrieve property of the body as a single string, and the DAO
                // decides how to split it. If the property is missing, the dynamic lookup yields
                // null, calling ToObject on it throws, and the client gets a 500.
                var idsToRetrieve = ((string)json.idsToRetrieve.ToObject<string>());
                events = _evDAO.RetrieveEventsForJobStream(idsToRetrieve);

            }
            catch (Exception e)
            {
                logger.Error(this._className, methodName, e.ToString());

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(e.Message + ""))
                });
            }
            finally
            {
                logger.ExitMessage(this._className, methodName);
            }


            return Ok(events);
        }
        [HttpPost]
        [Route("saveJobStream")]
        public IHttpActionResult SaveJobStream(JObject j)
        {
            String methodName = "SaveJobStream";
            // Stays -1 when the body is null, so the client then gets Ok(-1) and nothing is saved.
            int id = -1;
            logger.EntryMessage(this._className, methodName);
            try
            {
                if (j != null)
                {

                    dynamic json = j;

                    // Deserializes the whole JSON body into a JobStream with Json.NET's default
                    // property mapping; unmatched body properties are ignored.
                    MitaVel.JobStream jb = (MitaVel.JobStream)json.ToObject<MitaVel.JobStream>();
                    // The DAO's return value is sent back to the client as the saved job stream's
                    // id.
                    id = jobStreamDAO.SaveJobStreamInSubmapping(jb);
                }
            }
            catch (Exception e)
            {
                logger.Error(this._className, methodName, e);

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(e.Message + ""))
                });
            }
            finally
            {
                logger.ExitMessage(this._className, methodName);
            }


            return Ok(id);
        }
        [HttpPost]
        [Route("deleteJobStreamData")]
        public IHttpActionResult DeleteJobStreamData([FromBody] int jobStreamId)
        {
            String methodName = "DeleteJobStreamData";

            logger.EntryMessage(this._className, methodName);

            // Replaced by the DAO's result on success; on failure the method throws instead, so -1
            // is never returned.
            int id = -1;
            try
            {
                id = jobStreamDAO.DeleteJobStreamData(jobStreamId);
            }
            catch (Exception e)
            {
                logger.Error(this._className, methodName, e.ToString());

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(string.Format(e.Message + ""))
                });
            }
            finally
            {
                logger.ExitMessage(this._className, methodName);
            }


            return Ok(id);

        }
    }
}
