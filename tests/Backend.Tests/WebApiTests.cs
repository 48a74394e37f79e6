/*
 * Starts the Web API once by running the repository's start script and gives the tests its base
 * URL; TestStart builds one WebApiFixture before any test, and the "WebApi" collection shares
 * another among its classes and runs them one at a time. WebApiTests signs in through the OAuth
 * "token" route with a password encrypted under the installation's UI key, and SynergyTests reuses
 * SignIn and UiEncrypt. The tests cover the password and refresh-token grants, a refused sign-in,
 * and an authorised and an anonymous call to the OEM configuration route.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using GarbeTec;
using KSDAO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Starts the Web API the way the README does (scripts/webapi-start.sh: database, build,
    /// fastcgi-mono-server4 and nginx on 127.0.0.1); the script is idempotent.
    /// </summary>
    public sealed class WebApiFixture
    {
        public string BaseUrl { get; }

        public WebApiFixture()
        {
            // KS_WEBAPI_PORT overrides the port; without it the API is expected on 8088 at
            // 127.0.0.1.
            string port = Environment.GetEnvironmentVariable("KS_WEBAPI_PORT") ?? "8088";
            BaseUrl = "http://127.0.0.1:" + port + "/";
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary folder one directory at a time until it finds
            // scripts/webapi-start.sh; that folder becomes the script's working directory.
            while (!File.Exists(Path.Combine(root, "scripts", "webapi-start.sh")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            string log = Path.Combine(Path.GetTempPath(), "ks-webapi-start.log");
            // Output to a file: the servers the script leaves running must not hold the test run's pipes.
            var start = new ProcessStartInfo("bash", "-c \"bash scripts/webapi-start.sh >'" + log + "' 2>&1\"")
            {
                WorkingDirectory = root,
                UseShellExecute = false
            };
            using (Process p = Process.Start(start))
            {
                // 20 * 60 * 1000 ms is twenty minutes; on a non-zero exit the log file's contents
                // go into the failure message.
                Assert.True(p.WaitForExit(20 * 60 * 1000), "webapi-start.sh did not finish");
                Assert.True(p.ExitCode == 0, "webapi-start.sh failed:\n" + File.ReadAllText(log));
            }
        }
    }

    // Alone: the API's first start re-encrypts stored credentials, which other tests write.
    [CollectionDefinition("WebApi", DisableParallelization = true)]
    public class WebApiCollection : ICollectionFixture<WebApiFixture>
    {
    }

    [Collection("WebApi")]
    public class WebApiTests
    {
        private readonly WebApiFixture _api;

        public WebApiTests(WebApiFixture api)
        {
            _api = api;
        }

        /// <summary>The password as the portal's UI sends it: AES with the installation's UI key,
        /// which start-up keeps (encrypted) in the "EncryptionKeys" setting.</summary>
        internal static string UiEncrypt(string password)
        {
            // The setting holds colon-separated parts; the first is the UI key, itself encrypted
            // with EncryptionKeys.PwdKeyBytes256 and Iv256, and it decrypts to Base64 key bytes.
            string keys = new ModuleDAO(null).GetAppSettingByKey("EncryptionKeys");
            string uiKey = AESCryption.DecryptStringAES(keys.Split(':')[0], EncryptionKeys.PwdKeyBytes256, EncryptionKeys.Iv256);
            return AESCryption.EncryptStringAES(password, Convert.FromBase64String(uiKey));
        }

        private HttpResponseMessage Token(params string[] form)
        {
            var fields = new List<KeyValuePair<string, string>>();
            // Arguments come as name, value pairs; an odd count leaves the last name without a
            // value, and form[i + 1] throws.
            for (int i = 0; i < form.Length; i += 2)
                fields.Add(new KeyValuePair<string, string>(form[i], form[i + 1]));
            using (var client = new HttpClient())
            {
                // A browser's sign-in: the session row records its user agent (UAParser needs one).
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (X11; Linux x86_64) Firefox/128.0");
                return client.PostAsync(_api.BaseUrl + "token", new FormUrlEncodedContent(fields)).Result;
            }
        }

        internal JObject SignIn()
        {
            // The installed admin account signs in with the password grant; its password is
            // encrypted the way UiEncrypt does it.
            HttpResponseMessage response = Token("grant_type", "password", "username", "admin", "password", UiEncrypt("admin"));
            string body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            return JObject.Parse(body);
        }

        private HttpResponseMessage Get(string route, string token)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Get, _api.BaseUrl + route);
                // A null token sends the request with no Authorization header, which is the
                // anonymous case.
                if (token != null)
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                return client.SendAsync(request).Result;
            }
        }

        [Fact]
        public void Token_InstalledAdminSignsIn_WithoutLicenceNothingIsGranted()
        {
            JObject token = SignIn();
            Assert.Equal("bearer", (string)token["token_type"]);
            Assert.False(string.IsNullOrEmpty((string)token["access_token"]));
            // userObject arrives as a JSON string inside the token reply, so it is parsed a second
            // time.
            JObject user = JObject.Parse((string)token["userObject"]);
            Assert.Equal("admin", (string)user["username"]);
            Assert.False((bool)user["isValidMasterLicense"]);
            Assert.Empty(user["entitlements"]);

            // The refresh token gives a new access token once.
            string refresh = (string)token["refresh_token"];
            Assert.Equal(HttpStatusCode.OK, Token("grant_type", "refresh_token", "refresh_token", refresh).StatusCode);
            // The same refresh token is sent twice; the second use answers BadRequest.
            Assert.Equal(HttpStatusCode.BadRequest, Token("grant_type", "refresh_token", "refresh_token", refresh).StatusCode);
        }

        [Fact]
        public void Token_WrongPassword_IsRefused()
        {
            HttpResponseMessage response = Token("grant_type", "password", "username", "admin", "password", UiEncrypt("not-the-password"));
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Equal("Login Failed!", (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["error"]);
        }

        [Fact]
        public void OemConfiguration_AnswersFromTheDatabaseWithTokenOnly()
        {
            string token = (string)SignIn()["access_token"];
            HttpResponseMessage response = Get("login/getOEMConfiguration", token);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            JObject oem = JObject.Parse(response.Content.ReadAsStringAsync().Result);
            // The route's ProductName must equal the value the database setting holds, so the
            // reply is checked against the database itself.
            Assert.Equal(new UtilityDAO(null).GetParamSettingsByKey("ProductName"), (string)oem["ProductName"]);
            Assert.False(string.IsNullOrEmpty((string)oem["ProductName"]));

            HttpResponseMessage anonymous = Get("login/getOEMConfiguration", null);
            Assert.Equal(HttpStatusCode.Forbidden, anonymous.StatusCode);
            Assert.Equal("Authentication failed.", (string)JObject.Parse(anonymous.Content.ReadAsStringAsync().Result)["error_description"]);
        }
    }
}
