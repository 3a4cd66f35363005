// Stand-in for Xero, which can't be had here: a small server on 127.0.0.1 that plays Xero's identity (OAuth token)
// and connections servers and its WorkflowMax web login and files, for the tests and the example. It is not Xero's code.
// Start: XeroStub.exe <port> <client id> <client secret> <authorisation code> <organisation name> <user name> <password> <files folder>
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace XeroStub
{
    public class XeroServer
    {
        private const int TOKEN_LIFETIME_SECONDS = 1800;
        private const string LOGIN_FORM = "<html><body><form method=\"post\"><input name=\"UserName\"><input name=\"Password\" type=\"password\"><button>Log in</button></form></body></html>";
        public readonly string TenantId = Guid.NewGuid().ToString();
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _client_authorization;
        private readonly string _code;
        private readonly string _organisation_name;
        private readonly string _username;
        private readonly string _password;
        private readonly string _files_folder;
        private readonly Dictionary<string, DateTime> _access_tokens = new Dictionary<string, DateTime>();
        private readonly HashSet<string> _refresh_tokens = new HashSet<string>();
        private readonly HashSet<string> _sessions = new HashSet<string>();

        public XeroServer(int port, string client_id, string client_secret, string code, string organisation_name, string username, string password, string files_folder)
        {
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            _client_authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(client_id + ":" + client_secret));
            _code = code;
            _organisation_name = organisation_name;
            _username = username;
            _password = password;
            _files_folder = files_folder;
        }

        public static void Main(string[] args)
        {
            new XeroServer(int.Parse(args[0]), args[1], args[2], args[3], args[4], args[5], args[6], args[7]).Start();
            Console.WriteLine("Xero stand-in listening on http://127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = _listener.GetContext();
                    context.Response.ContentType = "application/json";
                    byte[] body = Reply(context.Request, context.Response);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        private byte[] Reply(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            if (path == "/connect/token" && request.HttpMethod == "POST")
            {
                return Token(request, response);
            }
            if (path == "/connections")
            {
                return Connections(request, response);
            }
            if (path == "/identity/user/login")
            {
                return Login(request, response);
            }
            if (path.StartsWith("/files/"))
            {
                return ReadFile(request, response);
            }
            return Refuse(response, 404, "not_found");
        }

        private byte[] Token(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.Headers["Authorization"] != _client_authorization)
            {
                return Refuse(response, 401, "invalid_client");
            }
            NameValueCollection form = ReadForm(request);
            string grant_type = form["grant_type"];
            // The authorization code is accepted on every request and redirect_uri is never
            // compared. OAuth 2.0 has a server refuse a code that is used twice, or one sent with
            // a different redirect URI from the one it was issued for.
            bool granted = grant_type == "authorization_code" ? form["code"] == _code
                : grant_type == "refresh_token" && _refresh_tokens.Remove(form["refresh_token"] ?? string.Empty);
            if (!granted)
            {
                return Refuse(response, 400, "invalid_grant");
            }
            string access_token = NewSecret();
            string refresh_token = NewSecret();
            _access_tokens[access_token] = DateTime.UtcNow.AddSeconds(TOKEN_LIFETIME_SECONDS);
            _refresh_tokens.Add(refresh_token);
            return Json(new { access_token, refresh_token, expires_in = TOKEN_LIFETIME_SECONDS, token_type = "Bearer" });
        }

        private byte[] Connections(HttpListenerRequest request, HttpListenerResponse response)
        {
            string authorization = request.Headers["Authorization"] ?? string.Empty;
            DateTime expiry;
            if (!authorization.StartsWith("Bearer ") || !_access_tokens.TryGetValue(authorization.Substring(7), out expiry) || expiry <= DateTime.UtcNow)
            {
                return Refuse(response, 401, "unauthorized");
            }
            // The list holds only this one organisation, with only tenantId, tenantType and
            // tenantName. Xero's connections endpoint lists each tenant connected for the user,
            // with further fields such as the connection id and its dates.
            return Json(new[] { new { tenantId = TenantId, tenantType = "ORGANISATION", tenantName = _organisation_name } });
        }

        private byte[] Login(HttpListenerRequest request, HttpListenerResponse response)
        {
            NameValueCollection form = ReadForm(request);
            if (request.HttpMethod == "POST" && form["UserName"] == _username && form["Password"] == _password)
            {
                string session = NewSecret();
                _sessions.Add(session);
                response.AppendHeader("Set-Cookie", "WorkflowMax=" + session + "; Path=/");
                response.Redirect("/");
                return new byte[0];
            }
            response.ContentType = "text/html";
            return Encoding.UTF8.GetBytes(LOGIN_FORM);
        }

        private byte[] ReadFile(HttpListenerRequest request, HttpListenerResponse response)
        {
            Cookie session = request.Cookies["WorkflowMax"];
            if (session == null || !_sessions.Contains(session.Value))
            {
                return Refuse(response, 401, "unauthorized");
            }
            string file_path = Path.Combine(_files_folder, Path.GetFileName(request.Url.AbsolutePath));
            if (!File.Exists(file_path))
            {
                return Refuse(response, 404, "not_found");
            }
            response.ContentType = "application/octet-stream";
            return File.ReadAllBytes(file_path);
        }

        private static NameValueCollection ReadForm(HttpListenerRequest request)
        {
            using (StreamReader reader = new StreamReader(request.InputStream))
            {
                return HttpUtility.ParseQueryString(reader.ReadToEnd());
            }
        }

        private static string NewSecret()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static byte[] Refuse(HttpListenerResponse response, int status_code, string error)
        {
            response.StatusCode = status_code;
            return Json(new { error });
        }

        private static byte[] Json(object reply)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
        }
    }
}
