/*
 * Two Meta diagnostic actions and two company-image uploads share one controller. StatusContaMeta
 * reads a phone number's account fields and can also look up one message template by WABA ID.
 * TestarTemplateMeta sends that template to a test number and records the send.
 * SalvarImagemEmpresa and SalvarLogotipoEmpresa store an uploaded file under wwwroot/images with
 * the company name as a prefix, then write that file name into the company's row in the empresas
 * table. The private helpers at the end flatten JSON fields to one line and reduce an upload name
 * to a bare image file name.
 */
using BIWebIA;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TelleNo.Architecture.Web.Controllers;

public partial class EmpresasController : BaseController
{

            /// <summary>
            /// Every outcome is returned as JSON, never as an HTTP error status: ok=false with erro
            /// on any failure, otherwise the number's fields plus either a template object or a
            /// templateErro message.
            /// </summary>
            [HttpPost]
            public async Task<ActionResult> StatusContaMeta([FromBody] DiagnosticoMetaInput req)
            {
                try
                {
                    // An empty string from the access check means the caller may go on. A null
                    // body is read as an empty company name rather than throwing.
                    string erroAcesso = ValidarAcessoDiagnosticoMeta(req?.empresa ?? "");
                    if (erroAcesso != "") return Json(new { ok = false, erro = erroAcesso });

                    string phoneNumberId = (req?.phoneNumberId ?? "").Trim();
                    string accessToken = (req?.accessToken ?? "").Trim();
                    if (phoneNumberId == "" || accessToken == "")
                        return Json(new { ok = false, erro = "Informe o Phone Number ID e o Access Token antes de consultar." });

                    // The API version defaults to v23.0 when blank. It is checked together with
                    // the phone number ID before anything is sent to Meta.
                    string apiVersion = string.IsNullOrWhiteSpace(req?.apiVersion) ? "v23.0" : req.apiVersion.Trim();
                    string erroFormatoMeta = ValidarFormatoMeta(apiVersion, phoneNumberId);
                    if (erroFormatoMeta != "") return Json(new { ok = false, erro = erroFormatoMeta });

                    var resultado = await TelleNo.Services.MetaWhatsService.ConsultarNumeroAsync(apiVersion, phoneNumberId, accessToken);
                    if (!resultado.Ok)
                    {
                        // The failure is logged against the requesting company before the
                        // service's own error text is passed back to the client.
                        grava_log_whats("[Meta][Diagnostico] falha ao consultar número", resultado.Erro, req?.empresa ?? "", "", "");
                        return Json(new { ok = false, erro = resultado.Erro });
                    }

                    // If Conteudo is not valid JSON, Parse throws and the outer catch returns
                    // "Erro ao consultar status". If the root is valid JSON but not an object,
                    // raizValida makes every root field come back as "".
                    using var doc = JsonDocument.Parse(resultado.Conteudo);
                    var raiz = doc.RootElement;
                    bool raizValida = raiz.ValueKind == JsonValueKind.Object;

                    string throughputLevel = "";
                    // The throughput level sits one level deep, so each step is kind-checked. If
                    // throughput is not an object, or level is not a string, the field stays "".
                    if (raizValida && raiz.TryGetProperty("throughput", out var tp) && tp.ValueKind == JsonValueKind.Object
                        && tp.TryGetProperty("level", out var tpLevel) && tpLevel.ValueKind == JsonValueKind.String)
                        throughputLevel = tpLevel.GetString() ?? "";

                    object? templateStatus = null;
                    string templateErro = "";
                    string wabaId = (req?.wabaId ?? "").Trim();
                    string templateNome = string.IsNullOrWhiteSpace(req?.templateNome) ? "biweb_alerta" : req.templateNome.Trim();
                    // The template check is optional. A missing or non-numeric WABA ID only fills
                    // templateErro, and the number's status is still returned with ok=true.
                    if (wabaId == "")
                    {
                        templateErro = "Informe o WABA ID para conferir a situação do template.";
                    }
                    else if (!Regex.IsMatch(wabaId, "^\\d+$"))
                    {
                        templateErro = "WABA ID inválido (apenas números).";
                    }
                    else
                    {
                        // This inner try keeps a template-lookup exception from failing the whole
                        // response. It is logged, and only templateErro reports it.
                        try
                        {
                            var resTemplates = await TelleNo.Services.MetaWhatsService.ConsultarTemplatesAsync(apiVersion, wabaId, accessToken, templateNome);
                            if (!resTemplates.Ok)
                            {
                                templateErro = resTemplates.Erro;
                            }
                            else
                            {
                                using var docT = JsonDocument.Parse(resTemplates.Conteudo);
                                if (docT.RootElement.ValueKind == JsonValueKind.Object && docT.RootElement.TryGetProperty("data", out var dataArr) && dataArr.ValueKind == JsonValueKind.Array)
                                {
                                    // Meta may return several templates. The first entry whose
                                    // name equals templateNome, ignoring case, is used and the
                                    // loop stops, so later duplicates are ignored.
                                    foreach (var t in dataArr.EnumerateArray())
                                    {
                                        if (t.ValueKind != JsonValueKind.Object) continue;
                                        string nome = t.TryGetProperty("name", out var np) && np.ValueKind == JsonValueKind.String ? (np.GetString() ?? "") : "";
                                        if (!string.Equals(nome, templateNome, StringComparison.OrdinalIgnoreCase)) continue;
                                        string qualidade = "";
                                        // The quality score is nested as quality_score.score. Any
                                        // other shape leaves qualidade as "".
                                        if (t.TryGetProperty("quality_score", out var qsn) && qsn.ValueKind == JsonValueKind.Object && qsn.TryGetProperty("score", out var qs) && qs.ValueKind == JsonValueKind.String)
                                            qualidade = qs.GetString() ?? "";
                                        templateStatus = new
                                        {
                                            nome,
                                            status = CampoJsonUnicoLinha("status", t),
                                            categoria = CampoJsonUnicoLinha("category", t),
                                            idioma = CampoJsonUnicoLinha("language", t),
                                            qualidade,
                                            motivoRejeicao = CampoJsonUnicoLinha("rejected_reason", t)
                                        };
                                        break;
                                    }
                                }
                                // This covers both a data array with no matching name and a reply
                                // with no data array at all.
                                if (templateStatus == null)
                                    templateErro = $"Template '{templateNome}' não encontrado nesta conta (WABA).";
                            }
                        }
                        catch (Exception exTpl)
                        {
                            grava_log("StatusContaMeta (template)", exTpl.Message, "", 0);
                            templateErro = "Não foi possível consultar a situação do template.";
                        }
                    }

                    // Each field comes from the root object through CampoRaizLinha. A field Meta
                    // did not send appears as "" rather than being left out, so the client always
                    // sees the same keys.
                    var objRetorno = new
                    {
                        ok = true,
                        numeroExibicao = CampoRaizLinha("display_phone_number", raiz, raizValida),
                        nomeVerificado = CampoRaizLinha("verified_name", raiz, raizValida),
                        qualidade = CampoRaizLinha("quality_rating", raiz, raizValida),
                        statusNumero = CampoRaizLinha("status", raiz, raizValida),
                        verificacao = CampoRaizLinha("code_verification_status", raiz, raizValida),
                        nomeStatus = CampoRaizLinha("name_status", raiz, raizValida),
                        limiteMensagens = CampoRaizLinha("messaging_limit_tier", raiz, raizValida),
                        plataforma = CampoRaizLinha("platform_type", raiz, raizValida),
                        nivelTrafego = throughputLevel,
                        template = templateStatus,
                        templateErro = templateErro
                    };

                    return Json(objRetorno);
                }
                catch (Exception e)
                {
                    grava_log("StatusContaMeta", e.Message, "", 0);
                    return Json(new { ok = false, erro = "Erro ao consultar status: " + e.Message });
                }
            }

