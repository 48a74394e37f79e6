/*
 * Polls the database for pending emails and sends them in background tasks, one per application.
 * getInstance builds a single shared module, reading the task sleep time and the attempt limit
 * from settings. Each invokeOperation call moves the module status through JustStarted and
 * Running, then fetches emails below the attempt limit. It prunes them against processedEmails,
 * groups them by application and starts a send task for each group. appTasks and processedEmails
 * persist across calls, so an application whose previous task is still running is skipped until a
 * later poll.
 */
using KSModule;
using KSDAO;
using MitaVel;
using KSEnum;
using MailBee.Mime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Configuration;

namespace KSEmail
{
    public class KSEmailModule : KSModule.KSModule
    {
        private static KSModule.KSModule module = null;
        /// <summary>
        /// Used only for attachment processing; each send task gets its own EmailSender.
        /// </summary>
        EmailSender emailSender = new EmailSender();
        private EmailDAO _emailDAO;
        private UtilityDAO _utilityDAO;
        /// <summary>
        /// One send task per application id, kept between polls so a running task is not
        /// duplicated.
        /// </summary>
        Dictionary<int, Task> appTasks = new Dictionary<int, Task>();
        /// <summary>
        /// Emails already handed to a send task, kept between polls to stop them from being queued
        /// twice.
        /// </summary>
        List<Email> processedEmails = new List<Email>();
        String _taskSleepTime = String.Empty;
        private int _moduleID;
        private int _maxAttempts;
        private int _sleepTime;

        protected KSEmailModule(int id, ILicenseValidator licenseValidator) : base(id, "Email", licenseValidator)
        {
            _moduleID = id;
            _emailDAO = new EmailDAO(logger);
            _utilityDAO = new UtilityDAO(logger);
            _taskSleepTime = _utilityDAO.GetParamSettingsByKey("TaskSleepTime");
            // A null setting gives 0, while text that is not a 16-bit integer makes the
            // constructor throw.
            _sleepTime = Convert.ToInt16(_taskSleepTime);
            // A missing or non-numeric EmailMaxAttempts setting falls back to a single attempt.
            if (!int.TryParse(_utilityDAO.GetParamSettingsByKey("EmailMaxAttempts"), out _maxAttempts))
            {
                _maxAttempts = 1;
            }
        }

        /// <summary>
        /// Only the first call builds the module and sets the MailBee license, so later calls get
        /// that instance and their id and validator are ignored.
        /// </summary>
        public static KSModule.KSModule getInstance(int id, ILicenseValidator licenseValidator)
        {
            if (module == null)
            {
                module = new KSEmailModule(id, licenseValidator);
                MailBee.Global.LicenseKey = ConfigurationManager.AppSettings["MailbeeLicenseKey"].ToString();
            }
            return module;

        }

        public override void shutdown()
        {
            // Goes through the static instance, which getInstance sets before any instance method
            // can run.
            var status = module.getModuleStatus(_moduleID, KSModuleStatusEnum.Shutdown.ToString());
            _utilityDAO.UpdateStatus(status);
            logger.Debug(_className, "shutdown", "Updated the status of Email module to Shutdown");
        }

