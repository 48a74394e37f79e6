/*
 * Runs one polling cycle of SMS dispatch. It writes the module status, reads pending messages from
 * the database, drops those already handed to a sending task, and starts one background task per
 * application to send the rest through SMSSender. State shared between cycles lives in the single
 * instance: _processedSms remembers which message objects were dispatched, and _appTasks holds the
 * last task per application. A new task for an application starts only once its previous one has
 * completed.
 */
using KSModule;
using System;
using KSLogger;
using System.Threading;
using System.Net.Mail;
using KSEnum;
using System.Threading.Tasks;
using KSDAO;
using MitaVel;
using System.Linq;
using System.Collections.Generic;

namespace BRINENIX
{
    public class BRINENIXModule : KSModule.KSModule
    {
        /// <summary>
        /// Singleton created on the first getInstance call; the status calls below go through it,
        /// so they use the id and validator from that first call.
        /// </summary>
        static private KSModule.KSModule _module = null;
        private int _moduleID;
        private string _taskSleepTime;
        private int _sleepTime;
        private UtilityDAO _utilityDAO;
        private SMSDAO _smsDao;
        private int _maxAttempts;
        /// <summary>
        /// Messages handed to a sending task in earlier cycles, kept as the same objects the task
        /// mutates, so their Status reflects the send outcome.
        /// </summary>
        private List<SMS> _processedSms = new List<SMS>();
        /// <summary>
        /// Last task started per ApplicationId; entries are replaced but not removed, so an
        /// application has at most one sender at a time.
        /// </summary>
        private Dictionary<int, Task> _appTasks = new Dictionary<int, Task>();
        private SMSSender _smsSender = new SMSSender();
        readonly List<Task> taskList = new List<Task>();

        protected BRINENIXModule(int id, ILicenseValidator licenseValidator) : base(id, "SMS", licenseValidator)
        {
            _moduleID = id;
            _utilityDAO = new UtilityDAO(logger);
            _smsDao = new SMSDAO(logger);

            _taskSleepTime = _utilityDAO.GetParamSettingsByKey("TaskSleepTime");
            // Convert.ToInt16 returns 0 for a null setting and throws for non-numeric text or
            // values outside the 16-bit range, which makes construction fail.
            _sleepTime = Convert.ToInt16(_taskSleepTime);
            // A missing or non-numeric SMSMaxAttempts falls back to 1, the limit used by both the
            // fetch and the pending count.
            if (!Int32.TryParse(_utilityDAO.GetParamSettingsByKey("SMSMaxAttempts"), out _maxAttempts))
                _maxAttempts = 1;
        }

        public static KSModule.KSModule getInstance(int id, ILicenseValidator licenseValidator)
        {
            if (_module == null)
            {
                _module = new BRINENIXModule(id, licenseValidator);
            }
            return _module;
        }

        public override void shutdown()
        {
            var status = _module.getModuleStatus(_moduleID, KSModuleStatusEnum.UNKNOW.ToString());
            _utilityDAO.UpdateStatus(status);
            logger.Debug(_className, "shutdown", "Updated the status of SMS module to Shutdown");
        }

