using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using KSContracts;
using KSContracts.KSDAO;
using KSDAO;
using MitaVel;
using KSLogger;
using KSModule;
using KSEnum;
using GarbeTec;
using System.Net.Http;
using BelveRel;
using Microsoft.Graph;
using Attachment = MitaVel.Attachment;
using Package = MitaVel.Package;
using File = System.IO.File;

namespace KSEmail
{
    /// <summary>
    /// Sends queued Email objects and records each outcome through _emailDAO.UpdateEmailStatus.
    /// MailBee SMTP is used for most transports. OAuth2 transports on the smtp.office365.com or
    /// smtp-mail.outlook.com hosts go through Microsoft Graph instead. The Graph path keeps its
    /// message body, body type, attachment collection and send gate in instance fields. Its helpers
    /// read and overwrite these fields during a SendEmailOffice365 call.
    /// </summary>
    public class EmailSender
    {
        private readonly string _className;
        /// <summary>
        /// Instance logger for the "Email" category; every method except OnMailBeeLogEntry writes
        /// through it.
        /// </summary>
        private KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("Email");
        /// <summary>
        /// Static copy of the same category, because the static OnMailBeeLogEntry handler cannot
        /// reach the instance logger.
        /// </summary>
        private static IKSLogger _mailBeeLogger = KSLoggerFactory.getInstance().getKSLogger("Email");
        private IKSEmailDAO _emailDAO;
        private Dictionary<int, MailBee.SmtpMail.SmtpServer> _mailServerDictionary = new Dictionary<int, MailBee.SmtpMail.SmtpServer>();
        private readonly int _maxAttempts;
        /// <summary>
        /// Base folder placed in front of the file name of report attachments (Report_ID not 0);
        /// plain file attachments use their FileName as the full path.
        /// </summary>
        private readonly string _filePath;
        /// <summary>
        /// When true, BuildHtmlMessage wraps every non-empty message in the HTML markers and always
        /// fills BodyHtmlText, whatever IsHTMLMessage says.
        /// </summary>
        private bool isTriedAsHTML;
        /// <summary>
        /// Body text for the Graph message; it starts as the text passed to SendEmailOffice365 and
        /// is replaced when EmbedOAuth2File or EmbedOAuth2Image turns a file into the body.
        /// </summary>
        private string _messageText;
        /// <summary>
        /// Either "text" or "html"; only "text" makes the Graph body plain text, and any other
        /// value gives HTML.
        /// </summary>
        private string _messageType;
        /// <summary>
        /// Value written to the X-Mailer header of each MailBee message.
        /// </summary>
        private string _xMailer;
        /// <summary>
        /// Timeout applied to the SMTP server on the OAuth2 SMTP path; the constructor supplies
        /// 180000 when the setting is missing or not an integer.
        /// </summary>
        private readonly int _timeoutMailbee;
        /// <summary>
        /// Port used on the OAuth2 SMTP path when the server name is exactly smtp.gmail.com; any
        /// other OAuth2 SMTP host gets outlookPort.
        /// </summary>
        private readonly int gmailPort = 465;
        private readonly int outlookPort = 587;
        /// <summary>
        /// Attachment collection for the Graph message, created anew at the start of each
        /// SendEmailOffice365 and filled by AddAttachments, EmbedOAuth2Image and
        /// AttachFileForEmail.
        /// </summary>
        private MessageAttachmentsCollectionPage attachments;
        /// <summary>
        /// Scratch buffer holding the bytes of the file most recently read for a Graph attachment.
        /// </summary>
        private byte[] attachedInBytes;
        /// <summary>
        /// Gate for the Graph send: a caught attachment error in AttachDynamicFiles or
        /// SendEmailOffice365 sets it to false, and the message is then only logged as an error,
        /// not sent.
        /// </summary>
        private bool _sendOffice365Email = true;
        /// <summary>
        /// Supplies client credentials and fresh access tokens for the Application OAuth2 flow, and
        /// saves the new token back.
        /// </summary>
        private BelveRel.MailServiceAccountDAO _mailServiceAccountDAO;

        #region Constructors

        /// <summary>
        /// Constructor class
        /// </summary>
        public EmailSender()
        {
            // AttachmentPath and MailBeeXMailer must be present, because a missing key gives null
            // and the ToString call would throw. The folder is given a trailing backslash so that
            // _filePath + FileName forms a full path.
            _filePath = StringUtility.GetFolderWithBackslash(ConfigurationManager.AppSettings["AttachmentPath"].ToString());
            _xMailer = ConfigurationManager.AppSettings["MailBeeXMailer"].ToString();
            _className = "EmailSender";
            _emailDAO = new EmailDAO(logger);
            _mailServiceAccountDAO = new MailServiceAccountDAO(logger);

            // A missing or non-numeric EmailMaxAttempts makes TryParse fail and leave 0, which is
            // then replaced by 1.
            if (!int.TryParse(ConfigurationManager.AppSettings["EmailMaxAttempts"], out _maxAttempts))
            {
                _maxAttempts = 1; //set a default of 1 attempt
            }

            // Convert.ToBoolean returns false for a missing (null) setting but throws
            // FormatException for text other than true or false.
            isTriedAsHTML = Convert.ToBoolean(ConfigurationManager.AppSettings["TreatAllEmailsAsHTML"]);
            
            // The ?. operator lets a missing key reach TryParse as null, which fails and selects
            // 180000; "abc" also gives 180000, while "60000" gives 60000.
            _timeoutMailbee = int.TryParse(ConfigurationManager.AppSettings["MailBeeTimeout"]?.ToString(), out int mailBeeTimeOut) ? mailBeeTimeOut : 180000;
        }

        /// <summary>
        /// Constructor class
        /// Used for testing
        /// </summary>
        public EmailSender(string filePathTest, bool isTriedAsHTMLTest, IKSEmailDAO emailDAO)
        {
            // This constructor reads no configuration. _xMailer and _mailServiceAccountDAO stay
            // null, _timeoutMailbee stays 0, and the logger still comes from the factory field
            // initializer.
            _filePath = filePathTest;
            _className = "EmailSender";
            _emailDAO = emailDAO;
            _maxAttempts = 1; //set a default of 1 attempt
            isTriedAsHTML = isTriedAsHTMLTest;
        }

        #endregion