            /// <summary>
            /// Sends the configured template to a test number and reports the result as JSON.
            /// Access, credentials, phone number and Meta format are each checked before any send
            /// is attempted.
            /// </summary>
            [HttpPost]
            public async Task<ActionResult> TestarTemplateMeta([FromBody] DiagnosticoMetaInput req)
            {
                try
                {
                    string empresa = req?.empresa ?? "";
                    string erroAcesso = ValidarAcessoDiagnosticoMeta(empresa);
                    if (erroAcesso != "") return Json(new { ok = false, erro = erroAcesso });

                    string phoneNumberId = (req?.phoneNumberId ?? "").Trim();
                    string accessToken = (req?.accessToken ?? "").Trim();
                    if (phoneNumberId == "" || accessToken == "")
                        return Json(new { ok = false, erro = "Informe o Phone Number ID e o Access Token antes de testar." });

                    // Only digits are kept. Fewer than 10 is rejected, and 10 or 11 digits get
                    // country code 55 prepended. For example, "(62) 99999-8888" becomes
                    // 62999998888 (11 digits), which becomes 5562999998888. With 12 or more digits
                    // the number is used as given.
                    string numeroTeste = new string((req?.numeroTeste ?? "").Where(char.IsDigit).ToArray());
                    if (numeroTeste.Length < 10)
                        return Json(new { ok = false, erro = "Informe o número de teste com DDD (ex: 62999998888)." });
                    if (numeroTeste.Length <= 11) numeroTeste = "55" + numeroTeste;

                    string apiVersion = string.IsNullOrWhiteSpace(req?.apiVersion) ? "v23.0" : req.apiVersion.Trim();
                    string erroFormatoMeta = ValidarFormatoMeta(apiVersion, phoneNumberId);
                    if (erroFormatoMeta != "") return Json(new { ok = false, erro = erroFormatoMeta });
                    string templateNome = string.IsNullOrWhiteSpace(req?.templateNome) ? "biweb_alerta" : req.templateNome.Trim();
                    // The template name defaults to biweb_alerta and the language to pt_BR when
                    // either is blank.
                    string templateIdioma = string.IsNullOrWhiteSpace(req?.templateIdioma) ? "pt_BR" : req.templateIdioma.Trim();

                    // The text carries the send time, formatted with InvariantCulture so the
                    // day/month/year pattern does not depend on the server's culture.
                    string conteudoTeste = "Teste de configuração do BI Web enviado em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                    var resultado = await TelleNo.Services.MetaWhatsService.EnviarTemplateAsync(apiVersion, phoneNumberId, accessToken, templateNome, templateIdioma, numeroTeste, conteudoTeste, null, false);
                    bool semVariaveis = false;
                    // Only error code 132000 triggers a second attempt, with the last argument set
                    // to true. semVariaveis is set only if that retry succeeds, and it adds the
                    // warning text to the reply.
                    if (!resultado.Ok && resultado.Codigo == 132000)
                    {
                        grava_log_whats("[Meta][Teste] template sem variáveis - reenviando sem parâmetro", templateNome, numeroTeste, "", "");
                        resultado = await TelleNo.Services.MetaWhatsService.EnviarTemplateAsync(apiVersion, phoneNumberId, accessToken, templateNome, templateIdioma, numeroTeste, conteudoTeste, null, true);
                        semVariaveis = resultado.Ok;
                    }
                    if (!resultado.Ok)
                    {
                        grava_log_whats("[Meta][Teste] falha no envio do template", resultado.Erro, numeroTeste, "", "");
                        return Json(new { ok = false, erro = resultado.Erro });
                    }

                    grava_log_whats("[Meta][Teste] template enviado", "empresa=" + empresa + " template=" + templateNome, numeroTeste, "", "");
                    try
                    {
                        // A blank company is recorded as "(geral)". Any exception while recording
                        // is swallowed, so once the send has succeeded the reply stays ok=true
                        // even if the record is not stored.
                        TelleNo.Services.MetaStatusStore.RegistrarEnvioDeResposta(fconexaowhats(), resultado.Conteudo, empresa == "" ? "(geral)" : empresa, numeroTeste, "teste", "template", conteudoTeste, (a, b, c) => grava_log_whats(a, b, c, "", ""));
                    }
                    catch { }

                    // The warning is appended only when the template went out through the retry
                    // path.
                    string complemento = semVariaveis
                        ? " Atenção: '" + templateNome + "' é um template de texto fixo (sem variáveis) e foi enviado sem o conteúdo do alerta. Serve para validar a integração, mas NÃO pode ser usado nos alertas — para isso o template precisa ter exatamente um parâmetro {{1}}."
                        : "";
                    return Json(new { ok = true, msg = "Template '" + templateNome + "' enviado para " + numeroTeste + ". Acompanhe a entrega em \"Recibos de envio\"." + complemento });
                }
                catch (Exception e)
                {
                    grava_log("TestarTemplateMeta", e.Message, "", 0);
                    return Json(new { ok = false, erro = "Erro ao enviar teste: " + e.Message });
                }
            }
    /// <summary>
    /// Saves the first uploaded file as the company's image. The company name comes from the
    /// URL-decoded empresa query value.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> SalvarImagemEmpresa()
    {
        try
        {
            // With no file in the form, Files[0] throws, and the catch returns ok=false with no
            // message.
            IFormFile imagem = Request.Form.Files[0];
            List<string> arquivos = new List<string>();
            String lempresa = System.Web.HttpUtility.UrlDecode(Request.Query["empresa"]);
            // The pattern matches any character outside A–Z, a–z and 0–9, so a single accent,
            // space or symbol rejects the name. The name is later pasted directly into the SQL
            // text.
            Regex r = new Regex(@"[^a-zA-Z0-9]");
            if (r.IsMatch(lempresa))
            {
                return Json(new { ok = false, erro = "Nome da empresa somente pode conter letras e numeros, sem acentos ou espaços!" });
            }
            ContextManager.SetValue("lempresa", lempresa);
            if (!Directory.Exists(mpathr() + "/wwwroot/images/"))
            {
                CreateDirectory1(mpath("") + "/images/");
            }

            // Only the bare name of an allowed image type is kept, then prefixed with the company.
            // For example, company Loja1 uploading logo.png is stored as Loja1_logo.png, and a
            // file with the same name overwrites the earlier one.
            string nomeArquivo = NomeArquivoImagem(imagem.FileName);
            if (nomeArquivo == "")
            {
                return Json(new { ok = false, erro = traduz("Nome de arquivo inválido") });
            }
            nomeArquivo = lempresa + "_" + nomeArquivo;
            string caminho = mpathr() + "/wwwroot/images/" + nomeArquivo;
            arquivos.Add(caminho);
            // Here the file is written before the table is touched, so a failed upload leaves the
            // row unchanged.
            string retorno = sobe(caminho, imagem).Result;
            if (retorno != "")
            {
                return Json(new { ok = false, erro = traduz("Erro ao subir imagem: " + retorno) });

            }
            // The insert's result is overwritten by the update's result, so an insert that fails,
            // for example because the row already exists, does not stop the update.
            string ssql = "Insert into empresas (empresa) values ('" + lempresa + "')";
            retorno = rodascalar(ssql, fconexaoemp(), "sqlite");
            ssql = "Update empresas set imagemempresa='" + nomeArquivo.Replace("'", "''") + "' where empresa='" + lempresa + "'";
            retorno = rodascalar(ssql, fconexaoemp(), "sqlite");
            // Success depends only on the update returning an empty string. Any other text is
            // shown as an upload error.
            if (retorno == "")
            {
                return Ok(new { ok = true });
            }
            return Json(new { ok = false, erro = traduz("Erro ao subir imagem: " + retorno) });

        }
        catch (Exception)
        {

            return Json(new { ok = false });

        }
    }

