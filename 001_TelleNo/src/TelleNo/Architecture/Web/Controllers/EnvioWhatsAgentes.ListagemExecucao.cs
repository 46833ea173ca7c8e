/*
 * Lists the WhatsApp agents a login may use from the Alertas SQLite table and builds the menu,
 * history and detail texts shown for them. It also runs an agent on demand and formats the reply,
 * adding a chart marker when a chart view applies. Free questions run through a temporary agent
 * row that is deleted afterwards. A per-number state machine collects a subscription's days, time,
 * e-mail and WhatsApp target before creating it. Agent lists come from ListarAgentes, and
 * ExecutarPerguntaLivre reuses ExecutarAgora, which reuses MontarMarcadorGrafico.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace TelleNo.Architecture.Web.Controllers
{
	public sealed partial class EnvioWhatsAgentes : BaseController
	{
		/// <summary>
		/// Returns the company's active agents, newest first, then trims the list by permission for
		/// non-admin logins. If anything in the outer block throws, the error is logged and
		/// whatever was collected up to that point is returned, which may be empty.
		/// </summary>
		private List<AgenteWhatsResumo> ListarAgentes(string empresa, string login, bool diagnosticarUazapi = false)
		{
			List<AgenteWhatsResumo> agentes = new List<AgenteWhatsResumo>();
			// The logins "adm" and "master", in any case, skip the permission filter and count as
			// legacy-authorized for every agent.
			bool administrador = login.Equals("adm", StringComparison.OrdinalIgnoreCase)
				|| login.Equals("master", StringComparison.OrdinalIgnoreCase);
			try
			{
				using (SQLiteConnection con = new SQLiteConnection(fconexaoalertas()))
				{
					con.Open();
					using (SQLiteCommand cmd = con.CreateCommand())
					{
						// A row is active when Ativo is NULL or holds anything other than 'false'
						// in any case, so 'False' hides it but an empty string keeps it.
						cmd.CommandText = @"
                SELECT id, CampoWhats, IntervaloVerificacaoFixo,
                       DiasSemana, Ativo, Login
                 FROM Alertas
                 WHERE Empresa = @empresa
                   AND ComponenteId = 'AGENTE_QUERY'
                   AND (Ativo IS NULL OR lower(Ativo) <> 'false')
                 ORDER BY id DESC;";
						cmd.Parameters.AddWithValue("@empresa", empresa ?? "");
						cmd.Parameters.AddWithValue("@login", login ?? "");
						cmd.Parameters.AddWithValue("@administrador", administrador ? 1 : 0);
						cmd.Parameters.AddWithValue("@autorizado", "%\"" + (login ?? "").Replace("\"", "\\\"") + "\"%");
						using (SQLiteDataReader dr = cmd.ExecuteReader())
						{
							while (dr.Read())
							{
								// CampoWhats holds the agent's JSON metadata; rows whose metadata
								// has an assinaturaOrigemId key are skipped and never listed.
								string metadataJson = dr.IsDBNull(1) ? "" : dr.GetString(1);
								JObject metadata = LerMetadata(metadataJson);
								if (metadata?["assinaturaOrigemId"] != null) continue;
								// Nome falls back to "Agente <id>" when the metadata name is
								// missing or blank, so id 42 gives "Agente 42"; Visualizacao
								// defaults to "texto". LegadoAutorizado is true for admins, rows
								// with no or blank owner, the login's own rows, or metadata whose
								// raw text contains the login in double quotes.
								agentes.Add(new AgenteWhatsResumo
								{
									Id = dr.GetInt64(0),
									Nome = Convert.ToString(metadata?["nome"])?.Trim() is string nome && nome.Length > 0
										? nome : "Agente " + dr.GetInt64(0),
									Descricao = Convert.ToString(metadata?["descricao"])?.Trim() ?? "",
									Horario = dr.IsDBNull(2) ? "" : dr.GetString(2),
									DiasSemana = dr.IsDBNull(3) ? "" : dr.GetString(3),
									EndpointErp = Convert.ToString(metadata?["endpointErp"])?.Trim() ?? "",
									Visualizacao = Convert.ToString(metadata?["calculo"]?["visualizacao"])?.Trim() ?? "texto",
									CriadoPeloUsuario = !dr.IsDBNull(5) && string.Equals(dr.GetString(5), login, StringComparison.OrdinalIgnoreCase),
									LegadoAutorizado = administrador
										|| dr.IsDBNull(5)
										|| string.IsNullOrWhiteSpace(dr.GetString(5))
										|| string.Equals(dr.GetString(5), login, StringComparison.OrdinalIgnoreCase)
										|| metadataJson.Contains("\"" + (login ?? "").Replace("\"", "\\\"") + "\"",
															StringComparison.OrdinalIgnoreCase)
								});
							}
							// The reader is closed so the same connection can run the permission
							// query below.
							dr.Close();
							if (!administrador)
							{
								try
								{
									// Profile names come from the perfil table through a different
									// connection (fconexaop), trimmed and compared
									// case-insensitively.
									HashSet<string> perfisLogin = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
									DataTable dtPerfis = ExecutaSQLDataTable("SELECT perfil FROM perfil WHERE empresa='" +
										Sql(empresa) + "' AND usuario='" + Sql(login) + "' AND perfil IS NOT NULL", fconexaop(), "sqlite");
									if (dtPerfis != null)
										foreach (DataRow perfilRow in dtPerfis.Rows)
											perfisLogin.Add(Convert.ToString(perfilRow["perfil"])?.Trim() ?? "");
									// individual keeps per-user rules keyed by RecursoId, where a
									// later row overwrites an earlier one. herdada ORs the rules
									// of all the user's profiles, so one allowing profile is
									// enough.
									Dictionary<string, bool> individual = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
									Dictionary<string, bool> herdada = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
									using (SQLiteCommand permissaoCmd = con.CreateCommand())
									{
										permissaoCmd.CommandText = "SELECT SujeitoTipo,Sujeito,RecursoId,PodeUsar FROM PermissoesAssistente WHERE lower(Empresa)=lower(@e) AND RecursoTipo='agente'";
										permissaoCmd.Parameters.AddWithValue("@e", empresa ?? "");
										using (SQLiteDataReader permissaoDr = permissaoCmd.ExecuteReader())
											while (permissaoDr.Read())
											{
												string tipo = permissaoDr.GetString(0);
												string sujeito = permissaoDr.GetString(1);
												string recurso = permissaoDr.GetString(2);
												bool pode = permissaoDr.GetInt32(3) == 1;
												if (tipo.Equals("usuario", StringComparison.OrdinalIgnoreCase) && sujeito.Equals(login, StringComparison.OrdinalIgnoreCase))
													individual[recurso] = pode;
												else if (tipo.Equals("perfil", StringComparison.OrdinalIgnoreCase) && perfisLogin.Contains(sujeito))
													herdada[recurso] = herdada.GetValueOrDefault(recurso) || pode;
											}
									}
									// Order of precedence: the creator always sees their own
									// agent; otherwise an individual rule decides, even an
									// explicit deny; then the inherited profile rule; then legacy
									// authorization. Example: individual false and profile true
									// hide the agent. Keys match Id.ToString(), so RecursoId must
									// hold the decimal id.
									agentes = agentes.Where(a => a.CriadoPeloUsuario || (individual.TryGetValue(a.Id.ToString(), out bool p) ? p : herdada.TryGetValue(a.Id.ToString(), out bool h) ? h : a.LegadoAutorizado)).ToList();
								}
								catch (Exception permissaoEx)
								{
									// A failed permission lookup is logged only in diagnostic
									// mode, and the list falls back to legacy authorization alone.
									if (diagnosticarUazapi)
									{
										grava_log_whats("[UazAPI] Erro permissões agentes - usando legado",
											"empresa=" + empresa + "; login=" + login, permissaoEx.Message, "", "");
									}
									agentes = agentes.Where(a => a.LegadoAutorizado).ToList();
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// The general log is always written; the UazAPI log only when diagnostics are
				// requested.
				grava_log("WhatsApp Agentes - listar", ex.Message, empresa, 0);
				if (diagnosticarUazapi)
				{
					grava_log_whats("[UazAPI] Erro listar agentes",
						"empresa=" + empresa + "; login=" + login,
						ex.GetType().Name, ex.Message, "");
				}
			}
			return agentes;
		}

		/// <summary>
		/// Parses metadata JSON. When the top-level value is itself a JSON string, its content is
		/// parsed a second time to handle double-encoded metadata. Blank input, invalid JSON or a
		/// non-object result yield null.
		/// </summary>
		private JObject LerMetadata(string valor)
		{
			if (string.IsNullOrWhiteSpace(valor))
				return null;
			try
			{
				JToken token = JToken.Parse(valor);
				if (token.Type == JTokenType.String)
					token = JToken.Parse(token.ToString());
				return token as JObject;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// The cancel and fallback paths of the subscription flow below all get this constant as
		/// their menu reply.
		/// </summary>
		private string MontarMenu(List<AgenteWhatsResumo> agentes, List<HistoricoPerguntaResumo> historicos = null)
		{
			return CodigoRetornarMenuPrincipal;
		}

		/// <summary>
		/// Numbers every saved history H1..Hn, preferring the user's question over the objective.
		/// Texts over 90 characters are cut to 87, trimmed and ended with "...". The final Trim
		/// drops the trailing newline.
		/// </summary>
		private string MontarMenuHistorico(List<HistoricoPerguntaResumo> historicos)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("📚 *Histórico de consultas salvas*");
			sb.AppendLine();
			if (historicos.Count == 0)
			{
				sb.AppendLine("Nenhuma consulta foi salva no histórico ainda.");
			}
			else
			{
				for (int i = 0; i < historicos.Count; i++)
				{
					string texto = !string.IsNullOrWhiteSpace(historicos[i].Estado.PerguntaUsuario)
						? historicos[i].Estado.PerguntaUsuario
						: historicos[i].Estado.Objetivo;
					if (texto.Length > 90)
						texto = texto.Substring(0, 87).Trim() + "...";
					sb.AppendLine("H" + (i + 1) + ". " + texto);
				}
				sb.AppendLine();
				sb.AppendLine("Digite *H1*, por exemplo, para executar novamente.");
			}
			sb.AppendLine("Digite *voltar* para retornar ao menu principal.");
			return sb.ToString().Trim();
		}

		/// <summary>
		/// Compact variant: shows at most the first five entries, cutting texts over 70 characters
		/// to 67 plus "...". An empty list gives a single-line notice.
		/// </summary>
		private string MontarHistoricoResumido(List<HistoricoPerguntaResumo> historicos)
		{
			if (historicos.Count == 0)
				return "📚 Histórico: nenhuma pergunta salva ainda.";

			StringBuilder sb = new StringBuilder();
			sb.Append("📚 *Últimas perguntas salvas*\n");
			for (int i = 0; i < Math.Min(5, historicos.Count); i++)
			{
				string texto = !string.IsNullOrWhiteSpace(historicos[i].Estado.PerguntaUsuario)
					? historicos[i].Estado.PerguntaUsuario
					: historicos[i].Estado.Objetivo;
				if (texto.Length > 70)
					texto = texto.Substring(0, 67).Trim() + "...";
				sb.AppendLine("H" + (i + 1) + ". " + texto);
			}
			sb.Append("Digite *H1*, por exemplo, para executar novamente.");
			return sb.ToString();
		}

		/// <summary>
		/// Option numbers shift with the ERP endpoint. Without one, subscribe is 3 and back is 4.
		/// With one, ERP is 3, subscribe 4 and back 5.
		/// </summary>
		private string MontarDetalhes(AgenteWhatsResumo agente)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("🤖 *" + agente.Nome + "*");
			if (!string.IsNullOrWhiteSpace(agente.Descricao))
				sb.AppendLine(agente.Descricao);
			if (!string.IsNullOrWhiteSpace(agente.Horario))
				sb.AppendLine("⏰ Horário: " + agente.Horario);
			if (!string.IsNullOrWhiteSpace(agente.DiasSemana))
				sb.AppendLine("📅 Dias: " + agente.DiasSemana);
			sb.AppendLine();
			sb.AppendLine("O que deseja fazer?");
			sb.AppendLine("1. ▶\uFE0F Executar agora e receber no WhatsApp");
			sb.AppendLine("2. ✉\uFE0F Executar agora e receber por e-mail");
			int prox = 3;
			if (agente.TemEndpointErp)
			{
				sb.AppendLine("3. 🔄 Executar agora e enviar ao ERP");
				prox = 4;
			}
			sb.AppendLine(prox + ". 🔔 Assinar este agente");
			sb.AppendLine((prox + 1) + ". ↩\uFE0F Voltar ao menu principal");
			sb.AppendLine();
			sb.AppendLine("Digite *voltar* para retornar ao menu principal.");
			return sb.ToString().Trim();
		}

		/// <summary>
		/// Runs the agent once through the scheduling job. Any result whose Condicao starts with
		/// "Erro" turns the whole run into a failure reply quoting the first such result. Channel
		/// "retorno" returns the results inline, while other channels get a confirmation followed
		/// by the agent's detail menu.
		/// </summary>
		private string ExecutarAgora(AgenteWhatsResumo agente, string empresa, string login, string canal,
			bool incluirRodapeAgente = true, bool permitirVisualizacaoHtml = false)
		{
			try
			{
				// A execução manual reutiliza o mesmo motor do agendamento,
				// mas envia o resultado definitivo diretamente ao canal escolhido.
				NotificacoesMetasDashboardJob job = new NotificacoesMetasDashboardJob();
				List<MetaNotificacaoResultado> resultados = job.ExecutarAgenteQueryAgora("", empresa, "", login, agente.Id, canal)
					?? new List<MetaNotificacaoResultado>();

				int erros = resultados.Count(item => (item.Condicao ?? "").StartsWith("Erro", StringComparison.OrdinalIgnoreCase));
				if (erros > 0)
				{
					string erro = resultados.FirstOrDefault(item => (item.Condicao ?? "").StartsWith("Erro", StringComparison.OrdinalIgnoreCase))?.Condicao
						?? "Erro não identificado.";
					return "❌ Não foi possível executar *" + agente.Nome + "*.\n" + erro
						+ "\n\n1. Tentar novamente\n3. Voltar ao menu principal";
				}
				if (canal == "retorno")
				{
					// Removes a leading "Resultado" with an optional dash or colon, so "Resultado:
					// Vendas: 10" becomes "Vendas: 10". Case-insensitive Distinct keeps the first
					// occurrence of each.
					List<string> itens = resultados
						.Select(item => item.Condicao)
						.Where(item => !string.IsNullOrWhiteSpace(item))
						.Select(item => Regex.Replace(item, @"^Resultado\s*[-:]?\s*", "", RegexOptions.IgnoreCase))
						.Distinct(StringComparer.OrdinalIgnoreCase)
						.ToList();
					int totalItens = itens.Count;
					// Only 20 items are shown; with 35 results the notice reads "Mostrando 20 de
					// 35".
					List<string> itensExibidos = itens.Take(20).ToList();
					string avisoTotal = totalItens > 20
						? "\n\nMostrando 20 de " + totalItens
						+ " resultados. Refine a consulta para ver menos itens." : "";
					// The chart uses the full deduplicated list, not just the 20 shown; the chart
					// builder caps it at 50.
					string grafico = MontarMarcadorGrafico(ResolverVisualizacaoExecucao(agente), agente.Nome, itens);
					string rodape = incluirRodapeAgente ? MontarRodapeExecucao(agente) : "";
					if (itensExibidos.Count > 0)
						return string.Join(incluirRodapeAgente ? "\n\n" : "\n", itensExibidos) + avisoTotal + grafico + rodape;
					return "Consulta executada, mas não retornou ocorrências." + rodape;
				}

				string destino = canal == "email" ? "seu e-mail cadastrado" : canal == "erp" ? "o ERP configurado" : "este WhatsApp";
				return "✅ *" + agente.Nome + "* executado agora.\n"
					+ "O resultado foi enviado para " + destino + ".\n\n"
					+ MontarDetalhes(agente);
			}
			catch (Exception ex)
			{
				// The exception message is logged and also shown to the user in the reply.
				grava_log("WhatsApp Agentes - executar", ex.Message, empresa, 0);
				return "❌ Erro ao executar o agente: " + ex.Message
					+ "\n\n1. Tentar novamente\n3. Voltar ao menu principal";
			}
		}

		/// <summary>
		/// Emits a chart marker only for pizza, barras or linha with at least two messages. From
		/// the first 50 messages it takes the last number as the value and the text before the
		/// first colon as the label. At least two parsed points are required, and the JSON is
		/// Base64-encoded inside a bracketed marker on a new line.
		/// </summary>
		private string MontarMarcadorGrafico(string visualizacao, string titulo, IReadOnlyList<string> mensagens)
		{
			string modo = NormalizarVisualizacao(visualizacao);
			if (modo != "pizza" && modo != "barras" && modo != "linha" || mensagens.Count < 2)
				return "";

			List<string> rotulos = new List<string>();
			List<decimal> valores = new List<decimal>();
			// The first alternative matches comma decimals with optional dot grouping such as
			// "1.234,56". The second matches integers or dot decimals such as "3.5".
			Regex rx = new Regex(@"-?\d[\d\.]*,\d+|-?\d+(?:\.\d+)?", RegexOptions.Compiled);
			foreach (string msg in mensagens.Take(50))
			{
				MatchCollection matches = rx.Matches(msg ?? "");
				if (matches.Count == 0) continue;
				// The last match is used, so "Loja 2: 150" yields 150 with the label "Loja 2".
				string numeroTexto = matches[matches.Count - 1].Value;
				decimal numero;
				// pt-BR is tried first for values with a comma, so "1.234,56" becomes 1234.56. The
				// invariant culture handles plain numbers like "3.5" and values pt-BR rejects.
				if (!(numeroTexto.Contains(',') && decimal.TryParse(numeroTexto, NumberStyles.Any, CultureInfo.GetCultureInfo("pt-BR"), out numero))
					&& !decimal.TryParse(numeroTexto, NumberStyles.Any, CultureInfo.InvariantCulture, out numero))
					continue;

				// With no colon, or a colon at position 0, the label becomes "Item n" with n the
				// next point's position; the third point gets "Item 3".
				int separador = msg.IndexOf(':');
				string rotulo = separador > 0 ? msg.Substring(0, separador) : "Item " + (rotulos.Count + 1);
				rotulo = Regex.Replace(rotulo, @"^(Resultado\s*[-:]?\s*)", "", RegexOptions.IgnoreCase).Trim();
				if (string.IsNullOrWhiteSpace(rotulo)) rotulo = "Item " + (rotulos.Count + 1);
				rotulos.Add(rotulo);
				valores.Add(numero);
			}
			if (rotulos.Count < 2)
				return "";

			string json = JsonConvert.SerializeObject(new { tipo = modo, titulo = titulo, rotulos = rotulos, valores = valores });
			string marcador = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
			return "\n[[MYBI_CHART:" + marcador + "]]";
		}

		/// <summary>
		/// A configured chart mode wins. Otherwise the name and description, joined by a space, go
		/// through the same normalization and that result is returned as is.
		/// </summary>
		private string ResolverVisualizacaoExecucao(AgenteWhatsResumo agente)
		{
			string modo = NormalizarVisualizacao(agente.Visualizacao);
			if (modo == "pizza" || modo == "barras" || modo == "linha")
				return modo;
			return NormalizarVisualizacao(agente.Nome + " " + agente.Descricao);
		}

		/// <summary>
		/// The edit and delete hints are added only for agents the current login created.
		/// </summary>
		private string MontarRodapeExecucao(AgenteWhatsResumo agente)
		{
			string rodape = "\n\nDigite outro número do menu principal para executar outra opção, ou *voltar* para retornar ao menu principal.";
			if (agente.CriadoPeloUsuario)
				rodape += "\nPara alterar, digite *editar* e o ajuste. Ex.: _editar somente ano atual_."
					+ "\nPara apagar este agente, digite *excluir*.";
			return rodape;
		}

		/// <summary>
		/// Answers a one-off question by creating an unscheduled agent row, running it inline and
		/// deleting the row in finally, whether execution succeeded or threw. If creation fails,
		/// idTemporario stays 0 and no delete runs. Delete errors are swallowed.
		/// </summary>
		private string ExecutarPerguntaLivre(CriacaoAgenteWhatsEstado estado, string empresa, string login, bool isPostman)
		{
			long idTemporario = 0;
			try
			{
				AplicarVisualizacaoDaPerguntaSalva(estado);
				NormalizarAgrupamentoTemporal(estado);
				estado.Agendar = false;
				estado.Nome = SugerirNomeAgente(estado.Objetivo);
				idTemporario = CriarAgenteConversacional(estado, empresa, login);
				AgenteWhatsResumo agente = new AgenteWhatsResumo
				{
					Id = idTemporario,
					Nome = estado.Nome,
					Descricao = estado.Objetivo,
					Visualizacao = estado.Visualizacao
				};
				// The footer is omitted, and isPostman is passed through as the HTML-visualization
				// permission.
				string resposta = ExecutarAgora(agente, empresa, login, "retorno", false, isPostman);
				// If a chart type was requested but no marker came back, the marker is built again
				// from the response lines after dropping prompt lines that start with "Digite *",
				// "Deseja " or "Você pode ".
				if (!resposta.Contains("[[MYBI_CHART:", StringComparison.Ordinal)
					&& (NormalizarVisualizacao(estado.Visualizacao) == "pizza"
						|| NormalizarVisualizacao(estado.Visualizacao) == "barras"
						|| NormalizarVisualizacao(estado.Visualizacao) == "linha"))
				{
					List<string> linhas = resposta.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
						.Where(linha => !linha.StartsWith("Digite *", StringComparison.OrdinalIgnoreCase)
							&& !linha.StartsWith("Deseja ", StringComparison.OrdinalIgnoreCase)
							&& !linha.StartsWith("Você pode ", StringComparison.OrdinalIgnoreCase)).ToList();
					resposta += MontarMarcadorGrafico(estado.Visualizacao, estado.Nome, linhas);
				}
				return resposta;
			}
			finally
			{
				if (idTemporario > 0)
				{
					try
					{
						using (SQLiteConnection con = new SQLiteConnection(fconexaoalertas()))
						{
							con.Open();
							using (SQLiteCommand cmd = con.CreateCommand())
							{
								// The delete is limited to the temporary id within this company
								// and the AGENTE_QUERY component.
								cmd.CommandText = "DELETE FROM Alertas WHERE id=@id AND Empresa=@empresa AND ComponenteId='AGENTE_QUERY';";
								cmd.Parameters.AddWithValue("@id", idTemporario);
								cmd.Parameters.AddWithValue("@empresa", empresa ?? "");
								cmd.ExecuteNonQuery();
							}
						}
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// History and context are saved before execution, so they persist even if the run throws.
		/// In that case the creation state is not cleared, because LimparEstadoCriacao only runs
		/// after a successful execution.
		/// </summary>
		private string ExecutarESalvarPerguntaLivre(CriacaoAgenteWhatsEstado estado,
			string whatsapp, string empresa, string login, bool isPostman)
		{
			estado.SomentePergunta = true;
			SalvarHistoricoPergunta(whatsapp, estado);
			SalvarContextoPergunta(whatsapp, estado);
			string resultado = ExecutarPerguntaLivre(estado, empresa, login, isPostman);
			LimparEstadoCriacao(whatsapp);
			return resultado + "\n\nDeseja converter esta consulta em agente?\n"
				+ "Digite *agente* para converter ou *voltar* para retornar ao menu.";
		}

		/// <summary>
		/// The "agendar" step is persisted before the prompt is returned, so the next reply is read
		/// as the answer to this choice.
		/// </summary>
		private string IniciarAgendamentoObrigatorio(CriacaoAgenteWhatsEstado estado, string whatsapp)
		{
			NormalizarAgrupamentoTemporal(estado);
			estado.Etapa = "agendar";
			SalvarEstadoCriacao(whatsapp, estado);
			return "Como deseja utilizar este agente?\n\n"
				+ "1. Agendar execução\n"
				+ "2. Manter somente sob demanda (sem agendamento)";
		}

		/// <summary>
		/// Steps run dias, horario, email, whatsapp (optionally whatsapp_numero), then confirmar.
		/// Each valid answer is stored and persisted, while invalid answers re-prompt without
		/// changing the step. "cancelar" or "menu" clears the state at any step, as does an agent
		/// missing from the given list or an unrecognized step.
		/// </summary>
		private string ProcessarAssinatura(AssinaturaWhatsEstado estado, string resposta, string whatsapp,
			string login, string empresa, List<AgenteWhatsResumo> agentes)
		{
			if (resposta.Equals("cancelar", StringComparison.OrdinalIgnoreCase) || resposta.Equals("menu", StringComparison.OrdinalIgnoreCase))
			{
				LimparEstadoAssinatura(whatsapp);
				return MontarMenu(agentes);
			}

			AgenteWhatsResumo agente = agentes.FirstOrDefault(item => item.Id == estado.AgenteId);
			if (agente == null)
			{
				LimparEstadoAssinatura(whatsapp);
				return "O agente não está mais disponível.\n\n" + MontarMenu(agentes);
			}

			switch (estado.Etapa)
			{
				case "dias":
					string dias = NormalizarDias(resposta);
					if (dias == null)
						return "Não reconheci os dias. Responda *1* para todos, *2* para dias úteis ou escreva, por exemplo: _seg, qua, sex_.";
					estado.DiasSemana = dias;
					estado.Etapa = "horario";
					SalvarEstadoAssinatura(whatsapp, estado);
					return "⏰ Qual horário deseja receber?\nResponda no formato *HH:mm*, por exemplo: *19:00*.";
				case "horario":
					TimeSpan horario;
					// Accepts "9:30" or "09:30" and rejects anything reaching 24 hours. The time
					// is stored zero-padded, so "9:05" becomes "09:05".
					if (!TimeSpan.TryParseExact(resposta, new[] { @"h\:mm", @"hh\:mm" }, null, out horario)
						|| horario.TotalHours >= 24)
						return "Horário inválido. Informe no formato *HH:mm*, por exemplo: *19:00*.";
					estado.Horario = horario.Hours.ToString("00") + ":" + horario.Minutes.ToString("00");
					estado.Etapa = "email";
					SalvarEstadoAssinatura(whatsapp, estado);
					return "✉\uFE0F Informe o e-mail que receberá o agente.\nSe não quiser receber por e-mail, digite *pular*.";
				case "email":
					if (resposta.Equals("pular", StringComparison.OrdinalIgnoreCase) || resposta.Equals("não", StringComparison.OrdinalIgnoreCase) || resposta.Equals("nao", StringComparison.OrdinalIgnoreCase))
					{
						estado.Email = "";
					}
					else
					{
						try
						{
							MailAddress mail = new MailAddress(resposta);
							estado.Email = mail.Address;
						}
						catch
						{
							return "E-mail inválido. Informe um endereço válido ou digite *pular*.";
						}
					}
					estado.Etapa = "whatsapp";
					SalvarEstadoAssinatura(whatsapp, estado);
					return "📱 Deseja receber também por este canal?\n1. Sim, nesta conversa\n2. Informar outro número\n3. Não receber por WhatsApp";
				case "whatsapp":
					if (resposta == "1" || resposta.Equals("sim", StringComparison.OrdinalIgnoreCase) || resposta.Equals("este", StringComparison.OrdinalIgnoreCase))
					{
						estado.Whatsapp = NormalizarIdentidadeMensageria(whatsapp);
					}
					else if (resposta == "3" || resposta.Equals("pular", StringComparison.OrdinalIgnoreCase) || resposta.Equals("não", StringComparison.OrdinalIgnoreCase) || resposta.Equals("nao", StringComparison.OrdinalIgnoreCase))
					{
						estado.Whatsapp = "";
					}
					else
					{
						// Non-digits are stripped. A reply of "2", or fewer than 10 digits, moves
						// to a separate number step; otherwise "(51) 99999-9999" is stored as
						// "51999999999".
						string apenas = Regex.Replace(resposta ?? "", @"[^0-9]", "");
						if (resposta == "2" || apenas.Length < 10)
						{
							estado.Etapa = "whatsapp_numero";
							SalvarEstadoAssinatura(whatsapp, estado);
							return "Digite o número com DDD, por exemplo: *51999999999*.";
						}
						estado.Whatsapp = apenas;
					}
					return PrepararConfirmacao(estado, whatsapp, agente);
				case "whatsapp_numero":
					string numero = Regex.Replace(resposta ?? "", @"[^0-9]", "");
					if (numero.Length < 10)
						return "Número inválido. Informe o WhatsApp com DDD ou digite *pular*.";
					estado.Whatsapp = numero;
					return PrepararConfirmacao(estado, whatsapp, agente);
				case "confirmar":
					if (resposta.Equals("confirmar", StringComparison.OrdinalIgnoreCase) || resposta.Equals("sim", StringComparison.OrdinalIgnoreCase) || resposta == "1")
					{
						// The subscription is created before the state is cleared, and the
						// creation message is returned as the reply.
						string retorno = CriarAssinatura(estado, agente, empresa, login);
						LimparEstadoAssinatura(whatsapp);
						return retorno;
					}
					if (resposta.Equals("alterar", StringComparison.OrdinalIgnoreCase) || resposta == "2")
					{
						// "alterar" restarts at the days step; values collected earlier stay in
						// the state until overwritten.
						estado.Etapa = "dias";
						SalvarEstadoAssinatura(whatsapp, estado);
						return "Vamos ajustar. Em quais dias deseja receber?\n1. Todos os dias\n2. Segunda a sexta\nOu escreva: _seg, qua, sex_.";
					}
					return "Responda *1* para confirmar, *2* para alterar ou *cancelar*.";
			}
			LimparEstadoAssinatura(whatsapp);
			return MontarMenu(agentes);
		}
	}
}
