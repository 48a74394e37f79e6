/*
 * Exercises the administration endpoints of a running Web API end to end, checking both the JSON
 * each one answers with and, through direct SQL on the KS_Object connection, the rows it leaves
 * behind. The constructor signs in once per test and keeps the bearer token, which every call then
 * sends. Token posts form data to the token endpoint, SignIn wraps it for the password grant, Call
 * sends any authorised request, Ok and Fails assert the status and return the body, and Find picks
 * one object out of a list reply. Most tests create records under names made unique by a random
 * suffix and delete them at the end. The xUnit collection "WebApi" shares one fixture and runs
 * these tests one after another.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BRINENIX;
using GarbeTec;
using KSDAO;
using MitaVel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The administration jobs through the running Web API (admin, sms, appSetting, holiday, klf,
    /// moduleStatus, license, login, OAuth2), signed in as the installed user. The mailbox token
    /// servers and Twilio are outside this machine: the database's OAuth2 settings point the token
    /// servers at a closed local port.
    /// </summary>
    [Collection("WebApi")]
    public class AdminTests
    {
        /// <summary>
        /// Shared collection fixture; only its BaseUrl is used here, as the prefix of every route.
        /// </summary>
        private readonly WebApiFixture _api;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test runs with a freshly issued
        /// token.
        /// </summary>
        private readonly string _token;

        public AdminTests(WebApiFixture api)
        {
            _api = api;
            // The body is passed as the assertion message, so a refused sign-in shows the server's
            // own text.
            HttpResponseMessage response = SignIn("admin", "admin");
            string body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            _token = (string)JObject.Parse(body)["access_token"];
        }

        private HttpResponseMessage SignIn(string user, string password)
        {
            // The password is sent only after WebApiTests.UiEncrypt; every sign-in in this class
            // goes through that step.
            return Token(new Dictionary<string, string> { { "grant_type", "password" }, { "username", user }, { "password", WebApiTests.UiEncrypt(password) } });
        }

        /// <summary>
        /// Posts form fields to the token endpoint without a bearer header and returns the response
        /// unchecked, so callers can assert refusals such as 400 or 403 for password and
        /// refresh_token grants alike.
        /// </summary>
        private HttpResponseMessage Token(Dictionary<string, string> form)
        {
            using (var client = new HttpClient())
            {
                // Every token request carries the same fixed User-Agent header.
                client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (X11; Linux x86_64) Firefox/128.0");
                // Blocks on Result; the client is disposed only after the whole response has
                // arrived.
                return client.PostAsync(_api.BaseUrl + "token", new FormUrlEncodedContent(form)).Result;
            }
        }

        /// <summary>Status code and body of a call with the token (GET when body is null).</summary>
        private Tuple<HttpStatusCode, string> Call(string route, object body = null, bool get = false)
        {
            // The timeout is raised well above HttpClient's 100-second default, so calls that wait
            // on the server are not cut off by the client.
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(6) })
            {
                var request = new HttpRequestMessage(get ? HttpMethod.Get : HttpMethod.Post, _api.BaseUrl + route);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                // A string body is sent exactly as given, so "1", "" or "42" arrive as raw JSON
                // text. Any other body is serialized, and a null body on a POST becomes the text
                // null.
                if (!get)
                    request.Content = new StringContent(body is string ? (string)body : JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                // Non-success statuses don't throw here; status and body come back for the caller
                // to judge.
                HttpResponseMessage response = client.SendAsync(request).Result;
                return Tuple.Create(response.StatusCode, response.Content.ReadAsStringAsync().Result);
            }
        }

        private JToken Ok(string route, object body = null, bool get = false)
        {
            var r = Call(route, body, get);
            // The failure message reads like "admin/deleteRole: 500 ..." with the numeric status
            // and the body.
            Assert.True(r.Item1 == HttpStatusCode.OK, route + ": " + (int)r.Item1 + " " + r.Item2);
            // The reply must be JSON: a bare 1 parses to an integer token and "\"Running\"" to a
            // string token.
            return JToken.Parse(r.Item2);
        }

        /// <summary>The error text a call answers with (status 500 unless given).</summary>
        private string Fails(string route, object body, HttpStatusCode status = HttpStatusCode.InternalServerError)
        {
            // Always a POST; Fails has no GET form.
            var r = Call(route, body);
            Assert.True(r.Item1 == status, route + ": " + (int)r.Item1 + " " + r.Item2);
            return r.Item2;
        }

        private static object Scalar(string sql)
        {
            // Opens its own connection for each statement. ExecuteScalar yields the first column
            // of the first row, or null when there is none, and that is also how the DELETE
            // cleanups are run.
            using (var con = new SqlConnection(KSSQLHelper.GetConnectionStringByName("KS_Object")))
            {
                con.Open();
                return new SqlCommand(sql, con).ExecuteScalar();
            }
        }

        /// <summary>
        /// "Auditors" becomes for example "Auditors 3f2a9c1b": the first 8 hex digits of a new
        /// GUID, after a space.
        /// </summary>
        private static string Unique(string name)
        {
            return name + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private JObject Find(string route, object body, string key, object value)
        {
            // SingleOrDefault returns null when nothing matches and throws if two objects match.
            // DeepEquals against FromObject(value) makes the integer 5 match a JSON 5 but not the
            // string "5".
            return Ok(route, body).Children<JObject>().SingleOrDefault(o => JToken.DeepEquals(o[key], JToken.FromObject(value)));
        }

        [Fact]
        public void Roles_AreSavedWithEntitlementsCopiedAndDeleted()
        {
            string name = Unique("Auditors");
            // Id -1 with isNew asks for a new role; the reply is its id. Entitlement 1 is checked
            // and 2 is not.
            int id = (int)Ok("admin/saveRole", new
            {
                Id = -1, isNew = true, Text = name, description = "Read only", CreatedBy = "admin", userId = 1,
                adminAndSetupEntitlements = new[] { new { entitlementId = 1, @checked = true }, new { entitlementId = 2, @checked = false } }
            });
            // The list is fetched as role 1 and searched by the unique name.
            Assert.Equal("Read only", (string)Find("admin/getListOfRoles", new { Id = 1 }, "Text", name)["description"]);

            // Entitlements of role r, as offered to a caller signed in with role 1.
            Func<int, JObject> role = r => (JObject)Ok("admin/getEntitlementsOfRole", new { Id = r, loggedInRoleId = 1 });
            // Collects the names of the checked entitlements from both the admin-and-setup and
            // event-designer groups.
            Func<JObject, string[]> granted = r => r["adminAndSetupEntitlements"].Concat(r["eventDesignerEntitlements"])
                .Where(e => (bool)e["checked"]).Select(e => (string)e["entitlementName"]).ToArray();
            // Only the single checked entitlement comes back as granted, under the name Login.
            Assert.Equal(new[] { "Login" }, granted(role(id)));
            // What the signed-in role lacks is not offered: signed in with this role, only Login.
            JObject seen = (JObject)Ok("admin/getEntitlementsOfRole", new { Id = 1, loggedInRoleId = id });
            // No checked filter here: this compares the whole offered list, which is cut down to
            // what role id itself has.
            Assert.Equal(new[] { "Login" }, seen["adminAndSetupEntitlements"].Concat(seen["eventDesignerEntitlements"]).Select(e => (string)e["entitlementName"]));

            // Paste answers 1 and creates the copy under the original name plus " - Copy".
            Assert.Equal(1, (int)Ok("admin/pasteRole", new { user = new { Id = 1, username = "admin" }, copiedObject = new { Id = id, loggedInRoleId = 1 } }));
            int copy = (int)Find("admin/getListOfRoles", new { Id = 1 }, "Text", name + " - Copy")["Id"];
            // The copy keeps exactly the source's granted entitlements.
            Assert.Equal(new[] { "Login" }, granted(role(copy)));

            // A successful delete answers 1, after which the role is gone from the list.
            Assert.Equal(1, (int)Ok("admin/deleteRole", new { Id = copy }));
            Assert.Null(Find("admin/getListOfRoles", new { Id = 1 }, "Id", copy));
            // Deleting the same id a second time is an error rather than a 0.
            Assert.Contains("nonexistent role", Fails("admin/deleteRole", new { Id = copy }));
            // Role 1 is refused as a system role.
            Assert.Contains("system role", Fails("admin/deleteRole", new { Id = 1 }));
            // A name of a single space counts as missing.
            Assert.Contains("The role name is required.", Fails("admin/saveRole", new { Id = -1, isNew = true, Text = " " }));
            // Cleanup of the first role; it is skipped if any earlier assertion throws.
            Ok("admin/deleteRole", new { Id = id });
        }

        [Fact]
        public void Users_AreSavedSignInCopiedDeactivatedAndDeleted()
        {
            // Without a licence there is no user count to give.
            Assert.Contains("There is no a valid information about maximum user in the license.", Fails("admin/getQuantityUserInfo", new { Id = 1 }));

            // The space that Unique adds is stripped, giving a one-word name such as jdoe3f2a9c1b.
            string name = Unique("jdoe").Replace(" ", "");
            // A negative id means a new user and carries an encrypted password. An existing id
            // sends a null password, which the deactivation step below relies on to leave the
            // password unchanged.
            Func<int, bool, object> user = (id, active) => new
            {
                Id = id, isNew = id < 0, username = name, password = id < 0 ? WebApiTests.UiEncrypt("secret-1") : null,
                userNameDescription = "John Doe", active, role = new { Id = 1 }, CreatedBy = "admin", ModifiedBy = "admin",
                allRoles = true, allAccounts = true, allApplications = true, allSubscribers = true, allConnections = true
            };
            // The reply is the new user's id.
            int userId = (int)Ok("admin/saveKSUser", user(-1, true));
            JObject listed = Find("admin/getListOfKSUsers", new { Id = 1 }, "username", name);
            Assert.Equal("John Doe", (string)listed["userNameDescription"]);
            Assert.Equal(1, (int)listed["role"]["Id"]);
            // The definition is read as the signed-in user 1 looking at the new user.
            JObject definition = (JObject)Ok("admin/getKSUserDefinition", new { loggedInUser = new { Id = 1 }, selectedUser = new { Id = userId } });
            Assert.Equal(name, (string)definition["username"]);
            Assert.True((bool)definition["allRoles"]);
            // Signing in with the new credentials proves the password was stored.
            HttpResponseMessage signedIn = SignIn(name, "secret-1");
            Assert.Equal(HttpStatusCode.OK, signedIn.StatusCode);
            // The refresh token is kept so the deactivation can be checked against an existing
            // session too.
            string refreshToken = (string)JObject.Parse(signedIn.Content.ReadAsStringAsync().Result)["refresh_token"];
            // Saving a second new user under the same name is refused.
            Assert.Contains("already exists", Fails("admin/saveKSUser", user(-1, true)));

            // An inactive user can't sign in; the password kept when none is sent.
            Assert.Equal(userId, (int)Ok("admin/saveKSUser", user(userId, false)));
            HttpResponseMessage refused = SignIn(name, "secret-1");
            // A refusal on an inactive account comes as 403, with "inactive" in the text.
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.Contains("inactive", refused.Content.ReadAsStringAsync().Result);
            // Nor does the session it had get a new token.
            HttpResponseMessage refreshed = Token(new Dictionary<string, string> { { "grant_type", "refresh_token" }, { "refresh_token", refreshToken } });
            Assert.Equal(HttpStatusCode.Forbidden, refreshed.StatusCode);
            Assert.DoesNotContain("access_token", refreshed.Content.ReadAsStringAsync().Result);

            // Paste gives the copy its own name and password and answers with the copy's id.
            int copy = (int)Ok("admin/pasteKSUser", new { Id = userId, username = name + "c", password = WebApiTests.UiEncrypt("secret-2"), CreatedBy = "admin", loggedInUserId = 1 });
            // The copy takes over the source's inactive flag, so its sign-in is refused as well.
            Assert.Equal(HttpStatusCode.Forbidden, SignIn(name + "c", "secret-2").StatusCode); // copied inactive
            // A negative source id names no user and the paste fails.
            Assert.Contains("nonexistent user", Fails("admin/pasteKSUser", new { Id = -5, username = "x", password = WebApiTests.UiEncrypt("x") }));

            // Each delete answers 1; the copy is removed before its source.
            Assert.Equal(1, (int)Ok("admin/deleteKSUser", new { Id = copy }));
            Assert.Equal(1, (int)Ok("admin/deleteKSUser", new { Id = userId }));
            Assert.Null(Find("admin/getListOfKSUsers", new { Id = 1 }, "Id", userId));
            Assert.Contains("nonexistent user", Fails("admin/deleteKSUser", new { Id = userId }));
            // User 1 is refused as a system user.
            Assert.Contains("system user", Fails("admin/deleteKSUser", new { Id = 1 }));
            // An empty username is rejected even with the rest of the record filled in.
            Assert.Contains("The user name is required.", Fails("admin/saveKSUser", new { Id = -1, isNew = true, username = "", role = new { Id = 1 }, allRoles = true, allAccounts = true, allApplications = true, allSubscribers = true, allConnections = true }));
        }

        [Fact]
        public void EmailAccounts_AreSavedReadTestedAndDeleted()
        {
            string name = Unique("Sales mailbox");
            // A global account whose SMTP server is the local address on port 2525; popPort is
            // sent as a string. An empty senderFrom ties no event to the account.
            int id = (int)Ok("admin/saveEmailTransport", new
            {
                Id = -1, isNew = true, description = name, active = true, mailType = "Global", loginName = "sales@example.test",
                password = WebApiTests.UiEncrypt("mail-pw"), smtpServerName = "127.0.0.1", smtpPort = 2525, popPort = "1110",
                authMethods = new[] { "LOGIN" }, CreatedBy = "admin", userId = 1, senderFrom = new int[0]
            });
            // The list is searched by the returned id and the login name is read back.
            Assert.Equal("sales@example.test", (string)Find("admin/getListOfEmailTransports", new { Id = 1 }, "Id", id)["loginName"]);
            JObject read = (JObject)Ok("admin/getEmailTransport", new { Id = id });
            Assert.Equal(name, (string)read["description"]);
            Assert.Equal(2525, (int)read["smtpPort"]);
            // The stored password is read straight from the email table, bypassing the API.
            string stored = (string)Scalar("SELECT password FROM email WHERE id = " + id);
            // The stored value must be non-empty and must not contain the plain password.
            Assert.False(string.IsNullOrEmpty(stored) || stored.Contains("mail-pw")); // kept encrypted

            // The test queues an e-mail of the shared test event for the e-mail module (4).
            int mailId = (int)Ok("admin/performEmailTest", new { emailAddress = "someone@example.test", email = new { Id = id, CreatedBy = "admin" } });
            Assert.True(mailId > 0);
            // The queued row is found through the event whose lookup is KSTESTEVENT and the id of
            // this account.
            Assert.Equal("someone@example.test", (string)Scalar("SELECT o.address FROM out_email o JOIN event e ON e.id = o.section_id WHERE e.lookup = 'KSTESTEVENT' AND o.email_id = " + id));
            // The message row for server id 4 is left unread after queueing.
            Assert.False((bool)Scalar("SELECT readstatus FROM message WHERE serverid = 4"));

            // Saving with events to send from makes the account their sender.
            int eventId = (int)Scalar("SELECT id FROM event WHERE lookup = 'KSTESTEVENT'");
            // An update, not a new record: isNew is false, and senderFrom now lists the test
            // event.
            Ok("admin/saveEmailTransport", new { Id = id, isNew = false, description = name, mailType = "Global", ModifiedBy = "admin", senderFrom = new[] { eventId } });
            // The event's email_id now points at this account.
            Assert.Equal(id, (int)Scalar("SELECT email_id FROM event WHERE id = " + eventId));

            // An empty description is rejected.
            Assert.Contains("The e-mail account description is required.", Fails("admin/saveEmailTransport", new { Id = -1, isNew = true, description = "", senderFrom = new int[0] }));
            // Delete answers 1, and answers 0 rather than an error when the account is already
            // gone.
            Assert.Equal(1, (int)Ok("admin/deleteEmailTransport", new { Id = id }));
            Assert.Equal(0, (int)Ok("admin/deleteEmailTransport", new { Id = id }));
        }

        [Fact]
        public void MailboxOAuth2Steps_FailAsTheCodeHandlesUnreachableServers()
        {
            // Client id, secret and tenant are all sent encrypted, with the client-credentials
            // grant type.
            int id = (int)Ok("admin/saveEmailTransport", new
            {
                Id = -1, isNew = true, description = Unique("Office 365 box"), mailType = "Default", loginName = "box@example.test",
                clientId = WebApiTests.UiEncrypt("client-1"), clientSecret = WebApiTests.UiEncrypt("secret-1"), tenantId = WebApiTests.UiEncrypt("tenant-1"),
                grantType = "ClientCredentialsFlow", oauth2MessageFormat = "text", CreatedBy = "admin", userId = 1, senderFrom = new int[0]
            });
            // No token can be had: the test reports the credentials and marks them not valid.
            Assert.Contains("Test connection failed. Please review your OAuth2 Credentials.",
                Fails("admin/executeEmailOauth2Action?action=test", new { Id = id, mailType = "OAUTH2", smtpServerType = 1 }, HttpStatusCode.BadRequest));
            // After the failed test the stored credential flag is false.
            Assert.False((bool)Scalar("SELECT is_credential_valid FROM email WHERE id = " + id));
            // The same test action with mailType Global reports SUCCESS without reaching any token
            // server.
            Assert.Equal("SUCCESS", (string)Ok("admin/executeEmailOauth2Action?action=test", new { Id = id, mailType = "Global" }));

            // Cloud id 2 sends the code to its token server, and the closed local port answers
            // with a refused connection.
            Assert.Contains("Connection refused", Fails("admin/oauth2WebApi?callbackFromUI=ui", new { accessCode = "code", cloudId = "2" }));
            // The profile call answers an empty string instead of failing.
            Assert.Equal("", (string)Ok("admin/getOutlookProfile", new { accessToken = "token", cloudId = "1" }));
            // The sign-in address carries the licence's telemetry: without a licence there is none.
            Assert.Contains("NullReferenceException", Fails("admin/getTokenOauth2?callbackFromUI=ui", new { CloudId = 2, SessionState = "s" }));
            // Cloud id 9 is not a registered e-mail server.
            Assert.Contains("The Email server is not register.", Fails("admin/getTokenOauth2?callbackFromUI=ui", new { CloudId = 9 }));

            // A second wait for the same session cancels the first.
            string session = Guid.NewGuid().ToString("N");
            // The first wait runs in the background and blocks until something ends it.
            Task<Tuple<HttpStatusCode, string>> first = Task.Run(() => Call("admin/getEmailBySessionState?sessionState=" + session, get: true));
            // The pause lets the first request reach the server before the second arrives; with no
            // gap the two could race.
            System.Threading.Thread.Sleep(3000);
            // The second wait is left running; only its effect on the first is checked.
            Task.Run(() => Call("admin/getEmailBySessionState?sessionState=" + session, get: true));
            // The body is a JSON string literal, so the expected text includes the surrounding
            // quotes.
            Assert.Equal("\"Process was cancelled\"", first.Result.Item2);
            Ok("admin/deleteEmailTransport", new { Id = id });
        }

        [Fact]
        public void WebcastLocations_AreSavedTestedAndDeleted()
        {
            // A fresh folder under the temp path, so each run publishes into an empty directory.
            string folder = Path.Combine(Path.GetTempPath(), "ks-webcast-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string spec = Path.Combine(folder, "spec.html");
            // The spec holds one repeat block between the BEGIN*REPEAT and END*REPEAT markers.
            File.WriteAllText(spec, "<html>{BEGIN*REPEAT}row{END*REPEAT}</html>");
            string name = Unique("Intranet");
            // Save answers 1, not the new id, so the id is taken from the list afterwards.
            Assert.Equal(1, (int)Ok("admin/saveWebcastLocation", new { Id = -1, isNew = true, description = name, isActive = true, publishLocation = folder, htmlSpec = spec, notes = "n", userId = 1, CreatedBy = "admin" }));
            JObject saved = Find("admin/getListOfWebcastLocations", new { Id = 1 }, "description", name);
            Assert.Equal(folder, (string)saved["publishLocation"]);
            int id = (int)saved["Id"];

            // Runs a publish test against the saved location with the given spec path and returns
            // the reply as a number.
            Func<string, int> test = html => (int)Ok("admin/performWebcastTest", new { webname = "test page", webcast = new { Id = id, publishLocation = folder, htmlSpec = html, CreatedBy = "admin" } });
            Assert.True(test(spec) > 0);
            // A missing spec gives a negative reply: -17, for example, names the failure row with
            // id 17 in out_webcast.
            int failed = test(spec + ".missing");
            Assert.True(failed < 0);
            // The row's description names the missing path, followed by a period.
            Assert.Equal("File not found " + spec + ".missing.", (string)Scalar("SELECT description FROM out_webcast WHERE id = " + -failed));

            // An update answers 1, and the list then shows the location as inactive.
            Assert.Equal(1, (int)Ok("admin/saveWebcastLocation", new { Id = id, isNew = false, description = name, isActive = false, publishLocation = folder, htmlSpec = spec, ModifiedBy = "admin" }));
            Assert.False((bool)Find("admin/getListOfWebcastLocations", new { Id = 1 }, "Id", id)["isActive"]);
            // Delete answers 1 the first time and 0 once the location is gone.
            Assert.Equal(1, (int)Ok("admin/deleteWebcastLocation", new { Id = id }));
            Assert.Equal(0, (int)Ok("admin/deleteWebcastLocation", new { Id = id }));
        }

        [Fact]
        public void SmsProviders_AreSaved_AndTheTestMessageCantReachTwilio()
        {
            string name = Unique("Twilio");
            // This API uses upper-case ID and Description keys; the reply is the new provider id.
            int id = (int)Ok("sms/saveSMSProvider", new { ID = -1, SMSType = 0, Description = name, AccountSID = "AC0000", AuthToken = "token", Active = true, userId = 1, ModifiedBy = "admin" });
            Assert.Equal(id, (int)Find("sms/getListSMSProviders", new { Id = 1 }, "Description", name)["ID"]);
            // Saving under an existing ID updates that provider and answers the same ID.
            Assert.Equal(id, (int)Ok("sms/saveSMSProvider", new { ID = id, SMSType = 0, Description = name, AccountSID = "AC1111", AuthToken = "token", Active = true, ModifiedBy = "admin" }));
            Assert.Equal("AC1111", (string)Find("sms/getListSMSProviders", new { Id = 1 }, "ID", id)["AccountSID"]);
            // An empty description is rejected.
            Assert.Contains("The SMS provider description is required.", Fails("sms/saveSMSProvider", new { ID = -1, Description = "" }));

            // The provider's Text field is sent as the sender number; the reply is the id of the
            // queued out_sms row.
            int smsId = (int)Ok("admin/performSMSTest", new { smsReceiverNumber = "+15550001", smsProvider = new { ID = id, Text = "+15559999", CreatedBy = "admin" } });
            Assert.Equal("+15550001", (string)Scalar("SELECT number FROM out_sms WHERE sms_id = " + id + " AND id = " + smsId));
            // The message row for server id 5 is left unread after queueing.
            Assert.False((bool)Scalar("SELECT readstatus FROM message WHERE serverid = 5"));
            // What the SMS module does with it: Twilio is outside this machine, so the row gets the
            // failure (status and message) and stays for a retry.
            var sender = (SMSSender)Activator.CreateInstance(typeof(SMSSender), true);
            // The provider definition is loaded from the database by id, so the send uses the
            // AccountSID saved above.
            var sms = new SMS { Id = smsId, SenderNumber = "+15559999", Number = "+15550001", Definition = new SMSDAO(null).GetSMSProvidersById(id), SMSPackage = new Package { SMS_Message = "test" } };
            sender.BuildSMS(sms, System.Threading.CancellationToken.None);
            Assert.False(sms.Sent);
            // The failed send leaves a non-zero status on a row that is still incomplete after
            // exactly one attempt.
            Assert.NotEqual(0, (int)Scalar("SELECT status FROM out_sms WHERE complete = false AND attempts = 1 AND id = " + smsId));
            // Compared in lower case, so any casing of the provider name in the stored text
            // matches.
            Assert.Contains("twilio", ((string)Scalar("SELECT description FROM out_sms WHERE id = " + smsId)).ToLower());

            // Delete answers 1, then 0 once the provider is gone.
            Assert.Equal(1, (int)Ok("sms/deleteSMSProvider", new { ID = id }));
            Assert.Equal(0, (int)Ok("sms/deleteSMSProvider", new { ID = id }));
        }

        [Fact]
        public void Settings_AreReadAndUpdatedWithTheirRules()
        {
            // type=Portal settings include the portal log path.
            Assert.Contains(Ok("appSetting/getAppSettings?type=Portal", get: true), s => (string)s["module"] == "LogFilePathPortal");
            // The pick list maps a label to its stored value: "15 minutes" to "15".
            Assert.Equal("15", (string)Ok("appSetting/getPickListByTableName", get: true)["15 minutes"]);
            // Settings are updated by label; the API stores the matching value.
            Ok("appSetting/updateSettings", new[] { new { module = "EventRetryDelay", status = "15 minutes", ModifiedBy = "admin" } });
            Assert.Equal("15 minutes", (string)Ok("appSetting/getAppSettings?type=Service", get: true).Single(s => (string)s["module"] == "EventRetryDelay")["status"]);
            // The param table holds "15" while getAppSettings shows the label "15 minutes".
            Assert.Equal("15", (string)Scalar("SELECT codevalue FROM param WHERE code = 'EventRetryDelay'"));
            // An empty value is rejected before any range check.
            Assert.Contains("The value should not be null or empty.", Fails("appSetting/updateSettings", new[] { new { module = "LogMaxSizeRollBackupsPortal", status = "", description = "Backups" } }));
            // For this setting "0" is below the minimum of 1.
            Assert.Contains("greater or equal than 1", Fails("appSetting/updateSettings", new[] { new { module = "LogMaxSizeRollBackupsPortal", status = "0", description = "Backups" } }));

            // Call sends the empty string as a raw empty body; the key travels in the query
            // string.
            Assert.Equal("KS Portal", (string)Ok("admin/getParamSettingsByKey?paramKey=ProductName", ""));
            Assert.Equal("120", (string)Ok("admin/getWebConfigByKey?paramKey=refreshTokenTime", ""));
            // Two routes read the same configuration key and must agree.
            Assert.Equal("120", (string)Ok("appSetting/getSettingFromWebConfig?key=refreshTokenTime", get: true));
        }

        [Fact]
        public void Holidays_AreSavedUpdatedAndDeleted()
        {
            string name = Unique("Founders day");
            // The reply is the new holiday's id.
            int id = (int)Ok("holiday/saveHolidayData", new { Description = name, DayOff_D = new DateTime(2032, 3, 1), Perpetual = true, Active = true, CreatedBy = "admin" });
            Assert.Contains(Ok("holiday/getHolidaysData", get: true), h => (string)h["Description"] == name && (int)h["Id"] == id);
            // Update answers the same id.
            Assert.Equal(id, (int)Ok("holiday/updateHolidayData", new { Id = id, Description = name + " moved", DayOff_D = new DateTime(2032, 3, 2), Active = false, ModifiedBy = "admin" }));
            JToken moved = Ok("holiday/getHolidaysData", get: true).Single(h => (int)h["Id"] == id);
            // The stored day is read back as a DateTime and compared with the moved date.
            Assert.Equal(new DateTime(2032, 3, 2), (DateTime)moved["DayOff_D"]);
            // The id is sent as a raw body such as "42", which is a JSON number; the first delete
            // answers 1 and the second 0.
            Assert.Equal(1, (int)Ok("holiday/deleteHolidayData", id.ToString()));
            Assert.Equal(0, (int)Ok("holiday/deleteHolidayData", id.ToString()));
        }

        [Fact]
        public void LinkedServers_KeepTheirDefinitions_AndTheirTablesCantBeCopied()
        {
            // For example KLF3F2A9C1B: 8 hex digits of a GUID, upper-cased, with no space.
            string name = "KLF" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            // Before creation the check reports false.
            Assert.False((bool)Ok("klf/checkLinkedServer", new { Name = name }));
            Assert.Equal(1, (int)Ok("klf/createLinkedServer", new { Name = name, OdbcDsn = "erp_dsn" }));
            // Creating the same name a second time is refused.
            Assert.Contains("already exists", Fails("klf/createLinkedServer", new { Name = name, OdbcDsn = "erp_dsn" }));
            Assert.True((bool)Ok("klf/checkLinkedServer", new { Name = name }));

            // Saving the definition with its two tables answers the record id.
            int id = (int)Ok("klf/saveLinkedServer", new { isNew = true, Name = name, OdbcDsn = "erp_dsn", LinkedTables = new[] { "CUSTOMERS", "ORDERS" }, ModifiedBy = "admin" });
            // The tables come back in the order they were saved.
            Assert.Equal(new[] { "CUSTOMERS", "ORDERS" }, Ok("klf/getLinkedServerTables", new { Text = name }).Select(t => (string)t));
            // The data source can't be opened, so the copy answers one error string per table
            // instead of failing the call.
            var errors = Ok("klf/createDatabaseFromLinkedServer", new { Id = id, Name = name, LinkedTables = new[] { "CUSTOMERS", "ORDERS" } }).Select(t => (string)t).ToList();
            Assert.Equal(2, errors.Count);
            // Each error begins with "Table: <name>;" followed by the data source's own message.
            Assert.StartsWith("Table: CUSTOMERS; Error Message: The ODBC data source 'erp_dsn'", errors[0]);
            // The errors are stored on the record as TableLogs, joined by newlines; the list
            // request sends the raw body "1".
            Assert.Equal(string.Join("\n", errors), (string)Find("klf/getLinkedServers", "1", "Id", id)["TableLogs"]);

            Assert.Contains("The linked server name is required.", Fails("klf/saveLinkedServer", new { isNew = true, Name = "" }));
            // Delete answers 2, after which the check reports the server as absent.
            Assert.Equal(2, (int)Ok("klf/deleteLinkedServer", new { Id = id, Name = name }));
            Assert.False((bool)Ok("klf/checkLinkedServer", new { Name = name }));
        }

        [Fact]
        public void ModuleStatus_IsListedWithItsModuleName_AndPausedFromTheWebApi()
        {
            // Status rows are keyed by server id; this test writes its own row under this id and
            // removes it in finally.
            const int serverId = 90;
            // As a module writes its status: the changing user is the module's name.
            new UtilityDAO(null).UpdateStatus(new Status { ServerId = serverId, Current = "Running", ComputerName = "host", ModifiedBy = "Copy" });
            try
            {
                Func<JToken> module = () => Ok("moduleStatus/getModuleStatus", get: true).Single(s => (int)s["serverId"] == serverId);
                Assert.Equal("Running", (string)module()["status"]);
                Assert.Equal("Copy", (string)module()["module"]);
                // A fresh status row lists "Y".
                Assert.Equal("Y", (string)module()["moduleDisableStatus"]);
                Assert.Equal(1, (int)Ok("moduleStatus/updateStatusModuleStatus", new { serverId, moduleDisableStatus = "Y", ModifiedBy = "admin" }));
                // After posting "Y" the listing shows "N": the flag listed and the flag posted
                // read the other way round.
                Assert.Equal("N", (string)module()["moduleDisableStatus"]);
                Assert.Equal("Running", (string)Ok("admin/getModuleServiceStatus", new { moduleId = serverId, user = new { Id = 1 } }));
                // Module id 0 has no status row and answers an empty string.
                Assert.Equal("", (string)Ok("admin/getModuleServiceStatus", new { moduleId = 0, user = new { Id = 1 } }));
            }
            finally
            {
                // The finally block removes the status row and the pause parameter even if an
                // assertion above failed.
                Scalar("DELETE FROM status WHERE serverid = " + serverId);
                Scalar("DELETE FROM param WHERE code = 'Server Pause V10 " + serverId + "'");
            }
        }

        [Fact]
        public void Licence_WithAWrongCodeIsRefused()
        {
            // The database starts with no licence, so the information list is empty.
            Assert.Empty(Ok("license/getLicenseInformation", get: true));
            Assert.Contains("CORE", Ok("license/getLicenseTypes", get: true).Select(t => (string)t));
            var license = new { Code = "NOT-A-LICENCE", Owner = "ACME", LicenseType = "CORE", Server = "HOST", MaxUsers = 5, NumConnections = 5, ExpirationDate = new DateTime(2031, 1, 1) };
            // A wrong code is answered 200 with a null body, and nothing is stored.
            Assert.Equal(JTokenType.Null, Ok("license/upsertLicense?userId=1", license).Type);
            // With user id 0 the call fails with 500 instead, and the body names
            // HttpResponseException.
            Assert.Contains("HttpResponseException", Fails("license/upsertLicense?userId=0", license)); // no user: refused too
            // Neither attempt left a licence behind.
            Assert.Empty(Ok("license/getLicenseInformation", get: true));
        }

        [Fact]
        public void LoginPages_ListKeepAndEndSessions()
        {
            string legacy = Unique("legacy");
            // Both fields are sent encrypted; the user name saved here is used for a sign-in
            // below.
            Assert.Equal("Success", (string)Ok("login/saveLogin", new { username = WebApiTests.UiEncrypt(legacy), password = WebApiTests.UiEncrypt("pw") }));
            // A session whose refresh token the API no longer holds (it was restarted): the refresh
            // is refused, and the next sign-in gets a row of its own instead of taking that one.
            string stale = Guid.NewGuid().ToString("N");
            using (var con = new SqlConnection(KSSQLHelper.GetConnectionStringByName("KS_Object")))
            {
                con.Open();
                // Inserted straight into login_status, so the row carries a refresh token the API
                // has never issued.
                var insert = new SqlCommand("INSERT INTO login_status (ksname, logintoken) VALUES (@name, @token)", con);
                insert.Parameters.AddWithValue("@name", Unique("restarted"));
                insert.Parameters.AddWithValue("@token", stale);
                insert.ExecuteNonQuery();
                // The refresh is answered 400.
                Assert.Equal(HttpStatusCode.BadRequest, Token(new Dictionary<string, string> { { "grant_type", "refresh_token" }, { "refresh_token", stale } }).StatusCode);
                Assert.Equal(HttpStatusCode.OK, SignIn(legacy, "pw").StatusCode);
                var count = new SqlCommand("SELECT count(*) FROM login_status WHERE logintoken = @token", con);
                count.Parameters.AddWithValue("@token", stale);
                // The stale row is still the only one holding that token, so the sign-in did not
                // take it over.
                Assert.Equal(1, Convert.ToInt32(count.ExecuteScalar()));
            }
            // The monitor lists admin with a session that has not expired.
            Assert.Contains(Ok("login/getMonitorLoginStatus", get: true), s => (string)s["userName"] == "admin" && !(bool)s["isLoginExpired"]);
            Ok("login/keepAlive", get: true);
            // The key list includes UiKey with a non-empty value.
            Assert.Contains(Ok("login/getKeyValues", get: true), k => (string)k["Key"] == "UiKey" && !string.IsNullOrEmpty((string)k["Value"]));

            // The newest admin session row, found by the highest id.
            string session = (string)Scalar("SELECT logintoken FROM login_status WHERE ksname = 'admin' ORDER BY id DESC LIMIT 1");
            // Logout answers 1 for the session it ends and 0 when the same identifier is used
            // again.
            Assert.Equal(1, (int)Ok("login/logout", new { identifier = session }));
            Assert.Equal(0, (int)Ok("login/logout", new { identifier = session }));
        }

        [Fact]
        public void OAuth2Pages_HandTheCodeToTheOpener()
        {
            // A GET without body; the page gets code and state from the query string.
            var code = Call("OAuth2/OAuth2?code=abc123&state=st1", get: true);
            Assert.Equal(HttpStatusCode.OK, code.Item1);
            // The page hands the code and state to the opening window's getCode.
            Assert.Contains("opener.getCode('abc123','st1')", code.Item2);
            // An error reply produces a page without the getCode call.
            Assert.DoesNotContain("getCode", Call("OAuth2/OAuth2?error=access_denied", get: true).Item2);
            // The implicit page passes its whole location to the opener's getAccessToken.
            Assert.Contains("opener.getAccessToken(location)", Call("OAuth2/Implicit", get: true).Item2);
        }
    }
}
