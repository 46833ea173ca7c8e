/*
 * Keeps a per-WhatsApp-number conversation going by storing small text values in the `whatsapp`
 * key/value table, under keys built from a fixed prefix plus the number. It also deletes the
 * user's own query agents and carries a field's number format over to stored agents. Its largest
 * part is `ProcessarDashboards`, a step machine keyed on `estado.Etapa`. The steps run menu → nome
 * → fonte → quantidade → indicador or periodo_sugestao → confirmar → aberto, and from aberto a
 * dashboard can be edited or deleted. Every step that moves the dialogue forward calls
 * `SalvarEstadoDashboard` before returning the reply, so the next message resumes at the stored
 * step. `ExecutarDashboard` renders a saved dashboard by running each indicator through
 * `ExecutarPerguntaLivre`.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Hangfire;
using System.Data.SQLite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Controllers
{
    public sealed partial class EnvioWhatsAgentes : BaseController
    {
        /// <summary>
        /// Clears the signature-flow value for this number. The key uses the number as given, not
        /// `NormalizarIdentidadeMensageria`, so writers and readers of this key must pass the same
        /// raw form.
        /// </summary>
        private void LimparEstadoAssinatura(string whatsapp)
        {
            string chaveLimpa = "agente_whats_assinatura_" + whatsapp;
            set_sqlite(chaveLimpa, "", "", "");
        }

        /// <summary>
        /// Turns free text into a sorted, comma-separated list of weekday numbers, with 0 = Sunday
        /// and 6 = Saturday. It returns null when the text is empty or any word is not a known day
        /// name.
        /// </summary>
        private static string NormalizarDias(string valor)
        {
            var bruto = (valor ?? "").Trim().ToLowerInvariant();
            if (bruto == "1" || bruto.Contains("todos")) return "0,1,2,3,4,5,6";
            if (bruto == "2" || bruto.Contains("segunda a sexta") || bruto.Contains("uteis") || bruto.Contains("úteis")) return "1,2,3,4,5";

            var mapa = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["dom"] = 0, ["domingo"] = 0,
                ["seg"] = 1, ["segunda"] = 1,
                ["ter"] = 2, ["terca"] = 2, ["terça"] = 2,
                ["qua"] = 3, ["quarta"] = 3,
                ["qui"] = 4, ["quinta"] = 4,
                ["sex"] = 5, ["sexta"] = 5,
                ["sab"] = 6, ["sábado"] = 6, ["sabado"] = 6
            };
            // Splits on commas, semicolons, pipes, slashes and whitespace. For example, "seg,
            // qua/sex" gives seg, qua and sex, which map to 1, 3 and 5. A hyphenated word such as
            // "terça-feira" stays one token, is not in the map, and becomes null.
            var partes = Regex.Split(bruto, @"[,;|/\s]+").Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => mapa.TryGetValue(x, out var dia) ? (int?)dia : null).ToList();
            // One unknown word rejects the whole input rather than being skipped. For example,
            // "segunda e sexta" returns null because "e" has no entry.
            if (partes.Count == 0 || partes.Any(x => x == null)) return null;
            // Duplicates collapse and the order is normalised. For example, "sex seg seg" becomes
            // "1,5".
            return string.Join(",", partes.Select(x => x.Value).Distinct().OrderBy(x => x));
        }

        /// <summary>
        /// Reverses `NormalizarDias` for display. The two full sets get their phrases, and "1,3,5"
        /// becomes "seg, qua, sex". `dias` must not be null, because it is split after the two
        /// comparisons.
        /// </summary>
        private static string ExibirDias(string dias)
        {
            if (dias == "0,1,2,3,4,5,6") return "todos os dias";
            if (dias == "1,2,3,4,5") return "segunda a sexta";
            string[] nomes = { "dom", "seg", "ter", "qua", "qui", "sex", "sáb" };
            // Any token that is not an integer from 0 to 6 is shown unchanged instead of throwing.
            return string.Join(", ", dias.Split(',').Select(x => int.TryParse(x, out int dia) && dia >= 0 && dia < 7 ? nomes[dia] : x));
        }

        /// <summary>
        /// Returns the stored selected agent id for this raw number. It returns 0 when there is no
        /// row or when the stored text is not a long, which includes the empty value written for id
        /// 0.
        /// </summary>
        private long ObterAgenteSelecionado(string whatsapp)
        {
            string chave = "agente_whats_selecionado_" + whatsapp;
            var dt = ExecutaSQLDataTable("SELECT dados FROM whatsapp WHERE chave='" + Sql(chave) + "' LIMIT 1", fconexaowhats(), "sqlite");
            return dt != null && dt.Rows.Count > 0 && long.TryParse(Convert.ToString(dt.Rows[0][0]), out long id) ? id : 0L;
        }

        private void SalvarAgenteSelecionado(string whatsapp, long id)
        {
            string chave = "agente_whats_selecionado_" + whatsapp;
            // Zero is stored as an empty value, which `ObterAgenteSelecionado` reads back as 0.
            // Negative ids are stored as they are.
            set_sqlite(chave, id != 0L ? id.ToString() : "", "", "");
        }

        /// <summary>
        /// Reads the agent id waiting for delete confirmation. The key goes through
        /// `NormalizarIdentidadeMensageria`, unlike the selected-agent key. The result is 0 when
        /// nothing is pending.
        /// </summary>
        private long ObterExclusaoAgentePendente(string whatsapp)
        {
            string chave = "agente_exclusao_pendente_" + NormalizarIdentidadeMensageria(whatsapp);
            var dt = ExecutaSQLDataTable("SELECT dados FROM whatsapp WHERE chave='" + Sql(chave) + "' LIMIT 1", fconexaowhats(), "sqlite");
            string valor = dt != null && dt.Rows.Count > 0 ? Convert.ToString(dt.Rows[0][0]) ?? "" : "";
            return long.TryParse(valor, out long id) ? id : 0L;
        }

        /// <summary>
        /// Only the stored text "true", in any case, counts as pending. A missing row or an empty
        /// value gives false.
        /// </summary>
        private bool ObterRetornoHistoricoPendente(string whatsapp)
        {
            string chave = "agente_retorno_historico_" + NormalizarIdentidadeMensageria(whatsapp);
            var dt = ExecutaSQLDataTable("SELECT dados FROM whatsapp WHERE chave='" + Sql(chave) + "' LIMIT 1", fconexaowhats(), "sqlite");
            string valor = dt != null && dt.Rows.Count > 0 ? Convert.ToString(dt.Rows[0][0]) ?? "" : "";
            return valor.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private void SalvarRetornoHistoricoPendente(string whatsapp, bool ativo)
        {
            string chave = "agente_retorno_historico_" + NormalizarIdentidadeMensageria(whatsapp);
            // Clearing writes an empty value, which the reader above treats as false.
            set_sqlite(chave, ativo ? "true" : "", "", "");
        }

        private void SalvarExclusaoAgentePendente(string whatsapp, long id)
        {
            string chave = "agente_exclusao_pendente_" + NormalizarIdentidadeMensageria(whatsapp);
            // Only positive ids are stored. Zero or a negative id clears the pending deletion.
            set_sqlite(chave, id > 0L ? id.ToString() : "", "", "");
        }

        /// <summary>
        /// Deletes a query agent only if it belongs to this company, has component `AGENTE_QUERY`,
        /// and its `Login` matches the caller. The login comparison trims and lowercases both
        /// sides, and a null `Login` is treated as empty. Returns whether a row was removed.
        /// </summary>
        private bool ExcluirAgenteProprio(long id, string empresa, string login)
        {
            using (var conn = new SQLiteConnection(fconexaoalertas()))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
            DELETE FROM Alertas
             WHERE id=@id
               AND Empresa=@empresa
               AND ComponenteId='AGENTE_QUERY'
               AND lower(trim(coalesce(Login, ''))) = lower(trim(@login));";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@empresa", empresa ?? "");
                    cmd.Parameters.AddWithValue("@login", login ?? "");
                    bool excluiu = cmd.ExecuteNonQuery() > 0;
                    // The Hangfire recurring job is removed only after a row was actually deleted.
                    // Its id must use the same `empresa_AGENTE_QUERY_id` pattern as the code that
                    // schedules it.
                    if (excluiu) RecurringJob.RemoveIfExists(empresa + "_AGENTE_QUERY_" + id);
                    return excluiu;
                }
            }
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a single-quoted SQL literal; for
        /// example, d'agua becomes d''agua. Null becomes an empty string.
        /// </summary>
        private static string Sql(string valor)
        {
            return (valor ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Builds the format-preference key from the company, the source and the field. The source
        /// part is `FonteId` when it is positive, otherwise `FonteNome`. For example, company E1,
        /// source 7 and field Valor give `agente_formato_campo_E1_7_Valor`. `login` is not part of
        /// the key, so the preference is shared across the company's users.
        /// </summary>
        private string ChavePreferenciaFormatoCampo(CriacaoAgenteWhatsEstado estado, string empresa, string login)
        {
            string fonte = estado.FonteId > 0 ? estado.FonteId.ToString(CultureInfo.InvariantCulture) : estado.FonteNome;
            return "agente_formato_campo_" + empresa + "_" + fonte + "_" + estado.CampoValor;
        }

        /// <summary>
        /// Stores the chosen format for the field, then rewrites existing agents that use the same
        /// source and main field. It does nothing when the field or the format is blank.
        /// </summary>
        private void SalvarPreferenciaFormatoCampo(CriacaoAgenteWhatsEstado estado, string empresa, string login)
        {
            if (string.IsNullOrWhiteSpace(estado.CampoValor) || string.IsNullOrWhiteSpace(estado.FormatoValor)) return;
            string chave = ChavePreferenciaFormatoCampo(estado, empresa, login);
            set_sqlite(chave, estado.FormatoValor, "", "");
            AplicarFormatoAosAgentesDoCampo(estado, empresa, login);
        }

        /// <summary>
        /// Goes through every `AGENTE_QUERY` alert of the company and updates those whose metadata
        /// JSON points at the same source id and main field. Failures are only logged, so the
        /// preference already saved by the caller remains in place.
        /// </summary>
        private void AplicarFormatoAosAgentesDoCampo(CriacaoAgenteWhatsEstado estado, string empresa, string login)
        {
            try
            {
                using (var conn = new SQLiteConnection(fconexaoalertas()))
                {
                    conn.Open();
                    // Updates are collected while reading and applied only after the reader has
                    // been disposed, so no UPDATE runs while the SELECT is still open on this
                    // connection.
                    var atualizacoes = new List<(long Id, string Metadata, string Mensagem)>();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"
                    SELECT id, CampoWhats, NotificacaoMensagem FROM Alertas
                     WHERE Empresa=@empresa AND ComponenteId='AGENTE_QUERY';";
                        cmd.Parameters.AddWithValue("@empresa", empresa ?? "");
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                var metadata = LerMetadata(rd.IsDBNull(1) ? "" : rd.GetString(1));
                                var calculo = metadata?["calculo"] as JObject;
                                var mapa = calculo?["mapeamento"] as JObject;
                                // Rows whose metadata cannot be parsed, or that lack a
                                // `calculo.mapeamento` object, are left untouched.
                                if (metadata == null || calculo == null || mapa == null) continue;
                                long fonte = metadata["fonteDadosId"]?.Value<long?>() ?? 0L;
                                string campo = mapa["Principal"]?.ToString() ?? "";
                                // Matching compares `fonteDadosId` with `estado.FonteId`, even
                                // when the key used the source name. With `FonteId` 0, only agents
                                // with a missing or zero `fonteDadosId` match. The field name is
                                // compared without regard to case.
                                if (fonte != estado.FonteId || !campo.Equals(estado.CampoValor, StringComparison.OrdinalIgnoreCase)) continue;
                                calculo["formatoValor"] = estado.FormatoValor;
                                var mensagem = rd.IsDBNull(2) ? "" : rd.GetString(2);
                                // Switches the message placeholder from the raw value to the
                                // formatted one, so the new `formatoValor` actually appears in
                                // notifications.
                                mensagem = mensagem.Replace("#ValorCalculado#", "#ValorFormatado#", StringComparison.OrdinalIgnoreCase);
                                atualizacoes.Add((rd.GetInt64(0), metadata.ToString(Formatting.None), mensagem));
                            }
                        }
                    }
                    // Each UPDATE runs as its own statement with no surrounding transaction. An
                    // exception midway keeps the rows already written and logs the message.
                    foreach (var item in atualizacoes)
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = @"
                    UPDATE Alertas SET CampoWhats=@metadata,
                        NotificacaoMensagem=@mensagem
                     WHERE id=@id AND Empresa=@empresa;";
                            cmd.Parameters.AddWithValue("@metadata", item.Metadata);
                            cmd.Parameters.AddWithValue("@mensagem", item.Mensagem);
                            cmd.Parameters.AddWithValue("@id", item.Id);
                            cmd.Parameters.AddWithValue("@empresa", empresa ?? "");
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex) { grava_log("WhatsApp Agentes - preferência de formato", ex.Message, empresa, 0); }
        }

        /// <summary>
        /// Fills an empty `FormatoValor` from the stored preference for the same key. An explicitly
        /// chosen format is never overwritten, and nothing happens without a field.
        /// </summary>
        private void AplicarPreferenciaFormatoCampo(CriacaoAgenteWhatsEstado estado, string empresa, string login)
        {
            if (!string.IsNullOrWhiteSpace(estado.FormatoValor) || string.IsNullOrWhiteSpace(estado.CampoValor)) return;
            string chave = ChavePreferenciaFormatoCampo(estado, empresa, login);
            var dt = ExecutaSQLDataTable("SELECT dados FROM whatsapp WHERE chave='" + Sql(chave) + "' LIMIT 1", fconexaowhats(), "sqlite");
            // When the row exists but holds an empty value, `FormatoValor` becomes an empty
            // string, so the state behaves as if no preference existed.
            if (dt != null && dt.Rows.Count > 0) estado.FormatoValor = (Convert.ToString(dt.Rows[0][0])?.Trim() ?? "");
        }

        /// <summary>
        /// Handles one incoming message of the dashboard dialogue and returns the reply text. Each
        /// branch first checks its own exit words and then validates the input. Invalid input
        /// returns a prompt without saving, so the step repeats.
        /// </summary>
        private string ProcessarDashboards(string comando, string whatsapp, string login, string empresa, bool isPostman, DashboardConversaEstado estado)
        {
            // Makes sure the dashboard table exists before any step lists or saves dashboards.
            GarantirTabelaDashboards();
            comando = (comando ?? "").Trim();
            // With no stored state, the incoming text is ignored. A new session starts at the menu
            // and the menu is shown.
            if (estado == null)
            {
                estado = new DashboardConversaEstado { Etapa = "menu" };
                SalvarEstadoDashboard(whatsapp, estado);
                return MontarMenuDashboards(empresa, login);
            }
            // "fim" ends the session from any step, before any step-specific handling.
            if (comando.Equals("fim", StringComparison.OrdinalIgnoreCase))
            {
                LimparEstadoDashboard(whatsapp);
                return "Sessão de dashboards encerrada.";
            }
            if (estado.Etapa == "menu")
            {
                if (comando.Equals("voltar", StringComparison.OrdinalIgnoreCase) || comando.Equals("v", StringComparison.OrdinalIgnoreCase))
                {
                    // Leaving the dashboard menu clears the dashboard state and shows the agents
                    // menu with the question history again.
                    LimparEstadoDashboard(whatsapp);
                    return MontarMenu(ListarAgentes(empresa, login, false), ListarHistoricoPerguntas(whatsapp));
                }
                var dashboards = ListarDashboards(empresa, login);
                if (comando.Equals("criar", StringComparison.OrdinalIgnoreCase) ||
                    comando.Equals("novo", StringComparison.OrdinalIgnoreCase) ||
                    comando.Equals("criar novo", StringComparison.OrdinalIgnoreCase) ||
                    (int.TryParse(comando, out int opcaoCriar) && opcaoCriar == dashboards.Count + 1))
                {
                    estado = new DashboardConversaEstado { Etapa = "nome" };
                    SalvarEstadoDashboard(whatsapp, estado);
                    return "✨ *Criar novo dashboard*\n\nQual será o nome do dashboard?\n\nDigite *voltar* para cancelar.";
                }
                if (int.TryParse(comando, out int indice) && indice > 0 && indice <= dashboards.Count)
                {
                    var dashboard = dashboards[indice - 1];
                    estado.DashboardId = dashboard.Id;
                    estado.Etapa = "aberto";
                    SalvarEstadoDashboard(whatsapp, estado);
                    return ExecutarDashboard(dashboard, empresa, login, isPostman);
                }
                return MontarMenuDashboards(empresa, login);
            }

            if (estado.Etapa == "nome")
            {
                // From the name step, "voltar" cancels creation entirely.
                if (EhVoltar(comando)) return CancelarDashboard(whatsapp, empresa, login);
                if (string.IsNullOrWhiteSpace(comando)) return "Informe um nome para o dashboard.";
                estado.Nome = comando;
                var fontes = ListarFontesWhats(empresa, login);
                // This returns without saving, so the step stays at `nome` and the next message is
                // taken as a name again.
                if (fontes.Count == 0) return "Nenhuma fonte de dados está disponível para seu usuário.";
                // With a single source, the source question is skipped and the dialogue goes
                // straight to the quantity step.
                if (fontes.Count == 1)
                {
                    estado.FonteId = fontes[0].Id;
                    estado.FonteNome = fontes[0].Nome;
                    estado.Etapa = "quantidade";
                    SalvarEstadoDashboard(whatsapp, estado);
                    return MontarPerguntaQuantidade(fontes[0].Nome);
                }
                estado.Etapa = "fonte";
                SalvarEstadoDashboard(whatsapp, estado);
                return MontarFontesDashboard(fontes);
            }

            if (estado.Etapa == "fonte")
            {
                if (EhVoltar(comando))
                {
                    estado.Etapa = "nome";
                    SalvarEstadoDashboard(whatsapp, estado);
                    return "Qual será o nome do dashboard?";
                }
                // The source list is fetched again on each message, so the choice is checked
                // against the sources available now.
                var fontes = ListarFontesWhats(empresa, login);
                var fonte = ObterFonteEscolhida(comando, fontes);
                if (fonte == null) return "Fonte inválida.\n\n" + MontarFontesDashboard(fontes);
                estado.FonteId = fonte.Id;
                estado.FonteNome = fonte.Nome;
                estado.Etapa = "quantidade";
                SalvarEstadoDashboard(whatsapp, estado);
                return MontarPerguntaQuantidade(fonte.Nome);
            }

            if (estado.Etapa == "quantidade")
            {
                if (EhVoltar(comando))
                {
                    estado.Etapa = "fonte";
                    SalvarEstadoDashboard(whatsapp, estado);
                    return MontarFontesDashboard(ListarFontesWhats(empresa, login));
                }
                // Instead of a count, the user can ask the AI to propose indicators. That path
                // goes through the period question.
                if (comando.Equals("sugerir", StringComparison.OrdinalIgnoreCase) ||
                    comando.Equals("sugestao", StringComparison.OrdinalIgnoreCase) ||
                    comando.Equals("sugestão", StringComparison.OrdinalIgnoreCase))
                {
                    estado.Etapa = "periodo_sugestao";
                    SalvarEstadoDashboard(whatsapp, estado);
                    return MontarPerguntaPeriodoInsights();
                }
                // The 1–12 range matches the text of `MontarPerguntaQuantidade`. Non-numbers, 0
                // and 13 all get the same reminder.
                if (!int.TryParse(comando, out int quantidade) || quantidade < 1 || quantidade > 12)
                    return "Informe a quantidade de indicadores, entre 1 e 12, ou digite *sugerir*.";
                estado.Quantidade = quantidade;
                estado.Etapa = "indicador";
                SalvarEstadoDashboard(whatsapp, estado);
                return MontarPerguntaIndicador(estado);
            }

            if (estado.Etapa == "periodo_sugestao")
            {
                if (EhVoltar(comando))
                {
                    estado.Etapa = "quantidade";
                    SalvarEstadoDashboard(whatsapp, estado);
                    return MontarPerguntaQuantidade(estado.FonteNome);
                }
                // The period accepts a menu number or a phrase; see `NormalizarPeriodoInsights`.
                var periodo = NormalizarPeriodoInsights(comando);
                if (periodo == null) return "Período não reconhecido.\n\n" + MontarPerguntaPeriodoInsights();
                var fonte = ListarFontesWhats(empresa, login).FirstOrDefault(x => x.Id == estado.FonteId);
                // The source is looked up again by id in case access to it was lost since it was
                // chosen.
                if (fonte == null) return "A fonte selecionada não está mais disponível.";
                estado.PeriodoInsights = periodo;
                // On failure the state is not saved, so the dialogue remains at `periodo_sugestao`
                // and the user can try another period.
                if (!CriarInsightsSugeridos(estado, fonte, empresa, login))
                    return "Não consegui gerar insights consistentes para *" + NomePeriodoInsights(periodo) + "*. Tente outro período ou digite *voltar*.";
                estado.Etapa = "confirmar";
                SalvarEstadoDashboard(whatsapp, estado);
                return MontarResumoDashboard(estado) + "\n\nDigite *salvar* para concluir ou *voltar* para alterar o último indicador.";
            }

            if (estado.Etapa == "indicador")
            {
                // "voltar" here drops the last indicator entered and asks for that slot again.
                // With no indicators it only asks again.
                if (EhVoltar(comando))
                {
                    if (estado.Indicadores.Count > 0) estado.Indicadores.RemoveAt(estado.Indicadores.Count - 1);
                    SalvarEstadoDashboard(whatsapp, estado);
                    return MontarPerguntaIndicador(estado);
                }
                var fonte = ListarFontesWhats(empresa, login).FirstOrDefault(x => x.Id == estado.FonteId);
                if (fonte == null) return "A fonte selecionada não está mais disponível.";
                // Each indicator is a question-only agent state. It starts from the chosen
                // source's connection, query and field list, and the user's sentence serves as
                // goal, question and provisional name.
                var novo = new CriacaoAgenteWhatsEstado
                {
                    SomentePergunta = true,
                    Objetivo = comando,
                    PerguntaUsuario = comando,
                    Nome = comando,
                    FonteId = fonte.Id,
                    FonteNome = fonte.Nome,
                    Conexao = fonte.Conexao,
                    Query = fonte.Query,
                    Campos = fonte.Campos.ToList(),
                    Visualizacao = NormalizarVisualizacao(comando)
                };
                // The AI interpretation must both succeed and identify a value field. Otherwise
                // the indicator is rejected and the step repeats.
                if (!InterpretarConfiguracaoComIA(novo, comando, empresa, login, false) || string.IsNullOrWhiteSpace(novo.CampoValor))
                    return "Não consegui identificar o cálculo deste indicador. Tente informar o valor, agrupamento, período e tipo de gráfico de outra forma.";
                // Only card, bar, line and pie charts are allowed. Anything else becomes a card
                // when there is no grouping field and bars when there is one.
                if (novo.Visualizacao != "cartao" && novo.Visualizacao != "barras" && novo.Visualizacao != "linha" && novo.Visualizacao != "pizza")
                    novo.Visualizacao = string.IsNullOrWhiteSpace(novo.CampoGrupo) ? "cartao" : "barras";
                novo.Nome = SugerirNomeAgente(comando);
                estado.Indicadores.Add(novo);
                // Until the requested count is reached, each new indicator is added and the next
                // one is requested.
                if (estado.Indicadores.Count < estado.Quantidade)
                {
                    SalvarEstadoDashboard(whatsapp, estado);
                    return "✅ Indicador adicionado.\n\n" + MontarPerguntaIndicador(estado);
                }
                estado.Etapa = "confirmar";
                SalvarEstadoDashboard(whatsapp, estado);
                // Only the last indicator is previewed. The rest appear only in the summary.
                string preview = ExecutarPerguntaLivre(novo, empresa, login, isPostman);
                return MontarResumoDashboard(estado) + "\n\n📊 *Prévia do indicador*\n" + MontarComponenteDashboard(novo, preview, isPostman) +
                    "\n\nDigite *salvar* para concluir ou *voltar* para alterar o último indicador.";
            }

            if (estado.Etapa == "confirmar")
            {
                if (EhVoltar(comando))
                {
                    estado.Etapa = "indicador";
                    // Leaving confirmation removes the last indicator and asks for it again. This
                    // also applies to indicators produced by the AI suggestion path.
                    if (estado.Indicadores.Count > 0) estado.Indicadores.RemoveAt(estado.Indicadores.Count - 1);
                    SalvarEstadoDashboard(whatsapp, estado);
                    return MontarPerguntaIndicador(estado);
                }
                // The reply is normalised and asterisks are removed, so "*salvar*" copied from the
                // prompt is accepted. "salvar", "confirmar" and "concluir" all save.
                string respostaSalvar = NormalizarTexto(comando).Replace("*", "").Trim();
                if (respostaSalvar != "salvar" && respostaSalvar != "confirmar" && respostaSalvar != "concluir")
                    return MontarResumoDashboard(estado) + "\n\nDigite *salvar* para concluir ou *voltar* para corrigir.";
                long id = SalvarDashboard(estado, empresa, login);
                // The list is reloaded to get the saved summary. If the new id is not found, only
                // the success line is returned.
                var salvo = ListarDashboards(empresa, login).FirstOrDefault(x => x.Id == id);
                estado.DashboardId = id;
                estado.Etapa = "aberto";
                SalvarEstadoDashboard(whatsapp, estado);
                return "✅ Dashboard criado.\n\n" + (salvo == null ? "" : ExecutarDashboard(salvo, empresa, login, isPostman));
            }

            // Every remaining step (aberto, excluir, editar_indice, editar_ajuste) needs the
            // current dashboard. If it is gone or no longer listed for this user, the dialogue
            // returns to the menu.
            var atual = ListarDashboards(empresa, login).FirstOrDefault(x => x.Id == estado.DashboardId);
            if (atual == null)
            {
                estado.Etapa = "menu";
                SalvarEstadoDashboard(whatsapp, estado);
                return "Dashboard não encontrado.\n\n" + MontarMenuDashboards(empresa, login);
            }
            if (estado.Etapa == "excluir")
            {
                // Only the exact word "confirmar" deletes. Any other reply, including "cancelar",
                // cancels and returns to the open dashboard.
                if (comando.Equals("confirmar", StringComparison.OrdinalIgnoreCase))
                {
                    bool excluido = ExcluirDashboard(atual.Id, empresa, login);
                    estado = new DashboardConversaEstado { Etapa = "menu" };
                    SalvarEstadoDashboard(whatsapp, estado);
                    return (excluido ? "✅ Dashboard excluído.\n\n" : "Não foi possível excluir.\n\n") + MontarMenuDashboards(empresa, login);
                }
                estado.Etapa = "aberto";
                SalvarEstadoDashboard(whatsapp, estado);
                return "Exclusão cancelada.";
            }
            if (estado.Etapa == "editar_indice")
            {
                if (EhVoltar(comando))
                {
                    estado.Etapa = "aberto";
                    SalvarEstadoDashboard(whatsapp, estado);
                    return ExecutarDashboard(atual, empresa, login, isPostman);
                }
                // The user types a 1-based position, which is stored 0-based. For example, "2"
                // selects `Indicadores[1]`.
                if (!int.TryParse(comando, out int indice) || indice < 1 || indice > atual.Definicao.Indicadores.Count)
                    return "Informe o número do indicador que deseja editar.";
                estado.IndicadorEdicao = indice - 1;
                estado.Etapa = "editar_ajuste";
                SalvarEstadoDashboard(whatsapp, estado);
                return "Escreva naturalmente o ajuste para *" + atual.Definicao.Indicadores[indice - 1].Nome + "*.";
            }
            if (estado.Etapa == "editar_ajuste")
            {
                // No exit word is checked at this step, so any text, including "voltar", is passed
                // to the AI as the adjustment.
                var alvo = atual.Definicao.Indicadores[estado.IndicadorEdicao];
                if (!InterpretarConfiguracaoComIA(alvo, comando, empresa, login, true))
                    return "Não consegui entender o ajuste. Tente escrever de outra forma.";
                alvo.Objetivo = comando;
                // The change is made on the indicator inside the loaded summary, and
                // `AtualizarDashboard` then persists that whole summary.
                AtualizarDashboard(atual, empresa, login);
                estado.Etapa = "aberto";
                SalvarEstadoDashboard(whatsapp, estado);
                return "✅ Indicador atualizado.\n\n" + ExecutarDashboard(atual, empresa, login, isPostman);
            }
            if (comando.Equals("voltar", StringComparison.OrdinalIgnoreCase) || comando.Equals("v", StringComparison.OrdinalIgnoreCase))
            {
                estado = new DashboardConversaEstado { Etapa = "menu" };
                SalvarEstadoDashboard(whatsapp, estado);
                return MontarMenuDashboards(empresa, login);
            }
            if (comando.Equals("editar", StringComparison.OrdinalIgnoreCase))
            {
                // Editing and deleting are offered only to the dashboard's creator. Other users
                // can only view and go back.
                if (!atual.CriadoPeloUsuario) return "Somente o criador pode editar este dashboard.";
                estado.Etapa = "editar_indice";
                SalvarEstadoDashboard(whatsapp, estado);
                return MontarResumoDashboard(atual.Definicao) + "\n\nDigite o número do indicador que deseja editar.";
            }
            if (comando.Equals("excluir", StringComparison.OrdinalIgnoreCase))
            {
                if (!atual.CriadoPeloUsuario) return "Somente o criador pode excluir este dashboard.";
                estado.Etapa = "excluir";
                SalvarEstadoDashboard(whatsapp, estado);
                return "⚠️ Confirma a exclusão de *" + atual.Nome + "*? Digite *confirmar* ou *cancelar*.";
            }
            // Any other text simply re-runs the open dashboard, which works as a refresh.
            return ExecutarDashboard(atual, empresa, login, isPostman);
        }

        /// <summary>
        /// Builds the dashboard message as a title followed by one rendered component per
        /// indicator, in stored order, joined by blank lines. `html` is passed through to each
        /// query and component.
        /// </summary>
        private string ExecutarDashboard(DashboardAssistenteResumo dashboard, string empresa, string login, bool html)
        {
            var partes = new List<string> { "📊 *" + dashboard.Nome + "*" };
            foreach (var indicador in dashboard.Definicao.Indicadores)
            {
                int original = indicador.LimiteResultados;
                // Each indicator runs with at most 10 rows. A limit of 0, a negative limit, or 50
                // all run with 10.
                if (indicador.LimiteResultados <= 0 || indicador.LimiteResultados > 10)
                    indicador.LimiteResultados = 10;
                string resposta;
                try
                {
                    resposta = ExecutarPerguntaLivre(indicador, empresa, login, html);
                }
                finally
                {
                    // The original limit is restored even if the query throws, so the capped value
                    // never reaches a later save of this definition. For example, 50 is put back
                    // to 50.
                    indicador.LimiteResultados = original;
                }
                partes.Add(MontarComponenteDashboard(indicador, resposta, html));
            }
            // The closing line offers edit and delete only when the user created the dashboard,
            // matching the checks in `ProcessarDashboards`.
            partes.Add(dashboard.CriadoPeloUsuario ? "Digite *editar*, *excluir* ou *voltar*." : "Digite *voltar* para retornar aos dashboards.");
            return string.Join("\n\n", partes);
        }

        private static string MontarPerguntaQuantidade(string fonteNome)
        {
            return "Fonte selecionada: *" + fonteNome + "*\n\nQuantos indicadores deseja incluir? Informe um número de 1 a 12.\n" +
                "Ou digite *sugerir* para a IA propor insights críticos, pontos de atenção e pontos fortes.";
        }

        /// <summary>
        /// The numbers 1 to 9 in this list must stay aligned with the number cases in
        /// `NormalizarPeriodoInsights`.
        /// </summary>
        private static string MontarPerguntaPeriodoInsights()
        {
            return "📅 Qual período devo analisar para gerar os insights?\n\n" +
                "1. Hoje\n2. Ontem\n3. Semana atual\n4. Semana anterior\n5. Mês atual\n6. Mês anterior\n7. Ano atual\n8. Ano anterior\n9. Todos os dados\n\n" +
                "Digite o número ou escreva o período. Digite *voltar* para retornar.";
        }

        /// <summary>
        /// Maps a menu number or a period phrase to an internal period code, or returns null. The
        /// phrases are written lowercase and without accents, so they match only in the form
        /// `NormalizarTexto` produces. For example, "5" and "mes atual" both give "mes_atual".
        /// </summary>
        private static string NormalizarPeriodoInsights(string resposta)
        {
            string n = NormalizarTexto(resposta ?? "").Trim();
            switch (n)
            {
                case "hoje": case "1": return "hoje";
                case "ontem": case "2": return "ontem";
                case "semana atual": case "esta semana": case "3": return "semana_atual";
                case "semana anterior": case "ultima semana": case "4": return "semana_anterior";
                case "mes atual": case "este mes": case "5": return "mes_atual";
                case "mes anterior": case "ultimo mes": case "6": return "mes_anterior";
                case "ano atual": case "este ano": case "7": return "ano_atual";
                case "ano anterior": case "ultimo ano": case "8": return "ano_anterior";
                case "todos": case "todo periodo": case "todos os dados": case "9": return "todos";
                default: return null;
            }
        }

        /// <summary>
        /// Turns an internal period code back into display text for messages. Any unknown code,
        /// including null, is shown as all data.
        /// </summary>
        private static string NomePeriodoInsights(string periodo)
        {
            switch (periodo)
            {
                case "hoje": return "hoje";
                case "ontem": return "ontem";
                case "semana_atual": return "semana atual";
                case "semana_anterior": return "semana anterior";
                case "mes_atual": return "mês atual";
                case "mes_anterior": return "mês anterior";
                case "ano_atual": return "ano atual";
                case "ano_anterior": return "ano anterior";
                default: return "todos os dados";
            }
        }
    }
}
