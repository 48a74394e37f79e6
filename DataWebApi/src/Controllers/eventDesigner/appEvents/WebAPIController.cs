/*
 * Exposes POST endpoints under the appEvents route prefix that manage stored web API definitions
 * and let a user try them out. List, details, save, delete and the pre-save check pass the posted
 * data straight to a WebAPIDAO. Execute, OAuth2, path listing and response parsing go through a
 * WebApiExecutor, and JSON-to-XML conversion uses StringUtility. Every action logs entry, writes
 * the full exception to the log on failure and rethrows it as an HttpResponseException carrying
 * only the message, then logs exit. The constructor builds both helpers, and they share one
 * logger.
 */
using DataWebApi.KSAPIFilters;
using KSClientDAO;
using KSDAO;
using MitaVel;
using KSLogger;
using GarbeTec;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;

namespace DataWebApi.Controllers.eventDesigner.appEvents
{
    [RoutePrefix("appEvents")]
    [KSAuthorization]
    public class WebAPIController : ApiController
    {
        /// <summary>
        /// Used as the class tag in every log call; it is taken from GetType().Name, so it follows
        /// the runtime type.
        /// </summary>
        private string className;
        /// <summary>
        /// Also handed to the DAO and the executor in the constructor, so all three write to the
        /// same logger.
        /// </summary>
        KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
        private WebAPIDAO _dao;
        /// <summary>
        /// Several actions set this field to null in their finally blocks, so after one of them
        /// runs, this instance no longer has an executor.
        /// </summary>
        private WebApiExecutor webApiExecutor;
        public WebAPIController()
        {
            _dao = new WebAPIDAO(logger);
            className = GetType().Name;
            webApiExecutor = new WebApiExecutor(logger);
        }

        [Route("listOfWebApi")]
        [KSAuthorization]
        [HttpPost]
        public List<WebAPIDefinition> GetListOfWebAPIs(KS_Application app)
        {

            string mName = "GetListOfWebAPIs";
            List<WebAPIDefinition> webApiList = new List<WebAPIDefinition>();

            logger.EntryMessage(className, mName);

            try
            {
                // The empty list is only a placeholder; on success it is replaced by whatever the
                // DAO returns.
                webApiList = _dao.GetListOfWebAPI(app);
            }
            catch (Exception e)
            {
                logger.Error(className, mName, e.ToString());
                // The client gets status 500 with just e.Message, while the full stack trace stays
                // in the log.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(e.Message) });
            }

            logger.ExitMessage(className, mName);
            return webApiList;
        }

        [Route("deleteWebApi")]
        [HttpPost]
        public int DeleteWebApi(WebAPIDefinition w)
        {

            string mName = "DeleteWebApi";
            // The -1 never reaches the caller on its own: a DAO exception makes the method throw
            // instead, so the result is always the DAO's return value.
            int deleted = -1;

            logger.EntryMessage(className, mName);

            try
            {
                deleted = _dao.DeleteWebApi(w);
            }
            catch (Exception e)
            {
                logger.Error(className, mName, e.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(String.Format(e.Message)) });
            }

            logger.ExitMessage(className, mName);
            return deleted;
        }

        [Route("getWebApiDetails")]
        [HttpPost]
        public WebAPIDefinition GetWebAPIDetails(WebAPIDefinition w)
        {

            // The trailing period is part of the method name as it appears in the log.
            string mName = "GetWebAPIDetails.";
            WebAPIDefinition WebApiDef = new WebAPIDefinition();

            logger.EntryMessage(className, mName);

            try
            {
                WebApiDef = _dao.GetWebAPIDetails(w);
            }
            catch (Exception e)
            {
                logger.Error(className, mName, e.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(String.Format(e.Message)) });
            }

