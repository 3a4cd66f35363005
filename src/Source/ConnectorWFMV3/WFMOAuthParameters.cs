namespace ConnectorWFMV3
{
    /// <summary>
    /// The xero app's credentials and the organisation, as the caller hands them in, plus the codes that WFMTokenManager sets.
    /// </summary>
    public class WFMOAuthParameters
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RedirectUri { get; set; }
        public string OrganizationName { get; set; }
        /// <summary>
        /// Code goes out as the authorisation code grant, and RefreshToken as the refresh grant.
        /// </summary>
        public string Code { get; set; }
        public string RefreshToken { get; set; }
    }
}
