/*
 * Runs query-based agents for the dashboard notification job and formats their results. Two entry
 * points set the job's shared fields and hand off to ExecutarAgenteQueryHangfire. The remaining
 * static helpers turn a query's DataTable plus a JSON metadata object into lists of dictionaries.
 * CalcularConsultaAgregada filters rows by configured filters and period, then groups them by a
 * column, by a date granularity or into one total, and reduces each group through
 * CalcularRegraAgente and AplicarOperacaoAgente. CalcularSugestoesComprasAgenteQuery groups rows
 * by product for CalcularLinhaSugestaoCompras, and the two Montar methods render rows carrying the
 * keys that method writes. Dates, numbers and comparisons are all read through shared helpers, so
 * a change there affects filters, grouping and calculations alike.
 */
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

    /// <summary>
    /// Runs one agent immediately from a dashboard. The fields gempresa, gmodulo, gcomp and gdashId
    /// are instance state assigned before the run, and every call overwrites them.
    /// ExecutarAgenteQueryHangfire receives the agent id as text and the component "AGENTE_QUERY".
    /// It also receives login twice: as the login and as the last argument.
    /// </summary>
    public List<MetaNotificacaoResultado> ExecutarAgenteQueryAgora(string dashboardId, string empresa, string modulo, string login, long agenteId, string canal)
    {
        gempresa = empresa;
        gmodulo = modulo;
        gcomp = "AGENTE_QUERY";

        gdashId = dashboardId;
        return ExecutarAgenteQueryHangfire(empresa, modulo, dashboardId, "AGENTE_QUERY", login, agenteId.ToString(), canal, login);
    }

    /// <summary>
    /// Scheduled variant of the run above. There is no dashboard or module, so both are stored and
    /// passed as empty strings. The channel and the last argument are null where the immediate run
    /// passes canal and login.
    /// </summary>
    public List<MetaNotificacaoResultado> ExecutarAgenteQueryAgendado(string empresa, string login, long agenteId)
    {
        gempresa = empresa;
        gmodulo = "";
        gcomp = "AGENTE_QUERY";

        gdashId = "";
        return ExecutarAgenteQueryHangfire(empresa, "", "", "AGENTE_QUERY", login, agenteId.ToString(), null, null);
    }

    /// <summary>
    /// Builds the chat text for purchase suggestions. A header gives the agent name between
    /// asterisks (bold in the chat format), the company, the run time and the item count, followed
    /// by one bullet per item. The header ends with AppendLine and each bullet starts with "\n", so
    /// a blank line separates header and list. Numbers use pt-BR: a suggestion of 12.5 prints as
    /// "12,5 un." and a value of 1234.5 as "R$ 1.234,50".
    /// </summary>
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
            var descricao = TextoAgente(item, "Descricao");
            // An item without a description shows its code instead; when both are blank the bullet
            // label is empty.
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

        return msg.ToString().Trim();
    }


    /// <summary>
    /// Builds the HTML summary: a header with the agent name, company and run time, then two totals
    /// (item count and summed suggested value), then a table with one row per item. Every text
    /// taken from the items or arguments goes through WebUtility.HtmlEncode before it enters the
    /// markup. Quantities show one decimal and values show as currency, both in pt-BR, and all
    /// styles are inline on each element.
    /// </summary>
    private static string MontarHtmlSugestaoCompras(string nomeAgente, string empresa, List<Dictionary<string, object>> ocorrencias)
    {
        var culture = new CultureInfo("pt-BR");
        var agora = DateTime.Now;
        // The total sums the same per-item values shown in the last table column, so both always
        // agree; an item without the key adds 0.
        var totalGeral = ocorrencias.Sum(item => DecimalAgente(item, "ValorSugestaoCompra"));
        var linhas = new StringBuilder();

        foreach (var item in ocorrencias)
        {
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

    /// <summary>
    /// Returns the field's text, trimmed; a missing key or a null value gives "".
    /// </summary>
    private static string TextoAgente(Dictionary<string, object> item, string campo)
    {
        return item.TryGetValue(campo, out var valor) ? Convert.ToString(valor)?.Trim() ?? "" : "";
    }

    /// <summary>
    /// Returns the field as a number; a missing key or null gives 0. Convert.ToDecimal with the
    /// invariant culture handles numeric values and texts like "1234.56". A text it rejects, such
    /// as "1.234,56", is then read with pt-BR, giving 1234.56. Text that neither culture reads
    /// gives 0, the value TryParse leaves on failure.
    /// </summary>
    private static decimal DecimalAgente(Dictionary<string, object> item, string campo)
    {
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

    /// <summary>
    /// Doubles each single quote for embedding in SQL text, so d'agua becomes d''agua; null becomes
    /// "".
    /// </summary>
    private static string SqlAgente(string valor)
    {

        return (valor ?? "").Replace("'", "''");
    }
    /// <summary>
    /// Returns the value of the first listed column that exists in the row's table and holds
    /// non-blank text, checking names in the order given. DBNull reads as "" and is therefore
    /// skipped. The value is not trimmed, and no match gives "".
    /// </summary>
    private static string PrimeiroCampoAgente(DataRow row, params string[] nomes)
    {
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
    /// <summary>
    /// Maps a database type name to one canonical key by substring, after trimming and
    /// lower-casing, and checks in the order shown. For example, "Microsoft SQLServer" gives
    /// "sqlserver" and "PostgreSQL" gives "postgresql". A name matching none comes back trimmed and
    /// lower-cased, and null gives "".
    /// </summary>
    private static string NormalizarBancoAgente(string tipo)
    {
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
        // When both keys exist, Principal wins over Valor and Comparacao wins over Meta.
        var campoValor = mapeamento["Principal"]?.ToString() ?? mapeamento["Valor"]?.ToString() ?? "";
        var campoMeta = mapeamento["Comparacao"]?.ToString() ?? mapeamento["Meta"]?.ToString() ?? "";
        var campoGrupo = mapeamento["Grupo"]?.ToString() ?? "";
        var operacaoPrincipal = calculo["operacaoPrincipal"]?.ToString() ?? "sum";
        var operacaoComparacao = calculo["operacaoComparacao"]?.ToString() ?? "max";
        // The period name is normalized, so "Mes Atual" becomes "mes_atual", the form the period
        // checks below compare against.
        var periodo = (calculo["periodo"]?.ToString() ?? "todos").Trim().ToLowerInvariant().Replace(' ', '_');
        var dataInicial = calculo["dataInicial"]?.ToString() ?? "";
        var dataFinal = calculo["dataFinal"]?.ToString() ?? "";
        var granularidade = calculo["granularidade"]?.ToString()?.Trim().ToLowerInvariant() ?? "";
        var formatoValor = calculo["formatoValor"]?.ToString()?.Trim().ToLowerInvariant() ?? "";
        var ordem = calculo["ordem"]?.ToString()?.Trim().ToLowerInvariant() ?? "";
        // The limit is clamped to 0–100, so 250 becomes 100 and -5 becomes 0; 0 means no limit.
        var limiteResultados = Math.Clamp(calculo["limiteResultados"]?.Value<int?>() ?? 0, 0, 100);
        var consolidarOutros = calculo["consolidarOutros"]?.Value<bool?>() ?? false;
        var percentualDoTotal = calculo["percentualDoTotal"]?.Value<bool?>() ?? false;

        // Configured dates span whole days: the start is taken at midnight and the end at the last
        // tick of its day, so rows on the final day are kept. A text that does not parse leaves
        // that bound unset.
        DateTime? dataInicialConfigurada = DateTime.TryParse(dataInicial, out var d1) ? d1.Date : null;
        DateTime? dataFinalConfigurada = DateTime.TryParse(dataFinal, out var d2) ? d2.Date.AddDays(1).AddTicks(-1) : null;
        // When a period or a date is configured but the mapped date column is absent, a column is
        // picked instead. Candidates are DateTime columns or columns with a date-like name; exact
        // "data" or "date" names come first, then other date-like names, and ties keep column
        // order. The first candidate whose first row reads as a date wins. An empty table or no
        // candidate leaves campoData "", and then no period filter runs at all.
        var exigirDataComerial = periodo != "todos" || dataInicialConfigurada.HasValue || dataFinalConfigurada.HasValue;
        if (exigirDataComerial && (string.IsNullOrWhiteSpace(campoData) || !dt.Columns.Contains(campoData)))
        {
            campoData = dt.Columns.Cast<DataColumn>()
                .OrderBy(coluna => Regex.IsMatch(coluna.ColumnName, "^(data|date)$", RegexOptions.IgnoreCase) ? 0 :
                                  Regex.IsMatch(coluna.ColumnName, "(data|date|emissao|movimento|competencia|periodo)", RegexOptions.IgnoreCase) ? 1 : 2)
                .Where(coluna => coluna.DataType == typeof(DateTime) || Regex.IsMatch(coluna.ColumnName, "(data|date|emissao|movimento|competencia|periodo)", RegexOptions.IgnoreCase))
                .Select(coluna => coluna.ColumnName)
                .FirstOrDefault(nome => dt.Rows.Count > 0 && TentarDataAgenteQuery(dt.Rows[0][nome], out _)) ?? "";
        }

        IEnumerable<DataRow> linhas = dt.Rows.Cast<DataRow>();

        // Each filter object adds one more Where, so every filter must hold; keys are read in
        // either capitalization. A filter with an empty or unknown column is ignored. The Where
        // calls are deferred, so rows are only tested when linhas is enumerated further down.
        var filtros = calculo["filtros"] as JArray ?? new JArray();
        foreach (var jf in filtros.OfType<JObject>())
        {
            var campoFiltro = jf["Campo"]?.ToString() ?? jf["campo"]?.ToString() ?? "";
            var operadorFiltro = (jf["Operador"]?.ToString() ?? jf["operador"]?.ToString() ?? "eq").Trim().ToLowerInvariant();
            var valorFiltro = jf["Valor"]?.ToString() ?? jf["valor"]?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(campoFiltro) || !dt.Columns.Contains(campoFiltro)) continue;
            linhas = linhas.Where(linha => CompararAgenteQuery(linha[campoFiltro], operadorFiltro, valorFiltro));
        }
        var agora = DateTime.Now;
        // Weeks start on Monday. DayOfWeek counts Sunday as 0, so (d + 6) % 7 is the number of
        // days back to Monday: 2 for Wednesday and 6 for Sunday.
        var inicioSemanaAtual = agora.Date.AddDays(-(((int)agora.DayOfWeek + 6) % 7));
        var inicioSemanaAnterior = inicioSemanaAtual.AddDays(-7);
        if (!string.IsNullOrWhiteSpace(campoData) && dt.Columns.Contains(campoData))
        {
            linhas = linhas.Where(linha =>
            {
                if (!TentarDataAgenteQuery(linha[campoData], out var data))
                    return false;

                // Named periods are calendar ranges relative to the current time; a period name
                // not listed here matches no row.
                var dentroCompativeis = periodo == "todos" ||
                    (periodo == "hoje" && data.Date == agora.Date) ||
                    (periodo == "ontem" && data.Date == agora.Date.AddDays(-1)) ||
                    (periodo == "mes_anterior" && data.Year == agora.AddMonths(-1).Year && data.Month == agora.AddMonths(-1).Month) ||
                    (periodo == "ano_atual" && data.Year == agora.Year) ||
                    (periodo == "ano_anterior" && data.Year == agora.Year - 1) ||
                    (periodo == "semana_atual" && data.Date >= inicioSemanaAtual && data.Date <= agora.Date) ||
                    (periodo == "semana_anterior" && data.Date >= inicioSemanaAnterior && data.Date < inicioSemanaAtual) ||
                    (periodo == "mes_atual" && data.Year == agora.Year && data.Month == agora.Month);

                // The configured range is checked only when both dates parsed; with only one of
                // them set, every dated row passes this part.
                var dentroConfiguradas =
                    !dataInicialConfigurada.HasValue ||
                    !dataFinalConfigurada.HasValue ||
                    (data >= dataInicialConfigurada.Value && data <= dataFinalConfigurada.Value);

                return dentroCompativeis && dentroConfiguradas;
            });
        }

        // With no group column, no granularity and a column named campoRegra in the table, rows
        // come back unaggregated as dictionaries. They are only ordered by that column and cut to
        // the limit; this path produces no "Outros" row and no percentage.
        if (string.IsNullOrWhiteSpace(campoGrupo) && string.IsNullOrWhiteSpace(granularidade) && dt.Columns.Contains(campoRegra))
        {
            if (ordem == "asc") linhas = linhas.OrderBy(linha => Convert.ToDecimal(linha[campoRegra], CultureInfo.InvariantCulture));
            else if (ordem == "desc") linhas = linhas.OrderByDescending(linha => Convert.ToDecimal(linha[campoRegra], CultureInfo.InvariantCulture));
            if (limiteResultados > 0) linhas = linhas.Take(limiteResultados);
            return linhas.Select(LinhaAgenteQueryParaDictionary).ToList();
        }
        // The rows are materialized once here, so the deferred filters above run a single time
        // before grouping.
        var linhasFiltradas = linhas.ToList();
        // The grouping rule is a present group column first (keys trimmed and compared ignoring
        // case), else the date granularity through CalcularGrupoAgente, else one group "Total". In
        // the granularity branch campoGrupo is empty or not a column, so CalcularGrupoAgente never
        // gets a group value. Rows whose date does not read therefore fall into "(sem data)".
        var grupos = (!string.IsNullOrWhiteSpace(campoGrupo) && dt.Columns.Contains(campoGrupo))
            ? linhasFiltradas.GroupBy(linha => Convert.ToString(linha[campoGrupo])?.Trim() ?? "(vazio)", StringComparer.OrdinalIgnoreCase)
            : (!string.IsNullOrWhiteSpace(granularidade))
                ? linhasFiltradas.GroupBy(linha => CalcularGrupoAgente(dt.Columns.Contains(campoData) ? linha[campoData] : null, dt.Columns.Contains(campoGrupo) ? linha[campoGrupo] : null, granularidade), StringComparer.OrdinalIgnoreCase)
                : linhasFiltradas.GroupBy(_ => "Total");

        // The sort key of a result is its ValorCalculado as a decimal, with 0 for anything that
        // does not convert. The same key feeds the "Outros" sum and the percentage total.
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

        // Ordering happens before the limit, so the kept groups are the highest or lowest ones.
        // Without "ordem", groups keep the order in which their keys first appeared.
        if (ordem == "asc") resultados = resultados.OrderBy(ValorOrdenacao).ToList();
        else if (ordem == "desc") resultados = resultados.OrderByDescending(ValorOrdenacao).ToList();

        // Groups past the limit are dropped, or merged into one extra "Outros" row when
        // consolidarOutros is set. For example, limit 3 with descending values 50, 40, 30, 20, 10
        // keeps three groups and adds "Outros" with 30 plus the summed record count. That row has
        // goal and percentage 0, and the result then holds limit + 1 rows.
        if (limiteResultados > 0 && resultados.Count > limiteResultados)
        {
            var excedentes = resultados.Skip(limiteResultados).ToList();
            resultados = resultados.Take(limiteResultados).ToList();
            if (consolidarOutros)
            {
                var totalOutros = excedentes.Sum(ValorOrdenacao);
                var usarValorFormatado = TentarFormatarValorAgente(totalOutros, formatoValor, out var valorFormatado);
                if (!usarValorFormatado)
                {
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

        // Turns each value into its share of the sum over all rows, including the "Outros" row,
        // and keeps the raw value in ValorOriginal. Values 50, 30 and 20 become 50,00%, 30,00% and
        // 20,00%. A zero total gives 0% for every row.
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

    /// <summary>
    /// Computes the purchase suggestion per product. It throws when calculo, mapeamento, the
    /// description column or the sale-date column is missing; the code column is optional. When a
    /// parameter is absent, not a number or not positive, the defaults are a 180-day sales window
    /// and 30 desired days.
    /// </summary>
    private static List<Dictionary<string, object>> CalcularSugestoesComprasAgenteQuery(DataTable dt, JObject metadata)
    {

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

        var periodoVendas = int.TryParse(parametros["periodoVendasDias"]?.ToString(), out var periodo) && periodo > 0
            ? periodo
            : 180;

        var diasPadrao = TentarDecimalAgente(parametros["diasDesejadosPadrao"]?.ToString() ?? "", out var dias) && dias > 0
            ? dias
            : 30m;

        // The window covers periodoVendas days ending today. With 180 it starts 179 days back, and
        // dataFinal is tomorrow at midnight, an exclusive bound, so today's sales count.
        var hoje = DateTime.Today;
        var dataInicial = hoje.AddDays(-(periodoVendas - 1));
        var dataFinal = hoje.AddDays(1);

        var linhas = dt.Rows.Cast<DataRow>().ToList();

        // Rows of one product share code and description, compared ignoring case. Without a code
        // column, or with a blank code, the description alone is the key, so same-named products
        // without a code merge.
        var grupos = linhas.GroupBy(
            row =>
            {
                var codigo = dt.Columns.Contains(campoCodigo) ? Convert.ToString(row[campoCodigo])?.Trim() ?? "" : "";
                var descricao = Convert.ToString(row[campoDescricao])?.Trim() ?? "";

                return string.IsNullOrWhiteSpace(codigo)
                    ? descricao
                    : codigo + "|" + descricao;
            },
            StringComparer.OrdinalIgnoreCase);

        // Each product is computed without a plan, base item or sales-start filter, so it uses the
        // default desired days unless its own rows give them.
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
    /// <summary>
    /// Copies every column of the row into a case-insensitive dictionary, turning DBNull into null.
    /// </summary>
    private static Dictionary<string, object> LinhaAgenteQueryParaDictionary(DataRow row)
    {
        var item = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        foreach (DataColumn coluna in row.Table.Columns)
        {
            item[coluna.ColumnName] = row[coluna] == DBNull.Value ? null : row[coluna];
        }

        return item;
    }

    /// <summary>
    /// DateTime values pass as they are. Text is tried day-first in pt-BR before the invariant
    /// culture, so 03/04 reads as the 3rd of April. Null or blank text fails and leaves data at its
    /// default.
    /// </summary>
    private static bool TentarDataAgenteQuery(object valor, out DateTime data)
    {
        if (valor is DateTime dt)
        {
            data = dt;
            return true;
        }

        var texto = Convert.ToString(valor)?.Trim() ?? "";
        return DateTime.TryParse(texto, new CultureInfo("pt-BR"), DateTimeStyles.None, out data) ||
               DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out data);
    }

    /// <summary>
    /// Compares a cell with a filter value. "contains" is a case-insensitive substring test. For
    /// other operators, both sides are compared as numbers when both read as numbers, else as text
    /// ignoring case; so "10" &gt; "9" is true here, though as text it would be false. A null
    /// operator counts as "=", and an operator not listed returns false, which filters the row out.
    /// </summary>
    private static bool CompararAgenteQuery(object esquerda, string operador, object direita)
    {
        operador = (operador ?? "=").Trim();
        var textoEsquerdo = Convert.ToString(esquerda)?.Trim() ?? "";
        var textoDireito = Convert.ToString(direita)?.Trim() ?? "";

        if (string.Equals(operador, "contains", StringComparison.OrdinalIgnoreCase))
            return textoEsquerdo.Contains(textoDireito, StringComparison.OrdinalIgnoreCase);

        var numerosEsquerdo = TentarDecimalAgente(textoEsquerdo, out var numeroEsquerdo);
        var numerosDireito = TentarDecimalAgente(textoDireito, out var numeroDireito);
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

    // Key of a row's group when results are split by a date granularity (the values the agent
    // wizard allows: year, quarter, month, week, day, hour; "none" or an unknown one gives a single
    // "Total" group). Keys sort in time order, e.g. "2026-03" for month and "2026-T1" for quarter.
    // A row whose date cannot be read falls in the group of its group-column value, else "(sem data)".
    private static string CalcularGrupoAgente(object valorData, object valorGrupo, string granularidade)
    {
        if (!TentarDataAgenteQuery(valorData, out var data))
        {
            var grupoTexto = valorGrupo == null || valorGrupo == DBNull.Value ? "" : Convert.ToString(valorGrupo)?.Trim() ?? "";
            return string.IsNullOrWhiteSpace(grupoTexto) ? "(sem data)" : grupoTexto;
        }

        switch ((granularidade ?? "").Trim().ToLowerInvariant())
        {
            case "year": case "ano": case "anual":
                return data.ToString("yyyy", CultureInfo.InvariantCulture);
            case "quarter": case "trimestre": case "trimestral":
                // The quarter comes from the month: month 5 gives (4 / 3) + 1 = 2, so the key is
                // the four-digit year followed by "-T2".
                return data.Year.ToString("0000", CultureInfo.InvariantCulture) + "-T" + ((data.Month - 1) / 3 + 1);
            case "month": case "mes": case "mês": case "mensal": case "ano_mes":
                return data.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            case "week": case "semana": case "semanal":
                // Week keys use the ISO year with the ISO week number, so days at the turn of the
                // year can carry the neighbouring year. The week is zero-padded so keys sort
                // correctly as text.
                return ISOWeek.GetYear(data).ToString("0000", CultureInfo.InvariantCulture) + "-S" + ISOWeek.GetWeekOfYear(data).ToString("00", CultureInfo.InvariantCulture);
            case "day": case "dia": case "diario":
                return data.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            case "hour": case "hora":
                // Hour keys keep the hour and set the minutes to 00, so all rows within one hour
                // share a key.
                return data.ToString("yyyy-MM-dd HH:00", CultureInfo.InvariantCulture);
            default:
                return "Total";
        }
    }

    // One result row of an aggregated agent query: the main value of the group (operacaoPrincipal
    // over campoValor) compared with its goal (operacaoComparacao over campoMeta). The keys are the
    // ones the agent messages use (#ValorCalculado#, #ValorFormatado#, #MetaCalculada#,
    // #PercentualMeta#, #Grupo#) and the same as the "Outros" row of CalcularConsultaAgregada.
    private static Dictionary<string, object> CalcularRegraAgente(List<DataRow> linhas, string campoValor, string campoMeta, string operacaoPrincipal, string operacaoComparacao, string periodo, JObject metadata, string grupo, string formatoValor)
    {
        var valor = AplicarOperacaoAgente(linhas, campoValor, operacaoPrincipal);
        // The goal is computed only when campoMeta names a column of the rows' table; otherwise it
        // is 0, which also makes the percentage 0.
        var meta = !string.IsNullOrWhiteSpace(campoMeta) && linhas.Count > 0 && linhas[0].Table.Columns.Contains(campoMeta)
            ? AplicarOperacaoAgente(linhas, campoMeta, operacaoComparacao)
            : 0m;
        // Percentage of the goal reached, always with two decimals (110,00); no goal gives 0.
        var percentual = meta == 0 ? 0m : Math.Round(valor / meta * 100m, 2) + 0.00m;
        // TentarFormatarValorAgente decides whether a format applies. When it does not,
        // ValorFormatado is the plain pt-BR text of the decimal, such as 1234,5, and
        // UsarValorFormatado is false.
        var usarValorFormatado = TentarFormatarValorAgente(valor, formatoValor, out var valorFormatado);
        if (!usarValorFormatado)
        {
            valorFormatado = valor.ToString(CultureInfo.GetCultureInfo("pt-BR"));
        }

        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["ValorCalculado"] = valor,
            ["ValorFormatado"] = valorFormatado,
            ["UsarValorFormatado"] = usarValorFormatado,
            ["MetaCalculada"] = meta,
            ["PercentualMeta"] = percentual,
            ["Grupo"] = grupo,
            ["CampoPrincipal"] = campoValor,
            ["OperacaoPrincipal"] = operacaoPrincipal,
            ["CampoComparacao"] = campoMeta,
            ["OperacaoComparacao"] = operacaoComparacao,
            ["QuantidadeRegistros"] = linhas.Count,
            ["Periodo"] = periodo,
            ["Objetivo"] = metadata?["objetivo"]?.ToString() ?? ""
        };
    }

    // The operations the agent wizard allows: sum, avg, max, min, count, count_distinct, last.
    // Values that are not numbers are left out (count and count_distinct count every row and
    // every distinct text); an unknown operation sums. No values give 0.
    private static decimal AplicarOperacaoAgente(List<DataRow> linhas, string campo, string operacao)
    {
        operacao = (operacao ?? "sum").Trim().ToLowerInvariant();
        var existe = !string.IsNullOrWhiteSpace(campo) && linhas.Count > 0 && linhas[0].Table.Columns.Contains(campo);
        // count is checked before the field test, so it returns the row count even when the field
        // is missing. For example, cells 10, "abc", 5 give count 3, sum 15, avg 7,5, max 10 and
        // min 5.
        if (operacao == "count")
            return linhas.Count;
        if (!existe)
            return 0m;
        if (operacao == "count_distinct")
            return linhas.Select(linha => Convert.ToString(linha[campo])?.Trim() ?? "").Distinct(StringComparer.OrdinalIgnoreCase).Count();

        var valores = linhas.Select(linha => ValorDecimalLinhaAgente(linha, campo)).Where(v => v.HasValue).Select(v => v.Value).ToList();
        if (valores.Count == 0)
            return 0m;
        // "last" is the last numeric value in row order, so it depends on how the query sorts its
        // rows; the example above gives 5.
        return operacao switch
        {
            "avg" or "media" or "média" => valores.Average(),
            "max" => valores.Max(),
            "min" => valores.Min(),
            "last" or "ultimo" => valores[valores.Count - 1],
            _ => valores.Sum()
        };
    }

    // A cell as a number: numeric columns as they are, text as TentarDecimalAgente reads it
    // ("1.234,56" or "1234.56"); empty or not a number gives null.
    private static decimal? ValorDecimalLinhaAgente(DataRow linha, string campo)
    {
        if (string.IsNullOrWhiteSpace(campo) || !linha.Table.Columns.Contains(campo))
            return null;
        var valor = linha[campo];
        if (valor == null || valor == DBNull.Value)
            return null;
        if (valor is string texto)
            return TentarDecimalAgente(texto, out var numeroTexto) ? numeroTexto : null;
        // Non-text values go through Convert.ToDecimal; a type it rejects is retried through its
        // invariant text.
        try { return Convert.ToDecimal(valor, CultureInfo.InvariantCulture); }
        catch { return TentarDecimalAgente(Convert.ToString(valor, CultureInfo.InvariantCulture), out var numero) ? numero : null; }
    }

    // One product of the purchase suggestion: the sales of the window [dataInicial, dataFinal)
    // (from dataFiltroVendas when that is later) give the daily consumption; stock plus open
    // purchases over that consumption give the coverage in days; below the desired days (or the
    // minimum quantity) the product is to be bought, and the suggestion covers the desired days
    // plus the lead time. The mapped fields are those of the wizard: QtdVendida, EstoqueAtual,
    // QtdCompraAberto, DiasDesejados, LeadTime, QtdMinima, CustoUnitario. The desired days come from
    // the product's own field, else the plan's "diasDesejados", else diasPadraoPlano. An item
    // already built (itemBase) keeps its other fields.
    private static Dictionary<string, object> CalcularLinhaSugestaoCompras(JObject plano, Dictionary<string, object> itemBase, JObject parametros, DataTable dt, JObject mapeamento, List<DataRow> grupo, decimal diasPadraoPlano, DateTime dataInicial, DateTime dataFinal, DateTime? dataFiltroVendas)
    {
        // Campo gives the mapped column name, or "" when unmapped. Maximo takes the largest
        // numeric value of a field over the product's rows, or 0 when the field is unmapped or
        // holds no numbers. Texto takes the largest non-blank text, ignoring case. Stock, cost and
        // the per-product settings are thus the largest figure among repeated rows, not a sum.
        string Campo(string destino) => mapeamento?[destino]?.ToString() ?? "";
        decimal Maximo(string destino) => grupo.Select(linha => ValorDecimalLinhaAgente(linha, Campo(destino)) ?? 0m).DefaultIfEmpty(0m).Max();
        string Texto(string destino) => dt.Columns.Contains(Campo(destino))
            ? grupo.Select(linha => Convert.ToString(linha[Campo(destino)])?.Trim() ?? "").Where(t => t != "").DefaultIfEmpty("").Max(StringComparer.OrdinalIgnoreCase)
            : "";

        // A copy of itemBase is filled rather than the original, and the fields below overwrite
        // any keys of the same name.
        var registro = itemBase != null
            ? new Dictionary<string, object>(itemBase, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // dataFiltroVendas can only narrow the window: an earlier value is ignored, and a later
        // one starts counting sales at its date.
        var inicioVendas = dataFiltroVendas.HasValue && dataFiltroVendas.Value > dataInicial ? dataFiltroVendas.Value.Date : dataInicial;
        var campoData = Campo("DataVenda");
        // Dates are parsed once into a list aligned by index with grupo, which the indexed Where
        // below relies on. DataVenda must name a column of dt; the caller checks this before
        // calling.
        var datasVenda = grupo.Select(linha => TentarDataAgenteQuery(linha[campoData], out var data) ? (DateTime?)data : null).ToList();
        var qtdVendida = grupo
            .Where((linha, i) => datasVenda[i].HasValue && datasVenda[i].Value >= inicioVendas && datasVenda[i].Value < dataFinal)
            .Sum(linha => ValorDecimalLinhaAgente(linha, Campo("QtdVendida")) ?? 0m);
        // The window length in days is at least 1. The default 180-day window gives 180, and a
        // filter start two days before dataFinal gives 2.
        var diasPeriodo = Math.Max(1m, (decimal)Math.Round((dataFinal - inicioVendas).TotalDays));

        var estoqueAtual = Maximo("EstoqueAtual");
        var qtdCompraAberto = Maximo("QtdCompraAberto");
        var diasDesejados = Maximo("DiasDesejados");
        var leadTime = Maximo("LeadTime");
        var qtdMinima = Maximo("QtdMinima");
        var custoUnitario = Maximo("CustoUnitario");

        // Desired days come from the product's own value when positive, else the plan's
        // diasDesejados when it reads as a positive number, else diasPadraoPlano.
        decimal diasPlano = TentarDecimalAgente(plano?["diasDesejados"]?.ToString() ?? "", out var diasDoPlano) && diasDoPlano > 0 ? diasDoPlano : diasPadraoPlano;
        var diasDesejadosEfetivo = diasDesejados > 0 ? diasDesejados : diasPlano;

        // Worked example: 360 sold in 180 days is 2 per day, and stock 20 plus 10 open gives 30, a
        // coverage of 15 days. With 30 desired days and lead time 5, 15 is not below 5 but is
        // below 30, so the status is "Comprar". The need is 2 × (30 + 5) = 70, the suggestion 70 −
        // 30 = 40, and at a cost of 12,50 the value is 500,00.
        var consumoDiario = qtdVendida / diasPeriodo;
        var estoqueDisponivel = estoqueAtual + qtdCompraAberto;
        // No sales: coverage is taken as 999 days (nothing runs out).
        var coberturaDias = consumoDiario > 0 ? estoqueDisponivel / consumoDiario : 999m;

        // Checks run in this order, so "Ruptura" (coverage below lead time) wins over "Comprar".
        // "Excesso" starts above 120% of the desired days, for example above 36 for 30 desired
        // days.
        string situacao;
        if (consumoDiario == 0) situacao = "Parado";
        else if (coberturaDias < leadTime) situacao = "Ruptura";
        else if (coberturaDias < diasDesejadosEfetivo) situacao = "Comprar";
        else if (coberturaDias > diasDesejadosEfetivo * 1.2m) situacao = "Excesso";
        else situacao = "OK";
        // Stock below the minimum forces "Comprar" even for a product with no sales; the need is
        // then the minimum itself. For example, minimum 10, stock 4 and nothing open suggest 6.
        if (qtdMinima > 0 && estoqueAtual < qtdMinima) situacao = "Comprar";

        var estoqueNecessario = Math.Max(qtdMinima, consumoDiario * (diasDesejadosEfetivo + leadTime));
        // Only "Comprar" and "Ruptura" get a quantity, which never goes below 0 and is rounded to
        // two decimals.
        var sugestaoCompra = situacao == "Comprar" || situacao == "Ruptura"
            ? Math.Round(Math.Max(0m, estoqueNecessario - estoqueDisponivel), 2)
            : 0m;

        registro["Codigo"] = Texto("Codigo");
        registro["Descricao"] = Texto("Descricao");
        // This is the latest sale date among all the product's rows, including rows outside the
        // window; it is DateTime.MinValue when no date reads.
        registro["DataVenda"] = datasVenda.Where(d => d.HasValue).Select(d => d.Value).DefaultIfEmpty().Max();
        registro["PeriodoVendasInicio"] = inicioVendas;
        // The exclusive end minus one day is the last day included, which is today for the default
        // window.
        registro["PeriodoVendasFim"] = dataFinal.AddDays(-1);
        registro["QtdVendida"] = qtdVendida;
        registro["EstoqueAtual"] = estoqueAtual;
        registro["QtdCompraAberto"] = qtdCompraAberto;
        registro["DiasDesejadosEfetivo"] = diasDesejadosEfetivo;
        registro["LeadTime"] = leadTime;
        registro["QtdMinima"] = qtdMinima;
        registro["CustoUnitario"] = custoUnitario;
        registro["ConsumoDiario"] = Math.Round(consumoDiario, 4);
        registro["EstoqueDisponivel"] = estoqueDisponivel;
        registro["EstoqueNecessario"] = Math.Round(estoqueNecessario, 2);
        registro["CoberturaDias"] = Math.Round(coberturaDias, 1);
        registro["Situacao"] = situacao;
        // The rule column of these agents is "@SugestaoCompra" or "@@SugestaoCompra".
        registro["SugestaoCompra"] = sugestaoCompra;
        registro["@SugestaoCompra"] = sugestaoCompra;
        registro["@@SugestaoCompra"] = sugestaoCompra;
        // The value is the suggested quantity times the largest unit cost, rounded to cents; it is
        // 0 when nothing is to be bought.
        registro["ValorSugestaoCompra"] = Math.Round(sugestaoCompra * custoUnitario, 2);
        return registro;
    }
}
