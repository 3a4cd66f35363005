/*
 * xUnit tests that run WFMTokenManager and WFMWebClient against an in-process XeroServer. The
 * static initialisers start the server on a free loopback port and set the WFM_*_URL environment
 * variables before any static member is used, so the connector's default urls are replaced. Token
 * tests first write the settings file beside the test assembly, run LoadAccessSettings, then read
 * back what was stored. Download tests put files in a temporary folder that the server serves. All
 * tests share that settings file, the server and the folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ConnectorWFMV3;
using Contracts.Data;
using Xunit;
using XeroStub;

namespace ConnectorWFMV3.Tests
{
    public class ConnectorTests
    {
        private const string CODE = "request-code";
        private static readonly string SETTINGS_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WFMSettings.txt");
        private static readonly string FILES_FOLDER = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// Declared after FILES_FOLDER because static initialisers run in textual order;
        /// StartServer reads FILES_FOLDER and would otherwise pass null.
        /// </summary>
        private static readonly XeroServer _server = StartServer();
        /// <summary>
        /// Has no initialiser, so the value StartServer assigns is not overwritten once _server is
        /// initialised.
        /// </summary>
        private static string _url;

        private static XeroServer StartServer()
        {
            // Binding port 0 makes the system pick an unused port, which is read back and released
            // so that HttpListener can bind it.
            TcpListener port_finder = new TcpListener(IPAddress.Loopback, 0);
            port_finder.Start();
            int port = ((IPEndPoint)port_finder.LocalEndpoint).Port;
            port_finder.Stop();
            XeroServer server = new XeroServer(port, "client", "secret", CODE, "Demo Company", "user@example.com", "password", FILES_FOLDER);
            server.Start();
            _url = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("WFM_TOKEN_URL", _url + "/connect/token");
            Environment.SetEnvironmentVariable("WFM_CONNECTIONS_URL", _url + "/connections");
            Environment.SetEnvironmentVariable("WFM_LOGIN_URL", _url + "/identity/user/login");
            return server;
        }

        private static string LoadAccessSettings(string organisation_name, params string[] settings_lines)
        {
            // Replaces the whole settings file, so each call starts only from the given lines;
            // with none given, the file is empty.
            File.WriteAllLines(SETTINGS_PATH, settings_lines);
            WFMOAuthParameters parameters = new WFMOAuthParameters { ClientId = "client", ClientSecret = "secret", RedirectUri = "https://localhost/callback", OrganizationName = organisation_name };
            string token;
            string tenant_id;
            new WFMTokenManager(new ListLogger(), parameters).LoadAccessSettings(out token, out tenant_id);
            Assert.Equal(_server.TenantId, tenant_id);
            return token;
        }

        private static string StoredSetting(string name)
        {
            // Single throws unless exactly one line has the name, so this also checks that no
            // duplicate entry was written.
            return File.ReadAllLines(SETTINGS_PATH).Single(line => line.StartsWith(name + "=")).Substring(name.Length + 1);
        }

        [Fact]
        public void AcquiresTokenWithRequestCodeAndStoresIt()
        {
            // The lower-case organisation name exercises the case-insensitive tenant match.
            string token = LoadAccessSettings("demo company", "WFMRequestTokenCode=" + CODE);

            Assert.Equal(token, StoredSetting("WFMAccessToken"));
            Assert.NotEmpty(StoredSetting("WFMRefreshToken"));
            // The stub grants 1800 seconds, so the stored expiry, parsed here as a day-first
            // 12-hour time, must be more than 29 minutes away.
            Assert.True(DateTime.UtcNow.AddMinutes(29) < DateTime.ParseExact(StoredSetting("WFMTokenExpiry"), "dd/MM/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture));
            Assert.Equal(CODE, StoredSetting("WFMRequestTokenCode"));
        }

        [Fact]
        public void RefreshesExpiredTokenAndStoresNewRefreshToken()
        {
            string first_token = LoadAccessSettings("Demo Company", "WFMRequestTokenCode=" + CODE);
            string first_refresh_token = StoredSetting("WFMRefreshToken");
            // The expiry is replaced with a past time to push LoadAccessSettings onto the refresh
            // path, using the stored refresh token.
            List<string> lines = File.ReadAllLines(SETTINGS_PATH).Where(line => !line.StartsWith("WFMTokenExpiry=")).ToList();
            lines.Add("WFMTokenExpiry=01/01/2020 10:00:00 AM");

            string token = LoadAccessSettings("Demo Company", lines.ToArray());

            Assert.NotEqual(first_token, token);
            Assert.Equal(token, StoredSetting("WFMAccessToken"));
            Assert.NotEqual(first_refresh_token, StoredSetting("WFMRefreshToken"));
            // the refresh grant spent the first refresh token
            Assert.Throws<WebException>(() => LoadAccessSettings("Demo Company", lines.ToArray()));
        }

        [Fact]
        public void FailsWithoutRequestCodeRefreshTokenOrOrganisation()
        {
            // Three failures: an empty settings file; an expired access token with no refresh
            // token stored, even though a request code is present; and an organisation the stub
            // does not list.
            Assert.Contains("Please login to WorkflowMax", Assert.Throws<Exception>(() => LoadAccessSettings("Demo Company")).Message);
            Exception expired = Assert.Throws<Exception>(() => LoadAccessSettings("Demo Company", "WFMRequestTokenCode=" + CODE, "WFMAccessToken=old", "WFMTokenExpiry=01/01/2020 10:00:00 AM"));
            Assert.Contains("refresh access token is expired", expired.Message);
            Assert.Contains("'Other Company'", Assert.Throws<Exception>(() => LoadAccessSettings("Other Company", "WFMRequestTokenCode=" + CODE)).Message);
        }

        [Fact]
        public void DownloadsFilesAfterOneLogin()
        {
            File.WriteAllBytes(Path.Combine(FILES_FOLDER, "a.pdf"), new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(FILES_FOLDER, "b.txt"), "second file");
            WFMWebClient client = new WFMWebClient("user@example.com", "password", new ListLogger());

            foreach (string name in new[] { "a.pdf", "b.txt" })
            {
                // One client serves both downloads. The stub only serves files to a session cookie
                // set by its login, so the second download depends on the client keeping that
                // cookie.
                string path = client.DownloadFile(_url + "/files/" + name);
                Assert.Equal(File.ReadAllBytes(Path.Combine(FILES_FOLDER, name)), File.ReadAllBytes(path));
            }
        }

        [Fact]
        public void FailedLoginGivesNullAndSkipsLaterDownloads()
        {
            File.WriteAllText(Path.Combine(FILES_FOLDER, "c.txt"), "file");
            ListLogger logger = new ListLogger();
            WFMWebClient client = new WFMWebClient("user@example.com", "wrong", logger);

            // After the failed login, one message is logged. The second DownloadFile returns null
            // without logging again, as Assert.Single checks.
            Assert.Null(client.DownloadFile(_url + "/files/c.txt"));
            Assert.Contains("Login not successful", logger.Messages.Single());
            Assert.Null(client.DownloadFile(_url + "/files/c.txt"));
            Assert.Single(logger.Messages);

            ListLogger no_user_logger = new ListLogger();
            // An empty user name gives null, with a message saying both credentials are needed.
            Assert.Null(new WFMWebClient("", "password", no_user_logger).DownloadFile(_url + "/files/c.txt"));
            Assert.Contains("must both be provided", no_user_logger.Messages.Single());
        }
    }

    /// <summary>
    /// Collects each message as 'Level: text' so that tests can count and search what the connector
    /// logged.
    /// </summary>
    internal class ListLogger : ILogger
    {
        public readonly List<string> Messages = new List<string>();

        public void LogMessage(string message, LogLevel level)
        {
            Messages.Add(level + ": " + message);
        }
    }
}
