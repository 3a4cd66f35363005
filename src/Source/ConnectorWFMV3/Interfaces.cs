using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web;
using Contracts.IO;

namespace ConnectorWFMV3
{
    public interface ISettingsService
    {
        Dictionary<string, string> GetSettings(HashSet<string> setting_names);
        void SaveSettings(Dictionary<string, string> settings);
    }
}
namespace ConnectorWFMV3
{
    public interface IWFMOAuthService
    {
        WFMTokenResponse GetToken(WFMOAuthParameters parameters);
        WFMTokenResponse RefreshToken(WFMOAuthParameters parameters);
        string GetTenantId(string token, string tenant_name);
    }
}
