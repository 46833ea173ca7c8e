/*
 * Receives WhatsApp Business Platform webhook calls from Meta. A GET handshake echoes
 * hub.challenge when the verify token matches a company row or the config.ini value. A POST
 * buffers the raw body, checks the X-Hub-Signature-256 HMAC and sorts each entry change into
 * account events, delivery receipts or customer messages. The POST answers 200 at once and hands
 * the three queues to a background task that logs events, stores receipts through MetaStatusStore
 * and forwards each message to envioWhats, first in-process and then over HTTP. A static
 * dictionary of message ids, shared by all requests, drops retries; media failures remove the id
 * again so a retry can get through.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System.Data.SQLite;
using TelleNo.Services;

namespace TelleNo.Architecture.Web.Controllers
{
    // Webhook da API oficial da Meta (WhatsApp Business Platform).
    // Recebe as mensagens dos clientes, traduz o formato da Meta para o formato esperado pelo envioWhats
    // e aciona o fluxo existente, incluindo o tratamento de áudio e de imagem.
    public class WhatsAppMetaWebhookController : BaseController
    {
        /// <summary>
        /// Shared by all requests and background tasks: maps a message id (wamid) to the UTC time
        /// it was first queued. A failed TryAdd on an existing key is what marks a message as a
        /// duplicate. Ids leave only through LimparMsgsAntigas or through the media failure paths
        /// in Receive.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _msgsProcessadas = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Static, so the ALTER TABLE attempts in GarantirColunasMeta run once per process.
        /// </summary>
        private static bool _colunasMetaGarantidas = false;

        // Garante que as colunas metaAppSecret e metaWabaId existem na tabela empresas.
        private void GarantirColunasMeta()
        {
            if (_colunasMetaGarantidas)
            {
                return;
            }
            // Each ALTER has its own empty catch because SQLite rejects adding a column that
            // already exists, and a failure on the first statement must not skip the second.
            try
            {
                rodascalar("ALTER TABLE empresas ADD COLUMN metaAppSecret TEXT", fconexaoemp(), "sqlite");
            }
            catch
            {
            }
            try
            {
                rodascalar("ALTER TABLE empresas ADD COLUMN metaWabaId TEXT", fconexaoemp(), "sqlite");
            }
            catch
            {
            }
            // The flag is set after both attempts whatever their outcome, so a failed ALTER is not
            // tried again until the process restarts.
            _colunasMetaGarantidas = true;
        }

        // Busca um campo na tabela empresas pelo campo chave dado.
        private string BuscarCampoEmpresa(string campoRetorno, string campoFiltro, string valor)
        {
            try
            {
                using (var comDbAuto = new SQLiteConnection(fconexaoemp()))
                {
                    comDbAuto.Open();
                    using (var cmd = comDbAuto.CreateCommand())
                    {
                        // Only the filter value is a parameter; both column names are concatenated
                        // into the SQL text, and every caller in this class passes literal column
                        // names. Example: ("empresa", "metaWabaId", id) runs SELECT empresa FROM
                        // empresas WHERE metaWabaId = @valor LIMIT 1.
                        cmd.CommandText = "SELECT " + campoRetorno + " FROM empresas WHERE " + campoFiltro + " = @valor LIMIT 1";
                        cmd.Parameters.AddWithValue("@valor", valor);
                        object v = cmd.ExecuteScalar();
                        // No row (null), a NULL column (DBNull) and an exception all yield an
                        // empty string, so callers treat "" as not found and move to their next
                        // fallback.
                        return v != null && v != DBNull.Value ? (v.ToString() ?? "") : "";
                    }
                }
            }
            catch (Exception ex)
            {
                grava_log_whats("[Meta] erro consulta empresas", ex.Message, campoFiltro, "", "");
                return "";
            }
        }

        // ===== Verificação do webhook (GET) =====
        // A Meta chama esse GET uma única vez quando você configura o webhook no painel:
        // GET /webhook/whatsapp-meta?hub.mode=subscribe&hub.verify_token=TOKEN&hub.challenge=NUMERO
        // Compara o token ou pelo banco(empresas.metaWebhookVerifyToken) ou pelo arquivo config.ini(chave metaWebhookVerifyToken)
        // se bateu, devolve o challenge em texto puro
        [HttpGet("webhook/whatsapp-meta")]
        public IActionResult Verify()
        {
            // The keys contain dots, so they are read by string index; a missing key converts from
            // StringValues to null.
            string mode = Request.Query["hub.mode"];
            string verifyToken = Request.Query["hub.verify_token"];
            string challenge = Request.Query["hub.challenge"];
            // The token itself is never written to the log, only *** when one was sent.
            grava_log_whats("[Meta][Verify] recebido", mode, "token=" + (string.IsNullOrEmpty(verifyToken) ? "" : "***") + " challenge=" + challenge, "", "");
            // Any mode other than subscribe, including a missing one, is rejected before any
            // lookup is done.
            if (mode != "subscribe")
            {
                grava_log_whats("[Meta][Verify] rejeitado - mode inválido", mode, "", "", "");
                return Unauthorized();
            }
            // 1. Busca no banco: qualquer empresa que tenha esse token salvo
            string lempresaBanco = string.IsNullOrEmpty(verifyToken)
                ? ""
                : BuscarCampoEmpresa("empresa", "metaWebhookVerifyToken", verifyToken);
            // A non-empty company name means some row in empresas stores exactly this token. An
            // empty incoming token skips the query, so it cannot match rows whose token column
            // holds an empty string.
            if (!string.IsNullOrEmpty(lempresaBanco))
            {
                grava_log_whats("[Meta][Verify] OK - empresa encontrada", lempresaBanco, challenge, "", "");
                // The challenge is returned unchanged as a plain text body, which is what
                // completes the handshake.
                return Content(challenge);
            }
            // 2. Fallback: arquivo global config.ini
            string tokenConfig = snull(cread(mpathr() + "\\config.ini", "metaWebhookVerifyToken", "", 0), "");
            // The global token only counts when it is configured; an empty config value never
            // matches, not even an empty incoming token.
            if (!string.IsNullOrEmpty(tokenConfig) && verifyToken == tokenConfig)
            {
                grava_log_whats("[Meta][Verify] OK - token global", "***", challenge, "", "");
                return Content(challenge);
            }
            grava_log_whats("[Meta][Verify] token não encontrado", string.IsNullOrEmpty(verifyToken) ? "" : "***", "", "", "");
            return Unauthorized();
        }

        // Executa o envioWhats dentro do próprio processo, com um HttpContext montado num novo escopo de serviços.
        private async Task<bool> ExecutarEnvioWhatsNoProcesso(string query, string corpoJson)
        {
            try
            {
                // A fresh scope gives envioWhats its own scoped services, and the scope is
                // disposed when this call returns or throws.
                using (IServiceScope scope = ProgramGlobal.ServiceProvider.CreateScope())
                {
                    // The synthetic context carries what an HTTP call to /envioWhats would: POST,
                    // the query string, a JSON body and a response stream, so code reading Request
                    // or writing Response finds them populated.
                    DefaultHttpContext http = new DefaultHttpContext();
                    http.RequestServices = scope.ServiceProvider;
                    http.Request.Method = "POST";
                    http.Request.Path = "/envioWhats";
                    http.Request.QueryString = new QueryString(query);
                    http.Request.ContentType = "application/json";
                    http.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(corpoJson));
                    http.Response.Body = new MemoryStream();

                    // The controller is created directly rather than through routing, so
                    // ControllerContext must be set by hand before Index runs.
                    envioWhats envio = new envioWhats();
                    envio.ControllerContext = new ControllerContext { HttpContext = http };

                    // A blank body is parsed as an empty object; text messages always pass "{}"
                    // here because their data travels in the query string.
                    using (JsonDocument doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(corpoJson) ? "{}" : corpoJson))
                    {
                        grava_log_whats("[Meta][Receive] executando envioWhats no processo", query, "", "", "");
                        // Clone gives Index an element that no longer depends on doc, which is
                        // disposed at the end of the using block.
                        await envio.Index(doc.RootElement.Clone());
                        grava_log_whats("[Meta][Receive] envioWhats no processo concluído", query, "", "", "");
                        // True only means Index finished without throwing, whatever it did inside;
                        // only an exception returns false and triggers the HTTP fallback.
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                grava_log_whats("[Meta][Receive] falha ao executar no processo", ex.Message, query, "", "");
                return false;
            }
        }

        // Primeiro repassa na instância atual.
        // Fallback: HTTP interno (loopback ou URL pública).
        private async Task RepassarParaEnvioWhats(string baseLoopback, string basePublico, string caminho, string corpoJson)
        {
            // The query is everything from the first ? onward, including the ?, which QueryString
            // requires as its leading character. Example: for /envioWhats?numero=1&lempresa=x the
            // ? is at index 11 and query becomes ?numero=1&lempresa=x. A path without ? gives an
            // empty query.
            int q = caminho.IndexOf('?');
            string query = q >= 0 ? caminho.Substring(q) : "";
            // The message goes out over HTTP only when the in-process run throws, so normally
            // envioWhats receives it once.
            bool emProcesso = await ExecutarEnvioWhatsNoProcesso(query, corpoJson);
            if (emProcesso)
            {
                return;
            }
            await PostInternoEnvioWhats(baseLoopback, basePublico, caminho, corpoJson);
        }

        // Tenta o loopback e, quando as bases diferem, depois a URL pública.
        // Usado só no fallback, depois de ExecutarEnvioWhatsNoProcesso.
        private async Task<bool> PostInternoEnvioWhats(string baseLoopback, string basePublico, string caminho, string corpoJson)
        {
            // Bases that are equal ignoring case are tried once; otherwise loopback goes first,
            // and the public base is tried only if loopback fails.
            string[] bases = string.Equals(baseLoopback, basePublico, StringComparison.OrdinalIgnoreCase)
                ? new[] { baseLoopback }
                : new[] { baseLoopback, basePublico };
            // Keeps only the last exception, for the final log line.
            Exception? ultimoErro = null;
            foreach (string basePostWhats in bases)
            {
                string fullUrl = basePostWhats + caminho;
                try
                {
                    using (var handler = new HttpClientHandler())
                    {
                        handler.ServerCertificateCustomValidationCallback = (req, cert, cadeia, erros) =>
                        {
                            if (erros == System.Net.Security.SslPolicyErrors.None)
                            {
                                return true;
                            }
                            var host = req.RequestUri?.Host ?? "";
                            return host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                                || host == "127.0.0.1"
                                || host == "::1";
                        };
                        // A new handler and client are built per attempt with a two-minute
                        // timeout; a timeout surfaces as an exception, which moves on to the next
                        // base.
                        using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(2) })
                        {
                            grava_log_whats("[Meta][Receive] chamando envioWhats (bg)", fullUrl, "", "", "");
                            var resp = await client.PostAsync(fullUrl, new StringContent(corpoJson, Encoding.UTF8, "application/json"));
                            // A non-success status counts as a failed attempt and moves on to the
                            // next base without setting ultimoErro.
                            if (!resp.IsSuccessStatusCode)
                            {
                                grava_log_whats("[Meta][Receive] envioWhats respondeu erro", ((int)resp.StatusCode).ToString(), fullUrl, "", "");
                                continue;
                            }
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ultimoErro = ex;
                    grava_log_whats("[Meta][Receive] falha no repasse, tentando próxima base", ex.Message, fullUrl, "", "");
                }
            }
            // Reached only when every base failed. The reported message is the last exception, or
            // sem sucesso HTTP when no attempt threw.
            grava_log_whats("[Meta][Receive] repasse ao envioWhats falhou em todas as bases", ultimoErro?.Message ?? "sem sucesso HTTP", caminho, "", "");
            return false;
        }

        // Baixa mídia da Meta retornando o conteúdo em base64.
        // Endpoint da Meta com media ID do webhook é a mesma requisição nos dois casos, áudio e imagem, só o que muda é o que fazemos com o base64.
        private async Task<string> BaixarMidiaMetaBase64(string mediaId, string accessToken, string apiVersion)
        {
            try
            {
                // Every failure path in this method returns an empty string instead of throwing,
                // and callers read "" as a failed download.
                if (string.IsNullOrEmpty(accessToken))
                {
                    grava_log_whats("[Meta][Midia] access token vazio", mediaId, "", "", "");
                    return "";
                }
                using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(1) })
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                    // First call: the Graph API returns JSON describing the media id, and only its
                    // url property is used.
                    var respInfo = await client.GetAsync("https://graph.facebook.com/" + apiVersion + "/" + mediaId);
                    // The body is read before the status check so an error response can be logged
                    // in full.
                    string infoJson = await respInfo.Content.ReadAsStringAsync();
                    if (!respInfo.IsSuccessStatusCode)
                    {
                        grava_log_whats("[Meta][Midia] erro ao consultar mídia", respInfo.StatusCode.ToString(), infoJson, "", "");
                        return "";
                    }
                    string url = "";
                    using (JsonDocument docInfo = JsonDocument.Parse(infoJson))
                    {
                        if (docInfo.RootElement.TryGetProperty("url", out var uEl))
                        {
                            url = uEl.GetString() ?? "";
                        }
                    }
                    // A response with no url property, or a null url, is treated as a failure.
                    if (string.IsNullOrEmpty(url))
                    {
                        grava_log_whats("[Meta][Midia] resposta sem url", mediaId, infoJson, "", "");
                        return "";
                    }
                    // The second request uses the same client, so the Bearer header set above is
                    // also sent to the download url.
                    var respMedia = await client.GetAsync(url);
                    if (!respMedia.IsSuccessStatusCode)
                    {
                        grava_log_whats("[Meta][Midia] erro no download", respMedia.StatusCode.ToString(), mediaId, "", "");
                        return "";
                    }
                    byte[] bytes = await respMedia.Content.ReadAsByteArrayAsync();
                    // O envioWhats espera o conteúdo em base64 puro (sem prefixo data:)
                    return Convert.ToBase64String(bytes);
                }
            }
            catch (Exception ex)
            {
                grava_log_whats("[Meta][Midia] exceção no download", ex.Message, mediaId, "", "");
                return "";
            }
        }

        // Valida a assinatura X-Hub-Signature-256 do webhook da Meta.
        // Retorna true se a assinatura bate com o App Secret informado.
        private static bool AssinaturaValida(string appSecret, byte[] bodyBytes, string headerAssinatura)
        {
            // A missing header, or one without the sha256= prefix (matched ignoring case), fails
            // at once.
            if (string.IsNullOrEmpty(headerAssinatura))
            {
                return false;
            }
            if (!headerAssinatura.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The received hex is trimmed and lower-cased, and the computed hex is lower-cased
            // too, so upper-case digits in the header still match.
            string hAssinaturaRecebida = headerAssinatura.Substring("sha256=".Length).Trim().ToLowerInvariant();
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(appSecret)))
            {
                // The HMAC covers the exact raw bytes of the request, which is why Receive buffers
                // the body before parsing it.
                byte[] hash = hmac.ComputeHash(bodyBytes);
                string hAssinaturaCalculada = Convert.ToHexString(hash).ToLowerInvariant();
                // FixedTimeEquals does not stop at the first differing byte and returns false when
                // the lengths differ, so a truncated or overlong signature never matches.
                return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(hAssinaturaCalculada), Encoding.ASCII.GetBytes(hAssinaturaRecebida));
            }
        }

        // Remove do controle de duplicidade as mensagens com mais de 24h quando ele passa de 5000 itens.
        private static void LimparMsgsAntigas()
        {
            // Cleanup runs only once the dictionary holds 5000 or more ids, and then drops only
            // ids older than 24 hours. If every id is newer than that, nothing is removed.
            if (_msgsProcessadas.Count < 5000)
            {
                return;
            }
            DateTime limite = DateTime.UtcNow.AddHours(-24);
            // A ConcurrentDictionary can be enumerated while entries are removed, and other
            // requests may add ids during this loop.
            foreach (var kv in _msgsProcessadas)
            {
                if (kv.Value < limite)
                {
                    _msgsProcessadas.TryRemove(kv.Key, out _);
                }
            }
        }

        // Trata eventos do webhook da Meta que NÃO são mensagens de cliente: mudanças de estado da conta (template, qualidade do número, nome de exibição).
        // Eventos da Meta (message_template_status_update, template_category_update, message_template_quality_update, phone_number_quality_update, phone_number_name_update, account_update entre outros) ficam no log como registro legível do ocorrido.
        private void ProcessarEventoContaMeta(string campo, JsonElement value, string lempresa, string wabaId)
        {
            // Local helper: returns a property only when it exists and is a JSON string. Numbers,
            // objects or a missing field become "", so building a log line never throws on an
            // unexpected shape.
            string Txt(string nome)
            {
                if (!value.TryGetProperty(nome, out var e) || e.ValueKind != JsonValueKind.String)
                {
                    return "";
                }
                return e.GetString() ?? "";
            }
            try
            {
                // resumo is the raw JSON of the value on a single line; account_update and unknown
                // fields log it.
                string resumo = value.GetRawText().Replace("\r", " ").Replace("\n", " ");
                // Example: a 450-character summary is cut to 300 characters; if index 299 holds a
                // high surrogate, the cut is at 299 instead.
                if (resumo.Length > 300)
                {
                    int corta = 300;
                    if (char.IsHighSurrogate(resumo[corta - 1]))
                    {
                        corta--; // Nunca corta um par substituto no meio (emoji no limite)
                    }
                    resumo = resumo.Substring(0, corta);
                }
                // An event without an event string is logged as atualizado.
                string mev = Txt("event");
                if (mev == "")
                {
                    mev = "atualizado";
                }
                string contexto = "empresa=" + lempresa + " waba=" + wabaId;
                // Each known field picks its own properties for the log line. Any other field
                // falls to default with the whole summary, so new event types still leave a trace.
                switch (campo)
                {
                    case "message_template_status_update":
                        // Aprovado / rejeitado / pausado / desabilitado
                        grava_log_whats("[Meta][Conta] template " + mev, contexto + " template=" + Txt("message_template_name") + " idioma=" + Txt("message_template_language"), Txt("reason"), "", "");
                        break;
                    case "template_category_update":
                        // Meta reclassificou a categoria (ex.: utility -> marketing)
                        grava_log_whats("[Meta][Conta] categoria de template alterada", contexto + " template=" + Txt("message_template_name"), Txt("previous_category") + " -> " + Txt("new_category"), "", "");
                        break;
                    case "message_template_quality_update":
                        grava_log_whats("[Meta][Conta] qualidade de template", contexto + " template=" + Txt("message_template_name"), Txt("previous_quality_score") + " -> " + Txt("new_quality_score"), "", "");
                        break;
                    // qualidade do número (GREEN / YELLOW / RED) -- ALERTA IMPORTANTE!!!
                    case "phone_number_quality_update":
                        grava_log_whats("[Meta][Conta] qualidade do número " + mev, contexto + " numero=" + Txt("display_phone_number"), "limite=" + Txt("current_limit"), "", "");
                        break;
                    // nome de exibição aprovado / rejeitado
                    case "phone_number_name_update":
                        grava_log_whats("[Meta][Conta] nome do número", contexto + " numero=" + Txt("display_phone_number"), (Txt("decision") + " " + Txt("requested_verified_name") + " " + Txt("rejection_reason")).Trim(), "", "");
                        break;
                    // limitação / restrição da conta
                    case "account_update":
                        grava_log_whats("[Meta][Conta] conta " + mev, contexto + " numero=" + Txt("phone_number"), resumo, "", "");
                        break;
                    default:
                        grava_log_whats("[Meta][Conta] evento '" + campo + "'", contexto, resumo, "", "");
                        break;
                }
            }
            catch (Exception ex)
            {
                grava_log_whats("[Meta][Conta] erro ao processar evento", ex.Message, campo, "", "");
            }
        }

        // Trata as atualizações de status de entrega das mensagens que a Meta manda
        // no mesmo webhook: sent (chegou no servidor), delivered (chegou no celular), read (cliente abriu), failed (erro).
        // registra no MetaStatusStore
        private void ProcessarStatusesMeta(System.Text.Json.JsonElement statuses, string lempresa)
        {
            // Each status has its own try, so one malformed receipt does not stop the rest of the
            // array. The caller only queues statuses that are JSON arrays.
            foreach (System.Text.Json.JsonElement st in statuses.EnumerateArray())
            {
                try
                {
                    string msgId = st.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? "") : "";
                    string status = st.TryGetProperty("status", out var stEl) ? (stEl.GetString() ?? "") : "";
                    string numero = st.TryGetProperty("recipient_id", out var recEl) ? (recEl.GetString() ?? "") : "";

                    string dataHora = "";
                    if (st.TryGetProperty("timestamp", out var tsEl))
                    {
                        // The timestamp is accepted as a JSON string or a raw number, read as Unix
                        // seconds and formatted in server local time; an unparsable value leaves
                        // dataHora empty.
                        string sTs = tsEl.ValueKind == JsonValueKind.String ? (tsEl.GetString() ?? "") : tsEl.GetRawText();
                        if (long.TryParse(sTs, out long unixSeg))
                        {
                            dataHora = DateTimeOffset.FromUnixTimeSeconds(unixSeg).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        }
                    }

                    // Quando a Meta marca failed, vem no array errors.
                    string erroMeta = "";
                    string erroDesc = "";
                    // Only the first element of errors is read.
                    if (st.TryGetProperty("errors", out var errEl) && errEl.ValueKind == JsonValueKind.Array && errEl.GetArrayLength() > 0)
                    {
                        System.Text.Json.JsonElement e = errEl[0];
                        if (e.TryGetProperty("code", out var cd))
                        {
                            // A numeric code keeps its digits as raw text; a string code is used
                            // as given.
                            erroMeta = cd.ValueKind == JsonValueKind.Number ? (cd.GetRawText() ?? "") : (cd.GetString() ?? "");
                        }
                        if (e.TryGetProperty("title", out var ttl) && ttl.ValueKind == JsonValueKind.String)
                        {
                            erroDesc = ttl.GetString() ?? "";
                        }
                        if (e.TryGetProperty("error_data", out var ed) && ed.TryGetProperty("details", out var det) && det.ValueKind == JsonValueKind.String)
                        {
                            // Example: title X with details Y gives "X - Y"; with no title, the
                            // leading " - " is trimmed away and only Y remains.
                            erroDesc = (erroDesc + " - " + det.GetString()).Trim(' ', '-');
                        }
                    }

                    // Failed receipts log the code and description before the message id; all
                    // other statuses log just the id.
                    grava_log_whats("[Meta][Status] " + status, "para=" + numero + " em=" + dataHora + " empresa=" + lempresa, string.IsNullOrEmpty(erroMeta) ? msgId : ("erro " + erroMeta + ": " + erroDesc + " | " + msgId), "", "");
                    // A three-argument callback bound to grava_log_whats is handed to
                    // MetaStatusStore along with the receipt fields.
                    MetaStatusStore.AtualizarStatus(fconexaowhats(), msgId, status, dataHora, erroMeta, erroDesc, lempresa, numero, (a, b, c) => grava_log_whats(a, b, c, "", ""));
                }
                catch (Exception ex)
                {
                    grava_log_whats("[Meta][Status] erro ao processar recibo", ex.Message, "", "", "");
                }
            }
        }

        // ===== Recebimento das mensagens (POST) =====
        [HttpPost("webhook/whatsapp-meta")]
        public async Task<IActionResult> Receive()
        {
            try
            {
                // The column check runs first, since the company lookups below read metaAppSecret
                // and filter by metaWabaId.
                GarantirColunasMeta();
                // The body is buffered once as bytes, and the same bytes feed the JSON parser and
                // every signature check.
                using var ms = new MemoryStream();
                await Request.Body.CopyToAsync(ms);
                byte[] bodyBytes = ms.ToArray();
                grava_log_whats("[Meta][Receive] payload recebido", bodyBytes.Length + " bytes");
                JsonElement root;
                try
                {
                    using var doc = JsonDocument.Parse(bodyBytes);
                    // Clone keeps root, and every element queued from it for the background task,
                    // valid after doc is disposed at the end of this block.
                    root = doc.RootElement.Clone();
                }
                catch
                {
                    grava_log_whats("[Meta][Receive] payload inválido (não é JSON)");
                    // Invalid JSON is logged and still answered with 200.
                    return Ok();
                }
                // A missing or empty entry array ends the request with 200. If entry is not an
                // array, GetArrayLength throws, and the outer catch also answers 200.
                if (!root.TryGetProperty("entry", out var entries) || entries.GetArrayLength() == 0)
                {
                    grava_log_whats("[Meta][Receive] sem entry ou vazio");
                    return Ok();
                }
                string headerAssinatura = Request.Headers["X-Hub-Signature-256"];

                // Validação global (config.ini), quando configurada. A validação por empresa é feita dentro do loop de entries.
                string appSecretGlobal = snull(cread(mpathr() + "\\config.ini", "metaAppSecret", "", 0), "");
                // With a global secret configured, a bad or missing signature rejects the whole
                // payload with 401 before any change is read; with none configured, this check is
                // skipped.
                if (!string.IsNullOrEmpty(appSecretGlobal) && !AssinaturaValida(appSecretGlobal, bodyBytes, headerAssinatura))
                {
                    grava_log_whats("[Meta][Receive] assinatura inválida (secret global) — descartando");
                    return Unauthorized();
                }
                // A resposta à Meta é imediata: aqui só se enfileira, e o repasse pro envioWhats roda em background depois da resposta.
                var pendentes = new List<(string numero, string mensagem, string lempresa, string tipoMidia, string mediaId, string msgId, string atendente)>();
                // Recibos coletados no loop, processados em background depois da resposta.
                var recibosPendentes = new List<(System.Text.Json.JsonElement statuses, string lempresa)>();
                // Eventos que não são mensagens de cliente (mudança de template, de qualidade, de nome de exibição...) rodam em background, depois de responder.
                var eventosPendentes = new List<(string campo, System.Text.Json.JsonElement value, string lempresa, string wabaId)>();
                // Entries and their changes are walked in order. A change goes either to the event
                // queue or to the receipt and message paths, and one change can feed both receipts
                // and messages.
                foreach (var entry in entries.EnumerateArray())
                {
                    // Identificador da WABA (conta WhatsApp Business) de quem mandou - usado para achar
                    // a empresa certa mesmo quando ainda não sabemos qual phoneNumberId mapear.
                    string wabaIdEntry = entry.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String
                        ? (idEl.GetString() ?? "")
                        : "";
                    // An entry without changes is skipped.
                    if (!entry.TryGetProperty("changes", out var changes))
                    {
                        continue;
                    }
                    foreach (var change in changes.EnumerateArray())
                    {
                        string campo = change.TryGetProperty("field", out var fEl) && fEl.ValueKind == JsonValueKind.String
                            ? (fEl.GetString() ?? "")
                            : "";
                        if (!change.TryGetProperty("value", out var value))
                        {
                            continue;
                        }
                        string phoneNumberId = "";
                        string displayPhone = "";
                        if (value.TryGetProperty("metadata", out var meta) && meta.TryGetProperty("phone_number_id", out var pnidEl))
                        {
                            phoneNumberId = pnidEl.GetString() ?? "";
                        }
                        if (value.TryGetProperty("metadata", out var metaDisp) && metaDisp.TryGetProperty("display_phone_number", out var displayEl))
                        {
                            displayPhone = displayEl.GetString() ?? "";
                        }
                        // The company is looked up by phone_number_id first, and by the entry's
                        // WABA id only when that finds nothing; lempresaRow stays "" when neither
                        // matches.
                        string lempresaRow = string.IsNullOrEmpty(phoneNumberId) ? "" : BuscarCampoEmpresa("empresa", "metaPhoneNumberId", phoneNumberId);
                        if (string.IsNullOrEmpty(lempresaRow) && !string.IsNullOrEmpty(wabaIdEntry))
                        {
                            lempresaRow = BuscarCampoEmpresa("empresa", "metaWabaId", wabaIdEntry);
                        }
                        // Busca o App Secret por empresa: primeiro pelo phoneNumberId, depois pelo WABA id.
                        string appSecretEmpresa = string.IsNullOrEmpty(phoneNumberId) ? "" : BuscarCampoEmpresa("metaAppSecret", "metaPhoneNumberId", phoneNumberId);
                        if (string.IsNullOrEmpty(appSecretEmpresa) && !string.IsNullOrEmpty(wabaIdEntry))
                        {
                            appSecretEmpresa = BuscarCampoEmpresa("metaAppSecret", "metaWabaId", wabaIdEntry);
                        }
                        // The change is checked against the company secret only when one is found.
                        // A mismatch skips this change alone, and the other changes of the payload
                        // get their own checks against the same body bytes.
                        if (!string.IsNullOrEmpty(appSecretEmpresa) && !AssinaturaValida(appSecretEmpresa, bodyBytes, headerAssinatura))
                        {
                            grava_log_whats("[Meta][Receive] assinatura inválida (secret da empresa) — ignorando change", lempresaRow, phoneNumberId);
                            continue;
                        }

                        // Campo de webhook que não é 'messages' (atualizações de template, qualidade do número, nome da conta...)
                        if (campo != "" && campo != "messages")
                        {
                            // An empty field is handled like messages. Any other field is queued
                            // whole, with its company and WABA id, for ProcessarEventoContaMeta.
                            eventosPendentes.Add((campo, value, lempresaRow, wabaIdEntry));
                            continue;
                        }
                        // Recibos de entrega (sent/delivered/read/failed) vêm em value.statuses, no mesmo change com field "messages" que pode conter texto de cliente.
                        // Sem eles o grid nunca recebe o check de entrega nem o X de falha.
                        bool contemStatuses = value.TryGetProperty("statuses", out var statuses) && statuses.ValueKind == JsonValueKind.Array;
                        if (contemStatuses)
                        {
                            // Only the statuses element is queued here, to keep the response fast;
                            // it stays usable because root was cloned.
                            recibosPendentes.Add((statuses, lempresaRow));
                        }
                        // Nada mais pra fazer neste change se não há mensagens no mesmo (ex.: só recibo de status entregue/lido)
                        if (!value.TryGetProperty("messages", out var messages))
                        {
                            if (!contemStatuses)
                            {
                                grava_log_whats("[Meta][Receive] change sem messages nem statuses", "campo=" + campo, "", "", "");
                            }
                            continue;
                        }
                        grava_log_whats("[Meta][Receive] phoneNumberId", phoneNumberId);
                        grava_log_whats("[Meta][Receive] empresa encontrada", lempresaRow, phoneNumberId);
                        foreach (var msg in messages.EnumerateArray())
                        {
                            string from = msg.TryGetProperty("from", out var fromEl) ? (fromEl.GetString() ?? "") : "";
                            // tipo da mensagem: text, audio, image, interactive(botão), button...
                            string tipo = msg.TryGetProperty("type", out var tipoEl) ? (tipoEl.GetString() ?? "text") : "text";
                            // id da mensagem (wamid) - chave pra dedupe de reenvio
                            string msgId = msg.TryGetProperty("id", out var idMsg) ? (idMsg.GetString() ?? "") : "";
                            string mensagem = "";

                            // Dados de mídia (áudio em audio.id; imagem em image.id)
                            string tipoMidia = "";
                            string mediaId = "";

                            // Only text, interactive button_reply, audio and image are mapped.
                            // Other types, such as button, leave both mensagem and mediaId empty
                            // and are dropped by the check below.
                            if (tipo == "text" && msg.TryGetProperty("text", out var textEl) && textEl.TryGetProperty("body", out var bodyEl))
                            {
                                mensagem = bodyEl.GetString() ?? "";
                            }
                            else if (tipo == "interactive" && msg.TryGetProperty("interactive", out var intEl) && intEl.TryGetProperty("button_reply", out var btnEl))
                            {
                                // Cliente clicou num botão: os botões conhecidos viram o comando de texto equivalente, os demais usam o título.
                                string btnId = btnEl.TryGetProperty("id", out var btnIdEl) ? (btnIdEl.GetString() ?? "") : "";
                                string btnTitle = btnEl.TryGetProperty("title", out var btnTitleEl) ? (btnTitleEl.GetString() ?? "") : "";
                                // Example: id mybi_voltar becomes voltar, while an unknown id with
                                // title Sim sends Sim.
                                mensagem = btnId switch
                                {
                                    "mybi_menu" => "menu",
                                    "mybi_voltar" => "voltar",
                                    "mybi_fim" => "fim",
                                    _ => btnTitle
                                };
                            }
                            else if (tipo == "audio" && msg.TryGetProperty("audio", out var audioEl) && audioEl.TryGetProperty("id", out var audioIdEl))
                            {
                                tipoMidia = "audio";
                                mediaId = audioIdEl.GetString() ?? "";
                            }
                            else if (tipo == "image" && msg.TryGetProperty("image", out var imageEl) && imageEl.TryGetProperty("id", out var imageIdEl))
                            {
                                tipoMidia = "image";
                                mediaId = imageIdEl.GetString() ?? "";
                            }

                            // enfileira o processamento da mensagem para rodar em background depois de responder OK, para não segurar o Kestrel.
                            grava_log_whats("[Meta][Receive] msg", "de=" + from + " tipo=" + tipo + " id=" + msgId, mensagem != "" ? mensagem : mediaId);
                            // A message needs a sender and either text or a media id.
                            if (string.IsNullOrEmpty(from) || (string.IsNullOrEmpty(mensagem) && string.IsNullOrEmpty(mediaId)))
                            {
                                grava_log_whats("[Meta][Receive] mensagem ou número vazio, ignorando", from, tipo);
                                continue;
                            }
                            // Without a company the message cannot be forwarded. lempresaRow is
                            // the same for every message of the change, so either all of them pass
                            // this check or none does.
                            if (string.IsNullOrEmpty(lempresaRow))
                            {
                                grava_log_whats("[Meta][Receive] empresa não encontrada para phoneNumberId", phoneNumberId);
                                continue;
                            }

                            // Dedupe: Meta reenvia a mesma mensagem sempre que a resposta demora.
                            if (!string.IsNullOrEmpty(msgId) && !_msgsProcessadas.TryAdd(msgId, DateTime.UtcNow))
                            {
                                grava_log_whats("[Meta][Receive] mensagem duplicada (reenvio), ignorando", msgId, from);
                                continue;
                            }
                            // Reaching here means the id was newly added to the dictionary, or was
                            // empty and bypassed dedupe. displayPhone fills the atendente slot and
                            // later becomes numeroAtendente.
                            pendentes.Add((from, mensagem, lempresaRow, tipoMidia, mediaId, msgId, displayPhone));
                        }
                    }
                }
                // Runs on every POST after the loop, but does work only once the size threshold is
                // reached.
                LimparMsgsAntigas();

                // Resposta rápida pra Meta. Se houver algo pra processar em background, dispara — senão retorna sem custo.
                if (pendentes.Count == 0 && recibosPendentes.Count == 0 && eventosPendentes.Count == 0)
                {
                    // Nothing queued: a plain 200 and no background task.
                    return Ok();
                }

                var reqInfo = HttpContext.Request;
                // Both bases are built before the task starts, while the request is still active.
                // Example: an https request with Host port 8443 gives scheme https, host localhost
                // and port 8443; with no port in Host, 443 is used for https and 80 for http.
                // baseUrlPublico keeps the Host header as received.
                string baseUrl = reqInfo.Scheme + "://localhost:" + (reqInfo.Host.Port ?? (reqInfo.IsHttps ? 443 : 80));
                string baseUrlPublico = reqInfo.Scheme + "://" + reqInfo.Host.Value;

                // Processamento em background (áudio fica fora do ciclo de retry da Meta)
                _ = Task.Run(async () =>
                {
                    // Eventos que não são mensagens de cliente.
                    foreach (var ev in eventosPendentes)
                    {
                        try
                        {
                            // The task is not awaited, so Receive returns 200 while it runs. Its
                            // loops run in a fixed order: all account events, then all receipts,
                            // then the messages one at a time, each item in its own try.
                            ProcessarEventoContaMeta(ev.campo, ev.value, ev.lempresa, ev.wabaId);
                        }
                        catch (Exception ex)
                        {
                            grava_log_whats("[Meta][Conta] erro no processamento em background", ex.Message, ev.campo);
                        }
                    }
                    // Recibos de entrega antes de qualquer mensagem nova (mais leve, sem download)
                    foreach (var r in recibosPendentes)
                    {
                        try
                        {
                            ProcessarStatusesMeta(r.statuses, r.lempresa);
                        }
                        catch (Exception ex)
                        {
                            grava_log_whats("[Meta][Status] erro no processamento em background", ex.Message);
                        }
                    }
                    foreach (var p in pendentes)
                    {
                        try
                        {
                            // Text and button replies carry all their data in the query string
                            // with an empty JSON body; media goes through the download branch
                            // below.
                            if (string.IsNullOrEmpty(p.mediaId))
                            {
                                // Texto (ou botão) vai direto pela query string
                                string qTexto = "/envioWhats?numero=" + Uri.EscapeDataString(p.numero)
                                    + "&mensagem=" + Uri.EscapeDataString(p.mensagem)
                                    + "&lempresa=" + Uri.EscapeDataString(p.lempresa)
                                    + "&origemWebhook=meta"
                                    + "&numeroAtendente=" + Uri.EscapeDataString(p.atendente);
                                // Each value is escaped with EscapeDataString, so spaces, & and
                                // accented letters in the message survive as query parameters.
                                await RepassarParaEnvioWhats(baseUrl, baseUrlPublico, qTexto, "{}");
                                grava_log_whats("[Meta][Receive] envioWhats concluído", p.numero);
                                continue;
                            }
                            // Token and API version use the same fallback: the company row first,
                            // then the config.ini value read through cread. The version also has a
                            // final built-in default.
                            string accessToken = BuscarCampoEmpresa("metaAccessToken", "empresa", p.lempresa);
                            if (string.IsNullOrEmpty(accessToken))
                            {
                                accessToken = snull(cread(mpathr() + "\\config.ini", "metaAccessToken", "", 0), "");
                            }
                            string apiVersion = BuscarCampoEmpresa("metaApiVersion", "empresa", p.lempresa);
                            if (string.IsNullOrEmpty(apiVersion))
                            {
                                apiVersion = snull(cread(mpathr() + "\\config.ini", "metaApiVersion", "", 0), "");
                            }
                            if (string.IsNullOrEmpty(apiVersion))
                            {
                                apiVersion = "v23.0";
                            }

                            string jsonCorpo;
                            // Only audio and image reach this point, because messages without a
                            // mediaId went through the text branch above.
                            if (p.tipoMidia == "audio")
                            {
                                // Áudio vai em base64 como ptt para o envioWhats.
                                string conteudoB64 = await BaixarMidiaMetaBase64(p.mediaId, accessToken, apiVersion);
                                // An empty string is the failure signal from
                                // BaixarMidiaMetaBase64.
                                if (string.IsNullOrEmpty(conteudoB64))
                                {
                                    // Download falhou: tira o id do controle de duplicidade, assim um reenvio da mesma mensagem não fica bloqueado.
                                    if (!string.IsNullOrEmpty(p.msgId))
                                    {
                                        _msgsProcessadas.TryRemove(p.msgId, out _);
                                    }
                                    grava_log_whats("[Meta][Receive] falha ao baixar áudio, aguardando reenvio", p.mediaId, p.numero);
                                    continue;
                                }
                                // The media query string has no numero, so the audio body carries
                                // the customer number itself, alongside mimetype ptt and the raw
                                // base64 under data.
                                var corpoAudio = new System.Collections.Generic.Dictionary<string, object>
                                {
                                    { "numero", p.numero },
                                    { "mimetype", "ptt" },
                                    { "data", new System.Collections.Generic.Dictionary<string, object> { { "base64", conteudoB64 } } }
                                };
                                jsonCorpo = JsonSerializer.Serialize(corpoAudio);
                            }
                            else
                            {
                                // Imagem: só é aceita quando o projeto escolhido pelo número é um checklist; é salva em upload e o caminho vai pro envioWhats.
                                string tituloIa = "";
                                // The customer number is embedded in the SQL text with single
                                // quotes doubled, giving the key projeto_escolhido_ followed by
                                // the number. Only the dados column of the first row is read, and
                                // it is passed through decifrar.
                                string sqlCardIa = "Select dados from whatsapp where chave='projeto_escolhido_" + p.numero.Replace("'", "''") + "'";
                                DataTable dtCardIa = null;
                                // Any lookup error leaves tituloIa empty, which then fails the
                                // checklist test and drops the image.
                                try
                                {
                                    dtCardIa = ExecutaSQLDataTable(sqlCardIa, fconexaowhats(), "sqlite");
                                    if (dtCardIa != null && dtCardIa.Rows.Count > 0)
                                    {
                                        tituloIa = decifrar(snull(dtCardIa.Rows[0][0], ""));
                                    }
                                }
                                catch
                                {
                                }
                                // Case-insensitive prefix test. An image rejected here keeps its
                                // id in the dedupe dictionary, so a retry of it is dropped too.
                                if (!tituloIa.StartsWith("__mychecklist__:", StringComparison.OrdinalIgnoreCase))
                                {
                                    grava_log_whats("[Meta][Receive] imagem fora de checklist, ignorando", p.mediaId, p.numero);
                                    continue;
                                }
                                string conteudoImg = await BaixarMidiaMetaBase64(p.mediaId, accessToken, apiVersion);
                                if (string.IsNullOrEmpty(conteudoImg))
                                {
                                    if (!string.IsNullOrEmpty(p.msgId))
                                    {
                                        _msgsProcessadas.TryRemove(p.msgId, out _);
                                    }
                                    grava_log_whats("[Meta][Receive] falha ao baixar imagem, aguardando reenvio", p.mediaId, p.numero);
                                    continue;
                                }
                                // The file goes under mpathr(), the company name and upload. It is
                                // named after the media id with a .jpg extension whatever format
                                // was downloaded, so a retry of the same media id overwrites the
                                // same file.
                                string dirUpload = mpathr() + "/" + p.lempresa + "/upload";
                                Directory.CreateDirectory(dirUpload);
                                string arqImg = dirUpload + "/checklist_meta_" + p.mediaId + ".jpg";
                                await System.IO.File.WriteAllBytesAsync(arqImg, Convert.FromBase64String(conteudoImg));
                                var corpoImg = new System.Collections.Generic.Dictionary<string, object>
                                {
                                    { "numero", p.numero },
                                    { "tipo", "image" },
                                    { "arquivo", new System.Collections.Generic.Dictionary<string, object> { { "caminho", arqImg } } }
                                };
                                jsonCorpo = JsonSerializer.Serialize(corpoImg);
                            }

                            // For media, the query carries only company, origin and attendant; the
                            // customer number travels in jsonCorpo.
                            string qMidia = "/envioWhats?lempresa=" + Uri.EscapeDataString(p.lempresa)
                                + "&origemWebhook=meta"
                                + "&numeroAtendente=" + Uri.EscapeDataString(p.atendente);
                            grava_log_whats("[Meta][Receive] chamando envioWhats (bg, mídia)", p.tipoMidia + " " + p.mediaId, p.numero);
                            await RepassarParaEnvioWhats(baseUrl, baseUrlPublico, qMidia, jsonCorpo);
                            grava_log_whats("[Meta][Receive] envioWhats concluído", p.numero);
                        }
                        catch (Exception ex)
                        {
                            // Falha no processamento de mídia: tira o id do controle de duplicidade para aceitar o reenvio da Meta.
                            if (!string.IsNullOrEmpty(p.mediaId) && !string.IsNullOrEmpty(p.msgId))
                            {
                                // Only media messages get their id removed; a text message that
                                // throws here stays marked as processed.
                                _msgsProcessadas.TryRemove(p.msgId, out _);
                            }
                            grava_log_whats("[Meta][Receive] erro no processamento em background", ex.Message, p.numero);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Any unexpected error while reading or routing is logged with its stack trace,
                // and the request is still answered with 200 below.
                grava_log_whats("[Meta][Receive] ERRO", ex.Message, ex.StackTrace ?? "", "", "");
            }
            return Ok();
        }
    }
}
