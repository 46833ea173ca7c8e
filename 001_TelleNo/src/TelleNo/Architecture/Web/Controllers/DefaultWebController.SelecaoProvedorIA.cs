/*
 * Builds prompts for AI analysis requests and works out which AI provider, API key and model to
 * use from session values, per-user and per-company settings and a global config.ini. Provider
 * choice and key lookup use the same precedence, from most specific to least: session, then user,
 * then company, then the global file. Provider names are first normalized to "chatgpt",
 * "anthropic", "gemini", "deepseek" or "". The file also extracts text from PDFs and turns
 * dashboard indicator JSON into one flat CSV. That CSV can also be stored as a temporary file and
 * read back later through a prefixed reference string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Starts from a generic prompt that lists the visible fields, then replaces it for the
        /// "estoque" and "financeira" types. The fields are also passed to AcessarIAConfigurada as
        /// a separate argument, so the "financeira" prompt, which leaves them out, still hands them
        /// to the call. The call's result is returned unchanged.
        /// </summary>
        public async Task<IActionResult> GerarIA([FromBody] GerarPlanoIARequest requestx)
        {

            var usarGpt = ObterChaveIASelecionada("gemini") != "";
            var usarAnt = ObterChaveIASelecionada("anthropic") != "";
            var usarDeepSeek = ObterChaveIASelecionada("deepseek") != "";

            // LinhaCache holds the data the user is viewing. It is turned into text once here and
            // reused both in the prompt and as its own argument.
            string campos = requestx.LinhaCache.ToString();
            string prompta = "\r\nVocê é um assistente de análise de dados! Os valores são ao menos 4 períodos consecutivos e fechados (no array Vendas).\r\nCampos disponíveis: " + campos + "\r\n\r\n**IMPORTANTE:**\r\n- Use APENAS campos da lista fornecida";

            if (requestx.Tipo == "estoque")
            {
                prompta = @"
Você é um assistente de análise de dados.

Os dados abaixo representam exatamente o que o usuário está visualizando.

IMPORTANTE:
- Use apenas os campos fornecidos
- Não invente colunas
- Responda considerando o contexto do tipo

DADOS:
" + campos + @"
";


                // The situation filter and visible-row count are appended only when the metadata
                // agrees that the type is stock and a filter exists. A null FiltroSituacao leaves
                // the prompt as it was.
                if (requestx.LinhaCacheMeta?.Tipo == "estoque" &&
               requestx.LinhaCacheMeta?.FiltroSituacao != null)
                {
                    prompta += $" Considere a seguinte situação: {requestx.LinhaCacheMeta.FiltroSituacao} e itens {requestx.LinhaCacheMeta.TotalLinhasVisiveis}.";

                }

            }

            if (requestx.Tipo == "financeira")
            {
                // The prompt is cleared first, so the HTML card instructions appear only when
                // primeira is "sim". They are then followed by the shared financial-analysis text.
                prompta = "";
                if (requestx.primeira == "sim")

                    prompta = @"
Responda em HTML puro (sem Markdown).
Use APENAS cards visuais com cores semânticas, 2 cards por linha (nada de texto fora dos cards!):
Quando gerar layout em colunas:

 Cada card deve ocupar toda a largura disponível do container (width:90%).
- Não centralizar cards horizontalmente.
- Evitar margens automáticas ou max-width implícitos.
- Usar espaçamento compacto e consistente entre cards.
- Evitar <br> excessivos ou espaçadores artificiais.
- Sem paddings, juntar os cards.
Os cards devem ser full-width, alinhados à esquerda,
sem centralização e sem espaços laterais excessivos.
Usar layout compacto, estilo dashboard executivo.
Se der bordas arredondadas nos cards.

- primeiro em vermelho (#fdecea / borda #f44336) para problemas
- depois em amarelo (#fff8e1 / borda #f9a825) para alertas
- verde (#e8f5e9 / borda #43a047) para pontos fortes

O conteúdo deve ser executivo, curto e visual, próprio para dashboards.
Use <div>, <strong>, <span> e emojis.
Não use listas longas nem texto técnico.";



                prompta = prompta + @"
        Você é um assistente de análise de dados financeiro.

Os dados abaixo representam exatamente o que o usuário está visualizando.

IMPORTANTE:
- Use apenas os campos fornecidos
- Não invente colunas
- Responda considerando o contexto do tipo";



            }

            var retorno = await AcessarIAConfigurada(prompta, requestx.Pergunta, campos, "", false, false, false);
            return retorno;
        }



        /// <summary>
        /// Treats a key as missing if it is blank, if it is one of several placeholder words
        /// compared case-insensitively, or if it is made only of '0' and '*'. For example, "  NULL
        /// " becomes "null" and returns false, "****" returns false, and "sk-abc" returns true.
        /// </summary>
        private bool ChaveIAConfigurada(string valor)
        {
            var chave = (valor ?? "").Trim();
            // This check must come before the All test, because All returns true for an empty
            // string.
            if (chave.Length == 0)
            {
                return false;
            }

            var normalizada = chave.ToLowerInvariant();
            return normalizada != "undefined" &&
                   normalizada != "false" &&
                   normalizada != "null" &&
                   normalizada != "none" &&
                   normalizada != "0" &&
                   normalizada != "sem chave" &&
                   normalizada != "não informado" &&
                   normalizada != "nao informado" &&
                   !chave.All(ch => ch == '0' || ch == '*');
        }

        /// <summary>
        /// The order of tests decides ambiguous names. "claude-3" maps to "anthropic", and
        /// "o3-mini" matches ^o[1-9] and maps to "chatgpt". A string containing both "openai" and
        /// "gemini" maps to "gemini", because that test runs first. Anything unrecognized returns
        /// "", which callers treat as no selection.
        /// </summary>
        private string NormalizarProvedorIA(string valor)
        {
            var normalizado = (valor ?? "").Trim().ToLowerInvariant();

            if (normalizado.Contains("anthropic") || normalizado.StartsWith("claude"))
            {
                return "anthropic";
            }

            if (normalizado.Contains("gemini"))
            {
                return "gemini";
            }

            if (normalizado.Contains("deepseek"))
            {
                return "deepseek";
            }

            if (normalizado.Contains("chatgpt") ||
                normalizado.Contains("openai") ||
                normalizado.StartsWith("gpt-") ||
                Regex.IsMatch(normalizado, "^o[1-9]"))
            {
                return "chatgpt";
            }

            return "";
        }

        /// <summary>
        /// Builds the list of providers that have a usable user or company key, in the fixed order
        /// chatgpt, anthropic, gemini, deepseek. A provider is chosen from that list in order of
        /// preference: the session provider, then the per-login choice in config.ini, then the
        /// first provider in the list.
        /// </summary>
        private string ObterProvedorIASelecionado()
        {
            var login = Session("login");
            var empresa = Session("lempresa");
            var disponiveis = new List<string>();

            if (ChaveIAConfigurada(readu("gptkey", login)) ||
                ChaveIAConfigurada(reademp("gptkey", empresa)))
            {
                disponiveis.Add("chatgpt");
            }

            if (ChaveIAConfigurada(readu("antkey", login)) ||
                ChaveIAConfigurada(reademp("antkey", empresa)))
            {
                disponiveis.Add("anthropic");
            }

            if (ChaveIAConfigurada(readu("geminikey", login)) ||
                ChaveIAConfigurada(reademp("geminikey", empresa)))
            {
                disponiveis.Add("gemini");
            }

            if (ChaveIAConfigurada(readu("deepkey", login)) ||
                ChaveIAConfigurada(reademp("deepkey", empresa)))
            {
                disponiveis.Add("deepseek");
            }

            // The session's provider only wins if a user or company key exists for it. Otherwise
            // lookup continues.
            var tipoSessao = NormalizarProvedorIA(Session("tipochaveia"));
            if (!string.IsNullOrWhiteSpace(tipoSessao) && disponiveis.Contains(tipoSessao))
            {
                return tipoSessao;
            }

            var modelosSelecionadosUsuario = NormalizarProvedorIA(
                cread(mpathr() + "/config.ini", "iamodeloselecionado_" + login, "", 0));
            if (!string.IsNullOrWhiteSpace(modelosSelecionadosUsuario) &&
                disponiveis.Contains(modelosSelecionadosUsuario))
            {
                return modelosSelecionadosUsuario;
            }

            if (disponiveis.Count > 0)
            {
                return disponiveis[0];
            }

            // Reached only when no user or company key exists. The decrypted global keys are
            // checked in the order anthropic, gemini, deepseek, and "chatgpt" is the result when
            // none is set.
            if (ChaveIAConfigurada(decifrar(cread(mpathr() + "/config.ini", "antkey", "", 0), false, false, "")))
            {
                return "anthropic";
            }

            if (ChaveIAConfigurada(decifrar(cread(mpathr() + "/config.ini", "geminikey", "", 0), false, false, "")))
            {
                return "gemini";
            }

            if (ChaveIAConfigurada(decifrar(cread(mpathr() + "/config.ini", "deepkey", "", 0), false, false, "")))
            {
                return "deepseek";
            }

            return "chatgpt";
        }

        /// <summary>
        /// Finds the key for a provider by trying the session key first, then the user setting,
        /// then the company setting, then the decrypted global config.ini entry. The session key is
        /// used only when the session's provider type matches the requested one.
        /// </summary>
        private string ObterChaveIASelecionada(string provedor)
        {
            provedor = NormalizarProvedorIA(provedor);

            var tipoSessao = NormalizarProvedorIA(Session("tipochaveia"));
            var chaveSessao = Session("chaveia");
            if (tipoSessao == provedor && ChaveIAConfigurada(chaveSessao))
            {
                return chaveSessao;
            }

            // The provider maps to a setting name. Anything not anthropic, gemini or deepseek,
            // including "", falls back to the ChatGPT key name.
            var chave = provedor switch
            {
                "anthropic" => "antkey",
                "gemini" => "geminikey",
                "deepseek" => "deepkey",
                _ => "gptkey"
            };

            var valor = readu(chave, Session("login"));
            if (!ChaveIAConfigurada(valor))
            {
                valor = reademp(chave, Session("lempresa"));
            }

            if (!ChaveIAConfigurada(valor))
            {
                // The global value is returned as decrypted even if ChaveIAConfigurada would
                // reject it. Callers compare against "" to detect absence.
                valor = decifrar(cread(mpathr() + "/config.ini", chave, "", 0), false, false, "");
            }

            return valor ?? "";
        }

        /// <summary>
        /// Follows the same precedence as ObterChaveIASelecionada but reports where the key came
        /// from: "sessao", "usuario", "empresa" or "global". "global" is returned without checking
        /// that a global key actually exists.
        /// </summary>
        private string OrigemChaveIASelecionada(string provedor)
        {
            provedor = NormalizarProvedorIA(provedor);

            var tipoSessao = NormalizarProvedorIA(Session("tipochaveia"));
            if (tipoSessao == provedor && ChaveIAConfigurada(Session("chaveia")))
            {
                return "sessao";
            }

            var chave = provedor switch
            {
                "anthropic" => "antkey",
                "gemini" => "geminikey",
                "deepseek" => "deepkey",
                _ => "gptkey"
            };

            if (ChaveIAConfigurada(readu(chave, Session("login"))))
            {
                return "usuario";
            }

            if (ChaveIAConfigurada(reademp(chave, Session("lempresa"))))
            {
                return "empresa";
            }

            return "global";
        }



        /// <summary>
        /// A session model wins when either the model name itself or the session key's provider
        /// maps to the requested provider. For example, session model "claude-x" with mia
        /// "anthropic" returns "claude-x". Otherwise the provider's model entry in config.ini is
        /// used, or a built-in default when that entry is blank.
        /// </summary>
        private string fgptmodelo(string mia)
        {
            var modelo = Convert.ToString(Session("modelochaveia")).Trim();
            // mia is only lowercased, not normalized, so callers must pass the canonical provider
            // names. A value such as "claude" reaches none of the branches below and yields "".
            mia = Convert.ToString(mia).Trim().ToLowerInvariant();

            var provedorModeloSessao = NormalizarProvedorIA(modelo);
            var provedorChaveSessao = NormalizarProvedorIA(Session("tipochaveia"));

            if (!string.IsNullOrEmpty(modelo))
            {
                if (provedorModeloSessao == mia || provedorChaveSessao == mia)
                {
                    return modelo;
                }
            }

            if (mia == "chatgpt")
            {
                var modeloConfigurado = cread(mpathr() + "/config.ini", "modelogpt", "", 0);
                return string.IsNullOrWhiteSpace(modeloConfigurado)
                    ? "gpt-5.6-luna"
                    : modeloConfigurado.Trim();
            }

            if (mia == "anthropic")
            {
                var modeloConfigurado = cread(mpathr() + "/config.ini", "modeloant", "", 0);
                return string.IsNullOrWhiteSpace(modeloConfigurado)
                    ? "claude-sonnet-5"
                    : modeloConfigurado.Trim();
            }

            if (mia == "gemini")
            {
                var modeloConfigurado = cread(mpathr() + "/config.ini", "modelogemini", "", 0);
                return string.IsNullOrWhiteSpace(modeloConfigurado)
                    ? "gemini-3.6-flash"
                    : modeloConfigurado.Trim();
            }

            if (mia == "deepseek")
            {
                var modeloConfigurado = cread(mpathr() + "/config.ini", "modelodeepseek", "", 0);
                return string.IsNullOrWhiteSpace(modeloConfigurado)
                    ? "deepseek-v4-flash"
                    : modeloConfigurado.Trim();
            }


            return "";
        }

        /// <summary>
        /// Matching is exact and case-sensitive. The three 4096 * 125 entries give 512000
        /// characters, and any other model name, including one with a suffix, gets 12000.
        /// </summary>
        private static int GetMaxCharsForModel(string model)
        {
            return model switch
            {
                "gpt-5.2" => 400000,
                "gpt-4o" => 4096 * 125,
                "gpt-4o-mini" => 4096 * 125,
                "gpt-4-turbo" => 4096 * 125,
                "gpt-4" => 32768,
                "gpt-3.5-turbo" => 65540,
                _ => 12000 // padrão seguro,
            };
        }






        private static Task<string> ExtrairTextoPdfViaOcrAsync(string filePath)
        {
            return Task.FromResult(string.Empty);
        }



        /// <summary>
        /// Extrai texto de um PDF.
        /// </summary>
        private static string ExtrairTextoPdf(string filePath)
        {
            var sb = new StringBuilder();

            // PdfPig opens the file from its path. The using declaration closes the document when
            // the method returns.
            using var document = UglyToad.PdfPig.PdfDocument.Open(filePath);

            foreach (var page in document.GetPages())
            {
                // Each page's text is followed by an empty line, so pages stay visibly separated
                // in the combined string.
                sb.AppendLine(page.Text);
                sb.AppendLine();
            }

            return sb.ToString();
        }




        /// <summary>
        /// Runs the normal PdfPig extraction first and only tries the OCR helper when the result
        /// looks unusable. If the OCR result is blank, the original text is returned, so the caller
        /// always gets a string.
        /// </summary>
        private static async Task<string> ExtrairTextoPdfComFallbackAsync(string filePath)
        {
            // 1) Tenta extrair normalmente
            string texto = ExtrairTextoPdf(filePath);

            // 2) Critérios de "OCR necessário"
            //    - texto vazio
            //    - texto muito curto
            //    - texto sem características esperadas de relatório financeiro
            bool precisaOcr =
                string.IsNullOrWhiteSpace(texto) ||
                texto.Length < 300 ||
                (!texto.Contains("ATIVO", StringComparison.OrdinalIgnoreCase) &&
                 !texto.Contains("PASSIVO", StringComparison.OrdinalIgnoreCase) &&
                 !texto.Contains("RECEITA", StringComparison.OrdinalIgnoreCase));

            // Example: a 5000-character text containing "Receita" skips OCR and is returned
            // directly. A 200-character text always goes to OCR, whatever words it contains.
            if (!precisaOcr)
                return texto;

            // 3) Tenta OCR como fallback
            string textOcr = await ExtrairTextoPdfViaOcrAsync(filePath);
            if (!string.IsNullOrWhiteSpace(textOcr))
                return textOcr;

            // 4) Fallback final: retorna o que foi possível extrair normalmente
            return texto;
        }


        /// <summary>
        /// The input may be a temporary-CSV reference or indicator JSON. A reference returns the
        /// stored file's content as is. JSON is split into named tables and merged into one CSV
        /// whose first column, "_Tabela", holds the table name.
        /// </summary>
        private string IndicadoresJsonToCsv(string indicadoresJson)
        {
            if (TryLerCsvTemporarioApresentacao(indicadoresJson, out var csvTemporario))
            {
                return csvTemporario;
            }

            var tabelas = ExtrairTabelasDoJsonParaCsv(indicadoresJson);
            if (tabelas.Count == 0)
            {
                return "";
            }

            // Columns are the case-insensitive union of keys across all rows of all tables,
            // keeping the first spelling seen and excluding "Componente". For example, Vendas rows
            // {Mes, Total} and Custos rows {Mes, Custo} give the header _Tabela,Mes,Total,Custo.
            var colunas = tabelas
                .SelectMany(t => t.Value.SelectMany(l => l.Keys))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(c => !string.Equals(c, "Componente", StringComparison.OrdinalIgnoreCase))
                .ToList();

            var colunasCsv = new List<string> { "_Tabela" };
            colunasCsv.AddRange(colunas);

            var csv = new StringBuilder();
            csv.AppendLine(string.Join(",", colunasCsv.Select(EscapeCsv)));

            foreach (var tabela in tabelas)
            {
                var nomeTabela = tabela.Key;
                var linhas = tabela.Value;

                foreach (var item in linhas)
                {
                    var valores = new List<string> { nomeTabela };

                    foreach (var coluna in colunas)
                    {
                        // Missing or null cells become empty fields, so every row has the same
                        // column count. In the example above, the Custos row gets an empty Total.
                        if (item.TryGetValue(coluna, out var valor) && valor != null)
                            valores.Add(ValorCsv(valor));
                        else
                            valores.Add("");
                    }

                    csv.AppendLine(string.Join(",", valores.Select(EscapeCsv)));
                }
            }

            return csv.ToString();
        }

        private string PastaCsvTemporarioApresentacao()
        {
            return Path.Combine(mpathr(), "temp", "apresentacao");
        }

        /// <summary>
        /// Writes the CSV under temp/apresentacao with a 32-hex-character GUID name and UTF-8 with
        /// a byte-order mark. CriarReferenciaCsvTemporarioApresentacao then turns the path into the
        /// string that TryLerCsvTemporarioApresentacao accepts later.
        /// </summary>
        private async Task<string> CriarCsvTemporarioApresentacao(string csv)
        {
            var pasta = PastaCsvTemporarioApresentacao();
            Directory.CreateDirectory(pasta);

            var caminho = Path.Combine(pasta, Guid.NewGuid().ToString("N") + ".csv");
            await System.IO.File.WriteAllTextAsync(caminho, csv, new UTF8Encoding(true));

            return caminho;
        }

        private string CriarReferenciaCsvTemporarioApresentacao(string caminho)
        {
            return PrefixoCsvTemporarioApresentacao + Path.GetFileName(caminho);
        }

        /// <summary>
        /// Returns false only when the text lacks the prefix, so callers fall back to treating it
        /// as JSON. A prefixed reference that is malformed or points to no file throws instead of
        /// returning false.
        /// </summary>
        private bool TryLerCsvTemporarioApresentacao(string referencia, out string csv)
        {
            csv = "";
            if (string.IsNullOrWhiteSpace(referencia) ||
                !referencia.StartsWith(PrefixoCsvTemporarioApresentacao, StringComparison.Ordinal))
            {
                return false;
            }

            var nomeArquivo = referencia.Substring(PrefixoCsvTemporarioApresentacao.Length);
            // The name after the prefix must be a bare file name ending in .csv. Anything with
            // directory parts, such as "../x.csv", is rejected.
            if (!string.Equals(nomeArquivo, Path.GetFileName(nomeArquivo), StringComparison.Ordinal) ||
                !string.Equals(Path.GetExtension(nomeArquivo), ".csv", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Referência interna de CSV inválida.");
            }

            var pasta = Path.GetFullPath(PastaCsvTemporarioApresentacao());
            // After the full path is resolved, it must still sit inside the temporary folder. The
            // separator is appended so that a sibling folder whose name starts with the same text
            // does not pass the StartsWith test.
            var caminho = Path.GetFullPath(Path.Combine(pasta, nomeArquivo));
            var pastaComSeparador = pasta.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;

            if (!caminho.StartsWith(pastaComSeparador, StringComparison.OrdinalIgnoreCase) ||
                !System.IO.File.Exists(caminho))
            {
                throw new InvalidOperationException("CSV temporário da apresentação não encontrado.");
            }

            // Encoding.UTF8 recognizes the byte-order mark written by
            // CriarCsvTemporarioApresentacao, so the mark does not end up in the returned text.
            csv = System.IO.File.ReadAllText(caminho, Encoding.UTF8);
            return true;
        }

        /// <summary>
        /// Maps the JSON shape to named tables. Blank input or "null" gives none, and invalid JSON
        /// makes JsonDocument.Parse throw. A root that is neither an array nor an object yields an
        /// empty dictionary.
        /// </summary>
        private Dictionary<string, List<Dictionary<string, object>>> ExtrairTabelasDoJsonParaCsv(string dadosJson)
        {
            var tabelas = new Dictionary<string, List<Dictionary<string, object>>>();

            if (string.IsNullOrWhiteSpace(dadosJson) || dadosJson == "null")
            {
                return tabelas;
            }

            using var doc = JsonDocument.Parse(dadosJson);
            var root = doc.RootElement;

            // Caso 1: JSON já é array de objetos
            if (root.ValueKind == JsonValueKind.Array)
            {
                // Se FOR array de componentes → extrair cada um
                var eComponentes = root.EnumerateArray().Any(x =>
                    x.ValueKind == JsonValueKind.Object &&
                    x.TryGetProperty("item", out _) &&
                    x.TryGetProperty("data", out _));

                // A single element with both "item" and "data" makes the whole array count as
                // dashboard components.
                if (eComponentes)
                {
                    ExtrairComponentesDashboardParaCsv(root, tabelas);
                    return tabelas;
                }

                // Caso geral: array não-componentes (raro)
                tabelas["Dados"] = ConverterArrayObjetosParaLinhas(root);
                return tabelas;
            }
            // Caso 2: objeto
            if (root.ValueKind == JsonValueKind.Object)
            {
                // Objeto com array de componentes em "Dados"
                if (root.TryGetProperty("Dados", out var dadosComponentes) &&
                    dadosComponentes.ValueKind == JsonValueKind.Array)
                {
                    ExtrairComponentesDashboardParaCsv(dadosComponentes, tabelas);
                    return tabelas;
                }

                // Objeto comum (não componentes)
                foreach (var prop in root.EnumerateObject())
                {
                    // Only array-valued properties with at least one row become tables, named
                    // after the property. Scalar and object properties are ignored.
                    if (prop.Value.ValueKind == JsonValueKind.Array)
                    {
                        var linhas = ConverterArrayObjetosParaLinhas(prop.Value);
                        if (linhas.Count > 0)
                            tabelas[prop.Name] = linhas;
                    }
                }

                return tabelas;
            }

            return tabelas;
        }


    }
}
