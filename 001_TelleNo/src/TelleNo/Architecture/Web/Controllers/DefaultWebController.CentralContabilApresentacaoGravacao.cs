using TelleNo.Architecture.Web.Controllers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        [HttpPost]
        public IActionResult SalvarApresentacaoCentralContabil([FromBody] CentralContabilApresentacaoRequest request)
        {
            // The null-conditional makes a missing body take this same BadRequest path, and the
            // short-circuit means `request` is non-null below.
            if (string.IsNullOrWhiteSpace(request?.DocId))
            {
                return BadRequest("Documento inválido.");
            }

            // A null prompt becomes empty and is trimmed before the limit check, so the
            // 8000-character cap counts trimmed text. An empty prompt is accepted and clears the
            // stored instructions.
            var prompt = (request.Prompt ?? "").Trim();
            if (prompt.Length > 8000)
            {
                return BadRequest("As instruções devem ter no máximo 8.000 caracteres.");
            }

            // The lock covers the whole read-modify-write of the record list, which
            // `SalvarRegistros` writes back as a whole. Without it, two concurrent saves could
            // each write their own copy and drop the other's change.
            lock (PdfAnalysisStoreLock)
            {
                var registros = LerRegistros();
                var registro = registros.FirstOrDefault(r => r.Id == request.DocId);
                var acesso = AcessoCentralContabil(registro, Session("login"));
                if (registro == null || acesso == null)
                {
                    return NotFound("Documento não encontrado.");
                }

                // Only the record's owner, compared case-insensitively, or a user for whom
                // `OperadorCentralContabil` is true may change the prompt. Holding some access
                // from `AcessoCentralContabil` is not enough.
                if (!string.Equals(registro.Usuario, Session("login"), StringComparison.OrdinalIgnoreCase) &&
                    !OperadorCentralContabil(Session("login")))
                {
                    return StatusCode(403, "Somente o proprietário pode alterar as instruções da apresentação.");
                }

                registro.PromptApresentacao = prompt;
                SalvarRegistros(registros);
            }

            return Ok(new { success = true, prompt });
        }

        [HttpPost]
        [RequestSizeLimit(47185920L)]
        public async Task<IActionResult> SalvarArquivosApresentacaoCentralContabil(
            [FromForm] string docId,
            [FromForm] IFormFile? arquivoComplementar,
            [FromForm] IFormFile? modeloPdf)
        {
            if (string.IsNullOrWhiteSpace(docId))
            {
                return BadRequest("Documento inválido.");
            }

            // This first permission check runs outside the lock so that a refused caller is turned
            // away before any file is written. The record is looked up again under the lock
            // further down.
            var registro = LerRegistros().FirstOrDefault(r => r.Id == docId);
            if (registro == null ||
                (!string.Equals(registro.Usuario, Session("login"), StringComparison.OrdinalIgnoreCase) &&
                 !OperadorCentralContabil(Session("login"))))
            {
                return StatusCode(403, "Somente o proprietário pode alterar os arquivos da apresentação.");
            }

            var uploadDir = Path.Combine(mpath(""), "upload");
            Directory.CreateDirectory(uploadDir);

            string complementarFisico = "";
            string complementarNome = "";
            // A zero-length upload is treated like no upload, so the stored complementary file
            // stays as it was.
            if (arquivoComplementar != null && arquivoComplementar.Length > 0)
            {
                // 20 × 1024 × 1024 = 20,971,520 bytes. The request limit above, 47,185,920 bytes
                // (45 MB), must hold both files together with the form.
                if (arquivoComplementar.Length > 20L * 1024L * 1024L)
                {
                    return BadRequest("O arquivo complementar pode ter no máximo 20 MB.");
                }

                var extensoesPermitidas = new[] { ".pdf", ".docx", ".xlsx", ".xls", ".csv", ".txt" };
                // The extension is lowercased, so "RELATORIO.PDF" passes as ".pdf". A name with no
                // extension gives "" and is rejected.
                var extensao = Path.GetExtension(arquivoComplementar.FileName).ToLowerInvariant();
                if (!extensoesPermitidas.Contains(extensao))
                {
                    return BadRequest("Formato inválido para o arquivo complementar.");
                }

                // The stored name is built from a GUID plus the checked extension, so the client's
                // name never decides the path. `Path.GetFileName` keeps only its last segment for
                // display, and `CreateNew` throws rather than overwrite an existing file.
                complementarFisico = "central_apresentacao_info_" + Guid.NewGuid().ToString("N") + extensao;
                complementarNome = Path.GetFileName(arquivoComplementar.FileName);
                await using (var destino = new FileStream(Path.Combine(uploadDir, complementarFisico), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    await arquivoComplementar.CopyToAsync(destino);
                }
            }

            string modeloFisico = "";
            string modeloNome = "";
            string htmlFisico = "";
            string cssFisico = "";
            if (modeloPdf != null && modeloPdf.Length > 0)
            {
                // The templates are generated before the model is saved, so a PDF that fails to
                // parse throws here and no model, HTML or CSS file is written.
                var (htmlTemplate, cssTemplate) = await GerarTemplatesApresentacaoDoPdf(modeloPdf);
                // One suffix is shared by the PDF, HTML and CSS names so the three stored files
                // can be matched to each other.
                var sufixo = Guid.NewGuid().ToString("N");
                modeloFisico = "central_apresentacao_modelo_" + sufixo + ".pdf";
                htmlFisico = "central_apresentacao_template_" + sufixo + ".html";
                cssFisico = "central_apresentacao_template_" + sufixo + ".css";
                modeloNome = Path.GetFileName(modeloPdf.FileName);
                await using (var destino = new FileStream(Path.Combine(uploadDir, modeloFisico), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    await modeloPdf.CopyToAsync(destino);
                }

                // `UTF8Encoding(true)` writes a byte-order mark. `ReadAllText` in the template
                // endpoint detects and skips it when reading.
                await System.IO.File.WriteAllTextAsync(Path.Combine(uploadDir, htmlFisico), htmlTemplate, new UTF8Encoding(true));
                await System.IO.File.WriteAllTextAsync(Path.Combine(uploadDir, cssFisico), cssTemplate, new UTF8Encoding(true));
            }

            lock (PdfAnalysisStoreLock)
            {
                var registros = LerRegistros();
                // The lookup is repeated with the permission test built into the filter, so a
                // record that vanished or changed owner since the first check yields NotFound.
                registro = registros.FirstOrDefault(r => r.Id == docId &&
                    (string.Equals(r.Usuario, Session("login"), StringComparison.OrdinalIgnoreCase) ||
                     OperadorCentralContabil(Session("login"))));
                if (registro == null)
                {
                    return NotFound("Documento não encontrado.");
                }

                // Fields change only when a new file was stored in this request. A request that
                // sends neither file just rewrites the list unchanged.
                if (!string.IsNullOrWhiteSpace(complementarFisico))
                {
                    registro.ArquivoComplementarApresentacao = complementarFisico;
                    registro.NomeArquivoComplementarApresentacao = complementarNome;
                }

                if (!string.IsNullOrWhiteSpace(modeloFisico))
                {
                    registro.ModeloPdfApresentacao = modeloFisico;
                    registro.NomeModeloPdfApresentacao = modeloNome;
                    registro.TemplateHtmlApresentacao = htmlFisico;
                    registro.TemplateCssApresentacao = cssFisico;
                }
                SalvarRegistros(registros);
            }

            // The reply describes the record after the merge, so it returns the earlier names when
            // nothing new was uploaded. `template` is true only when both the HTML and the CSS
            // names are set.
            return Ok(new
            {
                success = true,
                complementar = registro.NomeArquivoComplementarApresentacao ?? "",
                modelo = registro.NomeModeloPdfApresentacao ?? "",
                template = !string.IsNullOrWhiteSpace(registro.TemplateHtmlApresentacao) &&
                           !string.IsNullOrWhiteSpace(registro.TemplateCssApresentacao)
            });
        }

        [HttpPost]
        public IActionResult SalvarResultadoApresentacaoCentralContabil([FromBody] CentralContabilResultadoApresentacaoRequest request)
        {
            if (string.IsNullOrWhiteSpace(request?.DocId) || string.IsNullOrWhiteSpace(request.Resultado))
            {
                return BadRequest("Apresentação inválida.");
            }

            try
            {
                // The parse only validates the JSON. The original string is what gets stored, not
                // a reformatted copy.
                JObject.Parse(request.Resultado);
            }
            catch
            {
                return BadRequest("O resultado da apresentação não é um JSON válido.");
            }

            lock (PdfAnalysisStoreLock)
            {
                var registros = LerRegistros();
                var registro = registros.FirstOrDefault(r => r.Id == request.DocId);
                var acesso = AcessoCentralContabil(registro, Session("login"));
                // Saving a result requires the `GerarApresentacao` flag from
                // `AcessoCentralContabil`, a different rule from the owner-or-operator check used
                // for the prompt and the files.
                if (registro == null || acesso == null || !acesso.GerarApresentacao)
                {
                    return StatusCode(403, "Sem permissão para salvar a apresentação.");
                }

                registro.ResultadoApresentacao = request.Resultado;
                registro.DataHoraApresentacao = DateTime.Now;
                // This runs before `SalvarRegistros`, so whatever it changes on the record is
                // persisted in the same write.
                MarcarCentralContabilComoRascunho(registro);
                SalvarRegistros(registros);
            }

            // The timestamp is read again here, so it can differ slightly from the stored
            // `DataHoraApresentacao`. The format is day/month/year.
            return Ok(new { success = true, atualizadoEm = DateTime.Now.ToString("dd/MM/yyyy HH:mm") });
        }

        [HttpGet]
        public IActionResult TemplateApresentacaoCentralContabil(string docId, string tipo)
        {
            var registro = LerRegistros().FirstOrDefault(r => r.Id == docId);
            var acesso = AcessoCentralContabil(registro, Session("login"));
            if (registro == null || acesso == null || !acesso.VerApresentacao)
            {
                return StatusCode(403);
            }

            // Any `tipo` other than "html", compared case-insensitively and including null, serves
            // the CSS template.
            var nome = string.Equals(tipo, "html", StringComparison.OrdinalIgnoreCase)
                ? registro.TemplateHtmlApresentacao
                : registro.TemplateCssApresentacao;
            // `Path.GetFileName` keeps only the last segment, so a stored name cannot point
            // outside the upload folder. A null name becomes "", which is caught by the whitespace
            // test.
            var caminho = Path.Combine(mpath(""), "upload", Path.GetFileName(nome ?? ""));
            if (string.IsNullOrWhiteSpace(nome) || !System.IO.File.Exists(caminho))
            {
                return NotFound();
            }

            // The whole file is read into memory, and the content type follows the same `tipo`
            // test as the name choice.
            return Content(
                System.IO.File.ReadAllText(caminho, Encoding.UTF8),
                string.Equals(tipo, "html", StringComparison.OrdinalIgnoreCase) ? "text/html" : "text/css",
                Encoding.UTF8);
        }
    
        /// <summary>
        /// Builds the HTML and CSS templates of a presentation from its PDF model: one section per
        /// page of the model, with the page's lines as paragraphs (the model's text layout), and a
        /// page style sheet. A PDF without text gives one empty section.
        /// </summary>
        private static async Task<(string html, string css)> GerarTemplatesApresentacaoDoPdf(IFormFile modeloPdf)
        {
            // The upload is copied to a uniquely named temporary file because the PDF is opened by
            // path. The finally block removes the file whether parsing succeeds or throws.
            var temporario = Path.Combine(Path.GetTempPath(), "modelo_" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                await using (var destino = new FileStream(temporario, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    await modeloPdf.CopyToAsync(destino);
                }
                var paginas = new System.Collections.Generic.List<string>();
                using (var documento = UglyToad.PdfPig.PdfDocument.Open(temporario))
                {
                    // Each page's text is split into lines, each line is trimmed and blank lines
                    // are dropped before rejoining with "\n". For example, "  Ativo \n\n Passivo"
                    // becomes "Ativo\nPassivo".
                    foreach (var pagina in documento.GetPages())
                        paginas.Add(string.Join("\n", UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(pagina).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)));
                }
                if (paginas.Count == 0) paginas.Add("");
                var html = new StringBuilder();
                html.AppendLine("<div class=\"apresentacao\">");
                for (var i = 0; i < paginas.Count; i++)
                {
                    // `data-pagina` is 1-based, so the first PDF page gives data-pagina="1".
                    html.AppendLine("  <section class=\"pagina\" data-pagina=\"" + (i + 1) + "\">");
                    // The length filter makes an empty page, such as the one added for a PDF
                    // without text, produce a section with no paragraphs.
                    foreach (var linha in paginas[i].Split('\n').Where(l => l.Length > 0))
                        html.AppendLine("    <p>" + System.Net.WebUtility.HtmlEncode(linha) + "</p>");
                    html.AppendLine("  </section>");
                }
                html.AppendLine("</div>");
                // The style sheet is fixed and does not depend on the PDF. Each section is a 297
                // mm by 210 mm (landscape A4) sheet with a page break after it when printed.
                var css = ".apresentacao{font-family:Aptos,Arial,sans-serif;color:#26384B}\n" +
                          ".apresentacao .pagina{width:297mm;min-height:210mm;padding:16mm;box-sizing:border-box;page-break-after:always}\n" +
                          ".apresentacao .pagina p{margin:0 0 6px 0}\n";
                return (html.ToString(), css);
            }
            finally
            {
                if (System.IO.File.Exists(temporario)) System.IO.File.Delete(temporario);
            }
        }
}
}
