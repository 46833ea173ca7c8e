/*
 * Turns WhatsApp requests into AI-written text replies. Each method builds a GerarSaudeIARequest,
 * passes it to DefaultWebController.GerarIASaude, and reduces the action result to a plain string
 * for the chat. One path sends dashboard data from geradados for a BI or automatic-insight
 * analysis. The other sends a support question tagged with the channel, phone number and company.
 * Both use the request's service container when no controller is passed, log failures through
 * grava_log_whats, and turn exceptions raised inside their try blocks into fixed Portuguese
 * fallback messages.
 */
using ExcelDataReader;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Logging;
using Microsoft.SqlServer.Server;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ZstdSharp.Unsafe;

namespace TelleNo.Architecture.Web.Controllers
{
    // Centraliza o fluxo compartilhado do canal WhatsApp, com adaptações exclusivas para Telegram.
    public partial class envioWhats : BaseController
    {
        #region === Chamados internos via WhatsApp ===


        /// <summary>
        /// Groups connection URLs, instance ids and tokens for several sending providers. Every
        /// string starts empty except MetaApiVersion, which defaults to v23.0.
        /// </summary>
        private sealed class ConfiguracaoEnvioWhats
        {
            public string Tipo { get; set; } = "";
            public string ZapiUrl { get; set; } = "";
            public string ZapiInstanceId { get; set; } = "";
            public string ZapiInstanceToken { get; set; } = "";
            public string ZapiClientToken { get; set; } = "";
            public string MetaPhoneNumberId { get; set; } = "";
            public string MetaAccessToken { get; set; } = "";
            public string MetaApiVersion { get; set; } = "v23.0";
            public string UazapiUrl { get; set; } = "";
            public string UazapiInstanceToken { get; set; } = "";
        }

        /// <summary>
        /// Both lists start as empty instances rather than null, so code can add to them straight
        /// away.
        /// </summary>
        private sealed class GraficoWhatsPayload
        {
            public string tipo { get; set; } = "";
            public string titulo { get; set; } = "";
            public List<string> rotulos { get; set; } = new List<string>();
            public List<decimal> valores { get; set; } = new List<decimal>();
        }

        /// <summary>
        /// The properties are init-only, so a result is fixed once it is created.
        /// </summary>
        private sealed class ClienteTecnicoWhatsResultado
        {
            public bool BaseDisponivel { get; init; }
            public bool Autorizado { get; init; }
            public string Nome { get; init; } = "";
        }

        /// <summary>
        /// The init-only properties all default to empty strings, so unset fields read as "" rather
        /// than null.
        /// </summary>
        private sealed class CadastroSuporteWhatsEstado
        {
            public string Etapa { get; init; } = "";
            public string Nome { get; init; } = "";
            public string EmpresaInformada { get; init; } = "";
            public string Email { get; init; } = "";
            public string Status { get; init; } = "";
        }

        #region === Saúde do BI ===

        #region === Postbacks internos ===

