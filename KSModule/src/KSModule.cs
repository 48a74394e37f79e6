/*
 * Runs a module's work on one background thread that sleeps until start signals it, then calls the
 * subclass's invokeOperation and writes each status change (STOPPED, RUNNING, UNKNOWN) to the
 * database through UtilityDAO. The constructor loads the licenses and starts the thread at once,
 * and that thread records STOPPED and waits. start wakes the thread or makes a new one. stop sets
 * the stop and start signals so the waiting loop exits, cancels the token source, and joins or
 * aborts the thread around a call to shutdown. Subclasses call ValidateEntitlement to check a
 * named entitlement against the loaded licenses, and a refusal cancels the token source.
 */
using KSDAO;
using MitaVel;
using KSEnum;
using KSLicenseUtility;
using KSLogger;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace KSModule
{
    /// <summary>
    /// Subclasses supply the work, the pending check and the shutdown cleanup; the base class keeps
    /// the thread, the two signals and the status bookkeeping.
    /// </summary>
    public abstract class KSModule
    {
        #region Variables

        protected readonly string _className;

        /// <summary>
        /// Auto-reset: each Set releases one WaitOne and then resets, so a start sent while the
        /// loop is busy is kept until the next wait, and several Sets before that wait give only
        /// one run.
        /// </summary>
        private AutoResetEvent startEvent = new AutoResetEvent(false);
        /// <summary>
        /// Polled with WaitOne(0) right after each wakeup; because it auto-resets, that poll also
        /// consumes the stop request.
        /// </summary>
        private AutoResetEvent stopEvent = new AutoResetEvent(false);

        /// <summary>
        /// Replaced by each startNewThread, and disposed in stop's finally block and after a
        /// refused entitlement.
        /// </summary>
        private CancellationTokenSource _tokenSource;
        /// <summary>
        /// Passed to invokeOperation; set from _tokenSource when a thread is created, and stop
        /// replaces it with the caller's token.
        /// </summary>
        protected CancellationToken _token;

        protected KSLogger.KSLogger logger;
        protected Thread processorThread;

        protected ILicenseValidator licenseValidator;
        private UtilityDAO _utilityDao;

        #region License
        private LicenseDAO _licenseDAO;
        /// <summary>
        /// Loaded once in the constructor, so ValidateEntitlement does not see licenses that change
        /// later.
        /// </summary>
        private System.Collections.Generic.List<KSLicense> _licenses;
        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Written into each status record as ServerId by UpdateModuleStatus.
        /// </summary>
        public int id { get; private set; }
        public string name { get; private set; }

        /// <summary>
        /// Public setter, but process overwrites it at every state change.
        /// </summary>
        public KSModuleStatusEnum status { get; set; }

        /// <summary>
        /// The first loaded license, or null when none were loaded; set only in the constructor.
        /// </summary>
        public KSLicense CurrentLicense
        {
            get;
        }

        #endregion

        #region Abstract Members

        /// <summary>
        /// Runs on the processor thread once per start signal; exceptions it throws are logged by
        /// process and do not end the loop.
        /// </summary>
        public abstract void invokeOperation(CancellationToken token);

        public abstract bool HasPendingItems();

        public abstract void shutdown();

        #endregion

        #region Constructor 

        /// <summary>
        /// The logger is made first because the DAOs and the validator setup take it, and the
        /// thread starts last, so process may begin writing STOPPED while a subclass constructor
        /// body is still running.
        /// </summary>
        protected KSModule(int id, string name, ILicenseValidator licenseValidator)
        {
            _className = GetType().Name;

            this.id = id;
            this.name = name;

            logger = KSLoggerFactory.getInstance().getKSLogger(name);
            this.licenseValidator = licenseValidator;

            KSLicenseValidator.SetupLogger(logger);
            _licenseDAO = new LicenseDAO(logger);
            _utilityDao = new UtilityDAO(logger);
            _licenses = _licenseDAO.GetLicenses();
            CurrentLicense = _licenses.FirstOrDefault();

            startNewThread();
        }

        public static KSModule getInstance(int id, ILicenseValidator licenseValidator)
        {
            // Always throws; instances come only from subclass constructors.
            throw new InvalidOperationException("KSModule cannot be instantiated. Please instantiate its child classes");
        }
        #endregion

        #region Service Operation

        private void process()
        {
            string _methodName = "process";
            logger.EntryMessage(_className, _methodName);
           
            // Each pass records STOPPED, blocks on startEvent, leaves if a stop was requested,
            // otherwise records RUNNING, runs the operation and records STOPPED again.
            while (true)
            {
                logger.Debug(_className, _methodName, name + " waiting for next processing signal");

                status = KSModuleStatusEnum.STOPPED;

                //update DB
                UpdateModuleStatus(status.ToString());

                startEvent.WaitOne();

                // stop sets stopEvent before startEvent, so a wakeup caused by stop already sees
                // it here and the loop ends with UNKNOWN.
                if (stopEvent.WaitOne(0))
                {
                    status = KSModuleStatusEnum.UNKNOWN;

                    //update DB
                    UpdateModuleStatus(status.ToString());
                    break;
                }
                //Update status Running
                status = KSModuleStatusEnum.RUNNING;
                //update DB
                UpdateModuleStatus(status.ToString());

              
                logger.Info(_className, _methodName, name + " status = " + status.ToString());

                // AggregateException is caught first so task cancellations are logged at Info and
                // other inner exceptions at Error; any other exception is logged once at Error.
                try
                {
                    invokeOperation(_token);
                }
                catch (AggregateException ae)
                {
                    foreach (Exception exp in ae.InnerExceptions)
                    {
                        if (exp is TaskCanceledException)
                        {
                            logger.Info(_className, _methodName, "Task has been cancelled: " + ((TaskCanceledException)exp).Message);
                        }
                        else
                        {
                            logger.Error(_className, _methodName, "Exception: " + exp.GetType().Name, exp);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(_className, _methodName, ex);
                }
                finally
                {
                    //update Sate Stopped
                    status = KSModuleStatusEnum.STOPPED;
                    //Update DB
                    UpdateModuleStatus(status.ToString());
                    logger.Info(_className, _methodName, name + " status = " + status.ToString());
                }

                // Logged once per pass, not when the method returns; the break path skips it.
                logger.ExitMessage(_className, _methodName);
            }
        }

        public void start()
        {
            logger.Debug(_className, "start", "Starting processing for " + name + " service.");
            // A new thread is made only when the old one is gone and the last known status is
            // STOPPED or UNKNOWN. In every case startEvent is still set afterwards.
            if (processorThread == null || !processorThread.IsAlive)
            {
                if (status == KSModuleStatusEnum.STOPPED || status == KSModuleStatusEnum.UNKNOWN)
                {
                    startNewThread();
                }
                else
                {
                    // No thread is made here; the Set below stays pending until a thread waits on
                    // startEvent.
                    logger.Info(_className, "start", string.Format("The previous thread of the module {0} is : {1}", name, status));
                }
            }
            else
            {
                logger.Debug(_className, "start", "signaling the existing thread");
            }
            // Also needed after a new thread is made, since that thread first records STOPPED and
            // then waits; the signal stays set until it does.
            startEvent.Set();
        }

        /// <summary>
        /// The graceful path wakes the loop with stop set so it exits at its next wait, cancels the
        /// token so a running operation can return, joins, then calls shutdown. The forced path
        /// calls shutdown first and then aborts the thread.
        /// </summary>
        public void stop(CancellationToken token, bool force = false)
        {
            var _methodName = "stop";
            _token = token;
            try
            {
                if (!force)
                {
                    // Both are needed: stopEvent alone would not wake a loop blocked on
                    // startEvent.
                    stopEvent.Set();
                    startEvent.Set();

                    logger.Debug(_className, _methodName, "Waiting for processorThread to complete its current work...");
                    //Cancel the CancellationToken.
                    try
                    {
                        // Cancel throws ObjectDisposedException once the source is disposed, for
                        // example after an earlier stop or a refused entitlement; that case is
                        // ignored.
                        _tokenSource.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }

                    // Blocks until process breaks out of its loop; if invokeOperation ignores the
                    // token, this waits for the operation to finish.
                    processorThread.Join();

                    shutdown();

                    logger.Info(_className, "stop", "Attempted processorThread [" + processorThread.Name + " ] termination. processorThread.Alive=" + processorThread.IsAlive);
                }
                else
                {
                    logger.Debug(_className, _methodName, "Aborting the processor thread - " + processorThread.Name);
                    shutdown();
                    processorThread.Abort();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at Debug when forcing and at Error when graceful; UNKNOWN is
                // still recorded by the finally block.
                if (force)
                {
                    logger.Debug(_className, _methodName, "Exception occurred while aborting the processor thread - " + processorThread.Name, ex);
                }
                else
                {
                    logger.Error(_className, _methodName, "Failed to gracefully stop the processor thread - " + processorThread.Name, ex);
                }
            }
            finally
            {
                // Runs on both paths, so the database ends at UNKNOWN even when stopping failed.
                UpdateModuleStatus(KSModuleStatusEnum.UNKNOWN.ToString());
                _tokenSource.Dispose();

            }
        }

        /// <summary>
        /// Returns whether a processor thread is alive afterwards; an alive thread is kept along
        /// with its token source.
        /// </summary>
        private bool startNewThread()
        {
            var _methodName = "startNewThread";
            try
            {
                if (processorThread != null && processorThread.IsAlive)
                {
                    return processorThread.IsAlive;
                }

                processorThread = new Thread(process);
                processorThread.Name = name;

                //token for stopping the thread
                _tokenSource = new CancellationTokenSource();
                _token = _tokenSource.Token;

                logger.Debug(_className, "startNewThread", "Created new processorThread[" + processorThread.Name + "]");
                processorThread.Start();
                logger.Debug(_className, "startNewThread", "Started new processorThread[" + processorThread.Name + "]");
            }
            catch (Exception ex)
            {
                logger.Error(_className, _methodName, ex);
            }

            return processorThread.IsAlive;
        }

        public void updateLogLevel(string logLevel)
        {
            // Changes the level of the logger kept under this module's name.
            KSLoggerFactory.getInstance().modifyLogLevel(name, logLevel);
        }

        /// <summary>
        /// Builds a status record without saving it: ServerId from Id, ModifiedBy from name, and
        /// the same string as both Description and Current.
        /// </summary>
        public Status getModuleStatus(int Id, string status)
        {
            string _methodName = "getModuleStatus";
            logger.EntryMessage(_className, _methodName);
            Status moduleUpdate = new Status();

            try
            {
                moduleUpdate.ServerId = Id;
                ((HistoryItem)moduleUpdate).ModifiedBy = name;
                moduleUpdate.Description = status;
                moduleUpdate.Current = status;
            }
            catch (Exception ex)
            {
                logger.Error(_className, _methodName, ex);
            }

            logger.ExitMessage(_className, _methodName);
            return moduleUpdate;
        }

        #endregion

        #region Utility

        /// <summary>
        /// Failures are logged only at Debug and swallowed, so a failed database write does not
        /// interrupt process or stop.
        /// </summary>
        protected void UpdateModuleStatus(string currentStatus)
        {
            
            string methodName = "UpdateStatus";
            Status modulestatus = new Status();
            logger.EntryMessage(_className, methodName + ":" + id.ToString() + "," + currentStatus);
            try
            {
                modulestatus = getModuleStatus(id, currentStatus);
                _utilityDao.UpdateStatus(modulestatus);

            }
            catch (Exception ex)
            {
                logger.Debug(_className, methodName, ex.ToString());
            }

            logger.ExitMessage(_className, methodName);
        }

        protected bool ValidateEntitlement(string entitlementName)
        {
            // -1 stands for no application, which selects the KS-level license.
            return ValidateEntitlement(entitlementName,-1);
        }

        /// <summary>
        /// An appId is used only if some loaded license has it; otherwise the first KS-level
        /// license is taken, or null if there is none. Example: with licenses for ApplicationIDs 5
        /// and 7, appId 7 picks that license, while 9 or -1 falls back to KS.
        /// </summary>
        protected bool ValidateEntitlement(string entitlementName, int appId)
        {
            string _methodName = "ValidateEntitlement";
            logger.EntryMessage(_className, _methodName);
            
            KSLicense license;
            bool isValid = false;
            try
            {
                // When cancellation was already requested, shutdown runs and processorThread is
                // aborted before any check.
                if (_tokenSource.IsCancellationRequested)
                {
                    shutdown();
                    processorThread.Abort();
                }
                KSEntitlement entitlement = new KSEntitlement
                {
                    EntitlementName = entitlementName
                };

                int[] appIDList = _licenses.Select(l => l.ApplicationID).Distinct().ToArray();
                if (appId != -1 && appIDList.Contains(appId))
                {
                    // Single throws when two loaded licenses share appId; the catch then returns
                    // false.
                    license = _licenses.Single(a => a.ApplicationID == appId);
                }
                else
                {
                    license = _licenses.FirstOrDefault(a => a.LicenseLevel == KSLicense.LicenseLevels.KS);
                }

                // A refusal cancels the token source so the running operation can stop, records
                // UNKNOWN and disposes the source; the result stays false.
                if (!KSLicenseValidator.IsEntitlementAllowed(license, entitlement))
                {
                    _tokenSource.Cancel();
                    UpdateModuleStatus(KSModuleStatusEnum.UNKNOWN.ToString());
                    _tokenSource.Dispose();
                }
                else
                {
                    isValid = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, _methodName, ex);
            }

            logger.ExitMessage(_className, _methodName);
            return isValid;
        }
        #endregion
    }
    /// <summary>
    /// The constructor keeps an instance of this as licenseValidator for subclasses; its checks
    /// come with and without an application id.
    /// </summary>
    public interface ILicenseValidator
    {
        bool ValidateLicense(int appId);
        bool ValidateLicense();
        bool ValidateEpakLicense(int epakID);
        bool IsLicenseExpired();
        bool IsLicenseExpired(int appId);
    }
}
