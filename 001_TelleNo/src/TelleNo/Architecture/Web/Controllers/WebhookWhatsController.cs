/*
 * Receives a POST webhook, checks its Client-Token header against a fixed value, and reads the raw
 * JSON body dynamically. It takes a sender number and message text from value.data, strips chat-id
 * suffixes from the number, and logs both. It then forwards them as a query string to the
 * /envioWhats route through InternalCallHelper, using the current HttpContext.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace TelleNo.Architecture.Web.Controllers {

    public class WhatsAppWebhookDto {
        public string @event { get; set; }
        public string instance { get; set; }
        public WhatsAppData data { get; set; }
        public string sender { get; set; }
        public string ispostm { get; set; }
    }

    public class WhatsAppData {
        public WhatsAppKey key { get; set; }
        public string pushName { get; set; }
        public WhatsAppMessage message { get; set; }
        public string messageType { get; set; }
    }

    public class WhatsAppKey {
        public string remoteJid { get; set; }
        public bool fromMe { get; set; }
        public string id { get; set; }
    }

    public class WhatsAppMessage {
        public string conversation { get; set; }
    }

    public class WebhookWhatsController : BaseController {
        private readonly envioWhats _envio;

        public WebhookWhatsController(envioWhats envio) {
            _envio = envio;
        }

        [HttpPost]
        public async Task<IActionResult> ReceiveFromZApi() {

            string header = Request.Headers["Client-Token"];

            // Only records whether the header was present, writing *** in place of its value so
            // the token itself stays out of the log.
            grava_log_whats("entrou1", string.IsNullOrEmpty(header) ? "" : "***", "", "", "");

            // A missing or different header gets a 401 before the body is read.
            if (header != "CLIENT_TOKEN_PLACEHOLDER") {
                return Unauthorized();
            }

            using (var reader = new StreamReader(Request.Body)) {

                var clienteFroms = "";
                var mensagem_texto = "";

                string body = await reader.ReadToEndAsync();

                dynamic dados = JsonConvert.DeserializeObject(body);

                // The null-conditional chain yields null when value, data or from is absent, or
                // when the body deserializes to null.
                clienteFroms = dados?.value?.data?.from;
                mensagem_texto = dados?.value?.data?.text;

                if (!string.IsNullOrEmpty(clienteFroms)) {
                    clienteFroms = clienteFroms.Replace("@c.us", "").Replace("@s.whatsapp.net", "");
                }

                grava_log_whats("numero", clienteFroms, mensagem_texto, "", "");

                // A null text is sent as an empty mensagem parameter.
                var url = $"/envioWhats?numero={clienteFroms}&mensagem={Uri.EscapeDataString(mensagem_texto ?? "")}";

                await InternalCallHelper.InvokeControllerInternally(
                        HttpContext,
                        url
                );

                // The internal call's result is not inspected, so 200 is returned once it
                // completes.
                return Ok();
            }
        }
    }
}
