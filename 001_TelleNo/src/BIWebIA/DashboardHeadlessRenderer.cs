/*
 * Drives a headless Chromium through PuppeteerSharp to turn dashboard pages into PNG data URLs, to
 * render HTML into PDF bytes, and to test threshold agents against values that a page publishes on
 * window. Each public render method gets its launch options from BuildLaunchOptions, launches its
 * own browser and closes it in a finally block, so no browser or page survives between calls. The
 * two URL-based methods can set a cookie before navigating, reject failed or redirected loads, and
 * pass any "x-ctx" id returned by the server to ContextManager.ClearContext at the end.
 * CapturarAgentesCustomItemAsync reads one component's entry from window.__customItemValues, hands
 * it with the agent JSON to AvaliarAgentes, and takes a screenshot only when some agent fires.
 */
using TelleNo.Architecture.Web.Controllers;
using PuppeteerSharp;
using PuppeteerSharp.Media;
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Globalization;

namespace BIWebIA
{
    /// <summary>
    /// Has no fields, so every call is independent of any other call on the same instance.
    /// </summary>
    public class DashboardHeadlessRenderer
    {
        /// <summary>
        /// Returns a PNG data URL. When capturarApenasEcharts is set and the chart export is
        /// non-empty, the image is the first ECharts instance's own export; otherwise it is an
        /// element screenshot of the first dashboard container. Throws when navigation fails, lands
        /// on another path, or no container exists. largura and altura are CSS pixels, and with
        /// scale factor 2 a 1920x1080 viewport gives images up to 3840x2160.
        /// </summary>
        public async Task<string> CapturarDashboardBase64Async(
            string urlRender,
            int largura = 1920,
            int altura = 1080,
            string chromeExecutablePath = "",
            bool capturarApenasEcharts = false,
            string contextBrowserSecret = null)
        {
            // Built before the try, so a failure here, including the browser download, throws
            // without reaching the finally block.
            LaunchOptions launchOptions = BuildLaunchOptions(chromeExecutablePath);
            // Stays null unless a secret was given and the response carried an "x-ctx" header; the
            // finally block uses it to clear that context even when a later step throws.
            string contextId = null;
            IBrowser browser = null;

            try
            {
                browser = await Puppeteer.LaunchAsync(launchOptions);

                await using IPage page = await browser.NewPageAsync();
                // 60 s applies to every wait and navigation that does not set its own timeout.
                page.DefaultTimeout = 60000;
                page.DefaultNavigationTimeout = 60000;

                await page.SetViewportAsync(new ViewPortOptions
                {
                    Width = largura,
                    Height = altura,
                    DeviceScaleFactor = 2
                });

                if (!string.IsNullOrEmpty(contextBrowserSecret))
                {
                    await page.SetCookieAsync(new CookieParam
                    {
                        Name = ".MyBI.ContextBrowser",
                        Value = contextBrowserSecret,
                        Url = new Uri(urlRender).GetLeftPart(UriPartial.Authority),
                        Path = "/",
                        HttpOnly = true,
                        Secure = new Uri(urlRender).Scheme == "https"
                    });
                }

                var response = await page.GoToAsync(urlRender, WaitUntilNavigation.Networkidle2);

                // The header is only looked at when a secret was supplied, so a plain capture
                // never clears a context.
                if (contextBrowserSecret != null && response != null)
                {
                    if (response.Headers.TryGetValue("x-ctx", out var ctxFromServer))
                        contextId = ctxFromServer;
                }

                // Only the paths are compared, case-insensitively, so query string differences
                // pass, but ending on any other path, such as after a redirect, aborts the
                // capture. A null response counts as a failure.
                if (response == null || !response.Ok ||
                    !string.Equals(
                        new Uri(page.Url).AbsolutePath,
                        new Uri(urlRender).AbsolutePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "A captura do dashboard foi interrompida: falha de acesso ou redirecionamento para outra página.");
                }

                // The readiness flags are optional here: if neither becomes true within 15 s the
                // timeout is swallowed and capture continues.
                try
                {
                    await page.WaitForFunctionAsync(
                        "() => window.__DASHBOARD_RENDER_READY__ === true || window.__ECHARTS_READY__ === true",
                        new WaitForFunctionOptions { Timeout = 15000 });
                }
                catch
                {
                }

                // Adds a fixed 2 s wait after the readiness check, whether that check succeeded or
                // timed out.
                await Task.Delay(2000);

                if (capturarApenasEcharts)
                {
                    // Looks for a div carrying the attribute that ECharts sets on its chart
                    // containers.
                    var hasEcharts = await page.EvaluateExpressionAsync<bool>(
                        "(() => !!document.querySelector('div[_echarts_instance_]'))()");

                    if (hasEcharts)
                    {
                        // Exports only the first chart found, as a PNG at pixelRatio 2 on white
                        // and without the toolbox. It returns '' when the echarts global or
                        // instance is missing, and that falls through to the element screenshot
                        // below.
                        var dataUrl = await page.EvaluateExpressionAsync<string>(@"
                        (() => {
                            const ele = document.querySelector('div[_echarts_instance_]');
                            if (!ele || !window.echarts) return '';
                            const chart = echarts.getInstanceByDom(ele);
                            if (!chart) return '';
                            return chart.getDataURL({
                                type: 'png', pixelRatio: 2,
                                backgroundColor: '#ffffff',
                                excludeComponents: ['toolbox']
                            });
                        })()");

                        if (!string.IsNullOrWhiteSpace(dataUrl))
                            return dataUrl;
                    }
                }

                // QuerySelector returns the first matching element in document order, not the
                // first selector in the list that matches.
                IElementHandle element = await page.QuerySelectorAsync(
                    "#dashboardControl, .dx-dashboard, .dx-dashboard-viewer, .dx-dashboard-container");

                if (element != null)
                {
                    // The screenshot is clipped to the element's box, so with DeviceScaleFactor 2
                    // the image is twice the element's CSS size.
                    byte[] bytes = await element.ScreenshotDataAsync(new ElementScreenshotOptions
                    {
                        Type = ScreenshotType.Png,
                        OmitBackground = false
                    });

                    return "data:image/png;base64," + Convert.ToBase64String(bytes);
                }

                throw new InvalidOperationException("O dashboard não foi encontrado na página. Nenhuma imagem será enviada.");
            }
            finally
            {
                // Runs on success and on failure, and before the browser is closed.
                if (contextId != null)
                    ContextManager.ClearContext(contextId);

                if (browser != null)
                    await browser.CloseAsync();
            }
        }

        /// <summary>
        /// Renderiza uma página HTML em PDF (em memória, sem arquivo em disco).
        /// Cada ".slide" do HTML deve ser uma página A4 _paisagem 297x210mm_.
        /// </summary>
        public async Task<byte[]> RenderizarHtmlPdfAsync(string html, string chromeExecutablePath = "")
        {
            // Rejects null, empty or whitespace-only HTML before any browser is launched.
            if (string.IsNullOrWhiteSpace(html))
                throw new ArgumentException("O HTML da apresentação está vazio.", nameof(html));

            IBrowser browser = null;
            try
            {
                // No cookie or navigation here; the HTML is injected directly into a blank page.
                browser = await Puppeteer.LaunchAsync(BuildLaunchOptions(chromeExecutablePath), null);

                await using IPage page = await browser.NewPageAsync();
                page.DefaultTimeout = 60000;

                // Viewport 16:9 ajuda o Chromium a reservar a largura de cada slide.
                await page.SetViewportAsync(new ViewPortOptions
                {
                    Width = 1400,
                    Height = 788,
                    DeviceScaleFactor = 1
                });

                // Networkidle2 lets images, fonts and scripts referenced by the HTML load, for up
                // to 60 s.
                await page.SetContentAsync(html, new NavigationOptions
                {
                    WaitUntil = new[] { WaitUntilNavigation.Networkidle2 },
                    Timeout = 60000
                });

                // Aguarda os slides existirem na página e as fontes estabilizarem.
                await page.WaitForFunctionAsync(
                    "() => document.querySelectorAll('.slide').length > 0",
                    new WaitForFunctionOptions { Timeout = 30000 });

                // Best effort only: without document.fonts the promise resolves at once, and any
                // error is ignored.
                try
                {
                    await page.EvaluateFunctionAsync(
                        "() => document.fonts && document.fonts.ready ? document.fonts.ready : Promise.resolve()");
                }
                catch { }

                // Screen media makes the PDF use the page's screen styles instead of its @media
                // print rules.
                await page.EmulateMediaTypeAsync(MediaType.Screen);

                // PreferCSSPageSize lets an @page size in the HTML override A4 landscape, and zero
                // margins let each slide fill its page.
                return await page.PdfDataAsync(new PdfOptions
                {
                    PrintBackground = true,
                    PreferCSSPageSize = true,
                    Landscape = true,
                    Format = PaperFormat.A4,
                    MarginOptions = new MarginOptions
                    {
                        Top = "0",
                        Right = "0",
                        Bottom = "0",
                        Left = "0"
                    }
                });
            }
            finally
            {
                // The page is already disposed by await using when the try block exits, before
                // this close runs.
                if (browser != null)
                    await browser.CloseAsync();
            }
        }

        /// <summary>
        /// Abre o dashboard e captura:
        /// - Os valores do Custom Item lidos de window.__customItemValues
        /// - Os agentes disparados, comparando valores lidos vs. parâmetros do agente
        /// - A imagem PNG do dashboard (base64), quando algum agente é disparado
        /// </summary>
        public async Task<(System.Collections.Generic.List<object> agentesDisparados, string base64)>
            CapturarAgentesCustomItemAsync(
                string urlRender,
                string agentesJson,
                string componentId,
                int largura = 1920,
                int altura = 1080,
                string chromeExecutablePath = "",
                string contextBrowserSecret = null)
        {
            // Uses the same launch, cookie, navigation and redirect checks as
            // CapturarDashboardBase64Async. Here, though, readiness is mandatory and the image is
            // optional.
            LaunchOptions launchOptions = BuildLaunchOptions(chromeExecutablePath);
            IBrowser browser = null;
            string contextId = null;
            System.Collections.Generic.List<object> agentesDisparados = new();
            // Stays "" when no agent fires, so the caller gets an empty string with an empty list,
            // never null.
            string base64 = "";

            try
            {
                browser = await Puppeteer.LaunchAsync(launchOptions);
                await using IPage page = await browser.NewPageAsync();
                page.DefaultTimeout           = 60000;
                page.DefaultNavigationTimeout = 60000;

                await page.SetViewportAsync(new ViewPortOptions
                {
                    Width             = largura,
                    Height            = altura,
                    DeviceScaleFactor = 2
                });

                if (!string.IsNullOrEmpty(contextBrowserSecret))
                {
                    await page.SetCookieAsync(new CookieParam
                    {
                        Name     = ".MyBI.ContextBrowser",
                        Value    = contextBrowserSecret,
                        Url      = new Uri(urlRender).GetLeftPart(UriPartial.Authority),
                        Path     = "/",
                        HttpOnly = true,
                        Secure   = new Uri(urlRender).Scheme == "https"
                    });
                }

                var response = await page.GoToAsync(urlRender, WaitUntilNavigation.Networkidle2);

                if (contextBrowserSecret != null && response != null)
                {
                    if (response.Headers.TryGetValue("x-ctx", out var ctxFromServer))
                        contextId = ctxFromServer;
                }

                if (response == null || !response.Ok ||
                    !string.Equals(new Uri(page.Url).AbsolutePath, new Uri(urlRender).AbsolutePath,
                                   StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "A captura do dashboard foi interrompida: falha de acesso ou redirecionamento para outra página.");
                }

                // Aguarda o custom item do componente ficar pronto
                try
                {
                    // componentId goes through JsonSerializer.Serialize, so it lands in the script
                    // as a quoted, escaped JS string literal, for example "comp-1". The != null
                    // test keeps waiting while the entry is undefined or null, for up to 20 s.
                    await page.WaitForFunctionAsync(
                        $"() => window.__customItemValues && window.__customItemValues[{System.Text.Json.JsonSerializer.Serialize(componentId)}] != null",
                        new WaitForFunctionOptions { Timeout = 20000 });
                }
                catch (Exception ex)
                {
                    // Unlike the optional wait in the dashboard capture, a timeout here aborts the
                    // whole call.
                    throw new InvalidOperationException("O componente da notificação não ficou pronto para avaliação.", ex);
                }

                // Adds a fixed 1 s wait after the component entry appears.
                await Task.Delay(1000);

                // Lê diagnóstico do último valor de cada item do custom item
                string diagJson = await page.EvaluateExpressionAsync<string>(@"JSON.stringify({
                    keys:   Object.keys(window.__customItemValues || {}),
                    ready:  window.__CUSTOM_ITEM_READY__,
                    values: window.__customItemValues
                })");

                // Avalia agentes comparando leitura vs. parâmetros
                string customItemJson = await page.EvaluateExpressionAsync<string>(
                    $"JSON.stringify(window.__customItemValues && window.__customItemValues[{System.Text.Json.JsonSerializer.Serialize(componentId)}])"
                );

                // JSON.stringify yields "null" for a null entry and undefined for a missing one,
                // which reaches C# as null. AvaliarAgentes treats both as having no values.
                agentesDisparados = AvaliarAgentes(customItemJson, agentesJson, componentId);

                // Captura a imagem somente quando algum agente disparou
                if (agentesDisparados.Count > 0)
                {
                    // The dashboard container is looked up only when at least one agent fired.
                    IElementHandle element = await page.QuerySelectorAsync(
                        "#dashboardControl, .dx-dashboard, .dx-dashboard-viewer, .dx-dashboard-container");

                    // A missing container throws here, so the list of fired agents is not returned
                    // for this call.
                    if (element == null)
                        throw new InvalidOperationException("Dashboard da notificação não encontrado. Nenhuma imagem será enviada.");

                    byte[] bytes = await element.ScreenshotDataAsync(new ElementScreenshotOptions
                    {
                        Type  = PuppeteerSharp.ScreenshotType.Png,
                    });
                    base64 = "data:image/png;base64," + Convert.ToBase64String(bytes);
                }
            }
            finally
            {
                if (contextId != null)
                    ContextManager.ClearContext(contextId);

                if (browser != null) await browser.CloseAsync();
            }

            // Reached only when the try block completes without throwing.
            return (agentesDisparados, base64);
        }