            logger.ExitMessage(className, mName);
            return WebApiDef;
        }

        [Route("saveWebApi")]
        [HttpPost]
        public int SaveWebApi(WebAPIDefinition w)
        {

            string mName = "SaveWebApi";
            int id = -1;

            logger.EntryMessage(className, mName);

            try
            {
                // The returned id is the DAO's result, passed back unchanged to the caller.
                id = _dao.SaveUpdateWebAPIDetails(w, isFromUI: true);
            }
            catch (Exception e)
            {
                logger.Error(className, mName, e.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(String.Format(e.Message)) });
            }

            logger.ExitMessage(className, mName);
            return id;
        }

        [Route("executeWebApi")]
        [HttpPost]
        public string ExecuteWebApi(WebAPIDefinition w)
        {

            string mName = "ExecuteWebApi.";

            string response = string.Empty;

            logger.EntryMessage(className, mName);

            try
            {
                // The raw response string from the executor is what this action returns, unless
                // the expired-token branch below replaces it.
                response = webApiExecutor.ExecuteWebApi(w, false, true);

                // if error is returned is because the token is expired, invoke the refresh of the token.
                if (webApiExecutor.WebApiTokenExpired(response))
                {
                    // The refresh works on w itself, and w is saved right after, so the refreshed
                    // definition is stored before the retry uses it.
                    webApiExecutor.RefreshWebApiToken(w);
                    // The discard drops the id returned by the save, because only the persisted
                    // side effect matters here.
                    _ = _dao.SaveUpdateWebAPIDetails(w, true);
                    // Only one retry is made: if this second call also reports an expired token,
                    // that response is returned as it is.
                    response = webApiExecutor.ExecuteWebApi(w, false, true);
                }

            }
            catch (Exception e)
            {
                logger.Error(className, mName, e.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(String.Format(e.Message)) });
            }
            finally
            {
                // Runs on success and on failure alike, so the executor field is cleared even when
                // the call throws.
                webApiExecutor = null;
            }

            logger.ExitMessage(className, mName);
            return response;
        }

        [Route("oauth2WebApi")]
        [HttpPost]
        public string OAuth2WebApi(WebAPIDefinition w)
        {

            string mName = "OAuth2WebApi";
            string response = string.Empty;

            logger.EntryMessage(className, mName);

            try
            {
                // Result of the OAuth2 call is returned to the client as a plain string.
                response = webApiExecutor.OAuth2WebApi(w, false, true);
            }
            catch (Exception e)
            {
                logger.Error(className, mName, e.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(String.Format(e.Message)) });
            }
            finally
            {
                webApiExecutor = null;
            }

            logger.ExitMessage(className, mName);
            return response;
        }

        [Route("getAllPaths")]
        [HttpPost]
        public List<KSEntity> GetAllPathsOfResponse(JObject j)
        {
            var mName = "GetAllPathsOfResponse";
            logger.EntryMessage(className, mName);
            List<KSEntity> listOfPaths = new List<KSEntity>();

            try
            {
                // The body must carry a string property named response; if it is absent, the
                // dynamic access fails here and the client sees a 500.
                string response = ((dynamic)j).response.ToObject<string>();
                listOfPaths = webApiExecutor.GetAllPathsOfResponse(response);
            }
            catch (Exception ex)
            {
                logger.Error(className, mName, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(String.Format(ex.Message)) });
            }
            finally
            {
                webApiExecutor = null;
            }

            logger.ExitMessage(className, mName);
            return listOfPaths;
        }

        [Route("parseApiResponse")]
        [HttpPost]
        public string ParseApiResponse(JObject j)
        {
            // This action logs under the name "ExecuteWebApi.", so its log lines look like those
            // of ExecuteWebApi.
            var mName = "ExecuteWebApi.";
            logger.EntryMessage(className, mName);
            string output = string.Empty;

            try
            {
                string response = ((dynamic)j).response.ToObject<string>();
                string path = ((dynamic)j).path.ToObject<string>();
                // The cast to object makes the ToString call bind statically, whatever type the
                // parse result has at run time.
                output = ((object)webApiExecutor.ParseWebApiResponse(response, path, true)).ToString();

            }
            catch (Exception e)
            {
                logger.Error(className, mName, e.ToString());
                // Unlike the other actions, the message prepends a hint about the path before the
                // exception text, because a bad path is expected to be the usual cause.
                var errorMessage = "Failed to parse the Web API response.\nPlease check that you have entered a valid path for your response value.\n\n" + e.Message;
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(String.Format(errorMessage)) });
            }
            finally
            {
                webApiExecutor = null;
            }

            logger.ExitMessage(className, mName);
            return output;
        }

        [HttpPost]
        [Route("verifyWebAPI")]
        public IHttpActionResult ValidationPreviousSaveWebAPI([FromBody] WebAPIDefinition webApiDef)
        {

            string mName = "ValidationPreviousSaveWebAPI";

            List<EventDefinition> eventNames = new List<EventDefinition>();

            logger.EntryMessage(className, mName);

            try
            {
                // Only a stored definition with a positive Id is checked; for example Id 0 skips
                // the DAO and returns Ok with an empty list.
                if (webApiDef.Id > 0)
                    eventNames = _dao.ValidationPreviousSaveWebAPI(webApiDef);
            }
            catch (Exception e)
            {
                logger.Error(className, mName, e.ToString());
                // Failures here are reported as 404 instead of the 500 used by most other actions.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent(String.Format(e.Message)) });
            }

            logger.ExitMessage(className, mName);
            return Ok(eventNames);
        }


        [HttpPost]
        [Route("jsonToXml")]
        public HttpResponseMessage ConvertJsonToXml([FromBody] JObject input)
        {

            var mName = "ConvertJsonToXml";

            logger.EntryMessage(className, mName);

            string xml = string.Empty;
            try
            {
                // Reads the JSON text from the responseHelper property; a missing property throws
                // and ends in the 404 below.
                string json = ((dynamic)input).responseHelper.ToObject<string>();
                xml = StringUtility.ConvertJsonToXml(json);
            }
            catch (Exception ex)
            {
                logger.Error(className, mName, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent(String.Format(ex.Message)) });
            }

            logger.ExitMessage(className, mName);

            // The response is built by hand so the body is sent as raw XML text with an
            // application/xml content type, at the default status 200, without content
            // negotiation.
            return new HttpResponseMessage()
            {
                Content = new StringContent(xml, Encoding.UTF8, "application/xml")
            };
        }
    }
}
