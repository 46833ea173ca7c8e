/*
 * Keeps each company's Google OAuth tokens in its config ini, encrypted with Cifra on write and
 * decrypted with decifrar on read, and puts an in-memory cache of access tokens in front of the
 * file. BuildAuthUrl starts the consent, and SaveTokens stores what the login returns.
 * GetAccessToken hands out a token that is still valid, or renews it at the token endpoint with
 * the refresh token and stores the result through SaveTokens. A refusal that needs a new login
 * sets google-reauthrequired, which RequiresReauth reads and the next SaveTokens clears.
 */
using System.Collections.Concurrent;
using GoogleApi;
using Newtonsoft.Json.Linq;
using TelleNo.Architecture.Web.Controllers;

namespace TelleNo.Architecture.Web.Services;

/// <summary>
/// Google OAuth tokens of a company, kept encrypted in its config_EMPRESA.ini (the file that also
/// holds google-clientid, google-clientsecret and google-urlredirect): google-accesstoken,
/// google-tokenexpires, google-refreshtoken and google-reauthrequired. The access token is renewed
/// through Google's token endpoint with the stored refresh token.
/// </summary>
public static class GoogleTokenService
{
    const string TokenEndpoint = "https://oauth2.googleapis.com/token";
    const string AuthEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
    /// <summary>
    /// Read-only scopes, space-separated here and URL-escaped as one value in the consent URL.
    /// </summary>
    const string Scopes = "https://www.googleapis.com/auth/drive.readonly https://www.googleapis.com/auth/spreadsheets.readonly https://www.googleapis.com/auth/bigquery.readonly";

    /// <summary>
    /// Access token and expiry per company, with keys compared without regard to case; SaveTokens
    /// and GetAccessToken fill it, and it saves reading and decrypting the file on each call.
    /// </summary>
    static readonly ConcurrentDictionary<string, (string Token, DateTimeOffset Expires)> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One lock object per company, created on first use and kept, so two requests of one company
    /// never renew at once while other companies are not held up.
    /// </summary>
    static readonly ConcurrentDictionary<string, object> Locks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One client for all calls; a token request taking over 30 seconds throws out of
    /// GetAccessToken.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static string ConfigIniPath(string empresa) =>
        new BaseController().mpath(empresa ?? "") + "/TXTs/config_" + (empresa ?? "") + ".ini";

    static string Read(string empresa, string key)
    {
        var bc = new BaseController();
        return bc.decifrar(bc.cread(ConfigIniPath(empresa), key, "", 0), false, false, "");
    }

    static void Write(string empresa, string key, string value)
    {
        var bc = new BaseController();
        var folder = bc.mpath(empresa ?? "") + "/TXTs/";
        // The folder is created first so the first write for a new company does not fail on a
        // missing directory.
        Directory.CreateDirectory(folder);
        // An empty value is written as an empty string, not encrypted, which is how ClearTokens
        // blanks each key.
        bc.cwrite(ConfigIniPath(empresa), key, string.IsNullOrEmpty(value) ? "" : bc.Cifra(value, ""), folder);
    }

    public static GoogleApi.ClientAuthenticationInfo BuildClientInfo(string clientId, string clientSecret, string redirectUri, string state = "") =>
        new GoogleClientAuthenticationInfo
        {
            ClientID = clientId ?? "",
            ClientSecret = clientSecret ?? "",
            RedirectUri = redirectUri ?? "",
            AccessType = "offline",
            State = state ?? ""
        };

