/*
 * Web API controller under the DataSources route prefix, guarded by the KSAuthorization filter,
 * that reports which data sources the server can offer. One GET endpoint lists the providers
 * registered in DbProviderFactories, and the other lists ODBC sources from OdbcReader. Both log
 * entry and exit, and both turn any exception into a 404 response that carries the exception
 * message. A private helper maps a provider invariant name plus a driver name to a short database
 * type string by case-insensitive substring matching.
 */
using DataWebApi.KSAPIFilters;
using KSClientDAO;
using MitaVel;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace DataWebApi.Controllers.DataSourcesController
{
   [RoutePrefix("DataSources")]
    [KSAuthorization]
    public class DataSourcesController : ApiController

    {
        /// <summary>
        /// Set in the constructor to the runtime type name and passed as the source tag on every
        /// log call.
        /// </summary>
        private string className;
        private KSLogger.KSLogger logger = KSLogger.KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
        public DataSourcesController()
        {
            this.className = this.GetType().Name;
        }

        /// <returns>
        /// list of data providers from the machine.config of iis, excluding npgsql data provider.
        /// npgsql data provider will be substituted by opgsqlmock to avoid dll assembly version loading problem.
        /// </returns>
        [Route("getListofDataProviders")]
        [HttpGet]
        public IHttpActionResult GetListOfDataProviders()
        {
            string methodName = "GetListOfDataProviders.";
            this.logger.EntryMessage(className, methodName);
            List<KSEntity> listOfDataProviders = new List<KSEntity>();
            try
            {
                // Returns a DataTable with one row per registered provider, and only its
                // InvariantName column is read here.
                System.Data.DataTable factories = DbProviderFactories.GetFactoryClasses();

                //from IIS MachineConfig
                for (int i = 0; i < factories.Rows.Count; i++)
                {
                    KSEntity entity = new KSEntity();
                    // The row index becomes the Id, so kept entries follow table order and leave a
                    // gap where an Npgsql row was skipped.
                    entity.Id = i;
                    entity.Text = factories.Rows[i]["InvariantName"].ToString();
                    // exclude npgsql since npgsql driver can't load dynamically based on the current installation.  instead, insert opgsqlmock with the same invariant name to avoid confusion.
                    if (entity.Text != "Npgsql")
                    {
                        // The check is an exact, case-sensitive comparison, so only a name spelled
                        // exactly "Npgsql" is left out.
                        listOfDataProviders.Add(entity);
                    }
                }

                //add opgsqlmock
                KSEntity mock = new KSEntity();
                // With 5 factory rows, the rows take ids 0 to 4 and this entry takes 6, so it
                // never shares an id with a row index.
                mock.Id = factories.Rows.Count + 1;
                // Appended on every call, even when no Npgsql row was registered, so the list
                // always ends with exactly one "Npgsql" entry.
                mock.Text = "Npgsql";
                listOfDataProviders.Add(mock);
            }
            catch (Exception ex)
            {
                this.logger.Error(className, methodName, ex.ToString());
                // The full exception goes to the log, but the client receives only the message
                // text, under a 404 status.
                HttpResponseMessage err = new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent(string.Format(ex.Message)) };
                throw new HttpResponseException(err);
            }
            finally
            {
                // Runs on success and also while the HttpResponseException propagates, so every
                // entry log has a matching exit log.
                this.logger.ExitMessage(className, methodName);
            }
            return Ok<List<KSEntity>>(listOfDataProviders);
        }

        [Route("getListofOdbcSources")]
        [HttpGet]
        public IHttpActionResult GetListOfOdbcSources()
        {
            // On failure this null value is never returned, because the catch block always throws.
            List<KSEntity> listOfSources = null;
            bool isUser = true;
            string methodName = "GetListOfOdbcSources";
            this.logger.EntryMessage(className, methodName);
            try
            {
                listOfSources = OdbcReader.GetListODBCsources(isUser);
            }
            catch (Exception ex)
            {
                logger.Error(className, methodName, ex.ToString());
                HttpResponseMessage err = new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent(string.Format(ex.Message)) };
                throw new HttpResponseException(err);
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }
            return Ok<List<KSEntity>>(listOfSources);
        }

        /// <summary>
        /// The provider name is matched first, in the order sqlclient, oracle, odbc, oledb, so a
        /// name containing both "oracle" and "odbc" yields "oracle". A null or empty provider name
        /// yields "".
        /// </summary>
        private string getDatabaseType(string dataProviderName, string driverName)
        {
            if (string.IsNullOrEmpty(dataProviderName))
            {
                return "";
            }
            string type = "";
            if (dataProviderName.ToLower().Contains("sqlclient"))
            {
                return "sqlserver";
            }
            else if (dataProviderName.ToLower().Contains("oracle"))
            {
                return "oracle";
            }
            else if (dataProviderName.ToLower().Contains("odbc"))
            {
                // Driver checks run in order, and the first match wins. For example,
                // ("System.Data.Odbc", "Microsoft Access Driver (*.mdb)") contains ".mdb" and
                // returns "access".
                if (string.IsNullOrEmpty(driverName))
                {
                    return "odbc-unknown";
                }
                else if (driverName.ToLower().Contains(".mdb"))
                {
                    return "access";
                }
                else if (driverName.ToLower().Contains("sql server"))
                {
                    return "sqlserver";
                }
                else if (driverName.ToLower().Contains("oracle"))
                {
                    return "oracle";
                }
                else if (driverName.ToLower().Contains("mas 90"))
                {
                    return "pvx";
                }
                else if (driverName.ToLower().Contains("c/odbc"))
                {
                    return "codbc";
                }
                else
                {
                    return "odbc-unknown";
                }
            }

            else if (dataProviderName.ToLower().Contains("oledb"))
            {
                // For example, ("System.Data.OleDb", "Microsoft.Jet.OLEDB.4.0") fails the sqloledb
                // and msdaora checks, contains "jet", and returns "access".
                if (string.IsNullOrEmpty(driverName))
                {
                    return "oledb-unknown";
                }
                else if (driverName.ToLower().Contains("sqloledb"))
                {
                    return "sqlserver";
                }
                else if (driverName.ToLower().Contains("msdaora"))
                {
                    return "oracle";
                }
                else if (driverName.ToLower().Contains("jet"))
                {
                    return "access";
                }
                else
                {
                    return "oledb-unknown";
                }
            }
            // Reached only when the provider name matches none of the four families, and it
            // returns the empty string.
            return type;
        }
    }
}