        /// <summary>
        /// Returns a reply string in every handled case: the AI text, a spend-cap notice, a no-data
        /// message or a generic retry message.
        /// </summary>
        private async Task<string> gerar_dashboard_saude_IA(string lempresa, string login, string projeto, string amigavel, string grupousuario, string dashid, string mensagem, DefaultWebController controller)
        {
            try
            {
                // The data is generated first because the check below and the AI request both read
                // it.
                var resultado = geradados(lempresa, login, projeto, amigavel, grupousuario, dashid);
                var pathr = mpathr() + "/wwwroot/temp";
                // Any occurrence of the SEM_DADOS marker anywhere in the text ends the call before
                // the AI is contacted.
                if (resultado.Contains("SEM_DADOS")) return "Não há dados.";

                // The mode comes from an exact phrase match that ignores case and surrounding
                // spaces. For example, "  insights deste dashboard " gives insightautomatico,
                // while "insights do dashboard" or a null message gives BI.
                var request = new GerarSaudeIARequest
                {
                    Pergunta = mensagem,
                    historico = "nao",
                    tp = string.Equals((mensagem ?? "").Trim(), "Insights deste dashboard", StringComparison.OrdinalIgnoreCase) ? "insightautomatico" : "BI",
                    Resultado = resultado
                };

                // A null controller is resolved from the current request's services, which needs a
                // live HttpContext.
                var aiResult = await (controller ?? HttpContext.RequestServices.GetRequiredService<DefaultWebController>()).GerarIASaude(request);
                switch (aiResult)
                {
                    case OkObjectResult okObjectResult:
                        // JObject.FromObject lets the result value, whatever its type, be read by
                        // key. A null value becomes an empty object, so both lookups below fall
                        // back to their defaults.
                        var jsonObject = JObject.FromObject(okObjectResult.Value ?? new { });
                        var json = jsonObject["message"]?.ToString() ?? "";
                        // A missing ok key counts as success, so a payload with only a message is
                        // returned as is.
                        bool ok = jsonObject["ok"]?.ToObject<bool?>() ?? true;

                        if (!ok)
                        {
                            grava_log_whats("Erro retornado pela IA", json, lempresa, "", "");

                            var detalhe = (json ?? "").ToLowerInvariant();
                            // Spend-cap errors are found by lowercase substring matching on the
                            // message text, so a cap error gets its own wording instead of the
                            // generic retry text.
                            if (detalhe.Contains("monthly spending cap") ||
                                detalhe.Contains("project spend cap") ||
                                detalhe.Contains("monthly spend limit"))
                            {
                                return "O limite mensal de uso da IA foi atingido. Avise o administrador para liberar novas consultas.";
                            }

                            return "Não foi possível concluir a análise agora. Tente novamente em instantes.";
                        }

                        // A successful but blank message becomes "Sem dados!" instead of an empty
                        // reply.
                        return string.IsNullOrWhiteSpace(json) ? "Sem dados!" : json;

                    case JsonResult jsonResult:
                        var jsonResponse = JsonSerializer.Serialize(jsonResult.Value);
                        break;
                }

                // Reached for every result type other than OkObjectResult, including JsonResult.
                return "Sem dados!";
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the user gets the same generic text as an
                // AI failure.
                grava_log_whats("Erro Gera DashBoard", ex.Message, lempresa, "", "");
                return "Não foi possível concluir a análise agora. Tente novamente em instantes.";
            }
        }

        #endregion

        #region === IA oficial de suporte pelo WhatsApp ===

        // IA oficial de suporte da webapp, sem alterar a Saúde do BI do cliente.
        private async Task<string> GerarRespostaIAOficialSuporteWhats(string pergunta, string perguntaOriginal, string telefone, string empresa, DefaultWebController? controller = null)
        {
            try
            {
                // The possibly rewritten question goes in Pergunta, and the user's original
                // wording goes in perguntaTicket. The phone number fills both the solicitante and
                // contato fields.
                var request = new GerarSaudeIARequest
                {
                    Pergunta = pergunta,
                    Prompt = "",
                    historico = "nao",
                    tp = "sup",
                    canal = "whatsapp",
                    perguntaTicket = perguntaOriginal,
                    solicitante = telefone,
                    contato = telefone,
                    empresaOrigem = empresa
                };

                var result = await (controller ?? HttpContext.RequestServices.GetRequiredService<DefaultWebController>()).GerarIASaude(request);

                switch (result)
                {
                    case OkObjectResult okObjectResult:
                        var jsonObject = JObject.FromObject(okObjectResult.Value ?? new { });
                        var json = jsonObject["message"]?.ToString() ?? "";
                        bool ok = jsonObject["ok"]?.ToObject<bool?>() ?? true;

                        // Unlike the dashboard path, a success flag with a blank message counts as
                        // a failure here and is logged.
                        if (ok && !string.IsNullOrWhiteSpace(json))
                        {
                            return json;
                        }

                        grava_log_whats("Erro retornado pela IA de suporte", json, empresa, "", "");

                        var detalhe = (json ?? "").ToLowerInvariant();
                        // Cap phrases found by lowercase substring match get a dedicated notice.
                        // Any other failure falls through to the generic message.
                        if (detalhe.Contains("monthly spending cap") || detalhe.Contains("project spend cap"))
                        {
                            return "O limite mensal da IA de suporte foi atingido. Tente novamente mais tarde.";
                        }

                        // The break leads to the generic message below, which also covers result
                        // types other than OkObjectResult.
                        break;
                }

                return "Não foi possível consultar a ajuda agora. Tente novamente em instantes.";
            }
            catch (Exception ex)
            {
                grava_log_whats("Erro IA oficial suporte", ex.Message, empresa, "", "");
                return "Não foi possível consultar a ajuda agora. Tente novamente em instantes.";
            }
        }

        #endregion
        #endregion
        #endregion
    }
}
