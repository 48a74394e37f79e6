/*
 * Integration tests put one pending row into a delivery queue (SMS, webcast, report or file copy)
 * and run that module's worker on it. They then read the outcome from the monitor lists by status
 * name and today's date. Helpers create the prerequisite rows through the product DAOs or raw SQL
 * on KS_Object. Each delivery gets a fresh event id and its own package, so rows from different
 * tests never match one another. The workers are internal types, built and invoked through
 * reflection with the arguments the modules pass, while the last test starts the fax and engine
 * modules and inspects their log output instead.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BRINENIX;
using GarbeTec;
using KSDAO;
using KSLogger;
using KSReport;
using KSWebcast;
using MitaVel;
using VelriNix;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The delivery modules' jobs on rows the event engine leaves pending, begun behind the modules'
    /// licence checks at the classes each module hands its work to (SMSSender, WebcastPublisher,
    /// AppReportExecutor, AppFileCopyExecutor), against the product database (scripts/db-start.sh)
    /// and the FTP/SFTP servers of scripts/ftp-start.sh (their addresses: the KsFtp* settings).
    /// Each job's outcome is read back the way the monitor reads it.
    /// </summary>
    public class DeliveryJobTests
    {
        /// <summary>
        /// One logger, named Delivery, shared by every helper, DAO and worker in the class.
        /// </summary>
        private static readonly KSLogger.KSLogger Logger = KSLoggerFactory.getInstance().getKSLogger("Delivery");
        /// <summary>
        /// Fixed when the class loads and used as both ends of every monitor query's date range, so
        /// only rows the monitor files under that day are found.
        /// </summary>
        private static readonly DateTime Today = DateTime.Today;

        /// <summary>
        /// Reads an appSettings value; a key that is not configured comes back as null.
        /// </summary>
        private static string Setting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// Appends a dash and the first eight hex digits of a new GUID, so Report becomes something
        /// like Report-1a2b3c4d and names stay unique across runs.
        /// </summary>
        private static string Unique(string name)
        {
            return name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// A Random instance must not be used from several threads at once, so NewEventId locks on
        /// it before drawing.
        /// </summary>
        private static readonly Random Random = new Random();

        /// <summary>The event the deliverables belong to (the engine's section 500 and event id).</summary>
        private static int NewEventId()
        {
            // The upper bound of Next is exclusive, so ids run from 100000 to 899999.
            lock (Random) return Random.Next(100000, 900000);
        }

        private static string TempFolder()
        {
            // Each call makes a new, uniquely named folder under the system temp path, and nothing
            // here removes it afterwards.
            string dir = Path.Combine(Path.GetTempPath(), Unique("ks-delivery"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The classes the modules hand their work to are internal to the modules: made and
        /// called as the modules do, through reflection.</summary>
        private static void Run(Type type, object[] ctorArgs, string method, params object[] args)
        {
            // Instance members of any visibility, so constructors and methods of non-public
            // classes can be reached.
            const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // This CreateInstance overload picks the constructor that matches the types in
            // ctorArgs, and an empty array selects the parameterless one.
            object worker = Activator.CreateInstance(type, any, null, ctorArgs, null);
            // Invoke wraps anything the worker throws in TargetInvocationException, so a failure
            // the worker does not record in the database fails the test with that wrapper.
            type.GetMethod(method, any).Invoke(worker, args);
        }

        private static void SendSms(SMS sms)
        {
            // Arguments follow SendApplicationSMSs' parameter order: the leading 0, then the list
            // of messages, then the token.
            Run(typeof(SMSSender), new object[0], "SendApplicationSMSs", 0, new List<SMS> { sms }, CancellationToken.None);
        }

        private static void RenderReports(params KSOutReport[] reports)
        {
            // AppReportExecutor cannot be named from here, so it is looked up by name in
            // ChartReportExecutor's assembly. If that name stops resolving, GetType returns null
            // and Run fails at once.
            Run(typeof(ChartReportExecutor).Assembly.GetType("KSReport.AppReportExecutor"), new object[] { Logger },
                "RenderReport", 0, reports.ToList(), CancellationToken.None);
        }

        private static void CopyFiles(params CopyFile[] copies)
        {
            // The copy executor is built with a logger and a UtilityDAO and is given the
            // AttachmentPath setting as its path argument.
            Run(typeof(VelriNixModule).Assembly.GetType("VelriNix.AppFileCopyExecutor"), new object[] { Logger, new UtilityDAO(Logger) },
                "CopyFiles", 0, copies.ToList(), Setting("AttachmentPath"), CancellationToken.None);
        }

        /// <summary>A text command on KS_Object (setting up definitions the designer would save).</summary>
        private static object Scalar(string sql, params object[] values)
        {
            // Opens a new connection for each statement, so every insert has committed before the
            // DAOs under test read it.
            using (var con = new SqlConnection(ConfigurationManager.ConnectionStrings["KS_Object"].ConnectionString))
            {
                con.Open();
                var cmd = new SqlCommand(sql, con);
                // Values bind by position to @p0, @p1 and so on. Null is sent as DBNull because
                // SqlClient treats a parameter whose value is plain null as not supplied.
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                // Every statement passed here ends in RETURNING id, so ExecuteScalar yields the
                // new key; callers that need no key ignore it.
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>The package the engine writes for one triggered result of an event.</summary>
        private static int NewPackage(int eventId, string text)
        {
            // Section 500 and the event id tie the package to the same event as its deliverable.
            // The same text fills every message field, so any channel's output can be checked
            // against it, and the returned id becomes the deliverable's package id.
            return new PackageDAO(Logger).SaveUpdatePackage(new Package
            {
                isNew = true, Section = 500, SectionID = eventId, Event = "Late orders", Subject = text, Message = text,
                Webcast_Subject = text, Webcast_Message = text, SMS_Message = text, Fax_Coverage = "0",
                Application = new KS_Application { Id = 0, Text = "Delivery tests" }, CreatedBy = "tester", ModifiedBy = "tester"
            });
        }

        // ------------------------------------------------------------------------------------- SMS

        private static SMS PendingSms(string sid, string token, string text)
        {
            // Each SMS gets its own provider row holding the given account id and token, so every
            // test decides which credentials the sender uses.
            int providerId = Convert.ToInt32(Scalar("INSERT INTO sms_provider (provider_type, provider_description, provider_sid, provider_auth) VALUES (0, @p0, @p1, @p2) RETURNING id",
                Unique("Twilio"), sid, token));
            int eventId = NewEventId();
            var sms = new SMS
            {
                IsNew = true, Section = 500, SectionId = eventId, PackageId = NewPackage(eventId, text), SMSId = providerId,
                Number = "+15005550006", SenderNumber = "+15005550001", Description = string.Empty, CreatedBy = "tester", ModifiedBy = "tester"
            };
            // The row is read back from GetListOfSMS(1), the list the module fetches, so the
            // worker receives it as loaded rather than as built here.
            int id = new SMSDAO(Logger).SaveUpdateSMS(sms);
            return new SMSDAO(Logger).GetListOfSMS(1).Single(s => s.Id == id);
        }

        private static SMS MonitorSms(string list, int id)
        {
            // Returns null when today's named list does not hold the row, which the callers assert
            // on.
            return new SMSDAO(Logger).GetMonitorSMS(0, list, Today, Today).SingleOrDefault(s => s.Id == id);
        }

        /// <summary>Twilio's HTTP client as the library lets one set it: keeps the requests, answers
        /// as the Messages resource answers a queued message.</summary>
        private class RecordingTwilioClient : Twilio.Http.HttpClient
        {
            /// <summary>
            /// Filled in call order, with one entry per Messages request.
            /// </summary>
            public readonly List<Twilio.Http.Request> Requests = new List<Twilio.Http.Request>();

            /// <summary>
            /// Records the request and answers 201 Created with a JSON body holding a fresh
            /// SM-prefixed sid, status queued and the posted Body. JsonConvert.ToString quotes and
            /// escapes the body so the reply stays valid JSON.
            /// </summary>
            public override Twilio.Http.Response MakeRequest(Twilio.Http.Request request)
            {
                Requests.Add(request);
                // Single throws if the request has no Body parameter or more than one.
                string body = request.PostParams.Single(p => p.Key == "Body").Value;
                return new Twilio.Http.Response(HttpStatusCode.Created,
                    "{\"sid\":\"SM" + Guid.NewGuid().ToString("N") + "\",\"status\":\"queued\",\"body\":" + Newtonsoft.Json.JsonConvert.ToString(body) + "}");
            }

            public override Task<Twilio.Http.Response> MakeRequestAsync(Twilio.Http.Request request)
            {
                // The async path reuses the synchronous one, so both record requests the same way.
                return Task.FromResult(MakeRequest(request));
            }
        }

        /// <summary>
        /// The account id is random and made up, so the send fails. The row must then be stored in
        /// the Error list with a non-zero status, a description and its original text.
        /// </summary>
        [Fact]
        public void Sms_ThatCannotReachTwilio_IsInErrorWithTheSendersMessage()
        {
            SMS sms = PendingSms(Unique("AC"), "token", "3 orders are late");

            SendSms(sms);

            SMS row = MonitorSms("Error", sms.Id);
            Assert.NotNull(row);
            Assert.NotEqual(0, row.Status);
            Assert.False(string.IsNullOrEmpty(row.Description));
            Assert.Equal("3 orders are late", row.SMSMessage);
            // The attempt is used up: the module does not fetch it again (SMSMaxAttempts unset: 1).
            Assert.DoesNotContain(new SMSDAO(Logger).GetListOfSMS(1), s => s.Id == sms.Id);
        }

        [Fact]
        public void Sms_RequestTwilioGets_CarriesTheRow_AndLongTextGoesInParts()
        {
            // The text is 1700 characters long, 1500 a's followed by 200 b's, so the expected
            // parts are exactly the two runs of letters.
            string sid = Unique("AC"), text = new string('a', 1500) + new string('b', 200);
            SMS sms = PendingSms(sid, "secret", text);
            var http = new RecordingTwilioClient();
            // Init and SetRestClient change process-wide state of the Twilio library, so the
            // recording client serves every later send in this process.
            Twilio.TwilioClient.Init(sid, "secret");
            Twilio.TwilioClient.SetRestClient(new Twilio.Clients.TwilioRestClient(sid, "secret", httpClient: http));

            SendSms(sms);

            // One request per part of the long text.
            Assert.Equal(2, http.Requests.Count);
            foreach (var request in http.Requests)
            {
                Assert.Equal(Twilio.Http.HttpMethod.Post, request.Method);
                // Every part goes to the account's Messages resource with the account id and token
                // as the request's user name and password.
                Assert.Equal("/2010-04-01/Accounts/" + sid + "/Messages.json", request.ConstructUrl().AbsolutePath);
                Assert.Equal(sid, request.Username);
                Assert.Equal("secret", request.Password);
                Assert.Equal("+15005550006", request.PostParams.Single(p => p.Key == "To").Value);
                Assert.Equal("+15005550001", request.PostParams.Single(p => p.Key == "From").Value);
            }
            // The parts must arrive in text order, the a's before the b's.
            Assert.Equal(new[] { new string('a', 1500), new string('b', 200) }, http.Requests.Select(r => r.PostParams.Single(p => p.Key == "Body").Value));
            // After the recorded requests succeed, the row moves to the Sent list with Success as
            // its description.
            SMS row = MonitorSms("Sent", sms.Id);
            Assert.NotNull(row);
            Assert.Equal("Success", row.Description);
        }

        // --------------------------------------------------------------------------------- Webcast

        private const string Template = "<html><body><h1>{EVENT_SUBJECT}</h1><table>\r\n<tr><td>{EVENT_MESSAGE}</td></tr>\r\n</table></body></html>";

        /// <summary>A webcast location (as the administration saves one) and a pending webcast of it.</summary>
        private static KSOutWebcast PendingWebcast(string publishLocation, bool ftp, string templateFile, string webname, string text)
        {
            // The webcaster row is the location: the publish folder or URL, the template file
            // path, and the ftp flag set for FTP and SFTP locations.
            int webcasterId = Convert.ToInt32(Scalar("INSERT INTO webcaster (description, publish_location, html_spec, ftp) VALUES (@p0, @p1, @p2, @p3) RETURNING id",
                Unique("Location"), publishLocation, templateFile, ftp));
            int eventId = NewEventId();
            var webcast = new KSOutWebcast
            {
                IsNew = true, Section = 500, Section_Id = eventId, Package_Id = NewPackage(eventId, text), WebcastName = webname,
                Webcast_Id = webcasterId, BackgroundColor = "D", Expiry_Date = DateTime.Now.AddDays(1), CreateDate = DateTime.Now,
                Description = string.Empty, CreatedBy = "tester", ModifiedBy = "tester"
            };
            // Read back from GetListOfWebcasters(1), so the publisher gets the row as the module
            // would load it.
            int id = new WebcasterDAO(Logger).SaveUpdateWebcast(webcast);
            return new WebcasterDAO(Logger).GetListOfWebcasters(1).Single(w => w.Id == id);
        }

        private static KSOutWebcast MonitorWebcast(string list, int id)
        {
            // A default KSUser is passed, and the filter is the status list name plus today's date
            // range.
            return new WebcasterDAO(Logger).getMonitorWebcasts(new KSUser(), list, Today, Today).SingleOrDefault(w => w.Id == id);
        }

        [Fact]
        public void Webcast_IsPublishedAsAPageInItsFolder()
        {
            // One declaration gives the folder, the template file inside it and a unique page name
            // ending in .htm.
            string dir = TempFolder(), template = Path.Combine(dir, "board.htm"), webname = Unique("sales") + ".htm";
            File.WriteAllText(template, Template);
            // A local location's folder exists (the location does not create folders).
            Directory.CreateDirectory(Path.Combine(dir, "site"));
            // The location is the site folder, ftp is off, and the template file written above is
            // used.
            KSOutWebcast webcast = PendingWebcast(Path.Combine(dir, "site"), false, template, webname, "3 orders are late");

            // WebcastPublisher is public and is called directly, unlike the other workers.
            new WebcastPublisher(Logger).PublishApplicationWebCast(0, new List<KSOutWebcast> { webcast }, CancellationToken.None);

            // Both placeholders are replaced with the package text, so the heading and the table
            // row carry the same words.
            string page = File.ReadAllText(Path.Combine(dir, "site", webname));
            Assert.Contains("<h1>3 orders are late</h1>", page);
            Assert.Contains("<tr><td>3 orders are late</td></tr>", page);
            Assert.NotNull(MonitorWebcast("completed", webcast.Id));
        }

        [Fact]
        public void Webcast_WithAnInvalidTemplate_IsInError()
        {
            string dir = TempFolder(), template = Path.Combine(dir, "rows.htm");
            // Nothing before the event row: the template has no prefix.
            File.WriteAllText(template, "<tr><td>{EVENT_MESSAGE}</td></tr></table>");
            string webname = Unique("sales");
            // The ftp flag would let the publisher create folders. The check at the end shows none
            // was made for the page, so the template is rejected before anything is published.
            KSOutWebcast webcast = PendingWebcast(Path.Combine(dir, "site"), true, template, webname, "text");

            new WebcastPublisher(Logger).PublishApplicationWebCast(0, new List<KSOutWebcast> { webcast }, CancellationToken.None);

            KSOutWebcast row = MonitorWebcast("error", webcast.Id);
            Assert.NotNull(row);
            // -1 is the status stored alongside the template error.
            Assert.Equal(-1, row.Status);
            Assert.Equal("The template is invalid.", row.Description);
            Assert.False(Directory.Exists(Path.Combine(dir, "site", webname)));
        }

        [Fact]
        public void Webcast_ToAnSftpLocation_IsQueuedForTheCopyModule_WhichUploadsThePage()
        {
            string dir = TempFolder(), template = Path.Combine(dir, "board.htm");
            File.WriteAllText(template, Template);
            // The user and password sit inside the sftp URL built from the KsFtp settings, with
            // the server's upload folder as the path.
            string location = "sftp://" + Setting("KsFtpUser") + ":" + Setting("KsFtpPassword") + "@" + Setting("KsSftpServer") + "/upload";
            string webname = Unique("sales");
            // An FTP/SFTP location creates the folders it needs.
            KSOutWebcast webcast = PendingWebcast(location, true, template, webname, "3 orders are late");

            new WebcastPublisher(Logger).PublishApplicationWebCast(0, new List<KSOutWebcast> { webcast }, CancellationToken.None);

            // The webcast job itself is completed as soon as its copy job is queued.
            Assert.NotNull(MonitorWebcast("completed", webcast.Id));
            // The page reaches the server only when the queued copy job runs; that job shares the
            // webcast's package and is marked as an SFTP copy of a webcast.
            CopyFile copy = new CopyDAO(Logger).GetListOfCopyFiles(1).Single(c => c.Package_Id == webcast.Package_Id);
            Assert.Equal("SFTP", copy.Copy_Type);
            Assert.True(copy.Copy_Webcast);

            CopyFiles(copy);

            // KsFtpRoot is the SFTP server's folder on this machine, so the upload is checked on
            // disk. It lands under upload in a folder named after the webcast and keeps the
            // template's file name.
            string uploaded = Path.Combine(Setting("KsFtpRoot"), "upload", webname, "board.htm");
            Assert.Contains("<h1>3 orders are late</h1>", File.ReadAllText(uploaded));
            // After the upload, the copy job itself appears in today's completed list.
            Assert.Contains(new CopyDAO(Logger).GetFileDeliveryListByStatus("completed", 0, Today, Today), c => c.Id == copy.Id);
        }

        // ---------------------------------------------------------------------------------- Report

        /// <summary>A report definition of the given type and a pending report of it for an event.</summary>
        private static KSOutReport PendingReport(int type, string fileSpec, string chartParameters, int connectionId, int serverId, int outputStyle, string printFile)
        {
            // @p1 fills both name and description. The type code, file spec, parameter_types and
            // server come from the caller, so one helper covers the chart, Crystal and SSRS
            // reports.
            int reportId = Convert.ToInt32(Scalar("INSERT INTO report (type, name, description, filespec, parameter_types, connection_id, reportserverid) VALUES (@p0, @p1, @p1, @p2, @p3, @p4, @p5) RETURNING id",
                type, Unique("Report"), fileSpec, chartParameters, connectionId, serverId));
            int eventId = NewEventId();
            // The deliverable row holds the output format for this report and event; the pending
            // report created next refers to the same event.
            Scalar("INSERT INTO report_deliverable (section, section_id, report_id, output_style) VALUES (500, @p0, @p1, @p2) RETURNING id", eventId, reportId, outputStyle);
            new KSDBDAO(Logger).CreateOutReport(new KSOutReport
            {
                Section = 500, Section_Id = eventId, Package_Id = NewPackage(eventId, "report"), Report_Id = reportId, PrintFileName = printFile,
                Description = string.Empty, ReportParameters = string.Empty, CreateDate = DateTime.Now, ModifiedDate = DateTime.Now,
                CreatedBy = "tester", ModifiedBy = "tester", Created_version = "2018.10.0", Modified_version = "2018.10.0"
            });
            // The pending row is found again by its print file path, which is unique because every
            // test uses a fresh folder.
            return new ReportDAO(Logger).GetListOfReports(1).Single(r => r.PrintFileName == printFile);
        }

        /// <summary>The client connection the designer saves for ks_client (database/client_sample.sql).</summary>
        private static int SampleConnection()
        {
            // Uses the Npgsql provider with double quotes as the alias characters.
            int connectionId = Convert.ToInt32(Scalar("INSERT INTO connection (description, data_provider, alias_char_left, alias_char_right, command_timeout) VALUES (@p0, 'Npgsql', '\"', '\"', 30) RETURNING id", Unique("Sample client")));
            // Each name/value pair becomes one connection_properties row; Port follows the PGPORT
            // variable and defaults to 5432.
            string[,] properties = { { "Server", "127.0.0.1" }, { "Port", Environment.GetEnvironmentVariable("PGPORT") ?? "5432" }, { "Database", "ks_client" }, { "User Id", "ks" }, { "Password", "ks" } };
            for (int i = 0; i < properties.GetLength(0); i++)
                Scalar("INSERT INTO connection_properties (connection_id, name, value) VALUES (@p0, @p1, @p2) RETURNING id", connectionId, properties[i, 0], properties[i, 1]);
            return connectionId;
        }

        private static KSReportGeneration MonitorReport(string list, int id)
        {
            return new ReportDAO(Logger).GetMonitorReportGeneration(list, 0, Today, Today).SingleOrDefault(r => r.Id == id);
        }

        [Fact]
        public void ChartReport_IsDrawnFromItsQuery_IntoItsFile()
        {
            int connectionId = SampleConnection();
            // The query returns region and total rows in a fixed order, from the sample client
            // database.
            int queryId = Convert.ToInt32(Scalar("INSERT INTO query (connection_id, description, sql) VALUES (@p0, @p1, 'SELECT region, total FROM sales_by_region ORDER BY region') RETURNING id", connectionId, Unique("Sales")));
            string png = Path.Combine(TempFolder(), "sales.png");
            // A chart report's file spec is the query id as text, and the parameter string is
            // stored exactly as written.
            KSOutReport report = PendingReport(1, queryId.ToString(), "{type}\u0001Column\u0001\u0001{title}\u0001Sales by region", connectionId, 0,
                (int)KSReportDefinitionBase.ReportFormatEnum.PNG, png);
            // A number in the category column is drawn as its text.
            int numberQueryId = Convert.ToInt32(Scalar("INSERT INTO query (connection_id, description, sql) VALUES (@p0, @p1, 'SELECT length(region), total FROM sales_by_region ORDER BY region') RETURNING id", connectionId, Unique("Sales")));
            string numberPng = Path.Combine(TempFolder(), "lengths.png");
            KSOutReport numbers = PendingReport(1, numberQueryId.ToString(), "{type}\u0001Column\u0001\u0001{title}\u0001Sales by name length", connectionId, 0,
                (int)KSReportDefinitionBase.ReportFormatEnum.PNG, numberPng);

            // Both pending reports are passed to the executor in a single call.
            RenderReports(report, numbers);

            // Only the first four bytes of each file are compared with the expected header, not
            // the drawing itself.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(png).Take(4).ToArray());
            Assert.NotNull(MonitorReport("completed", report.Id));
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(numberPng).Take(4).ToArray());
            Assert.NotNull(MonitorReport("completed", numbers.Id));
        }

        [Fact]
        public void CrystalAndSsrsReports_FailAsTheirEnginesCannotBeReached()
        {
            // Both URLs point at a local port that refuses connections, as the expected message
            // below confirms.
            int serverId = Convert.ToInt32(Scalar("INSERT INTO reportserver (description, reportserverurl, reportserver2010url) VALUES (@p0, 'http://127.0.0.1:9/ReportServer', 'http://127.0.0.1:9/ReportServer') RETURNING id", Unique("SSRS")));
            string dir = TempFolder();
            int connectionId = SampleConnection();
            // Type 0 takes an .rpt file path and type 2 takes a server path plus the server id;
            // both would write into the same folder.
            KSOutReport crystal = PendingReport(0, Path.Combine(dir, "orders.rpt"), null, connectionId, 0, (int)KSReportDefinitionBase.ReportFormatEnum.PDF, Path.Combine(dir, "orders.pdf"));
            KSOutReport ssrs = PendingReport(2, "/Sales/Orders", null, connectionId, serverId, (int)KSReportDefinitionBase.ReportFormatEnum.PDF, Path.Combine(dir, "ssrs.pdf"));

            RenderReports(crystal, ssrs);

            KSReportGeneration crystalRow = MonitorReport("error", crystal.Id), ssrsRow = MonitorReport("error", ssrs.Id);
            // Error holds -1 as text for a failed generation, while ErrorMessage carries the
            // engine's own reason.
            Assert.Equal("-1", crystalRow.Error);
            Assert.Contains("Crystal Reports runtime is not installed", crystalRow.ErrorMessage);
            Assert.Equal("-1", ssrsRow.Error);
            Assert.Contains("Unable to connect to the remote server http://127.0.0.1:9/ReportServer/ReportExecution2005.asmx", ssrsRow.ErrorMessage);
            // Neither failed report leaves a file behind in the folder.
            Assert.Empty(Directory.GetFiles(dir));
        }

        // ------------------------------------------------------------------------------- File copy

        /// <summary>An event's file (sent as it is) and a pending copy of it to location.</summary>
        private static CopyFile PendingCopy(string sourceFile, string copyType, string location)
        {
            int eventId = NewEventId();
            // The event_file rows are what the copy job sends, so each extra row for the same
            // event adds another file.
            Scalar("INSERT INTO event_file (section, section_id, filename, description) VALUES (500, @p0, @p1, 'Orders') RETURNING id", eventId, sourceFile);
            var copy = new CopyFile
            {
                IsNew = true, Section = 500, Section_Id = eventId, Package_Id = NewPackage(eventId, "copy"), Copy_Files = true, Copy_Type = copyType,
                Location = location, Description = string.Empty, CreateDate = DateTime.Now, CreatedBy = "tester", ModifiedBy = "tester"
            };
            // Saved through the DAO and re-read from the pending list, so the executor gets the
            // row the module would load.
            int id = new CopyDAO(Logger).SaveUpdateCopyFileDetails(copy);
            return new CopyDAO(Logger).GetListOfCopyFiles(1).Single(c => c.Id == id);
        }

        private static string FtpLocation(string server, string folder)
        {
            // EncryptLocation combines the server folder with the FTP user and password into the
            // stored location string.
            return FileOperations.EncryptLocation(server + "/upload/" + folder, Setting("KsFtpUser"), Setting("KsFtpPassword"));
        }

        [Fact]
        public void FileCopy_ReachesTheLocalFolder_TheFtpServer_AndTheSftpServer()
        {
            // The copy type picks the transport: COPY writes to a local folder, while FTP and SFTP
            // upload to the servers' upload folders.
            string dir = TempFolder(), source = Path.Combine(dir, Unique("orders") + ".csv");
            File.WriteAllText(source, "id;amount\n101;120.50\n");
            string folder = Unique("copy");
            var copies = new List<CopyFile>
            {
                PendingCopy(source, "COPY", Path.Combine(dir, "out")),
                PendingCopy(source, "FTP", FtpLocation(Setting("KsFtpServer"), folder + "-ftp")),
                PendingCopy(source, "SFTP", FtpLocation(Setting("KsSftpServer").Replace("127.0.0.1", "localhost"), folder + "-sftp"))
            };

            // All three copies go to the executor in one call.
            CopyFiles(copies.ToArray());

            string name = Path.GetFileName(source), root = Path.Combine(Setting("KsFtpRoot"), "upload");
            // Each destination must hold an exact copy of the source text.
            Assert.Equal(File.ReadAllText(source), File.ReadAllText(Path.Combine(dir, "out", name)));
            Assert.Equal(File.ReadAllText(source), File.ReadAllText(Path.Combine(root, folder + "-ftp", name)));
            Assert.Equal(File.ReadAllText(source), File.ReadAllText(Path.Combine(root, folder + "-sftp", name)));
            List<CopyFile> completed = new CopyDAO(Logger).GetFileDeliveryListByStatus("completed", 0, Today, Today);
            // Every copy must be in today's completed list with Success as its description.
            Assert.All(copies, c => Assert.Contains(completed, m => m.Id == c.Id && m.Description == "Success"));
        }

        [Fact]
        public void FileCopy_WithOneOfTheEventsFilesMissing_IsInError()
        {
            string dir = TempFolder(), source = Path.Combine(dir, "orders.csv");
            File.WriteAllText(source, "id\n1\n");
            // The copy's own file does not exist, while the second file added next for the same
            // event does; one missing file puts the whole copy in the error list.
            CopyFile copy = PendingCopy(Path.Combine(dir, "missing.csv"), "COPY", Path.Combine(dir, "out"));
            Scalar("INSERT INTO event_file (section, section_id, filename, description) VALUES (500, @p0, @p1, 'Orders') RETURNING id", copy.Section_Id, source);

            CopyFiles(copy);

            Assert.Contains(new CopyDAO(Logger).GetFileDeliveryListByStatus("error", 0, Today, Today), c => c.Id == copy.Id);
        }

        [Fact]
        public void FileCopy_RefusedByTheServer_IsInErrorWithTheServersAnswer()
        {
            string dir = TempFolder(), source = Path.Combine(dir, "orders.csv");
            File.WriteAllText(source, "id\n1\n");
            // The user is right and the password wrong, so the server refuses the login.
            CopyFile copy = PendingCopy(source, "FTP", FileOperations.EncryptLocation(Setting("KsFtpServer") + "/upload/x", Setting("KsFtpUser"), "wrong-password"));

            CopyFiles(copy);

            CopyFile row = new CopyDAO(Logger).GetFileDeliveryListByStatus("error", 0, Today, Today).Single(c => c.Id == copy.Id);
            Assert.Equal((int)KSEnum.FileProcessingState.Failed, row.Status);
            // The server's reply code 530, the FTP answer to a refused login, is kept in the
            // description.
            Assert.Contains("530", row.Description);
        }

        // ------------------------------------------------------------------------- Fax and Engine

        [Fact]
        public void FaxAndEngine_OnlyLogTheirRun_AndHaveNothingPending()
        {
            // One memory appender is attached to both the Fax and Engine loggers to capture what
            // the modules write.
            var memory = new log4net.Appender.MemoryAppender();
            var loggers = new[] { "Fax", "Engine" }.Select(n => (log4net.Repository.Hierarchy.Logger)log4net.LogManager.GetLogger(n).Logger).ToList();
            loggers.ForEach(l => l.AddAppender(memory));
            // log4net drops everything until it is configured (the service's host configures it).
            var repository = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository();
            // The previous flag is kept so the finally block can put it back.
            bool configured = repository.Configured;
            repository.Configured = true;
            var modules = new[] { KSFax.KSFaxModule.getInstance(6, null), KSEngine.KSEngineModule.getInstance(8, null) };
            try
            {
                foreach (KSModule.KSModule module in modules)
                {
                    // Runs each module's operation once with nothing queued, after which
                    // HasPendingItems must be false.
                    module.invokeOperation(CancellationToken.None);
                    Assert.False(module.HasPendingItems());
                }
                string[] lines = memory.GetEvents().Select(e => e.RenderedMessage).ToArray();
                // EndsWith ignores any prefix placed before the message text.
                Assert.Contains(lines, l => l.EndsWith("In KSFax invokeOperation"));
                Assert.Contains(lines, l => l.EndsWith("In KSEngine invokeOperation"));
            }
            finally
            {
                // Stops the modules, removes the appender and restores the Configured flag even
                // when an assertion fails, so log4net is left as it was for later tests.
                foreach (KSModule.KSModule module in modules)
                    module.stop(CancellationToken.None);
                loggers.ForEach(l => l.RemoveAppender(memory));
                repository.Configured = configured;
            }
        }
    }
}