        /// <summary>
        /// Sends each email of one application in list order, and appId is used only in the log
        /// text. SendEmail catches its own failures and records them on the email, so the catch
        /// here sees only errors raised outside SendEmail. Such an error stops the loop for the
        /// emails that remain.
        /// </summary>
        internal void sendApplicationEmails(int appId, List<Email> emailList, CancellationToken token)
        {
            string methodName = "sendApplicationEmails";
            logger.EntryMessage(_className, methodName);
            logger.Info(_className, methodName, "Sending emails for applicationId: " + appId.ToString());

            try
            {
                foreach (var email in emailList)
                {
                    // The token is checked before the attempt counter is raised, so an email
                    // skipped by cancellation keeps its old SendAttempts, and every later email in
                    // the list is left untouched.
                    if (token.IsCancellationRequested)
                    {
                        logger.Info(_className, methodName, "cancellation of task has been requested");
                        break;
                    }

                    // The counter is raised before the send, so the logged and stored attempt
                    // includes this one; an email arriving with SendAttempts 2 is logged and
                    // failed as attempt 3.
                    email.SendAttempts++;
                    logger.Info(_className, methodName, string.Format("Email Id: {0} | Attempts: {1}", email.Id, email.SendAttempts));

                    SendEmail(email, token);
                }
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
        /// Sends a given email object. Using the package, email definition, sender and receivers.
        /// </summary>
        /// <param name="emailObj">Email object to send.</param>
        private void SendEmail(Email emailObj, CancellationToken token)
        {
            
            // Flow: check the sender transport, reload attachments, build a MailBee Smtp with
            // addresses, body and report attachments, then branch on the transport.
            // Office365/Outlook OAuth2 hosts are handed to Graph and return at once. Other OAuth2
            // hosts use an XOAUTH2 SMTP server, and the rest use the configured server. Last comes
            // address validation and the send. Log entries use the name "sendEmails".
            string methodName = "sendEmails";
            logger.EntryMessage(_className, methodName);            

            try
            {
                // A cancelled token skips everything in the try block, so the email's status and
                // flags stay as they were.
                if(!token.IsCancellationRequested)
                {
                    EmailDefinition emailDef = emailObj.Definition;
                    Package emailPackage = emailObj.EmailPackage;

                    // A missing transport throws into the general catch below, which stores the
                    // exception's HResult as the status and the message text through
                    // FinishFailEmail.
                    if ((emailObj.EmailSenderServer) == null)
                    {
                        throw new Exception("No sender email account is configured on the event.");
                    }
                    // Attachments are read again from the DAO on every send, so the package
                    // reflects the stored rows even if ProcessAttachments loaded them earlier.
                    emailPackage.Attachments = _emailDAO.GetPackageAttachments(emailPackage.Id);
                 
                    var mailer = new MailBee.SmtpMail.Smtp();
                    // Routes MailBee's own log entries to OnMailBeeLogEntry, which copies them
                    // into the "Email" logger.
                    mailer.LogNewEntry += new MailBee.LogNewEntryEventHandler(OnMailBeeLogEntry);
                    // MailBee logging is switched on only when the logger level is INFO or DEBUG.
                    bool enableLog = (logger.GetLogLevel() == "INFO" || logger.GetLogLevel() == "DEBUG");
                    if (enableLog)
                        mailer.Log.Enabled = true;
                    logger.Debug(_className,methodName, "Mailer Object" + mailer.ToString());
                  
                    // A reply address that is empty or a single NUL character counts as absent,
                    // and the transport's SMTPFromName is used as Reply-To instead.
                    if (string.IsNullOrEmpty(emailObj.EmailReplyAddress) || emailObj.EmailReplyAddress == "\0")
                    {
                        mailer.ReplyTo.AsString = emailObj.EmailSenderServer.SMTPFromName;
                    }
                    else
                    {
                        mailer.ReplyTo.AsString = emailObj.EmailReplyAddress;
                    }
                    mailer.To.AsString = emailObj.Address;
                    logger.Debug(_className, methodName, "MailerTo: " + mailer.To.AsString);
                    logger.Debug(_className, methodName, "MailerReplyTo: " + mailer.ReplyTo.AsString);
                    // From has not been assigned yet at this point; it is set further down, in the
                    // branch chosen by the transport type.
                    logger.Debug(_className, methodName, "MailerFrom: " + mailer.From.AsString);
                
                    // CC and BCC are set only when non-empty, so the mailer's own empty defaults
                    // remain otherwise.
                    if (!string.IsNullOrEmpty(emailObj.Address_BCC))
                    {
                        mailer.Bcc.AsString = emailObj.Address_BCC;
                    }

                    if (!string.IsNullOrEmpty(emailObj.Address_CC))
                    {
                        mailer.Cc.AsString = emailObj.Address_CC;
                    }

                    // This acts as IsHTMLMessage = IsHTMLMessage or not plain text: a message not
                    // flagged as plain text forces HTML, and an HTML package is never turned back
                    // to plain.
                    if (!emailObj.Email_Message_Is_Plain_Text || emailPackage.IsHTMLMessage)
                        emailPackage.IsHTMLMessage = true;

                    // The body is built before any attachment is added, because the attachment
                    // helpers check the package message and the mailer body to decide whether a
                    // file should become the body.
                    BuildHtmlMessage(emailPackage, mailer);

                    mailer.Message.XMailer = _xMailer;

                    logger.Debug(_className, methodName, "attaching attachments");

                    // Report attachments are every row with a non-zero Report_ID, including -1
                    // rows that AddAttachments loads as the HTML body. A false result returns
                    // without sending, leaving the ExistingFileNotFound status AddAttachments
                    // wrote.
                    if (emailDef.Email_Reports)
                    {
                        // A null Attachments list makes Where throw ArgumentNullException, which
                        // the general catch turns into a failed email.
                        var reportList = emailPackage.Attachments.Where(x => x.Report_ID != 0).ToList();
                        if (!AddAttachments(reportList, mailer, emailObj))
                            return;
                    }

                    // The transport type is stored as text and compared with the enum member's
                    // name, so the case must match exactly.
                    if (emailObj.EmailSenderServer.MailType == TransportMailType.OAUTH2.ToString())
                    {
                        // For these two hosts the message goes out through Graph. The body is
                        // taken from the MailBee mailer after BuildHtmlMessage ran: plain text if
                        // any was set, otherwise the HTML text. The matching type "text" or "html"
                        // is passed along. SendEmailOffice365 records the outcome itself, so this
                        // method returns before the status handling below.
                        if (emailObj.EmailSenderServer.SMTPServerName == "smtp.office365.com" || emailObj.EmailSenderServer.SMTPServerName == "smtp-mail.outlook.com")
                        {
                            var outlookAuth = new KSClientDAO.OAuth2.Services.OutlookAuthorization(logger);
                            string emailBody = string.IsNullOrEmpty(mailer.BodyPlainText) ? mailer.BodyHtmlText : mailer.BodyPlainText;
                            string emailBodyType = string.IsNullOrEmpty(mailer.BodyPlainText) ? "html" : "text";
                            string emailSubject = mailer.Subject;
                            SendEmailOffice365(emailObj, emailBody, emailSubject, emailBodyType);
                            return;
                        }
                        else
                        {
                            // File attachments come in two groups: first the stored file
                            // definitions through ProcessExistingFileAttachments, then package
                            // rows with Report_ID 0 and WebcasterId 0. A false result from either
                            // stops the send.
                            if (emailDef.Email_File)
                            {
                                if (!ProcessExistingFileAttachments(emailObj, mailer))
                                    return;
                                if (emailPackage.Attachments != null)
                                {
                                    var fileList = emailPackage.Attachments.Where(x => x.Report_ID == 0 && x.WebcasterId == 0).ToList();
                                    if (!AddAttachments(fileList, mailer, emailObj))
                                        return;
                                }
                            }

                            // MailBee builds the XOAUTH2 key from the login name and the stored
                            // access token; the key is then used as the password with SASL XOAUTH2
                            // authentication.
                            string accessToken = MailBee.OAuth2.GetXOAuthKeyStatic(emailObj.EmailSenderServer.LoginName, emailObj.EmailSenderServer.AccessToken);
                            MailBee.SmtpMail.SmtpServer smtpServer = mailer.SmtpServers.Add(emailObj.EmailSenderServer.SMTPServerName,
                            emailObj.EmailSenderServer.LoginName, accessToken, MailBee.AuthenticationMethods.SaslXOAuth2);

                            // Example: an OAuth2 transport on smtp.gmail.com gets port 465, and
                            // any other host here gets 587. Chunking is switched off and the
                            // configured timeout is applied.
                            if (smtpServer != null)
                            {
                                smtpServer.Timeout = _timeoutMailbee;
                                smtpServer.Port = emailObj.EmailSenderServer.SMTPServerName == "smtp.gmail.com" ? gmailPort : outlookPort;
                                smtpServer.SmtpOptions = MailBee.SmtpMail.ExtendedSmtpOptions.NoChunking;
                            }

                            // On the OAuth2 SMTP path the sender is always the login name, not
                            // SMTPFromName.
                            mailer.From.Email = emailObj.EmailSenderServer.LoginName;
                        }
                    }
                    else
                    {
                        // The same two-step file attachment handling as on the OAuth2 SMTP path,
                        // done before the server is attached.
                        if (emailDef.Email_File)
                        {
                            if (!ProcessExistingFileAttachments(emailObj, mailer))
                                return;
                            if (emailPackage.Attachments != null)
                            {
                                var fileList = emailPackage.Attachments.Where(x => x.Report_ID == 0 && x.WebcasterId == 0).ToList();
                                if (!AddAttachments(fileList, mailer, emailObj))
                                    return;
                            }
                        }

                        // Builds the SMTP server from the transport's host, port, TLS and
                        // credential settings; an exception from it reaches the general catch.
                        MailBee.SmtpMail.SmtpServer server = PopulateSenderServerDetails(emailObj);
                        mailer.From.AsString = emailObj.EmailSenderServer.SMTPFromName;
                        mailer.SmtpServers.Add(server);
                    }

                    // Only the To address is checked, and only after the mailer is fully built. A
                    // bad address gets IncorrectEmailAddress, and Sent and ReadyToSend are set to
                    // false, so the email leaves the ready state without a send.
                    if (!IsValidEmailFormat(emailObj.Address))
                    {
                        emailObj.Status = (int)KSEmailStatusEnum.IncorrectEmailAddress;
                        _emailDAO.UpdateEmailStatus(emailObj, "Invalid Email Address");
                        emailObj.Sent = false;
                        emailObj.ReadyToSend = false;
                        logger.Debug(_className, methodName, "The email has invalid email adress " + emailObj.Id.ToString());
                        mailer.Dispose();
                    }
                    else if (mailer.Send())
                    {
                        emailObj.Status = (int)KSEmailStatusEnum.Success;
                        _emailDAO.UpdateEmailStatus(emailObj, "Success");
                        emailObj.Sent = true;
                        emailObj.ReadyToSend = false;
                        logger.Debug(_className, methodName, "The message was sent successfully for email object: " + emailObj.Id.ToString());
                        mailer.Dispose();
                    }
                    else
                    {
                        //set flag to keep the email in the queue to retry
                        emailObj.Status = (int)KSEmailStatusEnum.Retry;
                        // Sent and ReadyToSend are left unchanged here; only the status and its
                        // text are stored.
                        _emailDAO.UpdateEmailStatus(emailObj, "Retrying send the email");
                        logger.Error(_className, methodName, "Error in sending emails for ID: " + emailObj.Id.ToString() + " Attempt: " + emailObj.SendAttempts.ToString());
                    }
                }                
            }
            catch (MailBee.MailBeeException mex)
            {
                logger.Error(_className, methodName, mex);
                // MailBee failures store the library's ErrorCode as the status, while other
                // exceptions store HResult, so Status can hold values outside KSEmailStatusEnum.
                emailObj.Status = mex.ErrorCode;
                FinishFailEmail(emailObj, mex);                
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
                emailObj.Status = ex.HResult;
                FinishFailEmail(emailObj, ex); 
            }

            // This is reached when the try block runs to its end or an exception is caught. The
            // early returns above leave without writing this exit entry.
            logger.ExitMessage(_className, methodName);
        }

        /// <summary>
        /// Sets the subject and one body on the mailer. Example: Message "Hi
        /// {BEGIN*HTML}&lt;b&gt;x&lt;/b&gt;{END*HTML} bye" gives body "&lt;b&gt;x&lt;/b&gt;", and
        /// the text outside the markers is dropped. With isTriedAsHTML on, "Hello" is first
        /// rewritten in the package to "{BEGIN*HTML} Hello {END*HTML}", giving body " Hello ". The
        /// Contains check keeps a second call from wrapping it again.
        /// </summary>
        public void BuildHtmlMessage(Package emailPackage, MailBee.SmtpMail.Smtp mailer)
        {
            string _htmlTag = "{BEGIN*HTML}";
            string body = string.Empty;
            if (isTriedAsHTML)
            {
                if (!string.IsNullOrEmpty(emailPackage.Message))
                {
                    if(!emailPackage.Message.Contains(_htmlTag))
                    {
                        emailPackage.Message = _htmlTag + " " + emailPackage.Message + " {END*HTML}";
                    }
                }
            }

            // A null Message throws NullReferenceException here, which SendEmail's catch turns
            // into a failed email.
            if (emailPackage.Message.Contains(_htmlTag))
            {
                int beginTagPos = emailPackage.Message.IndexOf(_htmlTag) + _htmlTag.Length;
                // IndexOf looks for the end marker only after the begin marker. If there is none
                // it returns -1, and Substring then throws ArgumentOutOfRangeException because of
                // the negative length.
                int endTagPos = emailPackage.Message.IndexOf("{END*HTML}", beginTagPos);
                body = emailPackage.Message.Substring(beginTagPos, endTagPos - beginTagPos);
            }
            else
            {
                body = emailPackage.Message;
            }

            mailer.Subject = emailPackage.Subject;   

            if (isTriedAsHTML)
            {
                // &nbsp; is turned into a plain space only when the stored message contains no
                // operator as judged by HTMLUtility.
                if (!HTMLUtility.ContainsOperator(_emailDAO.GetEmailMessage(emailPackage.Id), isTriedAsHTML))
                {
                    // The stored message is read again by package id for the operator test, so the
                    // decision uses the stored text rather than the wrapped Message.
                    body = body.Contains("&nbsp;") ? body.Replace("&nbsp;", " ") : body;
                }
                // In this mode the body always goes to BodyHtmlText, so plain-text packages are
                // also sent as HTML.
                mailer.Message.BodyHtmlText = body;
            }
            else
            {
                // IsHTMLMessage was settled in SendEmail from the package flag and the email's
                // plain-text flag.
                if (emailPackage.IsHTMLMessage)
                {
                    mailer.Message.BodyHtmlText = body;
                }
                else
                {
                    mailer.Message.BodyPlainText = body;
                }
            }
        }

        /// <summary>
        /// Sender logger event handler
        /// </summary>
        /// <param name="sender">MailBee.SmtpMail.SmTpMail object</param>
        private static void OnMailBeeLogEntry(Object sender, MailBee.LogNewEntryEventArgs e)
        {
            // Copies MailBee log entries into the "Email" logger. Setting AddThisEntry to false
            // keeps MailBee from adding the entry to its own log. Info entries are sorted by
            // prefix: "Error ..." goes to Error, "Warning ..." to Warning, and the rest to Info.
            // Entries of any other type are written as Info.
            const string loggerClassName = "EmailSender";
            const string loggerMethodName = "MailBee";
            e.NewEntry.AddThisEntry = false;
            if (e.NewEntry.MessageType == MailBee.LogMessageType.Info)
            {
                if(e.NewEntry.MessageText.StartsWith("Error"))
                {
                    _mailBeeLogger.Error(loggerClassName, loggerMethodName, e.NewEntry.MessageText);
                }
                else if (e.NewEntry.MessageText.StartsWith("Warning"))
                {
                    _mailBeeLogger.Warning(loggerClassName, loggerMethodName, e.NewEntry.MessageText);
                }
                else
                {
                    _mailBeeLogger.Info(loggerClassName, loggerMethodName, e.NewEntry.MessageText);
                }
            }
            else
            {
                _mailBeeLogger.Info(loggerClassName, loggerMethodName, e.NewEntry.MessageText);
            }
        }

        private bool IsValidEmailFormat(string emailAddress)
        {
            // True only when StringUtility.HasEmailFormat accepts the address and the address is
            // not null or empty.
            return StringUtility.HasEmailFormat(emailAddress) && !string.IsNullOrEmpty(emailAddress) ? true : false;
        }

        /// <summary>
        /// Builds a MailBee SMTP server from the email's transport. Any exception is logged and
        /// thrown again to SendEmail, which records the failure.
        /// </summary>
        private MailBee.SmtpMail.SmtpServer PopulateSenderServerDetails(Email emailObj)
        {
            string methodName = "PopulateSenderServerDetails";
            logger.EntryMessage(_className, methodName);

            var server = new MailBee.SmtpMail.SmtpServer();
            EmailTransport emailClientServer = emailObj.EmailSenderServer;

            try
            {

                server.Name = emailClientServer.SMTPServerName;
                server.Port = emailClientServer.SMTPPort;

                // STARTTLS is chosen for port 25 with "SSL" in the methods, for IsTLSEnabled, or
                // for "TLS" in the methods. Example: port 465 with "SSL" and TLS off gives SSL on
                // connect, and port 25 with "SSL" gives STARTTLS. With none of these, the SSL
                // settings keep their defaults.
                if ((server.Port == 25 && emailClientServer.AuthenticationMethods.Contains("SSL")) || emailClientServer.IsTLSEnabled || emailClientServer.AuthenticationMethods.Contains("TLS"))
                {
                    server.SslProtocol = MailBee.Security.SecurityProtocol.Auto;
                    server.SslMode = MailBee.Security.SslStartupMode.UseStartTls;
                }
                else if (emailClientServer.AuthenticationMethods.Contains("SSL"))
                {
                    server.SslMode = MailBee.Security.SslStartupMode.OnConnect;
                }

                // Authentication is switched off only when no methods are named and TLS is off;
                // otherwise MailBee picks the method itself.
                if (string.IsNullOrEmpty(emailClientServer.AuthenticationMethods) && !emailClientServer.IsTLSEnabled)
                {
                    server.AuthMethods = MailBee.AuthenticationMethods.None;
                }
                else
                {
                    server.AuthMethods = MailBee.AuthenticationMethods.Auto;
                }

                server.AccountName = emailClientServer.LoginName;
                // The stored password passes through KSCrypt.DecryptEmailPassword before it is
                // handed to MailBee.
                server.Password = GarbeTec.KSCrypt.DecryptEmailPassword(emailClientServer.Password);
                server.SmtpOptions = MailBee.SmtpMail.ExtendedSmtpOptions.NoChunking;

                logger.Debug(_className, methodName, "ServerName: " + server.Name);
                logger.Debug(_className, methodName, string.Format("ServerPort: {0}",server.Port));
                logger.Debug(_className, methodName, "ServerSslProtocol: " + server.SslProtocol.ToString());
                logger.Debug(_className, methodName, "ServerSslMode: " + server.SslMode.ToString());
                logger.Debug(_className, methodName, "ServerAuthMethods: " + server.AuthMethods.ToString());
                logger.Debug(_className, methodName, "ServerAccountName: " + server.AccountName);
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
                throw ex;
            }

            logger.ExitMessage(_className, methodName);
            return server;
        }

        /// <summary>
        /// Decides whether an email may be sent and raises ProcessAttempts on every call. For
        /// report or wait definitions, the email is ready only when the package has no attachments,
        /// or when no report has a negative status and the DAO's report count is 0. Otherwise
        /// ReadyToSend is left as it was for a later check. File definitions and all others become
        /// ready at once.
        /// </summary>
        public void ProcessAttachments(Email email)
        {
            string methodName = "ProcessAttachments";

            logger.EntryMessage(_className, methodName);

            try
            {
                email.ProcessAttempts++;
                Package package = email.EmailPackage;

                logger.Info(_className, methodName, string.Format("Processing Attachments, Process Attempts: {0}", email.ProcessAttempts));

                if (email.Definition.Email_Reports || email.Definition.Email_Wait)
                {
                    package.Attachments = _emailDAO.GetPackageAttachments(package.Id);

                    // A null list from the DAO throws NullReferenceException on Count, which the
                    // catch turns into a failed email.
                    if (package.Attachments.Count > 0)
                    {
                        // Throws on the first failed report, so a failed report ends processing
                        // before the count check.
                        ValidateAttachedReports(email);

                        // Only a zero count from the DAO marks the email ready.
                        if (_emailDAO.GetReportsCount(package) == 0)
                        {
                            email.ReadyToSend = true;
                        }
                    }
                    else
                    {
                        email.ReadyToSend = true;
                    }
                }
                else if (email.Definition.Email_File)
                {
                    // The attachments are loaded here, but SendEmail loads them again before
                    // sending.
                    email.EmailPackage.Attachments = _emailDAO.GetPackageAttachments(email.EmailPackage.Id);
                    email.ReadyToSend = true;
                }
                else
                {
                    email.ReadyToSend = true;
                }

                // Info entry tying the email to its application, event, subject and recipients.
                logger.Info(_className, methodName, string.Format("Application: {0} - {1} | Event: {2} - {3} | " +
                    "Email Id: {4} | Email Subject: {5} | To: {6} | CC: {7} | BCC: {8}",
                    email.Application_id, email.Application_name, email.Section_Id, email.EmailPackage.Event,
                    email.Id, email.EmailPackage.Subject, email.Address, email.Address_CC, email.Address_BCC));

            }
            catch (Exception ex)
            {
                // A processing failure counts as a send attempt. Status keeps -1 when
                // ValidateAttachedReports threw, and stays unchanged for other exceptions.
                // FinishFailEmail then stores the exception message.
                email.SendAttempts++;
                logger.Error(_className, methodName, ex);
                FinishFailEmail(email, ex);
            }

            logger.ExitMessage(_className, methodName);
        }

        /// <summary>
        /// Scans the package attachments and throws for the first one with a negative ReportStatus,
        /// after setting the email's status to -1. Later attachments are not checked.
        /// </summary>
        private static void ValidateAttachedReports(Email email)
        {
            foreach (Attachment attach in email.EmailPackage.Attachments)
            {
                if (attach.ReportStatus < 0)
                {                    
                    email.Status = -1;
                    throw new Exception("The report with name '" + attach.ReportName + "' has failed.");
                }
            }
        }
        
        /// <summary>
        /// Method to add attachments to the email object to send.
        /// </summary>
        /// <param name="attachList">Report list with attachments.</param>
        /// <param name="mailer">SMTP mailer to send.</param>
        private bool AddAttachments(List<Attachment> attachList, MailBee.SmtpMail.Smtp mailer, Email emailObj)
        {
            // Adds the listed package attachments to the MailBee message and returns false if any
            // item raised a MailBee error. Example: with _filePath "C:\Reports\", a report row
            // named "r1.pdf" resolves to "C:\Reports\r1.pdf", while a Report_ID 0 row uses its
            // FileName as given. Other exception types bypass the inner catch and end the loop in
            // the outer catch, which keeps the current result.
            string methodName = "AddAttachments";
            bool result = true;
            var filePath = string.Empty;
            logger.EntryMessage(_className, methodName);

            try
            {
                if (attachList != null && attachList.Count > 0)
                {
                    foreach (var attach in attachList)
                    {
                        try
                        {
                            if (attach.Report_ID == 0)
                            {
                                filePath = attach.FileName;
                            }
                            else
                            {
                                filePath = _filePath + attach.FileName;
                            }

                            // Only a Report_ID 0 row with an empty name reaches this. The status
                            // is written but the result stays true, so the send goes on without
                            // that file.
                            if(string.IsNullOrEmpty(filePath))
                            {
                                emailObj.Status = (int)KSEmailStatusEnum.ExistingFileNotFound;
                                _emailDAO.UpdateEmailStatus(emailObj, "Unable to locate existing file");
                                continue;
                            }

                            //Check for the report_id, if its -1 it's a alt body text
                            if (attach.Report_ID == -1)
                            {
                                // A -1 row never becomes an attachment: the file replaces the
                                // message body as HTML, with embedded items turned into
                                // attachments and relative paths made absolute.
                                mailer.Message.LoadBodyText(filePath, MailBee.Mime.MessageBodyType.Html, null,
                                    MailBee.Mime.ImportBodyOptions.ConvertEmbeddedToAttachments | MailBee.Mime.ImportBodyOptions.ConvertRelativePathsToAbsolute);
                            }
                            else
                            {
                                // The comparison is with string.Empty exactly, so a null Message
                                // takes the else branch and the file is attached. Only an empty
                                // message lets a file become the body.
                                if(emailObj.EmailPackage.Message == string.Empty)
                                {
                                    string fileExtension = FileOperations.GetFileExtension(filePath);
                                    if (FileOperations.IsImageExtension(fileExtension))
                                    {
                                        var stringBuilder = new StringBuilder();
                                        // The fresh GUID is the content-id that links the attached
                                        // image to the cid: reference in the body. Each image
                                        // replaces BodyHtmlText, so with several images only the
                                        // last one appears in the body.
                                        string imageKey = Guid.NewGuid().ToString();
                                        mailer.Message.Attachments.Add(filePath, Path.GetFileName(filePath), imageKey);
                                        stringBuilder.Append("<html><body>");
                                        stringBuilder.Append("<img src= 'cid:" + imageKey + "'/>");
                                        stringBuilder.Append("</body></html>");
                                        mailer.Message.BodyHtmlText = stringBuilder.ToString();
                                        mailer.Message.GetHtmlAndSaveRelatedFiles();
                                    }
                                    else if (FileOperations.IsHTMLExtension(fileExtension))
                                    {
                                        // An HTML file becomes the body, read with
                                        // Encoding.Default.
                                        mailer.Message.LoadBodyText(filePath, MailBee.Mime.MessageBodyType.Html, Encoding.Default,
                                            MailBee.Mime.ImportBodyOptions.ConvertEmbeddedToAttachments | MailBee.Mime.ImportBodyOptions.ConvertRelativePathsToAbsolute);
                                    }
                                    else
                                    {
                                        mailer.AddAttachment(filePath);
                                    }
                                }
                                else
                                    mailer.AddAttachment(filePath);
                            }
                        }
                        catch (MailBee.MailBeeException ex)
                        {
                            // The error is written at Info level, and the loop goes on with the
                            // next item after the status is stored.
                            logger.Info(_className, methodName, "Error in Processing Attachments - " + attach.FileName + " Attempt: " + emailObj.ProcessAttempts.ToString() + " Error: " + ex.ToString());
                            emailObj.Status = (int)KSEmailStatusEnum.ExistingFileNotFound;
                            _emailDAO.UpdateEmailStatus(emailObj, "Unable to locate existing file");
                            result = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }

            logger.ExitMessage(_className, methodName);
            return result;
        }
        
        /// <summary>
        /// Adds the stored file definitions for the email's section and package to the MailBee
        /// message. A FileName may list several files split by StringUtility.FILE_SEPARATORS. The
        /// method returns false only when a MailBee error occurs; an empty resolved path records
        /// ExistingFileNotFound but keeps the result true.
        /// </summary>
        private bool ProcessExistingFileAttachments(Email email, MailBee.SmtpMail.Smtp mailer)
        {
            const string methodName = "ProcessExistingFileAttachments";
            logger.EntryMessage(_className, methodName);
            bool result = true;
            try
            {
                var attachList = _emailDAO.GetExistingAttachments(email.Section_Id, email.Package_Id);
                string attachmentPath = string.Empty;

                if (attachList != null && attachList.Count > 0)
                {
                    foreach (var attach in attachList)
                    {
                        try
                        {
                            // Null entries and blank names are skipped without any status change.
                            if (attach != null && !string.IsNullOrWhiteSpace(attach.FileName))
                            {
                                foreach (string fileName in StringUtility.GetStringArrayBySeparators(StringUtility.FILE_SEPARATORS, attach.FileName))
                                {
                                    attachmentPath = fileName;
                                    // Only names containing "{" go through
                                    // FileOperations.ProcessFiles, and its result is used as the
                                    // path; other names are used unchanged.
                                    attachmentPath = (attachmentPath.Contains("{") ? FileOperations.ProcessFiles(attachmentPath) : attachmentPath);
                                    if (attachmentPath.Length > 0)
                                    {
                                        // A file whose description contains "alternative" becomes
                                        // the body only while the package message is empty and the
                                        // mailer has no body yet. Example: with an empty message,
                                        // alternative files "a.html" then "b.png" make a.html the
                                        // body, and b.png is attached because the body is no
                                        // longer empty.
                                        if (IsMessageBodyEmptyAndFileIsAlternative(email, attach) && IsSmtpMessageEmpty(mailer))
                                        {
                                            string fileExtension = FileOperations.GetFileExtension(attachmentPath);
                                            if (FileOperations.IsImageExtension(fileExtension))
                                            {
                                                EmbedSMTPImage(mailer, attachmentPath);
                                            }
                                            else
                                            {
                                                EmbedSMTPMessage(mailer, attachmentPath);
                                            }
                                        }
                                        else
                                        {
                                            mailer.AddAttachment(attachmentPath);
                                        }                                        
                                    }
                                    else
                                    {
                                        email.Status = (int)KSEmailStatusEnum.ExistingFileNotFound;
                                        _emailDAO.UpdateEmailStatus(email, "Unable to locate existing file");
                                    }
                                }
                            }
                        }
                        catch (MailBee.MailBeeException ex)
                        {
                            // Unlike AddAttachments, this error is logged at Debug level; the
                            // status is stored and the next definition is tried.
                            logger.Debug(_className, methodName, "Error in Processing Attachments - " + attach.FileName + " Attempt: " + email.ProcessAttempts.ToString() + " Error: " + ex.ToString());
                            email.Status = (int)KSEmailStatusEnum.ExistingFileNotFound;
                            _emailDAO.UpdateEmailStatus(email, "Unable to locate existing file");
                            result = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
                logger.ExitMessage(_className, methodName);
            }

            return result; 
        }

        private static void EmbedSMTPMessage(MailBee.SmtpMail.Smtp mailer, string fileName)
        {
            // Loads the file as the HTML body. Related files are pulled in from their URIs,
            // embedded items become attachments, and relative paths are made absolute.
            mailer.Message.LoadBodyText(fileName, MailBee.Mime.MessageBodyType.Html, Encoding.Default, MailBee.Mime.ImportBodyOptions.ImportRelatedFilesFromUris | MailBee.Mime.ImportBodyOptions.ConvertEmbeddedToAttachments | MailBee.Mime.ImportBodyOptions.ConvertRelativePathsToAbsolute);
        }
        private bool IsMessageBodyEmptyAndFileIsAlternative(Email email, FileDefinition attach)
        {
            // The description match ignores case, so "Alternative" and "ALTERNATIVE" both qualify,
            // and a null or empty package message counts as empty.
            return (attach.Description.ToLower().Contains("alternative") && string.IsNullOrEmpty(email.EmailPackage.Message));
        }
        private bool IsSmtpMessageEmpty(MailBee.SmtpMail.Smtp mailer)
        {
            // True only when the mailer has neither HTML nor plain text; BuildHtmlMessage sets one
            // of them from the package message beforehand.
            return (string.IsNullOrEmpty(mailer.Message.BodyHtmlText) && string.IsNullOrEmpty(mailer.Message.BodyPlainText));
        }
        private void EmbedSMTPImage(MailBee.SmtpMail.Smtp mailer, string fileName)
        {
            // Same inline-image body as in AddAttachments: the image is attached under a new GUID
            // content-id, and a one-image HTML body refers to it.
            var stringBuilder = new StringBuilder();
            string imageKey = Guid.NewGuid().ToString();
            mailer.Message.Attachments.Add(fileName, Path.GetFileName(fileName), imageKey);
            stringBuilder.Append("<html><body>");
            stringBuilder.Append("<img src= 'cid:" + imageKey + "'/>");
            stringBuilder.Append("</body></html>");
            mailer.Message.BodyHtmlText = stringBuilder.ToString();
            mailer.Message.GetHtmlAndSaveRelatedFiles();
        }

        /// <summary>
        /// Class to finish failing email.
        /// </summary>
        /// <param name="email">The email object failed.</param>
        /// <param name="ex">Exception description of the failure.</param>
        private void FinishFailEmail(Email email, Exception ex)
        {
            // Logs the counters and stores the exception message as the status text. The caller
            // must set Status beforehand, because this method does not touch Status, Sent or
            // ReadyToSend.
            logger.Debug(_className, "FinishFailEmail", string.Format("email Id: {0} Send Attempts: {1} Process Attempts: {2}",
                email.Id.ToString(), email.SendAttempts, email.ProcessAttempts));

            _emailDAO.UpdateEmailStatus(email, ex.Message);
        }

        /// <summary>
        /// Graph counterpart of the package file handling. When neither the package message nor
        /// _messageText holds text, a file becomes the body: images inline, other files read as
        /// HTML text. Since that fills _messageText, later files are attached. Any exception
        /// records ExistingFileNotFound, sets Sent to false and closes the _sendOffice365Email
        /// gate, so the Graph message is not sent.
        /// </summary>
        private void AttachDynamicFiles(Email emailObject, List<Attachment> attachmentList)
        {
            string fileName;
            string loggerMethodName = "AttachDynamicFiles";

            foreach (var attach in attachmentList)
            {
                try
                {
                    if (attach != null && !string.IsNullOrWhiteSpace(attach.FileName))
                    {
                        fileName = string.Empty;
                        foreach (string attachFile in StringUtility.GetStringArrayBySeparators(StringUtility.FILE_SEPARATORS, attach.FileName))
                        {
                            fileName = attachFile.Trim();

                            // Path.GetExtension keeps the leading dot, giving ".png" for
                            // "pic.png", and that form goes to IsImageExtension and
                            // EmbedOAuth2Image here, while fileExtension from FileOperations is
                            // used for plain attachments.
                            var fileExt = Path.GetExtension(fileName);
                            fileExt.Substring(1);                            
                            // A name that is empty after trimming, such as one left by a trailing
                            // separator, records the status but does not stop the send.
                            if (fileName.Length > 0)
                            {
                                string fileExtension = FileOperations.GetFileExtension(fileName);
                                if(string.IsNullOrEmpty(emailObject.EmailPackage.Message) && string.IsNullOrEmpty(_messageText))
                                {
                                    if (FileOperations.IsImageExtension(fileExt))
                                    {
                                        EmbedOAuth2Image(fileName, fileExt);
                                    }
                                    else
                                    {
                                        EmbedOAuth2File(fileName);
                                    }
                                }
                                else
                                {
                                    // AttachFileForEmail appends to the shared collection and
                                    // returns that same collection, so this assignment keeps the
                                    // reference unchanged.
                                    attachments = AttachFileForEmail(fileName, fileExtension);
                                }
                            }
                            else
                            {
                                emailObject.Status = (int)KSEmailStatusEnum.ExistingFileNotFound;
                                _emailDAO.UpdateEmailStatus(emailObject, "Unable to locate existing file");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Debug(_className, loggerMethodName, "Error in Processing Attachments - " + attach.FileName + " Attempt: " + emailObject.ProcessAttempts.ToString() + " Error: " + ex.ToString());
                    emailObject.Status = (int)KSEmailStatusEnum.ExistingFileNotFound;
                    emailObject.Sent = false;
                    _sendOffice365Email = false;
                    _emailDAO.UpdateEmailStatus(emailObject, "Unable to locate existing file");
                }
            }
        }

        /// <summary>
        /// Sends one email through Microsoft Graph. It builds recipients and then collects reports,
        /// package files and stored file definitions into attachments. When the Application grant
        /// type is configured and the token has expired, it refreshes the token, then posts the
        /// message as the login user. Attachment helpers may replace _messageText and _messageType,
        /// so the message is assembled only after they run. The method records its own status on
        /// success or failure.
        /// </summary>
        public async void SendEmailOffice365(Email emailObject, string text, string subject, string contentType)
        {
            _messageText = text;
            _messageType = contentType;
            string methodName = "SendEmailOffice365";
            List<Recipient> ccRecipients = new List<Recipient>();
            List<Recipient> bccRecipients = new List<Recipient>();
            List<Recipient> toRecipients = new List<Recipient>();
            // Each list stays empty when its address field is empty, and Graph receives an empty
            // collection.
            if (!string.IsNullOrEmpty(emailObject.Address))
            {
                toRecipients = GetEmailAddress(emailObject.Address);
            }

            if (!string.IsNullOrEmpty(emailObject.Address_BCC))
            {
                bccRecipients = GetEmailAddress(emailObject.Address_BCC);
            }

            if (!string.IsNullOrEmpty(emailObject.Address_CC))
            {
                ccRecipients = GetEmailAddress(emailObject.Address_CC);
            }

            // A new collection for each email keeps attachments from an earlier Graph send on this
            // instance out of the current message.
            attachments = new MessageAttachmentsCollectionPage();
            List<FileDefinition> attachList = _emailDAO.GetExistingAttachments(emailObject.Section_Id, emailObject.Package_Id);
            string fileName = string.Empty;
            Package emailPackage = emailObject.EmailPackage;
            // The package attachments are read again from the DAO, replacing whatever the caller
            // loaded.
            emailPackage.Attachments = _emailDAO.GetPackageAttachments(emailPackage.Id);

            if (emailObject.Definition.Email_Reports)
            {
                var reportList = emailPackage.Attachments.Where(x => x.Report_ID != 0).ToList();
                // Report rows (Report_ID not 0) go through the Graph overload of AddAttachments,
                // which either attaches the file or makes it the body.
                AddAttachments(reportList, emailObject);
            }

            if (emailObject.Definition.Email_File)
            {
                var fileAttachments = emailPackage.Attachments.Where(x => x.Report_ID == 0 && x.WebcasterId == 0).ToList();
                // ToList never returns null, so in practice only the count decides whether
                // AttachDynamicFiles runs.
                if (fileAttachments != null && fileAttachments.Count > 0)
                    AttachDynamicFiles(emailObject, fileAttachments);
                if (attachList != null && attachList.Count > 0)
                {
                    foreach (FileDefinition attach in attachList)
                    {
                        try
                        {
                            if (attach != null && !string.IsNullOrWhiteSpace(attach.FileName))
                            {
                                foreach (string attachFile in StringUtility.GetStringArrayBySeparators(StringUtility.FILE_SEPARATORS, attach.FileName))
                                {
                                    fileName = attachFile.Trim();

                                    var fileExt = Path.GetExtension(fileName);
                                    fileExt.Substring(1);
                                    if (fileName.Length > 0)
                                    {
                                        string fileExtension = FileOperations.GetFileExtension(fileName);
                                        // A stored file becomes the body only when it is marked
                                        // alternative, the package message is empty and no body
                                        // text has been set yet, including text passed in by
                                        // SendEmail.
                                        if (IsMessageBodyEmptyAndFileIsAlternative(emailObject, attach) && string.IsNullOrEmpty(_messageText))
                                        {                                            
                                            if (FileOperations.IsImageExtension(fileExtension))
                                            {
                                                EmbedOAuth2Image(fileName, fileExtension);
                                            }
                                            else                                           
                                            {
                                                EmbedOAuth2File(fileName);
                                            }
                                        }
                                        else
                                        {
                                            attachments = AttachFileForEmail(fileName, fileExtension);
                                        }
                                    }
                                    else
                                    {
                                        emailObject.Status = (int)KSEmailStatusEnum.ExistingFileNotFound;
                                        _emailDAO.UpdateEmailStatus(emailObject, "Unable to locate existing file");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Debug(_className, methodName, "Error in Processing Attachments - " + attach.FileName + " Attempt: " + emailObject.ProcessAttempts.ToString() + " Error: " + ex.ToString());
                            emailObject.Status = (int)KSEmailStatusEnum.ExistingFileNotFound;
                            emailObject.Sent = false;
                            _sendOffice365Email = false;
                            _emailDAO.UpdateEmailStatus(emailObject, "Unable to locate existing file");
                        }
                    }
                }
            }

            // Refresh runs only when the OAuth2GrantType setting equals the name of
            // KSOAuthFlow.Application and HasAccessTokenExpired reports an expired token.
            if ( ConfigurationManager.AppSettings["OAuth2GrantType"] == KSOAuthFlow.Application.ToString() && 
                HasAccessTokenExpired(emailObject.EmailSenderServer))
            {
                // The client credentials are placed on the transport only so that
                // GetAccessTokenObject can read them for the token request.
                var clientCredentials = _mailServiceAccountDAO.GetClientCredentials(emailObject.EmailSenderServer);
                emailObject.EmailSenderServer.ClientId = clientCredentials.ClientId;
                emailObject.EmailSenderServer.TenantId = clientCredentials.TenantId;
                emailObject.EmailSenderServer.ClientSecret = clientCredentials.ClientSecret;
                var accessToken = await _mailServiceAccountDAO.GetAccessTokenObject(emailObject.EmailSenderServer);

                // The credentials are emptied after the request. The new token and its expiry are
                // kept on the transport for the Graph call below and saved through the DAO.
                emailObject.EmailSenderServer.ClientId = string.Empty;
                emailObject.EmailSenderServer.TenantId = string.Empty;
                emailObject.EmailSenderServer.ClientSecret = string.Empty;
                emailObject.EmailSenderServer.AccessToken = accessToken.AccessToken;
                emailObject.EmailSenderServer.ExpiresOn = accessToken.ExpiresOn;
                _mailServiceAccountDAO.SaveAccessTokenInDatabase(emailObject.EmailSenderServer, accessToken);

            }

            if (_sendOffice365Email)
            {
                // The header callback reads AccessToken from the transport when each request is
                // made, so a token refreshed above is the one sent.
                GraphServiceClient graphServiceClient = new GraphServiceClient(new DelegateAuthenticationProvider
                ((requestMessage) =>
                {
                    requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("bearer", emailObject.EmailSenderServer.AccessToken);
                    return Task.FromResult(0);
                }));

                List<Recipient> replyToMailer = new List<Recipient>();
                // From is the login name unless a usable reply address exists; that address then
                // becomes both Reply-To and From. An empty address or a single NUL character
                // counts as absent, as in SendEmail.
                Recipient fromMailer = new Recipient { EmailAddress = new EmailAddress { Address = emailObject.EmailSenderServer.LoginName } };

                if (!string.IsNullOrEmpty(emailObject.EmailReplyAddress) && emailObject.EmailReplyAddress != "\0")
                {
                    replyToMailer.Add(new Recipient { EmailAddress = new EmailAddress { Address = emailObject.EmailReplyAddress } });
                    fromMailer = new Recipient { EmailAddress = new EmailAddress { Address = emailObject.EmailReplyAddress } };
                }

                // Assembled only now, because _messageText, _messageType and attachments may have
                // been replaced by the attachment helpers above.
                var message = new Microsoft.Graph.Message
                {
                    Subject = subject,
                    Body = new ItemBody
                    {
                        ContentType = _messageType == "text" ? BodyType.Text : BodyType.Html,
                        Content = _messageText
                    },
                    ToRecipients = toRecipients,
                    CcRecipients = ccRecipients,
                    BccRecipients = bccRecipients,
                    Attachments = attachments,
                    ReplyTo = replyToMailer,
                    From = fromMailer
                };
                try
                {
                    // Posts the message to the sendMail action of the user named by LoginName.
                    // Success marks the email sent, clears ReadyToSend and stores Success.
                    await graphServiceClient.Users[emailObject.EmailSenderServer.LoginName].SendMail(message).Request().PostAsync();
                    emailObject.Sent = true;
                    emailObject.ReadyToSend = false;
                    emailObject.Status = (int)KSEmailStatusEnum.Success;
                    _emailDAO.UpdateEmailStatus(emailObject, "Success");
                    logger.Debug(_className, methodName, "The message was sent successfully for email object: " + emailObject.Id.ToString());
                }
                catch (Exception ex)
                {
                    logger.Error(_className, methodName, "Error in sending emails for ID: " + emailObject.Id.ToString() + " Attempt: " + emailObject.SendAttempts.ToString());
                    logger.Error(_className, methodName, string.Format("Email ID: {0},  Exception: {1}", emailObject.Id, ex.Message));
                    if (ex.InnerException != null)
                    {
                        logger.Error(_className, methodName, string.Format("Email ID: {0}, InnerException: ${1}", emailObject.Id, ex.InnerException.Message));
                    }
                    // The HResult becomes the status, and FinishFailEmail stores the exception
                    // message; Sent and ReadyToSend are not changed.
                    emailObject.Status = ex.HResult;
                    FinishFailEmail(emailObject, ex);
                }
            }
            else
            {
                // With the gate closed, the only status stored is ExistingFileNotFound, written by
                // the attachment helper that failed.
                logger.Error(_className, methodName, "Error in sending emails for ID: " + emailObject.Id.ToString() + " Attempt: " + emailObject.SendAttempts.ToString());
            }
        }

        private List<Recipient> GetEmailAddress(string address)
        {
            List<Recipient> emailRecipients = new List<Recipient>(); ;
            string[] toAddresses = address.Split(new char[] { ',', ';' }); ;
            for (int i = 0; i < toAddresses.Length; i++)
            {
                emailRecipients.Add(new Recipient { EmailAddress = new EmailAddress { Address = toAddresses[i] } });
            }

            return emailRecipients;
        }

        private bool HasAccessTokenExpired(EmailTransport emailTransport)
        {
            // Expired means the current UTC time has reached ExpiresOn and AccessToken is not the
            // empty string. Example: with ExpiresOn at 10:00 UTC, a check at exactly 10:00 already
            // counts as expired. An empty token never triggers a refresh.
            if (DateTime.UtcNow >= emailTransport.ExpiresOn && emailTransport.AccessToken != string.Empty)
            {
                return true;
            }

            return false;
        }
       
        /// <summary>
        /// Graph counterpart of the MailBee AddAttachments, with the same path rule: Report_ID 0
        /// uses FileName as the full path, and other rows get _filePath in front. Each failing item
        /// records ExistingFileNotFound and makes the result false, then the loop continues. These
        /// failures leave _sendOffice365Email unchanged.
        /// </summary>
        private bool AddAttachments(List<Attachment> attachList, Email emailObj)
        {
            string methodName = "AddAttachments";
            
            bool result = true;   
            
            logger.EntryMessage(_className, methodName);

            try
            {
                if (attachList != null && attachList.Count > 0)
                {
                    foreach (var attach in attachList)
                    {
                        try
                        {
                            string filePath;

                            
                            if (attach.Report_ID == 0)
                            {
                                filePath = attach.FileName;
                            }
                            else
                            {
                                filePath = _filePath + attach.FileName;
                            }

                            if (filePath == null || filePath.Length == 0)
                            {
                                emailObj.Status = (int)KSEmailStatusEnum.ExistingFileNotFound;
                                _emailDAO.UpdateEmailStatus(emailObj, "Unable to locate existing file");
                                continue;
                            }                          
                                                                                
                            // Only an empty message lets a file become the body: images inline,
                            // HTML files as body text, anything else attached. A null Message goes
                            // to the plain attachment branch.
                            if (emailObj.EmailPackage.Message == string.Empty)
                            {
                                string fileExtension = FileOperations.GetFileExtension(filePath);

                                if (FileOperations.IsImageExtension(fileExtension))
                                {
                                    EmbedOAuth2Image(filePath, fileExtension);
                                }
                                else if (FileOperations.IsHTMLExtension(fileExtension))
                                {
                                    EmbedOAuth2File(filePath);
                                }
                                else
                                {
                                    attachments = AttachFileForEmail(filePath, fileExtension);
                                }
                            }
                            else
                            {
                                // File.ReadAllBytes throws for a missing file, which the item
                                // catch below turns into ExistingFileNotFound.
                                attachedInBytes = System.IO.File.ReadAllBytes(filePath);
                                var extension = Path.GetExtension(filePath);
                                attachments.Add(
                                new FileAttachment
                                {
                                    ODataType = "#microsoft.graph.fileAttachment",
                                    Name = Path.GetFileNameWithoutExtension(filePath) + extension,
                                    ContentBytes = attachedInBytes
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Info(_className, methodName, "Error in Processing Attachments - " + attach.FileName + " Attempt: " + emailObj.ProcessAttempts.ToString() + " Error: " + ex.ToString());
                            emailObj.Status = (int)KSEmailStatusEnum.ExistingFileNotFound;
                            _emailDAO.UpdateEmailStatus(emailObj, "Unable to locate existing file");
                            result = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }

            logger.ExitMessage(_className, methodName);
            return result;
        }

        private void EmbedOAuth2File(string fileName)
        {
            // The whole file becomes the HTML body, replacing any text set earlier.
            string messsageBody = File.ReadAllText(fileName);
            _messageText = messsageBody;
            _messageType = "html";
        }
        
        private void EmbedOAuth2Image(string fileName, string fileExtension)
        {
            // The body becomes a single image that refers to the fixed content-id "imageAttached".
            // The inline attachment below carries the same id so that Graph can link the two.
            string imageBodyText = "<p></p><img src='cid:imageAttached' />";
            _messageText = imageBodyText;
            _messageType = "html";
            attachedInBytes = File.ReadAllBytes(fileName);
           
            attachments.Add(
                new FileAttachment
                {
                    ODataType = "#microsoft.graph.fileAttachment",
                    Name = Path.GetFileNameWithoutExtension(fileName) + fileExtension,
                    ContentBytes = attachedInBytes,
                    ContentId = "imageAttached",
                    IsInline = true
                });
        }
        /// <summary>
        /// Reads the file, appends it to the shared attachments collection as a regular file
        /// attachment, and returns that same collection; a missing file throws to the caller's
        /// catch.
        /// </summary>
        private MessageAttachmentsCollectionPage AttachFileForEmail(string fileName, string fileExtension)
        {
            attachedInBytes = File.ReadAllBytes(fileName);
            attachments.Add(
                new FileAttachment
                {
                    ODataType = "#microsoft.graph.fileAttachment",
                    Name = Path.GetFileNameWithoutExtension(fileName) + fileExtension,
                    ContentBytes = attachedInBytes
                });
            return attachments;
        }
    }
}
