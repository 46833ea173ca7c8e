using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Text;
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using TelleNo.Architecture.Web.Controllers;
using Newtonsoft.Json.Linq;
using RestSharp;
using System.Net;
using RestSharp.Authenticators;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using System.Data;


namespace TelleNo.Architecture.Web.Controllers;

public partial class NotificacoesMetasDashboardJob : BaseController
{

    public List<MetaNotificacaoResultado> ExecutarAgenteQueryAgora(string dashboardId, string empresa, string modulo, string login, long agenteId, string canal)
    {
        // These fields hold the context of the current run. An immediate run uses the caller's
        // dashboard and channel.
        gempresa = empresa;
        gmodulo = modulo;
        gcomp = "AGENTE_QUERY";

        gdashId = dashboardId;
        return ExecutarAgenteQueryHangfire(empresa, modulo, dashboardId, "AGENTE_QUERY", login, agenteId.ToString(), canal, login);
    }

    public List<MetaNotificacaoResultado> ExecutarAgenteQueryAgendado(string empresa, string login, long agenteId)
    {
        // A scheduled run has no dashboard, module or channel, and passes nulls for the channel
        // and the requesting login.
        gempresa = empresa;
        gmodulo = "";
        gcomp = "AGENTE_QUERY";

        gdashId = "";
        return ExecutarAgenteQueryHangfire(empresa, "", "", "AGENTE_QUERY", login, agenteId.ToString(), null, null);
    }

    private static string MontarMensagemWhatsSugestaoCompras(string nomeAgente, string empresa, List<Dictionary<string, object>> ocorrencias)
    {
        var culture = new CultureInfo("pt-BR");
        var agora = DateTime.Now;
        var msg = new StringBuilder();
        msg.AppendLine("*" + nomeAgente + "*");
        msg.AppendLine("Empresa: " + empresa);
        msg.AppendLine("Executado em: " + agora.ToString("dd/MM/yyyy HH:mm", culture));
        msg.AppendLine(ocorrencias.Count + " produto(s) com sugestão de compra:");

        foreach (var item in ocorrencias)
        {
            // When the description is blank, the product code is shown instead.
            var descricao = TextoAgente(item, "Descricao");
            if (string.IsNullOrWhiteSpace(descricao))
            {
                descricao = TextoAgente(item, "Codigo");
            }

            var sugestao = DecimalAgente(item, "SugestaoCompra");
            var valorSugestao = DecimalAgente(item, "ValorSugestaoCompra");
            var estoque = DecimalAgente(item, "EstoqueAtual");

            msg.Append("\n• ").Append(descricao);
            msg.Append(": *").Append(sugestao.ToString("N1", culture)).Append(" un.*");
            msg.Append(" | estoque ").Append(estoque.ToString("N1", culture));
            msg.Append(" | ").Append(valorSugestao.ToString("C2", culture));
        }

        // Trim drops the trailing whitespace left by AppendLine when there are no items.
        return msg.ToString().Trim();
    }


