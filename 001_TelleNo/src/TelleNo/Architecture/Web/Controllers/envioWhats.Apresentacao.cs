/*
 * Turns a voice message into text and builds a standalone HTML presentation document.
 * TranscreverAudio gets the audio bytes either by downloading a URL or by decoding base64. For
 * downloads, ConectarEnderecoPublicoAsync and EnderecoPublico let the socket reach only public IP
 * addresses. The bytes are posted to OpenAI's Whisper transcription endpoint, and the trimmed text
 * comes back, or "" on failure. ConstruirDocumentoApresentacao loads a custom or default HTML/CSS
 * template pair and fills its placeholders from the stored JSON result. It then injects extra CSS
 * before </head> and a branding script before </body>, and returns the whole page as a string.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class envioWhats : BaseController
    {
        /// <summary>
        /// Callers must treat "" as "no transcription": a missing key, a non-success HTTP status, a
        /// reply without "text" and any exception all end in an empty string instead of an error.
        /// </summary>
        public async Task<string> TranscreverAudio(string lempresa, string audioBase64ouUrl)
        {
            try
            {
                var apiKey = fgptkey(lempresa,"");
                if (string.IsNullOrEmpty(apiKey))
                {
                    grava_log_whats("TranscreverAudio - OpenAI key não encontrada", lempresa, "", "", "");
                    return "";
                }
                string format;
                byte[] audioBytes;
                // The format is fixed whatever the source, and it sets both the part's content
                // type (audio/ogg) and its file name (audio.ogg).
                format = "ogg"; // padrao WhatsApp
                byte[] Audiobyte;
                // The prefix test is case-sensitive, so both http and https URLs are downloaded
                // and anything else is read as base64.
                if (audioBase64ouUrl.StartsWith("http"))
                {
                    // Because the connect callback dials only public addresses, a host that
                    // resolves only to private or local addresses makes GetByteArrayAsync throw.
                    // The outer catch then turns that into "".
                    using (var http = new HttpClient(new SocketsHttpHandler { ConnectCallback = ConectarEnderecoPublicoAsync }))
                        Audiobyte =  await http.GetByteArrayAsync(audioBase64ouUrl);
                }
                else
                {
                    string b64 = audioBase64ouUrl;
                    // Strips a data URI header, so "data:audio/ogg;base64,AAAA" becomes "AAAA".
                    if (b64.Contains(","))
                        b64 = b64.Split(',')[1];

                    // Malformed base64 throws a FormatException, which is logged below before ""
                    // is returned.
                    Audiobyte = Convert.FromBase64String(b64);
                }
                audioBytes = Audiobyte;


                using (var http = new HttpClient())
                {
                    // A timeout shows up as an exception and so also ends in "".
                    http.Timeout = TimeSpan.FromSeconds(60);

                    http.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);

                    using (var form = new MultipartFormDataContent())
                    {
                        // arquivo
                        var fileContent = new ByteArrayContent(audioBytes);
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue("audio/" + format);

                        form.Add(new StringContent("whisper-1"), "model");
                        form.Add(new StringContent("pt"), "language");
                        // The prompt asks, in Portuguese, for numbers to be written as numerals
                        // and for no trailing period, so short spoken answers such as "dois" come
                        // back as "2".
                        form.Add(new StringContent("Transcrição de mensagem de voz em português brasileiro. O usuário pode dizer números como um, dois, três ou fazer perguntas sobre dados e relatórios empresariais. Sendo numeros, retorne em numerais. Não finalize com ponto, nada, somente o q foi falado."), "prompt");
                        form.Add(fileContent, "file", "audio." + format);
                        form.Add(new StringContent("whisper-1"), "model");
                        form.Add(new StringContent("pt"), "language");

                        var response = await http.PostAsync(
                            "https://api.openai.com/v1/audio/transcriptions", form);

                        var json = await response.Content.ReadAsStringAsync();

                        // The error body is logged, and an empty string is returned instead of
                        // failing the caller.
                        if (!response.IsSuccessStatusCode)
                        {
                            grava_log_whats("Erro Whisper", json, "", "", "");
                            return "";
                        }

                        using var doc = JsonDocument.Parse(json);

                        // A successful reply is expected to be a JSON object with a "text"
                        // property; if it is absent, or GetString gives null, the result is "".
                        if (!doc.RootElement.TryGetProperty("text", out var textElement))
                            return "";

                        return textElement.GetString()?.Trim() ?? "";
                    }
                }
            }
            catch (Exception ex)
            {
                grava_log_whats("Exceção TranscreverAudio", ex.Message, "", "", "");
                return "";
            }
        }
        /// <summary>
        /// Used as the download's ConnectCallback. It resolves the host itself, takes the first
        /// address that passes EnderecoPublico and connects to that exact address, so the address
        /// that was checked is the one dialed. If no address passes, it throws
        /// HttpRequestException.
        /// </summary>
        private static async ValueTask<Stream> ConectarEnderecoPublicoAsync(SocketsHttpConnectionContext context, CancellationToken ct)
        {
            var enderecos = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, ct);
            var endereco = enderecos.FirstOrDefault(EnderecoPublico)
                ?? throw new HttpRequestException("Endereço de destino não permitido: " + context.DnsEndPoint.Host);
            var socket = new Socket(endereco.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(endereco, context.DnsEndPoint.Port, ct);
                // The stream owns the socket, so when HttpClient disposes the stream the socket
                // closes too.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                // On a failed or cancelled connect, nothing else holds the socket, so it is
                // disposed here before rethrowing.
                socket.Dispose();
                throw;
            }
        }

        private static bool EnderecoPublico(IPAddress ip)
        {
            if (ip.IsIPv4MappedToIPv6)
                ip = ip.MapToIPv4();
            if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) ||
                ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast || ip.IsIPv6UniqueLocal)
                return false;
            // Any IPv6 address that got past the loopback, unspecified, link-local, site-local,
            // multicast and unique-local checks counts as public.
            if (ip.AddressFamily != AddressFamily.InterNetwork)
                return true;
            var b = ip.GetAddressBytes();
            return !(b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224 ||
                     (b[0] == 169 && b[1] == 254) ||
                     (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                     (b[0] == 192 && b[1] == 168) ||
                     (b[0] == 100 && b[1] >= 64 && b[1] <= 127));
        }

        /// <summary>
        /// Throws FileNotFoundException when a template file is missing. It also needs
        /// registro.ResultadoApresentacao to hold a JSON object. Errors are not caught here, so
        /// they reach the caller.
        /// </summary>
        private async Task<string> ConstruirDocumentoApresentacao(
        string empresa,
        PdfUploadRecord registro)
        {
            var projectPath = mpath(empresa);
            var uploadPath = Path.Combine(projectPath, "upload");

            // The custom template is used only when both names are set; if only one of them is
            // filled in, both files fall back to the defaults.
            var usarModeloPersonalizado =
                !string.IsNullOrWhiteSpace(registro.TemplateHtmlApresentacao) &&
                !string.IsNullOrWhiteSpace(registro.TemplateCssApresentacao);

            var htmlPath = usarModeloPersonalizado
                ? Path.Combine(uploadPath, Path.GetFileName(registro.TemplateHtmlApresentacao!))
                : Path.Combine(mpathr(), "wwwroot", "js", "apresentacao_html_clean.txt");

            var cssPath = usarModeloPersonalizado
                ? Path.Combine(uploadPath, Path.GetFileName(registro.TemplateCssApresentacao!))
                : Path.Combine(mpathr(), "wwwroot", "js", "apresentacao_css_contabil.css");

            if (!System.IO.File.Exists(htmlPath) || !System.IO.File.Exists(cssPath))
                throw new FileNotFoundException("O modelo da apresentação não foi encontrado.");

            var html = await System.IO.File.ReadAllTextAsync(htmlPath);
            var css = await System.IO.File.ReadAllTextAsync(cssPath);

            // JObject.Parse throws on null, on malformed text and on a JSON array or scalar.
            var payload = JObject.Parse(registro.ResultadoApresentacao!);

            foreach (var campoTexto in new[]
            {
                "TITULO_APRESENTACAO",
                "SUBTITULO_APRESENTACAO",
                "PERIODO_APRESENTACAO",
                "DATA_GERACAO",
                "RESUMO_EXECUTIVO",
                "CONCLUSAO_ESTRATEGICA",
                "FONTE_DADOS"
            })
            {
                // Each placeholder such as {TITULO_APRESENTACAO} is replaced everywhere it
                // appears, with the HTML-encoded value ("A & B" becomes "A &amp; B"). A missing
                // key inserts an empty string.
                html = html.Replace(
                    $"{{{campoTexto}}}",
                    System.Net.WebUtility.HtmlEncode(payload[campoTexto]?.ToString() ?? ""),
                    StringComparison.Ordinal);
            }

            foreach (var campoJson in new[]
            {
                "KPIS_JSON",
                "GRAFICOS_JSON",
                "INTERPRETACOES_JSON",
                "TABELA_JSON",
                "RECOMENDACOES_JSON",
                "NOTAS_EXPLICATIVAS_JSON"
            })
            {
                var json = payload[campoJson]?.ToString(Newtonsoft.Json.Formatting.None) ?? "null";
                json = json
                    .Replace("<", "\\u003c")
                    .Replace(">", "\\u003e")
                    .Replace("&", "\\u0026");

                html = html.Replace(
                    $"{{{campoJson}}}",
                    json,
                    StringComparison.Ordinal);
            }

            var empresaDocumento = (registro.EmpresaDocumento ?? "").Trim();
            var logoDataUri = "";
            // Only the file name part is kept, and an empty name skips the logo completely.
            var logoNome = Path.GetFileName(registro.ImagemApresentacao ?? "");
            var logoPath = Path.Combine(mpath(empresa), "upload", logoNome);

            if (!string.IsNullOrWhiteSpace(logoNome) && System.IO.File.Exists(logoPath))
            {
                var extensao = Path.GetExtension(logoNome).ToLowerInvariant();
                // The type is chosen by extension: .png and .webp map to their own types, and
                // every other extension is labelled image/jpeg.
                var contentType = extensao switch
                {
                    ".png" => "image/png",
                    ".webp" => "image/webp",
                    _ => "image/jpeg"
                };

                var logoBytes = await System.IO.File.ReadAllBytesAsync(logoPath);
                // The logo is embedded as a data URI, so the returned HTML does not depend on the
                // upload folder.
                logoDataUri = $"data:{contentType};base64,{Convert.ToBase64String(logoBytes)}";
            }

            // The template CSS is wrapped together with extra rules: they hide the HTML export
            // control, show the PDF export control and style the company label and logo that the
            // script adds.
            var cssComplementar = "<style>" + css +
                ".controls .export-html{display:none!important}" +
                ".controls .export-pdf{display:inline-flex!important}" +
                ".central-document-brand{position:absolute;z-index:30;top:20px;right:32px;max-width:520px;display:flex;align-items:center;justify-content:flex-end;color:inherit;font-family:Arial,sans-serif}" +
                ".central-document-brand span{font-size:13px;font-weight:700;line-height:1.2;text-align:right}" +
                ".central-cover-company{margin-bottom:12px;font:700 14px/1.3 Arial,sans-serif;letter-spacing:.08em;text-transform:uppercase;color:#f4e8ca}" +
                ".cover-mark.central-logo-mark{padding:34px;background:rgba(255,255,255,.08)}" +
                ".cover-mark.central-logo-mark img{display:block;width:100%;height:100%;max-width:330px;max-height:330px;object-fit:contain}" +
                "</style>";

            // The </head> match ignores case. If the template has no </head>, the style block is
            // put at the very start of the document instead.
            html = System.Text.RegularExpressions.Regex.IsMatch(
                      html,
                      "</head>",
                      System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                   ? System.Text.RegularExpressions.Regex.Replace(
                      html,
                      "</head>",
                      cssComplementar + "</head>",
                      System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                   : cssComplementar + html;

            var script = "<script>(function(){" +
                "var company=" + Newtonsoft.Json.JsonConvert.SerializeObject(empresaDocumento,
                    new Newtonsoft.Json.JsonSerializerSettings { StringEscapeHandling = Newtonsoft.Json.StringEscapeHandling.EscapeHtml }) +
                ",logo=" + Newtonsoft.Json.JsonConvert.SerializeObject(logoDataUri) + ";" +
                "function addBrand(){" +
                "if(!company&&!logo)return;" +
                "document.querySelectorAll('.slide').forEach(function(slide){" +
                "var cover=slide.classList.contains('slide-cover');" +
                "if(cover){" +
                "if(company&&!slide.querySelector('.central-cover-company')){" +
                "var target=slide.querySelector('.cover-grid>div')||slide;" +
                "var label=document.createElement('div');" +
                "label.className='central-cover-company';" +
                "label.textContent=company;" +
                "target.insertBefore(label,target.firstChild);" +
                "}" +
                "if(logo){" +
                "var mark=slide.querySelector('.cover-mark');" +
                "if(mark&&!mark.classList.contains('central-logo-mark')){" +
                "mark.classList.add('central-logo-mark');" +
                "mark.replaceChildren();" +
                "var coverLogo=document.createElement('img');" +
                "coverLogo.src=logo;" +
                "coverLogo.alt=company||'Marca';" +
                "mark.appendChild(coverLogo);" +
                "}" +
                "}" +
                "return;" +
                "}" +
                "if(!company||slide.querySelector('.central-document-brand'))return;" +
                "var brand=document.createElement('div');" +
                "brand.className='central-document-brand';" +
                "var text=document.createElement('span');" +
                "text.textContent=company;" +
                "brand.appendChild(text);" +
                "slide.appendChild(brand);" +
                "});" +
                "}" +
                "window.addEventListener('load',addBrand);setTimeout(addBrand,0);setTimeout(addBrand,250);" +
                "})();</script>";

            // Like the head injection, this matches </body> ignoring case; if there is none, the
            // script is added at the end.
            html = System.Text.RegularExpressions.Regex.IsMatch(
                      html,
                      "</body>",
                      System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                   ? System.Text.RegularExpressions.Regex.Replace(
                      html,
                      "</body>",
                      script + "</body>",
                      System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                   : html + script;

            return html;
        }
    }
}
