/*
 * Keeps a per-WhatsApp history of questions asked to create agents, and turns a confirmed question
 * into a stored alert row. ListarHistoricoPerguntas first creates the history table if needed,
 * then copies legacy rows from the whatsapp store, then reads and filters the newest entries. The
 * static helpers shape a CriacaoAgenteWhatsEstado before confirmation: a suggested name,
 * date-based grouping and the confirmation text. CriarAgenteConversacional writes the state into
 * Alertas as JSON metadata and, for scheduled agents, registers a daily Hangfire recurring job
 * keyed by the new row id.
 */
using Hangfire;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;

namespace TelleNo.Architecture.Web.Controllers
{
public sealed partial class EnvioWhatsAgentes : BaseController
{
    /// <summary>
    /// Returns up to 10 distinct pending questions, newest first. Any failure in table creation,
    /// migration or the query is swallowed and the list built so far is returned. A row whose JSON
    /// cannot be read is skipped by the inner catch.
    /// </summary>
    private List<HistoricoPerguntaResumo> ListarHistoricoPerguntas(string whatsapp)
    {
        var saida = new List<HistoricoPerguntaResumo>();

        try
        {
            // Order matters: the migration inserts into the table created here, and the SELECT
            // below needs both steps to have run.
            GarantirTabelaHistoricoPerguntas();
            MigrarHistoricoLegado(whatsapp);

            using (var con = new SQLiteConnection(fconexaoalertas()))
            {
                con.Open();

                using (var cmd = con.CreateCommand())
                {
                    // LIMIT 10 is applied before the filtering and de-duplication below, so fewer
                    // than 10 items can come back even when older qualifying rows exist. The
                    // (Whatsapp, Id DESC) index covers this query.
                    cmd.CommandText = @"
                SELECT Id, Dados, CriadoEm
                 FROM HistoricoPerguntasAgentes
                 WHERE Whatsapp=@whatsapp
                 ORDER BY Id DESC
                 LIMIT 10;";
                    // Uses the same normalization that MigrarHistoricoLegado uses when inserting,
                    // so migrated rows match this filter.
                    cmd.Parameters.AddWithValue("@whatsapp", NormalizarIdentidadeMensageria(whatsapp));

                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            try
                            {
                                var dados = dr.IsDBNull(1) ? "" : dr.GetString(1);
                                var estado = JsonConvert.DeserializeObject<CriacaoAgenteWhatsEstado>(dados);
                                // Entries with no objective carry nothing to show and are dropped.
                                if (estado == null || String.IsNullOrWhiteSpace(estado.Objetivo))
                                    continue;
                                // Questions already turned into agents or marked for scheduling
                                // are no longer offered as history.
                                if (estado.TransformadoEmAgente || estado.Agendar)
                                    continue;
                                // Older entries have no PerguntaUsuario, so the objective is used
                                // as display text. Derived texts are skipped: those containing "|
                                // continuação:" and those starting like "Total (mês) de vendas",
                                // which matches the ^Total\s*\(...\) pattern.
                                if (String.IsNullOrWhiteSpace(estado.PerguntaUsuario))
                                {
                                    var textoLegadoExibicao = estado.Objetivo?.Trim() ?? "";
                                    if (textoLegadoExibicao.Contains("| continuação:", StringComparison.OrdinalIgnoreCase)
                                        || Regex.IsMatch(textoLegadoExibicao, @"^Total\s*\([^)]*\)", RegexOptions.IgnoreCase))
                                    {
                                        continue;
                                    }
                                    estado.PerguntaUsuario = textoLegadoExibicao;
                                }

                                // Chave is the table Id as text; Data is the stored CriadoEm
                                // string.
                                saida.Add(new HistoricoPerguntaResumo
                                {
                                    Chave = dr.IsDBNull(0) ? "" : Convert.ToString(dr.GetInt64(0)) ?? "",
                                    Data = dr.IsDBNull(2) ? "" : dr.GetString(2),
                                    Estado = estado
                                });
                            }
                            catch { }
                        }
                    }
                }
            }
        }
        catch { }

        // Rows arrive in Id DESC order, and GroupBy keeps first-occurrence order, so First() keeps
        // the newest copy of each question. For example, "Vendas hoje" and "vendas hoje " collapse
        // to one item because of the trim and the case-insensitive comparer.
        return saida
            .GroupBy(x => x.Estado.PerguntaUsuario.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .Take(10)
            .ToList();
    }

