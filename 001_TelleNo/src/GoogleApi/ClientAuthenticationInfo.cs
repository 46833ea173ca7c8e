namespace GoogleApi
{
    /// <summary>
    /// OAuth client data for a Google API call (DashboardConfig.ClientInfo, GoogleTokenService).
    /// </summary>
    public class ClientAuthenticationInfo
    {
        public string ClientID { get; set; }
        public string ClientSecret { get; set; }
        public string RedirectUri { get; set; }
        public string AccessType { get; set; }
        public string State { get; set; }
    }
}
