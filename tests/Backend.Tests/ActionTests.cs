/*
 * Runs end-to-end tests of the action deliverables against the Web API fixture and the ks_client
 * and ks_object PostgreSQL databases. Each test defines a connection, an application, a query over
 * its own ticket table and an event through HTTP posts. RunActions then drives, in process, the
 * trigger, the package, the action rows and their execution, reaching non-public engine members by
 * reflection. Results are checked in the ticket table, in files under a per-instance temp
 * directory, in a local HTTP listener or ERP fixture, and in the Web API's actions-taken monitor
 * lists. xUnit builds a new instance for every test, so each test starts from one open ticket 7
 * and leaves nothing behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ALMELIX;
using KSContracts;
using KSDAO;
using KSLogger;
using KSScripting;
using MitaVel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using TorroTec;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The action module (011) on what an event produces: an event defined through the running Web
    /// API with one action deliverable over a ticket table of ks_client, its query trigger run, its
    /// package, and its action rows written by the DB module's OutActionGenerator as
    /// EventExecutor.GenerateOutActionDeliverable does once the action entitlements are granted (no
    /// licence exists here). The module's own licence check (Service_Generate_Actions) stays: the
    /// run starts behind it, with the pending actions as KSActionModule reads them handed to its
    /// AppActionsExecutor. Each result is then read from the actions-taken monitor of the Web API.
    /// </summary>
    [Collection("WebApi")]
    public class ActionTests : IDisposable
    {
        /// <summary>
        /// The same server, port and credentials that SaveConnection registers for the event's
        /// connection. The report test derives its ks_object connection from this string by
        /// swapping the database name.
        /// </summary>
        private const string ClientDb = "Server=127.0.0.1;Port=5432;Database=ks_client;User Id=ks;Password=ks";
        private readonly WebApiFixture _api;
        private readonly string _token;
        private readonly int _userId;
        /// <summary>
        /// Passed to every DAO and executor that RunActions creates, so the engine code under test
        /// has a logger.
        /// </summary>
        private readonly IKSLogger logger = KSLoggerFactory.getInstance().getKSLogger("Action");
        /// <summary>
        /// Each instance gets its own directory. The trailing slash lets file specs be built by
        /// plain concatenation, e.g. _dir + "ticket-{Ticket}.txt".
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ks-actions-" + Guid.NewGuid().ToString("N").Substring(0, 8)) + "/";
        /// <summary>
        /// A lower-case name with an 8-hex-digit suffix, e.g. tickets_1a2b3c4d. It needs no quoting
        /// in PostgreSQL, so it is spliced unquoted into the SQL of Client and of the deliverables.
        /// </summary>
        private readonly string _table = "tickets_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Signs in through WebApiTests to get the bearer token used by Post and the user id used
        /// by Monitored. It then creates the directory and a table holding ticket 7, 'Printer jam',
        /// in state 'open', the row every test expects the trigger query to return.
        /// </summary>
        public ActionTests(WebApiFixture api)
        {
            _api = api;
            JObject token = new WebApiTests(api).SignIn();
            _token = (string)token["access_token"];
            _userId = (int)token["Id"];
            Directory.CreateDirectory(_dir);
            Client("CREATE TABLE " + _table + " (id int PRIMARY KEY, title text NOT NULL, state text NOT NULL)");
            Client("INSERT INTO " + _table + " VALUES (7, 'Printer jam', 'open')");
        }

        /// <summary>
        /// Undoes the constructor. IF EXISTS tolerates a table that is already gone, and the
        /// recursive delete also removes the files the actions wrote.
        /// </summary>
        public void Dispose()
        {
            Client("DROP TABLE IF EXISTS " + _table);
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Sends the body as JSON with the bearer token. Any status other than 200 fails the test
        /// with the route, the status and the body text. Callers cast the parsed answer to int for
        /// a saved id, or index it as an object or an array.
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
                // Blocks on the task, since the test methods are synchronous.
                HttpResponseMessage response = client.SendAsync(request).Result;
                string text = response.Content.ReadAsStringAsync().Result;
                Assert.True(response.StatusCode == HttpStatusCode.OK, route + ": " + (int)response.StatusCode + " " + text);
                return JToken.Parse(text);
            }
        }

        /// <summary>
        /// Appends 8 hex digits so that each saved description, e.g. "Helpdesk 1a2b3c4d", differs
        /// from rows left in the shared databases by other tests or runs. DefineEvent relies on
        /// this to find its event by exact text.
        /// </summary>
        private static string Unique(string name)
        {
            return name + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Runs one statement on ks_client over a fresh connection. It returns the first column of
        /// the first row, or null when the statement yields no rows, and is used for setup,
        /// teardown and reading the state column back.
        /// </summary>
        private static object Client(string sql)
        {
            using (var con = new NpgsqlConnection(ClientDb))
            {
                con.Open();
                return new NpgsqlCommand(sql, con).ExecuteScalar();
            }
        }

        // ---- the event, as the designer defines it --------------------------------------------------

        private int SaveConnection()
        {
            // Registers an Npgsql connection to ks_client through the designer API, with double
            // quotes as alias and AS characters and plain, unencrypted properties. The answer is
            // the new connection's id.
            return (int)Post("eventDesigner/appEvents/saveConnection", new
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
        }

        private int SaveApplication(int connectionId)
        {
            // Saves an application bound to the connection. The answer is the application's id,
            // which the query and the event refer to.
            return (int)Post("eventDesigner/appEvents/saveApplication", new { isNew = true, Description = Unique("Helpdesk"), Owner_id = 0, Connection_id = connectionId, CreatedBy = "tester" });
        }

        /// <summary>A query over the ticket table (Ticket, Title, State; unique Ticket) triggering an
        /// event with the given deliverable; the event's id.</summary>
        private int DefineEvent(int connectionId, int appId, object deliverable)
        {
            // The table name in double quotes, e.g. "tickets_1a2b3c4d". The column names are built
            // from it, such as "tickets_1a2b3c4d"."id" for the unique Ticket column.
            string t = "\"" + _table + "\"";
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
                columnsChangeList = new object[0]
            });
            // Reads the saved query back in the shape the event's trigger embeds. eventId is 0
            // because the event does not exist yet.
            JObject query = (JObject)Post("appEvents/queryDefinitions/queryDefinition", new { query = new { Id = queryId }, eventId = 0 });
            string name = Unique("Ticket actions");
            // The answer of saveEvent is not used. The event's id is looked up afterwards instead.
            Post("appEvents/saveEvent", new
            {
                isNew = true, Id = 0, Text = name, Priority = 3, active = true, CreatedBy = "tester",
                Application = new { Id = appId }, EventSchedule = new { Id = 0 }, deliverables = new[] { deliverable },
                triggers = new[] { new { Type = (int)KSEntity.EntityTypes.QueryDefinitions, Sequence = 1, isNew = true, Query = query } }
            });
            // Picks the event from the application's event list by its unique text. Single fails
            // the test unless exactly one event has that text.
            return (int)Post("appEvents/eventsList", new { Id = appId }).Single(e => (string)e["Text"] == name)["Id"];
        }

        /// <summary>
        /// Uses a fresh connection and application. The SubmitSql and Web API tests call the other
        /// overload, because their deliverables must name the connection or the application
        /// themselves.
        /// </summary>
        private int DefineEvent(object deliverable)
        {
            int connectionId = SaveConnection();
            return DefineEvent(connectionId, SaveApplication(connectionId), deliverable);
        }

        // ---- what the DB module and the action module do with it ------------------------------------

        /// <summary>Run now, the trigger, the package and the event's action rows (see the class
        /// summary), then the module's pending actions of that package run by AppActionsExecutor;
        /// the actions as they were read. beforeRun gets the package's id before the actions run.</summary>
        private List<MitaVel.KSAction> RunActions(int eventId, Action<int> beforeRun = null)
        {
            // Queues a run of the event: section 500 with the event's id. The DB module's
            // pending-event list must then hold exactly one run with that SectionID, or Single
            // fails.
            Post("appEvents/runNow", new { section = 500, sectionId = eventId, priority = 3, description = "run", Created_User = "tester" });
            Event run = new KSDBDAO(logger).GetListOfPendingEvents(1).Single(e => e.SectionID == eventId);
            // Loads the event's full definition and attaches it and its application to the run, so
            // the context built next carries both.
            var definition = new EventDefinition { Id = eventId };
            new KSEventDAO(logger).GetEventDefinition(definition);
            run.EventDefinition = definition;
            run.Application = definition.Application;

            var context = new EventExecutionContext(logger, CancellationToken.None) { Event = run };
            // Runs the trigger query, records the triggered items, then filters them to the
            // changed ones, in that order. The rows left in context.ResponseDataset drive the
            // per-row loop below.
            ExecutorBase trigger = new QueryExecutor(logger, context, 0) { GetAllRows = definition.GetAllResults };
            trigger.Execute(0, definition.TriggerOrBehavior);
            trigger.UpdateOrInsertTriggeredItems();
            trigger.FilterChangedItems();
            var engine = new EventExecutor(CancellationToken.None, logger);
            // EventExecutor's execContext field and GenerateDeliverables method are not public, so
            // they are reached by reflection. If either name changes, these calls throw. A package
            // id above 0 shows that the package was written.
            typeof(EventExecutor).GetField("execContext", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(engine, context);
            typeof(EventExecutor).GetMethod("GenerateDeliverables", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(engine, new object[] { run, context });
            Assert.True(context.CurrentPackage.Id > 0);

            // Builds one generator per deliverable kind the definition carries, with that
            // deliverable's data copied in. Only Web API deliverables can be several, and each of
            // them gets its own generator.
            var generators = new List<OutActionGenerator>();
            if (definition.CreateFileDeliv != null)
                generators.Add(new OutActionGenerator { DeliverableType = definition.CreateFileDeliv.DeliverableType, CreateFile = definition.CreateFileDeliv });
            if (definition.SQLDeliverable != null)
                generators.Add(new OutActionGenerator { DeliverableType = definition.SQLDeliverable.DeliverableType, SubmitSQLs = definition.SQLDeliverable.SqlStatements });
            if (definition.RunProgramDeliverable != null)
                generators.Add(new OutActionGenerator { DeliverableType = definition.RunProgramDeliverable.DeliverableType, Programs = definition.RunProgramDeliverable.RunPrograms });
            if (definition.RunBasicScriptDeliverable != null)
                generators.Add(new OutActionGenerator { DeliverableType = definition.RunBasicScriptDeliverable.DeliverableType, BasicScripts = definition.RunBasicScriptDeliverable.RunBasicScripts });
            foreach (WebAPIDeliverable webApi in definition.WebAPIDeliverables ?? new WebAPIDeliverable[0])
                generators.Add(new OutActionGenerator { DeliverableType = webApi.DeliverableType, WebAPIDeliv = webApi });
            if (definition.SynergyWorkFlowDeliverable != null)
                generators.Add(new OutActionGenerator { DeliverableType = definition.SynergyWorkFlowDeliverable.DeliverableType, SynRequests = definition.SynergyWorkFlowDeliverable.MappingInfoList });
            // Row by row, as the engine's packages of a non-aggregate event are (all under the last package here).
            for (int row = 0; row < context.ResponseDataset.Tables[0].Rows.Count; row++)
                foreach (OutActionGenerator generator in generators)
                {
                    // Every generator sees one result row at a time, in a window one row wide from
                    // row to row + 1. With tickets 7 and 8 and one generator, this yields two
                    // actions, as the Synergy test asserts.
                    context.ResultDataSetIndex = row;
                    context.ResultDataSetEndIndex = row + 1;
                    generator.AppEvent = run;
                    generator.ExecutionContext = context;
                    generator.GenerateDeliverable(null);
                }
            // Reads the pending actions back and keeps only those of this run's package. NotEmpty
            // fails the test when generation wrote none.
            List<MitaVel.KSAction> actions = new ActionDAO(logger).GetListOfActions(1).Where(a => a.Package_ID == context.CurrentPackage.Id).ToList();
            Assert.NotEmpty(actions);
            // Runs between writing and executing the actions, with the package id. The report test
            // inserts its out_reports rows here.
            beforeRun?.Invoke(context.CurrentPackage.Id);
            // AppActionsExecutor is not public. It is looked up by name in IActionExecutor's
            // assembly and built through its non-public constructor with the first action's
            // application id.
            Type executorType = typeof(KSAction.IActionExecutor).Assembly.GetType("KSAction.AppActionsExecutor");
            object executor = Activator.CreateInstance(executorType, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { actions[0].Application.Id }, null);
            // The non-public ExecuteApplicationActions gets every action read above. Programs it
            // starts are not waited for, which is why the RunProgram test polls for its output.
            executorType.GetMethod("ExecuteApplicationActions", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(executor, new object[] { actions, CancellationToken.None });
            // Returns the actions as they were read before execution. Their ids let the tests find
            // them in the monitor and in the pending list.
            return actions;
        }

        /// <summary>The action's row in one of the monitor's lists (pending, completed, error).</summary>
        private JObject Monitored(string list, int actionId)
        {
            // The start and end dates are both today's local date in yyyy-MM-dd form, so the query
            // covers the actions run during this test.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            JArray rows = (JArray)Post("actionsTaken/get" + list + "ActionsTaken?startDate=" + today + "&endDate=" + today, new { id = _userId, username = "admin" });
            // SingleOrDefault gives null when the action is not in that list. The failure tests
            // use this to show that an action is absent from Completed.
            return rows.Cast<JObject>().SingleOrDefault(r => (int)r["Id"] == actionId);
        }

        private static bool Pending(int actionId)
        {
            // An action counts as pending while GetListOfActions(1) still returns it. No logger is
            // passed here.
            return new ActionDAO(null).GetListOfActions(1).Any(a => a.Id == actionId);
        }

        // ---- the jobs -------------------------------------------------------------------------------

        [Fact]
        public void CreateFile_WritesTheFileWithTheEventsValues()
        {
            // The placeholders take the row's values, so ticket 7 writes ticket-7.txt with "Ticket
            // 7: Printer jam". overwrite is true, so an existing file is replaced.
            var action = RunActions(DefineEvent(new
            {
                DeliverableType = (int)DeliverableTypes.CreateFile, deliverableOrder = 1,
                fileSpec = _dir + "ticket-{Ticket}.txt", content = "Ticket {Ticket}: {Title}", append = false, overwrite = true
            })).Single();

            // TrimEnd tolerates a trailing line break after the content.
            Assert.Equal("Ticket 7: Printer jam", File.ReadAllText(_dir + "ticket-7.txt").TrimEnd());
            JObject row = Monitored("Completed", action.Id);
            Assert.Equal("Success", (string)row["Description"]);
            Assert.Equal(_dir + "ticket-7.txt", (string)row["CreateFile"]["Text"]);
            // A completed action leaves the pending list.
            Assert.False(Pending(action.Id));
        }

        [Fact]
        public void RunProgram_StartsTheProgramWithTheEventsValues()
        {
            string program = _dir + "record.sh";
            // Writes the arguments to ran.tmp and then renames it to ran.txt, so the polled file
            // only appears once it is complete. chmod makes the script directly startable.
            File.WriteAllText(program, "#!/bin/sh\necho \"$@\" > '" + _dir + "ran.tmp' && mv '" + _dir + "ran.tmp' '" + _dir + "ran.txt'\n");
            Process.Start("chmod", "+x " + program).WaitForExit();

            var action = RunActions(DefineEvent(new
            {
                DeliverableType = (int)DeliverableTypes.RunProgram, deliverableOrder = 1,
                runPrograms = new[] { new { program, allowMultiple = false, parameters = "{Ticket} {Title}", waitForReports = false } }
            })).Single();

            // Started, not waited for.
            for (int i = 0; i < 100 && !File.Exists(_dir + "ran.txt"); i++)
                Thread.Sleep(100);
            // The poll allows up to 100 waits of 100 ms, 10 s in all. "{Ticket} {Title}" reaches
            // the script as the arguments 7, Printer and jam, which echo joins back with spaces.
            Assert.Equal("7 Printer jam", File.ReadAllText(_dir + "ran.txt").TrimEnd());
            JObject row = Monitored("Completed", action.Id);
            Assert.Equal("Success", (string)row["Description"]);
            // The monitor row carries the program path the action was defined with.
            Assert.Equal(program, (string)row["RunProgram"]["program"]);
        }

        [Fact]
        public void SubmitSql_ChangesTheClientDatabasesRow()
        {
            // The connection is made first so that the SQL statement can name it by id.
            int connectionId = SaveConnection();
            var action = RunActions(DefineEvent(connectionId, SaveApplication(connectionId), new
            {
                DeliverableType = (int)DeliverableTypes.SubmitSQL, deliverableOrder = 1,
                sqlStatements = new[] { new { connection = new { Id = connectionId }, sqlStatement = "UPDATE " + _table + " SET state = 'seen: {Title}' WHERE id = {Ticket}", waitForReports = false } }
            })).Single();

            // The UPDATE ran with Title substituted inside the quotes and Ticket as the key.
            Assert.Equal("seen: Printer jam", (string)Client("SELECT state FROM " + _table + " WHERE id = 7"));
            JObject row = Monitored("Completed", action.Id);
            Assert.Equal("Success", (string)row["Description"]);
        }

        [Fact]
        public void SubmitSql_WithARepeatSection_QuotesTheValuesBeforeIt()
        {
            // The doubled quotes in the literal store the title O'Brien's printer.
            Client("UPDATE " + _table + " SET title = 'O''Brien''s printer' WHERE id = 7");
            int connectionId = SaveConnection();
            var action = RunActions(DefineEvent(connectionId, SaveApplication(connectionId), new
            {
                DeliverableType = (int)DeliverableTypes.SubmitSQL, deliverableOrder = 1,
                sqlStatements = new[] { new { connection = new { Id = connectionId }, sqlStatement = "UPDATE " + _table + " SET state = '{Title}' WHERE id = {Ticket}{BEGIN*REPEAT} AND id = {Ticket}{END*REPEAT}", waitForReports = false } }
            })).Single();

            // The state equals the title exactly, so the value substituted inside '{Title}',
            // before the repeat section, had its quotes escaped. The repeat section only adds "AND
            // id = 7" for the one row.
            Assert.Equal("O'Brien's printer", (string)Client("SELECT state FROM " + _table + " WHERE id = 7"));
            Assert.NotNull(Monitored("Completed", action.Id));
        }

        [Fact]
        public void SubmitSql_WaitingForReports_WaitsWhileAnEarlierReportIsUnfinished()
        {
            int connectionId = SaveConnection();
            var action = RunActions(DefineEvent(connectionId, SaveApplication(connectionId), new
            {
                DeliverableType = (int)DeliverableTypes.SubmitSQL, deliverableOrder = 1,
                sqlStatements = new[] { new { connection = new { Id = connectionId }, sqlStatement = "UPDATE " + _table + " SET state = 'seen' WHERE id = {Ticket}", waitForReports = true } }
            }), package =>
            {
                // Runs in the beforeRun hook, once the package exists. It writes two out_reports
                // rows for the package: one not complete with status 0, and one complete with
                // status 1.
                using (var con = new NpgsqlConnection(ClientDb.Replace("ks_client", "ks_object")))
                {
                    con.Open();
                    var insert = new NpgsqlCommand("INSERT INTO out_reports (package_id, complete, status) VALUES (@p, false, 0), (@p, true, 1)", con);
                    insert.Parameters.AddWithValue("p", package);
                    insert.ExecuteNonQuery();
                }
            }).Single();

            // The ticket still reads 'open' and the action is still pending, so the UPDATE was
            // held back by the unfinished report.
            Assert.Equal("open", (string)Client("SELECT state FROM " + _table + " WHERE id = 7"));
            Assert.True(Pending(action.Id));
        }

        [Fact]
        public void SubmitSql_Failing_IsRecordedAsFailedAndNotRunAgain()
        {
            int connectionId = SaveConnection();
            var action = RunActions(DefineEvent(connectionId, SaveApplication(connectionId), new
            {
                DeliverableType = (int)DeliverableTypes.SubmitSQL, deliverableOrder = 1,
                sqlStatements = new[] { new { connection = new { Id = connectionId }, sqlStatement = "UPDATE no_such_table SET state = 'x' WHERE id = {Ticket}", waitForReports = false } }
            })).Single();

            // The client database's error, status -1 and one attempt: no longer pending.
            JObject row = Monitored("Error", action.Id);
            Assert.Contains("no_such_table", (string)row["Description"]);
            // The Error list reports the failure as status -1.
            Assert.Equal(-1, (int)row["Status"]);
            Assert.Null(Monitored("Completed", action.Id));
            // The failed action is gone from the pending list, so it will not run again.
            Assert.False(Pending(action.Id));
        }

        [Fact]
        public void WebApi_CallsTheEndpointWithTheEventsValues()
        {
            // Port 0 lets the system pick a free port. It is read and the probe is released so
            // that HttpListener can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string uri = "http://127.0.0.1:" + port + "/";
            var calls = new List<string>();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(uri);
                listener.Start();
                // Records each request as method plus path and query, and answers {"ok":true}.
                // Disposing the listener makes GetContext throw, which ends the loop.
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = listener.GetContext(); } catch (Exception) { return; }
                        // The list is shared between this thread and the test thread, hence the
                        // lock here and at the assertion.
                        lock (calls) calls.Add(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery);
                        byte[] body = Encoding.UTF8.GetBytes("{\"ok\":true}");
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
                int connectionId = SaveConnection();
                int appId = SaveApplication(connectionId);
                // Defines the endpoint: GET on the resource tickets under the listener's URI.
                // ticket is a runtime parameter and title a fixed one.
                int webApiId = (int)Post("appEvents/saveWebApi", new
                {
                    isNew = true, Id = 0, Description = Unique("Ticket hook"), application = new { Id = appId }, active = true, uri, resource = "tickets", method = "GET", format = "JSON",
                    authorizationType = 0, ModifiedBy = "tester",
                    Parameters = new[] { new { Id = 0, name = "ticket", value = "0", parameterType = "Query", isRuntimeParam = true }, new { Id = 0, name = "title", value = "", parameterType = "Query", isRuntimeParam = false } }
                });
                // The deliverable fills both query parameters with placeholders for this event's
                // values.
                var action = RunActions(DefineEvent(connectionId, appId, new
                {
                    DeliverableType = (int)DeliverableTypes.WebAPI, deliverableOrder = 1, isNew = true,
                    WebApi = new { Id = webApiId, Parameters = new[] { new { name = "ticket", value = "{Ticket}", parameterType = "Query" }, new { name = "title", value = "{Title}", parameterType = "Query" } } }
                })).Single();

                // Exactly one call arrived, with the title URL-encoded: Printer jam became
                // Printer%20jam.
                lock (calls) Assert.Equal(new[] { "GET /tickets?ticket=7&title=Printer%20jam" }, calls);
                JObject row = Monitored("Completed", action.Id);
                Assert.Equal("Success", (string)row["Description"]);
                // The monitor keeps the values actually sent for each parameter.
                Assert.Equal(new[] { "7", "Printer jam" }, row["WebApiParameters"].Select(p => (string)p["value"]));

                // The monitor's edit of the runtime value (the row, not complete, goes back to
                // pending): what the action sends when it runs again.
                row["WebApiParameters"][0]["value"] = "8";
                // Posts the edited row back under the action monitor type. The next line reads the
                // new value from the Pending list.
                Post("monitor/updateMonitorRow", new { objectType = new { monitorType = (int)KSEntity.MonitorTypes.ACTION }, user = new { id = _userId, username = "admin" }, monitorRow = row });
                Assert.Equal("8", (string)Monitored("Pending", action.Id)["WebApiParameters"][0]["value"]);
            }
        }

        [Fact]
        public void SynergyWorkflow_CreatesOneErpRequestPerRow()
        {
            // A second ticket makes the query return two rows, so two requests are expected.
            Client("INSERT INTO " + _table + " VALUES (8, 'Screen flickers', 'open')");
            // The fixture's server is disposed with the using block once the test ends.
            using (var erp = new ErpFixture())
            {
                string server = Unique("ERP");
                // saveSynergyServer answers 1 on success. The URL is stored without a trailing
                // slash, and the password is encrypted as the UI encrypts it.
                Assert.Equal(1, (int)Post("synergy/saveSynergyServer", new { isNew = true, userId = 1, Description = server, Url = erp.Url.TrimEnd('/'), Username = "erpuser", Password = WebApiTests.UiEncrypt("erp-secret"), Active = true, CreatedBy = "admin" }));
                int serverId = (int)Post("synergy/getSynergyServerList", new { id = 1 }).Single(s => (string)s["Description"] == server)["Id"];
                // The request template. Its description placeholders give each row's text, e.g.
                // "Ticket 8: Screen flickers".
                string xml = "<Request><rSynType description=\"Leave request\">100</rSynType><rSynDescription>Ticket {Ticket}: {Title}</rSynDescription><rSynEmployeeID>1001</rSynEmployeeID></Request>";

                // The OEM setting SynergyModule (1, shipped with the installation) lets the engine write the actions.
                List<MitaVel.KSAction> actions = RunActions(DefineEvent(new
                {
                    DeliverableType = (int)DeliverableTypes.SynWorkFlow, deliverableOrder = 1, SynergyServerId = serverId,
                    MappingInfoList = new[] { new { isNew = true, MappingInfo = new { Name = "Name", Fields = new[] { new { Name = "rSynType", Description = "100" } } }, SynParam = new { SynXML = xml } } }
                }));

                // One Synergy Workflow action per row, 2 for tickets 7 and 8.
                Assert.Equal(2, actions.Count(a => a.TypeDescription == "Synergy Workflow"));
                // The descriptions are sorted before the comparison, so the order in which the
                // requests were stored does not matter.
                Assert.Equal(new[] { "Ticket 7: Printer jam", "Ticket 8: Screen flickers" },
                    erp.Server.Store.Records("Request").Select(r => (string)r["Description"]).OrderBy(d => d));
            }
        }

        [Fact]
        public void BasicScript_FailsAsTheEngineStandInDoes_AndIsRecordedAsFailed()
        {
            int connectionId = SaveConnection();
            int appId = SaveApplication(connectionId);
            string file = _dir + "act.bas";
            File.WriteAllText(file, "Sub Main()\nEnd Sub\n");
            // Saves a script record pointing at a minimal Sub Main file. The answer's Id is what
            // the deliverable refers to.
            int scriptId = (int)Post("appEvents/saveBasicScript", new { isNew = true, Id = 0, name = Unique("Act"), description = "Acts on tickets", fileSpec = file, App = new { Id = appId }, Connection = new { Id = 0 }, CreatedBy = "tester" })["Id"];

            // The handler module the service host writes at its start.
            string scriptPath = new ModuleDAO(null).GetAppSettingByKey("ScriptFilePath");
            // Creates the ScriptFilePath directory from the app setting and writes the handler
            // module into it before the run.
            Directory.CreateDirectory(scriptPath);
            ScriptHelper.CreateScriptHandler(scriptPath);

            var action = RunActions(DefineEvent(connectionId, appId, new
            {
                DeliverableType = (int)DeliverableTypes.RunBasicScript, deliverableOrder = 1, runBasicScripts = new[] { new { Id = scriptId } }
            })).Single();

            // The script is built and loaded; instancing the handler module is where the engine
            // stand-in fails: its error is the action's.
            JObject row = Monitored("Error", action.Id);
            // The error names the handler module KSScriptHandler.bas, and the status is -1.
            Assert.Contains("KSScriptHandler.bas", (string)row["Description"]);
            Assert.Equal(-1, (int)row["Status"]);
            Assert.False(Pending(action.Id));
        }
    }
}
