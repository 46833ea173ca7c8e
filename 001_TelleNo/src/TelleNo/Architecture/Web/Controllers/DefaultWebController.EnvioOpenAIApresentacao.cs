/*
 * Builds a strict JSON Schema for an executive presentation, sends a request to the OpenAI
 * Responses endpoint, logs each call's status and rate-limit data, then pulls the model's JSON
 * text out of the reply and re-checks it. The usual order is EnviarOpenAIApresentacao, then
 * ExtrairJsonApresentacao (which relies on ConverterTextoParaJObject), then
 * ValidarJsonApresentacao. The validator repeats the schema's twelve root keys and its caps on
 * KPIs and charts. The model's output may not match the schema, so these checks run again in code.
 * The rest of the file holds small helpers: a file copy with retries, a default HTML/CSS card
 * template, a numeric type test, string wrappers and a dashboard reload timeout handler.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using System.Collections.Generic;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Every object level sets additionalProperties to false and lists all of its properties as
        /// required. A model that follows the schema must therefore emit every key, using empty
        /// text where the data is absent, as the descriptions ask. The arrays are capped at 8 KPIs,
        /// 4 charts, 12 interpretations and 8 recommendations.
        /// </summary>
        private JObject CriarSchemaApresentacao()
        {
            // Local helper that returns a new {"type":"string","description":...} node on each
            // call, so no two properties share one token.
            JObject Texto(string descricao)
            {
                return new JObject
                {
                    ["type"] = "string",
                    ["description"] = descricao
                };
            }

            // A KPI item. Only tendencia is limited to an enum. valor is text, not a number,
            // because the model returns it already formatted for display.
            var schemaItemKpi = new JObject
            {
                ["type"] = "object",
                ["additionalProperties"] = false,
                ["required"] = new JArray("titulo", "valor", "variacao", "tendencia", "contexto"),
                ["properties"] = new JObject
                {
                    ["titulo"] = Texto("Nome do indicador."),
                    ["valor"] = Texto("Valor já formatado para exibição."),
                    ["variacao"] = Texto("Variação existente nos dados ou texto vazio."),
                    ["tendencia"] = new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("alta", "baixa", "estavel")
                    },
                    ["contexto"] = Texto("Contexto curto do indicador.")
                }
            };

            // A chart series is a name plus a numeric array. The schema does not tie the length of
            // valores to categorias; ValidarJsonApresentacao enforces that pairing.
            var schemaSerieGrafico = new JObject
            {
                ["type"] = "object",
                ["additionalProperties"] = false,
                ["required"] = new JArray("nome", "valores"),
                ["properties"] = new JObject
                {
                    ["nome"] = Texto("Nome da série."),
                    ["valores"] = new JObject
                    {
                        ["type"] = "array",
                        ["items"] = new JObject
                        {
                            ["type"] = "number"
                        }
                    }
                }
            };

            // A chart item. tipo is one of linha, barras or rosca, and every series in series is
            // plotted against the same categorias labels.
            var schemaItemGrafico = new JObject
            {
                ["type"] = "object",
                ["additionalProperties"] = false,
                ["required"] = new JArray("id", "titulo", "tipo", "categorias", "series"),
                ["properties"] = new JObject
                {
                    ["id"] = Texto("Identificador simples e único."),
                    ["titulo"] = Texto("Título executivo do gráfico."),
                    ["tipo"] = new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("linha", "barras", "rosca")
                    },
                    ["categorias"] = new JObject
                    {
                        ["type"] = "array",
                        ["items"] = new JObject
                        {
                            ["type"] = "string"
                        }
                    },
                    ["series"] = new JObject
                    {
                        ["type"] = "array",
                        ["items"] = schemaSerieGrafico
                    }
                }
            };

            // An interpretation item, classified as oportunidade, atencao or risco.
            var schemaItemInterpretacao = new JObject
            {
                ["type"] = "object",
                ["additionalProperties"] = false,
                ["required"] = new JArray("titulo", "texto", "classificacao"),
                ["properties"] = new JObject
                {
                    ["titulo"] = Texto("Título curto da interpretação."),
                    ["texto"] = Texto("Interpretação sustentada pelos dados."),
                    ["classificacao"] = new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("oportunidade", "atencao", "risco")
                    }
                }
            };

            // Here the priority enum uses capitalised, accented values (Alta, Média, Baixa),
            // unlike the lowercase enums above. Code that reads prioridade must compare against
            // that exact spelling.
            var schemaItemRecomendacao = new JObject
            {
                ["type"] = "object",
                ["additionalProperties"] = false,
                ["required"] = new JArray("titulo", "texto", "prioridade"),
                ["properties"] = new JObject
                {
                    ["titulo"] = Texto("Título da recomendação."),
                    ["texto"] = Texto("Ação recomendada e objetiva."),
                    ["prioridade"] = new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("Alta", "Média", "Baixa")
                    }
                }
            };

            // The table holds column headers plus rows of string cells, so numeric cells arrive as
            // formatted text. The schema does not match row width to column count; the validator
            // checks it.
            var schemaTabela = new JObject
            {
                ["type"] = "object",
                ["additionalProperties"] = false,
                ["required"] = new JArray("titulo", "colunas", "linhas"),
                ["properties"] = new JObject
                {
                    ["titulo"] = Texto("Título da tabela."),
                    ["colunas"] = new JObject
                    {
                        ["type"] = "array",
                        ["items"] = new JObject
                        {
                            ["type"] = "string"
                        }
                    },
                    ["linhas"] = new JObject
                    {
                        ["type"] = "array",
                        ["items"] = new JObject
                        {
                            ["type"] = "array",
                            ["items"] = new JObject
                            {
                                ["type"] = "string"
                            }
                        }
                    }
                }
            };

            // Root object. Its required list holds the same twelve keys that
            // ValidarJsonApresentacao checks one by one.
            return new JObject
            {
                ["type"] = "object",
                ["additionalProperties"] = false,
                ["required"] = new JArray
                {
                    "TITULO_APRESENTACAO",
                    "SUBTITULO_APRESENTACAO",
                    "PERIODO_APRESENTACAO",
                    "DATA_GERACAO",
                    "RESUMO_EXECUTIVO",
                    "KPIS_JSON",
                    "GRAFICOS_JSON",
                    "INTERPRETACOES_JSON",
                    "TABELA_JSON",
                    "RECOMENDACOES_JSON",
                    "CONCLUSAO_ESTRATEGICA",
                    "FONTE_DADOS"
                },
                ["properties"] = new JObject
                {
                    ["TITULO_APRESENTACAO"] = Texto("Título principal da apresentação."),
                    ["SUBTITULO_APRESENTACAO"] = Texto("Subtítulo executivo."),
                    ["PERIODO_APRESENTACAO"] = Texto("Período identificado nos dados ou texto vazio."),
                    ["DATA_GERACAO"] = Texto("Data e hora da geração."),
                    ["RESUMO_EXECUTIVO"] = Texto("Resumo executivo da análise."),
                    ["KPIS_JSON"] = new JObject
                    {
                        ["type"] = "array",
                        ["maxItems"] = 8,
                        ["items"] = schemaItemKpi
                    },
                    ["GRAFICOS_JSON"] = new JObject
                    {
                        ["type"] = "array",
                        ["maxItems"] = 4,
                        ["items"] = schemaItemGrafico
                    },
                    ["INTERPRETACOES_JSON"] = new JObject
                    {
                        ["type"] = "array",
                        ["maxItems"] = 12,
                        ["items"] = schemaItemInterpretacao
                    },
                    ["TABELA_JSON"] = schemaTabela,
                    ["RECOMENDACOES_JSON"] = new JObject
                    {
                        ["type"] = "array",
                        ["maxItems"] = 8,
                        ["items"] = schemaItemRecomendacao
                    },
                    ["CONCLUSAO_ESTRATEGICA"] = Texto("Conclusão final sustentada pelos dados."),
                    ["FONTE_DADOS"] = Texto("Descrição genérica da fonte dos dados.")
                }
            };
        }

        /// <summary>
        /// Posts body with the API key as a bearer token and writes one JSON log line per call. It
        /// throws on a non-success HTTP status or on a response whose status is incomplete;
        /// otherwise it returns the parsed response. Each call creates and disposes its own
        /// HttpClient.
        /// </summary>
        private async Task<JObject> EnviarOpenAIApresentacao(string apiKey, object body)
        {
            using var client = new HttpClient();

            // A long generation can run for minutes. Past this limit PostAsync throws
            // TaskCanceledException, and nothing is logged for that call.
            client.Timeout = TimeSpan.FromMinutes(5);
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);

            // Null members of body are left out of the JSON rather than sent as explicit nulls.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(
                body,
                Newtonsoft.Json.Formatting.None,
                new Newtonsoft.Json.JsonSerializerSettings
                {
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                });

            using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            // PostAsync does not throw on error statuses. The body is read and logged first, and
            // the status is checked only afterwards.
            using var response = await client.PostAsync(
                "https://api.openai.com/v1/responses",
                content);

            string responseText = await response.Content.ReadAsStringAsync();
            JObject responseRaw;

            // Parsing is tolerant here so that a non-JSON body, such as a gateway error page, can
            // still be logged. The empty object makes the error lookups below yield null.
            try
            {
                responseRaw = JObject.Parse(responseText);
            }
            catch
            {
                responseRaw = new JObject();
            }

            // The error message is empty when the response has no error.message. It is passed to
            // rate_limit_info for the three token counters.
            string erroMessage = (responseRaw["error"] as JObject)?["message"]?.ToString() ?? "";

            // Each counter may be null. The log below writes a missing value as JSON null rather
            // than leaving the key out.
            long? tpmPermitido = rate_limit_info("Limit", response, erroMessage);
            long? tpmUsado = rate_limit_info("Used", response, erroMessage);
            long? tpmSolicitado = rate_limit_info("Requested", response, erroMessage);

            // The log record holds the UTC timestamp in round-trip format, the model name from
            // fgptmodelo, the request id, the raw rate-limit and retry-after headers, and the
            // response's error node as received.
            grava_log("OpenAI HTTP", new JObject
            {
                ["evento"] = "openai_responses",
                ["fluxo"] = "apresentacao_final",
                ["data_utc"] = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                ["modelo"] = fgptmodelo("chatgpt"),
                ["status_http"] = (int)response.StatusCode,
                ["request_id"] = get_header_value(response, "x-request-id"),
                ["rate_limit"] = new JObject
                {
                    ["tpm_permitido"] = tpmPermitido.HasValue ? new JValue(tpmPermitido.Value) : JValue.CreateNull(),
                    ["tpm_usado"] = tpmUsado.HasValue ? new JValue(tpmUsado.Value) : JValue.CreateNull(),
                    ["tpm_solicitado"] = tpmSolicitado.HasValue ? new JValue(tpmSolicitado.Value) : JValue.CreateNull(),
                    ["limite_tokens_header"] = get_header_value(response, "x-ratelimit-limit-tokens"),
                    ["tokens_restantes"] = get_header_value(response, "x-ratelimit-remaining-tokens"),
                    ["reset_tokens"] = get_header_value(response, "x-ratelimit-reset-tokens"),
                    ["limite_requisicoes"] = get_header_value(response, "x-ratelimit-limit-requests"),
                    ["requisicoes_restantes"] = get_header_value(response, "x-ratelimit-remaining-requests"),
                    ["reset_requisicoes"] = get_header_value(response, "x-ratelimit-reset-requests"),
                    ["retry_after"] = get_header_value(response, "retry-after")
                },
                ["erro"] = responseRaw["error"] ?? JValue.CreateNull()
            }.ToString(Newtonsoft.Json.Formatting.None));

            if (!response.IsSuccessStatusCode)
            {
                // Uses error.message when the body carries it, otherwise the raw body text.
                string mensagemErro = ExtrairMensagemErroOpenAI(responseText);
                throw new Exception("Erro na geração da apresentação: " + mensagemErro);
            }

            // This second parse has no fallback. A success response whose body is not JSON throws
            // here from Json.NET.
            var resultado = JObject.Parse(responseText);
            var status = resultado["status"]?.ToString();

            // An HTTP success can still report status incomplete, for example when the output
            // token limit is reached. It is treated as a failure, because the truncated JSON would
            // not parse or validate.
            if (string.Equals(status, "incomplete", StringComparison.OrdinalIgnoreCase))
            {
                string reason =
                    (resultado["incomplete_details"] as JObject)?["reason"]?.ToString()
                    ?? "resposta incompleta";

                throw new Exception("A OpenAI retornou uma resposta incompleta: " + reason);
            }

            return resultado;
        }

        /// <summary>
        /// Prefers the top-level output_text. Otherwise it walks the output items of type message
        /// and their content parts of type output_text, and converts the first non-blank text.
        /// Other item types are skipped. Example: for output
        /// [{type:"reasoning"},{type:"message",content:[{type:"output_text",text:"{...}"}]}], the
        /// text of the second item is returned.
        /// </summary>
        private JObject ExtrairJsonApresentacao(JObject respostaOpenAI)
        {
            var outputText = respostaOpenAI["output_text"]?.ToString();

            if (!string.IsNullOrWhiteSpace(outputText))
                return ConverterTextoParaJObject(outputText);

            var output = respostaOpenAI["output"] as JArray;

            if (output == null)
                throw new Exception("A resposta da OpenAI não contém o bloco output.");

            foreach (var item in output)
            {
                var type = item["type"]?.ToString();

                if (!string.Equals(type, "message", StringComparison.OrdinalIgnoreCase))
                    continue;

                var content = item["content"] as JArray;

                if (content == null)
                    continue;

                foreach (var part in content)
                {
                    var partType = part["type"]?.ToString();

                    if (!string.Equals(partType, "output_text", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var text = part["text"]?.ToString();

                    if (!string.IsNullOrWhiteSpace(text))
                        return ConverterTextoParaJObject(text);
                }
            }

            throw new Exception("A OpenAI não retornou o JSON da apresentação.");
        }

        /// <summary>
        /// Turns model text into a JObject in three steps: strip any Markdown code fence, try a
        /// direct parse, then fall back to the span from the first '{' to the last '}'.
        /// </summary>
        private JObject ConverterTextoParaJObject(string texto)
        {
            texto = texto?.Trim() ?? "";

            if (texto.StartsWith("```", StringComparison.OrdinalIgnoreCase))
            {
                // Removes an opening ``` or ```json and the whitespace after it; the next line
                // removes the closing fence. Example: "```json\n{\"a\":1}\n```" becomes
                // "{\"a\":1}".
                texto = Regex.Replace(
                    texto,
                    @"^```(?:json)?\s*",
                    "",
                    RegexOptions.IgnoreCase);

                texto = Regex.Replace(texto, @"\s*```$", "");
                texto = texto.Trim();
            }

            try
            {
                return JObject.Parse(texto);
            }
            catch
            {
                // Handles prose around the JSON: "Segue: {\"a\":1} Obrigado" is sliced to
                // "{\"a\":1}". This slice is parsed outside any try, so if it is still invalid,
                // Json.NET's exception escapes instead of the message below.
                int inicio = texto.IndexOf('{');
                int fim = texto.LastIndexOf('}');

                if (inicio >= 0 && fim > inicio)
                {
                    var somenteJson = texto.Substring(inicio, fim - inicio + 1);
                    return JObject.Parse(somenteJson);
                }

                // Reached only when the text has no '{' followed later by a '}'.
                throw new Exception("O modelo retornou conteúdo inválido para a apresentação.");
            }
        }

        /// <summary>
        /// Throws on the first rule broken and returns nothing on success. For interpretations and
        /// recommendations only the array type is checked, not the item count.
        /// </summary>
        private void ValidarJsonApresentacao(JObject dados)
        {
            var obrigatorios = new[]
            {
                "TITULO_APRESENTACAO",
                "SUBTITULO_APRESENTACAO",
                "PERIODO_APRESENTACAO",
                "DATA_GERACAO",
                "RESUMO_EXECUTIVO",
                "KPIS_JSON",
                "GRAFICOS_JSON",
                "INTERPRETACOES_JSON",
                "TABELA_JSON",
                "RECOMENDACOES_JSON",
                "CONCLUSAO_ESTRATEGICA",
                "FONTE_DADOS"
            };

            foreach (var campo in obrigatorios)
            {
                // The indexer returns null only for a missing key. An explicit JSON null is a
                // non-null JValue of type Null, so it passes this check; for the array and table
                // fields it then fails the type checks below.
                if (dados[campo] == null)
                    throw new Exception("A resposta não contém o campo obrigatório " + campo + ".");
            }

            var kpis = dados["KPIS_JSON"] as JArray;
            if (kpis == null)
                throw new Exception("KPIS_JSON precisa ser um array.");

            if (kpis.Count > 8)
                throw new Exception("KPIS_JSON excedeu o limite de 8 itens.");

            var graficos = dados["GRAFICOS_JSON"] as JArray;
            if (graficos == null)
                throw new Exception("GRAFICOS_JSON precisa ser um array.");

            if (graficos.Count > 4)
                throw new Exception("GRAFICOS_JSON excedeu o limite de 4 itens.");

            // Non-object entries are skipped, and a missing categorias or series counts as empty.
            // Every series must have exactly as many values as there are categories. With 3
            // categories, each series needs 3 numbers; with no categories and no valores, the
            // chart passes.
            foreach (var grafico in graficos.OfType<JObject>())
            {
                var categorias = grafico["categorias"] as JArray ?? new JArray();
                var series = grafico["series"] as JArray ?? new JArray();

                foreach (var serie in series.OfType<JObject>())
                {
                    var valores = serie["valores"] as JArray ?? new JArray();

                    if (valores.Count != categorias.Count)
                        throw new Exception("Um gráfico possui quantidade diferente de categorias e valores.");
                }

                var tipo = grafico["tipo"]?.ToString();

                // A rosca chart needs exactly one series. Other chart types accept any number of
                // series, including none.
                if (string.Equals(tipo, "rosca", StringComparison.OrdinalIgnoreCase) && series.Count != 1)
                    throw new Exception("Gráfico de rosca precisa possuir exatamente uma série.");
            }

            var interpretacoes = dados["INTERPRETACOES_JSON"] as JArray;
            if (interpretacoes == null)
                throw new Exception("INTERPRETACOES_JSON precisa ser um array.");

            var recomendacoes = dados["RECOMENDACOES_JSON"] as JArray;
            if (recomendacoes == null)
                throw new Exception("RECOMENDACOES_JSON precisa ser um array.");

            var tabela = dados["TABELA_JSON"] as JObject;
            if (tabela == null)
                throw new Exception("TABELA_JSON precisa ser um objeto.");

            // A missing colunas or linhas counts as empty, and rows that are not arrays are
            // skipped. Each row must have one cell per column: with 4 columns, a 3-cell row
            // throws.
            var colunas = tabela["colunas"] as JArray ?? new JArray();
            var linhas = tabela["linhas"] as JArray ?? new JArray();

            foreach (var linha in linhas.OfType<JArray>())
            {
                if (linha.Count != colunas.Count)
                    throw new Exception("Uma linha de TABELA_JSON possui quantidade incompatível de células.");
            }
        }

        /// <summary>
        /// Returns error.message when the body is JSON that has one, and a fixed text for a blank
        /// body. In every other case it returns the raw body. If error is a plain string, indexing
        /// it throws inside the try, so the raw text is returned.
        /// </summary>
        private string ExtrairMensagemErroOpenAI(string responseText)
        {
            if (string.IsNullOrWhiteSpace(responseText))
                return "resposta vazia da API";

            try
            {
                var jsonErro = JObject.Parse(responseText);
                return jsonErro["error"]?["message"]?.ToString() ?? responseText;
            }
            catch
            {
                return responseText;
            }
        }
        /// <summary>
        /// Reads the key from the session entry "chaveopenai". It never returns null; when the
        /// entry is unset it returns an empty string.
        /// </summary>
        private string ObterApiKeyOpenAI()
        {
            return HttpContext.Session.GetString("chaveopenai") ?? "";
        }

        /// <summary>
        /// Copies with overwrite, making up to 10 attempts that each wait 250 ms after an IO or
        /// access error, about 2.5 s of sleep at most. It returns an empty string on success. Other
        /// exception types propagate at once. Thread.Sleep blocks the calling thread while it
        /// waits.
        /// </summary>
        private string CopiarArquivoComRetryConvertTo(string origem, string destino)
        {
            Exception ultimaExcecao = null;

            for (int tentativa = 1; tentativa <= 10; tentativa++)
            {
                try
                {
                    System.IO.File.Copy(origem, destino, true);
                    return "";
                }
                catch (System.IO.IOException ex)
                {
                    ultimaExcecao = ex;
                    System.Threading.Thread.Sleep(250);
                }
                catch (UnauthorizedAccessException ex)
                {
                    ultimaExcecao = ex;
                    System.Threading.Thread.Sleep(250);
                }
            }

            // Concatenating the exception calls its ToString, so the returned text includes the
            // exception type and stack trace.
            return "Não consegui gravar o XML final após retry. Erro: " + ultimaExcecao;
        }
        /// <summary>
        /// Builds an HTML card. The title is HTML-encoded and defaults to "Indicador" when null.
        /// The first field and first measure go in unencoded, wrapped in braces as placeholders.
        /// Empty lists just leave out those parts; null lists throw.
        /// </summary>
        private string MontarHtmlTemplatePadrao(
            string titulo,
            List<string> fields,
            List<string> measures)
        {
            string dimensao =
                fields.FirstOrDefault();
            string medida =
                measures.FirstOrDefault();
            var sb = new System.Text.StringBuilder();

            sb.AppendLine("<div class=\"ndia-ht-card\">");
            sb.AppendLine("  <div class=\"ndia-ht-head\">");
            sb.AppendLine("    <div class=\"ndia-ht-title\">" + System.Net.WebUtility.HtmlEncode(titulo ?? "Indicador") + "</div>");

            if (!string.IsNullOrWhiteSpace(dimensao))
                sb.AppendLine("    <div class=\"ndia-ht-dim\">{" + dimensao + "}</div>");

            sb.AppendLine("  </div>");

            if (!string.IsNullOrWhiteSpace(medida))
                sb.AppendLine("  <div class=\"ndia-ht-value\">{" + medida + "}</div>");

            sb.AppendLine("</div>");

            return sb.ToString();
        }
        /// <summary>
        /// Styles for the class names emitted by MontarHtmlTemplatePadrao. The card fills its
        /// container and is a centred flex column.
        /// </summary>
        private string MontarCssHtmlTemplatePadrao()
        {
            return @"
.ndia-ht-card{
    box-sizing:border-box;
    width:100%;
    height:100%;
    padding:16px;
    border-radius:14px;
    background:#ffffff;
    border:1px solid #e5e7eb;
    box-shadow:0 6px 18px rgba(15,23,42,.08);
    font-family:inherit;
    color:#0f172a;
    display:flex;
    flex-direction:column;
    justify-content:center;
    gap:10px;
}
.ndia-ht-head{
    display:flex;
    align-items:flex-start;
    justify-content:space-between;
    gap:10px;
}
.ndia-ht-title{
    font-size:13px;
    font-weight:700;
    color:#334155;
    line-height:1.25;
}
.ndia-ht-dim{
    font-size:11px;
    font-weight:600;
    color:#64748b;
    background:#f1f5f9;
    border-radius:999px;
    padding:3px 8px;
    white-space:nowrap;
}
.ndia-ht-value{
    font-size:30px;
    font-weight:800;
    line-height:1.1;
    color:#0f172a;
    word-break:break-word;
}";
        }
        /// <summary>
        /// True for the eleven numeric TypeCodes. Type.GetTypeCode reports an enum's underlying
        /// type, so enum types also return true, while Nullable&lt;int&gt; reports Object and
        /// returns false. Char and Boolean return false.
        /// </summary>
        public bool IsNumericType(Type type)
        {
            if (type == null)
                return false;

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;

                default:
                    return false;
            }
        }
        /// <summary>
        /// Thin wrappers over the string methods. Each throws NullReferenceException for a null
        /// receiver. ToLower uses the current culture.
        /// </summary>
        private object Replace(string v1, string v2, string v3)
        {
            return v1.Replace(v2, v3);
        }

        private string LCase(string v)
        {
            return v.ToLower();
        }

        private string Trim(string v)
        {
            return v.Trim();
        }
        /// <summary>
        /// DevExpress dashboard event handler that sets the data reloading timeout to one second.
        /// </summary>
        protected void Datareloading(object sender, DevExpress.DashboardWeb.ConfigureDataReloadingTimeoutWebEventArgs e)
        {
            TimeSpan time = new TimeSpan(0, 0, 1);
            e.DataReloadingTimeout = time;
        }
    
        // Rate-limit numbers read from an OpenAI error message ("Limit 30000, Used 29000, ...")
        // and headers of the answer: ExtrairNumeroDoErro and ObterCabecalhoHttp over the answer.
        private static long? rate_limit_info(string rotulo, HttpResponseMessage response, string mensagemErro)
        {
            // A null error message becomes an empty string before the context is passed by
            // reference to ExtrairNumeroDoErro.
            var resposta = new ContextoRespostaHttp { response = response, mensagemErroFinal = mensagemErro ?? "" };
            return ExtrairNumeroDoErro(rotulo, ref resposta);
        }

        private static string get_header_value(HttpResponseMessage response, string nome)
        {
            // The same context, built with an empty error message, is passed to ObterCabecalhoHttp
            // to look up the header named nome.
            var resposta = new ContextoRespostaHttp { response = response, mensagemErroFinal = "" };
            return ObterCabecalhoHttp(nome, ref resposta);
        }
}
}
