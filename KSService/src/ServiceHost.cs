using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Threading;
using KSContracts;
using KSDAO;
using KSEnum;
using KSModule;
using KSScripting;
using KSServiceUtility;
using MitaVel;

namespace KSService
{
    /// <summary>
    /// The service: checks the database version, reports itself as module 1 (Scheduler), creates
    /// one instance of each module, and on each poll starts the modules asked for by
    /// enableModule (unless paused) and puts due schedules up as pending events, as run-now does;
    /// it asks for the response module every ERSTimer and has expiring OAuth2 tokens refreshed.
    /// </summary>
    public class ServiceHost
    {
        private const string _className = "ServiceHost";
        private static readonly int SchedulerId = (int)ModuleType.Scheduler;

        private readonly IKSLogger _logger;
        private readonly IKSLogger _schedulerLogger;
        private readonly UtilityDAO _utilityDao;
        private readonly ServiceDAO _serviceDao;
        private readonly SchedulerDAO _schedulerDao;
        private readonly KSClientDAO.AccessTokenValidator _accessTokenValidator;
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();
        private readonly Dictionary<int, KSModule.KSModule> _modules = new Dictionary<int, KSModule.KSModule>();
        /// <summary>
        /// When the schedules were last looked at: a schedule that has never run is due at its
        /// first run time after that (one that has run, at its first run time after its last run).
        /// </summary>
        private DateTime _lastScheduleLook = DateTime.Now;
        /// <summary>When the response module is next asked for (see Poll).</summary>
        private DateTime _nextMailboxRead = DateTime.MinValue;

        public ServiceHost(IKSLogger logger, IKSLogger schedulerLogger)
        {
            _logger = logger;
            _schedulerLogger = schedulerLogger;
            _utilityDao = new UtilityDAO(logger);
            _serviceDao = new ServiceDAO(logger);
            _schedulerDao = new SchedulerDAO(schedulerLogger);
            _accessTokenValidator = new KSClientDAO.AccessTokenValidator(logger);
        }

        /// <summary>
        /// The modules, in the order they are created; each is made through its getInstance.
        /// </summary>
        private static readonly List<Tuple<ModuleType, Func<int, ILicenseValidator, KSModule.KSModule>>> ModuleFactories =
            new List<Tuple<ModuleType, Func<int, ILicenseValidator, KSModule.KSModule>>>
            {
                Tuple.Create<ModuleType, Func<int, ILicenseValidator, KSModule.KSModule>>(ModuleType.Engine, KSEngine.KSEngineModule.getInstance),
                Tuple.Create<ModuleType, Func<int, ILicenseValidator, KSModule.KSModule>>(ModuleType.Fax, KSFax.KSFaxModule.getInstance),
                Tuple.Create<ModuleType, Func<int, ILicenseValidator, KSModule.KSModule>>(ModuleType.DB, ALMELIX.ALMELIXModule.getInstance),
                Tuple.Create<ModuleType, Func<int, ILicenseValidator, KSModule.KSModule>>(ModuleType.Action, KSAction.KSActionModule.getInstance),
                Tuple.Create<ModuleType, Func<int, ILicenseValidator, KSModule.KSModule>>(ModuleType.Email, KSEmail.KSEmailModule.getInstance),
                Tuple.Create<ModuleType, Func<int, ILicenseValidator, KSModule.KSModule>>(ModuleType.SMS, BRINENIX.BRINENIXModule.getInstance),
                Tuple.Create<ModuleType, Func<int, ILicenseValidator, KSModule.KSModule>>(ModuleType.FTP, VelriNix.VelriNixModule.getInstance),
                Tuple.Create<ModuleType, Func<int, ILicenseValidator, KSModule.KSModule>>(ModuleType.Webcast, KSWebcast.KSWebcastModule.getInstance),
                Tuple.Create<ModuleType, Func<int, ILicenseValidator, KSModule.KSModule>>(ModuleType.Report, KSReport.KSReportModule.getInstance),
                Tuple.Create<ModuleType, Func<int, ILicenseValidator, KSModule.KSModule>>(ModuleType.ERS, PELVONOR.ERSModule.getInstance),
            };

        /// <summary>
        /// The installation's keys and encryption type, and the mailbox authorization settings (type
        /// OAuth2), put into the app settings as the Web API's start-up does (LoadEncryption,
        /// LoadOAuthKeys), so that credentials saved through the portal can be read and mailbox tokens
        /// refreshed: KSCrypt reads the keys once, so this runs before anything decrypts.
        /// </summary>
        public static void LoadSettings(IKSLogger logger)
        {
            // A program's app settings can't be written (Mono reads a new copy each time): one shared,
            // writable collection instead, as for the Web API.
            MonoAspNetAppSettings.SharedAppSettings.Initialize();
            var keys = new EncryptionKeys(logger);
            NameValueCollection settings = ConfigurationManager.AppSettings;
            settings["UiKey"] = keys.UIKey;
            settings["UserKey"] = keys.UserKey;
            settings["PassKey"] = keys.PassKey;
            settings["OAuthKey"] = keys.OAuthKey;
            var settingDao = new ModuleDAO(logger);
            settings["EncryptionType"] = settingDao.GetAppSettingByKey("EncryptionType");
            foreach (Status s in settingDao.GetAppSettingParams("OAuth2"))
            {
                settings[s.Name] = s.Current;
            }
        }

        /// <summary>
        /// Start-up. False when the service must not run (the database is unreachable or of
        /// another version).
        /// </summary>
        public bool Start()
        {
            const string methodName = "Start";
            try
            {
                string scriptPath = new ModuleDAO(_logger).GetAppSettingByKey("ScriptFilePath");
                Directory.CreateDirectory(scriptPath);
                ScriptHelper.CreateScriptHandler(scriptPath);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, "The script handler could not be written", ex);
            }

