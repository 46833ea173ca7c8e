/*
 * Runs the OAuth2 authorization code flow against the Microsoft identity platform's consumers
 * endpoint and downloads files from the signed-in user's OneDrive through Microsoft Graph. The
 * caller builds the consent URL, exchanges the returned code for an access and refresh token pair,
 * and later renews the pair with the refresh token. The service keeps only its three configuration
 * values, so the caller must store the returned tokens and pass the access token to
 * BaixarPlanilhaAsync. CachePrecisaAtualizar tells whether the local copy written by that download
 * is old enough to fetch again.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Threading.Tasks;

namespace TelleNo.Architecture.Web.Services {
    /// <summary>
    /// Serviço de OneDrive Pessoal via OAuth2 Authorization Code Flow
    /// Suporta: troca de código por token, renovação de token e download de arquivo
    /// </summary>
    public class OneDrivePersonalService {
        /// <summary>
        /// Stored exactly as given, without trimming or validation.
        /// </summary>
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _redirectUri;

        public OneDrivePersonalService(string clientId, string clientSecret, string redirectUri) {
            _clientId    = clientId;
            _clientSecret = clientSecret;
            _redirectUri  = redirectUri;
        }

        /// <summary>Gera a URL de autorização para o usuário fazer login</summary>
        public string BuildAuthUrl(string state) {
            // The consumers authority accepts personal Microsoft accounts. offline_access is what
            // makes the token endpoint return a refresh token.
            string authorize = "https://login.microsoftonline.com/consumers/oauth2/v2.0/authorize";
            string scopes    = "Files.Read offline_access";
            // Every value is URL-escaped. response_mode=query makes the code and state come back
            // in the redirect's query string.
            return $"{authorize}?client_id={Uri.EscapeDataString(_clientId)}&response_type=code" +
                   $"&redirect_uri={Uri.EscapeDataString(_redirectUri)}&response_mode=query" +
                   $"&scope={Uri.EscapeDataString(scopes)}&state={Uri.EscapeDataString(state)}";
        }

        /// <summary>Troca o código de autorização por access token + refresh token</summary>
        public async Task<(string accessToken, string refreshToken)> ExchangeCodeForTokenAsync(string code) {
            var client  = new RestClient("https://login.microsoftonline.com/consumers/oauth2/v2.0/token");
            var request = new RestRequest("", Method.Post);
            request.AddParameter("grant_type",    "authorization_code");
            request.AddParameter("client_id",     _clientId);
            request.AddParameter("client_secret", _clientSecret);
            request.AddParameter("code",          code);
            request.AddParameter("redirect_uri",  _redirectUri);
            // Requests the same scopes as the authorization URL; redirect_uri above must match the
            // one used there.
            request.AddParameter("scope",         "Files.Read offline_access");

            var response = await client.ExecuteAsync(request);
            if (!response.IsSuccessful)
                throw new Exception("Erro ao trocar code por token: " + response.Content);

            var json = JObject.Parse(response.Content);
            string at = json["access_token"]?.ToString()  ?? throw new Exception("access_token não retornado.");
            // An absent refresh token becomes an empty string, so the caller cannot renew later.
            string rt = json["refresh_token"]?.ToString() ?? "";
            return (at, rt);
        }

        /// <summary>Renova o access token usando o refresh token salvo</summary>
        public async Task<(string accessToken, string refreshToken)> RefreshAccessTokenAsync(string refreshToken) {
            var client  = new RestClient("https://login.microsoftonline.com/consumers/oauth2/v2.0/token");
            var request = new RestRequest("", Method.Post);
            request.AddParameter("grant_type",    "refresh_token");
            request.AddParameter("client_id",     _clientId);
            request.AddParameter("client_secret", _clientSecret);
            request.AddParameter("refresh_token", refreshToken);
            request.AddParameter("scope",         "Files.Read offline_access");

            var response = await client.ExecuteAsync(request);
            if (!response.IsSuccessful)
                throw new Exception("Erro ao renovar token: " + response.Content);

            var json = JObject.Parse(response.Content);
            string at = json["access_token"]?.ToString()  ?? throw new Exception("access_token não retornado na renovação.");
            // When the reply does not rotate the refresh token, the one passed in is returned so
            // the caller keeps a usable value.
            string rt = json["refresh_token"]?.ToString() ?? refreshToken;
            return (at, rt);
        }

        /// <summary>Baixa um arquivo do OneDrive Pessoal e salva localmente como cache</summary>
        public async Task<string> BaixarPlanilhaAsync(string accessToken, string itemPath, string localCachePath) {
            // itemPath is placed unescaped into Graph's path-based addressing,
            // root:/folder/file.xlsx:/content.
            string endpoint = $"https://graph.microsoft.com/v1.0/me/drive/root:/{itemPath}:/content";
            var client  = new RestClient(endpoint);
            var request = new RestRequest("", Method.Get);
            request.AddHeader("Authorization", $"Bearer {accessToken}");

            var response = await client.ExecuteAsync(request);
            if (!response.IsSuccessful)
                throw new Exception($"Erro ao baixar planilha do OneDrive Pessoal: {response.StatusCode} - {response.Content}");

            // Creates the cache folder if needed. The download then replaces any earlier file at
            // that path, which resets its last-write time.
            string cacheDir = System.IO.Path.GetDirectoryName(localCachePath);
            if (!System.IO.Directory.Exists(cacheDir))
                System.IO.Directory.CreateDirectory(cacheDir);

            await System.IO.File.WriteAllBytesAsync(localCachePath, response.RawBytes);
            return localCachePath;
        }

        /// <summary>Verifica se o cache expirou</summary>
        public bool CachePrecisaAtualizar(string localCachePath, int minutosValidade = 30) {
            // A missing file always counts as stale. With the default of 30, a file written 31
            // minutes ago gives 31 > 30 and true, while exactly 30 minutes gives false.
            if (!System.IO.File.Exists(localCachePath)) return true;
            var diff = DateTime.Now - System.IO.File.GetLastWriteTime(localCachePath);
            return diff.TotalMinutes > minutosValidade;
        }
    }
}
