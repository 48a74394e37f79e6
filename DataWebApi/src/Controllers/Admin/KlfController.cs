/*
 * Manages linked-server definitions under the klf prefix. It creates, saves, checks by name and
 * deletes them, lists them per user, lists a server's tables, and creates a database from one.
 * Most actions take a raw JObject body and convert it to LinkedServer with ToObject before calling
 * the matching KlfDAO method, whose result is returned with status 200. Any exception becomes a
 * 500 whose body is the exception message, and entry and exit are logged around each action.
 */
using DataWebApi.KSAPIFilters;
using KSDAO;
using MitaVel;
using KSLogger;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace DataWebApi.Controllers.Admin
{
    [RoutePrefix("klf")]
    [KSAPIFilters.KSAuthorization]
    public class KlfController : ApiController
    {
        private readonly KSLogger.KSLogger _logger;
        private readonly KlfDAO _klfDAO;
        private readonly string _className;

        /// <summary>
        /// The logger is obtained before the DAO is built because KlfDAO receives it. All three
        /// fields are readonly and stay fixed for the controller's lifetime.
        /// </summary>
        public KlfController()
        {
            _className = "KlfController";
            _logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
            _klfDAO = new KlfDAO(_logger);
        }

        [Route("createLinkedServer")]
        [HttpPost]
        public IHttpActionResult CreateLinkedServer(JObject jObject)
        {
            var methodName = "CreateLinkedServer";
            var result = -1;
            _logger.EntryMessage(_className, methodName);
            try
            {
                // With no body, the DAO is not called and the client gets 200 with the initial -1.
                if (jObject != null)
                {
                    // ToObject maps JSON properties onto LinkedServer. A value that cannot convert
                    // to a property's type throws, and the request ends as a 500.
                    LinkedServer linkedServer = jObject.ToObject<LinkedServer>();
                    result = _klfDAO.CreateLinkedServer(linkedServer);
                }
                return Ok(result);
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content =
                    new StringContent(e.Message)
                });
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }

        }

        [Route("checkLinkedServer")]
        [HttpPost]
        public IHttpActionResult CheckLinkedServer([FromBody] JObject jObject)
        {
            var methodName = "CheckLinkedServer";
            _logger.EntryMessage(_className, methodName);
            var result = false;
            try
            {
                // There is no null check here, unlike CreateLinkedServer. A missing body makes
                // this call throw, and the request ends as a 500.
                LinkedServer linkedServer = jObject.ToObject<LinkedServer>();
                // Only the Name property is used, and the DAO answers with a bool for that name.
                result = _klfDAO.CheckLinkedServer(linkedServer.Name);
                return Ok(result);
            }
            catch (Exception e)
            {
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content =
                    new StringContent(e.Message)
                });
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
        }

        [Route("getLinkedServers")]
        [HttpPost]
        public IHttpActionResult GetLinkedServers([FromBody] int userInSession)
        {
            var methodName = "GetLinkedServers";
            _logger.EntryMessage(_className, methodName);

            try
            {
                var linkedServers = _klfDAO.GetLinkedServers(userInSession);
                return Ok(linkedServers);
            }
            catch (Exception e)
            {
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content =
                    new StringContent(e.Message)
                });
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
        }

        [Route("getLinkedServerTables")]
        [HttpPost]
        public IHttpActionResult GetLinkedServerTables(KSEntity linkedServer)
        {
            var methodName = "GetLinkedServerTables";
            _logger.EntryMessage(_className, methodName);

            try
            {
                // The server is identified by the Text property of the KSEntity body.
                var linkedServerTables = _klfDAO.GetLinkedServerTables(linkedServer.Text);
                return Ok(linkedServerTables);
            }
            catch (Exception e)
            {
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content =
                    new StringContent(e.Message)
                });
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
        }

        [Route("createDatabaseFromLinkedServer")]
        [HttpPost]
        public IHttpActionResult CreateDatabaseFromLinkedServer(JObject jObject)
        {
            var methodName = "CreateDatabaseFromLinkedServer";
            var result = new List<string>();
            _logger.EntryMessage(_className, methodName);

            try
            {
                // A null body is not treated as an error here: the result is a one-item list
                // holding a message, returned with 200. Callers therefore read the outcome from
                // the list contents rather than from the status code.
                if (jObject != null)
                {
                    
                    LinkedServer linkedServer = jObject.ToObject<LinkedServer>();
                    // The DAO's list of strings replaces the empty list created above.
                    result = _klfDAO.CreateDatabaseFromLinkedServer(linkedServer);
                }
                else
                {
                    result.Add("The Linked Server Object is null.");
                }
                return Ok(result);
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content =
                    new StringContent(e.Message)
                });
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
        }

        [Route("saveLinkedServer")]
        [HttpPost]
        public IHttpActionResult SaveLinkedServer(JObject jObject)
        {
            var methodName = "SaveLinkedServer";
            var result = -1;
            _logger.EntryMessage(_className, methodName);
            try
            {
                if (jObject != null)
                {
                    // This has the same shape as CreateLinkedServer but calls SaveLinkedServer; a
                    // null body returns 200 with -1.
                    LinkedServer linkedServer = jObject.ToObject<LinkedServer>();
                    result = _klfDAO.SaveLinkedServer(linkedServer);
                }
                return Ok(result);
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content =
                    new StringContent(e.Message)
                });
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
        }

        [Route("deleteLinkedServer")]
        [HttpPost]
        public IHttpActionResult DeleteLinkedServer([FromBody] JObject jObject)
        {
            var methodName = "DeleteJobStreamData";
            _logger.EntryMessage(_className, methodName);
            var result = -1;
            try
            {
                LinkedServer linkedServer = jObject.ToObject<LinkedServer>();

                // Both Id and Name are passed to the DAO. Properties missing from the JSON arrive
                // as their type's default value, and a missing body throws before this line and
                // ends as a 500.
                result = _klfDAO.DeleteLinkedServer(linkedServer.Id, linkedServer.Name);
                return Ok(result);
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content =
                    new StringContent(e.Message)
                });
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
        }

    }
}
