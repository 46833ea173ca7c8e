/*
 * Builds a text prompt that asks an AI model for a JSON dashboard plan, trims the model's reply
 * down to its JSON object, and turns plan items into DevExpress card, chart and grid items. It
 * also serves HTTP endpoints that open a module by resolving its database record to a page URL,
 * store the chosen AI model per login, and manage presentation files for a dashboard. The
 * presentation endpoints take company and module from the session and share one folder,
 * mpathr()/empresa/intranet/modulo/prompts, where files are named by the sanitized dashboard id
 * plus a fixed suffix. The selected presentation is tracked in the root config.ini under the key
 * empresa_modulo_dashboardId. getpromptapresentacao builds the preview URLs that
 * gettemplateapresentacao answers, and removertemplateapresentacao deletes the same template files
 * that getpromptapresentacao checks for.
 */
using TelleNo.Architecture.Web.Controllers;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using DevExpress.DashboardCommon;


namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {

        /// <summary>
        /// Fields are split into three comma-joined name lists: numeric, date, and everything else
        /// as dimensions. These lists go into fixed instructions along with the segment, the user's
        /// request and qtd. The schema's property names (categoryField, valueFields, fields, field,
        /// summary) match the DashboardPlanItem members read by CriarCard, CriarChartInteligente
        /// and CriarGrid. An empty group leaves its label followed by nothing.
        /// </summary>
        private string MontarPromptNovoDashIA(
    string query,
    List<CampoInfo> campos,
    int qtd,
    string segmento)
        {
            string nums = string.Join(", ",
                campos.Where(c => c.IsNumerico).Select(c => c.Nome));

            // Dimensions exclude both flags, so a field flagged numeric and date at once appears
            // under Numéricos and under Datas but never here.
            string dims = string.Join(", ",
                campos.Where(c => !c.IsNumerico && !c.IsData).Select(c => c.Nome));

            string dates = string.Join(", ",
                campos.Where(c => c.IsData).Select(c => c.Nome));

            // In this verbatim interpolated string, doubled braces produce literal JSON braces and
            // doubled quotes produce one quote, so the model sees plain JSON. qtd is inserted even
            // when it is zero, and the text itself tells the model the count applies only above
            // zero.
            return $@"
Você é um gerador de plano JSON para dashboard MyBI/DevExpress.

REGRA PRINCIPAL:
Respeite 100% a solicitação do usuário. 
Não sugira itens extras.
Não adicione componentes, filtros, cards, gráficos ou campos que o usuário não pediu.
Se o usuário pedir apenas/somente determinados itens, gere apenas esses itens.

SEGMENTO:
{segmento}

SOLICITAÇÃO DO USUÁRIO:
{query}

CAMPOS DISPONÍVEIS:
Numéricos: {nums}
Dimensões: {dims}
Datas: {dates}

REGRAS:
- Use somente os campos disponíveis.
- Nunca invente nome de campo.
- Se faltar campo necessário, retorne JSON com items vazio e message explicando o campo ausente.
- Gere exatamente {qtd} itens se qtd for maior que zero; se o usuário especificou menos itens no texto, prevalece o texto do usuário.
- Fórmulas devem usar sintaxe DevExpress: Sum(), Count(), CountDistinct(), Avg(), Max(), Min(), Iif().
- Não use Count(Distinct()).
- Retorne somente JSON válido, sem markdown.

Formato:
{{
  ""layout"": ""auto"",
  ""items"": [
    {{
      ""type"": ""kpi|chart|grid"",
      ""comp"": ""card|chart|grid|HtmlTemplate|TabulatorGrid|EChartsGradientBar"",
      ""title"": ""Título"",
      ""field"": ""campo"",
      ""categoryField"": ""campo_categoria"",
      ""valueFields"": [""campo_valor""],
      ""fields"": [""campo1"", ""campo2""],
      ""summary"": ""Sum|Count|Avg|Min|Max"",
      ""formula"": """"
    }}
  ]
}}";
        }

        /// <summary>
        /// The item is named by the title and bound to dataMember. An optional categoryField
        /// becomes a series dimension, and one Card is added per chosen value field, with every
        /// card sharing the same summary type.
        /// </summary>
        private DevExpress.DashboardCommon.CardDashboardItem CriarCard(
       string titulo,
       string dataSourceName,
       string dataMember,
       DashboardPlanItem planItem,
       List<CampoInfo> campos)
        {
            CardDashboardItem card = new CardDashboardItem();
            card.Name = titulo;
            card.DataMember = dataMember;

            if (!string.IsNullOrEmpty(planItem.categoryField))
            {
                card.SeriesDimensions.Add(new Dimension(planItem.categoryField));
            }

            // Fields come from the first non-empty source in this order: valueFields, then fields,
            // then the single field. For example, an empty valueFields with fields ["a","b"] gives
            // two cards, for a and b. All three empty gives a card item with no cards.
            var campos_card = new List<string>();

            if (planItem.valueFields != null && planItem.valueFields.Any())
            {
                campos_card.AddRange(planItem.valueFields);
            }
            else if (planItem.fields != null && planItem.fields.Any())
            {
                campos_card.AddRange(planItem.fields);
            }
            else if (!string.IsNullOrEmpty(planItem.field))
            {
                campos_card.Add(planItem.field);
            }

            foreach (var campo in campos_card)
            {
                // The default is reset to Sum for every field. When the summary text doesn't name
                // a SummaryType, Sum is kept.
                SummaryType summary = SummaryType.Sum;

                if (!string.IsNullOrEmpty(planItem.summary))
                {
                    // Avg is renamed to Average before the enum is parsed by name, ignoring case.
                    // For example, "avg" becomes Average, "count" becomes Count, and "Total" fails
                    // to parse and falls back to Sum.
                    string summaryTexto = string.Equals(planItem.summary, "Avg", StringComparison.OrdinalIgnoreCase) ? "Average" : planItem.summary;
                    if (!Enum.TryParse(summaryTexto, true, out summary))
                        summary = SummaryType.Sum;
                }

                var measure = new Measure(campo);
                measure.SummaryType = summary;

                // Each measure gets its own Card, so the card count equals the number of chosen
                // fields.
                var cardItem = new DevExpress.DashboardCommon.Card(measure);
                card.Cards.Add(cardItem);
            }

            return card;
        }

        /// <summary>
        /// The chart reads only valueFields for its series. A plan item that lists its values in
        /// fields or field alone gets a chart with at most an argument, and with no pane and no
        /// series.
        /// </summary>
        private DevExpress.DashboardCommon.ChartDashboardItem CriarChartInteligente(
            string titulo,
            string dataSourceName,
            string dataMember,
            DashboardPlanItem planItem,
            List<CampoInfo> campos)
        {
            var chart = new ChartDashboardItem();
            chart.Name = titulo;
            chart.DataMember = dataMember;

            // Argumento: X
            if (!string.IsNullOrEmpty(planItem.categoryField))
            {
                chart.Arguments.Add(new Dimension(planItem.categoryField));
            }

            if (planItem.valueFields != null)
            {
                foreach (var campo in planItem.valueFields)
                {
                    var measure = new Measure(campo);

                    // This uses the same Avg-to-Average parse as CriarCard. Here, though, an empty
                    // or unparseable summary leaves the Measure's own default summary type
                    // untouched instead of forcing Sum.
                    if (!string.IsNullOrEmpty(planItem.summary))
                    {
                        if (Enum.TryParse(
                            string.Equals(planItem.summary, "Avg", StringComparison.OrdinalIgnoreCase) ? "Average" : planItem.summary,
                            true,
                            out SummaryType summary))
                        {
                            measure.SummaryType = summary;
                        }
                    }

                    // A pane is added only when the chart has none, and every series is placed in
                    // the first pane.
                    if (chart.Panes.Count == 0)
                        chart.Panes.Add(new ChartPane());

                    chart.Panes[0].Series.Add(new SimpleSeries(measure));
                }
            }

            return chart;
        }

        /// <summary>
        /// Each name in fields becomes one column, in list order. A name becomes a measure column
        /// when its matching CampoInfo is numeric, and a dimension column otherwise. Every column
        /// uses weight-based width. A null fields list yields a grid with no columns.
        /// </summary>
        private DevExpress.DashboardCommon.GridDashboardItem CriarGrid(
       string titulo,
       string dataSourceName,
       string dataMember,
       DashboardPlanItem planItem,
       List<CampoInfo> campos)
        {
            GridDashboardItem grid = new GridDashboardItem();
            grid.Name = titulo;
            grid.DataMember = dataMember;

            if (planItem.fields != null)
            {
                foreach (var fieldName in planItem.fields)
                {
                    // Matching compares CampoInfo.Field ignoring case, and the first match wins. A
                    // name with no match is treated as a dimension.
                    var campoInfo = campos.FirstOrDefault(c =>
                        c.Field.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
                    if (campoInfo != null && campoInfo.IsNumerico)
                    {
                        var medidaCol = new GridMeasureColumn(new Measure(fieldName));
                        medidaCol.WidthType = DevExpress.DashboardCommon.GridColumnFixedWidthType.Weight;
                        grid.Columns.Add(medidaCol);
                    }
                    else
                    {
                        var dimCol = new GridDimensionColumn(new Dimension(fieldName));
                        dimCol.WidthType = DevExpress.DashboardCommon.GridColumnFixedWidthType.Weight;
                        grid.Columns.Add(dimCol);
                    }
                }
            }

            return grid;
        }

        /// <summary>
        /// Null or blank input returns "{}". Otherwise code-fence markers are removed, then text
        /// before the first '{' and after the last '}' is cut. Example:
        /// "Here:\n```json\n{\"a\":1}\n```" loses the fences, is trimmed to "Here:\n{\"a\":1}", and
        /// is cut at index 6 to "{\"a\":1}". Text with no braces comes back trimmed but otherwise
        /// unchanged, and the result is never checked as valid JSON.
        /// </summary>
        private string LimparJsonDaIA(string jsonBruto)
        {
            if (string.IsNullOrWhiteSpace(jsonBruto))
                return "{}";

            // The first pattern removes every "```json" and the whitespace after it, in any case.
            // The second, in multiline mode, removes any "```" that ends a line, which also
            // catches a bare opening fence.
            jsonBruto = Regex.Replace(jsonBruto, @"```json\s*", "", RegexOptions.IgnoreCase);
            jsonBruto = Regex.Replace(jsonBruto, @"```\s*$", "", RegexOptions.Multiline);
            jsonBruto = jsonBruto.Trim();

            int inicioJson = jsonBruto.IndexOf('{');
            // The test is > 0 rather than >= 0 because text that already starts with '{' needs no
            // cut, and -1 (no brace) leaves the text as it is.
            if (inicioJson > 0)
                jsonBruto = jsonBruto.Substring(inicioJson);

            int fimJson = jsonBruto.LastIndexOf('}');
            // The cut happens only when a '}' exists and something follows it; fimJson + 1 keeps
            // the closing brace itself.
            if (fimJson >= 0 && fimJson < jsonBruto.Length - 1)
                jsonBruto = jsonBruto.Substring(0, fimJson + 1);

            return jsonBruto;
        }

        /// <summary>
        /// Looks up the module by name and session company in the sqlite aplicativos table, then
        /// maps its tipomodulo to a page URL that carries the module in the query string. On
        /// success it switches the context to that module and returns the URL in the tipomodulo
        /// property. No row, an unknown type, or BI_js for a non-master login all end in success
        /// false with a not-found message.
        /// </summary>
        [HttpPost]
        public IActionResult Abrirprojeto(string modelo)
        {
            // Null module or company becomes an empty string, and single quotes in both values are
            // doubled before being concatenated into the query.
            DataTable dt = ExecutaSQLDataTable(
                "Select * from aplicativos where modulo='" + (modelo ?? "").Replace("'", "''") + "' and empresa='" + (Session("lempresa") ?? "").Replace("'", "''") + "'",
                fconexaoap(), "sqlite"
            );

            if (dt != null && dt.Rows.Count > 0)
            {
                string tipoModulo = snull(dt.Rows[0]["tipomodulo"], "");
                string url = "";

                // The value is stored in the controller's modulo member, which the branches below
                // read. The Upload branch reads modelo, which holds the same value.
                modulo = modelo;

                if (tipoModulo == "Dashboard")
                {
                    url = "defaultw?modulo=" + modulo;
                }
                else if (tipoModulo == "BI")
                {
                    // The usarversaoantiga column is optional: Columns.Contains guards the read,
                    // so a table without it, or with an empty value, selects DefaultBIV8.
                    bool usarVersaoAntiga = dt.Columns.Contains("usarversaoantiga") && sbool(snull(dt.Rows[0]["usarversaoantiga"], ""));
                    string paginaDestino = usarVersaoAntiga ? "Default" : "DefaultBIV8";
                    url = paginaDestino + "?modulo=" + modulo;
                    if (snull(dt.Rows[0]["ngrafico"], "") == "sim")
                    {
                        url += "&naografico=sim";
                    }
                }
                else if (tipoModulo == "BI_js" && string.Equals(ContextManager.GetValue("login"), "master", StringComparison.OrdinalIgnoreCase))
                {
                    url = "DefaultBI_js?modulo=" + modulo;
                }
                else if (tipoModulo == "Dashboard Web")
                {
                    // The novabi column is optional in the same way; when it is absent or false,
                    // DefaultWeb is chosen.
                    bool usarVersaoNovaBI = dt.Columns.Contains("novabi") && sbool(snull(dt.Rows[0]["novabi"], ""));
                    string paginaDestino = usarVersaoNovaBI ? "DefaultWebV8" : "DefaultWeb";

                    url = paginaDestino + "?modulo=" + modulo + "&modo=cliente";
                }
                else if (tipoModulo == "Relatorio")
                {
                    url = "Report?modulo=" + modulo;
                }
                else if (tipoModulo == "Editar Tabela")
                {
                    url = "form_edit?modulo=" + modulo;
                }
                else if (tipoModulo == "Mapa")
                {
                    url = "defaultmapas?modulo=" + modulo;
                }
                else if (tipoModulo == "Upload")
                {
                    url = "upload?modulo=" + modelo;
                }
                else if (tipoModulo == "Link")
                {
                    // The page comes from the row's nurl, lowercased. An empty nurl yields a URL
                    // that starts with "?modulo=".
                    url = snull(dt.Rows[0]["nurl"], "").ToLower() + "?modulo=" + modulo;
                }

                if (!string.IsNullOrEmpty(url))
                {
                    // ViewBag is read through dynamic, so an unset ctx yields null and string
                    // concatenation appends nothing after "&ctx=".
                    dynamic bag = ViewBag;
                    url = url + "&ctx=" + bag.ctx;
                    // The context is switched to the new module. The dashboard keys nn,
                    // dashboardid, dsto and dashid are blanked, and atualizar is set before the
                    // URL is returned.
                    ContextManager.SetValue("modulo", modelo);
                    ContextManager.SetValue("nn", "");
                    ContextManager.SetValue("dashboardid", "");
                    ContextManager.SetValue("dsto", "");

                    ContextManager.SetValue("dashid", "");
                    ContextManager.SetValue("atualizar", "atualizar");

                    return Ok(new { success = true, tipomodulo = url });
                }
            }

            return Ok(new { success = false, message = "Modulo: " + modelo + " não encontrado." });
        }

        /// <summary>
        /// Writes the model under the key "iamodeloselecionado_" plus the login in the root
        /// config.ini. With no login in the session it returns 401 before anything is written.
        /// </summary>
        [HttpPost]
        public IActionResult SalvarModeloIA(string modelo)
        {
            string login = Session("login");
            if (string.IsNullOrEmpty(login))
                return Unauthorized();

            string config = mpathr() + "/config.ini";
            cwrite(mpathr() + "/config.ini", "iamodeloselecionado_" + login, modelo, "");
            return Ok();
        }

        /// <summary>
        /// Needs company and module from the session and a dashboard id, and returns 400 for
        /// whichever is missing first. It then reports the prompt text, the template state, the
        /// selected presentation file, the hide flag and whether the dashboard has a presentation
        /// component. Any exception becomes a 500 carrying its message.
        /// </summary>
        [HttpGet]
        public IActionResult getpromptapresentacao(string dashboardcurrentId)
        {
            try
            {
                string empresa = Session("lempresa") ?? "";
                string modulo = Session("modulo") ?? "";

                if (string.IsNullOrWhiteSpace(empresa)) return BadRequest(new { success = false, message = "Empresa não identificada." });
                if (string.IsNullOrWhiteSpace(modulo)) return BadRequest(new { success = false, message = "Módulo não identificado." });
                if (string.IsNullOrWhiteSpace(dashboardcurrentId)) return BadRequest(new { success = false, message = "Dashboard não informado." });

                // The id is sanitized before it is used in file names, so separators or ".." in it
                // cannot point outside the prompts folder.
                dashboardcurrentId = SanitizarParteNomeArquivo(dashboardcurrentId);

                var caminhoPrompts = System.IO.Path.Combine(mpathr(), empresa, "intranet", modulo, "prompts");
                var arquivoPrompt = System.IO.Path.Combine(caminhoPrompts, dashboardcurrentId + "_apresentacao.prompt");
                var arquivoHtml = System.IO.Path.Combine(caminhoPrompts, dashboardcurrentId + "_apresentacao_cliente_html.txt");
                var arquivoCss = System.IO.Path.Combine(caminhoPrompts, dashboardcurrentId + "_apresentacao_cliente_css.txt");
                var arquivoPdf = System.IO.Path.Combine(caminhoPrompts, dashboardcurrentId + "_apresentacao_modelo.pdf");
                var arquivoNomeModelo = System.IO.Path.Combine(caminhoPrompts, dashboardcurrentId + "_apresentacao_modelo.nome");
                var arquivoOcultarCliente = System.IO.Path.Combine(caminhoPrompts, dashboardcurrentId + "_apresentacao_ocultar_cliente.config");
                // The flag is true only when the file exists and its trimmed text equals "true",
                // ignoring case; any other value, such as "sim", gives false.
                bool ocultarNaVisaoCliente = System.IO.File.Exists(arquivoOcultarCliente) && string.Equals(System.IO.File.ReadAllText(arquivoOcultarCliente, Encoding.UTF8).Trim(), "true", StringComparison.OrdinalIgnoreCase);

                bool possuiComponenteApresentacao = DashboardPossuiComponenteApresentacao(empresa, modulo, dashboardcurrentId);

                // A rendered template counts only when the PDF, the HTML and the CSS all exist.
                // removertemplateapresentacao deletes these same three files along with two
                // others.
                bool possuiTemplateRenderizado = System.IO.File.Exists(arquivoPdf) && System.IO.File.Exists(arquivoHtml) && System.IO.File.Exists(arquivoCss);
                string nomeModeloApresentacao = System.IO.File.Exists(arquivoNomeModelo) ? System.IO.File.ReadAllText(arquivoNomeModelo, Encoding.UTF8) : "";
                // The version is the later UTC last-write time, in ticks, of the HTML and CSS
                // files, or 0 without a template. It becomes the v value in the preview URLs, so a
                // rewritten template gets a new URL.
                long versaoTemplateApresentacao = possuiTemplateRenderizado
                    ? Math.Max(System.IO.File.GetLastWriteTimeUtc(arquivoHtml).Ticks, System.IO.File.GetLastWriteTimeUtc(arquivoCss).Ticks)
                    : 0;

                string promptApresentacao = "";
                if (System.IO.File.Exists(arquivoPrompt))
                {
                    promptApresentacao = System.IO.File.ReadAllText(arquivoPrompt, Encoding.UTF8);
                }

                // The value stored under this key is a file name. GetFileName drops any directory
                // part, and the file is then looked up in the company's upload folder.
                string chaveApresentacaoSelecionada = empresa + "_" + modulo + "_" + dashboardcurrentId;
                string arquivoConfigGlobal = System.IO.Path.Combine(mpathr(), "config.ini");
                string apresentacaoSelecionada = cread(arquivoConfigGlobal, chaveApresentacaoSelecionada, "", 0) ?? "";
                bool apresentacaoSelecionadaExiste = false;
                if (!string.IsNullOrWhiteSpace(apresentacaoSelecionada))
                {
                    var arquivoApresentacaoSelecionada = System.IO.Path.Combine(mpathr(), empresa, "upload", System.IO.Path.GetFileName(apresentacaoSelecionada));
                    apresentacaoSelecionadaExiste = System.IO.File.Exists(arquivoApresentacaoSelecionada);
                    // When the file is gone, the stale selection is cleared in both the response
                    // and config.ini, so later calls see no selection.
                    if (!apresentacaoSelecionadaExiste)
                    {
                        apresentacaoSelecionada = "";
                        cwrite(arquivoConfigGlobal, chaveApresentacaoSelecionada, "", "");
                    }
                }
                // apresentacaoSelecionada and arquivoApresentacao carry the same value. Both
                // preview URLs escape the sanitized id and are empty without a rendered template.
                return Ok(new
                {
                    success = true,
                    promptApresentacao = promptApresentacao,
                    apresentacaoSelecionada = apresentacaoSelecionada,
                    arquivoApresentacao = apresentacaoSelecionada,
                    apresentacaoSelecionadaExiste = apresentacaoSelecionadaExiste,
                    possuiTemplateRenderizado = possuiTemplateRenderizado,
                    possuiComponenteApresentacao = possuiComponenteApresentacao,
                    ocultarNaVisaoCliente = ocultarNaVisaoCliente,
                    nomeModeloApresentacao = nomeModeloApresentacao,
                    urlPreviewHtml = possuiTemplateRenderizado ? "/DefaultWeb/gettemplateapresentacao?dashboardcurrentId=" + Uri.EscapeDataString(dashboardcurrentId) + "&tipo=html&v=" + versaoTemplateApresentacao.ToString() : "",
                    urlPreviewCss = possuiTemplateRenderizado ? "/DefaultWeb/gettemplateapresentacao?dashboardcurrentId=" + Uri.EscapeDataString(dashboardcurrentId) + "&tipo=css&v=" + versaoTemplateApresentacao.ToString() : ""
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// tipo is trimmed and lowercased, and anything other than html or css is a 400. A missing
        /// stored template is a 404, and any exception is also turned into a 404.
        /// </summary>
        [HttpGet]
        public IActionResult gettemplateapresentacao(string dashboardcurrentId, string tipo)
        {
            try
            {
                string empresa = Session("lempresa") ?? "";
                string modulo = Session("modulo") ?? "";

                if (string.IsNullOrWhiteSpace(empresa) || string.IsNullOrWhiteSpace(modulo) || string.IsNullOrWhiteSpace(dashboardcurrentId))
                    return BadRequest();

                dashboardcurrentId = SanitizarParteNomeArquivo(dashboardcurrentId);
                tipo = (tipo ?? "").Trim().ToLowerInvariant();

                if (tipo != "html" && tipo != "css")
                    return BadRequest();

                var caminhoTemplate = System.IO.Path.Combine(
                    mpathr(),
                    empresa,
                    "intranet",
                    modulo,
                    "prompts",
                    dashboardcurrentId + "_apresentacao_cliente_" + tipo + ".txt");

                if (!System.IO.File.Exists(caminhoTemplate))
                    return NotFound();

                string conteudo;

                // For html, the stored template only has to exist. When
                // apresentacao_html_clean.txt is found, first under mpathr()/js and then under the
                // working directory's wwwroot/js, its edited text is served instead. The stored
                // HTML is returned only when neither clean file exists.
                if (tipo == "html")
                {
                    var arquivoCleanHtml = System.IO.Path.Combine(mpathr(), "js", "apresentacao_html_clean.txt");

                    if (!System.IO.File.Exists(arquivoCleanHtml))
                    {
                        arquivoCleanHtml = System.IO.Path.Combine(
                            System.IO.Directory.GetCurrentDirectory(),
                            "wwwroot",
                            "js",
                            "apresentacao_html_clean.txt");
                    }

                    // Each Replace swaps every occurrence of a fixed literal, in order, anywhere
                    // in the text, so "900px" also matches inside a longer number ending in those
                    // digits. The indented and "\n"-prefixed variants match exact line layouts, so
                    // the same values laid out with other indentation or \r\n line endings stay
                    // unchanged.
                    conteudo = System.IO.File.Exists(arquivoCleanHtml)
                        ? System.IO.File.ReadAllText(arquivoCleanHtml, Encoding.UTF8)
                                .Replace("338.6667", "297")
                                .Replace("190.5", "210")
                                .Replace("1600px", "1400px")
                                .Replace("900px", "990px")
                                .Replace("                            1600,", "                            1400,")
                                .Replace("                            900,", "                            990,")
                                .Replace("width:\n                            1600", "width:\n                            1400")
                                .Replace("height:\n                            900", "height:\n                            990")
                                .Replace("windowWidth:\n                            1600", "windowWidth:\n                            1400")
                                .Replace("windowHeight:\n                            900", "windowHeight:\n                            990")
                        : System.IO.File.ReadAllText(caminhoTemplate, Encoding.UTF8);
                }
                else
                {
                    conteudo = System.IO.File.ReadAllText(caminhoTemplate, Encoding.UTF8);
                }

                return Content(conteudo, "text/plain; charset=utf-8");
            }
            catch
            {
                return NotFound();
            }
        }

        /// <summary>
        /// Deletes the HTML, CSS, PDF, model name and structure files for the sanitized dashboard
        /// id and skips any that are absent. The prompt file and the hide setting are kept. The
        /// response reports possuiTemplateRenderizado as false.
        /// </summary>
        [HttpPost]
        public IActionResult removertemplateapresentacao([FromBody] PromptApresentacaoRequest dados)
        {
            try
            {
                string empresa = Session("lempresa") ?? "";
                string modulo = Session("modulo") ?? "";

                if (dados == null || string.IsNullOrWhiteSpace(dados.dashboardcurrentId) || string.IsNullOrWhiteSpace(empresa) || string.IsNullOrWhiteSpace(modulo))
                    return BadRequest(new { success = false, message = "Dashboard não informado." });

                var dashboardId = SanitizarParteNomeArquivo(dados.dashboardcurrentId);
                var caminhoPrompts = System.IO.Path.Combine(
                    mpathr(),
                    empresa,
                    "intranet",
                    modulo,
                    "prompts");

                var arquivos = new[]
                {
                    dashboardId + "_apresentacao_cliente_html.txt",
                    dashboardId + "_apresentacao_cliente_css.txt",
                    dashboardId + "_apresentacao_modelo.pdf",
                    dashboardId + "_apresentacao_modelo.nome",
                    dashboardId + "_apresentacao_modelo_estrutura.txt"
                };

                foreach (var nomeArquivo in arquivos)
                {
                    var caminhoArquivo = System.IO.Path.Combine(caminhoPrompts, nomeArquivo);
                    if (System.IO.File.Exists(caminhoArquivo))
                        System.IO.File.Delete(caminhoArquivo);
                }

                return Ok(new
                {
                    success = true,
                    possuiTemplateRenderizado = false
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Deletes the selected uploaded presentation file and then blanks its config.ini key, even
        /// when no file existed. Empty session values are not rejected here, so with no company or
        /// module the key for dashboard dash1 becomes "__dash1".
        /// </summary>
        [HttpPost]
        public IActionResult removearquivoapresentacao([FromBody] PromptApresentacaoRequest dados)
        {
            try
            {
                string empresa = Session("lempresa") ?? "";
                string modulo = Session("modulo") ?? "";
                if (dados == null || string.IsNullOrWhiteSpace(dados.dashboardcurrentId))
                    return BadRequest(new { success = false, message = "Dashboard não informado." });

                string dashboardCurrentId = SanitizarParteNomeArquivo(dados.dashboardcurrentId);
                string chaveApresentacaoSelecionada = empresa + "_" + modulo + "_" + dashboardCurrentId;
                string caminhoConfigGlobal = System.IO.Path.Combine(mpathr(), "config.ini");
                string apresentacaoSelecionada = cread(caminhoConfigGlobal, chaveApresentacaoSelecionada, "", 0) ?? "";

                if (!string.IsNullOrWhiteSpace(apresentacaoSelecionada))
                {
                    string caminhoArquivoApresentacao = System.IO.Path.Combine(mpathr(), empresa, "upload", System.IO.Path.GetFileName(apresentacaoSelecionada));
                    if (System.IO.File.Exists(caminhoArquivoApresentacao))
                        System.IO.File.Delete(caminhoArquivoApresentacao);
                }

                cwrite(caminhoConfigGlobal, chaveApresentacaoSelecionada, "", "");

                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Every invalid file-name character becomes '_', then slashes, backslashes and ".." do
        /// too, and the result is trimmed. Null becomes empty. Example: "../x" becomes ".._x" after
        /// the slash is replaced, and then "__x". The result can be empty.
        /// </summary>
        private string SanitizarParteNomeArquivo(string valor)
        {
            valor = valor ?? "";
            foreach (var invalido in System.IO.Path.GetInvalidFileNameChars())
                valor = valor.Replace(invalido, '_');
            valor = valor.Replace("/", "_").Replace("\\", "_").Replace("..", "_").Trim();
            return valor;
        }

        /// <summary>
        /// GetFileName keeps only the last path segment before invalid characters and ".." are
        /// replaced. Example: "dir/a..b.pdf" becomes "a..b.pdf" and then "a_b.pdf".
        /// </summary>
        private string SanitizarNomeArquivoUpload(string nomeArquivo)
        {
            nomeArquivo = System.IO.Path.GetFileName(nomeArquivo ?? "");
            foreach (var invalido in System.IO.Path.GetInvalidFileNameChars())
                nomeArquivo = nomeArquivo.Replace(invalido, '_');
            nomeArquivo = nomeArquivo.Replace("..", "_").Trim();
            return nomeArquivo;
        }
    
        /// <summary>
        /// Whether the dashboard shows the presentation component: its "oapresentacao" setting
        /// (config key EMPRESA_MODULO_DASHBOARD_oapresentacao, the value the dashboard storage hands
        /// to the viewer) is on, or its XML holds an item named or typed as a presentation.
        /// </summary>
        private bool DashboardPossuiComponenteApresentacao(string empresa, string modulo, string dashboardId)
        {
            var valor = (cread(mpathr() + "/config.ini", empresa + "_" + modulo + "_" + dashboardId + "_oapresentacao") ?? "").Trim();
            // Any of "true", "sim", "1" or "s", in any case, returns true without loading the XML;
            // an empty or other value goes on to the file check.
            if (new[] { "true", "sim", "1", "s" }.Contains(valor, StringComparer.OrdinalIgnoreCase)) return true;
            var caminho = System.IO.Path.Combine(mpathr(), empresa ?? "", "intranet", modulo ?? "", "DashboardWeb", SanitizarParteNomeArquivo(dashboardId) + ".xml");
            if (!System.IO.File.Exists(caminho)) return false;
            // Any failure while loading or scanning the XML counts as no component rather than
            // being passed to the endpoint.
            try
            {
                using var dashboard = new Dashboard();
                dashboard.LoadFromXml(caminho);
                // Both tests are case-insensitive substring matches, so any component name or
                // custom item type that contains "apresentacao" counts.
                return dashboard.Items.Any(i => (i.ComponentName ?? "").Contains("apresentacao", StringComparison.OrdinalIgnoreCase)
                    || (i is CustomDashboardItem c && (c.CustomItemType ?? "").Contains("apresentacao", StringComparison.OrdinalIgnoreCase)));
            }
            catch (Exception)
            {
                return false;
            }
        }
}
}
