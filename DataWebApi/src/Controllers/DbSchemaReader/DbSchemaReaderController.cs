/*
 * Serves schema information about a client database: the tables and views behind a connection, the
 * columns of chosen tables, and a refresh that first removes a cached entry. Every action asks
 * DbDataReaderDAO.GetSchemaOfConnection for a schema object and treats null as a failure. It then
 * passes that schema's Tables and Views back to the same DAO to build the response list. All
 * failures are logged in full and answered with a 500 that carries one fixed message about
 * checking the connection properties, so the client never sees the underlying exception text.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using KSClientDAO;
using KSContracts;
using MitaVel;
using KSLogger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DatabaseSchemaReader;
using DatabaseSchemaReader.DataSchema;
using System.Net;
using System.Data.SqlClient;

#endregion

namespace DataWebApi.Controllers.DbSchemaReader
{
 
    [RoutePrefix("DbSchemaReader")]
    [KSAPIFilters.KSAuthorization]
    public class DbSchemaReaderController : ApiController
    {
        private String className;
        /// <summary>
        /// A single DAO instance serves all three actions of this controller instance. It both
        /// reads the schema and shapes the table, view and column lists returned to the client.
        /// </summary>
        private DbDataReaderDAO _dataReaderDao;
        KSLogger.KSLogger logger = KSLogger.KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
        string tbConnectionString;

        public DbSchemaReaderController()
        {
            // Uses the runtime type name, so log entries carry the name of the actual controller
            // type.
            className = this.GetType().Name;
            _dataReaderDao = new DbDataReaderDAO(logger);
        }

        [Route("GetSchema")]
        [HttpPost]
        public IHttpActionResult GetDatabaseSchema([FromBody] ClientConnection conn)
        {
            String methodName = "GetDatabaseSchema";
            logger.EntryMessage(className, methodName);
            List<TableDefintion> _tableDefinition = new List<TableDefintion>();
            DatabaseReader database = null;
            try
            {
                 
                var result = _dataReaderDao.GetSchemaOfConnection(conn);
                // A null schema is turned into an exception so that it reaches the catch below and
                // produces the same 500 response as any other read failure.
                if (result==null)
                {
                    throw new Exception("Unable to read the database schema.");
                }
                var db_tables = result.Tables;
                var db_views = result.Views;
                // Tables and views are handed over together with the connection, and the DAO
                // returns one combined list that becomes the response body.
                _tableDefinition = _dataReaderDao.GetTablesAndViewsList(db_tables, db_views, conn);
            }
            catch (Exception e)
            {
                logger.Error(className, methodName, e.ToString());
                throw new HttpResponseException(new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent("Unable to load database schema. Please verify that your connection properties are correct.")
                });
            }
            finally
            {
                if (database != null)
                {
                    database.Dispose();
                }
                logger.ExitMessage(className, methodName);
            }

            return Ok(_tableDefinition);
        }

        [Route("GetColumnsOfGivenTables")]
        [HttpPost]
        public IHttpActionResult GetColumnsOfGivenTables(JObject j)
        {
            String methodName = "GetColumnsOfGivenTables";
            logger.EntryMessage(className, methodName);
            List<ColumnDefinition> lstColumns = new List<ColumnDefinition>();
            try
            {
                dynamic data = j;
                ClientConnection conn = data.conn.ToObject<ClientConnection>();
                List<TableDefintion> tables = data.tables.ToObject<List<TableDefintion>>();

                var result = _dataReaderDao.GetSchemaOfConnection(conn);
                if (result == null)
                {
                    throw new Exception("Unable to read the database schema.");
                }

                var db_tables = result.Tables;
                var db_views = result.Views;

                // Columns are concatenated in the order the tables were requested. The first call
                // replaces the initial empty list, and later calls append to it. For example, with
                // two tables of 3 and 4 columns the result holds 7 entries, the first 3 from
                // tables[0]. An empty tables list returns the empty list.
                for(int i=0; i<tables.Count; i++)
                {
                    if (i == 0)
                    {
                        // db_views.ToList() runs on every iteration, so each GetColumns call
                        // receives its own fresh list of the views.
                        lstColumns = _dataReaderDao.GetColumns(tables[i], db_tables, db_views.ToList(), conn);
                    }
                    else
                    {
                        lstColumns.AddRange(_dataReaderDao.GetColumns(tables[i], db_tables, db_views.ToList(), conn));
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(className, methodName, e.ToString());
                throw new HttpResponseException(new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent("Unable to load database schema. Please verify that your connection properties are correct.")
                });
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }
            return Ok(lstColumns);
        }

        [Route("refresh")]
        [HttpPost]
        public IHttpActionResult RefreshSchema([FromBody] ClientConnection conn)
        {
            String methodName = "RefreshSchema";
            logger.EntryMessage(className, methodName);
            List<TableDefintion> lstTable = new List<TableDefintion>();
            DatabaseReader database = null;
            DatabaseSchemaReader.DataSchema.DatabaseSchema result = null;
            try
            {
               
                // An Id of -1 is rejected before any cache or schema access, and it ends in the
                // same 500 response as every other failure here.
                if (conn.Id == -1)
                {
                    throw new Exception("Unable to load database schema. Please verify that your connection properties are correct.");
                }
                else
                {
                    // Deletes the MemoryCacher entry whose key is the connection Id as text; Id 12
                    // uses the key "12". This deletion before the schema read is the only step
                    // that sets refresh apart from GetSchema.
                    var op = new KSClientDAO.DbDataReaderHelper.MemoryCacher();
                    op.Delete(conn.Id.ToString());
                }
               
               
                result = _dataReaderDao.GetSchemaOfConnection(conn);
                if (result == null)
                {
                    throw new Exception("Unable to read the database schema.");
                }
                var db_tables = result.Tables;
                var db_views = result.Views;
                // Builds the response the same way as GetSchema, so clients get the same shape
                // from both routes.
                lstTable = _dataReaderDao.GetTablesAndViewsList(db_tables, db_views, conn);
                 

            }
            catch (Exception e)
            {
                logger.Error(className, methodName, e.ToString());
                throw new HttpResponseException(new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent("Unable to load database schema. Please verify that your connection properties are correct.")
                });
            }
            finally
            {
                if (database != null)
                {
                    database.Dispose();
                }
                logger.ExitMessage(className, methodName);
            }
            return Ok(lstTable);
        }


         
    }
}
