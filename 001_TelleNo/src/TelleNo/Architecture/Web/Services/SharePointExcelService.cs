using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Threading.Tasks;

namespace TelleNo.Architecture.Web.Services {
    /// <summary>
    /// Serviço para autenticar e baixar Excel do SharePoint/OneDrive via Microsoft Graph API
    /// </summary>
    public class SharePointExcelService {
        private readonly string _tenantId;
        private readonly string _clientId;
        private readonly string _clientSecret;

        /// <summary>
        /// Construtor do serviço SharePoint
        /// </summary>
        /// <param name="tenantId">GUID do Tenant no Azure AD</param>
        /// <param name="clientId">GUID da Aplicação (Client ID)</param>
        /// <param name="clientSecret">Segredo da Aplicação (Client Secret)</param>
        public SharePointExcelService(string tenantId, string clientId, string clientSecret) {
            _tenantId = tenantId;
            _clientId = clientId;
            _clientSecret = clientSecret;
        }

        /// <summary>
        /// Obtém o Access Token de Acesso do Azure AD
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
                throw new Exception("Erro ao obter token SharePoint: " + response.Content);
            }

            // A success status with an unparseable body throws from JObject.Parse, not with the
            // message below.
            var jsonResponse = JObject.Parse(response.Content);
            return jsonResponse["access_token"]?.ToString() ?? throw new Exception("Token não retornado pelo Azure AD.");
        }

        /// <summary>
        /// Baixa o arquivo Excel do SharePoint via Microsoft Graph em cache local
        /// </summary>
        /// <param name="siteId">ID do Site do SharePoint</param>
        /// <param name="driveId">ID da Unidade de Drive</param>
        /// <param name="itemPath">Caminho da pasta e nome do arquivo (ex: Documentos/planilha.xlsx)</param>
        /// <param name="localCachePath">Caminho local absoluto de cache</param>
        public async Task<string> BaixarPlanilhaAsync(string siteId, string driveId, string itemPath, string localCachePath) {
            string token = await ObterAccessTokenAsync();

            // siteId, driveId and itemPath are inserted without escaping, so they must already be
            // URL-safe.
            string endpoint = $"https://graph.microsoft.com/v1.0/sites/{siteId}/drives/{driveId}/root:/{itemPath}:/content";
            var client = new RestClient(endpoint);
            var request = new RestRequest("", Method.Get);
            request.AddHeader("Authorization", $"Bearer {token}");

            var response = await client.ExecuteAsync(request);
            if (!response.IsSuccessful) {
                throw new Exception($"Erro ao baixar planilha do SharePoint: {response.StatusCode} - {response.Content}");
            }

            // Only a missing directory is created; any existing file at the cache path is
            // replaced.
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
