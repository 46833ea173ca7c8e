using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace TelleNo.Architecture.Web.Controllers
{
    // The bot of the WhatsApp channel: who is writing, which flow the number is in (checklist or
    // agents), the stored conversation and the reply sent back through the company's API.
    public partial class envioWhats : BaseController
    {
        /// <summary>
        /// Answers one message of a number. A given <paramref name="resposta"/> is sent as it is;
        /// otherwise the reply comes from the flow the number is in. The message and the reply are
        /// stored in whatsapp.db, and the reply goes out through enviawhats. Returns "" when sent
        /// (or when there is nothing to send), else the sending error.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.NonAction]
        public async Task<string> bot(string telefone, string mensagemrecebida, string mensagemkit = "", bool fpadrao = false, string resposta = "",
            string instancia = "", string url_bi = "", string url_whatsapp = "", string telefoner = "", string instancianome = "",
            string nomeempresa = "", bool ia = false, int sitt = 0, string sconexao = "", string throidv4 = "",
            string throido = null, int? connid = null, int sflagIA = -1, int codigoUsuarioWhats = 0, string messageIdEntrada = null)
        {
            var numero = Regex.Replace(string.IsNullOrWhiteSpace(telefone) ? telefoner ?? "" : telefone, "@.*$", "");
            if (string.IsNullOrWhiteSpace(numero)) return "Telefone não informado.";

            var texto = resposta;
            if (string.IsNullOrWhiteSpace(texto))
            {
                var mensagem = string.IsNullOrWhiteSpace(mensagemkit) ? mensagemrecebida ?? "" : mensagemkit;
                texto = await ResponderMensagemWhatsAsync(numero, mensagem, nomeempresa);
            }

            RegistrarMensagemWhats(numero, nomeempresa, mensagemrecebida ?? "", texto ?? "", messageIdEntrada);
            if (string.IsNullOrWhiteSpace(texto)) return "";

            var erro = await enviawhats(numero, texto, url_whatsapp, false, instancia, "", "", nomeempresa);
            if (!string.IsNullOrEmpty(erro))
                grava_log_whats("Erro ao responder pelo WhatsApp", erro, numero, "", nomeempresa);
            return erro;
        }

        /// <summary>
        /// The hook of an outside chatbot (grp "P" and legacy campaigns) hands a conversation's
        /// message to the bot; the reply goes to the same number through url_whatsapp.
        /// </summary>
        public static async Task<string> bot(string telefone, string mensagemrecebida, string caminho, bool fpadrao, string fpadrao1,
            string instancia, string url_bi, string url_whatsapp, string telefoner, string instancianome, string nomeempresa,
            bool ia, int sitt, string sconexao, string throidv4, int throido, int sflagIA, int codigoUsuarioWhats,
            string instancianome2, JsonElement? imgs, string uuid_conversa, params object[] rastreio)
        {
            var envio = new envioWhats();
            envio.grava_log_whats("Bot (hook) " + (uuid_conversa ?? ""), "instancia " + instancia + " rastreio " + string.Join("|", rastreio ?? Array.Empty<object>()), telefone, "", nomeempresa);
            return await envio.bot(telefone, string.IsNullOrWhiteSpace(mensagemrecebida) ? instancianome2 : mensagemrecebida, "", fpadrao, "",
                instancia, url_bi, url_whatsapp, telefoner, instancianome, nomeempresa, ia, sitt, sconexao, throidv4,
                throido.ToString(), int.TryParse(sconexao, out var c) ? c : null, sflagIA, codigoUsuarioWhats);
        }

        /// <summary>
        /// A number unknown to the company gets no answer. A number that picked a checklist project
        /// ("__mychecklist__:module") talks to MyCheckList until it says fim/sair; any other message
        /// goes to the agents (menu, questions, creation and history).
        /// </summary>
        private async Task<string> ResponderMensagemWhatsAsync(string numero, string mensagem, string empresa)
        {
            var login = LoginPorWhatsapp(empresa, numero);
            if (string.IsNullOrEmpty(login))
            {
                grava_log_whats("Número não cadastrado na empresa", numero, empresa, "", empresa);
                return "";
            }

            var texto = (mensagem ?? "").Trim();
            var projeto = get_sqlite("projeto_escolhido_" + numero);
            if (texto.StartsWith(MyCheckListWhatsService.Prefix, StringComparison.OrdinalIgnoreCase))
            {
                projeto = texto;
                set_sqlite("projeto_escolhido_" + numero, projeto, "", "");
                texto = "menu";
            }
            if (projeto.StartsWith(MyCheckListWhatsService.Prefix, StringComparison.OrdinalIgnoreCase))
            {
                if (!Regex.IsMatch(texto, "^(fim|sair)$", RegexOptions.IgnoreCase))
                    return MyCheckListWhatsService.Process(fmychecklistpath(), empresa, projeto.Substring(MyCheckListWhatsService.Prefix.Length), login, texto);
                set_sqlite("projeto_escolhido_" + numero, "", "", "");
                texto = "";
            }

            GarantirColunaPerfisAlertas();
            var agentes = new EnvioWhatsAgentes { ControllerContext = ControllerContext };
            var resposta = await agentes.ProcessarAsync(texto, numero, login, empresa);
            // The agents hand the main menu back to the bot by its code.
            return (resposta ?? "").Replace(EnvioWhatsAgentes.CodigoRetornarMenuPrincipal, MontarMenuPrincipalWhats(agentes, numero, empresa, login));
        }

        /// <summary>
        /// The main menu: the agents the login may run, numbered as the agents read a number, and
        /// the commands the login's sources allow.
        /// </summary>
        private static string MontarMenuPrincipalWhats(EnvioWhatsAgentes agentes, string numero, string empresa, string login)
        {
            var sb = new StringBuilder("🤖 *Menu principal*\n\n");
            var atalhos = agentes.ListarAtalhosMenu(empresa, login, int.MaxValue);
            if (atalhos.Count == 0) sb.AppendLine("Nenhum agente disponível para você ainda.");
            for (int i = 0; i < atalhos.Count; i++) sb.AppendLine((i + 1) + ". " + atalhos[i].Nome);
            sb.AppendLine();
            if (agentes.PodeFazerPerguntaLivre(empresa, login)) sb.AppendLine("Digite *perguntar* para fazer uma pergunta livre.");
            if (agentes.PodeCriarAgente(empresa, login)) sb.AppendLine("Digite *criar* para criar um agente.");
            if (agentes.PossuiHistorico(numero)) sb.AppendLine("Digite *historico* para ver as consultas salvas.");
            return sb.ToString().Trim();
        }

        /// <summary>The login of the company's single user whose WhatsApp number matches.</summary>
        private string LoginPorWhatsapp(string empresa, string numero)
        {
            var variantes = VariantesNumeroBrasil(numero);
            if (string.IsNullOrEmpty(empresa) || variantes.Count == 0) return "";
            using var c = new SqliteConnection(fconexaou());
            c.Open();
            using var cmd = c.CreateCommand();
            var nomes = variantes.Select((v, i) => "@v" + i).ToList();
            cmd.CommandText = "SELECT usuario, whatsapp FROM usuarios WHERE empresa=@e AND (inativo IS NULL OR lower(inativo)<>'true')";
            cmd.Parameters.AddWithValue("@e", empresa);
            var logins = new List<string>();
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    var digitos = Regex.Replace(r.IsDBNull(1) ? "" : r.GetString(1), "[^0-9]", "");
                    if (digitos != "" && variantes.Contains(digitos)) logins.Add(r.GetString(0));
                }
            return logins.Count == 1 ? logins[0] : "";
        }

        private SqliteConnection AbrirBaseWhats()
        {
            var c = new SqliteConnection(fconexaowhats());
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS whatsapp_contatos(telefone TEXT PRIMARY KEY, nome TEXT, atualizado TEXT);
CREATE TABLE IF NOT EXISTS whatsapp_mensagens(id INTEGER PRIMARY KEY AUTOINCREMENT, telefone TEXT, empresa TEXT, recebida TEXT, resposta TEXT, messageid TEXT, data TEXT);
CREATE TABLE IF NOT EXISTS codInstanciasWhats(id INTEGER PRIMARY KEY AUTOINCREMENT, instancia TEXT, telefone TEXT, cliente_id INTEGER DEFAULT 0, throido INTEGER DEFAULT 0, connid INTEGER DEFAULT 0, flagIA INTEGER DEFAULT 1);";
            cmd.ExecuteNonQuery();
            return c;
        }

        private void RegistrarMensagemWhats(string telefone, string empresa, string recebida, string resposta, string messageId)
        {
            try
            {
                using var c = AbrirBaseWhats();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "INSERT INTO whatsapp_mensagens(telefone, empresa, recebida, resposta, messageid, data) VALUES(@t,@e,@r,@s,@m,@d)";
                cmd.Parameters.AddWithValue("@t", telefone);
                cmd.Parameters.AddWithValue("@e", empresa ?? "");
                cmd.Parameters.AddWithValue("@r", recebida);
                cmd.Parameters.AddWithValue("@s", resposta);
                cmd.Parameters.AddWithValue("@m", (object)messageId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@d", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                grava_log_whats("Erro ao gravar mensagem WhatsApp", ex.Message, telefone, "", empresa);
            }
        }

        /// <summary>Keeps the sender's number and WhatsApp name.</summary>
        private Task VerificarTelefoneNoBanco(string telefone, string nome)
        {
            using var c = AbrirBaseWhats();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "INSERT INTO whatsapp_contatos(telefone, nome, atualizado) VALUES(@t,@n,@d) ON CONFLICT(telefone) DO UPDATE SET nome=excluded.nome, atualizado=excluded.atualizado";
            cmd.Parameters.AddWithValue("@t", telefone ?? "");
            cmd.Parameters.AddWithValue("@n", nome ?? "");
            cmd.Parameters.AddWithValue("@d", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.ExecuteNonQuery();
            return Task.CompletedTask;
        }

        private DataRow LinhaInstanciaWhats(string condicao, params (string, object)[] args)
        {
            using var c = AbrirBaseWhats();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT id, instancia, telefone, cliente_id, throido, connid, flagIA FROM codInstanciasWhats WHERE " + condicao + " ORDER BY id DESC LIMIT 1";
            foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v ?? "");
            var t = new DataTable();
            using (var r = cmd.ExecuteReader()) t.Load(r);
            return t.Rows.Count > 0 ? t.Rows[0] : null;
        }

        /// <summary>The instance (throido), connection and AI flag registered for the number.</summary>
        private (string throido, int? connid, int flagIA)? BuscarConexaoWhatsappNoBanco(string telefone, string telefoneNormalizado)
        {
            var l = LinhaInstanciaWhats("telefone IN (@t, @n)", ("@t", telefone), ("@n", telefoneNormalizado));
            return l == null ? null : (Convert.ToString(l["throido"]), Convert.ToInt32(l["connid"]), Convert.ToInt32(l["flagIA"]));
        }

        /// <summary>The codInstanciasWhats record of (instancia, telefone, cliente_id).</summary>
        private int? BuscarIdRecPorInstanciaTelefone(string instancia, string telefone, int clienteId, string telefoneRecebido = null)
        {
            var l = LinhaInstanciaWhats("instancia=@i AND telefone IN (@t, @r) AND cliente_id=@c", ("@i", instancia), ("@t", telefone), ("@r", telefoneRecebido ?? telefone), ("@c", clienteId));
            return l == null ? null : Convert.ToInt32(l["id"]);
        }

        private (int throido, int connid, int flagIA)? BuscarConexaoPorRec(int idRec)
        {
            var l = LinhaInstanciaWhats("id=@id", ("@id", idRec));
            return l == null ? null : (Convert.ToInt32(l["throido"]), Convert.ToInt32(l["connid"]), Convert.ToInt32(l["flagIA"]));
        }

        private int? BuscarConexaoIdPorTelefone(string telefone) => BuscarConexaoWhatsappNoBanco(telefone, Regex.Replace(telefone ?? "", @"\D", ""))?.connid;

        private string BuscarIdInstanciaPorTelefone(string telefone) => BuscarConexaoWhatsappNoBanco(telefone, Regex.Replace(telefone ?? "", @"\D", ""))?.throido ?? "";

        /// <summary>A short trace id of a hook call (first 12 hex digits of its SHA-256).</summary>
        private static string IdRastreio(string valor) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(valor ?? "")))[..12];

        /// <summary>
        /// Starts the number's conversation over: the checklist card retries and pending choice,
        /// the chosen project and the agents' pending flows.
        /// </summary>
        private void ResetarEstadoBot(string telefone, string lempresa)
        {
            foreach (var chave in new[] { "mychecklist_retry_count_", "mychecklist_escolhaPendente_", "projeto_escolhido_", "projeto_escolhidoaba_", "projeto_escolhidoAux_" })
                set_sqlite(chave + telefone, "", "", "");
            new EnvioWhatsAgentes { ControllerContext = ControllerContext }.LimparFluxosPendentes(telefone);
            grava_log_whats("Estado do bot reiniciado", telefone, "", "", lempresa);
        }

        /// <summary>Marks the number's AI answers as paused (the time is kept beside the flag).</summary>
        private Task PausarIALeadEspecifico(string telefone)
        {
            set_sqlite("ia_pausada_" + telefone, "1", "", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Kits come as a JSON array of objects in the text ([{"nome":..,"quantidade":..}, ...]);
        /// they are returned in order and listed one per line. Without kits the result is "".
        /// </summary>
        private static string ExtrairKitsMensagem(string mensagem, out List<JsonElement> kits)
        {
            kits = new List<JsonElement>();
            var m = Regex.Match(mensagem ?? "", @"\[\s*\{.*\}\s*\]", RegexOptions.Singleline);
            if (!m.Success) return "";
            try
            {
                using var doc = JsonDocument.Parse(m.Value);
                kits = doc.RootElement.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).Select(e => e.Clone()).ToList();
            }
            catch (JsonException) { return ""; }
            return string.Join("\n", kits.Select(k =>
                (k.TryGetProperty("quantidade", out var q) ? q.ToString() + " x " : "") +
                (k.TryGetProperty("nome", out var n) ? n.ToString() : k.GetRawText())));
        }

        /// <summary>
        /// Keeps the checklist card state of a number: a "__mychecklist*" choice becomes the pending
        /// choice and clears the retries; any other text while a choice is pending counts a retry.
        /// </summary>
        private Task trata_estados(string mensagem, string telefone)
        {
            var texto = (mensagem ?? "").Trim();
            if (texto.StartsWith("__mychecklist", StringComparison.OrdinalIgnoreCase))
            {
                set_sqlite("mychecklist_escolhaPendente_" + telefone, texto, "", "");
                set_sqlite("mychecklist_retry_count_" + telefone, "0", "", "");
            }
            else if (!string.IsNullOrEmpty(get_sqlite("mychecklist_escolhaPendente_" + telefone)))
            {
                int.TryParse(get_sqlite("mychecklist_retry_count_" + telefone), out var tentativas);
                set_sqlite("mychecklist_retry_count_" + telefone, (tentativas + 1).ToString(), "", "");
            }
            return Task.CompletedTask;
        }

        private readonly record struct DadosMensagemChecklist(string modulo, string nomes_exibicao);

        /// <summary>"__mychecklist__:module|name 1;name 2" → the module and the cards' display names.</summary>
        private static DadosMensagemChecklist ExtrairDadosMensagemChecklist(string mensagem)
        {
            var texto = (mensagem ?? "").Trim();
            if (!texto.StartsWith(MyCheckListWhatsService.Prefix, StringComparison.OrdinalIgnoreCase)) return default;
            var resto = texto.Substring(MyCheckListWhatsService.Prefix.Length);
            var barra = resto.IndexOf('|');
            return barra < 0 ? new DadosMensagemChecklist(resto, "") : new DadosMensagemChecklist(resto[..barra], resto[(barra + 1)..]);
        }

        private static List<string> ExtrairListaCards(string nomesExibicao) =>
            (nomesExibicao ?? "").Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x != "").ToList();

        /// <summary>
        /// The webhooks hand a message over as numero/mensagem (query or body), audio as base64
        /// (mimetype ptt) and a checklist photo as a saved file; this gives it the phone/text form
        /// that Index reads.
        /// </summary>
        private static JsonElement PayloadDaQueryWhats(JsonElement corpo, string numero, string mensagem)
        {
            var novo = new Dictionary<string, object> { ["phone"] = numero };
            var texto = mensagem ?? "";
            if (corpo.ValueKind == JsonValueKind.Object)
            {
                if (corpo.TryGetProperty("mimetype", out var mt) && mt.GetString() == "ptt" &&
                    corpo.TryGetProperty("data", out var d) && d.TryGetProperty("base64", out var b64))
                    novo["audio"] = new Dictionary<string, object> { ["audioUrl"] = "data:audio/ogg;base64," + b64.GetString() };
                if (corpo.TryGetProperty("tipo", out var tp) && tp.GetString() == "image" &&
                    corpo.TryGetProperty("arquivo", out var arq) && arq.TryGetProperty("caminho", out var cam))
                    texto = MyCheckListWhatsService.ImagePrefix + cam.GetString();
            }
            novo["text"] = new Dictionary<string, object> { ["message"] = texto };
            return JsonSerializer.SerializeToElement(novo);
        }
    }

    /// <summary>Shared settings of the FenraVel chatbot.</summary>
    public static class ComumFenraVel
    {
        /// <summary>The BI's blank page that the chatbot opens (config key url_blank_bi_chatbot).</summary>
        public static string obtenha_url_blank_bi_chatbot(string lempresa)
        {
            var bc = new BaseController();
            return bc.snull(bc.cread(bc.mpathr() + "\\config.ini", "url_blank_bi_chatbot", "", 0), "");
        }
    }

    /// <summary>Connection strings of the program's databases.</summary>
    public static class CacheDbConnection
    {
        /// <summary>The companies' database, where the company's record (and its WhatsApp settings) lives.</summary>
        public static string obtenhaConstrBancos(string lempresa) => new BaseController().fconexaoemp();
    }

    /// <summary>The current company database.</summary>
    public static class cempresa
    {
        public static string nomedabase => "Empresas.db";
    }
}
