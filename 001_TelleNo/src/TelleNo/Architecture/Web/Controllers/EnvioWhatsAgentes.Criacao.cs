/*
 * Runs a WhatsApp wizard that builds a monitoring agent, or answers a one-off question, one reply
 * at a time. ProcessarCriacao takes the stored wizard state and the user's reply, and handles the
 * global commands first. It then branches on estado.Etapa, checks the reply, fills state fields,
 * stores the next step through SalvarEstadoCriacao and returns the bot's next message. A free
 * objective and a suggested rule both lead to a data source, AI inference and a summary, then to
 * scheduling, channels, name and final confirmation. LimparEstadoCriacao ends the wizard, and most
 * exits then show the main menu.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using DevExpress.Xpo;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Controllers
{
    public sealed partial class EnvioWhatsAgentes : BaseController
    {
        /// <summary>
        /// Handles one reply of a wizard already in progress and returns the text to send back. A
        /// step only advances when SalvarEstadoCriacao stores the new Etapa. Branches that reject a
        /// reply return a prompt without saving, so the next message is read against the same step
        /// again. When only one source is eligible, the method calls itself with "1" so that the
        /// source is chosen without asking the user.
        /// </summary>
        private string ProcessarCriacao(CriacaoAgenteWhatsEstado estado, string resposta, string whatsapp, string login, string empresa, List<AgenteWhatsResumo> agentes, bool isPostman)
        {
            // While in any fonte_nova_ step, every reply sends the user back to the list of
            // existing sources, whatever was typed.
            if (estado.Etapa.StartsWith("fonte_nova_", StringComparison.OrdinalIgnoreCase))
            {
                estado.Etapa = "fonte";
                SalvarEstadoCriacao(whatsapp, estado);
                return MontarEscolhaFonte(empresa, login, estado);
            }

            // "voltar" or "v" means back. From a manual field step it returns to the inference
            // summary and keeps the fields already chosen. From any other step it abandons the
            // wizard.
            if (resposta.Equals("voltar", StringComparison.OrdinalIgnoreCase) || resposta.Equals("v", StringComparison.OrdinalIgnoreCase))
            {
                if (estado.Etapa.StartsWith("fonte_nova_", StringComparison.OrdinalIgnoreCase))
                {
                    LimparEstadoCriacao(whatsapp);
                    return MontarMenu(agentes, null);
                }

                // Only these manual adjustment steps have a summary to return to. For example,
                // voltar at "granularidade_data" shows MontarConfirmacaoInferencia again with
                // CampoData still filled.
                var passoVoltar = new[] { "campo_principal", "operacao_principal", "campo_data_generico", "granularidade_data", "campo_comparacao", "operacao_comparacao", "campo_grupo", "condicoes" }
                    .Contains(estado.Etapa, StringComparer.OrdinalIgnoreCase);
                if (passoVoltar)
                {
                    estado.Etapa = "confirmar_inferencia";
                    SalvarEstadoCriacao(whatsapp, estado);
                    return MontarConfirmacaoInferencia(estado);
                }

                LimparEstadoCriacao(whatsapp);
                return MontarMenu(agentes, null);
            }

            // "cancelar" and "menu" discard the stored state from any step and show the agent
            // menu.
            if (resposta.Equals("cancelar", StringComparison.OrdinalIgnoreCase) || resposta.Equals("menu", StringComparison.OrdinalIgnoreCase))
            {
                LimparEstadoCriacao(whatsapp);
                return MontarMenu(agentes, null);
            }

            // An Etapa not listed below falls through to the end of the method, which clears the
            // state and shows the menu, so an unknown step never traps the user.
            switch (estado.Etapa)
            {
                // "1", "livre" or "criar livremente" are checked first, so a reply such as "livre"
                // never reaches the suggestion test below.
                case "modo_criacao":
                    if (resposta == "1" || resposta.Equals("livre", StringComparison.OrdinalIgnoreCase) || resposta.Equals("criar livremente", StringComparison.OrdinalIgnoreCase))
                    {
                        estado.Etapa = "objetivo";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return "💬 *Criação livre*\n\nDiga por texto ou áudio o que deseja acompanhar.\n\nEu analisarei o objetivo e pedirei apenas as informações que faltarem.";
                    }
                    // Any reply containing "suger" or "ativar", in any case, selects the suggested
                    // agents, not only an exact "2".
                    if (resposta == "2" || resposta.Contains("suger", StringComparison.OrdinalIgnoreCase) || resposta.Contains("ativar", StringComparison.OrdinalIgnoreCase))
                    {
                        estado.Etapa = "sugestao_segmento";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return MontarSegmentosSugeridos(empresa, login);
                    }

                    return "Escolha *1* para criação livre ou *2* para ativar um agente sugerido.";

                case "sugestao_segmento":
                    {
                        // Suggested segments are narrowed to those this company and login may see.
                        // The next step recomputes the same filter, so the options parsed match
                        // the options shown.
                        var segmentosVisiveis = FiltrarSegmentosSugeridos(ListarSegmentosIASugeridos(), ListarSegmentosPermitidos(empresa, login));
                        var segmento = ObterOpcao(resposta, segmentosVisiveis, x => x.Nome);
                        if (segmento == null) return "Grupo inválido.\n\n" + MontarSegmentosSugeridos(empresa, login);
                        estado.SegmentoSugerido = segmento.Nome;
                        estado.Etapa = "sugestao_subsegmento";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return MontarSubgruposSugeridos(segmento);
                    }

                case "sugestao_subsegmento":
                    {
                        // The chosen segment is looked up again by the stored name. If it is no
                        // longer visible, the user goes back to choosing a segment instead of
                        // getting an error.
                        var segmento = FiltrarSegmentosSugeridos(ListarSegmentosIASugeridos(), ListarSegmentosPermitidos(empresa, login))
                            .FirstOrDefault(x => x.Nome.Equals(estado.SegmentoSugerido, StringComparison.OrdinalIgnoreCase));
                        if (segmento == null)
                        {
                            estado.Etapa = "sugestao_segmento";
                            SalvarEstadoCriacao(whatsapp, estado);
                            return MontarSegmentosSugeridos(empresa, login);
                        }

                        var subgrupo = ObterOpcao(resposta, segmento.Subgrupos, x => x.Nome);
                        if (subgrupo == null) return "Subgrupo inválido.\n\n" + MontarSubgruposSugeridos(segmento);
                        // GrupoSugestao stores the subgroup's Tipo, not its display name. That key
                        // loads the rules here and in the next step, and it also filters sources
                        // in "fonte".
                        estado.GrupoSugestao = subgrupo.Tipo;
                        var regras = LerRegrasSugeridas(estado.GrupoSugestao);
                        // A subgroup with no rules leaves the step unchanged, so the next reply is
                        // read as a subgroup choice again.
                        if (regras.Count == 0) return "Ainda não há agentes sugeridos disponíveis em *" + subgrupo.Nome + "*.\n\n" + MontarSubgruposSugeridos(segmento);
                        estado.Etapa = "sugestao_regra";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return MontarRegrasSugeridas(subgrupo.Nome, regras);
                    }

                case "sugestao_regra":
                    {
                        var regras = LerRegrasSugeridas(estado.GrupoSugestao);
                        var regra = ObterOpcao(resposta, regras, x => x.Titulo);
                        if (regra == null) return "Agente sugerido inválido.\n\n" + MontarRegrasSugeridas("Agentes disponíveis", regras);

                        estado.RegraSugerida = regra.Titulo;
                        // Objetivo joins the rule's title and message so the later AI
                        // interpretation sees both. PerguntaUsuario keeps only the title.
                        estado.Objetivo = regra.Titulo + ". " + regra.Mensagem;
                        estado.PerguntaUsuario = regra.Titulo;
                        // The agent name is the title with its leading run of non-letter,
                        // non-digit characters removed. For example, "📈 Vendas do dia" becomes
                        // "Vendas do dia".
                        estado.Nome = System.Text.RegularExpressions.Regex.Replace(regra.Titulo, @"^[^\p{L}\p{N}]+", "").Trim();
                        // Campo1, Operador and Valor are only hints here. In "fonte" they are
                        // matched against the real columns of the chosen source.
                        estado.CampoValor = regra.Campo1;
                        estado.OperadorSugerido = regra.Operador;
                        estado.ValorSugerido = regra.Valor;
                        estado.MensagemSugerida = regra.Mensagem;
                        estado.Etapa = "fonte";
                        SalvarEstadoCriacao(whatsapp, estado);
                        // The state was saved as "fonte" just before, so the nested call with "1"
                        // picks the first eligible source. That call also applies the segment
                        // filter, because GrupoSugestao is set.
                        if (ListarFontesWhats(empresa, login).Count(x => !x.BloquearCriarAgente) == 1)
                            return "✅ Sugestão escolhida: *" + regra.Titulo + "*\n\n" + ProcessarCriacao(estado, "1", whatsapp, login, empresa, agentes, isPostman);
                        return "✅ Sugestão escolhida: *" + regra.Titulo + "*\n\n" + MontarEscolhaFonte(empresa, login, estado);
                    }

                case "objetivo":
                    // Replies shorter than 8 characters are refused and the step does not change.
                    // For example, "vendas" (6 characters) asks for more detail.
                    if (resposta.Length < 8) return "Conte um pouco mais sobre o que deseja acompanhar e quando quer ser avisado.";
                    estado.RegraSugerida = "";
                    estado.MensagemSugerida = "";
                    estado.CampoValor = "";
                    estado.CampoData = "";
                    estado.CampoMeta = "";
                    estado.CampoGrupo = "";
                    estado.ValorSugerido = "";
                    estado.ValorComparacaoConfirmado = false;
                    estado.OperadorSugerido = "";
                    estado.OperacaoPrincipal = "sum";
                    estado.OperacaoComparacao = "max";
                    estado.Periodo = "todos";
                    estado.DataInicial = "";
                    estado.DataFinal = "";
                    estado.Granularidade = "";
                    estado.Condicoes = "";
                    estado.Filtros.Clear();
                    estado.Objetivo = resposta;
                    estado.PerguntaUsuario = resposta;
                    // This runs after Objetivo is set because it works on the whole state. Any
                    // DiasSemana or Horario it fills lets the "agendar" step skip those questions
                    // later.
                    ExtrairAgendamentoDoObjetivo(estado);
                    estado.Etapa = "fonte";
                    SalvarEstadoCriacao(whatsapp, estado);
                    // This is the same single-source shortcut used for suggestions. Here it counts
                    // only sources that do not block agent creation.
                    if (ListarFontesWhats(empresa, login).Count(x => !x.BloquearCriarAgente) == 1)
                        return ProcessarCriacao(estado, "1", whatsapp, login, empresa, agentes, isPostman);
                    return MontarEscolhaFonte(empresa, login, estado);

                case "fonte":
                    {
                        var fontesVisiveis = ListarFontesWhats(empresa, login);
                        // A one-off question and an agent use different block flags, so the same
                        // user may see different source lists in the two modes.
                        if (estado.SomentePergunta)
                            fontesVisiveis = fontesVisiveis.Where(x => !x.BloquearPerguntaLivre).ToList();
                        else
                            fontesVisiveis = fontesVisiveis.Where(x => !x.BloquearCriarAgente).ToList();
                        // For a suggestion, a source stays in the list when it has no authorized
                        // segments, or when its list names either the segment or the subgroup
                        // type, ignoring case.
                        if (!string.IsNullOrWhiteSpace(estado.GrupoSugestao))
                            fontesVisiveis = fontesVisiveis.Where(x => x.SegmentosAutorizados.Count == 0 || x.SegmentosAutorizados.Contains(estado.SegmentoSugerido, StringComparer.OrdinalIgnoreCase) || x.SegmentosAutorizados.Contains(estado.GrupoSugestao, StringComparer.OrdinalIgnoreCase)).ToList();
                        FonteWhatsResumo fonteSelecionada = null;
                        // The reply is first read as a 1-based position: "2" picks
                        // fontesVisiveis[1]. Anything else, including out-of-range numbers such as
                        // "0", is matched against Nome or Descricao, ignoring case.
                        if (int.TryParse(resposta, out var indexFonte) && indexFonte > 0 && indexFonte <= fontesVisiveis.Count)
                            fonteSelecionada = fontesVisiveis[indexFonte - 1];
                        else
                            fonteSelecionada = fontesVisiveis.FirstOrDefault(x => x.Nome.Equals(resposta, StringComparison.OrdinalIgnoreCase) || x.Descricao.Equals(resposta, StringComparison.OrdinalIgnoreCase));
                        if (fonteSelecionada == null) return "Fonte inválida.\n\n" + MontarEscolhaFonte(empresa, login, estado);
                        estado.FonteId = fonteSelecionada.Id;
                        estado.FonteNome = fonteSelecionada.Nome;
                        estado.Conexao = fonteSelecionada.Conexao;
                        estado.Query = fonteSelecionada.Query;
                        estado.Campos = fonteSelecionada.Campos;
                        // A null friendly-name map becomes an empty case-insensitive dictionary,
                        // so the later label lookups and field questions never receive null.
                        estado.CamposAmigaveis = fonteSelecionada.CamposAmigaveis ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // For suggestions only, the rule's field hints are translated into column
                        // names that exist in this source. Hints with no compatible column keep
                        // their previous value.
                        if (!string.IsNullOrWhiteSpace(estado.RegraSugerida))
                        {
                            var campoValorAuto = EncontrarCampoCompativel(estado.Campos, estado.CampoValor);
                            if (campoValorAuto != null) estado.CampoValor = campoValorAuto;
                            // ValorSugerido is also tried as a column name. When it matches, the
                            // comparison target becomes that column instead of a fixed value.
                            var campoMetaAuto = EncontrarCampoCompativel(estado.Campos, estado.ValorSugerido);
                            if (campoMetaAuto != null) estado.CampoMeta = campoMetaAuto;
                            // Placeholders written as #name# in the suggested message are resolved
                            // to real columns, empty results are dropped and duplicates removed,
                            // ignoring case. For example, "#Vendas# abaixo de #Meta#" gives up to
                            // two candidate columns.
                            var camposMensagem = System.Text.RegularExpressions.Regex.Matches(estado.MensagemSugerida ?? "", "#(?<campo>[^#]+)#")
                                .Cast<System.Text.RegularExpressions.Match>()
                                .Select(m => EncontrarCampoCompativel(estado.Campos, m.Groups["campo"].Value.Trim()))
                                .Where(c => !string.IsNullOrWhiteSpace(c))
                                .Select(c => c).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                            // Empty roles are filled by keyword order: the value column first,
                            // then the date column. The target column comes last and excludes the
                            // two already picked, so one column never fills two roles.
                            if (string.IsNullOrWhiteSpace(estado.CampoValor))
                                estado.CampoValor = camposMensagem.FirstOrDefault(c => System.Text.RegularExpressions.Regex.IsMatch(NormalizarTexto(c), "vend|valor|total|quant|fatur|receit|custo")) ?? "";
                            if (string.IsNullOrWhiteSpace(estado.CampoData))
                                estado.CampoData = camposMensagem.FirstOrDefault(c => System.Text.RegularExpressions.Regex.IsMatch(NormalizarTexto(c), "data|period|mes|ano")) ?? "";
                            if (string.IsNullOrWhiteSpace(estado.CampoMeta))
                                estado.CampoMeta = camposMensagem.FirstOrDefault(c => !c.Equals(estado.CampoValor, StringComparison.OrdinalIgnoreCase) && !c.Equals(estado.CampoData, StringComparison.OrdinalIgnoreCase) && System.Text.RegularExpressions.Regex.IsMatch(NormalizarTexto(c), "meta|refer|orc|prev|limite")) ?? "";
                        }
                        // The format preference is applied on both sides of the AI call, so fields
                        // that the interpretation sets or replaces also receive it.
                        AplicarPreferenciaFormatoCampo(estado, empresa, login);
                        var inferido = InterpretarConfiguracaoComIA(estado, estado.Objetivo, empresa, login, false);
                        AplicarPreferenciaFormatoCampo(estado, empresa, login);
                        // A suggestion with a resolved value column goes to the summary even when
                        // the AI inferred nothing. Otherwise the user chooses fields manually,
                        // starting with the main field.
                        if (inferido || (!string.IsNullOrWhiteSpace(estado.RegraSugerida) && !string.IsNullOrWhiteSpace(estado.CampoValor)))
                        {
                            estado.Etapa = "confirmar_inferencia";
                            SalvarEstadoCriacao(whatsapp, estado);
                            return MontarConfirmacaoInferencia(estado);
                        }
                        estado.Etapa = "campo_principal";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return MontarPerguntaCampo("🗄️ Fonte selecionada: *" + fonteSelecionada.Nome + "*\n\nQual é o *campo principal* que deseja analisar?", estado.Campos, false, estado.CamposAmigaveis);
                    }

                case "fonte_nova_nome":
                    // The name is trimmed before the length check, so "  ab " is refused.
                    if (resposta.Trim().Length < 3) return "Informe um nome com pelo menos 3 caracteres.";
                    estado.NovaFonteNome = resposta.Trim();
                    estado.Etapa = "fonte_nova_conexao";
                    SalvarEstadoCriacao(whatsapp, estado);
                    return MontarEscolhaConexaoFonte(empresa);

                case "fonte_nova_conexao":
                    {
                        // The chosen connection is stored and the step moves to fonte_nova_query.
                        // The reply itself says that sources are created only on the Agents
                        // screen.
                        var conexoes = ListarConexoesFonte(empresa);
                        var conexao = ObterOpcaoTexto(resposta, conexoes);
                        if (conexao == null) return "Conexão inválida.\n\n" + MontarEscolhaConexaoFonte(empresa);
                        estado.NovaFonteConexao = conexao;
                        estado.Etapa = "fonte_nova_query";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return "A criação de fontes está disponível somente na tela de Agentes.";
                    }

                case "fonte_nova_query":
                    {
                        // A non-empty result from the validation is the error text itself. It is
                        // returned as the reply and the step stays unchanged.
                        var erroQuery = ValidarQueryFonteWhats(resposta);
                        if (!string.IsNullOrWhiteSpace(erroQuery)) return erroQuery;
                        estado.NovaFonteQuery = resposta.Trim();
                        try
                        {
                            // The query runs once as a test. Its column names become the field
                            // list, and the row count is shown to the user. Any exception returns
                            // its message and keeps the step, so another query can be sent.
                            var ai = new MyBI_AIController(null);
                            var dados = ai.ExecutarQueryFonteAgente(estado.NovaFonteConexao, estado.NovaFonteQuery, empresa, 0, "");
                            estado.Campos = dados.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
                            estado.NovaFonteTotalTeste = dados.Rows.Count;
                            estado.Etapa = "fonte_nova_confirmar";
                            SalvarEstadoCriacao(whatsapp, estado);
                            return "✅ Query testada com sucesso.\nCampos detectados: *" + estado.Campos.Count + "*\nLinhas retornadas: *" + estado.NovaFonteTotalTeste + "*\n\n1. Salvar e usar esta fonte\n2. Informar outra query";
                        }
                        catch (Exception erroQueryFonte)
                        {
                            return "❌ Não foi possível testar a query:\n" + erroQueryFonte.Message + "\n\nEnvie outra query ou digite *cancelar*.";
                        }
                    }

                case "fonte_nova_confirmar":
                    // "2" goes back to entering a query. "1" or "salvar" stores the source, and
                    // every other reply asks again.
                    if (resposta == "2")
                    {
                        estado.Etapa = "fonte_nova_query";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return "Informe a nova query somente de leitura.";
                    }
                    if (resposta != "1" && !resposta.Equals("salvar", StringComparison.OrdinalIgnoreCase))
                        return "Digite *1* para salvar ou *2* para alterar a query.";
                    // The state copies the stored source's values, not the typed ones, so the rest
                    // of the flow uses what was persisted.
                    var fonteSalva = SalvarFonteWhats(estado, empresa, login);
                    estado.FonteId = fonteSalva.Id;
                    estado.FonteNome = fonteSalva.Nome;
                    estado.Conexao = fonteSalva.Conexao;
                    estado.Query = fonteSalva.Query;
                    estado.Campos = fonteSalva.Campos;
                    estado.CamposAmigaveis = fonteSalva.CamposAmigaveis ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Inference runs on the objective just as in "fonte", but without the
                    // suggestion fallback, so a failed inference always leads to manual field
                    // selection.
                    if (InterpretarConfiguracaoComIA(estado, estado.Objetivo, empresa, login, false))
                    {
                        estado.Etapa = "confirmar_inferencia";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return "✅ Fonte criada e selecionada.\n\n" + MontarConfirmacaoInferencia(estado);
                    }
                    estado.Etapa = "campo_principal";
                    SalvarEstadoCriacao(whatsapp, estado);
                    return "✅ Fonte criada e selecionada.\n\n" + MontarPerguntaCampo("Qual é o campo principal?", estado.Campos, false, estado.CamposAmigaveis);

                case "confirmar_inferencia":
                    // When editing an existing agent (EditandoAgenteId > 0), a recipients command
                    // opens the WhatsApp recipient menu. It is checked before the yes and no
                    // answers.
                    if (estado.EditandoAgenteId > 0 && EhComandoDestinatarios(resposta))
                    {
                        estado.Etapa = "edicao_whatsapp";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return MontarMenuCanalWhatsapp(true);
                    }
                    if (resposta == "1" || resposta.Equals("sim", StringComparison.OrdinalIgnoreCase) || resposta.Equals("continuar", StringComparison.OrdinalIgnoreCase) || resposta.Equals("correto", StringComparison.OrdinalIgnoreCase))
                    {
                        // In edit mode, confirming updates the agent, clears the state and reloads
                        // the agent by id. If the update fails or the agent is not listed, an
                        // error is returned. Otherwise the agent runs at once and its output is
                        // appended.
                        if (estado.EditandoAgenteId > 0)
                        {
                            var agenteEditadoId = estado.EditandoAgenteId;
                            var atualizado = AtualizarAgenteConversacional(estado, empresa, login);
                            LimparEstadoCriacao(whatsapp);
                            var agenteAtualizado = ListarAgentes(empresa, login, false).FirstOrDefault(x => x.Id == agenteEditadoId);
                            if (!atualizado || agenteAtualizado == null)
                                return "❌ Não foi possível atualizar o agente. Somente o criador pode editá-lo.";
                            return "✅ Agente atualizado com sucesso.\n\n" + ExecutarAgora(agenteAtualizado, empresa, login, "retorno", true, isPostman);
                        }
                        // When the objective implies a comparison but no target column or
                        // confirmed value exists, the comparison is asked first.
                        // RetornarResumoAposComparacao then makes the comparison steps return to
                        // this summary instead of going to conditions.
                        if (ObjetivoIndicaComparacao(estado) && string.IsNullOrWhiteSpace(estado.CampoMeta) && !estado.ValorComparacaoConfirmado)
                        {
                            estado.ValorSugerido = "";
                            estado.RetornarResumoAposComparacao = true;
                            estado.Etapa = "campo_comparacao";
                            SalvarEstadoCriacao(whatsapp, estado);
                            return MontarPerguntaComparacao(estado);
                        }
                        // One-off questions run and are saved immediately. Agents always continue
                        // to the scheduling question.
                        if (estado.SomentePergunta) {
                            return ExecutarESalvarPerguntaLivre(estado, whatsapp, empresa, login, isPostman);
                        }
                        return IniciarAgendamentoObrigatorio(estado, whatsapp);
                    }
                    if (resposta == "2" || resposta.Equals("ajustar", StringComparison.OrdinalIgnoreCase))
                    {
                        estado.Etapa = "campo_principal";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return MontarPerguntaCampo("Vamos ajustar. Qual é o *campo principal*?", estado.Campos, false, estado.CamposAmigaveis);
                    }
                    // Any other reply of 4 or more characters is treated as a free-text adjustment
                    // and sent to the AI. In edit mode, a successful adjustment is saved to the
                    // agent at once and the wizard ends.
                    if (resposta.Length >= 4 && InterpretarConfiguracaoComIA(estado, resposta, empresa, login, false))
                    {
                        if (estado.EditandoAgenteId > 0)
                        {
                            var atualizado = AtualizarAgenteConversacional(estado, empresa, login);
                            LimparEstadoCriacao(whatsapp);
                            if (!atualizado)
                                return "❌ Não foi possível atualizar o agente.";
                            return "✅ Alteração salva.\n\n" + MontarConfirmacaoInferencia(estado) + "\n\nDigite *voltar* para retornar ao menu principal.";
                        }
                        estado.Etapa = "confirmar_inferencia";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return "✅ Ajuste aplicado.\n\n" + MontarConfirmacaoInferencia(estado);
                    }
                    return "Responda *1* para continuar, *2* para ajustar os campos, ou escreva o ajuste normalmente.";

                case "campo_principal":
                    {
                        // false means skipping is not allowed. A null result means no column
                        // matched, and the same question is asked again.
                        var campo = ObterCampoEscolhido(resposta, estado.Campos, false, estado.CamposAmigaveis);
                        if (campo == null) return MontarPerguntaCampo("Escolha o *campo principal*:", estado.Campos, false, estado.CamposAmigaveis);
                        estado.CampoValor = campo;
                        estado.Etapa = "operacao_principal";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return MontarPerguntaOperacao("Como devo calcular *" + RotuloCampo(estado.CamposAmigaveis, campo) + "*?");
                    }

                case "operacao_principal":
                    {
                        var operacao = ObterOperacao(resposta);
                        if (operacao == null) return MontarPerguntaOperacao("Escolha a operação principal:");
                        estado.OperacaoPrincipal = operacao;
                        estado.Etapa = "campo_data_generico";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return MontarPerguntaCampo("Deseja usar algum campo de *data/período*?", estado.Campos, true, estado.CamposAmigaveis);
                    }

                case "campo_data_generico":
                    {
                        // true allows skipping. Null means the reply was invalid, while an empty
                        // string means the user skipped the date.
                        var campo = ObterCampoEscolhido(resposta, estado.Campos, true, estado.CamposAmigaveis);
                        if (campo == null) return MontarPerguntaCampo("Escolha a data ou *pular*:", estado.Campos, true, estado.CamposAmigaveis);
                        estado.CampoData = campo;
                        // A date column leads to the granularity question. Skipping it goes
                        // straight to the comparison.
                        if (!string.IsNullOrWhiteSpace(campo))
                        {
                            estado.Etapa = "granularidade_data";
                            SalvarEstadoCriacao(whatsapp, estado);
                            return MontarPerguntaGranularidade();
                        }
                        estado.Etapa = "campo_comparacao";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return MontarPerguntaComparacao(estado);
                    }

                case "granularidade_data":
                    {
                        var granularidade = ObterGranularidade(resposta);
                        if (granularidade == null) return MontarPerguntaGranularidade();
                        estado.Granularidade = granularidade;
                        estado.Etapa = "campo_comparacao";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return MontarPerguntaComparacao(estado);
                    }

                case "campo_comparacao":
                    {
                        // The reply is tried first as a column, which may also be a skip, and only
                        // then as a manual numeric target.
                        var campo = ObterCampoEscolhido(resposta, estado.Campos, true, estado.CamposAmigaveis);
                        if (campo != null)
                        {
                            estado.CampoMeta = campo;
                            // A skipped comparison counts as confirmed, so confirmar_inferencia
                            // will not ask for it again.
                            if (string.IsNullOrWhiteSpace(campo))
                            {
                                estado.ValorSugerido = "";
                                estado.ValorComparacaoConfirmado = true;
                                // The return-to-summary flag is reset as it is used, so it
                                // redirects only once.
                                if (estado.RetornarResumoAposComparacao) {
                                    estado.RetornarResumoAposComparacao = false;
                                    estado.Etapa = "confirmar_inferencia";
                                    SalvarEstadoCriacao(whatsapp, estado);
                                    return MontarConfirmacaoInferencia(estado);
                                }
                                estado.Etapa = "condicoes";
                                SalvarEstadoCriacao(whatsapp, estado);
                                return MontarPerguntaCondicoes(estado);
                            }
                            estado.Etapa = "operacao_comparacao";
                            SalvarEstadoCriacao(whatsapp, estado);
                            return MontarPerguntaOperacao("Como devo calcular *" + RotuloCampo(estado.CamposAmigaveis, campo) + "*?");
                        }

                        decimal valorManual;
                        // The manual target replaces any comparison column. It is stored in
                        // invariant culture, so 1500.5 is saved as "1500.5" whatever the server
                        // locale.
                        if (TentarObterMetaManual(resposta, out valorManual))
                        {
                            estado.CampoMeta = "";
                            estado.ValorSugerido = valorManual.ToString(CultureInfo.InvariantCulture);
                            estado.ValorComparacaoConfirmado = true;
                            if (estado.RetornarResumoAposComparacao) {
                                estado.RetornarResumoAposComparacao = false;
                                estado.Etapa = "confirmar_inferencia";
                                SalvarEstadoCriacao(whatsapp, estado);
                                return MontarConfirmacaoInferencia(estado);
                            }
                            estado.Etapa = "condicoes";
                            SalvarEstadoCriacao(whatsapp, estado);
                            return MontarPerguntaCondicoes(estado);
                        }

                        return MontarPerguntaComparacao(estado);
                    }

                case "operacao_comparacao":
                    {
                        var operacao = ObterOperacao(resposta);
                        if (operacao == null) return MontarPerguntaOperacao("Escolha a operação da comparação:");
                        // When the flag is set, the summary is shown again instead of the
                        // conditions question.
                        estado.OperacaoComparacao = operacao;
                        if (estado.RetornarResumoAposComparacao) {
                            estado.RetornarResumoAposComparacao = false;
                            estado.Etapa = "confirmar_inferencia";
                            SalvarEstadoCriacao(whatsapp, estado);
                            return MontarConfirmacaoInferencia(estado);
                        }
                        estado.Etapa = "condicoes";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return MontarPerguntaCondicoes(estado);
                    }

                case "campo_grupo":
                    {
                        // Skipping is allowed here. An empty string clears the grouping and the
                        // flow then moves to conditions.
                        var campo = ObterCampoEscolhido(resposta, estado.Campos, true, estado.CamposAmigaveis);
                        if (campo == null) return MontarPerguntaCampo("Escolha o agrupamento ou *pular*:", estado.Campos, true, estado.CamposAmigaveis);
                        estado.CampoGrupo = campo;
                        estado.Etapa = "condicoes";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return MontarPerguntaCondicoes(estado);
                    }

                case "condicoes":
                    // The words pular, nenhum, nenhuma, sem filtro, não and nao clear the
                    // conditions. Other text is kept and reinterpreted together with the
                    // objective. The flow continues whatever the interpretation returns.
                    estado.Condicoes = resposta.Equals("pular", StringComparison.OrdinalIgnoreCase) || resposta.Equals("nenhum", StringComparison.OrdinalIgnoreCase) || resposta.Equals("nenhuma", StringComparison.OrdinalIgnoreCase) || resposta.Equals("sem filtro", StringComparison.OrdinalIgnoreCase) || resposta.Equals("não", StringComparison.OrdinalIgnoreCase) || resposta.Equals("nao", StringComparison.OrdinalIgnoreCase) ? "" : resposta;
                    if (!string.IsNullOrWhiteSpace(estado.Condicoes))
                        InterpretarConfiguracaoComIA(estado, estado.Objetivo + "\nCondições adicionais: " + estado.Condicoes, empresa, login, false);
                    if (estado.SomentePergunta)
                        return ExecutarESalvarPerguntaLivre(estado, whatsapp, empresa, login, isPostman);
                    return IniciarAgendamentoObrigatorio(estado, whatsapp);

                // The reply is ignored here. The flow goes straight to execution or to scheduling.
                case "destino":
                    if (estado.SomentePergunta)
                        return ExecutarESalvarPerguntaLivre(estado, whatsapp, empresa, login, isPostman);
                    return IniciarAgendamentoObrigatorio(estado, whatsapp);

                case "agendar":
                    // "2", não or nao, or any reply containing "sob demanda", creates the agent
                    // immediately. Schedule and channels are cleared, and the name is suggested
                    // from the question, or from the objective when the question is empty. Naming
                    // and final confirmation are skipped.
                    bool sobDemanda = resposta == "2" || resposta.Equals("não", StringComparison.OrdinalIgnoreCase) || resposta.Equals("nao", StringComparison.OrdinalIgnoreCase) || resposta.Contains("sob demanda", StringComparison.OrdinalIgnoreCase);
                    if (sobDemanda)
                    {
                        estado.Agendar = false;
                        estado.DiasSemana = "";
                        estado.Horario = "";
                        estado.Email = "";
                        estado.Whatsapp = "";
                        estado.Nome = SugerirNomeAgente(string.IsNullOrWhiteSpace(estado.PerguntaUsuario) ? estado.Objetivo : estado.PerguntaUsuario);
                        estado.TransformadoEmAgente = true;
                        var idSemAgendamento = CriarAgenteConversacional(estado, empresa, login);
                        LimparEstadoCriacao(whatsapp);
                        SalvarRetornoHistoricoPendente(whatsapp, false);
                        return "🎉 Agente *" + estado.Nome + "* criado para execução sob demanda (ID " + idSemAgendamento + ").\n\n" + MontarMenu(ListarAgentes(empresa, login, false), ListarHistoricoPerguntas(whatsapp));
                    }
                    // Only "1" or "sim" schedules. Any other reply keeps the step and repeats the
                    // choice.
                    estado.Agendar = resposta == "1" || resposta.Equals("sim", StringComparison.OrdinalIgnoreCase);
                    if (!estado.Agendar) return "Responda *1* para agendar ou *2* para criar sob demanda.";
                    // Days or time already filled, for example by extraction from the objective,
                    // are not asked again.
                    if (estado.Agendar && string.IsNullOrWhiteSpace(estado.DiasSemana))
                    {
                        estado.Etapa = "criacao_dias";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return "Em quais dias deverá executar?\n1. Todos os dias\n2. Segunda a sexta\nOu escreva: _seg, qua, sex_.";
                    }
                    if (estado.Agendar && string.IsNullOrWhiteSpace(estado.Horario))
                    {
                        estado.Etapa = "criacao_horario";
                        SalvarEstadoCriacao(whatsapp, estado);
                        return "Qual horário? Informe no formato *HH:mm*.";
                    }
                    estado.Etapa = estado.Agendar ? "criacao_email" : "criacao_nome";
                    SalvarEstadoCriacao(whatsapp, estado);
                    return estado.Agendar ? "✉️ Informe um e-mail para receber ou digite *pular*." : "Qual nome deseja dar ao agente?\nDigite *sugerir* para usar um nome automático.";

                case "criacao_dias":
                    // A null result from NormalizarDias means the days were not understood, and
                    // the step stays the same.
                    var dias = NormalizarDias(resposta);
                    if (dias == null) return "Dias inválidos. Responda 1, 2 ou escreva _seg, qua, sex_.";
                    estado.DiasSemana = dias;
                    // The time question is asked only when Horario is still empty. Otherwise the
                    // flow jumps to e-mail.
                    estado.Etapa = string.IsNullOrWhiteSpace(estado.Horario) ? "criacao_horario" : "criacao_email";
                    SalvarEstadoCriacao(whatsapp, estado);
                    return estado.Etapa == "criacao_horario" ? "Qual horário? Informe no formato *HH:mm*." : "✉️ Informe um e-mail para receber ou digite *pular*.";

                case "criacao_horario":
                    TimeSpan horario;
                    // TimeSpan parsing reads "9" as nine days, and the 24-hour check rejects it.
                    // Seconds are dropped, so "8:30:45" is stored as "08:30".
                    if (!TimeSpan.TryParse(resposta, out horario) || horario.TotalHours >= 24) return "Horário inválido. Informe no formato *HH:mm*.";
                    estado.Horario = horario.Hours.ToString("00") + ":" + horario.Minutes.ToString("00");
                    estado.Etapa = "criacao_email";
                    SalvarEstadoCriacao(whatsapp, estado);
                    return "✉️ Informe um e-mail para receber ou digite *pular*.";

                case "criacao_email":
                    // MailAddress rejects malformed input by throwing. Address keeps only the
                    // address part, dropping any display name in front of it.
                    if (resposta.Equals("pular", StringComparison.OrdinalIgnoreCase)) estado.Email = "";
                    else
                        try { estado.Email = new MailAddress(resposta).Address; }
                        catch { return "E-mail inválido. Informe outro ou digite *pular*."; }
                    estado.Etapa = "criacao_whatsapp";
                    SalvarEstadoCriacao(whatsapp, estado);
                    return MontarMenuCanalWhatsapp(false);

                case "criacao_whatsapp":
                    // "1" or sim sends to the sender's own identity, and "3" or não sends to no
                    // one. Otherwise the digits of the reply are used as a number when there are
                    // at least 10 of them. "2", or fewer digits, opens recipient selection.
                    if (resposta == "1" || resposta.Equals("sim", StringComparison.OrdinalIgnoreCase))
                        estado.Whatsapp = NormalizarIdentidadeMensageria(whatsapp);
                    else if (resposta == "3" || resposta.Equals("não", StringComparison.OrdinalIgnoreCase) || resposta.Equals("nao", StringComparison.OrdinalIgnoreCase))
                        estado.Whatsapp = "";
                    else
                    {
                        var numeroDigitado = System.Text.RegularExpressions.Regex.Replace(resposta, "[^0-9]", "");
                        if (resposta == "2" || numeroDigitado.Length < 10)
                        {
                            estado.Etapa = "criacao_whatsapp_numero";
                            SalvarEstadoCriacao(whatsapp, estado);
                            return MontarSelecaoDestinatariosWhatsapp(empresa);
                        }
                        estado.Whatsapp = numeroDigitado;
                    }
                    // Scheduling needs at least one channel. Without e-mail or WhatsApp the step
                    // stays the same.
                    if (string.IsNullOrWhiteSpace(estado.Email) && string.IsNullOrWhiteSpace(estado.Whatsapp))
                        return "Para agendar é necessário ao menos um canal. Escolha 1, 2 ou informe um número.";
                    estado.Etapa = "criacao_nome";
                    SalvarEstadoCriacao(whatsapp, estado);
                    return "Qual nome deseja dar ao agente?\nDigite *sugerir* para usar um nome automático.";

                case "criacao_whatsapp_numero":
                    string numerosWhats;
                    string erroWhats;
                    // On failure, the error and the selection menu are returned and the step stays
                    // the same. On success the resolved numbers string replaces estado.Whatsapp.
                    if (!TentarResolverDestinatariosWhatsapp(empresa, resposta, out numerosWhats, out erroWhats))
                        return erroWhats + "\n\n" + MontarSelecaoDestinatariosWhatsapp(empresa);
                    estado.Whatsapp = numerosWhats;
                    estado.Etapa = "criacao_nome";
                    SalvarEstadoCriacao(whatsapp, estado);
                    return "Qual nome deseja dar ao agente?\nDigite *sugerir* para usar um nome automático.";

                case "edicao_whatsapp":
                    // While editing recipients, ConcluirEdicaoDestinatarios applies the change
                    // directly, so this step stores no new Etapa itself.
                    if (resposta == "1" || resposta.Equals("atual", StringComparison.OrdinalIgnoreCase))
                    {
                        estado.Whatsapp = NormalizarIdentidadeMensageria(whatsapp);
                        return ConcluirEdicaoDestinatarios(whatsapp, estado, empresa, login);
                    }
                    if (resposta == "3" || resposta.Equals("nenhum", StringComparison.OrdinalIgnoreCase) || resposta.Equals("remover", StringComparison.OrdinalIgnoreCase))
                    {
                        estado.Whatsapp = "";
                        return ConcluirEdicaoDestinatarios(whatsapp, estado, empresa, login);
                    }
                    // Any other reply opens the recipient list and waits in
                    // edicao_whatsapp_destinos.
                    estado.Etapa = "edicao_whatsapp_destinos";
                    SalvarEstadoCriacao(whatsapp, estado);
                    return MontarSelecaoDestinatariosWhatsapp(empresa);

                case "edicao_whatsapp_destinos":
                    string numeros;
                    string mensagemErro;
                    if (!TentarResolverDestinatariosWhatsapp(empresa, resposta, out numeros, out mensagemErro))
                        return mensagemErro + "\n\n" + MontarSelecaoDestinatariosWhatsapp(empresa);
                    estado.Whatsapp = numeros;
                    return ConcluirEdicaoDestinatarios(whatsapp, estado, empresa, login);

                case "criacao_nome":
                    // "sugerir" builds the name from Objetivo. A name under 3 characters is
                    // refused without saving the step, so the next reply is read as the name
                    // again.
                    var nome = resposta.Equals("sugerir", StringComparison.OrdinalIgnoreCase) ? SugerirNomeAgente(estado.Objetivo) : resposta.Trim();
                    estado.Nome = nome;
                    if (estado.Nome.Length < 3) return "Informe um nome com pelo menos 3 caracteres.";
                    estado.Etapa = "confirmar_criacao";
                    SalvarEstadoCriacao(whatsapp, estado);
                    return MontarConfirmacaoNovoAgente(estado);

                case "confirmar_criacao":
                    // Only "confirmar" or "1" saves the agent. "cancelar" was already handled
                    // before the switch.
                    if (!(resposta.Equals("confirmar", StringComparison.OrdinalIgnoreCase) || resposta == "1")) return "Digite *confirmar* para salvar ou *cancelar*.";
                    estado.TransformadoEmAgente = true;
                    // TransformadoEmAgente is set before creation so the created agent is built
                    // from a state that carries the flag.
                    var id = CriarAgenteConversacional(estado, empresa, login);
                    LimparEstadoCriacao(whatsapp);
                    return "🎉 Agente *" + estado.Nome + "* criado com sucesso (ID " + id + ").\n" + (estado.Agendar ? "O agendamento também foi registrado." : "Ele ficará disponível para execução sob demanda.") + "\n\n" + MontarMenu(ListarAgentes(empresa, login, false), null);
            }

            // Reached only by an Etapa with no matching case. The state is cleared so the next
            // message starts from the menu.
            LimparEstadoCriacao(whatsapp);
            return MontarMenu(agentes, null);
        }
    }
}
