/*
 * Builds SQL templates for a chart of accounts, a list of posting months and monthly account
 * balances, and fills their {{...}} tokens with quoted literals before they are run. It also
 * checks that a result table carries the required column aliases. It keeps end-user and
 * accounting-user logins as JSON arrays on disk, and checks end-user membership against that file
 * and against per-company lists from LerEmpresasCentralContabil. Permission helpers read session
 * values and can fall back to the SQLite users table, and the admin verdict is cached in
 * HttpContext.Items for the rest of the request. Other helpers list session users and stored
 * connections, and read a per-module report brand.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers
{

    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Returns one row per branch code found in CT2010 and per non-blocked account, so N
        /// branches and M accounts give up to N×M rows. The branch name falls back to the code when
        /// SYS_COMPANY gives none. Accounts with no parent, or whose parent is not in CONTAS, start
        /// HIERARQUIA at level 1, and each step down adds one. An account that no such root
        /// reaches, such as one inside a parent cycle, gets NIVEL 1 through COALESCE. MAXRECURSION
        /// 100 caps the depth, and SQL Server raises an error for deeper chains. The query has no
        /// tokens to fill.
        /// </summary>
        private static string QueryProtheusSqlPlanoContasCentralContabil()
        {
            // PLANO_ID joins 'CT1-' and the branch code, so branch 01 gives CT1-01. Class and
            // nature codes '1' and '2' map to labels, and any other code passes through unchanged.
            // NIVEL is returned as text.
            return @"WITH EMPRESAS AS (
    SELECT DISTINCT
        RTRIM(LTRIM(CT2.CT2_FILIAL)) AS EMPRESA_ID,
        COALESCE(NULLIF(RTRIM(LTRIM(FIL.M0_FILIAL)), ''), RTRIM(LTRIM(CT2.CT2_FILIAL))) AS EMPRESA
    FROM CT2010 CT2 WITH (NOLOCK)
    LEFT JOIN SYS_COMPANY FIL WITH (NOLOCK)
      ON FIL.D_E_L_E_T_ = ''
     AND FIL.M0_CODFIL = CT2.CT2_FILIAL
    WHERE CT2.D_E_L_E_T_ = ''
      AND NULLIF(RTRIM(LTRIM(CT2.CT2_FILIAL)), '') IS NOT NULL
), CONTAS AS (
    SELECT
        RTRIM(LTRIM(CT1.CT1_CONTA)) AS CONTA_ID,
        MAX(NULLIF(RTRIM(LTRIM(CT1.CT1_CTASUP)), '')) AS CONTA_PAI,
        MAX(RTRIM(LTRIM(CT1.CT1_DESC01))) AS CONTA,
        MAX(RTRIM(LTRIM(CT1.CT1_CLASSE))) AS CLASSE,
        MAX(RTRIM(LTRIM(CT1.CT1_NORMAL))) AS NATUREZA
    FROM CT1010 CT1 WITH (NOLOCK)
    WHERE CT1.D_E_L_E_T_ = ''
      AND ISNULL(CT1.CT1_BLOQ, '') <> '1'
      AND NULLIF(RTRIM(LTRIM(CT1.CT1_CONTA)), '') IS NOT NULL
    GROUP BY RTRIM(LTRIM(CT1.CT1_CONTA))
), HIERARQUIA AS (
    SELECT
        C.CONTA_ID,
        C.CONTA_PAI,
        1 AS NIVEL
    FROM CONTAS C
    WHERE C.CONTA_PAI IS NULL
       OR NOT EXISTS (
            SELECT 1
            FROM CONTAS P
            WHERE P.CONTA_ID = C.CONTA_PAI
       )

    UNION ALL

    SELECT
        C.CONTA_ID,
        C.CONTA_PAI,
        H.NIVEL + 1 AS NIVEL
    FROM CONTAS C
    INNER JOIN HIERARQUIA H
      ON H.CONTA_ID = C.CONTA_PAI
)
SELECT DISTINCT
    E.EMPRESA_ID AS EMPRESA_ID,
    E.EMPRESA AS EMPRESA,
    'CT1-' + E.EMPRESA_ID AS PLANO_ID,
    C.CONTA_ID AS CONTA_ID,
    C.CONTA_ID AS CLASSIFICACAO,
    C.CONTA_PAI AS CLASSIFICACAO_PAI,
    CAST(COALESCE(H.NIVEL, 1) AS VARCHAR(10)) AS NIVEL,
    C.CONTA AS CONTA,
    CASE C.CLASSE
        WHEN '1' THEN 'SINTETICA'
        WHEN '2' THEN 'ANALITICA'
        ELSE C.CLASSE
    END AS TIPO_CONTA,
    CASE C.NATUREZA
        WHEN '1' THEN 'DEVEDORA'
        WHEN '2' THEN 'CREDORA'
        ELSE C.NATUREZA
    END AS NATUREZA_CONTA
FROM EMPRESAS E
CROSS JOIN CONTAS C
LEFT JOIN HIERARQUIA H
  ON H.CONTA_ID = C.CONTA_ID
ORDER BY EMPRESA_ID, CLASSIFICACAO
OPTION (MAXRECURSION 100)";
        }

        /// <summary>
        /// Produces the distinct year-month keys of CT2_DATA for one branch, newest first, cutting
        /// characters 1–4 and 5–6. For example, '20240315' gives '2024-03'. The LEN check drops
        /// values too short to cut. {{EMPRESA_ID}} must be filled before running.
        /// </summary>
        private static string QueryProtheusSqlPeriodosCentralContabil()
        {
            return @"SELECT
    SUBSTRING(CT2.CT2_DATA, 1, 4) + '-' + SUBSTRING(CT2.CT2_DATA, 5, 2) AS ANOMES
FROM CT2010 CT2 WITH (NOLOCK)
WHERE CT2.D_E_L_E_T_ = ''
  AND CT2.CT2_FILIAL = {{EMPRESA_ID}}
  AND CT2.CT2_DC IN ('1', '2', '3')
  AND LEN(CT2.CT2_DATA) >= 6
GROUP BY SUBSTRING(CT2.CT2_DATA, 1, 4) + '-' + SUBSTRING(CT2.CT2_DATA, 5, 2)
ORDER BY ANOMES DESC";
        }

        /// <summary>
        /// Produces balances per account and requested month, rolled up to every ancestor. Debits
        /// come from CT2_DEBITO with DC 1 or 3 and credits from CT2_CREDIT with DC 2 or 3, so DC 3
        /// counts on both sides. Dates are compared as text up to the latest requested month
        /// followed by 31; with no matching period that bound is NULL and no rows come back. For
        /// each period, DEBITO and CREDITO hold only that month, while VALOR sums all months up to
        /// it. Example: a nature-1 account with debit 100 in 2024-01 and credit 30 in 2024-02 gives
        /// DEBITO 0, CREDITO 30 and VALOR 70 for 2024-02, and each ancestor gets the same amounts.
        /// </summary>
        private static string QueryProtheusSqlSaldosCentralContabil()
        {
            // CT2 classifica saldo por DC: 1=débito, 2=crédito e 3=partidas múltiplas com débito e crédito.
            return @"
WITH CONTAS AS (
    SELECT
        RTRIM(LTRIM(CT1.CT1_CONTA)) AS CONTA_ID,
        MAX(NULLIF(RTRIM(LTRIM(CT1.CT1_CTASUP)), '')) AS CONTA_PAI,
        MAX(RTRIM(LTRIM(CT1.CT1_NORMAL))) AS NATUREZA
    FROM CT1010 CT1 WITH (NOLOCK)
    WHERE CT1.D_E_L_E_T_ = ''
      AND ISNULL(CT1.CT1_BLOQ, '') <> '1'
      AND NULLIF(RTRIM(LTRIM(CT1.CT1_CONTA)), '') IS NOT NULL
    GROUP BY RTRIM(LTRIM(CT1.CT1_CONTA))
), PERIODOS AS (
    SELECT DISTINCT
        SUBSTRING(CT2.CT2_DATA, 1, 4) + '-' + SUBSTRING(CT2.CT2_DATA, 5, 2) AS ANOMES
    FROM CT2010 CT2 WITH (NOLOCK)
    WHERE CT2.D_E_L_E_T_ = ''
      AND CT2.CT2_FILIAL = {{EMPRESA_ID}}
      AND CT2.CT2_DC IN ('1', '2', '3')
      AND LEN(CT2.CT2_DATA) >= 6
      AND SUBSTRING(CT2.CT2_DATA, 1, 4) + '-' + SUBSTRING(CT2.CT2_DATA, 5, 2) IN (__PERIODOS__)
), MOVIMENTOS AS (
    SELECT
        RTRIM(LTRIM(CT2.CT2_DEBITO)) AS CONTA_ID,
        SUBSTRING(CT2.CT2_DATA, 1, 4) + '-' + SUBSTRING(CT2.CT2_DATA, 5, 2) AS ANOMES,
        SUM(CONVERT(DECIMAL(28, 8), ISNULL(CT2.CT2_VALOR, 0))) AS DEBITO,
        CONVERT(DECIMAL(28, 8), 0) AS CREDITO
    FROM CT2010 CT2 WITH (NOLOCK)
    WHERE CT2.D_E_L_E_T_ = ''
      AND CT2.CT2_FILIAL = {{EMPRESA_ID}}
      AND CT2.CT2_DC IN ('1', '3')
      AND NULLIF(RTRIM(LTRIM(CT2.CT2_DEBITO)), '') IS NOT NULL
      AND LEN(CT2.CT2_DATA) >= 6
      AND CT2.CT2_DATA <= REPLACE((SELECT MAX(P.ANOMES) FROM PERIODOS P), '-', '') + '31'
    GROUP BY RTRIM(LTRIM(CT2.CT2_DEBITO)),
             SUBSTRING(CT2.CT2_DATA, 1, 4) + '-' + SUBSTRING(CT2.CT2_DATA, 5, 2)

    UNION ALL

    SELECT
        RTRIM(LTRIM(CT2.CT2_CREDIT)) AS CONTA_ID,
        SUBSTRING(CT2.CT2_DATA, 1, 4) + '-' + SUBSTRING(CT2.CT2_DATA, 5, 2) AS ANOMES,
        CONVERT(DECIMAL(28, 8), 0) AS DEBITO,
        SUM(CONVERT(DECIMAL(28, 8), ISNULL(CT2.CT2_VALOR, 0))) AS CREDITO
    FROM CT2010 CT2 WITH (NOLOCK)
    WHERE CT2.D_E_L_E_T_ = ''
      AND CT2.CT2_FILIAL = {{EMPRESA_ID}}
      AND CT2.CT2_DC IN ('2', '3')
      AND NULLIF(RTRIM(LTRIM(CT2.CT2_CREDIT)), '') IS NOT NULL
      AND LEN(CT2.CT2_DATA) >= 6
      AND CT2.CT2_DATA <= REPLACE((SELECT MAX(P.ANOMES) FROM PERIODOS P), '-', '') + '31'
    GROUP BY RTRIM(LTRIM(CT2.CT2_CREDIT)),
             SUBSTRING(CT2.CT2_DATA, 1, 4) + '-' + SUBSTRING(CT2.CT2_DATA, 5, 2)
), MOVIMENTO_MENSAL AS (
    SELECT
        M.CONTA_ID,
        M.ANOMES,
        SUM(M.DEBITO) AS DEBITO,
        SUM(M.CREDITO) AS CREDITO
    FROM MOVIMENTOS M
    GROUP BY M.CONTA_ID, M.ANOMES
), SALDOS_ANALITICOS AS (
    SELECT
        P.ANOMES,
        M.CONTA_ID,
        SUM(CASE WHEN M.ANOMES = P.ANOMES THEN M.DEBITO ELSE 0 END) AS DEBITO,
        SUM(CASE WHEN M.ANOMES = P.ANOMES THEN M.CREDITO ELSE 0 END) AS CREDITO,
        SUM(CASE WHEN C.NATUREZA = '2'
                 THEN M.CREDITO - M.DEBITO
                 ELSE M.DEBITO - M.CREDITO END) AS VALOR
    FROM PERIODOS P
    INNER JOIN MOVIMENTO_MENSAL M ON M.ANOMES <= P.ANOMES
    INNER JOIN CONTAS C ON C.CONTA_ID = M.CONTA_ID
    GROUP BY P.ANOMES, M.CONTA_ID
), HIERARQUIA AS (
    SELECT
        C.CONTA_ID AS CONTA_ORIGEM,
        C.CONTA_ID AS CONTA_DESTINO,
        C.CONTA_PAI
    FROM CONTAS C

    UNION ALL

    SELECT
        H.CONTA_ORIGEM,
        P.CONTA_ID AS CONTA_DESTINO,
        P.CONTA_PAI
    FROM HIERARQUIA H
    INNER JOIN CONTAS P ON P.CONTA_ID = H.CONTA_PAI
    WHERE P.CONTA_ID <> H.CONTA_DESTINO
)
SELECT
    H.CONTA_DESTINO AS CONTA_ID,
    S.ANOMES AS ANOMES,
    SUM(S.CREDITO) AS CREDITO,
    SUM(S.DEBITO) AS DEBITO,
    SUM(S.VALOR) AS VALOR
FROM SALDOS_ANALITICOS S
INNER JOIN HIERARQUIA H ON H.CONTA_ORIGEM = S.CONTA_ID
GROUP BY H.CONTA_DESTINO, S.ANOMES
ORDER BY S.ANOMES DESC, H.CONTA_DESTINO
OPTION (MAXRECURSION 100, RECOMPILE)".Replace("__PERIODOS__", "{{PERIODOS}}", StringComparison.Ordinal);
        }

        /// <summary>
        /// Turns a value into a T-SQL string literal by doubling single quotes. Null becomes an
        /// empty literal, and d'agua becomes 'd''agua'.
        /// </summary>
        private static string LiteralSqlFonteCentralContabil(string valor)
        {
            return "'" + (valor ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Replaces tokens as text, ignoring case. {{EMPRESA_ID}} and {{ANO_MES}} become quoted
        /// literals, or empty literals when omitted. Periods are kept only if they match 20YY-MM
        /// with a month from 01 to 12, are deduplicated ordinally, and are then quoted and joined
        /// with commas. For example, 2024-03, 2024-13, 2024-03 yields '2024-03'. A token that a
        /// template lacks is simply absent from it, so this one call serves every template.
        /// </summary>
        private static string AplicarParametrosQueryFonteCentralContabil(string query, string empresaId = "", string anoMes = "", IEnumerable<string> periodos = null)
        {
            var periodosSql = (periodos ?? Enumerable.Empty<string>())
                .Where(item => Regex.IsMatch(item ?? "", @"^20\d{2}-(0[1-9]|1[0-2])$"))
                .Distinct(StringComparer.Ordinal)
                .Select(LiteralSqlFonteCentralContabil)
                .ToList();

            // With no valid period the list becomes NULL, so IN (NULL) matches no row instead of
            // failing as an empty IN list.
            var valorPeriodos = periodosSql.Count == 0 ? "NULL" : string.Join(",", periodosSql);

            return (query ?? "")
                .Replace("{{EMPRESA_ID}}", LiteralSqlFonteCentralContabil(empresaId), StringComparison.OrdinalIgnoreCase)
                .Replace("{{ANO_MES}}", LiteralSqlFonteCentralContabil(anoMes), StringComparison.OrdinalIgnoreCase)
                .Replace("{{PERIODOS}}", valorPeriodos, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null when every required alias is a column of the table, compared ignoring case.
        /// Otherwise it returns a message naming the missing aliases in the order given. For
        /// example, requiring CONTA_ID, ANOMES and VALOR when only CONTA_ID exists names ANOMES and
        /// VALOR.
        /// </summary>
        private static string ValidarColunasQueryFonteCentralContabil(DataTable tabela, params string[] obrigatorias)
        {
            var existentes = tabela.Columns.Cast<DataColumn>()
                .Select(coluna => coluna.ColumnName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var ausentes = obrigatorias.Where(coluna => !existentes.Contains(coluna)).ToList();
            if (ausentes.Count == 0) return null;

            return "A consulta deve retornar os aliases obrigatórios: " + string.Join(", ", ausentes) + ".";
        }

        /// <summary>
        /// Checks the trimmed login against the end-user file first. The company lists are loaded
        /// only when the file has no match. Both checks ignore case, and a blank login returns
        /// false without reading anything.
        /// </summary>
        private bool UsuarioFinalCentralContabil(string usuario)
        {
            if (string.IsNullOrWhiteSpace(usuario)) return false;
            return LerUsuariosFinaisCentralContabil().Contains(usuario.Trim()) ||
                   LerEmpresasCentralContabil().Any(empresa =>
                       (empresa.UsuariosFinais ?? new System.Collections.Generic.List<string>())
                           .Contains(usuario.Trim(), System.StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks only the first company whose Id matches empresaPastaId, ignoring case; the
        /// explicit end-user file is not consulted. An unknown Id or a missing list gives false.
        /// </summary>
        private bool UsuarioFinalEmpresaCentralContabil(string usuario, string empresaPastaId)
        {
            if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(empresaPastaId)) return false;
            var empresa = LerEmpresasCentralContabil()
                .FirstOrDefault(item => string.Equals(item.Id, empresaPastaId, StringComparison.OrdinalIgnoreCase));
            return empresa != null &&
                   (empresa.UsuariosFinais ?? new System.Collections.Generic.List<string>())
                       .Contains(usuario.Trim(), System.StringComparer.OrdinalIgnoreCase);
        }

        private string UsuariosFinaisCentralContabilPath()
        {
            // Current end-user file inside the upload folder, used for all reads and writes.
            return Path.Combine(UploadFolder(), "usuarios-finais-explicitos-central-contabil.json");
        }

        private string UsuariosFinaisCentralContabilLegacyPath()
        {
            // Older location under the intranet folder, read only while the current file is
            // missing and ProjetoLegadoCentralContabil is true.
            return Path.Combine(mpath(""), "intranet", "usuarios-finais-explicitos-central-contabil.json");
        }

        /// <summary>
        /// Returns trimmed, non-blank logins as a case-insensitive set. A missing, unreadable or
        /// invalid file yields an empty set rather than an exception.
        /// </summary>
        private System.Collections.Generic.HashSet<string> LerUsuariosFinaisCentralContabil()
        {
            var path = UsuariosFinaisCentralContabilPath();
            // Copies the legacy list through the save method, so later calls find the current file
            // and skip this branch.
            if (!System.IO.File.Exists(path) && ProjetoLegadoCentralContabil())
            {
                var legacy = UsuariosFinaisCentralContabilLegacyPath();
                if (System.IO.File.Exists(legacy))
                {
                    // A failed legacy copy is ignored. The existence check that follows then
                    // returns an empty set if nothing was written.
                    try
                    {
                        var legadoLogins = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(System.IO.File.ReadAllText(legacy))
                                           ?? new System.Collections.Generic.List<string>();
                        SalvarUsuariosFinaisCentralContabil(legadoLogins);
                    }
                    catch { }
                }
            }
            if (!System.IO.File.Exists(path))
                return new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            try
            {
                var logins = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(
                                 System.IO.File.ReadAllText(path))
                             ?? new System.Collections.Generic.List<string>();
                return logins
                    .Where(login => !string.IsNullOrWhiteSpace(login))
                    .Select(login => login.Trim())
                    .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Normalises logins and writes them as an indented JSON array to a .tmp file beside the
        /// target. The temp file is then moved over the target, so the target changes only after
        /// the full content is written.
        /// </summary>
        private void SalvarUsuariosFinaisCentralContabil(System.Collections.Generic.IEnumerable<string> logins)
        {
            var path = UsuariosFinaisCentralContabilPath();
            // Creates the upload folder when absent, so the first save, including the legacy copy,
            // can write.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            var temp = path + ".tmp";
            // Trims, drops blanks, keeps the first of case-insensitive duplicates, and sorts
            // ignoring case. For example, " user1 ", "USER1", "" and "abc" give abc and user1.
            var ordenados = (logins ?? System.Linq.Enumerable.Empty<string>())
                .Where(login => !string.IsNullOrWhiteSpace(login))
                .Select(login => login.Trim())
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .OrderBy(login => login, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
            System.IO.File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(ordenados, new System.Text.Json.JsonSerializerOptions()
            {
                WriteIndented = true
            }));
            System.IO.File.Move(temp, path, true);
        }

        /// <summary>
        /// Grants the given login the "final" role with all four view flags set to true.
        /// </summary>
        private static PdfDocumentAccess AcessoUsuarioFinalCentralContabil(string login)
        {
            return new PdfDocumentAccess
            {
                Login = login,
                Papel = "final",
                VerDocumento = true,
                VerIndicadores = true,
                VerResumo = true,
                VerApresentacao = true
            };
        }

        /// <summary>
        /// Module from the session value "modulo", trimmed; empty when unset.
        /// </summary>
        private string ProjetoCentralContabil()
        {
            return (Session("modulo") ?? "").Trim();
        }

        /// <summary>
        /// Returns the trimmed reportbrand of the aplicativos row for the session module and
        /// company. It returns the fixed default when the module, company or stored value is blank,
        /// or when no row exists. An ALTER TABLE adding the column is issued before each select.
        /// </summary>
        private string MarcaRelatorioCentralContabil()
        {
            // Doubles single quotes for the values placed inside the filter literals.
            string Sql(string valor) => (valor ?? "").Replace("'", "''");
            var modulo = ProjetoCentralContabil();
            var empresa = (Session("lempresa") ?? "").Trim();
            if (string.IsNullOrWhiteSpace(modulo) || string.IsNullOrWhiteSpace(empresa)) return "MyBI";

            rodascalar("ALTER TABLE aplicativos ADD COLUMN reportbrand TEXT", fconexaoap(), "sqlite");
            var tabela = ExecutaSQLDataTable(
                $"SELECT reportbrand FROM aplicativos WHERE modulo='{Sql(modulo)}' AND empresa='{Sql(empresa)}'",
                fconexaoap(), "sqlite");
            var valor = tabela != null && tabela.Rows.Count > 0
                ? (tabela.Rows[0]["reportbrand"]?.ToString() ?? "").Trim()
                : "";
            return string.IsNullOrWhiteSpace(valor) ? "MyBI" : valor;
        }

        /// <summary>
        /// Maps each ListaUser row to a login (Nome without a trailing " (inativo)", ignoring case,
        /// so "user1 (Inativo)" gives user1), a friendly name, a type and a company. Each of the
        /// last three is empty when its column is missing. Blank logins are dropped, and a
        /// non-blank termo keeps rows whose login, name or type contains it, ignoring case. Company
        /// is not searched. Duplicate logins keep their first row, and the result is sorted by
        /// login.
        /// </summary>
        private System.Collections.Generic.List<(string Login, string Nome, string Tipo, string Empresa)> UsuariosCentralContabil(string termo = "")
        {
            var tabela = ListaUser(Session("lempresa"), Session("login"), false);
            if (tabela == null) return new System.Collections.Generic.List<(string Login, string Nome, string Tipo, string Empresa)>();

            termo = (termo ?? "").Trim();
            return tabela.Rows.Cast<DataRow>()
                .Select(row =>
                {
                    var logonome = System.Text.RegularExpressions.Regex.Replace((row["Nome"]?.ToString() ?? "").Trim(),
                        @"\s+\(inativo\)$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    var nome = tabela.Columns.Contains("Nome Amigável") ? (row["Nome Amigável"]?.ToString() ?? "").Trim() : "";
                    var tipo = tabela.Columns.Contains("Tipo") ? (row["Tipo"]?.ToString() ?? "").Trim() : "";
                    var empresa = tabela.Columns.Contains("Empresa") ? (row["Empresa"]?.ToString() ?? "").Trim() : "";
                    return (Login: logonome, Nome: nome, Tipo: tipo, Empresa: empresa);
                })
                .Where(item => !string.IsNullOrWhiteSpace(item.Login) &&
                               (string.IsNullOrWhiteSpace(termo) ||
                                item.Login.Contains(termo, StringComparison.OrdinalIgnoreCase) ||
                                item.Nome.Contains(termo, StringComparison.OrdinalIgnoreCase) ||
                                item.Tipo.Contains(termo, StringComparison.OrdinalIgnoreCase)))
                .GroupBy(item => item.Login, System.StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(item => item.Login, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Same read rules as the end-user file, taken from UsuariosContabeisPath with no legacy
        /// fallback. A missing or invalid file gives an empty case-insensitive set.
        /// </summary>
        private System.Collections.Generic.HashSet<string> LerUsuariosContabeisCentralContabil()
        {
            var path = UsuariosContabeisPath();
            if (!System.IO.File.Exists(path))
                return new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            try
            {
                var logins = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(
                                 System.IO.File.ReadAllText(path))
                             ?? new System.Collections.Generic.List<string>();
                return logins
                    .Where(login => !string.IsNullOrWhiteSpace(login))
                    .Select(login => login.Trim())
                    .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Same normalisation and temp-then-move write as the end-user save. The containing folder
        /// must already exist, since it is not created here.
        /// </summary>
        private void SalvarUsuariosContabeisCentralContabil(System.Collections.Generic.IEnumerable<string> logins)
        {
            var path = UsuariosContabeisPath();
            var temp = path + ".tmp";
            var ordenados = (logins ?? System.Linq.Enumerable.Empty<string>())
                .Where(login => !string.IsNullOrWhiteSpace(login))
                .Select(login => login.Trim())
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .OrderBy(login => login, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
            System.IO.File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(ordenados, new System.Text.Json.JsonSerializerOptions()
            {
                WriteIndented = true
            }));
            System.IO.File.Move(temp, path, true);
        }

        /// <summary>
        /// Allows management when the adm value is one of the accepted words, or the login is adm
        /// or master. Otherwise it tests the adm column of the first usuarios row whose login
        /// matches ignoring case, using the same words. Lookup errors leave the result false. The
        /// verdict is stored in HttpContext.Items, so later calls in the same request reuse it.
        /// </summary>
        private bool PodeGerenciarUsuariosContabeisCentralContabil()
        {
            // A cached false is reused too, so a denied user is not queried again within the
            // request.
            if (HttpContext.Items.TryGetValue("CentralContabil.UsuarioAdministrador", out var cache) && cache is bool cached)
                return cached;

            bool PerfilAdministrativo(string valor) =>
                valor.Equals("sim", StringComparison.OrdinalIgnoreCase) ||
                valor.Equals("adm", StringComparison.OrdinalIgnoreCase) ||
                valor.Equals("administrador", StringComparison.OrdinalIgnoreCase) ||
                valor.Equals("criador", StringComparison.OrdinalIgnoreCase) ||
                valor.Equals("usuario", StringComparison.OrdinalIgnoreCase) ||
                valor.Equals("true", StringComparison.OrdinalIgnoreCase);

            // ?? falls through only on null, so an empty session value does not consult
            // ContextManager.
            var perfil = (Session("adm") ?? ContextManager.GetValue("adm") ?? "").Trim();
            var usuario = (Session("login") ?? ContextManager.GetValue("login") ?? "").Trim();
            var resultado = PerfilAdministrativo(perfil) ||
                            usuario.Equals("adm", StringComparison.OrdinalIgnoreCase) ||
                            usuario.Equals("master", StringComparison.OrdinalIgnoreCase);

            if (!resultado && !string.IsNullOrWhiteSpace(usuario))
            {
                try
                {
                    string Sql(string valor) => (valor ?? "").Replace("'", "''");
                    var tabela = ExecutaSQLDataTable(
                        "SELECT adm FROM usuarios WHERE lower(usuario)=lower('" + Sql(usuario) + "') LIMIT 1",
                        fconexaou(), "sqlite", "", "", 0);
                    if (tabela != null && tabela.Rows.Count > 0)
                        resultado = PerfilAdministrativo((tabela.Rows[0]["adm"]?.ToString() ?? "").Trim());
                }
                catch { }
            }

            HttpContext.Items["CentralContabil.UsuarioAdministrador"] = resultado;
            return resultado;
        }


/// <summary>
/// Only an adm session value of "sim", ignoring case and surrounding spaces, allows configuring the
/// data source. There is no ContextManager or database fallback here.
/// </summary>
private bool PodeConfigurarFonteDadosCentralContabil()
{
    return string.Equals((Session("adm") ?? "").Trim(), "sim", StringComparison.OrdinalIgnoreCase);
}


/// <summary>
/// Reads the session company's connections with a parameterised query, skipping blank names and
/// trimming fields; a null usuario comes back as an empty string.
/// </summary>
private System.Collections.Generic.List<(string Nome, string Tipo, string Usuario)> ConexoesCentralContabil()
{
    var empresa = (Session("lempresa") ?? "").Trim();
    var conexoes = new System.Collections.Generic.List<(string Nome, string Tipo, string Usuario)>();
    using (var conn = new System.Data.SQLite.SQLiteConnection(fconexaocon()))
    {
        conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"SELECT nome, tipo, coalesce(usuario, '') AS usuario
                                FROM conexoes
                                WHERE empresa=@empresa
                                ORDER BY lower(nome), lower(usuario), lower(tipo)";
            cmd.Parameters.AddWithValue("@empresa", empresa);
            using (var rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                {
                    var nome = (rd["nome"]?.ToString() ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(nome))
                    {
                        conexoes.Add((nome, (rd["tipo"]?.ToString() ?? "").Trim(), (rd["usuario"]?.ToString() ?? "").Trim()));
                    }
                }
                // Rows arrive ordered by lowercase name, user and type, so among duplicates of the
                // same name and user (ignoring case) the first, with the lowest type, is kept. The
                // newline separator keeps ab+c apart from a+bc.
                return conexoes
                    .GroupBy(item => item.Nome + "\n" + item.Usuario, System.StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList();
            }
        }
    }
}

        /// <summary>
        /// Returns false for a blank login without reading. Otherwise it reads the accounting-user
        /// file while holding PdfAnalysisStoreLock, so the read does not interleave with other code
        /// holding that lock.
        /// </summary>
        private bool UsuarioContabilCentralContabil(string usuario)
        {
            if (string.IsNullOrWhiteSpace(usuario)) return false;
            lock (PdfAnalysisStoreLock)
            {
                return LerUsuariosContabeisCentralContabil().Contains(usuario.Trim());
            }
        }
    }
}
