/*
 * Plain data classes that carry the users controller's input and result values. They hold only
 * auto-properties with public getters and setters and no logic, so any validation, defaults or
 * conversion happens wherever they are filled or read. Almost every field is a string, so numbers,
 * flags and lists inside those fields arrive as text. The exceptions are the nullable booleans,
 * the integer precision, the uploaded-file list and the other typed lists. Two classes nest a list
 * of another type, so one instance can describe several records at once.
 */
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class UsuariosController : BaseController
    {
    }
    /// <summary>
    /// Holds just two strings, and both stay null unless something sets them.
    /// </summary>
    public class BExecutar
    {
        public string Nome { get; set; }
        public string pasta { get; set; }
    }

    public class NomeDashboardInput
    {
        public string NomeProjeto { get; set; }
        public string iaType { get; set; }
        /// <summary>
        /// Each IFormFile is an ASP.NET Core uploaded file. The list starts as null rather than
        /// empty, so code that iterates it must check for null first.
        /// </summary>
        public List<IFormFile> File { get; set; }
        public string proxyUrl { get; set; }
        public string proxyUser { get; set; }
        public string proxyPassword { get; set; }
        public string arquivoex { get; set; }
        public string excluidos { get; set; }
        public string url { get; set; }
        public string planilhaex { get; set; }
        public string pasta5 { get; set; }
        public string Nome { get; set; }
        public string token { get; set; }
        public string tipo { get; set; }
        public string usuario { get; set; }
        public string vempresa { get; set; }
        public string template { get; set; }
        public string tipoApp { get; set; }
        public string prompts { get; set; }
    }

    public class Idados
    {
        public string arquivopdf { get; set; }
        public string login { get; set; }
        public string whatsapp { get; set; }
        public string lempresa { get; set; }
        public string modulo { get; set; }
        public string largura { get; set; }
        public string historico { get; set; }
        public string prompts { get; set; }
        public string arquivox { get; set; }
        public string dados { get; set; }
        public string dashid { get; set; }
        public string itemname { get; set; }
        public string calculated { get; set; }
    }

    public class SalvarInput
    {
        public string tsql { get; set; }
        public string novogrupo { get; set; }
        public string dados { get; set; }
        public string testar { get; set; }
        public string thtml { get; set; }
        public string txtnomeprojeto { get; set; }
        public string grupoold { get; set; }
        public string chave { get; set; }
        public string btsql { get; set; }
        public string campos { get; set; }
        public string tfiltro { get; set; }
        public string tfiltro2 { get; set; }
        public string tfiltro3 { get; set; }
        public string tfiltro4 { get; set; }
        public string msg { get; set; }
        /// <summary>
        /// A nullable boolean has three states. Null means no value was supplied, which is
        /// different from an explicit false.
        /// </summary>
        public bool? ok { get; set; }
        public string empresa { get; set; }
        public string modulo { get; set; }
        /// <summary>
        /// Null by default. When filled, each FormatNumItem describes the formatting for one field,
        /// so a single save can carry several formats.
        /// </summary>
        public List<FormatNumItem> formatacoes { get; set; }
        public string iconeMenuSvg { get; set; }
        /// <summary>
        /// Nullable for the same reason as ok: a missing value stays null instead of turning into
        /// false.
        /// </summary>
        public bool? comFundoBranco { get; set; }
    }

    public class FormatNumItem
    {
        public string campo { get; set; }
        public string tipo { get; set; }
        public string unit { get; set; }
        /// <summary>
        /// A plain int, so an absent value becomes 0 and can't be told apart from a precision
        /// explicitly set to 0.
        /// </summary>
        public int precisao { get; set; }
    }

    public class SalvarabasInput
    {
        public string perfil { get; set; }
        public string abas { get; set; }
        public string modulo { get; set; }
        public string abast { get; set; }
    }

    public class Iuser
    {
        public string usuario { get; set; }
        public string empresa { get; set; }
    }

    /// <summary>
    /// Defaults to Status false and Message null, so a new instance left unset reads as a failure
    /// with no text.
    /// </summary>
    public class ResultadoOperacao
    {
        public bool Status { get; set; }
        public string Message { get; set; }
    }

    public class ApiUsuario
    {
        public string modulo { get; set; }
        public string abas { get; set; }
        public string ustringweb { get; set; }
        public string tconexao { get; set; }
        public string token { get; set; }
        public string email { get; set; }
        public string whatsapp { get; set; }
        public string alterarsenha { get; set; }
        public string nome { get; set; }
        public string senha { get; set; }
        public string nomeamigavel { get; set; }
        public string empresa { get; set; }
        public string adm { get; set; }
        public string projetosautorizados { get; set; }
        public string grupousuario { get; set; }
        public string multi { get; set; }
        public string permissoes { get; set; }
        public string excluir { get; set; }
        public string tela { get; set; }
    }

    public class PermissoesLoteInput
    {
        /// <summary>
        /// Each entry pairs a nome with an empresa, letting one request apply the settings below to
        /// many entries at once.
        /// </summary>
        public List<UsuarioLoteInput> usuarios { get; set; }
        public string perfil { get; set; }
        public string multi { get; set; }
        public string inativo { get; set; }
        public string exportar { get; set; }
        public string alterarsenha { get; set; }
        public string mudanca { get; set; }
        public string ulog { get; set; }
        /// <summary>
        /// This is one string, while projetos and gruposProjeto below are typed lists. The three
        /// groupings therefore arrive in different shapes and are read differently.
        /// </summary>
        public string gruposUsuario { get; set; }
        public string acaoGruposUsuario { get; set; }
        /// <summary>
        /// Null unless supplied. Its companion acaoProjetos is a separate string field, and nothing
        /// here ties the two together.
        /// </summary>
        public List<string> projetos { get; set; }
        public string acaoProjetos { get; set; }
        public List<string> gruposProjeto { get; set; }
        public string acaoGruposProjeto { get; set; }
    }

    public class UsuarioLoteInput
    {
        public string nome { get; set; }
        public string empresa { get; set; }
    }
}
