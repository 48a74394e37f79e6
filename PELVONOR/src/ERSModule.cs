/*
 * Polls each active mail account flagged for loading, reads its new mail over IMAP or through an
 * Office 365 or Gmail OAuth2 provider, and stores each message as a row in the inbox table. Each
 * message becomes a one-row DataTable shaped by the inbox schema, has its mapped fields cut out of
 * the text, is optionally posted to a client database, and is then inserted. invokeOperation runs
 * one pass over all accounts. Per-account timers in timerDict rerun the pass for a single account
 * every PopCycle minutes. Both share _token and recordsInserted, and after any insert ScheduleERS
 * creates or reactivates scheduler events for ERS alerts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Timers;
using KSContracts.PELVONOR;
using KSDAO;
using MitaVel;
using MitaVel.ERS;
using KSModule;
using KSEnum;
using MailBee;
using MailBee.ImapMail;
using MailBee.Mime;
using System.Configuration;
using System.Text;
using MitaVel.OAuth2;
using KSContracts;
using KSClientDAO;
using System.Reflection;
using GarbeTec;
using BelveRel;
using PELVONOR.PELVONORFactory;
using AttachmentCollection = MailBee.Mime.AttachmentCollection;
using Exception = System.Exception;
using Timer = System.Timers.Timer;

namespace PELVONOR
{
    /// <summary>
    /// Module registered with the base class under the name "ERS". Instances come only from
    /// getInstance, since the constructor is protected.
    /// </summary>
    public class ERSModule : KSModule.KSModule
    {
        //Field Variables
        private static KSModule.KSModule module;
        /// <summary>
        /// Supplies the account list, the time of an account's last stored response and the pending
        /// count.
        /// </summary>
        private EmailDAO _emailDAO;
        /// <summary>
        /// Writes inbox status rows, inserts inbox rows, reads ERS alerts and the inbox schema,
        /// cleans up old mail and stores account history.
        /// </summary>
        private ERSDAO _ersDAO;
        /// <summary>
        /// Reads, updates and inserts scheduler event rows in ScheduleERS.
        /// </summary>
        private SchedulerDAO _schedularDao;
        /// <summary>
        /// Updates module status on shutdown and enables the Scheduler module after events are
        /// queued.
        /// </summary>
        private UtilityDAO _utilityDAO;
        private int _moduleID;
        /// <summary>
        /// Reset to false at the start of each pass and set to true by SaveEmailResponse when an
        /// insert reports rows. It decides whether ScheduleERS runs. The field is shared by
        /// invokeOperation and every timer callback.
        /// </summary>
        private bool recordsInserted;
        /// <summary>
        /// Holds one polling timer per account Id. ResetPopCycle adds entries, SetPopCycle removes
        /// them when PopCycle drops to zero or below, and shutdown stops and clears them all.
        /// </summary>
        private readonly Dictionary<int, Timer> timerDict = new Dictionary<int, Timer>();
        /// <summary>
        /// Taken from the Version app setting. It is written into every status row and into the
        /// created_version column.
        /// </summary>
        private readonly string _ksVersion;
        /// <summary>
        /// Replaced each time an OAuth2 path builds a provider. It refers to whichever provider was
        /// built most recently.
        /// </summary>
        private IERSProvider _ersServiceProvider;


        #region Constructor

        /// <summary>
        /// Builds all four DAOs with the base logger. The Version setting must exist, because
        /// calling ToString on a missing key throws and the module is then never built.
        /// </summary>
        protected ERSModule(int id, KSModule.ILicenseValidator licenseValidator) : base(id, "ERS", licenseValidator)
        {
            _moduleID = id;
            _emailDAO = new EmailDAO(logger);
            _ersDAO = new ERSDAO(logger);
            _schedularDao = new SchedulerDAO(logger);
            _utilityDAO = new UtilityDAO(logger);
            _ksVersion = ConfigurationManager.AppSettings["Version"].ToString();
        }

        #endregion


        #region Public Methods

        /// <summary>
        /// Returns the single instance of the ERS Module
        /// </summary>
        public static KSModule.KSModule getInstance(int id, KSModule.ILicenseValidator licenseValidator)
        {
            // Only the first call constructs the module. Later calls return that same object and
            // ignore their id and licenseValidator arguments.
            if (module == null)
            {
                module = new ERSModule(id, licenseValidator);
            }
            return module;
        }

        /// <summary>
        /// Records the Shutdown status first, then stops and disposes every timer and empties the
        /// dictionary. A later pass therefore starts fresh timers through ResetPopCycle. Any
        /// failure is logged and rethrown.
        /// </summary>
        public override void shutdown()
        {
            try
            {
                Status status = module.getModuleStatus(_moduleID, KSEnum.KSModuleStatusEnum.Shutdown.ToString());
                _utilityDAO.UpdateStatus(status);
                logger.Debug(_className, "shutdown", $"Updated the status of ERS module to Shutdown");
                // ToList copies the pairs so the loop works on a snapshot before Clear runs.
                timerDict.ToList().ForEach(timer =>
                {
                    var value = timer.Value;
                    value.Stop();
                    value.Dispose();
                });
                timerDict.Clear();
            }
            catch (Exception ex)
            {
                logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex);
                throw;
            }
        }

        /// <summary>
        /// Runs one full pass over every active account flagged PopLoad. It stores the token for
        /// the timers and loops to check, and schedules ERS events once at the end if any row was
        /// inserted.
        /// </summary>
        public override void invokeOperation(CancellationToken token)
        {
            try
            {
                _token = token;
                // Starts the pass with no inserts recorded, so only rows stored during this pass
                // can trigger ScheduleERS.
                recordsInserted = false;
                _emailDAO.GetEmailTransports()
                .Where(emailAcct => emailAcct.PopLoad && emailAcct.Active)
                    .ToList()
                        .ForEach(mailTransport =>
                        {
                            // Each account has its own try block, so a failing account is logged
                            // and the remaining accounts are still read.
                            try
                            {
                                // An OAuth2 transport with an OFFICE365 or GOOGLE server type
                                // uses the token-based provider. Every other transport is read
                                // over IMAP.
                                if (mailTransport.MailType == KSEnum.TransportMailType.OAUTH2.ToString() && mailTransport.SMTPServerType == PELVONORMailType.OFFICE365)
                                {
                                    RetrieveAndProcessEmailOutlookOAuth2(mailTransport);
                                }
                                else if (mailTransport.MailType == KSEnum.TransportMailType.OAUTH2.ToString() && mailTransport.SMTPServerType == PELVONORMailType.GOOGLE)
                                {
                                    RetrieveAndProcessEmailGmailOAuth2(mailTransport);
                                }
                                else
                                {
                                    RetrieveAndProcessEmails(mailTransport);
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex);
                            }
                        });
                // Scheduling happens once per pass, after all accounts are done, and not once per
                // inserted message.
                if (recordsInserted)
                {
                    ScheduleERS();
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex);
                // Only failures outside the per-account block reach here, such as a failing
                // GetEmailTransports. These are logged and rethrown to the caller.
                throw;
            }
        }

        /// <summary>
        /// Counts pending ERS items in the database. Any count above zero means there is work to
        /// do.
        /// </summary>
        public override bool HasPendingItems()
        {
            return _emailDAO.CountPendingERSs() > 0;
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Keeps an account's timer in line with its PopCycle. A positive PopCycle creates or
        /// retunes a timer. Zero or less removes any existing timer, so the account is then read
        /// only by full passes.
        /// </summary>
        private void SetPopCycle(EmailTransport mailTransport)
        {
            try
            {
                if (mailTransport.PopCycle > 0)
                {
                    ResetPopCycle(mailTransport);
                }
                else
                {
                    // A timer that is already stopped is removed from the dictionary without being
                    // disposed. Only an enabled timer is stopped and disposed first.
                    if (timerDict.Keys.Contains(mailTransport.Id))
                    {
                        var timer = timerDict[mailTransport.Id];
                        if (timer != null)
                        {
                            if (timer.Enabled)
                            {
                                timer.Stop();
                                timer.Dispose();
                            }
                            timerDict.Remove(mailTransport.Id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex);
                throw;
            }
        }

        /// <summary>
        /// PopCycle is in minutes. For example, a PopCycle of 5 gives a 300000 ms interval. If the
        /// account already has a timer, only its interval is changed. Otherwise a new timer is
        /// created unless cancellation was requested.
        /// </summary>
        private void ResetPopCycle(EmailTransport email)
        {
            try
            {
                if (timerDict.Keys.Contains(email.Id))
                {
                    var timer = timerDict[email.Id];
                    if (timer != null)
                    {
                        // Changing PopCycle from 5 to 10 compares 600000 with 300000 and updates
                        // the interval. When the values are equal, the running timer is left
                        // alone.
                        if ((60000 * email.PopCycle) != timer.Interval)
                        {
                            timer.Interval = 60000 * email.PopCycle;
                            timer.AutoReset = true;
                        }
                    }
                }
                else
                {
                    if (!_token.IsCancellationRequested)
                    {
                        var timer = new Timer(60000 * email.PopCycle);
                        // The lambda captures only the account Id. Each tick reloads the account
                        // from the database, so later changes to its settings apply on the next
                        // tick.
                        timer.Elapsed += (object sender, ElapsedEventArgs e) =>
                        InvokeERSTimerProcess(sender, e, email.Id);
                        // System.Timers.Timer repeats by default, so the timer keeps firing every
                        // interval until it is stopped.
                        timer.Start();
                        timerDict.Add(email.Id, timer);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex);
                throw;
            }
        }

        /// <summary>
        /// Timer handler for one account. It repeats the invokeOperation work for the transport
        /// with this Id, as long as that transport is still active and flagged PopLoad. Once
        /// cancellation is requested, the firing timer stops and disposes itself instead.
        /// </summary>
        private void InvokeERSTimerProcess(object sender, EventArgs args, int emailAcctId)
        {
            // Shares the field with invokeOperation, so this reset also discards any insert flag
            // set by a pass running at the same time.
            recordsInserted = false;
            try
            {
                if (_token.IsCancellationRequested)
                {
                    var timer = (Timer)sender;
                    timer.Stop();
                    timer.Dispose();
                }
                else
                {
                    _emailDAO.GetEmailTransports()
                     .Where(transport => transport.Id == emailAcctId && transport.PopLoad && transport.Active)
                         .ToList().ForEach(mailTransport =>
                         {
                             // An Office 365 OAuth2 transport goes through the provider path.
                             // Every other transport is read through RetrieveAndProcessEmails.
                             if (mailTransport.MailType == KSEnum.TransportMailType.OAUTH2.ToString() && mailTransport.SMTPServerType == PELVONORMailType.OFFICE365)
                             {
                                 RetrieveAndProcessEmailOutlookOAuth2(mailTransport);
                             }
                             else
                             {
                                 RetrieveAndProcessEmails(mailTransport);
                             }
                         });
                    if (recordsInserted)
                    {
                        ScheduleERS();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so one failing tick does not stop the timer
                // from firing again.
                logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Runs for each ERS alert whose event pack passes license validation; alerts that fail
        /// validation are skipped. If the alert allows reuse and has incomplete events, those
        /// events are reset to Started. Otherwise a new ERSEVENT row is inserted. Either way the
        /// Scheduler module is enabled. Because the try block wraps the whole ForEach, one failing
        /// alert stops the remaining ones.
        /// </summary>
        private void ScheduleERS()
        {
            try
            {
                _ersDAO.GetErsAlerts().ForEach(alert =>
                {
                    if (licenseValidator.ValidateEpakLicense(alert.EventPakID))
                    {
                        // Keeps only the alert's events that are not yet complete. Completed
                        // events are never reused.
                        var events = _schedularDao.GetEventDetails(alert.EventID, 0)
                                  .Where(ersEvent => ersEvent.IsComplete == false).ToList();
                        // With ReUse set and two incomplete events, both are updated and nothing
                        // is inserted. With ReUse off, a new event is inserted even when
                        // incomplete events already exist.
                        if (events.Count() > 0 && alert.ReUse)
                        {
                            events.ForEach(activeEvent =>
                            {
                                activeEvent.IsComplete = false;
                                // GetHashCode on an int-based enum gives its numeric value, so the
                                // Started code is what gets stored.
                                activeEvent.Status = KSEnum.KSApplicationStatus.Started.GetHashCode();
                                activeEvent.Runtime = 0;
                                activeEvent.Priority = alert.Priority;
                                activeEvent.Connection_Id = alert.ConnectionID;
                                activeEvent.ScheduledType = alert.ScheduleType;
                                activeEvent.Description = string.Empty;
                                // Reuse sets Created_DT to now but leaves Changed_DT as it was.
                                // Only the insert path sets both dates.
                                activeEvent.Created_DT = DateTime.Now;
                                activeEvent.Changed_User = KSEnum.KSApplicationIdentifier.E.ToString();
                                activeEvent.Created_User = KSEnum.KSApplicationIdentifier.E.ToString();
                                _schedularDao.UpdateEventDetails(activeEvent);
                            });
                            logger.Info(_className, MethodBase.GetCurrentMethod().Name, "Enable the DB Module");

                            // Enabled after the events are updated so the Scheduler module finds
                            // them ready when it runs.
                            _utilityDAO.EnableModule(ModuleEnum.Scheduler.GetHashCode());
                        }
                        else
                        {
                            // Links the new event to the alert through SectionID and marks it as
                            // an ERS event section with zero runtime and no triggers yet.
                            var eventModel = new Event();
                            eventModel.SectionID = alert.EventID;
                            eventModel.Section = KSEnum.EventDetailsSectionType.ERSEVENT.GetHashCode();
                            eventModel.IsComplete = false;
                            eventModel.Status = KSEnum.KSApplicationStatus.Started.GetHashCode();
                            eventModel.Runtime = 0;
                            eventModel.Triggered = 0;
                            eventModel.Priority = alert.Priority;
                            eventModel.Connection_Id = alert.ConnectionID;
                            eventModel.ScheduledType = alert.ScheduleType;
                            eventModel.Description = string.Empty;
                            eventModel.Created_DT = DateTime.Now;
                            eventModel.Changed_DT = DateTime.Now;
                            eventModel.Changed_User = KSEnum.KSApplicationIdentifier.E.ToString();
                            eventModel.Created_User = KSEnum.KSApplicationIdentifier.E.ToString();
                            _schedularDao.InsertEventDetails(eventModel);
                            logger.Info(_className, MethodBase.GetCurrentMethod().Name, "Enable the DB Module");
                            _utilityDAO.EnableModule(ModuleEnum.Scheduler.GetHashCode());
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                logger.Info(_className, MethodBase.GetCurrentMethod().Name, "ERS Schedule Failed");
                logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// IMAP path. Connects, logs in and selects the configured inbox folder. It then downloads
        /// each unseen message, stores it, optionally moves or deletes it on the server, cleans up
        /// old inbox rows and refreshes the account timer. Failures are logged and also recorded as
        /// inbox status rows.
        /// </summary>
        private void RetrieveAndProcessEmails(EmailTransport email)
        {
            // Used only as the count in the outer MailBee error status.
            var newEmailsCount = 0;
            try
            {
                if (!_token.IsCancellationRequested)
                {
                    // The interval in minutes is PopCycle, or else the ERSTimer setting in
                    // milliseconds divided by 60000. For example, 300000 gives 5. Integer division
                    // means 90000 gives 1.
                    int intervel = email.PopCycle > 0 ? email.PopCycle : Convert.ToInt32(ConfigurationManager.AppSettings["ERSTimer"]) / 60000;
                    // The account is read only once its last stored response is at least one
                    // interval old. A result still in year 1, as DateTime.MinValue plus a few
                    // minutes would be, skips the account entirely.
                    DateTime lastRawTime = _emailDAO.GetLastRegisterOfEmailResponse(email.Id).AddMinutes(intervel);
                    if (DateTime.Now >= lastRawTime && lastRawTime.Year > 1)
                    {
                        var imap = new Imap(ConfigurationManager.AppSettings["MailbeeLicenseKey"].ToString());
                        imap.Timeout = Convert.ToInt32(ConfigurationManager.AppSettings["ERSMailBeeTimeout"].ToString());
                        // Full downloads mark messages as seen, so the next UNSEEN search does not
                        // return them again.
                        imap.SetSeenForEntireMessages = true;
                        // Port stays 0 when PopPort is null or not a number, because TryParse
                        // writes 0 when it fails.
                        int port = 0;
                        if (email.PopPort != null)
                        {
                            int.TryParse(email.PopPort, out port);
                        }
                        imap.Connect(email.PopServerName, port);
                        imap.Login(email.LoginName, KSCrypt.DecryptEmailPassword(email.Password));
                        imap.SelectFolder(ConfigurationManager.AppSettings["InboxFolder"].ToString());
                        // The true flag returns UIDs, which matches the true flag passed to
                        // DownloadEntireMessage below.
                        MessageIndexCollection messageList = imap.Search(true, "UNSEEN", null);
                        if (messageList.Count > 0)
                        {
                            var downloadedEmailsCount = 0;
                            // Records the number of unseen messages found before any download
                            // starts.
                            _ersDAO.UpsertERSInboxStatus(0, string.Empty, email.Description, email.Id,
                            email.MailType, messageList.Count, DateTime.Now, _ksVersion);
                            // Each message has its own try block. A failure is stored in a status
                            // row with the message index appended, and the loop moves on to the
                            // next message.
                            foreach (long messageId in messageList)
                            {
                                try
                                {
                                    // After cancellation, the remaining messages are not
                                    // downloaded. Each one instead writes a cancellation status
                                    // with the count downloaded so far.
                                    if (!_token.IsCancellationRequested)
                                    {
                                        MailMessage msg = imap.DownloadEntireMessage(messageId, true);
                                        msg.Parser.HtmlToPlainMode = HtmlToPlainAutoConvert.None;
                                        // Replaces a null subject with an empty string so the
                                        // subject checks in ProcessEmailResponse have a string to
                                        // search.
                                        msg.Subject = string.IsNullOrEmpty(msg.Subject) ? string.Empty : msg.Subject;
                                        downloadedEmailsCount += 1;
                                        KSInbox ksInbox = MapMailMessageMailbeeToKSInbox(msg);
                                        AttachmentCollection attachments = msg.Attachments;
                                        // Only the IMAP path passes MailBee attachments here.
                                        // PopulateInboxNewRow reads them when IsSTMP is set.
                                        DataTable inboxTableType = ProcessEmailResponse(ksInbox, email, attachments);
                                        SaveEmailResponse(inboxTableType, email);
                                        // Folders are listed again for each message. The message
                                        // is moved to the server's Trash folder if one is flagged,
                                        // and otherwise deleted outright.
                                        if (email.PopDelete)
                                        {
                                            var folderCollection = imap.DownloadFolders();
                                            var trashFolder = imap.GetSpecialFolder(folderCollection, FolderFlags.Trash);
                                            if (trashFolder != null)
                                            {
                                                imap.MoveMessages($"{msg.UidOnServer}", true, trashFolder.Name);
                                            }
                                            else
                                            {
                                                imap.DeleteMessages($"{msg.UidOnServer}", true);
                                            }

                                        }
                                    }
                                    else
                                    {
                                        _ersDAO.UpsertERSInboxStatus((int)ErrorCodes.CancellationTokenFired, "Cancellation Token Fired", email.Description,
                                        email.Id, email.MailType, downloadedEmailsCount, DateTime.Now, _ksVersion);
                                    }
                                }
                                catch (MailBeeException mailBeeEx)
                                {
                                    _ersDAO.UpsertERSInboxStatus(mailBeeEx.ErrorCode,
                                    $"{mailBeeEx.Message}----{messageId}", email.Description, email.Id,
                                    email.MailType, 0, DateTime.Now, _ksVersion);
                                    logger.Error(_className, MethodBase.GetCurrentMethod().Name, mailBeeEx);
                                }
                                catch (Exception ex)
                                {
                                    logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex);
                                    _ersDAO.UpsertERSInboxStatus((int)ErrorCodes.FailedToSave, $"{ex.Message}----{messageId}",
                                    email.Description, email.Id, email.MailType, 0, DateTime.Now, _ksVersion);
                                }
                            }
                        }
                        else
                        {
                            _ersDAO.UpsertERSInboxStatus(0, string.Empty, email.Description, email.Id,
                            email.MailType, 0, DateTime.Now, _ksVersion);
                        }
                        // Old inbox rows are cleaned up only when PopKeep is positive and the run
                        // was not cancelled.
                        if (email.PopKeep > 0 && !_token.IsCancellationRequested)
                        {
                            _ersDAO.CleanUpInbox(email);
                        }
                        // The timer is refreshed only after a pass that reached this point. A
                        // failure during connect or login skips this step, leaving the timer as it
                        // was, and also skips the disconnect below.
                        SetPopCycle(email);
                        imap.Disconnect();
                        imap.Dispose();
                    }
                }
            }
            catch (MailBeeException mailBeeEx)
            {
                // The outer MailBee status row is written only for transports whose mail type is
                // not OAUTH2.
                if (email.MailType != "OAUTH2")
                {
                    _ersDAO.UpsertERSInboxStatus(mailBeeEx.ErrorCode, mailBeeEx.Message, email.Description, email.Id,
                    email.MailType, newEmailsCount, DateTime.Now, _ksVersion);
                }
                logger.Error(_className, MethodBase.GetCurrentMethod().Name, mailBeeEx);
            }
            catch (Exception ex)
            {
                logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Processes an outlook email using OAuth2 authentication
        /// </summary>
        /// <param name="mailTransport"></param>
        private PELVONORResponse ProcessEmailOutlookOAuth2(EmailTransport mailTransport)
        {
            string methodName = "ProcessEmailOutlookOAuth2";
            logger.EntryMessage(_className, methodName);

            PELVONORServiceCreator creator = new PELVONOROutlookServiceCreator(logger);
            _ersServiceProvider = creator.CreateProvider(mailTransport);
            PELVONORResponse pelvonorResponse = _ersServiceProvider.TrackEmailChanges();

            // A refresh does not call TrackEmailChanges again. The rest of this method and
            // InsertInboxStatus still work with the response from the call that failed.
            if (HasEmailWithTokenExpired(pelvonorResponse, mailTransport))
            {
                if (mailTransport.IsCredentialValid)
                {
                    TokenValidation(pelvonorResponse, mailTransport);
                }
                else
                {
                    TokenValidationError(pelvonorResponse, mailTransport, pelvonorResponse.ErrorMessage);
                }
            }
            if (pelvonorResponse != null && pelvonorResponse.EmailList != null && pelvonorResponse.EmailList.Count > 0)
            {
                SaveHistory(pelvonorResponse.AccountId, pelvonorResponse.History);
                SaveTrackedEmails(pelvonorResponse.EmailList, mailTransport);
            }
            // When the account has no stored history yet and the call succeeded, the history
            // marker is saved even if no emails came back. This gives the next call a starting
            // point.
            if (pelvonorResponse != null && string.IsNullOrEmpty(mailTransport.History) && pelvonorResponse.ErrorCode == 0)
            {
                SaveHistory(pelvonorResponse.AccountId, pelvonorResponse.History);
            }
            logger.ExitMessage(_className, methodName);

            return pelvonorResponse;
        }

        /// <summary>
        /// Process the token verification to check if the token has expired
        /// </summary>
        /// <param name="pelvonorResponse"></param>
        /// <param name="mailTransport"></param>
        private void TokenValidation(PELVONORResponse pelvonorResponse, EmailTransport mailTransport)
        {
            string methodName = "TokenValidation";
            logger.EntryMessage(_className, methodName);

            //Gets the client credentials from the configuration file
            ClientCredentials clientCredentials = GetClientCredentialsByAuthorizationCode();

            var accessToken = new MailServiceAccountDAO(logger).GetAccessToken(mailTransport, clientCredentials);

            if (!string.IsNullOrEmpty(accessToken.Result.ErrorMessage))
            {
                TokenValidationError(pelvonorResponse, mailTransport, accessToken.Result.ErrorMessage);
            }
            else
            {
                pelvonorResponse.ErrorMessage = string.Empty;
                logger.Info(_className, methodName, $"{mailTransport.Description} - Access Token was refreshed successfully.");
            }
            logger.ExitMessage(_className, methodName);
        }

        /// <summary>
        /// Saves the error on the inbox status table. Logs the error on the log file. Error to reconnect with
        /// the OAuth2 credentials
        /// </summary>
        /// <param name="pelvonorResponse"></param>
        /// <param name="mailTransport"></param>
        private void TokenValidationError(PELVONORResponse pelvonorResponse, EmailTransport mailTransport, string errorMessage)
        {
            string methodName = "TokenValidationError";
            pelvonorResponse.ErrorMessage = $"Access token could not be retrieved. Reconnect with your Office 365 credentials - Error: {errorMessage}";
            pelvonorResponse.ErrorCode = (int)ErrorCodes.FailedToSave;
            logger.Error(_className, methodName, $"{mailTransport.Description} - {pelvonorResponse.ErrorMessage}");
        }

        /// <summary>
        /// Validates if the grant type is Authorization code and if the token has expired using the same
        /// as in the Office 356 token expiration
        /// </summary>
        /// <param name="pelvonorResponse"></param>
        /// <param name="mailTransport"></param>
        /// <returns></returns>
        private bool HasEmailWithTokenExpired(PELVONORResponse pelvonorResponse, EmailTransport mailTransport)
        {
            if (!string.IsNullOrEmpty(pelvonorResponse.ErrorMessage) && pelvonorResponse.ErrorMessage.Equals("InvalidAuthenticationToken") && $"{KSOAuthFlow.AUTHORIZATION_CODE}" == ConfigurationManager.AppSettings["OAuth2GrantType"])
            {
                var tokenExpiredDate = mailTransport.ExpiresOn;
                // The 90-second margin also treats tokens about to expire as expired.
                return tokenExpiredDate < DateTime.UtcNow.AddSeconds(90);
            }

            return false;
        }

        /// <summary>
        /// Retrieves the credentials from the configuration file to verify the access token
        /// </summary>
        /// <returns></returns>
        private ClientCredentials GetClientCredentialsByAuthorizationCode()
        {
            var clientCredentials = new ClientCredentials();
            clientCredentials.ClientId = ConfigurationManager.AppSettings["OAuth2MSGraphClientId"];
            clientCredentials.ClientSecret = ConfigurationManager.AppSettings["OAuth2MSGraphClientSecret"];
            clientCredentials.TokenUrl = ConfigurationManager.AppSettings["OFFICE365AccessTokenURL"];
            clientCredentials.GrantType = ConfigurationManager.AppSettings["OAuth2GrantType"];
            return clientCredentials;
        }

        /// <summary>
        /// Retrieves the Mail from inbox and sends the process of validating the token and inserting the emails
        /// into the Inbox
        /// Processes an outlook email using OAuth2 authentication
        /// </summary>
        /// <param name="email"></param>
        private void RetrieveAndProcessEmailOutlookOAuth2(EmailTransport email)
        {
            string methodName = "RetrieveAndProcessEmailOAuth";

            try
            {
                if (!_token.IsCancellationRequested)
                {
                    int intervel = email.PopCycle > 0 ? email.PopCycle : Convert.ToInt32(ConfigurationManager.AppSettings["ERSTimer"]) / 60000;

                    DateTime lastRawTime = _emailDAO.GetLastRegisterOfEmailResponse(email.Id).AddMinutes(intervel);
                    if (DateTime.Now >= lastRawTime && lastRawTime.Year > 1)
                    {
                        InsertInboxStatus(email);
                        SetPopCycle(email);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
        }
        /// <summary>
        /// Retrieves the Mail from inbox and sends the process of validating the token and inserting the emails
        /// into the Inbox
        /// Processes an Gmail email using OAuth2 authentication
        /// </summary>
        /// <param name="email"></param>
        private void RetrieveAndProcessEmailGmailOAuth2(EmailTransport email)
        {
            string methodName = "RetrieveAndProcessEmailOAuth";

            try
            {
                if (!_token.IsCancellationRequested)
                {
                    int intervel = email.PopCycle > 0 ? email.PopCycle : Convert.ToInt32(ConfigurationManager.AppSettings["ERSTimer"]) / 60000;

                    DateTime lastRawTime = _emailDAO.GetLastRegisterOfEmailResponse(email.Id).AddMinutes(intervel);
                    if (DateTime.Now >= lastRawTime && lastRawTime.Year > 1)
                    {
                        InsertInboxStatusGmail(email);
                        SetPopCycle(email);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
        }

        /// <summary>
        /// Inserts the definition status in the Inbox
        /// </summary>
        /// <param name="email"></param>
        private void InsertInboxStatus(EmailTransport email)
        {
            PELVONORResponse pelvonorResponse = ProcessEmailOutlookOAuth2(email);

            if (pelvonorResponse != null)
            {
                if( pelvonorResponse.EmailList!=null)
                {
                    if (pelvonorResponse.ErrorCode != 0)
                        _ersDAO.UpsertERSInboxStatus(pelvonorResponse.ErrorCode, pelvonorResponse.ErrorMessage, email.Description, email.Id,
                            email.MailType, 0, DateTime.Now, _ksVersion);
                    else
                        _ersDAO.UpsertERSInboxStatus(0, string.Empty, email.Description, email.Id,
                            email.MailType, pelvonorResponse.EmailList.Count, DateTime.Now, _ksVersion);
                }
                else
                {
                    if (pelvonorResponse.ErrorCode != 0)
                        _ersDAO.UpsertERSInboxStatus(pelvonorResponse.ErrorCode, pelvonorResponse.ErrorMessage, email.Description, email.Id,
                        email.MailType, 0, DateTime.Now, _ksVersion);
                }
                
            }
            else
            {
                _ersDAO.UpsertERSInboxStatus(0, string.Empty, email.Description, email.Id,
                email.MailType, 0, DateTime.Now, _ksVersion);
            }
            if (email.PopKeep > 0 && !_token.IsCancellationRequested)
            {
                _ersDAO.CleanUpInbox(email);
            }
            if (email.PopDelete && pelvonorResponse.EmailList!=null && pelvonorResponse.EmailList.Count>0)
            {
                // A fresh provider is built for the deletion, which replaces the one stored during
                // tracking.
                PELVONORServiceCreator creator = new PELVONOROutlookServiceCreator( logger);
                _ersServiceProvider = creator.CreateProvider(email);
                _ersServiceProvider.DeleteEmails(pelvonorResponse.EmailList);
            }
        }

        /// <summary>
        /// Processes an Gmail using OAuth2 authentication
        /// </summary>
        /// <param name="mailTransport"></param>
        private PELVONORResponse ProcessEmailGmailOAuth2(EmailTransport mailTransport)
        {
            string methodName = "ProcessEmailOutlookOAuth2";
            logger.EntryMessage(_className, methodName);

            PELVONORServiceCreator creator = new PELVONORGmailServiceCreator(logger);
            _ersServiceProvider = creator.CreateProvider(mailTransport);
            PELVONORResponse pelvonorResponse = _ersServiceProvider.TrackEmailChanges();

            if (HasEmailWithTokenExpired(pelvonorResponse, mailTransport))
            {
                if (mailTransport.IsCredentialValid)
                {
                    TokenValidation(pelvonorResponse, mailTransport);
                }
                else
                {
                    TokenValidationError(pelvonorResponse, mailTransport, pelvonorResponse.ErrorMessage);
                }
            }
            if (pelvonorResponse != null && pelvonorResponse.EmailList != null && pelvonorResponse.EmailList.Count > 0)
            {
                SaveHistory(pelvonorResponse.AccountId, pelvonorResponse.History);
                SaveTrackedEmails(pelvonorResponse.EmailList, mailTransport);
            }
            if (pelvonorResponse != null && string.IsNullOrEmpty(mailTransport.History) && pelvonorResponse.ErrorCode == 0)
            {
                SaveHistory(pelvonorResponse.AccountId, pelvonorResponse.History);
            }
            logger.ExitMessage(_className, methodName);

            return pelvonorResponse;
        }

        /// <summary>
        /// Inserts the definition status in the Inbox
        /// </summary>
        /// <param name="email"></param>
        private void InsertInboxStatusGmail(EmailTransport email)
        {
            email.ClientId = ConfigurationManager.AppSettings["OAuth2GoogleClientId"];
            email.ClientSecret = ConfigurationManager.AppSettings["OAuth2GoogleClientSecret"];
            PELVONORResponse pelvonorResponse = ProcessEmailGmailOAuth2(email);
            
            if (pelvonorResponse != null)
            {
                if (pelvonorResponse.EmailList != null)
                {
                    if (pelvonorResponse.ErrorCode != 0)
                        _ersDAO.UpsertERSInboxStatus(pelvonorResponse.ErrorCode, pelvonorResponse.ErrorMessage, email.Description, email.Id,
                            email.MailType, 0, DateTime.Now, _ksVersion);
                    else
                        _ersDAO.UpsertERSInboxStatus(0, string.Empty, email.Description, email.Id,
                            email.MailType, pelvonorResponse.EmailList.Count, DateTime.Now, _ksVersion);
                }
                else
                {
                    if (pelvonorResponse.ErrorCode != 0)
                        _ersDAO.UpsertERSInboxStatus(pelvonorResponse.ErrorCode, pelvonorResponse.ErrorMessage, email.Description, email.Id,
                        email.MailType, 0, DateTime.Now, _ksVersion);
                }

            }
            else
            {
                _ersDAO.UpsertERSInboxStatus(0, string.Empty, email.Description, email.Id,
                email.MailType, 0, DateTime.Now, _ksVersion);
            }
            if (email.PopKeep > 0 && !_token.IsCancellationRequested)
            {
                _ersDAO.CleanUpInbox(email);
            }
            if (email.PopDelete && pelvonorResponse.EmailList != null && pelvonorResponse.EmailList.Count > 0)
            {
                PELVONORServiceCreator creator = new PELVONORGmailServiceCreator(logger);
                _ersServiceProvider = creator.CreateProvider(email);
                _ersServiceProvider.DeleteEmails(pelvonorResponse.EmailList);
            }
        }

        /// <summary>
        /// Maps the Mail message from Mailbee to a KSInbox
        /// </summary>
        /// <param name="mailMessage"></param>
        /// <returns></returns>
        private KSInbox MapMailMessageMailbeeToKSInbox(MailMessage mailMessage)
        {
            return new KSInbox
            {
                Message = mailMessage.BodyHtmlText,
                PlainTextMessage = mailMessage.BodyPlainText,
                Subject = mailMessage.Subject,
                MessageId = mailMessage.MessageID,
                Charset = mailMessage.Charset,
                FromName = mailMessage.From.DisplayName,
                FromPath = mailMessage.From.AsString,
                From = mailMessage.From.Email,
                SentDate = mailMessage.Date,
                Received = mailMessage.DateReceived,
                To = mailMessage.To.AsString,
                CC = mailMessage.Cc.AsString,
                Priority = mailMessage.Priority.ToString(),
                RawHeader = mailMessage.RawHeader,
                UidOnServer = $"{mailMessage.UidOnServer}",
                IsSTMP = true
            };
        }

        /// <summary>
        /// Processes the email that was received
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private DataTable ProcessEmailResponse(KSInbox message, EmailTransport email, AttachmentCollection smtpAttachments = null)
        {
            string methodName = "ProcessEmailResponse";
            var configTuple = CreateInboxTableConfiguration();
            var inboxInputTbl = CreateDataTable(configTuple);
            try
            {
                var newRow = inboxInputTbl.NewRow();
                PopulateInboxNewRow(newRow, message, email, smtpAttachments);
                string[] result = null;
                if (email.InboxColMapping != null && email.InboxColMapping.Count > 0)
                {
                    email.InboxColMapping.ForEach(mapping =>
                    {
                        // If the token appears only in the subject, splitting the body yields the
                        // whole body as the last piece. Only the subject end modes below replace
                        // that piece.
                        if (message.PlainTextMessage.Contains(mapping.StartToken) || message.Subject.Contains(mapping.StartToken))
                        {
                            // Last picks the text after the final occurrence of the token. For
                            // example, "A: 1 A: 2" with token "A:" gives " 2".
                            string valueToBeSearched = message.PlainTextMessage.Split(new string[] { mapping.StartToken }, StringSplitOptions.None).Last();
                            // If the token sits at the very end of a line, so the value starts
                            // with a line break, the column is left as it was.
                            if (!valueToBeSearched.StartsWith("\r") && !valueToBeSearched.StartsWith("\n"))
                            {
                                switch (mapping.EndToken)
                                {
                                    case "*Carriage Return*":
                                        result = valueToBeSearched.Split(new string[] { "\r" }, StringSplitOptions.RemoveEmptyEntries);
                                        break;
                                    case "*Line Feed*":
                                        result = valueToBeSearched.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                                        break;
                                    case "*Space*":
                                        // Removing empty entries skips extra spaces. For example,
                                        // "  42 rest" gives "42" as the first piece.
                                        result = valueToBeSearched.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries); ;
                                        break;
                                    case "*End of message*":
                                        result = new string[] { valueToBeSearched };
                                        break;
                                    case "*End of subject*":
                                        // Takes the subject text after the last start token. If
                                        // the subject lacks the token, the whole subject is used.
                                        string value = message.Subject?.Split(new string[] { mapping.StartToken }, StringSplitOptions.None).Last();
                                        result = new string[] { value };
                                        break;
                                    case "*End of subject/message*":
                                        string value2 = message.Subject?.Split(new string[] { mapping.StartToken }, StringSplitOptions.None).Last();
                                        // Prefers the subject piece and falls back to the body
                                        // piece when the subject piece is null or empty.
                                        result = new string[] { string.IsNullOrEmpty(value2) ? valueToBeSearched : value2 };
                                        break;
                                    default:
                                        // Any other EndToken is treated as literal text, and the
                                        // value ends before its first occurrence. If the end token
                                        // is missing, an empty string is stored and a warning is
                                        // logged.
                                        int index = valueToBeSearched.IndexOf(mapping.EndToken);
                                        string data = string.Empty;
                                        if (index >= 0)
                                            data = valueToBeSearched.Substring(0, index);
                                        else
                                            logger.Warning(_className, methodName, $"The {mapping.EndToken} does not exist in the message");

                                        result = new string[] { data };
                                        break;
                                }
                                // Truncates to the column's maximum length before the Trim below,
                                // so the stored value can end up shorter than that limit.
                                result = ValidateStringValueToStoreInInboxDatabase(inboxInputTbl, mapping, result);
                                // The mapped DatabaseColumn must be a column of the inbox table.
                                // Otherwise SetField throws and the whole message fails through
                                // the catch below.
                                newRow.SetField(mapping.DatabaseColumn, result[0].Trim());
                            }
                        }
                    });
                }
                // The row is added even when the account has no mappings or none of them match.
                inboxInputTbl.Rows.Add(newRow);
            }
            catch (Exception ex)
            {
                logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex);
                // Rethrown so the caller's per-message handler records a FailedToSave status for
                // this message.
                throw;
            }
            return inboxInputTbl;
        }

        /// <summary>
        /// Truncates the value only when the target column is a string column with a positive
        /// MaxLength. For example, a 15-character value in a 10-character column keeps its first 10
        /// characters.
        /// </summary>
        private string[] ValidateStringValueToStoreInInboxDatabase(DataTable inboxInputTbl, InboxColumnMapping mapping, string[] result)
        {
            foreach (DataColumn item in inboxInputTbl.Columns)
            {
                if (item.DataType == typeof(string) && item.ColumnName == mapping.DatabaseColumn)
                {
                    if (item.MaxLength > 0 && result[0].Length > item.MaxLength)
                    {
                        string resultValue = result[0].Substring(0, item.MaxLength);
                        result = new string[] { resultValue };
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Two independent steps run here. First, an optional post to the client database records
        /// its outcome in the posted and posted_dt fields. Second, the row is inserted into the
        /// inbox. A failed post is recorded but does not stop the insert. Only row 0 is touched,
        /// which matches the single row that ProcessEmailResponse builds.
        /// </summary>
        private void SaveEmailResponse(DataTable inboxTableType, EmailTransport mailTransport)
        {
            try
            {
                if (mailTransport.PopPost)
                {
                    // Only a return value of exactly 1 counts as posted. Any other value,
                    // including the 0 returned for a missing table, marks the row as not posted.
                    if (PostMessageToAlternateDatabase(inboxTableType, mailTransport) == 1)
                    {
                        inboxTableType.Rows[0]["posted"] = true;
                        inboxTableType.Rows[0]["posted_dt"] = DateTime.Now;
                    }
                    else
                    {
                        inboxTableType.Rows[0]["posted"] = false;
                        inboxTableType.Rows[0]["posted_dt"] = DBNull.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, "ERS Post Failed", ex);
                _ersDAO.UpsertERSInboxStatus((int)ErrorCodes.ERSPopPostFailed, $"ERS Pop Post Failed---{ex.Message}", mailTransport.Description, mailTransport.Id,
                mailTransport.MailType, 0, DateTime.Now, _ksVersion);
            }
            try
            {
                // The rows are inserted into the "inbox" table. Any positive count sets
                // recordsInserted, which later triggers ScheduleERS.
                if (_ersDAO.InsertEmailResponseToInbox(inboxTableType, "inbox", mailTransport.MailType) > 0)
                {
                    recordsInserted = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, "Inbox save Failed", ex);
                _ersDAO.UpsertERSInboxStatus((int)ErrorCodes.ERSInboxSaveFailed, $"Inbox save Failed---{ex.Message}", mailTransport.Description, mailTransport.Id,
                mailTransport.MailType, 0, DateTime.Now, _ksVersion);
            }
        }

        /// <summary>
        /// Posts the row to the account's own table through the connection given by
        /// PopConnection_ID. Connection Id 0 throws, and SaveEmailResponse records that as
        /// ERSPopPostFailed. A blank or absent table writes an ERSPostTableMissing status and
        /// returns 0.
        /// </summary>
        private int PostMessageToAlternateDatabase(DataTable inboxTableType, EmailTransport mailTransport)
        {
            try
            {
                var clientConnection = new ClientConnection
                {
                    Id = mailTransport.PopConnection_ID
                };
                if (clientConnection.Id == 0)
                {
                    throw new Exception("Connection ID Missing");
                }
                var connStringDataRepo = GetConnStringAndDataRepo(clientConnection);
                if (!string.IsNullOrWhiteSpace(mailTransport.PopTable) && connStringDataRepo.Item2.CheckTableExists(mailTransport.PopTable, connStringDataRepo.Item1))
                {
                    return connStringDataRepo.Item2.Upsert(inboxTableType, connStringDataRepo.Item1, mailTransport);
                }
                else
                {
                    _ersDAO.UpsertERSInboxStatus((int)ErrorCodes.ERSPostTableMissing, "Post Table Missing", mailTransport.Description, mailTransport.Id,
                    mailTransport.MailType, 0, DateTime.Now, _ksVersion);
                    return 0;
                }

            }
            catch (Exception ex)
            {
                logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex);
                throw;
            }
        }

        /// <summary>
        /// DbFactory returns the repository along with a possibly replaced connection object, and
        /// the connection string is built from that returned connection. Item1 is the connection
        /// string and Item2 is the repository.
        /// </summary>
        private Tuple<string, IDbRepository> GetConnStringAndDataRepo(ClientConnection conn)
        {
            IDbRepository dbRepository = null;
            string connString = null;
            try
            {
                (dbRepository, conn) = DbFactory.GetRepository(logger, conn);
                connString = dbRepository.GetConnectionString(conn);
            }
            catch (Exception ex)
            {
                logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex);
                throw ex;
            }
            return Tuple.Create(connString, dbRepository);
        }

        /// <summary>
        /// Lists the inbox schema columns as name, .NET type and max length, leaving out id and
        /// upsize_ts. The resulting table therefore never contains those two columns.
        /// </summary>
        private List<Tuple<string, Type, int?>> CreateInboxTableConfiguration()
        {
            var configTuple = new List<Tuple<string, Type, int?>>();
            _ersDAO.GetInboxSchemaColumns().ForEach(column =>
            {
                if (column.ColummnName != "id" && column.ColummnName != "upsize_ts")
                    configTuple.Add(new Tuple<string, Type, int?>(column.ColummnName, GetDataType(column.DataType), column.MaxLength));
            });
            return configTuple;
        }

        /// <summary>
        /// Compares type names exactly, so "INT" or any unlisted type falls through to string.
        /// timestamp is mapped to int.
        /// </summary>
        private Type GetDataType(string sqlType)
        {
            switch (sqlType)
            {
                case "int":
                    return typeof(int);
                case "varchar":
                case "nvarchar":
                case "text":
                    return typeof(string);
                case "datetime":
                    return typeof(DateTime);
                case "timestamp":
                    return typeof(int);
                default:
                    return typeof(string);
            }
        }

        /// <summary>
        /// Adds one column for each tuple in order and applies MaxLength whenever a length is
        /// given. GetSubString and ValidateStringValueToStoreInInboxDatabase later read these
        /// lengths to truncate values.
        /// </summary>
        private DataTable CreateDataTable(List<Tuple<string, Type, int?>> configuration)
        {
            DataTable dtnew = new DataTable();
            foreach (Tuple<string, Type, int?> tuple in configuration)
            {
                Type underlyingType = Nullable.GetUnderlyingType(tuple.Item2);
                Type type = underlyingType == null ?
                     tuple.Item2 :
                     underlyingType;
                var column = dtnew.Columns.Add(tuple.Item1, type);
                if (underlyingType != null)
                {
                    column.AllowDBNull = true;
                }
                if (tuple.Item3.HasValue)
                {
                    column.MaxLength = tuple.Item3.Value;
                }
            }
            return dtnew;
        }

        /// <summary>
        /// Fills the fixed inbox columns, passing each text value through GetSubString so it fits
        /// the column. IMAP messages, where IsSTMP is true, take their bodies, attachments and
        /// header fields from MailBee. Provider messages instead take a body chosen by the
        /// account's message format and the attachment fields already on the KSInbox. Every column
        /// named here must exist in the table, or SetField throws and the error is rethrown.
        /// </summary>
        private void PopulateInboxNewRow(DataRow row, KSInbox message, EmailTransport email, AttachmentCollection smtpAttachments = null)
        {
            try
            {
                row.SetField("character_set", GetSubString("character_set", row.Table, message.Charset));
                row.SetField("email_account", GetSubString("email_account", row.Table, email.Description));
                row.SetField("email_account_id", email.Id);
                row.SetField("login_name", GetSubString("login_name", row.Table, email.LoginName));
                row.SetField("message_id", GetSubString("message_id", row.Table, message.MessageId));
                row.SetField("from_name", GetSubString("from_name", row.Table, message.FromName));
                row.SetField("from_root", GetSubString("from_root", row.Table, message.From));
                row.SetField("subject", GetSubString("subject", row.Table, message.Subject));
                row.SetField("sent_dt", message.SentDate);
                row.SetField("received", message.Received);
                // Uses ReceivedDate when it has a value, and otherwise falls back to Received.
                row.SetField("received_dt", message.ReceivedDate.HasValue ? message.ReceivedDate : message.Received);
                row.SetField("to_names", GetSubString("to_names", row.Table, message.To));
                row.SetField("cc_names", GetSubString("cc_names", row.Table, message.CC));
                row.SetField("certified", false);
                if (message.IsSTMP)
                {
                    row.SetField("message", GetSubString("message", row.Table, message.PlainTextMessage));
                    row.SetField("html_message", GetSubString("html_message", row.Table, message.Message));
                    // Reads smtpAttachments directly. SaveTrackedEmails passes no collection, so
                    // inboxes coming from it must reach the else branch.
                    row.SetField("attachment_count", smtpAttachments.Count);
                    // When Poprefuseatt is set, the attachment count is still stored, but no files
                    // are saved and no names are written.
                    if (smtpAttachments.Count > 0 && !email.Poprefuseatt)
                    {
                        // The first call saves the files and lists their saved names. The second
                        // call lists the original file names without saving anything.
                        row.SetField("attachment_files", GetSubString("attachment_files", row.Table, GetAttachmentFileNames(smtpAttachments, true)));
                        row.SetField("attachment_start", smtpAttachments.Count);
                        row.SetField("attachment_names", GetSubString("attachment_names", row.Table, GetAttachmentFileNames(smtpAttachments, false)));
                    }
                    row.SetField("inet_priority", GetSubString("inet_priority", row.Table, message.Priority.ToString()));
                    row.SetField("inet_raw_header", GetSubString("inet_raw_header", row.Table, message.RawHeader));
                    row.SetField("inet_uidl", GetSubString("inet_uidl", row.Table, message.UidOnServer.ToString()));
                    row.SetField("from_path", GetSubString("from_path", row.Table, message.FromPath));
                }
                else
                {
                    // Compares with the lowercase enum name. Only "html" puts the provider body in
                    // html_message; any other value stores it in message.
                    if(email.OAUTH2MessageFormat == KSEnum.MessageFormat.HTML.ToString().ToLower())
                    {
                        row.SetField("html_message", GetSubString("html_message", row.Table, message.Message));
                        row.SetField("message", GetSubString("message", row.Table, string.Empty));
                    }
                    else
                    {
                        row.SetField("message", GetSubString("message", row.Table, message.Message));
                        row.SetField("html_message", GetSubString("html_message", row.Table, string.Empty));
                    }
                    row.SetField("from_path", GetSubString("from_path", row.Table, $"{message.FromName} <{message.From}>"));
                    row.SetField("attachment_files", GetSubString("attachment_files", row.Table, message.AttachmentFiles));
                    row.SetField("attachment_count", message.AttachmentCount);
                    row.SetField("attachment_start", message.AttachmentCount);
                    row.SetField("attachment_names", GetSubString("attachment_names", row.Table, message.AttachmentNames));
                }
                // Resets the posted fields to false and null. SaveEmailResponse overwrites them
                // when the account posts to a client database.
                row.SetField("inet_webform", false);
                row.SetField("inet_webform_fields", DBNull.Value);
                row.SetField("inet_webform_values", DBNull.Value);
                row.SetField("inet_mail_program", DBNull.Value);
                row.SetField("inet_alt_count", 0);
                row.SetField("posted", false);
                row.SetField("posted_dt", DBNull.Value);
                // The length is measured on Message, which holds the HTML body on the IMAP path.
                row.SetField("inet_message_length", string.IsNullOrEmpty(message.Message) ? 0 : message.Message.Length);
                row.SetField("created_dt", DateTime.Now);
                row.SetField("created_version", _ksVersion);
                row.SetField("ufld_flag", 0);
            }
            catch (Exception ex)
            {
                logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex);
                throw;
            }
        }

        /// <summary>
        /// Returns null for null or empty input. Over-long values are cut to the column MaxLength
        /// and trimmed. For example, "Hello World" in a 5-character column becomes "Hello". Values
        /// that fit are returned untrimmed. A column missing from the table makes the lookup throw,
        /// and the catch then returns null.
        /// </summary>
        private string GetSubString(string column, DataTable table, string value)
        {
            string valueToStore = null;

            try
            {
                if (string.IsNullOrEmpty(value))
                {
                    valueToStore = null;
                }
                else if (table.Columns[column].MaxLength > 0 && value.Length > table.Columns[column].MaxLength)
                {
                    valueToStore = value.Substring(0, table.Columns[column].MaxLength).Trim();
                }
                else
                {
                    valueToStore = value;
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex);
            }
            return valueToStore;
        }

        /// <summary>
        /// Joins attachment names with ";". When saveAttachment is set, each file is first saved to
        /// the ERSAttachmentPath folder and its saved name is listed instead of the original name.
        /// Any failure is logged and null is returned, and files saved before the failure stay on
        /// disk.
        /// </summary>
        private string GetAttachmentFileNames(AttachmentCollection Attachments, bool saveAttachment)
        {
            string attachmentFiles = null;

            try
            {
                int attachmentFileCount = 0;
                StringBuilder attachmentNames = new StringBuilder();
                if (!saveAttachment)
                {
                    foreach (MailBee.Mime.Attachment attachment in Attachments)
                    {
                        attachmentFileCount += 1;

                        attachmentNames.AppendLine(attachment.FilenameOriginal);

                        if (attachmentFileCount < Attachments.Count)
                            attachmentNames.AppendLine(";");
                    }
                }
                else
                {
                    var saveFolder = ConfigurationManager.AppSettings["ERSAttachmentPath"].ToString();
                    attachmentNames = new StringBuilder();

                    foreach (MailBee.Mime.Attachment attachment in Attachments)
                    {
                        attachmentFileCount += 1;
                        // Save attachment to folder, rename if file with this name exists.

                        attachment.SaveToFolder(saveFolder, false);

                        attachmentNames.AppendLine(attachment.SavedAs);

                        if (attachmentFileCount < Attachments.Count)
                            attachmentNames.AppendLine(";");
                    }
                }

                // AppendLine adds Environment.NewLine after every name and separator, and removing
                // it joins them. For example, "a.pdf", ";" and "b.png" become "a.pdf;b.png".
                attachmentFiles = attachmentNames.ToString().Replace(Environment.NewLine, string.Empty);
            }
            catch (Exception ex)
            {
                logger.Error(_className, MethodBase.GetCurrentMethod().Name, ex);
            }

            return attachmentFiles;
        }
        /// <summary>
        /// Updates the email account with the information of the history attribute
        /// </summary>
        /// <param name="accountId"></param>
        /// <param name="history"></param>
        /// <returns></returns>
        public void SaveHistory(int accountId, string history)
        {
            string methodName = "SaveHistory";
            logger.EntryMessage(_className, methodName);
            try
            {
                _ersDAO.UpdateEmailAccountHistory(accountId, history, false);
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
            finally
            {
                logger.ExitMessage(_className, methodName);
            }
        }
        /// <summary>
        /// Inserts all the emails into the inbox
        /// </summary>
        /// <param name="KSInboxes"></param>
        /// <returns></returns>
        public void SaveTrackedEmails(List<KSInbox> KSInboxes, EmailTransport emailTransport)
        {
            string methodName = "SaveTrackedEmails";
            logger.EntryMessage(_className, methodName);
            int messagesDownloaded = 0;
            try
            {
                KSInboxes.ForEach(ksInbox =>
                {
                    try
                    {
                        if (!_token.IsCancellationRequested)
                        {
                            messagesDownloaded += 1;
                            DataTable inboxTableType = ProcessEmailResponse(ksInbox, emailTransport);
                            SaveEmailResponse(inboxTableType, emailTransport);
                        }
                        else
                        {
                            _ersDAO.UpsertERSInboxStatus((int)ErrorCodes.CancellationTokenFired, "Cancellation Token Fired", emailTransport.Description,
                            emailTransport.Id, emailTransport.MailType, messagesDownloaded, DateTime.Now, _ksVersion);
                        }
                    }
                    catch (Exception ex)
                    {
                        _ersDAO.UpsertERSInboxStatus((int)ErrorCodes.FailedToSave, $"{ex.Message}----{ksInbox.MessageId}",
                        emailTransport.Description, emailTransport.Id, emailTransport.MailType, messagesDownloaded, DateTime.Now, _ksVersion);
                        logger.Error(_className, methodName, ex);
                    }
                });

            }
            catch (Exception ex)
            {
                // An error outside the per-message handler writes a status row that carries the
                // exception message in place of the account description.
                _ersDAO.UpsertERSInboxStatus(0, string.Empty, ex.Message, emailTransport.Id,
                emailTransport.MailType, 0, DateTime.Now, _ksVersion);
                logger.Error(_className, methodName, ex);
            }
            finally
            {
                logger.ExitMessage(_className, methodName);
            }
        }

        #endregion
    }
}
