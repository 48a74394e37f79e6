/*
 * Runs the scheduled event pass for the DB module. It loads pending events below an attempt limit,
 * attaches each one's definition, and groups them by application. Each group runs on its own task
 * in priority order. An event that belongs to a job stream is reordered to follow the stream's
 * event order and runs only when the previous stream event has no pending or incomplete
 * deliverables; otherwise it is marked as waiting or in error. All groups share one EventExecutor,
 * so running it and reading its context are serialized by one lock, after which the matching
 * delivery modules are enabled.
 */
using KSConnectionsConfiguration;
using KSDAO;
using MitaVel;
using TorroTec;
using KSModule;
using KSEnum;
using GarbeTec;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace ALMELIX
{
    public class ALMELIXModule : KSModule.KSModule
    {
        /// <summary>
        /// Holds the single instance handed out by getInstance; the constructor is protected, so
        /// instances come only through that method.
        /// </summary>
        private static KSModule.KSModule module;

        #region Members
        private KSDBDAO _dbDAO ;
        private SchedulerDAO _schedularDao;
        private KSEventDAO _eventDAO;
        private UtilityDAO _utilityDAO;
        /// <summary>
        /// Shared by every application task and guarded by _executorLock.
        /// </summary>
        private EventExecutor _eventExecutor;
        private readonly object _executorLock = new object();
        /// <summary>
        /// Tasks started by invokeOperation; cleared after WaitAll returns so the next pass starts
        /// from an empty list.
        /// </summary>
        private List<Task> taskList = new List<Task>();
        /// <summary>
        /// Attempt limit from the EventMaxAttempts parameter setting, used both to select pending
        /// events and by HasPendingItems; VerifyPendingDeliverables reads its limits from the
        /// application config instead.
        /// </summary>
        private int _maxAttempts;
        #endregion

        #region Constructor
        protected ALMELIXModule(int id, ILicenseValidator licenseValidator) : base(id, "DB", licenseValidator)
        {            
            // The executor shares the base module's cancellation token and logger.
            _eventExecutor = new EventExecutor(base._token, base.logger);
            
            //ConnectionsHolder Singleton configuration
            ConnectionsHolder.Logger = base.logger;
            // The connection pool size comes from the license; without one no connection is allowed.
            ConnectionsHolder.Instance.NumberOfAllowedConnections = this.CurrentLicense?.NumConnections ?? 0;

            _dbDAO = new KSDBDAO(base.logger);
            _schedularDao = new SchedulerDAO(base.logger);
            _eventDAO = new KSEventDAO(base.logger);
            _utilityDAO = new UtilityDAO(base.logger);
            // A missing or non-numeric value falls back to 1; for example "abc" fails TryParse and
            // leaves _maxAttempts at 1.
            if (!int.TryParse(_utilityDAO.GetParamSettingsByKey("EventMaxAttempts"), out _maxAttempts))
            {
                _maxAttempts = 1;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Creates the instance on the first call only; later calls return it unchanged and ignore
        /// the id and licenseValidator they pass.
        /// </summary>
        public static KSModule.KSModule getInstance(int id, ILicenseValidator licenseValidator)
        {
            if (module == null)
            {
                module = new ALMELIXModule(id, licenseValidator);
            }

            return module;
        }
        public override void shutdown()
        {

        }      

        public override void invokeOperation(CancellationToken token)
        {
            string proc = "invokeOperation - ALMELIX Module";
            try
            {
                logger.EntryMessage(_className, proc);
                // Logs when the license lacks Service_RunEvent; at this point only a requested
                // cancellation stops the pass.
                if (!ValidateEntitlement(EntitlementsEnum.Service_RunEvent))
                {
                    logger.Error(_className, proc, string.Format("The entitlement {0} is not allowed in current license!", EntitlementsEnum.Service_RunEvent));
                    token.ThrowIfCancellationRequested();
                }
                token.ThrowIfCancellationRequested();
                List<Event> listOfPendingEvents = _dbDAO.GetListOfPendingEvents(_maxAttempts);

                logger.Info(_className, proc, string.Format("Processing {0} pending events.", listOfPendingEvents.Count));
                // Loads each event's definition by its SectionID and attaches it, with its
                // application, to the event in place before grouping; Processrecords later reads
                // EventDefinition.Id from it.
                listOfPendingEvents.ToList().ForEach(outsql =>
                {
                    EventDefinition eventDefinition = new EventDefinition { Id = outsql.SectionID };
                    _eventDAO.GetEventDefinition(eventDefinition);
                    outsql.EventDefinition = eventDefinition;
                    outsql.Application = eventDefinition.Application;
                });
                // One group per ApplicationID; for example five events spread over applications 3
                // and 7 give two groups and so two tasks.
                var lstAppEvents = listOfPendingEvents.ToList().GroupBy(outsql => outsql.ApplicationID);

                logger.Info(_className, proc, string.Format("Processing {0} Applications.", lstAppEvents.Count()));
                lstAppEvents.ToList().ForEach(appEvent =>
                    {
                        token.ThrowIfCancellationRequested();
                        // Each group runs on its own task, sorted by ascending Priority. Because
                        // token is passed, tasks not yet started when cancellation is requested
                        // end cancelled, and WaitAll reports that as an AggregateException.
                        taskList.Add(Task.Factory.StartNew(() =>
                         {
                             Processrecords(appEvent.ToList().OrderBy(app => app.Priority).ToList());
                         }, token));
                    });
                
                //wait for all the tasks to complete
                Task.WaitAll(taskList.ToArray());
                taskList.Clear();
                logger.ExitMessage(_className, proc);
            }
            catch (OperationCanceledException opex)
            {
                logger.Info(_className, proc, "Cancellation has been requested so exiting the process");
                logger.Error(_className, proc, opex);
            }
            catch (AggregateException aex)
            {
                // Cancelled tasks are logged as information and any other task failure as an
                // error, so one failed group does not hide the others.
                foreach (var ex in aex.InnerExceptions)
                {
                    if (ex is TaskCanceledException)
                    {
                        logger.Info(_className, proc, "Task has been cancelled: " + ex.Message);
                    }
                    else
                    {
                        logger.Error(_className, proc, "Exception: " + ex.GetType().Name, ex);
                    }
                }                
            }
            catch (Exception ex)
            {
                logger.Error(_className, proc, ex);
            }
        }

        public override bool HasPendingItems()
        {
            // Uses the same attempt limit as the pending-event query, so both count the same
            // events.
            return _dbDAO.CountPendingEvents(_maxAttempts) > 0;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Runs one application's events in order on a worker task. Any exception stops the rest of
        /// this group only, since each task catches its own.
        /// </summary>
        void Processrecords(List<Event> eventList)
        {
            string proc = "Processrecords";
            // Tracks the job-stream events held back in this group; it lives only for this call,
            // so waiting entries are not carried into the next pass.
            List<JobStreamEvent> jobStreamEvents = new List<JobStreamEvent>();
            try
            {
                logger.EntryMessage(_className, proc);
                // Reordering is needed only when some event belongs to a job stream; Triggered
                // holds the stream id, and 0 means none.
                if (eventList.Exists(e => e.Triggered != 0))
                {
                    OrderJobStreamsEvents(eventList);
                }
                eventList.ForEach(appEvent =>
                {
                    _token.ThrowIfCancellationRequested();
                    if (appEvent.Triggered != 0)
                    {
                        // A result of -1 lets the event run directly below. Otherwise
                        // VerifyPendingDeliverables decides whether it runs, and return moves on
                        // to the next event.
                        int previousEvent = _dbDAO.GetPreviousEventInJobStream(appEvent.Triggered, appEvent.SectionID);
                        if (previousEvent != -1)
                        {
                            VerifyPendingDeliverables(previousEvent, appEvent, jobStreamEvents);
                            return;
                        }

                    }
                    _token.ThrowIfCancellationRequested();
                    // Execution and module enabling share one lock, so ExecContext still belongs
                    // to this event when EnableModules reads it.
                    lock (_executorLock)
                    {
                        _eventExecutor.ExecuteEvent(appEvent);
                        EnableModules(_eventExecutor.ExecContext, appEvent.EventDefinition.Id);
                    }
                });
                logger.ExitMessage(_className, proc);
            }
            catch (OperationCanceledException opex)
            {
                logger.Info(_className, proc, "Cancellation has been requested so exiting the process");
                logger.Error(_className, proc, opex);
            }
            catch (Exception ex)
            {
                logger.Error(_className, proc, ex);
            }
        }

        /// <summary>
        /// Decides whether a job-stream event may run now, given the section id of the previous
        /// event in its stream. If the stream already has a tracked entry, that earlier stored
        /// event and its previous event are judged instead, and the current event is tracked for
        /// later. Pending deliverables on the previous event mark the event as waiting. With none
        /// pending and none incomplete, the event runs. Otherwise it is marked as blocked by
        /// errors.
        /// </summary>
        public void VerifyPendingDeliverables(int previousEvent, Event appEvent, List<JobStreamEvent> jobStreamEvents)
        {
            string proc = "VerifyPendingDeliverables";
            logger.EntryMessage(_className, proc);
            // Per-type limits come from app settings, each falling back to DefaultAttempt.
            int maxEventAttempts = GetMaxAttempts("EventMaxAttempts");
            int maxEmailAttempts = GetMaxAttempts("EmailMaxAttempts");
            int maxReportAttempts = GetMaxAttempts("ReportMaxAttempts");
            int maxWebcastAttempts = GetMaxAttempts("WebcastMaxAttempts");
            int maxActionAttempts = GetMaxAttempts("ActionMaxAttempts");
            int maxSMSAttempts = GetMaxAttempts("SMSMaxAttempts");
            Event currentEvent = appEvent;

            JobStreamEvent jsEvent = jobStreamEvents.Where(e => e.jobStreamId == appEvent.Triggered).FirstOrDefault();
            // A found entry means an earlier event of this stream is being held, and that event is
            // evaluated ahead of the current one.
            if (jsEvent.jobStreamId != 0)
            {
                if (!jobStreamEvents.Exists(e => e.jobStreamId == appEvent.Triggered && e.previousEventId == previousEvent))
                {
                    jobStreamEvents.Add(new JobStreamEvent { jobStreamId = appEvent.Triggered, previousEventId = previousEvent, jobStreamEvent = appEvent });
                }
                previousEvent = jsEvent.previousEventId;
                currentEvent = jsEvent.jobStreamEvent;
            }
            // Waiting case: the event is recorded and its description names the previous event and
            // the stream. For example, previous event 12 in stream 4 gives "Waiting for previous
            // event (id: 12) in jobstream (id: 4)". After the update, SendAttempts is pushed one
            // past the limit.
            if (_dbDAO.AnyPendigDeliverable(previousEvent, maxEventAttempts, maxEmailAttempts, maxReportAttempts,
                                        maxWebcastAttempts, maxActionAttempts, maxSMSAttempts))
            {

                jobStreamEvents.Add(new JobStreamEvent { jobStreamId = currentEvent.Triggered, previousEventId = previousEvent, jobStreamEvent = currentEvent });
                currentEvent.Description = string.Format("Waiting for previous event (id: {0}) in jobstream (id: {1})", previousEvent, currentEvent.Triggered);
                _schedularDao.UpdateEventDetails(currentEvent);
                currentEvent.SendAttempts = maxEventAttempts + 1;
            }
            else
            {
                // With no deliverable left pending or incomplete, the event runs under the
                // executor lock and is dropped from tracking.
                if (!_dbDAO.AnyIncompleteDeliverable(previousEvent))
                {
                    _token.ThrowIfCancellationRequested();
                    lock (_executorLock)
                    {
                        _eventExecutor.ExecuteEvent(currentEvent);
                        EnableModules(_eventExecutor.ExecContext, currentEvent.EventDefinition.Id);
                    }
                    jobStreamEvents.Remove(new JobStreamEvent { jobStreamId = currentEvent.Triggered, previousEventId = previousEvent, jobStreamEvent = currentEvent });
                }
                else if (!_dbDAO.AnyIncompleteDeliverable(previousEvent))
                {
                    _token.ThrowIfCancellationRequested();
                    lock (_executorLock)
                    {
                        _eventExecutor.ExecuteEvent(currentEvent);
                        EnableModules(_eventExecutor.ExecContext, currentEvent.EventDefinition.Id);
                    }
                    jobStreamEvents.Remove(new JobStreamEvent { jobStreamId = currentEvent.Triggered, previousEventId = previousEvent, jobStreamEvent = currentEvent });
                }
                else
                {
                    // The previous event's deliverables are incomplete but no longer pending. The
                    // event is marked once per stream and previous event with status -1 and
                    // attempts one past the limit, then saved.
                    if (!jobStreamEvents.Exists(e => e.jobStreamId == currentEvent.Triggered && e.previousEventId == previousEvent))
                    {
                        jobStreamEvents.Add(new JobStreamEvent { jobStreamId = currentEvent.Triggered, previousEventId = previousEvent, jobStreamEvent = currentEvent });
                        currentEvent.Description = string.Format("Event pending because previous event (id: {0}) in jobStream (id:{1}) has errors.", previousEvent, currentEvent.Triggered);
                        currentEvent.Status = -1;
                        currentEvent.SendAttempts = maxEventAttempts + 1;
                        _schedularDao.UpdateEventDetails(currentEvent);
                    }
                }
            }
            logger.ExitMessage(_className, proc);
        }
        /// <summary>
        /// Passes the setting for key and the DefaultAttempt setting to
        /// StringUtility.GetIntSettingValue.
        /// </summary>
        private int GetMaxAttempts(string key)
        {
            return StringUtility.GetIntSettingValue(ConfigurationManager.AppSettings[key], ConfigurationManager.AppSettings["DefaultAttempt"]);
        }

        /// <summary>
        /// Stamps the event's last-checked date, then enables each delivery module for which the
        /// execution created work; copy-file deliverables enable the FTP module. Errors,
        /// cancellation included, are logged and not rethrown, so the caller's loop goes on.
        /// </summary>
        public void EnableModules(EventExecutionContext execContext, int eventId)
        {
            string proc = "EnableModules";
            try
            {
                logger.EntryMessage(_className, proc);
                _token.ThrowIfCancellationRequested();
                _dbDAO.UpsertLastCheckedDate(new KSLastChecked { EventID = eventId, Section = (int)ObjectTypes.Event, CheckedDate = DateTime.Now });
                if (execContext.DependencyCreated)
                {
                    logger.Info(_className, proc, "Enable the DB Module");
                    _utilityDAO.EnableModule((int)ModuleType.DB);
                }
                if (execContext.EmailDeliverableCreated)
                {
                    logger.Info(_className, proc, "Enable the Email Module");
                    _utilityDAO.EnableModule((int)ModuleType.Email);
                }
                if (execContext.SMSDeliverableCreated)
                {
                    logger.Info(_className, proc, "Enable the SMS Module");
                    _utilityDAO.EnableModule((int)ModuleType.SMS);
                }
                if (execContext.WebcastDeliverableCreated)
                {
                    logger.Info(_className, proc, "Enable the Webcast Module");
                    _utilityDAO.EnableModule((int)ModuleType.Webcast);
                }
                if (execContext.CopyFileDeliverableCreated)
                {
                    logger.Info(_className, proc, "Enable the CopyFile Module");
                    _utilityDAO.EnableModule((int)ModuleType.FTP);
                }
                if (execContext.ReportDeliverableCreated)
                {
                    logger.Info(_className, proc, "Enable the Report Module");
                    _utilityDAO.EnableModule((int)ModuleType.Report);
                }
                if (execContext.ActionDeliverableCreated)
                {
                    logger.Info(_className, proc, "Enable the Action Module");
                    _utilityDAO.EnableModule((int)ModuleType.Action);
                }
            }
            catch (OperationCanceledException opex)
            {
                logger.Info(_className, proc, "Cancellation has been requested so exiting the process");
                logger.Error(_className, proc, opex);
            }
            catch (Exception ex)
            {
                logger.Error(_className, proc, ex);
            }
            logger.ExitMessage(_className, proc);
        }

        /// <summary>
        /// Reorders eventList in place so each job stream's events follow the order returned by
        /// GetJobStreamsEvents. A snapshot taken first restores the original order if anything
        /// throws.
        /// </summary>
        private void OrderJobStreamsEvents(List<Event> eventList)
        {
            string proc = "OrderJobStreamsEvents";
            logger.EntryMessage(_className, proc);
            List<Event> eventListSource = new List<Event>();
            eventListSource.AddRange(eventList);
            try
            {
                Dictionary<int, List<int>> jobStreamEvents = new Dictionary<int, List<int>>();
                List<Event> eventListCopy = new List<Event>();
                eventListCopy.AddRange(eventList);
                eventList.Clear();

                foreach (Event e in eventListCopy)
                {
                    int jobStreamId = e.Triggered;
                    // Fetches each distinct stream's ordered section ids only once; events with
                    // Triggered 0 need none.
                    if (jobStreamId!=0 && !jobStreamEvents.ContainsKey(jobStreamId))
                    {
                        jobStreamEvents.Add(jobStreamId, _dbDAO.GetJobStreamsEvents(jobStreamId));
                    }
                }
                FillEventList(eventList, jobStreamEvents, eventListCopy);
                // Events FillEventList left in the copy, such as a stream event whose section id
                // is not in its stream's list, are appended after the ordered ones.
                eventList.AddRange(eventListCopy);
            }
            catch (Exception ex)
            {
                logger.Error(_className, proc, ex);
                //retrieve original event list in case of error
                eventList.Clear();
                eventList.AddRange(eventListSource);
            }
            logger.ExitMessage(_className, proc);
        }

        /// <summary>
        /// Moves events from eventListSource to eventList. An event with no stream moves as found.
        /// A stream event instead moves the event matching the first remaining id of its stream and
        /// consumes that id, recursing on the shrunk list after each move. Example: source
        /// [A(stream 5, section 20), B(stream 5, section 10), C(no stream)] with stream 5 ids [10,
        /// 20] yields B, then A, then C.
        /// </summary>
        private void FillEventList(List<Event> eventList, Dictionary<int, List<int>> jobStreamEvents, List<Event> eventListSource)
        {
            if (eventListSource.Count > 0)
            {
                for (int i = 0; i < eventListSource.Count; i++)
                {
                    int triggerId = eventListSource[i].Triggered;
                    if (triggerId != 0)
                    {
                        List<int> eventsInJobStream = null;
                        jobStreamEvents.TryGetValue(triggerId, out eventsInJobStream);

                        if (eventsInJobStream != null && eventsInJobStream.Count > 0)
                        {
                            Event e = eventListSource.Where(t => t.SectionID == eventsInJobStream[0]).FirstOrDefault();
                            if (e != null)
                            {
                                eventList.Add(e);
                                eventListSource.Remove(e);
                            }
                            // The id is dropped even when no pending event matched it, so the
                            // stream moves past sections with nothing pending.
                            eventsInJobStream.RemoveAt(0);
                            FillEventList(eventList, jobStreamEvents, eventListSource);
                        }
                    }
                    else
                    {
                        eventList.Add(eventListSource[i]);
                        eventListSource.RemoveAt(i);
                        FillEventList(eventList, jobStreamEvents, eventListSource);
                    }
                }
            }
        }

        #endregion
    }
}
