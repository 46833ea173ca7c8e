/*
 * Handles controller actions for dashboard editing and for AI-assisted dashboards. It reads and
 * replaces the Query element of a named data source in a module's dashboard XML file. It checks AI
 * formulas against an allow-list and turns them into calculated fields, rewriting the plan items
 * to use them. It lists the AI providers and models that have keys configured, and routes prompts
 * through AcessarIA, which wraps ExecutarIA results in a JSON shape with a "message" field.
 * Session values (login, adm, lempresa, modulo) decide access to model choice, connection counts
 * and dashboard reference files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.Linq;
using DevExpress.DashboardCommon;
using System.Data.Common;
using System.Data.SQLite;
using DevExpress.Data.Filtering;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using DevExpress.DashboardWeb;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.StaticFiles;
using System.Diagnostics.CodeAnalysis;
using GoogleApi;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Memory;

namespace TelleNo.Architecture.Web.Controllers
{
	public partial class DefaultWebController : BaseController
	{
		#region Editar XML Dashboard
		/// <summary>
		/// Replaces the first Query element under the selected data source with the XML sent in
		/// dados.query, then saves the file in place. It returns null on success and a 500 with a
		/// generic message on any failure.
		/// </summary>
		[HttpPost]
		public Object EditarQueryDataSource([FromBody] Prop dados)
		{
			try
			{
				// The path is built from the current session module, so a dashboard is only found
				// inside that module's DashboardWeb folder.
				var caminhoPasta = CaminhoDashboardXml(dados.dashboardIdSelected);

				XDocument doc = XDocument.Load(caminhoPasta);

				// A data source element with no Name attribute throws here, and a missing data
				// source leaves null, which fails on the next line. Both cases end in the catch
				// block.
				var datasource = doc
								.Descendants("Dashboard")          // raiz
								.Descendants("DataSources")
								.Elements()
								.FirstOrDefault(
									d => (d.Attribute("Name").Value ?? "") == (dados.dataSourceIdSelected ?? "")
								);

				var elementoParaAlterar = datasource.Descendants("Query")
											   .FirstOrDefault();

				// The new content must be one well-formed XML element, or Parse throws and nothing
				// is saved.
				var novoconteudo = XElement.Parse(dados.query);

				// Only the first Query descendant is swapped. If the data source has no Query, the
				// null reference throws and the file is left unchanged.
				elementoParaAlterar.ReplaceWith(novoconteudo);

				doc.Save(caminhoPasta);
			}
			catch (Exception erro)
			{
				grava_log("Erro ao salvar", erro.Message, "", 0);
				return StatusCode(500, new { message = "Erro ao salvar. Consulte o log do servidor." });
			}

			return null;
		}

		/// <summary>
		/// Returns the first Query element of the selected data source as XML text. It returns an
		/// empty string when there is none, and null after logging when lookup or loading fails.
		/// </summary>
		[HttpPost]
		public String ObtenhaQueryDataSource([FromBody] Prop dados)
		{
			try
			{
				var caminhoPasta = CaminhoDashboardXml(dados.dashboardIdSelected);

				XDocument doc = XDocument.Load(caminhoPasta);

				var elementoque = doc
									.Descendants("Dashboard")          // raiz
									.Descendants("DataSources")
									.Elements()
									.FirstOrDefault(
										d => (d.Attribute("Name").Value ?? "") == (dados.dataSourceIdSelected ?? "")
									);

				var elementoParaAlterar = elementoque.Descendants("Query")
													.FirstOrDefault();

				// Unlike the edit action, a data source without a Query element gives an empty
				// string instead of an error.
				if (elementoParaAlterar != null)
				{
					var xmlEncontradoString = elementoParaAlterar.ToString();

					return xmlEncontradoString;
				}
				else
				{
					return string.Empty;
				}
			}
			catch (Exception erro)
			{
				grava_log("Erro ao salvar", erro.Message, "", 0);
			}

			return null;
		}

		/// <summary>
		/// Builds the full path of a dashboard XML file and rejects ids that resolve outside the
		/// module's DashboardWeb folder. For example, an id of "../x" normalizes to a parent folder
		/// and fails the prefix check.
		/// </summary>
		private string CaminhoDashboardXml(string dashboardId)
		{
			var pasta = Path.GetFullPath(mpath("") + "/intranet/" + Session("modulo") + "/DashboardWeb/");
			var caminho = Path.GetFullPath(mpath("") + "/intranet/" + Session("modulo") + "/DashboardWeb/" + dashboardId + ".xml");
			// Both strings go through GetFullPath, so ".." segments are resolved before the
			// comparison.
			if (!caminho.StartsWith(pasta, StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException("Dashboard inválido.");
			// Backslashes become forward slashes, so the path returned differs from the one
			// compared above only in separators.
			return caminho.Replace("\\", "/");
		}
		#endregion

		/// <summary>
		/// Parses a user formula with the DevExpress criteria parser and walks the tree, accepting
		/// only literals, known field names, a fixed set of functions, unary plus and minus, and
		/// arithmetic or comparison operators. For example, "[Valor] * 2" parses to a Multiply node
		/// with the property Valor and the value 2, and is returned in legacy text form.
		/// </summary>
		private static string ValidarFormulaDashboardIA(
			string expression,
			IEnumerable<string> fields)
		{
			if (string.IsNullOrWhiteSpace(expression) ||
				expression.Length > 4000)
			{
				throw new InvalidOperationException(
					"Informe uma expressão de cálculo com até 4.000 caracteres.");
			}

			// Distinct uses the same case-insensitive comparer as the dictionary, so names that
			// differ only in case don't make ToDictionary throw on a duplicate key.
			var known = fields
				.Where(x => !string.IsNullOrWhiteSpace(x))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToDictionary(x => x, x => x, StringComparer.OrdinalIgnoreCase);

			CriteriaOperator criteria;

			try
			{
				// Any parse exception is turned into one user-facing message; the parser's own
				// detail is dropped.
				criteria = CriteriaOperator.Parse(expression);
			}
			catch
			{
				throw new InvalidOperationException(
					"A expressão do campo calculado é inválida. Revise a fórmula antes de criar o dashboard.");
			}

			if (criteria is null)
			{
				throw new InvalidOperationException(
					"A expressão de cálculo está vazia.");
			}

			// The node count is shared by every recursive call through the closure, so the 2000
			// limit applies to the whole tree and not to each branch.
			var nodes = 0;

			void validate(CriteriaOperator node, int depth)
			{
				// A null operand, more than 2000 nodes, or nesting deeper than 64 all give the
				// same complexity error.
				if (node is null || ++nodes > 2000 || depth > 64)
				{
					throw new InvalidOperationException(
						"A expressão possui complexidade inválida.");
				}

				switch (node)
				{
					// Literal values need no further checks and end the branch.
					case OperandValue operand:
						break;

					case FunctionOperator function:
					{
						var name = function.OperatorType switch
						{
							FunctionOperatorType.IsNull => "isnull",
							FunctionOperatorType.Iif => "iif",
							FunctionOperatorType.DateDiffDay => "datediffday",
							FunctionOperatorType.Ascii => "ascii",
							FunctionOperatorType.Char => "char",
							FunctionOperatorType.GetDate => "getdate",
							FunctionOperatorType.Today => "today",
							FunctionOperatorType.Substring => "substring",
							_ => ""
						};

						if (string.IsNullOrWhiteSpace(name))
						{
							throw new InvalidOperationException(
								$"Função não permitida: {function.OperatorType}.");
						}

						foreach (var operand in function.Operands)
						{
							validate(operand, depth + 1);
						}

						break;
					}

					case OperandProperty property:
					{
						// Only the segment before the first dot is checked. "Cliente.Nome" passes
						// when a field named Cliente is known.
						var current = property.PropertyName.Split('.')[0];

						if (!known.ContainsKey(current))
						{
							throw new InvalidOperationException(
								$"Campo desconhecido: {current}.");
						}

						break;
					}

					case UnaryOperator unary:
					{
						// Unary Not and any other unary operator are rejected. Return here has the
						// same effect as break.
						if (unary.OperatorType == UnaryOperatorType.Plus ||
							unary.OperatorType == UnaryOperatorType.Minus)
						{
							validate(unary.Operand, depth + 1);
							return;
						}

						throw new InvalidOperationException(
							$"Operador unário não permitido: {unary.OperatorType}.");
					}

					case BinaryOperator binary:
					{
						// Logical And/Or and bitwise operators are not in this list, so formulas
						// combining conditions with them are rejected.
						var allowed = (
							binary.OperatorType == BinaryOperatorType.Plus ||
							binary.OperatorType == BinaryOperatorType.Minus ||
							binary.OperatorType == BinaryOperatorType.Multiply ||
							binary.OperatorType == BinaryOperatorType.Divide ||
							binary.OperatorType == BinaryOperatorType.Modulo ||
							binary.OperatorType == BinaryOperatorType.Equal ||
							binary.OperatorType == BinaryOperatorType.NotEqual ||
							binary.OperatorType == BinaryOperatorType.Greater ||
							binary.OperatorType == BinaryOperatorType.GreaterOrEqual ||
							binary.OperatorType == BinaryOperatorType.Less ||
							binary.OperatorType == BinaryOperatorType.LessOrEqual
						);

						if (!allowed)
						{
							throw new InvalidOperationException(
								$"Operador binário não permitido: {binary.OperatorType}.");
						}

						validate(binary.LeftOperand, depth + 1);
						validate(binary.RightOperand, depth + 1);
						break;
					}

					default:
						throw new InvalidOperationException(
							$"Elemento não permitido na fórmula: {node.GetType().Name}.");
				}
			}

			validate(criteria, 0);

			// The normalized text, not the user's input, is what callers store as the field
			// expression.
			return criteria.LegacyToString();
		}

		/// <summary>
		/// For each plan item with a formula, it validates the formula, adds a uniquely named
		/// calculated field to the data source, records it in fields, and rewires the item's fields
		/// to use it. The fields list must be non-null, since it is read directly and appended to.
		/// </summary>
		private static void PrepararCalculosDashboardIA(
			IDashboardDataSource source,
			List<DashboardPlanItem> items,
			List<CampoInfo> fields,
			List<CampoInfo> serverFields)
		{
			// Both the Field and Nome of every known column count as names a formula may
			// reference, along with calculated fields already on the source.
			var availableConcreteFields = (fields ?? new List<CampoInfo>())
				.Concat(serverFields ?? new List<CampoInfo>())
				.SelectMany(f => new[] { f.Field, f.Nome })
				.Concat(
					source.CalculatedFields
						.Select(f => f.Name)
				)
				.Where(n => !string.IsNullOrWhiteSpace(n))
				.ToList();

			// This set holds every name already taken, so generated names never clash with a
			// column or an existing calculated field.
			var names = new HashSet<string>(
				availableConcreteFields
					.Concat(fields.Select(f => f.Field ?? f.Nome)),
				StringComparer.OrdinalIgnoreCase);
			var nextId = 1;

			// The allowed-name list is built once before this loop, so a formula can't reference a
			// field created for an earlier item in the same call.
			foreach (var item in items.Where(i => !string.IsNullOrWhiteSpace(i.formula)))
			{
				var expression = ValidarFormulaDashboardIA(
					item.formula,
					availableConcreteFields);

				string name;
				// nextId keeps rising across items. If IA_Calculo_1 is already taken, the first
				// new field becomes IA_Calculo_2 and the next tries IA_Calculo_3.
				do
				{
					name = "IA_Calculo_" + nextId++;
				}
				while (!names.Add(name));

				// A missing type defaults to "number", and the lowercasing lets "Number" or "DATE"
				// pass the check below.
				var type = (item.formulaType ?? "number").ToLowerInvariant();

				if (!new[] { "number", "string", "date", "boolean" }.Contains(type))
				{
					throw new InvalidOperationException(
						"Tipo de campo calculado inválido.");
				}

				// Number formulas use CalculatedFieldType.Auto so the engine infers the numeric
				// type. The other three map to explicit types.
				source.CalculatedFields.Add(new CalculatedField
				{
					Name = name,
					Expression = expression,
					DataMember = source.Name,
					DataType = type switch
					{
						"number" => CalculatedFieldType.Auto,
						"string" => CalculatedFieldType.String,
						"date" => CalculatedFieldType.DateTime,
						"boolean" => CalculatedFieldType.Boolean,
						_ => CalculatedFieldType.Object
					}
				});

				fields.Add(new CampoInfo
				{
					Nome = name,
					Field = name,
					Tipo = type == "number" ? "Double" : type == "date" ? "DateTime" : type == "boolean" ? "Boolean" : "String"
				});

				// A numeric result becomes the item's single value. Any category field stays first
				// in fields, followed by the new field.
				if (type == "number")
				{
					item.field = name;
					item.valueFields = new List<string> { name };
					item.fields = new List<string>();

					if (!string.IsNullOrWhiteSpace(item.categoryField))
					{
						item.fields.Add(item.categoryField);
					}

					item.fields.Add(name);
				}
				else
				{
					// A non-numeric result becomes the category instead, listed before the item's
					// existing value fields.
					item.categoryField = name;
					item.fields = new List<string> { name };
					item.fields.AddRange(item.valueFields ?? new List<string>());
				}

				// The item keeps the normalized expression, matching what was stored on the
				// calculated field.
				item.formula = expression;
			}
		}
		#region funcoes_IA
		[NonAction]
		public async Task<IActionResult> AcessarIAPersonalizacao(string systemMessage, string pergunta, string indicadoresJson, string arquivopdf, string modelo, string esforco, bool permitirSelecaoCentralContabil = false)
		{
			// CONF-03: o seletor de modelo é um recurso de dashboard; fora dele, rotas legadas preservam a configuração clássica.
			if (string.IsNullOrWhiteSpace(modelo) && string.IsNullOrWhiteSpace(esforco))
			{
				// With neither a model nor an effort given, the call uses the server's configured
				// provider and effort.
				return await AcessarIAConfigurada(systemMessage, pergunta, indicadoresJson, arquivopdf, respostaJsonEstruturada: true);
			}

			// Null model or effort values become empty strings before being handed on as dashboard
			// options.
			var opcoes = new NewDashIARequest { modeloIA = modelo ?? "", esforcoIA = esforco ?? "" };
			if (permitirSelecaoCentralContabil)
			{
				// On the central accounting path the JSON data is appended to the question text
				// instead of being passed separately, and the reply is wrapped as { message }.
				var dados = string.IsNullOrWhiteSpace(indicadoresJson) ? pergunta : pergunta + "\n\nDADOS CONTÁBEIS EM JSON:\n" + indicadoresJson;
				var textoCentral = await ExecutarIANovoDashboard(systemMessage, dados, opcoes, permitirSelecaoCentralContabil: true, respostaJsonEstruturada: true);
				return Json(new { message = textoCentral });
			}
			return await AcessarIA(systemMessage, pergunta, indicadoresJson, arquivopdf, false, false, opcoes, null, null, true);
		}

		/// <summary>
		/// For the chatgpt provider it reads the global effort level for the configured model and
		/// passes it as the reasoning level. Other providers get an empty level.
		/// </summary>
		[NonAction]
		public Task<IActionResult> AcessarIAConfigurada(string systemMessage, string pergunta, string indicadoresJson, string arquivopdf, bool fluxoApresentacao = false, bool fluxoPlanoApresentacao = false, bool respostaJsonEstruturada = false)
		{
			var provedor = ObterProvedorIASelecionado();
			var modelo = provedor == "chatgpt" ? NivelGlobalDashboardIA(fgptmodelo(provedor)) : "";
			return AcessarIA(systemMessage, pergunta, indicadoresJson, arquivopdf, fluxoApresentacao, fluxoPlanoApresentacao, null, modelo, null, respostaJsonEstruturada);
		}

		/// <summary>
		/// Model choice is limited to sessions marked adm or logged in as adm or master.
		/// </summary>
		private bool PodeEscolherModeloDashboardIA() => Session("adm") == "sim" || Session("login") == "adm" || Session("login") == "master";
		/// <summary>
		/// Any logged-in session may choose among providers for the central accounting flow.
		/// </summary>
		private bool PodeEscolherModeloCentralContabil() => !string.IsNullOrWhiteSpace(Session("login"));

		/// <summary>Expõe apenas as opções que possuem chave configurada no servidor atual.</summary>
		[HttpGet]
		public async Task<IActionResult> ModelosNovoDashboardIA()
		{
			// Builds the model list for the new-dashboard selector. The configured OpenAI model is
			// listed under id "chatgpt", and admins also see the other supported models reported
			// for the key. Anthropic, Gemini and DeepSeek are added only when their keys are set.
			var canChooseModels = PodeEscolherModeloDashboardIA();
			var provider = ObterProvedorIASelecionado();
			var configured = fgptmodelo(provider);
			var options = new List<(string id, string label, string provider, string[] efforts)>();
			var openAiKey = ObterChaveIASelecionada("chatgpt");
			// Effort levels for the configured OpenAI entry are exposed only to admins. Other
			// sessions see it without efforts.
			if (ChaveIAConfigurada(openAiKey))
			{
				// IP-03: só super-administradores alteram a seleção do projeto.
				var configuredOpenAiModel = fgptmodelo("chatgpt");
				options.Add((
					"chatgpt",
					"ChatGPT · " + configuredOpenAiModel,
					"chatgpt",
					canChooseModels ? DashboardIaModelOptions.Efforts(configuredOpenAiModel) : Array.Empty<string>()));
				if (canChooseModels)
				{
					// The model listing call runs on a thread-pool thread so the request thread is
					// not blocked while it waits.
					var available = await Task.Run(() => ConfiguracoesController.ListAvailableModelsGPT(openAiKey));
					options.AddRange(available
						.Where(DashboardIaModelOptions.IsSupported)
						.Where(id => !string.Equals(id, configuredOpenAiModel, StringComparison.OrdinalIgnoreCase))
						.Distinct(StringComparer.OrdinalIgnoreCase)
						.Select(id => (
							id,
							"ChatGPT · " + id,
							"chatgpt",
							DashboardIaModelOptions.Efforts(id))));
				}
			}
			foreach (var nativeProvider in new[] { (id: "anthropic", label: "Anthropic"), (id: "gemini", label: "Gemini"), (id: "deepseek", label: "DeepSeek") })
			{
				if (ChaveIAConfigurada(ObterChaveIASelecionada(nativeProvider.id)))
				{
					options.Add((nativeProvider.id, nativeProvider.label + " · " + fgptmodelo(nativeProvider.id), nativeProvider.id, Array.Empty<string>()));
				}
			}
			// The count is of distinct providers, not entries, so several ChatGPT models still
			// count as one.
			var providerCount = options.Select(item => item.provider).Distinct(StringComparer.OrdinalIgnoreCase).Count();
			var canChooseProviders = PodeEscolherModeloCentralContabil();
			// For example, a logged-in non-admin with OpenAI and Gemini keys gets a selector with
			// two options. With only OpenAI configured, allowSelection is false and options is
			// empty.
			var allowSelection = canChooseModels || (canChooseProviders && providerCount > 1);
			return Json(new
			{
				allowSelection,
				model = configured,
				provider = provider,
				effort = NivelGlobalDashboardIA(configured),
				efforts = provider == "chatgpt" ? DashboardIaModelOptions.Efforts(configured) : Array.Empty<string>(),
				options = allowSelection ? options.Select(item => new { id = item.id, label = item.label, provider = item.provider, efforts = item.efforts }).ToArray() : Array.Empty<object>()
			});
		}

		/// <summary>Lista e escolhe o provedor global da Central Contábil sem persistir a escolha como preferência do utilizador.</summary>
		[HttpGet]
		public async Task<IActionResult> OpcoesIaCentralContabil()
		{
			// Builds the central accounting selector. OpenAI entries use the model name itself as
			// id, while the other providers use their provider id.
			var canChooseModels = PodeEscolherModeloCentralContabil();
			var configured = new List<(string id, string label, string[] efforts)>();
			var openAiKey = ObterChaveIASelecionada("chatgpt");
			var configuredOpenAiModel = fgptmodelo("chatgpt");
			if (ChaveIAConfigurada(openAiKey))
			{
				// Sessions without a login only see the configured model rather than the full list
				// from the key.
				var models = canChooseModels
					? await Task.Run(() => ConfiguracoesController.ListAvailableModelsGPT(openAiKey))
					: new List<string> { configuredOpenAiModel };
				// The configured model is put first when the listing lacks it, but the IsSupported
				// filter below can still drop it.
				if (!models.Contains(configuredOpenAiModel, StringComparer.OrdinalIgnoreCase)) models.Insert(0, configuredOpenAiModel);
				configured.AddRange(models.Where(DashboardIaModelOptions.IsSupported).Distinct(StringComparer.OrdinalIgnoreCase)
					.Select(model => (model, "ChatGPT · " + model, DashboardIaModelOptions.Efforts(model))));
			}
			foreach (var nativeProvider in new[] { (id: "anthropic", label: "Anthropic"), (id: "gemini", label: "Gemini"), (id: "deepseek", label: "DeepSeek") })
			{
				if (ChaveIAConfigurada(ObterChaveIASelecionada(nativeProvider.id))) configured.Add((nativeProvider.id, nativeProvider.label + " · " + fgptmodelo(nativeProvider.id), Array.Empty<string>()));
			}
			var currentProvider = ObterProvedorIASelecionado();
			// The configured OpenAI model is preferred when it is an option; otherwise a
			// non-chatgpt current provider is tried.
			var defaultOption = configured.Any(item => string.Equals(item.id, configuredOpenAiModel, StringComparison.OrdinalIgnoreCase)) ? configuredOpenAiModel : currentProvider == "chatgpt" ? configuredOpenAiModel : currentProvider;
			if (!configured.Any(item => string.Equals(item.id, defaultOption, StringComparison.OrdinalIgnoreCase)))
			{
				// If neither candidate is listed, the first option wins. With no options at all,
				// the default tuple has a null id, which becomes "".
				defaultOption = configured.FirstOrDefault().id ?? "";
			}
			// Only supported OpenAI model ids carry a default effort; provider ids get "".
			var defaultEffort = DashboardIaModelOptions.IsSupported(defaultOption) ? NivelGlobalDashboardIA(defaultOption) : "";
			return Json(new
			{
				allowSelection = canChooseModels,
				model = defaultOption,
				effort = defaultEffort,
				options = configured.Select(item => new { id = item.id, label = item.label, efforts = item.efforts }).ToArray()
			});
		}

		/// <summary>
		/// Calls AcessarIA with only instructions, prompt and dashboard options, and extracts the
		/// "message" text. It expects a JsonResult, since the cast throws for any other result
		/// type.
		/// </summary>
		private async Task<string> AcessarIANovoDashboard(string instructions, string prompt, NewDashIARequest options)
		{
			var result = await AcessarIA(instructions, prompt, null, "", false, false, options, null, null, false);
			var payload = JObject.FromObject(((JsonResult)result).Value);
			return payload.Value<string>("message") ?? "";
		}

		/// <summary>
		/// Builds an OpenAI request body. For example, model m, effort "low" gives {model:m,
		/// store:false, instructions, input, reasoning:{effort:"low"}}.
		/// </summary>
		private static Newtonsoft.Json.Linq.JObject CriarPedidoOpenAIDashboard(string model, string instructions, string prompt, string effort)
		{
			// An effort the model doesn't list is rejected before any request is built; an empty
			// effort skips the check.
			if (!string.IsNullOrWhiteSpace(effort) && !DashboardIaModelOptions.Efforts(model).Contains(effort))
			{
				throw new InvalidOperationException("Nível de raciocínio incompatível com o modelo selecionado.");
			}
			var payload = new Newtonsoft.Json.Linq.JObject
			{
				["model"] = model,
				["store"] = false,
				["instructions"] = instructions,
				["input"] = prompt
			};
			// Without an effort the reasoning object is left out, so the provider applies its own
			// default.
			if (!string.IsNullOrWhiteSpace(effort))
			{
				payload["reasoning"] = new Newtonsoft.Json.Linq.JObject { ["effort"] = effort };
			}
			return payload;
		}

		/// <summary>
		/// Returns the global esforcogpt value from config.ini only when the given model lists it.
		/// For example, a stored "high" with a model that lacks "high" gives "".
		/// </summary>
		private string NivelGlobalDashboardIA(string model)
		{
			var effort = cread(mpathr() + "/config.ini", "esforcogpt", "", 0).Trim();
			return DashboardIaModelOptions.Efforts(model).Contains(effort) ? effort : "";
		}
		#endregion

		#region Referências técnicas do dashboard

		/// <summary>Resolve o XML do dashboard apenas no projeto/dataset da empresa atual do administrador.</summary>
		private string CaminhoDashboardReferenciaIA(string dashboardId)
		{
			// Requires an admin session with a selected company and module before any path is
			// built.
			if (string.IsNullOrWhiteSpace(Session("login")) || !PodeEscolherModeloDashboardIA() || string.IsNullOrWhiteSpace(Session("lempresa")) || string.IsNullOrWhiteSpace(Session("modulo")))
				throw new InvalidOperationException("Acesso permitido somente ao administrador do projeto atual.");
			// The id may only hold letters, digits, underscore and hyphen, 1 to 120 characters, so
			// separators and ".." are rejected up front.
			if (!Regex.IsMatch(dashboardId ?? "", "\\A[A-Za-z0-9_-]{1,120}\\z"))
				throw new InvalidOperationException("Dashboard inválido.");
			var baseProjeto = Path.GetFullPath(mpath(""));
			var caminho = Path.GetFullPath(Path.Combine(baseProjeto, "intranet", Session("modulo"), "DashboardWeb", dashboardId + ".xml"));
			// The separator is appended so a sibling folder that shares the base path as a prefix
			// does not pass. The file must also already exist.
			if (!caminho.StartsWith(baseProjeto + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(caminho))
				throw new InvalidOperationException("Dashboard não encontrado no projeto atual.");
			FileSystemInfo atual = new FileInfo(caminho);
			// Walks from the file up to the project base, refusing any level that is a reparse
			// point. If the base is never matched, the loop ends when the root's parent is null.
			while (atual != null)
			{
				if ((atual.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("O diretório do dashboard não pode ser um link.");
				if (string.Equals(atual.FullName, baseProjeto, StringComparison.OrdinalIgnoreCase)) break;
				atual = atual is FileInfo arquivo ? arquivo.Directory : ((DirectoryInfo)atual).Parent;
			}
			return caminho;
		}

		/// <summary>
		/// A stored reference is tied to this dashboard path, user login and request context. A
		/// change in any of them makes it a different scope.
		/// </summary>
		private string EscopoReferenciaIA(string path) => JsonConvert.SerializeObject(new[] { path, Session("login"), ContextManager.GetCurrentCtx() });

		/// <summary>Retorna o total consultado com parâmetro e permissão governados pelo servidor.</summary>
		[HttpGet]
		public IActionResult QuantidadeConexoesDashboardIA(string dashboardId)
		{
			// Authorization failures from the helper become 403. Any other error is logged in full
			// and reported as 503.
			try
			{
				var empresa = EmpresaConexoesDashboardIA();
				return Json(new { quantidadeConexoes = ContarConexoesDashboardIA(empresa) });
			}
			catch (InvalidOperationException) { return StatusCode(403, new { message = "Empresa ou dashboard indisponível." }); }
			catch (Exception ex) { grava_log("QuantidadeConexoesDashboardIA", ex.ToString(), "", 1); return StatusCode(503, new { message = "Falha ao consultar conexões. Consulte o log do servidor." }); }
		}

		private string EmpresaConexoesDashboardIA()
		{
			var empresa = Session("lempresa");
			// The placeholder text "Selecione uma empresa" counts as no company selected.
			if (string.IsNullOrWhiteSpace(Session("login")) || !PodeEscolherModeloDashboardIA() || string.IsNullOrWhiteSpace(empresa) || empresa == "Selecione uma empresa")
				throw new InvalidOperationException("Selecione uma empresa em uma sessão administrativa válida.");
			return empresa;
		}

		/// <summary>Consulta apenas a quantidade total de conexões da empresa informada.</summary>
		private long ContarConexoesDashboardIA(string empresa)
		{
			// The database is opened read-only, and FailIfMissing makes opening fail when the file
			// is absent instead of creating an empty database.
			var b = new SQLiteConnectionStringBuilder(fconexaocon()) { ReadOnly = true, FailIfMissing = true };
			using (var conn = new SQLiteConnection(b.ToString()))
			{
				conn.Open();
				using (var cmd = conn.CreateCommand())
				{
					// The company is passed as a parameter, not joined into the SQL text.
					cmd.CommandText = "SELECT COUNT(*) FROM conexoes WHERE empresa = @empresa";
					cmd.Parameters.AddWithValue("@empresa", empresa);
					return Convert.ToInt64(cmd.ExecuteScalar());
				}
			}
		}

		/// <summary>Redireciona para a lista de conexões da sessão atual ou para a criação de uma nova conexão.</summary>
		[HttpGet]
		public IActionResult AbrirConexoesDashboardIA(string dashboardId)
		{
			// A zero count sends the user to create a connection; any other count opens the list
			// filtered by company.
			string empresa;
			long quantidade;
			try
			{
				// Reutiliza exatamente a mesma autorização e a mesma consulta parametrizada da contagem de conexões.
				empresa = EmpresaConexoesDashboardIA();
				quantidade = ContarConexoesDashboardIA(empresa);
			}
			catch (InvalidOperationException) { return StatusCode(403); }
			catch (Exception ex) { grava_log("AbrirConexoesDashboardIA", ex.ToString(), "", 1); return StatusCode(503, "Não foi possível consultar as conexões. Consulte o log do servidor."); }

			// A forked context token is passed to the target action. An empty token ends the
			// request with 403.
			var token = ContextManager.ForkCurrentContext();
			if (string.IsNullOrWhiteSpace(token)) return StatusCode(403);
			if (quantidade != 0) return RedirectToAction("Listar", "Conexoes", new { empresa, ctx = token });
			return RedirectToAction("CriarOuEditar", "Conexoes", new { ctx = token });
		}
		/// <summary>
		/// Returns a previously stored file analysis only if its id exists and its scope matches
		/// this dashboard, user and context. The path check runs first, so an invalid dashboard
		/// fails before the lookup.
		/// </summary>
		private ReferenciaDashboardIA ObterReferenciaDashboardIA(string id, string dashboardId)
		{
			var caminho = CaminhoDashboardReferenciaIA(dashboardId);
			if (!ReferenciasDashboardIA.TryGetValue(id ?? "", out ReferenciaDashboardIA referencia) || referencia.Escopo != EscopoReferenciaIA(caminho))
				throw new InvalidOperationException("A análise dos arquivos expirou ou pertence a outro dashboard. Analise novamente.");
			return referencia;
		}
		#endregion
	
		/// <summary>
		/// The program's one door to the AI providers (ExecutarIA), answering the way its callers
		/// read it: a JSON result whose "message" holds the model's text (taken from texto,
		/// respostaIa or, for a dashboard, error), with the provider's other fields kept. A failed
		/// call keeps its status code and is flagged with erro = true.
		/// </summary>
		internal async Task<IActionResult> AcessarIA(string systemMessage, string pergunta, string indicadoresJson, string arquivopdf, bool fluxoApresentacao = false, bool fluxoPlanoApresentacao = false, NewDashIARequest opcoesDashboard = null, string nivelRaciocinio = null, string provedor = null, bool respostaJsonEstruturada = false)
		{
			// Dashboard options are turned into a JObject before they reach ExecutarIA, and a null
			// systemMessage becomes "".
			var resultado = await ExecutarIA(pergunta, systemMessage ?? "", provedor, fluxoApresentacao, fluxoPlanoApresentacao, indicadoresJson, arquivopdf, nivelRaciocinio, opcoesDashboard == null ? null : JObject.FromObject(opcoesDashboard), respostaJsonEstruturada);
			object corpo = resultado switch
			{
				JsonResult json => json.Value,
				ObjectResult objeto => objeto.Value,
				ContentResult conteudo => conteudo.Content,
				_ => null
			};
			// Status comes from the same result kinds as the body. Other result types leave it
			// null.
			int? status = resultado switch { JsonResult json => json.StatusCode, ObjectResult objeto => objeto.StatusCode, ContentResult conteudo => conteudo.StatusCode, _ => null };
			if (corpo == null) return resultado;
			// A plain string body is wrapped as { texto } so it follows the same message rules as
			// object bodies.
			var payload = corpo is string texto ? new JObject { ["texto"] = texto } : JObject.FromObject(corpo);
			// The first non-null field wins. For example, {respostaIa:"ok"} gives message "ok",
			// and a body with only error uses that text.
			payload["message"] = payload["texto"] ?? payload["respostaIa"] ?? payload["error"] ?? payload["message"] ?? "";
			// A null status compares as false, so only an explicit status of 400 or more, or
			// success false, sets erro.
			if (status >= 400 || payload.Value<bool?>("success") == false) payload["erro"] = true;
			// The payload is turned into an ExpandoObject so it serializes as a plain object,
			// keeping the original status code.
			return new JsonResult(payload.ToObject<System.Dynamic.ExpandoObject>()) { StatusCode = status };
		}
}
}
