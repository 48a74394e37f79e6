/*
 * Serves POST endpoints under the synergy prefix, marked with the KSAuthorization filter
 * attribute. Some endpoints manage stored Synergy server records through SynergyDAO. Others query
 * a remote server described in the request body for entities, request types, request fields and
 * document type fields through the WelraBex services, and normalise its Url with
 * StringUtility.GetPathWithSlash before calling out. Every action logs entry and exit through the
 * inherited logger and rethrows any exception as an HttpResponseException carrying the exception
 * message, with status 404 except the save action, which uses 500. Services are built once per
 * controller, except the document type service, which is rebuilt from each request's server
 * definition.
 */
using DataWebApi.KSAPIFilters;
using KSDAO;
using MitaVel.Synergy;
using MitaVel;
using WelraBex.Entities;
using WelraBex.Services;
using GarbeTec;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Entity = WelraBex.Entities.Entity;

namespace DataWebApi.Controllers.Admin.Services
{
    [RoutePrefix("synergy")]
    [KSAuthorization]
    public class SynergyController : BaseController
    {
        #region Initialization 
        private RequestTypeService _requestTypeService;
        private RequestFieldService _requestFieldService;
        /// <summary>
        /// _documentTypeService stays null after construction and is only assigned inside
        /// GetDocumentFields.
        /// </summary>
        private DocumentTypeService _documentTypeService;
        private EntitiesService _entitiesReference;
        private SynergyDAO _synergyDAO;

        public SynergyController()
        {
            className = "SynergyController";
            // Initialize services with logger
            _requestTypeService = new RequestTypeService();
            _requestFieldService = new RequestFieldService();
            _entitiesReference = new EntitiesService(logger);
            _synergyDAO = new SynergyDAO(logger);
        }
        #endregion
        #region Synergy Config Methods

        /// <summary>
        /// Gets the list of synergy servers
        /// </summary>
        /// <returns><see cref="List{SynServer}"/></returns>
        [Route("getSynergyServerList"), HttpPost]
        public IHttpActionResult getSynergyServerList([FromBody] KSUser user)
        {
            //Variables
            string methodName = "getSynergyServerList";
            List<SynServer> serverList = new List<SynServer>();

            logger.EntryMessage(className, methodName);
            try
            {
                serverList = _synergyDAO.GetSynergyServerList(user);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent(string.Format(ex.Message)) });
            }
            // This exit entry sits after the try/catch rather than in a finally, so it is written
            // only when no exception escapes.
            logger.ExitMessage(className, methodName);

