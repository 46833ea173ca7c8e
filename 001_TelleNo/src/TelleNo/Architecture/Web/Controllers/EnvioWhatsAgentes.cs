/*
 * Routes each incoming WhatsApp message through a conversational menu of saved query "agents":
 * running them, creating or editing them, subscribing to them, asking free questions and reusing
 * earlier questions from history. ProcessarAsync first reads all per-number state (selected agent,
 * creation flow, subscription flow, question context, pending deletion, history-return flag). It
 * then tests the trimmed text against commands in a fixed priority order, and the first match
 * builds the single reply string. State is saved back through the Salvar/Limpar helpers, so the
 * next message resumes where this one stopped. When the menu finds no agents, ListarAtalhosMenu
 * can optionally log why through DiagnosticarMenuAgentesUazapi.
 */
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Sql;
using DevExpress.DataAccess.Sql.DataApi;
using DevExpress.DataAccess.Web;
using GoogleApi;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Font = System.Drawing.Font;
using System.DirectoryServices;
using Microsoft.Extensions.FileProviders;
using DevExpress.Xpo;
using FixedElement = iText.Layout.Element.Image;
using System.Net.Mail;
using TelleNo.Services;

namespace TelleNo.Architecture.Web.Controllers
{
    public sealed partial class EnvioWhatsAgentes : BaseController
    {
        public const string CodigoMenu = "__AGENTES__";
        public const string CodigoPerguntaLivre = "__AGENTES_PERGUNTA__";
        public const string CodigoHistorico = "__AGENTES_HISTORICO__";
        public const string CodigoCriar = "__AGENTES_CRIAR__";
        /// <summary>
        /// The text after this prefix must parse as a long agent id, for example "__AGENTE__:17"
        /// runs agent 17, but only if that agent is in the caller's own agent list.
        /// </summary>
        public const string PrefixoAtalhoAgente = "__AGENTE__:";
        public const string CodigoRetornarMenuPrincipal = "__RETORNAR_MENU_PRINCIPAL__";

        /// <summary>
        /// If TelegramStore.TryAddress does not recognise the value as a platform address, every
        /// non-digit is stripped, so "+55 (11) 9999-0000" becomes "551199990000" and null becomes
        /// an empty string. A recognised address is returned unchanged.
        /// </summary>
        private static string NormalizarIdentidadeMensageria(string value)
        {
            string plataforma, identidade;
            if (!TelegramStore.TryAddress(value ?? "", out plataforma, out identidade))
                return Regex.Replace(value ?? "", "[^0-9]", "");

            return value;
        }

        /// <summary>
        /// Keeps the order from ListarAgentes and takes at most limite entries, so 5 agents with
        /// limite 3 give the first 3 as Id/Nome pairs. The diagnostic runs only when it was
        /// requested and the list came back empty.
        /// </summary>
        public List<AtalhoAgenteWhats> ListarAtalhosMenu(string empresa, string login, int limite = 3, bool diagnosticarUazapi = false)
        {
            var agentes = ListarAgentes(empresa, login, diagnosticarUazapi);
            if (diagnosticarUazapi && agentes.Count == 0)
                DiagnosticarMenuAgentesUazapi(empresa, login);

            return agentes.Take(Math.Max(0, limite)).Select(x => new AtalhoAgenteWhats { Id = x.Id, Nome = x.Nome }).ToList();
        }