        public override void invokeOperation(CancellationToken token)
        {
            String method = "invokeOperation - BRINENIX Module";
            logger.EntryMessage(_className, method);
            var status = _module.getModuleStatus(_moduleID, KSModuleStatusEnum.INITIATED.ToString());
            _utilityDAO.UpdateStatus(status);
            try
            {
                status = _module.getModuleStatus(_moduleID, KSModuleStatusEnum.READY.ToString());
                _utilityDAO.UpdateStatus(status);
                List<SMS> smsToProcess = _smsDao.GetListOfSMS(_maxAttempts);

                logger.Info(_className, method, string.Format("Processing {0} pending smss.", smsToProcess.Count));
                // Forgets dispatched entries the database no longer returns, and entries whose
                // sender set a non-zero Status (a failed send), so those can be dispatched again.
                _processedSms.RemoveAll(ps => !smsToProcess.Exists(e => e.Id == ps.Id) || ps.Status != 0);
                // Drops fetched messages still tracked as dispatched with Status 0, so a message
                // is not sent twice; e.g. message 7 dispatched last cycle and fetched again with
                // Status 0 is skipped.
                smsToProcess.RemoveAll(s => _processedSms.Exists(pe => pe.Id == s.Id && s.Status == 0));

                logger.Info(_className, method, string.Format("Processing {0} pending smss, after remove duplicates.", smsToProcess.Count));

                if (smsToProcess.Any() && !token.IsCancellationRequested)
                {
                    var apps = smsToProcess.Select(sms => sms.ApplicationId).Distinct().ToArray();
                    for (int i = 0; i < apps.Length; i++)
                    {
                        int appId = apps[i];
                        var appSmsList = smsToProcess.Where(sms => sms.ApplicationId == appId).ToList();
                        List<SMS> appSmsListReadyToSend = new List<SMS>();
                        // Verify if there are Ready to Send sms
                        foreach (SMS sms in appSmsList)
                        {
                            // Only sets ReadyToSend; messages not flagged stay pending in the
                            // database and are checked again next cycle.
                            _smsSender.VerifySmsForSending(sms);
                            if (sms.ReadyToSend)
                                appSmsListReadyToSend.Add(sms);
                        }
                        if (appSmsListReadyToSend.Count > 0)
                        {
                            // check the app tasks if the app was precessed before if not create new process
                            if (!_appTasks.ContainsKey(appId))
                            {
                                // The lambda captures this iteration's appId and list, so each
                                // task sends only its own application's batch; the token can
                                // cancel the task before it starts.
                                _appTasks.Add(appId, Task.Factory.StartNew(() =>
                                {
                                    SMSSender es = new SMSSender();
                                    es.SendApplicationSMSs(appId, appSmsListReadyToSend, token);
                                }, token));
                                // Recording the batch here lets the duplicate filter above skip
                                // these messages while the task runs.
                                _processedSms.AddRange(appSmsListReadyToSend);
                            }
                            else
                            {
                                //check if for some reasone the app was precessed and failed, the process will done again, and will remove to the processed sms. 
                                Task task = null;
                                _appTasks.TryGetValue(appId, out task);
                                // If the previous task is still running, nothing is started and
                                // the batch is not recorded, so it is fetched again in a later
                                // cycle.
                                if (task != null && task.IsCompleted)
                                {
                                    _appTasks[appId] = Task.Factory.StartNew(() =>
                                    {
                                        SMSSender es = new SMSSender();
                                        es.SendApplicationSMSs(appId, appSmsListReadyToSend, token);
                                    }, token);
                                    // Old entries with the same Id are replaced by the new
                                    // objects, so next cycle's Status check reads what this task
                                    // sets.
                                    _processedSms.RemoveAll(ps => appSmsListReadyToSend.Exists(s => s.Id == ps.Id));
                                    _processedSms.AddRange(appSmsListReadyToSend);
                                }
                            }
                        }

                        // Checked after each application, so remaining applications are skipped;
                        // tasks already started rely on their own token checks.
                        if (token.IsCancellationRequested)
                        {
                            logger.Info(_className, method, "Cancellation has been requested so exiting the process");
                            break;
                        }
                    }
                }

            }
            catch (AggregateException aex)
            {
                // Each inner exception is logged on its own: cancellations at Info, everything
                // else as an error.
                foreach (Exception ex in aex.InnerExceptions)
                {
                    if (ex is TaskCanceledException)
                    {
                        logger.Info(_className, method, "Task has been cancelled: " + ((TaskCanceledException)ex).Message);
                    }
                    else
                        logger.Error(_className, method, "Exception: " + ex.GetType().Name, ex);
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, method, ex);
            }
            logger.ExitMessage(_className, method);
        }
        public override bool HasPendingItems()
        {
            // Uses the same attempt limit as the fetch, so messages that used up their attempts do
            // not count as pending.
            return _smsDao.CountPendingSMSs(_maxAttempts) > 0;
        }

    }
}
