/*
 * Exercises the e-mail path end to end against local mail servers and the databases named in the
 * configuration. Helpers insert accounts, events and pending e-mails into KS_Object and drive the
 * sender through reflection. The tests then look for the delivered message in the SMTP sink folder
 * and read back the out_email row. The reply tests put messages straight into the IMAP inbox,
 * register a mailbox account, run the response module once, and check the inbox table, the
 * response monitor and the Trash folder. Each test builds a short random tag into its descriptions
 * and subjects, so its rows and messages can be told apart from those of other runs sharing the
 * same databases and folders.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using GarbeTec;
using KSDAO;
using KSEmail;
using KSEnum;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using MitaVel;
using PELVONOR;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// E-mail: the pending e-mails the DB module leaves (package, out_email, the event's files) sent
    /// by EmailSender, the code the e-mail module runs after its licence check, to the SMTP sink of
    /// scripts/mail-start.sh; replies read by the response module (ERSModule, which reads without a
    /// licence check) from that script's IMAP server into KS_Inbox. The servers are reached through
    /// the accounts stored in the database.
    /// </summary>
    public class EmailTests
    {
        /// <summary>
        /// Falls back to 2525 when KS_SMTP_PORT is unset or not an integer; ImapPort below works
        /// the same way with 1143.
        /// </summary>
        private static readonly int SmtpPort = Setting("KS_SMTP_PORT", 2525);
        private static readonly int ImapPort = Setting("KS_IMAP_PORT", 1143);
        private static readonly string MailUser = Environment.GetEnvironmentVariable("KS_MAIL_USER") ?? "ks-ers";
        private static readonly string MailPassword = Environment.GetEnvironmentVariable("KS_MAIL_PASSWORD") ?? "ks-ers";
        /// <summary>
        /// The sink writes each received message as a file under smtp/new of KS_MAIL_DIR, which is
        /// /tmp/ks-mail/smtp/new by default; Received scans this folder.
        /// </summary>
        private static readonly string SinkFolder = Path.Combine(Environment.GetEnvironmentVariable("KS_MAIL_DIR") ?? "/tmp/ks-mail", "smtp", "new");

        private static int Setting(string name, int fallback)
        {
            int value;
            // TryParse fails on null or on text such as "abc", so the fallback is returned in both
            // cases.
            return int.TryParse(Environment.GetEnvironmentVariable(name), out value) ? value : fallback;
        }

        private static object Scalar(string database, string sql, params object[] values)
        {
            using (var con = new SqlConnection(ConfigurationManager.ConnectionStrings[database].ConnectionString))
            {
                con.Open();
                var cmd = new SqlCommand(sql, con);
                // Values bind by position to @p0, @p1 and so on, so values[0] fills @p0; a null
                // value is sent as DBNull so that SQL NULL is stored, as for Mailbox's serverType.
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                // Returns the first column of the first row, which is how the INSERT ... RETURNING
                // id statements hand back the new id; callers cast the result to int, or to long
                // for count(*).
                return cmd.ExecuteScalar();
            }
        }

        private static string Tag()
        {
            // Keeps the first 8 hex digits of a GUID in "N" format (no dashes), which is enough to
            // keep one run's subjects and descriptions distinct.
            return Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static int ClosedPort()
        {
            // Port 0 lets the OS choose a free port; once the listener stops, nothing listens
            // there, so a connection is refused. The token test also uses this to find a free port
            // for its HttpListener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static int SendingAccount(string tag, string mailType, string server, int port, bool active = true)
        {
            return (int)Scalar("KS_Object", "INSERT INTO email (description, mail_type, loginname, smtpservername, smtpport, smtpfromname, active) " +
                "VALUES (@p0, @p1, 'alerts@example.test', @p2, @p3, 'KS Alerts <alerts@example.test>', @p4) RETURNING id",
                "Sender " + tag, mailType, server, port.ToString(), active);
        }

        /// <summary>What the DB module leaves for an e-mail deliverable: a package and a pending e-mail.</summary>
        private static int PendingEmail(int eventId, int accountId, string subject, bool files)
        {
            // Section and SectionID tie the package to the event, and the same values go on the
            // e-mail row below; the HTML markers wrap the body whose inner paragraph the first
            // test finds in HtmlBody.
            var package = new Package
            {
                isNew = true, Section = 500, SectionID = eventId, Application = new KS_Application { Id = 0, Text = "Sales" },
                Event = "Order shipped", Subject = subject, Message = "{BEGIN*HTML}<p>Order <b>42</b> of ACME has shipped.</p>{END*HTML}",
                CreatedBy = "DB", ModifiedBy = "DB"
            };
            // The package is saved before the e-mail is built because the e-mail row takes
            // package.Id.
            new PackageDAO(null).SaveUpdatePackage(package);
            // Email_Id is the sending account (-1 in the failure test), Email_File asks for the
            // event's files, and SMTPFromName carries the address the first test expects as
            // Reply-To.
            var email = new Email
            {
                IsNew = true, Section = 500, Section_Id = eventId, Package_Id = package.Id, Email_Id = accountId, Email_File = files,
                Address = "buyer@example.test", SMTPFromName = "replies@example.test", CreatedBy = "DB", ModifiedBy = "DB", CreateDate = DateTime.Now
            };
            // The returned id is the out_email id that Send and Row look up.
            return new EmailDAO(null).SaveUpdateEmail(email);
        }

        private static void Send(params int[] ids)
        {
            // Asserting the count makes a pending e-mail that is missing from the list fail here,
            // rather than go unsent unnoticed. In the failure test, an e-mail with one failed
            // attempt leaves the list for argument 1 and appears in the list for 2.
            List<Email> emails = new EmailDAO(null).GetListOfEmails(1).Where(e => ids.Contains(e.Id)).ToList();
            Assert.Equal(ids.Length, emails.Count);
            var sender = new EmailSender();
            // ProcessAttachments must run on every e-mail first; the next line checks that each
            // one ended up ReadyToSend.
            emails.ForEach(sender.ProcessAttachments);
            Assert.All(emails, e => Assert.True(e.ReadyToSend));
            // The private sending method takes an application id, the list and a token; the first
            // e-mail's application id serves for all of them because PendingEmail gives every
            // package application 0.
            typeof(EmailSender).GetMethod("sendApplicationEmails", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(sender, new object[] { emails[0].Application_id, emails, CancellationToken.None });
        }

        private static MimeMessage Received(string subject)
        {
            // Polls up to 50 times with 100 ms pauses, about 5 seconds, because the sink writes
            // its file after the send returns; if nothing matches it returns null, and the
            // caller's Assert.NotNull fails.
            for (int i = 0; i < 50; i++)
            {
                if (Directory.Exists(SinkFolder))
                {
                    foreach (string file in Directory.GetFiles(SinkFolder))
                    {
                        MimeMessage message = MimeMessage.Load(file);
                        // Matching on the tagged subject skips messages that earlier runs left in
                        // the same folder.
                        if (message.Subject == subject) return message;
                    }
                }
                Thread.Sleep(100);
            }
            return null;
        }

        private static Tuple<bool, int, string, int> Row(int emailId)
        {
            using (var con = new SqlConnection(ConfigurationManager.ConnectionStrings["KS_Object"].ConnectionString))
            {
                con.Open();
                // Assert.True on Read makes a missing out_email row fail the test instead of
                // throwing later.
                using (var reader = new SqlCommand("SELECT complete, status, description, attempts FROM out_email WHERE id = " + emailId, con).ExecuteReader())
                {
                    Assert.True(reader.Read());
                    // The tuple order is (complete, status, description, attempts); a successful
                    // send is expected as (true, 0, "Success", 1).
                    return Tuple.Create(reader.GetBoolean(0), reader.GetInt32(1), reader.GetString(2), reader.GetInt32(3));
                }
            }
        }

        [Fact]
        public void PendingEmail_WithTheEventsFile_ReachesTheSmtpSink_AndShowsAsSent()
        {
            string tag = Tag();
            // The account points at the local sink on SmtpPort with mail type Global, so the send
            // goes over plain SMTP.
            int account = SendingAccount(tag, "Global", "127.0.0.1", SmtpPort);
            int eventId = (int)Scalar("KS_Object", "INSERT INTO event (description) VALUES (@p0) RETURNING id", "Order shipped " + tag);
            string file = Path.Combine(Path.GetTempPath(), "orders-" + tag + ".csv");
            File.WriteAllText(file, "order,amount\n42,99.50\n");
            // The event_file row links to the event through section_id and stores the full path;
            // the pending e-mail asks for the event's files, so this CSV should be attached.
            Scalar("KS_Object", "INSERT INTO event_file (section_id, filename, description) VALUES (@p0, @p1, 'Orders') RETURNING id", eventId, file);
            string subject = "Order 42 shipped " + tag;
            int id = PendingEmail(eventId, account, subject, files: true);

            Send(id);

            MimeMessage message = Received(subject);
            Assert.NotNull(message);
            Assert.Equal("buyer@example.test", message.To.Mailboxes.Single().Address);
            Assert.Equal("alerts@example.test", message.From.Mailboxes.Single().Address);
            Assert.Equal("replies@example.test", message.ReplyTo.Mailboxes.Single().Address);
            Assert.Equal("KS Service", message.Headers[HeaderId.XMailer]);
            Assert.Contains("<p>Order <b>42</b> of ACME has shipped.</p>", message.HtmlBody);
            // Single requires exactly one attachment; its content is decoded from its transfer
            // encoding and then compared with the text written above.
            MimePart attachment = message.Attachments.OfType<MimePart>().Single();
            Assert.Equal("orders-" + tag + ".csv", attachment.FileName);
            using (var content = new MemoryStream())
            {
                attachment.Content.DecodeTo(content);
                Assert.Equal("order,amount\n42,99.50\n", System.Text.Encoding.UTF8.GetString(content.ToArray()));
            }

            // One attempt, marked complete, with status 0 and description "Success".
            Assert.Equal(Tuple.Create(true, 0, "Success", 1), Row(id));
            // The sent list for today's date range shows the e-mail with its subject, and the
            // pending list for 5 no longer holds it.
            Assert.Contains(new EmailDAO(null).GetSentEmails(1, DateTime.Today, DateTime.Today), e => e.Id == id && e.Subject == subject);
            Assert.DoesNotContain(new EmailDAO(null).GetListOfEmails(5), e => e.Id == id);
        }

        [Fact]
        public void FailedSends_AreRecordedWithTheirError_AndRetriedWhileAttemptsRemain()
        {
            string tag = Tag();
            int eventId = (int)Scalar("KS_Object", "INSERT INTO event (description) VALUES (@p0) RETURNING id", "Order shipped " + tag);
            // Nothing listens on the server's port; the event names no account; Office 365 (an OAuth2
            // account: the portal's Default) goes through Microsoft Graph, which is not reachable from here (the account is inactive,
            // which sending does not look at, so the service's token refresh leaves it alone).
            int refused = PendingEmail(eventId, SendingAccount(tag, "Global", "127.0.0.1", ClosedPort()), "Refused " + tag, files: false);
            // Account id -1 names no account, so the e-mail is expected to fail with the fixed
            // no-account description.
            int noAccount = PendingEmail(eventId, -1, "No account " + tag, files: false);
            int office365 = PendingEmail(eventId, SendingAccount(tag, "Default", "smtp.office365.com", 587, active: false), "Office 365 " + tag, files: false);

            // All three e-mails go through one call, so one failure is expected not to stop the
            // others from being recorded.
            Send(refused, noAccount, office365);

            Tuple<bool, int, string, int> row = Row(refused);
            Assert.False(row.Item1);
            // A refused connection gives a non-zero status, a description containing "refused" and
            // one attempt.
            Assert.NotEqual(0, row.Item2);
            Assert.Contains("refused", row.Item3, StringComparison.OrdinalIgnoreCase);
            Assert.Equal(1, row.Item4);
            // The status equals the HResult of a plain Exception, so the no-account case is
            // expected to be recorded with that generic code.
            Assert.Equal(Tuple.Create(false, new Exception().HResult, "No sender email account is configured on the event.", 1), Row(noAccount));
            // The Graph send finishes on its own task.
            for (int i = 0; i < 50 && Row(office365).Item4 == 0; i++) Thread.Sleep(100);
            // The Graph failure is recorded with the same generic code and the Graph client's
            // error text as its description.
            Assert.Equal(Tuple.Create(false, new Exception().HResult, "Code: generalException\nMessage: An error occurred sending the request.", 1), Row(office365));

            var dao = new EmailDAO(null);
            // The error list for today must include the refused and no-account e-mails; the Office
            // 365 one is not checked here.
            List<int> errors = dao.GetErrorEmails(1, DateTime.Today, DateTime.Today).Select(e => e.Id).ToList();
            Assert.Contains(refused, errors);
            Assert.Contains(noAccount, errors);
            // After one failed attempt, the refused e-mail is gone from the list for 1 but is
            // still in the list for 2, which is the retry the test name refers to.
            Assert.DoesNotContain(dao.GetListOfEmails(1), e => e.Id == refused);
            Assert.Contains(dao.GetListOfEmails(2), e => e.Id == refused);
        }

        /// <summary>Mailboxes of earlier runs would read this run's replies: they are read no more.</summary>
        private static void RetireMailboxes()
        {
            // Matches every earlier test mailbox by its "ERS test " description prefix; the
            // returned id is ignored.
            Scalar("KS_Object", "UPDATE email SET popload = false WHERE description LIKE 'ERS test %' AND popload RETURNING id");
        }

        private static int Mailbox(string tag, string mailType, int? serverType, int port)
        {
            // popload true makes the response module read the account and popdelete true makes it
            // remove read messages; the password is stored through KSCrypt.EncryptEmailPassword,
            // and the port as text.
            return (int)Scalar("KS_Object", "INSERT INTO email (description, mail_type, smtpservertype, loginname, password, popservername, popport, popload, popdelete, popcycle, popkeep, active) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, '127.0.0.1', @p5, true, true, 0, 0, true) RETURNING id",
                "ERS test " + tag, mailType, serverType, MailUser, KSCrypt.EncryptEmailPassword(MailPassword), port.ToString());
        }

        private static void ReadMailboxes()
        {
            // The attachment folder from the configuration is created first, because the reply
            // test opens the saved attachment through the path stored in the inbox row.
            Directory.CreateDirectory(ConfigurationManager.AppSettings["ERSAttachmentPath"]);
            // Runs a single pass of the response module over all accounts with popload set.
            ERSModule.getInstance((int)ModuleType.ERS, new KSModule.LicenseValidator(KSLogger.KSLoggerFactory.getInstance().getKSLogger("ERS"))).invokeOperation(CancellationToken.None);
        }

        private static ImapClient Imap()
        {
            var imap = new ImapClient();
            // A plain connection without TLS, logged in with the same credentials given to the
            // test mailboxes.
            imap.Connect("127.0.0.1", ImapPort, MailKit.Security.SecureSocketOptions.None);
            imap.Authenticate(MailUser, MailPassword);
            return imap;
        }

        [Fact]
        public void ReplyInTheMailbox_BecomesAnInboxRow_ShownInTheResponseMonitor_AndGoesToTrash()
        {
            string tag = Tag();
            string subject = "Re: Order 42 shipped " + tag;
            var reply = new MimeMessage();
            reply.From.Add(new MailboxAddress("Buyer", "buyer@example.test"));
            reply.To.Add(new MailboxAddress("Alerts", "alerts@example.test"));
            reply.Subject = subject;
            var body = new BodyBuilder { TextBody = "Thanks, received.\r\nRef: 42\r\n" };
            body.Attachments.Add("signed-" + tag + ".txt", System.Text.Encoding.UTF8.GetBytes("signed"));
            reply.Body = body.ToMessageBody();
            // Earlier runs' mailboxes are retired before the messages are appended, so that no
            // other account reads this run's replies and moves them to Trash.
            RetireMailboxes();
            // A reply without attachments as well.
            var plain = new MimeMessage();
            plain.From.Add(new MailboxAddress("Buyer", "buyer@example.test"));
            plain.Subject = "Re: plain " + tag;
            plain.Body = new TextPart("plain") { Text = "ok" };
            using (ImapClient imap = Imap())
            {
                // The replies are put directly into the INBOX over IMAP, not sent through SMTP.
                imap.Inbox.Append(reply);
                imap.Inbox.Append(plain);
                imap.Disconnect(true);
            }
            // The account is added only after both messages are in place, so the single read below
            // sees them.
            int account = Mailbox(tag, "Global", null, ImapPort);

            ReadMailboxes();

            using (var con = new SqlConnection(ConfigurationManager.ConnectionStrings["KS_Inbox"].ConnectionString))
            {
                con.Open();
                var cmd = new SqlCommand("SELECT email_account_id, from_root, message, attachment_count, attachment_names, attachment_files, posted FROM inbox WHERE subject = @s", con);
                cmd.Parameters.AddWithValue("@s", subject);
                using (var row = cmd.ExecuteReader())
                {
                    Assert.True(row.Read());
                    // Expects the new account's id, the sender's bare address, the body text, one
                    // attachment with its name, a stored file holding "signed", posted false, and
                    // exactly one row.
                    Assert.Equal(account, row.GetInt32(0));
                    Assert.Equal("buyer@example.test", row.GetString(1));
                    Assert.Contains("Ref: 42", row.GetString(2));
                    Assert.Equal(1, row.GetInt32(3));
                    Assert.Equal("signed-" + tag + ".txt", row.GetString(4));
                    Assert.Equal("signed", File.ReadAllText(row.GetString(5)));
                    Assert.False(row.GetBoolean(6));
                    Assert.False(row.Read());
                }
            }
            // The reply without attachments is also stored, with an attachment count of 0.
            Assert.Equal(0, (int)Scalar("KS_Inbox", "SELECT attachment_count FROM inbox WHERE subject = @p0", "Re: plain " + tag));
            var monitor = new KSEmailResponseDAO(null);
            // The "checked" view lists this account with at least one message, and the "received"
            // view lists the reply by subject.
            Assert.Contains(monitor.GetEmailResponses("checked", DateTime.Today, DateTime.Today, "1"), r => r.EmailAccountDescription == "ERS test " + tag && r.Messages >= 1);
            Assert.Contains(monitor.GetEmailResponses("received", DateTime.Today, DateTime.Today, "1"), r => r.Subject == subject);

            // PopDelete: the message left the inbox for the Trash folder.
            using (ImapClient imap = Imap())
            {
                imap.Inbox.Open(FolderAccess.ReadOnly);
                Assert.Empty(imap.Inbox.Search(MailKit.Search.SearchQuery.SubjectContains(tag)));
                IMailFolder trash = imap.GetFolder("Trash");
                trash.Open(FolderAccess.ReadOnly);
                // Both tagged messages, the one with an attachment and the plain one, are expected
                // in Trash and neither in the inbox.
                Assert.Equal(2, trash.Search(MailKit.Search.SearchQuery.SubjectContains(tag)).Count);
                imap.Disconnect(true);
            }
        }

        [Fact]
        public void UnreachableMailboxes_AreCheckedWithTheirError()
        {
            string tag = Tag();
            RetireMailboxes();
            // Nothing listens on this port, so the IMAP check is expected to fail with a "refused"
            // error.
            Mailbox(tag + " IMAP", "Global", null, ClosedPort());
            // An Office 365 mailbox (an OAuth2 account: the portal's Default) is read through Microsoft Graph.
            Mailbox(tag + " Office 365", "Default", 1, ImapPort);

            ReadMailboxes();

            var errors = new KSEmailResponseDAO(null).GetEmailResponses("error", DateTime.Today, DateTime.Today, "1");
            KSEmailResponse imapCheck = errors.Single(r => r.EmailAccountDescription == "ERS test " + tag + " IMAP");
            Assert.NotEqual(0, imapCheck.Error);
            Assert.Contains("refused", imapCheck.ErrorMessage, StringComparison.OrdinalIgnoreCase);
            KSEmailResponse graphCheck = errors.Single(r => r.EmailAccountDescription == "ERS test " + tag + " Office 365");
            // The Graph mailbox is recorded with the HResult of AggregateException and the Graph
            // client's error text.
            Assert.Equal(new AggregateException().HResult, graphCheck.Error);
            Assert.Equal("Code: generalException\nMessage: An error occurred sending the request.", graphCheck.ErrorMessage);
            // Neither failing account should leave a row in the inbox table; count(*) comes back
            // as a long.
            Assert.Equal(0, (long)Scalar("KS_Inbox", "SELECT count(*) FROM inbox WHERE email_account LIKE @p0", "ERS test " + tag + "%"));
        }

        /// <summary>An Office 365 mailbox whose token is due; its row (access token, refresh token,
        /// valid) as the service's refresh (AccessTokenValidator) has written it when it returns.</summary>
        private static Tuple<string, string, bool> RefreshToken(string tag, string tokenUrl)
        {
            // expires_on is one minute in the past, so the token is due; client id, secret and
            // tenant are stored encrypted, as the refresh expects to read them.
            int id = (int)Scalar("KS_Object", "INSERT INTO email (description, mail_type, loginname, smtpservername, client_id, client_secret, tenant_id, access_token, refresh_token, expires_on, is_credential_valid, active) " +
                "VALUES (@p0, 'Default', 'alerts@example.test', 'smtp.office365.com', @p1, @p2, @p3, 'old', 'refresh-1', @p4, true, true) RETURNING id",
                "Token test " + tag, KSCrypt.EncryptEmailPassword("client-1"), KSCrypt.EncryptEmailPassword("secret-1"), KSCrypt.EncryptEmailPassword("tenant-1"), DateTime.UtcNow.AddMinutes(-1));
            // Points the refresh at the given URL by changing the setting in memory for this
            // process.
            ConfigurationManager.AppSettings["OFFICE365AccessTokenURL"] = tokenUrl;
            // The refresh runs to completion before the row is read back.
            new KSClientDAO.AccessTokenValidator(KSLogger.KSLoggerFactory.getInstance().getKSLogger("Email")).RefreshAccessTokenEmailOAuth2();
            using (var con = new SqlConnection(ConfigurationManager.ConnectionStrings["KS_Object"].ConnectionString))
            {
                con.Open();
                using (var row = new SqlCommand("SELECT access_token, refresh_token, is_credential_valid FROM email WHERE id = " + id, con).ExecuteReader())
                {
                    row.Read();
                    return Tuple.Create(row.GetString(0), row.GetString(1), row.GetBoolean(2));
                }
            }
        }

        [Fact]
        public void DueMailboxToken_IsRefreshedAtTheTokenServer_AndAnUnreachableServerMarksTheAccountInvalid()
        {
            int port = ClosedPort();
            var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            string request = null;
            // Every due account of the database asks; this one's request is kept.
            new Thread(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws HttpListenerException once the listener is stopped, which
                    // ends the thread.
                    try { context = server.GetContext(); } catch (HttpListenerException) { return; }
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // Other due accounts in the database also send requests, so only the body
                    // carrying this account's refresh token is kept.
                    if (body.Contains("refresh-1")) request = body;
                    // Every request gets the same token response, whichever account sent it.
                    byte[] answer = System.Text.Encoding.UTF8.GetBytes("{\"access_token\":\"new\",\"refresh_token\":\"refresh-2\",\"expires_in\":3600}");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();

            // A reachable server yields the new access and refresh tokens, and the account stays
            // valid.
            Assert.Equal(Tuple.Create("new", "refresh-2", true), RefreshToken(Tag(), "http://127.0.0.1:" + port + "/token"));
            server.Stop();
            // The form body sent must carry the old refresh token and the refresh_token grant
            // type.
            Assert.Contains("refresh_token=refresh-1", request);
            Assert.Contains("grant_type=refresh_token", request);

            // Nothing answers: the tokens are kept and the account is no longer valid.
            Assert.Equal(Tuple.Create("old", "refresh-1", false), RefreshToken(Tag(), "http://127.0.0.1:" + ClosedPort() + "/token"));
        }
    }
}
