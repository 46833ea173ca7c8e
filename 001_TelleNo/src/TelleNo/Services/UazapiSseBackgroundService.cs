/*
 * Runs for the host's lifetime, holding a Server-Sent Events connection to a UazAPI instance and
 * posting each event's data as JSON to a configured callback URL. Settings are read again from
 * config.ini on every pass. While the integration is not UazAPI, or the URL, token or callback is
 * blank, the loop idles in 10-second steps. A refused connection waits 10 seconds, and a closed
 * stream or an error waits 5 seconds before reconnecting. Cancelling the stopping token ends the
 * loop.
 */
using TelleNo.Architecture.Web.Controllers;
using Microsoft.Extensions.Hosting;
using System.Net.Http.Headers;
using System.Text;

namespace TelleNo.Services;

/// <summary>Consome o Server-Sent Events UazAPI e reproduz cada notificação no webhook interno.</summary>
public sealed class UazapiSseBackgroundService : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        BaseController bc = new BaseController();
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                string cfg = bc.mpathr() + "/config.ini";
                string integration = bc.cread(cfg, "ddltipoIntegracaoWhatsApp", "", 0);
                string baseUrl = bc.cread(cfg, "uazapiUrl", "", 0).Trim().TrimEnd('/');
                string token = bc.cread(cfg, "uazapiInstanceToken", "", 0).Trim();
                string callback = bc.cread(cfg, "uazapiWebhookUrl", "", 0).Trim();
                if (!integration.Equals("UazAPI", StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(token) || string.IsNullOrEmpty(callback))
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                    continue;
                }
                // No timeout, because the event stream is meant to stay open; a new client is
                // created for each connection attempt.
                using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
                using var request = new HttpRequestMessage(HttpMethod.Get,
                    baseUrl + "/sse?token=" + Uri.EscapeDataString(token) + "&events=messages");
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
                // The token is sent both in the query string and as a header.
                request.Headers.TryAddWithoutValidation("token", token);
                // ResponseHeadersRead returns once the headers arrive, so the body is read as a
                // stream instead of being buffered.
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stoppingToken);
                if (!response.IsSuccessStatusCode)
                {
                    bc.grava_log_whats("Erro UazAPI SSE ao conectar", ((int)response.StatusCode).ToString(), "", "", "");
                    await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                    continue;
                }
                using var stream = await response.Content.ReadAsStreamAsync(stoppingToken);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                StringBuilder data = new StringBuilder();
                // Event name used when the stream sends no event line; it is reset after each
                // forwarded event.
                string eventName = "messages";
                while (!stoppingToken.IsCancellationRequested)
                {
                    string? lineValue = await reader.ReadLineAsync(stoppingToken);
                    // Null means the server closed the stream; the inner loop ends and the outer
                    // loop reconnects after the 5-second pause.
                    if (lineValue == null) break;
                    if (lineValue.StartsWith("event:", StringComparison.OrdinalIgnoreCase))
                    {
                        string parsedEvent = lineValue.Substring(6).Trim();
                        if (!string.IsNullOrEmpty(parsedEvent)) eventName = parsedEvent;
                    }
                    else if (lineValue.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    { if (data.Length > 0) data.Append('\n'); data.Append(lineValue.Substring(5).TrimStart()); }
                    else if (lineValue.Length > 0 && lineValue[0] == '{' && data.Length == 0) data.Append(lineValue);
                    // A blank line ends an event and triggers forwarding; blank lines with nothing
                    // buffered do nothing.
                    if (lineValue.Length == 0 && data.Length > 0)
                    {
                        string payload = data.ToString();
                        data.Clear();
                        // A [DONE] marker is dropped without being forwarded.
                        if (payload == "[DONE]") continue;
                        using var relay = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                        using var body = new StringContent(payload, Encoding.UTF8, "application/json");
                        string separator = callback.Contains("?") ? "&" : "?";
                        string callbackWithEvent = callback + separator + "event=" + Uri.EscapeDataString(eventName);
                        using var relayResponse = await relay.PostAsync(callbackWithEvent, body, stoppingToken);
                        // A failed relay is logged and the stream keeps being read.
                        if (!relayResponse.IsSuccessStatusCode)
                            bc.grava_log_whats("Erro UazAPI SSE ao encaminhar webhook",
                                ((int)relayResponse.StatusCode).ToString(), callbackWithEvent, "", "");
                        eventName = "messages";
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception e)
            { bc.grava_log_whats("Erro UazAPI SSE", e.Message, "", "", ""); }
            // Pause before reconnecting; cancellation during the wait ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }
}
