/*
 * Declares a private status enum inside the partial AccountController, plus plain data-transfer
 * types that carry agent records and request parameters. None of these types hold logic, so any
 * validation or conversion of their values happens wherever they are bound or read.
 */
namespace TelleNo.Architecture.Web.Controllers {
    public partial class AccountController : TelleNo.Architecture.Web.Controllers.BaseController {
        /// <summary>
        /// Each member has an explicit number, so reordering members or inserting new ones does not
        /// change the integer that an existing member converts to.
        /// </summary>
        private enum SituacaoUsuarioExterno {
            NaoConfigurado = 0,
            NaoEncontrado = 1,
            Encontrado = 2,
            Indisponivel = 3,
        }
    }
    /// <summary>
    /// Every field except Id and PodeEditar is a nullable string, including the interval and flag
    /// fields, so values arrive as text and must be parsed by whoever uses them. PodeEditar is the
    /// only boolean.
    /// </summary>
    public class AgenteDto {
        public long Id { get; set; }
        public string? ValorCampo1 { get; set; }
        public string? Operador { get; set; }
        public string? ValorCampo2 { get; set; }
        public string? ValorCampo2Manual { get; set; }
        public string? Ativo { get; set; }
        public string? NotificacaoWhatsApp { get; set; }
        public string? NotificacaoMensagem { get; set; }
        public string? IntervaloMinutos { get; set; }
        public string? IntervaloHoras { get; set; }
        public string? IntervaloFixo { get; set; }
        public string? UsuariosPara { get; set; }
        public string? Emails { get; set; }
        public string? Opcoes { get; set; }
        public string? CampoWhats { get; set; }
        /// <summary>
        /// This is a single string here, whereas SalvarAgenteRequest carries the same days as a
        /// list, so any conversion between the two has to join or split.
        /// </summary>
        public string? DiasSemana { get; set; }
        public string? Login { get; set; }
        public bool PodeEditar { get; set; }
    }
    public class EmailResult {
        public bool Success { get; set; }
        public string? msgRetorno { get; set; }
    }
    public class ListarAgenteRequest {
        public string Path { get; set; }
        public string Projeto { get; set; }
        public string Dashboard { get; set; }
        public string ComponenteId { get; set; }
        public string Login { get; set; }
        /// <summary>
        /// IsAdmin is typed as string rather than bool, so its value is whatever text the caller
        /// sent.
        /// </summary>
        public string IsAdmin { get; set; }
    }
    public class ListarUsuariosRequest {
        public string Path { get; set; }
        public string? modulo { get; set; }
    }
    public class ObterAgenteRequest {
        public long Id { get; set; }
        public string Path { get; set; }
        public string Login { get; set; }
    }
    /// <summary>
    /// Carries the same fields as AgenteDto plus Path, Projeto, Dashboard and ComponenteId. It has
    /// no PodeEditar, and it holds DiasSemana as a list of strings.
    /// </summary>
    public class SalvarAgenteRequest {
        public long Id { get; set; }
        public string Path { get; set; }
        public string Projeto { get; set; }
        public string Dashboard { get; set; }
        public string ComponenteId { get; set; }
        public string Login { get; set; }
        public string ValorCampo1 { get; set; }
        public string Operador { get; set; }
        public string ValorCampo2 { get; set; }
        public string ValorCampo2Manual { get; set; }
        public string Ativo { get; set; }
        public string NotificacaoWhatsApp { get; set; }
        public string NotificacaoMensagem { get; set; }
        public string IntervaloMinutos { get; set; }
        public string IntervaloHoras { get; set; }
        public string IntervaloFixo { get; set; }
        public string UsuariosPara { get; set; }
        public string Emails { get; set; }
        public string Opcoes { get; set; }
        public string CampoWhats { get; set; }
        public System.Collections.Generic.List<string> DiasSemana { get; set; }
    }
    public class TestarAgenteRequest {
        public long Id { get; set; }
        public string Projeto { get; set; }
        public string Dashboard { get; set; }
        public string ComponenteId { get; set; }
    }
    /// <summary>
    /// Ativo is a string here, matching the string Ativo on AgenteDto and SalvarAgenteRequest.
    /// </summary>
    public class ToggleAtivoRequest {
        public long Id { get; set; }
        public string Ativo { get; set; }
    }
}
