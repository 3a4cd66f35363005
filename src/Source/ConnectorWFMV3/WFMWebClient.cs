/*
 * Downloads files that need a signed-in WorkflowMax web session rather than an OAuth token.
 * DownloadFile logs in once by posting the configured username and password to the Xero login
 * page, and keeps the resulting cookies in a container that later downloads reuse. Login counts as
 * successful only when the login response carries a WorkflowMax cookie. A failure inside the login
 * request sets a flag that makes later DownloadFile calls return null at once. Other failures are
 * logged and also give null rather than an exception. CookiesAwareWebClient attaches the
 * container, controls redirects and records each response's cookies.
 */
using Contracts.Data;
using System;
using System.Net;
using System.Text;
using HtmlAgilityPack;
using System.Collections.Specialized;
using Contracts;
using Contracts.IO;
using System.Web;
using System.IO;

namespace ConnectorWFMV3
{
    public class WFMWebClient
    {
        private const string LOGIN_URL = "https://login.xero.com/identity/user/login";
        private readonly string _username;
        private readonly string _password;
        private readonly ILogger _logger;
        /// <summary>
        /// Guards the login flags and the container swap across threads; the download itself runs
        /// outside it.
        /// </summary>
        private readonly object _locker = new object();
        private CookieContainer _cookie_container;
        private bool _is_logged_in;
        /// <summary>
        /// Set by any exception inside the login request block and never cleared, so one bad
        /// attempt disables downloads for this instance.
        /// </summary>
        private bool _login_failed;

        public WFMWebClient(string username, string password, ILogger logger)
        {
            _username = username;
            _password = password;
            _logger = logger;
            _is_logged_in = false;
            _cookie_container = new CookieContainer();
        }

        public string DownloadFile(string file_url)
        {
            lock (_locker)
            {
                if (_login_failed)
                {
                    return null;
                }
            }

            try
            {
                // Each call makes a fresh GUID directory and a GUID file name inside it, so
                // concurrent downloads do not share a path.
                string dir_path = Path.Combine(TempPathHelper.Instance.TempPath, Guid.NewGuid().ToString());
                if (!Directory.Exists(dir_path))
                {
                    Directory.CreateDirectory(dir_path);
                }
                string file_path = Path.Combine(dir_path, Guid.NewGuid().ToString());
                // Returns at once after the first successful login; if it throws, the outer catch
                // logs the error and returns null.
                Login(file_url);

                using (CookiesAwareWebClient client = new CookiesAwareWebClient(_cookie_container))
                {
                    try
                    {
                        // Unlike the login, downloads follow redirects automatically.
                        client.AllowRedirect = true;
                        client.DownloadFile(file_url, file_path);
                        _logger.LogMessage("Downloaded file " + file_url, LogLevel.Diagnostic);

                        return file_path;
                    }
                    catch (Exception e)
                    {
                        // Joins the messages of the exception and each inner exception into one
                        // log line. The logged-in state is kept, so later files are still tried.
                        StringBuilder sb = new StringBuilder();
                        while (e != null)
                        {
                            sb.AppendFormat(" {0}", e.Message);
                            e = e.InnerException;
                        }
                        _logger.LogMessage(string.Format("Error - Failed to download file at {0}. {1}", file_url, sb), LogLevel.Error);

                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                StringBuilder sb = new StringBuilder();
                while (e != null)
                {
                    sb.AppendFormat(" {0}", e.Message);
                    e = e.InnerException;
                }

                _logger.LogMessage(string.Format("Error - Failed to download file at {0}. {1}. All file downloads will be skipped. ", file_url, sb), LogLevel.Error);
                return null;
            }
        }

        private void Login(string file_url)
        {
            lock (_locker)
            {
                if (_is_logged_in)
                {
                    return;
                }

                // Checked before the try block, so missing credentials throw on every call without
                // setting _login_failed.
                if (string.IsNullOrWhiteSpace(_username) || string.IsNullOrWhiteSpace(_password))
                {
                    throw new Exception("'Username' and 'Password' must both be provided in the connector configuration.");
                }

                using (CookiesAwareWebClient client = new CookiesAwareWebClient(_cookie_container))
                {
                    try
                    {
                        // With redirects off, the response read afterwards is the login reply
                        // itself, so its cookies can be inspected.
                        client.AllowRedirect = false;
                        // The WFM_LOGIN_URL environment variable, when set, replaces the built-in
                        // address.
                        string login_url = Environment.GetEnvironmentVariable("WFM_LOGIN_URL") ?? LOGIN_URL;

                        // The GET stores any cookies the login page sets in the container before
                        // the form is posted.
                        string loginpage_htm = client.DownloadString(login_url);
                        NameValueCollection login_form_data = GetFormData(loginpage_htm);
                        client.UploadValues(login_url, login_form_data);

                        // ResponseCookies holds only the cookies of the latest response, which
                        // here is the POST reply.
                        bool workflow_max_cookie_found = false;
                        foreach (Cookie cookie in client.ResponseCookies)
                        {
                            if (cookie.Name.Equals("WorkflowMax", StringComparison.InvariantCultureIgnoreCase))
                            {
                                workflow_max_cookie_found = true;
                            }
                        }

                        if (!workflow_max_cookie_found)
                        {
                            throw new Exception("Login not successful. Check your connector Username and Password");
                        }

                        _is_logged_in = true;
                        // This is the same container that was passed to the client's constructor.
                        _cookie_container = client.CookieContainer;
                    }
                    catch (Exception)
                    {
                        _login_failed = true;
                        throw;
                    }
                }
            }
        }

        private NameValueCollection GetFormData(string response_html)
        {
            return new NameValueCollection
            {
                {
                    "UserName", _username
                },
                {
                    "Password", _password
                }
            };
        }
    }

    /// <summary>
    /// GetWebRequest casts to HttpWebRequest, so only HTTP or HTTPS addresses work.
    /// </summary>
    internal class CookiesAwareWebClient : WebClient
    {
        public CookieContainer CookieContainer { get; set; }
        public CookieCollection ResponseCookies { get; set; }
        public bool AllowRedirect { get; set; }
        public bool ErrorOnRedirect { get; set; }

        public CookiesAwareWebClient(CookieContainer cookie_container)
        {
            CookieContainer = cookie_container;
            ResponseCookies = new CookieCollection();
            AllowRedirect = false;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = (HttpWebRequest)base.GetWebRequest(address);
            request.CookieContainer = CookieContainer;
            request.AllowAutoRedirect = AllowRedirect;
            return request;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            var response = (HttpWebResponse)base.GetWebResponse(request);
            if (ErrorOnRedirect)
            {
                // Only a 302 is rejected, and only when ErrorOnRedirect is set; other redirect
                // codes pass through.
                if (response.StatusCode == HttpStatusCode.Found) { throw new Exception("Received redirect when not allowed"); }
            }
            ResponseCookies = response.Cookies;
            return response;
        }
    }
}
