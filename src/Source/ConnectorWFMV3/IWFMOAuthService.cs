/*
 * Contract for getting or refreshing tokens from the parameters and finding a tenant's id by name.
 */
namespace ConnectorWFMV3
{
    public interface IWFMOAuthService
    {
        WFMTokenResponse GetToken(WFMOAuthParameters parameters);
        WFMTokenResponse RefreshToken(WFMOAuthParameters parameters);
        string GetTenantId(string token, string tenant_name);
    }
}
