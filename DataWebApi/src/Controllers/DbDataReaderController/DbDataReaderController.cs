/*
 * Exposes two authorized POST endpoints that take a DbDataReader description from the request body
 * and return data read through the data layer. The constructor builds one logger and one
 * DbDataReaderDAO for each controller instance, and both actions share them. Each action logs its
 * entry, delegates to the data layer, and turns any exception into a 500 response whose body is
 * the exception message. Callers therefore see the underlying error text instead of an empty
 * result.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using KSContracts;
using KSLogger;
using KSClientDAO;
using MitaVel;
using System.Net;
using System.Data.SqlClient;
using KSContracts.KSDAO;
using KSClientDAO.Services;
using KSDAO;
using System.Data;
using System.Collections;
using KSClientDAO.DbDataReaderHelper;
using DatabaseSchemaReader.DataSchema;
using DatabaseSchemaReader;

#endregion

namespace DataWebApi.Controllers.DbDataReaderController
{
    [RoutePrefix("DbDataReader")]
    [KSAPIFilters.KSAuthorization]
    public class DbDataReaderController : ApiController
    {
        String className;

        IKSLogger logger;
        /// <summary>
        /// Built with the same logger as the controller, so the DAO writes its log lines to the
        /// same named logger.
        /// </summary>
        DbDataReaderDAO dao;

        public DbDataReaderController()
        {
            logger = KSLogger.KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
            dao = new DbDataReaderDAO(logger);
            className = "DbDataReaderController";
        }


        /// <summary>
        /// Method to get the description for column of DB Table.
        /// </summary>
        /// <param name="queryObject"></param>
        [Route("GetColumnData")]
        [HttpPost]
        public IHttpActionResult GetDataOfColumn([FromBody] DbDataReader queryObject)
        {
            String methodName = "GetDataOfColumn";
            // This starts as an empty list, but every exception leaves through the throw in the
            // catch. When the method returns normally, the value sent back is whatever the DAO
            // returned.
            ICollection<KeyValuePair<int, string>> descriptionOfColumn = new List<KeyValuePair<int, string>>();
            logger.EntryMessage(className, methodName);
            try
            {
                descriptionOfColumn = dao.GetDataOfColumn(queryObject);
            }
            catch (Exception e)
            {
                logger.Error(className, methodName, e.ToString());
                // Wrapping the error in HttpResponseException makes Web API send a 500 with
                // e.Message as the body. Only the log receives the full exception text.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(e.Message)
                });
            }
            finally
            {
                // Runs on both the success path and the failure path, so every entry message is
                // paired with an exit message.
                logger.ExitMessage(className, methodName);
            }
            return Ok(descriptionOfColumn);
        }

        [Route("GetPreviewData")]
        [HttpPost]
        public IHttpActionResult GetPreviewData([FromBody] DbDataReader queryObject)
        {
            String methodName = "GetPreviewData";
            DataTable previewData = new DataTable();
            logger.EntryMessage(className, methodName);
            try
            {
                // Passed as true to both data-layer calls below, so this endpoint always asks for
                // the preview form of the result.
                bool isResultForPreview = true;
                previewData = dao.GetData(queryObject, isResultForPreview);
                previewData = new QueryService(logger).GetData(queryObject, isResultForPreview);
            }
            catch (Exception e)
            {
                logger.Error(className, methodName, e.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(e.Message)
                });
            }
            // This is logged outside a finally block, so, unlike GetDataOfColumn, no exit message
            // is written when an exception is thrown.
            logger.ExitMessage(className, methodName);
            return Ok(previewData);
        }
    }
}
