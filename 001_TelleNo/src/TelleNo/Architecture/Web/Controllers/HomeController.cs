/*
 * Plain data classes with no methods: request bodies, stored records and configuration shapes used
 * by controller code elsewhere in this namespace. Most string and list properties start as empty
 * strings and empty lists, so an unset field reads as empty rather than null. Properties without
 * an initializer (DocId, Prompt, Resultado, Nome, Tipo and others) stay null until assigned.
 * Several record classes have a matching request class that leaves out the EditadoPor/GeradoPor
 * and DataHora fields. Most name-keyed dictionaries are created with a case-insensitive comparer.
 */
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers;

/// <summary>
/// DocId and EmpresaId have no initializer, so they are null unless the caller sets them; Acessos
/// starts as an empty list of PdfDocumentAccess.
/// </summary>
public class CentralContabilAcessosRequest
{
    public string DocId { get; set; }
    public string EmpresaId { get; set; }
    public List<PdfDocumentAccess> Acessos { get; set; } = new List<PdfDocumentAccess>();
}

public class CentralContabilEmpresa
{
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    /// <summary>
    /// UsuariosFinais starts empty, so an empresa created without users has an empty list, not
    /// null.
    /// </summary>
    public List<string> UsuariosFinais { get; set; } = new List<string>();
    public DateTime DataHora { get; set; }
    /// <summary>
    /// PossuiPlanoContas and VisivelMenu are nullable, so "not set" (null) stays distinct from an
    /// explicit false.
    /// </summary>
    public bool? PossuiPlanoContas { get; set; }
    public bool? VisivelMenu { get; set; }
    public string CodigoExterno { get; set; } = "";
    public string Erp { get; set; } = "";
    public string ConexaoFonteDados { get; set; } = "";
    public string UsuarioConexaoFonteDados { get; set; } = "";
}

/// <summary>
/// The type is recursive: ConfiguracoesPorEmpresa maps an empresa id to another instance of this
/// same class. Erp is the only string here with a non-empty default.
/// </summary>
public class CentralContabilFonteDadosConfiguracao
{
    public bool UsarConfiguracaoGeral { get; set; }
    public string Conexao { get; set; } = "";
    public string UsuarioConexao { get; set; } = "";
    public string Erp { get; set; } = "alterdata";
    public string Query { get; set; } = "";
    public string QueryPeriodos { get; set; } = "";
    public string QuerySaldos { get; set; } = "";
    /// <summary>
    /// The three Fonte* properties each start with their own new instance, so reading
    /// FontePlano.Modo on a fresh object gives its default instead of failing on null.
    /// </summary>
    public CentralContabilFonteConsultaConfiguracao FontePlano { get; set; } = new CentralContabilFonteConsultaConfiguracao();
    public CentralContabilFonteConsultaConfiguracao FontePeriodos { get; set; } = new CentralContabilFonteConsultaConfiguracao();
    public CentralContabilFonteConsultaConfiguracao FonteSaldos { get; set; } = new CentralContabilFonteConsultaConfiguracao();
    /// <summary>
    /// The initial dictionary ignores case, so "ABC" and "abc" address the same entry. A dictionary
    /// assigned through the setter keeps whatever comparer it was built with.
    /// </summary>
    public Dictionary<string, CentralContabilFonteDadosConfiguracao> ConfiguracoesPorEmpresa { get; set; } = new Dictionary<string, CentralContabilFonteDadosConfiguracao>(StringComparer.OrdinalIgnoreCase);
    public List<string> EmpresasIds { get; set; } = new List<string>();
}

