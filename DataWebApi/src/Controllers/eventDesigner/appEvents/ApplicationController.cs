/*
 * Web API controller that serves POST endpoints for listing, saving and deleting applications,
 * folders and database connections, and for testing a connection or working out its database type.
 * Each action logs entry and exit under the shared logger and hands the work to a DAO or a
 * repository from DbFactory. Most actions turn any exception into a 404 response whose body is the
 * exception message; SaveConnection instead returns 400. Saving an application, or changing a
 * connection's date or alias formatting, triggers RefreshQueries. RefreshQueries reads the
 * connection's tables and views and passes them to the query service. Failures during that refresh
 * are logged and swallowed, so the save result still stands.
 */
using KSContracts.KSDAO;
using KSClientDAO;
using DataWebApi.KSAPIFilters;
using KSDAO;
using MitaVel;
using KSLogger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Security;

namespace DataWebApi.Controllers.eventDesigner.appEvents
{
    /// <summary>
    /// The prefix is joined with each action's Route, and the KSAuthorization attribute is applied
    /// to every action of the controller.
    /// </summary>
    [RoutePrefix("eventDesigner/appEvents")]
    [KSAuthorization]
    public class ApplicationController : ApiController
    {
        /// <summary>
        /// The same logger instance is handed to both DAOs and the query service, so their messages
        /// go to the "KSPortalLogger" logger alongside this controller's.
        /// </summary>
        private KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
        /// <summary>
        /// Used as the first argument of every log call; it is set in the constructor, not taken
        /// from the type.
        /// </summary>
        private string className;
        private KSApplicationsDAO _appDAO;
        private ConnectionDAO _connectionDAO;

        private QueriesDAO _queryDao;
        private KSClientDAO.Services.QueryService _queryService;

        /// <summary>
        /// Order matters: _connectionDAO and _queryDao must exist before the QueryService is built,
        /// because both are passed into its constructor.
        /// </summary>
        public ApplicationController()
        {
            _appDAO = new KSApplicationsDAO(logger);
            _connectionDAO = new ConnectionDAO(logger);

            className = "ApplicationController";

            _queryDao = new QueriesDAO(logger);
            _queryService = new KSClientDAO.Services.QueryService(logger, _queryDao, _connectionDAO);
        }

        [Route("getListOfAppsFolders")]
        [HttpPost]
        public IHttpActionResult GetListOfAppsFolders(KSUser user)
        {
            var methodName = "GetListOfAppsFolders";
            List<KSEntity> apps = null;
            logger.EntryMessage(className, methodName);
            try
            {
                // The same user object is passed for both user arguments.
                apps = _appDAO.GetApplicationsAndFolders(user, true, user, true);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                // Every exception type, not only a missing record, reaches the client as 404
                // NotFound with the message as its body.
                throw new HttpResponseException(new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound)
                {
                    Content = new System.Net.Http.StringContent(ex.Message)
                });
            }
            logger.ExitMessage(className, methodName);
            return Ok(apps);
        }

