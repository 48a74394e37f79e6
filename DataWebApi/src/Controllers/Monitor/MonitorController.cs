/*
 * Exposes two POST endpoints under the monitor route that act on a single monitor row, chosen by
 * the monitor type in the posted JSON. Each action reads the objectType and user properties from
 * the body. It then switches on the type to pick a DAO class. The update action passes that DAO a
 * deserialized row, while the retry action passes an integer row id. Both actions log entry and
 * exit around the work, return the DAO's integer result in a 200 response, and turn any exception
 * into a 500 response that carries the exception message.
 */
using DataWebApi.KSAPIFilters;
using KSContracts;
using KSDAO;
using MitaVel;
using Newtonsoft.Json.Linq;
using System;
using log4net.Appender;
using System.Web.Http;
using System.Net.Http;
using System.Net;

namespace DataWebApi.Controllers.Monitor
{
    /// <summary>
    /// Every action in this controller goes through the KSAuthorization filter before it runs.
    /// </summary>
    [RoutePrefix("monitor")]
    [KSAuthorization]
    public class MonitorController : BaseController
    {

        public MonitorController()
        {
            // Stores the runtime type name so that the entry, exit and error log lines written by
            // both actions identify this controller.
            className = this.GetType().Name;
        }

        #region Public Methods

        /// <summary>
        /// This method is used to update monitor row details.
        /// </summary>
        /// <param name="j"></param>
        /// <returns> Number of records updated </returns>
        [Route("updateMonitorRow")]
        [HttpPost]
        public IHttpActionResult UpdateMonitorRow(JObject j)
        {
            string methodName = "UpdateMonitorRow";
            // Stays -1 when the monitor type matches none of the seven cases below, so the caller
            // gets a 200 response with -1 rather than an error; for example, a type value outside
            // the listed ones returns Ok(-1).
            int result = -1;
            try
            {
                logger.EntryMessage(className, methodName);
                // Treating the body as dynamic lets its properties be read by name; a missing
                // objectType, user or monitorRow property ends in an exception that the catch
                // below reports as a 500.
                dynamic inputJson = j;
                KSEntity entity = inputJson.objectType.ToObject<KSEntity>();
                KSUser user = inputJson.user.ToObject<KSUser>();
                // The expected shape of monitorRow depends on this value: each case deserializes
                // it into a different contract type and hands it, the numeric enum value and the
                // user to the matching DAO.
                switch (entity.MonitorType)
                {
                    case KSEntity.MonitorTypes.EVENT:
                        Event appEventMonitorRow = inputJson.monitorRow.ToObject<Event>();
                        result = new KSEventDAO(logger).UpdateAppEventMonitorRow(appEventMonitorRow, (int)KSEntity.MonitorTypes.EVENT, user);
                        break;
                    case KSEntity.MonitorTypes.EMAIL:
                        Email emailMonitorRow = inputJson.monitorRow.ToObject<Email>();
                        result = new EmailDAO(logger).UpdateEmailDeliveryMonitorRow(emailMonitorRow, (int)KSEntity.MonitorTypes.EMAIL, user);
                        break;
                    case KSEntity.MonitorTypes.FILE_COPY:
                        CopyFile ftpMonitorRow = inputJson.monitorRow.ToObject<CopyFile>();
                        result = new CopyDAO(logger).UpdateFileDeliveryMonitorRow(ftpMonitorRow, (int)KSEntity.MonitorTypes.FILE_COPY, user);
                        break;
                    case KSEntity.MonitorTypes.WEBCAST:
                        KSOutWebcast webcastMonitorRow = inputJson.monitorRow.ToObject<KSOutWebcast>();
                        result = new WebcasterDAO(logger).UpdateWebcastDeliveryMonitorRow(webcastMonitorRow, (int)KSEntity.MonitorTypes.WEBCAST, user);
                        break;
                    case KSEntity.MonitorTypes.REPORT:
                        KSReportGeneration ReportGenerationMonitorRow = inputJson.monitorRow.ToObject<KSReportGeneration>();
                        result = new ReportDAO(logger).UpdateReportDeliveryMonitorRow(ReportGenerationMonitorRow, (int)KSEntity.MonitorTypes.REPORT, user);
                        break;
                    case KSEntity.MonitorTypes.ACTION:
                        KSAction actionMonitorRow = inputJson.monitorRow.ToObject<KSAction>();
                        result = new ActionDAO(logger).UpdateActionDeliveryMonitorRow(actionMonitorRow, (int)KSEntity.MonitorTypes.ACTION, user);
                        break;
                    case KSEntity.MonitorTypes.SMS:
                        MitaVel.SMS smsMonitorRow = inputJson.monitorRow.ToObject<MitaVel.SMS>();
                        result = new SMSDAO(logger).UpdateSMSDeliveryMonitorRow(smsMonitorRow, (int)KSEntity.MonitorTypes.SMS, user);
                        break;
                }
            }
            catch (Exception e)
            {
                logger.Error(this.className, methodName, e);
                // Rethrowing as HttpResponseException makes Web API reply with status 500 and the
                // exception message as the body, while the finally block still writes the exit log
                // line.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(e.Message) });
            }
            finally
            {
                logger.ExitMessage(this.className, methodName);
            }
            // Reached only when no exception occurred, because the catch always throws.
            return Ok(result);
        }