    private static string MontarHtmlSugestaoCompras(string nomeAgente, string empresa, List<Dictionary<string, object>> ocorrencias)
    {
        var culture = new CultureInfo("pt-BR");
        var agora = DateTime.Now;
        // The header total sums every row's ValorSugestaoCompra. Missing values count as 0.
        var totalGeral = ocorrencias.Sum(item => DecimalAgente(item, "ValorSugestaoCompra"));
        var linhas = new StringBuilder();

        foreach (var item in ocorrencias)
        {
            // Text taken from the query is HTML-encoded before it is placed in the markup.
            var codigo = WebUtility.HtmlEncode(TextoAgente(item, "Codigo"));
            var descricao = WebUtility.HtmlEncode(TextoAgente(item, "Descricao"));
            linhas.Append("<tr>")
                .Append("<td style='padding:12px;border-bottom:1px solid #e5e7eb'><strong>").Append(descricao).Append("</strong><br><span style='color:#64748b;font-size:12px'>").Append(codigo).Append("</span></td>")
                .Append("<td style='padding:12px;text-align:right;border-bottom:1px solid #e5e7eb'>").Append(DecimalAgente(item, "EstoqueAtual").ToString("N1", culture)).Append("</td>")
                .Append("<td style='padding:12px;text-align:right;border-bottom:1px solid #e5e7eb'>").Append(DecimalAgente(item, "QtdCompraAberto").ToString("N1", culture)).Append("</td>")
                .Append("<td style='padding:12px;text-align:right;border-bottom:1px solid #e5e7eb'>").Append(DecimalAgente(item, "CoberturaDias").ToString("N1", culture)).Append(" dias</td>")
                .Append("<td style='padding:12px;text-align:right;border-bottom:1px solid #e5e7eb;color:#b45309'><strong>").Append(DecimalAgente(item, "SugestaoCompra").ToString("N1", culture)).Append("</strong></td>")
                .Append("<td style='padding:12px;text-align:right;border-bottom:1px solid #e5e7eb;color:#dc2626'><strong>").Append(DecimalAgente(item, "ValorSugestaoCompra").ToString("C2", culture)).Append("</strong></td>")
                .Append("</tr>");
        }
        return "<div style='margin:0;background:#f1f5f9;padding:24px;font-family:Arial,sans-serif;color:#0f172a'>" +
            "<div style='max-width:900px;margin:auto;background:#fff;border-radius:14px;overflow:hidden;border:1px solid #dbe3ea'>" +
            "<div style='background:#455f6b;color:#fff;padding:24px 28px'>" +
            $"<h1 style='margin:0;font-size:24px'>{WebUtility.HtmlEncode(nomeAgente)}</h1>" +
            "<p style='margin:8px 0 0;color:#dbeafe'>Resumo automático de reposição de estoque</p>" +
            $"<p style='margin:12px 0 0;color:#e2e8f0;font-size:13px'><strong>Empresa:</strong> {WebUtility.HtmlEncode(empresa)} &nbsp;&bull;&nbsp; <strong>Executado em:</strong> {agora.ToString("dd/MM/yyyy HH:mm", culture)}</p>" +
            "</div>" +
            "<div style='padding:22px 28px;display:block'>" +
            $"<p style='margin:0 0 6px;color:#64748b'>PRODUTOS A COMPRAR</p><strong style='font-size:28px'>{ocorrencias.Count}</strong>" +
            $"<p style='margin:18px 0 6px;color:#64748b'>VALOR TOTAL ESTIMADO</p><strong style='font-size:25px;color:#dc2626'>{totalGeral.ToString("C2", culture)}</strong>" +
            "</div>" +
            "<div style='padding:0 20px 24px;overflow-x:auto'>" +
            "<table style='width:100%;border-collapse:collapse;font-size:14px'>" +
            "<thead><tr style='background:#f8fafc;color:#475569;text-align:left'><th style='padding:12px'>Produto</th><th style='padding:12px;text-align:right'>Estoque</th><th style='padding:12px;text-align:right'>Compras abertas</th><th style='padding:12px;text-align:right'>Cobertura</th><th style='padding:12px;text-align:right'>Sugestão</th><th style='padding:12px;text-align:right'>Valor</th></tr></thead>" +
            $"<tbody>{linhas}</tbody>" +
            "</table>" +
            "</div>" +
            "</div>" +
            "</div>";
    }

    private static string TextoAgente(Dictionary<string, object> item, string campo)
    {
        // Missing keys and null values both become an empty string, so callers need no null
        // checks.
        return item.TryGetValue(campo, out var valor) ? Convert.ToString(valor)?.Trim() ?? "" : "";
    }

