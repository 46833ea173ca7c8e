/*
 * Two AI-backed helpers of the web controller. The private planner sends a table structure, user
 * focus and presentation instructions to the configured AI, then narrows the answer to a JSON
 * object, validates it and logs how many queries it holds before returning it. The public action
 * loads the current module's dashboard XML, strips embedded image data, and asks the AI through
 * GerarIASaude which listed segments the dashboard matches. It then pulls the first
 * brace-delimited JSON from the reply and keeps only segment keys that have a preview link,
 * returning them with display names.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
#endregion

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Builds the planning prompt, calls the AI, and turns its reply into a validated JObject
        /// whose "consultas" array lists the queries to run against the SQLite table "dados".
        /// </summary>
        private async Task<JObject> PlanejarAnaliseApresentacaoIA(
            JObject estruturaDados,
            string instrucoesApresentacao,
            string focoUsuario)
        {
            // The prompt limits the reply to a JSON object with 1 to 12 queries, each carrying id,
            // objetivo, sql and listar_todos, and restricts SQL to SELECT or WITH over the table
            // "dados" with quoted column names.
            string instrucoes =
                @"Você é um planejador de análises para apresentações executivas.
Receberá somente a estrutura de uma tabela SQLite chamada dados, pequenas
amostras para compreender os formatos, o foco do usuário, instruções e a
estrutura textual de um eventual PDF-modelo visual.

Quando houver <estrutura_visual_modelo>, use-a somente para reproduzir as
seções, títulos e colunas exigidas. Não use os valores, datas, textos ou URLs
de exemplo do modelo como dados. Expressões como ""relação completa"", ""listagem
completa"" ou equivalentes exigem uma consulta de detalhes com listar_todos=true.

Retorne SOMENTE um objeto JSON válido, sem markdown, contendo a propriedade
consultas. Gere de 1 a 12 consultas independentes e complementares. Cada item
deve conter id, objetivo, sql e listar_todos (booleano).

Regras obrigatórias para sql:
- use apenas SELECT ou WITH;
- consulte exclusivamente a tabela dados;
- use os identificadores_sql exatamente como fornecidos;
- coloque nomes de colunas entre aspas duplas;
- não use parâmetros, PRAGMA, ATTACH ou múltiplas instruções;
- agregue os dados no banco e devolva somente resultados úteis à apresentação;
- percentuais devem permanecer entre 0 e 100; nunca apresente como valor absoluto a soma de percentuais de várias linhas;
- quando colunas de composição percentual somarem aproximadamente 100 por registro, use AVG ou SUM dividido pela quantidade de registros e identifique o resultado como percentual;
- quando houver uma classificação categórica, calcule sua cobertura por contagem e percentual sobre o total, sem somar escores como se fossem quantidades;
- use listar_todos=true somente quando o usuário ou o PDF pedir explicitamente para listar itens, URLs ou registros; nesse caso não use LIMIT nem substitua a listagem por COUNT;
- nos demais rankings e detalhes, use listar_todos=false e limite a no máximo 50 linhas;
- inclua consultas suficientes para responder ao PDF e ao foco do usuário;
- não suponha colunas ou valores que não aparecem na estrutura;
- para dividir por origem, use a coluna ""__TabelaOrigem"".

Formato:
{""consultas"":[{""id"":""resumo"",""objetivo"":""..."",""sql"":""SELECT ... FROM dados"",""listar_todos"":false}]}";

            // Each input is wrapped in its own tag so the prompt can refer to it by name. A null
            // instruction or focus string concatenates as empty, but a null estruturaDados throws
            // at ToString.
            string entrada =
                "<estrutura_dados>\n" +
                estruturaDados.ToString(Newtonsoft.Json.Formatting.None) +
                "\n</estrutura_dados>\n\n" +
                "<instrucoes_pdf_usuario>\n" +
                instrucoesApresentacao +
                "\n</instrucoes_pdf_usuario>\n\n" +
                "<foco_usuario>\n" +
                focoUsuario +
                "\n</foco_usuario>";

            // The fixed instructions and the tagged input go as the first two arguments. The
            // remaining null and boolean arguments are passed as they stand.
            var resultadoIA = await AcessarIAConfigurada(
                instrucoes,
                entrada,
                null,
                null,
                false,
                true,
                false);

            // The reply is narrowed in two steps, first to the message text and then to the JSON
            // object inside it, before parsing.
            string planoTexto = ExtrairMensagemRespostaIA(resultadoIA);
            planoTexto = ExtrairObjetoJsonRespostaIA(planoTexto);

            JObject planoJ = ConverterTextoParaJObject(planoTexto);
            // Validation runs before the log entry and the return, so the logged count reflects a
            // plan that has passed this check.
            ValidarPlanoAnaliseApresentacao(planoJ);

            grava_log(
                "Plano apresentação",
                new JObject
                {
                    ["evento"] = "plano_analise_apresentacao",
                    ["consultas"] =
                        (planoJ["consultas"] as JArray)?.Count ?? 0,
                    ["linhas_fonte"] = estruturaDados["total_linhas"]
                }.ToString(Newtonsoft.Json.Formatting.None),
                "",
                0);

            return planoJ;
        }
        /// <summary>
        /// Returns JSON in every path, including failures, with "ok" telling the caller whether any
        /// usable segment suggestion was found.
        /// </summary>
        public async Task<IActionResult> GerarSugestoesSegmentosDashboardIA()
        {
            try
            {
                string prompt = @"Analise este XML de um dashboard DevExpress.

Identifique a quais segmentos ele parece se referir, usando apenas esta lista:

comercial, financeiro, hospitalar, setorpublico, representantes, patrimoniop,
inventariobens, credito, concessionarias, contabil, seguradoras, incorporadoras,
industria, postos, hoteis, logistica, educacao, restaurantes, rh, projetos,
juridico, agroindustrial, farmacias, cotacoes, servicedesk.

Use principalmente:
- título do dashboard
- nomes de itens
- nomes de gráficos
- nomes de dimensões
- nomes de medidas
- nomes de filtros/parâmetros
- nomes de campos

Retorne somente JSON válido, sem explicações, neste formato:

{
  ""segmentos"": [""comercial"", ""representantes""]
}

Se não identificar nenhum segmento, retorne:

{
  ""segmentos"": []
}";

                // GetFullPath normalises the folder built from the base path and the session
                // module, so the prefix check below compares resolved paths.
                string pastaDashboards = System.IO.Path.GetFullPath(
                    mpath("") +
                    "/intranet/" +
                    Session("modulo") +
                    "/DashboardWeb/");

                string caminhoXml = System.IO.Path.GetFullPath(
                    pastaDashboards +
                    ContextManager.GetValue("dashboardid") + ".xml");

                // An id such as "../x" resolves outside the dashboard folder and fails the ordinal
                // prefix test, so it gets the same "not found" answer as a missing file.
                if (!caminhoXml.StartsWith(pastaDashboards, StringComparison.Ordinal) ||
                    !System.IO.File.Exists(caminhoXml))
                    return Json(new
                    {
                        ok = false,
                        erro = "XML do dashboard não encontrado."
                    });

                var docXml = System.Xml.Linq.XDocument.Load(caminhoXml);

                // The lazy, single-line, case-insensitive pattern removes each ImageData element
                // separately, even across line breaks, which keeps large encoded images out of the
                // prompt.
                var xmlLimpo = docXml.ToString();

                // remove imagens em base64
                xmlLimpo = System.Text.RegularExpressions.Regex.Replace(
                    xmlLimpo,
                    "<ImageData>.*?</ImageData>",
                    "",
                    System.Text.RegularExpressions.RegexOptions.Singleline |
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                );

                // The prompt and the cleaned XML travel together in Pergunta. The other fields are
                // set to fixed values.
                var req = new GerarSaudeIARequest();
                req.Pergunta = prompt + ": " + xmlLimpo;
                req.historico = "nao";
                req.tp = "BI";
                req.Resultado = "";

                // GerarIASaude is called on a controller instance taken from the request's service
                // provider, not on this instance, and only an OkObjectResult counts as a usable
                // answer.
                var ia = HttpContext.RequestServices.GetRequiredService<DefaultWebController>();
                var resultado = await ia.GerarIASaude(req);

                var okResult = resultado as OkObjectResult;

                if (okResult == null)
                    return Json(new
                    {
                        ok = false,
                        erro = "A IA não retornou resposta válida."
                    });

                // pega o retorno interno do GerarIASaude
                string texto = "";

                // The result value's "message" property is read by reflection. When there is no
                // such property, the whole value's ToString is used instead.
                var prop = okResult.Value?.GetType().GetProperty("message");

                if (prop != null)
                {
                    texto = prop.GetValue(okResult.Value)?.ToString() ?? "";
                }
                else
                {
                    texto = okResult.Value?.ToString() ?? "";
                }

                // remove HTML
                texto = System.Net.WebUtility.HtmlDecode(texto);
                // Decoding runs first so encoded line-break tags become literal tags and are
                // removed here too.
                texto = texto
                    .Replace("<br/>", "")
                    .Replace("<br>", "")
                    .Replace("<br />", "")
                    .Trim();

                // fica só com o JSON da IA
                var matchJson = System.Text.RegularExpressions.Regex.Match(
                    texto,
                    @"\{[\s\S]*?\}"
                );

                // The lazy match takes the text from the first "{" to the first "}". That span
                // covers the flat {"segmentos":[...]} shape the prompt asks for.
                if (!matchJson.Success)
                    return Json(new
                    {
                        ok = false,
                        erro = "Resposta da IA não contém JSON válido.",
                        retornoBruto = texto
                    });

                // Case-insensitive matching lets the lower-case "segmentos" key fill the Segmentos
                // property. Malformed JSON throws and ends up in the catch block.
                var sugestao = System.Text.Json.JsonSerializer.Deserialize<SugestaoSegmentos>(
                    matchJson.Value,
                    new System.Text.Json.JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                // Acts as the allow-list: a segment key without an entry here is dropped from the
                // suggestions.
                var mapaLinks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["comercial"] = "https://portal.example/htmls/IAComercialGroup_previews.html",
                    ["financeiro"] = "https://portal.example/htmls/IAFinanceiroGroup_previews.html",
                    ["hospitalar"] = "https://portal.example/htmls/IAHospitalarGroup_previews.html",
                    ["setorpublico"] = "https://portal.example/htmls/IAMunicipalGroup_previews.html",
                    ["representantes"] = "https://portal.example/htmls/IARepresentantesGroup_previews.html",
                    ["patrimoniop"] = "https://portal.example/htmls/IAPatrimonioPublicoGroup_previews.html",
                    ["inventariobens"] = "https://portal.example/htmls/IAInventarioBensGroup_previews.html",
                    ["credito"] = "https://portal.example/htmls/IACreditoGroup_previews.html",
                    ["concessionarias"] = "https://portal.example/htmls/IAVeiculosGroup_previews.html",
                    ["contabil"] = "https://portal.example/htmls/IAContabilGroup_previews.html",
                    ["seguradoras"] = "https://portal.example/htmls/IASeguradorasGroup_previews.html",
                    ["incorporadoras"] = "https://portal.example/htmls/IAIncorporadorasGroup_previews.html",
                    ["industria"] = "https://portal.example/htmls/IAIndustriaGroup_previews.html",
                    ["postos"] = "https://portal.example/htmls/IAPostosGroup_previews.html",
                    ["hoteis"] = "https://portal.example/htmls/IAHoteisGroup_previews.html",
                    ["logistica"] = "https://portal.example/htmls/IALogisticaGroup_previews.html",
                    ["educacao"] = "https://portal.example/htmls/IAEducacaoGroup_previews.html",
                    ["restaurantes"] = "https://portal.example/htmls/IARestaurantesGroup_previews.html",
                    ["rh"] = "https://portal.example/htmls/IARHGroup_previews.html",
                    ["projetos"] = "https://portal.example/htmls/IAProjetosGroup_previews.html",
                    ["juridico"] = "https://portal.example/htmls/IAJuridicoGroup_previews.html",
                    ["agroindustrial"] = "https://portal.example/htmls/IAAgroIndustrialGroup_previews.html",
                    ["farmacias"] = "https://portal.example/htmls/IAFarmaciasGroup_previews.html",
                    ["cotacoes"] = "https://portal.example/htmls/IACotacoesOrcamentosGroup_previews.html",
                    ["servicedesk"] = "https://portal.example/htmls/IAServiceDeskGroup_previews.html"
                };

                // Holds display labels for only some keys. Any other key that passes the
                // allow-list is shown under its own key.
                var nomes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["comercial"] = "Comercial / Vendas",
                    ["financeiro"] = "Financeiro",
                    ["hospitalar"] = "Hospitalar",
                    ["setorpublico"] = "Município / Público",
                    ["representantes"] = "Representantes",
                    ["patrimoniop"] = "Patrimônio Público",
                    ["inventariobens"] = "Inventário de Bens",
                    ["credito"] = "Crédito",
                    ["concessionarias"] = "Veículos",
                    ["contabil"] = "Contábil / Escritório",
                    ["seguradoras"] = "Seguradoras"
                };

                // A null result or null list gives an empty list. Blank entries are removed, and
                // duplicates differing only in case keep their first spelling.
                List<string> segmentos = sugestao?.Segmentos?
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList() ?? new List<string>();

                // Example: ["Comercial", "comercial", " ", "xyz"] becomes ["Comercial", "xyz"]
                // above. "xyz" has no link, so one item remains: chave "Comercial", nome
                // "Comercial / Vendas", plus its link.
                var sugestoes = segmentos
                    .Where(s => mapaLinks.ContainsKey(s))
                    .Select(s => new
                    {
                        chave = s,
                        nome = nomes.TryGetValue(s, out var nomeSegmento) ? nomeSegmento : s,
                        link = mapaLinks[s]
                    })
                    .ToList();

                // "ok" is false when the AI answered but no key survived the filters. retorno_ia
                // still carries the cleaned reply text so the caller can inspect it.
                return Json(new
                {
                    ok = sugestoes.Count > 0,
                    sugestoes = sugestoes,
                    retorno_ia = texto
                });
            }
            catch (Exception ex)
            {
                // Any exception, including a failed XML load or JSON parse, is returned as
                // ok=false with the exception message rather than as an error status.
                return Json(new
                {
                    ok = false,
                    erro = ex.Message
                });
            }
        }
    }
}
