/*
 * Runs the web cast service as a module: one shared instance reads a maximum-attempt limit from
 * settings. On each invocation it records RUNNING and then INPROGRESS statuses. It then fetches
 * the pending web casts under that limit, groups them by application id and publishes each group
 * on its own task. Each batch is awaited in full before the list is fetched again, so a pass ends
 * only when the query returns nothing, cancellation is seen, or an exception is caught and logged.
 * Shutdown records the NONE status, and HasPendingItems counts with the same attempt limit as the
 * fetch.
 */
using KSContracts;
using KSDAO;
using MitaVel;
using KSEnum;
using KSLogger;
using KSModule;
using System;
using System.Collections.Generic;
using System.Linq;
using KSWebcast;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace KSWebcast
{
    public class KSWebcastModule : KSModule.KSModule
    {
        /// <summary>
        /// Static, so getInstance hands every caller the same instance; invokeOperation and
        /// shutdown also read statuses through this field rather than through this.
        /// </summary>
        private static KSModule.KSModule module = null;
        private WebcasterDAO _webDAO;
        private UtilityDAO _utilitydao;
        private int _moduleID;
        /// <summary>
        /// Attempt ceiling passed to both the pending-list query and the pending count, so the two
        /// use the same limit.
        /// </summary>
        private int _maxAttempts;

        public KSWebcastModule(int id, ILicenseValidator licenseValidator)            
            : base(id, "Web", licenseValidator)
        {
            string methodName = "KSWebcastModule";

            try
            {
                _moduleID = id;

                _webDAO = new WebcasterDAO(logger);
                _utilitydao = new UtilityDAO(logger);
                // A missing or non-numeric setting falls back to one attempt, e.g. "abc" fails
                // TryParse and _maxAttempts becomes 1.
                if (!int.TryParse(_utilitydao.GetParamSettingsByKey("WebcastMaxAttempts"), out _maxAttempts))
                {
                    _maxAttempts = 1;
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
                // Rethrown after logging, so getInstance leaves the static field null and a later
                // call tries construction again.
                throw;
            }
        }

        /// <summary>
        /// The arguments matter only on the first call; later calls return the cached instance
        /// whatever id or validator they pass.
        /// </summary>
        public static KSModule.KSModule getInstance(int id, ILicenseValidator licenseValidator)
        {
            if (module == null)
            {
                module = new KSWebcastModule(id, licenseValidator);
            }
            return module;
        }

        public override void invokeOperation(CancellationToken token)
        {
            string methodName = "invokeOperation";

            logger.Debug(_className, methodName, "Operation invocation for Web cast Module");
            logger.EntryMessage(_className, methodName);

            Status status = module.getModuleStatus(_moduleID, KSModuleStatusEnum.RUNNING.ToString());
            _utilitydao.UpdateStatus(status);

            if (!ValidateEntitlement(EntitlementsEnum.Service_Generate_Webcast))
            {
                logger.Error(_className, System.Reflection.MethodBase.GetCurrentMethod().Name, string.Format("The entitlement {0} is not allowed in current license!", EntitlementsEnum.Service_Generate_Webcast));
                if (token.IsCancellationRequested)
                {
                    logger.Info(_className, System.Reflection.MethodBase.GetCurrentMethod().Name, "Cancellation has been requested so exiting the process");
                    token.ThrowIfCancellationRequested();
                }
            }

            List<System.Threading.Tasks.Task> tasks = new List<System.Threading.Tasks.Task>();

            try
            {
                status = module.getModuleStatus(_moduleID, KSModuleStatusEnum.INPROGRESS.ToString());
                _utilitydao.UpdateStatus(status);
                logger.Debug(_className, methodName, "Updated the Status of Web cast Module");

                if (!_token.IsCancellationRequested)
                {
                    List<KSOutWebcast> lst = _webDAO.GetListOfWebcasters(_maxAttempts);
                    logger.Info(_className, methodName, string.Format("Processing {0} pending webcasts.", lst.Count));

                    while (lst != null && lst.Any() && !token.IsCancellationRequested)
                    {
                        // The number of distinct application ids sets how many tasks a batch
                        // starts: pending items for applications 3, 3 and 7 give two tasks.
                        int[] appIds = lst.Select(file => file.Application.Id).Distinct().ToArray();

                        for (int i = 0; i < appIds.Length; i++)
                        {
                            if (token.IsCancellationRequested)
                            {
                                logger.Info(_className, methodName, "Cancellation has been requested so exiting the process");
                                // Stops scheduling further applications; tasks already started are
                                // still awaited below.
                                break;
                            }

                            // Copied into a loop-local so each task's lambda captures its own id
                            // rather than the shared counter.
                            int appId = appIds[i];
                            List<KSOutWebcast> appWebList = lst.Where(webCast => webCast.Application.Id == appId).ToList();

                            // Passing the token means a task not yet started when cancellation
                            // arrives is cancelled, which makes WaitAll throw an
                            // AggregateException that the catch below logs.
                            tasks.Add(System.Threading.Tasks.Task.Factory.StartNew(() =>
                            {
                                new WebcastPublisher(logger).PublishApplicationWebCast(appId, appWebList, token);
                            }, token));
                        }

                        // The whole batch finishes before the list is fetched again, so the next
                        // query runs after every publisher in the batch is done; a failure in any
                        // task surfaces here as an AggregateException.
                        System.Threading.Tasks.Task.WaitAll(tasks.ToArray());
                        // Cleared so the next batch waits only on its own tasks.
                        tasks.Clear();

                        lst = _webDAO.GetListOfWebcasters(_maxAttempts);
                    }
                }
                else
                {
                    logger.Debug(_className, methodName, "No records to process");
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }

            logger.ExitMessage(_className, methodName);
        }

        public override bool HasPendingItems()
        {
            return _webDAO.CountPendingWebcasts(_maxAttempts) > 0;
        }

        public override void shutdown()
        {
            // Uses the same static instance as invokeOperation to build the status record.
            Status status = module.getModuleStatus(_moduleID, KSModuleStatusEnum.NONE.ToString());
            _utilitydao.UpdateStatus(status);
            logger.Debug(_className, "shutdown", "Updated the status of Web cast module to Shutdown");
        }

    }
}
