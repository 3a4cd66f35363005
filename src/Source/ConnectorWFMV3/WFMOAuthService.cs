/*
 * Talks to the OAuth token and connections endpoints over HTTP. GetToken and RefreshToken differ
 * only in the form fields they post through RequestToken, which authenticates the client with a
 * Basic header and turns the JSON reply into a WFMTokenResponse. GetTenantId then sends that
 * access token as a Bearer header, lists the connections and picks the tenant by name. Each call
 * opens its own WebClient and keeps no state.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ConnectorWFMV3
{
    /// <summary>
    /// Requests access tokens and the tenant id from xero's API with the OAuth 2.0 authorization code flow.
    /// The environment variables WFM_TOKEN_URL and WFM_CONNECTIONS_URL, where set, take the place of xero's urls.
    /// </summary>
    public class WFMOAuthService : IWFMOAuthService
    {
        private const string TOKEN_URL = "https://identity.xero.com/connect/token";
        private const string CONNECTIONS_URL = "https://api.xero.com/connections";

        public WFMTokenResponse GetToken(WFMOAuthParameters parameters)
        {
            return RequestToken(parameters, new NameValueCollection
            {
                { "grant_type", "authorization_code" },
                { "code", parameters.Code },
                { "redirect_uri", parameters.RedirectUri }
            });
        }

        public WFMTokenResponse RefreshToken(WFMOAuthParameters parameters)
        {
            return RequestToken(parameters, new NameValueCollection
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", parameters.RefreshToken }
            });
        }

        public string GetTenantId(string token, string tenant_name)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                foreach (JToken connection in JArray.Parse(client.DownloadString(Url("WFM_CONNECTIONS_URL", CONNECTIONS_URL))))
                {
                    // Names are compared ignoring case, so 'demo company' matches 'Demo Company',
                    // and the first match wins.
                    if (string.Equals((string)connection["tenantName"], tenant_name, StringComparison.OrdinalIgnoreCase))
                    {
                        return (string)connection["tenantId"];
                    }
                }
            }
            // Reached when the list is empty or no tenantName matches. HTTP error statuses surface
            // earlier, as a WebException from DownloadString.
            throw new Exception(string.Format("Unable to find the WorkflowMax organisation named '{0}' among the organisations connected to xero.", tenant_name));
        }

        private static WFMTokenResponse RequestToken(WFMOAuthParameters parameters, NameValueCollection form_data)
        {
            using (WebClient client = new WebClient())
            {
                // Client id and secret are joined by ':' and Base64-encoded, which is the HTTP
                // Basic scheme the token endpoint checks.
                string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(parameters.ClientId + ":" + parameters.ClientSecret));
                client.Headers[HttpRequestHeader.Authorization] = "Basic " + credentials;
                JObject reply = JObject.Parse(Encoding.UTF8.GetString(client.UploadValues(Url("WFM_TOKEN_URL", TOKEN_URL), form_data)));
                // expires_in counts seconds from now, so a reply of 1800 gives an expiry half an
                // hour after UtcNow at the moment the reply is parsed.
                return new WFMTokenResponse
                {
                    AccessToken = (string)reply["access_token"],
                    RefreshToken = (string)reply["refresh_token"],
                    ExpiryDate = DateTime.UtcNow.AddSeconds((double)reply["expires_in"])
                };
            }
        }

        private static string Url(string setting_name, string default_url)
        {
            // The environment variable, when set, replaces the default; this is how the tests
            // point these calls at a local server.
            return Environment.GetEnvironmentVariable(setting_name) ?? default_url;
        }
    }
}
