using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers
{
    // AcessarIA is called by MyCheckList (AskAi, CopilotQuery) and by DefaultWebController.46/.54/.55
    // but declared nowhere; this is its plain form, with the parameter names of the named call in
    // DefaultWebController.54. Should the DefaultWeb part bring a fuller one, keep that and drop this.
    public partial class DefaultWebController
    {
        /// <summary>
        /// Sends the system message, the question and the context JSON to the OpenAI chat API with
        /// the user's or company's key (fgptkey) and answers Json(new { message }). Without a key, or
        /// when the call fails, it answers Json(new { erro = true, status = false, message }).
        /// The model is the one asked for, else gpt-4o-mini; respostaJsonEstruturada asks for a JSON
        /// object back. The document, reprocess, record, version and provider arguments are taken
        /// for the callers' form; the answer is not recorded anywhere.
        /// </summary>
        [NonAction]
        public async Task<IActionResult> AcessarIA(string systemMessage, string pergunta, string docId = null, string arquivo = null, bool reprocessar = false, bool salvarRegistro = false, object versao = null, string esforco = null, string ia = null, bool respostaJsonEstruturada = false)
        {
            var key = fgptkey(Session("lempresa"), Session("login"));
            if (string.IsNullOrWhiteSpace(key) || key == "undefined")
                return Json(new { erro = true, status = false, message = "A IA não está configurada para este usuário ou empresa." });
            var model = !string.IsNullOrWhiteSpace(esforco) && esforco.StartsWith("gpt", StringComparison.OrdinalIgnoreCase) ? esforco : "gpt-4o-mini";
            var user = string.IsNullOrWhiteSpace(docId) ? pergunta ?? "" : (pergunta ?? "") + "\n\nDados (JSON):\n" + docId;
            var messages = new List<object> { new { role = "system", content = systemMessage ?? "" }, new { role = "user", content = user } };
            object body = respostaJsonEstruturada
                ? new { model, messages, response_format = new { type = "json_object" } }
                : new { model, messages };
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
                using var response = await client.PostAsync("https://api.openai.com/v1/chat/completions", new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
                var text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    grava_log("AcessarIA: resposta HTTP " + (int)response.StatusCode, text, "", 0);
                    return Json(new { erro = true, status = false, message = "A IA não respondeu agora. Tente novamente." });
                }
                using var doc = JsonDocument.Parse(text);
                var content = doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
                return Json(new { message = content });
            }
            catch (Exception ex)
            {
                grava_log("AcessarIA: falha na chamada", ex.ToString(), "", 0);
                return Json(new { erro = true, status = false, message = "A IA não respondeu agora. Tente novamente." });
            }
        }
    }
}
