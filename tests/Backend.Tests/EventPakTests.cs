/*
 * Drives the event-pak round trip end to end over HTTP. A test first builds a connection,
 * application, query, schedule and event through the designer routes. It then exports them to a
 * pak, can rewrite the pak's JSON tables before uploading them as a multipart file, and installs
 * the pak's single application into a fresh folder before reading the result back. Every request
 * carries the bearer token obtained once in the constructor, and Call fails the test on any non-OK
 * status. Install depends on a prior upload, because it reads the pak information the server holds
 * from the last upload.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using MitaVel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Event paks through the running Web API (EventPakController): an application the designer
    /// built is exported to a pak (.epk: KS_Epak's tables as JSON), uploaded (SqlBulkCopy into
    /// KS_Epak) and installed (the transfer procedures into KS_Object), with the warnings the
    /// install leaves.
    /// </summary>
    [Collection("WebApi")]
    public class EventPakTests
    {
        private readonly WebApiFixture _api;
        private readonly string _token;
        private readonly int _userId;

        public EventPakTests(WebApiFixture api)
        {
            _api = api;
            // Reuses WebApiTests' sign-in against the same fixture; the response supplies both the
            // bearer token sent on every call and the user's id, which Install needs to read that
            // user's folder tree.
            JObject token = new WebApiTests(api).SignIn();
            _token = (string)token["access_token"];
            _userId = (int)token["Id"];
        }

        /// <summary>
        /// Sends one request with the bearer token, asserts an OK status and parses the body as
        /// JSON; content may be null, as for the GET routes, and each call uses its own HttpClient,
        /// disposed afterwards.
        /// </summary>
        private JToken Call(HttpMethod method, string route, HttpContent content)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(method, _api.BaseUrl + route) { Content = content };
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                HttpResponseMessage response = client.SendAsync(request).Result;
                string text = response.Content.ReadAsStringAsync().Result;
                // The assertion message carries the route, the numeric status and the body, so a
                // failing route shows why it failed.
                Assert.True(response.StatusCode == HttpStatusCode.OK, route + ": " + (int)response.StatusCode + " " + text);
                return JToken.Parse(text);
            }
        }

        private JToken Post(string route, object body)
        {
            // Newtonsoft serializes the anonymous objects with property names exactly as spelled,
            // so the mixed casing in the callers is what the server receives.
            return Call(HttpMethod.Post, route, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
        }

        private static string Unique(string name)
        {
            // The "N" format has no hyphens, so this appends eight hex digits: "Daily" becomes
            // something like "Daily 3f9a0c1b". Distinct names let the Single lookups by name match
            // one row even when earlier runs left rows behind.
            return name + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// An application as the designer saves one: a connection to ks_client, a query over
        /// customers, and an event that the query triggers, scheduled daily, sending an e-mail.
        /// </summary>
        private int BuildApplication(string appName, string eventName, out string connectionName)
        {
            // The connection's name goes out to the caller so the warnings test can quote it in
            // the expected password warning.
            connectionName = Unique("Sample client");
            int connectionId = (int)Post("eventDesigner/appEvents/saveConnection", new
            {
                Id = 0, isNew = true, Text = connectionName, DataProvider = "Npgsql", CommandTimeout = 30,
                aliasChar_left = "\"", aliasChar_right = "\"", asChar = "\"", CreatedBy = "tester",
                Properties = new[]
                {
                    new { propertyName = "Server", propertyValue = "127.0.0.1", isEncrypted = false },
                    new { propertyName = "Database", propertyValue = "ks_client", isEncrypted = false },
                    new { propertyName = "User Id", propertyValue = "ks", isEncrypted = false },
                    new { propertyName = "Password", propertyValue = "ks", isEncrypted = false }
                }
            });
            // The application is tied to the connection just saved; the route answers with the new
            // id.
            int appId = (int)Post("eventDesigner/appEvents/saveApplication", new { isNew = true, Description = appName, Owner_id = 0, Connection_id = connectionId, CreatedBy = "tester" });
            // t is the quoted table identifier, used as the table name, its alias and the column
            // prefix, which gives "customers"."id".
            const string t = "\"customers\"";
            int queryId = (int)Post("appEvents/queryDefinitions/saveQuery?isValidQuery=1", new
            {
                isNew = true, Description = "Customers", ConnectionId = connectionId, CreatedBy = "tester", Application = new { Id = appId },
                SelectedTables = new[] { new { name = t, alias = t } },
                ColumnList = new[] { new { Name = t + ".\"id\"", Alias = "Customer", Style = "N", Unique = true, isInt = true } }
            });
            // The saved query is read back in full, and that whole object is passed below as the
            // trigger's Query.
            JObject query = (JObject)Post("appEvents/queryDefinitions/queryDefinition", new { query = new { Id = queryId }, eventId = 0 });
            // Days_7 and Months_12 hold one flag per weekday and per month, all set here, so the
            // daily schedule applies every day of the year.
            int scheduleId = (int)Post("appEvents/saveSchedule", new
            {
                IsNew = true, Id = 0, Text = Unique("Daily"), Active = true, Frequency = Schedule.FREQUENCY_DAILY,
                Daily_Time = new DateTime(2024, 1, 1, 7, 30, 0), Days_7 = "1111111", Months_12 = "111111111111", First_date = new DateTime(2024, 1, 1), CreatedBy = "tester"
            });
            // The deliverable's subject placeholder {Customer} matches the column alias given to
            // the query's only column.
            Post("appEvents/saveEvent", new
            {
                isNew = true, Id = 0, Text = eventName, Priority = 3, active = true, CreatedBy = "tester",
                Application = new { Id = appId }, EventSchedule = new { Id = scheduleId, ScheduleType = 0 },
                triggers = new[] { new { Type = (int)KSEntity.EntityTypes.QueryDefinitions, Sequence = 1, isNew = true, Query = query } },
                deliverables = new[] { new { DeliverableType = (int)DeliverableTypes.Email, deliverableOrder = 1, messageSubject = "New customer {Customer}", messageText = "Welcome.", messageIsPlainText = true, emailAccount = new { Id = -1 } } }
            });
            return appId;
        }

        /// <summary>Exports the application to a pak and uploads the pak (as the given JSON when changed).</summary>
        private JObject ExportAndUpload(int appId, string appName, Func<JObject, JObject> change = null)
        {
            // The export answers with the pak as a JSON string of tables keyed by table name; the
            // description, version and release date given here are what getEPakInformation reports
            // after upload.
            string pak = (string)Post("eventPak/exportDataToKSEPak", new
            {
                description = "Sales pak", version = "1.0", releaseDate = new DateTime(2024, 5, 1), notes = "for tests",
                eventPakApps = new[] { new { application = new { Id = appId, Description = appName } } }
            });
            JObject tables = JObject.Parse(pak);
            // The hook lets a test alter the tables, so that the upload looks like a pak made
            // elsewhere; its return value replaces the tables.
            if (change != null) tables = change(tables);
            var form = new MultipartFormDataContent();
            // The possibly edited JSON is sent as UTF-8 bytes in the form field "file", with an
            // .epk file name.
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(tables.ToString())), "file", "sales.epk");
            JToken uploaded = Call(HttpMethod.Post, "eventPak/uploadFile", form);
            // The upload answers with a key/value pair: Key is the success flag, and Value is the
            // message shown if it fails.
            Assert.True((bool)uploaded["Key"], (string)uploaded["Value"]);
            // The tables are returned as uploaded, so callers can check their contents.
            return tables;
        }

        /// <summary>Installs the uploaded pak's only application, renamed, into a new folder; gives the new application's id.</summary>
        private int Install(string name)
        {
            JToken info = Call(HttpMethod.Get, "eventPak/getEPakInformation", null);
            // Single requires the uploaded pak to hold exactly one application.
            JToken app = info["eventPakApps"].Single();
            // A new folder for each install means the lookup below finds only this install's
            // application.
            int folderId = (int)Post("eventDesigner/appEvents/saveFolder", new { isNew = true, Description = Unique("Installed"), Owner_id = 0, CreatedBy = "tester" });
            // The pak's application id is sent with the new name, so the installed copy carries
            // that name inside the destination folder.
            Assert.True((bool)Post("eventPak/migrateProcessToKSObject", new[]
            {
                new { application = new { Id = (int)app["application"]["Id"], Description = name }, isInToFolder = true, destination = new { Id = folderId } }
            }));
            JArray tree = (JArray)Post("eventDesigner/appEvents/getListOfAppsFolders", new { Id = _userId });
            // Walks the tree from the root node, whose Id is 0, to the new folder and then to the
            // application by name, and yields its id; any level without exactly one match throws.
            return (int)tree.Single(n => (int)n["Id"] == 0)["Items"].Single(n => (int)n["Id"] == folderId)["Items"].Single(n => (string)n["Text"] == name)["Id"];
        }

        [Fact]
        public void ExportedApplication_InstalledFromItsPak_BringsItsQueriesAndEventsBack()
        {
            string appName = Unique("Sales app"), eventName = Unique("New customer");
            int appId = BuildApplication(appName, eventName, out _);
            JObject pak = ExportAndUpload(appId, appName);
            // The pak's epak table holds the header row, and its appslist row with icode "0"
            // carries the application's description.
            Assert.Equal("Sales pak", (string)pak["epak"].Single()["description"]);
            Assert.Equal(appName, (string)pak["appslist"].Single(r => (string)r["icode"] == "0")["description"]);
            Assert.Equal(eventName, (string)pak["event"].Single()["description"]);

            JToken info = Call(HttpMethod.Get, "eventPak/getEPakInformation", null);
            // The information route reports the header given at export, read back from the
            // uploaded pak.
            Assert.Equal("Sales pak", (string)info["description"]);
            Assert.Equal("1.0", (string)info["version"]);
            Assert.Equal(new DateTime(2024, 5, 1), (DateTime)info["releaseDate"]);
            Assert.Equal(appName, (string)info["eventPakApps"].Single()["application"]["Description"]);

            string installed = Unique("Installed sales app");
            int newAppId = Install(installed);
            // Installing creates a new application rather than reusing the exported one.
            Assert.NotEqual(appId, newAppId);
            JToken query = Post("appEvents/queryDefinitions/listOfQueries", new { Id = newAppId }).Single();
            Assert.Equal("Customers", (string)query["Description"]);
            JToken listed = Post("appEvents/eventsList", new { Id = newAppId }).Single();
            JObject ev = (JObject)Post("appEvents/getEventDefinition", new { Id = (int)listed["Id"] });
            Assert.Equal(eventName, (string)ev["Text"]);
            Assert.Equal(installed, (string)ev["Application"]["Text"]);
            // The installed trigger points at the query listed under the new application.
            Assert.Equal((int)query["Id"], (int)ev["triggers"].Single()["Query"]["Id"]);
            Assert.Equal(Schedule.FREQUENCY_DAILY, (string)ev["EventSchedule"]["Frequency"]);
            Assert.Equal("New customer {Customer}", (string)ev["deliverables"].Single()["messageSubject"]);

            // The original is untouched, and nothing is left to do: the password came in plain text.
            Assert.Equal(eventName, (string)Post("appEvents/eventsList", new { Id = appId }).Single()["Text"]);
            Assert.Empty(Call(HttpMethod.Get, "eventPak/getEventPakWarnings?type=test", null));
        }

        [Fact]
        public void Warnings_NameTheMissingCredentialsAndWhatThisDatabaseCouldNotTake()
        {
            string appName = Unique("Sales app");
            int appId = BuildApplication(appName, Unique("New customer"), out string connection);
            // As a pak made on another installation and version comes: the connection's password,
            // kept encrypted there, left it empty; a table and a column this database does not have.
            ExportAndUpload(appId, appName, tables =>
            {
                // The Password row is found by name among the exported connection properties.
                JObject password = (JObject)tables["connection_properties"].Single(p => (string)p["name"] == "Password");
                password["encrypted"] = true;
                // Marked encrypted but with a null value, the password arrives as a missing
                // credential, which the install reports as a warning.
                password["value"] = null;
                // An extra table and an extra column on every query row stand for parts of the
                // schema that this database lacks.
                tables["legacy_table"] = JArray.FromObject(new[] { new { id = 1 } });
                foreach (JObject row in tables["query"]) row["legacy_column"] = "x";
                return tables;
            });

            Install(Unique("Installed sales app"));
            // Assert.Equal over sequences checks both count and order: the password warning first,
            // then the column, then the table.
            Assert.Equal(new[]
            {
                "The connection \"" + connection + "\" has no Password: enter it before the events that use it run.",
                "The column 'legacy_column' from table 'query' has not been imported because it does not exist in the target database.",
                "The table 'legacy_table' has not been installed due to does not exist in target database."
            }, Call(HttpMethod.Get, "eventPak/getEventPakWarnings?type=test", null).Select(w => (string)w));
        }
    }
}
