/*
 * Exposes basic-script operations under the appEvents route prefix: listing an application's
 * scripts, saving a script after building it and collecting its column names, and deleting a
 * script. The constructor gives one logger to BasicScriptDAO, ScriptHelper and ModuleDAO. Error
 * handling differs per action: listing logs and swallows failures, saving reports them as 404 with
 * the exception message, and deleting rethrows them unchanged.
 */
using System.Web.Http;
using KSDAO;
using MitaVel;
using KSLogger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using KSScripting;
using KSContracts;
using DataWebApi.KSAPIFilters;

namespace DataWebApi.Controllers.EventDesigner.AppEvents
{
    [RoutePrefix("appEvents")]
    [KSAuthorization]   
    public class BasicScriptController : ApiController
    {
        #region "Declarations"

        string className;
        BasicScriptDAO dao;
        ScriptHelper _scriptHelper;
        ModuleDAO _moduleDao;
        KSLogger.KSLogger logger;


        #endregion

        #region "Constructors"
        /// <summary>
        /// Every dependency receives the same logger instance, so their entries go to the one named
        /// log.
        /// </summary>
        public BasicScriptController()
        {
            this.className = "BasicScriptController";
            logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
            this.dao = new BasicScriptDAO(logger);
            this._scriptHelper = new ScriptHelper(logger);
            this._moduleDao = new ModuleDAO(logger);
        }
        #endregion

        [Route("getListOfBasicScripts")]
        [HttpPost]
        public List<RunBasicScript> GetAllBasicScripts(KS_Application app)
        {
            string meth = "GetAllBasicScripts";
            // Starts as an empty list, so a failure, which is logged but not rethrown, still
            // returns an empty list with 200.
            List<RunBasicScript> output = new List<RunBasicScript>();
            try
            {
                this.logger.EntryMessage(this.className, meth);
                output = this.dao.GetListOfAllBasicScripts(app);
            }
            catch (Exception ex)
            {
                this.logger.Error(className, meth, ex);
            }
            finally
            {
                this.logger.ExitMessage(this.className, meth);
            }

            return output;
        }

        [Route("saveBasicScript")]
        [HttpPost]
        public IHttpActionResult SaveBasicScript(RunBasicScript bs)
        {
            string meth = "SaveBasicScript";
            KSEntity output = new KSEntity();
            try
            {
                this.logger.EntryMessage(this.className, meth);
                // The path is trimmed and lowercased before the check, so " Report.VB " takes the
                // VB.NET build. Any other extension, including none, goes to BuildScripts. A null
                // FileSpec throws here and ends as a 404.
                if (Path.GetExtension(bs.FileSpec.Trim()).ToLower() == ".vb")
                {
                    // The script folder comes from the ScriptFilePath app setting, which is read
                    // again on every save.
                    this._scriptHelper.BuildVbNetScripts(bs.FileSpec, this._moduleDao.GetAppSettingByKey("ScriptFilePath"));
                }
                else
                {
                    this._scriptHelper.BuildScripts(bs.FileSpec, this._moduleDao.GetAppSettingByKey("ScriptFilePath"));
                }
                // Order matters: the build runs first, then GetColums. ColumnNames is read from
                // the helper afterwards and stored on the script before the DAO saves it.
                this._scriptHelper.GetColums();
                bs.ColumnsTextDB = this._scriptHelper.ColumnNames;
                output = this.dao.SaveBasicScript(bs);
            }
            catch (Exception ex)
            {   
                this.logger.Error(this.className, meth, ex);
                // Any failure in building or saving is reported as 404, with the exception message
                // as the body.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    Content = new StringContent(string.Format(ex.Message)),
                }
                );
            }
            finally
            {
                this.logger.ExitMessage(this.className, meth);
            }

            return Ok(output);

        }

        [Route("deleteBasicScript")]
        [HttpPost]
        public int DeleteBasicScript(RunBasicScript bs)
        {
            string meth = "DeleteBasicScript";
            int output = -1;
            try
            {
                this.logger.EntryMessage(this.className, meth);
                output = this.dao.DeleteBasicScript(bs);
            }
            catch (Exception ex)
            {   
                this.logger.Error(this.className, meth, ex);
                // throw; keeps the original stack trace and leaves the response to Web API's own
                // exception handling.
                throw;
            }
            finally
            {
                this.logger.ExitMessage(this.className, meth);
            }

            return output;
        }


    }
}
