/*
 * End-to-end tests of the event designer through a running Web API, followed by in-process tests
 * of the SQL generator. DesignerTests logs in from its constructor, and xUnit builds a new
 * instance for each test, so every test gets a fresh bearer token and user id. Every API call goes
 * through Send or Post, which attach the token, and Post also asserts an OK status. Helpers save
 * connections, applications and queries under names with a random suffix, so tests that share the
 * databases don't collide. Some tests insert events, triggers and charts straight into the
 * KS_Object database. QueryBuildingTests calls QueriesDAO.GenerateSQL directly and compares the
 * exact SQL text.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using KSDAO;
using KSLogger;
using MitaVel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The event designer, part 1, through the running Web API: applications and folders,
    /// client connections, queries, the schema and data readers, data sources and charts. The
    /// client database is ks_client (database/client_sample.sql) on this machine's PostgreSQL,
    /// reached through KSClientDAO.NpgsqlRepository (data provider "Npgsql").
    /// </summary>
    [Collection("WebApi")]
    public class DesignerTests
    {
        private const string SampleConnectionString = "Server=127.0.0.1;Port=5432;Database=ks_client;User Id=ks;Password=ks";
        /// <summary>
        /// Shared fixture for the "WebApi" collection; it supplies BaseUrl, the root that every
        /// route is appended to.
        /// </summary>
        private readonly WebApiFixture _api;
        /// <summary>
        /// Bearer token from the password grant in the constructor, attached to every request that
        /// Send makes.
        /// </summary>
        private readonly string _token;
        /// <summary>
        /// The logged-in user's id, taken from the token response; list routes receive it as Id to
        /// return that user's items.
        /// </summary>
        private readonly int _userId;

        public DesignerTests(WebApiFixture api)
        {
            _api = api;
            using (var client = new HttpClient())
            {
                // A browser-like User-Agent header goes with the token request only; later calls
                // through Send don't set one.
                client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (X11; Linux x86_64) Firefox/115.0");
                // Password grant form; the password goes through WebApiTests.UiEncrypt instead of
                // being sent as plain text.
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "grant_type", "password" }, { "username", "admin" }, { "password", WebApiTests.UiEncrypt("admin") }
                });
                HttpResponseMessage response = client.PostAsync(_api.BaseUrl + "token", form).Result;
                string body = response.Content.ReadAsStringAsync().Result;
                // The response body is the assertion message, so a failed login shows what the
                // server answered.
                Assert.True(response.StatusCode == HttpStatusCode.OK, body);
                JObject token = JObject.Parse(body);
                _token = (string)token["access_token"];
                _userId = (int)token["Id"];
            }
        }

        /// <summary>
        /// Sends one request and returns the raw response without checking it, so tests can assert
        /// error statuses. A null method means POST, and a null body sends no content, as the GET
        /// calls to DataSources do. The response is waited for with .Result, so each call is
        /// synchronous.
        /// </summary>
        private HttpResponseMessage Send(string route, object body, HttpMethod method = null)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(method ?? HttpMethod.Post, _api.BaseUrl + route);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                // The body is serialized with Json.NET as UTF-8 JSON, so anonymous-type property
                // names become the JSON field names the API binds.
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                return client.SendAsync(request).Result;
            }
        }

        /// <summary>
        /// Posts and parses the answer as any JToken: an array for lists, an object for details, or
        /// a bare value that callers cast to int, bool or string.
        /// </summary>
        private JToken Post(string route, object body)
        {
            HttpResponseMessage response = Send(route, body);
            string text = response.Content.ReadAsStringAsync().Result;
            // The failure message carries the route, the numeric status and the body, e.g.
            // "appEvents/saveEvent: 500 ...".
            Assert.True(response.StatusCode == HttpStatusCode.OK, route + ": " + (int)response.StatusCode + " " + text);
            return JToken.Parse(text);
        }

        /// <summary>
        /// Appends the first 8 of the 32 hex digits of a new GUID, e.g. "Folder 3f2a9c1b", so
        /// repeated runs don't reuse names.
        /// </summary>
        private static string Unique(string name)
        {
            return name + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// The five properties of a ks_client connection, all with isEncrypted false; the count of
        /// five is asserted after a round trip.
        /// </summary>
        private static object SampleProperties(string password)
        {
            return new[]
            {
                new { propertyName = "Server", propertyValue = "127.0.0.1", isEncrypted = false },
                new { propertyName = "Port", propertyValue = "5432", isEncrypted = false },
                new { propertyName = "Database", propertyValue = "ks_client", isEncrypted = false },
                new { propertyName = "User Id", propertyValue = "ks", isEncrypted = false },
                new { propertyName = "Password", propertyValue = password, isEncrypted = false }
            };
        }

        /// <summary>A connection to ks_client as the designer saves one; quote is its alias character.</summary>
        private int SaveConnection(string quote = "\"", int id = 0, string name = null)
        {
            // An id of 0 saves a new connection, and any other id updates that one. The quote
            // argument sets both alias characters, while asChar stays a double quote, so column
            // aliases are quoted either way.
            return (int)Post("eventDesigner/appEvents/saveConnection", new
            {
                Id = id, isNew = id == 0, Text = name ?? Unique("Sample client"), DataProvider = "Npgsql", CommandTimeout = 30,
                aliasChar_left = quote, aliasChar_right = quote, asChar = "\"", CreatedBy = "tester", ModifiedBy = "tester",
                Properties = SampleProperties("ks")
            });
        }

        /// <summary>
        /// Owner_id is the folder that holds the application; 0 leaves it outside any folder, which
        /// is why such an application survives a folder delete.
        /// </summary>
        private int SaveApplication(int connectionId, int ownerId = 0, string name = null)
        {
            // The saved application's id comes back as the response body.
            return (int)Post("eventDesigner/appEvents/saveApplication", new
            {
                isNew = true, Description = name ?? Unique("Sales app"), Owner_id = ownerId, Connection_id = connectionId, CreatedBy = "tester"
            });
        }

        /// <summary>
        /// The query as the designer sends it (new, or the saved one with its id): customers' id and
        /// name, sorted by name; the unique column is id, or name when nameIsUnique.
        /// </summary>
        private static JObject CustomersQuery(int appId, int connectionId, string quote, int id = 0, bool nameIsUnique = false)
        {
            // The quoted table name is both name and alias. With a double-quote quote, column
            // names come out as "customers"."id"; with an empty quote they are plain customers.id.
            string t = quote + "customers" + quote;
            return JObject.FromObject(new
            {
                Id = id, isNew = id == 0, Description = "Customers", ConnectionId = connectionId, CreatedBy = "tester", ModifiedBy = "tester",
                Application = new { Id = appId },
                SelectedTables = new[] { new { name = t, alias = t } },
                ColumnList = new[]
                {
                    new { Name = t + "." + quote + "id" + quote, Alias = "Customer", Style = "N", Unique = !nameIsUnique, isInt = true },
                    new { Name = t + "." + quote + "name" + quote, Alias = "Name", Style = "N", Unique = nameIsUnique, isInt = false }
                },
                SortColumnList = new[] { new { Name = t + "." + quote + "name" + quote } }
            });
        }

        /// <summary>
        /// isValid goes in the query string. 1 saves the query active and 0 saves it inactive, and
        /// resaving an existing query returns the same id.
        /// </summary>
        private int SaveQuery(JObject query, int isValid = 1)
        {
            return (int)Post("appEvents/queryDefinitions/saveQuery?isValidQuery=" + isValid, query);
        }

        private JObject QueryDefinition(int queryId)
        {
            // eventId 0 reads the query on its own; passing an event's id fills its parameters
            // with that event's values.
            return (JObject)Post("appEvents/queryDefinitions/queryDefinition", new { query = new { Id = queryId }, eventId = 0 });
        }

        private static JArray Rows(JToken preview)
        {
            // A preview is an array of row objects keyed by column name, or by alias where the SQL
            // gives one.
            return (JArray)preview;
        }

        [Fact]
        public void ApplicationsAndFolders_AreSavedNestedListedAndDeleted()
        {
            int connectionId = SaveConnection();
            string folderName = Unique("Folder");
            // Owner_id 0 puts the new folder directly under the root node.
            int folderId = (int)Post("eventDesigner/appEvents/saveFolder", new { isNew = true, Description = folderName, Owner_id = 0, CreatedBy = "tester" });
            string appName = Unique("Sales app");
            int appId = SaveApplication(connectionId, folderId, appName);

            // The tree: root "Applications" > folder > application with its connection.
            JArray tree = (JArray)Post("eventDesigner/appEvents/getListOfAppsFolders", new { Id = _userId });
            // The root node has Id 0 and holds the user's top-level folders and applications in
            // Items.
            JToken root = tree.Single(n => (int)n["Id"] == 0);
            Assert.Equal("Applications", (string)root["Text"]);
            JToken folder = root["Items"].Single(n => (int)n["Id"] == folderId);
            Assert.Equal(folderName, (string)folder["Text"]);
            Assert.Equal((int)KSEntity.EntityTypes.Folder, (int)folder["Type"]);
            // The folder is new and holds this one application, so Single checks that nothing else
            // landed there.
            JToken app = folder["Items"].Single();
            Assert.Equal(appId, (int)app["Id"]);
            Assert.Equal(appName, (string)app["Text"]);
            Assert.Equal(connectionId, (int)app["connection"]["Id"]);
            Assert.Equal("ks_client", (string)app["connection"]["Database"]);

            // The flat list has no folders and gives the connection as ConnectionId instead of a
            // nested object.
            JToken listed = Post("eventDesigner/appEvents/getListOfApps", new { Id = _userId }).Single(a => (int)a["Id"] == appId);
            Assert.Equal(connectionId, (int)listed["ConnectionId"]);

            // A folder goes with what it holds: itself, the application and its six section nodes.
            Assert.Equal(8, (int)Post("eventDesigner/appEvents/deleteAppOrFolder", new { Id = folderId, Type = (int)KSEntity.EntityTypes.Folder }));
            // After the delete, the folder must be gone from the tree and its application gone
            // from the flat list.
            tree = (JArray)Post("eventDesigner/appEvents/getListOfAppsFolders", new { Id = _userId });
            Assert.DoesNotContain(tree.Single(n => (int)n["Id"] == 0)["Items"], n => (int)n["Id"] == folderId);
            Assert.DoesNotContain(Post("eventDesigner/appEvents/getListOfApps", new { Id = _userId }), a => (int)a["Id"] == appId);
        }

        [Fact]
        public void DeletedFolder_TakesItsApplicationsEventsChartsAndReports_AnotherApplicationKeepsItsOwn()
        {
            int connectionId = SaveConnection();
            int folderId = (int)Post("eventDesigner/appEvents/saveFolder", new { isNew = true, Description = Unique("Folder"), Owner_id = 0, CreatedBy = "tester" });
            // Both applications share one connection; only goneId sits in the folder that will be
            // deleted.
            int goneId = SaveApplication(connectionId, folderId), keptId = SaveApplication(connectionId);
            // One daily schedule is saved first and shared by the two events created below.
            int scheduleId = (int)Post("appEvents/saveSchedule", new
            {
                IsNew = true, Id = 0, Text = Unique("Daily"), Active = true, Frequency = Schedule.FREQUENCY_DAILY, Daily_Time = new DateTime(2024, 1, 1, 7, 30, 0),
                Days_7 = "1111111", Months_12 = "111111111111", First_date = new DateTime(2024, 1, 1), CreatedBy = "tester"
            });
            // Each application gets exactly one event, one report and one chart, so each of its
            // three lists holds a single entry.
            foreach (int appId in new[] { goneId, keptId })
            {
                Post("appEvents/saveEvent", new { isNew = true, Id = 0, Text = Unique("Daily"), Priority = 3, active = true, CreatedBy = "tester", Application = new { Id = appId }, EventSchedule = new { Id = scheduleId, ScheduleType = 0 }, deliverables = new object[0] });
                Post("appEvents/saveReport", new { isNew = true, Id = 0, name = Unique("Customers"), reportType = 0, fileSpec = "/nonexistent/customers.rpt", application = new { Id = appId }, CreatedBy = "tester" });
                using (var con = new SqlConnection(KSSQLHelper.GetConnectionStringByName("KS_Object")))
                {
                    con.Open();
                    var chart = new SqlCommand("INSERT INTO dbo.[report] (application_id, type, name, parameter_types) VALUES (@a, 1, 'Pie', '{type}\u0001pie')", con);
                    chart.Parameters.AddWithValue("@a", appId);
                    chart.ExecuteNonQuery();
                }
            }
            // Both event ids are read before the delete, because the deleted application's list is
            // empty afterwards.
            int keptEvent = (int)Post("appEvents/eventsList", new { Id = keptId }).Single()["Id"];
            int goneEvent = (int)Post("appEvents/eventsList", new { Id = goneId }).Single()["Id"];

            Post("eventDesigner/appEvents/deleteAppOrFolder", new { Id = folderId, Type = (int)KSEntity.EntityTypes.Folder });

            // The same check runs for events, charts and reports: empty for the deleted
            // application, still one item for the kept one.
            foreach (string list in new[] { "appEvents/eventsList", "appEvents/getListOfCharts", "appEvents/getListOfReports" })
            {
                Assert.Empty(Post(list, new { Id = goneId }));
                Assert.Single(Post(list, new { Id = keptId }));
            }
            // The service schedules the kept application's event only.
            var dao = new SchedulerDAO(null);
            List<Schedule> scheduled = dao.GetScheduleDetails(0, dao.GetHolidayDetails(), DateTime.Now, null);
            Assert.Contains(scheduled, e => e.SectionId == keptEvent);
            Assert.DoesNotContain(scheduled, e => e.SectionId == goneEvent);
        }

        [Fact]
        public void Connection_IsSavedListedTestedAndDeleted_AWrongOneFailsItsTest()
        {
            string name = Unique("Sample client");
            int id = SaveConnection(name: name);
            // The connection list is per user; Single also checks that the new id appears exactly
            // once.
            JToken listed = Post("eventDesigner/appEvents/getListOfConnections", new { Id = _userId }).Single(c => (int)c["Id"] == id);
            Assert.Equal(name, (string)listed["Text"]);
            Assert.Equal("Npgsql", (string)listed["DataProvider"]);

            JObject details = (JObject)Post("eventDesigner/appEvents/getConnectionDetails", new { Id = id });
            Assert.Equal("ks_client", (string)details["Database"]);
            Assert.Equal("127.0.0.1", (string)details["Server"]);
            // All five properties from SampleProperties come back in the details.
            Assert.Equal(5, details["Properties"].Count());
            // The details object is posted back as-is, so the test runs against the stored
            // settings.
            Assert.True((bool)Post("eventDesigner/appEvents/testConnection", details));

            // A wrong password: the test fails with what PostgreSQL answered.
            details["Properties"].Single(p => (string)p["propertyName"] == "Password")["propertyValue"] = "wrong";
            // The details are edited in memory only; the saved connection keeps its correct
            // password.
            HttpResponseMessage failed = Send("eventDesigner/appEvents/testConnection", details);
            // A failed test answers 404 and puts the database's error text in the body.
            Assert.Equal(HttpStatusCode.NotFound, failed.StatusCode);
            Assert.Contains("password authentication failed", failed.Content.ReadAsStringAsync().Result);

            // Deleting one connection reports one removed row.
            Assert.Equal(1, (int)Post("eventDesigner/appEvents/deleteConnection", new { Id = id }));
            Assert.DoesNotContain(Post("eventDesigner/appEvents/getListOfConnections", new { Id = _userId }), c => (int)c["Id"] == id);
        }

        [Fact]
        public void ConnectionString_TypedByTheUser_ReachesTheClientDatabase()
        {
            // A connection typed as a whole string: connStrOverride set, the text passed through
            // UiEncrypt, and no separate properties.
            int id = (int)Post("eventDesigner/appEvents/saveConnection", new
            {
                isNew = true, Text = Unique("Typed connection"), DataProvider = "Npgsql", CommandTimeout = 30, CreatedBy = "tester",
                connStrOverride = true, connStrData = WebApiTests.UiEncrypt(SampleConnectionString), Properties = new object[0]
            });
            try
            {
                JObject details = (JObject)Post("eventDesigner/appEvents/getConnectionDetails", new { Id = id });
                Assert.True((bool)details["connStrOverride"]);
                // The test and the preview both succeed only if the stored string can be turned
                // back into a working connection.
                Assert.True((bool)Post("eventDesigner/appEvents/testConnection", details));

                JArray rows = Rows(Post("DbDataReader/GetPreviewData", new { ConnectionId = id, SqlText = "SELECT name FROM customers ORDER BY id" }));
                // The preview rows are ordered by id, so the first row is the customer with the
                // lowest id.
                Assert.Equal("Alder Supplies", (string)rows[0]["name"]);
            }
            finally
            {
                // Its text is kept encrypted the API's way (AES), which DAOs outside the API can't read.
                Post("eventDesigner/appEvents/deleteConnection", new { Id = id });
            }
        }

        [Fact]
        public void Queries_AreSavedListedReadGeneratedAndDeleted()
        {
            int connectionId = SaveConnection();
            int appId = SaveApplication(connectionId);
            JObject query = CustomersQuery(appId, connectionId, "\"");
            int id = SaveQuery(query);
            Assert.True(id > 0);

            // The application is new, so its only query is this one; a saved query is listed as
            // active.
            JToken listed = Post("appEvents/queryDefinitions/listOfQueries", new { Id = appId }).Single();
            Assert.Equal(id, (int)listed["Id"]);
            Assert.Equal("Customers", (string)listed["Description"]);
            Assert.True((bool)listed["active"]);

            // Saved with the SQL generated for the connection (read back trimmed); generateSQL gives the same.
            JObject read = QueryDefinition(id);
            string sql = (string)read["SqlText"];
            // The generator puts \r\n after each keyword and between clauses, quotes names and
            // aliases with the connection's characters, and sorts by the name column.
            Assert.Equal("SELECT \r\n\"customers\".\"id\" AS \"Customer\", \"customers\".\"name\" AS \"Name\"\r\n FROM \r\n\"customers\" \r\n ORDER BY \r\n\"customers\".\"name\"", sql);
            JObject edited = CustomersQuery(appId, connectionId, "\"", id);
            // generateSQL returns the text with its final \r\n; the saved copy is read back
            // without it.
            Assert.Equal(sql + "\r\n", (string)Post("appEvents/queryDefinitions/generateSQL", edited));
            // Its preview: the customers by name.
            Assert.Equal("Alder Supplies", (string)Rows(Post("DbDataReader/GetPreviewData", new { ConnectionId = connectionId, SqlText = sql }))[0]["Name"]);
            // Columns come back in the order they were sent, with their quoted full names.
            Assert.Equal(new[] { "\"customers\".\"id\"", "\"customers\".\"name\"" }, read["ColumnList"].Select(c => (string)c["Name"]));
            // Exactly one column is marked unique, and in the default query it is the id, aliased
            // Customer.
            Assert.Equal("Customer", (string)read["ColumnList"].Single(c => (bool)c["Unique"])["Alias"]);

            // The columns the designer offers for the selected table.
            JArray columns = (JArray)Post("appEvents/queryDefinitions/buildColumns", edited);
            Assert.Equal(new[] { "\"customers\".\"id\"", "\"customers\".\"name\"", "\"customers\".\"region\"", "\"customers\".\"email\"" },
                columns.Select(c => (string)c["Name"]));

            // A query the designer could not validate is kept inactive.
            Assert.Equal(id, SaveQuery(edited, 0));
            Assert.False((bool)QueryDefinition(id)["active"]);

            // The delete reports one row, and the application has no queries left.
            Assert.Equal(1, (int)Post("appEvents/queryDefinitions/deleteQuery", new { Id = id }));
            Assert.Empty(Post("appEvents/queryDefinitions/listOfQueries", new { Id = appId }));
        }

        [Fact]
        public void QueryOfAnEvent_TakesTheEventsParameterValues_AndValidationListsTheEvent_WhenItsUniqueColumnChanges()
        {
            int connectionId = SaveConnection();
            string appName = Unique("Sales app");
            int appId = SaveApplication(connectionId, name: appName);
            JObject prompted = CustomersQuery(appId, connectionId, "\"");
            prompted["WhereFiltersDB"] = "\"customers\".\"region\"\u0001I\u0001=\u0001?\u00011\u0001A\u000112\u0001Region?";
            int queryId = SaveQuery(prompted);
            string eventName = Unique("New customer");
            int eventId;
            // The event and its trigger are inserted directly, tying the event to the prompted
            // query.
            using (var con = new SqlConnection(KSSQLHelper.GetConnectionStringByName("KS_Object")))
            {
                con.Open();
                // unique_column holds the alias of the query's unique column, Customer in the
                // default query.
                var insert = new SqlCommand("INSERT INTO dbo.[event] (description, application_id, unique_column) VALUES (@d, @a, 'Customer') RETURNING id", con);
                insert.Parameters.AddWithValue("@d", eventName);
                insert.Parameters.AddWithValue("@a", appId);
                eventId = (int)insert.ExecuteScalar();
                // link_type 'Q' with trigger_id names the query as the event's trigger.
                // parameter_values holds the value for the parameter named in parameter_names.
                var trigger = new SqlCommand("INSERT INTO dbo.[event_trigger] (event_id, link_type, trigger_id, unique_column_selected, parameter_names, parameter_values) " +
                                             "VALUES (@e, 'Q', @q, @u, @n, 'North')", con);
                trigger.Parameters.AddWithValue("@e", eventId);
                trigger.Parameters.AddWithValue("@q", queryId);
                trigger.Parameters.AddWithValue("@u", true);
                // The parameter name has the same shape as the key the generator writes into
                // ParametersDB: the filter column wrapped in "!!" with a 1 after it.
                trigger.Parameters.AddWithValue("@n", "!!\"customers\".\"region\"1!!");
                trigger.ExecuteNonQuery();
            }

            // The query as the event uses it: its prompt takes the event's value.
            JToken parameter = Post("appEvents/queryDefinitions/queryDefinition", new { query = new { Id = queryId }, eventId })["Parameters"].Single();
            Assert.Equal("Region?", (string)parameter["Prompt"]);
            Assert.Equal("North", (string)parameter["Value"]);

            // The query as saved leaves the unique column unchanged, so no event is reported.
            Assert.Empty(Post("appEvents/queryDefinitions/verifyQuery", CustomersQuery(appId, connectionId, "\"", queryId)));

            // The name becomes the unique column: the event is named, and saving hands it the new one.
            JObject query = CustomersQuery(appId, connectionId, "\"", queryId, nameIsUnique: true);
            // Making name unique breaks the event's Customer column, so verifyQuery lists that
            // event with its application.
            JToken warned = Post("appEvents/queryDefinitions/verifyQuery", query).Single();
            Assert.Equal(eventName, (string)warned["Text"]);
            Assert.Equal(appName, (string)warned["Application"]["Text"]);

            // Saving the changed query keeps its id and moves the event onto the new unique
            // column's alias, Name.
            Assert.Equal(queryId, SaveQuery(query));
            using (var con = new SqlConnection(KSSQLHelper.GetConnectionStringByName("KS_Object")))
            {
                con.Open();
                var read = new SqlCommand("SELECT unique_column FROM dbo.[event] WHERE id = @e", con);
                read.Parameters.AddWithValue("@e", eventId);
                Assert.Equal("Name", (string)read.ExecuteScalar());
            }
        }

        [Fact]
        public void RefreshOfQueries_ReQuotesTheQueriesOfAConnectionWhoseQuotingChanged()
        {
            string name = Unique("Sample client");
            // An empty quote saves a connection that doesn't quote table or column names.
            int connectionId = SaveConnection("", name: name);
            int appId = SaveApplication(connectionId);
            int queryId = SaveQuery(CustomersQuery(appId, connectionId, ""));
            // Names are bare, but the alias is still double-quoted, because asChar is always a
            // double quote in SaveConnection.
            Assert.StartsWith("SELECT \r\ncustomers.id AS \"Customer\"", (string)QueryDefinition(queryId)["SqlText"]);

            // The connection now quotes names: its queries follow, and their SQL still runs.
            SaveConnection("\"", connectionId, name);
            JObject query = QueryDefinition(queryId);
            // The stored table and column names now carry the quotes, not only the generated SQL.
            Assert.Equal("\"customers\"", (string)query["SelectedTables"][0]["name"]);
            Assert.Equal("\"customers\".\"id\"", (string)query["ColumnList"][0]["Name"]);
            Assert.Equal(queryId, (int)Post("appEvents/queryDefinitions/listOfQueries", new { Id = appId }).Single()["Id"]);
            JArray rows = Rows(Post("DbDataReader/GetPreviewData", new { ConnectionId = connectionId, SqlText = (string)query["SqlText"] }));
            // The sample customers table has four rows; sorted by name, the first is the same
            // customer as in the other previews.
            Assert.Equal(4, rows.Count);
            Assert.Equal("Alder Supplies", (string)rows[0]["Name"]);
        }

        [Fact]
        public void SchemaReader_ListsTheTablesViewsAndColumnsOfTheClientDatabase()
        {
            int connectionId = SaveConnection();
            // Tables, then views (other tests may add tables to the sample database).
            JArray tables = (JArray)Post("DbSchemaReader/GetSchema", new { Id = connectionId });
            // Looks up one entry's icon by its quoted name; Single fails if the name is missing or
            // appears twice.
            Func<string, string> image = name => (string)tables.Single(t => (string)t["name"] == name)["imageUrl"];
            Assert.Equal("Content/web/treeview/table.png", image("\"customers\""));
            Assert.Equal("Content/web/treeview/table.png", image("\"orders\""));
            Assert.Equal("Content/web/treeview/view-icon.png", image("\"sales_by_region\""));
            // Views are listed after tables, so the view must come after the orders table.
            Assert.True(tables.IndexOf(tables.Single(t => (string)t["name"] == "\"sales_by_region\"")) > tables.IndexOf(tables.Single(t => (string)t["name"] == "\"orders\"")));
            // refresh reloads the schema and must still list the customers table.
            Assert.Contains((JArray)Post("DbSchemaReader/refresh", new { Id = connectionId }), t => (string)t["name"] == "\"customers\"");

            // With the alias o, column names come back as o followed by the quoted column, and
            // they carry type flags.
            JArray columns = (JArray)Post("DbSchemaReader/GetColumnsOfGivenTables", new
            {
                conn = new { Id = connectionId }, tables = new[] { new { name = "\"orders\"", alias = "o" } }
            });
            JToken orderDate = columns.Single(c => (string)c["Name"] == "o.\"order_date\"");
            Assert.True((bool)orderDate["isDateTime"]);
            Assert.True((bool)columns.Single(c => (string)c["Name"] == "o.\"amount\"")["isNumeric"]);

            // A connection that can't be read gets the designer's message.
            HttpResponseMessage failed = Send("DbSchemaReader/GetSchema", new { Id = -5 });
            Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
            Assert.Contains("Unable to load database schema", failed.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void DataReader_PreviewsRowsAndDistinctValuesOfAColumn()
        {
            int connectionId = SaveConnection();
            JArray rows = Rows(Post("DbDataReader/GetPreviewData", new
            {
                ConnectionId = connectionId, SqlText = "SELECT id, order_date, amount FROM orders ORDER BY id"
            }));
            // The sample orders table has five rows, ordered here by id.
            Assert.Equal(5, rows.Count);
            // Numeric values stay numbers in the JSON, so the amount reads back as a decimal.
            Assert.Equal(120.50m, (decimal)rows[0]["amount"]);
            // A SQL date carries no time of day: it comes back as the short date.
            Assert.Equal(new DateTime(2024, 1, 15).ToShortDateString(), (string)rows[0]["order_date"]);

            // GetColumnData returns the distinct values of one column, each as an object with a
            // Value field.
            JArray regions = (JArray)Post("DbDataReader/GetColumnData", new { ConnectionId = connectionId, ColumnName = "region", TableName = "customers" });
            // The test sorts the values itself, so the assertion doesn't depend on the order the
            // API returns them in.
            Assert.Equal(new[] { "North", "South", "West" }, regions.Select(r => (string)r["Value"]).OrderBy(r => r));
        }

        [Fact]
        public void DataSources_ListTheProvidersAndOdbcSources()
        {
            // A GET with no body; the response status isn't checked before the JSON is parsed.
            HttpResponseMessage response = Send("DataSources/getListofDataProviders", null, HttpMethod.Get);
            JArray providers = JArray.Parse(response.Content.ReadAsStringAsync().Result);
            // Single also checks that the provider list holds no duplicate Npgsql entry.
            Assert.Single(providers, p => (string)p["Text"] == "Npgsql");
            Assert.Contains(providers, p => (string)p["Text"] == "System.Data.Odbc");

            // The ODBC driver manager's data sources (unixODBC here; none registered), "None" last.
            response = Send("DataSources/getListofOdbcSources", null, HttpMethod.Get);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            JArray sources = JArray.Parse(response.Content.ReadAsStringAsync().Result);
            // Only the last entry is asserted, so any registered sources ahead of None don't
            // affect the test.
            Assert.Equal("None", (string)sources.Last["Text"]);
        }

        [Fact]
        public void OdbcConnection_WithoutDsn_NamesItsDriverAndReadsTheClientDatabase()
        {
            // DsnLess 1 with DSN "None" makes the connection name its driver instead of a
            // registered source.
            var connection = new
            {
                isNew = true, Text = Unique("ODBC client"), DataProvider = "System.Data.Odbc", CommandTimeout = 30, DsnLess = 1, Dsn = "None",
                Properties = new[]
                {
                    new { propertyName = "DSN", propertyValue = "None", isEncrypted = false },
                    new { propertyName = "Driver", propertyValue = "PostgreSQL Unicode", isEncrypted = false },
                    new { propertyName = "Server", propertyValue = "127.0.0.1", isEncrypted = false },
                    new { propertyName = "Database", propertyValue = "ks_client", isEncrypted = false },
                    new { propertyName = "User", propertyValue = "ks", isEncrypted = false },
                    new { propertyName = "Password", propertyValue = "ks", isEncrypted = false }
                }
            };
            int id = (int)Post("eventDesigner/appEvents/saveConnection", connection);
            JObject details = (JObject)Post("eventDesigner/appEvents/getConnectionDetails", new { Id = id });
            // The Driver property is exposed as a field of the connection details.
            Assert.Equal("PostgreSQL Unicode", (string)details["Driver"]);
            Assert.True((bool)Post("eventDesigner/appEvents/testConnection", details));
            // The row for id 4 is read through the ODBC driver, and its region must match the
            // sample data.
            JArray rows = (JArray)Post("DbDataReader/GetPreviewData", new { ConnectionId = id, SqlText = "SELECT region FROM customers WHERE id = 4" });
            Assert.Equal("West", (string)rows.Single()["region"]);
        }

        [Fact]
        public void Chart_IsBuiltFromTheRowsOfAQuery()
        {
            int connectionId = SaveConnection();
            int appId = SaveApplication(connectionId);
            // Saved first only so the application holds two queries; the chart uses the next one.
            SaveQuery(CustomersQuery(appId, connectionId, "\""));
            // Unquoted table and column names with alias s and no unique column; columns are
            // region then total, sorted by region.
            int queryId = SaveQuery(JObject.FromObject(new
            {
                isNew = true, Description = "Sales by region", ConnectionId = connectionId, Application = new { Id = appId },
                SelectedTables = new[] { new { name = "sales_by_region", alias = "s" } },
                ColumnList = new[] { new { Name = "s.region", Style = "N" }, new { Name = "s.total", Style = "N" } },
                SortColumnList = new[] { new { Name = "s.region" } }
            }));

            // The designer reads the application's queries and the chosen one, and draws the chart from its rows.
            JObject info = (JObject)Post("appEvents/getQueryInformationToChart", new { application = new { Id = appId }, queryId = queryId.ToString() });
            Assert.Equal(2, JArray.Parse((string)info["Queries"]).Count);
            JObject query = JObject.Parse((string)info["QueryDetails"]);
            Assert.Equal(queryId, (int)query["Id"]);

            string chartJson = (string)Post("appEvents/getChart", new
            {
                query,
                parameters = "{type}\u0001Column\u0001\u0001{title}\u0001Sales\u0001\u0001{xAxis}\u0001Region"
            });
            JObject chart = JObject.Parse(chartJson);
            // The chart type is lowercased. Categories come from the first column and the data
            // from the second, in the query's region order.
            Assert.Equal("column", (string)chart["chart"]["type"]);
            Assert.Equal(new[] { "North", "South", "West" }, chart["xAxis"]["categories"].Select(c => (string)c));
            Assert.Equal(new[] { 472.75m, 80m, 15.75m }, chart["series"][0]["data"].Select(d => (decimal)d));
            Assert.Equal("Sales", (string)chart["title"]["text"]);

            // A chart kept for the application (a report row of type 1 over the query): listed with its type, deleted.
            string parameters = "{type}\u0001pie\u0001\u0001{title}\u0001Sales";
            int chartId;
            using (var con = new SqlConnection(KSSQLHelper.GetConnectionStringByName("KS_Object")))
            {
                con.Open();
                // A chart is stored as a report row of type 1, with the query's id as text in
                // filespec and the settings in parameter_types.
                var insert = new SqlCommand("INSERT INTO dbo.[report] (application_id, type, name, filespec, parameter_types) VALUES (@a, 1, 'Sales pie', @q, @p) RETURNING id", con);
                insert.Parameters.AddWithValue("@a", appId);
                insert.Parameters.AddWithValue("@q", queryId.ToString());
                insert.Parameters.AddWithValue("@p", parameters);
                chartId = (int)insert.ExecuteScalar();
            }
            JToken saved = Post("appEvents/getListOfCharts", new { Id = appId }).Single();
            Assert.Equal(chartId, (int)saved["Id"]);
            // The listed type is taken from the {type} setting and comes back as "Pie".
            Assert.Equal("Pie", (string)saved["type"]);
            // Deleting the chart reports one row, and the application has no charts left.
            Assert.Equal(1, (int)Post("appEvents/deleteChart", new { Id = chartId }));
            Assert.Empty(Post("appEvents/getListOfCharts", new { Id = appId }));
        }
    }

    /// <summary>The query-building rules (QueriesDAO.GenerateSQL over SQLGenerator and MitaVel.Query).</summary>
    public class QueryBuildingTests
    {

        /// <summary>
        /// Builds SQL in the test process with a QueriesDAO given the portal logger, so no API or
        /// database is involved.
        /// </summary>
        private static string Generate(Query query, ClientConnection connection)
        {
            return new QueriesDAO(KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger")).GenerateSQL(query, connection);
        }

        /// <summary>
        /// Style decides what the generator does with a column: N plain, S wrapped in SUM, C
        /// wrapped in COUNT.
        /// </summary>
        private static ColumnDefinition Column(string name, string style, string alias = null)
        {
            return new ColumnDefinition { Name = name, Style = style, Alias = alias };
        }

        [Fact]
        public void QueryBuilding_AggregatesGroupByTheOtherColumnsAndSortByTheirExpression()
        {
            // DistinctRows adds DISTINCT after SELECT.
            var query = new Query { DistinctRows = true };
            query.SelectedTables.Add(new TableDefintion { name = "orders", alias = "o" });
            query.ColumnList.Add(Column("o.customer_id", "N", "Customer"));
            query.ColumnList.Add(Column("o.amount", "S", "Total"));
            // Mixing plain and aggregated columns makes the generator group by the plain column,
            // o.customer_id.
            query.ColumnList.Add(Column("o.id", "C"));
            query.SortingDB = "o.amount\u0001D";
            query.ColumnList[1].SortTypeEnum = SortColumn.SortTypes.Descending;
            // As_char is the character that quotes aliases, so aliases come out as 'Customer' and
            // 'Total'.
            var connection = new ClientConnection { As_char = "'" };

            // The ORDER BY repeats the SUM expression of the sorted column instead of its alias,
            // with DESC from the descending sort.
            Assert.Equal("SELECT \r\nDISTINCT \r\no.customer_id AS 'Customer', SUM( o.amount) AS 'Total', COUNT( o.id)\r\n FROM \r\norders o \r\n" +
                         "GROUP BY \r\no.customer_id\r\n ORDER BY \r\nSUM( o.amount) DESC \r\n", Generate(query, connection));
        }

        [Fact]
        public void QueryBuilding_JoinsNestInParenthesesUnlessTheConnectionRemovesThem_AndPromptsBecomeParameters()
        {
            var query = new Query();
            query.SelectedTables.Add(new TableDefintion { name = "orders", alias = "o" });
            query.SelectedTables.Add(new TableDefintion { name = "customers", alias = "c" });
            query.ColumnList.Add(Column("c.name", "N"));
            query.LinksDB = "o!orders\u0001L\u0001c!customers\u0001o.customer_id\u0001c.id";
            query.WhereFiltersDB = "c.region\u0001I\u0001=\u0001?\u00011\u0001A\u000112\u0001Region?";

            // A default connection wraps the join in parentheses; Remove_parentheses drops them
            // and leaves the same join text.
            string withParentheses = Generate(query, new ClientConnection());
            Assert.Contains(" FROM \r\n(orders o LEFT OUTER JOIN customers c ON o.customer_id = c.id )\r\n", withParentheses);
            // A filter with value ? turns into a parameter placeholder after the = sign.
            Assert.Contains(" WHERE c.region  = ", withParentheses);
            Assert.Contains(" FROM \r\norders o LEFT OUTER JOIN customers c ON o.customer_id = c.id \r\n",
                Generate(query, new ClientConnection { Remove_parentheses = true }));

            // The prompt is the query's first parameter, stored with the filter's column.
            Assert.Equal("!!c.region1!!\u0001c.region\u00011\u0001Region?\u0001", query.ParametersDB);
        }

        /// <summary>
        /// A fixed text filter value is put in single quotes, and each quote inside it is doubled.
        /// </summary>
        [Fact]
        public void QueryBuilding_QuotesACharacterFilterValue_DoublingItsQuotes()
        {
            var query = new Query();
            query.SelectedTables.Add(new TableDefintion { name = "customers", alias = "c" });
            query.ColumnList.Add(Column("c.name", "N"));
            query.WhereFiltersDB = "c.name\u0001I\u0001=\u0001O'Brien\u00011\u0001A\u000112\u0001";

            Assert.Contains(" WHERE c.name  = 'O''Brien'", Generate(query, new ClientConnection()));
        }
    }
}
