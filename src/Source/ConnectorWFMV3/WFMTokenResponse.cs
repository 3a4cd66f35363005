using System;

namespace ConnectorWFMV3
{
    /// <summary>
    /// Built by WFMOAuthService from the token endpoint's JSON reply.
    /// </summary>
    public class WFMTokenResponse
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }

        /// <summary>
        /// When the access token expires, in UTC.
        /// </summary>
        public DateTime ExpiryDate { get; set; }
    }
}
