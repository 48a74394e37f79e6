/*
 * Runs SynergyController end to end: the Web API under test forwards each request to a local
 * ErpServer, and the tests check what comes back or what the ERP's Store then holds. ErpFixture
 * starts one ErpServer per test class on a port the OS has just given out and shuts it down when
 * the class is done. SynergyTests signs in through WebApiTests, posts JSON under "synergy/" with
 * the bearer token, and parses the reply. SynergyActionTests skips the Web API: it saves a server
 * row through SynergyDAO, builds a KSAction whose XML carries the field values, and runs it
 * through the executor that ActionFactory returns for it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using GarbeTec;
using KSDAO;
using MitaVel;
using MitaVel.Synergy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SynergyServer;
using Xunit;

namespace Backend.Tests
{
    /// <summary>The ERP stand-in (stubs/SynergyServer, seeded from its erp-data.json) on a free port of this machine.</summary>
    public sealed class ErpFixture : IDisposable
    {
        /// <summary>
        /// Built once per fixture; the action tests read its Store to see which records the ERP
        /// received.
        /// </summary>
        public ErpServer Server { get; } = new ErpServer(null);
        public string Url { get; }

        public ErpFixture()
        {
            // Start returns the base URL it listens on; tests trim the trailing slash before
            // saving it as a definition's Url.
            Url = Server.Start(FreePort());
        }

        /// <summary>A port nothing listens on (at the moment).</summary>
        public static int FreePort()
        {
            // Port 0 makes the OS pick an unused loopback port; the listener is stopped again so
            // the caller can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    /// <summary>SynergyController through the running Web API, against the ERP stand-in.</summary>
    [Collection("WebApi")]
    public class SynergyTests : IClassFixture<ErpFixture>
    {
        private readonly WebApiFixture _api;
        private readonly ErpFixture _erp;
        private readonly string _token;

        public SynergyTests(WebApiFixture api, ErpFixture erp)
        {
            _api = api;
            _erp = erp;
            // xUnit builds a new instance for each test, so every test signs in afresh and uses
            // its own access token.
            _token = (string)new WebApiTests(api).SignIn()["access_token"];
        }

        /// <summary>
        /// Fails the test unless the status equals expected, and puts the route, status and body in
        /// the message; the body is returned as text either way, so the caller can also check an
        /// error reply.
        /// </summary>
        private string Send(string route, object body, HttpStatusCode expected = HttpStatusCode.OK)
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                HttpResponseMessage response = client.PostAsync(_api.BaseUrl + "synergy/" + route,
                    new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result;
                string text = response.Content.ReadAsStringAsync().Result;
                Assert.True(response.StatusCode == expected, route + ": " + response.StatusCode + " " + text);
                return text;
            }
        }

        private JToken Post(string route, object body)
        {
            return JToken.Parse(Send(route, body));
        }

        /// <summary>A server definition as the UI sends it to the browsing routes (password AES with the UI key).</summary>
        private object Server(string url, string password = "erp-secret")
        {
            // The password has to be encrypted with the UI key read from the settings table, so
            // this needs the database that the Web API start-up prepared.
            return new { Url = url, Username = "erpuser", Password = WebApiTests.UiEncrypt(password) };
        }

        private JObject Listed(string description)
        {
            // SingleOrDefault gives null when no row has that description and throws when several
            // do, which is why each test makes its name unique with a GUID fragment.
            return Post("getSynergyServerList", new { id = 1 }).Cast<JObject>().SingleOrDefault(s => (string)s["Description"] == description);
        }

        [Fact]
        public void ServerDefinition_SavesReadsBackWorksUpdatesAndDeletes()
        {
            string name = "ERP " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // isNew = true makes the save an insert; the route answers 1 on success.
            Assert.Equal(1, (int)Post("saveSynergyServer", new { isNew = true, userId = 1, Description = name, Url = _erp.Url.TrimEnd('/'), Username = "erpuser", Password = WebApiTests.UiEncrypt("erp-secret"), Active = true, Notes = "stand-in", CreatedBy = "admin" }));

            JObject saved = Listed(name);
            Assert.Equal(_erp.Url.TrimEnd('/'), (string)saved["Url"]);
            Assert.Equal("erpuser", (string)saved["Username"]);
            Assert.Equal("stand-in", (string)saved["Notes"]);
            Assert.True((bool)saved["Active"]);
            // The definition as listed reaches the ERP (URL and credentials came back whole): two
            // request types are not hidden. A wrong password is refused, which the test counts as 0.
            Assert.Equal(2, (int)Post("testSynergyServer", saved));
            Assert.Equal(0, (int)Post("testSynergyServer", Server(_erp.Url, "wrong")));

            saved["isNew"] = false;
            saved["Description"] = name + " b";
            Assert.Equal(1, (int)Post("saveSynergyServer", saved));
            JObject updated = Listed(name + " b");
            Assert.Equal((int)saved["Id"], (int)updated["Id"]);
            Assert.Equal(2, (int)Post("testSynergyServer", updated));

            Assert.Equal(1, (int)Post("deleteSynergyServer", new { Id = (int)saved["Id"] }));
            Assert.Null(Listed(name + " b"));
            // The row is already gone, so a second delete of the same Id answers 0.
            Assert.Equal(0, (int)Post("deleteSynergyServer", new { Id = (int)saved["Id"] }));
        }

        [Fact]
        public void ElementList_GivesTheErpRecordsTheTypesFilterSelects()
        {
            // The type query parameter chooses which ERP entity is listed; each entry carries the
            // record's code as Id and "code - name" as CompleteDescription.
            JToken types = Post("getSynergyElementList?type=RequestType", Server(_erp.Url));
            Assert.Equal(new[] { "100 - Leave request", "200 - Purchase request" }, types.Select(t => (string)t["CompleteDescription"]));
            Assert.Equal(new[] { 100, 200 }, types.Select(t => (int)t["Id"]));

            JToken resources = Post("getSynergyElementList?type=Resource", Server(_erp.Url));
            Assert.Equal(new[] { "1001 - Ann Baker", "1002 - Carl Dunn" }, resources.Select(t => (string)t["CompleteDescription"]));
            // Accounts: active customers only, shown without their code.
            JToken accounts = Post("getSynergyElementList?type=Account", Server(_erp.Url));
            Assert.Equal(new[] { "C100 - Main Street Bikes" }, accounts.Select(t => (string)t["CompleteDescription"]));
        }

        [Fact]
        public void RequestFields_AreTheTypesFieldsShownAndEditableOnNewRequests()
        {
            JArray fields = (JArray)Post("getRequestFields?requestTypeId=100", Server(_erp.Url));

            Assert.Equal(new[] { "Description", "StartDate", "StartTime", "FreeTextField_01", "EmployeeID" }, fields.Select(f => (string)f["Property"]));
            // Index 2 is StartTime, given the property order checked just above.
            JToken time = fields[2];
            Assert.Equal("Start time (hh:mm)", (string)time["Name"]);
            Assert.Equal("09:00", (string)time["Default"]);
            Assert.False((bool)time["Mandatory"]);
            Assert.Equal(new[] { "Holiday", "Sick", "Other" }, fields[3]["SelectionValues"].Select(v => (string)v));
            Assert.Equal("1001", (string)fields[4]["Default"]);
            Assert.True((bool)fields[4]["Mandatory"]);
        }

        [Fact]
        public void CreateRequest_ListsTheVisibleRequestTypesOfTheConfiguredErp()
        {
            // Web.config's client endpoint for the request-type service: the ERP at this machine's default port.
            using (var erp = new ErpServer(null))
            {
                // This route takes no server definition in the body, so this ERP is started on the
                // fixed port instead of the fixture's free one, and the using block stops it
                // before the next test runs.
                erp.Start(8091);
                JToken types = Post("createRequest", null);
                Assert.Equal(new[] { "100 - Leave request", "200 - Purchase request" }, types.Select(t => (string)t["CompleteDescription"]));
            }
        }

        [Fact]
        public void DocumentFields_FollowTheDocumentTypesSettingsAndItsExtraFields()
        {
            JArray fields = (JArray)Post("getDocumentFields?documentTypeId=10", Server(_erp.Url));

            Assert.Equal(new[] { "Security Level", "Account", "Contact", "Item", "Deletion Date", "Person", "AllowAttachment", "Invoice No", "Text 01" },
                fields.Select(f => (string)f["Name"]));
            // The entries follow the order asserted above: 0 Security Level, 1 Account, 3 Item, 6
            // AllowAttachment, 7 Invoice No, 8 Text 01.
            Assert.Equal("10", (string)fields[0]["Default"]);
            Assert.Equal("Customer", (string)fields[1]["Caption"]);
            Assert.True((bool)fields[1]["Mandatory"]);
            Assert.False((bool)fields[3]["Mandatory"]);
            // For these two entries Property does not hold a field name: AllowAttachment carries
            // "True" and Invoice No carries its setting name.
            Assert.Equal("True", (string)fields[6]["Property"]);
            Assert.Equal("CNF_InvoiceNo_Use", (string)fields[7]["Property"]);
            Assert.True((bool)fields[7]["Mandatory"]);
            Assert.False((bool)fields[8]["Mandatory"]);

            // An id the ERP does not have: no fields.
            Assert.Empty((JArray)Post("getDocumentFields?documentTypeId=99", Server(_erp.Url)));
        }

        [Fact]
        public void UnreachableErp_FailsAsAServerThatDoesNotAnswer()
        {
            // A port that has just been released, so nothing should answer there; the controller
            // reports this as 404 and names the service URL it tried.
            string nowhere = "http://127.0.0.1:" + ErpFixture.FreePort() + "/";
            string message = Send("getRequestFields?requestTypeId=100", Server(nowhere), HttpStatusCode.NotFound);
            Assert.Contains("There was no endpoint listening at " + nowhere + "services/exact.entity.requestField.svc", message);
            // The element list logs the failure and lists nothing.
            Assert.Empty((JArray)Post("getSynergyElementList?type=RequestType", Server(nowhere)));
        }
    }

    /// <summary>
    /// The Synergy actions as the action module runs them once the engine's licence check
    /// (Service_Generate_Action_Synergy) let the deliverable through: an action row as
    /// ActionDAO.GetListOfActions gives it, to the executor ActionFactory picks.
    /// </summary>
    public class SynergyActionTests : IClassFixture<ErpFixture>
    {
        private readonly ErpFixture _erp;

        public SynergyActionTests(ErpFixture erp)
        {
            _erp = erp;
        }

        /// <summary>A server definition saved as the Web API saves one; its id.</summary>
        private int SaveServer()
        {
            // Called with null, as the other DAOs in these tests are; the password uses the
            // one-argument EncryptStringAES, not the UI key that the Web API routes expect.
            var dao = new SynergyDAO(null);
            string name = "ERP action " + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.Equal(1, dao.SaveUpdateSynergyServer(new SynServer { IsNew = true, Description = name, Url = _erp.Url.TrimEnd('/'), Username = "erpuser", Password = AESCryption.EncryptStringAES("erp-secret"), Active = true }));
            // Its id by name (the list would decrypt rows the Web API stored with its own keys).
            using (var con = new SqlConnection(KSSQLHelper.GetConnectionStringByName("KS_Object")))
            {
                con.Open();
                // The name is unique per call, so ExecuteScalar finds one row; the cast to int
                // throws if the insert did not happen.
                var read = new SqlCommand("SELECT id FROM dbo.[es] WHERE description = @d", con);
                read.Parameters.AddWithValue("@d", name);
                return (int)read.ExecuteScalar();
            }
        }

        private static KSActionTask Run(MitaVel.KSAction action)
        {
            // ActionFactory is found by name through reflection in the assembly that defines
            // IActionExecutor; getActionExecutor is called as a static method with the action and
            // no cancellation, and the executor it picks for TypeDescription runs synchronously.
            MethodInfo choose = typeof(KSAction.IActionExecutor).Assembly.GetType("KSAction.ActionFactory").GetMethod("getActionExecutor");
            var executor = (KSAction.IActionExecutor)choose.Invoke(null, new object[] { action, CancellationToken.None });
            return executor.Execute();
        }

        private static MitaVel.KSAction Action(string type, int serverId, string xml)
        {
            // Script_Id carries the Synergy server id (the -1 case below gets "Synergy server with
            // id -1"); RunCommand carries the field XML, and each deliverable part gets a new
            // empty instance.
            return new MitaVel.KSAction { Id = 7, TypeDescription = type, Script_Id = serverId, RunCommand = xml, CreateFile = new CreateFileDeliverable(), RunProgram = new RunProgram(), SubmitSQL = new SubmitSQL() };
        }

        [Fact]
        public void WorkflowAction_CreatesTheRequestWithTheEventsValues()
        {
            string subject = "Leave " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Each rSyn element names a request field; the empty rSynAmount tests that blank
            // values are not sent.
            string xml = "<Request><rSynType description=\"Leave request\">100</rSynType><rSynDescription>" + subject + "</rSynDescription>" +
                "<rSynEmployeeID>1001</rSynEmployeeID><rSynStartDate>2031-07-01</rSynStartDate><rSynStartTime>9:5</rSynStartTime>" +
                "<rSynFreeTextField_01>Holiday</rSynFreeTextField_01><rSynRequestComments>first\nsecond</rSynRequestComments><rSynAmount></rSynAmount></Request>";

            KSActionTask task = Run(Action("Synergy Workflow", SaveServer(), xml));

            Assert.True(task.IsComplete, task.ErrorMessage);
            Dictionary<string, object> request = _erp.Server.Store.Records("Request").Single(r => (string)r["Description"] == subject);
            Assert.Equal("100", request["RequestType"]);
            Assert.Equal("1001", request["ResourceID"]);
            // Date and time are joined and the time is padded: "2031-07-01" with "9:5" becomes
            // "2031-07-01 09:05".
            Assert.Equal("2031-07-01 09:05", request["StartDate"]);
            Assert.Equal("Holiday", request["TextFreeField1"]);
            Assert.False(request.ContainsKey("Amount"));
            // The comment is stored as a binary the request names.
            Dictionary<string, object> remark = _erp.Server.Store.Records("Binary").Single(b => b["MessageID"].ToString() == (string)request["MessageIDRequestComments"]);
            // The "\n" in the comment comes back as "\r\n".
            Assert.Equal("first\r\nsecond", Encoding.UTF8.GetString((byte[])remark["Data"]));

            // No server stored under the id: the task is in error, nothing is sent.
            KSActionTask missing = Run(Action("Synergy Workflow", -1, xml));
            // With an unknown server id the task ends in error and no request is posted.
            Assert.True(missing.IsErrorOut);
            Assert.Equal("Synergy server with id -1 could not be found.", missing.ErrorMessage);
        }

        [Fact]
        public void DocumentAction_CreatesTheDocumentAndAttachesThePackagesFiles()
        {
            // A random id from one million up makes it unlikely that other attachment rows already
            // share this package.
            int packageId = new Random().Next(1000000, int.MaxValue);
            string file = Path.Combine(Path.GetTempPath(), "erp-" + packageId + ".txt");
            File.WriteAllText(file, "attached text");
            var attachments = new KSDBDAO(null);
            // This row points at a real temp file; the next one has a Report_ID and a name that
            // does not exist on disk, so only the first should be attached.
            attachments.CreateAttachment(new Attachment { Package_ID = packageId, FileName = file });
            attachments.CreateAttachment(new Attachment { Package_ID = packageId, Report_ID = 5, FileName = "report.pdf" });
            string subject = "Invoice " + packageId;
            MitaVel.KSAction action = Action("Synergy Document", SaveServer(),
                "<Document><rSynType description=\"Invoice\">10</rSynType><rSynSubject>" + subject + "</rSynSubject><rSynAccount fname=\"AssociateID\">C100</rSynAccount></Document>");
            action.Package_ID = packageId;
            // FileData becomes the document body, as the Body assertion shows.
            action.CreateFile = new CreateFileDeliverable { FileData = "Body of " + subject, IsFileAppend = true, IsFileOverwrite = false };

            KSActionTask task = Run(action);

            Assert.True(task.IsComplete, task.ErrorMessage);
            Dictionary<string, object> document = _erp.Server.Store.Records("Document").Single(d => (string)d["Subject"] == subject);
            Assert.Equal("10", document["DocumentType"]);
            Assert.Equal("C100", document["AssociateID"]);
            Assert.Equal("Body of " + subject, document["Body"]);
            // Files only (reports were not asked for).
            Dictionary<string, object> attached = _erp.Server.Store.Records("DocumentAttachment").Single(a => a["DocumentID"].Equals(document["ID"]));
            Assert.Equal(Path.GetFileName(file), attached["FileName"]);
            Assert.Equal("attached text", Encoding.UTF8.GetString((byte[])attached["Attachment"]));
        }
    }
}
