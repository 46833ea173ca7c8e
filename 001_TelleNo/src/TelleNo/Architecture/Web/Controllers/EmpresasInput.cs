/*
 * Holds three input shapes made only of public get/set properties, with no logic: company settings
 * plus credentials for several messaging provider groups, filter and paging values for a receipt
 * listing, and values for a provider diagnostic. Nothing here validates, converts or defaults any
 * value; these types only carry data between whoever fills them and whoever reads them.
 */
namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Every property is a string, so numbers, dates and on/off choices such as qtdusuarios,
    /// data_expiracao or ativar_expiracao arrive as text, are null when never set, and must be
    /// parsed by whatever reads them.
    /// </summary>
    public class EmpresasInput
    {
        public string txtNomeEmpresa { get; set; }
        public string lstgrupoe { get; set; }
        public string modulos_aut { get; set; }
        public string width { get; set; }
        public string height { get; set; }
        public string texto_expiracao { get; set; }
        public string data_expiracao { get; set; }
        public string txtsenha { get; set; }
        public string txtsenhaweb { get; set; }
        public string qtdusuarios { get; set; }
        public string txtStringConexao { get; set; }
        public string txtStringConexaoWeb { get; set; }
        public string ativar_expiracao { get; set; }
        public string gptkey { get; set; }
        public string antkey { get; set; }
        public string geminikey { get; set; }
        public string deepkey { get; set; }
        public string gptplus { get; set; }
        public string chatgpt { get; set; }
        public string exigirdias { get; set; }
        public string whatsappInstanciaKey { get; set; }
        public string dddlStringConexaoUsu { get; set; }
        public string llanguage { get; set; }
        public string testar { get; set; }
        public string duplicarempresa { get; set; }

        // --- Multi-provider WhatsApp ---
        public string tipoIntegracaoWhatsApp { get; set; }

        // Z-API
        public string tokenfree { get; set; }
        /// <summary>
        /// All provider groups sit side by side on one object, and nothing in this type ties which
        /// group is filled to the value of tipoIntegracaoWhatsApp.
        /// </summary>
        public string zapiUrl { get; set; }
        public string zapiClientToken { get; set; }
        public string zapiInstanceId { get; set; }
        public string zapiInstanceToken { get; set; }

        // Meta Cloud API
        public string metaPhoneNumberId { get; set; }
        public string metaAccessToken { get; set; }
        public string metaWebhookVerifyToken { get; set; }
        public string metaApiVersion { get; set; }
        public string metaAppSecret { get; set; }
        public string metaTemplateAlerta { get; set; }
        public string metaTemplateIdioma { get; set; }
        public string metaWabaId { get; set; }

        // UAZAPI
        public string uazapiUrl { get; set; }
        public string uazapiInstanceToken { get; set; }

        public string zapiNumeroWhatsApp { get; set; }
        public string metaNumeroWhatsApp { get; set; }
        public string uazapiNumeroWhatsApp { get; set; }
    }

    /// <summary>
    /// Unlike EmpresasInput, dias and pagina are int, so when they are not set they read as 0
    /// rather than null, and a reader cannot tell a missing value from an explicit zero.
    /// </summary>
    public class ListarRecibosWhatsInput
    {
        public string empresa { get; set; }
        public string status { get; set; }
        public int dias { get; set; }
        public int pagina { get; set; }
    }

    /// <summary>
    /// numeroTeste and templateIdioma are plain strings, so the formats shown in their comments are
    /// not enforced here.
    /// </summary>
    public class DiagnosticoMetaInput
    {
        public string empresa { get; set; }
        public string phoneNumberId { get; set; }
        public string accessToken { get; set; }
        public string apiVersion { get; set; }
        public string wabaId { get; set; }
        public string templateNome { get; set; }
        public string templateIdioma { get; set; }   // ex: "pt_BR", "en_US"
        public string numeroTeste { get; set; }      // ex: "5511999999999" para teste real
    }
}
