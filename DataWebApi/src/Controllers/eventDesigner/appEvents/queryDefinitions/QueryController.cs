/*
 * Manages stored query definitions for application events and derives SQL text and column lists
 * from them. The constructor creates one logger, a QueriesDAO and a ConnectionDAO, and hands the
 * two DAOs to a QueryService. Some actions therefore go through the service while others call the
 * same DAO instances directly. Error handling varies by return type. Actions that return plain
 * values log the exception and return their default: null, an empty list, 0 or an empty string.
 * Actions that return IHttpActionResult answer failures with a 404 response.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using KSClientDAO;
using KSClientDAO.Services;
using KSContracts;
using MitaVel;
using GarbeTec;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using KSDAO;

#endregion

namespace DataWebApi.Controllers.eventDesigner.appEvents.queryDefinitions
{
    [RoutePrefix("appEvents/queryDefinitions")]
    [KSAPIFilters.KSAuthorization]
    public class QueryController : ApiController
    {
        private String className;

        QueriesDAO _queryDAO = null;
        ConnectionDAO _connectionDAO = null;
        IKSLogger logger;
        QueryService _queryService = null;

        public QueryController()
        {
            logger = KSLogger.KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
            _queryDAO = new KSDAO.QueriesDAO(logger);
            className = this.GetType().Name;
            _connectionDAO = new KSDAO.ConnectionDAO(logger);

            // The service receives the same DAO instances the controller uses directly, so both
            // paths share one logger and one pair of DAOs.
            _queryService = new QueryService(logger, _queryDAO, _connectionDAO);
        }


        [Route("queryDefinition")]
        [HttpPost]
        public Query GetQueryDefinition([FromBody] JObject j)
        {
            String methodName = "GetQueryDefinition";
            Query queryDefinition = null;
            logger.EntryMessage(className, methodName);
            try
            {
                dynamic data = j;
                Query queryObject = data.query.ToObject<Query>();
                int eventId = data.eventId.ToObject<int>();

                // A definition is built only for a query with no Ukey, meaning null or empty. If
                // Ukey is set, or if anything throws, the method returns null.
                if (queryObject.Ukey == null || queryObject.Ukey == string.Empty)
                {
                    queryDefinition = _queryService.GetQueryDefinition(eventId, queryObject);
                }
            }
            catch (Exception e)
            {
                logger.Error(className, methodName, e.ToString());
            }
            logger.ExitMessage(className, methodName);
            return queryDefinition;
        }



        /// <summary>
        /// Method to Fetch all Queries by Application.
        /// </summary>
        /// <param name="queryObject"></param>
        [Route("listOfQueries")]
        [HttpPost]
        public List<Query> GetListOfQueries([FromBody] KS_Application queryObject)
        {
            String methodName = "GetListOfQueries";
            List<Query> queryList = new List<Query>();
            logger.EntryMessage(className, methodName);
            try
            {
                // If the DAO throws, the error is logged and the empty list created above is
                // returned, so the caller cannot tell a failure from an application with no
                // queries.
                queryList = _queryDAO.GetListOfQueries(queryObject);
            }
            catch (Exception e)
            {
                logger.Error(className, methodName, e.ToString());
            }
            logger.ExitMessage(className, methodName);
            return queryList;
        }


        [Route("deleteQuery")]
        [HttpPost]
        public int DeleteQuery([FromBody] Query query)
        {
            String methodName = "DeleteQuery";
            int queryId = 0;
            logger.EntryMessage(className, methodName);
            try
            {
                // Any exception is logged and 0 is returned in place of the DAO's result.
                queryId = _queryDAO.DeleteQuery(query);
            }
            catch (Exception e)
            {
                logger.Error(className, methodName, e.ToString());
            }
            logger.ExitMessage(className, methodName);
            return queryId;
        }


        [Route("saveQuery")]
        [HttpPost]
        public IHttpActionResult SaveQuery([FromUri] int isValidQuery, [FromBody] Query query)
        {
            String methodName = "SaveQuery";
            int saveStatus = 0;
            logger.EntryMessage(className, methodName);
            try
            {
                saveStatus = _queryService.SaveQuery(query, isValidQuery == 1);
            }
            catch (Exception e)
            {
                logger.Error(className, methodName, e.ToString());
                // A failed save is answered with a 404 whose body is the exception message, unlike
                // the 500 responses the data-reader controllers send.
                var response = new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    Content = new StringContent(e.Message)
                };
                throw new HttpResponseException(response);
            }
            logger.ExitMessage(className, methodName);
            return Ok(saveStatus);
        }

        [Route("verifyQuery")]
        [HttpPost]
        public IHttpActionResult ValidationPreviousSaveQuery([FromBody] Query query)
        {
            String methodName = "ValidationPreviousSaveQuery";
            logger.EntryMessage(className, methodName);
            List<EventDefinition> lstEvents = new List<EventDefinition>();
            try
            {
                // Returns the event definitions the DAO reports for this query. Any error becomes
                // a 404 whose body is the exception message.
                lstEvents = _queryDAO.ValidationPreviousSaveQuery(query);
            }
            catch (Exception e)
            {
                logger.Error(className, methodName, e.ToString());
                var response = new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    Content = new StringContent(e.Message)
                };
                throw new HttpResponseException(response);
            }
            logger.ExitMessage(className, methodName);
            return Ok(lstEvents);
        }


        [Route("generateSQL")]
        [HttpPost]
        public string GenerateSQL([FromBody] Query query)
        {
            String methodName = "GenerateSQL";
            string sql_query = string.Empty;
            ClientConnection conn = new ClientConnection();
            logger.EntryMessage(className, methodName);
            try
            {
                // Only the connection Id is set here. conn is then replaced by the object
                // GetConnectionDetails returns, and that object is passed to GenerateSQL with
                // false as the third argument.
                conn.Id = query.ConnectionId;
                conn = _connectionDAO.GetConnectionDetails(conn);
                sql_query = _queryDAO.GenerateSQL(query, conn, false);
            }
            catch (Exception e)
            {
                // On failure the empty string set at the start is returned, so callers receive no
                // SQL text and no error status.
                logger.Error(className, methodName, e.ToString());
            }
            finally
            {
                if (conn != null)
                {
                    conn = null;
                }
            }
            logger.ExitMessage(className, methodName);
            return sql_query;
        }


        [Route("buildColumns")]
        [HttpPost]
        public List<ColumnDefinition> BuildColumns([FromBody] Query query)
        {
            String methodName = "BuildColumns";
            logger.EntryMessage(className, methodName);
            List<ColumnDefinition> columnList = new List<ColumnDefinition>();
            try
            {
                // Column building runs through the service, and an error here yields the empty
                // list created above.
                columnList = _queryService.BuildColumns(query);
            }
            catch (Exception e)
            {
                logger.Error(className, methodName, e.ToString());
            }
            logger.ExitMessage(className, methodName);
            return columnList;
        }


        [Route("upgradeQueries")]
        [HttpPost]
        public IHttpActionResult UpgradeQueries([FromBody] KS_Application application)
        {
            String methodName = "UpgradeQueries";
            // The -1 starting value never reaches the client, because any failure before the
            // service call ends in a 404 instead of a return.
            int saveStatus = -1;
            logger.EntryMessage(className, methodName);
            ClientConnection conn = new ClientConnection();
            DbDataReaderDAO config = new DbDataReaderDAO(logger);
            try
            {
                // The application's ConnectionId selects the connection whose live tables and
                // views are read. Those definitions are passed to the service together with the
                // application.
                conn.Id = application.ConnectionId;
                conn = _connectionDAO.GetConnectionDetails(conn);
                List<TableDefintion> lstTables = config.GetTablesAndViews(conn);


                saveStatus = _queryService.UpgradeQueries(application, lstTables);
            }
            catch (Exception e)
            {
                // Only e.Message is logged here, not the full exception text that the other
                // actions log. The client receives the fixed connection message instead of the
                // error itself.
                logger.Error(className, methodName, "Unable to load database schema. Please verify that your connection properties are correct." + e.Message);
                var response = new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    Content = new StringContent("Unable to load database schema. Please verify that your connection properties are correct.")
                };
                throw new HttpResponseException(response);
            }
            logger.ExitMessage(className, methodName);
            return Ok(saveStatus);
        }
    }
}
