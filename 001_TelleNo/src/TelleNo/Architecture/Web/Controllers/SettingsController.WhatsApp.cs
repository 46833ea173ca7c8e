/*
 * Partial controller code that drives a WhatsApp gateway over HTTP. Each UazAPI action builds its
 * own HttpClient from the URL and token posted in the request body, calls instance, webhook or
 * error endpoints, and turns the outcome into a JSON object with an ok flag and a message rather
 * than letting exceptions escape. The webhook action points the gateway at this app's own
 * /webhook/whatsapp-uazapi route, reads the registration back and checks it with a recursive JSON
 * walk before treating it as done. A separate cleanup helper logs a session out with a bearer
 * token, waits, then deletes that session's cache folders with retries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TelleNo.Services;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
namespace TelleNo.Architecture.Web.Controllers
{
    public partial class EmpresasController : BaseController
    {
        // Encerra a sessão no servidor antes de apagar as pastas
private async Task ForcarLimpezaSessaoAsync(HttpClient client, string baseUrl, string session, string token)
{
    // 1. Tentar logout via API
    try
    {
        // The session name goes into the path as given, so baseUrl must not end with a slash or
        // the URL gets a double slash.
        var logoutUrl = $"{baseUrl}/api/{session}/logout-session";
        using var logoutReq = new HttpRequestMessage(HttpMethod.Post, logoutUrl);
        logoutReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The server is sent an empty JSON object as the request body.
        logoutReq.Content = new StringContent("{}", Encoding.UTF8, "application/json");
        using var logoutResp = await client.SendAsync(logoutReq);
        var logoutResult = await logoutResp.Content.ReadAsStringAsync();
        // A non-success HTTP status does not throw, so the code only logs it and cleanup
        // continues.
        grava_log_whats("logout-session resposta: ", $"HTTP {(int)logoutResp.StatusCode} - {logoutResult}");
    }
    catch (Exception ex)
    {
        // Network errors and timeouts are logged and swallowed so the folders are still deleted.
        grava_log_whats("logout-session ignorado: ", ex.Message);
    }

    // 2. Aguardar a liberação dos arquivos
    await Task.Delay(2500);
    // Together with the previous delay this gives a three-second pause, so the server can release
    // its files before deletion starts.
    await Task.Delay(500);

    // 3. Remover caches
    var apiDir = mpathr() + "/WhatsAppApiv2";
    // Each of the three cache locations under WhatsAppApiv2 is keyed by the session name.
    var pastasParaLimpar = new[]
    {
        System.IO.Path.Combine(apiDir, "userDataDir", session),
        System.IO.Path.Combine(apiDir, "tokens", session),
        System.IO.Path.Combine(apiDir, "wppconnect_tokens", session)
    };

    // Each folder is handled on its own; IO and permission errors are caught inside
    // ApagarPastaComRetry, so they do not stop the other folders.
    foreach (var pasta in pastasParaLimpar)
        ApagarPastaComRetry(pasta);
}

/// <summary>
/// Deletes a directory tree in up to tentativas attempts (default 5) and logs each outcome.
/// </summary>
private void ApagarPastaComRetry(string caminho, int tentativas = 5)
{
    // A missing folder counts as already clean, not as an error.
    if (!Directory.Exists(caminho))
    {
        grava_log_whats("apagar pasta: ", $"{caminho} não existe, pulando");
        return;
    }

    for (int i = 0; i < tentativas; i++)
    {
        try
        {
            var dir = new DirectoryInfo(caminho);
            // Only files get their attributes reset (for example read-only), so that the recursive
            // delete can remove them.
            foreach (var f in dir.GetFiles("*", SearchOption.AllDirectories))
                f.Attributes = FileAttributes.Normal;
            Directory.Delete(caminho, true);
            grava_log_whats("apagar pasta: ", $"{caminho} OK (tentativa {i + 1})");
            return;
        }
        catch (IOException ex)
        {
            grava_log_whats("apagar pasta: ", $"{caminho} falhou tentativa {i + 1}: {ex.Message}");
            // This blocks the thread. With the defaults, five IOException failures cost about five
            // seconds, including a pause after the last attempt.
            Thread.Sleep(1000);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Permission errors are not retried, because waiting will not change them.
            grava_log_whats("apagar pasta: ", $"{caminho} sem permissão: {ex.Message}");
            return;
        }
    }
    // Reached only when every attempt threw IOException.
    grava_log_whats("apagar pasta: ", $"{caminho} DESISTIU após {tentativas} tentativas");
}

        [HttpPost]
        public async Task<ActionResult> UazapiGerarQrCode([FromBody] NomeDashboardInput Salvar)
        {
            string baseUrl = (Salvar.url ?? string.Empty).TrimEnd('/');
            string token = Salvar.token ?? string.Empty;

            // The token goes in a custom "token" header on every request from this client, not as
            // a bearer token. The two-minute timeout covers both the status call and the connect
            // call.
            var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
            client.DefaultRequestHeaders.Add("token", token);

            try
            {
                // 1. Verificar status atual da instância
                using (var statusReq = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/instance/status"))
                {
                    using var statusResp = await client.SendAsync(statusReq);
                    var statusBody = await statusResp.Content.ReadAsStringAsync();
                    // The HTTP status code is not checked. A body that is not a JSON object makes
                    // Parse throw, and the catch below handles it.
                    var statusJson = JObject.Parse(statusBody);

                    var currentStatus = statusJson["instance"]?["status"]?.ToString() ?? "";

                    // status.connected wins when present. Otherwise the instance.status text
                    // decides: {"instance":{"status":"Connected"}} gives true, because the
                    // comparison ignores case.
                    bool isConnected = statusJson["status"]?["connected"]?.Value<bool>()
                                       ?? currentStatus.Equals("connected", StringComparison.OrdinalIgnoreCase);

                    if (isConnected)
                    {
                        // An already connected instance returns early, and no QR code is
                        // requested.
                        return Json(new { ok = true, connected = true, message = "Instância já está conectada!" });
                    }
                }

                // 2. Buscar QR Code
                using (var qrReq = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/instance/connect"))
                using (var qrResp = await client.SendAsync(qrReq))
                {
                    var qrBody = await qrResp.Content.ReadAsStringAsync();
                    var qrJson = JObject.Parse(qrBody);

                    // Three locations are tried in order: instance.qrcode, then a top-level
                    // qrcode, then base64. A property that exists but is empty still counts as
                    // unavailable.
                    var qrCode = qrJson["instance"]?["qrcode"]?.ToString()
                               ?? qrJson["qrcode"]?.ToString()
                               ?? qrJson["base64"]?.ToString()
                               ?? "";

                    if (string.IsNullOrEmpty(qrCode))
                    {
                        return Json(new { ok = false, message = "QR Code não disponível. Verifique se a instância está iniciada." });
                    }

                    // UazAPI pode retornar o base64 puro ou com prefixo data:image
                    if (!qrCode.StartsWith("data:"))
                        qrCode = "data:image/png;base64," + qrCode;

                    // A bare value such as "abc" is returned as "data:image/png;base64,abc", so
                    // the caller can use it directly as an image source.
                    return Json(new { ok = true, connected = false, qrcode = qrCode });
                }
            }
            catch (Exception ex)
            {
                // Parse errors, timeouts and connection failures all reach the caller as ok=false
                // with the exception message.
                return Json(new { ok = false, message = "Erro ao conectar com UazAPI: " + ex.Message });
            }
        }

// ✅ Buscar status atual da instância UazAPI
[HttpPost]
public async Task<ActionResult> UazapiStatus([FromBody] NomeDashboardInput Salvar)
{
    string baseUrl = (Salvar.url ?? string.Empty).TrimEnd('/');
    string token = Salvar.token ?? string.Empty;

    // This client has a 30-second timeout and sends the same custom token header.
    var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    client.DefaultRequestHeaders.Add("token", token);

    try
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/instance/status");
        using var resp = await client.SendAsync(req);
        var body = await resp.Content.ReadAsStringAsync();

        // A failed HTTP status returns the raw body so the caller can see the gateway's own error.
        if (!resp.IsSuccessStatusCode)
            return Json(new { ok = false, message = "Erro HTTP: " + (int)resp.StatusCode, raw = body });

        var json = JObject.Parse(body);

        // Extrair status do campo instance.status; connected e loggedIn está em status.*
        string status = json["instance"]?["status"]?.ToString() ?? "";
        // Same rule as in UazapiGerarQrCode: the boolean status.connected wins, otherwise
        // instance.status is compared to "connected".
        bool connected = json["status"]?["connected"]?.Value<bool>()
                         ?? status.Equals("connected", StringComparison.OrdinalIgnoreCase);
        // loggedIn falls back to the connected value when the gateway does not report it.
        bool loggedIn  = json["status"]?["loggedIn"]?.Value<bool>()
                         ?? connected;

        string profileName    = json["instance"]?["profileName"]?.ToString() ?? "";

        // Only the status field is uppercased. For status "disconnected" the reply holds status
        // "DISCONNECTED" and the message "Instância desconectada (disconnected)".
        return Json(new
        {
            ok          = true,
            status      = status.ToUpper(),
            connected   = connected,
            loggedIn    = loggedIn,
            profileName = profileName,
            message     = connected ? "Instância conectada" : "Instância desconectada (" + status + ")"
        });
    }
    catch (Exception ex)
    {
        return Json(new { ok = false, message = "Erro ao obter status: " + ex.Message });
    }
}

        // ✅ Configurar webhook na UazAPI para receber mensagens recebidas
[HttpPost]
public async Task<ActionResult> UazapiConfigurarWebhook([FromBody] NomeDashboardInput Salvar)
{
    // Unlike the other actions, surrounding whitespace is trimmed here as well before the trailing
    // slashes.
    string baseUrl = (Salvar.url ?? string.Empty).Trim().TrimEnd('/');
    string token = Salvar.token ?? string.Empty;

    // The URL must be an absolute http or https URL and the token must not be blank. Otherwise the
    // action returns before any network call.
    if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uriBase) ||
        (uriBase.Scheme != Uri.UriSchemeHttp && uriBase.Scheme != Uri.UriSchemeHttps) ||
        string.IsNullOrWhiteSpace(token))
    {
        return Json(new { ok = false, message = "URL e Token da instância são obrigatórios." });
    }

    // The callback address comes from how the current request reached this app (scheme, host and
    // path base), so a call through a different host name registers a different URL.
    var webhookUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}/webhook/whatsapp-uazapi";
    // Only the messages event is requested. The excludeMessages list is passed to the gateway as
    // given.
    var payload = new
    {
        enabled = true,
        url = webhookUrl,
        events = new[] { "messages" },
        excludeMessages = new[] { "wasSentByApi", "fromMeYes", "isGroupYes" },
        addUrlEvents = true
    };

    // The using declaration ties the client's lifetime to this action.
    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    try
    {
        client.DefaultRequestHeaders.Add("token", token);

        var json = JsonSerializer.Serialize(payload);
        var tentativas = new List<string>();
        // Endpoints are tried in this order, and the first accepted POST ends the loop through one
        // of the returns below.
        foreach (var endpoint in new[] { "/webhook", "/webhook/set" })
        {
            using var body = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await client.PostAsync(baseUrl + endpoint, body);
            var respBody = await resp.Content.ReadAsStringAsync();

            if (resp.IsSuccessStatusCode)
            {
                // O HTTP 200 isolado não é prova de que a UazAPI persistiu a URL;
                // por isso confirmamos relendo o próprio registro remoto.
                using var consulta = await client.GetAsync(baseUrl + "/webhook");
                var respostaConfirmacao = await consulta.Content.ReadAsStringAsync();
                // A failed read-back returns ok=false even though the POST was accepted.
                if (!consulta.IsSuccessStatusCode)
                {
                    return Json(new
                    {
                        ok = false,
                        message = $"UazAPI aceitou o cadastro, mas não permitiu confirmá-lo (GET /webhook: HTTP {(int)consulta.StatusCode})."
                    });
                }

                // config.ini is written only after the read-back shows this exact URL enabled for
                // messages.
                if (!WebhookUazapiConfirmado(respostaConfirmacao, webhookUrl))
                {
                    return Json(new
                    {
                        ok = false,
                        message = "UazAPI respondeu sucesso, mas não gravou este webhook habilitado para o evento messages."
                    });
                }

                // Persiste a URL do webhook no config.ini.
                cwrite(mpathr() + "/config.ini", "uazapiWebhookUrl", webhookUrl.Replace("'", "''"));

                // Consulta /errors para repassar falhas registradas pela UazAPI.
                string avisoPersistenteUazapi = "";
                // Checking the error log is best effort. Any exception is swallowed and leaves the
                // warning empty, so the result is the success reply.
                try
                {
                    using var errosReq = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/errors");
                    // A "convert: true" header is added without header validation.
                    errosReq.Headers.TryAddWithoutValidation("convert", "true");
                    using var errosResp = await client.SendAsync(errosReq);
                    var errosBody = await errosResp.Content.ReadAsStringAsync();
                    // Whitespace runs collapse to single spaces. An empty result, "[]", "{}" or
                    // "null" in any case then means there is nothing to report.
                    var errosLimpos = Regex.Replace(errosBody ?? "", @"\s+", " ").Trim();
                    if (errosResp.IsSuccessStatusCode &&
                        !string.IsNullOrEmpty(errosLimpos) &&
                        errosLimpos != "[]" && errosLimpos != "{}" &&
                        !errosLimpos.Equals("null", StringComparison.OrdinalIgnoreCase))
                    {
                        // The token is masked, and text longer than 700 characters is cut to 700
                        // plus "...".
                        avisoPersistenteUazapi = errosLimpos.Replace(token, "[token oculto]");
                        if (avisoPersistenteUazapi.Length > 700)
                            avisoPersistenteUazapi = avisoPersistenteUazapi[..700] + "...";
                    }
                }
                catch { }

                // Reported errors turn the result into ok=false even though the webhook is
                // confirmed and config.ini is already written.
                if (!string.IsNullOrEmpty(avisoPersistenteUazapi))
                {
                    return Json(new
                    {
                        ok = false,
                        message = "Webhook confirmado, porém a UazAPI informou: " + avisoPersistenteUazapi
                    });
                }

                // The success reply also names the endpoint that accepted the configuration.
                return Json(new
                {
                    ok = true,
                    webhook = webhookUrl,
                    endpoint,
                    confirmado = true
                });
            }

            // For example, a 404 on /webhook followed by a 401 on /webhook/set gives the message
            // "(/webhook: HTTP 404; /webhook/set: HTTP 401)".
            tentativas.Add($"{endpoint}: HTTP {(int)resp.StatusCode}");

            // Só tenta o endpoint alternativo quando a rota não existe ou não aceita POST.
            if ((int)resp.StatusCode != 405 && (int)resp.StatusCode != 404)
                break;
        }

        // Reached when both endpoints refused, or when the first refused with a status other than
        // 404 or 405.
        return Json(new
        {
            ok = false,
            message = "UazAPI recusou a configuração do webhook (" + string.Join("; ", tentativas) + ")."
        });
    }
    catch (Exception ex)
    {
        // Timeouts and connection failures in any of the calls above end up here.
        return Json(new
        {
            ok = false,
            message = "Erro ao configurar webhook UazAPI: " + ex.Message
        });
    }
}

        // Procura, em qualquer nível do JSON, um webhook habilitado para "messages" com a URL esperada.
        private static bool WebhookUazapiConfirmado(string json, string webhookUrl)
        {
            try
            {
                // Invalid JSON makes Parse throw, and the catch below returns false.
                using var documento = JsonDocument.Parse(json);
                // Trailing slashes are ignored on both sides and the URLs are compared without
                // case.
                string urlEsperada = webhookUrl.TrimEnd('/');
                return ContemWebhook(documento.RootElement);

                bool ContemWebhook(JsonElement element)
                {
                    // An array matches if any of its elements matches.
                    if (element.ValueKind == JsonValueKind.Array)
                        return element.EnumerateArray().Any(ContemWebhook);

                    if (element.ValueKind != JsonValueKind.Object)
                        return false;

                    string url = "";
                    // A missing or non-boolean enabled property counts as enabled.
                    bool habilitado = true;
                    bool temMessages = false;
                    foreach (var propriedade in element.EnumerateObject())
                    {
                        // Property names match without case. If a key appears twice, the last
                        // string value wins.
                        if (propriedade.Name.Equals("url", StringComparison.OrdinalIgnoreCase) &&
                            propriedade.Value.ValueKind == JsonValueKind.String)
                        {
                            url = propriedade.Value.GetString() ?? "";
                            continue;
                        }

                        if (propriedade.Name.Equals("enabled", StringComparison.OrdinalIgnoreCase) &&
                            (propriedade.Value.ValueKind == JsonValueKind.True || propriedade.Value.ValueKind == JsonValueKind.False))
                        {
                            habilitado = propriedade.Value.GetBoolean();
                            continue;
                        }

                        if (propriedade.Name.Equals("events", StringComparison.OrdinalIgnoreCase) &&
                            propriedade.Value.ValueKind == JsonValueKind.Array)
                        {
                            // events must be an array holding the string "messages" in any case.
                            // Entries that are not strings are ignored.
                            temMessages = propriedade.Value.EnumerateArray().Any(item =>
                                item.ValueKind == JsonValueKind.String &&
                                string.Equals(item.GetString(), "messages", StringComparison.OrdinalIgnoreCase));
                        }
                    }

                    if (habilitado && temMessages &&
                        string.Equals(url.TrimEnd('/'), urlEsperada, StringComparison.OrdinalIgnoreCase))
                        return true;

                    // url, enabled and events must sit in the same object. Otherwise the search
                    // goes down into every property value, so a wrapper such as {"webhooks":[...]}
                    // is still searched.
                    return element.EnumerateObject().Any(propriedade => ContemWebhook(propriedade.Value));
                }
            }
            catch
            {
                return false;
            }
        }

// ✅ Desconectar instância UazAPI
[HttpPost]
public async Task<ActionResult> UazapiLogout([FromBody] NomeDashboardInput Salvar)
{
    // Same URL normalization as the other actions, with no validation before the call.
    string baseUrl = (Salvar.url ?? string.Empty).TrimEnd('/');
    string token = Salvar.token ?? string.Empty;

    var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    client.DefaultRequestHeaders.Add("token", token);

    try
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/instance/disconnect");
        using var resp = await client.SendAsync(req);
        var body = await resp.Content.ReadAsStringAsync();

        // ok follows the HTTP status alone. On failure the gateway's body is appended to the
        // message.
        return Json(new
        {
            ok = resp.IsSuccessStatusCode,
            message = resp.IsSuccessStatusCode ? "Instância desconectada com sucesso" : "Erro ao desconectar: " + body
        });
    }
    catch (Exception ex)
    {
        // Timeouts and connection failures are reported the same way as an HTTP failure.
        return Json(new { ok = false, message = "Erro ao desconectar: " + ex.Message });
    }
}

        // Estado lido pelos auxiliares abaixo (raiz do JSON e registro atual).
        struct EstadoRaiz { public bool raizValida; public JsonElement raiz; }
        /// <summary>
        /// Both readers return "" for a missing or non-string field. LerTextoRegistro has no
        /// validity flag, so t must hold a JSON object: TryGetProperty throws
        /// InvalidOperationException on any other kind, including a default JsonElement.
        /// </summary>
        struct EstadoRegistro { public JsonElement t; }

        // Lê uma string da raiz do JSON.
        static string LerTextoRaiz(string nome, ref EstadoRaiz a) =>
            a.raizValida && a.raiz.TryGetProperty(nome, out var el) && el.ValueKind == JsonValueKind.String
                ? el.GetString() ?? ""
                : "";

        // Lê uma string do registro pela chave.
        static string LerTextoRegistro(string chave, ref EstadoRegistro a) =>
            a.t.TryGetProperty(chave, out var el) && el.ValueKind == JsonValueKind.String
                ? el.GetString() ?? ""
                : "";

        // Grava a etapa no log do WhatsApp.
        void GravarLogEtapa(string etapa, string status, string resposta) =>
            grava_log_whats(etapa, status, resposta);
}
}