    /// <summary>
    /// The consent URL; prompt=consent makes Google return a refresh token on every login.
    /// </summary>
    public static string BuildAuthUrl(string empresa, string clientId, string clientSecret, string redirectUri, string state)
    {
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(redirectUri))
            throw new GoogleAuthException("Configure o Client ID e a URL de redirecionamento do Google antes do login.", "config");
        Log("auth_url", empresa, "redirect=" + redirectUri);
        return AuthEndpoint +
               "?client_id=" + Uri.EscapeDataString(clientId) +
               "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
               "&response_type=code" +
               "&scope=" + Uri.EscapeDataString(Scopes) +
               "&access_type=offline&include_granted_scopes=true&prompt=consent" +
               "&state=" + Uri.EscapeDataString(state ?? "");
    }

    public static string GetRefreshToken(string empresa) => Read(empresa, "google-refreshtoken");

    public static bool HasRefreshToken(string empresa) => !string.IsNullOrWhiteSpace(GetRefreshToken(empresa));

    public static bool RequiresReauth(string empresa) =>
        string.Equals(Read(empresa, "google-reauthrequired"), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Stores a fresh login. An empty refresh token keeps the one already stored (Google sends it
    /// only on the first consent). False when the file could not be written.
    /// </summary>
    public static bool SaveTokens(string empresa, string accessToken, string refreshToken, int expiresInSeconds = 3600)
    {
        try
        {
            // Expiry is set 60 seconds early so the token is renewed before Google rejects it:
            // 3600 gives now plus 3540 seconds, and any value up to 60 gives now, a token already
            // expired.
            var expires = DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, expiresInSeconds) - 60);
            Write(empresa, "google-accesstoken", accessToken ?? "");
            Write(empresa, "google-tokenexpires", expires.ToString("O"));
            // Skipped when empty, so the refresh token stored earlier stays.
            if (!string.IsNullOrWhiteSpace(refreshToken)) Write(empresa, "google-refreshtoken", refreshToken);
            Write(empresa, "google-reauthrequired", "false");
            if (!string.IsNullOrWhiteSpace(accessToken)) Cache[empresa ?? ""] = (accessToken, expires);
            // Success means the access token read back from the file equals the one written.
            return string.Equals(Read(empresa, "google-accesstoken"), accessToken ?? "", StringComparison.Ordinal);
        }
        catch (Exception ex)
        {
            Log("erro_gravar_tokens", empresa, ex.Message);
            return false;
        }
    }

    public static void InvalidateCache(string empresa) => Cache.TryRemove(empresa ?? "", out _);

    public static void ClearTokens(string empresa)
    {
        InvalidateCache(empresa);
        foreach (var key in new[] { "google-accesstoken", "google-tokenexpires", "google-refreshtoken", "google-reauthrequired" })
            Write(empresa, key, "");
        Log("logout", empresa, "tokens removidos");
    }

    /// <summary>
    /// A valid access token for the company: the cached or stored one while it has not expired,
    /// else one renewed with the refresh token. A refusal by Google (invalid_grant) marks the
    /// company for a new login and throws GoogleAuthException with RequiresReauth.
    /// </summary>
    public static string GetAccessToken(string empresa, string clientId, string clientSecret, string redirectUri, bool forceRefresh = false)
    {
        empresa ??= "";
        // Check and renewal run under the company's lock, so a waiting caller finds the token the
        // first one saved instead of refreshing again.
        lock (Locks.GetOrAdd(empresa, _ => new object()))
        {
            // forceRefresh skips both the cache and the file and always goes to Google.
            if (!forceRefresh)
            {
                if (Cache.TryGetValue(empresa, out var cached) && cached.Expires > DateTimeOffset.UtcNow)
                    return cached.Token;
                var stored = Read(empresa, "google-accesstoken");
                // The expiry was written in round-trip format, so it is parsed with the invariant
                // culture; an unparsable or past expiry leads to a renewal.
                if (!string.IsNullOrWhiteSpace(stored) &&
                    DateTimeOffset.TryParse(Read(empresa, "google-tokenexpires"), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var expires) && expires > DateTimeOffset.UtcNow)
                {
                    Cache[empresa] = (stored, expires);
                    return stored;
                }
            }

            var refreshToken = GetRefreshToken(empresa);
            if (string.IsNullOrWhiteSpace(refreshToken))
                throw new GoogleAuthException("O Google Drive não está autorizado para esta empresa. Faça login no Google Drive.", "sem_refresh_token", true);
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
                throw new GoogleAuthException("Client ID ou Client Secret do Google não configurado.", "config");

            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
                ["refresh_token"] = refreshToken,
                ["grant_type"] = "refresh_token"
            });
            // Waited on synchronously because await is not allowed inside a lock block.
            using var response = Http.PostAsync(TokenEndpoint, content).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            JObject json;
            // An empty or non-JSON body becomes an empty object, so the status code still decides
            // the outcome.
            try { json = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body); }
            catch (Newtonsoft.Json.JsonException) { json = new JObject(); }
            if (!response.IsSuccessStatusCode)
            {
                // Without an error field the HTTP status is the code; a 503 gives "503", which
                // does not ask for a new login.
                var error = json["error"]?.ToString() ?? ((int)response.StatusCode).ToString();
                // Only these three codes mark the company for a new login; other failures leave
                // the stored state as it is, so the next call tries again.
                var reauth = error == "invalid_grant" || error == "unauthorized_client" || error == "invalid_client";
                if (reauth)
                {
                    Write(empresa, "google-reauthrequired", "true");
                    InvalidateCache(empresa);
                }
                Log("erro_refresh", empresa, error + " " + (json["error_description"]?.ToString() ?? ""));
                throw new GoogleAuthException("O Google recusou a renovação do acesso (" + error + ").", error, reauth);
            }
            var accessToken = json["access_token"]?.ToString();
            if (string.IsNullOrWhiteSpace(accessToken))
                throw new GoogleAuthException("O Google não devolveu um token de acesso.", "sem_access_token");
            var expiresIn = json["expires_in"]?.Value<int?>() ?? 3600;
            // Google may rotate the refresh token; the new one replaces the old.
            SaveTokens(empresa, accessToken, json["refresh_token"]?.ToString(), expiresIn);
            return accessToken;
        }
    }

    /// <summary>One line per event in log/google_token.log of the working folder; never throws.</summary>
    public static void Log(string evento, string empresa, string detalhe)
    {
        // Every failure is swallowed, so Log can be called from catch blocks without throwing
        // again.
        try
        {
            var folder = Path.Combine(new BaseController().mpathr(), "log");
            Directory.CreateDirectory(folder);
            // Tabs separate time, company, event and detail, and line breaks in the detail become
            // spaces so each event stays on one line.
            File.AppendAllText(Path.Combine(folder, "google_token.log"),
                DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + (empresa ?? "") + "\t" + (evento ?? "") + "\t" +
                (detalhe ?? "").Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
        }
        catch { }
    }
}