    //subir logotipo
    [HttpPost]
    public async Task<IActionResult> SalvarLogotipoEmpresa()
    {
        // Same flow as SalvarImagemEmpresa, but it fills logotipoempresa. Its catch returns the
        // exception message, not a bare ok=false.
        try
        {
            IFormFile imagem = Request.Form.Files[0];
            List<string> arquivos = new List<string>();
            String lempresa = System.Web.HttpUtility.UrlDecode(Request.Query["empresa"]);
            Regex r = new Regex(@"[^a-zA-Z0-9]");
            if (r.IsMatch(lempresa))
            {
                return Json(new { ok = false, erro = "Nome da empresa somente pode conter letras e numeros, sem acentos ou espaços!" });
            }
            ContextManager.SetValue("lempresa", lempresa);
            if (!Directory.Exists(mpathr() + "/wwwroot/images/"))
            {
                CreateDirectory1(mpath("") + @"/images\");
            }

            string nomeArquivo = NomeArquivoImagem(imagem.FileName);
            if (nomeArquivo == "")
            {
                return Json(new { ok = false, erro = traduz("Nome de arquivo inválido") });
            }
            nomeArquivo = lempresa + "_" + nomeArquivo;
            string caminho = mpathr() + "/wwwroot/images/" + nomeArquivo;
            arquivos.Add(caminho);
            // Unlike the image route, the row is inserted and updated before the file is uploaded.
            // An upload error is checked first, and the update result is checked after it.
            string ssql = "Insert into empresas (empresa) values ('" + lempresa + "')";
            string retorno = rodascalar(ssql, fconexaoemp(), "sqlite");
            ssql = "Update empresas set logotipoempresa='" + nomeArquivo.Replace("'", "''") + "' where empresa='" + lempresa + "'";
            retorno = rodascalar(ssql, fconexaoemp(), "sqlite");

            string retornoUpload = sobe(caminho, imagem).Result;
            if (retornoUpload != "")
            {
                return Json(new { ok = false, erro = traduz("Erro ao subir imagem: " + retornoUpload) });

            }
            if (retorno == "")
            {
                return Ok(new { ok = true });
            }
            return Json(new { ok = false, erro = traduz("Erro ao subir imagem: " + retorno) });

        }
        catch (Exception e)
        {
            return Json(new { ok = false, erro = e.Message });


        }
    }

    /// <summary>
    /// A string property of a JSON object as one line (line breaks become spaces); "" when it is
    /// missing or not a string.
    /// </summary>
    private static string CampoJsonUnicoLinha(string nome, JsonElement objeto)
    {
        // The result is "" for a non-object element or a missing property. Numbers and true/false
        // come back as their raw JSON text, for example 1000 or true. Objects, arrays and null
        // come back as "".
        if (objeto.ValueKind != JsonValueKind.Object || !objeto.TryGetProperty(nome, out var valor)) return "";
        string texto = valor.ValueKind == JsonValueKind.String ? (valor.GetString() ?? "")
            : valor.ValueKind == JsonValueKind.Number || valor.ValueKind == JsonValueKind.True || valor.ValueKind == JsonValueKind.False ? valor.GetRawText() : "";
        // Each run of line breaks, together with the whitespace around it, becomes one space. For
        // example, "Motivo \r\n  detalhado" becomes "Motivo detalhado", and the result is trimmed.
        return Regex.Replace(texto, "\\s*[\\r\\n]+\\s*", " ").Trim();
    }

    /// <summary>
    /// CampoJsonUnicoLinha on the root of Meta's answer, only when that root is an object.
    /// </summary>
    private static string CampoRaizLinha(string nome, JsonElement raiz, bool raizValida)
    {
        return raizValida ? CampoJsonUnicoLinha(nome, raiz) : "";
    }

    /// <summary>
    /// Returns the upload's bare file name, keeping its original case, when the extension is an
    /// accepted image type; otherwise it returns "".
    /// </summary>
    private static string NomeArquivoImagem(string nome)
    {
        // Backslashes are turned into forward slashes first, so a client path such as
        // C:\fotos\Logo.PNG reduces to Logo.PNG on any host OS. A null name becomes "".
        string n = Path.GetFileName((nome ?? "").Replace('\\', '/'));
        // "." and ".." are refused because they would name a directory, not a file, once joined to
        // the images path.
        if (n == "." || n == "..") return "";
        string ext = Path.GetExtension(n).ToLowerInvariant();
        // The extension is compared in lower case, so Logo.PNG passes as .png. A name with no
        // extension, or any type outside these six, returns "".
        return new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" }.Contains(ext) ? n : "";
    }
}
