/*
 * Runs one scheduled event from start to finish. It validates the definition, runs the triggers to
 * fill a response dataset, groups the result rows into saved packages with their deliverables,
 * writes the outcome back onto the event row and inserts rows for dependent events. Each
 * ExecuteEvent call builds a fresh EventExecutionContext and stores it in a field, and every
 * Generate helper reads and writes it (CurrentPackage, ResultDataSetIndex, the deliverable lists).
 * When a web API trigger uses a JSON template, the triggers before it run first in a separate
 * context, and their joined output is added as an extra table to the main dataset. Most
 * per-deliverable helpers log and swallow their exceptions, so one failing deliverable does not
 * stop the package loop. Failures that reach ExecuteEvent are recorded on the event through
 * UpdateEvent.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using KSClientDAO.Services;
using KSContracts;
using KSDAO;
using MitaVel;
using TorroTec;
using KSModule;
using GarbeTec;
using GarbeTec.Exceptions;
using EventService = KSClientDAO.Services.EventService;

namespace ALMELIX
{
    /// <summary>
    /// One instance keeps per-run state in fields (execContext, the stopwatch, the subscriber
    /// lists), and each ExecuteEvent call replaces that state.
    /// </summary>
    public class EventExecutor
    {
        /// <summary>
        /// Class label passed to every logger call, so log entries from all methods here share one
        /// source name.
        /// </summary>
        private String _className;
        /// <summary>
        /// Data-access objects built once in the constructor and reused across events. _almelixDAO
        /// saves attachments, _packageDAO packages, _subscriberDAO resolves recipients,
        /// _notifiedDAO notification rows, _schedularDao event rows and dependency events, _copyDao
        /// file replacement values, and _utilityDAO OEM configuration.
        /// </summary>
        private KSDBDAO _almelixDAO;
        private PackageDAO _packageDAO;
        private SubscriberDAO _subscriberDAO;
        private NotifiedDAO _notifiedDAO;
        private SchedulerDAO _schedularDao;
        /// <summary>
        /// Checked before most database writes and generator calls, and handed to every
        /// EventExecutionContext and TriggerExecutor, so one cancellation stops triggers and
        /// deliverables alike.
        /// </summary>
        private CancellationToken _token;
        private UtilityDAO _utilityDAO;
        private CopyDAO _copyDao;

        protected IKSLogger logger;
        /// <summary>
        /// Context of the current run; replaced in ExecuteEvent right after validation and the
        /// first cancellation check. GenerateFileDeliverable reads it through this field rather
        /// than a parameter.
        /// </summary>
        private EventExecutionContext execContext;
        /// <summary>
        /// Restarted at the top of ExecuteEvent and stopped in UpdateEvent; the elapsed time
        /// becomes the event Runtime.
        /// </summary>
        private Stopwatch _sw;
        /// <summary>
        /// Subscriber users for the event definition, loaded once per GenerateDeliverables call and
        /// reused for every package the row loop creates.
        /// </summary>
        private List<SubscriberUser> _subscriberUsers;
        /// <summary>
        /// Subscriber computers for the event definition, loaded with the users and only used for
        /// copy deliverables.
        /// </summary>
        private List<SubscriberComputer> _subscribersComputer;

        public ALMELIXHelper helper;
        /// <summary>
        /// Rebuilt per run around execContext; it runs whatever triggers are on the event after the
        /// optional JSON-template split.
        /// </summary>
        private TriggerExecutor _triggerExecutor;
        /// <summary>
        /// Gates each out-action type in GenerateOutActionDeliverable; a refused entitlement is
        /// logged and that action is skipped, not raised.
        /// </summary>
        private SimpleLicenseValidator _simpleLicenseValidator;
        /// <summary>
        /// Used here only for ValidateToExecute before each run.
        /// </summary>
        private EventService _eventService;

        /// <summary>
        /// Stores the token and logger and builds every long-lived collaborator with the same
        /// logger; per-event objects such as the context and trigger executor are created later in
        /// ExecuteEvent.
        /// </summary>
        public EventExecutor(CancellationToken token, IKSLogger ksLogger)
        {
            logger = ksLogger;
            _className = "EventExecutor";
            _almelixDAO = new KSDBDAO(logger);
            _packageDAO = new PackageDAO(logger);
            _subscriberDAO = new SubscriberDAO(logger);
            _notifiedDAO = new NotifiedDAO(logger);
            _schedularDao = new SchedulerDAO(logger);
            _copyDao = new CopyDAO(logger);
            _utilityDAO = new UtilityDAO(logger);

            _sw = new Stopwatch();
            _token = token;
            _simpleLicenseValidator = new SimpleLicenseValidator(logger);

            helper = new ALMELIXHelper(logger);
            // The cast on null selects the EventService constructor overload that takes an
            // IKSEventDAO.
            _eventService = new EventService((KSContracts.KSDAO.IKSEventDAO)null);
        }

        /// <summary>
        /// Exposes the context of the most recent run; null until ExecuteEvent has built one.
        /// </summary>
        public EventExecutionContext ExecContext
        {
            get { return execContext; }
        }

        /// <summary>
        /// Reports its outcome by writing Description, Complete, Status and SendAttempts onto
        /// appEvent and saving it, not by throwing. A cancelled run is only logged and leaves the
        /// stored event untouched.
        /// </summary>
        public void ExecuteEvent(Event appEvent)
        {
            // Restarting here makes the Runtime written by UpdateEvent cover only this event,
            // including validation and triggers.
            _sw.Restart();
            const string methodName = "ExecuteEvent";
            
            try
            {
                logger.EntryMessage(_className, methodName);
                // The logged attempt number is SendAttempts + 1 because UpdateEvent increments the
                // stored count only after this attempt finishes.
                logger.Info(_className, methodName,
                    $"Processing Event:  {appEvent.EventDefinition.Text} | Attempts: {appEvent.SendAttempts + 1}");
                
                // Runs before any context exists; if it throws, one of the catch blocks below
                // records the failure on the event.
                _eventService.ValidateToExecute(appEvent.EventDefinition);
                
                _token.ThrowIfCancellationRequested();
                // The trigger executor and GenerateDeliverables share this one context, so results
                // the triggers leave in ResponseDataset are the rows that become packages.
                execContext = new EventExecutionContext(logger, _token);
                _triggerExecutor = new TriggerExecutor(logger, _token, execContext);
                execContext.Event = appEvent;

                // Sorts the definition's trigger list in place by Sequence, so the indices used by
                // FindJsonTemplateIndex and the split below follow run order; for example,
                // sequences 3, 1, 2 are reordered to 1, 2, 3.
                appEvent.EventDefinition.Triggers.Sort(delegate(Trigger x, Trigger y) { return x.Sequence.CompareTo(y.Sequence); });
                // Returns the index of the last templated web API trigger, or -1 when there is
                // none. It also fills JsonTemplate, MainTriggerId and WebApiParameterValues on
                // execContext as a side effect.
                var mainTriggerIndex = FindJsonTemplateIndex(appEvent, execContext);

                // Only an index above zero splits the run. At -1 (no template) or 0 (nothing runs
                // before the template) all triggers go straight to _triggerExecutor. With sorted
                // triggers [A, B, W] and W templated, the index is 2: A and B run first, then W.
                if (mainTriggerIndex > 0)
                {
                    // The leading triggers whose output feeds the JSON template.
                    var firstEventTriggers = appEvent.EventDefinition.Triggers.Where((item, index) => index < mainTriggerIndex)
                        .ToList();

                    // The templated trigger and everything after it, which run later in the main
                    // context.
                    var mainTrigger = appEvent.EventDefinition.Triggers
                        .Where((item, index) => index >= mainTriggerIndex).ToList();

                    // The separate executor reads its triggers through the event, so the
                    // definition is cut down to the leading triggers while they run.
                    appEvent.EventDefinition.Triggers = firstEventTriggers;

                    // A separate context keeps the leading triggers' result tables out of
                    // execContext.ResponseDataset, which would otherwise be turned into packages
                    // row by row.
                    var firstExecutionContext = new EventExecutionContext(logger, _token)
                    {
                        Event = appEvent
                    };
                    var firstEventTriggerExecutor = new TriggerExecutor(logger, _token, firstExecutionContext);
                    firstEventTriggerExecutor.ExecuteTriggers();

                    var dataTableToJson = new DataTableToJson();
                    // All tables produced by the leading triggers are joined into one table that
                    // becomes the main context's ResultDataTable.
                    execContext.ResultDataTable = dataTableToJson.JoinTables(firstExecutionContext.ResponseDataset);
                    // The template's columns decide which joined columns survive the reduction
                    // below.
                    var columns = dataTableToJson.GetColumns(execContext.JsonTemplate);
                    
                    // The null check is needed because WebApiParameterValues is only created by
                    // SetWebApiParameterValues when a non-body parameter contains a brace.
                    if( execContext.WebApiParameterValues != null && execContext.WebApiParameterValues.Count > 0 )
                    {
                        dataTableToJson.SetColumnsWithWebApiParameters(columns, execContext.WebApiParameterValues);
                    }
                    
                    // The joined table is reduced to the template columns and split into
                    // partitions. Those partitions are flattened and turned into a token table,
                    // and the reduced table is filtered with the first partition's value before
                    // both are merged.
                    var reducedTable = dataTableToJson.ReduceTable(execContext.ResultDataTable, columns);
                    var partitions = dataTableToJson.SplitDataTable(reducedTable, columns);
                    dataTableToJson.FlatDataTables(partitions);
                    var tokensTable = dataTableToJson.GetDataTableFromTokens(partitions, execContext.JsonTemplate);
                    dataTableToJson.FilterValues(reducedTable, partitions.FirstOrDefault().Value);
                    
                    var result = dataTableToJson.MergeResults(reducedTable, tokensTable);
                    // The merged table is appended to the main dataset, so it follows any tables
                    // already there.
                    execContext.ResponseDataset.Tables.Add(result);
                    // The definition keeps this shortened list after the call; the leading
                    // triggers are not put back into it.
                    appEvent.EventDefinition.Triggers = mainTrigger;
                    appEvent.EventDefinition.Triggers.Insert(0, null);
                }
                
                // In the split case this runs only the templated trigger and those after it;
                // otherwise it runs every sorted trigger.
                _triggerExecutor.ExecuteTriggers();
                // Checked again so that no packages or deliverables are built once cancellation
                // arrives during the triggers.
                _token.ThrowIfCancellationRequested();

                // GenerateDeliverables rethrows its failures, so the success fields below are set
                // only when every package loop pass completed.
                GenerateDeliverables(appEvent, execContext);

                appEvent.Description = "Success";
                appEvent.Complete = true;
                appEvent.Status = 0;
                // A ReUse event restarts its attempt count, and UpdateEvent then adds one. With
                // SendAttempts 4, ReUse stores 1 and non-ReUse stores 5.
                appEvent.SendAttempts = appEvent.EventDefinition.ReUse ? 0 : appEvent.SendAttempts;

                // Saved before dependencies are generated, so dependent events are only inserted
                // after this event's success has been written.
                UpdateEvent(appEvent);

                // GenerateDependencies logs and swallows its own errors, so a failure there leaves
                // the event recorded as a success.
                GenerateDependencies(appEvent, execContext);
            }
            catch (OperationCanceledException ex)
            {
                // No UpdateEvent here: a cancelled run leaves the stored event as it was and does
                // not count as an attempt.
                logger.Info(_className, methodName, "Cancellation has been requested so exiting the process");
                logger.Error(_className, methodName, ex);
            }
            catch (OdbcException odbcException)
            {
                logger.Error(_className, methodName, odbcException);
                // The first ODBC error record supplies the message and, when its SQLState parses
                // as an integer, the status. For example, "42000" becomes 42000, while "HY000"
                // fails to parse and falls back to ErrorCode.
                if (odbcException.Errors.Count > 0)
                {
                    appEvent.Description = odbcException.Errors[0].Message;
                    int statusCode;
                    if (int.TryParse(odbcException.Errors[0].SQLState, out statusCode))
                    {
                        appEvent.Status = statusCode;
                    }
                    else
                    {
                        appEvent.Status = odbcException.ErrorCode;
                    }
                }
                else
                {
                    // With no error records, the exception's own message and ErrorCode are used
                    // instead.
                    appEvent.Description = odbcException.Message;
                    appEvent.Status = odbcException.ErrorCode;
                }
                appEvent.Complete = false;
                UpdateEvent(appEvent);
            }
            catch (EventDefinitionException ex)
            {
                logger.Error(_className, methodName, ex);
                appEvent.Description = ex.Message;
                appEvent.Complete = false;
                // The definition error's Code enum is stored as its integer value, which keeps
                // validation failures distinguishable from database failures in Status.
                appEvent.Status = (int)ex.Code;
                UpdateEvent(appEvent);
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
                appEvent.Description = ex.Message;
                appEvent.Complete = false;
                // Any other failure stores the exception's HResult as the status.
                appEvent.Status = ex.HResult;
                UpdateEvent(appEvent);
            }
            finally
            {
                // Runs on success and on failure alike and logs how many items each deliverable
                // list on the context holds after the run.
                if (ExecContext != null)
                {
                    logger.Info(_className, methodName,
                        $"Deliverables generated for EventID: {appEvent.EventDefinition.Id}," +
                        $"Packages: {ExecContext.Packages.Count}, " +
                        $"Emails: {ExecContext.Emails.Count}, " +
                        $"SMSs: {ExecContext.SMSs.Count}, " +
                        $"Webcasts: {ExecContext.Webcasts.Count}, " +
                        $"CopyFiles: {ExecContext.CopyFiles.Count}, " +
                        $"SubmitSQLs: {ExecContext.SubmitSQLs.Count}, " +
                        $"CreateFiles: {ExecContext.CreateFiles.Count}, " +
                        $"RunPrograms: {ExecContext.RunPrograms.Count}, " +
                        $"SynergyRequests: {ExecContext.SynergyRequests.Count}, " +
                        $"SynergyDocument: {ExecContext.SynergyDocuments.Count}, " +
                        $"Reports: {ExecContext.Reports.Count}, " +
                        $"Files: {ExecContext.Files.Count}, " +
                        $"Dependencies: {ExecContext.Dependencies.Count}, ");
                }
                logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Walks rows of the first result table and groups them into packages. Each package gets
        /// its own file, report, out-action, attachment and per-subscriber deliverables. Exceptions
        /// are logged and rethrown, so ExecuteEvent does not mark the event as successful.
        /// </summary>
        private void GenerateDeliverables(Event appEvent, EventExecutionContext execContext)
        {
            var methodName = "GenerateDeliverables";
            try
            {
                logger.EntryMessage(_className, methodName);
                _token.ThrowIfCancellationRequested();
                // Each of these dynamic target templates may hold column tokens that are resolved
                // against each result row.
                var dynamicEmail = appEvent.EventDefinition.DynamicEmailAddress;
                var dynamicWebcast = appEvent.EventDefinition.DynamicWebcastName;
                var internalUser = appEvent.EventDefinition.InternalTargetUser;
                var internalUserGroup = appEvent.EventDefinition.InternalTargetGroup;
                var dynamicSmsNumber = appEvent.EventDefinition.DynamicSMSNumber;
                // Read from the context rather than the definition.
                var isAggregatePackage = execContext.IsAggregatePackage;
                // True when any dynamic target is configured. In aggregate mode it decides between
                // grouping runs of rows with equal targets and taking every row into a single
                // package.
                var isMultiActionEvent = !string.IsNullOrEmpty(dynamicEmail) || !string.IsNullOrEmpty(dynamicWebcast) ||
                                         !string.IsNullOrEmpty(internalUser) || !string.IsNullOrEmpty(internalUserGroup) ||
                                         !string.IsNullOrEmpty(dynamicSmsNumber);

                // Resolved targets for the current row group; a template that is empty keeps its
                // value at string.Empty for every row.
                var curDynamicEmail = string.Empty;
                var curDynamicWebcast = string.Empty;
                var curInternalUser = string.Empty;
                var curInternalUserGroup = string.Empty;
                var curDynamicSmsNumber = string.Empty;

                var dynamicSubscribers = new List<SubscriberUser>();
                var internalUserGroupSubscriber = new List<SubscriberUser>();

                // Refreshes the subscriber mapping before the user and computer lists for this
                // event are loaded.
                SubscriberHelper.UpdateSubcriberLinking(_subscriberDAO.GetAllSubscriberMapping());
                _subscriberUsers = _subscriberDAO.GetEventAllSubscriberUsers(appEvent.EventDefinition);
                _subscribersComputer = _subscriberDAO.GetEventAllSubscriberComputer(appEvent.EventDefinition);

                if (execContext.ResponseDataset.Tables != null && execContext.ResponseDataset.Tables.Count > 0)
                {
                    // No increment clause: each pass sets curRow to nextRow at the end, so a pass
                    // covers the half-open row range curRow to nextRow.
                    for (int curRow = 0; curRow < execContext.ResponseDataset.Tables[0].Rows.Count; )
                    {
                        _token.ThrowIfCancellationRequested();
                        // Marks the first row of the package; GenerateFileDeliverable later
                        // resolves file names against this row.
                        execContext.ResultDataSetIndex = curRow;
                        var nextRow = curRow;
                        if (!string.IsNullOrEmpty(dynamicEmail))
                        {
                            curDynamicEmail = execContext.TranslateColumnToken(dynamicEmail, curRow);
                        }

                        if (!string.IsNullOrEmpty(dynamicWebcast))
                        {
                            curDynamicWebcast = execContext.TranslateColumnToken(dynamicWebcast, curRow);
                        }
                        
                        if (!string.IsNullOrEmpty(internalUser))
                        {
                            curInternalUser = execContext.TranslateColumnToken(internalUser, curRow);
                        }
                        
                        if (!string.IsNullOrEmpty(internalUserGroup))
                        {
                            curInternalUserGroup = execContext.TranslateColumnToken(internalUserGroup, curRow);
                        }
                        
                        if (!string.IsNullOrEmpty(dynamicSmsNumber))
                        {
                            curDynamicSmsNumber = execContext.TranslateColumnToken(dynamicSmsNumber, curRow);
                        }
                       
                        // The per-row lookups run for every row group, using the resolved internal
                        // user and user group values.
                        dynamicSubscribers = _subscriberDAO.GetSubscriberByLookup(curInternalUser);
                        internalUserGroupSubscriber = _subscriberDAO.GetSubscriberByUserGroup(curInternalUserGroup);
                        // The looked-up users and group members are passed to
                        // SubscriberHelper.BuildSubscribers with their subscriber type before
                        // deliverables are built for them.
                        SubscriberHelper.BuildSubscribers(appEvent, dynamicSubscribers, SubscriberTypes.UserList);
                        SubscriberHelper.BuildSubscribers(appEvent, internalUserGroupSubscriber, SubscriberTypes.UserGroup);

                        // Three ways to size a package. Non-aggregate takes one row. Aggregate
                        // without dynamic targets takes every row. Aggregate with dynamic targets
                        // takes a run of rows with equal targets, so email values a, a, b give
                        // rows 0 to 1 in the first package and row 2 in the second.
                        if (isAggregatePackage)
                        {
                            if (isMultiActionEvent)
                            {
                                // The scan starts at curRow itself and stops at the first row
                                // whose resolved email, webcast, user, group or SMS value differs
                                // from the current one; nextRow is then the package's exclusive
                                // end.
                                for (; nextRow < execContext.ResponseDataset.Tables[0].Rows.Count; nextRow++)
                                {
                                    _token.ThrowIfCancellationRequested();

                                    var nextDynamicEmail = execContext.TranslateColumnToken(dynamicEmail, nextRow);
                                    if (!curDynamicEmail.Equals(nextDynamicEmail))
                                        break;

                                    var nextDynamicWebcast = execContext.TranslateColumnToken(dynamicWebcast, nextRow);
                                    if ( ! curDynamicWebcast.Equals(nextDynamicWebcast))
                                        break;
                                
                                    var nextInternalUser = execContext.TranslateColumnToken(internalUser, nextRow);
                                    if ( ! curInternalUser.Equals(nextInternalUser))
                                        break;
                                
                                    var nextInternalUserGroup = execContext.TranslateColumnToken(internalUserGroup, nextRow);
                                    if ( ! curInternalUserGroup.Equals(nextInternalUserGroup))
                                        break;
                                
                                    var nextDynamicSmsNumber = execContext.TranslateColumnToken(dynamicSmsNumber, nextRow);
                                    if ( ! curDynamicSmsNumber.Equals(nextDynamicSmsNumber))
                                        break;
                                }
                            }
                            else
                            {
                                // The whole table becomes one package.
                                nextRow = execContext.ResponseDataset.Tables[0].Rows.Count;
                            }
                        }
                        else
                        {
                            // Each row becomes its own package.
                            nextRow++;
                        }

                        // Exclusive end index, stored for code reading the context during this
                        // package.
                        execContext.ResultDataSetEndIndex = nextRow;
                        // CreatePackage saves the package, makes it current when saved, and
                        // returns Id -1 when the save failed.
                        execContext.CurrentPackage = CreatePackage(appEvent, execContext, curRow, nextRow);

                        // A package that failed to save skips all deliverables for its rows, but
                        // the loop continues with the next group.
                        if (execContext.CurrentPackage.Id == -1)
                        {
                            curRow = nextRow;
                            continue;
                        }

                        //Generates File Deliverable (SynergyDocument)
                        if (appEvent.EventDefinition.SynergyDocumentDeliverable != null)
                        {
                            // Records file replacement values for the document deliverable under
                            // this package.
                            GenerateFileDeliverable(appEvent, execContext.CurrentPackage.Id);
                        }

                        // Reports and out-actions run once per package. Attachments are then read
                        // from every row in the package's range.
                        GenerateReportDeliverable(appEvent, execContext);
                        GenerateOutActionDeliverable(appEvent, execContext);
                        GenerateFileAttachment(appEvent, execContext, curRow, nextRow);

                        // Recipients are processed in a fixed order: event subscribers, per-row
                        // looked-up users, group members, dynamic addresses and finally computers
                        // for copies.
                        GenerateDeliverablesForSubscribers(appEvent, execContext, _subscriberUsers);
                        GenerateDeliverablesForSubscribers(appEvent, execContext, dynamicSubscribers);
                        GenerateDeliverablesForSubscribers(appEvent, execContext, internalUserGroupSubscriber);
                        GenerateDynamicDeliverables(appEvent, execContext, curDynamicEmail, curDynamicWebcast, curDynamicSmsNumber);
                        GenerateDeliverablesForSubscribersComputer(appEvent, execContext, _subscribersComputer);

                        curRow = nextRow;

                        // Aggregate mode without dynamic targets has already consumed every row in
                        // one package, so the loop ends after the first pass.
                        if ( isAggregatePackage && !isMultiActionEvent)
                            break;
                    }
                }
                else if (execContext.Event.EventDefinition.Triggers.Count <= 0 || 
                         ( execContext.Event.EventDefinition.Triggers.Count > 0 && 
                           execContext.ResponseDataset.Tables != null && 
                           execContext.ResponseDataset.Tables.Count > 0 ) ) // Has no result sets
                {
                    // The range 0 to 0 gives text substitution no rows.
                    execContext.CurrentPackage = CreatePackage(appEvent, execContext, 0, 0);
                    if (execContext.CurrentPackage.Id != -1)
                    {
                        if (appEvent.EventDefinition.SynergyDocumentDeliverable != null)
                        {
                            GenerateFileDeliverable(appEvent, execContext.CurrentPackage.Id);
                        }

                        GenerateReportDeliverable(appEvent, execContext);
                        GenerateOutActionDeliverable(appEvent, execContext);
                        // No per-row lookups or attachments happen in this path.
                        GenerateDeliverablesForSubscribers(appEvent, execContext, _subscriberUsers);
                        GenerateDeliverablesForSubscribersComputer(appEvent, execContext, _subscribersComputer);

                        // The dynamic templates are passed as written, since there is no row to
                        // resolve their tokens against.
                        GenerateDynamicDeliverables(appEvent, execContext, dynamicEmail, dynamicWebcast,
                            dynamicSmsNumber);
                    }
                }

                logger.ExitMessage(_className, methodName);
            }
            catch (OperationCanceledException ex)
            {
                logger.Info(_className, methodName, "Cancellation has been requested so exiting the process");
                logger.Error(_className, methodName, ex);
                // Rethrown so ExecuteEvent decides the outcome; after a cancellation it leaves the
                // event row unchanged.
                throw;
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
                throw;
            }
        }

        /// <summary>
        /// Builds copy, email, SMS and webcast deliverables for each subscriber as the definition
        /// enables them, then saves a Notified row. The helpers swallow their own errors, so the
        /// Notified row is written even when a deliverable failed, while an error in CreateNotified
        /// propagates.
        /// </summary>
        private void GenerateDeliverablesForSubscribers(Event appEvent, EventExecutionContext execContext,
            List<SubscriberUser> subscribersUser)
        {
            var methodName = "GenerateDeliverablesForSubscribers";
            logger.EntryMessage(_className, methodName);

            // cont stays 1 and is passed as isFromSubscriber, so the email generator receives 1
            // from here and 0 from GenerateDynamicDeliverables.
            int cont = 1;
            foreach (var subscriber in subscribersUser)
            {
                // Taken per subscriber so that the copy, email and webcast for the same subscriber
                // share one creation time.
                var createdDate = DateTime.Now;
                _token.ThrowIfCancellationRequested();
                if (appEvent.EventDefinition.CopyFiles || appEvent.EventDefinition.CopyReports)
                {
                    GenerateCopyFileDeliverable(appEvent, execContext, execContext.CurrentPackage, subscriber, createdDate);
                }

                if (appEvent.EventDefinition.EmailDeliverable != null)
                {
                    GenerateEmailDeliverable(appEvent, execContext, execContext.CurrentPackage, subscriber, createdDate, cont);
                    if(appEvent.EventDefinition.EmailDeliverable.EmailFiles)
                    {
                        // File names are resolved against ResultDataSetIndex, the first row of the
                        // current package.
                        GenerateFileDeliverable(appEvent, execContext.CurrentPackage.Id);
                    }
                }

                if (appEvent.EventDefinition.SMSDeliverable != null)
                {
                    GenerateSMSDeliverable(appEvent, execContext, execContext.CurrentPackage, subscriber);
                }

                if (appEvent.EventDefinition.WebcastDeliverable != null)
                {
                    GenerateWebcastDeliverable(appEvent, execContext, execContext.CurrentPackage, subscriber, createdDate);
                    if(appEvent.EventDefinition.WebcastDeliverable.WebcastFiles)
                    {
                        GenerateFileDeliverable(appEvent, execContext.CurrentPackage.Id);
                    }
                }

                // One Notified row per subscriber and package, carrying the subscriber's email,
                // webcast and copy flags.
                CreateNotified(subscriber, execContext.CurrentPackage);
            }
            
            logger.ExitMessage(_className, methodName);
        }

        /// <summary>
        /// Computers only receive copy deliverables, and no Notified row is written for them.
        /// </summary>
        private void GenerateDeliverablesForSubscribersComputer(Event appEvent, EventExecutionContext execContext,
            List<SubscriberComputer> subscribersComputer)
        {
            var methodName = "GenerateDeliverablesForSubscribersComputer";
            logger.EntryMessage(_className, methodName);
            
            foreach (var subscriber in subscribersComputer)
            {
                if (appEvent.EventDefinition.CopyFiles || appEvent.EventDefinition.CopyReports)
                {
                    if (subscriber.Copy)
                    {
                        // A computer needs its Copy flag and at least one non-blank Copy1 or Copy2
                        // path before a copy deliverable is generated.
                        if (!string.IsNullOrWhiteSpace(subscriber.Copy1) || !string.IsNullOrWhiteSpace(subscriber.Copy2))
                        {
                            _token.ThrowIfCancellationRequested();
                            var createdDate = DateTime.Now;
                            GenerateCopyFileDeliverable(appEvent, execContext, execContext.CurrentPackage, subscriber,
                                createdDate);
                        }
                    }
                }
            }
            
            logger.ExitMessage(_className, methodName);
        }

        /// <summary>
        /// Each dynamic target gets its own default subscriber from GetSubscriberByDefault, with
        /// only the matching address field replaced. Errors, including cancellation, are logged and
        /// not rethrown.
        /// </summary>
        private void GenerateDynamicDeliverables(Event appEvent, EventExecutionContext execContext, string dynamicEmail, string dynamicWebcast, string dynamicSmsNumber)
        {
            var methodName = "GenerateDynamicDeliverables";
            try
            {
                _token.ThrowIfCancellationRequested();
                // One timestamp is shared by the dynamic email and webcast deliverables of this
                // package.
                var createdDate = DateTime.Now;
                if (!string.IsNullOrWhiteSpace(dynamicEmail) && appEvent.EventDefinition.EmailDeliverable != null)
                {
                    SubscriberUser subScriber = _subscriberDAO.GetSubscriberByDefault();
                    subScriber.Email_Address1 = dynamicEmail;

                    // isFromSubscriber is left at its default of 0 here.
                    GenerateEmailDeliverable(appEvent, execContext, execContext.CurrentPackage, subScriber, createdDate);

                    if ( appEvent.EventDefinition.EmailDeliverable.EmailFiles )
                    {
                        GenerateFileDeliverable(appEvent, execContext.CurrentPackage.Id);
                    }
                    
                }
                
                if (!string.IsNullOrWhiteSpace(dynamicWebcast) && appEvent.EventDefinition.WebcastDeliverable != null)
                {
                    SubscriberUser subScriber = _subscriberDAO.GetSubscriberByDefault();
                    subScriber.Webcast_Name1 = dynamicWebcast;

                    GenerateWebcastDeliverable(appEvent, execContext, execContext.CurrentPackage, subScriber, createdDate);
                    
                    if(appEvent.EventDefinition.WebcastDeliverable.WebcastFiles)
                    {
                        GenerateFileDeliverable(appEvent, execContext.CurrentPackage.Id);
                    }
                }

                if (!string.IsNullOrWhiteSpace(dynamicSmsNumber) && appEvent.EventDefinition.SMSDeliverable != null)
                {
                    var subScriber = _subscriberDAO.GetSubscriberByDefault();
                    subScriber.SMSPrimaryPhoneNumber = dynamicSmsNumber;
                    // The SMS deliverable is driven only by the replaced primary phone number on
                    // the default subscriber.
                    GenerateSMSDeliverable(appEvent, execContext, execContext.CurrentPackage, subScriber);
                }
            }
            catch (OperationCanceledException ex)
            {
                logger.Info(_className, methodName, "Cancellation has been requested so exiting the process");
                logger.Error(_className, methodName, ex);
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
        }

        /// <summary>
        /// A new generator is built per call. Errors are logged and not rethrown, so the caller
        /// continues with the next deliverable or subscriber.
        /// </summary>
        private void GenerateEmailDeliverable(Event appEvent, EventExecutionContext execContext, Package package,
            SubscriberUser subscriber, DateTime createdDate, int isFromSubscriber = 0)
        {
            var methodName = "GenerateEmailDeliverable";
            try
            {
                var emailGenerator = new EmailDeliverableGenerator(appEvent.EventDefinition.IncludeCCAdvancedSubscriber,
                    appEvent.EventDefinition.IncludeBCCAndvancedSubscriber, isFromSubscriber)
                {
                    AppEvent = appEvent,
                    ExecutionContext = execContext,
                    CreatedDate = createdDate
                };

                _token.ThrowIfCancellationRequested();
                // ExecutionContext is the shared run context, so this also sets CurrentPackage for
                // everything that follows.
                emailGenerator.ExecutionContext.CurrentPackage = package;
                emailGenerator.GenerateDeliverable(subscriber);

                logger.ExitMessage(_className, methodName);
            }
            catch (OperationCanceledException ex)
            {
                logger.Info(_className, methodName, "Cancellation has been requested so exiting the process");
                logger.Error(_className, methodName, ex);
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
        }

        /// <summary>
        /// Same pattern as the email deliverable, without a creation date or subscriber flag.
        /// </summary>
        private void GenerateSMSDeliverable(Event appEvent, EventExecutionContext execContext, Package package,
            SubscriberUser subscriber)
        {
            var methodName = "GenerateSMSDeliverable";
            try
            {
                var smsGenerator = new SMSDeliverableGenerator()
                {
                    AppEvent = appEvent,
                    ExecutionContext = execContext
                };
                _token.ThrowIfCancellationRequested();
                // Writes CurrentPackage on the shared context before generating.
                smsGenerator.ExecutionContext.CurrentPackage = package;
                smsGenerator.GenerateDeliverable(subscriber);

                logger.ExitMessage(_className, methodName);
            }
            catch (OperationCanceledException ex)
            {
                logger.Info(_className, methodName, "Cancellation has been requested so exiting the process");
                logger.Error(_className, methodName, ex);
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
        }

        /// <summary>
        /// Same pattern as the email deliverable, carrying the caller's creation date.
        /// </summary>
        private void GenerateWebcastDeliverable(Event appEvent, EventExecutionContext execContext, Package package,
            SubscriberUser subscriber, DateTime createdDate)
        {
            var methodName = "GenerateWebcastDeliverable";
            try
            {
                var webcastGenerator = new WebcastDeliverableGenerator()
                {
                    AppEvent = appEvent,
                    ExecutionContext = execContext,
                    CreatedDate = createdDate
                };
                _token.ThrowIfCancellationRequested();
                webcastGenerator.ExecutionContext.CurrentPackage = package;
                webcastGenerator.GenerateDeliverable(subscriber);

                logger.ExitMessage(_className, methodName);
            }
            catch (OperationCanceledException ex)
            {
                logger.Info(_className, methodName, "Cancellation has been requested so exiting the process");
                logger.Error(_className, methodName, ex);
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
        }

        /// <summary>
        /// Takes SubscriberBase so one path serves both subscriber users and subscriber computers.
        /// </summary>
        private void GenerateCopyFileDeliverable(Event appEvent, EventExecutionContext eventContext, Package package,
            SubscriberBase subscriber, DateTime createdDate)
        {
            // Resolves to this method's own name at run time.
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            try
            {
                var copyGenerator = new CopyDeliverableGenerator()
                {
                    AppEvent = appEvent,
                    ExecutionContext = eventContext,
                    CreatedDate = createdDate
                };
                _token.ThrowIfCancellationRequested();
                copyGenerator.ExecutionContext.CurrentPackage = package;
                copyGenerator.GenerateDeliverable(subscriber);

                logger.ExitMessage(_className, methodName);
            }
            catch (OperationCanceledException ex)
            {
                logger.Info(_className, methodName, "Cancellation has been requested so exiting the process");
                logger.Error(_className, methodName, ex);
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
        }

        /// <summary>
        /// Runs each configured out-action once per package, in a fixed order: create file, submit
        /// SQL, run program, run script, web APIs, workflow, then document. Each type needs its
        /// license entitlement. One try wraps them all, so an exception in one action skips the
        /// remaining ones for this package.
        /// </summary>
        private void GenerateOutActionDeliverable(Event appEvent, EventExecutionContext execContext)
        {
            const string methodName = "GenerateOutActionDeliverable";
            try
            {
                var runProgramDeliverable = appEvent.EventDefinition.RunProgramDeliverable;
                var runScriptDeliverable = appEvent.EventDefinition.RunBasicScriptDeliverable;
                var sqlDeliverable = appEvent.EventDefinition.SQLDeliverable;
                var createFileDeliverable = appEvent.EventDefinition.CreateFileDeliv;
                var webApiDeliverables = appEvent.EventDefinition.WebAPIDeliverables;
                var synWorkFlowDeliverable = appEvent.EventDefinition.SynergyWorkFlowDeliverable;
                var synDocumentDeliverable = appEvent.EventDefinition.SynergyDocumentDeliverable;

                if (createFileDeliverable != null)
                {
                    if (_simpleLicenseValidator.ValidateEntitlement(EntitlementsEnum.Service_Generate_Action_CreateFile))
                    {
                        var createFileDeliverableGenerator = new OutActionGenerator
                        {
                            DeliverableType = createFileDeliverable.DeliverableType,
                            CreateFile = createFileDeliverable,
                            AppEvent = appEvent,
                            ExecutionContext = execContext
                        };
                        _token.ThrowIfCancellationRequested();
                        // Out-actions are not tied to a recipient, so no subscriber is passed.
                        createFileDeliverableGenerator.GenerateDeliverable(null);
                        logger.Info(_className, methodName, "Create File Deliverable created");
                    }
                    else
                    {
                        logger.Error(_className, methodName, "The entitlement " +
                                                             EntitlementsEnum.Service_Generate_Action_CreateFile +
                                                             " is not allowed in current license!");

                    }
                }

                if (sqlDeliverable != null)
                {
                    if (_simpleLicenseValidator.ValidateEntitlement(EntitlementsEnum.Service_Generate_Action_SubmitSQL))
                    {
                        var submitSqlDeliverableGenerator = new OutActionGenerator
                        {
                            DeliverableType = sqlDeliverable.DeliverableType,
                            SubmitSQLs = sqlDeliverable.SqlStatements,
                            AppEvent = appEvent,
                            ExecutionContext = execContext
                        };
                        _token.ThrowIfCancellationRequested();
                        submitSqlDeliverableGenerator.GenerateDeliverable(null);
                        logger.Info(_className, methodName, "Submit SQL Deliverable created");
                    }
                    else
                    {
                        logger.Error(_className, methodName, "The entitlement " +
                                                             EntitlementsEnum.Service_Generate_Action_SubmitSQL +
                                                             " is not allowed in current license!");
                    }
                }

                if (runProgramDeliverable != null)
                {
                    if (_simpleLicenseValidator.ValidateEntitlement(EntitlementsEnum.Service_Generate_Action_RunProgram))
                    {
                        var runProgramDeliverableGenerator = new OutActionGenerator
                        {
                            DeliverableType = runProgramDeliverable.DeliverableType,
                            Programs = runProgramDeliverable.RunPrograms,
                            AppEvent = appEvent,
                            ExecutionContext = execContext
                        };
                        _token.ThrowIfCancellationRequested();
                        runProgramDeliverableGenerator.GenerateDeliverable(null);
                        logger.Info(_className, methodName, "Run Program Deliverable created");
                    }
                    else
                    {
                        logger.Error(_className, methodName, "The entitlement " +
                                                             EntitlementsEnum.Service_Generate_Action_RunProgram +
                                                             " is not allowed in current license!");
                    }
                }

                if (runScriptDeliverable != null)
                {
                    if (_simpleLicenseValidator.ValidateEntitlement(EntitlementsEnum.Service_Generate_Action_RunScript))
                    {
                        var runProgramDeliverableGenerator = new OutActionGenerator
                        {
                            DeliverableType = runScriptDeliverable.DeliverableType,
                            BasicScripts = runScriptDeliverable.RunBasicScripts,
                            AppEvent = appEvent,
                            ExecutionContext = execContext
                        };
                        _token.ThrowIfCancellationRequested();
                        runProgramDeliverableGenerator.GenerateDeliverable(null);
                        logger.Info(_className, methodName, "Basic Script Deliverable created");
                    }
                    else
                    {
                        logger.Error(_className, methodName, "The entitlement " +
                                                             EntitlementsEnum.Service_Generate_Action_RunScript +
                                                             " is not allowed in current license!");
                    }
                }

                if (webApiDeliverables != null)
                {
                    if (_simpleLicenseValidator.ValidateEntitlement(EntitlementsEnum.Service_Generate_WebAPI))
                    {
                        // Each web API deliverable gets its own generator, and cancellation is
                        // checked between them.
                        webApiDeliverables.ToList().ForEach(webApiDeliverable =>
                        {
                            var webApiDeliverableGenerator = new OutActionGenerator
                            {
                                DeliverableType = webApiDeliverable.DeliverableType,
                                WebAPIDeliv = webApiDeliverable,
                                AppEvent = appEvent,
                                ExecutionContext = execContext
                            };
                            _token.ThrowIfCancellationRequested();
                            webApiDeliverableGenerator.GenerateDeliverable(null);
                        });

                        logger.Info(_className, methodName, "Web Api Deliverable created");
                    }
                    else
                    {
                        logger.Error(_className, methodName, "The entitlement " +
                                                             EntitlementsEnum.Service_Generate_WebAPI +
                                                             " is not allowed in current license!");
                    }
                }

                if (synWorkFlowDeliverable != null)
                {
                    // The workflow action runs only when the OEM configuration value is "1";
                    // otherwise a warning is logged and no entitlement check is made.
                    if (!string.IsNullOrEmpty(_utilityDAO.GetOEMConfiguration("SynergyModule")) &&
                        _utilityDAO.GetOEMConfiguration("SynergyModule") == "1")
                    {
                        if (_simpleLicenseValidator.ValidateEntitlement(EntitlementsEnum.Service_Generate_Action_Synergy))
                        {
                            var synergyDeliverableGenerator = new OutActionGenerator
                            {
                                DeliverableType = synWorkFlowDeliverable.DeliverableType,
                                SynRequests = synWorkFlowDeliverable.MappingInfoList,
                                AppEvent = appEvent,
                                ExecutionContext = execContext
                            };
                            _token.ThrowIfCancellationRequested();
                            synergyDeliverableGenerator.GenerateDeliverable(null);
                            logger.Info(_className, methodName, "Synergy WorkFlow Deliverable created");
                        }
                        else
                        {
                            logger.Error(_className, methodName, "The entitlement " +
                                                                 EntitlementsEnum.Service_Generate_Action_Synergy +
                                                                 " is not allowed in current license!");
                        }
                    }
                    else
                    {
                        logger.Warning(_className, methodName, "Synergy WorkFlow Action is not allowed for this OEM");
                    }

                    logger.ExitMessage(_className, methodName);
                }

                if (synDocumentDeliverable != null)
                {
                    // The document action uses the same OEM configuration gate and entitlement as
                    // the workflow action.
                    if (!string.IsNullOrEmpty(_utilityDAO.GetOEMConfiguration("SynergyModule")) &&
                        _utilityDAO.GetOEMConfiguration("SynergyModule") == "1")
                    {
                        if (_simpleLicenseValidator.ValidateEntitlement(EntitlementsEnum.Service_Generate_Action_Synergy))
                        {
                            var synergyDeliverableGenerator = new OutActionGenerator
                            {
                                DeliverableType = synDocumentDeliverable.DeliverableType,
                                SynDocuments = synDocumentDeliverable.MappingInfoList,
                                AppEvent = appEvent,
                                ExecutionContext = execContext
                            };
                            _token.ThrowIfCancellationRequested();
                            synergyDeliverableGenerator.GenerateDeliverable(null);
                            logger.Info(_className, methodName, "Synergy Document Deliverable created");
                        }
                        else
                        {
                            logger.Error(_className, methodName, "The entitlement " +
                                                                 EntitlementsEnum.Service_Generate_Action_Synergy +
                                                                 " is not allowed in current license!");
                        }
                    }
                    else
                    {
                        logger.Warning(_className, methodName, "Synergy Document Action is not allowed for this OEM");
                    }

                    logger.ExitMessage(_className, methodName);
                }
            }
            catch (OperationCanceledException ex)
            {
                logger.Info(_className, methodName, "Cancellation has been requested so exiting the process");
                logger.Error(_className, methodName, ex);
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
        }

        /// <summary>
        /// Reads the attachment_files token for each row in the half-open range startindex to
        /// endindex and saves one Attachment per file name found. Errors are logged only, so
        /// attachments saved before a failure remain.
        /// </summary>
        private void GenerateFileAttachment(Event appEvent, EventExecutionContext execContext,int startindex,int endindex)
        {
            const string METHOD_NAME = "GenerateFileAttachment";
            var index = startindex;
            try
            {
                for (; index < endindex; index++)
                {
                    // A result equal to the token name itself is treated as no such column; the
                    // check below skips it.
                    string filename = execContext.TranslateColumnToken("attachment_files", index);
                    if (!string.IsNullOrEmpty(filename) && !filename.Trim().Equals("attachment_files"))
                    {
                        // A value holding two names split by any of FILE_SEPARATORS yields two
                        // separate attachments.
                        string[] filenames = StringUtility.GetStringArrayBySeparators(StringUtility.FILE_SEPARATORS, filename);
                        foreach (var currentname in filenames)
                        {
                            // Each name is resolved against its own row and the package's end
                            // index.
                            string strNname = execContext.SubstituteText(currentname, index, endindex);
                            Attachment attachment = new Attachment
                            {
                                Section = appEvent.Section,
                                Section_ID = appEvent.EventDefinition.Id,
                                Package_ID = execContext.CurrentPackage.Id,
                                Report_ID = 0,
                                FileName = strNname,
                                CreateDate = DateTime.Now,
                                ModifiedDate = DateTime.Now,
                                CreatedBy = "DB",
                                ModifiedBy = "DB"
                            };
                            _token.ThrowIfCancellationRequested();
                            _almelixDAO.CreateAttachment(attachment);

                            // Only attachments that received a positive Id from the save are added
                            // to the context's Files list.
                            if (attachment.Id > 0)
                            {
                                logger.Debug(_className, METHOD_NAME, string.Format("Attachment file with ID: {0} and name: {1} was generated.", attachment.Id, strNname));
                                execContext.Files.Add(attachment);
                            }
                        }
                    }
                }
                logger.ExitMessage(_className, METHOD_NAME);
            }
            catch (Exception ex)
            {
                logger.Error(_className, METHOD_NAME, ex);
            }
        }

        /// <summary>
        /// Runs one generator per configured report. One try wraps the loop, so an exception stops
        /// the remaining reports for this package.
        /// </summary>
        private void GenerateReportDeliverable(Event appEvent, EventExecutionContext execContext)
        {
            const string METHOD_NAME = "GenerateReportDeliverable";
            try
            {
                var reportDeliverables = appEvent.EventDefinition.ReportDeliverables;
                if (reportDeliverables != null)
                {
                    reportDeliverables.ToList().ForEach(report =>
                    {
                        var reportDeliverableGenerator = new ReportDeliverableGenerator
                        {
                            ReportInfo = report.Report,
                            AppEvent = appEvent,
                            ExecutionContext = execContext
                        };
                        _token.ThrowIfCancellationRequested();
                        reportDeliverableGenerator.GenerateDeliverable(null);
                    });
                    logger.Info(_className, METHOD_NAME, "Report Deliverable created");
                }

                logger.ExitMessage(_className, METHOD_NAME);
            }
            catch (OperationCanceledException ex)
            {
                logger.Info(_className, METHOD_NAME, "Cancellation has been requested so exiting the process");
                logger.Error(_className, METHOD_NAME, ex);
            }
            catch (Exception ex)
            {
                logger.Error(_className, METHOD_NAME, ex);
            }
        }

        /// <summary>
        /// Fills subject and message texts by substituting tokens over the package's rows, then
        /// saves the package. A returned Id of -1 means it was not saved; that is logged and the
        /// package is still returned. The SMS text comes from the second Details entry and stays
        /// empty unless there are at least two.
        /// </summary>
        private Package CreatePackage(Event appEvent, EventExecutionContext execContext, int startindex, int endindex)
        {
            Package package = new Package();
            var methodName = "CreatePackage";
            logger.EntryMessage(_className, methodName);
            try
            {
                var webcast = appEvent.EventDefinition.WebcastDeliverable;
                var email = appEvent.EventDefinition.EmailDeliverable;
                var sms = appEvent.EventDefinition.SMSDeliverable;

                package.Complete = 0;
                package.Section = (int)KSEnum.ObjectTypes.Event;
                package.SectionID = appEvent.SectionID;
                package.AttachmentCount = 0;
                package.CreatedBy = "DB";
                package.ModifiedBy = "DB";
                package.Application = appEvent.Application;
                package.Event = appEvent.EventDefinition.Text;
                package.isNew = true;

                if (email != null)
                {
                    package.Subject = execContext.SubstituteText(email.MessageSubject, startindex, endindex);
                    // HTML messages always convert. A plain-text message converts only when the
                    // TreatAllEmailsAsHTML setting reads true; Convert.ToBoolean returns false for
                    // a missing setting and throws on other text. For example, a plain-text
                    // message with the setting "True" passes false as the last argument.
                    var convertToHtml = email.MessageIsPlainText
                        ? Convert.ToBoolean(ConfigurationManager.AppSettings["TreatAllEmailsAsHTML"])
                        : !email.MessageIsPlainText;
                    package.Message = execContext.SubstituteText(email.MessageText, startindex, endindex, !convertToHtml);
                }

                if (webcast != null)
                {
                    // With UseEmailText the webcast copies the email subject and message built
                    // above, so it depends on an email deliverable being configured.
                    if (webcast.UseEmailText)
                    {
                        package.Webcast_Subject = package.Subject;
                        package.Webcast_Message = package.Message;
                    }
                    else
                    {
                        package.Webcast_Subject = execContext.SubstituteText(webcast.Subject, startindex, endindex);
                        package.Webcast_Message = execContext.SubstituteText(webcast.Message, startindex, endindex);
                    }
                }

                package.SMS_Message = sms != null && sms.Details != null && sms.Details.Count > 1
                    ? execContext.SubstituteText(sms.Details[1].Value, startindex, endindex)
                    : string.Empty;

                package.Id = _packageDAO.SaveUpdatePackage(package);
                // Only saved packages join the context's Packages list and become the current
                // package.
                if (package.Id != -1)
                {
                    execContext.Packages.Add(package);
                    execContext.CurrentPackage = package;
                    logger.Info(_className, methodName, "Package Created. ID: " + package.Id);
                }
                else
                {
                    logger.Error(_className, methodName, string.Format("No Package Created for result set index {0} TO {1}", startindex, endindex));
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
                throw ex;
            }

            logger.ExitMessage(_className, methodName);
            return package;
        }

        /// <summary>
        /// Builds the Notified row from the subscriber's target and flags plus the package Id and
        /// saves it. Nothing here catches errors, so a failed save reaches the caller.
        /// </summary>
        public Notified CreateNotified(SubscriberUser subscriberUser, Package package)
        {
            var methodName = "CreateNotified";
            logger.EntryMessage(_className, methodName);
            var notiefied = new Notified
            {
                IsNew = true,
                Section = subscriberUser.Section,
                SectionId = subscriberUser.SectionId,
                PackageId = package.Id,
                TargetSection = subscriberUser.TargetSection,
                TargetId = subscriberUser.TargetId,
                Email = subscriberUser.Email,
                WebCast = subscriberUser.Webcast,
                Copy = subscriberUser.Copy,
                CreatedBy = "DB",
                ModifiedBy = "DB"
            };

            _notifiedDAO.SaveUpdateNotified(notiefied);

            logger.ExitMessage(_className, methodName);

            return notiefied;
        }

        /// <summary>
        /// Inserts one new scheduled event row for each dependency definition. Only rows that
        /// receive a positive ID are added to the context and set DependencyCreated. An exception
        /// stops the remaining dependencies and is only logged.
        /// </summary>
        private void GenerateDependencies(Event appEvent, EventExecutionContext execContext)
        {
            const string METHOD_NAME = "GenerateDependencies";
            logger.EntryMessage(_className, METHOD_NAME);
            try
            {

                foreach (MitaVel.Dependency dep in appEvent.EventDefinition.Dependencies)
                {
                    Event dependencyEvt = new Event();
                    dependencyEvt.SectionID = dep.EventDefinition.Id;
                    dependencyEvt.Section = (int)KSEnum.ObjectTypes.Event;
                    dependencyEvt.Priority = dep.EventDefinition.Priority;
                    dependencyEvt.Connection_Id = dep.EventDefinition.ConnectionID;
                    dependencyEvt.ScheduledType = dep.EventDefinition.ScheduleType;
                    // The dependent event starts with an empty description and takes its priority,
                    // connection and schedule type from its own definition.
                    dependencyEvt.Description = "";
                    dependencyEvt.ID = _schedularDao.InsertEventDetails(dependencyEvt);
                    if (dependencyEvt.ID > 0)
                    {
                        execContext.DependencyCreated = true;
                        execContext.Dependencies.Add(dependencyEvt);
                    }
                }
                logger.ExitMessage(_className, METHOD_NAME);
            }
            catch (Exception ex)
            {
                logger.Error(_className, METHOD_NAME, ex);
            }
        }

        /// <summary>
        /// Handles only the first deliverable whose type is FILE. Each of its file names is
        /// resolved against the package's first result row, with -1 as the end index, and stored
        /// with the package Id.
        /// </summary>
        private void GenerateFileDeliverable(Event appEvent, int packageId)
        {
            const string METHOD_NAME = "GenerateFileDeliverable";
            logger.EntryMessage(_className, METHOD_NAME);
            try
            {
                // Reads the shared execContext field for substitution, so it must run after the
                // context for this package is set.
                foreach (var deliverable in appEvent.EventDefinition.Deliverables)
                {
                    if (deliverable.DeliverableType == DeliverableTypes.FILE)
                    {
                        var fileDeliverable = deliverable as FileDeliverable;
                        if (fileDeliverable== null)
                            break;
                        foreach (var file in fileDeliverable.Files)
                        {
                            var filename = execContext.SubstituteText(file.FileName, execContext.ResultDataSetIndex, -1);
                            _copyDao.InsertExistingReplacedValue(file.Id, filename, DateTime.Now, packageId);

                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, METHOD_NAME, ex);
            }
            logger.ExitMessage(_className, METHOD_NAME);
        }

        /// <summary>
        /// Called on success and on each non-cancellation failure, so every recorded attempt stops
        /// the stopwatch and increments SendAttempts before the row is saved.
        /// </summary>
        private void UpdateEvent(Event outsql)
        {
            var methodName = "UpdateEvent";
            _sw.Stop();
            outsql.Changed_User = "DB";
            // Whole seconds, truncated: 2999 ms is stored as 2.
            outsql.Runtime = (Int32)(_sw.ElapsedMilliseconds / 1000);
            logger.Info(_className, methodName, 
                $"[EventExecutor] Application: {outsql?.Application?.Id} {outsql?.Application?.Name}" +
                $" Event Id: {outsql.SectionID} | Out Id: {outsql?.ID} Execution Time: {DateCalculation.GetTimeFormat(_sw.Elapsed)}");
            outsql.SendAttempts++;
            _schedularDao.UpdateEventDetails(outsql);
        }

        /// <summary>
        /// Scans every trigger. For each web API trigger that uses a JSON template, it moves the
        /// Request Body parameter's value into JsonTemplate and collects brace tokens from the
        /// other parameters. When several triggers match, the last one sets the position,
        /// MainTriggerId and template.
        /// </summary>
        private int FindJsonTemplateIndex(
            Event appEvent,
            EventExecutionContext executionContext)
        {
            int position = -1;
            for(var index = 0; index < appEvent.EventDefinition.Triggers.Count; index++ )
            {
                Trigger trigger = appEvent.EventDefinition.Triggers[index];

                if (trigger.Type == KSEntity.EntityTypes.EventWebApiLink)
                {
                    // The cast is guarded by the Type check above.
                    EventWebApiLink eventWebApiLink = (EventWebApiLink)trigger;
                    if (eventWebApiLink.WebApi.UseJsonTemplate)
                    {
                        foreach (var parameter in eventWebApiLink.WebApi.Parameters)
                        {
                            if (parameter.ParameterType == "Request Body")
                            {
                                position = index;
                                executionContext.MainTriggerId = eventWebApiLink.WebApi.Id;
                                executionContext.JsonTemplate = parameter.Value;
                                // Overwrites the body parameter on the definition itself, so the
                                // trigger sends this placeholder in place of the template text.
                                parameter.Value = "{JSON_REQUEST}";
                            }
                            else
                            {
                                SetWebApiParameterValues(executionContext, parameter);
                            }
                        }
                    }
                }
            }

            return position;
        }

        /// <summary>
        /// Adds the brace-enclosed names found in the parameter value to the context's
        /// WebApiParameterValues. Union drops duplicates, so an existing list of A plus a value
        /// yielding A and B gives A and B.
        /// </summary>
        private static void SetWebApiParameterValues(EventExecutionContext executionContext, WebAPIParameter parameter)
        {
            // Values without a brace contribute nothing and leave the list as it was, including
            // null.
            if (parameter.Value.Contains ("{"))
            {
                if (executionContext.WebApiParameterValues == null)
                {
                    executionContext.WebApiParameterValues = new List<string>();
                    executionContext.WebApiParameterValues = executionContext.WebApiParameterValues.Union(
                        StringUtility
                            .GetColumnPropertyInsideCurlyBranckets(parameter.Value)).ToList();
                }
                else
                {
                    executionContext.WebApiParameterValues = executionContext.WebApiParameterValues.Union(
                        StringUtility
                            .GetColumnPropertyInsideCurlyBranckets(parameter.Value)).ToList();
                }
            }
        }
    }
}
