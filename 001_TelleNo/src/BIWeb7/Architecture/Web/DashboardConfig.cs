/*
 * Keeps OAuth client settings and tokens in static properties shared by the whole process. Each
 * read of ClientInfo builds a new Google authentication-info object from the current values, with
 * the access type fixed to "offline".
 */
using GoogleApi;

namespace BIWeb7.Architecture.Web {
    public static class DashboardConfig {
        public static string ClientID { get; set; }
        public static string ClientSecret { get; set; }
        public static string RedirectUri { get; set; }
        public static string State { get; set; }
        public static string AccessToken { get; set; }
        public static string RefreshToken { get; set; }
        public static ClientAuthenticationInfo ClientInfo {
            get {
                return new GoogleClientAuthenticationInfo() {
                    ClientID = ClientID,
                    ClientSecret = ClientSecret,
                    RedirectUri = RedirectUri,
                    AccessType = "offline",
                    State = State
                };
            }
        }
    }
}
