/*
 * Tests the monitor screens end to end. Rows are written into KS_Object with plain SQL or with the
 * DAO calls the engine and delivery modules use. They are then read back through the monitor
 * routes filtered to today's date and moved between states with the retry, update and delete
 * routes. Lifecycle is the shared script for the delivery kinds, with a fixed order of steps
 * because each check depends on the state the previous step left. Several tests insert users and
 * access grants to check that lists hide rows of applications or mailboxes the user may not reach.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using KSDAO;
using MitaVel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The monitor through the running Web API, over rows written the way the engine and the
    /// delivery modules write them (their DAO calls) and the designer's run now.
    /// </summary>
    [Collection("WebApi")]
    public class MonitorTests
    {
        private readonly WebApiFixture _api;
        private readonly string _token;
        /// <summary>
        /// Used as both start and end date, so every list covers the current local day only; it is
        /// computed once, when the class is first used.
        /// </summary>
        private static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");
        /// <summary>
        /// The user sent by default is id 1, the admin, which the access tests compare against
        /// restricted users.
        /// </summary>
        private static readonly JObject Admin = new JObject { ["id"] = 1, ["username"] = "admin" };

        public MonitorTests(WebApiFixture api)
        {
            _api = api;
            _token = (string)new WebApiTests(api).SignIn()["access_token"];
        }

        // ---- calls ------------------------------------------------------------------------------

        private string Send(HttpMethod method, string route, JToken body = null, string userIdHeader = null)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(method, _api.BaseUrl + route);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                // Only the e-mail response and scheduler routes use the userId header; the list
                // routes take the user in the body instead.
                if (userIdHeader != null) request.Headers.Add("userId", userIdHeader);
                if (body != null) request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
                HttpResponseMessage response = client.SendAsync(request).Result;
                string text = response.Content.ReadAsStringAsync().Result;
                Assert.True(response.StatusCode == HttpStatusCode.OK, route + ": " + response.StatusCode + " " + text);
                return text;
            }
        }

        /// <summary>A list of today's rows (POST with the user in the body, dates in the query).</summary>
        private JArray List(string route, string query = "", JObject user = null)
        {
            // The extra query text is appended after the dates, so it has to start with "&"; the
            // user defaults to the admin.
            return JArray.Parse(Send(HttpMethod.Post, route + "?startDate=" + Today + "&endDate=" + Today + query, user ?? Admin));
        }

        private static JObject Row(JArray list, int id)
        {
            // SingleOrDefault gives null when the id is absent and throws if it shows twice, so a
            // list holding one row twice fails the test.
            return list.Cast<JObject>().SingleOrDefault(r => (int)F(r, "id") == id);
        }

        /// <summary>A field of a listed row, whatever the case its model serializes it in.</summary>
        private static JToken F(JToken row, string name)
        {
            // OrdinalIgnoreCase matches "id", "Id" and "ID" alike; a missing field gives null.
            return ((JObject)row).GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        private int Retry(KSEntity.MonitorTypes type, int id)
        {
            // monitorType selects which kind of row is retried; the route answers with a count,
            // which the tests expect to be 1.
            var body = new JObject { ["objectType"] = new JObject { ["monitorType"] = (int)type }, ["user"] = Admin, ["monitorRowId"] = id };
            return int.Parse(Send(HttpMethod.Post, "monitor/retryMonitorRow", body));
        }

        private int Update(KSEntity.MonitorTypes type, JObject row)
        {
            // The row object is sent as given, carrying the id that callers set and just the
            // fields the test changes.
            var body = new JObject { ["objectType"] = new JObject { ["monitorType"] = (int)type }, ["user"] = Admin, ["monitorRow"] = row };
            return int.Parse(Send(HttpMethod.Post, "monitor/updateMonitorRow", body));
        }

        private int Delete(string route, int id)
        {
            // idsToDelete is a string, holding one id here.
            return int.Parse(Send(HttpMethod.Post, route, new JObject { ["idsToDelete"] = id.ToString() }));
        }

        // ---- rows as their writers leave them -----------------------------------------------------

        private static SqlConnection Open()
        {
            // The caller owns the open connection and disposes it with using.
            var con = new SqlConnection(ConfigurationManager.ConnectionStrings["KS_Object"].ConnectionString);
            con.Open();
            return con;
        }

        private static int NewEvent(string description)
        {
            using (SqlConnection con = Open())
            {
                var cmd = new SqlCommand("INSERT INTO event (description, priority) VALUES (@d, 4) RETURNING id", con);
                cmd.Parameters.Add("@d", SqlDbType.NVarChar).Value = description;
                return (int)cmd.ExecuteScalar();
            }
        }

        /// <summary>A pending run of the event: the designer's run now.</summary>
        private int RunNow(int eventId)
        {
            // Section 500 with sectionId set to the event asks for a run of that event; the route
            // answers with the new run's id as text.
            var run = new JObject { ["section"] = 500, ["sectionId"] = eventId, ["priority"] = 4, ["description"] = "run now", ["Created_User"] = "admin" };
            string runId = Send(HttpMethod.Post, "appEvents/runNow", run);
            using (SqlConnection con = Open())
            {
                // The highest out_sql id for the event is taken as the run just made, and it must
                // equal the route's answer.
                int id = (int)new SqlCommand("SELECT max(id) FROM out_sql WHERE section_id = " + eventId, con).ExecuteScalar();
                Assert.Equal(id.ToString(), runId);
                return id;
            }
        }

        private static Package NewPackage(int eventId, string subject, int applicationId = 0)
        {
            // The message wraps HTML in BEGIN and END markers; the lists later show it as
            // "<b>Hello</b> there", without them.
            var package = new Package
            {
                isNew = true, Section = 500, SectionID = eventId, Application = new KS_Application { Id = applicationId, Text = "Monitor app" },
                Event = "Monitor event", Subject = subject, Message = "{BEGIN*HTML}<b>Hello</b> there{END*HTML}", SMS_Message = "sms text",
                Webcast_Subject = "web subject", Webcast_Message = "web message", CreatedBy = "DB", ModifiedBy = "DB"
            };
            // SaveUpdatePackage fills in package.Id, which is then checked to be positive.
            new PackageDAO(null).SaveUpdatePackage(package);
            Assert.True(package.Id > 0);
            return package;
        }

        // ---- the jobs -----------------------------------------------------------------------------

        [Fact]
        public void ApplicationEvents_RunsListedByState_ErrorRetried_Deleted_PackagesTriggered()
        {
            int eventId = NewEvent("Monitor event " + Guid.NewGuid().ToString("N").Substring(0, 6));
            // Three runs of the same event start out pending; two of them are then moved on by the
            // DAO calls below.
            int pending = RunNow(eventId), failed = RunNow(eventId), done = RunNow(eventId);
            var scheduler = new SchedulerDAO(null);
            // An incomplete run with a non-zero status moves to the error list and leaves the
            // pending one.
            scheduler.UpdateEventDetails(new Event { ID = failed, SectionID = eventId, Complete = false, Status = 42, SendAttempts = 3, Description = "query failed", Changed_User = "DB" });
            // Complete with status 0 and a runtime of 3 puts the run in the checked list, where
            // the runtime is shown.
            scheduler.UpdateEventDetails(new Event { ID = done, SectionID = eventId, Complete = true, Status = 0, SendAttempts = 1, Runtime = 3, Description = "Success", Changed_User = "DB" });
            Package package = NewPackage(eventId, "Triggered subject");

            JArray pendingList = List("applicationEvents/getPendingApplicationEvents");
            Assert.NotNull(Row(pendingList, pending));
            Assert.Null(Row(pendingList, failed));
            JObject error = Row(List("applicationEvents/getErrorApplicationEvents"), failed);
            Assert.Equal(42, (int)F(error, "status"));
            Assert.Equal("query failed", (string)F(error, "errorMessage"));
            JObject check = Row(List("applicationEvents/getCheckedApplicationEvents"), done);
            Assert.Equal(3, (int)F(check, "runTime"));
            // The triggered list is keyed by package id, and the package's subject and message
            // appear nested under AppEventPackage.
            JObject triggered = Row(List("applicationEvents/getTriggeredApplicationEvents"), package.Id);
            Assert.Equal("Triggered subject", (string)F(F(triggered, "AppEventPackage"), "subject"));
            Assert.Equal("<b>Hello</b> there", (string)F(F(triggered, "AppEventPackage"), "message"));

            // The error row back to pending; a pending row marked complete on the monitor is checked.
            Assert.Equal(1, Retry(KSEntity.MonitorTypes.EVENT, failed));
            Assert.NotNull(Row(List("applicationEvents/getPendingApplicationEvents"), failed));
            Assert.Null(Row(List("applicationEvents/getErrorApplicationEvents"), failed));

            // Marking a pending row complete through update moves it to the checked list.
            Assert.Equal(1, Update(KSEntity.MonitorTypes.EVENT, new JObject { ["ID"] = failed, ["complete"] = true }));
            Assert.NotNull(Row(List("applicationEvents/getCheckedApplicationEvents"), failed));

            // Only the pending run is deleted; the other runs stay.
            Assert.Equal(1, Delete("applicationEvents/deleteApplicationEventsRecords", pending));
            Assert.Null(Row(List("applicationEvents/getPendingApplicationEvents"), pending));
        }

        /// <summary>
        /// One deliverable row through the monitor: pending as written, in error after its module's
        /// failed attempt, edited there, retried (back to pending), done after a good attempt,
        /// deleted.
        /// </summary>
        private void Lifecycle(KSEntity.MonitorTypes type, int id, Func<string, JArray> list, Action fail, Action succeed,
                               JObject edit, Func<JObject, bool> showsEdit, Func<int> delete)
        {
            Assert.True(id > 0);
            Assert.NotNull(Row(list("pending"), id));
            Assert.Null(Row(list("error"), id));

            fail();
            Assert.Null(Row(list("pending"), id));
            Assert.NotNull(Row(list("error"), id));

            // The id goes into the edit here, so each test's edit object needs only the changed
            // fields.
            edit["id"] = id;
            Assert.Equal(1, Update(type, edit));
            // The check runs on the error list, because the edit keeps the row incomplete; the
            // message shows the row as listed.
            Assert.True(showsEdit(Row(list("error"), id)), "the edit is not shown: " + Row(list("error"), id));

            Assert.Equal(1, Retry(type, id));
            Assert.NotNull(Row(list("pending"), id));
            Assert.Null(Row(list("error"), id));

            // The row must be pending again before the success call, or it would not move to done.
            succeed();
            Assert.NotNull(Row(list("done"), id));
            Assert.Null(Row(list("pending"), id));

            Assert.Equal(1, delete());
            Assert.Null(Row(list("done"), id));
        }

        private Func<string, JArray> Lists(string pending, string done, string error)
        {
            // Any state other than "pending" or "done" maps to the error list.
            return state => List(state == "pending" ? pending : state == "done" ? done : error);
        }

        [Fact]
        public void EmailDelivery_RowOfThePackage_FailsIsEditedRetriedSentDeleted()
        {
            Package package = NewPackage(NewEvent("Monitor e-mail"), "Mail subject");
            var dao = new EmailDAO(null);
            var email = new Email { IsNew = true, Section = 500, Section_Id = package.SectionID, Package_Id = package.Id, Address = "someone@example.invalid", SMTPFromName = "reply@example.invalid", CreatedBy = "DB", ModifiedBy = "DB", CreateDate = DateTime.Now };
            int id = dao.SaveUpdateEmail(email);
            // The pending e-mail takes its subject and message from the package, and its reply
            // address from the SMTPFromName saved on the row.
            JObject listed = Row(List("emailDelivery/getPendingEmails"), id);
            Assert.Equal("Mail subject", (string)F(listed, "subject"));
            Assert.Equal("<b>Hello</b> there", (string)F(listed, "messageText"));
            Assert.Equal("reply@example.invalid", (string)F(listed, "emailReplyAddress"));

            // Failing sets status -1 with one attempt and the error text; success sets status 0.
            // The edit keeps complete false, so the check expects the new address beside the
            // unchanged error message.
            Lifecycle(KSEntity.MonitorTypes.EMAIL, id, Lists("emailDelivery/getPendingEmails", "emailDelivery/getSentEmails", "emailDelivery/getErrorEmails"),
                () => { email.Status = -1; email.SendAttempts = 1; dao.UpdateEmailStatus(email, "Invalid Email Address"); },
                () => { email.Status = 0; dao.UpdateEmailStatus(email, "Success"); },
                new JObject { ["address"] = "fixed@example.invalid", ["complete"] = false },
                row => (string)F(row, "address") == "fixed@example.invalid" && (string)F(row, "errorMessage") == "Invalid Email Address",
                () => Delete("emailDelivery/deleteEmailDeliveryRecords", id));
        }

        [Fact]
        public void SmsDelivery_RowOfThePackage_FailsIsEditedRetriedSentDeleted()
        {
            Package package = NewPackage(NewEvent("Monitor SMS"), "SMS subject");
            var dao = new SMSDAO(null);
            var sms = new SMS { IsNew = true, Section = 500, SectionId = package.SectionID, PackageId = package.Id, Number = "+15550100", SenderNumber = "+15550199", CreatedBy = "DB", ModifiedBy = "DB" };
            int id = dao.SaveUpdateSMS(sms);
            // The SMS text comes from the package's SMS_Message.
            Assert.Equal("sms text", (string)F(Row(List("smsDelivery/getPendingSMS"), id), "SMSMessage"));

            // The edit changes both the number and the message text, and the check reads both back
            // from the error list.
            Lifecycle(KSEntity.MonitorTypes.SMS, id, Lists("smsDelivery/getPendingSMS", "smsDelivery/getSentSMS", "smsDelivery/getErrorSMS"),
                () => { sms.Status = -2147467259; sms.SendAttempts = 1; dao.UpdateSMSStatus(sms, "The service is unreachable"); },
                () => { sms.Status = 0; dao.UpdateSMSStatus(sms, "Success"); },
                new JObject { ["Number"] = "+15550111", ["SMSMessage"] = "edited text", ["Complete"] = false },
                row => (string)F(row, "Number") == "+15550111" && (string)F(row, "SMSMessage") == "edited text",
                () => Delete("smsDelivery/deleteSMSDeliveryRecords", id));
        }

        [Fact]
        public void WebcastDelivery_RowOfThePackage_FailsIsEditedRetriedPublishedDeleted()
        {
            Package package = NewPackage(NewEvent("Monitor webcast"), "Webcast subject");
            var dao = new WebcasterDAO(null);
            var webcast = new KSOutWebcast { IsNew = true, Section = 500, Section_Id = package.SectionID, Package_Id = package.Id, WebcastName = "monitor-page", Webcast_Id = 1, Expiry_Date = DateTime.Now.AddDays(7), CreateDate = DateTime.Now, CreatedBy = "DB", ModifiedBy = "DB" };
            int id = dao.SaveUpdateWebcast(webcast);
            // The webcast subject appears nested under WebCastPackage, taken from the package's
            // Webcast_Subject.
            Assert.Equal("web subject", (string)F(F(Row(List("webcastDelivery/getPendingWebcast"), id), "WebCastPackage"), "Webcast_Subject"));

            // For webcasts the error text travels in Description and is saved through
            // UpdateWebastStatus, rather than being passed as an argument.
            Lifecycle(KSEntity.MonitorTypes.WEBCAST, id, Lists("webcastDelivery/getPendingWebcast", "webcastDelivery/getSentWebcast", "webcastDelivery/getErrorWebcast"),
                () => { webcast.Status = -1; webcast.Description = "The template is invalid."; webcast.SendAttempts = 1; dao.UpdateWebastStatus(webcast); },
                () => { webcast.Status = 0; webcast.Description = "Success"; dao.UpdateWebastStatus(webcast); },
                new JObject { ["WebcastName"] = "renamed-page", ["complete"] = false },
                row => (string)F(row, "WebcastName") == "renamed-page" && (string)F(row, "Description") == "The template is invalid.",
                () => Delete("webcastDelivery/deleteWebcastDeliveryRecords", id));
        }

        [Fact]
        public void FileDelivery_CopyOfThePackage_FailsIsEditedRetriedCopiedDeleted()
        {
            Package package = NewPackage(NewEvent("Monitor copy"), "Copy subject");
            var dao = new CopyDAO(null);
            var copy = new CopyFile { IsNew = true, Section = 500, Section_Id = package.SectionID, Package_Id = package.Id, Location = "/tmp/ks-monitor-copy", Copy_Type = "Folder", CreatedBy = "DB", ModifiedBy = "DB", CreateDate = DateTime.Now };
            int id = dao.SaveUpdateCopyFileDetails(copy);

            // File copies have one list route filtered by status: "done" is sent as "completed",
            // and "pending" and "error" pass through as they are. Each DAO update must report one
            // row changed.
            Lifecycle(KSEntity.MonitorTypes.FILE_COPY, id, state => List("fileDelivery/getFileDeliveryByStatus", "&status=" + (state == "done" ? "completed" : state)),
                () => { copy.Status = (int)KSEnum.FileProcessingState.Failed; copy.Description = "Access denied"; copy.SendAttempts = 1; copy.ModifiedDate = DateTime.Now; Assert.Equal(1, dao.UpdateCopyFileStatus(copy)); },
                () => { copy.Status = (int)KSEnum.FileProcessingState.Complete; copy.Complete = true; copy.Description = "Success"; Assert.Equal(1, dao.UpdateCopyFileStatus(copy)); },
                new JObject { ["Location"] = "/tmp/ks-monitor-other", ["Overwrite"] = true, ["Copy_Type"] = "Folder", ["Complete"] = false },
                row => (string)F(row, "Location") == "/tmp/ks-monitor-other" && (bool)F(row, "Overwrite"),
                () => int.Parse(Send(HttpMethod.Post, "fileDelivery/deleteFileDeliveryRecords", new JArray(new JObject { ["Id"] = id }))));
        }

        [Fact]
        public void ReportGeneration_ReportOfThePackage_FailsIsEditedRetriedGeneratedDeleted()
        {
            Package package = NewPackage(NewEvent("Monitor report"), "Report subject");
            // CreateOutReport returns no id here, so the row is found next as the highest
            // out_reports id for the package.
            new KSDBDAO(null).CreateOutReport(new KSOutReport
            {
                IsComplete = false, Status = 0, Description = "", Section = 500, Section_Id = package.SectionID, Package_Id = package.Id, Report_Id = 0,
                PrintFileType = 1, PrintFileName = "/var/lib/ks/reports/monitor.pdf", DatabaseType = 0, ReportParameters = "",
                CreateDate = DateTime.Now, ModifiedDate = DateTime.Now, CreatedBy = "DB", ModifiedBy = "DB", Created_version = "", Modified_version = ""
            });
            int id;
            using (SqlConnection con = Open())
                id = (int)new SqlCommand("SELECT max(id) FROM out_reports WHERE package_id = " + package.Id, con).ExecuteScalar();
            var dao = new ReportDAO(null);
            var report = new KSOutReport { Id = id };

            Lifecycle(KSEntity.MonitorTypes.REPORT, id, Lists("reportGeneration/getPendingReportGeneration", "reportGeneration/getCompletedReportGeneration", "reportGeneration/getErrorReportGeneration"),
                () => { report.Status = -1; report.Description = "The report failed"; report.SendAttempts = 1; dao.UpdateReportStatus(report); },
                () => { report.Status = 0; report.Description = "Success"; dao.UpdateReportStatus(report); },
                new JObject { ["OutputFilename"] = "/var/lib/ks/reports/renamed.pdf", ["Complete"] = false },
                row => (string)F(row, "OutputFilename") == "/var/lib/ks/reports/renamed.pdf" && (string)F(row, "Error") == "-1",
                () => Delete("reportGeneration/deleteReportGenerationRecords", id));
        }

        [Fact]
        public void ActionsTaken_ActionOfThePackage_FailsIsEditedRetriedRunDeleted()
        {
            Package package = NewPackage(NewEvent("Monitor action"), "Action subject");
            var dao = new ActionDAO(null);
            var action = new KSOutAction
            {
                IsNew = true, Section = 500, EventID = package.SectionID, PackageID = package.Id, TypeDescription = "Create File",
                CreateFileSpec = "/tmp/ks-monitor-action.txt", CreateFileData = "data", CreatedBy = "DB", ModifiedBy = "DB", Created_version = "", Modified_version = ""
            };
            // SaveUpdateOutAction fills in action.Id.
            dao.SaveUpdateOutAction(action);
            int id = action.Id;

            Lifecycle(KSEntity.MonitorTypes.ACTION, id, Lists("actionsTaken/getPendingActionsTaken", "actionsTaken/getCompletedActionsTaken", "actionsTaken/getErrorActionsTaken"),
                () => dao.UpdateActionStatus(new KSActionTask { ActionId = id, IsErrorOut = true, ProcessStatus = "-1", ErrorMessage = "Cannot write the file", Attempts = 1 }),
                () => dao.UpdateActionStatus(new KSActionTask { ActionId = id, Attempts = 1 }),
                new JObject { ["CreateFile"] = new JObject { ["Text"] = "/tmp/ks-monitor-other.txt" }, ["SubmitSQL"] = new JObject() },
                row => (string)F(F(row, "CreateFile"), "Text") == "/tmp/ks-monitor-other.txt" && (string)F(row, "Description") == "Cannot write the file",
                () => Delete("actionsTaken/deleteActionsTakenRecords", id));
        }

        [Fact]
        public void Lists_LeaveOutRowsOfApplicationsTheUserMayNotReach()
        {
            int application, restricted;
            using (SqlConnection con = Open())
            {
                // An application row gives the package something to belong to, so access to it can
                // be granted or withheld.
                application = (int)new SqlCommand("INSERT INTO appslist (icode, description) VALUES ('0', 'Monitor restricted app') RETURNING id", con).ExecuteScalar();
                // With allapplications false this user sees only the applications granted in
                // admin_access; the username is stored encrypted through WebApiTests.UiEncrypt.
                var insert = new SqlCommand("INSERT INTO admin (username, allapplications) VALUES (@name, false) RETURNING id", con);
                insert.Parameters.Add("@name", SqlDbType.NVarChar).Value = WebApiTests.UiEncrypt("monitor-restricted");
                restricted = (int)insert.ExecuteScalar();
            }
            Package package = NewPackage(NewEvent("Monitor restricted"), "Restricted subject", application);
            int id = new SMSDAO(null).SaveUpdateSMS(new SMS { IsNew = true, Section = 500, SectionId = package.SectionID, PackageId = package.Id, Number = "+15550100", CreatedBy = "DB", ModifiedBy = "DB" });
            var user = new JObject { ["id"] = restricted, ["username"] = "monitor-restricted" };

            Assert.NotNull(Row(List("smsDelivery/getPendingSMS"), id));
            // The same SMS row is visible to the admin but hidden from the restricted user until
            // the grant below.
            Assert.Null(Row(List("smsDelivery/getPendingSMS", "", user), id));
            using (SqlConnection con = Open())
                new SqlCommand("INSERT INTO admin_access (user_id, kind, object_id) VALUES (" + restricted + ", 'application', " + application + ")", con).ExecuteNonQuery();
            Assert.NotNull(Row(List("smsDelivery/getPendingSMS", "", user), id));
        }

        [Fact]
        public void EmailResponses_ChecksAndMessages_ListedByType_Deleted()
        {
            // A random account number keeps this mailbox apart from rows left by earlier runs.
            int account = new Random().Next(100000, 900000);
            var ers = new ERSDAO(null);
            int checkedId = ers.UpsertERSInboxStatus(0, "", "Monitor mailbox", account, "POP3", 2, DateTime.Now, "2018.10.0");
            // A second upsert for the same account answers the same id, so it updates the row
            // instead of adding one.
            Assert.Equal(checkedId, ers.UpsertERSInboxStatus(0, "", "Monitor mailbox", account, "POP3", 1, DateTime.Now, "2018.10.0"));
            // A non-zero code with its message gives the row that the error list shows.
            int errorId = ers.UpsertERSInboxStatus(1004, "Post Table Missing", "Monitor mailbox", account, "POP3", 0, DateTime.Now, "2018.10.0");
            string messageId = Guid.NewGuid().ToString();
            // The columns are added in the order in which Rows.Add below passes its values: the
            // seven strings, then the account id, the received time, posted and created time.
            var inbox = new DataTable();
            foreach (string column in new[] { "message_id", "email_account", "subject", "from_path", "to_names", "message", "attachment_names" })
                inbox.Columns.Add(column, typeof(string));
            inbox.Columns.Add("email_account_id", typeof(int));
            inbox.Columns.Add("received_dt", typeof(DateTime));
            inbox.Columns.Add("posted", typeof(bool));
            inbox.Columns.Add("created_dt", typeof(DateTime));
            inbox.Rows.Add(messageId, "Monitor mailbox", "Re: order 42", "Customer <customer@example.invalid>", "ks@example.invalid", "Yes please", "", account, DateTime.Now, false, DateTime.Now);
            Assert.Equal(1, ers.InsertEmailResponseToInbox(inbox, "inbox", "POP3"));

            // These GET routes take the user from the userId header, "1" here, and the kind of row
            // from type.
            Func<string, JArray> list = type => JArray.Parse(Send(HttpMethod.Get, "emailResponse/getEmailResponses?startDate=" + Today + "&endDate=" + Today + "&type=" + type, null, "1"));
            JObject check = Row(list("checked"), checkedId);
            // Messages shows 1, the count from the latest upsert, not the 2 from the first.
            Assert.Equal(1, (int)F(check, "Messages"));
            Assert.Equal("Monitor mailbox", (string)F(check, "EmailAccountDescription"));
            Assert.Equal("Post Table Missing", (string)F(Row(list("error"), errorId), "ErrorMessage"));
            Assert.Null(Row(list("checked"), errorId));
            // The received message's row id is not known in advance, so it is found by subject,
            // sender and text.
            JObject message = list("received").Cast<JObject>().Single(r => (string)F(r, "Subject") == "Re: order 42" && (string)F(r, "FromPath") == "Customer <customer@example.invalid>" && (string)F(r, "MessageText") == "Yes please");
            int messageRow = (int)F(message, "Id");

            // Deleting the received message leaves the mailbox's error row in place.
            Assert.Equal(1, int.Parse(Send(HttpMethod.Post, "emailResponse/deleteEmailResponses", new JObject { ["idsToDelete"] = messageRow.ToString(), ["type"] = "received" })));
            Assert.Null(Row(list("received"), messageRow));
            Assert.NotNull(Row(list("error"), errorId));
        }

        [Fact]
        public void EmailResponses_OfAMailbox_AreListedOnlyToUsersWhoMayReachIt()
        {
            // Both users have allaccounts false, and only reader gets an 'email' grant for the
            // account below.
            int account = new Random().Next(100000, 900000), reader, other;
            int checkedId = new ERSDAO(null).UpsertERSInboxStatus(0, "", "Private mailbox", account, "IMAP", 1, DateTime.Now, "2018.10.0");
            using (SqlConnection con = Open())
            {
                // A random GUID as username keeps each inserted user distinct.
                Func<int> user = () => (int)new SqlCommand("INSERT INTO admin (username, allaccounts) VALUES ('" + Guid.NewGuid() + "', false) RETURNING id", con).ExecuteScalar();
                reader = user();
                other = user();
                new SqlCommand("INSERT INTO admin_access (user_id, kind, object_id) VALUES (" + reader + ", 'email', " + account + ")", con).ExecuteNonQuery();
            }
            Func<int, JObject> listed = user => Row(JArray.Parse(Send(HttpMethod.Get, "emailResponse/getEmailResponses?startDate=" + Today + "&endDate=" + Today + "&type=checked", null, user.ToString())), checkedId);
            Assert.NotNull(listed(reader));
            Assert.Null(listed(other));
        }

        [Fact]
        public void Scheduler_ListsSchedulesInNextRunOrder_SkippingHolidays()
        {
            DateTime tomorrow = DateTime.Today.AddDays(1), after = DateTime.Today.AddDays(2);
            // Both run on the weekdays of tomorrow and the day after; the earlier one skips holidays.
            char[] days = "0000000".ToCharArray();
            // Flags are indexed by DayOfWeek, with Sunday as 0: if tomorrow is a Tuesday, indices
            // 2 and 3 are set, which gives "0011000".
            days[(int)tomorrow.DayOfWeek] = '1';
            days[(int)after.DayOfWeek] = '1';
            int early, late, holiday;
            using (SqlConnection con = Open())
            {
                Func<string, int> scalar = sql => (int)new SqlCommand(sql, con).ExecuteScalar();
                // The early event runs at six and skips holidays; the late one runs at seven and
                // ignores them.
                early = scalar("INSERT INTO event (description, priority, holidays, schedule_id) VALUES ('skips holidays', 1, true, " +
                               scalar("INSERT INTO schedule (description, frequency, daily_time, days, months) VALUES ('at six', 'Daily', '1900-01-01 06:00', '" + new string(days) + "', '111111111111') RETURNING id") + ") RETURNING id");
                late = scalar("INSERT INTO event (description, priority, holidays, schedule_id) VALUES ('runs on holidays', 1, false, " +
                              scalar("INSERT INTO schedule (description, frequency, daily_time, days, months) VALUES ('at seven', 'Daily', '1900-01-01 07:00', '" + new string(days) + "', '111111111111') RETURNING id") + ") RETURNING id");
            }
            // Tomorrow becomes a holiday, which only the early event has to skip.
            holiday = new HolidayDAO(null).CreateHolidayData(new Holiday { Description = "Monitor test holiday", DayOff_D = tomorrow, Active = true, CreatedBy = "tester" });
            try
            {
                JArray schedules = JArray.Parse(Send(HttpMethod.Get, "sheduler/getSchedulerDetails", null, "1"));
                List<DateTime> next = schedules.Select(s => (DateTime)F(s, "Next_Date")).ToList();
                // The route must already return the schedules in ascending order of Next_Date.
                Assert.Equal(next.OrderBy(d => d), next);
                JObject a = schedules.Cast<JObject>().Single(s => (int)F(s, "SectionId") == late);
                JObject b = schedules.Cast<JObject>().Single(s => (int)F(s, "SectionId") == early);
                // The late event still runs tomorrow at seven, while the early one skips the
                // holiday and runs at six the day after, so the late one is listed first.
                Assert.Equal(tomorrow.AddHours(7), (DateTime)F(a, "Next_Date"));
                Assert.Equal(after.AddHours(6), (DateTime)F(b, "Next_Date"));
                Assert.True(schedules.IndexOf(a) < schedules.IndexOf(b));
            }
            finally
            {
                // The holiday is removed even after a failed assertion, so it cannot shift the
                // next runs in later tests.
                new HolidayDAO(null).DeleteHolidayData(holiday);
            }
        }

        [Fact]
        public void Scheduler_ShowsTheApplicationAndLastCheck_OnlyToUsersWhoMaySeeTheApplication()
        {
            int eventId, restricted;
            using (SqlConnection con = Open())
            {
                Func<string, int> scalar = sql => (int)new SqlCommand(sql, con).ExecuteScalar();
                int application = scalar("INSERT INTO appslist (icode, description) VALUES ('0', 'Scheduled app') RETURNING id");
                restricted = scalar("INSERT INTO admin (username, allapplications) VALUES ('" + Guid.NewGuid() + "', false) RETURNING id");
                // The event belongs to the new application and has a fixed last-checked time, so
                // both fields can be compared exactly.
                eventId = scalar("INSERT INTO event (description, application_id, last_checked, schedule_id) VALUES ('checked daily', " + application + ", '2030-01-02 03:04', " +
                                 scalar("INSERT INTO schedule (description, frequency, daily_time, days, months) VALUES ('at six', 'Daily', '1900-01-01 06:00', '1111111', '111111111111') RETURNING id") + ") RETURNING id");
            }
            // SingleOrDefault gives null when the user may not see the event.
            Func<int, JObject> listed = user => JArray.Parse(Send(HttpMethod.Get, "sheduler/getSchedulerDetails", null, user.ToString())).Cast<JObject>().SingleOrDefault(s => (int)F(s, "SectionId") == eventId);
            JObject row = listed(1);
            // The admin, user 1, sees the application's name and the last-checked time.
            Assert.Equal("Scheduled app", (string)F(row, "ApplicationName"));
            Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 0), (DateTime)F(row, "LastCheckedDate"));
            // A user without allapplications and without a grant gets no row for the event at all.
            Assert.Null(listed(restricted));
        }
    }
}