            KSVersion version;
            try
            {
                version = _utilityDao.GetKSVersion();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, "The database cannot be read", ex);
                return false;
            }
            if (version.CodeValue != Constant.KSCURRENTVERSION)
            {
                _logger.Error(_className, methodName, Constant.INVALID_VERSION + " (database " + version.CodeValue + ", service " + Constant.KSCURRENTVERSION + ")");
                WriteStatus(Constant.SHUTDOWN, Constant.INVALID_VERSION);
                return false;
            }

            _utilityDao.ClearAllModules();
            WriteStatus(Constant.START, Constant.SERVICE_DESK_START);

            var licenseValidator = new LicenseValidator(_logger);
            foreach (var factory in ModuleFactories)
            {
                int id = (int)factory.Item1;
                try
                {
                    _modules[id] = factory.Item2(id, licenseValidator);
                    _logger.Info(_className, methodName, "Module " + factory.Item1 + " (" + id + ") created");
                }
                catch (Exception ex)
                {
                    _logger.Error(_className, methodName, "Module " + factory.Item1 + " (" + id + ") could not be created", ex);
                }
            }
            _logger.Info(_className, methodName, Constant.KS_SERVICE_START);
            return true;
        }

        /// <summary>
        /// One look at the start requests and the schedules.
        /// </summary>
        public void Poll()
        {
            const string methodName = "Poll";
            // Nothing else asks for the response module (ERS): it is asked for every ERSTimer
            // milliseconds, the interval it reads a mailbox at unless the mailbox has its own.
            if (DateTime.Now >= _nextMailboxRead)
            {
                int ersTimer;
                _nextMailboxRead = DateTime.Now.AddMilliseconds(int.TryParse(System.Configuration.ConfigurationManager.AppSettings["ERSTimer"], out ersTimer) && ersTimer > 0 ? ersTimer : 60000);
                _utilityDao.EnableModule((int)ModuleType.ERS);
            }
            DispatchPlan plan = ServiceDispatch.Plan(_serviceDao.GetMessageDetail(), _modules.Keys);
            // Marked read before the start, so a request written during the run is not lost.
            plan.MarkRead.ForEach(id => _serviceDao.MarkModuleReadComplete(id));
            plan.Paused.ForEach(id => _logger.Info(_className, methodName, "Module " + id + " is paused: not started"));
            plan.Missing.ForEach(id => _logger.Warning(_className, methodName, "Module " + id + " is not running in this service: not started"));
            foreach (int id in plan.Start)
            {
                try
                {
                    _logger.Info(_className, methodName, "Starting module " + (ModuleType)id + " (" + id + ")");
                    _modules[id].start();
                }
                catch (Exception ex)
                {
                    _logger.Error(_className, methodName, "Module " + id + " could not be started", ex);
                }
            }
            RunDueSchedules(DateTime.Now);
            // Tokens of web APIs and OAuth2 mailboxes near expiry (90 seconds) are refreshed.
            _accessTokenValidator.ValidateAccessTokens();
            _accessTokenValidator.RefreshAccessTokenEmailOAuth2();
        }

        /// <summary>
        /// Each due schedule becomes a pending event and the DB module is asked to run, as the Web
        /// API's run-now does (InsertEventDetails, then enableModule 3).
        /// </summary>
        public void RunDueSchedules(DateTime now)
        {
            const string methodName = "RunDueSchedules";
            List<Holiday> holidays = _schedulerDao.GetHolidayDetails();
            List<Schedule> schedules = _schedulerDao.GetScheduleDetails(0, holidays, _lastScheduleLook, null);
            _lastScheduleLook = now;
            foreach (Schedule schedule in schedules)
            {
                if (!ServiceDispatch.IsDue(schedule, now))
                {
                    continue;
                }
                try
                {
                    _schedulerLogger.Info(_className, methodName, "Schedule " + schedule.Id + " is due (" + schedule.Next_Date + "): event " + schedule.SectionId);
                    _schedulerDao.InsertEventDetails(ServiceDispatch.EventFor(schedule, now));
                    _utilityDao.EnableModule((int)ModuleType.DB);
                }
                catch (Exception ex)
                {
                    _schedulerLogger.Error(_className, methodName, "Schedule " + schedule.Id + " could not be run", ex);
                }
            }
        }

        /// <summary>
        /// Stops every module (each waits for its current run) and reports the service stopped.
        /// </summary>
        public void Stop()
        {
            const string methodName = "Stop";
            _stopping.Cancel();
            foreach (KeyValuePair<int, KSModule.KSModule> module in _modules)
            {
                try
                {
                    _logger.Info(_className, methodName, "Stopping module " + (ModuleType)module.Key + " (" + module.Key + ")");
                    module.Value.stop(_stopping.Token);
                }
                catch (Exception ex)
                {
                    _logger.Error(_className, methodName, "Module " + module.Key + " could not be stopped", ex);
                }
            }
            WriteStatus(Constant.SHUTDOWN, Constant.SERVICE_DESK_SHUTDOWN);
            _logger.Info(_className, methodName, Constant.KS_SERVICE_STOPPED);
        }

        private void WriteStatus(string current, string description)
        {
            var status = new Status { ServerId = SchedulerId, Current = current, Description = description };
            ((HistoryItem)status).ModifiedBy = ModuleType.Scheduler.ToString();
            _utilityDao.UpdateStatus(status);
        }
    }
}
