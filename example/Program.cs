using System;
using System.IO;
using ConnectorWFMV3;
using Contracts.Data;

namespace Example
{
    /// <summary>
    /// The host's part: the Synergy server hands the connector a logger; this one prints each message with its level.
    /// </summary>
    internal class ConsoleLogger : ILogger
    {
        public void LogMessage(string message, LogLevel level)
        {
            Console.WriteLine("[{0}] {1}", level, message);
        }
    }

    internal static class Program
    {
        // Example.exe <client id> <client secret> <redirect uri> <organisation name> <user name> <password> <file url>...
        private static int Main(string[] args)
        {
            ILogger logger = new ConsoleLogger();
            // Needs at least six arguments: the first four fill the OAuth parameters and the next
            // two the WorkflowMax web login.
            WFMOAuthParameters parameters = new WFMOAuthParameters { ClientId = args[0], ClientSecret = args[1], RedirectUri = args[2], OrganizationName = args[3] };
            string token;
            string tenant_id;
            try
            {
                new WFMTokenManager(logger, parameters).LoadAccessSettings(out token, out tenant_id);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                // Exit code 1 when no token or tenant id could be had; no file is then tried.
                return 1;
            }
            Console.WriteLine("Access token: " + token);
            Console.WriteLine("Tenant id: " + tenant_id);

            WFMWebClient client = new WFMWebClient(args[4], args[5], logger);
            for (int i = 6; i < args.Length; i++)
            {
                string path = client.DownloadFile(args[i]);
                // A null path stands for a failed download; the remaining urls are still tried.
                Console.WriteLine(path == null ? "Download failed: " + args[i] : string.Format("Downloaded {0} to {1} ({2} bytes)", args[i], path, new FileInfo(path).Length));
            }
            return 0;
        }
    }
}
