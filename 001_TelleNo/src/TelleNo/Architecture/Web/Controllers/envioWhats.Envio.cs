/*
 * Sends one outgoing message, for one company (`lempresa`), to each entry of a comma-separated
 * recipient list. Entries that TelegramStore recognizes as Telegram addresses go through
 * TelegramDelivery. The rest are treated as phone numbers and sent through one of three WhatsApp
 * HTTP integrations, chosen by a type string ("ZAPI", "Meta" or "UazAPI"). Settings come from
 * config.ini and are then overridden by the company's row in the `empresas` table. A message
 * containing ".png" is sent as a chart image instead: EnviarImagemWhatsApp loads its own settings
 * through ObterConfiguracaoEnvioWhats, and CaminhoGraficoTemp confines the image file to
 * wwwroot/temp. The result is "" when every recipient succeeds; otherwise it is the error text of
 * the first recipient that fails, and the remaining recipients are not attempted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using TelleNo.Architecture;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using DevExpress.AspNetCore.Reporting.QueryBuilder.Native.Services;
using System.Web;
using System.Text.RegularExpressions;
using System.Reflection.Metadata.Ecma335;
using System.Text;
using Microsoft.AspNetCore.Routing;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class envioWhats : BaseController
    {
        /// <summary>
        /// When `ispostman` is true, messages are prepared, configuration is read and logs are
        /// written, but nothing is posted. Recipients handled before a failure have already been
        /// sent; the method only reports the first error and does not roll anything back.
        /// </summary>
        public async Task<string> enviawhats(string whatsapp, string message, string whatsAppApiUrlBase, bool ispostman, string whatsappInstanciaKey, string token, string sessao, string lempresa, string base64Pdf = "")
        {
            // The chart conversion runs only for real sends, while normalization runs in both
            // modes. Both run before the ".png" check below, so that check sees the transformed
            // text.
            if (!ispostman)
            {
                message = ConverterGraficosParaWhatsApp(message);
            }
            message = NormalizarTextoWhatsApp(message);

            // Entries are split on commas and empty ones are dropped, so "a,,b" gives two entries.
            // An entry counts as Telegram only if its trimmed form starts with "telegram:",
            // compared case-insensitively. Such an entry is expanded by Recipients into zero or
            // more addresses. Other entries pass through untrimmed. ToArray builds the whole list
            // before the loop starts.
            var destinatarios = whatsapp
                .Split(",", StringSplitOptions.RemoveEmptyEntries)
                .SelectMany(d =>
                {
                    if (!d.Trim().StartsWith("telegram:", StringComparison.OrdinalIgnoreCase))
                    {
                        return new[] { d };
                    }
                    var delivery = new TelleNo.Services.TelegramDelivery(this);
                    return delivery.Recipients(lempresa, d.Trim());
                })
                .ToArray();

            foreach (var destino in destinatarios)
            {
                // The `whatsapp` parameter is reused to hold the current recipient and is
                // rewritten in place by the formatting steps below.
                whatsapp = destino;
                // Recognized Telegram addresses bypass every WhatsApp step. In postman mode they
                // are skipped without sending. A Telegram send error ends the whole method
                // immediately.
                if (TelleNo.Services.TelegramStore.TryAddress(whatsapp, out _, out _))
                {
                    if (!ispostman)
                    {
                        var telegramError = await new TelleNo.Services.TelegramDelivery(this).Send(whatsapp, message, lempresa, base64Pdf, null);
                        if (!string.IsNullOrEmpty(telegramError)) return telegramError;
                    }
                    continue;
                }

                // Only parentheses, hyphens and spaces are removed. For example, "(11) 98765-4321"
                // becomes "11987654321". Any other character, such as "+" or ".", stays in the
                // number.
                whatsapp = whatsapp.Replace("(", "").Replace(")", "").Replace("-", "").Replace(" ", "");

                // This sets a static, process-wide property on ServicePointManager, and it is set
                // again on every iteration.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                string telefone_pais = "";
                // Numbers of 11 characters or fewer get the "55" prefix. "11987654321" (11
                // characters) is sent as "5511987654321", while an already prefixed
                // "5511987654321" (13 characters) is left as is. A number that became empty after
                // stripping also gets the prefix.
                if (whatsapp.Length <= 11) { telefone_pais = "55"; }

                // If ".png" appears anywhere in the message (case-insensitive), the recipient gets
                // only the image with a caption. No text message is sent to them in this
                // iteration.
                if (message.Contains(".png", StringComparison.OrdinalIgnoreCase))
                {
                    // "\r\n" is listed first so that a CRLF counts as a single line break.
                    // Splitting with StringSplitOptions.None always returns at least one element,
                    // so index 0 exists.
                    var partesMensagem = message.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    var imagem = partesMensagem[0];

                    // The pattern takes the src of an img tag on the first line and accepts
                    // double-quoted, single-quoted or unquoted values. For example, `<img
                    // src='/temp/g1.png'>` gives "/temp/g1.png".
                    var imageMatch = Regex.Match(
                        imagem,
                        "<img\\b[^>]*\\bsrc\\s*=\\s*(?:\"(?<src>[^\"]+)\"|\'(?<src>[^\']+)\'|(?<src>[^\\s>]+))",
                        RegexOptions.IgnoreCase
                    );

                    if (imageMatch.Success)
                    {
                        // If no img tag matched, the whole first line is used as the path. A
                        // "/temp/..." web path is mapped onto disk, so "/temp/g1.png" becomes
                        // mpathr()/wwwroot/temp/g1.png. Any other path is kept as written.
                        imagem = imageMatch.Groups["src"].Value.Replace("\\", "/");
                        if (imagem.StartsWith("/temp/", StringComparison.OrdinalIgnoreCase))
                        {
                            imagem = Path.Combine(mpathr(), "wwwroot", imagem.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
                        }
                    }

                    // Leftover quotes and line-break characters are removed from the path before
                    // it is validated and read.
                    imagem = imagem.Trim().Replace("\r", "").Replace("\n", "").Replace("\"", "");

                    try
                    {
                        // The image file is read in postman mode as well. A path outside
                        // wwwroot/temp makes CaminhoGraficoTemp throw, and the catch below turns
                        // that into the returned error.
                        var bytesImagem = await System.IO.File.ReadAllBytesAsync(CaminhoGraficoTemp(imagem));
                        // The caption is every line after the first, joined with
                        // Environment.NewLine and trimmed. The original break style is therefore
                        // replaced by the platform's newline.
                        var legendaImagem = string.Join(
                            Environment.NewLine,
                            partesMensagem.Skip(1)
                        ).Trim();

                        if (string.IsNullOrWhiteSpace(legendaImagem))
                        {
                            legendaImagem = "📊 Gráfico gerado pelo MyBI.";
                        }

                        // The caption is capped at 1000 characters: a 1500-character caption keeps
                        // only its first 1000.
                        if (legendaImagem.Length > 1000)
                        {
                            legendaImagem = legendaImagem.Substring(0, 1000);
                        }

                        // In postman mode the result is "", which counts as success, so the log
                        // line below is still written.
                        var resultadoImagem = ispostman ? "" : await EnviarImagemWhatsApp(telefone_pais + whatsapp, bytesImagem, legendaImagem, lempresa);
                        if (!string.IsNullOrWhiteSpace(resultadoImagem))
                        {
                            return resultadoImagem;
                        }

                        grava_log_whats("Gráfico enviado pelo WhatsApp", lempresa, imagem, "", "");
                    }
                    catch (Exception e)
                    {
                        // This catch covers path validation, the file read and the send itself.
                        // Any of these failures stops processing of all remaining recipients.
                        grava_log_whats("Erro ao preparar gráfico para WhatsApp", e.ToString(), imagem, "", "");
                        return "Erro ao enviar o gráfico pelo WhatsApp: " + e.Message;
                    }
                    // In postman mode the chart is parsed and logged but not posted.
                    continue;
                }

                // Buscar configuração específica da empresa ou usar padrão
                string tipoIntegracao = "";
                string zapiUrl = "", zapiInstanceId = "", zapiInstanceToken = "", zapiClientToken = "";
                // "v23.0" is used only when neither config.ini nor the company row provides a Meta
                // API version.
                string metaPhoneNumberId = "", metaAccessToken = "", metaApiVersion = "v23.0";
                string uazapiUrl = "", uazapiInstanceToken = "";

                // Valores padrão do config.ini
                zapiUrl = snull(cread(mpathr() + "\\config.ini", "zapiUrl", "", 0));
                zapiClientToken = snull(cread(mpathr() + "\\config.ini", "zapiClientToken", "", 0));
                zapiInstanceId = snull(cread(mpathr() + "\\config.ini", "zapiInstanceId", "", 0));
                zapiInstanceToken = snull(cread(mpathr() + "\\config.ini", "zapiInstanceToken", "", 0));
                metaPhoneNumberId = snull(cread(mpathr() + "\\config.ini", "metaPhoneNumberId", "", 0));
                metaAccessToken = snull(cread(mpathr() + "\\config.ini", "metaAccessToken", "", 0));
                var metaApiVersionConfig = snull(cread(mpathr() + "\\config.ini", "metaApiVersion", "", 0));
                if (!string.IsNullOrEmpty(metaApiVersionConfig)) metaApiVersion = metaApiVersionConfig;
                uazapiUrl = snull(cread(mpathr() + "\\config.ini", "uazapiUrl", "", 0));
                uazapiInstanceToken = snull(cread(mpathr() + "\\config.ini", "uazapiInstanceToken", "", 0));
                // The type string is compared case-sensitively below ("ZAPI", "Meta", "UazAPI").
                // EnviarImagemWhatsApp compares the same setting case-insensitively.
                tipoIntegracao = snull(cread(mpathr() + "\\config.ini", "ddltipoIntegracaoWhatsApp", "", 0));

                try
                {
                    if (!string.IsNullOrEmpty(lempresa))
                    {
                        // Apostrophes in the company name are doubled so the value stays inside
                        // the SQL string literal.
                        var sql = "SELECT tipoIntegracaoWhatsApp, zapiUrl, zapiInstanceId, zapiInstanceToken, zapiClientToken, metaPhoneNumberId, metaAccessToken, metaApiVersion, uazapiUrl, uazapiInstanceToken FROM empresas WHERE empresa = '" + lempresa.Replace("'", "''") + "'";
                        var dt = ExecutaSQLDataTable(sql, fconexaoemp(), "sqlite", "", "", 0, null, "");
                        
                        // Only the first matching row is used.
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            // Tipo de integração da empresa
                            var tipoEmpresa = snull(dt.Rows[0]["tipoIntegracaoWhatsApp"]);
                            if (!string.IsNullOrEmpty(tipoEmpresa)) tipoIntegracao = tipoEmpresa;

                            // Z-API
                            var zapiUrlEmpresa = snull(dt.Rows[0]["zapiUrl"]);
                            // Z-API fields are overridden as a group, keyed on zapiUrl. If the
                            // company row has a URL but a blank client token, the token becomes ""
                            // even when config.ini has one, and the completeness check below then
                            // fails. ObterConfiguracaoEnvioWhats instead overrides field by field.
                            if (!string.IsNullOrEmpty(zapiUrlEmpresa))
                            {
                                zapiUrl = zapiUrlEmpresa;
                                zapiInstanceId = snull(dt.Rows[0]["zapiInstanceId"]);
                                zapiInstanceToken = snull(dt.Rows[0]["zapiInstanceToken"]);
                                zapiClientToken = snull(dt.Rows[0]["zapiClientToken"]);
                            }

                            // Meta API
                            var metaPhoneNumberIdEmpresa = snull(dt.Rows[0]["metaPhoneNumberId"]);
                            // Meta fields are keyed on metaPhoneNumberId. The access token follows
                            // as a group, but the version replaces the current value only when it
                            // is non-empty.
                            if (!string.IsNullOrEmpty(metaPhoneNumberIdEmpresa))
                            {
                                metaPhoneNumberId = metaPhoneNumberIdEmpresa;
                                metaAccessToken = snull(dt.Rows[0]["metaAccessToken"]);
                                var metaApiVersionEmpresa = snull(dt.Rows[0]["metaApiVersion"]);
                                if (!string.IsNullOrEmpty(metaApiVersionEmpresa)) metaApiVersion = metaApiVersionEmpresa;
                            }

                            // UazAPI
                            var uazapiUrlEmpresa = snull(dt.Rows[0]["uazapiUrl"]);
                            // UazAPI URL and instance token are overridden together, keyed on
                            // uazapiUrl.
                            if (!string.IsNullOrEmpty(uazapiUrlEmpresa))
                            {
                                uazapiUrl = uazapiUrlEmpresa;
                                uazapiInstanceToken = snull(dt.Rows[0]["uazapiInstanceToken"]);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A lookup failure is logged and sending continues with the config.ini values,
                    // plus any fields already assigned before the exception.
                    grava_log_whats("Erro ao obter configuração WhatsApp", lempresa, ex.Message, "", "");
                }

                // `whatsAppApiUrlBase` is only logged here and plays no part in choosing an
                // endpoint.
                grava_log("whatsurl", whatsAppApiUrlBase, "", 0);

                // This fallback runs after conversion and normalization. Text taken from the query
                // string is therefore sent exactly as received.
                if (string.IsNullOrEmpty(message) && !string.IsNullOrEmpty(Request.Query["message"]))
                {
                    message = Request.Query["message"];
                }

                // This dictionary is the Z-API request body. Meta and UazAPI build their own
                // payloads but use the same prefixed number.
                var objrespostazaap = new Dictionary<string, object>
                {
                    ["phone"] = telefone_pais + whatsapp,
                    ["message"] = message
                };

                // In postman mode the iteration ends here with no network call. Because of that,
                // incomplete or unknown integration settings are not reported in this mode.
                if (!ispostman)
                {
                    // A new client is created and disposed for every recipient, each with a
                    // one-minute timeout.
                    using (var httpClient = new HttpClient())
                    {
                        httpClient.Timeout = TimeSpan.FromMinutes(1);
                        HttpResponseMessage respostazaap;
                        if (tipoIntegracao == "ZAPI")
                        {
                            string endpoint = $"{zapiUrl}/instances/{zapiInstanceId}/token/{zapiInstanceToken}/send-text";
                            // When a PDF is supplied, the same payload gains a data URL and file
                            // name and goes to send-document instead of send-text. The same PDF is
                            // attached for every phone recipient.
                            if (!string.IsNullOrWhiteSpace(base64Pdf))
                            {
                                objrespostazaap["document"] = "data:application/pdf;base64," + base64Pdf;
                                objrespostazaap["fileName"] = "analise.pdf";
                                endpoint = $"{zapiUrl}/instances/{zapiInstanceId}/token/{zapiInstanceToken}/send-document";
                            }

                            // All four Z-API values must be non-empty. The check runs after the
                            // endpoint string is built, so an incomplete setup is rejected before
                            // any request is made.
                            if (string.IsNullOrEmpty(zapiUrl) || string.IsNullOrEmpty(zapiInstanceId) || string.IsNullOrEmpty(zapiInstanceToken) || string.IsNullOrEmpty(zapiClientToken))
                            {
                                grava_log_whats("Erro Z-API - Configuração incompleta", lempresa, "", "", "");
                                return "Configuração Z-API incompleta para a empresa";
                            }

                            try
                            {
                                httpClient.DefaultRequestHeaders.Clear();
                                httpClient.DefaultRequestHeaders.Add("Client-Token", zapiClientToken);
                                
                                respostazaap = await httpClient.PostAsJsonAsync(endpoint, objrespostazaap);
                                string retIA = await respostazaap.Content.ReadAsStringAsync();
                                
                                // Besides a non-2xx status, the body is checked for the exact
                                // substrings `"status":false` and "not a WhatsApp user". These
                                // checks are case-sensitive here.
                                if (!respostazaap.IsSuccessStatusCode || retIA.Contains("\"status\":false") || retIA.Contains("not a WhatsApp user"))
                                {
                                    grava_log_whats("Erro ao enviar via Z-API", retIA, respostazaap.StatusCode.ToString(), "", "");
                                    return "Erro ao enviar via Z-API: " + retIA;
                                }
                                grava_log_whats("Whats resposta enviada", "ZAPI", whatsapp, "", "");
                            }
                            catch (Exception ex)
                            {
                                grava_log_whats("Exceção Z-API", ex.Message, ex.StackTrace ?? "", "", "");
                                return "Erro ao enviar via Z-API: " + ex.Message;
                            }
                        }
                        else if (tipoIntegracao == "Meta")
                        {
                            // Only the phone number ID and the access token are required, because
                            // the version always has a value by this point.
                            if (string.IsNullOrEmpty(metaPhoneNumberId) || string.IsNullOrEmpty(metaAccessToken))
                            {
                                grava_log_whats("Erro Meta - Configuração incompleta", lempresa, "", "", "");
                                return "Configuração Meta incompleta para a empresa";
                            }

                            var endpoint = $"https://graph.facebook.com/{metaApiVersion}/{metaPhoneNumberId}/messages";
                            
                            httpClient.DefaultRequestHeaders.Clear();
                            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", metaAccessToken);
                            
                            if (!string.IsNullOrWhiteSpace(base64Pdf))
                            {
                                // The PDF is uploaded first to get a media ID, and the message
                                // then refers to that ID. This message carries no caption, so in
                                // this branch the text of `message` is not sent.
                                var mediaId = await UploadMetaMedia(metaPhoneNumberId, metaAccessToken, metaApiVersion, base64Pdf, "application/pdf", "analise.pdf");
                                if (string.IsNullOrEmpty(mediaId)) return "Erro ao fazer upload de mídia para Meta API";
                                var objrespostameta = new
                                {
                                    messaging_product = "whatsapp",
                                    to = telefone_pais + whatsapp,
                                    type = "document",
                                    document = new { id = mediaId, filename = "analise.pdf" }
                                };
                                respostazaap = await httpClient.PostAsJsonAsync(endpoint, objrespostameta);
                                string errado = await respostazaap.Content.ReadAsStringAsync();
                                if (!respostazaap.IsSuccessStatusCode) { grava_log_whats("Erro Meta API (documento)", errado, respostazaap.StatusCode.ToString(), "", ""); return "Erro ao enviar documento via Meta API: " + errado; }
                                // The raw response body is handed to MetaStatusStore, together
                                // with kind "documento" and the file name, so the send can be
                                // recorded.
                                TelleNo.Services.MetaStatusStore.RegistrarEnvioDeResposta(fconexaowhats(), errado, lempresa, telefone_pais + whatsapp, "chat", "documento", "analise.pdf", (evento, detalhe, origem) => grava_log_whats(evento, detalhe, origem, "", ""));
                            }
                            else
                            {

                                // Action buttons need both *VOLTAR* and *FIM*; *MENU* only adds a
                                // third button.
                                var temAcoes = message.Contains("*VOLTAR*", StringComparison.OrdinalIgnoreCase) &&
                                    message.Contains("*FIM*", StringComparison.OrdinalIgnoreCase);
                                var hasMenu = message.Contains("*MENU*", StringComparison.OrdinalIgnoreCase);
                                // This removes a trailing footer: an optional newline, an optional
                                // "🏠 *MENU* • ", then "🔙 *VOLTAR* • 🚪 *FIM*". For example,
                                // "Vendas: 10\n🏠 *MENU* • 🔙 *VOLTAR* • 🚪 *FIM*" becomes "Vendas:
                                // 10". If the markers are present but not in exactly this trailing
                                // form, the text is unchanged.
                                var mensagemMeta = temAcoes
                                    ? Regex.Replace(message, @"(?:\r?\n)?(?:🏠 \*MENU\*\s+•\s+)?🔙 \*VOLTAR\*\s+•\s+🚪 \*FIM\*\s*$", "").TrimEnd()
                                    : message;
                                // The list holds at most three reply buttons. It is built even
                                // when no buttons will be sent, and each button's id (mybi_menu,
                                // mybi_voltar, mybi_fim) is what comes back when the user taps it.
                                var botoesMeta = new List<object>();
                                if (hasMenu) botoesMeta.Add(new { type = "reply", reply = new { id = "mybi_menu", title = "Menu" } });
                                botoesMeta.Add(new { type = "reply", reply = new { id = "mybi_voltar", title = "Voltar" } });
                                botoesMeta.Add(new { type = "reply", reply = new { id = "mybi_fim", title = "Fim" } });
                                // Buttons are attached to the message itself only when the
                                // stripped text is at most 1024 characters. A 1500-character body
                                // is sent as plain text, and the buttons follow in a separate
                                // message further down.
                                var acoesIntegradas = temAcoes && mensagemMeta.Length <= 1024;
                                object objrespostameta = !acoesIntegradas
                                    ? new { messaging_product = "whatsapp", to = telefone_pais + whatsapp, type = "text", text = new { body = mensagemMeta } }
                                    : new {
                                        messaging_product = "whatsapp",
                                        to = telefone_pais + whatsapp,
                                        type = "interactive",
                                        interactive = new { type = "button", body = new { text = mensagemMeta }, action = new { buttons = botoesMeta } }
                                    };

                                respostazaap = await httpClient.PostAsJsonAsync(endpoint, objrespostameta);
                                string errado = await respostazaap.Content.ReadAsStringAsync();
                                
                                if (!respostazaap.IsSuccessStatusCode)
                                {
                                    grava_log_whats("Erro Meta API", errado, respostazaap.StatusCode.ToString(), "", "");
                                    // If the interactive form fails, it is retried once as plain
                                    // text, using the original message with the footer still in
                                    // it. An error is returned only if that retry also fails, or
                                    // if a plain-text send fails outright.
                                    if (acoesIntegradas)
                                    {
                                        var objrespostameta_fallback = new { messaging_product = "whatsapp", to = telefone_pais + whatsapp, type = "text", text = new { body = message } };
                                        respostazaap = await httpClient.PostAsJsonAsync(endpoint, objrespostameta_fallback);
                                        errado = await respostazaap.Content.ReadAsStringAsync();
                                    }
                                    if (!respostazaap.IsSuccessStatusCode)
                                    {
                                        return "Erro ao enviar via Meta API: " + errado;
                                    }
                                }
                                // The recording uses `acoesIntegradas` and `mensagemMeta` as they
                                // were computed before any retry.
                                TelleNo.Services.MetaStatusStore.RegistrarEnvioDeResposta(fconexaowhats(), errado, lempresa, telefone_pais + whatsapp, "chat", acoesIntegradas ? "interativo" : "texto", mensagemMeta, (evento, detalhe, origem) => grava_log_whats(evento, detalhe, origem, "", ""));
                                grava_log_whats("Whats resposta enviada", "Meta", whatsapp, "", "");
                                // When the body was too long for inline buttons, a second
                                // interactive message asks "O que deseja fazer?" with the same
                                // buttons. If it fails, the failure is only logged and the method
                                // does not return an error.
                                if (temAcoes && !acoesIntegradas)
                                {
                                    var objrespostameta_acoes = new
                                    {
                                        messaging_product = "whatsapp",
                                        to = telefone_pais + whatsapp,
                                        type = "interactive",
                                        interactive = new
                                        {
                                            type = "button",
                                            body = new { text = "O que deseja fazer?" },
                                            action = new { buttons = botoesMeta }
                                        }
                                    };
                                    var respostaAcoesMeta = await httpClient.PostAsJsonAsync(endpoint, objrespostameta_acoes);
                                    string errado_acoes = await respostaAcoesMeta.Content.ReadAsStringAsync();
                                    if (!respostaAcoesMeta.IsSuccessStatusCode)
                                    {
                                        grava_log_whats("Erro Meta API (ações)", errado_acoes, respostaAcoesMeta.StatusCode.ToString(), "", "");
                                    }
                                    else
                                    {
                                        TelleNo.Services.MetaStatusStore.RegistrarEnvioDeResposta(fconexaowhats(), errado_acoes, lempresa, telefone_pais + whatsapp, "chat", "interativo", "Voltar | Fim", (evento, detalhe, origem) => grava_log_whats(evento, detalhe, origem, "", ""));
                                    }
                                }
                            }
                        }
                        else if (tipoIntegracao == "UazAPI")
                        {
                            // The URL and the instance token must both be non-empty.
                            if (string.IsNullOrEmpty(uazapiUrl) || string.IsNullOrEmpty(uazapiInstanceToken))
                            {
                                grava_log_whats("Erro UazAPI - Configuração incompleta", lempresa, "", "", "");
                                return "Configuração UazAPI incompleta para a empresa";
                            }

                            try
                            {
                                var endpoint = uazapiUrl.TrimEnd('/') + "/send/text";
                                
                                httpClient.DefaultRequestHeaders.Clear();
                                httpClient.DefaultRequestHeaders.Add("token", uazapiInstanceToken);
                                httpClient.DefaultRequestHeaders.Add("convert", "true");
                                
                                var objRespostaUazApi = new 
                                {
                                    number = telefone_pais + whatsapp,
                                    text = message,
                                    openTicket = false,
                                    menuOptions = "",
                                    menuFooter = "",
                                    markMessageAsRead = true,
                                    markMessageAsReadDelay = 0
                                };
                                
                                // Unlike the other branches, this body is serialized explicitly
                                // and sent as UTF-8 "application/json" content.
                                var jsonContent = System.Text.Json.JsonSerializer.Serialize(objRespostaUazApi);
                                var contentRequest = new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json");
                                
                                respostazaap = await httpClient.PostAsync(endpoint, contentRequest);
                                string retIA = await respostazaap.Content.ReadAsStringAsync();
                                
                                if (!respostazaap.IsSuccessStatusCode)
                                {
                                    grava_log_whats("Erro ao enviar via UazAPI", retIA, respostazaap.StatusCode.ToString(), "", "");
                                    return "Erro ao enviar via UazAPI: " + retIA;
                                }
                                grava_log_whats("Whats resposta enviada", "UazAPI", whatsapp, "", "");
                            }
                            catch (Exception ex)
                            {
                                grava_log_whats("Exceção UazAPI", ex.Message, ex.StackTrace ?? "", "", "");
                                return "Erro ao enviar via UazAPI: " + ex.Message;
                            }
                        }
                        else
                        {
                            // Any other type, including an empty one when no type is configured
                            // anywhere, ends the method with an error.
                            grava_log_whats("Tipo de integração desconhecido", tipoIntegracao, lempresa, "", "");
                            return "Tipo de integração WhatsApp desconhecido: " + tipoIntegracao;
                        }
                    }
                }
            }
            // This is reached only if no recipient returned an error.
            return "";
        }

        /// <summary>
        /// `telefone` already carries the country prefix. Settings are loaded fresh through
        /// ObterConfiguracaoEnvioWhats, so this method does not see the values enviawhats computed.
        /// The type is matched case-insensitively. Whitespace-only settings count as missing here,
        /// because IsNullOrWhiteSpace is used. The result is "" on success or an error text on
        /// failure.
        /// </summary>
        private async Task<string> EnviarImagemWhatsApp(string telefone, byte[] bytesImagem, string legenda, string lempresa)
        {
            var configuracao = ObterConfiguracaoEnvioWhats(lempresa);
            // Every image is labeled image/png, whatever the file's actual format.
            var dataUrl = "data:image/png;base64," + Convert.ToBase64String(bytesImagem);

            using (var httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromMinutes(1);

                if (configuracao.Tipo.Equals("ZAPI", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(configuracao.ZapiUrl) || string.IsNullOrWhiteSpace(configuracao.ZapiInstanceId) || string.IsNullOrWhiteSpace(configuracao.ZapiInstanceToken) || string.IsNullOrWhiteSpace(configuracao.ZapiClientToken))
                    {
                        grava_log_whats("Erro Z-API imagem - Configuração incompleta", lempresa, "", "", "");
                        return "Configuração Z-API incompleta para enviar o gráfico";
                    }

                    // The trailing slash is trimmed from ZapiUrl here, whereas the Z-API text path
                    // in enviawhats uses the URL unchanged.
                    var endpoint = $"{configuracao.ZapiUrl.TrimEnd('/')}/instances/{configuracao.ZapiInstanceId}/token/{configuracao.ZapiInstanceToken}/send-image";
                    httpClient.DefaultRequestHeaders.Add("Client-Token", configuracao.ZapiClientToken);

                    var resposta = await httpClient.PostAsJsonAsync(endpoint, new
                    {
                        phone = telefone,
                        image = dataUrl,
                        caption = legenda
                    });
                    var retorno = await resposta.Content.ReadAsStringAsync();
                    // The same body substrings as the text path are checked, but here the
                    // comparison is case-insensitive.
                    if (!resposta.IsSuccessStatusCode || retorno.Contains("\"status\":false", StringComparison.OrdinalIgnoreCase) || retorno.Contains("not a WhatsApp user", StringComparison.OrdinalIgnoreCase))
                    {
                        grava_log_whats("Erro ao enviar gráfico via Z-API", retorno, resposta.StatusCode.ToString(), "", "");
                        return "Erro ao enviar gráfico via Z-API: " + retorno;
                    }
                    return "";
                }

                if (configuracao.Tipo.Equals("Meta", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(configuracao.MetaPhoneNumberId) || string.IsNullOrWhiteSpace(configuracao.MetaAccessToken))
                    {
                        grava_log_whats("Erro Meta imagem - Configuração incompleta", lempresa, "", "", "");
                        return "Configuração Meta incompleta para enviar o gráfico";
                    }

                    // The bytes are encoded to base64 again for the upload. A blank media ID is
                    // treated as an upload failure.
                    var mediaId = await UploadMetaMedia(
                        configuracao.MetaPhoneNumberId,
                        configuracao.MetaAccessToken,
                        configuracao.MetaApiVersion,
                        Convert.ToBase64String(bytesImagem),
                        "image/png",
                        "grafico.png");
                    if (string.IsNullOrWhiteSpace(mediaId))
                    {
                        return "Erro ao fazer upload do gráfico para a Meta API";
                    }

                    var endpoint = $"https://graph.facebook.com/{configuracao.MetaApiVersion}/{configuracao.MetaPhoneNumberId}/messages";
                    httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", configuracao.MetaAccessToken);
                    var resposta = await httpClient.PostAsJsonAsync(endpoint, new
                    {
                        messaging_product = "whatsapp",
                        to = telefone,
                        type = "image",
                        image = new { id = mediaId, caption = legenda }
                    });
                    var retorno = await resposta.Content.ReadAsStringAsync();
                    if (!resposta.IsSuccessStatusCode)
                    {
                        grava_log_whats("Erro ao enviar gráfico via Meta API", retorno, resposta.StatusCode.ToString(), "", "");
                        return "Erro ao enviar gráfico via Meta API: " + retorno;
                    }
                    // Of the three image branches, only Meta records the send in MetaStatusStore.
                    TelleNo.Services.MetaStatusStore.RegistrarEnvioDeResposta(fconexaowhats(), retorno, lempresa, telefone, "chat", "imagem", "grafico.png", (evento, detalhe, origem) => grava_log_whats(evento, detalhe, origem, "", ""));
                    return "";
                }

                if (configuracao.Tipo.Equals("UazAPI", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(configuracao.UazapiUrl) || string.IsNullOrWhiteSpace(configuracao.UazapiInstanceToken))
                    {
                        grava_log_whats("Erro UazAPI imagem - Configuração incompleta", lempresa, "", "", "");
                        return "Configuração UazAPI incompleta para enviar o gráfico";
                    }

                    // UazAPI receives the image as a data URL in "file", with the caption sent as
                    // "text".
                    var endpoint = configuracao.UazapiUrl.TrimEnd('/') + "/send/media";
                    httpClient.DefaultRequestHeaders.Add("token", configuracao.UazapiInstanceToken);
                    httpClient.DefaultRequestHeaders.Add("convert", "true");

                    var resposta = await httpClient.PostAsJsonAsync(endpoint, new
                    {
                        number = telefone,
                        text = legenda,
                        type = "image",
                        file = dataUrl,
                        docName = "",
                        fileName = "",
                        openTicket = "",
                        markMessageAsRead = true,
                        markMessageAsReadDelay = 0
                    });
                    var retorno = await resposta.Content.ReadAsStringAsync();
                    if (!resposta.IsSuccessStatusCode)
                    {
                        grava_log_whats("Erro ao enviar gráfico via UazAPI", retorno, resposta.StatusCode.ToString(), "", "");
                        return "Erro ao enviar gráfico via UazAPI: " + retorno;
                    }
                    return "";
                }

                // An unknown or empty type is logged and returned as an error.
                grava_log_whats("Tipo de integração desconhecido para gráfico", configuracao.Tipo, lempresa, "", "");
                return "Tipo de integração WhatsApp desconhecido: " + configuracao.Tipo;
            }
        }

        /// <summary>
        /// Returns the config.ini values, with each non-blank column of the company's `empresas`
        /// row laid over them one by one.
        /// </summary>
        private ConfiguracaoEnvioWhats ObterConfiguracaoEnvioWhats(string lempresa)
        {
            var configuracao = new ConfiguracaoEnvioWhats
            {
                Tipo = snull(cread(mpathr() + "\\config.ini", "ddltipoIntegracaoWhatsApp", "", 0)),
                ZapiUrl = snull(cread(mpathr() + "\\config.ini", "zapiUrl", "", 0)),
                ZapiInstanceId = snull(cread(mpathr() + "\\config.ini", "zapiInstanceId", "", 0)),
                ZapiInstanceToken = snull(cread(mpathr() + "\\config.ini", "zapiInstanceToken", "", 0)),
                ZapiClientToken = snull(cread(mpathr() + "\\config.ini", "zapiClientToken", "", 0)),
                MetaPhoneNumberId = snull(cread(mpathr() + "\\config.ini", "metaPhoneNumberId", "", 0)),
                MetaAccessToken = snull(cread(mpathr() + "\\config.ini", "metaAccessToken", "", 0)),
                MetaApiVersion = snull(cread(mpathr() + "\\config.ini", "metaApiVersion", "", 0)),
                UazapiUrl = snull(cread(mpathr() + "\\config.ini", "uazapiUrl", "", 0)),
                UazapiInstanceToken = snull(cread(mpathr() + "\\config.ini", "uazapiInstanceToken", "", 0))
            };
            // The default version is applied before the database step, so a non-blank company
            // value can still replace it.
            if (string.IsNullOrWhiteSpace(configuracao.MetaApiVersion)) configuracao.MetaApiVersion = "v23.0";

            try
            {
                // Without a company name, only the config.ini values are returned.
                if (string.IsNullOrWhiteSpace(lempresa)) return configuracao;

                var empresaSql = lempresa.Replace("'", "''");
                var sql = "SELECT tipoIntegracaoWhatsApp, zapiUrl, zapiInstanceId, zapiInstanceToken, zapiClientToken, metaPhoneNumberId, metaAccessToken, metaApiVersion, uazapiUrl, uazapiInstanceToken FROM empresas WHERE empresa = '" + empresaSql + "'";
                var dt = ExecutaSQLDataTable(sql, fconexaoemp(), "sqlite", "", "", 0, null, "");
                if (dt == null || dt.Rows.Count == 0) return configuracao;

                // Only the first matching row is used.
                var row = dt.Rows[0];
                // Each column is applied on its own. A row with zapiUrl set but a blank
                // zapiClientToken keeps the client token from config.ini.
                AplicarSeInformado(row, "tipoIntegracaoWhatsApp", valor => configuracao.Tipo = valor);
                AplicarSeInformado(row, "zapiUrl", valor => configuracao.ZapiUrl = valor);
                AplicarSeInformado(row, "zapiInstanceId", valor => configuracao.ZapiInstanceId = valor);
                AplicarSeInformado(row, "zapiInstanceToken", valor => configuracao.ZapiInstanceToken = valor);
                AplicarSeInformado(row, "zapiClientToken", valor => configuracao.ZapiClientToken = valor);
                AplicarSeInformado(row, "metaPhoneNumberId", valor => configuracao.MetaPhoneNumberId = valor);
                AplicarSeInformado(row, "metaAccessToken", valor => configuracao.MetaAccessToken = valor);
                AplicarSeInformado(row, "metaApiVersion", valor => configuracao.MetaApiVersion = valor);
                AplicarSeInformado(row, "uazapiUrl", valor => configuracao.UazapiUrl = valor);
                AplicarSeInformado(row, "uazapiInstanceToken", valor => configuracao.UazapiInstanceToken = valor);
            }
            catch (Exception ex)
            {
                // Any fields assigned before the exception keep their company values; the rest
                // stay as read from config.ini.
                grava_log_whats("Erro ao obter configuração para envio de gráfico", lempresa, ex.Message, "", "");
            }

            return configuracao;
        }

        /// <summary>
        /// Resolves a path and throws UnauthorizedAccessException unless it lies inside
        /// mpathr()/wwwroot/temp.
        /// </summary>
        private string CaminhoGraficoTemp(string caminho)
        {
            // The trailing separator is added so that a sibling folder such as "wwwroot/tempX"
            // does not pass the prefix test.
            var pastaTemp = Path.GetFullPath(Path.Combine(mpathr(), "wwwroot", "temp"))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments, so "wwwroot/temp/../config.ini" resolves outside
            // the folder and is rejected. Relative paths resolve against the current working
            // directory.
            var completo = Path.GetFullPath(caminho);
            // The prefix comparison ignores case.
            if (!completo.StartsWith(pastaTemp, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Arquivo de gráfico fora da pasta temporária.");
            }
            return completo;
        }

        /// <summary>
        /// Calls `aplicar` only with a non-blank value.
        /// </summary>
        private static void AplicarSeInformado(DataRow row, string coluna, Action<string> aplicar)
        {
            // A column missing from the result table is ignored.
            if (!row.Table.Columns.Contains(coluna)) return;
            // A DBNull converts to "", which is then ignored. Values are trimmed before they are
            // applied, so "  v22.0 " is applied as "v22.0".
            var valor = Convert.ToString(row[coluna])?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(valor)) aplicar(valor);
        }
    }
}