            return Ok(serverList);
        }

        /// <summary>
        /// Saves/Updates method for the present Synergy Server
        /// </summary>
        [Route("saveSynergyServer"), HttpPost]
        public IHttpActionResult SaveSynergyServer(SynServer synergyServer)
        {
            string methodName = "SaveSynergyServer";

            int resp = -1;
            try
            {

                // ModifiedDate is always stamped with local server time, while CreateDate is
                // overwritten only when IsNew is true, so an existing server keeps the CreateDate
                // sent in the body.
                logger.EntryMessage(className, methodName);

                // Set modified Date
                synergyServer.ModifiedDate = DateTime.Now;
                // Set Create Date in case is a new synergy server
                synergyServer.CreateDate = synergyServer.IsNew ? DateTime.Now : synergyServer.CreateDate;
                // Save/update synergyServer
                resp = _synergyDAO.SaveUpdateSynergyServer(synergyServer);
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

            return Ok(resp);
        }

        /// <summary>
        /// Deletes the Synergy Server 
        /// </summary>
        [Route("deleteSynergyServer"), HttpPost]
        public IHttpActionResult DeleteSynergyServer(SynServer synergyServer)
        {
            string methodName = "DeleteSynergyServer";

            int resp = -1;
            try
            {
                logger.EntryMessage(className, methodName);
                // The whole SynServer from the body is passed to the DAO, not just an identifier.
                resp = _synergyDAO.DeleteSynergyServer(synergyServer);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent(string.Format(ex.Message)) });
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }

            return Ok(resp);
        }

        /// <summary>
        /// Tests Synergy Server
        /// </summary>
        [Route("testSynergyServer"), HttpPost]
        public IHttpActionResult TestSynergyServer(SynergyWorkflowDef synergyServer)
        {
            string methodName = "TestSynergyServer";
            int resp = -1;
            try
            {
                // The test is a live call that requests RequestType entities and returns their
                // count. A reachable server with no request types answers 200 with 0, and any
                // failure in the call answers 404 with the exception message. The Url
                // normalisation also changes the posted object before the call.
                logger.EntryMessage(className, methodName);

                // Toggle slash 
                synergyServer.Url = StringUtility.GetPathWithSlash(synergyServer.Url);

                // perform a get entity to test
                resp = _entitiesReference.GetEntityList("RequestType", synergyServer, true).Count;



            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex);

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }

            return Ok(resp);
        }
        #endregion
        #region Synergy Methods 


        /// <summary>
        /// Gets Synergy Element List
        /// </summary>
        [Route("getSynergyElementList"), HttpPost]
        public IHttpActionResult GetSynergyElementList([FromUri] string type, SynergyWorkflowDef synergyServer)
        {
            string methodName = "GetSynergyElementList";

            // Variables
             List<Entity> elements = new List<Entity>();

            // Log Start
            logger.EntryMessage(className,methodName);
            try
            {

                // Get Entity List
                synergyServer.Url = StringUtility.GetPathWithSlash(synergyServer.Url);
                // type comes from the query string and is passed unchanged as the entity type
                // name, as TestSynergyServer does with the fixed name RequestType.
                elements = _entitiesReference.GetEntityList(type,synergyServer, true);
            }
            catch (Exception ex)
            {
                logger.Error(className,methodName, ex.ToString());

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent(string.Format(ex.Message)) });
            }

            logger.ExitMessage(className,methodName);
            return Ok(elements);
        }


        /// <summary>
        /// Gets Synergy Request Type List
        /// </summary>
        [Route("createRequest"), HttpPost]
        public IHttpActionResult CreateRequest()
        {
            // Variables
            string methodName = "createRequest";

            // Unlike the other remote queries, this action receives no server definition and calls
            // GetRequestTypes with no arguments.
            List<Entity> requestTypesResponse = null;

            // Log start
            logger.EntryMessage(className,methodName);
            try
            {
                // Get Request Types
                requestTypesResponse = _requestTypeService.GetRequestTypes();
            }
            catch (Exception ex)
            {
                logger.Error(className,methodName, ex.ToString());

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent(string.Format(ex.Message)) });
            }
            // Log End
            logger.ExitMessage(className,methodName);


            return Ok(requestTypesResponse);
        }


        /// <summary>
        /// Gets the fields of a request type
        /// </summary>
        [Route("getRequestFields"),HttpPost]
        public IHttpActionResult GetRequestFields([FromUri] int requestTypeId, SynergyWorkflowDef synergyServer)
        {
            string methodName = "getRequestFields";
            List<RequestField> response = new List<RequestField>();

            // Log Start
            logger.EntryMessage(className,methodName);
            // A negative requestTypeId skips the remote call and returns 200 with the empty list
            // created above; for example, requestTypeId=-1 yields [] rather than an error.
            try
            {
                // Retrieve Request Fields
                if (requestTypeId >= 0)
                {
                    // Toggle slash 
                    synergyServer.Url = StringUtility.GetPathWithSlash(synergyServer.Url);
                    response = _requestFieldService.GetRequestFields(requestTypeId, synergyServer, true);

                }
            }
            catch (Exception ex)
            {
                logger.Error(className,methodName, ex.ToString());

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent(string.Format(ex.Message)) });
            }
            // Log End
            logger.ExitMessage(className,methodName);

            return Ok(response);
        }

        /// <summary>
        /// Gets the fields of a document type
        /// </summary>
        [Route("getDocumentFields"),HttpPost]
        public IHttpActionResult GetDocumentFields([FromUri] int documentTypeId, SynergyWorkflowDef synergyServer)
        {
            string methodName = "GetDocumentFields";

            // Variables
            List<RequestField> response = new List<RequestField>();

            // Log Start
            logger.EntryMessage(className,methodName);
            // Same rule as for request fields: documentTypeId below 0 returns an empty list
            // without contacting the server.
            try
            {
                // Retrieve Document Fields
                if (documentTypeId >= 0)
                {
                    // Toggle slash 
                    synergyServer.Url = StringUtility.GetPathWithSlash(synergyServer.Url);
                    // A new service is created per call from the normalised server definition and
                    // stored in the field, replacing any instance from an earlier request.
                    _documentTypeService = new DocumentTypeService(synergyServer);
                    response = _documentTypeService.GetDocumentTypeFields(documentTypeId,synergyServer, true);

                }
            }
            catch (Exception ex)
            {
                logger.Error(className,methodName, ex.ToString());

                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent(string.Format(ex.Message)) });
            }
            // Log End
            logger.ExitMessage(className,methodName);

            return Ok(response);
        }
        #endregion

    }
}
