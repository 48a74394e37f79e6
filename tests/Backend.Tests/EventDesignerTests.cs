/*
 * Integration tests drive the running Web API over HTTP through the shared "WebApi" fixture. The
 * constructor signs in and keeps the bearer token and the user id. Every call goes through Send:
 * Post asserts a 200 status and parses the JSON, and Refused asserts a chosen error status and
 * returns the body. Builder helpers save connections, applications, queries, schedules, groups,
 * users and events, each with a name made unique, so tests can share one database. Some tests
 * write rows directly through DAO classes, then read them back through the API.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using KSDAO;
using MitaVel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The event designer, part 2, through the running Web API: events (triggers, deliverables,
    /// subscribers, dependencies, schedules, run now, tracker), Basic scripts, reports and SSRS
    /// servers, web API definitions, delivered items, subscribers, job streams and copy/paste.
    /// The applications, connections and queries they build on are part 1's (DesignerTests); the
    /// client database is ks_client (database/client_sample.sql).
    /// </summary>
    [Collection("WebApi")]
    public class EventDesignerTests
    {
        /// <summary>
        /// Used as outlineOwnerId for new groups. Groups under Users are saved with section 3000,
        /// and groups under Computers with section 2000.
        /// </summary>
        private const int UsersTop = 3, ComputersTop = 2; // the subscriber tree's Users and Computers nodes
        private readonly WebApiFixture _api;
        private readonly string _token;
        private readonly int _userId;

        public EventDesignerTests(WebApiFixture api)
        {
            _api = api;
            // Signs in through WebApiTests' helper. The answer carries the access token and the
            // signed-in user's Id, and per-user routes need that Id.
            JObject token = new WebApiTests(api).SignIn();
            _token = (string)token["access_token"];
            _userId = (int)token["Id"];
        }

        // ---- calling the API ------------------------------------------------------------------------

        private HttpResponseMessage Send(string route, object body)
        {
            using (var client = new HttpClient())
            {
                // A null body makes a GET request. Any other body makes a POST request.
                var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, _api.BaseUrl + route);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                if (body != null)
                    request.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                // The default SendAsync buffers the content before .Result returns, so callers can
                // still read it after the client is disposed.
                return client.SendAsync(request).Result;
            }
        }

        private JToken Post(string route, object body)
        {
            HttpResponseMessage response = Send(route, body);
            string text = response.Content.ReadAsStringAsync().Result;
            // A failure message carries the route, the status and the body the server sent, so the
            // cause shows in the test output.
            Assert.True(response.StatusCode == HttpStatusCode.OK, route + ": " + (int)response.StatusCode + " " + text);
            // JToken rather than JObject, because routes answer objects, arrays or bare numbers
            // and booleans.
            return JToken.Parse(text);
        }

        /// <summary>A request the code refuses: its status and the text it answers with.</summary>
        private string Refused(string route, object body, HttpStatusCode status)
        {
            HttpResponseMessage response = Send(route, body);
            string text = response.Content.ReadAsStringAsync().Result;
            // Same as Post, but the expected status is given and the raw text is returned for
            // message checks.
            Assert.True(response.StatusCode == status, route + ": " + (int)response.StatusCode + " " + text);
            return text;
        }

        private static string Unique(string name)
        {
            // Appends eight hex characters from a new Guid. SaveEvent and the list lookups rely on
            // this to find exactly one match.
            return name + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        // ---- what events are built on (part 1's jobs, as the designer saves them) -------------------

        private int SaveApplication()
        {
            // The connection is saved first, because the application needs its id. It points at
            // the local sample database through Npgsql and quotes identifiers with double quotes.
            int connectionId = (int)Post("eventDesigner/appEvents/saveConnection", new
            {
                Id = 0, isNew = true, Text = Unique("Sample client"), DataProvider = "Npgsql", CommandTimeout = 30,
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
            // Returns the new application's id.
            return (int)Post("eventDesigner/appEvents/saveApplication", new
            {
                isNew = true, Description = Unique("Sales app"), Owner_id = 0, Connection_id = connectionId, CreatedBy = "tester"
            });
        }

        /// <summary>A query over customers (unique column "Customer" = id, and "Name"), read back whole.</summary>
        private JObject SaveCustomersQuery(int appId)
        {
            // The query must name the application's connection, so that id is read back from the
            // user's application list.
            int connectionId = (int)Post("eventDesigner/appEvents/getListOfApps", new { Id = _userId }).Single(a => (int)a["Id"] == appId)["ConnectionId"];
            // The table name is quoted with the connection's alias characters.
            const string t = "\"customers\"";
            // The query string marks the query as valid when it is saved.
            int id = (int)Post("appEvents/queryDefinitions/saveQuery?isValidQuery=1", new
            {
                isNew = true, Description = Unique("Customers"), ConnectionId = connectionId, CreatedBy = "tester",
                Application = new { Id = appId },
                SelectedTables = new[] { new { name = t, alias = t } },
                ColumnList = new[]
                {
                    new { Name = t + ".\"id\"", Alias = "Customer", Style = "N", Unique = true, isInt = true },
                    new { Name = t + ".\"name\"", Alias = "Name", Style = "N", Unique = false, isInt = false }
                },
                SortColumnList = new[] { new { Name = t + ".\"name\"" } }
            });
            // Read back by id with eventId 0. The result is the whole definition that triggers and
            // copies are built from.
            return (JObject)Post("appEvents/queryDefinitions/queryDefinition", new { query = new { Id = id }, eventId = 0 });
        }

        private int SaveDailySchedule(string name)
        {
            // A daily schedule. Days_7 holds one flag per weekday and Months_12 one per month.
            // Daily_Time carries the time of day.
            return (int)Post("appEvents/saveSchedule", new
            {
                IsNew = true, Id = 0, Text = name, Active = true, Frequency = Schedule.FREQUENCY_DAILY,
                Daily_Time = new DateTime(2024, 1, 1, 7, 30, 0), Days_7 = "0111110", Months_12 = "111111111111",
                First_date = new DateTime(2024, 1, 1), CreatedBy = "tester"
            });
        }

        private int SaveGroup(int parent, int section, string name)
        {
            // iCode "G" saves a group. The parent id and section choose the branch of the tree.
            return (int)Post("subscribers/saveGroupOrFolderSubs", new { isNew = true, Id = 0, description = name, iCode = "G", section, outlineOwnerId = parent, CreatedBy = "tester" });
        }

        private int SaveUser(int groupId, string name, string email)
        {
            // The first name is the first word of the full name.
            return (int)Post("subscribers/saveUserDefinition", new
            {
                isNew = true, Id = 0, outlineOwnerId = groupId, fullName = name, firstName = name.Split(' ')[0], lastName = "Tester",
                emailAddress1 = email, active = true, CreatedBy = "tester"
            });
        }

        /// <summary>Saves an event as the designer does (SaveEvent answers the last part's count, not
        /// the id) and finds its id in the application's list.</summary>
        private int SaveEvent(JObject ev, int appId)
        {
            // The save's answer is ignored. The event is then found by its Text, and Single throws
            // if two events in the application share it.
            Post("appEvents/saveEvent", ev);
            return (int)Post("appEvents/eventsList", new { Id = appId }).Single(e => (string)e["Text"] == (string)ev["Text"])["Id"];
        }

        private static JObject NewEvent(int appId, string name, params object[] deliverables)
        {
            // A JObject, so tests can set more fields by key before saving. The params
            // deliverables become the "deliverables" array.
            return JObject.FromObject(new
            {
                isNew = true, Id = 0, Text = name, Priority = 3, active = true, CreatedBy = "tester",
                Application = new { Id = appId }, EventSchedule = new { Id = 0 }, deliverables
            });
        }

        private static object Email(string subject, string text)
        {
            // A plain-text e-mail deliverable with emailAccount Id -1.
            return new { DeliverableType = (int)DeliverableTypes.Email, deliverableOrder = 1, messageSubject = subject, messageText = text, messageIsPlainText = true, emailAccount = new { Id = -1 } };
        }

        private JObject ReadEvent(int id)
        {
            return (JObject)Post("appEvents/getEventDefinition", new { Id = id });
        }

        // ---- events ----------------------------------------------------------------------------------

        [Fact]
        public void Event_WithQueryTriggerEmailToSubscriberAndDailySchedule_ReadsBackWhole()
        {
            int appId = SaveApplication();
            JObject query = SaveCustomersQuery(appId);
            string scheduleName = Unique("Weekdays 07:30");
            int scheduleId = SaveDailySchedule(scheduleName);
            // The group sits under the Users node, and the user is created inside it.
            int groupId = SaveGroup(UsersTop, 3000, Unique("Buyers"));
            int userId = SaveUser(groupId, "Ann Smith", "ann@example.invalid");
            // A second event that the tested event will depend on.
            int upstream = SaveEvent(NewEvent(appId, Unique("Upstream")), appId);

            string name = Unique("New customers");
            string lookup = Unique("new-customers");
            JObject ev = NewEvent(appId, name, Email("New customers", "Dear {Name},\r\nwelcome."));
            ev["lookup"] = lookup;
            ev["notes"] = "sent every weekday";
            // Links the saved schedule with Holidays set. The list shows the schedule's Text as
            // ScheduleDesc.
            ev["EventSchedule"] = JObject.FromObject(new { Id = scheduleId, ScheduleType = 0, Holidays = true });
            ev["triggers"] = JArray.FromObject(new[] { new { Type = (int)KSEntity.EntityTypes.QueryDefinitions, Sequence = 1, isNew = true, Query = query } });
            ev["userSubs"] = JArray.FromObject(new[] { new { Id = userId, subscriberType = (int)SubscriberTypes.USER, email = true } });
            ev["dependencies"] = JArray.FromObject(new[] { new { eventDefinition = new { Id = upstream } } });
            int id = SaveEvent(ev, appId);
            Assert.Equal(scheduleName, (string)Post("appEvents/eventsList", new { Id = appId }).Single(e => (int)e["Id"] == id)["ScheduleDesc"]);

            JObject read = ReadEvent(id);
            Assert.Equal(name, (string)read["Text"]);
            Assert.Equal(lookup, (string)read["lookup"]);
            Assert.Equal(3, (int)read["Priority"]);
            Assert.Equal("sent every weekday", (string)read["notes"]);
            Assert.True((bool)read["active"]);
            Assert.Equal("Customer", (string)read["uniqueColumn"]); // the query trigger's unique column

            JToken schedule = read["EventSchedule"];
            Assert.Equal(scheduleId, (int)schedule["Id"]);
            Assert.Equal(Schedule.FREQUENCY_DAILY, (string)schedule["Frequency"]);
            // The time of day survives the round trip unchanged.
            Assert.Equal(new DateTime(2024, 1, 1, 7, 30, 0), (DateTime)schedule["Daily_Time"]);
            Assert.Equal("0111110", (string)schedule["Days_7"]);
            Assert.True((bool)schedule["Holidays"]);

            JToken trigger = read["triggers"].Single();
            Assert.Equal((int)KSEntity.EntityTypes.QueryDefinitions, (int)trigger["Type"]);
            Assert.Equal((int)query["Id"], (int)trigger["Query"]["Id"]);
            // The trigger's Text is the query's description.
            Assert.Equal((string)query["Description"], (string)trigger["Text"]);

            JToken email = read["deliverables"].Single();
            Assert.Equal((int)DeliverableTypes.Email, (int)email["DeliverableType"]);
            Assert.Equal("New customers", (string)email["messageSubject"]);
            // The CRLF in the text survives the round trip.
            Assert.Equal("Dear {Name},\r\nwelcome.", (string)email["messageText"]);
            Assert.True((bool)email["messageIsPlainText"]);

            JToken subscriber = read["userSubs"].Single();
            Assert.Equal(userId, (int)subscriber["Id"]);
            Assert.Equal("Ann Smith", (string)subscriber["fullName"]);
            Assert.True((bool)subscriber["email"]);
            Assert.Equal(upstream, (int)read["dependencies"].Single()["eventDefinition"]["Id"]);

            // What the event offers its deliverables, and the events the subscriber gets.
            Assert.Equal(new[] { "{Customer}", "{Name}" }, Post("appEvents/getOutputVariables", read).Select(c => (string)c["Alias"]));
            // The subscriber side lists this event with the e-mail flag set.
            Assert.Contains(Post("subscribers/getEventsForSubscriber", new { Id = userId, subscriberType = (int)SubscriberTypes.USER }), s => (int)s["eventId"] == id && (bool)s["email"]);

            // Saved again as read: still one trigger, one deliverable; the lookup is this event's.
            read["isNew"] = false;
            read["notes"] = "changed";
            Post("appEvents/saveEvent", read);
            JObject again = ReadEvent(id);
            Assert.Equal("changed", (string)again["notes"]);
            // The trigger keeps its Id, so saving again updates it in place instead of adding a
            // new trigger.
            Assert.Equal((int)trigger["Id"], (int)again["triggers"].Single()["Id"]);
            Assert.Single(again["deliverables"]);
            // The check ignores the event that owns the lookup and reports a clash for any other
            // event.
            Assert.False((bool)Post("appEvents/existDuplicateEventLookup", new { Id = id, lookup }));
            Assert.True((bool)Post("appEvents/existDuplicateEventLookup", new { Id = upstream, lookup }));
        }

        [Fact]
        public void RunNow_WritesThePendingEventAndEnablesModule3()
        {
            int appId = SaveApplication();
            string name = Unique("Run me");
            int id = SaveEvent(NewEvent(appId, name), appId);
            // Before runNow, no run is pending for the event.
            Assert.True((bool)Post("appEvents/isNotEventPending", new { sectionId = id }));

            // Section 500 with the event id marks what to run. The answer is the new run's id.
            int runId = (int)Post("appEvents/runNow", new { section = 500, sectionId = id, priority = 3, description = name, Created_User = "tester" });

            Assert.False((bool)Post("appEvents/isNotEventPending", new { sectionId = id }));
            // The monitor's pending list shows the run under the event's description.
            Event pending = new KSEventDAO(null).GetPendingApplicationEvents(_userId, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)).Single(e => e.Description == name);
            Assert.Equal(runId, pending.ID);
            Assert.Equal(3, pending.Priority);
            Assert.False(pending.Complete);
            // runNow also leaves an unread message for server 3.
            Assert.Contains(new ServiceDAO(null).GetMessageDetail(), m => m.Server_ID == 3 && !m.Read);
        }

        [Fact]
        public void Schedules_AreSavedListedChangedAndDeleted_OneInUseIsKept()
        {
            string name = Unique("Daily");
            int id = SaveDailySchedule(name);
            // A null body sends a GET.
            JToken listed = Post("appEvents/getSchedules", null).Single(s => (int)s["Id"] == id);
            Assert.Equal(name, (string)listed["Text"]);

            Assert.Equal(name, (string)Post("appEvents/getScheduleDetails", new { Id = id })["Text"]);
            // Updating returns the same id. The schedule switches to every 15 minutes.
            Assert.Equal(id, (int)Post("appEvents/saveSchedule", new
            {
                IsNew = false, Id = id, Text = name, Active = true, Frequency = Schedule.FREQUENCY_MINUTES, Minutes = 15,
                Days_7 = "1111111", Months_12 = "111111111111", CreatedBy = "tester"
            }));
            JObject changed = (JObject)Post("appEvents/getScheduleDetails", new { Id = id });
            Assert.Equal(15, (int)changed["Minutes"]);
            Assert.Equal(Schedule.FREQUENCY_MINUTES, (string)changed["Frequency"]);

            // An event keeps its times: the schedule it uses is not deleted.
            int appId = SaveApplication();
            JObject ev = NewEvent(appId, Unique("Scheduled"));
            ev["EventSchedule"] = JObject.FromObject(new { Id = id });
            int eventId = SaveEvent(ev, appId);
            // Deleting returns 0 while an event uses the schedule. It returns 1 once the event is
            // gone.
            Assert.Equal(0, (int)Post("appEvents/deleteSchedule", new { Id = id }));
            Assert.Equal(1, (int)Post("appEvents/deleteEvent", new { Id = eventId }));
            Assert.Equal(1, (int)Post("appEvents/deleteSchedule", new { Id = id }));
            Assert.DoesNotContain(Post("appEvents/getSchedules", null), s => (int)s["Id"] == id);
        }

        [Fact]
        public void DuplicatedEvent_IsASeparateCopy()
        {
            int appId = SaveApplication();
            JObject query = SaveCustomersQuery(appId);
            int target = SaveApplication();
            string name = Unique("Original");
            JObject ev = NewEvent(appId, name, Email("Copied subject", "Copied text"));
            ev["triggers"] = JArray.FromObject(new[] { new { Type = (int)KSEntity.EntityTypes.QueryDefinitions, Sequence = 1, isNew = true, Query = query } });
            int id = SaveEvent(ev, appId);

            // Pastes into the second application. The answer is the new event's id.
            int copyId = (int)Post("knowledgeSync/pasteItem", new { objectType = new { Type = (int)KSEntity.EntityTypes.Event }, user = new { Id = _userId }, appId = target, copiedObject = new { Id = id } });
            Assert.NotEqual(id, copyId);
            Assert.Equal(copyId, (int)Post("appEvents/eventsList", new { Id = target }).Single()["Id"]);
            JObject copy = ReadEvent(copyId);
            Assert.Equal(name, (string)copy["Text"]);
            // The copy still points at the same query, which is not copied.
            Assert.Equal((int)query["Id"], (int)copy["triggers"].Single()["Query"]["Id"]);
            Assert.Equal("Copied subject", (string)copy["deliverables"].Single()["messageSubject"]);

            // Changing or deleting the copy leaves the original as it was.
            copy["isNew"] = false;
            copy["Text"] = name + " copy";
            // Clearing the copy's triggers must leave the original's one trigger in place.
            copy["triggers"] = new JArray();
            Post("appEvents/saveEvent", copy);
            JObject original = ReadEvent(id);
            Assert.Equal(name, (string)original["Text"]);
            Assert.Single(original["triggers"]);
            Assert.Equal(1, (int)Post("appEvents/deleteEvent", new { Id = copyId }));
            Assert.Single(ReadEvent(id)["triggers"]);

            // Pasting without a signed-in user is refused by the controller's own check.
            Assert.Contains("Request is not valid.", Refused("knowledgeSync/pasteItem",
                new { objectType = new { Type = (int)KSEntity.EntityTypes.Event }, user = new { Id = 0 }, appId = target, copiedObject = new { Id = id } },
                HttpStatusCode.InternalServerError));
        }

        [Fact]
        public void MismatchedRepeatTags_AreRefusedWithTheCodesAnswer_NothingIsSaved()
        {
            int appId = SaveApplication();
            // Two BEGIN tags against one END tag. The save fails with status 500, and the check's
            // own message comes back.
            string text = Refused("appEvents/saveEvent", NewEvent(appId, Unique("Broken"), Email("s", "{BEGIN*REPEAT} a {BEGIN*REPEAT} b {END*REPEAT}")), HttpStatusCode.InternalServerError);
            Assert.Contains("Mismatched BEGIN*REPEAT/END*REPEAT tags found in email message.", text);
            Assert.DoesNotContain(" at ", text); // the message, not the stack trace
            // The refused event was not stored in the application.
            Assert.Empty(Post("appEvents/eventsList", new { Id = appId }));
        }

        [Fact]
        public void EventTracker_ListsTheTriggeredValues_DeletesThem_AReusedEventForgetsThem()
        {
            int appId = SaveApplication();
            JObject ev = NewEvent(appId, Unique("Tracked"));
            ev["triggers"] = JArray.FromObject(new[] { new { Type = (int)KSEntity.EntityTypes.QueryDefinitions, Sequence = 1, isNew = true, Query = SaveCustomersQuery(appId) } });
            int id = SaveEvent(ev, appId);

            // What the DB module records for the values the event triggered for.
            var db = new KSDBDAO(null);
            var seen = new DateTime(2024, 5, 1, 8, 0, 0);
            foreach (string value in new[] { "1", "2", "3" })
                db.InsertTriggered(new KSTriggeredItem(0) { EventID = id, UniqueValue = value, TriggerTable = "triggernumber", LastDate = seen });

            // uniqueColumn names the column under which the values are listed.
            JArray tracked = (JArray)Post("appEvents/getEventTrackRecords", new { Id = id, uniqueColumn = "Customer" });
            Assert.Equal(new[] { "1", "2", "3" }, tracked.Select(r => (string)r["Customer"]));
            Assert.Equal(seen, (DateTime)tracked[0]["Triggered Date/Time"]);

            // Deletes by the first record's id. The answer counts one deleted row, which leaves
            // two.
            Assert.Equal(1, (int)Post("appEvents/deleteEventTrackRecords", new { eventId = id, deleteAll = false, idsToDelete = (string)tracked[0]["id"] }));
            Assert.Equal(2, Post("appEvents/getEventTrackRecords", new { Id = id, uniqueColumn = "Customer" }).Count());
            // An event id of 0 is refused, even with deleteAll set.
            Assert.Contains("Event Id is not a valid number.", Refused("appEvents/deleteEventTrackRecords", new { eventId = 0, deleteAll = true, idsToDelete = "" }, HttpStatusCode.InternalServerError));

            // "Re-use input data": saving and running the event forget what it triggered for.
            JObject read = ReadEvent(id);
            read["isNew"] = false;
            // Setting keepLastCheckedRecord and saving clears the triggered values.
            read["keepLastCheckedRecord"] = true;
            Post("appEvents/saveEvent", read);
            Assert.Empty(Post("appEvents/getEventTrackRecords", new { Id = id, uniqueColumn = "Customer" }));
            db.InsertTriggered(new KSTriggeredItem(0) { EventID = id, UniqueValue = "4", TriggerTable = "triggernumber", LastDate = seen });
            // runNow answers with a positive run id and clears the newly inserted value again.
            Assert.True((int)Post("appEvents/runNow", new { section = 500, sectionId = id, priority = 3, description = "re-use" }) > 0);
            Assert.Empty(Post("appEvents/getEventTrackRecords", new { Id = id, uniqueColumn = "Customer" }));
        }

        [Fact]
        public void Deliverables_OfATriggeredEventsPackage_AreListedWithTheirFiles()
        {
            int appId = SaveApplication();
            int groupId = SaveGroup(UsersTop, 3000, Unique("Readers"));
            int userId = SaveUser(groupId, "Bob Reader", "bob@example.invalid");
            // A file deliverable in second place, with one file path.
            var files = new { DeliverableType = (int)DeliverableTypes.File, deliverableOrder = 2, files = new[] { new { fileName = "/tmp/terms.pdf", isNew = true } } };
            int id = SaveEvent(NewEvent(appId, Unique("Delivered"), files), appId);

            // What the DB module writes for a triggered event: its package with an attached file and
            // an e-mail to the user that carries the files.
            var package = new Package { isNew = true, Section = 500, SectionID = id, Application = new KS_Application { Id = appId }, Event = "Delivered", Subject = "s", CreatedBy = "DB", ModifiedBy = "DB" };
            // package.Id is read after this call, so the save has to fill it in.
            new PackageDAO(null).SaveUpdatePackage(package);
            new KSDBDAO(null).CreateAttachment(new Attachment { Section = 500, Section_ID = id, Package_ID = package.Id, FileName = "/tmp/orders.csv", CreateDate = DateTime.Now, ModifiedDate = DateTime.Now, CreatedBy = "DB", ModifiedBy = "DB" });
            // An e-mail to the user (target section 3000) with Email_File set, so the files go
            // with it.
            int mailId = new EmailDAO(null).SaveUpdateEmail(new Email
            {
                IsNew = true, Section = 500, Section_Id = id, Package_Id = package.Id, Target_Section = 3000, Target_Id = userId,
                Address = "bob@example.invalid", Email_File = true, CreatedBy = "DB", ModifiedBy = "DB", CreateDate = DateTime.Now
            });

            // One item per delivered e-mail of the package.
            JToken item = Post("appEvents/deliverables/getDeliverables", new { PackageID = package.Id }).Single();
            Assert.Equal("out_email", (string)item["item"]);
            Assert.Equal(mailId, (int)item["Id"]);
            Assert.Equal("bob@example.invalid", (string)item["reportSize"]); // the address column of the list
            Assert.Equal("Bob Reader", (string)item["CreatedBy"]);            // the subscriber's name
            Assert.True((bool)item["haveAttachedFile"]);
            Assert.Equal(package.Id, (int)item["attachmentPackageId"]);
            Assert.Equal(new[] { "/tmp/terms.pdf", "/tmp/orders.csv" }, item["attachmentFileName"].Select(f => (string)f)); // the event's, the package's
        }

        // ---- Basic scripts, reports, web APIs ------------------------------------------------------

        [Fact]
        public void BasicScript_IsSavedWithItsVariables_TriggersAnEvent_IsCopiedAndDeleted()
        {
            int appId = SaveApplication();
            // A temp script with two Global declarations and one assignment.
            string file = Path.Combine(Path.GetTempPath(), Unique("tally").Replace(' ', '_') + ".bas");
            File.WriteAllText(file, "Global CustomerName As String\nGlobal Total As Double\nCustomerName = \"x\"\n");
            string name = Unique("Tally");
            // The script is saved with Connection Id 0.
            int id = (int)Post("appEvents/saveBasicScript", new { isNew = true, Id = 0, name, description = "Counts customers", fileSpec = file, App = new { Id = appId }, Connection = new { Id = 0 }, CreatedBy = "tester" })["Id"];
            JToken listed = Post("appEvents/getListOfBasicScripts", new { Id = appId }).Single();
            Assert.Equal(id, (int)listed["Id"]);
            Assert.Equal(name, (string)listed["name"]);
            Assert.Equal(file, (string)listed["fileSpec"]);

            // A script trigger offers the script's global variables; the event reads it back.
            JObject ev = NewEvent(appId, Unique("Scripted"));
            ev["triggers"] = JArray.FromObject(new[] { new { Type = (int)KSEntity.EntityTypes.Scripts, Sequence = 1, isNew = true, BasicScript = new { Id = id } } });
            // The globals are offered lower-cased and braced, in declaration order. The assignment
            // line adds nothing.
            Assert.Equal(new[] { "{customername}", "{total}" }, Post("appEvents/getOutputVariables", ev).Select(c => (string)c["Alias"]));
            JToken trigger = ReadEvent(SaveEvent(ev, appId))["triggers"].Single();
            Assert.Equal((int)KSEntity.EntityTypes.Scripts, (int)trigger["Type"]);
            Assert.Equal("Counts customers", (string)trigger["Text"]);

            // Pasted into the same application, so the list holds both ids afterwards.
            int copyId = (int)Post("knowledgeSync/pasteItem", new { objectType = new { Type = (int)KSEntity.EntityTypes.BasicScript }, user = new { Id = _userId }, appId, copiedObject = new { Id = id } });
            Assert.Equal(new[] { id, copyId }.OrderBy(x => x), Post("appEvents/getListOfBasicScripts", new { Id = appId }).Select(s => (int)s["Id"]).OrderBy(x => x));
            Assert.Equal(1, (int)Post("appEvents/deleteBasicScript", new { Id = copyId }));

            // A file the server cannot read: the controller's answer.
            Assert.Contains("Could not find file", Refused("appEvents/saveBasicScript", new { isNew = true, Id = 0, name, fileSpec = file + ".missing", App = new { Id = appId } }, HttpStatusCode.NotFound));
        }

        [Fact]
        public void Reports_AndSsrsServers_AreSavedReadCopiedDeleted_ReadingParametersFailsAsTheStandInsDo()
        {
            int appId = SaveApplication();
            string serverName = Unique("Report server");
            // The password is encrypted as the UI sends it. Both URLs aim at a local port, and the
            // test expects connections there to fail. A successful save answers 1.
            Assert.Equal(1, (int)Post("appEvents/saveReportServerDetails", new
            {
                isNew = true, Id = 0, Description = serverName, isActive = true, Domain = "LAB", UserName = "reporter", Password = WebApiTests.UiEncrypt("secret"),
                ReportServerURL = "http://127.0.0.1:9/ReportServer/ReportService2005.asmx", ReportServer2010URL = "http://127.0.0.1:9/ReportServer/ReportExecution2005.asmx"
            }));
            JToken server = Post("appEvents/getListOfSSRS", new { }).Single(s => (string)s["Description"] == serverName);
            int serverId = (int)server["Id"];
            Assert.Equal("reporter", (string)server["UserName"]);
            Assert.Equal("LAB", (string)server["Domain"]);

            // SSRS: the report server is not reachable, so no parameters are read; the report is saved.
            string ssrsName = Unique("Customers (SSRS)");
            // The report type is the SSRS value of ReportTypes, and the report names the saved
            // server.
            int ssrsId = (int)Post("appEvents/saveReport", new { isNew = true, Id = 0, name = ssrsName, description = "server report", reportType = (int)KSReportDefinitionBase.ReportTypes.SSRS, fileSpec = "/Sales/Customers", application = new { Id = appId }, reportServerDetails = new { Id = serverId }, CreatedBy = "tester" })["Id"];
            JObject ssrs = (JObject)Post("appEvents/getReportDef", new { Id = ssrsId });
            Assert.Equal(ssrsName, (string)ssrs["name"]);
            Assert.Equal(serverName, (string)ssrs["reportServerDetails"]["Description"]);
            // The server could not be reached, so no parameters were read.
            Assert.Empty(ssrs["paramsList"]);
            Assert.Contains("Unable to connect", Refused("appEvents/getSSRSreports", new { reportServerDetails = server }, HttpStatusCode.InternalServerError));

            // Crystal: a file that is not there is saved with the code's notice; one that is goes
            // to the Crystal stand-in, which cannot open it: no parameters, no sub-reports read.
            JToken missing = Post("appEvents/saveReport", new { isNew = true, Id = 0, name = Unique("Missing"), reportType = 0, fileSpec = "/nonexistent/customers.rpt", application = new { Id = appId }, CreatedBy = "tester" });
            // A missing file is still saved, and the answer starts with this notice.
            Assert.StartsWith("Item is saved.", (string)missing["Text"]);
            string rpt = Path.Combine(Path.GetTempPath(), Unique("customers").Replace(' ', '_') + ".rpt");
            // A file that exists but holds no report, so reading it yields no sub-reports and no
            // parameters.
            File.WriteAllText(rpt, "not a Crystal report");
            Assert.Empty(Post("appEvents/SubReports", new { fileSpec = rpt }));
            int crystalId = (int)Post("appEvents/saveReport", new
            {
                isNew = true, Id = 0, name = Unique("Customers"), reportType = 0, fileSpec = rpt, keepReportConnection = true, application = new { Id = appId }, CreatedBy = "tester",
                subReports = new[] { new { Id = 0, Name = "Orders", ConnectionId = 0 } }
            })["Id"];
            JObject crystal = (JObject)Post("appEvents/getReportDef", new { Id = crystalId });
            Assert.Equal("Orders", (string)crystal["subReports"].Single()["Name"]);
            Assert.Empty(crystal["paramsList"]);

            int copyId = (int)Post("knowledgeSync/pasteItem", new { objectType = new { Type = (int)KSEntity.EntityTypes.Report }, user = new { Id = _userId }, appId, copiedObject = new { Id = crystalId } });
            Assert.Equal("Orders", (string)Post("appEvents/getReportDef", new { Id = copyId })["subReports"].Single()["Name"]);
            // Four reports: the SSRS report, the missing one, the file-based one and its copy.
            Assert.Equal(4, Post("appEvents/getListOfReports", new { Id = appId }).Count());

            // The server goes only once no report names it.
            Assert.Equal(0, (int)Post("appEvents/deleteReportServer", new { Id = serverId }));
            Assert.Equal(1, (int)Post("appEvents/deleteReport", new { Id = ssrsId }));
            Assert.Equal(1, (int)Post("appEvents/deleteReportServer", new { Id = serverId }));
            Assert.DoesNotContain(Post("appEvents/getListOfSSRS", new { }), s => (int)s["Id"] == serverId);
        }

        /// <summary>A tiny HTTP endpoint on this machine answering every GET with JSON that echoes the
        /// request's path and query.</summary>
        private static HttpListener StartEndpoint(out string uri)
        {
            // Binds to port 0 so the system picks a free port, then stops so HttpListener can take
            // that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            uri = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(uri);
            listener.Start();
            // Serves requests on a background task until the listener stops. GetContext then
            // throws, which ends the loop.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    // Echoes the request's path and query and adds a fixed item list, so the
                    // caller can check which URL was built.
                    byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { path = context.Request.Url.PathAndQuery, items = new[] { new { id = 7, name = "Alder" } } }));
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void WebApi_IsSavedReadCalledValidatedCopiedDeleted()
        {
            int appId = SaveApplication();
            string uri;
            // Disposing the listener at the end stops the background loop.
            using (HttpListener endpoint = StartEndpoint(out uri))
            {
                string name = Unique("Customers API");
                // A GET API with one query parameter and one tracked response item read from
                // items[0].id. The answer is the new id.
                int id = (int)Post("appEvents/saveWebApi", new
                {
                    isNew = true, Id = 0, Description = name, application = new { Id = appId }, active = true, uri, resource = "customers", method = "GET", format = "JSON",
                    username = WebApiTests.UiEncrypt("api"), password = WebApiTests.UiEncrypt("secret"), authorizationType = 0, ModifiedBy = "tester", uniqueColumn = "CustomerId",
                    Parameters = new[] { new { Id = 0, name = "region", value = "North", parameterType = "Query" } },
                    responseList = new[] { new { Id = 0, name = "CustomerId", path = "items[0].id", data_type = 1, tracked = true } }
                });
                Assert.Equal(id, (int)Post("appEvents/listOfWebApi", new { Id = appId }).Single()["Id"]);

                JObject read = (JObject)Post("appEvents/getWebApiDetails", new { Id = id });
                Assert.Equal(name, (string)read["Description"]);
                Assert.Equal("North", (string)read["Parameters"].Single()["value"]);
                JToken response = read["responseList"].Single();
                Assert.Equal("items[0].id", (string)response["path"]);
                Assert.Equal("CustomerId", (string)read["uniqueColumn"]);

                // Called through WebApiExecutor with what was read back.
                JObject answer = JObject.Parse((string)Post("appEvents/executeWebApi", read));
                // The query parameter was appended to the resource path.
                Assert.Equal("/customers?region=North", (string)answer["path"]);
                Assert.Equal(7, (int)answer["items"][0]["id"]);

                // An event triggered by the web API takes its unique item; changing that item is
                // validated against the events using it.
                JObject ev = NewEvent(appId, Unique("API event"));
                ev["triggers"] = JArray.FromObject(new[] { new { Type = (int)KSEntity.EntityTypes.WebAPI, Sequence = 1, isNew = true, WebApi = new { Id = id } } });
                int eventId = SaveEvent(ev, appId);
                Assert.Equal("CustomerId", (string)ReadEvent(eventId)["uniqueColumn"]);
                // Marks the response item as unique and changes its data type. verifyWebAPI
                // answers with the events that use the API, here the one event.
                read["responseList"][0]["uniqueColumn"] = "true";
                read["responseList"][0]["data_type"] = 2;
                Assert.Equal((string)ev["Text"], (string)Post("appEvents/verifyWebAPI", read).Single()["Text"]);

                // Copied within the same application, along with its parameters.
                int copyId = (int)Post("knowledgeSync/pasteItem", new { objectType = new { Type = (int)KSEntity.EntityTypes.WebAPITask }, user = new { Id = _userId }, appId, copiedObject = new { Id = id } });
                Assert.Equal("North", (string)Post("appEvents/getWebApiDetails", new { Id = copyId })["Parameters"].Single()["value"]);
                Assert.Equal(1, (int)Post("appEvents/deleteWebApi", new { Id = copyId }));
                Assert.Single(Post("appEvents/listOfWebApi", new { Id = appId }));
            }
        }

        // ---- subscribers, job streams ----------------------------------------------------------------

        [Fact]
        public void Subscribers_TreeUsersComputersCopiesAndDeletes()
        {
            string usersName = Unique("Buyers"), computersName = Unique("Servers");
            int users = SaveGroup(UsersTop, 3000, usersName);
            int computers = SaveGroup(ComputersTop, 2000, computersName);
            int userId = SaveUser(users, "Cara Buyer", "cara@example.invalid");
            // A computer is saved under the computers group, with its name and copy path.
            int computerId = (int)Post("subscribers/saveComputerDefinition", new { isNew = true, Id = 0, outlineOwnerId = computers, description = "File server", computerName = "fs1", copy1 = "/srv/in", active = true, CreatedBy = "tester" });

            JToken tree = Post("subscribers/getSubscribersTree", new { Id = _userId });
            // Top nodes are found by their Text, then each group by its Id.
            JToken usersNode = tree["items"].Single(n => (string)n["Text"] == "Users")["items"].Single(n => (int)n["Id"] == users);
            Assert.Equal("Cara Buyer", (string)usersNode["items"].Single()["fullName"]);
            JToken computersNode = tree["items"].Single(n => (string)n["Text"] == "Computers")["items"].Single(n => (int)n["Id"] == computers);
            Assert.Equal("fs1", (string)computersNode["items"].Single()["computerName"]);

            JObject user = (JObject)Post("subscribers/getUserDef", new { Id = userId });
            Assert.Equal("cara@example.invalid", (string)user["emailAddress1"]);
            Assert.Equal(users, (int)user["outlineOwnerId"]);
            Assert.Equal("/srv/in", (string)Post("subscribers/getComputerDef", new { Id = computerId })["copy1"]);

            // Copies into the same groups are new subscribers.
            int userCopy = (int)Post("knowledgeSync/pasteSubscriber", new { objectType = new { subscriberType = (int)SubscriberTypes.USER }, user = new { Id = _userId }, groupId = users, copiedObject = new { Id = userId } });
            int computerCopy = (int)Post("knowledgeSync/pasteSubscriber", new { objectType = new { subscriberType = (int)SubscriberTypes.COMPUTER }, user = new { Id = _userId }, groupId = computers, copiedObject = new { Id = computerId } });
            Assert.Equal(new[] { userId, userCopy }.OrderBy(x => x), Post("subscribers/getUsersList", new { Id = users }).Select(u => (int)u["Id"]).OrderBy(x => x));
            Assert.Equal(new[] { computerId, computerCopy }.OrderBy(x => x), Post("subscribers/getComputersList", new { Id = computers }).Select(u => (int)u["Id"]).OrderBy(x => x));

            // A user belongs to a user group: saving one into the computers' group is refused.
            Assert.Contains("A user belongs to a user group", Refused("subscribers/saveUserDefinition", new { isNew = true, Id = 0, outlineOwnerId = computers, fullName = "Nobody" }, HttpStatusCode.InternalServerError));

            // The group has users, so it reports children.
            Assert.True((bool)Post("subscribers/hasAnyChildren", new { Id = users }));
            Assert.Equal(1, (int)Post("subscribers/deleteSubscriber", new { Id = userCopy, subscriberType = (int)SubscriberTypes.USER }));
            // Deleting the computer group returns 3: the group, the computer and its copy.
            Assert.Equal(3, (int)Post("subscribers/deleteSubscriber", new { Id = computers, subscriberType = (int)SubscriberTypes.COMPUTERGROUP }));
            Assert.DoesNotContain(Post("subscribers/getSubscribersTree", new { Id = _userId })["items"].Single(n => (string)n["Text"] == "Computers")["items"], n => (int)n["Id"] == computers);
        }

        [Fact]
        public void SubscriberMapping_FillsAUserGroupFromAClientQuery_AgainWithoutDuplicates_AndIsRemoved()
        {
            int appId = SaveApplication();
            JObject query = SaveCustomersQuery(appId);
            string groupName = Unique("Customers");
            int groupId = SaveGroup(UsersTop, 3000, groupName);

            // The mapping screen starts from the fixed subscriber fields; the name comes from "Name".
            JObject mapping = (JObject)Post("subscribers/getSubscriberMapping", new { Id = groupId, subscriberMapping = new { Id = -1 } });
            mapping.Remove("MappingTextDB");
            mapping["isNew"] = true;
            mapping["CreatedBy"] = "tester";
            mapping["query"] = new JObject { ["Id"] = query["Id"] };
            // Links the subscriber field "name" to the query's Name column.
            mapping["columns"].Single(c => (string)c["userColumn"] == "name")["linkedToDBField"]["Text"] = "Name";
            var sync = new { mapping, userGroup = new { Id = groupId, Text = groupName } };
            Post("subscribers/saveSubscriberMapping", sync);

            // The customers in the sample client database, in the order the sync lists them.
            string[] customers = { "Alder Supplies", "Birch Trading", "Cedar Works", "Dogwood Ltd" };
            JArray synced = (JArray)Post("subscribers/getUsersList", new { Id = groupId });
            Assert.Equal(customers, synced.Select(u => (string)u["fullName"]));
            JObject first = (JObject)Post("subscribers/getUserDef", new { Id = (int)synced[0]["Id"] });
            Assert.Equal("1", (string)first["lookup"]); // the query's unique column
            int mappingId = (int)first["mappingId"];
            // Each synced user records the mapping that created it.
            Assert.True(mappingId > 0);

            // Synced again (the saved mapping): the same users, updated in place.
            mapping = (JObject)Post("subscribers/getSubscriberMapping", new { Id = groupId, subscriberMapping = new { Id = mappingId } });
            Assert.Equal("Name", (string)mapping["columns"].Single(c => (string)c["userColumn"] == "name")["linkedToDBField"]["Text"]);
            mapping.Remove("MappingTextDB");
            Post("subscribers/saveSubscriberMapping", new { mapping, userGroup = new { Id = groupId, Text = groupName } });
            // The same ids in the same order: the users are updated in place, not duplicated.
            Assert.Equal(synced.Select(u => (int)u["Id"]), Post("subscribers/getUsersList", new { Id = groupId }).Select(u => (int)u["Id"]));

            // Unlinked with its users.
            Assert.Equal(1, (int)Post("subscribers/deleteSubsLinkAndUsers", new { Id = groupId }));
            Assert.Empty(Post("subscribers/getUsersList", new { Id = groupId }));
        }

        [Fact]
        public void JobStream_ListsItsEventsInOrder_IsSavedListedDeleted()
        {
            int appId = SaveApplication();
            int first = SaveEvent(NewEvent(appId, Unique("First")), appId);
            int second = SaveEvent(NewEvent(appId, Unique("Second")), appId);
            // The events come back in the order of the id string, not the order in which they were
            // created.
            Assert.Equal(new[] { second, first }, Post("jobStream/retrieveEventsRecordsForJobStreamOrder", new { idsToRetrieve = second + "," + first }).Select(e => (int)e["Id"]));

            string name = Unique("Nightly chain");
            // Mapping is the comma-and-space list of event ids. The answer is the stream's id.
            int id = (int)Post("jobStream/saveJobStream", new { IsNew = true, ID = 0, Description = name, Active = true, Mapping = second + ", " + first, MappingType = "J", Changed_User = "tester" });
            // The route takes the user id as a bare string body.
            JToken listed = Post("jobStream/getJobStreams", _userId.ToString()).Single(j => (int)j["ID"] == id);
            Assert.Equal(name, (string)listed["Description"]);
            Assert.Equal(second + ", " + first, (string)listed["Mapping"]);
            Assert.True((bool)listed["CanBeEdited"]);
            // A user who may not reach the events' application may not edit the stream.
            int restricted = (int)Post("admin/saveKSUser", new
            {
                Id = -1, isNew = true, username = Unique("streamer").Replace(" ", ""), password = WebApiTests.UiEncrypt("secret-1"), role = new { Id = 1 },
                active = true, CreatedBy = "tester", allRoles = true, allAccounts = true, allApplications = false, allSubscribers = true, allConnections = true
            });
            Assert.False((bool)Post("jobStream/getJobStreams", restricted.ToString()).Single(j => (int)j["ID"] == id)["CanBeEdited"]);

            // Deletion takes the stream id as a bare string and answers 1.
            Assert.Equal(1, (int)Post("jobStream/deleteJobStreamData", id.ToString()));
            Assert.DoesNotContain(Post("jobStream/getJobStreams", _userId.ToString()), j => (int)j["ID"] == id);
        }

        [Fact]
        public void CopiedQuery_IsANewQueryOfTheTargetApplication()
        {
            int appId = SaveApplication();
            JObject query = SaveCustomersQuery(appId);
            int target = SaveApplication();
            // Pastes the query into the second application. The copy gets a new id and the same
            // SQL text.
            int copyId = (int)Post("knowledgeSync/pasteItem", new { objectType = new { Type = (int)KSEntity.EntityTypes.Query }, user = new { Id = _userId }, appId = target, copiedObject = new { Id = (int)query["Id"] } });
            Assert.NotEqual((int)query["Id"], copyId);
            JObject copy = (JObject)Post("appEvents/queryDefinitions/queryDefinition", new { query = new { Id = copyId }, eventId = 0 });
            Assert.Equal((string)query["SqlText"], (string)copy["SqlText"]);
            Assert.Equal(copyId, (int)Post("appEvents/queryDefinitions/listOfQueries", new { Id = target }).Single()["Id"]);
        }
    }
}
