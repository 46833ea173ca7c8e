/*
 * Runs one AI request for dashboard creation and returns the model's text. It first checks the
 * requested model and reasoning effort against the user's permissions and the supported options,
 * then resolves the provider and model. Other providers go through AcessarIA, whose action result
 * is unwrapped into text. OpenAI is called directly on the Responses endpoint, with optional
 * attachments; the HTTP outcome is logged and the output_text parts are joined. Every rejection is
 * an InvalidOperationException carrying a user-facing message, and ExecutarIANovoDashboard is the
 * entry point that supplies default options.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace TelleNo.Architecture.Web.Controllers
{
	public partial class DefaultWebController : BaseController
	{
		private async Task<string> ExecutarConsultaIADashboard(NewDashIARequest options, bool permitirSelecaoCentralContabil, JArray anexos, string instructions, string prompt, bool respostaJsonEstruturada)
		{
			// Null option fields become empty strings, and an empty selection means the configured
			// provider and its default model are used.
			var modeloSelecionado = $"{options.modeloIA ?? ""}".Trim();
			var esforcoSelecionado = $"{options.esforcoIA ?? ""}".Trim();
			var provedorSelecionado = NormalizarProvedorIA(modeloSelecionado);
			// These four names select a provider, not a model, so such a choice keeps that
			// provider's default model from fgptmodelo.
			var modeloCentralContabil = modeloSelecionado.Length > 0 && new[] { "chatgpt", "anthropic", "gemini", "deepseek" }.Contains(modeloSelecionado, StringComparer.OrdinalIgnoreCase);
			var adminTrocaModeloCentralContabil = PodeEscolherModeloCentralContabil() && modeloCentralContabil;
			// A model choice passes for dashboard-model admins, for central-accounting admins
			// choosing one of the four provider names, or when the caller sets
			// permitirSelecaoCentralContabil and the user has the central-accounting permission.
			if (modeloSelecionado.Length > 0 && !PodeEscolherModeloDashboardIA() && !adminTrocaModeloCentralContabil && !(permitirSelecaoCentralContabil && PodeEscolherModeloCentralContabil()))
				throw new InvalidOperationException("Somente administradores podem escolher outro modelo nesta criação.");
			// Unlike the model check, an effort choice has no exception for provider names.
			if (esforcoSelecionado.Length > 0 && !PodeEscolherModeloDashboardIA() && !(permitirSelecaoCentralContabil && PodeEscolherModeloCentralContabil()))
				throw new InvalidOperationException("Somente administradores podem escolher outro nível de raciocínio nesta criação.");
			if (modeloSelecionado.Length > 0 && !modeloCentralContabil && !DashboardIaModelOptions.IsSupported(modeloSelecionado))
				throw new InvalidOperationException("Modelo de IA não permitido para criar dashboards.");

			var provedor = modeloSelecionado.Length > 0 ? provedorSelecionado : ObterProvedorIASelecionado();
			var modelo = modeloSelecionado.Length > 0 && !modeloCentralContabil ? modeloSelecionado : fgptmodelo(provedor);
			// Only an explicit selection is checked here for a configured key.
			if (modeloSelecionado.Length > 0 && (!ChaveIAConfigurada(ObterChaveIASelecionada(provedor)) || string.IsNullOrWhiteSpace(provedor)))
				throw new InvalidOperationException("O provedor de IA selecionado não está configurado para este cliente.");
			// Effort applies only to the chatgpt provider and must be listed for the resolved
			// model; for example, choosing "anthropic" with any effort fails here.
			if (esforcoSelecionado.Length > 0 && (provedor != "chatgpt" || !DashboardIaModelOptions.Efforts(modelo).Contains(esforcoSelecionado)))
				throw new InvalidOperationException("Nível de raciocínio incompatível com o modelo selecionado.");

			if (provedor != "chatgpt")
			{
				// Attachments are only sent through the OpenAI path below.
				if (anexos != null && anexos.Count > 0)
					throw new InvalidOperationException("Para analisar imagens ou PDF, selecione um modelo OpenAI com suporte visual. Textos podem usar o provedor configurado.");
				var resposta = await AcessarIA(instructions, prompt, null, "", false, false, null, null, provedor, respostaJsonEstruturada);
				// AcessarIA returns an action result, so its payload is taken from whichever
				// result type it is.
				var body = resposta switch
				{
					JsonResult json => json.Value,
					ObjectResult objeto => objeto.Value,
					ContentResult conteudo => conteudo.Content,
					_ => null
				};
				if (body is string texto)
					return texto;
				// An object payload is read as JSON: erro true or status false means failure,
				// otherwise message, then result, then an empty string is returned.
				var payload = body == null ? new JObject() : JObject.FromObject(body);
				if (payload.Value<bool?>("erro") == true || payload.Value<bool?>("status") == false)
					throw new InvalidOperationException("A IA não concluiu a geração. Tente novamente.");
				return payload.Value<string>("message") ?? payload.Value<string>("result") ?? "";
			}

			var chaveOpenAI = ObterChaveIASelecionada("chatgpt");
			if (string.IsNullOrWhiteSpace(chaveOpenAI))
				throw new InvalidOperationException("Configure uma chave OpenAI para usar este modelo.");
			var payloadResposta = CriarPedidoOpenAIDashboard(modelo, instructions, prompt, esforcoSelecionado);
			// With attachments, the input becomes one user message whose first part is the prompt
			// text, followed by copies of each attachment, so the caller's array is not changed.
			if (anexos != null && anexos.Count > 0)
			{
				var entrada = new JArray { new JObject { ["type"] = "input_text", ["text"] = prompt } };
				foreach (var anexo in anexos) entrada.Add(anexo.DeepClone());
				payloadResposta["input"] = new JArray { new JObject { ["role"] = "user", ["content"] = entrada } };
			}
			// The ten-minute timeout allows for long reasoning runs.
			using var client = new RestClient("https://api.openai.com/v1/responses");
			var request = new RestRequest
			{
				Method = Method.Post,
				Timeout = TimeSpan.FromMinutes(10)
			};
			request.AddHeader("Authorization", $"Bearer {chaveOpenAI}");
			request.AddStringBody(payloadResposta.ToString(Newtonsoft.Json.Formatting.None), DataFormat.Json);
			var response = await client.ExecuteAsync(request);
			JObject responseObject;
			// An unparseable body becomes an empty object so the log entry below is still written.
			try { responseObject = JObject.Parse(response.Content ?? "{}"); }
			catch (Newtonsoft.Json.JsonException) { responseObject = new JObject(); }
			var erroOpenAI = responseObject["error"] as JObject;
			// The key is identified only by the first 12 hex characters of its SHA-256 hash and
			// its last four characters.
			grava_log("Central IA HTTP", new JObject
			{
				["etapa"] = "resposta_openai_dashboard",
				["modelo"] = modelo,
				["chave_origem"] = OrigemChaveIASelecionada("chatgpt"),
				["chave_fingerprint"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(chaveOpenAI))).Substring(0, 12).ToLowerInvariant(),
				["chave_final4"] = chaveOpenAI.Length >= 4 ? chaveOpenAI.Substring(chaveOpenAI.Length - 4) : "",
				["status_http"] = (int)response.StatusCode,
				["request_id"] = response.Headers?.FirstOrDefault(item => string.Equals(item.Name, "x-request-id", StringComparison.OrdinalIgnoreCase))?.Value?.ToString() ?? "",
				["erro_type"] = erroOpenAI?["type"],
				["erro_code"] = erroOpenAI?["code"],
				["erro_param"] = erroOpenAI?["param"],
				["erro_transporte"] = response.ErrorException?.GetType().Name ?? ""
			}.ToString(Newtonsoft.Json.Formatting.None), "", 1);
			// The failure is raised only after logging, so the log keeps the status and error
			// fields.
			if (!response.IsSuccessful)
				throw new InvalidOperationException("A OpenAI não concluiu a geração com o modelo selecionado. Verifique o acesso ao modelo e os limites da conta, ou tente novamente.");
			var corpo = JObject.Parse(response.Content ?? "{}");
			// Any status other than "completed" is rejected, even when the HTTP call succeeded.
			if (corpo.Value<string>("status") != "completed")
				throw new InvalidOperationException("A IA retornou uma geração incompleta. Tente novamente.");
			// Content parts of every message item in output are flattened into one list.
			var mensagens = ((corpo["output"] as JArray ?? new JArray()).OfType<JObject>().Where(item => item.Value<string>("type") == "message")
				.SelectMany(item => (item["content"] as JArray ?? new JArray()).OfType<JObject>())).ToList();
			// A single refusal part fails the whole generation.
			if (mensagens.Any(item => item.Value<string>("type") == "refusal"))
				throw new InvalidOperationException("A IA não pôde atender a este pedido. Solicite apenas um painel visual de consulta.");
			// Text parts are joined in order with no separator.
			var textoResposta = string.Concat(mensagens.Where(item => item.Value<string>("type") == "output_text").Select(item => item.Value<string>("text")));
			if (string.IsNullOrWhiteSpace(textoResposta))
				throw new InvalidOperationException("A IA não retornou conteúdo para o dashboard.");
			return textoResposta;
		}
	
		/// <summary>
		/// Dashboard generation by AI with the chosen model and effort (and attachments for
		/// OpenAI): ExecutarConsultaIADashboard with these options.
		/// </summary>
		private Task<string> ExecutarIANovoDashboard(string instructions, string prompt, NewDashIARequest options, JArray anexos = null, bool permitirSelecaoCentralContabil = false, bool respostaJsonEstruturada = false)
		{
			// Null options become a default request, so the checks above see no model or effort
			// selection.
			return ExecutarConsultaIADashboard(options ?? new NewDashIARequest(), permitirSelecaoCentralContabil, anexos, instructions, prompt, respostaJsonEstruturada);
		}
}
}