        /// <summary>
        /// Only writes log lines and returns nothing. It makes three passes: every agent row of the
        /// company with a guessed filter reason, the user's profiles, then the permission rows that
        /// match the login or one of those profiles. Any exception is caught and logged by type and
        /// message, so a failed diagnostic does not interrupt the menu reply.
        /// </summary>
        private void DiagnosticarMenuAgentesUazapi(string empresa, string login)
        {
            var contexto = "empresa=" + empresa + "; login=" + login;
            try
            {
                using (var cn = new SQLiteConnection(fconexaoalertas()))
                {
                    cn.Open();
                    int candidatos = 0;
                    using (var cmd = cn.CreateCommand())
                    {
                        // Lists every agent-query alert of the company, newest first, whatever its
                        // Ativo value or creator, so rows that the menu filtered out are also
                        // seen.
                        cmd.CommandText = @"SELECT id,CampoWhats,Ativo,Login FROM Alertas
                    WHERE Empresa=@empresa AND ComponenteId='AGENTE_QUERY' ORDER BY id DESC";
                        cmd.Parameters.AddWithValue("@empresa", empresa ?? "");
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                candidatos++;
                                // A null CampoWhats becomes an empty string, so LerMetadata and
                                // the Contains check below always get a non-null text.
                                var json = reader.IsDBNull(1) ? "" : reader.GetString(1);
                                var metadata = LerMetadata(json);
                                var ativo = reader.IsDBNull(2) ? "<null>" : reader.GetString(2);
                                var criador = reader.IsDBNull(3) ? "" : reader.GetString(3);
                                // The row counts as a personal subscription when its metadata has
                                // a non-null assinaturaOrigemId. If the metadata could not be read
                                // (null), the flag is false.
                                var assinaturaPessoal = metadata?["assinaturaOrigemId"] != null;
                                // Authorized when there is no creator, when the creator equals the
                                // login ignoring case, or when the raw JSON contains the login as
                                // a quoted literal. For login ana, the JSON is searched for "ana"
                                // with its quotes, and quotes inside the login are escaped first.
                                // A null login searches for an empty quoted string.
                                var legadoAutorizado = string.IsNullOrWhiteSpace(criador) ||
                                    string.Equals(criador, login, StringComparison.OrdinalIgnoreCase) ||
                                    json.Contains("\"" + (login ?? "").Replace("\"", "\\\"") + "\"", StringComparison.OrdinalIgnoreCase);
                                // Reasons are checked in priority order. Ativo equal to "false"
                                // wins, then personal subscription, then the generic fallback. A
                                // null Ativo was turned into "<null>" and is therefore not
                                // reported as inactive.
                                string motivo = ativo.Equals("false", StringComparison.OrdinalIgnoreCase)
                                    ? "inativo"
                                    : assinaturaPessoal
                                        ? "assinatura pessoal"
                                        : "consultar permissoes/erro de listagem";
                                grava_log_whats("[UazAPI] Agentes não encontrados no menu", contexto,
                                    "agenteId=" + reader.GetInt64(0) + "; ativo=" + ativo + "; assinatura=" + assinaturaPessoal +
                                    "; criadoPeloLogin=" + string.Equals(criador, login, StringComparison.OrdinalIgnoreCase) +
                                    "; legadoAutorizado=" + legadoAutorizado +
                                    "; metadataValida=" + (metadata != null).ToString(),
                                    "filtro=" + motivo);
                            }
                        }
                    }
                    // Logged after the loop. Zero means the company has no agent rows at all, so
                    // the cause is not a filter.
                    grava_log_whats("[UazAPI] Agentes não encontrados no menu", contexto, "candidatosEmpresa=" + candidatos);

                    // Profile names are trimmed and compared ignoring case. They come from the
                    // separate fconexaop database, and a null query result leaves the set empty,
                    // which the next log line records.
                    var perfis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var consultaPerfis = ExecutaSQLDataTable(
                        "SELECT perfil FROM perfil WHERE empresa='" + Sql(empresa) + "' AND usuario='" + Sql(login) + "' AND perfil IS NOT NULL",
                        fconexaop(), "sqlite");
                    if (consultaPerfis != null)
                    {
                        foreach (DataRow row in consultaPerfis.Rows)
                            perfis.Add((Convert.ToString(row["perfil"]) ?? "").Trim());
                    }
                    grava_log_whats("[UazAPI] Agentes não encontrados no menu", contexto,
                        "perfisEncontrados=" + perfis.Count + "; consultaPerfisNula=" + (consultaPerfis == null));

                    using (var cmd = cn.CreateCommand())
                    {
                        // The company is compared through lower() on both sides here, while the
                        // candidate query above matches Empresa exactly.
                        cmd.CommandText = @"SELECT SujeitoTipo,Sujeito,RecursoId,PodeUsar FROM PermissoesAssistente
                WHERE lower(Empresa)=lower(@empresa) AND RecursoTipo='agente'";
                        cmd.Parameters.AddWithValue("@empresa", empresa ?? "");
                        using (var reader = cmd.ExecuteReader())
                        {
                            int aplicaveis = 0;
                            while (reader.Read())
                            {
                                var sujeitoTipo = reader.GetString(0);
                                var sujeito = reader.GetString(1);
                                // A "usuario" row applies when Sujeito equals the login ignoring
                                // case. A "perfil" row applies when Sujeito is one of the user's
                                // profiles, so Sujeito "vendas" matches a user profile "Vendas".
                                bool aplica = (sujeitoTipo.Equals("usuario", StringComparison.OrdinalIgnoreCase) && sujeito.Equals(login, StringComparison.OrdinalIgnoreCase)) ||
                                    (sujeitoTipo.Equals("perfil", StringComparison.OrdinalIgnoreCase) && perfis.Contains(sujeito));
                                if (aplica)
                                {
                                    aplicaveis++;
                                    // Both granting and denying rows are logged, with PodeUsar
                                    // read as an integer, so a denial shows up as podeUsar=0.
                                    grava_log_whats("[UazAPI] Agentes não encontrados no menu", contexto,
                                        "agenteId=" + reader.GetString(2) + "; permissao=" + sujeitoTipo + "; podeUsar=" + reader.GetInt32(3));
                                }
                            }
                            grava_log_whats("[UazAPI] Agentes não encontrados no menu", contexto, "permissoesAplicaveis=" + aplicaveis);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                grava_log_whats("[UazAPI] Agentes não encontrados no menu - erro diagnóstico", contexto, ex.GetType().Name, ex.Message);
            }
        }

        /// <summary>
        /// Creation and free questions are each allowed when at least one authorized source does
        /// not block them. A user with no sources gets false for both.
        /// </summary>
        public bool PossuiHistorico(string whatsapp) => ListarHistoricoPerguntas(whatsapp).Count > 0;
        public bool PodeCriarAgente(string empresa, string login)
            => ListarFontesWhats(empresa, login).Any(x => !x.BloquearCriarAgente);
        public bool PodeFazerPerguntaLivre(string empresa, string login)
            => ListarFontesWhats(empresa, login).Any(x => !x.BloquearPerguntaLivre);
        /// <summary>
        /// Any saved creation state counts as a pending flow, including a free question.
        /// TemPerguntaLivrePendente is true only when that state is marked SomentePergunta.
        /// </summary>
        public bool TemFluxoCriacaoPendente(string whatsapp) => ObterEstadoCriacao(whatsapp) != null;
        public bool TemPerguntaLivrePendente(string whatsapp) => ObterEstadoCriacao(whatsapp)?.SomentePergunta == true;
        public bool TemRetornoInternoPendente(string whatsapp)
            => TemFluxoCriacaoPendente(whatsapp) || ObterRetornoHistoricoPendente(whatsapp);

        /// <summary>
        /// The strict greater-than excludes 0 (nothing selected) and -1, the value stored while the
        /// user browses the history list.
        /// </summary>
        public bool TemAgenteSelecionado(string whatsapp) => ObterAgenteSelecionado(whatsapp) > 0;

        /// <summary>
        /// Clears creation and subscription state and resets the selection to 0. The question
        /// context, pending deletion and history-return flag are left alone, so callers reset those
        /// separately where needed.
        /// </summary>
        public void LimparFluxosPendentes(string whatsapp)
        {
            LimparEstadoCriacao(whatsapp);
            LimparEstadoAssinatura(whatsapp);
            SalvarAgenteSelecionado(whatsapp, 0);
        }

        /// <summary>
        /// Works synchronously and wraps the reply in a completed Task. Branch order matters: stop,
        /// field listing, return from fields, turning a question into an agent, history
        /// adjustments, back, pending deletion, direct shortcut, menu commands, H-index, active
        /// flows, agent submenu, numbered choice, free refinement, and finally a new question. The
        /// first branch that matches returns, so moving a branch changes which input it sees.
        /// </summary>
        public Task<string> ProcessarAsync(string mensagem, string whatsapp, string login, string empresa, bool isPostman = false)
        {
            var texto = (mensagem ?? "").Trim();
            // Worked out once per message and kept on the instance before any reply text is built.
            _permitirCriacaoMenu = PodeCriarAgente(empresa, login);
            var agentes = ListarAgentes(empresa, login);
            var historico = ListarHistoricoPerguntas(whatsapp);
            var resultadoPergunta = ObterContextoPergunta(whatsapp);
            var agenteSelecionado = ObterAgenteSelecionado(whatsapp);
            var assinatura = ObterEstadoAssinatura(whatsapp);
            var criacao = ObterEstadoCriacao(whatsapp);
            long exclusaoAgenteId = ObterExclusaoAgentePendente(whatsapp);

            // Choosing an agent ends history mode. The flag and question context are dropped so
            // the agent submenu input is not taken as an adjustment of a recovered query. Later
            // branches re-read the flag because it may have changed here.
            if (agenteSelecionado > 0 && ObterRetornoHistoricoPendente(whatsapp))
            {
                SalvarRetornoHistoricoPendente(whatsapp, false);
                LimparContextoPergunta(whatsapp);
                resultadoPergunta = null;
            }

            // The whole message must be pare, parar or "cancelar execução", with or without the
            // accents, ignoring case. A partial match such as "pare agora" does not stop anything.
            if (Regex.IsMatch(texto, @"^(pare|parar|cancelar execu[cç][aã]o)$", RegexOptions.IgnoreCase))
            {
                LimparFluxosPendentes(whatsapp);
                SalvarRetornoHistoricoPendente(whatsapp, false);
                return Task.FromResult("Execução interrompida.\n\n" + MontarMenu(agentes, historico));
            }

            // Accepts forms such as "listar campos", "ver os campos" or "mostrar campos". It is
            // skipped in history mode, where the same words are treated as a query adjustment. The
            // creation state is marked in preference to the question context, so "voltar" can
            // resume it.
            if (!ObterRetornoHistoricoPendente(whatsapp) &&
                Regex.IsMatch(texto, @"^(listar|ver|mostrar)(\s+os)?\s+campos$", RegexOptions.IgnoreCase))
            {
                if (criacao != null)
                {
                    criacao.ExibindoCamposAuxiliares = true;
                    SalvarEstadoCriacao(whatsapp, criacao);
                }
                else if (resultadoPergunta != null)
                {
                    resultadoPergunta.ExibindoCamposAuxiliares = true;
                    SalvarContextoPergunta(whatsapp, resultadoPergunta);
                }
                return Task.FromResult(MontarCamposDisponiveis(empresa, login) + "\n\nA consulta atual foi preservada. Digite *voltar* para retoma-la.");
            }

            // The message after a field listing always clears the marker. Only "voltar" or "v"
            // resumes the previous step, and any other text falls through to normal handling.
            if (criacao?.ExibindoCamposAuxiliares == true)
            {
                criacao.ExibindoCamposAuxiliares = false;
                SalvarEstadoCriacao(whatsapp, criacao);
                if (texto.Equals("voltar", StringComparison.OrdinalIgnoreCase) || texto.Equals("v", StringComparison.OrdinalIgnoreCase))
                    return Task.FromResult(MontarRetomadaAposCampos(criacao, empresa, login));
            }
            else if (resultadoPergunta?.ExibindoCamposAuxiliares == true)
            {
                resultadoPergunta.ExibindoCamposAuxiliares = false;
                SalvarContextoPergunta(whatsapp, resultadoPergunta);
                if (texto.Equals("voltar", StringComparison.OrdinalIgnoreCase) || texto.Equals("v", StringComparison.OrdinalIgnoreCase))
                    return Task.FromResult(MontarConfirmacaoInferencia(resultadoPergunta));
            }

            // Turns the current question into an agent draft. The name is suggested from the
            // user's question, or from Objetivo when that is blank, whenever the name is empty or
            // just the grouping field. Saving the draft as creation state at step "agendar" sends
            // the next answer into ProcessarCriacao.
            if (resultadoPergunta != null &&
                (texto.Equals("agente", StringComparison.OrdinalIgnoreCase) || texto.Equals("transformar em agente", StringComparison.OrdinalIgnoreCase)))
            {
                NormalizarAgrupamentoTemporal(resultadoPergunta);
                if (string.IsNullOrWhiteSpace(resultadoPergunta.Nome) || resultadoPergunta.Nome.Equals(resultadoPergunta.CampoGrupo, StringComparison.OrdinalIgnoreCase))
                    resultadoPergunta.Nome = SugerirNomeAgente(string.IsNullOrWhiteSpace(resultadoPergunta.PerguntaUsuario) ? resultadoPergunta.Objetivo : resultadoPergunta.PerguntaUsuario);
                resultadoPergunta.SomentePergunta = false;
                resultadoPergunta.Etapa = "agendar";
                SalvarRetornoHistoricoPendente(whatsapp, false);
                SalvarEstadoCriacao(whatsapp, resultadoPergunta);
                return Task.FromResult("Deseja agendar este agente?\n1. Sim\n2. Não, usar somente sob demanda");
            }

            // "voltar" only returns to the history list when history mode is on. Otherwise it is
            // handled by later branches.
            if (texto.Equals("voltar", StringComparison.OrdinalIgnoreCase) || texto.Equals("v", StringComparison.OrdinalIgnoreCase))
            {
                if (ObterRetornoHistoricoPendente(whatsapp))
                {
                    SalvarRetornoHistoricoPendente(whatsapp, false);
                    return Task.FromResult(MontarMenuHistorico(historico));
                }
            }

            // In history mode, any other text is taken as a refinement of the recovered query. A
            // date-field match is tried first, and the AI interpretation runs only if that fails.
            // On success the query is run again and history mode stays on. A blank message or a
            // missing context gets the retry message.
            if (ObterRetornoHistoricoPendente(whatsapp))
            {
                if (resultadoPergunta != null)
                    CompletarFonteConsultaRecuperada(resultadoPergunta, empresa, login);

                if (resultadoPergunta != null && !string.IsNullOrWhiteSpace(texto) &&
                    (AplicarCampoDataDaMensagem(resultadoPergunta, texto) || InterpretarConfiguracaoComIA(resultadoPergunta, texto, empresa, login, true)))
                {
                    resultadoPergunta.SomentePergunta = true;
                    resultadoPergunta.PerguntaUsuario = texto;
                    AplicarPreferenciaFormatoCampo(resultadoPergunta, empresa, login);
                    SalvarContextoPergunta(whatsapp, resultadoPergunta);
                    var respostaPergunta = ExecutarPerguntaLivre(resultadoPergunta, empresa, login, isPostman);
                    return Task.FromResult(respostaPergunta + "\n\nVocê pode continuar ajustando esta consulta.\nDigite *agente* para transformá-la em agente ou *voltar* para retornar ao histórico.");
                }

                return Task.FromResult("Não consegui aplicar esse ajuste à consulta recuperada. Tente escrever de outra forma.\n\nDigite *agente* para transformá-la em agente ou *voltar* para retornar ao histórico.");
            }

            // This also applies to -1 history browsing, and it clears any pending deletion
            // together with the selection.
            if ((texto.Equals("voltar", StringComparison.OrdinalIgnoreCase) || texto.Equals("v", StringComparison.OrdinalIgnoreCase)) && agenteSelecionado != 0)
            {
                SalvarAgenteSelecionado(whatsapp, 0);
                SalvarExclusaoAgentePendente(whatsapp, 0);
                return Task.FromResult(MontarMenu(agentes, historico));
            }

            // While a deletion waits, any text other than a confirm or cancel word repeats the
            // prompt. The name falls back to "agente" if the agent is no longer listed. After
            // removal the menu is rebuilt from a fresh agent list.
            if (exclusaoAgenteId > 0)
            {
                var pendente = agentes.FirstOrDefault(x => x.Id == exclusaoAgenteId);
                if (texto.Equals("confirmar", StringComparison.OrdinalIgnoreCase) || texto.Equals("confirmar exclusão", StringComparison.OrdinalIgnoreCase) || texto.Equals("excluir", StringComparison.OrdinalIgnoreCase))
                {
                    bool removido = ExcluirAgenteProprio(exclusaoAgenteId, empresa, login);
                    SalvarExclusaoAgentePendente(whatsapp, 0);
                    return Task.FromResult(removido ? "✅ Agente excluído.\n\n" + MontarMenu(ListarAgentes(empresa, login), historico) : "❌ O agente não foi encontrado ou não foi criado pelo seu login.");
                }
                if (texto.Equals("cancelar", StringComparison.OrdinalIgnoreCase) || texto.Equals("voltar", StringComparison.OrdinalIgnoreCase))
                {
                    SalvarExclusaoAgentePendente(whatsapp, 0);
                    return Task.FromResult(MontarMenu(agentes, historico));
                }
                return Task.FromResult("Confirme a exclusão de *" + (pendente?.Nome ?? "agente") + "* digitando *confirmar*, ou *cancelar*.");
            }

            // An id that does not parse, or that is not among the user's agents, falls through to
            // the checks below instead of raising an error.
            if (texto.StartsWith(PrefixoAtalhoAgente, StringComparison.OrdinalIgnoreCase) &&
                long.TryParse(texto.Substring(PrefixoAtalhoAgente.Length), out var agenteDiretoId))
            {
                var agenteDireto = agentes.FirstOrDefault(x => x.Id == agenteDiretoId);
                if (agenteDireto != null)
                {
                    LimparEstadoCriacao(whatsapp);
                    LimparEstadoAssinatura(whatsapp);
                    SalvarAgenteSelecionado(whatsapp, agenteDireto.Id);
                    return Task.FromResult(ExecutarAgora(agenteDireto, empresa, login, "retorno", true, isPostman));
                }
            }

            // Empty text counts as a menu request, so a blank message shows the main menu.
            bool menu = string.IsNullOrWhiteSpace(texto) ||
                         texto.Equals("menu", StringComparison.OrdinalIgnoreCase) ||
                         texto.Equals("listar", StringComparison.OrdinalIgnoreCase) ||
                         texto.Equals("agentes", StringComparison.OrdinalIgnoreCase);
            bool historicoSolicitado = texto.Equals("historico", StringComparison.OrdinalIgnoreCase) ||
                                       texto.Equals("histórico", StringComparison.OrdinalIgnoreCase);
            bool criar = texto.Equals("criar", StringComparison.OrdinalIgnoreCase) ||
                         texto.Equals("novo", StringComparison.OrdinalIgnoreCase) ||
                         texto.Equals("novo agente", StringComparison.OrdinalIgnoreCase);
            bool perguntaLivre = texto.Equals("perguntar", StringComparison.OrdinalIgnoreCase) ||
                                 texto.Equals("pergunta livre", StringComparison.OrdinalIgnoreCase);

            // The refusal is returned before pending flows are cleared, so a denied "criar" leaves
            // the current state untouched.
            if (criar && !PodeCriarAgente(empresa, login))
                return Task.FromResult("A criação de agentes não está disponível para as fontes autorizadas ao seu usuário.");

            // Comandos de menu encerram um fluxo temporário anterior antes de exibir as opções.
            if (menu || historicoSolicitado || criar || perguntaLivre)
            {
                LimparFluxosPendentes(whatsapp);
                // Only "criar" also discards the saved question context. The other menu commands
                // keep it.
                if (criar)
                    LimparContextoPergunta(whatsapp);
                // The local copies are dropped as well, so branches below do not act on state that
                // was just cleared.
                criacao = null;
                assinatura = null;
            }

            if (menu)
                return Task.FromResult(MontarMenu(agentes, historico));

            if (historicoSolicitado)
            {
                // -1 marks history browsing, which later branches use to show the H-index hint.
                SalvarAgenteSelecionado(whatsapp, -1);
                return Task.FromResult(MontarMenuHistorico(historico));
            }

            // Accepts "h2" or "usar H2" with a 1-based index. Out-of-range indexes fall through.
            // Unlike the general H-index branch further down, this one also clears the pending
            // free-question creation state.
            var opcaoHistoricoDireto = Regex.Match(texto, @"^(?:usar\s+)?h(?<indice>\d+)$", RegexOptions.IgnoreCase);
            if (criacao?.SomentePergunta == true && opcaoHistoricoDireto.Success &&
                int.TryParse(opcaoHistoricoDireto.Groups["indice"].Value, out var indiceDireto) &&
                indiceDireto > 0 && indiceDireto <= historico.Count)
            {
                var estado = historico[indiceDireto - 1].Estado;
                estado.SomentePergunta = true;
                AplicarVisualizacaoDaPerguntaSalva(estado);
                AplicarPreferenciaFormatoCampo(estado, empresa, login);
                LimparEstadoCriacao(whatsapp);
                SalvarContextoPergunta(whatsapp, estado);

                var respostaDireta = ExecutarPerguntaLivre(estado, empresa, login, isPostman);
                SalvarRetornoHistoricoPendente(whatsapp, true);
                return Task.FromResult(
                    "📚 *Pergunta recuperada do histórico*\n" +
                    respostaDireta +
                    "\n\nDigite *agente* para transformar esta consulta em agente.\n" +
                    "Digite *voltar* para retornar ao histórico.");
            }

            // An active creation flow takes precedence over a subscription flow and the agent
            // submenu.
            if (criacao != null)
                return Task.FromResult(ProcessarCriacao(criacao, texto, whatsapp, login, empresa, agentes, isPostman));

            if (assinatura != null)
                return Task.FromResult(ProcessarAssinatura(assinatura, texto, whatsapp, login, empresa, agentes));

            // Submenu numbering depends on the ERP option. With an ERP endpoint: 1 run, 2 email, 3
            // ERP, 4 subscribe, 5 back. Without one: subscribe is 3 and back is 4.
            if (agenteSelecionado > 0)
            {
                var agenteAtual = agentes.FirstOrDefault(item => item.Id == agenteSelecionado);
                if (agenteAtual != null && texto.Equals("excluir", StringComparison.OrdinalIgnoreCase))
                {
                    if (!agenteAtual.CriadoPeloUsuario)
                        return Task.FromResult("Este agente pode ser utilizado por você, mas somente o criador pode excluí-lo.");
                    SalvarExclusaoAgentePendente(whatsapp, agenteAtual.Id);
                    return Task.FromResult("⚠️ Deseja excluir definitivamente *" + agenteAtual.Nome + "*?\n\nDigite *confirmar* para excluir ou *cancelar*.");
                }
                if (agenteAtual != null && (texto.Equals("editar", StringComparison.OrdinalIgnoreCase) || texto.StartsWith("editar ", StringComparison.OrdinalIgnoreCase)))
                {
                    if (!agenteAtual.CriadoPeloUsuario)
                        return Task.FromResult("Este agente pode ser utilizado por você, mas somente o criador pode editá-lo.");
                    // Editing starts from the agent's stored configuration and jumps straight to
                    // the confirmation step.
                    var estadoEdicao = CarregarEstadoEdicaoAgente(agenteAtual.Id, empresa, login);
                    if (estadoEdicao == null)
                        return Task.FromResult("Não foi possível carregar este agente para edição.");
                    estadoEdicao.Etapa = "confirmar_inferencia";
                    estadoEdicao.EditandoAgenteId = agenteAtual.Id;
                    // Substring(6) drops the word "editar", so "editar só vendas de março" leaves
                    // "só vendas de março". That inline adjustment is interpreted and saved at
                    // once, without storing any creation state.
                    var ajusteInline = texto.Length > 6 ? texto.Substring(6).Trim() : "";
                    if (!string.IsNullOrWhiteSpace(ajusteInline))
                    {
                        if (!InterpretarConfiguracaoComIA(estadoEdicao, ajusteInline, empresa, login, false))
                            return Task.FromResult("Não consegui entender esse ajuste. Tente escrever de outra forma.");
                        bool salvo = AtualizarAgenteConversacional(estadoEdicao, empresa, login);
                        return Task.FromResult(salvo
                            ? "✅ Alteração salva.\n\n" + MontarConfirmacaoInferencia(estadoEdicao) + "\n\nDigite *voltar* para retornar ao menu principal."
                            : "❌ Não foi possível atualizar o agente.");
                    }
                    SalvarEstadoCriacao(whatsapp, estadoEdicao);
                    return Task.FromResult(MontarConfirmacaoInferencia(estadoEdicao) + "\nDigite *voltar* para cancelar.");
                }
                if (agenteAtual != null && (texto == "1" || texto.Equals("executar", StringComparison.OrdinalIgnoreCase) || texto.Equals("executar agora", StringComparison.OrdinalIgnoreCase)))
                    return Task.FromResult(ExecutarAgora(agenteAtual, empresa, login, "retorno", true, isPostman));

                if (agenteAtual != null && (texto == "2" || texto.Equals("email", StringComparison.OrdinalIgnoreCase) || texto.Equals("e-mail", StringComparison.OrdinalIgnoreCase)))
                    return Task.FromResult(ExecutarAgora(agenteAtual, empresa, login, "email", true, false));

                if (agenteAtual != null && agenteAtual.TemEndpointErp && (texto == "3" || texto.Equals("erp", StringComparison.OrdinalIgnoreCase)))
                    return Task.FromResult(ExecutarAgora(agenteAtual, empresa, login, "erp", true, false));

                int opcaoAssinar = agenteAtual?.TemEndpointErp == true ? 4 : 3;
                int opcaoVoltar = agenteAtual?.TemEndpointErp == true ? 5 : 4;

                if (agenteAtual != null && (texto == opcaoAssinar.ToString() || texto.Equals("assinar", StringComparison.OrdinalIgnoreCase)))
                {
                    SalvarEstadoAssinatura(whatsapp, new AssinaturaWhatsEstado
                    {
                        AgenteId = agenteAtual.Id,
                        Etapa = "dias"
                    });
                    return Task.FromResult("🔔 *Assinar " + agenteAtual.Nome + "*\n\n" +
                               "Em quais dias deseja receber?\n" +
                               "1. Todos os dias\n" +
                               "2. Segunda a sexta\n" +
                               "Ou escreva os dias, por exemplo: _seg, qua, sex_.\n\n" +
                               "Digite *cancelar* para sair.");
                }

                // The back option does not require the agent to still be listed, so a user can
                // leave a selection whose agent has disappeared.
                if (texto == opcaoVoltar.ToString())
                {
                    SalvarAgenteSelecionado(whatsapp, 0);
                    return Task.FromResult(MontarMenu(agentes, null));
                }
            }

            if (criar || perguntaLivre)
            {
                if (perguntaLivre && !ListarFontesWhats(empresa, login).Any(x => !x.BloquearPerguntaLivre))
                    return Task.FromResult("A pergunta livre não está disponível para as fontes autorizadas ao seu usuário.");

                // A free question starts at "objetivo" and a new agent starts at "modo_criacao".
                // SomentePergunta keeps the two apart for ProcessarCriacao.
                SalvarEstadoCriacao(whatsapp, new CriacaoAgenteWhatsEstado
                {
                    Etapa = perguntaLivre ? "objetivo" : "modo_criacao",
                    SomentePergunta = perguntaLivre
                });

                if (!perguntaLivre)
                    return Task.FromResult("✨ *Criar um novo agente*\n\n1. Criar livremente por texto ou áudio\n2. Ativar um agente sugerido\n\nDigite a opção desejada, *voltar* para o menu ou *fim* para encerrar.");

                return Task.FromResult((perguntaLivre ? "💬 *Pergunta livre*\n\n" : "✨ *Criar um novo agente*\n\n") +
                                       "Diga por texto ou áudio o que deseja consultar.\n" +
                                       "Exemplo: _quanto vendemos por atividade neste mês?_.\n" +
                                       "Depois eu mostrarei as fontes disponíveis e pedirei somente as informações que não conseguir identificar.\n\n" +
                                       (perguntaLivre ? MontarHistoricoResumido(historico) + "\n\n" : "") +
                                       (perguntaLivre ? "Digite *listar campos* para conhecer os dados disponiveis.\n" : "") +
                                       "Digite *voltar* para retornar ao menu principal.");
            }

            // Reached only when no creation flow exists. It uses the same 1-based "hN" form,
            // reruns the saved question and turns on history mode for the next messages.
            var opcaoHistorico = Regex.Match(texto, @"^(?:usar\s+)?h(?<indice>\d+)$", RegexOptions.IgnoreCase);
            if (opcaoHistorico.Success && int.TryParse(opcaoHistorico.Groups["indice"].Value, out var indice) && indice > 0 && indice <= historico.Count)
            {
                var estado = historico[indice - 1].Estado;
                estado.SomentePergunta = true;
                AplicarVisualizacaoDaPerguntaSalva(estado);
                AplicarPreferenciaFormatoCampo(estado, empresa, login);
                SalvarContextoPergunta(whatsapp, estado);
                var resposta = ExecutarPerguntaLivre(estado, empresa, login, isPostman);
                SalvarRetornoHistoricoPendente(whatsapp, true);
                return Task.FromResult(
                    "📚 *Pergunta recuperada do histórico*\n" +
                    resposta +
                    "\n\nDigite *agente* para transformar esta consulta em agente.\n" +
                    "Digite *voltar* para retornar ao histórico.");
            }

            // While browsing history, any unmatched text gets this hint instead of being taken as
            // an agent number or a new question.
            if (agenteSelecionado == -1)
                return Task.FromResult("No histórico, escolha uma das consultas usando *H1*, *H2* e assim por diante, ou digite *voltar* para retornar ao menu principal.");

            // "2" or "usar 2" selects the second agent in list order and runs it at once, after
            // clearing creation, question and history state.
            var textoAgente = texto;
            if (texto.StartsWith("usar ", StringComparison.OrdinalIgnoreCase))
                textoAgente = texto.Substring(5).Trim();
            if (int.TryParse(textoAgente, out var prefixo) && prefixo > 0 && prefixo <= agentes.Count)
            {
                var agente = agentes[prefixo - 1];
                LimparEstadoCriacao(whatsapp);
                LimparContextoPergunta(whatsapp);
                SalvarRetornoHistoricoPendente(whatsapp, false);
                SalvarAgenteSelecionado(whatsapp, agente.Id);
                return Task.FromResult(ExecutarAgora(agente, empresa, login, "retorno", true, isPostman));
            }

            // Without a current question context, the first history entry is used as the base for
            // the refinement. PerguntaUsuario is overwritten before the interpretation, but the
            // context is only saved when the interpretation succeeds.
            if (resultadoPergunta != null || historico.Count > 0)
            {
                var base1 = resultadoPergunta ?? historico[0].Estado;
                base1.PerguntaUsuario = texto;
                if (InterpretarConfiguracaoComIA(base1, texto, empresa, login, true))
                {
                    base1.SomentePergunta = true;
                    SalvarContextoPergunta(whatsapp, base1);
                    return Task.FromResult(ExecutarPerguntaLivre(base1, empresa, login, isPostman) + "\n\nDigite *agente* para transformar esta consulta em agente.\nDigite *voltar* para retornar ao menu.");
                }
            }

            // Texts of 8 or more characters start a new free question and go straight into
            // ProcessarCriacao at step "objetivo". Shorter unmatched input, such as "ok", gets the
            // not-understood reply with the menu.
            if (texto.Length >= 8)
            {
                var novo = new CriacaoAgenteWhatsEstado { Etapa = "objetivo", SomentePergunta = true };
                SalvarEstadoCriacao(whatsapp, novo);
                return Task.FromResult(ProcessarCriacao(novo, texto, whatsapp, login, empresa, agentes, isPostman));
            }

            return Task.FromResult("Não entendi essa opção.\n\n" + MontarMenu(agentes, null));
        }

    }
}
