/*
 * Receives message webhooks from the UazAPI WhatsApp service, filters them down to incoming
 * one-to-one text messages, and forwards each one to envioWhats.Index. The raw JSON body is parsed
 * once, and the case-insensitive helpers at the end read fields from whichever nesting level holds
 * them. The company (lempresa) is looked up from the payload's token or instance name. It is then
 * passed to envioWhats through the query string of the same HttpContext. Apart from a malformed
 * body, which gets 400, every path answers 200, even when the message is skipped or processing
 * throws.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Data;
using TelleNo.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

namespace TelleNo.Architecture.Web.Controllers
{
    public class WhatsAppUazApiWebhookController : BaseController
    {
        // Webhook de mensagens da UazAPI
        [HttpPost]
        [Route("webhook/whatsapp-uazapi")]
        [AllowAnonymous]
        [IgnoreAntiforgeryToken]
        public async System.Threading.Tasks.Task<IActionResult> Receive()
        {
            try
            {
                using var sr = new StreamReader(Request.Body, Encoding.UTF8);
                // The whole body is read into memory first, so its length can be logged and the
                // text parsed in a single pass.
                var body = await sr.ReadToEndAsync();

                grava_log_whats("Whats webhook acionado - UazAPI", body.Length + " bytes", "", "", "");

                JsonElement root;
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    // Clone is required because the JsonDocument is disposed at the end of this
                    // block, and root is used long after that.
                    root = doc.RootElement.Clone();
                }
                catch (JsonException jex)
                {
                    grava_log_whats("[UazAPI][Receive] payload inválido", jex.Message, "", "", "");
                    return BadRequest();
                }

                // The event type is taken from top-level EventType, then event, then the event
                // query parameter. Any value other than messages is acknowledged and dropped.
                var eventType = ReadString(root, "EventType");
                if (string.IsNullOrEmpty(eventType)) eventType = ReadString(root, "event");
                if (string.IsNullOrEmpty(eventType)) eventType = Request.Query["event"].ToString();

                if (!string.Equals(eventType, "messages", StringComparison.OrdinalIgnoreCase))
                    return Ok();

                // A missing or non-object data or message falls back to the enclosing element. For
                // {"message":{...}} at the top level, data is root and msg is root.message.
                var data = TryRead(root, "data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Object ? dataEl : root;
                var msg = TryRead(data, "message", out var msgEl) && msgEl.ValueKind == JsonValueKind.Object ? msgEl : data;

                if (msg.ValueKind != JsonValueKind.Object) return Ok();

                // ReadBool is true only for a JSON true, so a string "true" in fromMe or isGroup
                // does not cause the message to be skipped.
                var fromMe = ReadBool(msg, "fromMe");
                if (fromMe) return Ok();

                var isGroup = ReadBool(msg, "isGroup");
                if (isGroup) return Ok();

                var text = "";
                text = ReadString(msg, "text");
                if (string.IsNullOrEmpty(text)) text = ReadString(msg, "content");

                // Unresolved senders are logged and acknowledged, so the webhook is not retried.
                var phone = UazapiWebhookPhone.Resolve(root);
                if (string.IsNullOrEmpty(phone))
                {
                    grava_log_whats(
                        "[UazAPI][Receive] remetente sem telefone resolvido",
                        "Verifique sender_pn, sender, message.chatid, chat.wa_chatid e chat.phone",
                        "Mensagem ignorada antes da validação de telefone",
                        "",
                        "");
                    return Ok();
                }

                var instanceName = ReadString(root, "instanceName");
                if (string.IsNullOrEmpty(instanceName)) instanceName = ReadString(root, "instance");
                var token = ReadString(root, "token");

                var lempresa = "";
                // A token match takes precedence over a substring match of the instance name on
                // uazapiUrl. Only the first row is used, and with no match lempresa stays empty
                // while processing continues.
                if (!string.IsNullOrEmpty(instanceName) || !string.IsNullOrEmpty(token))
                {
                    var sqlEmp = "";
                    if (!string.IsNullOrEmpty(token))
                        sqlEmp = "uazapiInstanceToken = '" + token.Replace("'", "''") + "'";
                    else
                        sqlEmp = "uazapiUrl LIKE '%" + instanceName.Replace("'", "''") + "%'";

                    var tabEmp = ExecutaSQLDataTable("SELECT empresa FROM empresas WHERE " + sqlEmp, fconexaoemp(), "sqlite", "", "", 0, null, "", false);
                    if (tabEmp != null && tabEmp.Rows.Count > 0)
                        lempresa = tabEmp.Rows[0]["empresa"].ToString() ?? "";
                }

                grava_log_whats("[UazAPI][Receive]", "de=" + phone + " lempresa=" + lempresa, text, "", "");

                // Messages with no text or content, such as media without a caption, stop here
                // after being logged.
                if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(phone))
                    return Ok();

                var messageId = ReadString(msg, "id");
                if (string.IsNullOrEmpty(messageId)) messageId = ReadString(msg, "messageid");

                var messageType = ReadString(msg, "type");
                if (string.IsNullOrEmpty(messageType)) messageType = ReadString(msg, "messageType");
                // When neither type nor messageType is present, chat is used.
                if (string.IsNullOrEmpty(messageType)) messageType = "chat";

                // Payload compatível com envioWhats.Index
                var ownerNumber = ReadString(root, "owner");
                if (string.IsNullOrEmpty(ownerNumber)) ownerNumber = ReadString(data, "owner");
                var payload = new
                {
                    phone,           // número do cliente
                    text,            // texto da mensagem
                    messageId,       // id da mensagem
                    messageType,     // chat, image, ...
                    owner = ownerNumber // número da instância (destinatário)
                };

                var payloadJson = JsonSerializer.SerializeToElement(payload);

                // lempresa e origemWebhook na QueryString
                Request.QueryString = new Microsoft.AspNetCore.Http.QueryString(
                    "?lempresa=" + Uri.EscapeDataString(lempresa) + "&origemWebhook=uazapi");

                var env = new envioWhats();
                // envioWhats is created directly rather than routed, so it only sees this request
                // through the HttpContext assigned here.
                env.ControllerContext = new Microsoft.AspNetCore.Mvc.ControllerContext
                {
                    HttpContext = HttpContext
                };

                await env.Index(payloadJson);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, and the final Ok still answers 200.
                grava_log_whats("[UazAPI][Receive] ERRO", ex.Message, ex.StackTrace ?? "", "", "");
            }

            return Ok();
        }

        /// <summary>
        /// Returns the first property whose name matches ignoring case, so EventType also matches
        /// eventType. Non-object elements yield false.
        /// </summary>
        static bool TryRead(JsonElement element, string name, out JsonElement value)
        {
            value = default;
            if (element.ValueKind != JsonValueKind.Object) return false;
            foreach (var prop in element.EnumerateObject())
            {
                if (prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = prop.Value;
                    return true;
                }
            }
            return false;
        }

        static string ReadString(JsonElement element, string name)
        {
            if (!TryRead(element, name, out var val)) return "";
            // Non-string values yield "", so a numeric id reads as empty.
            return val.ValueKind == JsonValueKind.String ? val.GetString() ?? "" : "";
        }

        static bool ReadBool(JsonElement element, string name)
        {
            if (!TryRead(element, name, out var val)) return false;
            return val.ValueKind == JsonValueKind.True;
        }
    }
}