        // ─── Avalia quais agentes foram disparados ───────────────────

        private System.Collections.Generic.List<object> AvaliarAgentes(
            string valoresJson, string agentesJson, string componenteId)
        {
            // Returns one anonymous object for each agent whose condition holds, carrying its id,
            // the matched value key, the agent's original field name, the value read, the
            // threshold and the operator.
            var disparados = new System.Collections.Generic.List<object>();
            try
            {
                // The "null" check covers a null component entry; the blank check covers an entry
                // that was undefined.
                if (string.IsNullOrWhiteSpace(valoresJson) || valoresJson == "null")
                    return disparados;

                // The values must form a JSON object. An array or scalar makes Deserialize throw,
                // and the catch below logs the error and rethrows it.
                var valores = System.Text.Json.JsonSerializer
                    .Deserialize<System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>>(valoresJson);

                var agentesRaw = System.Text.Json.JsonSerializer
                    .Deserialize<System.Text.Json.JsonElement>(agentesJson);

                // Aceita tanto { "comp-1": [...] } quanto [...] direto
                System.Text.Json.JsonElement listaAgentes;
                // In the keyed form, a component id that is not present yields no agents. Any
                // other kind is used as is and must be an array, or EnumerateArray throws.
                if (agentesRaw.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    if (!agentesRaw.TryGetProperty(componenteId, out listaAgentes))
                        return disparados;
                }
                else
                {
                    listaAgentes = agentesRaw;
                }

                // Carrega o mapa de normalização campo → chave do dicionário
                System.Collections.Generic.Dictionary<string, string> bindingMap = null;
                // An optional "__bindingMap__" entry inside the values maps agent field names to
                // value keys; its values must all be strings.
                if (valores.TryGetValue("__bindingMap__", out var mapEl))
                    bindingMap = System.Text.Json.JsonSerializer.Deserialize<
                        System.Collections.Generic.Dictionary<string, string>>(mapEl.GetRawText());

                foreach (var agente in listaAgentes.EnumerateArray())
                {
                    // GetProperty throws if "campo", "op" or "valorManual" is absent. The ?? ""
                    // covers only JSON null, and a non-string value makes GetString throw.
                    string campoRaw  = agente.GetProperty("campo").GetString() ?? "";
                    string op        = agente.GetProperty("op").GetString()    ?? "";
                    string valorStr  = agente.GetProperty("valorManual").GetString() ?? "";

                    string campoDict = null;

                    // 1) chave exata no dicionário
                    if (valores.ContainsKey(campoRaw))
                        campoDict = campoRaw;
                    // 2) mapa de normalização
                    else if (bindingMap != null && bindingMap.TryGetValue(campoRaw, out var mapped))
                        campoDict = mapped;
                    else
                    {
                        // 3) remove sufixo "(binding)" e tenta casamento exato
                        var campoLimpo = System.Text.RegularExpressions.Regex.Replace(campoRaw, @"\s*\(.*?\)\s*$", "").Trim();
                        // Last resort: a trailing parenthesised suffix is stripped, so "Vendas
                        // (Sum)" becomes "Vendas", and keys are compared case-insensitively
                        // against both the stripped and the raw name. The first key in the
                        // dictionary's enumeration order wins.
                        campoDict = valores.Keys.FirstOrDefault(k =>
                            k.Equals(campoLimpo, StringComparison.OrdinalIgnoreCase) ||
                            k.Equals(campoRaw,   StringComparison.OrdinalIgnoreCase));
                    }

                    // Keys starting with "__", such as the binding map, are never compared. An
                    // agent is also skipped when nothing matched or when the mapped key is missing
                    // from the values.
                    if (string.IsNullOrEmpty(campoDict) ||
                        campoDict.StartsWith("__") ||
                        !valores.TryGetValue(campoDict, out var valorEl))
                        continue;

                    // Invariant culture with NumberStyles.Any treats "," as a thousands separator,
                    // so "1,000.5" reads as 1000.5 and "1,5" reads as 15. An unparseable threshold
                    // skips the agent.
                    if (!double.TryParse(valorStr,
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var valorLimiar))
                        continue;

                    // JSON numbers are read directly; any other kind goes through ToString and the
                    // same parse. A string "42" gives 42, while true becomes "True", fails to
                    // parse and gives NaN.
                    double valorLido = valorEl.ValueKind == System.Text.Json.JsonValueKind.Number
                        ? valorEl.GetDouble()
                        : (double.TryParse(valorEl.ToString(),
                           System.Globalization.NumberStyles.Any,
                           System.Globalization.CultureInfo.InvariantCulture,
                           out var vp) ? vp : double.NaN);

                    // Values that could not be read as numbers skip the agent rather than failing
                    // the evaluation.
                    if (double.IsNaN(valorLido)) continue;

                    // Each operator is accepted as a symbol or a short word, and any other op
                    // never fires. "==" and "!=" compare the doubles exactly.
                    bool condicao = op switch
                    {
                        "gt" or ">"  => valorLido >  valorLimiar,
                        "lt" or "<"  => valorLido <  valorLimiar,
                        ">=" or "gte" => valorLido >= valorLimiar,
                        "<=" or "lte" => valorLido <= valorLimiar,
                        "==" or "eq"  => valorLido == valorLimiar,
                        "!=" or "neq" => valorLido != valorLimiar,
                        _             => false
                    };

                    // id must be a JSON number that fits in Int64, or GetInt64 throws and aborts
                    // the whole evaluation, not just this agent.
                    if (condicao)
                        disparados.Add(new {
                            id            = agente.GetProperty("id").GetInt64(),
                            campoChave    = campoDict,
                            campoExibicao = campoRaw,
                            valorLido     = valorLido,
                            valorLimiar   = valorLimiar,
                            op            = op
                        });
                }
            }
            catch(Exception ex) { System.IO.File.AppendAllText(@"c:\temp\gl_console.txt", "[AvaliarAgentes] erro: " + ex.Message + "\n"); throw; }

            // Empty when nothing matched or no agent condition held.
            return disparados;
        }