        /// <summary>
        /// This method is used to retry monitor row details.
        /// </summary>
        /// <param name="j"></param>
        /// <returns> Number of records updated </returns>
        [Route("retryMonitorRow")]
        [HttpPost]
        public IHttpActionResult RetryMonitorRow(JObject j)
        {
            string methodName = "RetryMonitorRow";
            // As in UpdateMonitorRow, an unmatched monitor type leaves -1 to be returned with a
            // 200 status.
            int result = -1;
            try
            {
                logger.EntryMessage(className, methodName);
                dynamic inputJson = j;
                KSEntity entity = inputJson.objectType.ToObject<KSEntity>();
                KSUser user = inputJson.user.ToObject<KSUser>();
                // Unlike the update action, every case here reads only an integer monitorRowId and
                // no row object; a missing or non-numeric id fails during conversion and becomes a
                // 500.
                switch (entity.MonitorType)
                {
                    case KSEntity.MonitorTypes.EVENT:
                        int appMonitorRowId = inputJson.monitorRowId.ToObject<int>();
                        result = new KSEventDAO(logger).RetryEventMonitorRow(appMonitorRowId, (int)KSEntity.MonitorTypes.EVENT, user);
                        break;
                    case KSEntity.MonitorTypes.EMAIL:
                        int emailMonitorRowId = inputJson.monitorRowId.ToObject<int>();
                        result = new EmailDAO(logger).RetryEmailDeliveryMonitorRow(emailMonitorRowId, (int)KSEntity.MonitorTypes.EMAIL, user);
                        break;
                    case KSEntity.MonitorTypes.WEBCAST:
                        int webcastMonitorRowId = inputJson.monitorRowId.ToObject<int>();
                        result = new WebcasterDAO(logger).RetryWebcastDeliveryMonitorRow(webcastMonitorRowId, (int)KSEntity.MonitorTypes.WEBCAST, user);
                        break;
                    case KSEntity.MonitorTypes.SMS:
                        int smsMonitorRowId = inputJson.monitorRowId.ToObject<int>();
                        result = new SMSDAO(logger).RetrySMSDeliveryMonitorRow(smsMonitorRowId, (int)KSEntity.MonitorTypes.SMS, user);
                        break;
                    case KSEntity.MonitorTypes.REPORT:
                        int reportMonitorRowId = inputJson.monitorRowId.ToObject<int>();
                        // Inside this case entity.MonitorType equals REPORT, so the cast yields
                        // the same number that the other cases pass as a constant.
                        result = new ReportDAO(logger).RetryReportMonitorRow(reportMonitorRowId, (int)entity.MonitorType, user);
                        break;
                    case KSEntity.MonitorTypes.ACTION:
                        int actionMonitorRowId = inputJson.monitorRowId.ToObject<int>();
                        result = new ActionDAO(logger).RetryActionMonitorRow(actionMonitorRowId, (int)KSEntity.MonitorTypes.ACTION, user);
                        break;
                    case KSEntity.MonitorTypes.FILE_COPY:
                        int ftpMonitorRowId = inputJson.monitorRowId.ToObject<int>();
                        result = new CopyDAO(logger).RetryFileMonitorRow(ftpMonitorRowId, (int)KSEntity.MonitorTypes.FILE_COPY, user);
                        break;
                }
            }
            catch (Exception e)
            {
                logger.Error(this.className, methodName, e);
                // Uses the same error mapping as the update action: the exception is logged, then
                // a 500 is returned whose body is the exception message.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(e.Message) });
            }
            finally
            {
                logger.ExitMessage(this.className, methodName);
            }
            return Ok(result);
        }

        #endregion Public Methods
    }
}
