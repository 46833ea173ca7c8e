/*
 * Data shapes for a financial reconciliation auditor, with no logic of their own beyond default
 * values and one fixed field list. The source configuration describes where ERP rows come from,
 * and AuditorFinanceiroDados groups batches, bank movements, ERP movements, cases and events into
 * one aggregate. Movements and cases point back to a batch only through a LoteId string matching
 * AuditorFinanceiroLote.Id, and nothing in these types enforces that link. The remaining classes
 * are request and draft payloads.
 */
using System;
using System.Collections.Generic;

namespace TelleNo.Architecture.Web.Controllers;

/// <summary>
/// Settings for reading ERP rows. Every string starts non-null, so callers can test for empty
/// instead of null.
/// </summary>
public class AuditorFinanceiroFonteDadosConfiguracao
{
    public string Conexao { get; set; } = string.Empty;
    public string UsuarioConexao { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the literal "outros" rather than empty, so an unset value still carries a tag.
    /// </summary>
    public string Erp { get; set; } = "outros";
    public string Query { get; set; } = string.Empty;
    public AuditorFinanceiroFonteConsultaConfiguracao Origem { get; set; } = new();

    /// <summary>
    /// Static, so all instances share the same eight entries. Each entry pairs an id, a display
    /// name and an upper-case alias. readonly only stops the reference from being reassigned, and
    /// exposing the array as IReadOnlyList hides its setters from callers.
    /// </summary>
    public static readonly IReadOnlyList<AuditorFinanceiroCampoFonte> CamposObrigatorios = new[]
    {
        new AuditorFinanceiroCampoFonte("empresaId", "Empresa", "EMPRESA_ID"),
        new AuditorFinanceiroCampoFonte("documento", "Documento", "DOCUMENTO"),
        new AuditorFinanceiroCampoFonte("tipoMovimento", "Tipo do movimento", "TIPO_MOVIMENTO"),
        new AuditorFinanceiroCampoFonte("dataEmissao", "Data de emissão", "DATA_EMISSAO"),
        new AuditorFinanceiroCampoFonte("dataVencimento", "Data de vencimento", "DATA_VENCIMENTO"),
        new AuditorFinanceiroCampoFonte("valor", "Valor", "VALOR"),
        new AuditorFinanceiroCampoFonte("contaId", "Conta", "CONTA_ID"),
        new AuditorFinanceiroCampoFonte("status", "Status", "STATUS")
    };
}

public class AuditorFinanceiroFonteConsultaConfiguracao
{
    /// <summary>
    /// Defaults to "query", with Procedure left empty.
    /// </summary>
    public string Modo { get; set; } = "query";
    public string Procedure { get; set; } = string.Empty;
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so "valor" and "VALOR" reach the same entry and cannot
    /// both be added. Assigning a new dictionary through the setter swaps in that dictionary's own
    /// comparer.
    /// </summary>
    public Dictionary<string, string> Campos { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Parametros { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// As a record it has value equality: two instances with the same Id, Nome and Alias compare equal.
/// </summary>
public record AuditorFinanceiroCampoFonte(string Id, string Nome, string Alias);

/// <summary>
/// Aggregate holding every list. Each list starts empty rather than null.
/// </summary>
public class AuditorFinanceiroDados
{
    public List<AuditorFinanceiroLote> Lotes { get; set; } = new();
    public List<AuditorFinanceiroMovimentoBanco> MovimentosBanco { get; set; } = new();
    public List<AuditorFinanceiroMovimentoErp> MovimentosErp { get; set; } = new();
    public List<AuditorFinanceiroCaso> Casos { get; set; } = new();
    public List<AuditorFinanceiroEvento> Eventos { get; set; } = new();
    /// <summary>
    /// Null until something assigns a run time.
    /// </summary>
    public DateTimeOffset? UltimaExecucao { get; set; }
}

public class AuditorFinanceiroLote
{
    public string Id { get; set; } = string.Empty;
    public string Arquivo { get; set; } = string.Empty;
    public string Banco { get; set; } = string.Empty;
    public string Conta { get; set; } = string.Empty;
    /// <summary>
    /// Non-nullable, so an unset date reads as DateTime.MinValue, unlike the nullable dates on the
    /// draft.
    /// </summary>
    public DateTime DataInicial { get; set; }
    public DateTime DataFinal { get; set; }
    public string HashSha256 { get; set; } = string.Empty;
    public DateTimeOffset ImportadoEm { get; set; }
    public string ImportadoPor { get; set; } = string.Empty;
    public int Quantidade { get; set; }
    /// <summary>
    /// Null means no reconciliation time has been recorded for the batch.
    /// </summary>
    public DateTimeOffset? ConciliadoEm { get; set; }
}

public class AuditorFinanceiroMovimentoBanco
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Plain string reference to a batch Id; it is not checked against Lotes.
    /// </summary>
    public string LoteId { get; set; } = string.Empty;
    public DateTime Data { get; set; }
    public string Documento { get; set; } = string.Empty;
    public string Descricao { get; set; } = string.Empty;
    public decimal Valor { get; set; }
    public string Conta { get; set; } = string.Empty;
}

public class AuditorFinanceiroMovimentoErp
{
    public string Id { get; set; } = string.Empty;
    public string LoteId { get; set; } = string.Empty;
    public string EmpresaId { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string TipoMovimento { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the bank movement's Data, these dates are nullable, so missing ERP dates stay null
    /// instead of becoming MinValue.
    /// </summary>
    public DateTime? DataEmissao { get; set; }
    public DateTime? DataVencimento { get; set; }
    public DateTime? DataBaixa { get; set; }
    /// <summary>
    /// Whether the source returned a DATA_BAIXA column at all, so a blank settlement date can be
    /// told apart from a source that has no such column.
    /// </summary>
    public bool PossuiCampoDataBaixa { get; set; }
    public decimal Valor { get; set; }
    public string ContaId { get; set; } = string.Empty;
    public string PessoaId { get; set; } = string.Empty;
    public string Pessoa { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Historico { get; set; } = string.Empty;
}

/// <summary>
/// Diferenca is stored next to ValorErp and ValorBanco rather than computed here, so whoever sets
/// the values must keep it consistent with them.
/// </summary>
public class AuditorFinanceiroCaso
{
    public string Id { get; set; } = string.Empty;
    public string LoteId { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string Descricao { get; set; } = string.Empty;
    public DateTime Data { get; set; }
    public decimal ValorErp { get; set; }
    public decimal ValorBanco { get; set; }
    public decimal Diferenca { get; set; }
    /// <summary>
    /// Holds strings, not movement objects, so the movements must be looked up separately.
    /// </summary>
    public List<string> MovimentosErp { get; set; } = new();
    public List<string> MovimentosBanco { get; set; } = new();
    public string Explicacao { get; set; } = string.Empty;
    public List<string> Evidencias { get; set; } = new();
    public string Observacao { get; set; } = string.Empty;
    public string AnaliseIa { get; set; } = string.Empty;
    public DateTimeOffset CriadoEm { get; set; }
    public DateTimeOffset AtualizadoEm { get; set; }
}

/// <summary>
/// Update payload that carries only Status and Observacao; it has no id or other case fields.
/// </summary>
public class AuditorFinanceiroAtualizarCaso
{
    public string Status { get; set; } = string.Empty;
    public string Observacao { get; set; } = string.Empty;
}

/// <summary>
/// One entry of the audit trail; ReferenciaId is the case (or batch) the event is about.
/// </summary>
public class AuditorFinanceiroEvento
{
    public string Id { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Descricao { get; set; } = string.Empty;
    public string ReferenciaId { get; set; } = string.Empty;
    public string Usuario { get; set; } = string.Empty;
    public DateTimeOffset Data { get; set; }
}

public class AuditorFinanceiroRascunho
{
    public string Id { get; set; } = string.Empty;
    public string Arquivo { get; set; } = string.Empty;
    public string CaminhoArquivo { get; set; } = string.Empty;
    public string Banco { get; set; } = string.Empty;
    public string Conta { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a draft can exist before its period is known.
    /// </summary>
    public DateTime? DataInicial { get; set; }
    public DateTime? DataFinal { get; set; }
    public string HashSha256 { get; set; } = string.Empty;
    public DateTimeOffset CriadoEm { get; set; }
    public List<AuditorFinanceiroMovimentoBanco> Movimentos { get; set; } = new();
}

public class AuditorFinanceiroConfirmarExtrato
{
    /// <summary>
    /// Carries only an id string; everything else must already be held elsewhere.
    /// </summary>
    public string PreviewId { get; set; } = string.Empty;
}

public class AuditorFinanceiroExecutarConciliacao
{
    public string LoteId { get; set; } = string.Empty;
    public DateTime? DataInicial { get; set; }
    public DateTime? DataFinal { get; set; }
    public string Conta { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 3 days and 0.01 in value when the request leaves these unset.
    /// </summary>
    public int DiasTolerancia { get; set; } = 3;
    public decimal ToleranciaValor { get; set; } = 0.01M;
}

/// <summary>
/// Wraps a single free-text question string.
/// </summary>
public class AuditorFinanceiroPergunta
{
    public string Pergunta { get; set; } = string.Empty;
}
