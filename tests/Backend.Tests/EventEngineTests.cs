/*
 * Integration tests that run the event engine end to end. Each test creates its own ticket table
 * in the client database and defines an event over it through the Web API's HTTP routes. It then
 * calls the engine's DAOs and executors in this process and checks the rows, packages, messages
 * and module start requests they leave behind. The constructor signs in once, and Post sends the
 * resulting bearer token on every call. TicketTable records each table in _tables so that Dispose
 * can drop it. Within a test the steps must run in order (DefineEvent, PendingRun, RunTrigger,
 * then GenerateDeliverables or EnableModules), because each step reads what the one before stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using ALMELIX;
using KSContracts;
using KSDAO;
using KSLogger;
using MitaVel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using TorroTec;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The event engine (016 ALMELIX, 022 TorroTec) against the product database and a table of the
    /// client database ks_client, with events defined through the running Web API as a user does.
    /// No licence exists here: the DB module stops at its Service_RunEvent check and TriggerExecutor
    /// runs no trigger without Service_DB_Trigger, so a run starts where the module hands its work
    /// on: the pending run and its definition as the module reads them, the query trigger's executor
    /// as TriggerExecutor calls it, then EventExecutor's deliverables and the module's EnableModules.
    /// </summary>
    [Collection("WebApi")]
    public class EventEngineTests : IDisposable
    {
        private const int UsersTop = 3; // the subscriber tree's Users node
        /// <summary>
        /// Client uses this connection string to create, fill, change and drop the test tables.
        /// DefineEvent registers the same server, port, database and account as the event's
        /// connection, so the engine queries the very tables the test writes.
        /// </summary>
        private const string ClientDb = "Server=127.0.0.1;Port=5432;Database=ks_client;User Id=ks;Password=ks";
        private readonly WebApiFixture _api;
        private readonly string _token;
        private readonly int _userId;
        /// <summary>
        /// Passed to the executors and some DAOs; other DAO calls in this class pass null instead.
        /// </summary>
        private readonly IKSLogger logger = KSLoggerFactory.getInstance().getKSLogger("DB");
        /// <summary>
        /// Filled by TicketTable and emptied by Dispose. xUnit builds a new instance for each test,
        /// so each list covers the tables of one test.
        /// </summary>
        private readonly List<string> _tables = new List<string>();

        public EventEngineTests(WebApiFixture api)
        {
            _api = api;
            // The sign-in object carries both the bearer token and the signed-in user's Id, and
            // the monitor queries later filter on that Id.
            JObject token = new WebApiTests(api).SignIn();
            _token = (string)token["access_token"];
            _userId = (int)token["Id"];
        }

        public void Dispose()
        {
            // IF EXISTS lets cleanup succeed after the failing-trigger test, which drops its own
            // table.
            foreach (string table in _tables)
                Client("DROP TABLE IF EXISTS " + table);
        }

        /// <summary>
        /// Sends every Web API call as a JSON POST and blocks on .Result. Callers cast the parsed
        /// body to an id, an object or an array, depending on what each route returns.
        /// </summary>
        private JToken Post(string route, object body)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Post, _api.BaseUrl + route)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
                };
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                HttpResponseMessage response = client.SendAsync(request).Result;
                string text = response.Content.ReadAsStringAsync().Result;
                // Any status other than 200 fails the test, and the message carries the route, the
                // code and the body, so a rejected definition shows the server's reason.
                Assert.True(response.StatusCode == HttpStatusCode.OK, route + ": " + (int)response.StatusCode + " " + text);
                return JToken.Parse(text);
            }
        }

        private static string Unique(string name)
        {
            // Eight hex characters of a new Guid keep names from clashing between runs against the
            // same database; for example, "Helpdesk" becomes "Helpdesk 3f9a0c12".
            return name + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static void Client(string sql)
        {
            // Each statement opens its own connection with no transaction, so it is committed at
            // once and the engine's own connection sees it.
            using (var con = new NpgsqlConnection(ClientDb))
            {
                con.Open();
                new NpgsqlCommand(sql, con).ExecuteNonQuery();
            }
        }

        /// <summary>A table of tickets (id, title, state) in ks_client with the given rows.</summary>
        private string TicketTable(params string[] rows)
        {
            // The random suffix gives every test its own table, so tests never share rows.
            string table = "tickets_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            _tables.Add(table);
            Client("CREATE TABLE " + table + " (id int PRIMARY KEY, title text NOT NULL, state text NOT NULL)");
            // Each row string is placed into VALUES as written, so callers pass SQL literals such
            // as "1, 'Printer jam', 'open'".
            foreach (string row in rows)
                Client("INSERT INTO " + table + " VALUES (" + row + ")");
            return table;
        }

        // ---- an event as the designer defines it ---------------------------------------------------

        /// <summary>Connection to ks_client, application, a query over the table (unique column
        /// "Ticket"; with watchState, the state column's changes watched), a subscriber with e-mail and
        /// SMS at any time, and the event itself; its id.</summary>
        private int DefineEvent(string table, bool watchState, int dependentEvent, params object[] deliverables)
        {
            // The connection is saved first because the application and the query refer to its id.
            // Its properties repeat the client database settings.
            int connectionId = (int)Post("eventDesigner/appEvents/saveConnection", new
            {
                Id = 0, isNew = true, Text = Unique("Tickets db"), DataProvider = "Npgsql", CommandTimeout = 30,
                aliasChar_left = "\"", aliasChar_right = "\"", asChar = "\"", CreatedBy = "tester",
                Properties = new[]
                {
                    new { propertyName = "Server", propertyValue = "127.0.0.1", isEncrypted = false },
                    new { propertyName = "Port", propertyValue = "5432", isEncrypted = false },
                    new { propertyName = "Database", propertyValue = "ks_client", isEncrypted = false },
                    new { propertyName = "User Id", propertyValue = "ks", isEncrypted = false },
                    new { propertyName = "Password", propertyValue = "ks", isEncrypted = false }
                }
            });
            // The application is tied to the connection, and the event is later listed and found
            // under this application.
            int appId = (int)Post("eventDesigner/appEvents/saveApplication", new
            {
                isNew = true, Description = Unique("Helpdesk"), Owner_id = 0, Connection_id = connectionId, CreatedBy = "tester"
            });
            // The table name is wrapped in double quotes, the same character the connection
            // declares as its alias characters, and every column name below is built on it.
            string t = "\"" + table + "\"";
            // The id column gets the alias Ticket and is marked Unique; the message templates use
            // the aliases in braces. The state column appears in columnsChangeList only when
            // watchState is set.
            int queryId = (int)Post("appEvents/queryDefinitions/saveQuery?isValidQuery=1", new
            {
                isNew = true, Description = Unique("Tickets"), ConnectionId = connectionId, CreatedBy = "tester",
                Application = new { Id = appId },
                SelectedTables = new[] { new { name = t, alias = t } },
                ColumnList = new[]
                {
                    new { Name = t + ".\"id\"", Alias = "Ticket", Style = "N", Unique = true, isInt = true },
                    new { Name = t + ".\"title\"", Alias = "Title", Style = "N", Unique = false, isInt = false },
                    new { Name = t + ".\"state\"", Alias = "State", Style = "N", Unique = false, isInt = false }
                },
                SortColumnList = new[] { new { Name = t + ".\"id\"" } },
                columnsChangeList = watchState ? new[] { new { text = t + ".\"state\"", Order = 2 } } : new object[0]
            });
            // The saved query is read back from the server and embedded as the trigger's Query.
            JObject query = (JObject)Post("appEvents/queryDefinitions/queryDefinition", new { query = new { Id = queryId }, eventId = 0 });

            // The group goes under the Users node and the user under the group.
            int groupId = (int)Post("subscribers/saveGroupOrFolderSubs", new { isNew = true, Id = 0, description = Unique("Agents"), iCode = "G", section = 3000, outlineOwnerId = UsersTop, CreatedBy = "tester" });
            // Both e-mail and SMS use one window covering every day from midnight to 11:59 PM, so
            // a run at any hour reaches the subscriber.
            var always = new { sun = true, mon = true, tue = true, wed = true, thu = true, fri = true, sat = true, fromTime = "12:00 AM", toTime = "11:59 PM" };
            int userId = (int)Post("subscribers/saveUserDefinition", new
            {
                isNew = true, Id = 0, outlineOwnerId = groupId, fullName = "Ann Agent", firstName = "Ann", lastName = "Agent",
                emailAddress1 = "ann@example.invalid", smsPrimaryPhoneNumber = "+15550100", primaryEmail = always, primarySMS = always,
                active = true, CreatedBy = "tester"
            });

            // The unique name is how the new event's id is found afterwards, because the saveEvent
            // response is discarded.
            string name = Unique("New tickets");
            // repeatNotifications follows watchState. A dependency entry is added only when
            // dependentEvent is positive; with zero the list stays empty.
            JObject ev = JObject.FromObject(new
            {
                isNew = true, Id = 0, Text = name, Priority = 3, active = true, CreatedBy = "tester", repeatNotifications = watchState,
                Application = new { Id = appId }, EventSchedule = new { Id = 0 }, deliverables,
                triggers = new[] { new { Type = (int)KSEntity.EntityTypes.QueryDefinitions, Sequence = 1, isNew = true, Query = query } },
                userSubs = new[] { new { Id = userId, subscriberType = (int)SubscriberTypes.USER, email = true, sms = true } },
                dependencies = dependentEvent > 0 ? new[] { new { eventDefinition = new { Id = dependentEvent } } } : new object[0]
            });
            Post("appEvents/saveEvent", ev);
            // Single fails the test when the name matches no event or more than one.
            return (int)Post("appEvents/eventsList", new { Id = appId }).Single(e => (string)e["Text"] == name)["Id"];
        }

        private static object Email(string subject)
        {
            // {Ticket} and {Title} are filled from each row; the first test expects row 2 to
            // produce "Ticket 2: No VPN".
            return new { DeliverableType = (int)DeliverableTypes.Email, deliverableOrder = 1, messageSubject = subject, messageText = "Ticket {Ticket}: {Title}", messageIsPlainText = true, emailAccount = new { Id = -1 } };
        }

        private static object Sms(string text)
        {
            // Detail section 1 holds the sender number and section 2 the message text. The first
            // test checks that the sender comes from section 1 and that the recipient is the
            // subscriber's own phone.
            return new
            {
                DeliverableType = (int)DeliverableTypes.SMS, deliverableOrder = 2, providerId = 0,
                Details = new[] { new { sectionId = 1, dataType = 0, value = "+15550199" }, new { sectionId = 2, dataType = 0, value = text } },
                Parameters = new object[0]
            };
        }

        // ---- what the DB module does with it ---------------------------------------------------------

        /// <summary>Run now (the Web API's), then the pending run and its definition as
        /// ALMELIXModule.invokeOperation reads them after its licence check.</summary>
        private Event PendingRun(int eventId)
        {
            // runNow queues a run of the event. Single then picks this event's run from the
            // pending list and fails if there is none or more than one.
            Post("appEvents/runNow", new { section = 500, sectionId = eventId, priority = 3, description = "run", Created_User = "tester" });
            Event run = new KSDBDAO(logger).GetListOfPendingEvents(1).Single(e => e.SectionID == eventId);
            // The definition is loaded by id and attached along with its application, because the
            // executors read the query, the options and the deliverables through
            // run.EventDefinition.
            var definition = new EventDefinition { Id = run.SectionID };
            new KSEventDAO(logger).GetEventDefinition(definition);
            run.EventDefinition = definition;
            run.Application = definition.Application;
            return run;
        }

        /// <summary>The query trigger as TriggerExecutor runs its first trigger once the trigger's
        /// entitlement is granted: execute, keep the triggered items, filter the changed ones.</summary>
        private EventExecutionContext RunTrigger(Event run)
        {
            // Each call builds a new context, so repeated calls only differ through what these
            // steps keep outside the context.
            var context = new EventExecutionContext(logger, CancellationToken.None) { Event = run };
            ExecutorBase trigger = new QueryExecutor(logger, context, 0) { GetAllRows = run.EventDefinition.GetAllResults };
            // The order matters: Execute fills ResponseDataset, the triggered items are recorded,
            // and then rows that are neither new nor changed are dropped. For example, a first run
            // keeps rows 1 and 2 and an identical repeat keeps none.
            trigger.Execute(0, run.EventDefinition.TriggerOrBehavior);
            trigger.UpdateOrInsertTriggeredItems();
            trigger.FilterChangedItems();
            return context;
        }

        private static List<string> Rows(EventExecutionContext context, string column)
        {
            // A dataset with no table gives an empty list. Otherwise the column's values come back
            // as strings in the query's sort order by id.
            return context.ResponseDataset.Tables.Count == 0 ? new List<string>()
                : context.ResponseDataset.Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[column].ToString()).ToList();
        }

        /// <summary>EventExecutor's step after the triggers (ExecuteEvent's GenerateDeliverables).</summary>
        private void GenerateDeliverables(Event run, EventExecutionContext context)
        {
            var executor = new EventExecutor(CancellationToken.None, logger);
            // Both members are private, so reflection sets the field to the same context passed as
            // the argument before the method runs. Invoke wraps any exception from the method in a
            // TargetInvocationException.
            typeof(EventExecutor).GetField("execContext", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(executor, context);
            typeof(EventExecutor).GetMethod("GenerateDeliverables", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(executor, new object[] { run, context });
        }

        private ALMELIXModule Module()
        {
            // The DB module is obtained with a licence validator and cast so that EnableModules
            // can be called.
            return (ALMELIXModule)ALMELIXModule.getInstance((int)KSEnum.ModuleType.DB, new KSModule.LicenseValidator(logger));
        }

        /// <summary>
        /// Marking these modules' messages read first means any unread message found later was
        /// written during this test.
        /// </summary>
        private static void MarkRead(params KSEnum.ModuleType[] modules)
        {
            foreach (var module in modules)
                new ServiceDAO(null).MarkModuleReadComplete((int)module);
        }

        private static bool StartRequested(int module)
        {
            // A start request is an unread message whose server id is the module.
            return new ServiceDAO(null).GetMessageDetail().Any(m => m.Server_ID == module && !m.Read);
        }

        // ---- the jobs -------------------------------------------------------------------------------

        [Fact]
        public void QueryTrigger_NewRowsBecomePackagesWithEmailAndSms_EnablesTheirModules_UnchangedRowsTriggerNothing()
        {
            string table = TicketTable("1, 'Printer jam', 'open'", "2, 'No VPN', 'open'");
            string tag = Unique("New ticket");
            // A unique tag in the subjects separates this test's e-mails and SMS from others in
            // the same monitor queries.
            int eventId = DefineEvent(table, false, 0, Email(tag + " {Ticket}"), Sms(tag + " {Ticket} {Title}"));

            Event run = PendingRun(eventId);
            EventExecutionContext first = RunTrigger(run);
            Assert.Equal(new[] { "1", "2" }, Rows(first, "Ticket"));
            GenerateDeliverables(run, first);

            // One package per row (no aggregation), each with the subscriber's e-mail and SMS and a
            // notified row; the monitor lists them.
            Assert.Equal(2, first.Packages.Count);
            // A window of one day either side of today still finds the messages when the run falls
            // near midnight.
            DateTime from = DateTime.Today.AddDays(-1), to = DateTime.Today.AddDays(1);
            var packages = new KSEventDAO(null).GetTriggeredApplicationEvents(_userId, from, to).Where(p => p.AppEventPackage.SectionID == eventId).ToList();
            // Subjects end in 1 and 2 because {Ticket} takes each row's id; sorting removes any
            // dependence on insertion order.
            Assert.Equal(new[] { tag + " 1", tag + " 2" }, packages.Select(p => p.AppEventPackage.Subject).OrderBy(s => s));
            var emails = new EmailDAO(null).GetPendingEmails(_userId, from, to).Where(m => m.Subject.StartsWith(tag)).ToList();
            Assert.Equal(2, emails.Count);
            Assert.All(emails, m => Assert.Equal("ann@example.invalid", m.Address));
            Assert.Contains(emails, m => m.MessageText.Contains("Ticket 2: No VPN"));
            var sms = new SMSDAO(null).GetMonitorSMS(_userId, "pending", from, to).Where(s => s.SMSMessage.StartsWith(tag)).ToList();
            // Two SMS, one per package, both sent to the subscriber's primary phone.
            Assert.Equal(new[] { "+15550100", "+15550100" }, sms.Select(s => s.Number));
            Assert.Equal("+15550199", sms[0].SenderNumber);
            Assert.Contains(sms, s => s.SMSMessage == tag + " 1 Printer jam");

            // The module records the check and asks the e-mail and SMS modules to start.
            MarkRead(KSEnum.ModuleType.Email, KSEnum.ModuleType.SMS);
            // Besides the start messages, the event's LastChecked is expected to be recent, within
            // five minutes, to allow for run time.
            Module().EnableModules(first, eventId);
            Assert.True(StartRequested((int)KSEnum.ModuleType.Email));
            Assert.True(StartRequested((int)KSEnum.ModuleType.SMS));
            var read = new EventDefinition { Id = eventId };
            new KSEventDAO(null).GetEventDefinition(read);
            Assert.True(read.LastChecked > DateTime.Now.AddMinutes(-5));

            // The same rows again trigger nothing; a new row triggers alone.
            EventExecutionContext again = RunTrigger(run);
            // Rows 1 and 2 are now recorded as triggered, so the same data gives no rows, no
            // packages and no e-mail deliverable.
            Assert.Empty(Rows(again, "Ticket"));
            GenerateDeliverables(run, again);
            Assert.Empty(again.Packages);
            Assert.False(again.EmailDeliverableCreated);
            // Only the inserted row 3 passes, which shows the filter works per row and not per
            // run.
            Client("INSERT INTO " + table + " VALUES (3, 'Screen flickers', 'open')");
            Assert.Equal(new[] { "3" }, Rows(RunTrigger(run), "Ticket"));
        }

        [Fact]
        public void WatchedColumn_OnlyRowsWhoseValueChangedSinceTheLastRunAreKept()
        {
            string table = TicketTable("1, 'Printer jam', 'open'", "2, 'No VPN', 'open'");
            // With watchState the event repeats notifications, and the state column is watched.
            Event run = PendingRun(DefineEvent(table, true, 0, Email("Ticket {Ticket} is {State}")));

            // Repeated notifications: the rows are not tracked as triggered; a value seen for the
            // first time counts as changed, the same value again does not.
            Assert.Equal(new[] { "1", "2" }, Rows(RunTrigger(run), "Ticket"));
            // The second run sees each state value for the second time, so nothing counts as
            // changed.
            Assert.Empty(Rows(RunTrigger(run), "Ticket"));

            // Only row 2's watched value changes, so row 2 alone should be kept.
            Client("UPDATE " + table + " SET state = 'closed' WHERE id = 2");
            EventExecutionContext changed = RunTrigger(run);
            Assert.Equal(new[] { "2" }, Rows(changed, "Ticket"));
            // Picks the one changed item with a recorded change date, which carries both the old
            // and the new state.
            KSChangedItem item = changed.ChangedItems.Single(c => c.ChangedLastDate > DateTime.MinValue);
            Assert.Equal("open", item.LastChangedValue);
            Assert.Equal("closed", item.NewChangedValue);
            // After this run "closed" has been seen, so a further run keeps nothing.
            Assert.Empty(Rows(RunTrigger(run), "Ticket"));
        }

        [Fact]
        public void FailingQueryTrigger_ThrowsTheClientDatabasesError()
        {
            string table = TicketTable("1, 'Printer jam', 'open'");
            Event run = PendingRun(DefineEvent(table, false, 0, Email("New ticket {Ticket}")));
            // Dropping the table after the event is defined makes the trigger's query fail in the
            // client database.
            Client("DROP TABLE " + table);

            // TriggerExecutor logs it and hands it on; EventExecutor stores its message and HResult
            // as the run's description and status.
            Exception ex = Assert.ThrowsAny<Exception>(() => RunTrigger(run));
            // PostgreSQL names the missing relation in double quotes, hence the quote before "does
            // not exist".
            Assert.Contains(table + "\" does not exist", ex.Message);
            Assert.NotEqual(0, ex.HResult);
        }

        [Fact]
        public void WithoutALicence_EventExecutorRunsNoTrigger_RecordsTheRunChecked_AndQueuesTheDependentEvent()
        {
            string table = TicketTable("1, 'Printer jam', 'open'");
            // The dependent event uses the same table, has no deliverables and no dependency of
            // its own.
            int dependent = DefineEvent(table, false, 0);
            int eventId = DefineEvent(table, false, dependent, Email("New ticket {Ticket}"));
            Event run = PendingRun(eventId);

            var executor = new EventExecutor(CancellationToken.None, logger);
            // ExecuteEvent runs the whole pipeline here; without the entitlement it executes no
            // trigger.
            executor.ExecuteEvent(run);

            // The query trigger's entitlement is refused: no rows, no package; the run is saved
            // as done, and only then is the dependent event queued (and the DB module asked to run).
            Assert.Empty(executor.ExecContext.Packages);
            // The run is still saved as successful even though no trigger ran.
            Assert.Equal("Success", run.Description);
            List<Event> pending = new KSDBDAO(logger).GetListOfPendingEvents(1);
            Assert.DoesNotContain(pending, e => e.ID == run.ID);
            // The dependent event is queued with the same section and priority values that runNow
            // used.
            Event queued = pending.Single(e => e.SectionID == dependent);
            Assert.Equal(500, queued.Section);
            Assert.Equal(3, queued.Priority);
            Assert.Contains(new KSEventDAO(null).GetCheckedApplicationEvents(_userId, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)), e => e.ID == run.ID);

            // Marking both modules read first isolates what EnableModules writes.
            MarkRead(KSEnum.ModuleType.DB, KSEnum.ModuleType.Email);
            Module().EnableModules(executor.ExecContext, eventId);
            Assert.True(StartRequested((int)KSEnum.ModuleType.DB));
            // No package was made, so e-mail is not asked to start, while DB is asked to run the
            // queued dependent event.
            Assert.False(StartRequested((int)KSEnum.ModuleType.Email));
        }
    }
}
