/*
 * Receives POSTed webhook JSON and authenticates it by looking up the z-api-token header value in
 * the empresas table. It then archives the body as an indented JSON file and answers before any
 * per-message handling runs. ReceiveWebhook fixes the order: token check, deserialization into
 * ZApiWebhookPayload, the awaited file write, then a fire-and-forget Task.Run into
 * ProcessarWebhookAsync. That background path classifies the message with DetectarTipoMensagem,
 * sends it to a per-type handler that logs sender and media details, and ends with
 * SaveWebhookAsync. ZApiWebhookPayload maps known fields by name, keeps other top-level properties
 * in Raw, and reads the text field through Text.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Controller para receber webhooks da Z-API
    /// Endpoint: /webhooks/zapi/receive
    /// </summary>
    [Route("webhooks/zapi")]
    public class ZApiWebhookController : BaseController
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Header read by ValidarTokenWebhook; ASP.NET Core header lookup ignores case, so
        /// "Z-API-Token" matches as well.
        /// </summary>
        private const string WEBHOOK_TOKEN_HEADER = "z-api-token";

        public ZApiWebhookController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Endpoint principal para receber webhooks da Z-API
        /// POST /webhooks/zapi/receive
        /// Headers obrigatórios: z-api-token (validado contra banco de dados)
        /// </summary>
        [HttpPost("receive")]
        [IgnoreAntiforgeryToken]
        public async Task<IActionResult> ReceiveWebhook([FromBody] JsonElement rawPayload)
        {
            // Assigned inside the try and captured by the background lambda, so it must hold a
            // non-null payload before Task.Run is reached.
            ZApiWebhookPayload payload;
            string rawJson = string.Empty;
            
            grava_log_whats("webhook teste","","","","");

            try
            {
                // The body is turned back into its exact JSON text once, and that string feeds the
                // logs, the typed deserialization and the archived file.
                rawJson = rawPayload.GetRawText();

                // Validar token do webhook contra banco de dados
                if (!ValidarTokenWebhook(out string errorMessage))
                {
                    // Token failures give 401 with the reason text. The raw body is logged even
                    // though the request is rejected.
                    grava_log("ZApi-Webhook-TokenInvalido", errorMessage, rawJson);
                    return Unauthorized(new { success = false, error = "invalid_token", message = errorMessage });
                }

                // Case-insensitive matching lets "MessageId" or "messageid" fill the same property
                // as "messageId".
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                payload = null;
                try
                {
                    // rawJson is already valid JSON, so a JsonException here means a type
                    // mismatch, e.g. "timestamp":"abc" into long? or "from":123 into string, and
                    // it yields 400.
                    payload = JsonSerializer.Deserialize<ZApiWebhookPayload>(rawJson, options);
                }
                catch (JsonException ex)
                {
                    grava_log("ZApi-Webhook-ErroDeserializacao", ex.Message, rawJson);
                    return BadRequest(new { success = false, error = "invalid_payload", message = "JSON inválido" });
                }

                // A body that is the JSON literal null deserializes to a null object instead of
                // throwing, so it is caught here and also yields 400.
                if (payload == null)
                {
                    grava_log("ZApi-Webhook-PayloadNulo", "Payload vazio", rawJson);
                    return BadRequest(new { success = false, error = "invalid_payload", message = "Payload vazio" });
                }

                // Log do webhook recebido
                grava_log("ZApi-Webhook-Received", 
                    $"Type: {payload.Type ?? payload.Event ?? "unknown"}, From: {payload.From ?? payload.Phone}", 
                    $"MessageId: {payload.MessageId}");

                // Salvar payload em arquivo JSON
                await SalvarPayloadEmArquivo(payload, rawJson);

                // Processar webhook em background
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Runs after the response has been returned, on a thread-pool thread. Any
                        // exception is logged here because nothing awaits this task.
                        await ProcessarWebhookAsync(payload, rawJson);
                    }
                    catch (Exception ex)
                    {
                        grava_log("ZApi-Webhook-ProcessError", ex.Message, ex.StackTrace ?? "");
                    }
                });

                // Responder rapidamente (200 OK)
                return Ok(new { success = true, message = "Webhook recebido com sucesso" });
            }
            catch (Exception ex)
            {
                grava_log("ZApi-Webhook-CriticalError", ex.Message, ex.StackTrace ?? "");
                // Unexpected failures still return 200, with success=false in the body, so the
                // sender sees the call as received.
                return Ok(new { success = false, error = "internal_error", message = "Erro processado internamente" });
            }
        }

        /// <summary>
        /// Valida o token do webhook contra o banco de dados
        /// Busca o token no header z-api-token e compara com a tabela empresas (campo zapiInstanceToken)
        /// </summary>
        private bool ValidarTokenWebhook(out string errorMessage)
        {
            // Assigned first because an out parameter must be set on every return path, including
            // the success path where it stays empty.
            errorMessage = string.Empty;

            try
            {
                // Buscar token do header
                if (!Request.Headers.TryGetValue(WEBHOOK_TOKEN_HEADER, out var tokenHeader))
                {
                    // A missing header and an empty or whitespace-only value are separate
                    // failures, each with its own message.
                    errorMessage = $"Header '{WEBHOOK_TOKEN_HEADER}' não encontrado na requisição";
                    return false;
                }

                // StringValues.ToString joins repeated headers with commas, so two z-api-token
                // headers "a" and "b" are compared as "a,b".
                string incomingToken = tokenHeader.ToString();

                if (string.IsNullOrWhiteSpace(incomingToken))
                {
                    errorMessage = "Token vazio recebido no header";
                    return false;
                }

                // Only the first four characters reach the log: "abcdef1234" becomes "abcd****",
                // and a token of four characters or fewer is logged as "****".
                string tokenMascarado = incomingToken.Length > 4 ? incomingToken.Substring(0, 4) + "****" : "****";

                // Buscar empresa pelo token na função fconexaoemp() (banco de conexão)
                string sql = $"SELECT empresa, tipoIntegracaoWhatsApp FROM empresas WHERE zapiInstanceToken = '{incomingToken.Replace("'", "''")}'";
                // Single quotes in the token are doubled, so O'x becomes O''x and stays inside the
                // SQL string literal.
                DataTable dt = ExecutaSQLDataTable(sql, fconexaoemp(), "sqlite", "", "", 0, null, "", false);

                // A null table and an empty result are treated alike as an unknown token.
                if (dt == null || dt.Rows.Count == 0)
                {
                    errorMessage = $"Token não encontrado em nenhuma empresa cadastrada";
                    grava_log("ZApi-Webhook-TokenNaoEncontrado", tokenMascarado, "");
                    return false;
                }

                // Verificar se empresa usa Z-API
                string tipoIntegracao = snull(dt.Rows[0]["tipoIntegracaoWhatsApp"], "");
                // Only the first matching row is used, so if several companies share a token, row
                // order decides which one is accepted.
                string empresa = snull(dt.Rows[0]["empresa"], "");

                // The comparison with "ZAPI" is exact and case-sensitive, so a valid token from a
                // company with another integration type still returns false.
                if (tipoIntegracao != "ZAPI")
                {
                    errorMessage = $"Empresa '{empresa}' não está configurada para usar Z-API (tipo: {tipoIntegracao})";
                    grava_log("ZApi-Webhook-TipoIntegracaoInvalido", empresa, tipoIntegracao);
                    return false;
                }

                // Setar contexto da empresa para uso posterior
                ContextManager.SetValue("lempresa", empresa);
                
                // On success the matched company name has already been handed to ContextManager
                // under the key "lempresa", before the method returns true.
                grava_log("ZApi-Webhook-TokenValido", $"Empresa: {empresa}", tokenMascarado);
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = $"Erro ao validar token: {ex.Message}";
                grava_log("ZApi-Webhook-ErroValidacao", ex.Message, ex.StackTrace ?? "");
                return false;
            }
        }

        /// <summary>
        /// Salva o payload recebido em arquivo JSON no diretório log/webhooks
        /// </summary>
        private async Task SalvarPayloadEmArquivo(ZApiWebhookPayload payload, string rawJson)
        {
            try
            {
                // Criar diretório se não existir
                string logPath = Path.Combine(mpathr(), "log", "webhooks-zapi");
                // CreateDirectory does nothing when the folder already exists, so calling it on
                // every request is harmless.
                Directory.CreateDirectory(logPath);

                // Nome do arquivo: webhook_YYYYMMDD_HHmmss_MessageId.json
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // With no messageId, eight hex characters from a new Guid stand in. Two payloads
                // with the same id in the same second write the same file name, and the later one
                // overwrites the first.
                string messageId = payload.MessageId ?? Guid.NewGuid().ToString("N").Substring(0, 8);
                string fileName = $"webhook_{timestamp}_{messageId}.json";
                string filePath = Path.Combine(logPath, fileName);

                // O arquivo deve permanecer dentro do diretório de log
                string fullLogPath = Path.GetFullPath(logPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // The trailing separator added to the log path keeps a sibling folder such as
                // "webhooks-zapi2" from passing the prefix test. A messageId like "a/../../x"
                // resolves to the parent of the log folder and is refused here.
                string fullFilePath = Path.GetFullPath(filePath);
                if (!fullFilePath.StartsWith(fullLogPath, StringComparison.Ordinal))
                {
                    grava_log("ZApi-Webhook-ErroSalvarArquivo", "Nome de arquivo inválido", messageId ?? "");
                    return;
                }

                // Salvar JSON formatado
                var options = new JsonSerializerOptions { WriteIndented = true };
                // Parsing rawJson again and reserializing with WriteIndented only reformats the
                // original body. The typed payload is not what gets written.
                var jsonFormatted = JsonSerializer.Serialize(
                    JsonSerializer.Deserialize<JsonElement>(rawJson), 
                    options);

                // Failures here, such as a messageId containing a character not allowed in file
                // names, are caught below and logged, so the webhook response is unaffected.
                await System.IO.File.WriteAllTextAsync(filePath, jsonFormatted, Encoding.UTF8);

                grava_log("ZApi-Webhook-ArquivoSalvo", filePath, messageId ?? "");
            }
            catch (Exception ex)
            {
                grava_log("ZApi-Webhook-ErroSalvarArquivo", ex.Message, ex.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Processa webhook em background
        /// </summary>
        private async Task ProcessarWebhookAsync(ZApiWebhookPayload payload, string rawJson)
        {
            // SaveWebhookAsync runs after the switch for every message type, including the default
            // branch. Each handler catches its own errors, so a handler failure does not skip it.
            try
            {
                // Identificar tipo de mensagem
                string messageType = DetectarTipoMensagem(payload);

                // Log da mensagem processada
                grava_log("ZApi-Webhook-ProcessandoMensagem", 
                    $"Type: {payload.Type}, MessageType: {messageType}, From: {payload.From}", 
                    $"MessageId: {payload.MessageId}");

                // Processar de acordo com o tipo
                switch (messageType.ToLowerInvariant())
                {
                    // The cases match the strings returned by DetectarTipoMensagem; "media" and
                    // "unknown" have no case and fall to default.
                    case "text":
                        await ProcessarMensagemTexto(payload);
                        break;

                    case "image":
                        await ProcessarMensagemImagem(payload);
                        break;

                    case "audio":
                        await ProcessarMensagemAudio(payload);
                        break;

                    case "video":
                        await ProcessarMensagemVideo(payload);
                        break;

                    case "document":
                        await ProcessarMensagemDocumento(payload);
                        break;

                    case "sticker":
                        grava_log("ZApi-Webhook-Sticker", "From: " + payload.From, payload.MessageId ?? "");
                        break;

                    case "location":
                        grava_log("ZApi-Webhook-Location", "From: " + payload.From, payload.MessageId ?? "");
                        break;

                    case "contact":
                        grava_log("ZApi-Webhook-Contact", "From: " + payload.From, payload.MessageId ?? "");
                        break;

                    // The full raw JSON is logged here so unclassified payloads can be inspected.
                    default:
                        grava_log("ZApi-Webhook-TipoNaoIdentificado", messageType, rawJson);
                        break;
                }

                // Salvar no banco de dados (se necessário)
                await SaveWebhookAsync(payload, rawJson);
            }
            catch (Exception ex)
            {
                grava_log("ZApi-Webhook-ErroProcessamento", ex.Message, ex.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Detecta o tipo de mensagem baseado no payload
        /// </summary>
        private string DetectarTipoMensagem(ZApiWebhookPayload payload)
        {
            // Checks run in a fixed priority order and the first hit wins, e.g. a payload with
            // both text.message and an "image" key is classified as "text".
            try
            {
                // Se tem 'text' como JsonElement com propriedade 'message', é texto
                if (payload.TextRaw.HasValue && payload.TextRaw.Value.ValueKind == JsonValueKind.Object)
                {
                    // Only an object-shaped text with a "message" property counts here. A plain
                    // string such as "text":"hi" skips this test and, with no other hints, ends as
                    // "unknown".
                    if (payload.TextRaw.Value.TryGetProperty("message", out _))
                        return "text";
                }

                // Check raw dictionary
                if (payload.Raw != null)
                {
                    // Raw holds only properties not mapped on the model, so these keys are the
                    // provider's nested media objects. The null check covers payloads without such
                    // extra properties.
                    if (payload.Raw.ContainsKey("image"))
                        return "image";

                    if (payload.Raw.ContainsKey("audio"))
                        return "audio";

                    if (payload.Raw.ContainsKey("video"))
                        return "video";

                    if (payload.Raw.ContainsKey("document"))
                        return "document";

                    if (payload.Raw.ContainsKey("sticker"))
                        return "sticker";

                    if (payload.Raw.ContainsKey("location"))
                        return "location";

                    if (payload.Raw.ContainsKey("contact"))
                        return "contact";

                    // A "vcard" key is classified the same as "contact".
                    if (payload.Raw.ContainsKey("vcard"))
                        return "contact";
                }

                // Check mediaUrl and mimetype
                if (!string.IsNullOrWhiteSpace(payload.MediaUrl))
                {
                    // Prefix tests are ordinal and case-sensitive, so "image/jpeg" gives "image"
                    // but "Image/jpeg" does not.
                    if (!string.IsNullOrWhiteSpace(payload.MimeType))
                    {
                        if (payload.MimeType.StartsWith("image/"))
                            return "image";

                        if (payload.MimeType.StartsWith("audio/"))
                            return "audio";

                        if (payload.MimeType.StartsWith("video/"))
                            return "video";

                        // Substring matching: "application/pdf" gives "document", while
                        // "application/zip" falls through.
                        if (payload.MimeType.Contains("document") || payload.MimeType.Contains("pdf"))
                            return "document";
                    }

                    // A media URL whose mimetype is missing or unrecognised gives "media", which
                    // the dispatch switch logs as unidentified.
                    return "media";
                }

                // No text object, recognised key or media URL: the caller routes this to its
                // default branch.
                return "unknown";
            }
            catch (Exception ex)
            {
                grava_log("ZApi-Webhook-ErroDeteccaoTipo", ex.Message, ex.StackTrace ?? "");
                return "unknown";
            }
        }

        /// <summary>
        /// Processa mensagem de texto
        /// </summary>
        private async Task ProcessarMensagemTexto(ZApiWebhookPayload payload)
        {
            try
            {
                // Uses the Text getter, so string, object and other text shapes all become one
                // string, or "" when absent.
                string messageText = payload.Text ?? "";
                // The sender falls back from "from" to "phone" and then to a fixed placeholder.
                // The display name falls back to that sender value.
                string from = payload.From ?? payload.Phone ?? "Desconhecido";
                string nomeContato = payload.SenderName ?? from;

                // Log da mensagem recebida
                grava_log("ZApi-Webhook-MensagemTexto", 
                    $"De: {nomeContato} ({from})", $"Mensagem: {messageText}");

                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                grava_log("ZApi-Webhook-ErroMensagemTexto", ex.Message, ex.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Processa mensagem de imagem
        /// </summary>
        private async Task ProcessarMensagemImagem(ZApiWebhookPayload payload)
        {
            try
            {
                // The same From/Phone/placeholder fallback chain as the text handler; the media
                // URL and caption default to "".
                string from = payload.From ?? payload.Phone ?? "Desconhecido";
                string imageUrl = payload.MediaUrl ?? "";
                string caption = payload.Caption ?? "";

                grava_log("ZApi-Webhook-MensagemImagem", 
                    $"De: {from}", $"URL: {imageUrl}, Legenda: {caption}");

                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                grava_log("ZApi-Webhook-ErroMensagemImagem", ex.Message, ex.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Processa mensagem de áudio
        /// </summary>
        private async Task ProcessarMensagemAudio(ZApiWebhookPayload payload)
        {
            try
            {
                string from = payload.From ?? payload.Phone ?? "Desconhecido";
                string audioUrl = payload.MediaUrl ?? "";

                grava_log("ZApi-Webhook-MensagemAudio", 
                    $"De: {from}", $"URL: {audioUrl}");

                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                grava_log("ZApi-Webhook-ErroMensagemAudio", ex.Message, ex.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Processa mensagem de vídeo
        /// </summary>
        private async Task ProcessarMensagemVideo(ZApiWebhookPayload payload)
        {
            try
            {
                string from = payload.From ?? payload.Phone ?? "Desconhecido";
                string videoUrl = payload.MediaUrl ?? "";
                string caption = payload.Caption ?? "";

                grava_log("ZApi-Webhook-MensagemVideo", 
                    $"De: {from}", $"URL: {videoUrl}, Legenda: {caption}");

                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                grava_log("ZApi-Webhook-ErroMensagemVideo", ex.Message, ex.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Processa mensagem de documento
        /// </summary>
        private async Task ProcessarMensagemDocumento(ZApiWebhookPayload payload)
        {
            try
            {
                string from = payload.From ?? payload.Phone ?? "Desconhecido";
                string docUrl = payload.MediaUrl ?? "";
                // Only the log line uses this name. A missing fileName is shown as "documento.pdf"
                // whatever the actual mimetype.
                string fileName = payload.FileName ?? "documento.pdf";

                grava_log("ZApi-Webhook-MensagemDocumento", 
                    $"De: {from}", $"URL: {docUrl}, Arquivo: {fileName}");

                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                grava_log("ZApi-Webhook-ErroMensagemDocumento", ex.Message, ex.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Processa status de entrega de mensagem
        /// </summary>
        private async Task ProcessarStatusEntrega(ZApiWebhookPayload payload)
        {
            try
            {
                // Reads the delivery fields and logs them. The dispatch switch has no branch that
                // reaches this method.
                string messageId = payload.MessageId ?? "";
                string status = payload.Status ?? "";

                grava_log("ZApi-Webhook-StatusEntrega", 
                    $"MessageId: {messageId}", $"Status: {status}");

                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                grava_log("ZApi-Webhook-ErroStatusEntrega", ex.Message, ex.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Salva o webhook no banco de dados (exemplo/stub)
        /// </summary>
        private async Task SaveWebhookAsync(ZApiWebhookPayload payload, string rawJson)
        {
            try
            {
                // Logs a fixed "STUB" marker with the message id for every processed webhook.
                grava_log("ZApi-Webhook-Persistido", "STUB", payload.MessageId ?? "");

                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                grava_log("ZApi-Webhook-SaveError", ex.Message, rawJson);
            }
        }
    }

    /// <summary>
    /// Modelo para payload de webhook do Z-API
    /// Tolerante a mudanças e configura propriedades flexíveis
    /// </summary>
    public class ZApiWebhookPayload
    {
        /// <summary>ID da instância Z-API</summary>
        [JsonPropertyName("instanceId")]
        public string InstanceId { get; set; }

        /// <summary>Tipo de evento (message, delivery, etc)</summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }

        /// <summary>Evento (alternativa a Type)</summary>
        [JsonPropertyName("event")]
        public string Event { get; set; }

        /// <summary>ID único da mensagem</summary>
        [JsonPropertyName("messageId")]
        public string MessageId { get; set; }

        /// <summary>Número do remetente</summary>
        [JsonPropertyName("from")]
        public string From { get; set; }

        /// <summary>Número do telefone (alternativo a From)</summary>
        [JsonPropertyName("phone")]
        public string Phone { get; set; }

        /// <summary>Nome do remetente</summary>
        [JsonPropertyName("senderName")]
        public string SenderName { get; set; }

        /// <summary>Timestamp (Unix)</summary>
        [JsonPropertyName("timestamp")]
        public long? Timestamp { get; set; }

        /// <summary>Texto da mensagem (pode ser string ou objeto com 'message')</summary>
        [JsonPropertyName("text")]
        public JsonElement? TextRaw { get; set; }

        /// <summary>Retorna o texto da mensagem de forma flexível</summary>
        [JsonIgnore]
        public string Text
        {
            get
            {
                // An absent "text" property, or an explicit "text":null, reads as null rather than
                // "".
                if (!TextRaw.HasValue || TextRaw.Value.ValueKind == JsonValueKind.Undefined || TextRaw.Value.ValueKind == JsonValueKind.Null)
                    return null;

                // "text":"hi" returns "hi".
                if (TextRaw.Value.ValueKind == JsonValueKind.String)
                    return TextRaw.Value.GetString();

                // For an object, string properties are tried in the order message, body, text.
                // {"message":"hi","body":"x"} returns "hi".
                if (TextRaw.Value.ValueKind == JsonValueKind.Object)
                {
                    // Tenta pegar 'message' dentro do objeto
                    if (TextRaw.Value.TryGetProperty("message", out var msgProp) && msgProp.ValueKind == JsonValueKind.String)
                        return msgProp.GetString();

                    // A "message" property that is not a string, e.g. a number, is skipped here
                    // and "body" is tried next.
                    if (TextRaw.Value.TryGetProperty("body", out var bodyProp) && bodyProp.ValueKind == JsonValueKind.String)
                        return bodyProp.GetString();

                    if (TextRaw.Value.TryGetProperty("text", out var textProp) && textProp.ValueKind == JsonValueKind.String)
                        return textProp.GetString();

                    // An object with none of these string properties is returned as its raw JSON,
                    // e.g. "{\"foo\":1}".
                    return TextRaw.Value.GetRawText();
                }

                // Numbers, booleans and arrays use JsonElement.ToString, so "text":42 reads as
                // "42".
                return TextRaw.Value.ToString();
            }
        }

        /// <summary>URL de imagem/mídia</summary>
        [JsonPropertyName("mediaUrl")]
        public string MediaUrl { get; set; }

        /// <summary>Legenda de imagem/mídia</summary>
        [JsonPropertyName("caption")]
        public string Caption { get; set; }

        /// <summary>Nome do arquivo (para documentos)</summary>
        [JsonPropertyName("fileName")]
        public string FileName { get; set; }

        /// <summary>Tipo MIME da mídia</summary>
        [JsonPropertyName("mimetype")]
        public string MimeType { get; set; }

        /// <summary>Status de entrega (delivered, read, etc)</summary>
        [JsonPropertyName("status")]
        public string Status { get; set; }

        /// <summary>Indica se mensagem é de grupo</summary>
        [JsonPropertyName("isGroup")]
        public bool? IsGroup { get; set; }

        /// <summary>Indica se estava aguardando resposta</summary>
        [JsonPropertyName("waitingMessage")]
        public bool? WaitingMessage { get; set; }

        /// <summary>Chat LID (identificador do chat)</summary>
        [JsonPropertyName("chatLid")]
        public string ChatLid { get; set; }

        /// <summary>Número de telefone conectado</summary>
        [JsonPropertyName("connectedPhone")]
        public string ConnectedPhone { get; set; }

        /// <summary>Extensão para capturar propriedades não mapeadas</summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Raw { get; set; }

        /// <summary>Hora em DateTime local</summary>
        public DateTime? TimestampDateTime
        {
            get
            {
                // A missing or null timestamp gives null instead of the Unix epoch.
                if (Timestamp == null)
                    return null;

                // Timestamp is read as whole seconds since the Unix epoch, so 86400 is midnight
                // one day after the epoch. DateTimeOffset.DateTime keeps that offset-zero clock
                // time.
                return DateTimeOffset.FromUnixTimeSeconds(Timestamp.Value).DateTime;
            }
        }
    }
}
