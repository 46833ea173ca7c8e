/*
 * Serves an accounting presentation in two ways, both locating the record in LerRegistros by a
 * trimmed, case-insensitive Id. DadosApresentacaoCentralContabil returns JSON with the record's
 * metadata, its latest persisted indicators, the accountant notes and an optional supplementary
 * text read from the upload folder; it needs both the view and generate permissions.
 * BaixarApresentacaoCentralContabilDocx works only once the record already holds a
 * ResultadoApresentacao JSON, which it renders section by section into a Word document for the
 * owner or an operator. The Body-based helpers let the writer reuse the ContextoDocumento title
 * and table routines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController
    {
        [HttpGet]
        public async Task<IActionResult> DadosApresentacaoCentralContabil(string docId)
        {
            // A blank or whitespace id is refused with 400 before any lookup; later comparisons
            // use the trimmed id.
            if (string.IsNullOrWhiteSpace(docId)) return BadRequest("Documento inválido.");

            // Null entries are skipped and, when several records share an Id, the first one in
            // LerRegistros wins.
            var registro = LerRegistros().FirstOrDefault(x => x != null && string.Equals(x.Id, docId.Trim(), StringComparison.OrdinalIgnoreCase));
            var acesso = AcessoCentralContabil(registro, Session("login"));
            // Both flags are required. An unknown record and a denied one get the same 403, so the
            // response does not reveal whether the id exists.
            if (registro == null || acesso == null || !acesso.VerApresentacao || !acesso.GerarApresentacao)
                return StatusCode(403, "Sem permissão para gerar a apresentação.");

            var complementar = "";
            if (!string.IsNullOrWhiteSpace(registro.ArquivoComplementarApresentacao))
            {
                // Path.GetFileName keeps only the last segment of the stored name, so the file is
                // always looked up directly inside the upload folder under mpath("").
                var caminhoComplemento = Path.Combine(mpath(""), "upload", Path.GetFileName(registro.ArquivoComplementarApresentacao));
                // If the file is missing, the text stays empty instead of failing the request.
                if (System.IO.File.Exists(caminhoComplemento))
                {
                    var textoComplemento = await ObterConteudoArquivoApresentacao(caminhoComplemento);
                    complementar = (textoComplemento ?? "").Trim();
                    // The text is trimmed before the cap, so a 25000-character text keeps its
                    // first 20000 characters.
                    if (complementar.Length > 20000) complementar = complementar.Substring(0, 20000);
                }
            }

            // In the notes, absent notes become empty strings and a null NotasIndicadores yields
            // an empty map; keys are copied with case-insensitive matching.
            return Ok(new
            {
                registro = new
                {
                    arquivo = registro.NomeArquivo,
                    nomeAmigavel = registro.NomeAmigavel,
                    empresa = registro.EmpresaDocumento,
                    tipo = registro.TipoDocumento,
                    competencia = registro.Competencia
                },
                indicadores = LerIndicadoresPersistidos(registro, "indicadores"),
                indicadoresExecutivos = LerIndicadoresPersistidos(registro, "executiva"),
                notas = new
                {
                    resumo = registro.NotaResumoContador?.Texto ?? "",
                    indicadores = registro.NotaIndicadoresGeral?.Texto ?? "",
                    indicadoresDetalhados = (registro.NotasIndicadores ?? new Dictionary<string, PdfAccountantNote>(StringComparer.OrdinalIgnoreCase))
                        .ToDictionary(item => item.Key, item => item.Value?.Texto ?? "", StringComparer.OrdinalIgnoreCase)
                },
                textoComplementar = complementar
            });
        }

        /// <summary>
        /// This action uses a different access rule from the data action: it requires ownership or
        /// operator rights rather than the presentation flags.
        /// </summary>
        [HttpGet]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult BaixarApresentacaoCentralContabilDocx(string docId)
        {
            // A null docId is not rejected up front; it goes straight to the lookup.
            var registro = LerRegistros().FirstOrDefault(x => x != null && string.Equals(x.Id, docId?.Trim(), StringComparison.OrdinalIgnoreCase));
            // The login is compared with the owner case-insensitively; a non-owner passes only if
            // OperadorCentralContabil accepts the login.
            if (registro == null || (!string.Equals(registro.Usuario, Session("login"), StringComparison.OrdinalIgnoreCase) && !OperadorCentralContabil(Session("login"))))
                return StatusCode(403, "O DOCX editável está disponível somente ao proprietário.");
            // A missing saved result gives 404, and a result that does not parse as a JSON object
            // gives 400.
            if (string.IsNullOrWhiteSpace(registro.ResultadoApresentacao)) return NotFound("A apresentação ainda não foi gerada.");
            JObject resultado;
            try { resultado = JObject.Parse(registro.ResultadoApresentacao); } catch { return BadRequest("A apresentação salva está inválida."); }
            // The stream is disposed in the finally block, after its bytes have been copied into
            // the response array.
            var stream = new MemoryStream();
            try
            {
                // The package must be closed by this using before stream.ToArray, so that the
                // complete document has been written to the stream.
                using (var word = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document, true))
                {
                    var main = word.AddMainDocumentPart(); main.Document = new DocumentFormat.OpenXml.Wordprocessing.Document();
                    var body = main.Document.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Body());
                    // The title falls back from TITULO_APRESENTACAO to the record's file name and
                    // then to a fixed label.
                    body.Append(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = "180", After = "100" }), CriarRun((string)resultado["TITULO_APRESENTACAO"] ?? registro.NomeArquivo ?? "Apresentação contábil", true, "173B57", "40")));
                    // The generation date prefers DATA_GERACAO, then DataHoraApresentacao
                    // formatted as day/month/year hour:minute, and is otherwise empty.
                    body.Append(CriarParagrafo((string)resultado["SUBTITULO_APRESENTACAO"] ?? "", false, "4D6878", "24", "80"), CriarParagrafo((string)resultado["PERIODO_APRESENTACAO"] ?? "", true, "2C7180", "19", "40"), CriarParagrafo((string)resultado["DATA_GERACAO"] ?? (registro.DataHoraApresentacao.HasValue ? registro.DataHoraApresentacao.Value.ToString("dd/MM/yyyy HH:mm") : ""), false, "758694", "17", "280"));
                    AdicionarTitulo("Resumo executivo", ref body);
                    // With the Pct unit, a width of 5000 means fiftieths of a percent, so this
                    // one-cell table spans the full text width.
                    var resumo = new DocumentFormat.OpenXml.Wordprocessing.Table(new DocumentFormat.OpenXml.Wordprocessing.TableProperties(new DocumentFormat.OpenXml.Wordprocessing.TableWidth { Width = "5000", Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Pct }));
                    resumo.Append(new DocumentFormat.OpenXml.Wordprocessing.TableRow(CriarCelula((string)resultado["RESUMO_EXECUTIVO"] ?? "", false, "EAF3F6"))); body.Append(resumo);
                    var kpis = resultado["KPIS_JSON"] as JArray;
                    // The first row is the header. Entries that are not objects are dropped by
                    // OfType, and missing keys become null cells.
                    if (kpis != null && kpis.Count > 0) { AdicionarTitulo("Indicadores principais", ref body); var linhas = new List<IEnumerable<string>>{ new []{"Indicador","Valor","Variação","Tendência","Contexto"} }; linhas.AddRange(kpis.OfType<JObject>().Select(x => new [] { (string)x["titulo"], (string)x["valor"], (string)x["variacao"], (string)x["tendencia"], (string)x["nota"] })); AdicionarTabela(linhas, true, ref body); }
                    var interpretacoes = resultado["INTERPRETACOES_JSON"] as JArray;
                    // Classification "risco" gets red, "atencao" amber and anything else,
                    // including a missing value, green.
                    if (interpretacoes != null && interpretacoes.Count > 0) { AdicionarTitulo("Análises e alertas", ref body); foreach (var item in interpretacoes.OfType<JObject>()) { var classe = (string)item["classificacao"] ?? "análise"; var cor = classe == "risco" ? "B43F3F" : classe == "atencao" ? "A56A00" : "28735A"; body.Append(CriarParagrafo((string)item["titulo"] ?? "Análise", true, cor, "21", "30")); body.Append(CriarParagrafo((string)item["texto"] ?? "", false, "34495A", "19", "120")); } }
                    var graficos = resultado["GRAFICOS_JSON"] as JArray;
                    // Each chart becomes its own table: a header of "Série" plus the categories,
                    // then one row per series with its name and values. A row can be shorter or
                    // longer than the header when the counts differ.
                    if (graficos != null && graficos.Count > 0) { AdicionarTitulo("Dados dos gráficos", ref body); foreach (var grafico in graficos.OfType<JObject>()) { body.Append(CriarParagrafo((string)grafico["titulo"] ?? "Gráfico", true, "2C7180", "21", "50")); var categorias = (grafico["categorias"] as JArray)?.Values<string>().ToList() ?? new List<string>(); var rows = new List<IEnumerable<string>>{ new[]{"Série"}.Concat(categorias) }; foreach (var serie in (grafico["series"] as JArray ?? new JArray()).OfType<JObject>()) rows.Add(new[]{(string)serie["nome"] ?? ""}.Concat(((serie["valores"] as JArray ?? new JArray()).Select(v=> (string)v)))); AdicionarTabela(rows, true, ref body); } }
                    var tabela = resultado["TABELA_JSON"] as JObject;
                    // This section appears only when "linhas" is a non-empty array. Column names
                    // form the header, and rows that are not arrays are skipped.
                    if (tabela != null && tabela["linhas"] is JArray tb && tb.Count > 0) { AdicionarTitulo((string)tabela["titulo"] ?? "Quadro comparativo", ref body); var rows = new List<IEnumerable<string>>(); rows.Add((tabela["colunas"] as JArray ?? new JArray()).Values<string>()); rows.AddRange(tb.OfType<JArray>().Select(row => row.Values<string>())); AdicionarTabela(rows, true, ref body); }
                    var recomendacoes = resultado["RECOMENDACOES_JSON"] as JArray;
                    if (recomendacoes != null && recomendacoes.Count > 0) { AdicionarTitulo("Recomendações", ref body); var linhas = new List<IEnumerable<string>>{ new []{"Prioridade","Recomendação","Detalhamento"} }; linhas.AddRange(recomendacoes.OfType<JObject>().Select(x => new [] { (string)x["prioridade"], (string)x["recomendacao"], (string)x["detalhamento"] })); AdicionarTabela(linhas, true, ref body); }
                    // Unlike the optional sections, the conclusion block is always written, even
                    // when its text is empty.
                    AdicionarTitulo("Conclusão", ref body); var conclusao = new DocumentFormat.OpenXml.Wordprocessing.Table(new DocumentFormat.OpenXml.Wordprocessing.TableProperties(new DocumentFormat.OpenXml.Wordprocessing.TableWidth { Width = "5000", Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Pct })); conclusao.Append(new DocumentFormat.OpenXml.Wordprocessing.TableRow(CriarCelula((string)resultado["CONCLUSAO_ESTRATEGICA"] ?? "", false, "E8F3EF"))); body.Append(conclusao);
                    body.Append(CriarParagrafo("Fonte: " + ((string)resultado["FONTE_DADOS"] ?? registro.NomeArquivo ?? "Documento contábil"), false, "758694", "16", "0"));
                    // Sizes are in twentieths of a point: 11906 by 16838 is A4 portrait (about 210
                    // by 297 mm), with 850 (about 1.5 cm) at top and bottom and 760 (about 1.34
                    // cm) at the sides.
                    body.Append(new DocumentFormat.OpenXml.Wordprocessing.SectionProperties(new DocumentFormat.OpenXml.Wordprocessing.PageSize { Width = 11906U, Height = 16838U }, new DocumentFormat.OpenXml.Wordprocessing.PageMargin { Top = 850, Right = 760U, Bottom = 850, Left = 760U, Header = 300U, Footer = 300U, Gutter = 0U }));
                    main.Document.Save();
                }
                // These headers are set explicitly in addition to the ResponseCache attribute, so
                // proxies and browsers do not keep the file.
                Response.Headers.CacheControl = "no-store, no-cache, must-revalidate"; Response.Headers.Pragma = "no-cache";
                // Each run of characters outside A–Z, a–z, 0–9, underscore and hyphen becomes one
                // underscore. For example, "Relatório final.pdf" gives "Relat_rio_final".
                var arquivo = System.Text.RegularExpressions.Regex.Replace(Path.GetFileNameWithoutExtension(registro.NomeArquivo ?? "apresentacao_contabil"), "[^A-Za-z0-9_-]+", "_");
                // The suffix uses the server's local time down to seconds, so repeated downloads
                // get distinct names.
                return File(stream.ToArray(), "application/vnd.openxmlformats-officedocument.wordprocessingml.document", arquivo + "_apresentacao_formatada_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".docx");
            }
            finally { stream.Dispose(); }
        }
    
        // The DOCX writer's title and table helpers over the document body itself.
        private static void AdicionarTitulo(string titulo, ref DocumentFormat.OpenXml.Wordprocessing.Body body) { var documento = new ContextoDocumento { corpo = body }; AdicionarTitulo(titulo, ref documento); }
        /// <summary>
        /// Each wrapper puts the body into a new ContextoDocumento and hands it to the overload
        /// that does the actual writing, so the output goes into the same body.
        /// </summary>
        private static void AdicionarTabela(IEnumerable<IEnumerable<string>> linhas, bool primeiraCabecalho, ref DocumentFormat.OpenXml.Wordprocessing.Body body) { var documento = new ContextoDocumento { corpo = body }; AdicionarTabela(linhas, primeiraCabecalho, ref documento); }

        /// <summary>
        /// The indicators of the latest stored analysis of the given mode ("indicadores" or
        /// "executiva") of a document, as saved in its result JSON; empty when there is none or
        /// the result does not parse.
        /// </summary>
        private static System.Text.Json.JsonElement LerIndicadoresPersistidos(PdfUploadRecord registro, string modo)
        {
            // Among analyses of the requested mode that have a result, the one with the greatest
            // DataHora is taken; on a tie, the earlier one in the list wins.
            var analise = (registro?.Analises ?? new List<PdfAnalysisRecord>())
                .Where(a => a != null && string.Equals(a.Modo, modo, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(a.Resultado))
                .OrderByDescending(a => a.DataHora)
                .FirstOrDefault();
            // This empty array is the default kept when there is no analysis, no "indicators" key,
            // or that key is not an array.
            var indicadores = new JArray();
            // Only JSON reader errors are swallowed here.
            try { if (analise != null) indicadores = JObject.Parse(analise.Resultado)["indicators"] as JArray ?? indicadores; }
            catch (Newtonsoft.Json.JsonReaderException) { }
            // The Newtonsoft array is converted to a System.Text.Json element by writing it to
            // text and parsing it back.
            return System.Text.Json.JsonDocument.Parse(indicadores.ToString()).RootElement;
        }
}
}
