/*
 * Runs the report service module. Each invokeOperation call marks the module Started and then
 * Running, and reads pending reports that are below the attempt limit. It groups them by
 * application and starts one background task per application, each running AppReportExecutor over
 * that group. appTasks keeps the latest task per application, so a new batch for an application
 * starts only after its previous task has completed. processedReports tracks reports already
 * handed to a task so they are not queued again while still pending. invokeOperation and shutdown
 * go through the static module field, which getInstance sets.
 */
using KSDAO;
using KSEnum;
using MitaVel;
using KSModule;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
namespace KSReport
{
    public class KSReportModule : KSModule.KSModule
    {
        /// <summary>
        /// Maps an application id to the task last started for it; entries are replaced, never
        /// removed.
        /// </summary>
        private Dictionary<int, Task> appTasks = new Dictionary<int, Task>();
        private static KSModule.KSModule module;
        //Added variables for get pending list from database
        private readonly ReportDAO _reportDAO;
        private readonly UtilityDAO _utilityDAO;
        /// <summary>
        /// Kept so status rows written in invokeOperation and shutdown carry this module's id.
        /// </summary>
        private readonly int _moduleID;
        private readonly int _maxAttempts;
        /// <summary>
        /// Reports already given to a task. invokeOperation uses it to filter the next database
        /// read and keeps it in step with that read.
        /// </summary>
        private List<KSOutReport> processedReports = new List<KSOutReport>();
        public KSReportModule(int id, ILicenseValidator licenseValidator) : base(id, "Report",licenseValidator)
        {
            
            const String methodName = "KSReportModule";
            try
            {
                _moduleID = id;
                _reportDAO = new ReportDAO(logger);
                _utilityDAO = new UtilityDAO(logger);
                // A missing or non-numeric "ReportMaxAttempts" setting falls back to 1.
                if (! int.TryParse(_utilityDAO.GetParamSettingsByKey("ReportMaxAttempts"), out _maxAttempts))
                {
                    _maxAttempts = 1;
                }
            }
            catch (Exception ex)
            {
              logger.Error(_className, methodName, ex);
                throw;
            }

        }

        /// <summary>
        /// The first call creates the instance; later calls return it and ignore their id and
        /// licenseValidator arguments.
        /// </summary>
        public static KSModule.KSModule getInstance(int id,ILicenseValidator licenseValidator)
        {
            if (module == null)
            {
                module = new KSReportModule(id,licenseValidator);
            }
            return module;
        }
      
