/*
 * Sends a user question, with optional indicator data, the text of an uploaded file or local
 * support documentation, to one of four AI providers and turns the answer into a result for the
 * web client. ExecutarIA first builds the prompt: it resolves a file from the upload folder, reads
 * its text, and adds layout or chart rules to the system message. It then switches on the provider
 * name. The OpenAI branch builds a Responses request with tools, may upload the data as CSV, logs
 * rate-limit headers and saves generated images under wwwroot/temp/ia; the Anthropic, Gemini and
 * DeepSeek branches each send one request and keep a text answer. Failures inside the provider
 * branches come back as an OK result with success false, except a rejected reasoning level, which
 * gets a 400.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using TelleNo;

namespace TelleNo.Architecture.Web.Controllers;
public partial class DefaultWebController : BaseController
{

    /// <summary>
    /// Callers read success plus either respostaIa (OpenAI success) or texto (other providers and
    /// every failure). pergunta and systemMessage grow as file text, documentation passages and
    /// output rules are added, so the order of the steps below decides what each provider sees.
    /// </summary>
    private async Task<IActionResult> ExecutarIA(string pergunta, string systemMessage, string provedorIA, bool fluxoApresentacao, bool fluxoPlanoApresentacao, string indicadoresJson, string arquivopdf, string nivelRaciocinio, JObject opcoesDashboard, bool respostaJsonEstruturada)
    {
        // A dashboard request skips everything below: it is handed whole to
        // ExecutarIANovoDashboard, and no file reading, provider switch or logging here runs.
        if (opcoesDashboard != null)
        {
            string resultado = await ExecutarIANovoDashboard(systemMessage, pergunta, opcoesDashboard.ToObject<NewDashIARequest>(), null, false, respostaJsonEstruturada);
            // The returned string is placed under the key error of a JSON result whatever it
            // contains, so the client reads that key for this flow.
            return Json(new { error = resultado });
        }

        // A name that is blank after normalization falls back to the provider chosen in settings.
        provedorIA = NormalizarProvedorIA(provedorIA);
        if (string.IsNullOrWhiteSpace(provedorIA))
            provedorIA = ObterProvedorIASelecionado();

        // Presentation flows log the provider and model before any request is made.
        if (fluxoApresentacao || fluxoPlanoApresentacao)
            grava_log("Provedor apresentação", $"{provedorIA} / {fgptmodelo(provedorIA)}", "", 0);

        // This request object is shared by the OpenAI, Anthropic and Gemini branches, which add
        // their own headers and body to it; the DeepSeek branch builds its own request, so this
        // timeout and JSON header do not reach it.
        RestRequest request = new RestRequest();
        request.Timeout = TimeSpan.FromMinutes(10);
        request.Method = Method.Post;
        request.AddHeader("Content-Type", "application/json");

        // Marks that a readable file from the upload folder was found; it drives the HTML card
        // rules added to the system message below.
        bool temindicadoresTemporario = false;

        // The data argument may carry a file name instead of indicators; the name is kept only if
        // it resolves inside the upload folder and the file exists, otherwise it is cleared.
        string arquivoUpload = ExtrairDataFlexivel(indicadoresJson);
        if (!string.IsNullOrWhiteSpace(arquivoUpload))
        {
            if (CaminhoDentroDaPasta(mpath("") + "/upload/", mpath("") + "/upload/" + arquivoUpload) &&
                System.IO.File.Exists(mpath("") + "/upload/" + arquivoUpload))
                temindicadoresTemporario = true;
            else
                arquivoUpload = "";
        }

        // An explicit file argument wins over a name found in the data; the argument is cleared so
        // arquivopdf can be reused below as the resolved full path.
        if (!string.IsNullOrWhiteSpace(arquivopdf))
        {
            arquivoUpload = arquivopdf;
            arquivopdf = "";
        }

        bool usarDocumentacaoSuporte = false;
        if (!string.IsNullOrWhiteSpace(arquivoUpload))
        {
            // This fixed name does not point at an upload: it turns on support mode, where
            // documentation passages take the place of file text. arquivopdf stays empty here, so
            // the existence check below clears it and no file is read.
            if (arquivoUpload == "documentacao_web.txt")
                usarDocumentacaoSuporte = true;
            else
            {
                // The path is checked again because the name may come from the file argument,
                // which the first check did not see.
                string caminhoUpload = mpath("") + "/upload/" + arquivoUpload;
                if (CaminhoDentroDaPasta(mpath("") + "/upload/", caminhoUpload))
                    arquivopdf = caminhoUpload;
            }

            // A path outside the folder leaves arquivopdf empty, and File.Exists returns false for
            // an empty or null path, so nothing is read then.
            if (!System.IO.File.Exists(arquivopdf))
                arquivopdf = "";
            else
            {
                temindicadoresTemporario = true;

                string textoArquivo = "";

                // The reader is chosen by a substring anywhere in the path, not by the final
                // extension, and each match overwrites the text. For data.pdf.csv the PDF text is
                // read and then replaced by the raw file contents; a path matching none leaves the
                // text empty.
                if (arquivopdf.IndexOf(".pdf", StringComparison.OrdinalIgnoreCase) >= 0)
                    textoArquivo = await ExtrairTextoPdfComFallbackAsync(arquivopdf);

                if (arquivopdf.IndexOf(".csv", StringComparison.OrdinalIgnoreCase) >= 0 || arquivopdf.IndexOf(".txt", StringComparison.OrdinalIgnoreCase) >= 0)
                    textoArquivo = await System.IO.File.ReadAllTextAsync(arquivopdf);

                if (arquivopdf.IndexOf(".xlsx", StringComparison.OrdinalIgnoreCase) >= 0)
                    textoArquivo = await ExcelToTextAsync(arquivopdf);

                if (arquivopdf.IndexOf(".docx", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Opened read-only; only the body's InnerText is kept, which concatenates the
                    // text of all its descendant elements.
                    using (var wordDocument = WordprocessingDocument.Open(arquivopdf, false))
                    {
                        var body = wordDocument.MainDocumentPart.Document.Body;
                        textoArquivo = body.InnerText;
                    }
                }

                // The file text goes before the question with a label line, so the provider
                // receives it inside the user message rather than as an attachment.
                pergunta = textoArquivo + "\n\nPergunta do usuário:\n" + pergunta;

                // True whenever this point is reached, since the flag was set just above. The
                // rules ask for an HTML-only answer laid out as cards, two per row, at least four,
                // colored from problems to alerts to strengths.
                if (temindicadoresTemporario)
                {
                    systemMessage += " REGRAS DE SAÍDA(OBRIGATÓRIO):\r\n" +
    "-Retorne SOMENTE HTML puro começando com<div>.\r\n" +
    "- NÃO use markdown. NÃO escreva ``` em lugar nenhum.\r\n" +
    "- A primeira linha DEVE ser uma tag HTML.\r\n\r\n" +

    "LAYOUT OBRIGATÓRIO -LEIA COM ATENÇÃO:\r\n" +
    "-Você DEVE usar EXATAMENTE a estrutura abaixo.\r\n" +
    "-O container externo é SEMPRE um <div> com style flex.\r\n\r\n" +

    "- SEMPRE 2 cards por linha, lado a lado.NUNCA 1 card por linha.\r\n" +
    "- Mesmo se o conteúdo for longo, mantenha 2 colunas.\r\n" +
    "- Mínimo de 4 cards no total(para preencher 2 linhas).\r\n" +
    "- Não centralize.Use justify - content:flex - start.\r\n" +
    "- Para cada card, escreva um único parágrafo curto. Agrupe sempre os cards dentro do mesmo container flex externo.\r\n" +

    "- sem <br>\r\n\r\n" +

    "ESTRUTURA EXATA A SEGUIR(copie e substitua o conteúdo):\r\n" +
    "<div style=\"\"display:flex;flex-wrap:wrap;justify-content:flex-start;gap:10px;\"\">\r\n" +
    "  <div style=\"flex:0 0 calc(50% - 5px);max-width:calc(50% - 5px);min-width:0;overflow:hidden;box-sizing:border-box;padding:15px;background:#e8f5e9;border-left:4px solid #4caf50;border-radius:6px;box-sizing:border-box;\"\">\r\n" +
    "    <h4 style=\"\"margin:0 0 8px 0;color:#2e7d32;\"\">✅ Titulo...</h4>\r\n" +
    "    <p style=\"\"margin:0;font-size:13px;\"\">Conteúdo aqui...</p>\r\n" +
    "  </div>" +
    " <div style=\"\"flex:0 0 calc(50% - 5px); box-sizing:border-box;padding:15px;background:#e8f5e9;border-left:4px solid #4caf50;border-radius:6px;box-sizing:border-box;\"\">\r\n" +
    "    <h4 style=\"\"margin:0 0 8px 0;color:#2e7d32;\"\">✅ Titulo...</h4>\r\n" +
    "    <p style=\"\"margin:0;font-size:13px;\"\">Conteúdo aqui...</p>\r\n" +
    "  </div>\r\n" +
    "</div>\r\n\r\n" +

    "REGRA FINAL: width:48 % e box - sizing:border - box são OBRIGATÓRIOS em todo card.Não use width:100 %, não use width:90 %, não use display:block nos cards.\r\n" +
    "- NÃO use height fixo nos cards.Eles devem se esticar automaticamente.\r\n" +
    "- Use width: calc(50 % -5px) em cada card.\r\n" +
        "\"; Usar layout compacto, estilo dashboard executivo.\r\n" +
        "Se der bordas arredondadas nos cards.\r\n\r\n" +

        "- primeiro em vermelho(#fdecea / borda #f44336) para problemas\r\n" +
        "-depois em amarelo(#fff8e1 / borda #f9a825) para alertas\r\n" +
        "-verde(#e8f5e9 / borda #43a047) para pontos fortes\r\n\r\n" +

        "O conteúdo deve ser executivo, curto e visual, próprio para dashboards.\r\n" +
        "Não use <br> em lugar nenhum.\r\n" +
        "Use <div>, <strong>, <span> e emojis. Em formato HTML.\r\n" +
        "PROIBIDO usar <br>.\r\n" +
        "NUNCA gere <br>.\r\n" +
        "NUNCA coloque qualquer elemento entre os cards.\r\n" +
        "Os cards devem ficar imediatamente um após o outro:\r\n\r\n" +

        "CORRETO:\r\n" +
        "<div>card</div><div>card</div>\r\n\r\n" +

        "ERRADO:\r\n" +
        "<div>card</div><br><div>card</div>\r\n" +

        "Não use listas longas nem texto técnico.Coloque a pergunta no titulo, primeira linha; ";
                }
            }
        }

        // Support mode runs after the file step, so passages are looked up with the question as it
        // stands here.
        if (usarDocumentacaoSuporte)
        {
            var contextoDocs = await ObterContextoManuaisSuporte(pergunta);

            // When no passage is found, the model is told so and asked not to make up an answer.
            pergunta = string.IsNullOrWhiteSpace(contextoDocs) ? "Nenhum trecho correspondente foi localizado na documentação local. Não invente a resposta.\n\nPergunta do usuário:\n" + pergunta : contextoDocs + "\nPergunta do usuário:\n" + pergunta;
        }

        // The check runs on the full prompt, which may already hold file contents or documentation
        // passages, so a chart word inside a file also turns on the chart rules. Matching is on
        // lowercase, with and without the accent.
        bool informou_grafico = (Strings.LCase(pergunta).IndexOf("grafico") >= 0 || Strings.LCase(pergunta).IndexOf("gráfico") >= 0);

        if (informou_grafico)
        {
            // The non-OpenAI branches later strip code fences from the answer when this flag is
            // set, so inline SVG renders instead of showing as code.
            systemMessage += " \r\n" +
                 "Quando o usuário solicitar um gráfico baseado nos dados:\r\n" +
                 "- Não invente dados, categorias, rótulos ou valores.\r\n" +
                 "- No ChatGPT, use preferencialmente o Code Interpreter para gerar um PNG fiel aos dados.\r\n" +
                 "- Quando a IA utilizada não possuir ferramenta para gerar arquivo de imagem, devolva o gráfico como SVG inline, dentro de um <div class=\"ia-grafico-gerado\">.\r\n" +
                 "- Para SVG, retorne somente HTML/SVG, sem markdown, sem ``` e sem JavaScript.";
        }

        // Only chatgpt, anthropic and gemini have branches; every other value, including an
        // unrecognized name, falls to default and calls DeepSeek.
        switch (provedorIA)
        {
            case "chatgpt":
                {
                    grava_log("modelo usado", fgptmodelo(provedorIA), "", 0);

                    if (!fluxoPlanoApresentacao)
                    {
                        // The plan flow skips this instruction; that flow also has its tools
                        // removed further down.
                        systemMessage += ";USE SEMPRE o code interpreter para garantir precisão absoluta; Se for solicitado LISTAR, realmente liste todos itens, nao faça resumo..";
                    }

                    // Starts true and is cleared only in support mode; it selects the CSV-upload
                    // shape and is returned to the client as arquivoUtilizado.
                    bool utilizouArquivoOpenAI = true;
                    // Holds the id of the uploaded CSV so it can be deleted after the answer is
                    // built; empty when nothing was uploaded.
                    string fileIdImagens = "";

                    try
                    {
                        string apikey = ObterChaveIASelecionada("chatgpt");
                        // Stays zero unless the CSV shape is built; logged as csv_bytes.
                        int tamanhoCsvBytes = 0;

                        if (usarDocumentacaoSuporte)
                        {
                            utilizouArquivoOpenAI = false;
                        }

                        // Three shapes: indicators uploaded as a CSV file, support mode with web
                        // search, or indicators sent as text. The last is also taken when
                        // indicadoresJson is empty, which then sends an empty data tag.
                        object requestContent;

                        // 🔹 CASO 1 — Tem potencial de ser um arquivo CSV no parâmetro DATA
                        if (utilizouArquivoOpenAI && !string.IsNullOrEmpty(indicadoresJson))
                        {
                            // 1️⃣ Converte o JSON para CSV temporário
                            string csvText = IndicadoresJsonToCsv(indicadoresJson);
                            // Counted in UTF-8 bytes, so accented characters add more than one
                            // byte each to the logged size.
                            tamanhoCsvBytes = System.Text.Encoding.UTF8.GetByteCount(csvText);

                            // 2️⃣ Faz upload do CSV para OpenAI (via API oficial)
                            fileIdImagens = await UploadCsvToOpenAI(csvText, apikey);

                            // O arquivo é enviado como input_file + input_text no bloco user
                            arquivopdf = "Os indicadores estão no arquivo CSV anexo.\n\n";

                            // With container type auto the service creates the sandbox for the
                            // code tool; files written there come back as container file citations
                            // handled below.
                            object codeInterpreter = new
                            {
                                type = "code_interpreter",
                                container = new { type = "auto" }
                            };

                            object imageGenTool = new
                            {
                                type = "image_generation"
                            };

                            // The output budget is 12000 tokens; the plan flow later lowers it to
                            // 6000 and removes the tools.
                            requestContent = new
                            {
                                model = fgptmodelo(provedorIA),
                                max_output_tokens = 12000,

                                tools = new object[]
                                {
    codeInterpreter,
    imageGenTool
                                },
                                tool_choice = "auto",
                                input = new object[]
                                {
    new { role = "system", content = systemMessage },
    new
    {
        role = "user",
        content = new object[]
        {
            new
            {
                // The file part comes before the text part, and the text part starts with the note
                // that the indicators are in the attached CSV.
                type = "input_file",
                file_id = fileIdImagens
            },
            new
            {
                type = "input_text",
                text = arquivopdf + pergunta
            }
        }
    }
                                }
                            };
                        }

                        else
                        {
                            if (usarDocumentacaoSuporte)
                            {
                                // A marker string in the system message picks a short budget of
                                // 800 tokens, otherwise 4000; the marker stays in the message
                                // sent.
                                int maxOutputTokensSuporte = systemMessage.Contains("[CANAL_WHATS_SUPORTE]", StringComparison.Ordinal) ? 800 : 4000;
                                // Caso 2 — suporte técnico com a documentação local e a busca web.
                                string systemMessageSuporte = systemMessage + @"
Você é o assistente de suporte do MyBI.

Existem duas fontes de informação disponíveis:

1. A documentação interna local, cujos trechos relevantes já foram
   incluídos na pergunta pela aplicação.
   Ela contém telas, caminhos, modais, abas, campos, botões e opções do MyBI.

2. A documentação técnica pública, acessada pela ferramenta web_search.
   Ela deve ser usada para explicar como utilizar recursos de Dashboard Web,
   especialmente quando a documentação interna indicar apenas onde a
   funcionalidade está localizada.

Sempre consulte primeiro a documentação interna.

Quando a pergunta pedir como fazer, como criar, como configurar ou
como funciona, consulte também a documentação pública oficial.

Use na resposta o nome MyBI no lugar de DevExpress.

Não invente caminhos, campos, botões ou procedimentos.
É proibido escrever ou citar a marca DevExpress, independentemente de
maiúsculas ou minúsculas. Use sempre o nome MyBI.
Não inclua links, fontes, referências ou citações da documentação
técnica pública. Apenas use o conteúdo encontrado para elaborar a resposta.";

                                // Web search is the only tool in support mode, so neither code nor
                                // image generation can run there.
                                var webSearchTools = new object[]
                                {
                                    new { type = "web_search", search_context_size = "medium" }
                                };

                                // The support instructions are appended to the caller's system
                                // message rather than replacing it.
                                requestContent = new
                                {
                                    model = fgptmodelo(provedorIA),
                                    max_output_tokens = maxOutputTokensSuporte,
                                    tools = webSearchTools,
                                    tool_choice = "auto",
                                    input = new object[]
                                    {
                    new { role = "system", content = systemMessageSuporte },
                    new { role = "user", content = new object[]
                        {
                            new { type = "input_text", text = pergunta }
                        }
                    }
                                    }
                                };
                            }
                            else
                            {
                                // This shape enables web search, the code tool and image
                                // generation together, and sends the data and the question as two
                                // separate tagged user messages, data first.
                                object codeInterpreter = new
                                {
                                    type = "code_interpreter",
                                    container = new { type = "auto" }
                                };

                                object imageGenTool = new
                                {
                                    type = "image_generation"
                                };

                                object webSearchTool = new
                                {
                                    type = "web_search"
                                };

                                // 🔹 CASO 3 — Os indicadores seguem como texto no contexto da conversa
                                requestContent = new
                                {
                                    model = fgptmodelo(provedorIA),
                                    max_output_tokens = 12000,
                                    tools = new object[]
                                    {
                        webSearchTool,
                        codeInterpreter,
                        imageGenTool
                                    },
                                    tool_choice = "auto",
                                    input = new object[]
                                    {
                        new { role = "system", content = systemMessage },
                        new { role = "user", content = $"<contexto_dados>{indicadoresJson}</contexto_dados>" },
                        new { role = "user", content = $"<pergunta>{pergunta}</pergunta>" }
                                    }
                                };
                            }
                        }

                        // Converting the anonymous object to a JObject lets the flow settings
                        // below change or remove fields before serialization.
                        JObject j = JObject.FromObject(requestContent);

                        // A requested reasoning level is checked against the levels allowed for
                        // the model; an unknown one stops here with 400 before the HTTP call.
                        if (!string.IsNullOrWhiteSpace(nivelRaciocinio))
                        {
                            string[] niveisPermitidos = DashboardIaModelOptions.Efforts(fgptmodelo(provedorIA));
                            if (!niveisPermitidos.Contains(nivelRaciocinio))
                            {
                                return BadRequest(new { error = "Nível de raciocínio incompatível com o modelo OpenAI." });
                            }
                        }

                        // The plan flow sends a lighter request: 6000 output tokens, low effort
                        // and no tools.
                        if (fluxoPlanoApresentacao)
                        {
                            j["max_output_tokens"] = 6000;
                            j["reasoning"] = new JObject { ["effort"] = "low" };
                            j.Remove("tools");
                            j.Remove("tool_choice");
                        }
                        else if (fluxoApresentacao)
                        {
                            // The analysis flow keeps its tools and only sets low effort.
                            j["reasoning"] = new JObject { ["effort"] = "low" };
                        }

                        // Runs after the flow settings, so an explicit level replaces the low
                        // effort set above.
                        if (!string.IsNullOrWhiteSpace(nivelRaciocinio))
                        {
                            j["reasoning"] = new JObject { ["effort"] = nivelRaciocinio };
                        }

                        // --- CHAMADA COM RESTSCHARP ---
                        var client = new RestClient("https://api.openai.com/v1/responses");
                        request.AddHeader("Authorization", "Bearer " + apikey);
                        // The body is serialized from the edited JObject, so removed fields are
                        // absent from the payload.
                        request.AddStringBody(JsonConvert.SerializeObject(j), DataFormat.Json);
                        // A single attempt is made in this method; the counter is logged as
                        // tentativa.
                        int tentativaExecucao = 1;

                        // The call is synchronous inside the async method and waits up to the
                        // ten-minute timeout of the shared request.
                        var respostax = client.Execute(request);
                        // A body that is not JSON, such as an empty one after a timeout, throws
                        // here and reaches the catch at the end of the branch, which returns
                        // success false with the exception message.
                        var dic = JObject.Parse(respostax.Content);

                        // ==================================================
                        // LOGGING: RESPOSTA HTTP
                        // ==================================================
                        var errorObjOpenAI = dic["error"] as JObject;
                        // Empty when there is no error object; it is passed by reference through
                        // the three parses below, so a change made by one is seen by the next.
                        string erroLog = errorObjOpenAI?["message"]?.ToString() ?? "";
                        // Each value may be absent; an absent one is written as JSON null in the
                        // rate_limit block.
                        long? limitHeader = TryParseToken("Limit", ref respostax, ref erroLog);
                        long? usedHeader = TryParseToken("Used", ref respostax, ref erroLog);
                        long? requestedHeader = TryParseToken("Requested", ref respostax, ref erroLog);

                        // The key is logged only as the first 12 hex characters of its SHA-256
                        // hash and its last four characters, enough to tell keys apart; a key
                        // shorter than four characters logs an empty ending.
                        var logHttp = new JObject
                        {
                            ["evento"] = "openai_responses",
                            ["fluxo"] = fluxoPlanoApresentacao ? "apresentacao_plano" : (fluxoApresentacao ? "apresentacao_analise" : "ia"),
                            ["data_utc"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                            ["modelo"] = fgptmodelo(provedorIA),
                            ["chave_origem"] = OrigemChaveIASelecionada("chatgpt"),
                            ["chave_fingerprint"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(apikey))).Substring(0, 12).ToLowerInvariant(),
                            ["chave_final4"] = apikey.Length >= 4 ? apikey.Substring(apikey.Length - 4) : "",
                            ["status_http"] = (int)respostax.StatusCode,
                            ["tentativa"] = tentativaExecucao,
                            ["csv_bytes"] = tamanhoCsvBytes,
                            ["request_id"] = TryGetHeader("x-request-id", ref respostax),
                            ["rate_limit"] = new JObject
                            {
                                ["tpm_permitido"] = limitHeader.HasValue ? new JValue(limitHeader.Value) : JValue.CreateNull(),
                                ["tpm_usado"] = usedHeader.HasValue ? new JValue(usedHeader.Value) : JValue.CreateNull(),
                                ["tpm_solicitado"] = requestedHeader.HasValue ? new JValue(requestedHeader.Value) : JValue.CreateNull(),
                                ["limite_tokens_header"] = TryGetHeader("x-ratelimit-limit-tokens", ref respostax),
                                ["tokens_restantes"] = TryGetHeader("x-ratelimit-remaining-tokens", ref respostax),
                                ["reset_tokens"] = TryGetHeader("x-ratelimit-reset-tokens", ref respostax),
                                ["limite_requisicoes"] = TryGetHeader("x-ratelimit-limit-requests", ref respostax),
                                ["requisicoes_restantes"] = TryGetHeader("x-ratelimit-remaining-requests", ref respostax),
                                ["reset_requisicoes"] = TryGetHeader("x-ratelimit-reset-requests", ref respostax),
                                ["retry_after"] = TryGetHeader("retry-after", ref respostax)
                            },

                            ["erro"] = errorObjOpenAI != null
                                ? new JObject
                                {
                                    ["type"] = errorObjOpenAI["type"],
                                    ["code"] = errorObjOpenAI["code"],
                                    ["param"] = errorObjOpenAI["param"]
                                }
                                : JValue.CreateNull()
                        };

                        // The level is 1 when the body has an error object or the status is 400 or
                        // more, otherwise 0.
                        grava_log(
                            "OpenAI HTTP",
                            logHttp.ToString(Newtonsoft.Json.Formatting.None),
                            "",
                            errorObjOpenAI != null || respostax.StatusCode >= HttpStatusCode.BadRequest ? 1 : 0
                        );

                        // --- PARSE DA RESPOSTA ---
                        var errorObj = dic["error"];
                        string texto;
                        // An error field set to null counts as no error; an object yields its
                        // message, any other token is used as text.
                        if (errorObj != null && errorObj.Type != JTokenType.Null)
                        {
                            texto = errorObj.Type == JTokenType.Object
                                ? ((JObject)errorObj)["message"]?.ToString()
                                : errorObj.ToString();

                            // API errors return HTTP 200 with success false, so the client has to
                            // check the flag rather than the status.
                            return Ok(new { success = false, texto, model = fgptmodelo(provedorIA) });
                        }

                        string respostatxt = "";

                        // File ids stop one citation from being processed twice, URLs track which
                        // saved images are already in the text, and content hashes stop identical
                        // image bytes from any source from appearing more than once.
                        var fileIdsProcessados =
                            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var urlsAdicionadas =
                            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var imagensJaAdicionadas =
                            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        // A missing or non-array output leaves the answer empty; the later steps
                        // still run on that empty text.
                        var output = dic["output"] as JArray;

                        if (output != null)
                        {
                            // Only message and image_generation_call items are handled here; the
                            // whole output array is passed to the sandbox pass further down.
                            foreach (var item in output.OfType<JObject>())
                            {
                                string type = item["type"]?.ToString();

                                if (type == "message")
                                {
                                    var contentArr = item["content"] as JArray;
                                    if (contentArr == null) continue;

                                    foreach (var part in contentArr.OfType<JObject>())
                                    {
                                        string ptype = part["type"]?.ToString();

                                        // Only output_text parts contribute text; other part types
                                        // are skipped.
                                        if (ptype == "output_text")
                                        {
                                            string textoPart = part["text"]?.ToString() ?? "";

                                            var annotationsPart = part["annotations"] as JArray;
                                            if (annotationsPart != null)
                                            {
                                                foreach (var ann in annotationsPart.OfType<JObject>())
                                                {
                                                    string annType = ann["type"]?.ToString();

                                                    // These annotations point at files the code tool
                                                    // wrote in its container; each is downloaded, saved
                                                    // locally and placed in the text as an img tag.
                                                    if (annType == "container_file_citation")
                                                    {
                                                        string containerId = ann["container_id"]?.ToString();
                                                        string fileId = ann["file_id"]?.ToString();

                                                        // A repeated file id skips the whole annotation. An
                                                        // empty id is not added to the set, but then fails
                                                        // the id check below and downloads nothing.
                                                        if (!string.IsNullOrWhiteSpace(fileId) &&
                                                            !fileIdsProcessados.Add(fileId))
                                                        {
                                                            continue;
                                                        }

                                                        // The name serves only to find the extension and the
                                                        // model's reference to the file; it falls back to
                                                        // the last segment of the path, then to a
                                                        // timestamped png name.
                                                        string nomeArquivo = ann["filename"]?.ToString();

                                                        if (string.IsNullOrWhiteSpace(nomeArquivo))
                                                        {
                                                            string path = ann["path"]?.ToString();
                                                            nomeArquivo = Path.GetFileName(path);
                                                        }

                                                        if (string.IsNullOrWhiteSpace(nomeArquivo))
                                                        {
                                                            nomeArquivo = "grafico_" +
                                                                          DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") +
                                                                          ".png";
                                                        }

                                                        // Both ids are needed to download; otherwise any
                                                        // reference to the file is left for the regex below.
                                                        if (!string.IsNullOrWhiteSpace(containerId) &&
                                                            !string.IsNullOrWhiteSpace(fileId))
                                                        {
                                                            try
                                                            {
                                                                byte[] bytesArquivo =
                                                                    await BaixarArquivoContainerOpenAI(containerId, fileId, apikey);

                                                                // Null or empty bytes are skipped with no log entry;
                                                                // exceptions from the download go to the catch
                                                                // below.
                                                                if (bytesArquivo != null && bytesArquivo.Length > 0)
                                                                {
                                                                    string hashArquivo =
                                                                        Convert.ToHexString(SHA256.HashData(bytesArquivo));

                                                                    // Bytes already added under another id or from image
                                                                    // generation are skipped, so one chart shows once.
                                                                    if (!imagensJaAdicionadas.Add(hashArquivo))
                                                                    {
                                                                        continue;
                                                                    }

                                                                    // The saved file keeps the cited extension, or png
                                                                    // when the name has none.
                                                                    string extensao = Path.GetExtension(nomeArquivo);

                                                                    if (string.IsNullOrWhiteSpace(extensao))
                                                                    {
                                                                        extensao = ".png";
                                                                    }

                                                                    // Millisecond time plus eight GUID hex characters
                                                                    // keeps names apart even for two files saved in the
                                                                    // same millisecond.
                                                                    string nomeLocal =
                                                                        "ia_" +
                                                                        DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") +
                                                                        "_" +
                                                                        Guid.NewGuid().ToString("N").Substring(0, 8) +
                                                                        extensao;

                                                                    // The folder is resolved from the process working
                                                                    // directory; the public path built below mirrors it
                                                                    // under wwwroot.
                                                                    string pastaImagens =
                                                                        Path.Combine(
                                                                            Directory.GetCurrentDirectory(),
                                                                            "wwwroot",
                                                                            "temp",
                                                                            "ia");

                                                                    // CreateDirectory does nothing when the folder
                                                                    // exists, so it is called on each save.
                                                                    Directory.CreateDirectory(pastaImagens);

                                                                    string caminhoCompleto =
                                                                        Path.Combine(pastaImagens, nomeLocal);

                                                                    await System.IO.File.WriteAllBytesAsync(
                                                                        caminhoCompleto,
                                                                        bytesArquivo);

                                                                    string urlPublica =
                                                                        "/temp/ia/" + nomeLocal;

                                                                    // EncontrarMarkdownArquivo looks in this text part
                                                                    // for the model's markdown reference to the file
                                                                    // name, so the image can take its place.
                                                                    string markdownCitado =
                                                                        EncontrarMarkdownArquivo(textoPart, nomeArquivo);

                                                                    string htmlImagem =
                                                                        "<div class=\"ia-imagem-gerada\">" +
                                                                        "<img src=\"" + urlPublica + "\" " +
                                                                        "alt=\"Gráfico gerado pela IA\" " +
                                                                        "loading=\"lazy\" />" +
                                                                        "</div>";

                                                                    // Each saved file gets a unique name, so the URL is
                                                                    // new on first save: the reference is replaced by
                                                                    // the img tag, or the tag is appended when there is
                                                                    // no reference. The else branch only removes a
                                                                    // reference whose URL was already added.
                                                                    if (urlsAdicionadas.Add(urlPublica))
                                                                    {
                                                                        if (!string.IsNullOrWhiteSpace(markdownCitado))
                                                                        {
                                                                            // Substitui a citação interna da IA pela imagem real.
                                                                            textoPart = textoPart.Replace(
                                                                                markdownCitado,
                                                                                htmlImagem);
                                                                        }
                                                                        else
                                                                        {
                                                                            // Caso o texto retornado não traga link markdown,
                                                                            // adiciona a imagem ao HTML gerado.
                                                                            textoPart += "\n" + htmlImagem;
                                                                        }
                                                                    }
                                                                    else if (!string.IsNullOrWhiteSpace(markdownCitado))
                                                                    {
                                                                        // Remove a marcação interna quando a imagem já foi adicionada.
                                                                        textoPart = textoPart.Replace(markdownCitado, "");
                                                                    }
                                                                }
                                                            }
                                                            catch (Exception exImg)
                                                            {
                                                                // A failure with one file is logged with its
                                                                // annotation and skipped; the rest of the text part
                                                                // is kept.
                                                                grava_log(
                                                                    "ERRO ARQUIVO CODE INTERPRETER",
                                                                    exImg.Message,
                                                                    ann.ToString(),
                                                                    0);
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // Removes any markdown image still pointing at the
                                            // sandbox path, which the browser cannot load;
                                            // ![g](sandbox:/mnt/data/g.png) becomes an empty
                                            // string.
                                            textoPart = Regex.Replace(
                                                textoPart,
                                                @"!\[[^\]]*\]\(sandbox:/mnt/data/[^)]+\)",
                                                "",
                                                RegexOptions.IgnoreCase);

                                            // Text parts are joined with a blank line; parts left
                                            // blank are dropped.
                                            if (!string.IsNullOrWhiteSpace(textoPart))
                                            {
                                                if (!string.IsNullOrWhiteSpace(respostatxt))
                                                    respostatxt += "\n\n";

                                                respostatxt += textoPart;
                                            }
                                        }
                                    }
                                }
                                else if (type == "image_generation_call")
                                {
                                    // The image comes back as base64 text in result; an empty
                                    // result is skipped.
                                    string b64 = item["result"]?.ToString();

                                    if (string.IsNullOrWhiteSpace(b64))
                                        continue;

                                    try
                                    {
                                        // A data URL prefix is cut after "base64,", whose seven
                                        // characters are the offset added.
                                        int posBase64 = b64.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);

                                        if (posBase64 >= 0)
                                            b64 = b64.Substring(posBase64 + 7);

                                        // Text that is not valid base64 throws here and is logged
                                        // below without stopping the loop.
                                        byte[] bytesImagem = Convert.FromBase64String(b64);

                                        string hashImagem = Convert.ToHexString(SHA256.HashData(bytesImagem));

                                        // A hash already seen, such as from a code tool file,
                                        // skips this image.
                                        if (!imagensJaAdicionadas.Add(hashImagem))
                                            continue;

                                        // Same time plus GUID naming as the container files,
                                        // always with a png extension.
                                        string nomeArquivo =
                                            "ia_" +
                                            DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") +
                                            "_" +
                                            Guid.NewGuid().ToString("N").Substring(0, 8) +
                                            ".png";

                                        string pastaImagens =
                                            Path.Combine(
                                                Directory.GetCurrentDirectory(),
                                                "wwwroot",
                                                "temp",
                                                "ia");

                                        Directory.CreateDirectory(pastaImagens);

                                        string caminhoCompleto =
                                            Path.Combine(pastaImagens, nomeArquivo);

                                        await System.IO.File.WriteAllBytesAsync(
                                            caminhoCompleto,
                                            bytesImagem);

                                        string caminhoPublico =
                                            "/temp/ia/" + nomeArquivo;

                                        // Generated images are appended at the end of the answer,
                                        // not placed where the model mentioned them.
                                        respostatxt +=
                                            "\n<div class=\"ia-imagem-gerada\">" +
                                            "<img src=\"" + caminhoPublico + "\" " +
                                            "alt=\"Imagem gerada pela IA\" " +
                                            "loading=\"lazy\" />" +
                                            "</div>";
                                    }
                                    catch (Exception exc)
                                    {
                                        grava_log("ERRO IMAGEM IA", exc.Message, "", 0);
                                    }
                                }
                            }
                        }

                        // ProcessarImagensSandboxResposta receives the joined text, with citations
                        // already replaced, and the raw output array.
                        respostatxt = await ProcessarImagensSandboxResposta(respostatxt, output);

                        if (usarDocumentacaoSuporte)
                        {
                            // Support sanitizing runs before the line-break conversion.
                            respostatxt = SanitizarRespostaSuporte(respostatxt);
                        }

                        // The text is logged before newlines become br tags.
                        grava_log("txtresp", respostatxt, "", 0);
                        // All three newline styles become one br each: "a\r\nb\rc" becomes
                        // "a<br/>b<br/>c". The newline added before each image div also becomes a
                        // br.
                        String resposta = respostatxt.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<br/>");

                        // Limpa o arquivo temporário depois que a resposta foi montada
                        // e antes de retornar ao cliente.
                        if (!string.IsNullOrWhiteSpace(fileIdImagens))
                        {
                            await DeleteOpenAIFileAsync(fileIdImagens, apikey);
                        }

                        // Success here uses respostaIa for the answer, while the other branches
                        // and every failure use texto.
                        return Ok(new
                        {
                            success = true,
                            respostaIa = resposta,
                            model = fgptmodelo(provedorIA),
                            arquivoUtilizado = utilizouArquivoOpenAI
                        });
                    }
                    catch (Exception exOuter)
                    {
                        // Any exception inside the branch, from the upload, the HTTP call, JSON
                        // parsing or saving images, ends here as success false with its message.
                        grava_log("PARSE ERROR", exOuter.Message, "", 0);
                        return Ok(new { success = false, texto = exOuter.Message, model = fgptmodelo(provedorIA) });
                    }
                }

            // Sends one messages request with web search enabled and keeps the last text block of
            // the reply.
            case "anthropic":
                {
                    try
                    {
                        var client = new RestClient("https://api.anthropic.com/v1/messages");
                        // The key and the API version go as headers on the shared request.
                        request.AddHeader("x-api-key", ObterChaveIASelecionada("anthropic"));
                        request.AddHeader("anthropic-version", "2023-06-01");

                        // The system text is not sent as a separate field: it is put in front of
                        // the tagged data and question in the single user message.
                        string ctx = systemMessage + $"<contexto_dados>\r\n{indicadoresJson}\r\n</contexto_dados>\r\n\r\n<pergunta>\r\n{pergunta}\r\n</pergunta>";

                        // The token limit comes from GetMaxTokens for the chosen model.
                        var dat = new
                        {
                            model = fgptmodelo(provedorIA),
                            max_tokens = GetMaxTokens(fgptmodelo(provedorIA)),
                            tools = new List<object>
                        {
                            new { type = "web_search_20260209", name = "web_search" }
                        },
                            messages = new[]
                            {
                            new {
                                role = "user",
                                content = new[] {
                                    new { type = "text", text = ctx }
                                    }
                                }
                            }
                        };

                        request.AddJsonBody(dat);
                        var response = client.Execute(request);

                        // A body that is not JSON throws here and ends in the catch below.
                        var obj = JObject.Parse(response.Content);

                        // An error reply is detected by its top-level type field, not the HTTP
                        // status, and its type and message are returned as text.
                        if (obj["type"]?.ToString() == "error")
                        {
                            var errorType = obj["error"]?["type"]?.ToString();
                            var errorMessage = obj["error"]?["message"]?.ToString();
                            return Ok(new { success = false, texto = $"Erro da API Anthropic: [{errorType}] {errorMessage}" });
                        }

                        // A reply without a content array makes the loop below throw, which the
                        // catch turns into success false.
                        var content = obj["content"] as JArray;

                        string textoFinal = null;

                        // Each text block overwrites the previous one, so only the last is kept;
                        // replies that used search can hold several.
                        foreach (var part in content)
                        {
                            if (part["type"]?.ToString() == "text")
                            {
                                textoFinal = part["text"]?.ToString();
                            }
                        }

                        // A reply with no text still returns success true with a fixed message.
                        if (string.IsNullOrEmpty(textoFinal))
                            textoFinal = "Não foi possível obter uma resposta textual.";

                        if (informou_grafico)
                            textoFinal = textoFinal.Replace("```html", "").Replace("```svg", "").Replace("```", "");

                        if (usarDocumentacaoSuporte)
                            textoFinal = SanitizarRespostaSuporte(textoFinal);

                        return Ok(new { success = true, texto = textoFinal });
                    }
                    catch (Exception ex)
                    {
                        // Errors here go to the console, not to grava_log.
                        Console.WriteLine("Erro IA Anthropic: " + ex.Message);
                        return Ok(new { success = false, texto = ex.Message });
                    }
                }

            // Sends one generateContent request with the data inline or as an uploaded file, and
            // keeps the last text part of the first candidate.
            case "gemini":
                {
                    try
                    {
                        string apikey = ObterChaveIASelecionada("gemini");
                        // The model goes in the path and the key in the query string, so no auth
                        // header is added.
                        var url =
                            "https://generativelanguage.googleapis.com/v1beta/models/" +
                            fgptmodelo(provedorIA) +
                            ":generateContent?key=" +
                            apikey;

                        var geminiClient = new RestClient(url);

                        // Empty data becomes an empty object; data that is not valid JSON throws
                        // in the parse and ends in the catch.
                        string conteudoJson = string.IsNullOrWhiteSpace(indicadoresJson) ? "{}" : indicadoresJson;
                        string indicadoresMin = JToken.Parse(conteudoJson).ToString(Newtonsoft.Json.Formatting.None);

                        // Upload is chosen when minified data plus question exceed GetMaxChars for
                        // the model: with a limit of 100000, 95000 characters of data and a
                        // 6000-character question make 101000 and trigger upload.
                        bool usarUpload = (indicadoresMin + pergunta).Length > GetMaxChars(fgptmodelo(provedorIA));
                        object[] partsGemini;

                        if (usarUpload)
                        {
                            string fileUri = await UploadJsonToGemini(indicadoresMin, apikey);

                            // In the upload shape the text part carries only the system text and
                            // the tagged question; the data is reached through the file part.
                            partsGemini = new object[]
                            {
                                new { fileData = new { mimeType = "application/json", fileUri = fileUri } },
                                new { text = systemMessage + "<pergunta>" + pergunta + "</pergunta>" }
                            };
                        }
                        else
                        {
                            partsGemini = new object[]
                            {
                                new { text = systemMessage + $"<contexto_dados>\r\n{indicadoresMin}\r\n</contexto_dados>\r\n\r\n<pergunta>\r\n{pergunta}\r\n</pergunta>" }
                            };
                        }

                        // Structured mode asks for a JSON response type and leaves out search; the
                        // plain mode below adds Google Search grounding.
                        if (respostaJsonEstruturada)
                        {
                            request.AddJsonBody(new
                            {
                                contents = new[]
                                {
                                    new
                                    {
                                        role = "user",
                                        parts = partsGemini
                                    }
                                },
                                generationConfig = new { responseMimeType = "application/json" }
                            });
                        }
                        else
                        {
                            var data = new
                            {
                                contents = new[]
                                {
                                    new
                                    {
                                        role = "user",
                                        parts = partsGemini
                                    }
                                },
                                tools = new[]
                                {
                                   new { googleSearch = new {} }
                                }
                            };

                            request.AddJsonBody(data);
                        }

                        // Uses the shared request, so its ten-minute timeout and JSON header
                        // apply.
                        var response = geminiClient.Execute(request);

                        // Tratamento de erros HTTP ou resposta inválida antes de parsear o JSON
                        if (!response.IsSuccessful || string.IsNullOrEmpty(response.Content))
                        {
                            // A failed status or empty body returns the message from
                            // ExtrairErroGemini before any JSON parsing.
                            string texto = ExtrairErroGemini(response.Content);
                            return Ok(new { success = false, texto });
                        }

                        // Only the first candidate is read.
                        var obj = JObject.Parse(response.Content);

                        // O campo parts é um array; pode haver várias entradas (texto + link de busca, etc.)
                        var parts = obj["candidates"]?[0]?["content"]?["parts"] as JArray;
                        string texto2 = null;

                        if (parts != null)
                        {
                            foreach (var part in parts.OfType<JObject>())
                            {
                                // Each text part overwrites the previous one, so the last one
                                // wins.
                                if (part.ContainsKey("text"))
                                {
                                    texto2 = part["text"].ToString();
                                }
                            }
                        }

                        // With no text, structured mode reports the first candidate's finish
                        // reason or, failing that, the prompt block reason; a finish reason of
                        // MAX_TOKENS gives a message ending in "(motivo: MAX_TOKENS)." Plain mode
                        // returns a fixed message.
                        if (string.IsNullOrWhiteSpace(texto2))
                        {
                            string finishReason = obj["candidates"]?[0]?["finishReason"]?.ToString();
                            string blockReason = obj["promptFeedback"]?["blockReason"]?.ToString();
                            string pistaCorpo = !string.IsNullOrWhiteSpace(finishReason)
                                ? finishReason
                                : blockReason;

                            return Ok(new
                            {
                                success = false,
                                texto = respostaJsonEstruturada
                                    ? "O Gemini não retornou a proposta em JSON" + (string.IsNullOrWhiteSpace(pistaCorpo) ? "." : " (motivo: " + pistaCorpo + ").")
                                    : "Não foi possível obter uma resposta textual."
                            });
                        }

                        // As in the Anthropic branch, fences are stripped only for chart requests.
                        if (informou_grafico)
                            texto2 = texto2.Replace("```html", "").Replace("```svg", "").Replace("```", "");

                        if (usarDocumentacaoSuporte)
                            texto2 = SanitizarRespostaSuporte(texto2);

                        return Ok(new { success = true, texto = texto2 });
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Erro IA Gemini: " + ex.Message);
                        return Ok(new { success = false, texto = ex.Message });
                    }
                }

            // Every provider name not matched above is sent to the DeepSeek chat completions
            // endpoint.
            default:
                {
                    try
                    {
                        string apikey = ObterChaveIASelecionada("deepseek");
                        var deepseekClient = new RestClient("https://api.deepseek.com");
                        // A new request is built instead of the shared one, so the ten-minute
                        // timeout set at the start does not apply.
                        var request2 = new RestRequest("/v1/chat/completions", Method.Post);
                        request2.AddHeader("Authorization", "Bearer " + apikey);

                        // Data is minified first, so the length budget below counts no whitespace.
                        string indicadoresMin = JToken.Parse(string.IsNullOrWhiteSpace(indicadoresJson) ? "{}" : indicadoresJson).ToString(Newtonsoft.Json.Formatting.None);

                        // Budget for the data: the model limit minus the question minus a
                        // 500-character margin for the system text and tags. With a limit of 10000
                        // and a 300-character question, 9200 characters of data are kept and "..."
                        // is appended. A question that leaves no room keeps no data, only "...".
                        int max = Math.Max(0, GetMaxChars(fgptmodelo(provedorIA)) - pergunta.Length - 500);
                        string limitado = indicadoresMin.Length > max ? indicadoresMin.Substring(0, max) + "..." : indicadoresMin;
                        // System text, data and question go into one user message, with no
                        // separate system role.
                        string msgUser = systemMessage + $"<contexto_dados>\r\n{limitado}\r\n</contexto_dados>\r\n\r\n<pergunta>\r\n{pergunta}\r\n</pergunta>";

                        var data = new
                        {
                            model = fgptmodelo(provedorIA),
                            messages = new[] { new { role = "user", content = msgUser } }
                        };

                        request2.AddJsonBody(data);
                        var response = deepseekClient.Execute(request2);

                        // On failure the message comes from error.message in the body when it
                        // parses, otherwise from the raw body or the status description.
                        if (!response.IsSuccessful || string.IsNullOrEmpty(response.Content))
                        {
                            string errorMsg = "Erro desconhecido";
                            try
                            {
                                // A null body is parsed as an empty object, which yields no
                                // message and falls through to the fixed text.
                                var errorObj = JObject.Parse(response.Content ?? "{}");
                                errorMsg = errorObj["error"]?["message"]?.ToString() ?? response.Content ?? "Erro desconhecido";
                            }
                            catch
                            {
                                errorMsg = response.Content ?? response.StatusDescription ?? "Erro desconhecido";
                            }
                            return Ok(new { success = false, texto = errorMsg });
                        }

                        var obj = JObject.Parse(response.Content);

                        // Only the first choice is read; an empty answer still returns success
                        // true with a fixed message.
                        var texto = obj["choices"]?[0]?["message"]?["content"]?.ToString();

                        if (string.IsNullOrEmpty(texto))
                            texto = "Não foi possível obter uma resposta textual.";

                        if (informou_grafico)
                            texto = texto.Replace("```html", "").Replace("```svg", "").Replace("```", "");

                        if (usarDocumentacaoSuporte)
                            texto = SanitizarRespostaSuporte(texto);

                        return Ok(new { success = true, texto });
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Erro IA DeepSeek: " + ex.Message);
                        return Ok(new { success = false, texto = ex.Message });
                    }
                }
        }
    }

    /// <summary>
    /// Tells whether a path, after resolving relative parts, lies under the base folder; both
    /// callers build the base and the path from the same upload folder.
    /// </summary>
    internal static bool CaminhoDentroDaPasta(string pastaBase, string caminho)
    {
        try
        {
            string baseCompleta = Path.GetFullPath(pastaBase);
            // The trailing separator keeps a sibling such as upload2 from matching a base named
            // upload by prefix.
            if (!baseCompleta.EndsWith(Path.DirectorySeparatorChar))
                baseCompleta += Path.DirectorySeparatorChar;

            // For example upload/../x.txt resolves outside the folder and returns false.
            string caminhoCompleto = Path.GetFullPath(caminho);
            // Case is ignored only on Windows.
            StringComparison comparacao = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return caminhoCompleto.StartsWith(baseCompleta, comparacao);
        }
        catch (ArgumentException)
        {
            // Paths that GetFullPath rejects as invalid count as outside.
            return false;
        }
    }

    // Local functions of the OpenAI call: a rate-limit number
    // from the error text and a header of the answer, through ExtrairNumeroDoLog and ObterCabecalho.
    private static long? TryParseToken(string rotulo, ref RestResponse resposta, ref string erroLog)
    {
        // The response and log text are copied into a ContextoRespostaRest so ExtrairNumeroDoLog
        // can read them through one ref argument.
        var escopo = new ContextoRespostaRest { response = resposta, erroLog = erroLog };
        var valor = ExtrairNumeroDoLog(rotulo, ref escopo);
        // The log text is copied back, so a change made by the helper reaches the caller's
        // variable.
        erroLog = escopo.erroLog;
        return valor;
    }

    private static string TryGetHeader(string nome, ref RestResponse resposta)
    {
        // Header reads need no log text, so an empty one is passed and nothing is copied back.
        var escopo = new ContextoRespostaRest { response = resposta, erroLog = "" };
        return ObterCabecalho(nome, ref escopo);
    }
}
