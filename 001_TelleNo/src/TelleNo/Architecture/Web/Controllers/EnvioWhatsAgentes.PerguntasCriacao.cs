/*
 * These helpers drive a chat flow, over WhatsApp or Telegram, in which a user sets up a question
 * for a data agent and picks who receives its messages. Free-text replies are matched against
 * numbered options, field names and friendly labels, and the results are stored on a
 * CriacaoAgenteWhatsEstado object that moves through the steps. The same object is turned into
 * prompt and summary texts, and it is serialized to JSON for two stores. SalvarHistoricoPergunta
 * adds a history row, and the context helpers write, clear and read a per-contact entry under a
 * key built from the "agente_contexto_pergunta_" prefix and the normalized identity.
 */
using ExcelDataReader;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;

namespace TelleNo.Architecture.Web.Controllers
{   
     public sealed partial class EnvioWhatsAgentes: BaseController
    {
        /// <summary>
        /// Splits the reply on commas, semicolons and line breaks and resolves each token in a
        /// fixed order: a U/G/P index code, a phone-like number, a user login or name, then a group
        /// name and finally a profile name. For example, "U2; Vendas; (11) 98765-4321" adds the
        /// second user's number, every member of group Vendas and "11987654321". The result is true
        /// only when no token was rejected and at least one number was collected.
        /// </summary>
        private bool TentarResolverDestinatariosWhatsapp(string empresa, string resposta, out string numeros, out string erro)
        {
            var catalogo = ObterCatalogoWhatsappDestino(empresa);
            // The case-insensitive set removes duplicates, so a user reached both directly and
            // through a group is counted once.
            var selecionados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var nãoReconhecidos = new List<string>();

            // A null or blank reply yields no tokens, so the method ends with the "no recipient
            // found" error.
            foreach (var parteBruta in (resposta ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parte = parteBruta.Trim();
                var digitos = Regex.Replace(parte, "[^0-9]", "");

                // The whole token must be one letter and a number, with optional spaces between
                // them, so "g 3" matches but "grupo 3" does not.
                var indice = Regex.Match(parte, @"^(?<tipo>[UGP])\s*(?<indice>\d+)$", RegexOptions.IgnoreCase);
                if (indice.Success)
                {
                    // Converts the 1-based number the user sees to a list index, so "U0" becomes
                    // -1 and fails every range check.
                    int numero = int.Parse(indice.Groups["indice"].Value) - 1;
                    string tipo = indice.Groups["tipo"].Value.ToUpperInvariant();
                    if (tipo == "U" && numero >= 0 && numero < catalogo.Usuarios.Count)
                        selecionados.Add(catalogo.Usuarios[numero].Whatsapp);
                    else if (tipo == "G" && numero >= 0 && numero < catalogo.Grupos.Count)
                        catalogo.Grupos[numero].Usuarios.ForEach(x => selecionados.Add(x));
                    else if (tipo == "P" && numero >= 0 && numero < catalogo.Perfis.Count)
                        catalogo.Perfis[numero].Usuarios.ForEach(x => selecionados.Add(x));
                    else
                        nãoReconhecidos.Add(parte);
                    // An index code that is out of range is recorded as unrecognized and skips the
                    // name lookups, even if some name would have matched the token.
                    continue;
                }

                // The token needs at least ten digits and may contain only digits, spaces,
                // parentheses, plus and minus signs. Only the digits are stored, so "+55 (11)
                // 9..." is kept without punctuation, and a nine-digit token goes on to the name
                // lookups.
                if (digitos.Length >= 10 && Regex.IsMatch(parte, @"^[\d\s()+-]+$"))
                {
                    selecionados.Add(digitos);
                    continue;
                }

                // The first user whose login or display name equals the token wins.
                var usuario = catalogo.Usuarios.FirstOrDefault(x => x.Login.Equals(parte, StringComparison.OrdinalIgnoreCase) || x.Nome.Equals(parte, StringComparison.OrdinalIgnoreCase));
                if (usuario != null)
                {
                    selecionados.Add(usuario.Whatsapp);
                    continue;
                }

                // Groups are checked before profiles, so a name used by both resolves to the
                // group's members.
                var grupo = catalogo.Grupos.FirstOrDefault(x => x.Nome.Equals(parte, StringComparison.OrdinalIgnoreCase));
                var perfil = catalogo.Perfis.FirstOrDefault(x => x.Nome.Equals(parte, StringComparison.OrdinalIgnoreCase));
                if (grupo != null) grupo.Usuarios.ForEach(x => selecionados.Add(x));
                else if (perfil != null) perfil.Usuarios.ForEach(x => selecionados.Add(x));
                else nãoReconhecidos.Add(parte);
            }

            numeros = string.Join(",", selecionados);
            // Unrecognized tokens take priority in the message. The "nothing found" text appears
            // only when every token resolved but no number was gathered, for example when the
            // matched groups have no members.
            erro = nãoReconhecidos.Count > 0
                ? "Não reconheci: " + string.Join(", ", nãoReconhecidos) + "."
                : selecionados.Count == 0
                    ? "Nenhum destinatário com WhatsApp ou Telegram vinculado foi encontrado."
                    : "";
            return nãoReconhecidos.Count == 0 && selecionados.Count > 0;
        }

        /// <summary>
        /// The option numbers 1 to 3 are the same in both modes. Only the wording of the question
        /// and of option 3 changes between creating and editing.
        /// </summary>
        private string MontarMenuCanalWhatsapp(bool edicao)
        {
            return "📱 " + (edicao ? "Como deseja alterar os destinatários?" : "Deseja receber por WhatsApp ou Telegram?") + "\n" +
                "1. Usar esta conversa\n" +
                "2. Escolher usuários, grupos, perfis ou outros números\n" +
                "3. " + (edicao ? "Remover destinatários de mensagens" : "Não usar mensagens");
        }

        /// <summary>
        /// The creation state is cleared before the result is checked, so the user leaves the flow
        /// whether or not the update succeeded.
        /// </summary>
        private string ConcluirEdicaoDestinatarios(string whatsappSessao, CriacaoAgenteWhatsEstado estado, string empresa, string login)
        {
            var atualizado = AtualizarAgenteConversacional(estado, empresa, login);
            LimparEstadoCriacao(whatsappSessao);
            if (!atualizado) return "Não foi possível atualizar os destinatários deste agente.";
            return "✅ Destinatários atualizados.\n\n" + MontarMenu(ListarAgentes(empresa, login, false), null);
        }
        

        /// <summary>
        /// Builds the confirmation message for an inferred question, showing each part only when it
        /// is filled. The closing instructions depend on whether an existing agent is being edited
        /// or a new one is being created.
        /// </summary>
        private static string MontarConfirmacaoInferencia(CriacaoAgenteWhatsEstado estado)
        {
            var sb = new StringBuilder();
            sb.AppendLine("🧠 Entendi a pergunta assim:");
            sb.AppendLine();
            if (estado.EditandoAgenteId > 0 && !string.IsNullOrWhiteSpace(estado.Nome))
                sb.AppendLine("Agente em edição: *" + estado.Nome + "*");
            if (!string.IsNullOrWhiteSpace(estado.RegraSugerida))
                sb.AppendLine("Agente sugerido para ativação: *" + estado.RegraSugerida + "*");
            sb.AppendLine("Fonte: *" + estado.FonteNome + "*");
            sb.AppendLine("Valor: *" + RotuloCampo(estado.CamposAmigaveis, estado.CampoValor) + "* (" + NomeOperacao(estado.OperacaoPrincipal) + ")");
            sb.AppendLine("Data/período: " + (string.IsNullOrWhiteSpace(estado.CampoData) ? "não necessário" : "*" + RotuloCampo(estado.CamposAmigaveis, estado.CampoData) + "*"));
            if (estado.Periodo != "" && estado.Periodo != "todos" && estado.Periodo != "intervalo")
                sb.AppendLine("Período relativo: *" + estado.Periodo.Replace('_', ' ') + "*");
            else if (!string.IsNullOrWhiteSpace(estado.DataInicial) || !string.IsNullOrWhiteSpace(estado.DataFinal))
                sb.AppendLine("Intervalo: *" + estado.DataInicial + "* até *" + estado.DataFinal + "*");
            if (!string.IsNullOrWhiteSpace(estado.Granularidade))
                sb.AppendLine("Agrupamento da data: *" + estado.Granularidade + "*");
            // The comparison line prefers a target field, then a fixed suggested value, and
            // otherwise reports that none was found.
            sb.AppendLine("Comparação: " + (!string.IsNullOrWhiteSpace(estado.CampoMeta) ? "*" + RotuloCampo(estado.CamposAmigaveis, estado.CampoMeta) + "*" : !string.IsNullOrWhiteSpace(estado.ValorSugerido) ? "valor *" + estado.ValorSugerido + "*" : "nenhuma encontrada"));
            if (!string.IsNullOrWhiteSpace(estado.CampoGrupo))
                sb.AppendLine("Agrupamento: *" + RotuloCampo(estado.CamposAmigaveis, estado.CampoGrupo) + "*");
            if (!string.IsNullOrWhiteSpace(estado.Visualizacao) && estado.Visualizacao != "texto")
                sb.AppendLine("Visualização: *gráfico de " + estado.Visualizacao + "*");
            // Only "asc" is read as "smallest". Any other order value is shown as "largest".
            if (estado.LimiteResultados > 0)
                sb.AppendLine("Resultados: *" + estado.LimiteResultados + " " + (estado.Ordem == "asc" ? "menores" : "maiores") + (estado.ConsolidarOutros ? " + Outros" : "") + "*");
            if (estado.PercentualDoTotal) sb.AppendLine("Valores: *percentual do total*");
            if (estado.Filtros.Count > 0)
                sb.AppendLine("Filtros: " + string.Join(", ", estado.Filtros.Select(f => "*" + RotuloCampo(estado.CamposAmigaveis, f.Campo) + "* " + f.Operador + " " + f.Valor)));
            sb.AppendLine();
            if (estado.EditandoAgenteId > 0)
            {
                // Counts the non-empty entries of the stored recipient list, so "a,,b; " counts as
                // 2.
                int destinos = (estado.Whatsapp ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Count(x => x.Length > 0);
                sb.AppendLine("WhatsApp: *" + (destinos > 0 ? destinos + " destinatário(s)" : "sem destinatários") + "*");
                sb.AppendLine();
                sb.AppendLine("✏️ Escreva o que deseja alterar. Exemplo: _somente ano atual_.");
                sb.AppendLine("Digite *destinos* para alterar quem receberá por WhatsApp.");
            }
            else
            {
                sb.AppendLine("1. Continuar");
                sb.AppendLine("2. Ajustar campos e cálculo");
                sb.AppendLine("Ou escreva qualquer ajuste nesta tela, por exemplo: _agrupar por ano e mês_, _somente neste mês_ ou _ignorar canceladas_." );
                sb.AppendLine("Digite *voltar* durante o ajuste para retornar a este resumo.");
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Any code not listed, including "sum", null and empty, is shown as "soma".
        /// </summary>
        private static string NomeOperacao(string operacao)
        {
            switch (operacao)
            {
                case "avg": return "média";
                case "max": return "máximo";
                case "min": return "mínimo";
                case "count": return "contagem";
                case "count_distinct": return "contagem distinta";
                case "last": return "último valor";
                default: return "soma";
            }
        }

        /// <summary>
        /// Decomposes accented letters (FormD) and drops the combining marks, lowercases the rest
        /// and turns every run of characters other than a-z and 0-9 into a single space. For
        /// example, "Situação/Emissão" becomes "situacao emissao". Other helpers compare field
        /// names and replies in this form.
        /// </summary>
        private static string NormalizarTexto(string valor)
        {
            var normalizado = (valor ?? "").Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var c in normalizado)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(c));
            return System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"[^a-z0-9]+", " ").Trim();
        }

        /// <summary>
        /// Refills the source details of a recovered state only when its field list or source name
        /// is missing. It matches a listed source by id when the id is positive, or else by name,
        /// ignoring case. If nothing matches, the state is left unchanged.
        /// </summary>
        private void CompletarFonteConsultaRecuperada(CriacaoAgenteWhatsEstado estado, string empresa, string login)
        {
            if (estado.Campos.Count > 0 && !string.IsNullOrWhiteSpace(estado.FonteNome)) return;
            var fonte = ListarFontesWhats(empresa, login).FirstOrDefault(x => (estado.FonteId > 0 && x.Id == estado.FonteId) || (!string.IsNullOrWhiteSpace(estado.FonteNome) && x.Nome.Equals(estado.FonteNome, StringComparison.OrdinalIgnoreCase)));
            if (fonte == null)
                return;
            estado.FonteId = fonte.Id;
            estado.FonteNome = fonte.Nome;
            estado.Conexao = fonte.Conexao;
            estado.Query = fonte.Query;
            estado.Campos = fonte.Campos.ToList();
        }

        private static bool AplicarCampoDataDaMensagem(CriacaoAgenteWhatsEstado estado, string mensagem)
        {
            if (estado.Campos.Count == 0) return false;
            var normalizada = NormalizarTexto(mensagem);
            // The message must state a date intent, such as "campo de data" or "usar X como data".
            // Otherwise the method returns false without choosing any field.
            bool indicaData = Regex.IsMatch(normalizada, @"\b(campo\s+(de\s+)?data|data\s+(da\s+)?consulta|usar.+como\s+(campo\s+de\s+)?data|considerar.+data)\b");
            if (!indicaData)
                return false;

            // Longer normalized names are tried first, so a message naming "data emissao" picks
            // that field rather than a shorter "data" field contained in it. A name must appear as
            // whole words, bounded by spaces or the ends of the message.
            var campo = estado.Campos
                .OrderByDescending(x => NormalizarTexto(x).Length)
                .FirstOrDefault(x =>
                {
                    var nome = NormalizarTexto(x);
                    return nome.Length > 0 && Regex.IsMatch(normalizada, @"(^|\s)" + Regex.Escape(nome) + @"(\s|$)");
                });

            // When the message names no field, the fallbacks are a field called exactly data or
            // date, and then any field whose name contains a date-like word.
            if (campo == null)
                campo = estado.Campos.FirstOrDefault(x => Regex.IsMatch(NormalizarTexto(x), @"^(data|date)$"));
            if (campo == null)
                campo = estado.Campos.FirstOrDefault(x => Regex.IsMatch(NormalizarTexto(x), @"data|date|emissao|movimento|competencia|periodo"));
            if (string.IsNullOrWhiteSpace(campo))
                return false;

            estado.CampoData = campo;
            // A field chosen as the date is removed as the grouping field, so the same column does
            // not serve both roles.
            if (estado.CampoGrupo.Equals(campo, StringComparison.OrdinalIgnoreCase))
                estado.CampoGrupo = "";
            return true;
        }

        /// <summary>
        /// Leading and trailing '#', '@' and spaces are stripped first. An exact case-insensitive
        /// name match is preferred, and only then the comparison by NomeLogico. A blank reference
        /// returns null.
        /// </summary>
        private static string EncontrarCampoCompativel(IEnumerable<string> campos, string referencia)
        {
            var limpa = (referencia ?? "").Trim().Trim('#', '@', ' ');
            if (string.IsNullOrWhiteSpace(limpa)) return null;
            var encontrado = campos.FirstOrDefault(c => c.Equals(limpa, StringComparison.OrdinalIgnoreCase));
            if (encontrado != null) return encontrado;
            var procurado = NomeLogico(limpa);
            return campos.FirstOrDefault(c => NomeLogico(c) == procurado);
        }

        /// <summary>
        /// Checks, in order: the skip words or the number one past the list, then a 1-based index,
        /// an exact field name and a friendly label. It returns "" for a skip and null when nothing
        /// matches, so callers can tell the two apart.
        /// </summary>
        private static string ObterCampoEscolhido(string resposta, List<string> campos, bool permitirPular, Dictionary<string, string> amigaveis = null)
        {
            // Count + 1 matches the extra "do not use" line that prompts such as
            // MontarPerguntaComparacao add after the numbered fields. With five fields, "6" means
            // skip.
            if (permitirPular && (resposta.Equals("pular", StringComparison.OrdinalIgnoreCase)
                || resposta.Equals("não", StringComparison.OrdinalIgnoreCase)
                || resposta == (campos.Count + 1).ToString()))
                return "";

            int indice;
            // Zero, negative or out-of-range numbers fall through to the name checks, which fail
            // unless a field is named that way.
            if (int.TryParse(resposta, out indice) && indice > 0 && indice <= campos.Count)
                return campos[indice - 1];

            var campo = campos.FirstOrDefault(x => x.Equals(resposta, StringComparison.OrdinalIgnoreCase));
            if (campo != null) return campo;
            if (amigaveis == null || amigaveis.Count == 0) return null;

            foreach (var item in campos)
            {
                var rotulo = ObterAmigavelCampo(amigaveis, item);
                if (!string.IsNullOrWhiteSpace(rotulo) && rotulo.Equals(resposta, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }

        private static string MontarPerguntaOperacao(string titulo)
        {
            // The numbers 1 to 7 match the numeric cases in ObterOperacao.
            return titulo + "\n\n1. Somar\n2. Média\n3. Máximo\n4. Mínimo\n5. Contar registros\n6. Contar valores distintos\n7. Último valor";
        }

        private static string MontarPerguntaGranularidade()
        {
            // The numbers 1 to 7 match the numeric cases in ObterGranularidade.
            return "Como deseja considerar o campo de data?\n\n1. Somente filtrar o período e totalizar tudo\n2. Data exata / dia\n3. Ano e mês\n4. Ano\n5. Trimestre\n6. Semana\n7. Hora";
        }

        /// <summary>
        /// The reply is normalized first, so "Mês" becomes "mes" and "ano/mês" becomes "ano mes".
        /// Option 1 returns "" (filter the period only, no date grouping), while an unrecognized
        /// reply returns null.
        /// </summary>
        private static string ObterGranularidade(string resposta)
        {
            switch (NormalizarTexto(resposta))
            {
                case "total": case "sem agrupamento": case "somente filtrar": case "1": return "";
                case "dia": case "data": case "data exata": case "2": return "day";
                case "mes": case "ano mes": case "3": return "month";
                case "ano": case "4": return "year";
                case "trimestre": case "5": return "quarter";
                case "semana": case "6": return "week";
                case "hora": case "7": return "hour";
                default: return null;
            }
        }

        private static string ObterOperacao(string resposta)
        {
            // This reply is only trimmed and lowercased, not normalized, so accented and
            // unaccented spellings are listed as separate cases. Extra inner spaces in "contar
            // distintos" are not matched.
            switch ((resposta ?? "").Trim().ToLowerInvariant())
            {
                case "somar": case "soma": case "sum": case "1": return "sum";
                case "media": case "média": case "avg": case "2": return "avg";
                case "max": case "máximo": case "maximo": case "3": return "max";
                case "min": case "mínimo": case "minimo": case "4": return "min";
                case "count": case "contar": case "5": return "count";
                case "distintos": case "contar distintos": case "distinct": case "6": return "count_distinct";
                case "last": case "ultimo": case "último": case "7": return "last";
                default: return null;
            }
        }

        /// <summary>
        /// Unlike MontarConfirmacaoInferencia, this summary shows the raw operation codes, such as
        /// "avg", rather than their display names.
        /// </summary>
        private static string MontarResumoCriacao(CriacaoAgenteWhatsEstado estado)
        {
            return "🧭 *Configuração entendida*\n\n" +
                "Objetivo: " + estado.Objetivo + "\n" +
                "Fonte: " + estado.FonteNome + "\n" +
                "Campo principal: " + RotuloCampo(estado.CamposAmigaveis, estado.CampoValor) + " (" + estado.OperacaoPrincipal + ")\n" +
                "Data/período: " + (string.IsNullOrWhiteSpace(estado.CampoData) ? "não utilizado" : RotuloCampo(estado.CamposAmigaveis, estado.CampoData)) + "\n" +
                "Comparação: " + (string.IsNullOrWhiteSpace(estado.CampoMeta) ? "não utilizada" : RotuloCampo(estado.CamposAmigaveis, estado.CampoMeta) + " (" + estado.OperacaoComparacao + ")") + "\n" +
                "Agrupamento: " + (string.IsNullOrWhiteSpace(estado.CampoGrupo) ? "nenhum" : RotuloCampo(estado.CamposAmigaveis, estado.CampoGrupo)) + "\n" +
                "Condições: " + (string.IsNullOrWhiteSpace(estado.Condicoes) ? "nenhuma" : estado.Condicoes) + "\n\n" +
                "O que deseja fazer?\n1. Manter somente no histórico\n2. Transformar em agente reutilizável";
        }

        private static bool ObjetivoIndicaComparacao(CriacaoAgenteWhatsEstado estado)
        {
            // Searches the objective, the suggested message and the suggested operator together
            // after normalization. Prefix patterns such as meta\w* match "metas" and "metaanual",
            // and "orcado" matches only because accents were removed.
            var texto = NormalizarTexto(estado.Objetivo + " " + estado.MensagemSugerida + " " + estado.OperadorSugerido);
            return System.Text.RegularExpressions.Regex.IsMatch(
                texto,
                @"\b(compar\w*|versus|vs|meta\w*|referencia\w*|limite\w*|orcad\w*|orcamento\w*|previst\w*|abaixo|acima|maior|menor)\b");
        }

        private static string MontarPerguntaComparacao(CriacaoAgenteWhatsEstado estado)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Qual é a *referência de comparação* para este cálculo?");
            sb.AppendLine("Escolha um campo abaixo ou informe diretamente um valor numérico.");
            sb.AppendLine();
            // Fields are listed from 1 and the skip option is placed at Count + 1, matching what
            // ObterCampoEscolhido accepts.
            for (int i = 0; i < estado.Campos.Count; i++)
                sb.AppendLine((i + 1) + ". " + RotuloCampo(estado.CamposAmigaveis, estado.Campos[i]));
            sb.AppendLine((estado.Campos.Count + 1) + ". Não utilizar comparação");
            sb.AppendLine();
            sb.AppendLine("Exemplos: _MetaMensal_, _150000_ ou *pular*.");
            return sb.ToString().Trim();
        }

        private static bool TentarObterMetaManual(string resposta, out decimal valor)
        {
            valor = 0;
            var texto = (resposta ?? "").Trim();
            // The pt-BR parse is tried unless the dot can only be a decimal point, and the
            // invariant parse comes next. "150.000" is read by pt-BR as 150000, "1.234,56" as
            // 1234.56, and "150000.50" skips pt-BR and is read by the invariant culture as
            // 150000.50.
            if ((!UsaPontoDecimal(texto) && decimal.TryParse(texto, NumberStyles.Any, CultureInfo.GetCultureInfo("pt-BR"), out valor))
                || decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out valor))
                return true;

            // Aceita respostas como "Meta 150000", "R$ 150.000" ou "150000 reais",
            // extraindo o número e descartando as palavras auxiliares.
            var match = Regex.Match(texto, @"[-+]?\d[\d\.\s]*(?:,\d+)?");
            // Only the first number-like run is used. For "150000 reais" the match is "150000 "
            // and the trailing space is removed before parsing.
            if (!match.Success) return false;
            var somenteNumero = match.Value.Replace(" ", "");
            return (!UsaPontoDecimal(somenteNumero) && decimal.TryParse(somenteNumero, NumberStyles.Any, CultureInfo.GetCultureInfo("pt-BR"), out valor))
                || decimal.TryParse(somenteNumero, NumberStyles.Any, CultureInfo.InvariantCulture, out valor);
        }

        /// <summary>
        /// True when there is no comma and some dot is not followed by exactly three digits, so
        /// the dot can only be a decimal point, as in "150000.50".
        /// </summary>
        private static bool UsaPontoDecimal(string texto)
        {
            // The lookahead rejects a dot followed by exactly three digits, so "1.2345" counts as
            // a decimal point (four digits) and "1.234" does not.
            return !texto.Contains(",") && Regex.IsMatch(texto, @"\.(?!\d{3}(?!\d))");
        }

        private static string MontarPerguntaCondicoes(CriacaoAgenteWhatsEstado estado)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Além do cálculo e da comparação definidos, deseja aplicar *filtros adicionais*?");
            sb.AppendLine();
            sb.AppendLine("Escreva normalmente, por exemplo:");
            sb.AppendLine("• _ignorar vendas canceladas_");
            sb.AppendLine("• _somente filial Sul_");
            sb.AppendLine("• _vendedor igual a Maria_" );

            // Suggestions leave out the value, date and target fields and keep names that contain
            // typical category words, such as status, branch or customer, up to six of them.
            var sugestoes = estado.Campos
                .Where(c => !c.Equals(estado.CampoValor, StringComparison.OrdinalIgnoreCase)
                    && !c.Equals(estado.CampoData, StringComparison.OrdinalIgnoreCase)
                    && !c.Equals(estado.CampoMeta, StringComparison.OrdinalIgnoreCase))
                .Where(c => Regex.IsMatch(NormalizarTexto(c), @"status|situacao|filial|empresa|cliente|vendedor|produto|categoria|grupo|estado|tipo"))
                .Take(6)
                .ToList();
            if (sugestoes.Count > 0)
                sb.AppendLine("Campos que podem ajudar: _" + string.Join("_, _", sugestoes.Select(campo => RotuloCampo(estado.CamposAmigaveis, campo))) + "_.");
            sb.AppendLine();
            sb.AppendLine("Se não precisar, responda *pular*, *nenhum* ou *sem filtro*.");
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Each call adds a new row holding the whole state as JSON, with a local timestamp in
        /// millisecond-precision text. Earlier rows are never replaced.
        /// </summary>
        private void SalvarHistoricoPergunta(string whatsapp, CriacaoAgenteWhatsEstado estado)
        {
            GarantirTabelaHistoricoPerguntas();
            using (var conn = new SQLiteConnection(fconexaoalertas()))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
            INSERT INTO HistoricoPerguntasAgentes (Whatsapp, Dados, CriadoEm)
            VALUES (@whatsapp, @dados, @criadoEm);";
                    cmd.Parameters.AddWithValue("@whatsapp", NormalizarIdentidadeMensageria(whatsapp));
                    cmd.Parameters.AddWithValue("@dados", JsonConvert.SerializeObject(estado));
                    cmd.Parameters.AddWithValue("@criadoEm", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Uses the same key prefix and normalized identity that ObterContextoPergunta reads.
        /// Single quotes in the JSON are doubled before it is passed to set_sqlite.
        /// </summary>
        private void SalvarContextoPergunta(string whatsapp, CriacaoAgenteWhatsEstado estado)
        {
            set_sqlite("agente_contexto_pergunta_" + NormalizarIdentidadeMensageria(whatsapp), JsonConvert.SerializeObject(estado).Replace("'", "''"), "", "");
        }

        private void LimparContextoPergunta(string whatsapp)
        {
            set_sqlite("agente_contexto_pergunta_" + NormalizarIdentidadeMensageria(whatsapp), "", "", "");
        }

        /// <summary>
        /// Reads the first stored row for the contact's key, which is escaped with Sql. A missing
        /// row, blank data or JSON that fails to deserialize all return null, so callers see no
        /// saved context.
        /// </summary>
        private CriacaoAgenteWhatsEstado ObterContextoPergunta(string whatsapp)
        {
            var tabela = ExecutaSQLDataTable("SELECT dados FROM whatsapp WHERE chave='" + Sql("agente_contexto_pergunta_" + NormalizarIdentidadeMensageria(whatsapp)) + "' LIMIT 1",
                fconexaowhats(), "sqlite", "", "", 0, null, "", false);
            string json = tabela != null && tabela.Rows.Count > 0 ? Convert.ToString(tabela.Rows[0][0]) ?? "" : "";
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JsonConvert.DeserializeObject<CriacaoAgenteWhatsEstado>(json); }
            catch { return null; }
        }
    }
}
