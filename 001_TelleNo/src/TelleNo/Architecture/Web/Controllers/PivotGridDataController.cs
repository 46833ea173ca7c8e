/*
 * Serves a DevExtreme pivot grid from a DataTable that the base controller's pega_dados builds
 * from the request's user data. Get and ExportCsv share PivotGridDataCache, keyed by a signature
 * of that user data. On a miss each takes the signature's load gate and checks the cache again, so
 * a request that waited reuses a table another request just loaded. Get narrows the table to the
 * columns the load options reference and passes it to DynamicDataTableLoader, answering with an
 * empty-shaped result when loading fails. ExportCsv rebuilds the grid layout from its saved state
 * JSON and writes filtered, grouped and aggregated rows as CSV. TotalLinhasAntigo returns the row
 * count that Get last stored in ContextManager.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Controllers
{
    [Route("api/[controller]/[action]")]
    public class PivotGridDataController : BaseController
    {
        /// <summary>
        /// Loads the pivot data for one DevExtreme request: a cached or freshly loaded table,
        /// trimmed to the needed columns and run through DynamicDataTableLoader. It returns 408 if
        /// the client aborted, and an empty-shaped result if there is no table or loading throws.
        /// </summary>
        [HttpPost]
        public async Task<object> Get(DataSourceLoadOptions loadOptions, string userData)
        {
            
            // This stopwatch keeps running until the OnCompleted callback, so the last log line
            // also covers serializing and sending the response.
            var total = System.Diagnostics.Stopwatch.StartNew();
            var requestId = HttpContext.TraceIdentifier;
            // ResultadoVazio and FormatarGrupos read loadOptions members, so a null binding is
            // replaced here, before any of them runs.
            loadOptions ??= new DataSourceLoadOptions();
            // The callback runs after the response has been sent. ContentLength is often unset for
            // a JsonResult, in which case the log shows "desconhecido".
            HttpContext.Response.OnCompleted(() =>
            {
                grava_log(
                    "PERF Pivot resposta concluida",
                    total.Elapsed.ToString(),
                    $"request={requestId}; status={HttpContext.Response.StatusCode}; bytes={HttpContext.Response.ContentLength?.ToString() ?? "desconhecido"}");
                return Task.CompletedTask;
            });
            // These selectors are passed to pega_dados on a miss. The cache signature, however,
            // comes from userData alone, so a cached table is reused whatever selectors later
            // requests name.
            var selectors = ObterSeletores(loadOptions);
            var signature = PivotGridDataCache.CreateSignature(userData);
            grava_log(
                "PERF Pivot seletores solicitados",
                selectors.Count.ToString(),
                $"request={requestId}; campos={string.Join(",", selectors)}; grupos={FormatarGrupos(loadOptions)}");

            // This is the fast path without the gate. The gate is taken only when this lookup
            // misses.
            var hit = PivotGridDataCache.TryGet(signature, out var tabelaPivot);
            if (!hit)
            {
                var gate = PivotGridDataCache.GetLoadGate(signature);
                // If the request is cancelled while waiting, this throws before the try block, so
                // Release is skipped for a gate that was never acquired.
                await gate.WaitAsync(HttpContext.RequestAborted);
                try
                {
                    // The second lookup lets a request that queued behind another loader use the
                    // table that loader stored, instead of loading it again.
                    hit = PivotGridDataCache.TryGet(signature, out tabelaPivot);
                    if (!hit)
                    {
                        tabelaPivot = pega_dados(userData, "", selectors);
                        // A table loaded while the client was disconnecting is not cached, so
                        // later requests trigger a fresh load.
                        if (tabelaPivot != null && !HttpContext.RequestAborted.IsCancellationRequested)
                        {
                            PivotGridDataCache.Set(signature, tabelaPivot);
                        }
                    }
                }
                finally
                {
                    // Releasing in finally means an exception in pega_dados does not block every
                    // later load for this signature.
                    gate.Release();
                }
            }

            grava_log(
                "TEMPO pega_dados",
                total.Elapsed.ToString(),
                $"cache={(hit ? "hit" : "miss")}; linhas={tabelaPivot?.Rows.Count}; colunas={tabelaPivot?.Columns.Count}");
            if (tabelaPivot != null)
            {
                // TotalLinhasAntigo reads this value. It is only updated when a table exists.
                ContextManager.SetValue("bi_total_linhas_antigo", tabelaPivot.Rows.Count.ToString());
            }

            if (HttpContext.RequestAborted.IsCancellationRequested)
            {
                // When the client has gone, no DevExtreme result is built from the table.
                return StatusCode(408, new { erro = "A consulta foi interrompida antes de terminar. Nenhum dado parcial foi utilizado." });
            }

            if (tabelaPivot != null)
            {
                var columnTimer = System.Diagnostics.Stopwatch.StartNew();
                // Only columns that the load options reference and that exist in the table are
                // handed to the loader. If none match, all columns are passed.
                var visibleColumns = ObterColunasNecessarias(tabelaPivot, loadOptions);
                grava_log(
                    "PERF Pivot colunas utilizadas",
                    visibleColumns.Length.ToString(),
                    $"total={tabelaPivot.Columns.Count}; linhas={tabelaPivot.Rows.Count}");
                grava_log(
                    "PERF Pivot antes DynamicDataTableLoader",
                    columnTimer.Elapsed.ToString(),
                    $"linhas={tabelaPivot.Rows.Count}; colunas={visibleColumns.Length}");
                object result;
                try
                {
                    result = DynamicDataTableLoader.Load(tabelaPivot, visibleColumns, loadOptions);
                }
                catch (Exception ex)
                {
                    // The innermost exception message is logged in the short entry, while the full
                    // exception goes to the detailed one.
                    var root = ex;
                    while (root.InnerException != null)
                    {
                        root = root.InnerException;
                    }
                    string loadOptionsJson;
                    // Serializing loadOptions can itself throw, so a placeholder is used and the
                    // error log is still written.
                    try
                    {
                        loadOptionsJson = JsonConvert.SerializeObject(loadOptions);
                    }
                    catch
                    {
                        loadOptionsJson = "<erro serializando loadOptions>";
                    }
                    grava_log("ERRO Pivot DataSourceLoader", ex.ToString(), $"seletores={string.Join(",", selectors)}; loadOptions={loadOptionsJson}");
                    grava_log("Pivot retornando estrutura vazia apos erro", root.Message, $"request={requestId}; seletores={string.Join(",", selectors)}", 1);
                    // The client receives the empty structure instead of an error status, so the
                    // grid renders blank.
                    return ResultadoVazio(loadOptions);
                }
                grava_log(
                    "TEMPO DynamicDataTableLoader",
                    columnTimer.Elapsed.ToString(),
                    $"request={requestId}; Total={total.Elapsed}; {DescreverResultado(result)}");
                // A null PropertyNamingPolicy keeps the result's property names unchanged.
                // MaxDepth is raised above System.Text.Json's default of 64 for deeply nested
                // group trees.
                return new JsonResult(result, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    PropertyNamingPolicy = null,
                    MaxDepth = 256
                });
            }

            grava_log("Pivot retornando estrutura vazia sem DataTable", $"request={requestId}", $"seletores={string.Join(",", selectors)}", 1);
            return ResultadoVazio(loadOptions);
        }
        /// <summary>
        /// Builds a result with no rows and one null summary slot per total summary requested. For
        /// example, three TotalSummary entries give summary [null, null, null], so the client finds
        /// the slot count it expects.
        /// </summary>
        private static JsonResult ResultadoVazio(DataSourceLoadOptions loadOptions)
        {
            var measures = loadOptions.TotalSummary?.Length ?? 0;
            return new JsonResult(new
            {
                data = Array.Empty<object>(),
                totalCount = 0,
                groupCount = 0,
                summary = Enumerable.Repeat<object>(null, measures).ToArray()
            });
        }

        /// <summary>
        /// The cast to the base type lets the null-conditional read Group. Each group is logged as
        /// selector[desc=...;expandido=...], or "0" when there is no group list.
        /// </summary>
        private static string FormatarGrupos(DataSourceLoadOptions loadOptions)
        {
            if (((DataSourceLoadOptionsBase)loadOptions)?.Group == null)
            {
                return "0";
            }

            return string.Join(",", loadOptions.Group
                .Where(g => g != null)
                .Select(g => $"{g.Selector}[desc={g.Desc};expandido={g.IsExpanded}]"));
        }

        /// <summary>
        /// Summarizes a LoadResult for the log as its root item count, totals and summary count.
        /// Any other result type, or null, is logged by type name only.
        /// </summary>
        private static string DescreverResultado(object resultado)
        {
            if (resultado is not DevExtreme.AspNet.Data.ResponseModel.LoadResult respostaCarga)
            {
                return "resultado=" + (resultado?.GetType().Name ?? "null");
            }
            var rawDataCount = ContarItens(respostaCarga.data);
            return $"itensRaiz={rawDataCount}; totalCount={respostaCarga.totalCount}; groupCount={respostaCarga.groupCount}; summaries={ContarItens(respostaCarga.summary)}";
        }

        /// <summary>
        /// An ICollection reports Count directly, and any other IEnumerable is walked once to count
        /// it. Null or a non-enumerable value counts as 0.
        /// </summary>
        private static int ContarItens(object valor)
        {
            if (valor is ICollection colecao)
            {
                return colecao.Count;
            }

            if (valor is IEnumerable enumeravel)
            {
                var total = 0;
                foreach (var _ in enumeravel) total++;
                return total;
            }

            return 0;
        }

        /// <summary>
        /// Turns the state's "fields" array into export fields, keeping only row, column and data
        /// fields. Each must name a real column or a virtual date field whose source column exists.
        /// Missing values fall back to caption = field name, areaIndex = int.MaxValue (sorted
        /// last), summaryType "sum" and filterType "include".
        /// </summary>
        private static List<PivotCsvField> ObterCamposCsv(JObject state, DataTable tabela)
        {
            var campos = new List<PivotCsvField>();
            if (state?["fields"] is not JArray fields)
            {
                return campos;
            }

            // Virtual date fields are described in the table's ExtendedProperties as field name
            // mapped to (source column, period). A missing or differently typed entry yields null,
            // and then only real columns qualify.
            var virtuais = tabela.ExtendedProperties["TelleNo.CamposDataVirtuais"] as Dictionary<string, (string Coluna, string Periodo)>;
            foreach (var campo in fields.OfType<JObject>())
            {
                var area = campo.Value<string>("area") ?? string.Empty;
                if (area != "row" && area != "column" && area != "data")
                {
                    continue;
                }

                var fieldName = campo.Value<string>("dataField") ?? campo.Value<string>("name");
                if (string.IsNullOrWhiteSpace(fieldName))
                {
                    continue;
                }

                var temColuna = tabela.Columns.Contains(fieldName);
                (string Coluna, string Periodo) virtualSource = default;
                var temVirtual = virtuais != null && virtuais.TryGetValue(fieldName, out virtualSource) && tabela.Columns.Contains(virtualSource.Coluna);
                if (!temColuna && !temVirtual)
                {
                    continue;
                }

                campos.Add(new PivotCsvField(
                    fieldName,
                    campo.Value<string>("caption") ?? fieldName,
                    area,
                    campo.Value<int?>("areaIndex") ?? int.MaxValue,
                    campo.Value<string>("summaryType") ?? "sum",
                    temVirtual ? virtualSource.Coluna : null,
                    temVirtual ? virtualSource.Periodo : null,
                    campo["filterValues"] as JArray,
                    campo.Value<string>("filterType") ?? "include"));
            }

            return campos;
        }

        /// <summary>
        /// Checks one row against every field that carries filterValues. Comparison is
        /// case-insensitive on the string form from ObterValorCsv. For example, filterValues
        /// ["A","B"] with "include" keeps rows valued a or B. With "exclude" it drops them.
        /// </summary>
        private static bool LinhaAtendeFiltros(DataRow row, IEnumerable<PivotCsvField> campos, DataTable tabela)
        {
            foreach (var campo in campos)
            {
                if (campo.FilterValues == null || campo.FilterValues.Count == 0)
                {
                    continue;
                }

                var valor = ObterValorCsv(row, campo, tabela);
                var selecionado = campo.FilterValues.Any(v => string.Equals(v?.ToString() ?? string.Empty, valor, StringComparison.OrdinalIgnoreCase));
                // Any filterType other than "exclude" behaves as include. The first failing field
                // rejects the row.
                if ((campo.FilterType == "exclude" && selecionado) || (campo.FilterType != "exclude" && !selecionado))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Gives the display string of a field for one row, used both for filtering and as the
        /// dimension value. Null or DBNull gives an empty string.
        /// </summary>
        private static string ObterValorCsv(DataRow row, PivotCsvField campo, DataTable tabela)
        {
            var origem = campo.VirtualSource != null ? row[campo.VirtualSource] : tabela.Columns.Contains(campo.DataField) ? row[campo.DataField] : null;
            if (origem == null || origem == DBNull.Value)
            {
                return string.Empty;
            }

            if (campo.VirtualSource != null)
            {
                DateTime data;
                // A non-DateTime source is parsed with the current culture. If it cannot be
                // parsed, the value is empty and rows group under an empty dimension.
                if (origem is DateTime dataOrigem)
                {
                    data = dataOrigem;
                }
                else if (!DateTime.TryParse(origem.ToString(), out data))
                {
                    return string.Empty;
                }

                // The period name is trimmed and lowercased before matching. For month 8: semestre
                // (7/6)+1 = 2, bimestre (7/2)+1 = 4, trimestre (7/3)+1 = 3, quadrimestre (7/4)+1 =
                // 2. An unknown period falls back to the raw source text.
                return (campo.VirtualPeriod ?? string.Empty).Trim().ToLowerInvariant() switch
                {
                    "ano" => data.Year.ToString(),
                    "mês" or "mÃªs" => $"{data.Month:00}-{data.ToString("MMMM", new System.Globalization.CultureInfo("pt-BR"))}" ,
                    "dia" => data.Day.ToString(),
                    "data" => data.ToString("dd/MM/yyyy"),
                    "hora" => data.ToString("HH"),
                    "semestre" => (((data.Month - 1) / 6) + 1).ToString(),
                    "bimestre" => (((data.Month - 1) / 2) + 1).ToString(),
                    "trimestre" => (((data.Month - 1) / 3) + 1).ToString(),
                    "ano/mês" or "ano/mÃªs" => $"{data:yyyy/MM}-{data.ToString("MMMM", new System.Globalization.CultureInfo("pt-BR"))}",
                    "dia da semana" => data.ToString("dddd", new System.Globalization.CultureInfo("pt-BR")),
                    "quadrimestre" => (((data.Month - 1) / 4) + 1).ToString(),
                    _ => origem.ToString() ?? string.Empty
                };
            }

            // Non-virtual values are formatted with the current culture, so numbers and dates in
            // the CSV follow the server culture.
            return origem is IFormattable formattable
                ? formattable.ToString(null, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty
                : origem.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Reads a measure as decimal from its own column. Virtual sources are not consulted here.
        /// A missing column or DBNull gives null, and text that converts under neither the current
        /// nor the invariant culture, such as "abc", also gives null.
        /// </summary>
        private static decimal? ObterNumeroCsv(DataRow row, PivotCsvField campo, DataTable tabela)
        {
            if (!tabela.Columns.Contains(campo.DataField)) return null;
            var origem = row[campo.DataField];
            if (origem == DBNull.Value) return null;
            try { return Convert.ToDecimal(origem, System.Globalization.CultureInfo.CurrentCulture); }
            catch
            {
                return decimal.TryParse(origem.ToString(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var numero) ? numero : null;
            }
        }

        /// <summary>
        /// Prefixing each value with its length keeps distinct tuples apart: ["ab","c"] gives
        /// "2:ab1:c" while ["a","bc"] gives "1:a2:bc".
        /// </summary>
        private static string CriarChaveCsv(IEnumerable<string> valores) => string.Concat(valores.Select(v => v.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + v));
        /// <summary>
        /// Every cell is quoted with inner quotes doubled, and text starting with =, +, - or @ gets
        /// a leading apostrophe so spreadsheets do not treat it as a formula. For example, -5
        /// becomes "'-5".
        /// </summary>
        private static string Csv(string valor)
        {
            valor ??= string.Empty;
            if (valor.Length > 0 && "=+-@".Contains(valor[0])) valor = "'" + valor;
            return "\"" + valor.Replace("\"", "\"\"") + "\"";
        }
        /// <summary>
        /// A null aggregate becomes an empty cell. Other values use current-culture formatting to
        /// match the dimension cells.
        /// </summary>
        private static string CsvNumero(decimal? valor) => valor?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
        /// <summary>
        /// Selector matching is case-insensitive, but the table's own ColumnName is stored, so each
        /// column is added once.
        /// </summary>
        private static DataColumn[] ObterColunasNecessarias(DataTable tabela, DataSourceLoadOptions loadOptions)
        {
            var seletores = ObterSeletores(loadOptions);
            var colunas = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            void Adicionar(string seletor)
            {
                if (!string.IsNullOrWhiteSpace(seletor) && tabela.Columns.Contains(seletor))
                {
                    colunas.Add(tabela.Columns[seletor].ColumnName);
                }
            }
            foreach (var seletor in seletores)
            {
                Adicionar(seletor);
            }
            if (colunas.Count <= 0) return tabela.Columns.Cast<DataColumn>().ToArray();
            return colunas.Select(nome => tabela.Columns[nome]).ToArray();
        }

        /// <summary>
        /// Collects every field name the load options mention across groups, sorts, summaries,
        /// select and filter, ignoring blanks and case.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> ObterSeletores(DataSourceLoadOptions loadOptions)
        {
            var seletores = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (loadOptions == null) return seletores;

            if (loadOptions.Group != null)
                foreach (var g in loadOptions.Group)
                    Add(((SortingInfo)g)?.Selector);
            if (loadOptions.Sort != null)
                foreach (var s in loadOptions.Sort)
                    Add(s?.Selector);
            if (loadOptions.TotalSummary != null)
                foreach (var s in loadOptions.TotalSummary)
                    Add(s?.Selector);
            if (loadOptions.GroupSummary != null)
                foreach (var s in loadOptions.GroupSummary)
                    Add(s?.Selector);
            if (loadOptions.Select != null)
                foreach (var s in loadOptions.Select)
                    Add(s);
            // Every string in the filter tree is collected, including operators such as "=" and
            // string operands. ObterColunasNecessarias later drops those that name no column.
            CollectSelectors(loadOptions.Filter);

            return seletores;

            void Add(string seletor)
            {
                if (!string.IsNullOrWhiteSpace(seletor))
                    seletores.Add(seletor);
            }

            void CollectSelectors(object filtro)
            {
                // Strings are tested before IEnumerable because a string enumerates as chars,
                // which would otherwise be recursed into and lost.
                if (filtro is string filtroSimples)
                {
                    Add(filtroSimples);
                    return;
                }

                if (filtro is IEnumerable condicoes)
                    foreach (var item in condicoes)
                        CollectSelectors(item);
            }
        }

        /// <summary>
        /// Exports the pivot as the grid's state lays it out (row and column fields in area order,
        /// data fields with their summary types, field filters) to CSV: one line per distinct row
        /// and column combination, the dimension values first, then one aggregated value per data
        /// field. The data is that of Get for the same user data (shared cache).
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ExportCsv([FromBody] PivotCsvRequest request)
        {
            JObject state;
            try
            {
                // A missing or blank State becomes {}, which yields no fields, so every row falls
                // into a single group with no cells.
                state = JObject.Parse(string.IsNullOrWhiteSpace(request?.State) ? "{}" : request.State);
            }
            catch (JsonReaderException)
            {
                return BadRequest(new { erro = "Estado do pivot inválido." });
            }

            var userData = request.UserData ?? "";
            var signature = PivotGridDataCache.CreateSignature(userData);
            // This is the same double-checked gate as Get, but it loads without selectors and
            // caches regardless of client cancellation.
            if (!PivotGridDataCache.TryGet(signature, out var tabela))
            {
                var gate = PivotGridDataCache.GetLoadGate(signature);
                await gate.WaitAsync(HttpContext.RequestAborted);
                try
                {
                    if (!PivotGridDataCache.TryGet(signature, out tabela))
                    {
                        tabela = pega_dados(userData, "", null);
                        if (tabela != null) PivotGridDataCache.Set(signature, tabela);
                    }
                }
                finally
                {
                    gate.Release();
                }
            }
            if (tabela == null)
            {
                return BadRequest(new { erro = "Erro ao carregar dados." });
            }

            var campos = ObterCamposCsv(state, tabela);
            // Row-area fields come first, then column-area fields, each ordered by areaIndex. This
            // order fixes both the header and the grouping key.
            var dimensoes = campos.Where(c => c.Area != "data").OrderBy(c => c.Area == "row" ? 0 : 1).ThenBy(c => c.AreaIndex).ToList();
            var medidas = campos.Where(c => c.Area == "data").OrderBy(c => c.AreaIndex).ToList();
            var grupos = new Dictionary<string, PivotCsvGroup>(StringComparer.Ordinal);
            foreach (DataRow row in tabela.Rows)
            {
                // Filters from all fields apply, data fields included, before a row joins any
                // group.
                if (!LinhaAtendeFiltros(row, campos, tabela)) continue;
                var valores = dimensoes.Select(c => ObterValorCsv(row, c, tabela)).ToArray();
                var chave = CriarChaveCsv(valores);
                if (!grupos.TryGetValue(chave, out var grupo))
                {
                    // A group is created on the first row with a new dimension tuple. Every
                    // matching row then feeds each measure's value by index.
                    grupo = new PivotCsvGroup(valores, medidas.Count);
                    grupos[chave] = grupo;
                }
                for (var i = 0; i < medidas.Count; i++)
                    grupo.Adicionar(i, ObterNumeroCsv(row, medidas[i], tabela));
            }

            var csv = new System.Text.StringBuilder();
            // The header lists the dimension captions, then the measure captions, separated by
            // semicolons in the same order as the data cells.
            csv.AppendLine(string.Join(";", dimensoes.Concat(medidas).Select(c => Csv(c.Caption))));
            // Groups are sorted by their dimension values joined with the U+001D separator, so the
            // first dimension dominates the current-culture ordering.
            foreach (var grupo in grupos.Values.OrderBy(g => string.Join("\u001D", g.Dimensoes), StringComparer.CurrentCulture))
                csv.AppendLine(string.Join(";", grupo.Dimensoes.Select(Csv).Concat(medidas.Select((m, i) => CsvNumero(grupo.Resultado(i, m.SummaryType))))));

            // Only the file-name part of the client's name is kept, and ".csv" is appended when
            // missing, so "relatorio" becomes "relatorio.csv".
            var nome = string.IsNullOrWhiteSpace(request.FileName) ? "pivot.csv" : System.IO.Path.GetFileName(request.FileName);
            if (!nome.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) nome += ".csv";
            // The UTF-8 preamble is prepended so spreadsheet programs detect the encoding.
            return File(System.Text.Encoding.UTF8.GetPreamble().Concat(System.Text.Encoding.UTF8.GetBytes(csv.ToString())).ToArray(), "text/csv", nome);
        }

        /// <summary>
        /// Returns the row count Get last stored. A missing or non-numeric value reads as 0.
        /// </summary>
        [HttpGet]
        public IActionResult TotalLinhasAntigo()
        {
            var valor = ContextManager.GetValue("bi_total_linhas_antigo") ?? "0";
            long total = long.TryParse(valor, out var convertido) ? convertido : 0;
            return Json(new { total_lines = total });
        }
    }

    public sealed class PivotCsvRequest
    {
        public string State { get; set; }
        public string UserData { get; set; }
        public string FileName { get; set; }
    }
}