        public override void invokeOperation(CancellationToken token)
        {
            var methodName = "invokeOperation - KSEmail Module";
            logger.EntryMessage(_className, methodName);

            // Update the status to just started before actually starting
            var status = module.getModuleStatus(_moduleID, KSModuleStatusEnum.JustStarted.ToString());
            _utilityDAO.UpdateStatus(status);

            // A missing entitlement is logged, but the method only stops here when cancellation is
            // also requested; otherwise it goes on to send.
            if (!ValidateEntitlement(EntitlementsEnum.Service_Generate_Alerts_Email))
            {
                logger.Error(_className, MethodBase.GetCurrentMethod().Name, $"The entitlement {EntitlementsEnum.Service_Generate_Alerts_Email} is not allowed in current license!");

                if (token.IsCancellationRequested)
                {
                    logger.Info(_className, MethodBase.GetCurrentMethod().Name, "Cancellation has been requested so exiting the process");
                    token.ThrowIfCancellationRequested();
                }
            }

            try
            {
                logger.Info(_className, methodName, "Updated the Status of Email Module");
                status = module.getModuleStatus(_moduleID, KSModuleStatusEnum.Running.ToString());
                _utilityDAO.UpdateStatus(status);

                // Handle Cancellation of the process
                if (!_token.IsCancellationRequested)
                {

                    logger.Info(_className, methodName, "Get Email list");
                    EmailDAO dataIO = new EmailDAO(logger);
                    List<Email> emailToProcess = dataIO.GetListOfEmails(_maxAttempts);

                    logger.Info(_className, methodName, $"Processing {emailToProcess.Count} pending emails.");

                    // Keeps an entry only while the database still lists it and it is still
                    // Pending. For example, an email that was sent drops out of the fetch and is
                    // forgotten here.
                    processedEmails.RemoveAll(pe => !emailToProcess.Exists(e => e.Id == pe.Id) || pe.Status != EmailStatusEnum.Pending);

                    //remove duplicates
                    emailToProcess.RemoveAll(e => processedEmails.Exists(pe => pe.Id == e.Id && e.Status == EmailStatusEnum.Pending));

                    logger.Info(_className, methodName, $"Processing {emailToProcess.Count} pending emails, after remove duplicates.");

                    if (emailToProcess != null && emailToProcess.Any() && !token.IsCancellationRequested)
                    {
                        // Each distinct application id gets one pass of the loop and at most one
                        // send task.
                        var applications = emailToProcess.Select(email => email.Application_id).Distinct().ToArray();

                        for (int i = 0; i < applications.Length; i++)
                        {
                            var appId = applications[i];

                            var appEmails = emailToProcess.Where(email => email.Application_id == appId).ToList();

                            //ProcessAttachments Email for Report Entities only
                            var appEmailListReadyToSend = new List<Email>();

                            foreach (var email in appEmails)
                            {
                                // Only emails the sender marks ReadyToSend after attachment
                                // handling are queued, and the rest wait for a later poll.
                                emailSender.ProcessAttachments(email);

                                if (email.ReadyToSend)
                                {
                                    appEmailListReadyToSend.Add(email);
                                }
                            }

                            if (appEmailListReadyToSend.Count > 0)
                            {
                                if (!appTasks.ContainsKey(appId))
                                {
                                    // The token given to StartNew keeps the task from starting if
                                    // cancellation comes first; it also reaches
                                    // sendApplicationEmails.
                                    appTasks.Add(
                                        appId,
                                        Task.Factory.StartNew(() => new EmailSender().sendApplicationEmails(
                                                appId,
                                                appEmailListReadyToSend,
                                                token),
                                                token));

                                    processedEmails.AddRange(appEmailListReadyToSend);
                                }
                                else
                                {
                                    Task currentAppTask = null;
                                    appTasks.TryGetValue(appId, out currentAppTask);
                                    // If the previous task for this application is still running,
                                    // nothing is recorded for these emails. They come back in the
                                    // next fetch and are queued once that task completes.
                                    if (currentAppTask != null && currentAppTask.IsCompleted)
                                    {
                                        appTasks[appId] = Task.Factory.StartNew(() => new EmailSender().sendApplicationEmails(
                                                appId,
                                                appEmailListReadyToSend,
                                                token),
                                                token);

                                        //remove previously processed entry based on previous task for the app
                                        processedEmails.RemoveAll(pe => appEmailListReadyToSend.Exists(e => e.Id == pe.Id));

                                        processedEmails.AddRange(appEmailListReadyToSend);
                                    }
                                }
                            }

                            // Handle Cancellation of the process
                            if (token.IsCancellationRequested)
                            {
                                logger.Info(_className, methodName, $"Cancellation has been requested so exiting the process");
                                break;
                            }
                        }
                    }

                }
                else
                {
                    logger.Debug(_className, methodName, $"Cancellation has been requested so quitting the process");
                }
            }
            catch (AggregateException ex)
            {
                // Each inner exception is logged on its own, and cancellations are logged as
                // information rather than as errors.
                foreach (var innerEx in ex.InnerExceptions)
                {
                    if (innerEx is TaskCanceledException)
                    {
                        logger.Info(_className, methodName, "Task has been cancelled: " + ((TaskCanceledException)innerEx).Message);
                    }
                    else
                    {
                        logger.Error(_className, methodName, $"Exception: {innerEx.GetType().Name}", innerEx);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
            logger.ExitMessage(_className, methodName);
        }

        /// <summary>
        /// Uses the same attempt limit as the fetch, so emails that have reached the limit do not
        /// count as pending.
        /// </summary>
        public override bool HasPendingItems()
        {
            return _emailDAO.CountPendingEmails(_maxAttempts) > 0;
        }
    }
}