        public override void invokeOperation(CancellationToken token)
        {
            const string methodName = "invokeOperation - KSReport Module";
            logger.EntryMessage(_className, methodName);

            //Start Update the status as Started while get security
            Status status = module.getModuleStatus(_moduleID, KSModuleStatusEnum.Started.ToString());
            _utilityDAO.UpdateStatus(status);

            // Without the entitlement, the method only logs here; it leaves early only when
            // cancellation is also requested, and otherwise carries on.
            if (!base.ValidateEntitlement(EntitlementsEnum.Service_Generate_Reports))
            {
                logger.Error(_className, MethodBase.GetCurrentMethod().Name, string.Format("The entitlement {0} is not allowed in current license!", EntitlementsEnum.Service_Generate_Reports));
                //Throw an exception if cancellation has been requested
                if (token.IsCancellationRequested)
                {
                    logger.Info(_className, MethodBase.GetCurrentMethod().Name, "Cancellation has been requested so exiting the process");
                    token.ThrowIfCancellationRequested();
                }
            }

            try
            {
                //End Update the status as Started while get security
                //Check the process is cancelled
                
                status = module.getModuleStatus(_moduleID, KSModuleStatusEnum.Running.ToString());
                _utilityDAO.UpdateStatus(status);
                logger.Debug(_className, methodName, "Updated the Status of Report Module");
                //Start Get the pending List from DB and loop process until the Pending list is zero but break when cancellation is requested
                if (!_token.IsCancellationRequested)
                {
                    logger.Debug(_className, methodName, "Get Reports list");
                    ReportDAO _reportDAO = new ReportDAO(logger);
                    // The attempt limit is passed so reports that have reached ReportMaxAttempts
                    // are not returned.
                    List<KSOutReport> reportList = _reportDAO.GetListOfReports(_maxAttempts);

                    logger.Info(_className, methodName, String.Format("Processing {0} pending reports.", reportList.Count));
                    // Keeps only tracked entries that are still pending in this read and whose
                    // recorded Status is 0; the rest become eligible again.
                    processedReports.RemoveAll(pr => !reportList.Exists(r => r.Id == pr.Id) || pr.Status != 0);
                    // Then drops from this read each report whose Id is still tracked when the
                    // freshly read report has Status 0, so it is not handed to a second task.
                    reportList.RemoveAll(r => processedReports.Exists(pr => pr.Id == r.Id && r.Status == 0));

                    logger.Info(_className, methodName, String.Format("Processing {0} pending reports, after remove duplicates.", reportList.Count));
                    if (reportList != null && reportList.Any() && !_token.IsCancellationRequested)
                    {

                        // For reports from applications 3, 5 and 3, this gives [3, 5], so there is
                        // at most one task per application in a pass.
                        int[] appIds = reportList.Select(report => report.Application.Id).Distinct().ToArray();

                        for (int index = 0; index < appIds.Length; index++)
                        {
                            // Declared inside the loop, so each task lambda captures its own appId
                            // instead of the loop's latest value.
                            int appId = appIds[index];
                            {
                                List<KSOutReport> appReportList = reportList.Where(report => report.Application.Id == appId).ToList();
                                if (!appTasks.ContainsKey(appId))
                                {
                                    // Passing token to StartNew means a task that has not started
                                    // when cancellation is requested does not run at all.
                                    appTasks.Add(appId, Task.Factory.StartNew(() =>
                                    {
                                        AppReportExecutor reportExecutor = new AppReportExecutor(logger);
                                        reportExecutor.RenderReport(appId, appReportList, token);
                                    }, token));
                                    processedReports.AddRange(appReportList);
                                }
                                else
                                {
                                    Task appTask = null;
                                    appTasks.TryGetValue(appId, out appTask);
                                    // A task that is still running keeps its application's new
                                    // reports out of this pass; they are read again on the next
                                    // call.
                                    if (appTask != null && appTask.IsCompleted)
                                    {
                                        appTasks[appId] = Task.Factory.StartNew(() =>
                                        {
                                            AppReportExecutor reportExecutor = new AppReportExecutor(logger);
                                            reportExecutor.RenderReport(appId, appReportList, token);
                                        }, token);
                                        // Old entries for these reports are removed before the new
                                        // ones are added, so each Id appears only once in
                                        // processedReports.
                                        processedReports.RemoveAll(pe =>
                                                                appReportList.Exists(e => e.Id == pe.Id)
                                        );
                                        processedReports.AddRange(appReportList);
                                    }
                                }
                            }
                            //Stop if cancellation has been requested in the case that some event are not processed
                            if (token.IsCancellationRequested)
                            {
                                logger.Info(_className, methodName, "Cancellation has been requested so exiting the process");
                                break;
                            }
                            
                        }
                    }
                    //End Get the pending List from DB and loop process until the Pending list is zero
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller sees a normal return and tasks
                // already started keep running.
                logger.Error(_className, methodName, ex);                
            }
            logger.ExitMessage(_className, methodName);
        }
        public override bool HasPendingItems()
        {
            // Uses the same attempt limit as invokeOperation, so reports that have used up their
            // attempts are not counted as pending.
            return _reportDAO.CountPendingReports(_maxAttempts) > 0;
        }
        public override void shutdown()
        {
            //Update the database as Shutdown
            Status status = module.getModuleStatus(_moduleID, KSModuleStatusEnum.Shutdown.ToString());
            _utilityDAO.UpdateStatus(status);
            logger.Debug(_className, "shutdown", "Updated the status of Report module to Shutdown");


        }
    }
}
