/*
 * Implements the AI-assisted dashboard flow: it reads a dashboard's SQL data source fields and
 * asks a model for a dashboard plan as JSON. It also rewrites model answers that point to sandbox
 * files, and uploads JSON to Gemini. ObterCamposDatasource loads a dashboard XML and reads the
 * columns of each query of the chosen data source. It merges them through MesclarCamposInfo with
 * fields detected from the dashboard itself. GerarPlanoIA embeds such a field list in its system
 * prompt. ProcessarImagensSandboxResposta decodes images carried in the model's output items,
 * saves them under wwwroot/temp/ia and swaps each sandbox link for the public path. The small
 * string, dictionary and model-limit helpers feed these flows.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Net.Http;
using DevExpress.DataAccess.Sql;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DashboardCommon;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.VisualBasic;
using System.Linq;
using System.Text.RegularExpressions;
using RestSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Downloads a file from an OpenAI container through the containers files content endpoint
        /// and returns its raw bytes. Both IDs must be non-blank. Each is URL-escaped, so a slash
        /// or space inside an ID cannot change the request path.
        /// </summary>
        private async Task<byte[]> BaixarArquivoContainerOpenAI(string containerId, string fileId, string apiKey)
        {
            if (string.IsNullOrWhiteSpace(containerId))
                throw new ArgumentException("O containerId não foi informado.");

            if (string.IsNullOrWhiteSpace(fileId))
                throw new ArgumentException("O fileId não foi informado.");

            var url = "https://api.openai.com/v1/containers/" +
                      Uri.EscapeDataString(containerId) +
                      "/files/" +
                      Uri.EscapeDataString(fileId) +
                      "/content";

            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", apiKey);

            // The body is read before the status check, so a failed call still yields the server's
            // error text for the exception message.
            using var resposta = await client.GetAsync(url);
            var bytes = await resposta.Content.ReadAsByteArrayAsync();

            if (!resposta.IsSuccessStatusCode)
            {
                // Error bodies are decoded as UTF-8 text only to build the message. On success the
                // bytes are returned untouched.
                var texto = Encoding.UTF8.GetString(bytes);
                throw new Exception($"Erro ao baixar arquivo do container: {(int)resposta.StatusCode} - {texto}");
            }

            return bytes;
        }

        /// <summary>
        /// Rewrites every distinct sandbox:/mnt/data/... reference in the answer text into a local
        /// public path by saving matching image data from outputItems. Text comes back unchanged
        /// when it is blank, when there are no output items or no matches, or when no match yields
        /// bytes.
        /// </summary>
        private async Task<string> ProcessarImagensSandboxResposta(string textoResposta, JArray outputItems)
        {
            if (string.IsNullOrWhiteSpace(textoResposta))
                return textoResposta;

            if (outputItems == null || outputItems.Count == 0)
                return textoResposta;

            // The file name is captured up to a quote, whitespace, angle bracket or closing
            // parenthesis, so a markdown link's closing parenthesis stays outside the capture.
            // Example: "sandbox:/mnt/data/a.png)" captures "a.png".
            var padraoSandbox = new Regex(@"sandbox:/mnt/data/([^""'\s<>)]+)", RegexOptions.IgnoreCase);
            var ocorrencias = padraoSandbox.Matches(textoResposta);

            if (ocorrencias.Count == 0)
                return textoResposta;

            // Keys are the full matched sandbox paths compared case-insensitively. A path repeated
            // in the text is resolved once and then replaced everywhere by the final loop.
            var substituicoes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Tracks generated-image items already assigned, so each image_generation_call result
            // is used for at most one sandbox path. Image items are handed out in output order,
            // whatever file name the text asked for.
            var imagensUsadas = new HashSet<JToken>();

            foreach (Match ocorrencia in ocorrencias)
            {
                var caminhoSandbox = ocorrencia.Value;
                var nomeArquivoSolicitado = ocorrencia.Groups[1].Value;

                if (string.IsNullOrWhiteSpace(nomeArquivoSolicitado))
                    continue;

                if (substituicoes.ContainsKey(caminhoSandbox))
                    continue;

                byte[] bytes = null;
                string contentType = null;

                // The first item that decodes stops the scan. Items are checked in their order in
                // outputItems.
                foreach (var item in outputItems)
                {
                    var tipo = item["type"]?.ToString();

                    // 1) caso mais provável: imagem gerada via image_generation_call
                    if (string.Equals(tipo, "image_generation_call", StringComparison.OrdinalIgnoreCase))
                    {
                        var resultado = item["result"]?.ToString();

                        // A blank or already used result skips the whole item, including the
                        // name-based fallback below.
                        if (string.IsNullOrWhiteSpace(resultado) || imagensUsadas.Contains(item))
                            continue;

                        try
                        {
                            // Strips a data-URI prefix before decoding. "base64," has 7
                            // characters, so "data:image/png;base64,iVBOR..." keeps only
                            // "iVBOR...".
                            if (resultado.Contains("base64,", StringComparison.OrdinalIgnoreCase))
                            {
                                var indice = resultado.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
                                resultado = resultado.Substring(indice + 7);
                            }

                            bytes = Convert.FromBase64String(resultado);
                            contentType = "image/png";
                            imagensUsadas.Add(item);
                            break;
                        }
                        catch
                        {
                            // A result that is not valid base64 leaves bytes null and falls
                            // through to the name-based check on the same item.
                            bytes = null;
                        }
                    }

                    // 2) fallback: algum outro item com nome/content
                    var nomeItem =
                        item["filename"]?.ToString() ??
                        item["name"]?.ToString() ??
                        item["file_name"]?.ToString();

                    // Names are compared by file name only, so "graficos/a.png" requested in the
                    // text matches an item named "a.png". Items matched this way are not recorded
                    // as used and can serve another path.
                    if (!string.IsNullOrWhiteSpace(nomeItem))
                    {
                        if (string.Equals(Path.GetFileName(nomeItem), Path.GetFileName(nomeArquivoSolicitado), StringComparison.OrdinalIgnoreCase))
                        {
                            var conteudo =
                                item["content"]?.ToString() ??
                                item["data"]?.ToString() ??
                                item["result"]?.ToString();

                            if (!string.IsNullOrWhiteSpace(conteudo))
                            {
                                try
                                {
                                    if (conteudo.Contains("base64,", StringComparison.OrdinalIgnoreCase))
                                    {
                                        var indice = conteudo.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
                                        conteudo = conteudo.Substring(indice + 7);
                                    }

                                    bytes = Convert.FromBase64String(conteudo);
                                    // The MIME type comes from the item when present and otherwise
                                    // defaults to image/png. It is used only to choose an
                                    // extension below.
                                    contentType =
                                        item["mime_type"]?.ToString() ??
                                        item["content_type"]?.ToString() ??
                                        "image/png";
                                    break;
                                }
                                catch
                                {
                                    bytes = null;
                                }
                            }
                        }
                    }
                }

                // Paths with no decodable content stay in the text as they were.
                if (bytes == null || bytes.Length == 0)
                    continue;

                var extensao = Path.GetExtension(nomeArquivoSolicitado);
                // The requested extension is kept when present. Without one, a content type
                // containing "jpeg" gives ".jpg" and anything else ".png", so generated images
                // always get ".png".
                if (string.IsNullOrWhiteSpace(extensao))
                {
                    extensao = contentType != null && contentType.Contains("jpeg", StringComparison.OrdinalIgnoreCase)
                        ? ".jpg"
                        : ".png";
                }

                // The saved name is "ia_" plus local time to the millisecond plus 8 hex characters
                // of a new GUID, so two images saved in the same millisecond still get different
                // names.
                var nomeArquivo =
                    "ia_" +
                    DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") +
                    "_" +
                    Guid.NewGuid().ToString("N").Substring(0, 8) +
                    extensao;

                var pasta = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "temp", "ia");
                // Creates the folder on first use. The call does nothing when the folder already
                // exists.
                Directory.CreateDirectory(pasta);

                var caminhoFisico = Path.Combine(pasta, nomeArquivo);
                await System.IO.File.WriteAllBytesAsync(caminhoFisico, bytes);

                var caminhoPublico = "/temp/ia/" + nomeArquivo;
                substituicoes[caminhoSandbox] = caminhoPublico;
            }

            // Replacement runs over the whole text once per resolved key, case-insensitively,
            // matching how the regex found them.
            foreach (var kv in substituicoes)
            {
                textoResposta = textoResposta.Replace(kv.Key, kv.Value, StringComparison.OrdinalIgnoreCase);
            }

            return textoResposta;
        }


        /// <summary>
        /// True when the text contains "formula", "fórmula", "calculado" or "calculada" in any
        /// case. For example "Valor Calculado" gives true, and null or blank gives false.
        /// </summary>
        private bool isformula(string p)
        {
            if (string.IsNullOrWhiteSpace(p))
                return false;

            var nomes = new[] { "formula", "fórmula", "calculado", "calculada" };
            return nomes.Any(nome => p.Contains(nome, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the whole markdown snippet that links to the given sandbox file, or null. Image
        /// syntax ![alt](...) is tried before a plain [alt](...) link.
        /// </summary>
        private string EncontrarMarkdownArquivo(string texto, string nomeArquivo)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return null;

            if (string.IsNullOrWhiteSpace(nomeArquivo))
                return null;

            // Escaping makes dots and other regex characters in the name literal. The name must
            // end right before the closing parenthesis, while "[^)]*" lets any folder or prefix
            // come before it. For example "g.png" matches "![x](sandbox:/mnt/data/sub/g.png)".
            var nomeEscapado = Regex.Escape(nomeArquivo);

            // tenta imagem markdown: ![alt](caminho)
            var padraoImagem = $@"!\[[^\]]*\]\(sandbox:/mnt/data/[^)]*{nomeEscapado}\)";
            var matchImagem = Regex.Match(texto, padraoImagem, RegexOptions.IgnoreCase);

            if (matchImagem.Success)
                return matchImagem.Value;

            // fallback: [alt](caminho)
            var padraoLink = $@"\[[^\]]*\]\(sandbox:/mnt/data/[^)]*{nomeEscapado}\)";
            var matchLink = Regex.Match(texto, padraoLink, RegexOptions.IgnoreCase);

            if (matchLink.Success)
                return matchLink.Value;

            return null;
        }

        /// <summary>
        /// Picks a character budget from the model name by case-sensitive substring, taking the
        /// first arm that matches. "gemini-1.5-pro-002" gives 5,600,000, and any unlisted model
        /// gives 2,800,000.
        /// </summary>
        private int GetMaxChars(string model) =>
       model switch
       {
           // Gemini 2.5
           var m when m.Contains("gemini-2.5-pro") => 2_800_000, // ~700k tokens
           var m when m.Contains("gemini-2.0-flash") => 2_800_000, // ~700k tokens
           // Gemini 1.5
           var m when m.Contains("gemini-1.5-pro") => 5_600_000, // ~1.4M tokens (suporta 2M)
           var m when m.Contains("gemini-1.5-flash") => 2_800_000,  // ~700k tokens (suporta 1M)
           // Default conservador
           _ => 2_800_000 // ~700k tokens
       };
        /// <summary>
        /// Uploads the JSON text to the Gemini Files API in two requests and returns the created
        /// file's URI. The first request starts a resumable session. The second sends every byte in
        /// one upload-and-finalize request.
        /// </summary>
        private async Task<string> UploadJsonToGemini(string jsonContent, string apiKey)
        {
            // The declared content length must be the UTF-8 byte count, not the character count.
            // For example "ção" is 3 characters but 5 bytes, so the header is built from these
            // bytes.
            var bytes = Encoding.UTF8.GetBytes(jsonContent);
            var initUrl = $"https://generativelanguage.googleapis.com/upload/v1beta/files?key={apiKey}";

            using var client = new HttpClient();
            var initRequest = new HttpRequestMessage(HttpMethod.Post, initUrl);
            initRequest.Headers.Add("X-Goog-Upload-Protocol", "resumable");
            initRequest.Headers.Add("X-Goog-Upload-Command", "start");
            initRequest.Headers.Add("X-Goog-Upload-Header-Content-Length", bytes.Length.ToString());
            initRequest.Headers.Add("X-Goog-Upload-Header-Content-Type", "application/json");
            // The start request carries only metadata, here the display name. The actual content
            // goes to the URL the server returns.
            initRequest.Content = new StringContent(JsonConvert.SerializeObject(new { file = new { displayName = "indicadores.json" } }), Encoding.UTF8, "application/json");

            var initResponse = await client.SendAsync(initRequest);
            var initPayload = await initResponse.Content.ReadAsStringAsync();
            if (!initResponse.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Gemini recusou o início do upload ({(int)initResponse.StatusCode}): {initPayload}");
            }

            // The continuation URL arrives in the X-Goog-Upload-URL response header. Without it
            // the second step cannot run, so the method fails here.
            if (!initResponse.Headers.TryGetValues("X-Goog-Upload-URL", out var uploadUrls))
            {
                throw new InvalidOperationException("Gemini iniciou o upload sem retornar a URL de continuação.");
            }

            var uploadUrl = uploadUrls.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(uploadUrl))
            {
                throw new InvalidOperationException("Gemini retornou uma URL de upload vazia.");
            }

            var uploadRequest = new HttpRequestMessage(HttpMethod.Post, uploadUrl);
            uploadRequest.Headers.Add("X-Goog-Upload-Command", "upload, finalize");
            // Offset 0 together with "upload, finalize" sends the whole payload at once and closes
            // the session in the same request.
            uploadRequest.Headers.Add("X-Goog-Upload-Offset", "0");
            uploadRequest.Content = new ByteArrayContent(bytes);

            var uploadResponse = await client.SendAsync(uploadRequest);
            var uploadPayload = await uploadResponse.Content.ReadAsStringAsync();
            if (!uploadResponse.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Gemini recusou o conteúdo do upload ({(int)uploadResponse.StatusCode}): {uploadPayload}");
            }

            // The success response is expected to hold file.uri. A missing URI is treated as a
            // failure rather than returning an empty reference.
            var jo = JObject.Parse(uploadPayload);
            var fileUri = jo["file"]?["uri"]?.ToString();
            if (string.IsNullOrWhiteSpace(fileUri))
            {
                throw new InvalidOperationException("Gemini concluiu o upload sem retornar o arquivo criado.");
            }

            return fileUri;
        }
        /// <summary>
        /// Maps a Claude model name to an output token limit by case-sensitive substring, taking
        /// the first matching arm. "claude-sonnet-4-5" gives 64000, and unknown names give 8192.
        /// </summary>
        private int GetMaxTokens(string model) =>
            model switch
            {
                var m when m.Contains("claude-opus-4") => 32000,
                var m when m.Contains("claude-sonnet-4") => 64000,
                var m when m.Contains("claude-haiku-4") => 16000,
                var m when m.Contains("claude-3-5-sonnet") => 8192,
                var m when m.Contains("claude-3-5-haiku") => 8192,
                var m when m.Contains("claude-3-opus") => 4096,
                _ => 8192
            };
        /// <summary>
        /// Pulls a readable message from an Anthropic error body, preferring error.message and then
        /// a top-level message. Non-JSON input or a body with neither field returns the raw
        /// content.
        /// </summary>
        private string ExtrairErroAnthropic(string content)
        {
            try
            {
                var jo = JObject.Parse(content);
                return jo["error"]?["message"]?.ToString() ??
                       jo["message"]?.ToString() ?? content;
            }
            catch { return content; }
        }
        /// <summary>
        /// Same idea for Gemini errors, with error.status as the second choice. For example
        /// {"error":{"status":"INVALID_ARGUMENT"}} gives "INVALID_ARGUMENT".
        /// </summary>
        private string ExtrairErroGemini(string content)
        {
            try
            {
                var jo = JObject.Parse(content);
                return jo["error"]?["message"]?.ToString() ??
                       jo["error"]?["status"]?.ToString() ?? content;
            }
            catch { return content; }
        }

        /// <summary>
        /// Asks a model for a dashboard plan and wraps the reply in a respIA. BindNever keeps
        /// opcoesDashboard out of request binding, so only code calling this method can set it. Any
        /// failure, including an error body without choices, comes back as erro=true with the
        /// exception message in result instead of being thrown.
        /// </summary>
        public async Task<respIA> GerarPlanoIA(string prompt, List<CampoInfo> campos, [Microsoft.AspNetCore.Mvc.ModelBinding.BindNever] NewDashIARequest? opcoesDashboard = null)
        {
            var camposJson = JsonConvert.SerializeObject(campos);

            // In this verbatim interpolated string, doubled braces and doubled quotes become
            // literal { and ". Only {camposJson} and {prompt} are substituted, so the JSON
            // template reaches the model as written.
            var systemPrompt = $@"
Você é um assistente especializado em criar dashboards de análises gerenciais inteligentes!

**REGRA CRÍTICA: Retorne APENAS um objeto JSON válido, sem texto adicional, explicações ou markdown.**

Campos disponíveis: {camposJson}

Solicitação do usuário: {prompt} respeite tipos de itens e quantidade se constar.
Pode criar campos calculados de consulta quando agregarem valor à análise.
Use formula com uma expressão válida do motor do dashboard, nunca SQL ou JavaScript.
Use formulaType: number, string, date ou boolean (padrão number).
Liste em fields os campos reais usados pela fórmula. Não invente campos ausentes.
Para cálculos, categoryField é SOMENTE o agrupamento solicitado, nunca uma data usada apenas dentro da fórmula.
Explore atraso médio, percentuais, vencidos e tendências se houver campos suficientes; explique em description a regra de negócio.
Considere nulos, divisão por zero, títulos abertos versus quitados e sinais dos valores.
Datas recebidas como texto exigem conversão válida; não presuma formato ou valores sem evidência.
Se a regra depender de status ou significado desconhecido, explique a hipótese na descrição.
Fórmula vazia quando não houver cálculo. Nunca editar, excluir, inserir dados ou executar comandos de banco.

VOCÊ DEVE RETORNAR EXATAMENTE este formato JSON (sem ```json, sem explicações):

{{
  ""layout"": ""auto"",
  ""items"": [
    {{
      ""type"": ""kpi"",
      ""title"": ""Nome descritivo"",
      ""field"": ""nome_do_campo"",
      ""formula"": """",
      ""formulaType"": ""number"",
      ""description"": ""Regra de cálculo e hipóteses"",
      ""summary"": ""Sum|Count|Avg|Min|Max"",
      ""format"": ""currency|number|percent"",
      ""icon"": ""money|cart|user|etc""
    }},
    {{
      ""type"": ""chart"",
      ""chartType"": ""Bar|Line|Pie|Area"",
      ""title"": ""Título do gráfico"",
      ""categoryField"": ""campo_categoria"",
      ""valueFields"": [""campo1"", ""campo2""],
      ""formula"": """",
      ""formulaType"": ""number"",
      ""summary"": ""Sum""
    }},
    {{
      ""type"": ""grid"",
      ""title"": ""Título da tabela"",
      ""fields"": [""campo1"", ""campo2"", ""campo3""],
      ""formula"": """",
      ""formulaType"": ""number""
    }}
  ]
}}

**IMPORTANTE:**
- Use APENAS campos da lista fornecida
- Para valores numéricos use summary: Sum, Avg, Count, Min ou Max
- Para campos de data use isData=true
- type pode ser: kpi, chart, grid
- chartType pode ser: Bar, Line, Pie, Area, Funnel
- Retorne JSON puro, SEM markdown, SEM texto antes ou depois
";

            try
            {
                // When dashboard options are given, the call is delegated to
                // AcessarIANovoDashboard with the same prompts. Its text is returned as both
                // result and resultpuro.
                if (opcoesDashboard != null)
                {
                    var conteudo = await AcessarIANovoDashboard(systemPrompt, prompt, opcoesDashboard);
                    return new respIA
                    {
                        perg = "",
                        erro = false,
                        status = true,
                        arquivo = "",
                        result = conteudo,
                        resultpuro = conteudo,
                        resultpuroimg = ""
                    };
                }

                // Without options, the request goes to the OpenAI chat completions endpoint using
                // the key returned by ObterChaveIASelecionada for "chatgpt".
                var client = new RestClient("https://api.openai.com/v1/chat/completions");
                var request = new RestRequest();
                request.Method = Method.Post;
                request.AddHeader("Authorization", $"Bearer {ObterChaveIASelecionada("chatgpt")}");
                request.AddHeader("Content-Type", "application/json");

                var messages = new List<object>
                {
                    new { role = "system", content = systemPrompt },
                    new { role = "user", content = prompt }
                };

                var body = new { model = "gpt-5.2", messages };

                request.AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);

                var response = client.Execute(request);

                // The reply is read straight from choices[0].message.content. A body that is not
                // JSON or lacks that path throws and ends in the catch below.
                var json = JObject.Parse(response.Content);
                var result = json["choices"][0]["message"]["content"].ToString();

                var respIA = new respIA
                {
                    perg = "",
                    erro = false,
                    status = true,
                    arquivo = "",
                    result = result,
                    resultpuro = result,
                    resultpuroimg = ""
                };

                return respIA;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro: " + ex.Message);
                return new respIA
                {
                    erro = true,
                    status = false,
                    result = ex.Message
                };
            }
        }

        /// <summary>
        /// Waits two minutes before answering "ok". The request stays open for the whole wait.
        /// </summary>
        [HttpGet("delay")]
        public async Task<IActionResult> Delay()
        {
            await Task.Delay(TimeSpan.FromMinutes(2));
            return Ok("ok");
        }

        /// <summary>
        /// Returns the fields of one SQL data source of a saved dashboard, as columns read from its
        /// queries merged with fields detected from the dashboard. On any error it logs and returns
        /// sucesso=false with an empty field list.
        /// </summary>
        [HttpPost]
        public object ObterCamposDatasource([FromBody] Prop dados)
        {
            try
            {
                // The dashboard folder is built from the module stored in the session, and the
                // file name is the selected dashboard id plus ".xml".
                string pastaDashboards = mpath("") + "/intranet/" + Session("modulo") + "/DashboardWeb/";
                string origem = pastaDashboards + dados.dashboardIdSelected + ".xml";
                origem = origem.Replace("\\", "/");

                // The trailing separator keeps a sibling folder whose name only starts the same
                // from passing the prefix test. The comparison ignores case only on Windows. An id
                // such as "../outro" resolves outside the folder and is rejected.
                string pastaCompleta = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pastaDashboards)) + Path.DirectorySeparatorChar;
                var comparacaoCaminho = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                if (!Path.GetFullPath(origem).StartsWith(pastaCompleta, comparacaoCaminho))
                    throw new UnauthorizedAccessException("Dashboard inválido.");

                DevExpress.DashboardCommon.Dashboard dashboard = new DevExpress.DashboardCommon.Dashboard();
                dashboard.LoadFromXml(origem);

                // The data source is matched by Name or ComponentName, ignoring case. When none
                // matches, the source column list stays empty and only detected fields are
                // returned.
                DashboardSqlDataSource dataSource = dashboard.DataSources.OfType<DashboardSqlDataSource>().FirstOrDefault(x => string.Equals(x.Name, dados.dataSourceIdSelected, StringComparison.OrdinalIgnoreCase) || string.Equals(x.ComponentName, dados.dataSourceIdSelected, StringComparison.OrdinalIgnoreCase));

                var camposFonte = new List<CampoInfo>();

                if (dataSource != null)
                {
                    foreach (DevExpress.DataAccess.Sql.SqlQuery query in dataSource.Queries)
                    {
                        try
                        {
                            // Columns come from the data source's Result table of each query. A
                            // query whose table cannot be read is skipped silently, so the other
                            // queries still contribute.
                            DevExpress.DataAccess.Sql.DataApi.ITable tabela = dataSource.Result[query.Name];

                            foreach (DevExpress.DataAccess.Sql.DataApi.IColumn coluna in tabela.Columns)
                            {
                                camposFonte.Add(new CampoInfo
                                {
                                    Nome = coluna.Name,
                                    Field = coluna.Name,
                                    Tipo = coluna.Type?.Name ?? "Text",
                                    Summary = coluna.Type != null && IsNumericType(coluna.Type) ? "Sum" : "None"
                                });
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // Source columns are passed first, so on a duplicate name MesclarCamposInfo keeps
                // the column read from the data source over the detected field.
                var camposDashboard = DetectarCampos(dashboard, dados.dataSourceIdSelected, origem, dados.dashboardIdSelected + ".xml") ?? new List<CampoInfo>();
                var campos = MesclarCamposInfo(camposFonte, camposDashboard);

                var informacoesDataSource = new
                {
                    nome = dataSource?.Name ?? "",
                    componente = dataSource?.ComponentName ?? "",
                    tabelaPrincipal = dataSource?.Queries.FirstOrDefault()?.Name ?? ""
                };

                return new
                {
                    sucesso = true,
                    campos = campos,
                    datasource = informacoesDataSource
                };
            }
            catch (Exception ex)
            {
                grava_log("erro ObterCamposDatasource", ex.ToString(), "", 1);

                return new
                {
                    sucesso = false,
                    erro = ex.Message,
                    campos = new List<object>()
                };
            }
        }

        /// <summary>
        /// Adds a small JSON manifest named mybi-export.json to the export zip with product name,
        /// format 1, project, company and the export time. The time is written in UTC in round-trip
        /// "O" format with the invariant culture, so it reads back the same on any machine culture.
        /// </summary>
        private static void AdicionarManifestoExportacao(Ionic.Zip.ZipFile zip, string projeto, string empresa)
        {
            var manifesto = JsonConvert.SerializeObject(new {
                produto = "MyBI.DashboardWeb",
                formato = 1,
                projeto,
                empresa,
                exportadoEm = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
            });
            zip.AddEntry("mybi-export.json", manifesto);
        }

        /// <summary>
        /// Turns loosely keyed dictionaries into CampoInfo entries, classifying each field as
        /// DateTime, Decimal or Text. A null list gives an empty result.
        /// </summary>
        private List<DefaultWebController.CampoInfo> ConverterCamposDetectados(List<Dictionary<string, object>> origem)
        {
            var lista = new List<DefaultWebController.CampoInfo>();

            if (origem == null)
                return lista;

            foreach (var item in origem)
            {
                // Key names are tried in the listed order, so "name" wins over "Field" when both
                // are present.
                var nome = DictString(item, "name", "Name", "Nome", "Field", "field",
                    "ColumnName", "columnName", "column_name",
                    "DataMember", "dataMember");

                nome = Strings.Trim(nome);

                // Entries without a usable name are dropped.
                if (string.IsNullOrWhiteSpace(nome))
                    continue;

                var tipoPapel = Strings.Trim(DictString(item, "tipo", "papel")).ToLower();
                var tipoFonte = DictString(item,
                    "rawTipo", "Tipo", "type",
                    "DataType", "dataType",
                    "DataTypeName", "dataTypeName",
                    "fieldType");
                var tipoTexto = Strings.Trim(tipoFonte).ToLower();

                // Date detection is checked before numeric detection in the type choice below. For
                // example a type text of "datetime" gives DateTime even if a numeric flag is also
                // set.
                var isData =
                    DictBool(item, "isData", "IsData") ||
                    tipoPapel == "date" ||
                    tipoTexto.Contains("date") ||
                    tipoTexto.Contains("time") ||
                    tipoTexto.Contains("timestamp");

                // The type text is lowercased before these checks, so "System.Int32" contains
                // "int" and becomes Decimal with Summary "Sum".
                var isNumerico =
                    DictBool(item, "isNumerico", "IsNumerico", "isNumeric", "numeric") ||
                    tipoPapel == "mea" ||
                    tipoPapel == "measure" ||
                    tipoTexto.Contains("int") ||
                    tipoTexto.Contains("decimal") ||
                    tipoTexto.Contains("double") ||
                    tipoTexto.Contains("single") ||
                    tipoTexto.Contains("float") ||
                    tipoTexto.Contains("numeric") ||
                    tipoTexto.Contains("number") ||
                    tipoTexto.Contains("money") ||
                    tipoTexto.Contains("real");

                var tipo = isData ? "DateTime" : (isNumerico ? "Decimal" : "Text");

                lista.Add(new DefaultWebController.CampoInfo
                {
                    Nome = nome,
                    Field = nome,
                    Tipo = tipo,
                    Summary = isNumerico ? "Sum" : "None"
                });
            }

            // Duplicate names are collapsed ignoring case, keeping the first entry in input order.
            return lista
                .GroupBy(x => x.Nome, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Returns the value of the first listed key present in the dictionary, with keys matched
        /// ignoring case, or "" when none is present. A key found with a null value returns "" at
        /// once without trying later names.
        /// </summary>
        private static string DictString(Dictionary<string, object> d, params string[] nomes)
        {
            if (d == null)
                return "";

            foreach (var nome in nomes)
            {
                foreach (var kv in d)
                {
                    if (!string.Equals(kv.Key, nome, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (kv.Value == null)
                        return "";

                    switch (kv.Value)
                    {
                        // A JSON string element returns its text without quotes. Other kinds
                        // return their JSON text, for example 5 gives "5".
                        case System.Text.Json.JsonElement je:
                            return je.ValueKind == System.Text.Json.JsonValueKind.String
                                ? (je.GetString() ?? "")
                                : je.ToString();

                        case Newtonsoft.Json.Linq.JValue jv:
                            return jv.ToString();

                        default:
                            return kv.Value.ToString() ?? "";
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Reads a flag through DictString. bool.TryParse handles true/false in any case, and "1",
        /// "sim" and "on" also count as true. Anything else, including a missing key, is false.
        /// </summary>
        private static bool DictBool(Dictionary<string, object> d, params string[] nomes)
        {
            var texto = DictString(d, nomes);

            if (bool.TryParse(texto, out var b))
                return b;

            return texto == "1"
                || texto.Equals("sim", StringComparison.OrdinalIgnoreCase)
                || texto.Equals("true", StringComparison.OrdinalIgnoreCase)
                || texto.Equals("on", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Merges field lists in argument order, keeping the first field for each trimmed name,
        /// compared ignoring case. Null lists, null fields and fields without Nome or Field are
        /// skipped.
        /// </summary>
        private List<DefaultWebController.CampoInfo> MesclarCamposInfo(params List<DefaultWebController.CampoInfo>[] listas)
        {
            var resultado = new List<DefaultWebController.CampoInfo>();
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var lista in listas)
            {
                if (lista == null)
                    continue;

                foreach (var campo in lista)
                {
                    if (campo == null)
                        continue;

                    // The key is Nome when it is non-blank and Field otherwise. Only this key is
                    // trimmed, and Field is copied as it was.
                    var nome = Strings.Trim(
                        !string.IsNullOrWhiteSpace(campo.Nome)
                            ? campo.Nome
                            : campo.Field);

                    if (string.IsNullOrWhiteSpace(nome))
                        continue;

                    if (set.Contains(nome))
                        continue;

                    set.Add(nome);

                    // Each kept field is copied with defaults. Blank Field takes the name, blank
                    // Tipo becomes "Text", and blank Summary becomes "Sum" for numeric fields and
                    // "None" otherwise.
                    resultado.Add(new DefaultWebController.CampoInfo
                    {
                        Nome = nome,
                        Field = string.IsNullOrWhiteSpace(campo.Field) ? nome : campo.Field,
                        Tipo = string.IsNullOrWhiteSpace(campo.Tipo) ? "Text" : campo.Tipo,
                        Summary = string.IsNullOrWhiteSpace(campo.Summary)
                            ? (campo.IsNumerico ? "Sum" : "None")
                            : campo.Summary
                    });
                }
            }

            return resultado;
        }
    }
}