    /// <summary>
    /// Idempotent thanks to IF NOT EXISTS. It runs on every listing, so a fresh database needs no
    /// separate setup step.
    /// </summary>
    private void GarantirTabelaHistoricoPerguntas()
    {
        using (var con = new SQLiteConnection(fconexaoalertas()))
        {
            con.Open();
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS HistoricoPerguntasAgentes (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Whatsapp TEXT NOT NULL,
                Dados TEXT NOT NULL,
                CriadoEm TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_HistoricoPerguntasAgentes_Whatsapp
                ON HistoricoPerguntasAgentes (Whatsapp, Id DESC);";
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Copies legacy entries stored under keys starting with "agente_pergunta_&lt;identity&gt;_"
    /// into HistoricoPerguntasAgentes. Rows are read in key order, so new Ids follow that order. It
    /// runs on every listing, and repeated runs do not add duplicates because of the NOT EXISTS
    /// check.
    /// </summary>
    private void MigrarHistoricoLegado(string whatsapp)
    {
        var remetente = NormalizarIdentidadeMensageria(whatsapp);
        var legado = ExecutaSQLDataTable(
            "SELECT dados, data FROM whatsapp WHERE chave LIKE '" +
            Sql("agente_pergunta_" + remetente + "_%") +
            "' AND dados IS NOT NULL AND dados<>'' ORDER BY chave", fconexaowhats(), "sqlite");
        // Nothing stored under the legacy key means nothing to copy, and no connection to the
        // alerts database is opened.
        if (legado == null || legado.Rows.Count == 0) return;

        using (var con = new SQLiteConnection(fconexaoalertas()))
        {
            con.Open();
            foreach (DataRow row in legado.Rows)
            {
                var dados = Convert.ToString(row[0]) ?? "";
                if (String.IsNullOrWhiteSpace(dados)) continue;
                using (var cmd = con.CreateCommand())
                {
                    // INSERT … SELECT … WHERE NOT EXISTS inserts only when the same identity and
                    // identical JSON text are not already present. The comparison is exact, so any
                    // textual difference counts as a new row.
                    cmd.CommandText = @"
                INSERT INTO HistoricoPerguntasAgentes (Whatsapp, Dados, CriadoEm)
                SELECT @whatsapp, @dados, @criadoEm
                 WHERE NOT EXISTS (
                    SELECT 1 FROM HistoricoPerguntasAgentes
                     WHERE Whatsapp=@whatsapp AND Dados=@dados
                 );";
                    cmd.Parameters.AddWithValue("@whatsapp", remetente);
                    cmd.Parameters.AddWithValue("@dados", dados);
                    // The legacy data column becomes CriadoEm; the current time in yyyy-MM-dd
                    // HH:mm:ss is the fallback.
                    cmd.Parameters.AddWithValue("@criadoEm", Convert.ToString(row[1]) ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }

    /// <summary>
    /// Collapses runs of whitespace, then cuts to 55 characters plus "...". A 70-character
    /// objective becomes at most 58 characters. Empty or null input yields the default name.
    /// </summary>
    private static string SugerirNomeAgente(string objetivo)
    {
        var texto = Regex.Replace(objetivo ?? "", @"\s+", " ").Trim();
        if (texto.Length > 55)
            texto = texto.Substring(0, 55).Trim() + "...";
        return String.IsNullOrWhiteSpace(texto) ? "Agente pelo WhatsApp" : texto;
    }
    /// <summary>
    /// Replaces a group field that names a time period with a granularity on the date field. The
    /// normalized group is tested in a fixed order (month, year, quarter, week, day) as whole
    /// words, so a group normalized to "mes ano" becomes "month".
    /// </summary>
    private static void NormalizarAgrupamentoTemporal(CriacaoAgenteWhatsEstado estado)
    {
        if (String.IsNullOrWhiteSpace(estado.CampoGrupo)) return;
        var grupo = NormalizarTexto(estado.CampoGrupo);
        var granularidade = Regex.IsMatch(grupo, @"(^|\s)(mes|mensal|month)(\s|$)") ? "month"
            : Regex.IsMatch(grupo, @"(^|\s)(ano|anual|year)(\s|$)") ? "year"
            : Regex.IsMatch(grupo, @"(^|\s)(trimestre|trimestral|quarter)(\s|$)") ? "quarter"
            : Regex.IsMatch(grupo, @"(^|\s)(semana|semanal|week)(\s|$)") ? "week"
            : Regex.IsMatch(grupo, @"(^|\s)(dia|diario|day)(\s|$)") ? "day"
            : "";
        if (String.IsNullOrWhiteSpace(granularidade)) return;
        // If no date field was chosen, the first field whose normalized name contains the word
        // "data" or "date" is used. For example, "data venda" matches but "datas" does not.
        if (String.IsNullOrWhiteSpace(estado.CampoData))
        {
            estado.CampoData = estado.Campos.FirstOrDefault(c => Regex.IsMatch(NormalizarTexto(c), @"(^|\s)(data|date)(\s|$)")) ?? "";
        }
        // Without a date field, the period cannot be applied, so the group field is left as it
        // was.
        if (String.IsNullOrWhiteSpace(estado.CampoData)) return;
        estado.Granularidade = granularidade;
        // Grouping now comes from Granularidade on CampoData, so the plain group field is cleared
        // to avoid grouping twice.
        estado.CampoGrupo = "";
    }

    /// <summary>
    /// Builds the WhatsApp text the user must answer with confirmar or cancelar. Days, time and
    /// recipients are listed only for scheduled agents.
    /// </summary>
    private static string MontarConfirmacaoNovoAgente(CriacaoAgenteWhatsEstado estado)
    {
        var msg = new StringBuilder();
        msg.AppendLine("✅ *Confirme o novo agente*");
        msg.AppendLine();
        msg.AppendLine("Nome: " + estado.Nome);
        msg.AppendLine("Fonte: " + estado.FonteNome);
        msg.AppendLine("Principal: " + RotuloCampo(estado.CamposAmigaveis, estado.CampoValor) + " (" + estado.OperacaoPrincipal + ")");
        msg.AppendLine("Data: " + (String.IsNullOrWhiteSpace(estado.CampoData) ? "não utilizada" : RotuloCampo(estado.CamposAmigaveis, estado.CampoData)));
        msg.AppendLine("Comparação: " + (String.IsNullOrWhiteSpace(estado.CampoMeta) ? "não utilizada" : RotuloCampo(estado.CamposAmigaveis, estado.CampoMeta) + " (" + estado.OperacaoComparacao + ")"));
        msg.AppendLine("Agrupamento: " + (String.IsNullOrWhiteSpace(estado.CampoGrupo) ? "nenhum" : RotuloCampo(estado.CamposAmigaveis, estado.CampoGrupo)));
        msg.AppendLine("Modo: " + (estado.Agendar ? "agendado" : "sob demanda"));
        if (estado.Agendar)
        {
            msg.AppendLine("Dias: " + ExibirDias(estado.DiasSemana));
            msg.AppendLine("Horário: " + estado.Horario);
            if (!String.IsNullOrWhiteSpace(estado.Email))
                msg.AppendLine("E-mail: " + estado.Email);
            if (!String.IsNullOrWhiteSpace(estado.Whatsapp))
            {
                // Counts recipients split on commas or semicolons, ignoring empty pieces: "a,
                // b;;c" counts 3.
                var qtd = estado.Whatsapp.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Count(x => x.Length > 0);
                msg.AppendLine("WhatsApp: " + qtd.ToString() + " destinatário(s)");
            }
        }
        msg.AppendLine();
        msg.AppendLine("Digite *confirmar* para salvar ou *cancelar*.");
        return msg.ToString().Trim();
    }

    /// <summary>
    /// Inserts the agent as a row in Alertas and returns its new Id. The full query, mapping and
    /// calculation settings travel as JSON in the CampoWhats column. tipoComparacao is "campo" when
    /// a target field exists, else "valor" when a suggested value exists, else "nenhum".
    /// </summary>
    private long CriarAgenteConversacional(CriacaoAgenteWhatsEstado estado, string empresa, string login)
    {
        var ent = new EmpresaLoginContexto();
        ent.empresa = empresa;
        ent.login = login;

        var periodo = String.IsNullOrWhiteSpace(estado.Periodo) ? "todos" : estado.Periodo;
        var metadata = new JObject
        {
            ["nome"] = estado.Nome,
            ["descricao"] = estado.Objetivo,
            ["objetivo"] = estado.Objetivo,
            ["segmento"] = "ConsultaConversacional",
            ["segmentoCatalogo"] = estado.SegmentoSugerido,
            ["grupoSugestao"] = estado.GrupoSugestao,
            ["regraSugerida"] = estado.RegraSugerida,
            ["fonteDadosId"] = estado.FonteId,
            ["fonteNome"] = estado.FonteNome,
            ["conexao"] = estado.Conexao,
            ["query"] = estado.Query,
            ["campos"] = new JArray(estado.Campos.Select(c => new JObject { ["nome"] = c })),
            ["tipoComparacao"] = !String.IsNullOrWhiteSpace(estado.CampoMeta) ? "campo" : (!String.IsNullOrWhiteSpace(estado.ValorSugerido) ? "valor" : "nenhum"),
            ["saida"] = "html",
            ["modoAgente"] = new JObject { ["tipo"] = "conversacional", ["origem"] = "whatsapp", ["sobDemanda"] = !estado.Agendar },
            ["calculo"] = new JObject
            {
                ["tipo"] = "ConsultaAgregada",
                ["periodo"] = periodo,
                ["dataInicial"] = estado.DataInicial,
                ["dataFinal"] = estado.DataFinal,
                ["granularidade"] = estado.Granularidade,
                ["formatoValor"] = estado.FormatoValor,
                ["visualizacao"] = estado.Visualizacao,
                ["ordem"] = estado.Ordem,
                ["limiteResultados"] = estado.LimiteResultados,
                ["consolidarOutros"] = estado.ConsolidarOutros,
                ["percentualDoTotal"] = estado.PercentualDoTotal,
                ["mapeamento"] = new JObject
                {
                    ["Data"] = estado.CampoData,
                    ["Principal"] = estado.CampoValor,
                    ["Comparacao"] = estado.CampoMeta,
                    ["Grupo"] = estado.CampoGrupo
                },
                ["operacaoPrincipal"] = estado.OperacaoPrincipal,
                ["operacaoComparacao"] = estado.OperacaoComparacao,
                ["condicoes"] = estado.Condicoes,
                ["filtros"] = JArray.FromObject(estado.Filtros)
            }
        };

        // For question-only agents, the name is left out of the default message.
        var nomeMensagem = estado.SomentePergunta ? "" : estado.Nome;
        var placeholderValor = String.IsNullOrWhiteSpace(estado.FormatoValor) ? "#ValorCalculado#" : "#ValorFormatado#";
        // A suggested message wins. Otherwise, with no target field and no group, name "Vendas"
        // and no value format, the result is "Vendas: #ValorCalculado#." With a group it is
        // "Vendas - #Grupo#: #ValorCalculado#." With a target field it is "Vendas:
        // #ValorCalculado# de #MetaCalculada# (#PercentualMeta#%)."
        var mensagem = !String.IsNullOrWhiteSpace(estado.MensagemSugerida) ? estado.MensagemSugerida
            : String.IsNullOrWhiteSpace(estado.CampoMeta)
                ? (!String.IsNullOrWhiteSpace(estado.CampoGrupo)
                    ? (String.IsNullOrWhiteSpace(nomeMensagem) ? "#Grupo#: " : nomeMensagem + " - #Grupo#: ") + placeholderValor + "."
                    : (String.IsNullOrWhiteSpace(nomeMensagem) ? "" : nomeMensagem + ": ") + placeholderValor + ".")
                : nomeMensagem + ": " + placeholderValor + " de #MetaCalculada# (#PercentualMeta#%).";
        // A suggested message refers to raw field names. These are rewritten, ignoring case, to
        // the calculated placeholders: with CampoValor "faturamento", "#Faturamento#" becomes
        // "#ValorCalculado#". The date placeholder becomes #Grupo# only when results are split by
        // period or group.
        if (!String.IsNullOrWhiteSpace(estado.MensagemSugerida))
        {
            if (!String.IsNullOrWhiteSpace(estado.CampoValor))
                mensagem = mensagem.Replace("#" + estado.CampoValor + "#", "#ValorCalculado#", StringComparison.OrdinalIgnoreCase);
            if (!String.IsNullOrWhiteSpace(estado.CampoMeta))
                mensagem = mensagem.Replace("#" + estado.CampoMeta + "#", "#MetaCalculada#", StringComparison.OrdinalIgnoreCase);
            if (!String.IsNullOrWhiteSpace(estado.CampoData) && (!String.IsNullOrWhiteSpace(estado.Granularidade) || !String.IsNullOrWhiteSpace(estado.CampoGrupo)))
                mensagem = mensagem.Replace("#" + estado.CampoData + "#", "#Grupo#", StringComparison.OrdinalIgnoreCase);
        }
        // The comparison defaults to >=. When a target field exists, the value is compared with
        // MetaCalculada; otherwise it is compared with the manual suggested value, which may be
        // empty.
        var operador = String.IsNullOrWhiteSpace(estado.OperadorSugerido) ? ">=" : estado.OperadorSugerido;
        var campo2 = String.IsNullOrWhiteSpace(estado.CampoMeta) ? "" : "MetaCalculada";
        var valorManual = String.IsNullOrWhiteSpace(campo2) ? (estado.ValorSugerido ?? "") : "";
        // Maps the filled contacts to a channel code: both filled gives "whatsemail", only e-mail
        // gives "email", only WhatsApp gives "whats", neither gives "nenhum".
        var canaisNotificacao = !String.IsNullOrWhiteSpace(estado.Email) && !String.IsNullOrWhiteSpace(estado.Whatsapp)
            ? "whatsemail"
            : !String.IsNullOrWhiteSpace(estado.Email)
                ? "email"
                : (!String.IsNullOrWhiteSpace(estado.Whatsapp) ? "whats" : "nenhum");

        using (var con = new SQLiteConnection(fconexaoalertas()))
        {
            con.Open();
            using (var cmd = con.CreateCommand())
            {
                // Dashboard and ComponenteId are fixed to MYBI_AI / AGENTE_QUERY, and the job id
                // below is built from the same values. The interval columns stay empty, and
                // IntervaloVerificacaoFixo holds the chosen time.
                cmd.CommandText = @"
            INSERT INTO Alertas (
                Empresa, Projeto, Dashboard, ComponenteId,
                ValorCampo1, Operador, ValorCampo2, ValorCampo2Manual,
                Ativo, NotificacaoWhatsApp, NotificacaoMensagem,
                IntervaloVerificacaoHoras, UsuariosPara, DiasSemana,
                IntervaloVerificacaoMinutos, Emails, Opcoes,
                IntervaloVerificacaoFixo, CampoWhats, Login, StartedAt
            ) VALUES (
                @empresa, @projeto, 'MYBI_AI', 'AGENTE_QUERY',
                'ValorCalculado', @operador, @campo2, @valorManual,
                'true', @whatsapp, @mensagem,
                '', '', @dias, '', @emails, @opcoes,
                @horario, @metadata, @login, @inicio
            );";
                cmd.Parameters.AddWithValue("@empresa", ent.empresa ?? "");
                cmd.Parameters.AddWithValue("@projeto", "MYBI_AI");
                // For on-demand agents, recipients, days, e-mails and time are stored empty and
                // Opcoes is "nenhum", so no notification channel is configured.
                cmd.Parameters.AddWithValue("@whatsapp", estado.Agendar ? (estado.Whatsapp ?? "") : "");
                cmd.Parameters.AddWithValue("@mensagem", mensagem);
                cmd.Parameters.AddWithValue("@operador", operador);
                cmd.Parameters.AddWithValue("@campo2", campo2);
                cmd.Parameters.AddWithValue("@valorManual", valorManual);
                cmd.Parameters.AddWithValue("@dias", estado.Agendar ? (estado.DiasSemana ?? "") : "");
                cmd.Parameters.AddWithValue("@emails", estado.Agendar ? (estado.Email ?? "") : "");
                cmd.Parameters.AddWithValue("@opcoes", estado.Agendar ? canaisNotificacao : "nenhum");
                cmd.Parameters.AddWithValue("@horario", estado.Agendar ? (estado.Horario ?? "") : "");
                cmd.Parameters.AddWithValue("@metadata", metadata.ToString(Formatting.None));
                cmd.Parameters.AddWithValue("@login", ent.login ?? "");
                cmd.Parameters.AddWithValue("@inicio", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.ExecuteNonQuery();

                // last_insert_rowid is tracked per connection, so it must run on this same
                // connection right after the INSERT to return this row's Id.
                using (var idCmd = con.CreateCommand())
                {
                    idCmd.CommandText = "SELECT last_insert_rowid();";
                    var id = Convert.ToInt64(idCmd.ExecuteScalar());

                    if (estado.Agendar)
                    {
                        // Turns "HH:mm" into a daily cron: "08:30" becomes "30 08 * * *". The
                        // chosen days of the week are not part of this expression.
                        var partesHorario = estado.Horario.Split(':');
                        var cron = partesHorario[1] + " " + partesHorario[0] + " * * *";
                        // With company "E1" and Id 42, the job id is
                        // "E1_MYBI_AI_MYBI_AI_AGENTE_QUERY_42". AddOrUpdate with an existing id
                        // replaces that job's schedule.
                        var jobId = ent.empresa + "_" + "MYBI_AI" + "_MYBI_AI_AGENTE_QUERY_" + id;
                        RecurringJob.AddOrUpdate<NotificacoesMetasDashboardJob>(
                            jobId,
                            job => job.ExecuteSendGoalNotification("MYBI_AI", ent.empresa, "MYBI_AI", "AGENTE_QUERY", ent.login),
                            cron);
                    }

                    return id;
                }
            }
        }
    }

}
}