    private static decimal DecimalAgente(Dictionary<string, object> item, string campo)
    {
        // A missing key or null value counts as 0. Values that fail invariant conversion are
        // parsed as pt-BR text, and text that cannot be parsed also yields 0.
        if (!item.TryGetValue(campo, out var valor) || valor == null)
        {
            return 0;
        }

        try
        {
            return Convert.ToDecimal(valor, CultureInfo.InvariantCulture);
        }
        catch
        {
            decimal.TryParse(Convert.ToString(valor), NumberStyles.Any, new CultureInfo("pt-BR"), out var decimalPtBr);
            return decimalPtBr;
        }
    }

    private static string SqlAgente(string valor)
    {

        // Only single quotes are doubled, which suits string literals inside single quotes. A null
        // becomes an empty literal.
        return (valor ?? "").Replace("'", "''");
    }
    private static string PrimeiroCampoAgente(DataRow row, params string[] nomes)
    {
        // Returns the first listed column that exists and has non-blank text, in argument order.
        foreach (var nome in nomes)
        {
            if (row.Table.Columns.Contains(nome))
            {
                var valor = Convert.ToString(row[nome]) ?? "";
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    return valor;
                }
            }
        }

        return "";
    }
    private static string NormalizarBancoAgente(string tipo)
    {
        // Matching is by substring after lowercasing, so "Microsoft SQL Server 2019" maps to
        // "sqlserver". Unknown types pass through lowercased.
        tipo = (tipo ?? "").Trim().ToLowerInvariant();
        if (tipo.Contains("sqlserver") || tipo.Contains("mssql")) return "sqlserver";
        if (tipo.Contains("mysql")) return "mysql";
        if (tipo.Contains("postgres")) return "postgresql";
        if (tipo.Contains("oracle")) return "oracle";
        if (tipo.Contains("firebird")) return "firebird";
        if (tipo.Contains("sqlite")) return "sqlite";
        return tipo;
    }

    private static List<Dictionary<string, object>> CalcularConsultaAgregada(DataTable dt, JObject metadata, string campoRegra = "ValorCalculado")
    {

        var calculo = metadata["calculo"] as JObject ?? new JObject();
        var mapeamento = calculo["mapeamento"] as JObject ?? new JObject();

        var campoData = mapeamento["Data"]?.ToString() ?? "";
        // Principal takes precedence over Valor, and Comparacao over Meta.
        var campoValor = mapeamento["Principal"]?.ToString() ?? mapeamento["Valor"]?.ToString() ?? "";
        var campoMeta = mapeamento["Comparacao"]?.ToString() ?? mapeamento["Meta"]?.ToString() ?? "";
        var campoGrupo = mapeamento["Grupo"]?.ToString() ?? "";
        var operacaoPrincipal = calculo["operacaoPrincipal"]?.ToString() ?? "sum";
        var operacaoComparacao = calculo["operacaoComparacao"]?.ToString() ?? "max";
        // The period is normalised so that "Semana Atual" matches "semana_atual".
        var periodo = (calculo["periodo"]?.ToString() ?? "todos").Trim().ToLowerInvariant().Replace(' ', '_');
        var dataInicial = calculo["dataInicial"]?.ToString() ?? "";
        var dataFinal = calculo["dataFinal"]?.ToString() ?? "";
        var granularidade = calculo["granularidade"]?.ToString()?.Trim().ToLowerInvariant() ?? "";
        var formatoValor = calculo["formatoValor"]?.ToString()?.Trim().ToLowerInvariant() ?? "";
        var ordem = calculo["ordem"]?.ToString()?.Trim().ToLowerInvariant() ?? "";
        // The limit is clamped to 0..100, and 0 means no limit.
        var limiteResultados = Math.Clamp(calculo["limiteResultados"]?.Value<int?>() ?? 0, 0, 100);
        var consolidarOutros = calculo["consolidarOutros"]?.Value<bool?>() ?? false;
        var percentualDoTotal = calculo["percentualDoTotal"]?.Value<bool?>() ?? false;

        // A start date is truncated to midnight. A missing or unparseable date leaves the bound
        // null.
        DateTime? dataInicialConfigurada = DateTime.TryParse(dataInicial, out var d1) ? d1.Date : null;
        // An end date covers its whole day: a dataFinal of 10/03 becomes 10/03 23:59:59.9999999,
        // so rows stamped later that day still pass the range check.
        DateTime? dataFinalConfigurada = DateTime.TryParse(dataFinal, out var d2) ? d2.Date.AddDays(1).AddTicks(-1) : null;
        // A date column is needed only when a named period or an explicit date bound is
        // configured. Otherwise rows are never filtered by date.
        var exigirDataComerial = periodo != "todos" || dataInicialConfigurada.HasValue || dataFinalConfigurada.HasValue;
        if (exigirDataComerial && (string.IsNullOrWhiteSpace(campoData) || !dt.Columns.Contains(campoData)))
        {
            // Columns named exactly "data" or "date" are tried first, then names containing a
            // date-like word, then the rest. A column is kept only if it is typed DateTime or has
            // such a name. The first one whose value in the first row parses as a date wins, and
            // an empty string disables date filtering.
            campoData = dt.Columns.Cast<DataColumn>()
                .OrderBy(coluna => Regex.IsMatch(coluna.ColumnName, "^(data|date)$", RegexOptions.IgnoreCase) ? 0 :
                                  Regex.IsMatch(coluna.ColumnName, "(data|date|emissao|movimento|competencia|periodo)", RegexOptions.IgnoreCase) ? 1 : 2)
                .Where(coluna => coluna.DataType == typeof(DateTime) || Regex.IsMatch(coluna.ColumnName, "(data|date|emissao|movimento|competencia|periodo)", RegexOptions.IgnoreCase))
                .Select(coluna => coluna.ColumnName)
                .FirstOrDefault(nome => TentarDataAgenteQuery(dt.Rows[0][nome], out _)) ?? "";
        }

        IEnumerable<DataRow> linhas = dt.Rows.Cast<DataRow>();

        var filtros = calculo["filtros"] as JArray ?? new JArray();
        foreach (var jf in filtros.OfType<JObject>())
        {
            var campoFiltro = jf["Campo"]?.ToString() ?? jf["campo"]?.ToString() ?? "";
            // The operator name is lowercased here, while the comparer matches symbols and
            // "contains".
            var operadorFiltro = (jf["Operador"]?.ToString() ?? jf["operador"]?.ToString() ?? "eq").Trim().ToLowerInvariant();
            var valorFiltro = jf["Valor"]?.ToString() ?? jf["valor"]?.ToString() ?? "";
            // A filter naming a missing column is skipped rather than failing.
            if (string.IsNullOrWhiteSpace(campoFiltro) || !dt.Columns.Contains(campoFiltro)) continue;
            linhas = linhas.Where(linha => CompararAgenteQuery(linha[campoFiltro], operadorFiltro, valorFiltro));
        }
        var agora = DateTime.Now;
        // Weeks start on Monday: DayOfWeek counts Sunday as 0, so (day + 6) % 7 gives days since
        // Monday. On Sunday 9/3 that is 6, giving Monday 3/3.
        var inicioSemanaAtual = agora.Date.AddDays(-(((int)agora.DayOfWeek + 6) % 7));
        var inicioSemanaAnterior = inicioSemanaAtual.AddDays(-7);
        if (!string.IsNullOrWhiteSpace(campoData) && dt.Columns.Contains(campoData))
        {
            // Filters are chained lazily on the same sequence and applied together when linhas is
            // enumerated. A row whose date value cannot be parsed is dropped here.
            linhas = linhas.Where(linha =>
            {
                if (!TentarDataAgenteQuery(linha[campoData], out var data))
                    return false;

                var dentroCompativeis =
                    (periodo == "semana_atual" && data.Date >= inicioSemanaAtual && data.Date <= agora.Date) ||
                    (periodo == "semana_anterior" && data.Date >= inicioSemanaAnterior && data.Date < inicioSemanaAtual) ||
                    (periodo == "mes_atual" && data.Year == agora.Year && data.Month == agora.Month);

                // The configured range applies only when both bounds are present. With one bound
                // alone, every date passes this check.
                var dentroConfiguradas =
                    !dataInicialConfigurada.HasValue ||
                    !dataFinalConfigurada.HasValue ||
                    (data >= dataInicialConfigurada.Value && data <= dataFinalConfigurada.Value);

                return dentroCompativeis && dentroConfiguradas;
            });
        }

        // With no group field and no granularity, raw rows are returned as they are. They are
        // sorted and capped by the rule column, and no aggregation takes place.
        if (string.IsNullOrWhiteSpace(campoGrupo) && string.IsNullOrWhiteSpace(granularidade) && dt.Columns.Contains(campoRegra))
        {
            // The rule column must convert to decimal on every row when ordering is requested;
            // otherwise the conversion throws.
            if (ordem == "asc") linhas = linhas.OrderBy(linha => Convert.ToDecimal(linha[campoRegra], CultureInfo.InvariantCulture));
            else if (ordem == "desc") linhas = linhas.OrderByDescending(linha => Convert.ToDecimal(linha[campoRegra], CultureInfo.InvariantCulture));
            if (limiteResultados > 0) linhas = linhas.Take(limiteResultados);
            return linhas.Select(LinhaAgenteQueryParaDictionary).ToList();
        }
        // Rows are materialised once here so that grouping does not re-run the chained filters.
        var linhasFiltradas = linhas.ToList();
        var grupos = (!string.IsNullOrWhiteSpace(campoGrupo) && dt.Columns.Contains(campoGrupo))
            ? linhasFiltradas.GroupBy(linha => Convert.ToString(linha[campoGrupo])?.Trim() ?? "(vazio)", StringComparer.OrdinalIgnoreCase)
            : (!string.IsNullOrWhiteSpace(granularidade))
                ? linhasFiltradas.GroupBy(linha => CalcularGrupoAgente(linha[campoData], linha[campoGrupo], granularidade), StringComparer.OrdinalIgnoreCase)
                : linhasFiltradas.GroupBy(_ => "Total");

        // Ranking and totals read ValorCalculado. A missing or non-numeric value counts as 0, so
        // it sorts low instead of throwing.
        decimal ValorOrdenacao(Dictionary<string, object> item)
        {
            try { return Convert.ToDecimal(item["ValorCalculado"], CultureInfo.InvariantCulture); }
            catch { return 0m; }
        }

        var resultados = grupos
            .Select(grupo => CalcularRegraAgente(
                grupo.ToList(),
                campoValor,
                campoMeta,
                operacaoPrincipal,
                operacaoComparacao,
                periodo,
                metadata,
                grupo.Key,
                formatoValor
            ))
            .ToList();

        if (ordem == "asc") resultados = resultados.OrderBy(ValorOrdenacao).ToList();
        else if (ordem == "desc") resultados = resultados.OrderByDescending(ValorOrdenacao).ToList();

        // Groups beyond the limit are cut after ordering, so "top N" depends on ordem. With no
        // order, the first N groups in encounter order are kept.
        if (limiteResultados > 0 && resultados.Count > limiteResultados)
        {
            var excedentes = resultados.Skip(limiteResultados).ToList();
            resultados = resultados.Take(limiteResultados).ToList();
            // The "Outros" row sums the excluded groups' values and record counts. It carries no
            // goal, so its goal and percentage are zero. This row is appended after the cut, so
            // the list can hold limite + 1 entries.
            if (consolidarOutros)
            {
                var totalOutros = excedentes.Sum(ValorOrdenacao);
                var usarValorFormatado = TentarFormatarValorAgente(totalOutros, formatoValor, out var valorFormatado);
                if (!usarValorFormatado)
                {
                    // When the configured format cannot be applied, the pt-BR default decimal text
                    // is used.
                    valorFormatado = totalOutros.ToString(CultureInfo.GetCultureInfo("pt-BR"));
                }
                resultados.Add(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["ValorCalculado"] = totalOutros,
                    ["ValorFormatado"] = valorFormatado,
                    ["UsarValorFormatado"] = usarValorFormatado,
                    ["MetaCalculada"] = 0m,
                    ["PercentualMeta"] = 0m,
                    ["Grupo"] = "Outros",
                    ["CampoPrincipal"] = campoValor,
                    ["OperacaoPrincipal"] = operacaoPrincipal,
                    ["CampoComparacao"] = campoMeta,
                    ["OperacaoComparacao"] = operacaoComparacao,
                    ["QuantidadeRegistros"] = excedentes.Sum(x => Convert.ToInt32(x["QuantidadeRegistros"], CultureInfo.InvariantCulture)),
                    ["Periodo"] = periodo,
                    ["Objetivo"] = metadata["objetivo"]?.ToString() ?? ""
                });
            }
        }

        // Percentages are taken over the returned rows, including "Outros" if present. Excluded
        // groups that were not consolidated do not count toward the total. For example, values 30
        // and 10 become 75,00% and 25,00%. The raw value is kept in ValorOriginal. A zero total
        // gives 0 for every row, avoiding division by zero.
        if (percentualDoTotal)
        {
            var total = resultados.Sum(ValorOrdenacao);
            foreach (var item in resultados)
            {
                var percentual = total == 0 ? 0m : ValorOrdenacao(item) / total * 100m;
                item["ValorOriginal"] = item["ValorCalculado"];
                item["ValorCalculado"] = percentual;
                item["ValorFormatado"] = percentual.ToString("N2", new CultureInfo("pt-BR")) + "%";
                item["UsarValorFormatado"] = true;
            }
        }

        return resultados;
    }

    private static List<Dictionary<string, object>> CalcularSugestoesComprasAgenteQuery(DataTable dt, JObject metadata)
    {

        // Unlike the aggregate path, missing configuration here is a hard error. The message is
        // shown to the user who runs the agent.
        if (!(metadata["calculo"] is JObject calculo))
        {
            throw new Exception("A configuração do cálculo da Sugestão de Compras não foi encontrada.");
        }

        if (!(calculo["mapeamento"] is JObject mapeamento))
        {
            throw new Exception("O mapeamento da Sugestão de Compras não foi encontrado.");
        }

        var parametros = calculo["parametros"] as JObject ?? new JObject();

        var campoCodigo = mapeamento["Codigo"]?.ToString() ?? "";
        var campoDescricao = mapeamento["Descricao"]?.ToString() ?? "";
        var campoData = mapeamento["DataVenda"]?.ToString() ?? "";

        if (string.IsNullOrWhiteSpace(campoDescricao) || !dt.Columns.Contains(campoDescricao))
        {
            throw new Exception("O campo Descrição do produto não está disponível na query.");
        }

        if (string.IsNullOrWhiteSpace(campoData) || !dt.Columns.Contains(campoData))
        {
            throw new Exception("Vincule o campo Data da venda no Wizard antes de executar o agente agendado.");
        }

        // Invalid or non-positive parameters fall back to 180 sales days and 30 desired days.
        var periodoVendas = int.TryParse(parametros["periodoVendasDias"]?.ToString(), out var periodo) && periodo > 0
            ? periodo
            : 180;

        var diasPadrao = TentarDecimalAgente(parametros["diasDesejadosPadrao"]?.ToString() ?? "", out var dias) && dias > 0
            ? dias
            : 30m;

        var hoje = DateTime.Today;
        // The sales window has periodoVendas whole days ending today. For 180 days it starts 179
        // days before today. dataFinal is tomorrow at midnight, which serves as an exclusive upper
        // bound.
        var dataInicial = hoje.AddDays(-(periodoVendas - 1));
        var dataFinal = hoje.AddDays(1);

        var linhas = dt.Rows.Cast<DataRow>().ToList();

        // A product is keyed by code plus description, ignoring case. When the code is blank, it
        // is keyed by description alone, so rows without codes merge by name.
        var grupos = linhas.GroupBy(
            row =>
            {
                var codigo = Convert.ToString(row[campoCodigo])?.Trim() ?? "";
                var descricao = Convert.ToString(row[campoDescricao])?.Trim() ?? "";

                return string.IsNullOrWhiteSpace(codigo)
                    ? descricao
                    : codigo + "|" + descricao;
            },
            StringComparer.OrdinalIgnoreCase);

        return grupos
            .Select(grupo => CalcularLinhaSugestaoCompras(
                plano: null,
                itemBase: null,
                parametros: parametros,
                dt: dt,
                mapeamento: mapeamento,
                grupo: grupo.ToList(),
                diasPadraoPlano: diasPadrao,
                dataInicial: dataInicial,
                dataFinal: dataFinal,
                dataFiltroVendas: null
            ))
            .ToList();
    }
    private static Dictionary<string, object> LinhaAgenteQueryParaDictionary(DataRow row)
    {
        var item = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        foreach (DataColumn coluna in row.Table.Columns)
        {
            // DBNull is turned into null so that dictionary consumers see ordinary nulls. Keys
            // ignore case, like the other result rows.
            item[coluna.ColumnName] = row[coluna] == DBNull.Value ? null : row[coluna];
        }

        return item;
    }

    private static bool TentarDataAgenteQuery(object valor, out DateTime data)
    {
        // DateTime values are used as they are. Text is tried as pt-BR (dd/MM) first, then
        // invariant, so "03/04/2024" reads as 3 April.
        if (valor is DateTime dt)
        {
            data = dt;
            return true;
        }

        var texto = Convert.ToString(valor)?.Trim() ?? "";
        return DateTime.TryParse(texto, new CultureInfo("pt-BR"), DateTimeStyles.None, out data) ||
               DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out data);
    }

    private static bool CompararAgenteQuery(object esquerda, string operador, object direita)
    {
        operador = (operador ?? "=").Trim();
        var textoEsquerdo = Convert.ToString(esquerda)?.Trim() ?? "";
        var textoDireito = Convert.ToString(direita)?.Trim() ?? "";

        // "contains" is a case-insensitive substring test. An empty right side matches every row.
        if (string.Equals(operador, "contains", StringComparison.OrdinalIgnoreCase))
            return textoEsquerdo.Contains(textoDireito, StringComparison.OrdinalIgnoreCase);

        var numerosEsquerdo = TentarDecimalAgente(textoEsquerdo, out var numeroEsquerdo);
        var numerosDireito = TentarDecimalAgente(textoDireito, out var numeroDireito);
        // When both sides parse as numbers, they are compared numerically, so "10" > "9".
        // Otherwise they are compared as case-insensitive text. An unknown operator always yields
        // false.
        if (numerosEsquerdo && numerosDireito)
        {
            return operador switch
            {
                ">" => numeroEsquerdo > numeroDireito,
                ">=" => numeroEsquerdo >= numeroDireito,
                "<" => numeroEsquerdo < numeroDireito,
                "<=" => numeroEsquerdo <= numeroDireito,
                "!=" => numeroEsquerdo != numeroDireito,
                "=" => numeroEsquerdo == numeroDireito,
                _ => false
            };
        }

        var comparacao = string.Compare(textoEsquerdo, textoDireito, StringComparison.OrdinalIgnoreCase);
        return operador switch
        {
            ">" => comparacao > 0,
            ">=" => comparacao >= 0,
            "<" => comparacao < 0,
            "<=" => comparacao <= 0,
            "!=" => comparacao != 0,
            "=" => comparacao == 0,
            _ => false
        };
    }
}
