/*
 * Reads and writes the JSON lists behind the accounting center, evaluates account formulas against
 * monthly balances, and builds the SQL text used to pull charts of accounts, periods and balances
 * from the ERP databases. Each writer filters its input and writes a ".tmp" file that is then
 * moved over the target. Each reader returns an empty list when the file is missing or cannot be
 * parsed, drops invalid items, and keeps only the newest DataHora for each EmpresaId and AnoMes.
 * IncluirCalculosNosSaldosCentralContabil feeds per-period balances into
 * AvaliarCalculoFonteDadosCentralContabil so that computed accounts join the balance list. The
 * query builders choose SQL fragments by connection type and leave {{...}} tokens in the text.
 */
using System.Collections;
using System.Text.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using ExcelDataReader;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using System.Text.RegularExpressions;
using DevExpress.Xpo;
using DevExpress.Data.Filtering;
using DevExpress.DataAccess.Sql;

namespace TelleNo.Architecture.Web.Controllers;

public partial class DefaultWebController : BaseController
{
    /// <summary>
    /// Keeps only non-null items with EmpresaId, ContaId and Expressao, sorted case-insensitively
    /// by company and then by Nome; a null argument writes an empty JSON array.
    /// </summary>
    void SalvarCalculosFonteDadosCentralContabil(IEnumerable<CentralContabilCalculoFonte> calculos)
    {
        var path = CalculosFonteDadosCentralContabilPath();
        // Creates the folder so the first save does not fail on a missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".tmp";
        var payload = (calculos ?? Enumerable.Empty<CentralContabilCalculoFonte>())
            .Where(item => item != null && !string.IsNullOrWhiteSpace(item.EmpresaId) && !string.IsNullOrWhiteSpace(item.ContaId) && !string.IsNullOrWhiteSpace(item.Expressao))
            .OrderBy(item => item.EmpresaId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Nome, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The full text goes to the ".tmp" file first, and Move with overwrite replaces the target
        // only after that write has completed.
        System.IO.File.WriteAllText(tempPath, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
        System.IO.File.Move(tempPath, path, true);
    }

    /// <summary>
    /// Replaces each {ContaId} token (trimmed) with its value in parentheses, in invariant
    /// round-trip format, then evaluates the text with DataTable.Compute. For example, "{1.1} -
    /// {1.2}" with 100 and -30 becomes "(100) - (-30)", which gives 130. Returns null if any
    /// referenced account is missing or non-finite, if the text is blank, if it holds characters
    /// other than digits, e, E, + - * / ( ), dots or whitespace, if evaluation throws, or if the
    /// result is infinite or NaN.
    /// </summary>
    static double? AvaliarCalculoFonteDadosCentralContabil(string expressao, IReadOnlyDictionary<string, double> valores)
    {
        var ausente = false;
        var avaliavel = Regex.Replace(expressao ?? "", @"\{([^{}]+)\}", match =>
        {
            var contaId = match.Groups[1].Value.Trim();
            if (!valores.TryGetValue(contaId, out var valor) || !double.IsFinite(valor))
            {
                ausente = true;
                // The "0" keeps the substitution going, but ausente already forces a null result.
                return "0";
            }

            return "(" + valor.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ")";
        });
        // The character whitelist admits e, E and + so that exponent forms such as 1E+20 produced
        // by the "R" format still pass.
        if (ausente || string.IsNullOrWhiteSpace(avaliavel) || !Regex.IsMatch(avaliavel, @"^[0-9eE+\-*/().\s]+$"))
            return null;
        try
        {
            var resultado = Convert.ToDouble(new System.Data.DataTable().Compute(avaliavel, ""), System.Globalization.CultureInfo.InvariantCulture);
            // Division by zero yields Infinity rather than throwing, so it is turned into null
            // here.
            return double.IsFinite(resultado) ? resultado : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Works on a copy of the input list and returns that copy unchanged when there are no
    /// calculations. A calculation's EmpresaId is not checked here: every given calculation is
    /// tried in every distinct non-blank AnoMes. Each result replaces every existing row for that
    /// ContaId and period with a single new row.
    /// </summary>
    static List<CentralContabilValorContaFonte> IncluirCalculosNosSaldosCentralContabil(
        IEnumerable<CentralContabilValorContaFonte> valoresOriginais,
        IEnumerable<CentralContabilCalculoFonte> calculos)
    {
        var valores = (valoresOriginais ?? Enumerable.Empty<CentralContabilValorContaFonte>()).ToList();
        var pendentes = (calculos ?? Enumerable.Empty<CentralContabilCalculoFonte>()).ToList();
        if (pendentes.Count == 0) return valores;
        var periodos = valores
            .Select(item => item.AnoMes)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        foreach (var periodo in periodos)
        {
            // Builds a case-insensitive map from ContaId to value for the period; rows with a null
            // Valor are skipped, and the last row wins when an account repeats.
            var mapa = valores
                .Where(item => item.AnoMes == periodo && item.Valor.HasValue)
                .GroupBy(item => item.ContaId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Last().Valor!.Value, StringComparer.OrdinalIgnoreCase);
            // Uses a fresh copy per period so the removals below do not shrink pendentes, which
            // the next period still needs.
            var restantes = pendentes.ToList();
            // Several passes let formulas depend on other formulas. For example, with C = {B}*2
            // and B = {A}+1, the first pass skips C and resolves B, and the second pass resolves
            // C. There are at most as many passes as calculations.
            for (var tentativa = 0; tentativa < pendentes.Count && restantes.Count > 0; tentativa++)
            {
                var resolvidos = new List<CentralContabilCalculoFonte>();
                foreach (var calculo in restantes)
                {
                    var resultado = AvaliarCalculoFonteDadosCentralContabil(calculo.Expressao, mapa);
                    if (!resultado.HasValue) continue;
                    // Writing into the map makes the result visible to later calculations in the
                    // same pass.
                    mapa[calculo.ContaId] = resultado.Value;
                    valores.RemoveAll(item => item.AnoMes == periodo && string.Equals(item.ContaId, calculo.ContaId, StringComparison.OrdinalIgnoreCase));
                    valores.Add(new CentralContabilValorContaFonte { ContaId = calculo.ContaId, AnoMes = periodo, Valor = resultado.Value });
                    resolvidos.Add(calculo);
                }
                // Stops early when a pass resolves nothing, so circular references or missing
                // accounts end the loop instead of using up every pass.
                if (resolvidos.Count == 0) break;
                restantes.RemoveAll(resolvidos.Contains);
            }
        }
        return valores;
    }

    /// <summary>
    /// Accepts only AnoMes in the form "YYYY-MM" with years 2000–2099 and months 01–12, for example
    /// "2024-03". A missing file, bad JSON or any other exception gives an empty list.
    /// </summary>
    List<CentralContabilPeriodoFonte> LerPeriodosFonteDadosCentralContabil()
    {
        var path = PeriodosFonteDadosCentralContabilPath();
        if (!System.IO.File.Exists(path)) return new List<CentralContabilPeriodoFonte>();
        try
        {
            return (JsonSerializer.Deserialize<List<CentralContabilPeriodoFonte>>(System.IO.File.ReadAllText(path)) ?? new List<CentralContabilPeriodoFonte>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.EmpresaId) && Regex.IsMatch(item.AnoMes ?? "", @"^20\d{2}-(0[1-9]|1[0-2])$"))
                .GroupBy(item => item.EmpresaId + "\n" + item.AnoMes, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(item => item.DataHora).First())
                .ToList();
        }
        catch { return new List<CentralContabilPeriodoFonte>(); }
    }

    /// <summary>
    /// Applies the same validation as the reader but does not deduplicate. Sorting ordinally by the
    /// fixed "YYYY-MM" text puts the newest month first, with company as the tie-breaker.
    /// </summary>
    void SalvarPeriodosFonteDadosCentralContabil(IEnumerable<CentralContabilPeriodoFonte> periodos)
    {
        var path = PeriodosFonteDadosCentralContabilPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".tmp";
        var payload = (periodos ?? Enumerable.Empty<CentralContabilPeriodoFonte>())
            .Where(item => item != null && !string.IsNullOrWhiteSpace(item.EmpresaId) && Regex.IsMatch(item.AnoMes ?? "", @"^20\d{2}-(0[1-9]|1[0-2])$"))
            .OrderByDescending(item => item.AnoMes, StringComparer.Ordinal)
            .ThenBy(item => item.EmpresaId, StringComparer.OrdinalIgnoreCase)
            .ToList();
        System.IO.File.WriteAllText(tempPath, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
        System.IO.File.Move(tempPath, path, true);
    }

    /// <summary>
    /// Same rules as the period reader, and it also drops items whose Resultado is blank.
    /// </summary>
    List<CentralContabilApresentacaoFonte> LerApresentacoesFonteDadosCentralContabil()
    {
        var path = ApresentacoesFonteDadosCentralContabilPath();
        if (!System.IO.File.Exists(path)) return new List<CentralContabilApresentacaoFonte>();
        try
        {
            return (JsonSerializer.Deserialize<List<CentralContabilApresentacaoFonte>>(System.IO.File.ReadAllText(path)) ?? new List<CentralContabilApresentacaoFonte>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.EmpresaId) && Regex.IsMatch(item.AnoMes ?? "", @"^20\d{2}-(0[1-9]|1[0-2])$") && !string.IsNullOrWhiteSpace(item.Resultado))
                .GroupBy(item => item.EmpresaId + "\n" + item.AnoMes, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(item => item.DataHora).First())
                .ToList();
        }
        catch { return new List<CentralContabilApresentacaoFonte>(); }
    }

    /// <summary>
    /// Same filtering and newest-by-DataHora deduplication as the presentation reader.
    /// </summary>
    List<CentralContabilResumoIaFonte> LerResumosIaFonteDadosCentralContabil()
    {
        var path = ResumosIaFonteDadosCentralContabilPath();
        if (!System.IO.File.Exists(path)) return new List<CentralContabilResumoIaFonte>();
        try
        {
            return (JsonSerializer.Deserialize<List<CentralContabilResumoIaFonte>>(System.IO.File.ReadAllText(path)) ?? new List<CentralContabilResumoIaFonte>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.EmpresaId) && Regex.IsMatch(item.AnoMes ?? "", @"^20\d{2}-(0[1-9]|1[0-2])$") && !string.IsNullOrWhiteSpace(item.Resultado))
                .GroupBy(item => item.EmpresaId + "\n" + item.AnoMes, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(item => item.DataHora).First())
                .ToList();
        }
        catch { return new List<CentralContabilResumoIaFonte>(); }
    }

    /// <summary>
    /// Validates like its reader, requiring a non-blank Resultado, and sorts newest month first and
    /// then by company.
    /// </summary>
    void SalvarResumosIaFonteDadosCentralContabil(IEnumerable<CentralContabilResumoIaFonte> resumos)
    {
        var path = ResumosIaFonteDadosCentralContabilPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".tmp";
        var payload = (resumos ?? Enumerable.Empty<CentralContabilResumoIaFonte>())
            .Where(item => item != null && !string.IsNullOrWhiteSpace(item.EmpresaId) && Regex.IsMatch(item.AnoMes ?? "", @"^20\d{2}-(0[1-9]|1[0-2])$") && !string.IsNullOrWhiteSpace(item.Resultado))
            .OrderByDescending(item => item.AnoMes, StringComparer.Ordinal)
            .ThenBy(item => item.EmpresaId, StringComparer.OrdinalIgnoreCase)
            .ToList();
        System.IO.File.WriteAllText(tempPath, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
        System.IO.File.Move(tempPath, path, true);
    }

    /// <summary>
    /// Unlike the other writers, this one serializes the sequence as given, with no filtering or
    /// sorting. A null argument is written as JSON null, which the reader turns into an empty list.
    /// </summary>
    void SalvarApresentacoesFonteDadosCentralContabil(IEnumerable<CentralContabilApresentacaoFonte> apresentacoes)
    {
        var path = ApresentacoesFonteDadosCentralContabilPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".tmp";
        System.IO.File.WriteAllText(tempPath, JsonSerializer.Serialize(apresentacoes, new JsonSerializerOptions { WriteIndented = true }));
        System.IO.File.Move(tempPath, path, true);
    }

    /// <summary>
    /// Lists one company's chart of accounts and needs its {{EMPRESA_ID}} token replaced before it
    /// runs. The parent classification is the text before the last dot ("1.1.02" gives "1.1", and
    /// no dot gives NULL), and NIVEL is the dot count plus one ("1.1.02" gives 3). The company name
    /// falls back from nmfantasia to nmempresa to "Empresa " plus the id.
    /// </summary>
    static string QueryAlterdataPlanoContasCentralContabil() => @"SELECT
    ec.idempresa AS ""EMPRESA_ID"",
    COALESCE(NULLIF(BTRIM(e.nmfantasia), ''), NULLIF(BTRIM(e.nmempresa), ''), 'Empresa ' || ec.idempresa::text) AS ""EMPRESA"",
    c.idplanodecontas AS ""PLANO_ID"",
    c.idconta AS ""CONTA_ID"",
    c.cdclassinterna AS ""CLASSIFICACAO"",
    CASE
        WHEN POSITION('.' IN REVERSE(c.cdclassinterna)) > 0
        THEN LEFT(c.cdclassinterna, LENGTH(c.cdclassinterna) - POSITION('.' IN REVERSE(c.cdclassinterna)))
        ELSE NULL
    END AS ""CLASSIFICACAO_PAI"",
    1 + LENGTH(c.cdclassinterna) - LENGTH(REPLACE(c.cdclassinterna, '.', '')) AS ""NIVEL"",
    c.nmconta AS ""CONTA"",
    c.tpconta AS ""TIPO_CONTA"",
    CASE WHEN c.tpconta = 'A' THEN 'Analítica' ELSE 'Sintética' END AS ""NATUREZA_CONTA""
FROM wcont.empcont ec
JOIN wphd.empresa e ON e.cdempresa = ec.idempresa
JOIN wcont.contas c ON c.idplanodecontas = ec.idplanodecontas
WHERE ec.idempresa = {{EMPRESA_ID}}
ORDER BY ec.idempresa, c.cdclassinterna";

    /// <summary>
    /// Returns only companies whose linked chart of accounts has at least one account, with the
    /// same name fallback as the chart query.
    /// </summary>
    static string QueryAlterdataEmpresasCentralContabil() => @"SELECT
    e.cdempresa::text AS ""EMPRESA_ID"",
    COALESCE(NULLIF(BTRIM(e.nmfantasia), ''), NULLIF(BTRIM(e.nmempresa), ''), 'Empresa ' || e.cdempresa::text)::text AS ""EMPRESA""
FROM wphd.empresa e
WHERE EXISTS (
    SELECT 1
    FROM wcont.empcont ec
    WHERE ec.idempresa = e.cdempresa
      AND ec.idplanodecontas IS NOT NULL
      AND EXISTS (
          SELECT 1
          FROM wcont.contas c
          WHERE c.idplanodecontas = ec.idplanodecontas
      )
)
ORDER BY e.cdempresa";

    /// <summary>
    /// Matches the trimmed, lower-cased connection type to a display name. Any other value throws
    /// InvalidOperationException, which the query builders rely on to reject unsupported
    /// connections.
    /// </summary>
    static string NomeDialetoFonteCentralContabil(string tipoConexao)
    {
        switch ((tipoConexao ?? "").Trim().ToLowerInvariant())
        {
            case "sql": return "SQL Server";
            case "postgre": return "PostgreSQL";
            case "oracle": return "Oracle";
            case "mysql": return "MySQL";
            case "sqlite": return "SQLite";
            case "firebird": return "Firebird";
            case "sap hana": return "SAP HANA";
            case "sybase": return "Sybase SQL Anywhere";
            default: throw new InvalidOperationException("Não há sugestão automática de dialeto para a conexão '" + tipoConexao + "'. As queries continuam editáveis.");
        }
    }

    /// <summary>
    /// Builds a "YYYY-MM" expression from a column whose text begins with YYYYMM, so "20240315"
    /// gives "2024-03". The call below only serves to throw on unsupported types; its return value
    /// is discarded. "sap hana" and "sybase" pass that check and fall through to the || form.
    /// </summary>
    static string ExpressaoAnoMesProtheus(string tipoConexao, string campo)
    {
        var tipo = (tipoConexao ?? "").Trim().ToLowerInvariant();
        NomeDialetoFonteCentralContabil(tipo);
        switch (tipo)
        {
            case "sql": return $"SUBSTRING({campo}, 1, 4) + '-' + SUBSTRING({campo}, 5, 2)";
            case "oracle": return $"SUBSTR({campo}, 1, 4) || '-' || SUBSTR({campo}, 5, 2)";
            case "mysql": return $"CONCAT(SUBSTRING({campo}, 1, 4), '-', SUBSTRING({campo}, 5, 2))";
            case "sqlite": return $"SUBSTR({campo}, 1, 4) || '-' || SUBSTR({campo}, 5, 2)";
            case "firebird": return $"SUBSTRING({campo} FROM 1 FOR 4) || '-' || SUBSTRING({campo} FROM 5 FOR 2)";
            case "postgre": return $"SUBSTRING({campo}, 1, 4) || '-' || SUBSTRING({campo}, 5, 2)";
            default: return $"SUBSTRING({campo}, 1, 4) || '-' || SUBSTRING({campo}, 5, 2)";
        }
    }

    /// <summary>
    /// Connection type "sql" is sent to QueryProtheusSqlPlanoContasCentralContabil. Other types
    /// must pass the dialect check. On Oracle an empty string is already NULL, so RTRIM alone gives
    /// NULL for a blank parent, and the cast uses VARCHAR2. Rows are kept when D_E_L_E_T_ is a
    /// blank and CT1_BLOQ is not '1', and codes 1 and 2 are mapped to readable labels.
    /// </summary>
    static string QueryProtheusPlanoContasCentralContabil(string tipoConexao)
    {
        if (string.Equals((tipoConexao ?? "").Trim(), "sql", StringComparison.OrdinalIgnoreCase))
            return QueryProtheusSqlPlanoContasCentralContabil();
        var dialeto = NomeDialetoFonteCentralContabil(tipoConexao);
        var tipoNivel = string.Equals((tipoConexao ?? "").Trim(), "oracle", StringComparison.OrdinalIgnoreCase) ? "VARCHAR2(10)" : "VARCHAR(10)";
        var paiSql = string.Equals((tipoConexao ?? "").Trim(), "oracle", StringComparison.OrdinalIgnoreCase)
            ? "RTRIM(CT1.CT1_CTASUP)"
            : "NULLIF(RTRIM(CT1.CT1_CTASUP), '')";
        return $@"SELECT DISTINCT
    'PROTHEUS' AS EMPRESA_ID,
    'Empresa Protheus' AS EMPRESA,
    'CT1' AS PLANO_ID,
    RTRIM(CT1.CT1_CONTA) AS CONTA_ID,
    RTRIM(CT1.CT1_CONTA) AS CLASSIFICACAO,
    {paiSql} AS CLASSIFICACAO_PAI,
    CAST(CT1.CT1_NIVEL AS {tipoNivel}) AS NIVEL,
    RTRIM(CT1.CT1_DESC01) AS CONTA,
    CASE RTRIM(CT1.CT1_CLASSE)
        WHEN '1' THEN 'SINTETICA'
        WHEN '2' THEN 'ANALITICA'
        ELSE RTRIM(CT1.CT1_CLASSE)
    END AS TIPO_CONTA,
    CASE RTRIM(CT1.CT1_NORMAL)
        WHEN '1' THEN 'DEVEDORA'
        WHEN '2' THEN 'CREDORA'
        ELSE RTRIM(CT1.CT1_NORMAL)
    END AS NATUREZA_CONTA
FROM CT1010 CT1
WHERE CT1.D_E_L_E_T_ = ' '
  AND COALESCE(CT1.CT1_BLOQ, ' ') <> '1'
ORDER BY CLASSIFICACAO";
    }

    /// <summary>
    /// Lists the distinct "YYYY-MM" months in CQ0010 that match the fixed moeda, tpsaldo, status
    /// and blank CQ0_LP filters, newest first.
    /// </summary>
    static string QueryProtheusPeriodosCentralContabil(string tipoConexao)
    {
        if (string.Equals((tipoConexao ?? "").Trim(), "sql", StringComparison.OrdinalIgnoreCase))
            return QueryProtheusSqlPeriodosCentralContabil();
        var dialeto = NomeDialetoFonteCentralContabil(tipoConexao);
        var anoMes = ExpressaoAnoMesProtheus(tipoConexao, "CQ0.CQ0_DATA");
        return $@"SELECT
    {anoMes} AS ANOMES
FROM CQ0010 CQ0
WHERE CQ0.D_E_L_E_T_ = ' '
  AND CQ0.CQ0_MOEDA = '01'
  AND CQ0.CQ0_TPSALD = '1'
  AND CQ0.CQ0_STATUS = '2'
  AND COALESCE(CQ0.CQ0_LP, ' ') = ' '
GROUP BY {anoMes}
ORDER BY ANOMES DESC";
    }

    /// <summary>
    /// Computes a running balance for each account: monthly debit and credit totals are summed in
    /// ANOMES order, as credit minus debit when CT1_NORMAL is '2' and debit minus credit otherwise.
    /// For example, credit 100 and debit 20 in January, then credit 50 in February, give 80 and
    /// then 130. The period filter runs after the window, so earlier months still count. The inner
    /// join drops accounts missing from CT1010.
    /// </summary>
    static string QueryProtheusSaldosCentralContabil(string tipoConexao)
    {
        if (string.Equals((tipoConexao ?? "").Trim(), "sql", StringComparison.OrdinalIgnoreCase))
            return QueryProtheusSqlSaldosCentralContabil();
        var dialeto = NomeDialetoFonteCentralContabil(tipoConexao);
        var anoMes = ExpressaoAnoMesProtheus(tipoConexao, "CQ0.CQ0_DATA");
        // Inside an interpolated string, {{PERIODOS}} would collapse to single braces, so the
        // __PERIODOS__ marker is swapped afterwards to leave a literal {{PERIODOS}} token.
        return $@"WITH CONTAS AS (
    SELECT RTRIM(CT1_CONTA) AS CONTA_ID, MAX(RTRIM(CT1_NORMAL)) AS NATUREZA
    FROM CT1010
    WHERE D_E_L_E_T_ = ' '
    GROUP BY RTRIM(CT1_CONTA)
), MOVIMENTO_MENSAL AS (
    SELECT
        RTRIM(CQ0.CQ0_CONTA) AS CONTA_ID,
        {anoMes} AS ANOMES,
        SUM(COALESCE(CQ0.CQ0_DEBITO, 0)) AS DEBITO,
        SUM(COALESCE(CQ0.CQ0_CREDIT, 0)) AS CREDITO
    FROM CQ0010 CQ0
    WHERE CQ0.D_E_L_E_T_ = ' '
      AND CQ0.CQ0_MOEDA = '01'
      AND CQ0.CQ0_TPSALD = '1'
      AND CQ0.CQ0_STATUS = '2'
      AND COALESCE(CQ0.CQ0_LP, ' ') = ' '
    GROUP BY RTRIM(CQ0.CQ0_CONTA), {anoMes}
), SALDO_ACUMULADO AS (
    SELECT
        M.CONTA_ID, M.ANOMES, M.DEBITO, M.CREDITO,
        SUM(CASE WHEN C.NATUREZA = '2'
                 THEN M.CREDITO - M.DEBITO
                 ELSE M.DEBITO - M.CREDITO END)
            OVER (PARTITION BY M.CONTA_ID ORDER BY M.ANOMES
                  ROWS BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW) AS VALOR
    FROM MOVIMENTO_MENSAL M
    INNER JOIN CONTAS C ON C.CONTA_ID = M.CONTA_ID
)
SELECT
    CONTA_ID AS CONTA_ID,
    ANOMES AS ANOMES,
    CREDITO AS CREDITO,
    DEBITO AS DEBITO,
    VALOR AS VALOR
FROM SALDO_ACUMULADO
WHERE ANOMES IN (__PERIODOS__)
ORDER BY ANOMES DESC, CONTA_ID".Replace("__PERIODOS__", "{{PERIODOS}}", StringComparison.Ordinal);
    }

}
