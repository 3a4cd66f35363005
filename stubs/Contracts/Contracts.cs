// Stand-in for the Synergy host's Contracts assembly, which can't be had here:
// only the members that ConnectorWFMV3 calls. The Synergy server brings the real one.
using System.IO;

namespace Contracts.Data
{
    public enum LogLevel
    {
        Diagnostic,
        Error
    }

    public interface ILogger
    {
        void LogMessage(string message, LogLevel level);
    }
}

namespace Contracts.IO
{
    public class TempPathHelper
    {
        public static readonly TempPathHelper Instance = new TempPathHelper();

        public string TempPath
        {
            get
            {
                return Path.GetTempPath();
            }
        }
    }
}
