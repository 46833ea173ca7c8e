/*
 * Turns a free-text WhatsApp message about an analytical query into changes on a
 * CriacaoAgenteWhatsEstado, and builds the list of people who can receive the result. For the
 * query, it sends the message and the current configuration to a chat completions endpoint. It
 * then merges the returned JSON into the state key by key: missing or null keys leave the stored
 * setting unchanged. For the recipients, it maps free text to a chart type, recognizes a "change
 * recipients" command, and collects users, assistant permission groups and profiles into a
 * catalog. The WhatsApp menu numbers these as U, G and P codes, which are 1-based positions in the
 * sorted catalog lists.
 */
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Sql;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.XtraReports.Web.WebDocumentViewer;
using ExcelDataReader;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SQLite;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

namespace TelleNo.Architecture.Web.Controllers
{
    public sealed partial class EnvioWhatsAgentes : BaseController
    {
        /// <summary>
        /// Returns true only when the model's reply has confidence of at least 0.55 and, after
        /// merging, a value field is set, either from the reply or from earlier state.
        /// avaliarContinuacao is passed through to the model so it can judge whether the message
        /// refines the previous query.
        /// </summary>
        private bool InterpretarConfiguracaoComIA(CriacaoAgenteWhatsEstado estado, string mensagem, string empresa, string login, bool avaliarContinuacao)
        {
            // The chart type is read from the raw message before the key check and the remote
            // call, so it is kept in the state even when the method returns false.
            var visualizacao = NormalizarVisualizacao(mensagem);
            if (!string.IsNullOrWhiteSpace(visualizacao))
                estado.Visualizacao = visualizacao;
            // Without a key there is no remote call, and nothing but the chart type changes.
            var chave = fgptkey(empresa, login);
            if (string.IsNullOrWhiteSpace(chave))
                return false;
            // Sends the whole current configuration so the model can return only what changes. A
            // null CamposAmigaveis is replaced by an empty case-insensitive map, because
            // JObject.FromObject throws on null.
            var contexto = new JObject { ["objetivoAnterior"] = estado.Objetivo, ["novaMensagem"] = mensagem, ["dataAtual"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ["camposDisponiveis"] = new JArray(estado.Campos), ["camposAmigaveis"] = JObject.FromObject(estado.CamposAmigaveis ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)), ["configuracaoAtual"] = new JObject { ["campoValor"] = estado.CampoValor, ["operacaoPrincipal"] = estado.OperacaoPrincipal, ["campoData"] = estado.CampoData, ["campoMeta"] = estado.CampoMeta, ["valorComparacao"] = estado.ValorSugerido, ["formatoValor"] = estado.FormatoValor, ["visualizacao"] = estado.Visualizacao, ["ordem"] = estado.Ordem, ["limiteResultados"] = estado.LimiteResultados, ["consolidarOutros"] = estado.ConsolidarOutros, ["percentualDoTotal"] = estado.PercentualDoTotal, ["operacaoComparacao"] = estado.OperacaoComparacao, ["campoGrupo"] = estado.CampoGrupo, ["granularidade"] = estado.Granularidade, ["periodo"] = estado.Periodo, ["dataInicial"] = estado.DataInicial, ["dataFinal"] = estado.DataFinal, ["condicoes"] = estado.Condicoes, ["filtros"] = JArray.FromObject(estado.Filtros) }, ["avaliarContinuacao"] = avaliarContinuacao };
            // Defines the reply contract that the merge below depends on: internal field names,
            // fixed sets for operations, granularities, periods, chart types and filter operators,
            // null meaning keep, and an empty string meaning clear. The JSON template lists every
            // key read afterwards.
            var instrucoes = "Você interpreta consultas analíticas em uma conversa.\r\nAnalise a nova mensagem considerando integralmente a configuração atual, o objetivo anterior e os campos disponíveis.\nNão use frases pré-programadas e não invente campos.\ncamposAmigaveis relaciona o nome interno de cada campo ao rótulo apresentado ao usuário. Entenda ambos os nomes, mas devolva sempre o nome interno nas propriedades campoValor, campoData, campoMeta, campoGrupo e filtros.campo.\nQuando avaliarContinuacao=true, informe se a mensagem modifica ou complementa a consulta anterior.\r\nUma continuação pode alterar somente apresentação, ordenação, quantidade de resultados ou cálculo, preservando todo o restante.\r\nPara períodos relativos, nunca congele datas. Use periodo com um destes valores: todos, hoje, ontem, semana_atual, semana_anterior, mes_atual, mes_anterior, ano_atual, ano_anterior.\r\nUse dataInicial e dataFinal somente quando o usuário informar datas absolutas ou um intervalo absoluto.\r\nPara comparações temporais, escolha campoGrupo quando existir um campo apropriado; caso contrário use granularidade derivada do campoData.\r\nOperações permitidas: sum, avg, max, min, count, count_distinct, last.\r\nGranularidades permitidas: none, year, quarter, month, week, day, hour.\r\nCampos omitidos ou null preservam a configuração atual. String vazia limpa o campo.\r\nConverta condições em filtros estruturados usando somente campos disponíveis.\r\nQuando a mensagem definir, corrigir, trocar ou substituir uma meta, limite, referencia ou valor de comparacao, use valorComparacao. Isso substitui o valor anterior e nao e um filtro de linhas.\r\nUse filtros somente para restringir os registros que entram no calculo, como filial, vendedor, status ou categoria.\r\nQuando o usuário pedir formatação monetária em reais, use formatoValor=\"moeda_brl\". Use formatoValor=\"percentual\" apenas quando o valor original já for uma taxa. Para participação de cada grupo no total, use percentualDoTotal=true.\r\nQuando o usuário pedir uma forma de exibição, use visualizacao com um destes valores: texto, cartao, pizza, barras, linha ou tabela. Preserve a visualização atual quando a nova mensagem tratar apenas de ranking ou cálculo.\r\nInterprete ranking de forma estrutural e dinâmica: ordem=desc para maiores e asc para menores; limiteResultados para top N; consolidarOutros=true quando o restante deve ser reunido; percentualDoTotal=true quando pedir participação de cada grupo no total. Não transforme ranking em filtros.\r\nSe pedir N maiores ou menores resultados, mantenha o campo de agrupamento atual e altere ordem e limiteResultados.\r\nOperadores de filtro permitidos: eq, neq, contains, not_contains, gt, gte, lt, lte.\r\nRetorne exclusivamente JSON válido neste formato:\r\n{\r\n  \"continuacao\": true,\r\n  \"confianca\": 0.0,\r\n  \"objetivoCompleto\": \"\",\r\n  \"campoValor\": null,\r\n  \"operacaoPrincipal\": null,\r\n  \"campoData\": null,\r\n  \"campoMeta\": null,\r\n  \"valorComparacao\": null,\r\n  \"formatoValor\": null,\r\n  \"visualizacao\": null,\r\n  \"ordem\": null,\r\n  \"limiteResultados\": null,\r\n  \"consolidarOutros\": null,\r\n  \"percentualDoTotal\": null,\r\n  \"operacaoComparacao\": null,\r\n  \"campoGrupo\": null,\r\n  \"granularidade\": null,\r\n  \"periodo\": null,\r\n  \"dataInicial\": null,\r\n  \"dataFinal\": null,\r\n  \"condicoes\": null,\r\n  \"filtros\": [{\"campo\":\"\", \"operador\":\"eq\", \"valor\":\"\"}]\r\n}";
            try
            {
                var cliente = new RestClient("https://api.openai.com/v1/chat/completions");
                var requisicao = new RestRequest { Method = Method.Post };
                requisicao.AddHeader("Authorization", "Bearer " + chave);
                requisicao.AddHeader("Content-Type", "application/json");
                // response_format json_object asks for JSON-only output, and the context is sent
                // compactly as the user message.
                requisicao.AddParameter("application/json", JsonConvert.SerializeObject(new
                {
                    model = "gpt-5.2",
                    messages = new object[] { new { role = "system", content = instrucoes }, new { role = "user", content = contexto.ToString(Newtonsoft.Json.Formatting.None) } },
                    response_format = new { type = "json_object" }
                }), ParameterType.RequestBody);
                var resposta = cliente.Execute(requisicao);
                // On a failed or empty response, the status and body are logged and the method
                // returns false with the configuration untouched.
                if (!resposta.IsSuccessful || string.IsNullOrWhiteSpace(resposta.Content))
                {
                    grava_log("WhatsApp Agentes - resposta IA inválida", resposta.StatusCode + " - " + (resposta.Content ?? "sem conteúdo"), empresa, 0);
                    return false;
                }
                var retorno = JObject.Parse(resposta.Content);
                // Takes the first choice's message text. If any step of that path is missing, the
                // text becomes empty, JObject.Parse throws, and the catch below logs the error and
                // returns false.
                var conteudo = retorno["choices"]?[0]?["message"]?["content"]?.ToString() ?? "";
                // Removes a Markdown code fence around the JSON. For example,
                // "```json\n{...}\n```" becomes "{...}". Without RegexOptions.Multiline, the
                // anchors match only at the start and end of the whole text.
                conteudo = Regex.Replace(conteudo, @"^\s*```(?:json)?|```\s*$", "", RegexOptions.IgnoreCase).Trim();
                grava_log("WhatsApp Agentes - interpretação IA", conteudo, empresa, 0);
                var delta = JObject.Parse(conteudo);
                // A missing confidence counts as 0. A reply at 0.5 is rejected and one at 0.55 is
                // accepted. Nothing has been merged yet, so a rejection leaves the state as it
                // was.
                if ((delta["confianca"]?.Value<decimal?>() ?? 0m) < .55m)
                    return false;
                // Only non-null results from CampoInterpretado overwrite the stored field; null
                // keeps the current one.
                var campoValor = CampoInterpretado(delta, "campoValor", estado);
                var campoData = CampoInterpretado(delta, "campoData", estado);
                var campoMeta = CampoInterpretado(delta, "campoMeta", estado);
                var campoGrupo = CampoInterpretado(delta, "campoGrupo", estado);
                if (campoValor is not null) estado.CampoValor = campoValor;
                if (campoData is not null) estado.CampoData = campoData;
                if (campoMeta is not null) estado.CampoMeta = campoMeta;
                if (campoGrupo is not null) estado.CampoGrupo = campoGrupo;
                // A group field equal to the date field is cleared, so temporal comparisons fall
                // back to granularidade. For example, CampoData "Emissao" with CampoGrupo
                // "emissao" leaves CampoGrupo as "".
                if (!string.IsNullOrWhiteSpace(estado.CampoData) && estado.CampoGrupo.Equals(estado.CampoData, StringComparison.OrdinalIgnoreCase))
                    estado.CampoGrupo = "";
                // Each scalar key is handed to AplicarValorInterpretado together with the setter
                // that stores it on the state.
                AplicarValorInterpretado(delta, "operacaoPrincipal", v => estado.OperacaoPrincipal = v);
                AplicarValorInterpretado(delta, "operacaoComparacao", v => estado.OperacaoComparacao = v);
                AplicarValorInterpretado(delta, "valorComparacao", v => estado.ValorSugerido = v);
                AplicarValorInterpretado(delta, "formatoValor", v => estado.FormatoValor = v);
                AplicarValorInterpretado(delta, "visualizacao", v => estado.Visualizacao = v);
                AplicarValorInterpretado(delta, "ordem", v => estado.Ordem = v);
                // Accepts the limit as a JSON integer or a numeric string and clamps it to 0..100,
                // so "250" becomes 100 and -3 becomes 0. Null, float or other token types keep the
                // current limit.
                if (delta["limiteResultados"]?.Type is JTokenType.Integer or JTokenType.String && int.TryParse(delta["limiteResultados"]?.ToString(), out var limite))
                    estado.LimiteResultados = Math.Clamp(limite, 0, 100);
                // These flags change only for real JSON booleans; the string "true" is ignored.
                if (delta["consolidarOutros"]?.Type == JTokenType.Boolean) estado.ConsolidarOutros = delta["consolidarOutros"].Value<bool>();
                if (delta["percentualDoTotal"]?.Type == JTokenType.Boolean) estado.PercentualDoTotal = delta["percentualDoTotal"].Value<bool>();
                AplicarValorInterpretado(delta, "granularidade", v => estado.Granularidade = v);
                AplicarValorInterpretado(delta, "periodo", v => estado.Periodo = v);
                AplicarValorInterpretado(delta, "dataInicial", v => estado.DataInicial = v);
                AplicarValorInterpretado(delta, "dataFinal", v => estado.DataFinal = v);
                AplicarValorInterpretado(delta, "condicoes", v => estado.Condicoes = v);
                // A filtros array replaces the whole filter list. Entries that are not objects are
                // skipped, and converted filters with a blank Campo are dropped. An empty array
                // clears all filters, while a missing or null key keeps them.
                if (delta["filtros"] is JArray filtros)
                    estado.Filtros = filtros.OfType<JObject>().Select(o => ConverterFiltroInterpretado(o, estado)).Where((FiltroConsultaEstado f) => !string.IsNullOrWhiteSpace(f.Campo)).ToList();
                if (estado.Periodo is "hoje" or "ontem" or "semana_atual" or "semana_anterior" or "mes_atual" or "mes_anterior" or "ano_atual" or "ano_anterior")
                {
                    estado.DataInicial = "";
                    estado.DataFinal = "";
                }
                else if (!string.IsNullOrWhiteSpace(estado.DataInicial) || !string.IsNullOrWhiteSpace(estado.DataFinal))
                    estado.Periodo = "intervalo";
                // Success depends on the merged state, not on the reply alone, so a value field
                // set by an earlier turn also counts.
                return !string.IsNullOrWhiteSpace(estado.CampoValor);
            }
            catch (Exception ex)
            {
                // Parse and network errors are logged by message and return false. Fields merged
                // before the exception stay changed in the state.
                grava_log("WhatsApp Agentes - interpretar contexto", ex.Message, empresa, 0);
                return false;
            }
        }
        /// <summary>
        /// Maps text to pizza, barras, linha, tabela, cartao or texto, or returns "" when nothing
        /// matches. The word checks run in a fixed order, so text naming both "pizza" and "tabela"
        /// yields "pizza". "texto" is recognized only when it is the whole normalized text.
        /// </summary>
        private static string NormalizarVisualizacao(string valor)
        {
            // Stripping "grafico de " lets a phrase like "grafico de barras" reduce to the bare
            // word "barras" for the exact-match switch.
            var texto = NormalizarTexto(valor ?? "").Replace("grafico de ", "").Trim();
            if (Regex.IsMatch(texto, @"\b(pizza|setor|setores)\b")) return "pizza";
            if (Regex.IsMatch(texto, @"\b(barra|barras|coluna|colunas)\b")) return "barras";
            if (Regex.IsMatch(texto, @"\b(linha|linhas)\b")) return "linha";
            if (Regex.IsMatch(texto, @"\b(tabela|tabular)\b")) return "tabela";
            if (Regex.IsMatch(texto, @"\b(cartao|card|indicador|kpi)\b")) return "cartao";
            return texto switch { "pizza" or "setor" or "setores" => "pizza", "barra" or "barras" or "coluna" or "colunas" => "barras", "linha" or "linhas" => "linha", "tabela" or "tabular" => "tabela", "cartao" or "card" or "indicador" or "kpi" => "cartao", "texto" => "texto", _ => "" };
        }
        /// <summary>
        /// Uses the saved question, or the objective when the question is blank, and overwrites the
        /// chart type only when one is recognized.
        /// </summary>
        private static void AplicarVisualizacaoDaPerguntaSalva(CriacaoAgenteWhatsEstado estado)
        {
            var pergunta = string.IsNullOrWhiteSpace(estado.PerguntaUsuario) ? estado.Objetivo : estado.PerguntaUsuario;
            var visualizacao = NormalizarVisualizacao(pergunta);
            if (!string.IsNullOrWhiteSpace(visualizacao))
                estado.Visualizacao = visualizacao;
        }
        /// <summary>
        /// Exact single words match, as do phrases that contain "alterar destino" or "mudar
        /// destino" (which also covers "alterar destinos"). "whats" matches; "enviar whats" does
        /// not.
        /// </summary>
        private static bool EhComandoDestinatarios(string resposta)
        {
            var valor = NormalizarTexto(resposta).Trim();
            return (valor is "destino" or "destinos" or "whatsapp" or "whats")
                || valor.Contains("alterar destino", StringComparison.OrdinalIgnoreCase)
                || valor.Contains("mudar destino", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns the trimmed value of the first listed column that exists, compared
        /// case-insensitively, so the argument order sets the priority. A DBNull value or the
        /// absence of every listed column gives "".
        /// </summary>
        private static string LerColunaDestino(DataRow row, params string[] nomes)
        {
            foreach (var nome in nomes)
            {
                var coluna = row.Table.Columns.Cast<DataColumn>().FirstOrDefault(x => x.ColumnName.Equals(nome, StringComparison.OrdinalIgnoreCase));
                if (coluna is not null)
                {
                    return Convert.ToString(row[coluna])?.Trim() ?? "";
                }
            }
            return "";
        }
        /// <summary>
        /// Fills three lists: users from the administrators table, groups from
        /// GruposPermissoesAssistente, and profiles from the perfil table. Each database read has
        /// its own try, so a failure leaves only that list as initialized.
        /// </summary>
        private CatalogoWhatsappDestino ObterCatalogoWhatsappDestino(string empresa)
        {
            var catalogo = new CatalogoWhatsappDestino();

            var dtUsuarios = ObtenhaClientesDatatableUsuariosAdministradores(empresa);
            if (dtUsuarios is not null)
            {
                foreach (DataRow row in dtUsuarios.Rows)
                {
                    // Login decides identity and deduplication, while the display name falls back
                    // to the login when no friendly name column has a value.
                    var login = LerColunaDestino(row, "Nome", "Usuario", "Login");
                    var nome = LerColunaDestino(row, "Amigavel", "NomeAmigavel", "NomeCompleto");
                    // Keeps digits only, so "(51) 99999-9999" becomes "51999999999".
                    var whatsapp = Regex.Replace(LerColunaDestino(row, "whatsAPP", "Whatsapp", "WhatsApp"), "[^0-9]", "");
                    if (string.IsNullOrWhiteSpace(nome)) nome = login;
                    if (!string.IsNullOrWhiteSpace(login))
                    {
                        var dto = new TelleNo.Services.TelegramDelivery(this);
                        var tg = dto.Store.User(empresa, login);
                        // A user with a valid Telegram chat on a channel other than "WhatsApp"
                        // receives the Telegram address. With channel "Ambos" and a phone of 10 or
                        // more digits, both are joined by a comma; otherwise the Telegram address
                        // replaces the phone.
                        if (tg is not null && tg.Channel != "WhatsApp" && TelleNo.Services.TelegramBotApi.ValidChat(tg.ChatId))
                        {
                            var telegram = TelleNo.Services.TelegramStore.Address(tg);
                            whatsapp = tg.Channel == "Ambos" && whatsapp.Length >= 10 ? whatsapp + "," + telegram : telegram;
                        }
                        // Users are listed only when the destination string has at least 10
                        // characters. When a login repeats, the first row wins.
                        if (whatsapp.Length >= 10 && !catalogo.Usuarios.Any(x => x.Login.Equals(login, StringComparison.OrdinalIgnoreCase)))
                        {
                            catalogo.Usuarios.Add(new UsuarioWhatsappDestino { Login = login, Nome = nome, Whatsapp = whatsapp });
                        }
                    }
                }
            }
            // Sorting by display name fixes the U codes shown in the menu.
            catalogo.Usuarios = catalogo.Usuarios.OrderBy(x => x.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
            try
            {
                using var cn = new SQLiteConnection(fconexaoalertas());
                cn.Open();
                using var cmd = cn.CreateCommand();
                // Groups are read from the alerts database, where a group's member list is a
                // single text column.
                cmd.CommandText = @"SELECT Nome,coalesce(Usuarios,'') FROM GruposPermissoesAssistente
                WHERE lower(Empresa)=lower(@empresa) ORDER BY Nome";
                // A null company is sent as "" so the query still binds a text value.
                cmd.Parameters.AddWithValue("@empresa", empresa ?? "");
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // Splits members on commas or semicolons, trims them and removes
                    // case-insensitive duplicates: "ana; Bruno,ana" gives ana and Bruno. Groups
                    // with a blank name are skipped.
                    var grupo = new ColetivoWhatsappDestino
                    {
                        Nome = rd.IsDBNull(0) ? "" : rd.GetString(0),
                        Usuarios = (rd.IsDBNull(1) ? "" : rd.GetString(1))
                            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(x => x.Trim()).Where(x => x.Length > 0)
                            .Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                    };
                    if (!string.IsNullOrWhiteSpace(grupo.Nome)) catalogo.Grupos.Add(grupo);
                }
            }
            catch { }
            // Profiles come from a separate database, opened through fconexaop.
            try
            {
                var dtPerfis = new DataTable();
                using (var cnPerfis = new SQLiteConnection(fconexaop()))
                {
                    cnPerfis.Open();
                    using var cmdPerfis = cnPerfis.CreateCommand();
                    cmdPerfis.CommandText = "SELECT usuario,perfil FROM perfil WHERE lower(empresa)=lower(@empresa) AND perfil IS NOT NULL AND trim(perfil)<>''";
                    cmdPerfis.Parameters.AddWithValue("@empresa", empresa ?? "");
                    using var rdPerfis = cmdPerfis.ExecuteReader();
                    // The rows are loaded into a DataTable so the connection is closed before
                    // grouping starts.
                    dtPerfis.Load(rdPerfis);
                }
                if (dtPerfis is not null)
                {
                    // Groups rows by profile name case-insensitively. For example, (ana, Vendas)
                    // and (bia, vendas) become one profile named after the first key, Vendas, with
                    // members ana and bia. The profiles are then sorted to fix the P codes.
                    catalogo.Perfis = dtPerfis.Rows.Cast<DataRow>()
                        .Select(row => (Usuario: LerColunaDestino(row, "usuario"), Perfil: LerColunaDestino(row, "perfil")))
                        .Where(x => x.Perfil.Length > 0)
                        .GroupBy(x => x.Perfil, StringComparer.OrdinalIgnoreCase)
                        .Select(g => new ColetivoWhatsappDestino
                        {
                            Nome = g.Key,
                            Usuarios = g.Select(x => x.Usuario).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                        }).OrderBy(x => x.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
                }
            }
            catch { }
            return catalogo;
        }
        /// <summary>
        /// Builds the menu text. Sections with no entries are omitted, and asterisks mark WhatsApp
        /// bold text. With two users and one group, the lines read "U1. …", "U2. …" and "G1. …".
        /// </summary>
        private string MontarSelecaoDestinatariosWhatsapp(string empresa)
        {
            var c = ObterCatalogoWhatsappDestino(empresa);
            var sb = new System.Text.StringBuilder("📱 *Escolha um ou mais destinatários*\n");
            if (c.Usuarios.Count > 0)
            {
                sb.AppendLine("\n*Usuários*");
                for (var i = 0; i < c.Usuarios.Count; i++) sb.AppendLine($"U{i + 1}. {c.Usuarios[i].Nome}");
            }
            if (c.Grupos.Count > 0)
            {
                sb.AppendLine("\n*Grupos*");
                for (var i = 0; i < c.Grupos.Count; i++) sb.AppendLine($"G{i + 1}. {c.Grupos[i].Nome}");
            }
            if (c.Perfis.Count > 0)
            {
                sb.AppendLine("\n*Perfis*");
                for (var i = 0; i < c.Perfis.Count; i++) sb.AppendLine($"P{i + 1}. {c.Perfis[i].Nome}");
            }
            sb.Append("\nDigite códigos, nomes ou números com DDD separados por vírgula.\nEx.: *U1, G2, 51999999999*.");
            return sb.ToString();
        }
    }
}