        [Route("getListOfApps")]
        [HttpPost]
        public IHttpActionResult GetListOfAppsOnly([FromBody] KSUser user)
        {
            var methodName = "GetListOfAppsOnly";
            List<KS_Application> apps = null;
            logger.EntryMessage(className, methodName);
            try
            {
                apps = _appDAO.GetListOfApplications(user);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                throw new HttpResponseException(new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound)
                {
                    Content = new System.Net.Http.StringContent(ex.Message)
                });
            }
            logger.ExitMessage(className, methodName);
            return Ok(apps);
        }

        [Route("saveFolder")]
        [HttpPost]
        public IHttpActionResult SaveFolder([FromBody]KSFolder folder)
        {
            var methodName = "SaveFolder";
            var result = -1;
            logger.EntryMessage(className, methodName);
            try
            {
                // On success the DAO's return value replaces the -1 default; on failure the action
                // throws, so the client never sees -1 from this path.
                result = _appDAO.SaveFolder(folder);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                throw new HttpResponseException(new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound)
                {
                    Content = new System.Net.Http.StringContent(ex.Message)
                });
            }
            logger.ExitMessage(className, methodName);
            return Ok(result);
        }

        [Route("deleteAppOrFolder")]
        [HttpPost]
        public IHttpActionResult DeleteAppOrFolder([FromBody]KSEntity appOrFolder)
        {
            var methodName = "DeleteAppOrFolder";
            var result = 0;
            logger.EntryMessage(className, methodName);
            try
            {
                result = _appDAO.DeleteAppOrFolder(appOrFolder);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                throw new HttpResponseException(new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound)
                {
                    Content = new System.Net.Http.StringContent(ex.Message)
                });
            }
            logger.ExitMessage(className, methodName);
            return Ok(result);
        }

  

        [Route("saveApplication")]
        [HttpPost]

        public IHttpActionResult SaveApplication([FromBody]KS_Application app)
        {

            var methodName = "SaveApplication";
            logger.EntryMessage(className, methodName);
            try
            {
                // The id returned by the DAO is written back onto the request object, and that id
                // is what the action finally returns.
                app.Id = _appDAO.SaveApplication(app);

                // The connection is reloaded by the reference on the application and refreshed
                // only when found with a positive Id. An exception here still yields 404, even
                // though the application was already saved on the line above.
                var savedConnection = _connectionDAO.GetConnectionDetails(app.Connection);
                if (savedConnection != null && savedConnection.Id > 0)
                {
                    // A failure inside the refresh is caught there, so it never turns a successful
                    // save into an error response.
                    RefreshQueries(savedConnection);
                }

            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                throw new HttpResponseException(new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound)
                {
                    Content = new System.Net.Http.StringContent(ex.Message)
                });
            }
            logger.ExitMessage(className, methodName);
            return Ok(app.Id);
        }

        [Route("getListOfConnections")]
        [HttpPost]
        public IHttpActionResult GetListOfConnections(KSUser user)
        {
            var methodName = "GetListOfConnections";
            List<ClientConnection> connections = null;
            logger.EntryMessage(className, methodName);
            try
            {
                // The same user object is passed for both user arguments.
                connections = _connectionDAO.GetListOfConnections(user, user);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                throw new HttpResponseException(new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound)
                {
                    Content = new System.Net.Http.StringContent(ex.Message)
                });
            }
            logger.ExitMessage(className, methodName);
            return Ok(connections);
        }

        [Route("getConnectionDetails")]
        [HttpPost]
        public IHttpActionResult GetConnectionDetails([FromBody] ClientConnection connection)
        {
            var methodName = "GetConnectionDetails";
            ClientConnection connectionDetails = null;
            logger.EntryMessage(className, methodName);
            try
            {
                connectionDetails = _connectionDAO.GetConnectionDetails(connection);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                throw new HttpResponseException(new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound)
                {
                    Content = new System.Net.Http.StringContent(ex.Message)
                });
            }
            logger.ExitMessage(className, methodName);
            return Ok(connectionDetails);
        }

        [Route("saveConnection")]
        [HttpPost]
        public IHttpActionResult SaveConnection([FromBody] ClientConnection connection)
        {
            var methodName = "SaveConnection";
            var connectionId = 0;
            logger.EntryMessage(className, methodName);
            try
            {
                // A snapshot of the stored connection is taken before the save, so UpgradeQueries
                // can compare old and new formatting. For a new connection (Id 0 or less) the
                // snapshot stays an empty instance marked IsNew, which makes UpgradeQueries do
                // nothing.
                var oldConnection = new ClientConnection();
                oldConnection.IsNew = true;
                if (connection.Id > 0)
                {
                    oldConnection = new ClientConnection() { Id = connection.Id };
                    oldConnection = _connectionDAO.GetConnectionDetails(oldConnection);
                    // If the lookup returns null, this assignment throws and the catch below
                    // answers 400.
                    oldConnection.IsNew = false;
                }

                connectionId = _connectionDAO.SaveConnection(connection);
                // Not a copy: updateConnection and connection are the same object, so setting Id
                // also updates the object later passed to UpgradeQueries.
                var updateConnection = connection;
                updateConnection.Id = connectionId;
                // Stays an empty string unless ConnStrOverride is set; see GetConnectionString.
                updateConnection.ConnStrData = this.GetConnectionString(connection);
                // Driver is the value of the first property whose Name equals the DAO's driver
                // property name, or an empty string when there is none. A null Properties list or
                // a property with a null Name throws here and ends in 400.
                var driverProp = connection.Properties.FirstOrDefault(property => property.Name.Equals(_connectionDAO.DriverProperty()));
                updateConnection.Driver = driverProp != null ? driverProp.Value : string.Empty;
                _connectionDAO.SaveConnectionProperties(updateConnection);

                // Runs only after the connection and its properties are stored, so a refresh reads
                // the saved state.
                this.UpgradeQueries(oldConnection, connection);

            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                // Unlike the other actions, a failure here returns 400 BadRequest with the message
                // rather than throwing a 404.
                return BadRequest(ex.Message);
            }
            logger.ExitMessage(className, methodName);
            return Ok(connectionId);
        }

        [Route("deleteConnection")]
        [HttpPost]
        public IHttpActionResult DeleteConnection([FromBody]ClientConnection connection)
        {
            var methodName = "DeleteConnection";
            var result = -1;
            logger.EntryMessage(className, methodName);
            try
            {
                result = _connectionDAO.DeleteConnection(connection);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                throw new HttpResponseException(new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound)
                {
                    Content = new System.Net.Http.StringContent(ex.Message)
                });
            }
            logger.ExitMessage(className, methodName);
            return Ok(result);
        }

        [Route("getDatabaseType")]
        [HttpPost]
        public IHttpActionResult GetDatabaseType([FromBody]ClientConnection connection)
        {
            var methodName = "GetDatabaseType";
            var dbType = string.Empty;
            logger.EntryMessage(className, methodName);
            try
            {
                // A null request body throws NullReferenceException here and is reported as 404.
                dbType = ClientConnection.determineDatabaseType(connection.DataProvider, connection.Driver);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                throw new HttpResponseException(new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound)
                {
                    Content = new System.Net.Http.StringContent(ex.Message)
                });
            }
            logger.ExitMessage(className, methodName);
            return Ok(dbType);
        }

        [Route("testConnection")]
        [HttpPost]
        public IHttpActionResult TestConnection([FromBody]ClientConnection connection)
        {
            var methodName = "testConnection";
            var isTestPass = false;
            logger.EntryMessage(className, methodName);
            try
            {
                // The repository is chosen by the connection's DataProvider. The action returns
                // the repository's boolean as its body, whether true or false.
                var dbRepo = DbFactory.GetDbRepository(logger, connection.DataProvider);
                isTestPass = dbRepo.TestConnection(connection);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                throw new HttpResponseException(new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound)
                {
                    Content = new System.Net.Http.StringContent(ex.Message.ToString())
                });
            }
            logger.ExitMessage(className, methodName);
            return Ok(isTestPass);
        }

        /// <summary>
        /// Builds a connection string only when ConnStrOverride is true, using the first item of
        /// the tuple from DbFactory.GetRepository. Otherwise it returns an empty string and the
        /// repository is never created.
        /// </summary>
        private string GetConnectionString(ClientConnection connection)
        {
            var connectionString = string.Empty;
            if (connection.ConnStrOverride)
            {
                var dataSourceConfig = DbFactory.GetRepository(logger, connection);
                connectionString = dataSourceConfig.Item1.GetConnectionString(connection);
            }
            return connectionString;
        }
        /// <summary>
        /// Refreshes queries only for an existing connection where at least one of five formatting
        /// fields differs. For example, if only DateChar changes, the refresh runs; if only the Id
        /// or other properties change, nothing happens.
        /// </summary>
        private void UpgradeQueries(ClientConnection oldConnection, ClientConnection updateConnection)
        {
            //determine if we need to upgrade the queries
            // if the date or alias formatting has changed...
            if (!oldConnection.IsNew)
            {
                if (oldConnection.DateChar != updateConnection.DateChar 
                   || oldConnection.Alias_char_left != updateConnection.Alias_char_left
                   || oldConnection.Alias_char_right != updateConnection.Alias_char_right
                   || oldConnection.As_char != updateConnection.As_char
                   || oldConnection.WithDbOwner != updateConnection.WithDbOwner
                   )
                {
                    this.RefreshQueries(updateConnection);
                }

            }
        }

        /// <summary>
        /// Reads the live tables and views for the connection, then asks the query service to
        /// upgrade the stored queries against them. Any exception is logged and not rethrown, so
        /// callers' save results are unaffected.
        /// </summary>
        private void RefreshQueries(ClientConnection connection)
        {
            var methodName = "RefreshQueries";
            try
            {
                //need to refresh app and connection
                var reader = new KSClientDAO.DbDataReaderDAO(this.logger);
                var tables = reader.GetTablesAndViews(connection);

                // A temporary application carrying only this connection is built to satisfy the
                // query service's signature; nothing else on it is set.
                var app = new KS_Application { Connection = connection };
                this._queryService.UpgradeQueries(app, tables);
            }
            catch (Exception e)
            {
                logger.Error(className, methodName, e.ToString());
                //NOTE: don't fail here
            }
        }


    }
}
