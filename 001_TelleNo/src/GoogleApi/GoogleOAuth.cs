/*
 * Trades a Google OAuth authorization code for tokens. ExchangeCode posts the code, the client id,
 * the secret and the redirect URI as a form to Google's token endpoint and blocks until the reply
 * arrives. It then maps the JSON reply into a GoogleAuthResponse. When Google refuses the code,
 * the refusal is passed to GoogleTokenService.Log and the method returns null.
 */
using Newtonsoft.Json.Linq;

namespace GoogleApi
{
    /// <summary>The tokens Google returns for an authorization code.</summary>
    public sealed class GoogleAuthResponse
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public int ExpiresIn { get; set; }
    }

    /// <summary>Exchanges an OAuth authorization code at Google's token endpoint.</summary>
    public static class GoogleOAuth
    {
        /// <summary>
        /// Every exchange shares this one client; a reply slower than 30 seconds makes the call
        /// throw instead of returning.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>Null when Google refuses the code.</summary>
        public static GoogleAuthResponse ExchangeCode(string code, ClientAuthenticationInfo clientInfo)
        {
            // A blank code or a null client returns null before any request is sent.
            if (string.IsNullOrWhiteSpace(code) || clientInfo == null) return null;
            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["code"] = code,
                ["client_id"] = clientInfo.ClientID ?? "",
                ["client_secret"] = clientInfo.ClientSecret ?? "",
                ["redirect_uri"] = clientInfo.RedirectUri ?? "",
                ["grant_type"] = "authorization_code"
            });
            using var response = Http.PostAsync("https://oauth2.googleapis.com/token", content).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // A non-success status is logged as the numeric code followed by the body, and the
            // caller gets null.
            if (!response.IsSuccessStatusCode)
            {
                TelleNo.Architecture.Web.Services.GoogleTokenService.Log("exchange_code_recusado", "", ((int)response.StatusCode) + " " + body);
                return null;
            }
            var json = JObject.Parse(body);
            // RefreshToken is null when Google sends none, and a missing expires_in counts as 3600
            // seconds.
            return new GoogleAuthResponse
            {
                AccessToken = json["access_token"]?.ToString(),
                RefreshToken = json["refresh_token"]?.ToString(),
                ExpiresIn = json["expires_in"]?.Value<int?>() ?? 3600
            };
        }
    }
}
