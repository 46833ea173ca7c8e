using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Threading.Tasks;

namespace TelleNo.Architecture.Web.Services {
    /// <summary>
    /// Serviço para autenticar no Azure AD e baixar Excel do OneDrive via Microsoft Graph API
    /// </summary>
    public class OneDriveExcelService {
        private readonly string _tenantId;
        private readonly string _clientId;
        private readonly string _clientSecret;

        /// <summary>
        /// Construtor do serviço OneDrive
        /// </summary>
        /// <param name="tenantId">GUID do Tenant no Azure AD</param>
        /// <param name="clientId">GUID da Aplicação (Client ID)</param>
        /// <param name="clientSecret">Segredo da Aplicação (Client Secret)</param>
        public OneDriveExcelService(string tenantId, string clientId, string clientSecret) {
            _tenantId = tenantId;
            _clientId = clientId;
            _clientSecret = clientSecret;
        }

        /// <summary>
        /// Obtém o Access Token de Acesso do Azure AD (Client Credentials Flow)
        /// </summary>
        public async Task<string> ObterAccessTokenAsync() {
            var authClient = new RestClient($"https://login.microsoftonline.com/{_tenantId}/oauth2/v2.0/token");
            var request = new RestRequest("", Method.Post);
            request.AddParameter("grant_type", "client_credentials");
            request.AddParameter("client_id", _clientId);
            request.AddParameter("client_secret", _clientSecret);
            request.AddParameter("scope", "https://graph.microsoft.com/.default");

            var response = await authClient.ExecuteAsync(request);
            if (!response.IsSuccessful) {
                throw new Exception("Erro ao obter token OneDrive: " + response.Content);
            }

            // A success status with an empty or non-JSON body throws from the parser rather than
            // the "token not returned" message.
            var jsonResponse = JObject.Parse(response.Content);
            return jsonResponse["access_token"]?.ToString() ?? throw new Exception("Token não retornado pelo Azure AD.");
        }

        /// <summary>
        /// Baixa o arquivo Excel do OneDrive via Microsoft Graph em cache local
        /// </summary>
        /// <param name="driveId">ID da Unidade de Drive</param>
        /// <param name="itemPath">Caminho da pasta e nome do arquivo (ex: Documentos/planilha.xlsx)</param>
        /// <param name="localCachePath">Caminho local absoluto de cache</param>
        public async Task<string> BaixarPlanilhaAsync(string driveId, string itemPath, string localCachePath) {
            // The token is fetched inside each download, so every call makes two HTTP requests.
            string token = await ObterAccessTokenAsync();

            // itemPath is inserted as written, not escaped; a path with spaces or '#' depends on
            // how RestSharp handles the raw URL.
            string endpoint = $"https://graph.microsoft.com/v1.0/drives/{driveId}/root:/{itemPath}:/content";
            var client = new RestClient(endpoint);
            var request = new RestRequest("", Method.Get);
            request.AddHeader("Authorization", $"Bearer {token}");

            var response = await client.ExecuteAsync(request);
            if (!response.IsSuccessful) {
                throw new Exception($"Erro ao baixar planilha do OneDrive: {response.StatusCode} - {response.Content}");
            }

            // Only directories are created here; an existing file at the cache path is overwritten
            // whole.
            string cacheDir = System.IO.Path.GetDirectoryName(localCachePath);
            if (!System.IO.Directory.Exists(cacheDir)) {
                System.IO.Directory.CreateDirectory(cacheDir);
            }

            await System.IO.File.WriteAllBytesAsync(localCachePath, response.RawBytes);
            return localCachePath;
        }

        /// <summary>
        /// Verifica se o arquivo em cache precisa ser atualizado (cache expirado)
        /// </summary>
        /// <param name="localCachePath">Caminho local do arquivo cache</param>
        /// <param name="minutosValidade">Validade da cache em minutos</param>
        public bool CachePrecisaAtualizar(string localCachePath, int minutosValidade = 30) {
            if (!System.IO.File.Exists(localCachePath)) {
                return true;
            }

            DateTime ultimaModificacao = System.IO.File.GetLastWriteTime(localCachePath);
            TimeSpan diferenca = DateTime.Now - ultimaModificacao;

            return diferenca.TotalMinutes > minutosValidade;
        }
    }
}
