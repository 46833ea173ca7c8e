/*
 * Builds dashboards for the WhatsApp assistant. It asks the AI model for candidate investigations
 * over a data source, turns each one into a question-only indicator, lets the AI interpreter
 * configure it, runs it, and keeps at most four indicators that returned data. Helper methods
 * render indicators as card or chart markers and build the numbered text menus the user replies
 * to. Saved dashboards live in the DashboardsAssistente SQLite table, scoped by company, with
 * edits and deletes limited to the creator. The in-progress conversation state is stored as JSON
 * per WhatsApp number under the key "assistente_dashboard_" plus the number.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace TelleNo.Architecture.Web.Controllers
{
    public sealed partial class EnvioWhatsAgentes : BaseController
    {
        private bool _permitirCriacaoMenu = true;

        /// <summary>
        /// Investiga a base e transforma as investigações confirmadas em até quatro indicadores úteis.
        /// </summary>
        private bool CriarInsightsSugeridos(
            DashboardConversaEstado estado,
            FonteWhatsResumo fonte,
            string empresa,
            string login)
        {
            // This list is empty when the key lookup fails, the reply is blank or not JSON, or an
            // exception occurs, so returning false below covers every one of those failures.
            var investigacoes = SugerirInvestigacoesDashboard(fonte, empresa, login, estado.PeriodoInsights);

            if (investigacoes.Count == 0)
            {
                return false;
            }

            var indicadores = new List<CriacaoAgenteWhatsEstado>();

            foreach (var investigacao in investigacoes)
            {
                // Each indicator starts as a question-only state that carries the source's
                // connection, query and its own copy of the field list. The investigation
                // objective serves as the objective, the user question and a provisional name
                // until a title is chosen below.
                var indicador = new CriacaoAgenteWhatsEstado
                {
                    SomentePergunta = true,
                    Objetivo = investigacao.Objetivo,
                    PerguntaUsuario = investigacao.Objetivo,
                    Nome = investigacao.Objetivo,
                    FonteId = fonte.Id,
                    FonteNome = fonte.Nome,
                    Conexao = fonte.Conexao,
                    Query = fonte.Query,
                    Campos = fonte.Campos.ToList(),
                    Visualizacao = investigacao.Visualizacao,
                    OperacaoPrincipal = investigacao.Operacao
                };

                // An indicator is skipped when interpretation fails or no value field was chosen,
                // because there would be nothing to aggregate.
                if (!InterpretarConfiguracaoComIA(indicador, investigacao.Objetivo, empresa, login, false) || string.IsNullOrWhiteSpace(indicador.CampoValor))
                {
                    continue;
                }

                AplicarPreferenciaFormatoCampo(indicador, empresa, login);

                if (string.IsNullOrWhiteSpace(indicador.FormatoValor))
                {
                    // This is only a fallback when the stored format preference left the format
                    // blank: value fields named like money get "moeda_brl", and every other field
                    // gets "numero".
                    indicador.FormatoValor = CampoPareceMonetario(indicador.CampoValor) ? "moeda_brl" : "numero";
                }

                // The interpreter received the indicator and may have changed these values, so the
                // investigation's visualization and operation are applied again. The dates are
                // cleared so that the insights period alone sets the range.
                indicador.Visualizacao = investigacao.Visualizacao;
                indicador.OperacaoPrincipal = investigacao.Operacao;
                indicador.Periodo = estado.PeriodoInsights;
                indicador.DataInicial = "";
                indicador.DataFinal = "";

                if (!string.IsNullOrWhiteSpace(indicador.CampoData))
                {
                    // Filters on the date field are removed so that an interpreted date filter
                    // cannot narrow or contradict the insights period.
                    indicador.Filtros.RemoveAll(f => string.Equals(f.Campo, indicador.CampoData, StringComparison.OrdinalIgnoreCase));
                }

                // Charts show the top five rows in descending order, with the rest folded into one
                // bucket. A chart without a grouping field has no categories, so it is downgraded
                // to a card and its limit and consolidation are reset.
                if (investigacao.Visualizacao is "barras" or "linha" or "pizza")
                {
                    indicador.Ordem = "desc";
                    indicador.LimiteResultados = 5;
                    indicador.ConsolidarOutros = true;

                    if (string.IsNullOrWhiteSpace(indicador.CampoGrupo))
                    {
                        indicador.Visualizacao = "cartao";
                        indicador.LimiteResultados = 0;
                        indicador.ConsolidarOutros = false;
                    }
                }

                // Example: with CampoValor "ValorVenda" and CampoGrupo "vendedor_id" and no title
                // from the AI, the name becomes "Valor Venda por Vendedor id".
                indicador.Nome = string.IsNullOrWhiteSpace(investigacao.Titulo)
                    ? MontarTituloIndicadorSugerido(indicador)
                    : investigacao.Titulo;

                // The indicator is executed now, so only insights that actually return data reach
                // the dashboard. The result is plain text, which is why failure is detected by
                // matching messages.
                var resultado = ExecutarPerguntaLivre(indicador, empresa, login, false);

                if (string.IsNullOrWhiteSpace(resultado)
                    || resultado.Contains("não retornou", StringComparison.OrdinalIgnoreCase)
                    || resultado.Contains("não foi possível", StringComparison.OrdinalIgnoreCase)
                    || resultado.StartsWith("Erro", StringComparison.OrdinalIgnoreCase))
                {
                    // Discarded insights are logged with their objective and the reply text, so a
                    // dashboard with fewer cards can be explained later.
                    grava_log("Assistente - insight descartado", investigacao.Objetivo + " => " + (resultado ?? "sem resposta"), empresa, 0);

                    continue;
                }

                indicadores.Add(indicador);

                // When the fourth indicator is accepted, the loop stops and the remaining
                // investigations are never executed.
                if (indicadores.Count == 4)
                {
                    break;
                }
            }

            // Quantidade becomes the accepted count, anywhere from one to four, and replaces any
            // count the conversation had before.
            estado.Quantidade = indicadores.Count;
            estado.Indicadores = indicadores;

            return indicadores.Count > 0;
        }

        /// <summary>
        /// Pede para a IA sugerir investigações (título, objetivo, visualização e operação)
        /// a serem executadas antes de montar o dashboard.
        /// </summary>
        private List<PropostaInsightDashboard> SugerirInvestigacoesDashboard(
            FonteWhatsResumo fonte,
            string empresa,
            string login,
            string periodo)
        {
            // When fgptkey returns blank for this company and login, no AI request is made and the
            // caller treats the empty list as "no insights".
            var empresaAtual = fgptkey(empresa, login);

            if (string.IsNullOrWhiteSpace(empresaAtual))
            {
                return new List<PropostaInsightDashboard>();
            }

            // The parsing below depends on this exact JSON shape: an "investigacoes" array whose
            // items have titulo, objetivo, visualizacao and operacao.
            var prompt = @"Você é um analista de dados de negócios.
Gere insights dos dados para o período solicitado, criando investigações que serão executadas antes de montar um dashboard.
Use exclusivamente os campos informados e não presuma o significado de campos desconhecidos.
Respeite rigorosamente o período solicitado quando houver campo de data. Procure volume, evolução, concentração,
desvios, riscos e destaques. Evite indicadores redundantes como total e média do mesmo campo.
Proponha de 5 a 8 investigações variadas. Cada investigação deve resultar em um card ou gráfico.
Retorne somente JSON válido:
{""investigacoes"":[{""titulo"":"""",""objetivo"":"""",""visualizacao"":""cartao|barras|linha|pizza"",""operacao"":""sum|avg|max|min|count|count_distinct""}]}";

            // Only metadata is sent, meaning the source name, description, field list and period
            // label. No data rows are sent.
            var dados = new
            {
                fonte = fonte.Nome,
                descricao = fonte.Descricao,
                campos = fonte.Campos,
                periodo_base = NomePeriodoInsights(periodo),
                objetivo_analise = "identificar pontos críticos, atenção e pontos fortes com evidência nos dados"
            };

            try
            {
                // The async call is blocked on synchronously, so the request thread waits for the
                // whole model response.
                var resposta = GetChatGPTResponseAsync_chatgpt(
                    prompt + Environment.NewLine + JsonConvert.SerializeObject(dados),
                    login,
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    empresa,
                    true)
                    .GetAwaiter()
                    .GetResult();

                var conteudo = resposta?.result ?? "";

                if (string.IsNullOrWhiteSpace(conteudo))
                {
                    return new List<PropostaInsightDashboard>();
                }

                // Markdown fences at the start or end are removed. Example: "```json\n{...}\n```"
                // becomes "{...}".
                conteudo = Regex.Replace(conteudo, @"^\s*```(?:json)?|```\s*$", "", RegexOptions.IgnoreCase).Trim();

                // The text from the first '{' to the last '}' is kept, which drops any prose the
                // model wrote around the object.
                var inicio = conteudo.IndexOf('{');
                var fim = conteudo.LastIndexOf('}');

                if (inicio < 0 || fim <= inicio)
                {
                    // The raw reply is logged when no JSON object can be found, which helps
                    // diagnose model output that was not valid JSON.
                    grava_log("Assistente - sugerir insights resposta", conteudo, empresa, 0);
                    return new List<PropostaInsightDashboard>();
                }

                conteudo = conteudo.Substring(inicio, fim - inicio + 1);

                var json = JObject.Parse(conteudo);

                // Array entries that are not objects are ignored, missing strings become "",
                // visualization and operation are normalized, and entries without an objective are
                // dropped. A missing "investigacoes" array yields an empty list.
                return (json["investigacoes"] as JArray)?
                    .OfType<JObject>()
                    .Select(item => new PropostaInsightDashboard
                    {
                        Titulo = item["titulo"]?.Value<string>()?.Trim() ?? "",
                        Objetivo = item["objetivo"]?.Value<string>()?.Trim() ?? "",
                        Visualizacao = NormalizarVisualizacao(item["visualizacao"]?.Value<string>()),
                        Operacao = NormalizarOperacao(item["operacao"]?.Value<string>())
                    })
                    .Where(x => !string.IsNullOrWhiteSpace(x.Objetivo))
                    .ToList() ?? new List<PropostaInsightDashboard>();
            }
            catch (Exception ex)
            {
                // Parse errors and request failures end here. Only the exception message is
                // logged, and the caller receives an empty list.
                grava_log("Assistente - sugerir insights", ex.Message, empresa, 0);
                return new List<PropostaInsightDashboard>();
            }
        }

        private static bool CampoPareceMonetario(string campo)
        {
            // A null field name is treated as empty. The \b boundaries require a keyword to stand
            // as a whole word in the normalized text, not as part of a longer word.
            return Regex.IsMatch(NormalizarTexto(campo ?? ""), @"\b(valor|venda|faturamento|receita|preco|custo|total|saldo|lucro|despesa)\b");
        }

        private static string MontarTituloIndicadorSugerido(CriacaoAgenteWhatsEstado indicador)
        {
            var campo = FormatarNomeCampo(indicador.CampoValor);

            if (!string.IsNullOrWhiteSpace(indicador.CampoGrupo))
            {
                return campo + " por " + FormatarNomeCampo(indicador.CampoGrupo);
            }

            // Without a grouping field, only "avg" gets "Média de". Every other operation,
            // including count, max and min, is titled "Total de".
            return indicador.OperacaoPrincipal == "avg" ? "Média de " + campo : "Total de " + campo;
        }

        internal static string ObterValorPropriedade(JObject item, params string[] nomes)
        {
            // The first property whose name matches any of the given names, ignoring case, wins.
            // Matching follows the object's property order, not the order of the names passed in.
            var propriedade = item.Properties()
                .FirstOrDefault(p => nomes.Any(nome => p.Name.Equals(nome, StringComparison.OrdinalIgnoreCase)));

            // A missing property gives "" rather than null, so callers can test for blank without
            // a null check.
            return Convert.ToString(propriedade?.Value)?.Trim() ?? "";
        }

        internal static string NormalizarChaveSingular(string valor)
        {
            // Spaces are removed after normalization, so multi-word names compare as one key.
            var chave = NormalizarTexto(valor).Replace(" ", "");

            // One trailing lowercase "s" is dropped only from keys longer than three characters.
            // Example: "vendas" becomes "venda", while "mes" stays "mes".
            if (!chave.EndsWith("s", StringComparison.Ordinal) || chave.Length <= 3)
            {
                return chave;
            }

            return chave.Substring(0, chave.Length - 1);
        }

        internal static string FormatarNomeCampo(string campo)
        {
            if (string.IsNullOrWhiteSpace(campo))
            {
                // A blank field name falls back to the generic label "Indicador".
                return "Indicador";
            }

            // camelCase boundaries get a space and underscores become spaces. Example:
            // "valorTotal_mes" becomes "valor Total mes", and the first letter is then capitalized
            // to give "Valor Total mes".
            var texto = Regex.Replace(campo, "([a-z0-9])([A-Z])", "$1 $2").Replace('_', ' ').Trim();

            return char.ToUpperInvariant(texto[0]) + texto.Substring(1);
        }

        private static string MontarMarcadorCartao(string titulo, string conteudo)
        {
            var json = JsonConvert.SerializeObject(new
            {
                titulo,
                conteudo
            });

            // Base64 keeps the marker free of brackets and line breaks, so the closing "]]" can be
            // found reliably and the title and content survive any characters.
            var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

            return "[[MYBI_CARD:" + base64 + "]]";
        }
        private static string MontarComponenteDashboard(
            CriacaoAgenteWhatsEstado indicador,
            string resultado,
            bool html)
        {
            var visualizacao = NormalizarVisualizacao(indicador.Visualizacao);

            // Cards become a card marker for HTML output. For WhatsApp text, the title is wrapped
            // in asterisks to render in bold, followed by the result.
            if (visualizacao == "cartao")
            {
                return html
                    ? MontarMarcadorCartao(indicador.Nome, resultado)
                    : "*" + indicador.Nome + "*\n" + resultado;
            }

            // Only well-formed chart markers are extracted from the result, and any surrounding
            // text is discarded when at least one is found.
            var graficos = Regex.Matches(resultado ?? "", @"\[\[MYBI_CHART:[A-Za-z0-9+/=]+\]\]")
                .Select(m => m.Value)
                .ToList();

            if (graficos.Count > 0)
            {
                return String.Join("\n", graficos);
            }

            // A chart whose result holds no chart marker is shown the same way as a card.
            return html
                ? MontarMarcadorCartao(indicador.Nome, resultado)
                : "*" + indicador.Nome + "*\n" + resultado;
        }

        // ════════════════════════════════════════════════════════════════════
        // MENU DE DASHBOARDS
        // ════════════════════════════════════════════════════════════════════

        private string MontarMenuDashboards(string empresa, string login)
        {
            // Dashboards are numbered from 1 and the "create" option always takes the next number.
            // Example: with two dashboards it is "3", and with none it is "1".
            var dashboards = ListarDashboards(empresa, login);
            var sb = new StringBuilder("📊 *Dashboards*\n\n");

            for (int i = 0; i < dashboards.Count; i++)
                sb.AppendLine($"{i + 1}. {dashboards[i].Nome}");

            if (dashboards.Count == 0)
                sb.AppendLine("Nenhum dashboard disponível.");

            sb.AppendLine();
            sb.AppendLine($"{dashboards.Count + 1}. ✨ Criar novo dashboard");
            sb.AppendLine("Digite o número desejado ou *voltar*.");

            return sb.ToString().Trim();
        }

        private static string MontarPerguntaIndicador(DashboardConversaEstado estado)
        {
            // The position shown is the count collected so far plus one, out of the planned
            // Quantidade. Example: after two indicators out of five, it reads "indicador 3 de 5".
            return "Descreva o indicador " + (estado.Indicadores.Count + 1) + " de " + estado.Quantidade + ".\n" +
                   "Informe naturalmente o cálculo, período e agrupamento desejados.\n" +
                   "A apresentação será escolhida automaticamente entre cartão e gráfico.\n" +
                   "Exemplo: _faturamento deste mês_ ou _top 5 vendedores_.";
        }

        private static string MontarResumoDashboard(DashboardConversaEstado estado)
        {
            var sb = new StringBuilder("📊 *" + estado.Nome + "*\nFonte: *" + estado.FonteNome + "*\n");

            for (int i = 0; i < estado.Indicadores.Count; i++)
            {
                // Each summary line shows the indicator name and its visualization key after a
                // dash.
                sb.AppendLine((i + 1) + ". " + estado.Indicadores[i].Nome + " — " + estado.Indicadores[i].Visualizacao);
            }

            return sb.ToString().Trim();
        }
        private static string MontarFontesDashboard(List<FonteWhatsResumo> fontes)
        {
            var sb = new StringBuilder("Qual fonte de dados devo utilizar?\n");

            for (int i = 0; i < fontes.Count; i++)
            {
                sb.AppendLine((i + 1) + ". " + fontes[i].Nome);
            }

            return sb.ToString().Trim();
        }

        private static FonteWhatsResumo ObterFonteEscolhida(string valor, List<FonteWhatsResumo> fontes)
        {
            // A number is always read as a 1-based position first, so a source named with a number
            // is only reachable through its position. Out-of-range numbers fall through to the
            // name match.
            if (int.TryParse(valor, out var indice) && indice > 0 && indice <= fontes.Count)
            {
                return fontes[indice - 1];
            }

            // The name match ignores case. The method returns null when neither the position nor
            // the name matches.
            return fontes.FirstOrDefault(x => x.Nome.Equals(valor, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Accepts "voltar" or the shortcut "v" in any case. The command must not be null.
        /// </summary>
        private static bool EhVoltar(string comando) => comando.Equals("voltar", StringComparison.OrdinalIgnoreCase) || comando.Equals("v", StringComparison.OrdinalIgnoreCase);

        private string CancelarDashboard(string whatsapp, string empresa, string login)
        {
            // The state is reset to the "menu" step rather than cleared, so the user's next reply
            // is read as a menu choice.
            var estado = new DashboardConversaEstado { Etapa = "menu" };
            SalvarEstadoDashboard(whatsapp, estado);
            return MontarMenuDashboards(empresa, login);
        }

        // ════════════════════════════════════════════════════════════════════
        // PERSISTÊNCIA
        // ════════════════════════════════════════════════════════════════════

        private void GarantirTabelaDashboards()
        {
            // CREATE TABLE IF NOT EXISTS makes this safe to call on every listing.
            using var conn = new SQLiteConnection(fconexaoalertas());
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS DashboardsAssistente(
            Id INTEGER PRIMARY KEY AUTOINCREMENT, Empresa TEXT NOT NULL, Nome TEXT NOT NULL,
            Criador TEXT NOT NULL, Definicao TEXT NOT NULL, CriadoEm TEXT, AtualizadoEm TEXT);";
            cmd.ExecuteNonQuery();
        }

        private List<DashboardAssistenteResumo> ListarDashboards(string empresa, string login)
        {
            GarantirTabelaDashboards();
            var lista = new List<DashboardAssistenteResumo>();
            using var conn = new SQLiteConnection(fconexaoalertas());
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Rows are filtered by company only, ignoring case, and ordered by name, so users see
            // every dashboard of their company. CriadoPeloUsuario flags which ones they created.
            cmd.CommandText = "SELECT Id,Nome,Criador,Definicao FROM DashboardsAssistente WHERE lower(Empresa)=lower(@e) ORDER BY Nome";
            cmd.Parameters.AddWithValue("@e", empresa ?? "");
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var estado = JsonConvert.DeserializeObject<DashboardConversaEstado>(rd.GetString(3));
                // Rows whose definition deserializes to null are skipped. The creator check
                // ignores case and matches the one used by update and delete.
                if (estado != null) lista.Add(new DashboardAssistenteResumo { Id = rd.GetInt64(0), Nome = rd.GetString(1), Criador = rd.GetString(2), CriadoPeloUsuario = rd.GetString(2).Equals(login, StringComparison.OrdinalIgnoreCase), Definicao = estado });
            }
            return lista;
        }

        private long SalvarDashboard(DashboardConversaEstado estado, string empresa, string login)
        {
            using var conn = new SQLiteConnection(fconexaoalertas());
            conn.Open();
            using var cmd = conn.CreateCommand();
            // last_insert_rowid() runs in the same command and connection, so it returns the Id of
            // this insert.
            cmd.CommandText = "INSERT INTO DashboardsAssistente(Empresa,Nome,Criador,Definicao,CriadoEm,AtualizadoEm) VALUES(@e,@n,@c,@d,@a,@a); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@e", empresa); cmd.Parameters.AddWithValue("@n", estado.Nome);
            cmd.Parameters.AddWithValue("@c", login); cmd.Parameters.AddWithValue("@d", JsonConvert.SerializeObject(estado));
            // CriadoEm and AtualizadoEm share one local-time timestamp, formatted as sortable
            // text.
            cmd.Parameters.AddWithValue("@a", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            return Convert.ToInt64(cmd.ExecuteScalar());
        }

        private void AtualizarDashboard(DashboardAssistenteResumo dashboard, string empresa, string login)
        {
            using var conn = new SQLiteConnection(fconexaoalertas());
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The update applies only when Id, company and creator all match, ignoring case. For
            // anyone else's dashboard it silently changes nothing.
            cmd.CommandText = "UPDATE DashboardsAssistente SET Definicao=@d,AtualizadoEm=@a WHERE Id=@id AND lower(Empresa)=lower(@e) AND lower(Criador)=lower(@c)";
            cmd.Parameters.AddWithValue("@d", JsonConvert.SerializeObject(dashboard.Definicao));
            cmd.Parameters.AddWithValue("@a", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@id", dashboard.Id); cmd.Parameters.AddWithValue("@e", empresa); cmd.Parameters.AddWithValue("@c", login);
            cmd.ExecuteNonQuery();
        }

        private bool ExcluirDashboard(long id, string empresa, string login)
        {
            using var conn = new SQLiteConnection(fconexaoalertas());
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The same ownership rule applies here. The method returns true only when a row was
            // actually deleted.
            cmd.CommandText = "DELETE FROM DashboardsAssistente WHERE Id=@id AND lower(Empresa)=lower(@e) AND lower(Criador)=lower(@c)";
            cmd.Parameters.AddWithValue("@id", id); cmd.Parameters.AddWithValue("@e", empresa); cmd.Parameters.AddWithValue("@c", login);
            return cmd.ExecuteNonQuery() > 0;
        }

        private DashboardConversaEstado ObterEstadoDashboard(string whatsapp)
        {
            // The key must match the one used by SalvarEstadoDashboard and LimparEstadoDashboard.
            var chave = "assistente_dashboard_" + whatsapp;
            using var conn = new SQLiteConnection(fconexaowhats());
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT dados FROM whatsapp WHERE chave=@k LIMIT 1";
            cmd.Parameters.AddWithValue("@k", chave);
            var valor = cmd.ExecuteScalar();
            // A missing row, a null value or blank text means there is no active dashboard
            // conversation. This is how a state cleared by LimparEstadoDashboard is read back.
            if (valor == null || valor == DBNull.Value || String.IsNullOrWhiteSpace(Convert.ToString(valor)))
            {
                return null;
            }
            // Unreadable JSON is treated as no state rather than an error, so the conversation
            // restarts instead of failing.
            try { return JsonConvert.DeserializeObject<DashboardConversaEstado>(Convert.ToString(valor)); }
            catch { return null; }
        }

        private void SalvarEstadoDashboard(string whatsapp, DashboardConversaEstado estado) => set_sqlite("assistente_dashboard_" + whatsapp, JsonConvert.SerializeObject(estado), "", "");
        /// <summary>
        /// Clearing writes an empty string under the same key, which ObterEstadoDashboard then
        /// reports as null.
        /// </summary>
        private void LimparEstadoDashboard(string whatsapp) => set_sqlite("assistente_dashboard_" + whatsapp, "", "", "");

        private sealed class UsuarioWhatsappDestino
        {
            public string Login { get; set; } = "";
            public string Nome { get; set; } = "";
            public string Whatsapp { get; set; } = "";
        }

        private sealed class ColetivoWhatsappDestino
        {
            public string Nome { get; set; } = "";
            public List<string> Usuarios { get; set; } = new();
        }

        /// <summary>
        /// Destination catalog with individual users plus named groups and profiles, each holding a
        /// list of user entries.
        /// </summary>
        private sealed class CatalogoWhatsappDestino
        {
            public List<UsuarioWhatsappDestino> Usuarios { get; set; } = new();
            public List<ColetivoWhatsappDestino> Grupos { get; set; } = new();
            public List<ColetivoWhatsappDestino> Perfis { get; set; } = new();
        }

        private sealed class AgenteWhatsResumo
        {
            public long Id { get; init; }
            public string Nome { get; init; } = "";
            public string Descricao { get; init; } = "";
            public string EndpointErp { get; init; } = "";
            /// <summary>
            /// Derived from EndpointErp, so it is never stored separately.
            /// </summary>
            public bool TemEndpointErp => !string.IsNullOrWhiteSpace(EndpointErp);
            public string Horario { get; init; } = "";
            public string DiasSemana { get; init; } = "";
            public bool CriadoPeloUsuario { get; init; }
            public bool LegadoAutorizado { get; init; }
            public string Visualizacao { get; init; } = "texto";
        }

        private sealed class AssinaturaWhatsEstado
        {
            public long AgenteId { get; set; }
            /// <summary>
            /// A new subscription starts at the "dias" step.
            /// </summary>
            public string Etapa { get; set; } = "dias";
            public string DiasSemana { get; set; } = "";
            public string Horario { get; set; } = "";
            public string Email { get; set; } = "";
            public string Whatsapp { get; set; } = "";
        }

        /// <summary>
        /// Full definition of one indicator or agent under construction. It is serialized as part
        /// of the dashboard state, so every property here survives between messages.
        /// </summary>
        private sealed class CriacaoAgenteWhatsEstado
        {
            public string Etapa { get; set; } = "objetivo";
            public string Objetivo { get; set; } = "";
            public long FonteId { get; set; }
            public string Conexao { get; set; } = "";
            public string Query { get; set; } = "";
            public string DiasSemana { get; set; } = "";
            public string Horario { get; set; } = "";
            public string FonteNome { get; set; } = "";
            public List<string> Campos { get; set; } = new();
            public Dictionary<string, string> CamposAmigaveis { get; set; } = new(StringComparer.OrdinalIgnoreCase);
            public string CampoData { get; set; } = "";
            public string CampoValor { get; set; } = "";
            public string CampoMeta { get; set; } = "";
            public string Condicoes { get; set; } = "";
            public string OperacaoPrincipal { get; set; } = "sum";
            public string OperacaoComparacao { get; set; } = "max";
            public string CampoGrupo { get; set; } = "";
            public string Email { get; set; } = "";
            public string Whatsapp { get; set; } = "";
            public bool Agendar { get; set; }
            public string Nome { get; set; } = "";
            public string PerguntaUsuario { get; set; } = "";
            public string Periodo { get; set; } = "todos";
            public string DataInicial { get; set; } = "";
            public string DataFinal { get; set; } = "";
            public string Granularidade { get; set; } = "";
            public string SegmentoSugerido { get; set; } = "";
            public string GrupoSugestao { get; set; } = "";
            public string RegraSugerida { get; set; } = "";
            public string OperadorSugerido { get; set; } = "";
            public string ValorSugerido { get; set; } = "";
            public string FormatoValor { get; set; } = "";
            public string Visualizacao { get; set; } = "texto";
            public int LimiteResultados { get; set; }
            public bool ConsolidarOutros { get; set; }
            public bool PercentualDoTotal { get; set; }
            public string Ordem { get; set; } = "";
            public string MensagemSugerida { get; set; } = "";
            public bool ValorComparacaoConfirmado { get; set; }
            public string NovaFonteNome { get; set; } = "";
            public string NovaFonteConexao { get; set; } = "";
            public string NovaFonteQuery { get; set; } = "";
            /// <summary>
            /// Filters on the date field are removed during insight creation, leaving the period to
            /// control dates.
            /// </summary>
            public List<FiltroConsultaEstado> Filtros { get; set; } = new();
            public bool SomentePergunta { get; set; }
            public long EditandoAgenteId { get; set; }
            public bool RetornarResumoAposComparacao { get; set; }
            public int NovaFonteTotalTeste { get; set; }
            public bool TransformadoEmAgente { get; set; }
            public bool ExibindoCamposAuxiliares { get; set; }
        }
        private sealed partial record SegmentoIASugerido(string Nome, List<SubgrupoIASugerido> Subgrupos);
    }
}