        // ─── LaunchOptions compartilhado ────────────────────────────

        private LaunchOptions BuildLaunchOptions(string chromeExecutablePath)
        {
            // Headless with the sandbox turned off, GPU disabled and /dev/shm not used for shared
            // memory. Background timer and renderer throttling are also disabled, so page timers
            // keep running at full rate in a window that is never shown.
            LaunchOptions options = new LaunchOptions
            {
                Headless = true,
                Args = new string[]
                {
                    "--no-sandbox",
                    "--disable-setuid-sandbox",
                    "--disable-dev-shm-usage",
                    "--disable-gpu",
                    "--disable-background-timer-throttling",
                    "--disable-backgrounding-occluded-windows",
                    "--disable-renderer-backgrounding"
                }
            };

            // The given path is used only when that file exists. Otherwise ExecutablePath is left
            // unset and the default browser is downloaded, blocking this thread through GetResult.
            if (!string.IsNullOrWhiteSpace(chromeExecutablePath) && File.Exists(chromeExecutablePath))
            {
                options.ExecutablePath = chromeExecutablePath;
            }
            else
            {
                BrowserFetcher browserFetcher = new BrowserFetcher();
                browserFetcher.DownloadAsync().GetAwaiter().GetResult();
            }

            return options;
        }

        /// <summary>
        /// Accepts a data URL or bare base64. When a comma is present, the text after the first
        /// comma is decoded, so "data:image/png;base64,iVBOR..." becomes "iVBOR...". Null input
        /// throws on Contains, invalid base64 throws a FormatException, and an existing file is
        /// overwritten.
        /// </summary>
        public async Task SalvarBase64PngAsync(string base64Png, string filePath)
        {
            string data = base64Png.Contains(",")
                ? base64Png.Split(',')[1]
                : base64Png;

            await File.WriteAllBytesAsync(filePath, Convert.FromBase64String(data));
        }
    }
}
