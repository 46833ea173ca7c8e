/*
 * Stores Central Contabil data as indented JSON files: month lists, companies, the data-source
 * configuration, indicators and calculations. It also caches balances on disk, one file per
 * company and month. Every writer serializes to a temporary file and then moves it over the target
 * with overwrite, so readers see either the old file or the new one, never a half-written one.
 * Readers return empty lists or a default configuration when a file is missing or cannot be
 * parsed. A cached month is reused only when its stored signature equals the one computed by
 * AssinaturaCacheSaldosCentralContabil. Source data comes from ExecutarFonteCentralContabil, which
 * runs either a stored procedure or a validated query.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Data;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using System.Globalization;
using System.Net;
using System.IO;
using System.Text.Json;
using static System.Net.WebRequestMethods;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using System.Net.Mail;
using System.DirectoryServices.Protocols;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Keeps only values shaped like 20YY-MM with month 01–12 and removes duplicates. It sorts
        /// them newest first: months are zero-padded, so ordinal order is chronological ("2024-10"
        /// comes before "2024-09"). A null argument writes an empty JSON array.
        /// </summary>
        private void SalvarMesesCentralContabil(IEnumerable<string> meses)
        {
            var caminho = MesesCentralContabilPath();
            // Needed on the first save, since WriteAllText does not create missing folders. It
            // does nothing if the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
            var temporario = caminho + ".tmp";
            var lista = (meses ?? Enumerable.Empty<string>())
                .Where(mes => System.Text.RegularExpressions.Regex.IsMatch(mes ?? "", @"^20\d{2}-(0[1-9]|1[0-2])$"))
                .Distinct(StringComparer.Ordinal)
                .OrderByDescending(mes => mes, StringComparer.Ordinal)
                .ToList();
            System.IO.File.WriteAllText(temporario, JsonSerializer.Serialize(lista, new JsonSerializerOptions { WriteIndented = true }));
            // Writing to the side file and then replacing the target in one move means a crash
            // mid-write leaves only the .tmp file behind, with the previous JSON intact.
            System.IO.File.Move(temporario, caminho, true);
        }

        /// <summary>
        /// Falls through in order: the current file, then (when ProjetoLegadoCentralContabil allows
        /// it) the legacy file, then an empty list. A current file that exists but fails to parse
        /// also falls through to the legacy file. The legacy data is then written over it.
        /// </summary>
        private List<CentralContabilEmpresa> LerEmpresasCentralContabil()
        {
            var caminho = EmpresasCentralContabilPath();
            if (System.IO.File.Exists(caminho))
            {
                try
                {
                    return JsonSerializer.Deserialize<List<CentralContabilEmpresa>>(System.IO.File.ReadAllText(caminho)) ?? new List<CentralContabilEmpresa>();
                }
                catch
                {
                }
            }

            var caminhoLegado = EmpresasCentralContabilLegacyPath();
            if (ProjetoLegadoCentralContabil() && System.IO.File.Exists(caminhoLegado))
            {
                try
                {
                    // The list returned here is the raw deserialized one.
                    // SalvarEmpresasCentralContabil writes a filtered, name-sorted copy, so
                    // entries without Id or Nome disappear from the next read.
                    var empresas = JsonSerializer.Deserialize<List<CentralContabilEmpresa>>(System.IO.File.ReadAllText(caminhoLegado)) ?? new List<CentralContabilEmpresa>();
                    // If this save throws, the catch below also swallows it, and the method
                    // returns an empty list instead of the legacy companies.
                    SalvarEmpresasCentralContabil(empresas);
                    return empresas;
                }
                catch
                {
                }
            }

            return new List<CentralContabilEmpresa>();
        }

        /// <summary>
        /// Drops null entries and those with a blank Id or Nome, then sorts by name ignoring case.
        /// Duplicates are not removed.
        /// </summary>
        private void SalvarEmpresasCentralContabil(IEnumerable<CentralContabilEmpresa> empresas)
        {
            var caminho = EmpresasCentralContabilPath();
            Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
            var temporario = caminho + ".tmp";
            var lista = (empresas ?? Enumerable.Empty<CentralContabilEmpresa>())
                .Where(empresa => empresa != null && !string.IsNullOrWhiteSpace(empresa.Id) && !string.IsNullOrWhiteSpace(empresa.Nome))
                .OrderBy(empresa => empresa.Nome, StringComparer.OrdinalIgnoreCase)
                .ToList();
            System.IO.File.WriteAllText(temporario, JsonSerializer.Serialize(lista, new JsonSerializerOptions { WriteIndented = true }));
            System.IO.File.Move(temporario, caminho, true);
        }

        /// <summary>
        /// An explicit VisivelMenu value wins. When it is null, the company shows only if it has no
        /// CodigoExterno, e.g. null plus CodigoExterno "X" means hidden.
        /// </summary>
        private static bool EmpresaVisivelMenuCentralContabil(CentralContabilEmpresa empresa)
        {
            return empresa.VisivelMenu ?? string.IsNullOrWhiteSpace(empresa.CodigoExterno);
        }

        private CentralContabilFonteDadosConfiguracao LerFonteDadosCentralContabil()
        {
            var caminho = FonteDadosCentralContabilPath();
            if (!System.IO.File.Exists(caminho))
                return new CentralContabilFonteDadosConfiguracao();

            try
            {
                var configuracao = JsonSerializer.Deserialize<CentralContabilFonteDadosConfiguracao>(System.IO.File.ReadAllText(caminho)) ?? new CentralContabilFonteDadosConfiguracao();
                // The JSON deserializer builds dictionaries with its default, case-sensitive
                // comparer. This line only fills a missing dictionary, so lookups by company go
                // through the case-insensitive scan in ResolverFonteDadosCentralContabil.
                configuracao.ConfiguracoesPorEmpresa ??= new Dictionary<string, CentralContabilFonteDadosConfiguracao>(StringComparer.OrdinalIgnoreCase);
                return configuracao;
            }
            catch
            {
                return new CentralContabilFonteDadosConfiguracao();
            }
        }

        /// <summary>
        /// Same temporary-file-then-move pattern as the other writers. The configuration is saved
        /// as given, without normalization.
        /// </summary>
        private void SalvarFonteDadosCentralContabil(CentralContabilFonteDadosConfiguracao configuracao)
        {
            var caminho = FonteDadosCentralContabilPath();
            Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
            var temporario = caminho + ".tmp";
            System.IO.File.WriteAllText(temporario, JsonSerializer.Serialize(configuracao, new JsonSerializerOptions { WriteIndented = true }));
            System.IO.File.Move(temporario, caminho, true);
        }

        /// <summary>
        /// Builds one text from everything that changes cached balances and hashes it. The text
        /// holds the upload folder, the connection, ERP, balances query and FonteSaldos, the
        /// company Id and external code, and one line per indicator and calculation. Items are
        /// sorted by id and their account lists sorted ignoring case, so reordering the stored
        /// files does not change the hash. Fields left out, such as Query and QueryPeriodos, do not
        /// invalidate the cache.
        /// </summary>
        private string AssinaturaCacheSaldosCentralContabil(CentralContabilFonteDadosConfiguracao configuracao, CentralContabilEmpresa? empresa, IEnumerable<CentralContabilIndicadorFonte> indicadores, IEnumerable<CentralContabilCalculoFonte> calculos)
        {
            var indicadoresAssinatura = (indicadores ?? Enumerable.Empty<CentralContabilIndicadorFonte>())
                .OrderBy(item => item.IndicadorId, StringComparer.OrdinalIgnoreCase)
                .Select(item => string.Join("|", new[]
                {
                    item.IndicadorId ?? "",
                    item.Nome ?? "",
                    item.Categoria ?? "",
                    item.Parametro ?? "",
                    item.PendenteConfiguracao ? "1" : "0",
                    item.Formula ?? "",
                    item.Expressao ?? "",
                    string.Join(",", (item.Contas ?? new List<string>()).OrderBy(conta => conta, StringComparer.OrdinalIgnoreCase))
                }));
            var calculosAssinatura = (calculos ?? Enumerable.Empty<CentralContabilCalculoFonte>())
                .OrderBy(item => item.CalculoId, StringComparer.OrdinalIgnoreCase)
                .Select(item => string.Join("|", new[]
                {
                    item.CalculoId ?? "",
                    item.ContaId ?? "",
                    item.Nome ?? "",
                    item.Expressao ?? "",
                    string.Join(",", (item.Contas ?? new List<string>()).OrderBy(conta => conta, StringComparer.OrdinalIgnoreCase))
                }));
            var texto = string.Join("\n", new[]
            {
                UploadFolder(),
                configuracao?.Conexao ?? "",
                configuracao?.UsuarioConexao ?? "",
                configuracao?.Erp ?? "",
                configuracao?.QuerySaldos ?? "",
                JsonSerializer.Serialize(configuracao?.FonteSaldos ?? new CentralContabilFonteConsultaConfiguracao()),
                empresa?.Id ?? "",
                empresa?.CodigoExterno ?? "",
                string.Join("\n", indicadoresAssinatura),
                string.Join("\n", calculosAssinatura)
            });
            // SHA-256 gives 32 bytes. ToHexString turns them into 64 uppercase hex characters,
            // which are compared ordinally against the cached value.
            var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(texto));
            return Convert.ToHexString(hash);
        }

        private string CaminhoCacheSaldosCentralContabil(string empresaId, string anoMes)
        {
            // The id is trimmed and uppercased before hashing, so " abc" and "ABC" share cache
            // files. Only the first 24 hex characters (96 bits) are kept, giving names like
            // <24hex>_2024-05.json. anoMes is not checked here; callers pass already-validated
            // periods.
            var empresa = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes((empresaId ?? "").Trim().ToUpperInvariant()))).Substring(0, 24);
            return Path.Combine(CacheSaldosCentralContabilFolder(), empresa + "_" + anoMes + ".json");
        }

        /// <summary>
        /// All or nothing: returns true only when every valid requested period has a file whose
        /// signature matches. Any missing file, mismatch or exception gives false, yet valores may
        /// already hold rows from earlier periods, so callers must go by the return value. Invalid
        /// and duplicate periods are dropped first, and an empty result counts as a miss.
        /// </summary>
        private bool TentarLerCacheSaldosCentralContabil(string empresaId, IEnumerable<string> periodos, string assinatura, out List<CentralContabilValorContaFonte> valores)
        {
            valores = new List<CentralContabilValorContaFonte>();
            try
            {
                var periodosNormalizados = (periodos ?? Enumerable.Empty<string>())
                    .Where(item => System.Text.RegularExpressions.Regex.IsMatch(item ?? "", @"^20\d{2}-(0[1-9]|1[0-2])$"))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                if (periodosNormalizados.Count == 0)
                    return false;

                foreach (var periodo in periodosNormalizados)
                {
                    var caminho = CaminhoCacheSaldosCentralContabil(empresaId, periodo);
                    if (!System.IO.File.Exists(caminho))
                        return false;

                    var cache = JsonSerializer.Deserialize<CentralContabilCacheSaldosFonte>(System.IO.File.ReadAllText(caminho));
                    if (cache == null || !string.Equals(cache.Assinatura, assinatura, StringComparison.Ordinal))
                        return false;

                    // Filtering by period guards against rows of other months stored in the same
                    // file, so each month contributes only its own rows.
                    valores.AddRange((cache.Valores ?? new List<CentralContabilValorContaFonte>())
                        .Where(item => item.AnoMes == periodo));
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes one file per period. The periods are the union of the expected ones and those
        /// found in the values. An expected month with no rows still gets a file with an empty
        /// list, so a later read counts it as a hit. For example, expected 2024-01 and 2024-02 with
        /// rows only for 2024-01 gives two files, the second empty.
        /// </summary>
        private void SalvarCacheSaldosCentralContabil(string empresaId, string assinatura, IEnumerable<CentralContabilValorContaFonte> valores, IEnumerable<string> periodosEsperados)
        {
            try
            {
                var pasta = CacheSaldosCentralContabilFolder();
                Directory.CreateDirectory(pasta);
                var valoresNormalizados = (valores ?? Enumerable.Empty<CentralContabilValorContaFonte>())
                    .Where(item => System.Text.RegularExpressions.Regex.IsMatch(item.AnoMes ?? "", @"^20\d{2}-(0[1-9]|1[0-2])$"))
                    .ToList();
                var periodos = (periodosEsperados ?? Enumerable.Empty<string>())
                    .Concat(valoresNormalizados.Select(item => item.AnoMes))
                    .Where(item => System.Text.RegularExpressions.Regex.IsMatch(item ?? "", @"^20\d{2}-(0[1-9]|1[0-2])$"))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();

                foreach (var periodo in periodos)
                {
                    var caminho = CaminhoCacheSaldosCentralContabil(empresaId, periodo);
                    // A GUID makes each temporary name unique, so concurrent writers for the same
                    // month never write into one side file. The last move wins.
                    var temporario = caminho + ".tmp." + Guid.NewGuid().ToString("N");
                    var cache = new CentralContabilCacheSaldosFonte
                    {
                        Assinatura = assinatura,
                        DataHoraUtc = DateTime.UtcNow,
                        Valores = valoresNormalizados.Where(item => item.AnoMes == periodo).ToList()
                    };
                    System.IO.File.WriteAllText(temporario, JsonSerializer.Serialize(cache));
                    System.IO.File.Move(temporario, caminho, true);
                }
            }
            catch
            {
                // O cache acelera o calculo, mas nunca deve impedir Dashboard e Relatorios.
            }
        }

        /// <summary>
        /// A per-company entry, matched by key ignoring case, takes precedence; otherwise the
        /// global configuration is used. The returned object is the stored instance itself, so
        /// changing it changes what SalvarFonteDadosCentralContabil would write.
        /// CopiarConfiguracaoFonteDadosCentralContabil gives an independent copy.
        /// </summary>
        private static CentralContabilFonteDadosConfiguracao ResolverFonteDadosCentralContabil(CentralContabilFonteDadosConfiguracao? configuracao, string empresaId)
        {
            if (configuracao?.ConfiguracoesPorEmpresa != null && !string.IsNullOrWhiteSpace(empresaId))
            {
                var propria = configuracao.ConfiguracoesPorEmpresa.FirstOrDefault(item => string.Equals(item.Key, empresaId, StringComparison.OrdinalIgnoreCase)).Value;
                if (propria != null)
                    return propria;
            }

            return configuracao ?? new CentralContabilFonteDadosConfiguracao();
        }

        /// <summary>
        /// Produces a detached, single-level copy. Null strings become empty, the ERP defaults to
        /// "alterdata", and the three source definitions are deep-copied. ConfiguracoesPorEmpresa
        /// is not set here.
        /// </summary>
        private static CentralContabilFonteDadosConfiguracao CopiarConfiguracaoFonteDadosCentralContabil(CentralContabilFonteDadosConfiguracao? origem)
        {
            return new CentralContabilFonteDadosConfiguracao
            {
                Conexao = origem?.Conexao ?? "",
                UsuarioConexao = origem?.UsuarioConexao ?? "",
                Erp = origem?.Erp ?? "alterdata",
                Query = origem?.Query ?? "",
                QueryPeriodos = origem?.QueryPeriodos ?? "",
                QuerySaldos = origem?.QuerySaldos ?? "",
                FontePlano = CopiarFonteConsultaCentralContabil(origem?.FontePlano),
                FontePeriodos = CopiarFonteConsultaCentralContabil(origem?.FontePeriodos),
                FonteSaldos = CopiarFonteConsultaCentralContabil(origem?.FonteSaldos)
            };
        }

        /// <summary>
        /// Any mode other than "procedure" (any case), including null, becomes "query". Fresh
        /// case-insensitive dictionaries keep the copy's edits away from the source. Source keys
        /// differing only by case make the Dictionary constructor throw ArgumentException.
        /// </summary>
        private static CentralContabilFonteConsultaConfiguracao CopiarFonteConsultaCentralContabil(CentralContabilFonteConsultaConfiguracao? origem)
        {
            return new CentralContabilFonteConsultaConfiguracao
            {
                Modo = string.Equals(origem?.Modo, "procedure", StringComparison.OrdinalIgnoreCase) ? "procedure" : "query",
                Procedure = origem?.Procedure ?? "",
                Campos = new Dictionary<string, string>(origem?.Campos ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
                Parametros = new Dictionary<string, string>(origem?.Parametros ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
            };
        }

        private static bool UsaProcedureCentralContabil(CentralContabilFonteConsultaConfiguracao? fonte)
        {
            return string.Equals(fonte?.Modo, "procedure", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles embedded quotes, e.g. O'Brien becomes
        /// 'O''Brien'. Null becomes ''.
        /// </summary>
        private static string LiteralSqlCentralContabil(string? valor)
        {
            return "'" + (valor ?? "").Replace("'", "''", StringComparison.Ordinal) + "'";
        }

        /// <summary>
        /// Turns a mapping source name into a SQL literal. A valid anoMes pins both ends of the
        /// range to that month. Otherwise the earliest and latest valid periods are used, and with
        /// none the range runs from 35 months ago through the current month. Example: periodos
        /// 2024-03 and 2024-01 with empty anoMes give data_inicial '2024-01-01', data_final
        /// '2024-03-31', ano_mes '2024-03' and periodos '2024-01,2024-03'.
        /// </summary>
        private static string ValorParametroProcedureCentralContabil(string? origem, string empresaId, string anoMes, IEnumerable<string> periodos)
        {
            var periodosNormalizados = (periodos ?? Enumerable.Empty<string>())
                .Where(item => System.Text.RegularExpressions.Regex.IsMatch(item ?? "", @"^20\d{2}-(0[1-9]|1[0-2])$"))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(item => item, StringComparer.Ordinal)
                .ToList();
            var anoMesNormalizado = System.Text.RegularExpressions.Regex.IsMatch(anoMes ?? "", @"^20\d{2}-(0[1-9]|1[0-2])$") ? anoMes : "";
            var periodoInicial = anoMesNormalizado.Length > 0
                ? anoMesNormalizado
                : (periodosNormalizados.FirstOrDefault() ?? DateTime.Today.AddMonths(-35).ToString("yyyy-MM", CultureInfo.InvariantCulture));
            var periodoFinal = anoMesNormalizado.Length > 0
                ? anoMesNormalizado
                : (periodosNormalizados.LastOrDefault() ?? DateTime.Today.ToString("yyyy-MM", CultureInfo.InvariantCulture));
            var dataInicial = DateTime.TryParseExact(periodoInicial + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dataInicialTemp)
                ? dataInicialTemp
                : new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            var dataFinalBase = DateTime.TryParseExact(periodoFinal + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dataFinalTemp)
                ? dataFinalTemp
                : dataInicial;
            // First day of the next month minus one day gives the month's last day, e.g.
            // 2024-02-01 becomes 2024-02-29.
            var dataFinal = dataFinalBase.AddMonths(1).AddDays(-1);

            // The source name is trimmed and lowercased, so " Data_Final " still matches. Unknown
            // names yield the unquoted NULL keyword.
            return (origem ?? "").Trim().ToLowerInvariant() switch
            {
                "empresa_id" => LiteralSqlCentralContabil(empresaId),
                "ano_mes" => LiteralSqlCentralContabil(periodoFinal),
                "data_inicial" => LiteralSqlCentralContabil(dataInicial.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                "data_final" => LiteralSqlCentralContabil(dataFinal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                "periodos" => LiteralSqlCentralContabil(string.Join(",", periodosNormalizados)),
                _ => "NULL"
            };
        }

        private static string ComandoProcedureCentralContabil(CentralContabilFonteConsultaConfiguracao? fonte, string empresaId = "", string anoMes = "", IEnumerable<string>? periodos = null)
        {
            var procedure = (fonte?.Procedure ?? "").Trim();
            if (!System.Text.RegularExpressions.Regex.IsMatch(procedure, @"^(?:\[[^\]]+\]|[\p{L}_][\p{L}\p{N}_$#@]*)(?:\.(?:\[[^\]]+\]|[\p{L}_][\p{L}\p{N}_$#@]*))?$"))
                throw new InvalidOperationException("Selecione uma procedure válida.");

            var parametros = (fonte?.Parametros ?? new Dictionary<string, string>())
                .Where(item => System.Text.RegularExpressions.Regex.IsMatch(item.Key ?? "", @"^@[\p{L}_][\p{L}\p{N}_$#@]*$"))
                .Select(item => item.Key + " = " + ValorParametroProcedureCentralContabil(item.Value, empresaId, anoMes, periodos ?? Enumerable.Empty<string>()));
            return "EXEC " + procedure + (parametros.Any() ? " " + string.Join(", ", parametros) : "");
        }

        /// <summary>
        /// Renames procedure result columns in place, from each mapped source column to its alias,
        /// matching names ignoring case. A rename is skipped when a column with the alias already
        /// exists, since DataColumn would throw a duplicate-name error. Mappings run in dictionary
        /// order, so a chained mapping can see names renamed earlier.
        /// </summary>
        private static DataTable AplicarMapeamentoProcedureCentralContabil(DataTable? tabela, CentralContabilFonteConsultaConfiguracao? fonte)
        {
            if (tabela == null) tabela = new DataTable();
            foreach (var campo in fonte?.Campos ?? new Dictionary<string, string>())
            {
                var alias = (campo.Key ?? "").Trim();
                var origem = (campo.Value ?? "").Trim();
                if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(origem)) continue;
                var coluna = tabela.Columns.Cast<DataColumn>().FirstOrDefault(candidate => string.Equals(candidate.ColumnName, origem, StringComparison.OrdinalIgnoreCase));
                if (coluna == null) continue;
                if (!tabela.Columns.Cast<DataColumn>().Any(candidate => string.Equals(candidate.ColumnName, alias, StringComparison.OrdinalIgnoreCase)))
                    coluna.ColumnName = alias;
            }
            return tabela;
        }

        /// <summary>
        /// Procedure mode builds an EXEC command and maps the result columns afterwards. Query mode
        /// applies the parameters to the query text and runs the executor's validation first. A
        /// non-empty validation message aborts with InvalidOperationException before anything runs.
        /// Procedure commands skip that validation and rely on the name and parameter checks in
        /// ComandoProcedureCentralContabil.
        /// </summary>
        private DataTable ExecutarFonteCentralContabil(MyBI_AIController executor, string conexao, string usuarioConexao, string query, CentralContabilFonteConsultaConfiguracao? fonte, int timeoutSegundos, string empresaId = "", string anoMes = "", IEnumerable<string>? periodos = null)
        {
            var usaProcedure = UsaProcedureCentralContabil(fonte);
            var comando = usaProcedure
                ? ComandoProcedureCentralContabil(fonte, empresaId, anoMes, periodos)
                : AplicarParametrosQueryFonteCentralContabil(query ?? "", empresaId, anoMes, periodos);
            if (!usaProcedure)
            {
                var validacao = executor.ValidarQueryFonteAgente(comando);
                if (!string.IsNullOrWhiteSpace(validacao)) throw new InvalidOperationException(validacao);
            }

            // The session's "lempresa" value is trimmed, and a missing one is sent as an empty
            // string.
            var tabela = executor.ExecutarQueryFonteAgente(conexao, comando, (Session("lempresa") ?? "").Trim(), timeoutSegundos, usuarioConexao);
            return usaProcedure ? AplicarMapeamentoProcedureCentralContabil(tabela, fonte) : tabela;
        }

        /// <summary>
        /// Any read or parse error yields an empty list rather than an exception.
        /// </summary>
        private List<CentralContabilIndicadorFonte> LerIndicadoresFonteDadosCentralContabil()
        {
            var caminho = IndicadoresFonteDadosCentralContabilPath();
            if (!System.IO.File.Exists(caminho)) return new List<CentralContabilIndicadorFonte>();
            try
            {
                var indicadores = JsonSerializer.Deserialize<List<CentralContabilIndicadorFonte>>(System.IO.File.ReadAllText(caminho)) ?? new List<CentralContabilIndicadorFonte>();
                foreach (var item in indicadores)
                {
                    // Takes the names inside braces in the expression, trimmed, case-insensitively
                    // distinct and capped at 2000. For example, "{1.1} - {2.1} + {1.1}" gives 1.1
                    // and 2.1.
                    var contas = System.Text.RegularExpressions.Regex.Matches(item.Expressao ?? "", @"\{([^{}]+)\}")
                        .Cast<System.Text.RegularExpressions.Match>()
                        .Select(match => match.Groups[1].Value.Trim())
                        .Where(conta => !string.IsNullOrWhiteSpace(conta))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(2000)
                        .ToList();
                    // Stored Contas are replaced only when the expression has placeholders, so
                    // indicators without braces keep their saved account list.
                    if (contas.Count > 0) item.Contas = contas;
                }
                return indicadores;
            }
            catch { return new List<CentralContabilIndicadorFonte>(); }
        }

        /// <summary>
        /// Unlike the other writers, this one does not create the folder, so it must already exist.
        /// The list is saved as given, with no filtering or sorting.
        /// </summary>
        private void SalvarIndicadoresFonteDadosCentralContabil(IEnumerable<CentralContabilIndicadorFonte> indicadores)
        {
            var caminho = IndicadoresFonteDadosCentralContabilPath();
            var temporario = caminho + ".tmp";
            System.IO.File.WriteAllText(temporario, JsonSerializer.Serialize(indicadores, new JsonSerializerOptions { WriteIndented = true }));
            System.IO.File.Move(temporario, caminho, true);
        }

        private List<CentralContabilCalculoFonte> LerCalculosFonteDadosCentralContabil()
        {
            var caminho = CalculosFonteDadosCentralContabilPath();
            if (!System.IO.File.Exists(caminho)) return new List<CentralContabilCalculoFonte>();
            try
            {
                var calculos = JsonSerializer.Deserialize<List<CentralContabilCalculoFonte>>(System.IO.File.ReadAllText(caminho)) ?? new List<CentralContabilCalculoFonte>();
                foreach (var item in calculos)
                {
                    // For calculations the account list is always rebuilt from the expression, so
                    // an expression without braces leaves Contas empty.
                    item.Contas = System.Text.RegularExpressions.Regex.Matches(item.Expressao ?? "", @"\{([^{}]+)\}")
                        .Cast<System.Text.RegularExpressions.Match>()
                        .Select(match => match.Groups[1].Value.Trim())
                        .Where(conta => !string.IsNullOrWhiteSpace(conta))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(2000)
                        .ToList();
                }
                // Entries lacking EmpresaId or ContaId are dropped from the result but stay in the
                // file.
                return calculos.Where(item => item != null && !string.IsNullOrWhiteSpace(item.EmpresaId) && !string.IsNullOrWhiteSpace(item.ContaId)).ToList();
            }
            catch { return new List<CentralContabilCalculoFonte>(); }
        }
    }
}