public class CentralContabilFonteConsultaConfiguracao
{
    /// <summary>
    /// Modo defaults to "query" and Procedure to empty. Campos and Parametros map names to names,
    /// and their initial dictionaries compare keys without regard to case.
    /// </summary>
    public string Modo { get; set; } = "query";
    public string Procedure { get; set; } = "";
    public Dictionary<string, string> Campos { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Parametros { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public class CentralContabilIndicadorFonte
{
    public string EmpresaId { get; set; } = "";
    public string IndicadorId { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Categoria { get; set; } = "";
    public string Parametro { get; set; } = "";
    public string Formula { get; set; } = "";
    public string Expressao { get; set; } = "";
    public List<string> Contas { get; set; } = new List<string>();
    /// <summary>
    /// PendenteConfiguracao defaults to false. DataHora is a non-nullable DateTime, so an unset
    /// value is DateTime.MinValue.
    /// </summary>
    public bool PendenteConfiguracao { get; set; }
    public string EditadoPor { get; set; } = "";
    public DateTime DataHora { get; set; }
}

public class CentralContabilCalculoFonte
{
    public string EmpresaId { get; set; } = "";
    public string CalculoId { get; set; } = "";
    public string ContaId { get; set; } = "";
    public string Classificacao { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Expressao { get; set; } = "";
    public List<string> Contas { get; set; } = new List<string>();
    public string EditadoPor { get; set; } = "";
    public DateTime DataHora { get; set; }
}

/// <summary>
/// Unlike CentralContabilCalculoFonte, this request holds a list of EmpresasIds instead of a single
/// EmpresaId. It has no Contas, EditadoPor or DataHora.
/// </summary>
public class CentralContabilCalculoFonteRequest
{
    public string CalculoId { get; set; } = "";
    public string ContaId { get; set; } = "";
    public string Classificacao { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Expressao { get; set; } = "";
    public List<string> EmpresasIds { get; set; } = new List<string>();
}

/// <summary>
/// Names the calculo by CalculoId plus the list of empresas it applies to; both default to empty.
/// </summary>
public class CentralContabilExcluirCalculoFonteRequest
{
    public string CalculoId { get; set; } = "";
    public List<string> EmpresasIds { get; set; } = new List<string>();
}

/// <summary>
/// AnoMes is a plain string; this class does not check its format.
/// </summary>
public class CentralContabilValorContaFonte
{
    public string ContaId { get; set; } = "";
    public string AnoMes { get; set; } = "";
    /// <summary>
    /// Valor, Credito and Debito are nullable doubles, so a missing amount is null rather than 0.
    /// </summary>
    public double? Valor { get; set; }
    public double? Credito { get; set; }
    public double? Debito { get; set; }
}

/// <summary>
/// Pairs the cached list of account values with an Assinatura string and a timestamp. DataHoraUtc
/// is a plain DateTime, so this type does not force DateTimeKind.Utc.
/// </summary>
public class CentralContabilCacheSaldosFonte
{
    public string Assinatura { get; set; } = "";
    public DateTime DataHoraUtc { get; set; }
    public List<CentralContabilValorContaFonte> Valores { get; set; } = new List<CentralContabilValorContaFonte>();
}

public class CentralContabilPeriodoFonte
{
    public string EmpresaId { get; set; } = "";
    public string AnoMes { get; set; } = "";
    /// <summary>
    /// Liberado is nullable: null, true and false are three separate states.
    /// </summary>
    public bool? Liberado { get; set; }
    public DateTime DataHora { get; set; }
    /// <summary>
    /// Both observation dictionaries are created with case-insensitive keys, like the other
    /// name-keyed maps in this file.
    /// </summary>
    public Dictionary<string, string> ObservacoesIndicadores { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> ObservacoesInternasIndicadores { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public string NotaClienteIndicadores { get; set; } = "";
    public string NotaInternaIndicadores { get; set; } = "";
    public string NotaClienteResumo { get; set; } = "";
    public string NotaInternaResumo { get; set; } = "";
    public string GeradoPor { get; set; } = "";
}

public class CentralContabilObservacaoIndicadorRequest
{
    public string EmpresaId { get; set; } = "";
    public string AnoMes { get; set; } = "";
    public string IndicadorId { get; set; } = "";
    public string Observacao { get; set; } = "";
    public string ObservacaoInterna { get; set; } = "";
}

public class CentralContabilNotasPeriodoRequest
{
    public string EmpresaId { get; set; } = "";
    public string AnoMes { get; set; } = "";
    public string Secao { get; set; } = "";
    public string Cliente { get; set; } = "";
    public string Interna { get; set; } = "";
}

public class CentralContabilLiberarPeriodoFonteRequest
{
    public string EmpresaId { get; set; } = "";
    public string AnoMes { get; set; } = "";
    /// <summary>
    /// Liberar is a non-nullable bool, so a body that omits it binds as false.
    /// </summary>
    public bool Liberar { get; set; }
}

public class CentralContabilLiberarEmpresaRequest
{
    public string EmpresaId { get; set; } = "";
    public bool Liberar { get; set; }
}

public class CentralContabilGerarPeriodosFonteRequest
{
    public string EmpresaId { get; set; } = "";
    /// <summary>
    /// Periodos starts empty; nothing here checks the strings it holds.
    /// </summary>
    public List<string> Periodos { get; set; } = new List<string>();
}

public class CentralContabilExportarDemoRequest
{
    public string EmpresaId { get; set; } = "";
    /// <summary>
    /// NomeEmpresa and FatorValores have non-empty defaults, so a request that omits them still
    /// carries a name and a non-zero factor. AnonimizarNomesContas defaults to false.
    /// </summary>
    public string NomeEmpresa { get; set; } = "Empresa Demonstração Ltda.";
    public List<string> Periodos { get; set; } = new List<string>();
    public double FatorValores { get; set; } = 0.73;
    public bool AnonimizarNomesContas { get; set; }
}

public class CentralContabilApresentacaoFonte
{
    public string EmpresaId { get; set; } = "";
    public string AnoMes { get; set; } = "";
    public string Resultado { get; set; } = "";
    public string Prompt { get; set; } = "";
    public string GeradoPor { get; set; } = "";
    public DateTime DataHora { get; set; }
}

public class CentralContabilApresentacaoFonteRequest
{
    public string EmpresaId { get; set; } = "";
    public string AnoMes { get; set; } = "";
    public string Resultado { get; set; } = "";
    public string Prompt { get; set; } = "";
}

public class CentralContabilResumoIaFonte
{
    public string EmpresaId { get; set; } = "";
    public string AnoMes { get; set; } = "";
    public string Resultado { get; set; } = "";
    public string Modelo { get; set; } = "";
    /// <summary>
    /// EditadoManualmente defaults to false, the same as in the request class below.
    /// </summary>
    public bool EditadoManualmente { get; set; }
    public string GeradoPor { get; set; } = "";
    public DateTime DataHora { get; set; }
}

public class CentralContabilResumoIaFonteRequest
{
    public string EmpresaId { get; set; } = "";
    public string AnoMes { get; set; } = "";
    public string Resultado { get; set; } = "";
    public string Modelo { get; set; } = "";
    public bool EditadoManualmente { get; set; }
}

public class CentralContabilEmpresaRequest
{
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
}

public class CentralContabilEmpresaMenuRequest
{
    public string EmpresaId { get; set; } = "";
    /// <summary>
    /// Adicionar is a plain bool; leaving it out gives false.
    /// </summary>
    public bool Adicionar { get; set; }
}

public class CentralContabilMesRequest
{
    public string MesAno { get; set; } = "";
}

public class CentralContabilLoteRequest
{
    public List<string> DocumentIds { get; set; } = new List<string>();
}

public class CentralContabilUsuariosRequest
{
    public List<string> Logins { get; set; } = new List<string>();
}

public class CentralContabilPublicacaoRequest
{
    public string DocId { get; set; }
    /// <summary>
    /// DocId has no initializer and is null unless supplied. Publicado defaults to false and Logins
    /// to an empty list.
    /// </summary>
    public bool Publicado { get; set; }
    public List<string> Logins { get; set; } = new List<string>();
}

public class CentralContabilApresentacaoRequest
{
    public string DocId { get; set; }
    public string Prompt { get; set; }
}

public class CentralContabilResultadoApresentacaoRequest
{
    public string DocId { get; set; }
    public string Resultado { get; set; }
}

/// <summary>
/// Both properties are lowercase strings with no initializer, so each is null until set.
/// </summary>
public class SalvarAudioRequest
{
    public string audioname { get; set; }
    public string chunks { get; set; }
}

/// <summary>
/// JsonPropertyName attributes fix the JSON names System.Text.Json uses for reading and writing
/// these members.
/// </summary>
public class CampoDetectadoIA
{
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("isNumerico")]
    public bool IsNumerico { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("isData")]
    public bool IsData { get; set; }

    /// <summary>
    /// The Papel property is read from and written to the JSON key "tipo", and RawTipo uses
    /// "rawTipo".
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("tipo")]
    public string Papel { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("rawTipo")]
    public string RawTipo { get; set; } = "";

    /// <summary>
    /// JsonExtensionData collects any JSON properties that match no other member into this
    /// dictionary, so unknown keys are kept instead of dropped. It stays null when there are none.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

public class CustomItemXmlIA
{
    public string ComponentName { get; set; } = "";
    public string Name { get; set; } = "";
    public string DataSource { get; set; } = "";
    public string DataMember { get; set; } = "";
    public string CustomItemType { get; set; } = "";
    public List<string> Dimensions { get; set; } = new List<string>();
    public List<string> Measures { get; set; } = new List<string>();
}

/// <summary>
/// Property names are lowercase and every one defaults to an empty string.
/// </summary>
public class ConverterCustomChartRequest
{
    public string path { get; set; } = "";
    public string dashboardIdSelected { get; set; } = "";
    public string componenteId { get; set; } = "";
    public string customType { get; set; } = "";
}

public class MapaBindingsCustomChart
{
    /// <summary>
    /// Default binding names apply when an instance is created without setting them.
    /// </summary>
    public string ArgumentBinding { get; set; } = "argumentValue";
    public string ValueBinding { get; set; } = "pontosValue";
    public string SeriesBinding { get; set; } = "seriesValue";
}

public class DadosOrigemConvertTo
{
    /// <summary>
    /// Ok defaults to false and Message to empty. Code that fills this object sets Ok to show
    /// success.
    /// </summary>
    public bool Ok { get; set; }
    public string Message { get; set; } = "";

    public string DataSource { get; set; } = "";
    public string DataMember { get; set; } = "";

    /// <summary>
    /// The DevExpress Dimension and Measure lists start empty through target-typed new().
    /// </summary>
    public List<DevExpress.DashboardCommon.Dimension> Argumentos { get; set; } = new();
    public List<DevExpress.DashboardCommon.Dimension> Series { get; set; } = new();
    public List<DevExpress.DashboardCommon.Measure> Medidas { get; set; } = new();
}

/// <summary>
/// None of these properties has an initializer, so Nome, Tipo and Origem are null and Array is
/// false until set.
/// </summary>
public class BindingCustomDestino
{
    public string Nome { get; set; }
    public string Tipo { get; set; }
    public bool Array { get; set; }
    public string Origem { get; set; }
}

public class SnapshotDashboardInput
{
    public string DashboardId { get; set; }
    public string DashboardState { get; set; }
}

public class ListarSnapshotsInput
{
    public string DashboardId { get; set; }
}

public class SnapshotFonteMapeamento
{
    public string FonteOriginalComponentName { get; set; } = "";
    public string FonteOriginalNome { get; set; } = "";
    public string DataMember { get; set; } = "";
    public string CaminhoDat { get; set; } = "";
    public string ExtractComponentName { get; set; } = "";
    /// <summary>
    /// AceitarQualquerDataMember defaults to false.
    /// </summary>
    public bool AceitarQualquerDataMember { get; set; }
}

public class FecharSnapshotInput
{
    public string DashboardTemporarioId { get; set; }
}

/// <summary>
/// Fontes starts as an empty list, so a manifest with no sources serializes an empty array, not
/// null.
/// </summary>
public class SnapshotManifest
{
    public string DashboardId { get; set; } = "";
    public string SnapshotKey { get; set; } = "";
    public DateTime CriadoEm { get; set; }
    public string Sufixo { get; set; } = "";
    public string DashboardState { get; set; } = "";
    public List<SnapshotFonteManifest> Fontes { get; set; } = new List<SnapshotFonteManifest>();
}

public class SnapshotFonteManifest
{
    public string Tipo { get; set; } = "";
    public string FonteNome { get; set; } = "";
    public string ComponentName { get; set; } = "";
    public string DataMember { get; set; } = "";
    public string ArquivoDat { get; set; } = "";

}

public class SnapshotListaItem
{
    public string SnapshotKey { get; set; } = "";
    public DateTime CriadoEm { get; set; }
    /// <summary>
    /// TamanhoBytes is a long, so the byte total can go beyond int range; QuantidadeArquivos stays
    /// an int.
    /// </summary>
    public int QuantidadeArquivos { get; set; }
    public long TamanhoBytes { get; set; }
    public string Sufixo { get; set; } = "";
    /// <summary>
    /// Completo defaults to false.
    /// </summary>
    public bool Completo { get; set; }
}

public class AbrirSnapshotInput
{
    public string DashboardId { get; set; }
    public string SnapshotKey { get; set; }
}

public class ExcluirSnapshotInput
{
    /// <summary>
    /// Unlike AbrirSnapshotInput, both keys here default to empty strings instead of null.
    /// </summary>
    public string DashboardId { get; set; } = "";
    public string SnapshotKey { get; set; } = "";
}

public class PromptApresentacaoRequest
{
    public string dashboardcurrentId { get; set; }
    public string prompts { get; set; }
}

public sealed class SegmentSuggestionRequest
{
    /// <summary>
    /// Campos is a nullable list with no initializer, so a request that omits it leaves it null
    /// rather than empty.
    /// </summary>
    public List<string>? Campos { get; set; }
}
