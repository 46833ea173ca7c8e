/*
 * Loads, edits and copies alert agents stored as rows of the Alertas table, and keeps the
 * in-progress WhatsApp conversation state for creating agents and subscribing to them. An agent
 * row keeps its configuration as JSON in CampoWhats, with a "calculo" object holding a
 * "mapeamento" object. CarregarEstadoEdicaoAgente unpacks that JSON into a
 * CriacaoAgenteWhatsEstado, and AtualizarAgenteConversacional merges the edited state back into
 * it. Conversation state is serialized to JSON under keys made from a prefix plus the WhatsApp
 * number, read with ObterEstado* and written with SalvarEstado*. CriarAssinatura copies an agent
 * row for a subscriber inside a transaction and then registers a daily Hangfire job for the new
 * row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text.RegularExpressions;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace TelleNo.Architecture.Web.Controllers
{
	public sealed partial class EnvioWhatsAgentes: BaseController
	{
		private EnvioWhatsAgentes.CriacaoAgenteWhatsEstado CarregarEstadoEdicaoAgente(long agenteId, string empresa, string login)
		{
			// The connection is disposed in the finally block, so it is also released on the early
			// return and on exceptions.
			System.Data.SQLite.SQLiteConnection connection = new System.Data.SQLite.SQLiteConnection(fconexaoalertas());
			try
			{
				connection.Open();
				using (System.Data.SQLite.SQLiteCommand command = connection.CreateCommand())
				{
					command.CommandText = "\r\n            SELECT CampoWhats, ValorCampo2Manual, Operador,\r\n                   DiasSemana, IntervaloVerificacaoFixo, Emails,\r\n                   NotificacaoWhatsApp\r\n              FROM Alertas\r\n             WHERE id=@id AND Empresa=@empresa\r\n               AND ComponenteId='AGENTE_QUERY'\r\n               AND lower(trim(coalesce(Login, ''))) = lower(trim(@login))\r\n             LIMIT 1;";
					command.Parameters.AddWithValue("@id", agenteId);
					command.Parameters.AddWithValue("@empresa", empresa ?? "");
					command.Parameters.AddWithValue("@login", login ?? "");
					using (System.Data.SQLite.SQLiteDataReader reader = command.ExecuteReader())
					{
						if (reader.Read())
						{
							Newtonsoft.Json.Linq.JObject metadata = LerMetadata(reader.IsDBNull(0) ? "" : reader.GetString(0));
							if (metadata != null)
							{
								Newtonsoft.Json.Linq.JObject calculo = (metadata["calculo"] as Newtonsoft.Json.Linq.JObject) ?? new Newtonsoft.Json.Linq.JObject();
								Newtonsoft.Json.Linq.JObject mapeamento = (calculo["mapeamento"] as Newtonsoft.Json.Linq.JObject) ?? new Newtonsoft.Json.Linq.JObject();
								string compensacaoAtual = reader.IsDBNull(1) ? "" : reader.GetString(1);
								// A stored manual value starting with "-999999" is handled as no
								// value, which also leaves ValorComparacaoConfirmado false.
								if (compensacaoAtual.StartsWith("-999999", StringComparison.Ordinal)) compensacaoAtual = "";
								// Objetivo falls back to "descricao" when "objetivo" is absent,
								// but PerguntaUsuario reads only "objetivo". Horario comes from
								// the IntervaloVerificacaoFixo column, not from the JSON.
								EnvioWhatsAgentes.CriacaoAgenteWhatsEstado estado = new EnvioWhatsAgentes.CriacaoAgenteWhatsEstado
								{
									EditandoAgenteId = agenteId,
									Nome = ((metadata["nome"])?.ToString() ?? $"Agente {agenteId}"),
									Objetivo = ((metadata["objetivo"])?.ToString() ?? ((metadata["descricao"])?.ToString() ?? "")),
									PerguntaUsuario = ((metadata["objetivo"])?.ToString() ?? ""),
									RegraSugerida = ((metadata["regraSugerida"])?.ToString() ?? ""),
									SegmentoSugerido = ((metadata["segmentoCatalogo"])?.ToString() ?? ""),
									GrupoSugestao = ((metadata["grupoSugestao"])?.ToString() ?? ""),
									FonteId = (metadata["fonteDadosId"] == null ? new long?() : metadata["fonteDadosId"].Value<long?>()) ?? 0L,
									FonteNome = ((metadata["fonteNome"])?.ToString() ?? ""),
									Conexao = ((metadata["conexao"])?.ToString() ?? ""),
									Query = ((metadata["query"])?.ToString() ?? ""),
                                    CampoData = ((mapeamento["Data"])?.ToString() ?? ""),
									CampoValor = ((mapeamento["Principal"])?.ToString() ?? ""),
                                    CampoMeta = ((mapeamento["Comparacao"])?.ToString() ?? ""),
                                    CampoGrupo = ((mapeamento["Grupo"])?.ToString() ?? ""),
									OperacaoPrincipal = ((calculo["operacaoPrincipal"])?.ToString() ?? "sum"),
									OperacaoComparacao = ((calculo["operacaoComparacao"])?.ToString() ?? "max"),
									Periodo = ((calculo["periodo"])?.ToString() ?? "todos"),
									DataInicial = ((calculo["dataInicial"])?.ToString() ?? ""),
									DataFinal = ((calculo["dataFinal"])?.ToString() ?? ""),
									Granularidade = ((calculo["granularidade"])?.ToString() ?? ""),
									FormatoValor = ((calculo["formatoValor"])?.ToString() ?? ""),
									Visualizacao = ((calculo["visualizacao"])?.ToString() ?? "texto"),
									Ordem = ((calculo["ordem"])?.ToString() ?? ""),
									LimiteResultados = (calculo["limiteResultados"] == null ? new int?() : calculo["limiteResultados"].Value<int?>()) ?? 0,
									ConsolidarOutros = (calculo["consolidarOutros"] == null ? new bool?() : calculo["consolidarOutros"].Value<bool?>()) ?? false,
									PercentualDoTotal = (calculo["percentualDoTotal"] == null ? new bool?() : calculo["percentualDoTotal"].Value<bool?>()) ?? false,
									Condicoes = ((calculo["condicoes"])?.ToString() ?? ""),
									ValorSugerido = compensacaoAtual,
									ValorComparacaoConfirmado = !string.IsNullOrWhiteSpace(compensacaoAtual),
									OperadorSugerido = reader.IsDBNull(2) ? "" : reader.GetString(2),
									DiasSemana = reader.IsDBNull(3) ? "" : reader.GetString(3),
									Horario = reader.IsDBNull(4) ? "" : reader.GetString(4),
									Email = reader.IsDBNull(5) ? "" : reader.GetString(5),
									Whatsapp = reader.IsDBNull(6) ? "" : reader.GetString(6)
								};
								// Scheduling counts as on whenever a time was stored. For example,
								// "08:30" gives true and an empty column gives false.
								estado.Agendar = !string.IsNullOrWhiteSpace(estado.Horario);
								// Field names come from the objects in the metadata "campos"
								// array, with blank names dropped. The list is replaced below when
								// the linked data source is found.
								estado.Campos = (metadata["campos"] as Newtonsoft.Json.Linq.JArray)?
									.OfType<Newtonsoft.Json.Linq.JObject>()
									.Select(x => (x["nome"])?.ToString() ?? "")
									.Where(x => !string.IsNullOrWhiteSpace(x))
									.ToList() ?? new List<string>();
								// A missing "filtros" array becomes an empty list, so later code
								// can filter it without null checks.
								estado.Filtros = (calculo["filtros"] as Newtonsoft.Json.Linq.JArray)?.ToObject<List<EnvioWhatsAgentes.FiltroConsultaEstado>>() ?? new List<EnvioWhatsAgentes.FiltroConsultaEstado>();
								// A FonteId of 0, which is also the value when "fonteDadosId" is
								// absent, skips the data source lookup entirely.
								if (estado.FonteId > 0L)
								{
									// Looks the source up in the list visible to this company and
									// login. If the source is not found, the state keeps the
									// values read from the metadata.
									EnvioWhatsAgentes.FonteWhatsResumo fonte = ListarFontesWhats(empresa, login).FirstOrDefault(x => x.Id == estado.FonteId);
									if (fonte != null)
									{
										// Name, connection and query from the source only fill
										// blanks, so values saved in the agent take precedence.
										if (string.IsNullOrWhiteSpace(estado.FonteNome)) estado.FonteNome = fonte.Nome;
										if (string.IsNullOrWhiteSpace(estado.Conexao)) estado.Conexao = fonte.Conexao;
										if (string.IsNullOrWhiteSpace(estado.Query)) estado.Query = fonte.Query;
										// From here the source's current field list is
										// authoritative. Mapped fields it no longer has are
										// cleared, and filters on such fields are dropped.
										estado.Campos = fonte.Campos.ToList();
										estado.CamposAmigaveis = fonte.CamposAmigaveis ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
										// Compares without regard to case, so "Valor" matches a
										// source field named "valor".
										bool CampoExiste(string campo) => estado.Campos.Any(c => string.Equals(c, campo, StringComparison.OrdinalIgnoreCase));
										if (!CampoExiste(estado.CampoValor)) estado.CampoValor = "";
										if (!CampoExiste(estado.CampoData)) estado.CampoData = "";
										if (!CampoExiste(estado.CampoMeta)) estado.CampoMeta = "";
										if (!CampoExiste(estado.CampoGrupo)) estado.CampoGrupo = "";
										estado.Filtros = estado.Filtros.Where(filtro => CampoExiste(filtro.Campo)).ToList();
									}
								}
								return estado;
							}
						}
					}
				}
			}
			finally
			{
				if (connection != null)
					connection.Dispose();
			}
			return null;
		}

		/// <summary>
		/// Writes the edited state back into the agent's existing JSON and returns true only when
		/// exactly one row is updated. It returns false when the metadata cannot be read. JSON keys
		/// not assigned here, such as nome, objetivo and campos, keep their stored values because
		/// the object is modified in place and not rebuilt.
		/// </summary>
		private bool AtualizarAgenteConversacional(EnvioWhatsAgentes.CriacaoAgenteWhatsEstado estado, string empresa, string login)
		{
			System.Data.SQLite.SQLiteConnection connection = new System.Data.SQLite.SQLiteConnection(fconexaoalertas());
			try
			{
				connection.Open();
				using (System.Data.SQLite.SQLiteCommand selectCommand = connection.CreateCommand())
				{
					// Applies the same id, company, component and login filter as the load and the
					// update, so the metadata read here belongs to the row that is updated.
					selectCommand.CommandText = "\r\n            SELECT CampoWhats FROM Alertas\r\n             WHERE id=@id AND Empresa=@empresa\r\n               AND ComponenteId='AGENTE_QUERY'\r\n               AND lower(trim(coalesce(Login, ''))) = lower(trim(@login))\r\n             LIMIT 1;";
					selectCommand.Parameters.AddWithValue("@id", estado.EditandoAgenteId);
					selectCommand.Parameters.AddWithValue("@empresa", empresa ?? "");
					selectCommand.Parameters.AddWithValue("@login", login ?? "");
					object metadataObject = selectCommand.ExecuteScalar();
					// Convert.ToString turns a null scalar (no row) into an empty string before
					// parsing.
					Newtonsoft.Json.Linq.JObject metadata = LerMetadata(Convert.ToString(metadataObject) ?? "");
					if (metadata == null) return false;
					Newtonsoft.Json.Linq.JObject calculo = (metadata["calculo"] as Newtonsoft.Json.Linq.JObject) ?? new Newtonsoft.Json.Linq.JObject();
					// Missing "calculo" or "mapeamento" objects are created empty and reattached
					// below, so the merge also works on minimal metadata.
					Newtonsoft.Json.Linq.JObject mapeamento = (calculo["mapeamento"] as Newtonsoft.Json.Linq.JObject) ?? new Newtonsoft.Json.Linq.JObject();
					mapeamento["Data"] = estado.CampoData;
					mapeamento["Principal"] = estado.CampoValor;
                    mapeamento["Comparacao"] = estado.CampoMeta;
                    mapeamento["Grupo"] = estado.CampoGrupo;
					calculo["mapeamento"] = mapeamento;
					calculo["periodo"] = estado.Periodo;
					calculo["dataInicial"] = estado.DataInicial;
					calculo["dataFinal"] = estado.DataFinal;
					calculo["granularidade"] = estado.Granularidade;
					calculo["formatoValor"] = estado.FormatoValor;
					calculo["visualizacao"] = estado.Visualizacao;
					calculo["ordem"] = estado.Ordem;
					calculo["limiteResultados"] = estado.LimiteResultados;
					calculo["consolidarOutros"] = estado.ConsolidarOutros;
					calculo["percentualDoTotal"] = estado.PercentualDoTotal;
					calculo["operacaoPrincipal"] = estado.OperacaoPrincipal;
					calculo["operacaoComparacao"] = estado.OperacaoComparacao;
					calculo["condicoes"] = estado.Condicoes;
					calculo["filtros"] = Newtonsoft.Json.Linq.JArray.FromObject(estado.Filtros);
					metadata["calculo"] = calculo;
					metadata["fonteDadosId"] = estado.FonteId;
					metadata["fonteNome"] = estado.FonteNome;
					metadata["conexao"] = estado.Conexao;
					metadata["query"] = estado.Query;
					bool comparaPorCampo = !string.IsNullOrWhiteSpace(estado.CampoMeta);
					// A comparison field wins over a fixed value. For example, CampoMeta "Meta"
					// gives "campo", CampoMeta empty with ValorSugerido "1000" gives "valor", and
					// both empty gives "nenhum".
					metadata["tipoComparacao"] = !string.IsNullOrWhiteSpace(estado.CampoMeta) ? "campo"
						: !string.IsNullOrWhiteSpace(estado.ValorSugerido) ? "valor" : "nenhum";
					// A time granularity alone also counts as grouping, so a per-day series gets
					// the "em #Grupo#" form.
					bool agrupaPorCampo = !string.IsNullOrWhiteSpace(estado.CampoGrupo) || !string.IsNullOrWhiteSpace(estado.Granularidade);
					// Builds the notification template with #...# placeholders kept literally. For
					// example, Nome "Vendas", CampoGrupo "Loja", CampoMeta empty and ValorSugerido
					// "1000" produce "Vendas em #Grupo#: #ValorFormatado# comparado a valor de
					// referência: #MetaCalculada#."
					string mensagem = agrupaPorCampo
						? estado.Nome + " em #Grupo#: #ValorFormatado#"
						: estado.Nome + ": #ValorFormatado#";
					if (comparaPorCampo || !string.IsNullOrWhiteSpace(estado.ValorSugerido))
						mensagem += " comparado a " + (!string.IsNullOrWhiteSpace(estado.CampoMeta) ? estado.CampoMeta : "valor de referência") + ": #MetaCalculada#";
					mensagem += ".";
					bool usaEmail = !string.IsNullOrWhiteSpace(estado.Email);
					bool usaWhats = !string.IsNullOrWhiteSpace(estado.Whatsapp);
					// The channel code follows the filled fields: both e-mail and WhatsApp give
					// "whatsemail", only one gives "email" or "whats", and none gives "nenhum".
					string tipoEnvio = usaEmail && usaWhats ? "whatsemail"
						: usaEmail ? "email"
						: usaWhats ? "whats" : "nenhum";
					System.Data.SQLite.SQLiteCommand updateCommand = connection.CreateCommand();
					try
					{
						updateCommand.CommandText = "\r\n            UPDATE Alertas\r\n               SET CampoWhats=@metadata,\r\n                   ValorCampo2=@campo2,\r\n                   ValorCampo2Manual=@valorManual,\r\n                   Operador=@operador,\r\n                   NotificacaoMensagem=@mensagem,\r\n                   Emails=@emails,\r\n                   NotificacaoWhatsApp=@whatsapp,\r\n                   Opcoes=@opcoes\r\n             WHERE id=@id AND Empresa=@empresa\r\n               AND ComponenteId='AGENTE_QUERY'\r\n               AND lower(trim(coalesce(Login, ''))) = lower(trim(@login));";
						updateCommand.Parameters.AddWithValue("@metadata", metadata.ToString(Newtonsoft.Json.Formatting.None));
						// The two comparison columns exclude each other. With a comparison field,
						// ValorCampo2 is "MetaCalculada" and the manual value is emptied. Without
						// one, ValorCampo2 is empty and ValorSugerido is stored as the manual
						// value.
						updateCommand.Parameters.AddWithValue("@campo2", string.IsNullOrWhiteSpace(estado.CampoMeta) ? "" : "MetaCalculada");
						updateCommand.Parameters.AddWithValue("@valorManual", string.IsNullOrWhiteSpace(estado.CampoMeta) ? estado.ValorSugerido : "");
						updateCommand.Parameters.AddWithValue("@operador", estado.OperadorSugerido ?? "");
						updateCommand.Parameters.AddWithValue("@mensagem", mensagem);
						updateCommand.Parameters.AddWithValue("@emails", estado.Email ?? "");
						updateCommand.Parameters.AddWithValue("@whatsapp", estado.Whatsapp ?? "");
						updateCommand.Parameters.AddWithValue("@opcoes", tipoEnvio);
						updateCommand.Parameters.AddWithValue("@id", estado.EditandoAgenteId);
						updateCommand.Parameters.AddWithValue("@empresa", empresa ?? "");
						updateCommand.Parameters.AddWithValue("@login", login ?? "");
						// A result of 0 (row gone or login changed) or of more than 1 both report
						// failure.
						return updateCommand.ExecuteNonQuery() == 1;
					}
					finally
					{
						if (updateCommand != null)
							updateCommand.Dispose();
					}
				}
			}
			finally
			{
				if (connection != null)
					connection.Dispose();
			}
		}

        /// <summary>
        /// Reads a time and weekdays from the free-text goal and stores them in the state. The hour
        /// must be followed by "h" or ":", optionally after "às" or "as". For example, "às 8h30"
        /// gives "08:30", "18h" gives "18:00", and a bare "8" does not match.
        /// </summary>
        private static void ExtrairAgendamentoDoObjetivo(EnvioWhatsAgentes.CriacaoAgenteWhatsEstado estado)
        {
            Match match = Regex.Match(estado.Objetivo, "(?:às|as)?\\s*(?<hora>[01]?\\d|2[0-3])(?:\\s*[h:]\\s*(?<minuto>[0-5]\\d)?)", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                int hora = int.Parse(match.Groups["hora"].Value);
                // A missing minute group defaults to 0, so "9h" becomes "09:00".
                int minuto = match.Groups["minuto"].Success && int.TryParse(match.Groups["minuto"].Value, out int valor) ? valor : 0;
                estado.Horario = $"{hora:00}:{minuto:00}";
            }
            string texto = estado.Objetivo.ToLowerInvariant();
            if (texto.Contains("todos os dias") || texto.Contains("todo dia")) estado.DiasSemana = "0,1,2,3,4,5,6";
            else if (texto.Contains("dias úteis") || texto.Contains("segunda a sexta")) estado.DiasSemana = "1,2,3,4,5";
        }
		/// <summary>
		/// Returns the saved creation conversation for this WhatsApp number. It returns null when
		/// nothing is stored, when the stored text is blank (as after LimparEstadoCriacao), or when
		/// the JSON cannot be deserialized.
		/// </summary>
		private EnvioWhatsAgentes.CriacaoAgenteWhatsEstado ObterEstadoCriacao(string whatsapp)
		{
			DataTable table = ExecutaSQLDataTable("SELECT dados FROM whatsapp WHERE chave='" + Sql("agente_whats_criacao_" + whatsapp) + "' LIMIT 1", fconexaowhats(), "sqlite", "", "", 0, null, "", false);
			string value = ((table != null && table.Rows.Count > 0) ? (Convert.ToString(table.Rows[0][0]) ?? "") : "");
			if (string.IsNullOrWhiteSpace(value))
			{
				return null;
			}
			try
			{
				return JsonConvert.DeserializeObject<EnvioWhatsAgentes.CriacaoAgenteWhatsEstado>(value);
			}
			catch
			{
			}
			return null;
		}

		private void SalvarEstadoCriacao(string whatsapp, EnvioWhatsAgentes.CriacaoAgenteWhatsEstado estado)
		{
			// Single quotes in the serialized JSON are doubled, as in SQL string literals, before
			// the text is handed to set_sqlite.
			set_sqlite("agente_whats_criacao_" + whatsapp, JsonConvert.SerializeObject(estado).Replace("'", "''"), "", "");
		}

		private void LimparEstadoCriacao(string whatsapp)
		{
			// Writing an empty value makes ObterEstadoCriacao return null afterwards, which ends
			// the creation conversation.
			set_sqlite("agente_whats_criacao_" + whatsapp, "", "", "");
		}

		/// <summary>
		/// Moves the subscription conversation to its next step and returns the reply text. With no
		/// channel chosen, the step goes back to "email" and the user is prompted again. Otherwise
		/// the step becomes "confirmar" and a summary is shown. The state is saved in both cases
		/// before the reply is returned.
		/// </summary>
		private string PrepararConfirmacao(EnvioWhatsAgentes.AssinaturaWhatsEstado estado, string chaveWhatsapp, EnvioWhatsAgentes.AgenteWhatsResumo agente)
		{
			if (string.IsNullOrWhiteSpace(estado.Email) && string.IsNullOrWhiteSpace(estado.Whatsapp))
			{
				estado.Etapa = "email";
				SalvarEstadoAssinatura(chaveWhatsapp, estado);
				return "É necessário escolher pelo menos um canal.\nInforme um e-mail ou, para escolher o WhatsApp, digite *pular*.";
			}
			estado.Etapa = "confirmar";
			SalvarEstadoAssinatura(chaveWhatsapp, estado);
			// Only the filled channels are joined. For example, e-mail only gives "e-mail x@y",
			// and both give "e-mail x@y e WhatsApp 5511…".
			string canais = string.Join(" e ", new string[] { string.IsNullOrWhiteSpace(estado.Email) ? "" : "e-mail " + estado.Email, string.IsNullOrWhiteSpace(estado.Whatsapp) ? "" : "WhatsApp " + estado.Whatsapp }.Where(x => !string.IsNullOrWhiteSpace(x)));
			return "✅ *Confirme a assinatura*\n\nAgente: " + agente.Nome + "\nDias: " + ExibirDias(estado.DiasSemana) + "\nHorário: " + estado.Horario + "\nEnvio: " + canais + "\n\n1. Confirmar\n2. Alterar\nDigite *cancelar* para sair.";
		}

		/// <summary>
		/// Creates a subscriber's copy of an agent row and schedules it, then returns the success
		/// message. Reading the source metadata, inserting the copy and fetching the new id all run
		/// in one transaction, and the Hangfire job is registered only after the commit. The source
		/// row is matched by id and company only, without the login filter.
		/// </summary>
		private string CriarAssinatura(EnvioWhatsAgentes.AssinaturaWhatsEstado estado, EnvioWhatsAgentes.AgenteWhatsResumo agente, string empresa, string login)
		{
			System.Data.SQLite.SQLiteConnection connection = new System.Data.SQLite.SQLiteConnection(this.fconexaoalertas());
			try
			{
				connection.Open();
				// If anything throws before Commit, disposing the transaction rolls back the
				// insert.
				System.Data.SQLite.SQLiteTransaction transaction = connection.BeginTransaction();
				try
				{
					System.Data.SQLite.SQLiteCommand command = connection.CreateCommand();
					try
					{
						command.Transaction = transaction;
						command.CommandText = "SELECT CampoWhats FROM Alertas WHERE id=@id AND Empresa=@empresa LIMIT 1";
						command.Parameters.AddWithValue("@id", agente.Id);
						command.Parameters.AddWithValue("@empresa", empresa);
						string value = Convert.ToString(command.ExecuteScalar()) ?? "{}";
						// Metadata that cannot be parsed is replaced by an empty object, so the
						// copy still carries the subscription keys added next.
						Newtonsoft.Json.Linq.JObject metadata = LerMetadata(value) ?? new Newtonsoft.Json.Linq.JObject();
						metadata["assinaturaOrigemId"] = agente.Id;
						metadata["assinaturaLogin"] = login;
						// Unlike AtualizarAgenteConversacional, there is no "nenhum" here: without
						// an e-mail the code is "whats".
						string option = !string.IsNullOrWhiteSpace(estado.Email) && !string.IsNullOrWhiteSpace(estado.Whatsapp) ? "whatsemail" : !string.IsNullOrWhiteSpace(estado.Email) ? "email" : "whats";
						using (System.Data.SQLite.SQLiteCommand insert = connection.CreateCommand())
						{
							insert.Transaction = transaction;
							// INSERT … SELECT copies the calculation columns from the source row
							// and takes channels, days, time, metadata and login from the
							// subscription. Ativo is fixed to 'true', and the hour and minute
							// intervals and UsuariosPara are left empty.
							insert.CommandText = "\r\n            INSERT INTO Alertas (\r\n                Empresa, Projeto, Dashboard, ComponenteId,\r\n                ValorCampo1, Operador, ValorCampo2, ValorCampo2Manual,\r\n                Ativo, NotificacaoWhatsApp, NotificacaoMensagem,\r\n                IntervaloVerificacaoHoras, UsuariosPara, DiasSemana,\r\n                IntervaloVerificacaoMinutos, Emails, Opcoes,\r\n                IntervaloVerificacaoFixo, CampoWhats, Login, StartedAt\r\n            )\r\n            SELECT Empresa, Projeto, Dashboard, ComponenteId,\r\n                   ValorCampo1, Operador, ValorCampo2, ValorCampo2Manual,\r\n                   'true', @whatsapp, NotificacaoMensagem,\r\n                   '', '', @dias, '', @email, @opcoes,\r\n                   @horario, @metadata, @login, @inicio\r\n              FROM Alertas\r\n             WHERE id=@origem AND Empresa=@empresa;";
							insert.Parameters.AddWithValue("@whatsapp", estado.Whatsapp ?? "");
							insert.Parameters.AddWithValue("@dias", estado.DiasSemana ?? "");
							insert.Parameters.AddWithValue("@email", estado.Email ?? "");
							insert.Parameters.AddWithValue("@opcoes", option);
							insert.Parameters.AddWithValue("@horario", estado.Horario ?? "");
							insert.Parameters.AddWithValue("@metadata", metadata.ToString(Newtonsoft.Json.Formatting.None));
							insert.Parameters.AddWithValue("@login", login ?? "");
							// StartedAt is the server's local time in sortable "yyyy-MM-dd
							// HH:mm:ss" form.
							insert.Parameters.AddWithValue("@inicio", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
							insert.Parameters.AddWithValue("@origem", agente.Id);
							insert.Parameters.AddWithValue("@empresa", empresa ?? "");
							insert.ExecuteNonQuery();
							System.Data.SQLite.SQLiteCommand idCommand = connection.CreateCommand();
							try
							{
								idCommand.Transaction = transaction;
								idCommand.CommandText = "SELECT last_insert_rowid();";
								// last_insert_rowid is tracked per connection, so it returns the
								// id of the row inserted above on this connection.
								long novoId = System.Convert.ToInt64(idCommand.ExecuteScalar());
								transaction.Commit();
								string[] hora = estado.Horario.Split(':');
								// The cron expression is minute, hour, then wildcards, so "08:30"
								// becomes "30 08 * * *", which is every day at 08:30. The weekday
								// filter is kept only in the DiasSemana column.
								string cron = hora[1] + " " + hora[0] + " * * *";
								// The job id is built from the company and the new row id, for
								// example "acme_AGENTE_QUERY_42". AddOrUpdate with the same id
								// replaces an existing schedule instead of adding a second one.
								string jobId = empresa + "_AGENTE_QUERY_" + novoId;
								RecurringJob.AddOrUpdate<NotificacoesMetasDashboardJob>(jobId, job => job.ExecutarAgenteQueryAgendado(empresa, login, novoId), cron);
								return "🎉 Assinatura criada com sucesso!\n\nAgente: *" + agente.Nome + "*\nDias: " + ExibirDias(estado.DiasSemana) + "\nHorário: " + estado.Horario + "\n\nDigite *menu* ou *voltar* para retornar ao menu principal.";
							}
							finally
							{
								if (idCommand != null)
									idCommand.Dispose();
							}
						}
					}
					finally
					{
						if (command != null)
							command.Dispose();
					}
				}
				finally
				{
					if (transaction != null)
						transaction.Dispose();
				}
			}
			finally
			{
				if (connection != null)
					connection.Dispose();
			}
		}

		/// <summary>
		/// Works like ObterEstadoCriacao but reads the subscription conversation, which is stored
		/// under its own key prefix. It returns null for blank or unreadable data.
		/// </summary>
		private EnvioWhatsAgentes.AssinaturaWhatsEstado ObterEstadoAssinatura(string whatsapp)
		{
			DataTable table = ExecutaSQLDataTable("SELECT dados FROM whatsapp WHERE chave='" + Sql("agente_whats_assinatura_" + whatsapp) + "' LIMIT 1", fconexaowhats(), "sqlite", "", "", 0, null, "", false);
			string value = ((table != null && table.Rows.Count > 0) ? (Convert.ToString(table.Rows[0][0]) ?? "") : "");
			if (string.IsNullOrWhiteSpace(value))
			{
				return null;
			}
			try
			{
				return JsonConvert.DeserializeObject<EnvioWhatsAgentes.AssinaturaWhatsEstado>(value);
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Persists the subscription step and choices with single quotes doubled, the same way as
		/// SalvarEstadoCriacao. PrepararConfirmacao calls it before each reply, so the next message
		/// continues from the saved step.
		/// </summary>
		private void SalvarEstadoAssinatura(string whatsapp, EnvioWhatsAgentes.AssinaturaWhatsEstado estado)
		{
			set_sqlite("agente_whats_assinatura_" + whatsapp, JsonConvert.SerializeObject(estado).Replace("'", "''"), "", "");
		}
	}
}
