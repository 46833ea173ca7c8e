/*
 * These are the request, configuration and result shapes passed through the assistant and agent
 * endpoints: query tests, data-source records, permission grants, agent definitions with their
 * calculation settings, and per-agent results. The agent request types form a chain
 * (ConfiguracaoAgentes, then ExecutarAgentesRequest, then ExportarAgentesRequest), so one payload
 * carries the full configuration plus the target agent and, for export, the format. String
 * properties start as "" and lists start empty, so a field absent from the incoming JSON reads as
 * empty rather than null.
 */
using DevExpress.DataAccess.Sql;
using DevExpress.Xpo.DB;
using DevExpress.XtraReports.UI;
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace TelleNo.Architecture.Web.Controllers
{
    public class TestarQueryRequest
    {
        public string Modulo { get; set; } = "";
        public string Empresa { get; set; } = "";
        public string Conexao { get; set; } = "";
        public string Query { get; set; } = "";
    }

    public class FonteDadosAgenteRequest
    {
        public long Id { get; set; }
        public string Nome { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string Conexao { get; set; } = "";
        public string Query { get; set; } = "";
        /// <summary>
        /// Both JSON properties hold raw JSON text and default to the empty array "[]" rather than
        /// "", so parsing an untouched value still yields a valid array.
        /// </summary>
        public string CamposJson { get; set; } = "[]";
        public string DicionarioJson { get; set; } = "[]";
        public bool Ativo { get; set; } = true;
        public bool BloquearPerguntaLivre { get; set; }
        public bool BloquearCriarAgente { get; set; }
        public string UsuariosAutorizados { get; set; } = "";
        public string SegmentosAutorizados { get; set; } = "";
    }

    public class FonteDadosIdRequest
    {
        public long Id { get; set; }
    }

    /// <summary>
    /// Extends the request shape with extra metadata; its dates are plain strings, so their format
    /// is whatever the code filling them writes.
    /// </summary>
    public class FonteDadosAgenteDto : FonteDadosAgenteRequest
    {
        public bool PodeEditar { get; set; }
        public string CriadoPor { get; set; } = "";
        public string CriadoEm { get; set; } = "";
        public string AtualizadoEm { get; set; } = "";
    }

    public class GrupoPermissoesRequest
    {
        public long Id { get; set; }
        public string Nome { get; set; } = "";
        public string Usuarios { get; set; } = "";
    }

    public class PermissaoAssistenteRequest
    {
        /// <summary>
        /// With these defaults, a grant that only sets the flags targets a "usuario" subject and a
        /// "fonte" resource.
        /// </summary>
        public string SujeitoTipo { get; set; } = "usuario";
        public string Sujeito { get; set; } = "";
        public string RecursoTipo { get; set; } = "fonte";
        public string RecursoId { get; set; } = "";
        public bool PodeUsar { get; set; }
        public bool PerguntaLivre { get; set; }
        public bool CriarAgente { get; set; }
    }

    public class SugerirAgentesRequest
    {
        public string Segmento { get; set; } = "";
        public string Query { get; set; } = "";
        /// <summary>
        /// Each field is kept as a raw JsonElement, so its properties are read without a fixed
        /// schema.
        /// </summary>
        public List<JsonElement> Campos { get; set; } = new List<JsonElement>();
    }

    public class ConfiguracaoAgentes
    {
        public string Modulo { get; set; } = "";
        public string Empresa { get; set; } = "";
        public string Login { get; set; } = "";
        public string Segmento { get; set; } = "";
        public DateTime AtualizadoEm { get; set; }
        public List<AgenteConfig> Agentes { get; set; } = new List<AgenteConfig>();
    }

    /// <summary>
    /// Inherits the whole configuration, including the Agentes list, and adds the id of the agent
    /// to run.
    /// </summary>
    public class ExecutarAgentesRequest : ConfiguracaoAgentes
    {
        public string AgenteId { get; set; } = "";
    }

    public class ExportarAgentesRequest : ExecutarAgentesRequest
    {
        public string Formato { get; set; } = "html"; // html | pdf
    }

    public class AgenteConfig
    {
        /// <summary>
        /// Typed as object so a JSON number or string both bind; the runtime type then depends on
        /// which JSON serializer does the binding.
        /// </summary>
        public object Id { get; set; }
        public string Nome { get; set; } = "";

        public string Conexao { get; set; } = "";
        public string Query { get; set; } = "";
        public List<JsonElement> Campos { get; set; } = new List<JsonElement>();

        public string Campo1 { get; set; } = "";
        public string Operador { get; set; } = "";
        public string TipoComparacao { get; set; } = "campo";
        public string Campo2 { get; set; } = "";
        public string Valor { get; set; } = "";

        public string Mensagem { get; set; } = "";

        /// <summary>
        /// Neither property has an initializer, so both are null when missing from the payload and
        /// must be checked before use.
        /// </summary>
        public ModoAgenteConfig ModoAgente { get; set; }
        public CalculoAgenteConfig Calculo { get; set; }

        public string Saida { get; set; } = "html"; // dashboard | html | pdf | word | excel
        public string Frequencia { get; set; } = "manual";
        public string Intervalo { get; set; } = "";
        public string EndpointErp { get; set; } = "";

        public string Segmento { get; set; } = "";
        public bool Ativo { get; set; } = true;
        /// <summary>
        /// Starts as an empty list, so a payload without days gives zero entries, not null.
        /// </summary>
        public List<string> DiasSemana { get; set; } = new List<string>();
        public string EtapaWizard { get; set; } = "";
    }

    public class CalculoAgenteConfig
    {
        public int Versao { get; set; }
        public string Tipo { get; set; } = "";
        public ParametrosCalculoAgenteConfig Parametros { get; set; }
        /// <summary>
        /// Key lookups ignore case only while this instance is kept; a serializer that assigns a
        /// new dictionary instead of filling this one drops the case-insensitive comparer.
        /// </summary>
        public Dictionary<string, string> Mapeamento { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<string> CamposCalculados { get; set; } = new List<string>();
        public string Etapa { get; set; } = "";
        public string OperacaoPrincipal { get; set; } = "sum";
        public string OperacaoComparacao { get; set; } = "max";
        public string Periodo { get; set; } = "todos";
        public string Granularidade { get; set; } = "";
        public string Ordem { get; set; } = "";
    }

    public class ParametrosCalculoAgenteConfig
    {
        /// <summary>
        /// The 180 and 30 defaults apply only once a Parametros object exists; when Parametros is
        /// omitted, the property stays null.
        /// </summary>
        public int PeriodoVendasDias { get; set; } = 180;
        public int DiasDesejadosPadrao { get; set; } = 30;
    }

    public class ModoAgenteConfig
    {
        public string Tipo { get; set; } = "";
        public object Id { get; set; }
        public bool Edicao { get; set; }
        public string Wizard { get; set; } = "";
        public string Grupo { get; set; } = "";
    }

    public class ConexaoAgente
    {
        public string Id { get; set; } = "";
        public string Nome { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string StringConexao { get; set; } = "";
    }

    public class ResultadoAgente
    {
        public string AgenteId { get; set; } = "";
        public string Agente { get; set; } = "";
        public string Regra { get; set; } = "";
        /// <summary>
        /// Defaults to "linhas"; QuantidadeAnalisada and Quantidade are separate counts.
        /// </summary>
        public string UnidadeAnalise { get; set; } = "linhas";
        public int QuantidadeAnalisada { get; set; }
        public bool Acionado { get; set; }
        public int Quantidade { get; set; }
        public string Mensagem { get; set; } = "";
        public string Html { get; set; } = "";
        /// <summary>
        /// Holds the returned rows, each as a dictionary from column name to value; it starts as an
        /// empty list.
        /// </summary>
        public List<Dictionary<string, object>> Dados { get; set; } = new List<Dictionary<string, object>>();
    }

    /// <summary>
    /// Carries only the module and the agent id, with no company field.
    /// </summary>
    public class RemoverAgendamentoRequest
    {
        public string Modulo { get; set; } = "";
        public string AgenteId { get; set; } = "";
    }
}
