/*
 * Runs an AI analysis of an uploaded accounting document and can compare an upload with a saved
 * file. The analysis endpoint checks the caller's access and picks an analysis mode. It returns
 * the newest stored analysis for that mode unless reprocessing is requested. Otherwise it extracts
 * the document's text, builds a prompt, and sends it through either the dashboard route or the
 * standard AI route. It then parses the JSON object from the reply. When asked to save, it writes
 * the result into the shared record store under PdfAnalysisStoreLock. A separate helper decides
 * whether an uploaded file matches a saved one by length and SHA-256.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {

        [HttpPost]
        public async Task<IActionResult> AnalisarDocumentoCentralContabil([FromBody] AnalyzeDocRequest request)
        {
            // A null request body or a blank DocId is rejected before the session or record store
            // is touched.
            if (string.IsNullOrWhiteSpace(request?.DocId))
                return BadRequest("DocId inválido.");

            var login = Session("login");
            var registros = LerRegistros();
            var rec = registros.FirstOrDefault(r => r.Id == request.DocId);

            // A missing record and a missing access entry both give 404, so a caller without
            // access cannot tell whether the document exists.
            var acessoAnalise = AcessoCentralContabil(rec, login);
            if (rec == null || acessoAnalise == null) return NotFound("Documento não encontrado.");
            // The owner is matched case-insensitively against the session login. Anyone else needs
            // the Reprocessar flag on their access entry to run an analysis.
            if (!string.Equals(rec.Usuario, login, StringComparison.OrdinalIgnoreCase)
                && acessoAnalise.Reprocessar != true)
                return StatusCode(403, "Sem permissão para processar análises.");

            // Normalizes the mode: "  Riscos " becomes "riscos". Any value outside the four known
            // modes, such as "resumo", falls back to "completa".
            string modo = (request.Modo ?? "completa").Trim().ToLowerInvariant();
            if (modo != "completa" && modo != "indicadores" && modo != "executiva" && modo != "riscos")
                modo = "completa";

            rec.Analises ??= new List<PdfAnalysisRecord>();
            if (!request.Reprocessar)
            {
                // Without Reprocessar, the newest stored analysis whose Modo equals the normalized
                // mode is returned as is, with jaExistia = true, and no AI call is made.
                var existente = rec.Analises
                    .Where(a => string.Equals(a.Modo, modo, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(a => a.DataHora)
                    .FirstOrDefault();
                if (existente != null)
                    return Ok(new
                    {
                        jaExistia = true,
                        analise = new
                        {
                            existente.Id,
                            existente.Nome,
                            existente.Modo,
                            existente.TipoDocumento,
                            dataHora = existente.DataHora.ToString("dd/MM/yyyy HH:mm"),
                            resultado = existente.Resultado
                        }
                    });
            }

            // Path.GetFileName keeps only the file name, so the path always resolves inside the
            // upload folder. An empty stored name points at the folder itself and fails the Exists
            // check with 404.
            string caminhoFisico = Path.Combine(mpath(""), "upload", Path.GetFileName(rec.NomeArquivoFisico ?? ""));
            if (!System.IO.File.Exists(caminhoFisico))
                return NotFound("O arquivo físico deste documento não foi encontrado.");

            try
            {
                // The text source is chosen by extension. Any other extension yields "", which is
                // rejected just below as unreadable.
                string textoDocumento = Path.GetExtension(caminhoFisico).ToLowerInvariant() switch
                {
                    ".xlsx" or ".xls" => await ExcelToTextAsync(caminhoFisico),
                    ".csv" or ".txt" => await System.IO.File.ReadAllTextAsync(caminhoFisico),
                    ".pdf" => await ExtrairTextoPdfComFallbackAsync(caminhoFisico),
                    _ => ""
                };

                if (string.IsNullOrWhiteSpace(textoDocumento))
                    return BadRequest("Não foi possível ler o conteúdo do documento.");

                // Caps the document text at 120000 characters before it is added to the prompt.
                if (textoDocumento.Length > 120000)
                    textoDocumento = textoDocumento.Substring(0, 120000);

                string focoAnalise = FocoAnaliseCentralContabil(modo);
                string instrucoesSistema = InstrucoesAnaliseCentralContabil();
                string prompt = focoAnalise + "\n\nDOCUMENTO:\n" + textoDocumento;
                // Only the full mode adds the office's presentation instructions and the
                // complementary file. This content is needed because a full-mode reply must
                // include a presentation object.
                if (modo == "completa")
                {
                    string promptApresentacao = (rec.PromptApresentacao ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(promptApresentacao))
                        prompt +=
                            "\n\nINSTRUÇÕES DO ESCRITÓRIO PARA A APRESENTAÇÃO:\n" + promptApresentacao;

                    if (!string.IsNullOrWhiteSpace(rec.ArquivoComplementarApresentacao))
                    {
                        string caminhoComplementar = Path.Combine(mpath(""), "upload",
                            Path.GetFileName(rec.ArquivoComplementarApresentacao));
                        if (System.IO.File.Exists(caminhoComplementar))
                        {
                            string conteudoComplementar = (await ObterConteudoArquivoApresentacao(caminhoComplementar))?.Trim() ?? "";
                            // The complementary content is capped at 20000 characters and is
                            // appended only if something non-blank remains.
                            if (conteudoComplementar.Length > 20000)
                                conteudoComplementar = conteudoComplementar.Substring(0, 20000);
                            if (!string.IsNullOrWhiteSpace(conteudoComplementar))
                                prompt +=
                                    "\n\nINFORMAÇÕES COMPLEMENTARES PARA A APRESENTAÇÃO:\n" +
                                    conteudoComplementar;
                        }
                    }
                }

                // A model from the request is honoured only when the user may choose models. A
                // dashboard-supported model forces provider "chatgpt". Otherwise the value is
                // normalized as a provider name, and a blank result falls back to the configured
                // provider.
                bool usarIANovoDashboard = PodeEscolherModeloCentralContabil();
                string modeloIA = usarIANovoDashboard ? (request.ModeloIA ?? "").Trim() : "";
                bool modeloDashboard = DashboardIaModelOptions.IsSupported(modeloIA);
                string provedorIA = modeloDashboard
                    ? "chatgpt"
                    : NormalizarProvedorIA(modeloIA);
                if (string.IsNullOrWhiteSpace(provedorIA))
                    provedorIA = ObterProvedorIASelecionado();
                if (!ChaveIAConfigurada(ObterChaveIASelecionada(provedorIA)))
                    return BadRequest("O modelo selecionado não possui chave configurada.");

                // The diagnostic log records the key's source, the first 12 lowercase hex
                // characters of its SHA-256 hash, and its last four characters. A key shorter than
                // four characters logs "" for the last part.
                string chaveDiagnostico = ObterChaveIASelecionada(provedorIA);
                grava_log("Central IA diagnóstico", new JObject
                {
                    ["etapa"] = "inicio_analise",
                    ["provedor"] = provedorIA,
                    ["modelo"] = modeloDashboard ? modeloIA : fgptmodelo(provedorIA),
                    ["rota"] = modeloDashboard && usarIANovoDashboard ? "dashboard" : "padrao",
                    ["chave_origem"] = OrigemChaveIASelecionada(provedorIA),
                    ["chave_fingerprint"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(chaveDiagnostico))).Substring(0, 12).ToLowerInvariant(),
                    ["chave_final4"] = chaveDiagnostico.Length >= 4 ? chaveDiagnostico.Substring(chaveDiagnostico.Length - 4) : ""
                }.ToString(Formatting.None));
                // Reasoning effort is taken from the request only when model choice is allowed,
                // and it is cleared for any provider other than chatgpt. A non-empty value must
                // appear in the effort list for the effective model, or the request fails with
                // 400.
                string esforcoIA = usarIANovoDashboard ? (request.EsforcoIA ?? "").Trim().ToLowerInvariant() : "";
                if (provedorIA != "chatgpt")
                    esforcoIA = "";
                else if (!string.IsNullOrWhiteSpace(esforcoIA))
                {
                    var esforcos = DashboardIaModelOptions.Efforts(modeloDashboard ? modeloIA : fgptmodelo(provedorIA));
                    if (!esforcos.Contains(esforcoIA)) return BadRequest("A intensidade selecionada não é compatível com o modelo.");
                }

                IActionResult respostaIA;
                // The dashboard route is used only when the model is dashboard-supported and the
                // user may choose models. Its raw string is wrapped as { message } so the
                // extraction step below reads both routes the same way.
                if (modeloDashboard && usarIANovoDashboard)
                {
                    string respostaJson = await ExecutarIANovoDashboard(
                        instrucoesSistema,
                        prompt,
                        new NewDashIARequest { modeloIA = modeloIA, esforcoIA = esforcoIA },
                        null,
                        true,
                        false);

                    respostaIA = Json(new { message = respostaJson });
                }
                else
                {
                    respostaIA = await AcessarIA(
                    instrucoesSistema,
                    prompt,
                    indicadoresJson: null,
                    arquivopdf: null,
                    fluxoApresentacao: false,
                    fluxoPlanoApresentacao: false,
                    opcoesDashboard: null,
                    nivelRaciocinio: esforcoIA,
                    provedor: provedorIA);
                }

                grava_log("Central IA diagnóstico", new JObject
                {
                    ["etapa"] = "resposta_recebida",
                    ["rota"] = modeloDashboard && usarIANovoDashboard ? "dashboard" : "padrao",
                    ["tipo_resultado"] = respostaIA?.GetType().Name ?? "null"
                }.ToString(Formatting.None));

                string jsonStr = ExtrairMensagemRespostaIA(respostaIA).Trim();
                // Strips a leading ``` or ```json fence and a trailing ``` fence. The text from
                // the first '{' to the last '}' is then kept, so "Here:\n{...}\nDone" becomes
                // "{...}".
                jsonStr = Regex.Replace(jsonStr, @"^```(?:json)?\s*|\s*```$", "", RegexOptions.IgnoreCase).Trim();
                int start = jsonStr.IndexOf('{');
                int end = jsonStr.LastIndexOf('}');
                if (start < 0 || end <= start)
                    throw new InvalidOperationException("A IA não retornou a estrutura esperada.");

                jsonStr = jsonStr.Substring(start, end - start + 1);
                var obj = JObject.Parse(jsonStr);
                // A full-mode reply without a presentation object is treated as a failure and ends
                // in the catch block.
                if (modo == "completa" && obj["presentation"] is not JObject)
                    throw new InvalidOperationException("A IA não retornou a apresentação junto das análises.");
               
                // documentType defaults to "OUTRO". The detected company name is trimmed and cut
                // to 180 characters.
                string tipoAnalise = obj.Value<string>("documentType") ?? "OUTRO";
                string empresaIdentificada = (obj.Value<string>("companyName") ?? "").Trim();
                if (empresaIdentificada.Length > 180)
                    empresaIdentificada = empresaIdentificada.Substring(0, 180).Trim();

                // A full-mode result is recorded with Modo "indicadores" and the default name
                // "Indicadores". Other modes keep their mode and default to a timestamped name
                // such as "Análise 05/03/2024 14:30".
                var novaAnalise = new PdfAnalysisRecord
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Nome = string.IsNullOrWhiteSpace(request.Nome)
                        ? (modo == "completa" ? "Indicadores" : $"Análise {DateTime.Now:dd/MM/yyyy HH:mm}")
                        : request.Nome.Trim(),
                    Modo = modo == "completa" ? "indicadores" : modo,
                    TipoDocumento = tipoAnalise,
                    DataHora = DateTime.Now,
                    Resultado = obj.ToString(Formatting.None)
                };

                // Without Salvar the new analysis is returned but not persisted.
                if (request.Salvar)
                {
                    // The store is read again inside the lock because the awaited AI call may have
                    // taken a long time. Ownership and permission are checked again against the
                    // fresh record before anything is written.
                    lock (PdfAnalysisStoreLock)
                    {
                        var regs = LerRegistros();
                        var current = regs.FirstOrDefault(r => r.Id == request.DocId);
                        var acesso = AcessoCentralContabil(current, login);
                        if (current == null)
                            return NotFound("Documento não encontrado.");
                        if (!string.Equals(current.Usuario, login, StringComparison.OrdinalIgnoreCase)
                            && acesso?.Reprocessar != true)
                            return StatusCode(403, "Sem permissão para salvar análises.");

                        current.Analises ??= new List<PdfAnalysisRecord>();
                        // Saving replaces earlier results of the same kind. A full run removes
                        // both "indicadores" and "executiva" entries, and any other mode removes
                        // only entries of its own mode.
                        if (modo == "completa")
                        {
                            current.Analises.RemoveAll(a =>
                                string.Equals(a.Modo, "indicadores", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(a.Modo, "executiva", StringComparison.OrdinalIgnoreCase));
                        }
                        else
                        {
                            current.Analises.RemoveAll(a => string.Equals(a.Modo, modo, StringComparison.OrdinalIgnoreCase));
                        }

                        current.Analises.Add(novaAnalise);
                        if (modo == "completa")
                        {
                            // A full run also stores a "Resumo executivo" entry in executiva mode
                            // with the same result and timestamp as the indicators entry.
                            current.Analises.Add(new PdfAnalysisRecord
                            {
                                Id = Guid.NewGuid().ToString("N"),
                                Nome = "Resumo executivo",
                                Modo = "executiva",
                                TipoDocumento = tipoAnalise,
                                DataHora = novaAnalise.DataHora,
                                Resultado = novaAnalise.Resultado
                            });
                        }
                        current.TipoDocumento = tipoAnalise;
                        if (modo == "completa")
                        {
                            // A camada apresentação expandida fica junto com a análise
                            // de indicadores e não entra nas combinações exclusivamente
                            // referentes a riscos.
                            current.ResultadoApresentacao =
                                ((JObject)obj["presentation"]).ToString(Formatting.None);
                            // The presentation timestamp is taken from the analysis, so both share
                            // one moment.
                            current.DataHoraApresentacao = novaAnalise.DataHora;
                        }
                        // Não substitui um nome já informado/corrigido pelo utilizador.
                        if (string.IsNullOrWhiteSpace(current.EmpresaDocumento) && !string.IsNullOrWhiteSpace(empresaIdentificada))
                            current.EmpresaDocumento = empresaIdentificada;
                        // The record is marked as a draft, and the whole record list is written
                        // back while the lock is still held.
                        MarcarCentralContabilComoRascunho(current);
                        SalvarRegistros(regs);
                    }
                }

                return Ok(new
                {
                    jaExistia = false,
                    analise = new
                    {
                        novaAnalise.Id,
                        novaAnalise.Nome,
                        novaAnalise.Modo,
                        novaAnalise.TipoDocumento,
                        dataHora = novaAnalise.DataHora.ToString("dd/MM/yyyy HH:mm"),
                        resultado = novaAnalise.Resultado
                    }
                });
            }
            catch (Exception ex)
            {
                // Every failure is logged with its full exception text and the document id.
                grava_log("Central de documentos IA", ex.ToString(), request.DocId);
                string erro = ex.ToString();
                // Quota and spending-limit messages found in the exception text are reported as
                // 429 with guidance about API credits. All other errors give a generic 500.
                if (erro.Contains("insufficient_quota", StringComparison.OrdinalIgnoreCase) ||
                    erro.Contains("exceeded your current quota", StringComparison.OrdinalIgnoreCase) ||
                    erro.Contains("credit_balance_exhausted", StringComparison.OrdinalIgnoreCase) ||
                    erro.Contains("organization_spend_limit_exceeded", StringComparison.OrdinalIgnoreCase) ||
                    erro.Contains("project_spend_limit_exceeded", StringComparison.OrdinalIgnoreCase))
                {
                    return StatusCode(429,
                        "A chave de IA está sem cota ou créditos disponíveis na API. Confira o saldo e os limites do projeto na plataforma da OpenAI. A assinatura do ChatGPT não inclui créditos de API; para analisar sem esses créditos, use Análise no browser.");
                }
                return StatusCode(500, "Não foi possível concluir a análise deste documento.");
            }
        }

        /// <summary>
        /// Returns false for a null upload or a missing saved file, so callers treat either case as
        /// "not identical".
        /// </summary>
        private async Task<bool> ArquivoIdenticoAsync(IFormFile arquivoRecebido, string caminhoArquivoSalvo)
        {
            if (arquivoRecebido == null || !System.IO.File.Exists(caminhoArquivoSalvo))
                return false;

            // Comparing lengths first avoids hashing both streams when the sizes already differ.
            if (arquivoRecebido.Length != new FileInfo(caminhoArquivoSalvo).Length)
                return false;

            await using var originalStream = arquivoRecebido.OpenReadStream();
            byte[] hashOriginal = await SHA256.HashDataAsync(originalStream);

            await using var arquivoStream = System.IO.File.OpenRead(caminhoArquivoSalvo);
            byte[] hashArquivo = await SHA256.HashDataAsync(arquivoStream);

            // The files count as identical only when their SHA-256 digests match byte for byte.
            return hashOriginal.AsSpan().SequenceEqual(hashArquivo);
        }
    }
}
