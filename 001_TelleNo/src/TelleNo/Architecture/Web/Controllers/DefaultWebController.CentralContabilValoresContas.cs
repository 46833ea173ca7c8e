/*
 * Returns monthly account balances for one company as JSON, together with the period notes that
 * the caller is allowed to see. The action reads the company, its data-source configuration, its
 * periods, its indicators and its custom calculations under a single lock. It then checks access
 * and tries a signature-keyed cache. On a cache miss it queries the configured source: either a
 * generic query or procedure, or, when the ERP is "alterdata", a SQL statement built here against
 * the company's own balance table. Fresh rows are passed through
 * `IncluirCalculosNosSaldosCentralContabil` and saved back to the cache under the same key and
 * period list that the lookup used.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Operators, meaning callers passing `PodeConfigurarFonteDadosCentralContabil` or
        /// `OperadorCentralContabil`, see unreleased periods and internal notes. Any other caller
        /// must be listed in the company's `UsuariosFinais` and may only read released periods. All
        /// failures return before any source query runs, except the source call itself.
        /// </summary>
        [HttpGet]
        public IActionResult ValoresContasFonteDadosCentralContabil(string empresaId, string anoMes = "", bool comparar = false, string periodos = "")
        {
            string usuario = Session("login");
            bool podeOperar = PodeConfigurarFonteDadosCentralContabil() || OperadorCentralContabil(usuario);
            // Requested periods are split on commas and trimmed, and only `20YY-MM` values with
            // months 01–12 are kept, up to 12 distinct ones. For example, "2024-01,
            // 2024-13,2024-01" yields just {"2024-01"}. An empty set means no period restriction.
            HashSet<string> periodosSolicitados = (periodos ?? "")
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Where(item => Regex.IsMatch(item, @"^20\d{2}-(0[1-9]|1[0-2])$"))
                .Distinct(StringComparer.Ordinal)
                .Take(12)
                .ToHashSet(StringComparer.Ordinal);
            CentralContabilEmpresa empresa;
            CentralContabilFonteDadosConfiguracao config;
            List<CentralContabilPeriodoFonte> periodosLiberados;
            List<string> periodosComparacao;
            List<string> contasComparacao;
            List<CentralContabilIndicadorFonte> indicadorDefinitions;
            List<CentralContabilCalculoFonte> calculosPersonalizados;
            // Every store read happens inside this lock, so the company, configuration, periods,
            // indicators and calculations come from one consistent snapshot. Permission checks and
            // all source I/O run after the lock is released.
            lock (PdfAnalysisStoreLock)
            {
                // The company id is trimmed and matched case-insensitively. When nothing matches,
                // `empresa` is null and the configuration is resolved with an empty id; the 404 is
                // returned only after the lock ends.
                empresa = LerEmpresasCentralContabil()
                    .FirstOrDefault(item => string.Equals(item.Id, (empresaId ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                config = ResolverFonteDadosCentralContabil(LerFonteDadosCentralContabil(), empresa?.Id ?? "");
                // Non-operators get only periods whose `Liberado` is not false, so a null flag
                // counts as released.
                periodosLiberados = LerPeriodosFonteDadosCentralContabil()
                    .Where(item => string.Equals(item.EmpresaId, (empresaId ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                        && (podeOperar || item.Liberado != false))
                    .ToList();
                // Used only in comparison mode. Keeps valid `YYYY-MM` values, restricted to the
                // requested set when one was given, sorted newest first and capped at 12. Ordinal
                // descending order works as date order because the format is fixed-width.
                periodosComparacao = comparar
                    ? periodosLiberados
                        .Select(item => item.AnoMes)
                        .Where(item => Regex.IsMatch(item ?? "", @"^20\d{2}-(0[1-9]|1[0-2])$"))
                        .Where(item => periodosSolicitados.Count == 0 || periodosSolicitados.Contains(item))
                        .Distinct(StringComparer.Ordinal)
                        .OrderByDescending(item => item, StringComparer.Ordinal)
                        .Take(12)
                        .ToList()
                    : new List<string>();
                indicadorDefinitions = LerIndicadoresFonteDadosCentralContabil()
                    .Where(item => string.Equals(item.EmpresaId, (empresaId ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    .ToList();
                calculosPersonalizados = LerCalculosFonteDadosCentralContabil()
                    .Where(item => string.Equals(item.EmpresaId, (empresaId ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Account ids produced by custom calculations are absent from the source, so they
                // are kept out of the account list that feeds the comparison SQL filter.
                HashSet<string> contasVirtuais = calculosPersonalizados
                    .Select(item => item.ContaId)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Comparison accounts are the distinct non-blank accounts referenced by indicators
                // and calculations, capped at 2000, minus the virtual ones.
                contasComparacao = comparar
                    ? indicadorDefinitions
                        .SelectMany(item => item.Contas ?? new List<string>())
                        .Concat(calculosPersonalizados.SelectMany(item => item.Contas ?? new List<string>()))
                        .Where(item => !string.IsNullOrWhiteSpace(item) && !contasVirtuais.Contains(item))
                        .Distinct(StringComparer.Ordinal)
                        .Take(2000)
                        .ToList()
                    : new List<string>();
            }
            if (empresa == null) return NotFound("Empresa não encontrada.");
            if (!podeOperar)
            {
                // A non-operator who is not among the company's end users gets 403, even for
                // released periods.
                if (!(empresa.UsuariosFinais ?? new List<string>()).Contains(usuario, StringComparer.OrdinalIgnoreCase))
                {
                    return StatusCode(403, "Sem permissão para consultar os saldos das contas.");
                }
            }

            // For Alterdata the external code must parse as an integer from 0 to 99999, because it
            // is zero-padded to five digits in the table name below. For example, 42 becomes
            // "wcont.sd00042".
            bool usarAlterdata = string.Equals(config.Erp, "alterdata", StringComparison.OrdinalIgnoreCase);
            int codigoExterno = 0;
            if (usarAlterdata && (!int.TryParse(empresa.CodigoExterno, NumberStyles.Integer, CultureInfo.InvariantCulture, out codigoExterno)
                || codigoExterno < 0 || codigoExterno > 99999))
            {
                return BadRequest("O código externo da empresa não é válido para o Alterdata.");
            }

            anoMes = (anoMes ?? "").Trim();
            // An empty `anoMes` is allowed; any other value must match the same `20YY-MM` pattern
            // used for the period list.
            if (!string.IsNullOrWhiteSpace(anoMes) && !Regex.IsMatch(anoMes, @"^20\d{2}-(0[1-9]|1[0-2])$"))
                return BadRequest("O período informado não é válido.");
            // Non-operators must either name a single period or ask for a comparison that has at
            // least one released period. The named period must also be in their released list.
            if (!podeOperar && !comparar && string.IsNullOrWhiteSpace(anoMes))
                return StatusCode(403, "Informe um período liberado para consultar os saldos.");
            if (!podeOperar && comparar && periodosComparacao.Count == 0)
                return StatusCode(403, "Nenhum período foi liberado para comparação.");
            if (!podeOperar && !string.IsNullOrWhiteSpace(anoMes) && !periodosLiberados.Any(item => item.AnoMes == anoMes))
                return StatusCode(403, "Este período ainda não foi liberado para o usuário final.");
            // Client-facing notes come only from the period named by `anoMes`. Comparison requests
            // without `anoMes`, or an unknown period, get an empty dictionary.
            var notasExibicao = !string.IsNullOrWhiteSpace(anoMes)
                ? periodosLiberados.FirstOrDefault(item => item.AnoMes == anoMes)?.ObservacoesIndicadores
                    ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
            var periodoNotas = string.IsNullOrWhiteSpace(anoMes)
                ? null
                : periodosLiberados.FirstOrDefault(item => item.AnoMes == anoMes);
            // Internal marker notes and the operator fields of `comentariosPainel` are blanked for
            // non-operators. The client fields are filled from the same period record whenever it
            // exists.
            var observacoesMarcadores = podeOperar
                ? periodoNotas?.ObservacoesInternasIndicadores ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
            var comentariosPainel = new
            {
                resumoCliente = periodoNotas?.NotaClienteIndicadores ?? "",
                resumoOperador = podeOperar ? periodoNotas?.NotaInternaIndicadores ?? "" : "",
                detalhadoCliente = periodoNotas?.NotaClienteResumo ?? "",
                detalhadoOperador = podeOperar ? periodoNotas?.NotaInternaResumo ?? "" : ""
            };
            // The signature covers the configuration, the company, the indicator definitions and
            // the calculations, so a change to any of them makes older cache entries fail to
            // match.
            string assinaturaCache = AssinaturaCacheSaldosCentralContabil(
                config,
                empresa,
                indicadorDefinitions,
                calculosPersonalizados);

            if (!usarAlterdata)
            {
                // The generic path needs either a procedure-based balance source or a non-empty
                // balance query.
                if (!UsaProcedureCentralContabil(config.FonteSaldos) && string.IsNullOrWhiteSpace(config.QuerySaldos))
                    return BadRequest("Configure a query de saldos mensais da fonte de dados.");

                // Period selection order is: the comparison list when comparing, otherwise the
                // single `anoMes`, otherwise every period visible to the caller (all periods for
                // operators).
                List<string> periodosBuscaGenerica = comparar
                    ? periodosComparacao
                    : !string.IsNullOrWhiteSpace(anoMes)
                        ? new List<string> { anoMes }
                        : periodosLiberados.Select(item => item.AnoMes).ToList();
                // A cache hit is returned immediately with `carregando = true`; fresh results
                // below send false.
                if (TentarLerCacheSaldosCentralContabil(
                    empresa.Id,
                    periodosBuscaGenerica,
                    assinaturaCache,
                    out List<CentralContabilValorContaFonte> cacheGenerico))
                {
                    return Ok(new
                    {
                        values = cacheGenerico.Select(item => new
                        {
                            contaId = item.ContaId,
                            anoMes = item.AnoMes,
                            valor = item.Valor,
                            credito = item.Credito,
                            debito = item.Debito
                        }),
                        ok = true,
                        observacoes = notasExibicao,
                        observacoesMarcadores,
                        comentariosPainel,
                        carregando = true
                    });
                }

                try
                {
                    // A separate controller instance shares this request's `ControllerContext` to
                    // run the source call.
                    var controllerGenerico = new MyBI_AIController(null) { ControllerContext = this.ControllerContext };
                    var dadosGenericos = ExecutarFonteCentralContabil(
                        controllerGenerico,
                        config.Conexao,
                        config.UsuarioConexao,
                        config.QuerySaldos,
                        config.FonteSaldos,
                        comparar ? 90 : 30,
                        empresa.CodigoExterno,
                        anoMes,
                        periodosBuscaGenerica);
                    // When any of the five expected columns is missing, the returned message is
                    // sent back as a 400.
                    var erroColunasGenericas = ValidarColunasQueryFonteCentralContabil(
                        dadosGenericos,
                        new[] { "CONTA_ID", "ANOMES", "CREDITO", "DEBITO", "VALOR" });
                    if (erroColunasGenericas != null) return BadRequest(erroColunasGenericas);
                    // When no periods were selected, this set is empty and the row filter below
                    // lets every well-formed period through.
                    HashSet<string> periodosPermitidos = periodosBuscaGenerica
                        .Where(item => !string.IsNullOrWhiteSpace(item))
                        .ToHashSet(StringComparer.Ordinal);

                    // Rows with a blank account or a malformed period are dropped. The 100000 cap
                    // applies after that filtering.
                    var values = dadosGenericos.Rows.Cast<DataRow>()
                        .Select(row => new CentralContabilValorContaFonte
                        {
                            ContaId = TextoColunaOpcional(row, "CONTA_ID"),
                            AnoMes = TextoColunaOpcional(row, "ANOMES"),
                            Valor = ObterDouble(row, "VALOR"),
                            Credito = ObterDouble(row, "CREDITO"),
                            Debito = ObterDouble(row, "DEBITO")
                        })
                        .Where(item => !string.IsNullOrWhiteSpace(item.ContaId)
                            && Regex.IsMatch(item.AnoMes, @"^20\d{2}-(0[1-9]|1[0-2])$")
                            && (periodosPermitidos.Count == 0 || periodosPermitidos.Contains(item.AnoMes)))
                        .Take(100000)
                        .ToList();
                    // Custom calculation results are added before caching, so cache hits already
                    // include them.
                    values = IncluirCalculosNosSaldosCentralContabil(values, calculosPersonalizados);
                    SalvarCacheSaldosCentralContabil(
                        empresa.Id,
                        assinaturaCache,
                        values,
                        periodosBuscaGenerica);

                    return Ok(new
                    {
                        values = values.Select(item => new
                        {
                            contaId = item.ContaId,
                            anoMes = item.AnoMes,
                            valor = item.Valor,
                            credito = item.Credito,
                            debito = item.Debito
                        }),
                        ok = true,
                        observacoes = notasExibicao,
                        observacoesMarcadores,
                        comentariosPainel,
                        carregando = false
                    });
                }
                catch (Exception erro)
                {
                    // Any failure of the source call, column read or cache write is logged with
                    // the exception message and external code, and the caller gets a generic 400.
                    grava_log(
                        "Indicadores Empresariais - saldos genéricos",
                        erro.Message,
                        empresa.CodigoExterno,
                        0);
                    return BadRequest("Não foi possível executar a query de saldos mensais.");
                }
            }

            string banco = "wcont.sd" + codigoExterno.ToString("D5", CultureInfo.InvariantCulture);
            // Period selection is the same as on the generic path.
            List<string> periodosBusca = comparar
                ? periodosComparacao
                : !string.IsNullOrWhiteSpace(anoMes)
                    ? new List<string> { anoMes }
                    : periodosLiberados.Select(item => item.AnoMes).ToList();
            // Alterdata comparison results are cached under the signature plus "|comparar", which
            // keeps them apart from single-period results for the same period list.
            if (TentarLerCacheSaldosCentralContabil(
                empresa.Id,
                periodosBusca,
                comparar ? assinaturaCache + "|comparar" : assinaturaCache,
                out List<CentralContabilValorContaFonte> cacheAlterdata))
            {
                return Ok(new
                {
                    values = cacheAlterdata.Select(item => new
                    {
                        contaId = item.ContaId,
                        anoMes = item.AnoMes,
                        valor = item.Valor,
                        credito = item.Credito,
                        debito = item.Debito
                    }),
                    ok = true,
                    observacoes = notasExibicao,
                    observacoesMarcadores,
                    comentariosPainel,
                    carregando = true
                });
            }

            // Comparison with periods builds an IN list; the values passed the `YYYY-MM` pattern,
            // so they contain only digits and a hyphen. With a single `anoMes`, every balance date
            // before the first day of the following month qualifies: "2024-03" gives dtsaldo <
            // 2024-04-01. With neither, there is no date filter. A comparison with an empty list
            // falls through to the `anoMes` branch.
            string filtroPeriodo = comparar && periodosComparacao.Count > 0
                ? " AND TO_CHAR(DATE_TRUNC('month', dtsaldo), 'YYYY-MM') IN (" +
                    string.Join(",", periodosComparacao.Select(item => "'" + item + "'")) + ")"
                : string.IsNullOrWhiteSpace(anoMes)
                    ? ""
                    : " AND dtsaldo < (TO_DATE('" + anoMes + "-01', 'YYYY-MM-DD') + INTERVAL '1 month')";
            // Outside comparison mode, only the two most recent months with data at or before the
            // cutoff are kept. For "2024-03" that is normally 2024-03 and 2024-02.
            string limitePeriodos = comparar ? "" : "LIMIT 2";
            // Only ids that parse as integers are inlined into the SQL. The account filter applies
            // only when comparing and at least one id survives.
            List<string> contas = contasComparacao
                .Where(item => long.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                .ToList();
            string filtroContas = comparar && contas.Count > 0
                ? " AND destino.idconta IN (" + string.Join(",", contas) + ")"
                : "";
            // `saldos` ranks each account's rows within a month by latest `dtsaldo`, then highest
            // `idsaldo`, so `ordem = 1` is the month's closing row. `contas_saldos` rolls each
            // analytic account (`tpconta 'A'`) into every account of the same plan whose code
            // equals it or is a dotted prefix of it, so "1.1.01" adds into "1", "1.1" and
            // "1.1.01". Codes starting "1." contribute the negated credit-plus-debit sum.
            string sql = $@"WITH periodos AS (
    SELECT DATE_TRUNC('month', dtsaldo)::date AS competencia
    FROM {banco}
    WHERE dtsaldo IS NOT NULL{filtroPeriodo}
    GROUP BY DATE_TRUNC('month', dtsaldo)::date
    ORDER BY competencia DESC
    {limitePeriodos}
), saldos AS (
    SELECT s.idconta,
           DATE_TRUNC('month', s.dtsaldo)::date AS competencia,
           COALESCE(s.vlcredito, 0)::double precision AS credito,
           COALESCE(s.vldebito, 0)::double precision AS debito,
           ROW_NUMBER() OVER (
               PARTITION BY s.idconta, DATE_TRUNC('month', s.dtsaldo)
               ORDER BY s.dtsaldo DESC NULLS LAST, s.idsaldo DESC
           ) AS ordem
    FROM {banco} s
    JOIN periodos p ON p.competencia = DATE_TRUNC('month', s.dtsaldo)::date
), contas_saldos AS (
    SELECT destino.idconta,
           s.competencia,
           SUM(s.credito)::double precision AS credito,
           SUM(s.debito)::double precision AS debito,
           SUM(CASE WHEN origem.cdclassinterna LIKE '1.%'
                    THEN -(s.credito + s.debito)
                    ELSE (s.credito + s.debito) END)::double precision AS valor
    FROM saldos s
    JOIN wcont.contas origem ON origem.idconta = s.idconta AND origem.tpconta = 'A'
    JOIN wcont.contas destino
      ON destino.idplanodecontas = origem.idplanodecontas
     AND (origem.cdclassinterna = destino.cdclassinterna
          OR origem.cdclassinterna LIKE destino.cdclassinterna || '.%')
    WHERE s.ordem = 1
      {filtroContas}
    GROUP BY destino.idconta, s.competencia
)
SELECT idconta::text AS ""CONTA_ID"",
       TO_CHAR(competencia, 'YYYY-MM') AS ""ANOMES"",
       credito AS ""CREDITO"",
       debito AS ""DEBITO"",
       valor AS ""VALOR""
FROM contas_saldos
ORDER BY competencia DESC, idconta";
            try
            {
                // The query runs with the session's `lempresa` value and the argument 12, the same
                // figure the failure message gives in seconds.
                var erp = new MyBI_AIController(null) { ControllerContext = this.ControllerContext };
                DataTable dados = erp.ExecutarQueryFonteAgente(
                    config.Conexao,
                    sql,
                    (Session("lempresa") ?? "").Trim(),
                    12,
                    config.UsuarioConexao);
                // Unlike the generic path, the 20000 cap is taken before blank accounts are
                // removed. Periods come from `TO_CHAR`, so they are not re-validated.
                var values = dados.Rows.Cast<DataRow>()
                    .Take(20000)
                    .Select(row => new CentralContabilValorContaFonte
                    {
                        ContaId = (row["CONTA_ID"]?.ToString() ?? "").Trim(),
                        AnoMes = (row["ANOMES"]?.ToString() ?? "").Trim(),
                        Valor = ObterDouble(row, "VALOR"),
                        Credito = ObterDouble(row, "CREDITO"),
                        Debito = ObterDouble(row, "DEBITO")
                    })
                    .Where(item => !string.IsNullOrWhiteSpace(item.ContaId))
                    .ToList();
                values = IncluirCalculosNosSaldosCentralContabil(values, calculosPersonalizados);
                // The cache key and period list match the lookup above, so the next identical
                // request hits the cache.
                SalvarCacheSaldosCentralContabil(
                    empresa.Id,
                    comparar ? assinaturaCache + "|comparar" : assinaturaCache,
                    values,
                    periodosBusca);
                return Ok(new
                {
                    values = values.Select(item => new
                    {
                        contaId = item.ContaId,
                        anoMes = item.AnoMes,
                        valor = item.Valor,
                        credito = item.Credito,
                        debito = item.Debito
                    }),
                    ok = true,
                    observacoes = notasExibicao,
                    observacoesMarcadores,
                    comentariosPainel,
                    carregando = false
                });
            }
            catch (Exception erpErro)
            {
                // Alterdata failures are logged and answered with HTTP 200, `ok = false` and no
                // values, while still returning the notes. The generic path answers failures with
                // a 400 instead.
                grava_log(
                    "Indicadores Empresariais - saldos para indicadores",
                    erpErro.Message,
                    empresa.CodigoExterno,
                    0);
                return Ok(new
                {
                    values = Array.Empty<object>(),
                    ok = false,
                    observacoes = notasExibicao,
                    observacoesMarcadores,
                    comentariosPainel,
                    message = "Os saldos não ficaram disponíveis em até 12 segundos; o plano de contas continua disponível."
                });
            }
        }
    }
}
