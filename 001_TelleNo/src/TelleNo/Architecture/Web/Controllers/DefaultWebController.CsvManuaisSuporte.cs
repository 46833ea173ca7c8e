/*
 * Turns dashboard JSON into CSV-ready rows, formats and escapes CSV cells, sends and deletes files
 * through the OpenAI Files API, and flattens spreadsheets into tab-separated text. It also builds
 * a ranked documentation context for support questions and cleans the answers that come back.
 * Dashboard data flows from ExtrairComponentesDashboardParaCsv through
 * ConverterDataDashboardParaLinhasCsv to ConverterJsonElementCsv, and ValorCsv and EscapeCsv then
 * render each cell. For support questions, ObterContextoManuaisSuporte merges chunks from a local
 * text file and a remote index, and both sources are cut by AdicionarTrechosManual and normalized
 * by NormalizarPesquisaManual. The local cache is guarded by a lock and a file signature, and the
 * remote cache by a semaphore and a one-hour lifetime; these cache fields are shared by all
 * requests that reach this controller code.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using ExcelDataReader;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Net;

namespace TelleNo.Architecture.Web.Controllers
{
        public partial class DefaultWebController : BaseController
        {
                /// <summary>
                /// Fills resultado with one row list per dashboard component, keyed by the
                /// component's "item" name. A later component with the same name replaces the
                /// earlier entry. Components that are not JSON objects, lack "data", or produce no
                /// rows are left out.
                /// </summary>
                private void ExtrairComponentesDashboardParaCsv(JsonElement componentes, Dictionary<string, List<Dictionary<string, object>>> resultado)
                {
                        foreach (JsonElement c in componentes.EnumerateArray())
                        {
                                if (c.ValueKind != JsonValueKind.Object) continue;
                                string item = "";
                                if (c.TryGetProperty("item", out JsonElement itemElement))
                                        item = itemElement.GetString() ?? "";
                                // Unnamed components get a key numbered by how many entries are
                                // already stored, so with two entries stored the key is
                                // "Componente_2".
                                if (string.IsNullOrWhiteSpace(item))
                                        item = "Componente_" + resultado.Count;
                                if (c.TryGetProperty("data", out JsonElement dataElement))
                                {
                                        // A parse or conversion error in one component is logged
                                        // and skips only that component, so the remaining
                                        // components are still exported.
                                        try
                                        {
                                                JsonElement linhasJson;
                                                // "data" may be JSON embedded as a string, which
                                                // must be parsed a second time, or an array that is
                                                // already structured.
                                                if (dataElement.ValueKind == JsonValueKind.String)
                                                {
                                                        string dataString = dataElement.GetString();
                                                        // An empty string in "data" skips this component.
                                                        // Without this check, JsonDocument.Parse would throw
                                                        // on the blank text and the error would be logged.
                                                        if (string.IsNullOrWhiteSpace(dataString)) continue;
                                                        using (JsonDocument dataDoc = JsonDocument.Parse(dataString))
                                                        {
                                                                // Clone detaches the element from dataDoc, so it
                                                                // stays valid after the using block disposes the
                                                                // document.
                                                                linhasJson = dataDoc.RootElement.Clone();
                                                        }
                                                }
                                                else
                                                {
                                                        linhasJson = dataElement.Clone();
                                                }
                                                var linhas = ConverterDataDashboardParaLinhasCsv(linhasJson, item);
                                                if (linhas.Count > 0) resultado[item] = linhas;
                                        }
                                        catch (Exception ex) { grava_log("erro csv dashboard", item + " / " + ex.Message, "", 0); }
                                }
                        }
                }

                /// <summary>
                /// Accepts two array shapes and returns rows as column-name to value maps. Anything
                /// that is not an array, or an empty array, gives an empty list.
                /// </summary>
                private List<Dictionary<string, object>> ConverterDataDashboardParaLinhasCsv(JsonElement dataElement, string item)
                {
                        var resultado = new List<Dictionary<string, object>>();
                        if (dataElement.ValueKind != JsonValueKind.Array) return resultado;
                        var linhas = dataElement.EnumerateArray().ToList();
                        if (linhas.Count == 0) return resultado;
                        // The map shape is detected from the first entry only, which must be a
                        // two-element array whose first element is itself an array. Example:
                        // [[["Norte"],120],[["Sul"],80]] becomes {Grupo:"Norte",Valor:120} and
                        // {Grupo:"Sul",Valor:80}.
                        bool formatoMapa = linhas[0].ValueKind == JsonValueKind.Array && linhas[0].GetArrayLength() == 2 && linhas[0][0].ValueKind == JsonValueKind.Array;
                        if (formatoMapa)
                        {
                                foreach (JsonElement par in linhas)
                                {
                                        if (par.ValueKind != JsonValueKind.Array) continue;
                                        var linha = new Dictionary<string, object>();
                                        // A missing or empty key array gives a null Grupo instead
                                        // of throwing. Only the first element of the key array is
                                        // kept.
                                        linha["Grupo"] = par.GetArrayLength() > 0 && par[0].ValueKind == JsonValueKind.Array && par[0].GetArrayLength() > 0 ? ConverterJsonElementCsv(par[0][0]) : null;
                                        linha["Valor"] = par.GetArrayLength() > 1 ? ConverterJsonElementCsv(par[1]) : null;
                                        resultado.Add(linha);
                                }
                                return resultado;
                        }
                        // In the table shape the first array holds column names and every later
                        // array is a row. Example: [["Mes","Total"],["Jan",10],["Fev"]] gives
                        // {Mes:"Jan",Total:10} and {Mes:"Fev",Total:null}.
                        JsonElement cabecalho = linhas[0];
                        if (cabecalho.ValueKind != JsonValueKind.Array) return resultado;
                        var nomes = cabecalho.EnumerateArray().Select((x, i) =>
                        {
                                string nome = x.ValueKind == JsonValueKind.String ? x.GetString() : null;
                                // A header cell that is not a non-blank string is named by its
                                // position, so a null third header becomes "Coluna2".
                                return !string.IsNullOrWhiteSpace(nome) ? nome : $"Coluna{i}";
                        }).ToList();
                        for (int i = 1; i < linhas.Count; i++)
                        {
                                JsonElement item2 = linhas[i];
                                if (item2.ValueKind != JsonValueKind.Array) continue;
                                var linha = new Dictionary<string, object>();
                                var valores = item2.EnumerateArray().ToList();
                                // Columns follow the header. Row values past the header's length
                                // are dropped, short rows are padded with null, and duplicate
                                // header names keep the last value written.
                                for (int c = 0; c < nomes.Count; c++)
                                {
                                        object valor = c < valores.Count ? ConverterJsonElementCsv(valores[c]) : null;
                                        linha[nomes[c]] = valor;
                                }
                                resultado.Add(linha);
                        }
                        return resultado;
                }

                /// <summary>
                /// Maps each JSON object in the array to a row keyed by its property names.
                /// Non-object elements are skipped. Objects may have different keys, so rows need
                /// not share columns.
                /// </summary>
                private List<Dictionary<string, object>> ConverterArrayObjetosParaLinhas(JsonElement array)
                {
                        var resultado = new List<Dictionary<string, object>>();
                        foreach (JsonElement obj in array.EnumerateArray())
                        {
                                if (obj.ValueKind != JsonValueKind.Object) continue;
                                var linha = new Dictionary<string, object>();
                                foreach (JsonProperty prop in obj.EnumerateObject()) linha[prop.Name] = ConverterJsonElementCsv(prop.Value);
                                resultado.Add(linha);
                        }
                        return resultado;
                }

                /// <summary>
                /// Maps a JSON value to the CLR type used in CSV rows. Nested objects and arrays
                /// are kept as their raw JSON text.
                /// </summary>
                private object ConverterJsonElementCsv(JsonElement element)
                {
                        switch (element.ValueKind)
                        {
                                case JsonValueKind.String: return element.GetString();
                                // Numbers try the narrowest exact type first: 42 becomes long 42,
                                // 2.5 becomes decimal 2.5 because it fails the integer test, and
                                // only a value that fits neither falls back to double or raw text.
                                case JsonValueKind.Number: if (element.TryGetInt64(out long l)) return l; if (element.TryGetDecimal(out decimal d)) return d; if (element.TryGetDouble(out double db)) return db; return element.GetRawText();
                                case JsonValueKind.True: return true;
                                case JsonValueKind.False: return false;
                                case JsonValueKind.Null: return null;
                                case JsonValueKind.Undefined: return null;
                                default: return element.GetRawText();
                        }
                }

                /// <summary>
                /// Renders a cell as text; null becomes an empty cell.
                /// </summary>
                private string ValorCsv(object valor)
                {
                        if (valor == null) return "";
                        // Invariant culture keeps "." as the decimal separator whatever the server
                        // culture is. For example, 2.5m gives "2.5" instead of "2,5", which would
                        // otherwise need quoting as a field.
                        if (valor is decimal d) return d.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        if (valor is double db) return db.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        if (valor is float f) return f.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        // Other types use their default ToString, so long 10 gives "10" and bool
                        // true gives "True".
                        return valor.ToString() ?? "";
                }

                /// <summary>
                /// Quotes a CSV field following the usual double-quote convention. Both comma and
                /// semicolon count as delimiters, so the output is safe with either separator.
                /// </summary>
                private string EscapeCsv(string valor)
                {
                        if (valor == null) valor = "";
                        // Quotes are doubled before the wrap test, so a field holding a quote is
                        // always wrapped. Example: a"b;c becomes "a""b;c".
                        valor = valor.Replace("\"", "\"\"");
                        if (valor.Contains(",") || valor.Contains("\"") || valor.Contains("\n") || valor.Contains("\r") || valor.Contains(";")) return "\"" + valor + "\"";
                        return valor;
                }

                /// <summary>
                /// Posts the text as a multipart file with purpose "assistants" and returns the
                /// file id from the JSON reply. The id is in the same form that
                /// DeleteOpenAIFileAsync takes.
                /// </summary>
                private async Task<string> UploadCsvToOpenAI(string csvContent, string apiKey)
                {
                        using (var httpClient = new HttpClient())
                        {
                                httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");
                                using (var form = new MultipartFormDataContent())
                                {
                                        if (csvContent.IndexOf(".pdf") == -1)
                                        {
                                                var fileBytes = Encoding.UTF8.GetBytes(csvContent);
                                                form.Add(new ByteArrayContent(fileBytes) { Headers = { ContentType = new MediaTypeHeaderValue("text/csv") } }, "file", "indicadores.csv");
                                        }
                                        form.Add(new StringContent("assistants"), "purpose");
                                        var response = await httpClient.PostAsync("https://api.openai.com/v1/files", form);
                                        // An API error in the reply body becomes an exception
                                        // carrying its message. A reply that is not JSON makes
                                        // Parse throw instead.
                                        var res = JObject.Parse(await response.Content.ReadAsStringAsync());
                                        if (res["error"] != null) throw new Exception("Upload error: " + res["error"]["message"]);
                                        return res["id"].ToString();
                                }
                        }
                }

                /// <summary>
                /// Pulls the "data" string from [{"data":...}] (first element only) or
                /// {"data":...}. For any other JSON, or on any failure, it returns the trimmed
                /// input. Blank input gives null.
                /// </summary>
                private static string ExtrairDataFlexivel(string indicadoresJson)
                {
                        if (string.IsNullOrWhiteSpace(indicadoresJson)) return null;
                        string jsonLimpo = indicadoresJson.Trim();
                        try
                        {
                                using (JsonDocument doc = JsonDocument.Parse(jsonLimpo))
                                {
                                        JsonElement root = doc.RootElement;
                                        if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                                        {
                                                JsonElement primeiro = root[0];
                                                // GetString throws if "data" is not a string.
                                                // TryGetProperty throws if the first element is not
                                                // an object. The empty catch turns both cases into
                                                // the trimmed-input fallback.
                                                if (primeiro.TryGetProperty("data", out JsonElement dataProp)) return dataProp.GetString();
                                        }
                                        else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out JsonElement dataPropDireto)) return dataPropDireto.GetString();
                                }
                        }
                        catch { }
                        return jsonLimpo;
                }

                /// <summary>
                /// Writes every sheet of a workbook as tab-separated lines, each sheet under a
                /// "[Planilha: name]" line and followed by blank lines. The first row read in each
                /// sheet is treated as the header.
                /// </summary>
                private async Task<string> ExcelToTextAsync(string filePath)
                {
                        // ExcelDataReader needs the code-page encodings to decode legacy .xls
                        // files on .NET Core, so the provider is registered before a reader is
                        // created.
                        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                        // FileShare.ReadWrite lets the file open even while another process still
                        // has it open for writing.
                        using (var stream = System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var reader = ExcelReaderFactory.CreateReader(stream))
                        {
                                var sb = new StringBuilder();
                                do
                                {
                                        var sheetName = reader.Name;
                                        sb.AppendLine($"[Planilha: {sheetName}]");
                                        bool isHeader = true;
                                        var headers = new List<string>();
                                        while (reader.Read())
                                        {
                                                // The field count is read per row, so row widths
                                                // follow the reader and are not fixed by the header.
                                                int fieldCount = reader.FieldCount;
                                                if (isHeader)
                                                {
                                                        // Null header cells become "Col" plus their index,
                                                        // so an empty first header cell prints as "Col0".
                                                        for (int i = 0; i < fieldCount; i++) headers.Add(reader.GetValue(i)?.ToString() ?? $"Col{i}");
                                                        sb.AppendLine(string.Join("\t", headers));
                                                        isHeader = false;
                                                }
                                                else
                                                {
                                                        var row = new List<string>();
                                                        for (int i = 0; i < fieldCount; i++) row.Add(reader.GetValue(i)?.ToString() ?? "");
                                                        sb.AppendLine(string.Join("\t", row));
                                                }
                                        }
                                        // AppendLine of "\n" writes two line breaks, which leaves
                                        // blank lines between sheets.
                                        sb.AppendLine("\n");
                                }
                                while (reader.NextResult());
                                return sb.ToString();
                        }
                }

                /// <summary>
                /// Tries three candidate "wwwroot/Manuais" folders in order and returns the first
                /// that exists. Candidates that differ only by case are compared once. An empty
                /// string means none was found, and the caller checks for that.
                /// </summary>
                private string LocalizarPastaManuaisSuporte()
                {
                        string[] bases = new string[] { Path.Combine(mpathr(), "wwwroot", "Manuais"), Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "Manuais"), Path.Combine(AppContext.BaseDirectory, "wwwroot", "Manuais") };
                        return bases.Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault(Directory.Exists) ?? "";
                }

                /// <summary>
                /// Builds the matching form used by both questions and chunks. For example,
                /// "Configuração: Usuário!" becomes "configuracao usuario".
                /// </summary>
                private static string NormalizarPesquisaManual(string texto)
                {
                        if (string.IsNullOrWhiteSpace(texto)) return "";
                        // FormD splits accented letters into a base letter and a combining mark,
                        // so the loop below can drop the mark and keep the letter.
                        string texto2 = texto.ToLowerInvariant().Normalize(NormalizationForm.FormD);
                        var sb = new System.Text.StringBuilder(texto2.Length);
                        foreach (char c in texto2)
                        {
                                System.Globalization.UnicodeCategory cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                                if (cat == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
                                // Punctuation becomes a space rather than being removed, so
                                // "nota-fiscal" becomes two words, "nota fiscal".
                                sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : ' ');
                        }
                        return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
                }

                /// <summary>
                /// Reduces HTML to its visible text, on a single line.
                /// </summary>
                private static string ExtrairTextoHtmlManual(string html)
                {
                        if (string.IsNullOrWhiteSpace(html)) return "";
                        // Comments are removed first, so markup inside them does not survive the
                        // later steps.
                        string texto = Regex.Replace(html, "(?is)<!--.*?-->", " ");
                        // Script, style and svg elements are removed together with their content.
                        // The \1 backreference makes the closing tag match the opening tag.
                        texto = Regex.Replace(texto, @"(?is)<(script|style|svg)\b[^>]*>.*?</\1>", " ");
                        texto = Regex.Replace(texto, "(?is)<[^>]+>", " ");
                        // Entities are decoded only after tags are stripped, so an encoded &lt; in
                        // the text is not removed as if it were a tag.
                        texto = System.Web.HttpUtility.HtmlDecode(texto);
                        return Regex.Replace(texto, @"\s+", " ").Trim();
                }

                /// <summary>
                /// Cuts text into overlapping chunks of up to 1800 characters that start every
                /// 1550, so 250 characters repeat between neighbours. For example, 4000 characters
                /// give chunks starting at 0, 1550 and 3100, and the last one holds 900 characters.
                /// </summary>
                private static void AdicionarTrechosManual(List<TrechoManualLocal> destino, string fonte, string texto)
                {
                        if (string.IsNullOrWhiteSpace(texto)) return;
                        for (int inicio = 0; inicio < texto.Length; inicio += 1550)
                        {
                                int tamanho = Math.Min(1800, texto.Length - inicio);
                                string trecho = texto.Substring(inicio, tamanho).Trim();
                                // Chunks under 40 characters after trimming are skipped. Only a
                                // short last chunk can be this small, and the loop then ends
                                // because the next start is past the end.
                                if (trecho.Length < 40) continue;
                                // Normalized copies are stored with each chunk, so a search does
                                // not normalize every chunk again.
                                destino.Add(new TrechoManualLocal { Fonte = fonte, Texto = trecho, TextoNormalizado = NormalizarPesquisaManual(trecho), FonteNormalizada = NormalizarPesquisaManual(fonte) });
                                if (inicio + tamanho >= texto.Length) break;
                        }
                }

                /// <summary>
                /// Loads chunks from every "documentacao_telas.txt" of at most 5,000,000 bytes
                /// anywhere below the folder. The shared cache is reused while the folder's files
                /// are unchanged.
                /// </summary>
                private List<TrechoManualLocal> CarregarManuaisSuporte(string pasta)
                {
                        var arquivos = Directory.EnumerateFiles(pasta, "*.*", SearchOption.AllDirectories)
                                .Where(x =>
                                        {
                                                string nome = Path.GetFileName(x);
                                                return nome.Equals("documentacao_telas.txt", StringComparison.OrdinalIgnoreCase);
                                        })
                                .Select(x => new FileInfo(x))
                                .Where(x => x.Length <= 5_000_000)
                                .ToList();
                        if (arquivos.Count == 0) return new List<TrechoManualLocal>();
                        // The signature combines folder, file count, total size and newest write
                        // time. Adding, removing, resizing or touching a file changes it and
                        // causes a reload.
                        string assinatura = pasta + "|" + arquivos.Count + "|" + arquivos.Sum(x => x.Length) + "|" + arquivos.Max(x => x.LastWriteTimeUtc.Ticks);
                        // The lock serializes readers and rebuilders of the cache and signature
                        // fields, so a request never sees a cache that does not match its
                        // signature.
                        lock (lockManuaisSuporte)
                        {
                                if (assinatura == assinaturaManuaisSuporte) return cacheManuaisSuporte;
                                var total = new List<TrechoManualLocal>();
                                foreach (var arquivo in arquivos)
                                {
                                        try
                                        {
                                                // The source is the relative path, so folder names
                                                // can add to the source score in the search.
                                                string fonte = Path.GetRelativePath(pasta, arquivo.FullName);
                                                string conteudo = System.IO.File.ReadAllText(arquivo.FullName, Encoding.UTF8);
                                                AdicionarTrechosManual(total, fonte, conteudo);
                                        }
                                        catch { }
                                }
                                cacheManuaisSuporte = total;
                                assinaturaManuaisSuporte = assinatura;
                                return cacheManuaisSuporte;
                        }
                }

                /// <summary>
                /// Downloads and chunks the remote manual index and caches the result for one hour.
                /// The cache is only replaced when the new download gives at least one chunk.
                /// </summary>
                private async Task<List<TrechoManualLocal>> CarregarIndiceManuaisRemotosSuporte()
                {
                        // A fast check without the semaphore serves fresh cache with no waiting.
                        // The same check is repeated after WaitAsync, so callers that queued
                        // during a download reuse its result instead of downloading again.
                        if (cacheIndiceManuaisSuporte.Count > 0 && DateTime.UtcNow - indiceManuaisSuporteAtualizadoUtc < TimeSpan.FromHours(1)) return cacheIndiceManuaisSuporte;
                        await travaIndiceManuaisSuporte.WaitAsync();
                        try
                        {
                                if (cacheIndiceManuaisSuporte.Count > 0 && DateTime.UtcNow - indiceManuaisSuporteAtualizadoUtc < TimeSpan.FromHours(1)) return cacheIndiceManuaisSuporte;
                                string conteudo = await clienteManuaisSuporte.GetStringAsync(UrlIndiceManuaisSuporte);
                                var resultado = new List<TrechoManualLocal>();
                                // Each matching line is one quoted JSON string literal, optionally
                                // followed by a comma. The \r? also accepts CRLF line endings.
                                MatchCollection entradas = Regex.Matches(conteudo, @"(?m)^""(?<entrada>(?:\\.|[^""\\])*)"",?\r?$");
                                foreach (Match item in entradas)
                                {
                                        string entradaBruta = item.Groups["entrada"].Value;
                                        string entradaJson;
                                        try { entradaJson = JsonConvert.DeserializeObject<string>("\"" + entradaBruta + "\"") ?? ""; }
                                        catch { entradaJson = entradaBruta; }
                                        // Entries have the form "title|text||file.htm", and the
                                        // last "||" separates the file name. A separator that is
                                        // missing or at the start of the entry skips the entry.
                                        int separador = entradaJson.LastIndexOf("||", StringComparison.Ordinal);
                                        if (separador <= 0) continue;
                                        string conteudoManual = entradaJson.Substring(0, separador);
                                        string arquivo = entradaJson.Substring(separador + 2).Trim();
                                        // Only .htm targets are accepted, and names with ".." are
                                        // rejected.
                                        if (!arquivo.EndsWith(".htm", StringComparison.OrdinalIgnoreCase) || arquivo.Contains("..", StringComparison.Ordinal)) continue;
                                        int separadorPosicao = conteudoManual.IndexOf('|');
                                        // Without a '|' separator, the file name without its
                                        // extension serves as the title and the whole part is
                                        // text. For example, "Clientes|Cadastro...||cad.htm" gives
                                        // the title "Clientes" and the text "Cadastro...".
                                        string titulo = separadorPosicao >= 0 ? conteudoManual.Substring(0, separadorPosicao) : Path.GetFileNameWithoutExtension(arquivo);
                                        string textoManual = separadorPosicao >= 0 ? conteudoManual.Substring(separadorPosicao + 1) : conteudoManual;
                                        titulo = Regex.Replace(System.Web.HttpUtility.HtmlDecode(titulo), @"\s+", " ").Trim();
                                        textoManual = Regex.Replace(System.Web.HttpUtility.HtmlDecode(textoManual), @"\s+", " ").Trim();
                                        string fonte = titulo + " - https://manuais.example/Manuais/" + arquivo;
                                        AdicionarTrechosManual(resultado, fonte, textoManual);
                                }
                                // An empty result leaves the cache and timestamp unchanged, so the
                                // next call tries the download again.
                                if (resultado.Count > 0)
                                {
                                        cacheIndiceManuaisSuporte = resultado;
                                        indiceManuaisSuporteAtualizadoUtc = DateTime.UtcNow;
                                }
                                return cacheIndiceManuaisSuporte;
                        }
                        catch (Exception ex)
                        {
                                grava_log("Suporte IA - índice remoto dos manuais", ex.Message, UrlIndiceManuaisSuporte, 1);
                                return cacheIndiceManuaisSuporte;
                        }
                        finally { travaIndiceManuaisSuporte.Release(); }
                }

                /// <summary>
                /// Returns up to eight best-scoring chunks between start and end markers, or ""
                /// when the question has no usable terms or nothing matches.
                /// </summary>
                private async Task<string> ObterContextoManuaisSuporte(string pergunta)
                {
                        string pastaManuais = LocalizarPastaManuaisSuporte();
                        var trechosDisponiveis = new List<TrechoManualLocal>();
                        if (!string.IsNullOrWhiteSpace(pastaManuais)) trechosDisponiveis.AddRange(CarregarManuaisSuporte(pastaManuais));
                        trechosDisponiveis.AddRange(await CarregarIndiceManuaisRemotosSuporte());
                        // Common Portuguese question words are ignored as terms, because they
                        // would match almost every chunk.
                        var blacklist = new HashSet<string>(StringComparer.Ordinal) { "para", "como", "onde", "qual", "quais", "uma", "uns", "das", "dos", "com", "sem", "que", "isso", "essa", "esse", "meu", "minha", "fenravel", "favor", "preciso", "quero", "sobre", "pelo", "pela", "tem", "faz" };
                        string perguntaNormalizada = NormalizarPesquisaManual(pergunta);
                        // Terms are runs of 3 or more of a-z, 0-9 or _, with stopwords removed.
                        // They are made distinct and limited to the first 20.
                        string[] termos = Regex.Matches(perguntaNormalizada, @"[a-z0-9_]{3,}").Select(x => x.Value).Where(x => !blacklist.Contains(x)).Distinct(StringComparer.Ordinal).Take(20).ToArray();
                        if (termos.Length == 0) return "";
                        var melhores = trechosDisponiveis.Select((trecho) =>
                        {
                                // Matching is by substring, so "nota" also counts inside "notas".
                                int acertos = termos.Count(termo => trecho.TextoNormalizado.Contains(termo, StringComparison.Ordinal));
                                int acertosFonte = termos.Count(termo => trecho.FonteNormalizada.Contains(termo, StringComparison.Ordinal));
                                // A term in the source is worth 10 and a term in the text is worth
                                // 4. Example: "como emitir nota fiscal" gives the terms emitir,
                                // nota and fiscal. A chunk with emitir and nota in its text and
                                // fiscal in its source scores 8+10=18, plus 30 if its text holds
                                // the whole question.
                                int pontuacao = (acertos * 4) + (acertosFonte * 10);
                                if (perguntaNormalizada.Length >= 8 && trecho.TextoNormalizado.Contains(perguntaNormalizada, StringComparison.Ordinal)) pontuacao += 30;
                                return new { trecho, pontuacao, acertos };
                        }).Where(x => x.pontuacao > 0 && x.acertos > 0).OrderByDescending(x => x.pontuacao).ThenByDescending(x => x.acertos).Take(8).ToList();
                        if (melhores.Count == 0) return "";
                        var contexto = new StringBuilder();
                        contexto.AppendLine("[INÍCIO DA DOCUMENTAÇÃO FENRAVEL]");
                        int total = 0;
                        foreach (var item in melhores)
                        {
                                string bloco = $"Fonte: {item.trecho.Fonte}\n{item.trecho.Texto}\n\n";
                                // The total is capped at 10,000 characters. The first block that
                                // would exceed the cap stops the loop, so smaller blocks after it
                                // are not tried.
                                if (total + bloco.Length > 10_000) break;
                                contexto.Append(bloco);
                                total += bloco.Length;
                        }
                        contexto.AppendLine("[FIM DA DOCUMENTAÇÃO FENRAVEL]");
                        return contexto.ToString();
                }

                /// <summary>
                /// Cleans a model answer for display. Null becomes "", and whitespace-only text is
                /// returned unchanged.
                /// </summary>
                private static string SanitizarRespostaSuporte(string resposta)
                {
                        if (string.IsNullOrWhiteSpace(resposta)) return resposta ?? "";
                        // Markdown links whose URL contains a fixed vendor name keep their label
                        // and lose the link. Bare URLs containing that name are then removed, and
                        // the name itself is replaced by the product name.
                        string limpa = Regex.Replace(resposta, @"\[([^\]]*)\]\(https?://[^\s\)]*devexpress[^\)]*\)", "$1", RegexOptions.IgnoreCase);
                        limpa = Regex.Replace(limpa, @"https?://[^\s<>\)\]]*devexpress[^\s<>\)\]]*", "", RegexOptions.IgnoreCase);
                        limpa = Regex.Replace(limpa, @"\bdevexpress\b", "FenraVel", RegexOptions.IgnoreCase);
                        // Spaces left before line breaks are trimmed, then runs of three or more
                        // line breaks are collapsed to one blank line.
                        limpa = Regex.Replace(limpa, @"[ \t]+([\r\n])", "$1");
                        limpa = Regex.Replace(limpa, @"(\r?\n){3,}", "\n\n");
                        return limpa.Trim();
                }

                /// <summary>
                /// Deletes an uploaded file by id and reports success as a bool. A blank id returns
                /// false without a request, and exceptions are logged and also returned as false,
                /// so callers never see an error thrown.
                /// </summary>
                private async Task<bool> DeleteOpenAIFileAsync(string fileId, string apiKey)
                {
                        if (string.IsNullOrWhiteSpace(fileId)) return false;
                        try
                        {
                                using (HttpClient httpClient = new HttpClient())
                                {
                                        httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");
                                        HttpResponseMessage response = await httpClient.DeleteAsync($"https://api.openai.com/v1/files/{fileId}");
                                        // The body is read before the status check, so both
                                        // failure and success log the API's reply next to the id.
                                        string responseContent = await response.Content.ReadAsStringAsync();
                                        if (!response.IsSuccessStatusCode)
                                        {
                                                grava_log("OpenAI delete file erro", fileId, responseContent, 0);
                                                return false;
                                        }
                                        grava_log("OpenAI delete file ok", fileId, responseContent, 0);
                                        return true;
                                }
                        }
                        catch (Exception ex)
                        {
                                grava_log("OpenAI delete file exception", fileId, ex.Message, 0);
                                return false;
                        }
                }

        }
}
