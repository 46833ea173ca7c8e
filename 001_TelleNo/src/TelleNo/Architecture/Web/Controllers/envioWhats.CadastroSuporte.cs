/*
 * Handles WhatsApp support conversations, first checking whether the sender is an authorized
 * technical client. Unauthorized senders go through a guided sign-up state machine whose rows live
 * in the SQLite table whatsapp_suporte_cadastro, keyed by empresa and telefone. Authorized senders
 * get a numbered menu, and the branch they are in is kept under the key "suporte_fluxo_" +
 * telefone through get_sqlite/set_sqlite, so each new message is routed by what the previous one
 * chose. Every handler builds reply text and returns whatever EnviarMensagemSuporteWhatsAsync
 * returns; callers treat a non-blank string as a send error. A media upload helper, a certificate
 * callback and a name fallback are also included.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using DevExpress.Xpo.DB;
using DevExpress.Xpo;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Data.SQLite;
using Docnet.Core;
using Docnet.Core.Models;
using ExcelDataReader;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using System.Linq;


namespace TelleNo.Architecture.Web.Controllers 
{
public partial class envioWhats : BaseController
{
    // ── Cadastro guiado para WhatsApp não identificado ───────────────────
    private void LimparCadastroSuporteWhats(string empresa, string telefone)
    {
        // Each call opens its own connection from fconexaowhats(); nothing is shared between
        // calls.
        using (var conn = new SQLiteConnection(fconexaowhats()))
        {
            conn.Open();
            // Runs on the freshly opened connection before the DELETE is issued.
            GarantirEstruturasSuporteWhats(conn);

            using (var cmd = conn.CreateCommand())
            {
                // Deleting the row resets the sign-up: the next message finds no record, so
                // ProcessarCadastroSuporteWhatsAsync starts again at the "confirmacao" step. It
                // removes the row whatever its status, including a pending request.
                cmd.CommandText = @"
DELETE FROM whatsapp_suporte_cadastro
WHERE empresa = @empresa AND telefone = @telefone";
                cmd.Parameters.AddWithValue("@empresa", empresa);
                cmd.Parameters.AddWithValue("@telefone", telefone);
                cmd.ExecuteNonQuery();
            }
        }
    }

    private string MontarConviteCadastroSuporte(string empresa, string telefone)
    {
        // The portal greeting is preferred; the hour-based greeting below is used only when it
        // comes back blank.
        var saudacao = ObterSaudacaoPortalDoDia(empresa, telefone);
        if (string.IsNullOrWhiteSpace(saudacao))
        {
            // Uses server local time, for example 11:59 gives "bom dia", 12:00 to 17:59 gives "boa
            // tarde", and from 18:00 it gives "boa noite".
            var periodo = DateTime.Now.Hour < 12 ? "bom dia" : DateTime.Now.Hour < 18 ? "boa tarde" : "boa noite";
            saudacao = "💡 *MyBI Portal | Suporte*\nOlá, " + periodo + "!\n\n";
        }

        // The text already contains "*FIM*", so ProcessarCadastroSuporteWhatsAsync does not append
        // a second exit hint to it.
        return saudacao +
            "Seja bem-vindo ao atendimento MyBI!\n\n" +
            "Não localizei este WhatsApp entre os clientes técnicos ativos.\n\n" +
            "Deseja solicitar acesso ao *Suporte com IA*?\n" +
            "1. Sim\n" +
            "2. Não\n\n" +
            "🚪 Digite *FIM* para encerrar.";
    }

    /// <summary>
    /// Forwards a completed sign-up to a responsible number. A send failure is only logged and
    /// never reaches the caller, so the client still gets the success reply.
    /// </summary>
    private async Task NotificarCadastroSuporteWhatsAsync(
        string telefone,
        string nome,
        string empresaInformada,
        string email,
        string empresa,
        string whatsAppApiUrlBase,
        string whatsappInstanciaKey,
        string tokenfree,
        string sessao)
    {
        // Reads the whatsappSuporteResponsavel entry from config.ini under mpathr(); a missing or
        // blank entry falls back to the fixed number below.
        var responsavel = snull(cread(mpathr() + "/config.ini", "whatsappSuporteResponsavel", "", 0), "");
        if (string.IsNullOrWhiteSpace(responsavel))
        {
            responsavel = "5500000000001";
        }

        var mensagem =
            "🆕 *Solicitação de cadastro para suporte*\n\n" +
            "Nome: " + nome + "\n" +
            "Empresa: " + empresaInformada + "\n" +
            "E-mail: " + email + "\n" +
            "WhatsApp: " + telefone + "\n\n" +
            "Cadastre e marque como Cliente Técnico em Contratos Recorrentes.";

        // Passes false where the support flow passes ispostman; the only caller already skips this
        // method when ispostman is true.
        var erroEnvio = await enviawhats(
            responsavel,
            mensagem,
            whatsAppApiUrlBase,
            false,
            whatsappInstanciaKey,
            tokenfree,
            sessao,
            empresa,
            "");

        // A non-blank return from enviawhats is treated as the error text and logged against the
        // responsible number.
        if (!string.IsNullOrWhiteSpace(erroEnvio))
        {
            grava_log_whats("Erro ao notificar solicitação de suporte", erroEnvio, responsavel, "", "");
        }
    }

    /// <summary>
    /// Works in two phases: menu option 3 calls it with an empty description to get the prompt, and
    /// while the flow key holds CodigoMenuAtendimentoUrgente the next message arrives here as the
    /// description.
    /// </summary>
    private async Task<string> ProcessarAtendimentoUrgenteAsync(
        string descricao,
        string telefone,
        string nomeSolicitante,
        string empresa,
        string whatsAppApiUrlBase,
        bool ispostman,
        string whatsappInstanciaKey,
        string tokenfree,
        string sessao)
    {
        // Trims, then removes control characters except tab, line feed and carriage return, so
        // multi-line descriptions keep their line breaks.
        var conteudo = System.Text.RegularExpressions.Regex.Replace((descricao ?? "").Trim(), @"[\x00-\x08\x0B\x0C\x0E-\x1F]", "");

        // An empty or fully stripped message only re-prompts. The flow key is left as is, so the
        // following message is still taken as the description.
        if (string.IsNullOrWhiteSpace(conteudo))
        {
            return await EnviarMensagemSuporteWhatsAsync(
                telefone,
                "🚨 *Atendimento urgente*\n\nDescreva brevemente o problema. Sua próxima mensagem será encaminhada ao atendimento humano.\n\n↩️ Digite *MENU* para retornar ou *FIM* para encerrar.",
                whatsAppApiUrlBase,
                ispostman,
                whatsappInstanciaKey,
                tokenfree,
                sessao,
                empresa);
        }

        // Checked after cleaning, so 1000 characters pass and 1001 are rejected. The flow stays
        // urgent, so the user can resend a shorter text.
        if (conteudo.Length > 1000)
        {
            return await EnviarMensagemSuporteWhatsAsync(
                telefone,
                "A descrição está muito longa. Resuma o problema em até 1.000 caracteres.\n\n↩️ Digite *MENU* para retornar ou *FIM* para encerrar.",
                whatsAppApiUrlBase,
                ispostman,
                whatsappInstanciaKey,
                tokenfree,
                sessao,
                empresa);
        }

        // A blank requester name is shown as "Não informado". The time is server local time in
        // dd/MM/yyyy HH:mm.
        var mensagemOperador =
            "🚨 *Atendimento urgente MyBI*\n\n" +
            "Solicitante: " + (string.IsNullOrWhiteSpace(nomeSolicitante) ? "Não informado" : nomeSolicitante.Trim()) + "\n" +
            "Empresa: " + empresa + "\n" +
            "WhatsApp: " + telefone + "\n" +
            "Horário: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + "\n\n" +
            "Descrição:\n" + conteudo;

        // With ispostman set, nothing goes to the operator, but the flow is still cleared and the
        // confirmation is still sent.
        if (!ispostman)
        {
            var errorEnvio = await enviawhats(
                "5500000000002",
                mensagemOperador,
                whatsAppApiUrlBase,
                false,
                whatsappInstanciaKey,
                tokenfree,
                sessao,
                empresa,
                "");

            // On a send failure it logs, replies with a fallback and returns before the flow key
            // is cleared, so the user's next message is again treated as an urgent description.
            if (!string.IsNullOrWhiteSpace(errorEnvio))
            {
                grava_log_whats("Erro atendimento urgente Whats", errorEnvio, "5500000000002", "", "");
                return await EnviarMensagemSuporteWhatsAsync(
                    telefone,
                    "Não consegui encaminhar o atendimento urgente agora. Use a opção *Abertura de Chamados* ou tente novamente.\n\n↩️ Digite *MENU* para retornar.",
                    whatsAppApiUrlBase,
                    false,
                    whatsappInstanciaKey,
                    tokenfree,
                    sessao,
                    empresa);
            }
        }

        // Clearing the flow key sends the next message back to normal menu handling.
        set_sqlite("suporte_fluxo_" + telefone, "", "", "");

        return await EnviarMensagemSuporteWhatsAsync(
            telefone,
            "✅ Sua solicitação urgente foi encaminhada ao atendimento humano.\n\n↩️ Digite *MENU* para retornar.",
            whatsAppApiUrlBase,
            ispostman,
            whatsappInstanciaKey,
            tokenfree,
            sessao,
            empresa);
    }

    /// <summary>
    /// Sign-up state machine. The steps run null → confirmacao → nome → empresa → email →
    /// concluido, and the last step sets status "pendente". Judging by its call sites,
    /// SalvarCadastroSuporteWhats takes etapa, nome, empresaInformada, status and email and
    /// rewrites them all, so each call carries earlier answers forward.
    /// </summary>
    private async Task<string> ProcessarCadastroSuporteWhatsAsync(
        string mensagem,
        string telefone,
        string empresa,
        string whatsAppApiUrlBase,
        bool ispostman,
        string whatsappInstanciaKey,
        string tokenfree,
        string sessao)
    {
        // Returns null when no row exists for this empresa and telefone.
        var cadastro = ObterCadastroSuporteWhats(empresa, telefone);
        string resposta;
        var conteudo = (mensagem ?? "").Trim();
        // The lowercase copy is used only to match commands; conteudo keeps the user's casing for
        // the stored name, company and e-mail.
        var comando = conteudo.ToLowerInvariant();
        bool aceitou;
        bool recusou;
        bool saudou;
        bool emailValido;
        string erroEnvioFinal;

        // FIM is honoured at every step, and even before a record exists, by deleting the row. It
        // returns without adding the FIM hint.
        if (comando == "fim" || comando == "fimm")
        {
            LimparCadastroSuporteWhats(empresa, telefone);
            erroEnvioFinal = await EnviarMensagemSuporteWhatsAsync(telefone, "Atendimento encerrado. Quando precisar, envie *OI* para começar novamente.", whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao, empresa);
            return erroEnvioFinal;
        }

        // On first contact a row is created at "confirmacao" and the invitation is sent whatever
        // the message said, so a first message of "1" only brings up the invitation.
        if (cadastro == null)
        {
            SalvarCadastroSuporteWhats(empresa, telefone, "confirmacao", "", "", "coletando", "");
            resposta = MontarConviteCadastroSuporte(empresa, telefone);
        }
        else if (cadastro.Status == "pendente" && string.IsNullOrWhiteSpace(cadastro.Email))
        {
            SalvarCadastroSuporteWhats(empresa, telefone, "email", cadastro.Nome, cadastro.EmpresaInformada, "coletando", "");
            resposta = "Para completar sua solicitação, qual é o seu *e-mail*?";
        }
        else if (cadastro.Status == "pendente")
        {
            resposta = "Sua solicitação de cadastro já foi recebida e está aguardando análise.";
        }
        else if (cadastro.Etapa == "confirmacao")
        {
            // Matching uses the lowercased text, so "SIM" and "Sim" also accept.
            aceitou = (comando == "1" || comando == "sim" || comando == "s" || comando == "quero" || comando == "desejo");
            if (aceitou)
            {
                SalvarCadastroSuporteWhats(empresa, telefone, "nome", "", "", "coletando", "");
                resposta = "Certo. Qual é o seu *nome completo*?";
            }
            else
            {
                recusou = (comando == "2" || comando == "não" || comando == "nao" || comando == "n");
                if (recusou)
                {
                    LimparCadastroSuporteWhats(empresa, telefone);
                    resposta = "Tudo bem. A solicitação não foi aberta. Quando precisar, envie *OI*.";
                }
                else
                {
                    // Greetings repeat the invitation without changing the step; any other text
                    // only gets the 1/2 hint.
                    saudou = (comando == "oi" || comando == "olá" || comando == "ola" || comando == "menu" || comando == "início" || comando == "inicio");
                    if (saudou)
                    {
                        resposta = MontarConviteCadastroSuporte(empresa, telefone);
                    }
                    else
                    {
                        resposta = "Responda *1* para Sim ou *2* para Não.";
                    }
                }
            }
        }
        else if (cadastro.Etapa == "nome")
        {
            // Uses the trimmed length: "Al" (2 characters) is rejected, and so are 121 characters.
            if (conteudo.Length < 3 || conteudo.Length > 120)
            {
                resposta = "Informe seu nome completo, entre 3 e 120 caracteres.";
            }
            else
            {
                // The company is stored blank here and is filled in at the next step.
                SalvarCadastroSuporteWhats(empresa, telefone, "empresa", conteudo, "", "coletando", "");
                resposta = "Obrigado, " + conteudo + ". Qual é o nome da sua *empresa*?";
            }
        }
        else if (cadastro.Etapa == "empresa")
        {
            if (conteudo.Length < 2 || conteudo.Length > 180)
            {
                resposta = "Informe o nome da empresa, entre 2 e 180 caracteres.";
            }
            else
            {
                // cadastro.Nome is passed again because the save rewrites every field.
                SalvarCadastroSuporteWhats(empresa, telefone, "email", cadastro.Nome, conteudo, "coletando", "");
                resposta = "Qual é o seu *e-mail*?";
            }
        }
        else if (cadastro.Etapa == "email")
        {
            emailValido = conteudo.Length <= 180 && System.Text.RegularExpressions.Regex.IsMatch(conteudo, @"^[^\s@]+@[^\s@]+\.[^\s@]+$");
            if (!emailValido)
            {
                resposta = "Informe um e-mail válido.";
            }
            else
            {
                // Saved as pending before the notification, so the request is recorded even if the
                // notification fails.
                SalvarCadastroSuporteWhats(empresa, telefone, "concluido", cadastro.Nome, cadastro.EmpresaInformada, "pendente", conteudo);

                // In ispostman mode the responsible number is not notified.
                if (!ispostman)
                {
                    await NotificarCadastroSuporteWhatsAsync(
                        telefone,
                        cadastro.Nome,
                        cadastro.EmpresaInformada,
                        conteudo,
                        empresa,
                        whatsAppApiUrlBase,
                        whatsappInstanciaKey,
                        tokenfree,
                        sessao);
                }

                resposta = "✅ Solicitação recebida. Vamos validar seus dados e cadastrar o acesso ao suporte.";
            }
        }
        else
        {
            // Any other Etapa value, such as "concluido" with a status other than "pendente",
            // restarts the sign-up at confirmation.
            SalvarCadastroSuporteWhats(empresa, telefone, "confirmacao", "", "", "coletando", "");
            resposta = MontarConviteCadastroSuporte(empresa, telefone);
        }

        // Ordinal check for the literal "*FIM*", so replies that already carry the hint, such as
        // the invitation, do not repeat it.
        if (!resposta.Contains("*FIM*", StringComparison.Ordinal))
        {
            resposta += "\n\n🚪 Digite *FIM* para encerrar.";
        }

        erroEnvioFinal = await EnviarMensagemSuporteWhatsAsync(telefone, resposta, whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao, empresa);
        return erroEnvioFinal;
    }

    private string MontarMenuSuporteMyBI(string empresa, string telefone, string nomeCliente)
    {
        // Uses the same greeting fallback as MontarConviteCadastroSuporte.
        var saudacao = ObterSaudacaoPortalDoDia(empresa, telefone);
        if (string.IsNullOrWhiteSpace(saudacao))
        {
            var periodo = DateTime.Now.Hour < 12 ? "bom dia" : DateTime.Now.Hour < 18 ? "boa tarde" : "boa noite";
            saudacao = "💡 *MyBI Portal | Suporte*\nOlá, " + periodo + "!\n\n";
        }
        if (!string.IsNullOrWhiteSpace(nomeCliente))
        {
            // Adds the client name line only when a non-blank name is given, trimmed.
            saudacao += "Cliente: *" + nomeCliente.Trim() + "*\n\n";
        }

        // Menu fixo (independente do contexto). Os atalhos 4-8 levam direto ao manual correspondente,
        // sem passar pela IA.
        var msg = saudacao +
            "Como podemos ajudar?\n\n" +
            "1. 💡 Suporte com IA\n" +
            "2. 🎫 Abertura de Chamados\n" +
            "3. 👤 Atendimento Humano\n\n" +
            "📚 *Manuais — veja direto:*\n" +
            "4. 🤖 Inteligência Artificial\n" +
            "5. 📱 Integração com WhatsApp\n" +
            "6. 🐧 Instalação MyBI Linux\n" +
            "7. 🪟 Instalação MyBI Windows\n" +
            "8. 📖 Outros itens\n";

        // 9 só aparece se o número é operador de chamado interno.
        if (get_sqlite("whatsapp_ticket_operador_" + telefone) == "1")
        {
            // Only the exact stored value "1" shows this option; the handler checks the same key
            // again before acting on "9".
            msg += "\n9. 🛠️ Abrir chamado interno\n";
        }

        msg += "\n🚪 Digite *FIM* para encerrar.";

        return msg;
    }

    /// <summary>
    /// Entry point for an incoming support message. The order is fixed: check database
    /// availability, then authorization, then the MENU reset, FIM, the flows already in progress,
    /// the menu numbers, an internal-ticket attempt, and finally the default menu.
    /// </summary>
    private async Task<string> ProcessarSuporteNumeroDesconhecidoAsync(
        string mensagem,
        string telefone,
        string empresa,
        string whatsAppApiUrlBase,
        bool ispostman,
        string whatsappInstanciaKey,
        string tokenfree,
        string sessao,
        JsonElement payload,
        string messageId)
    {
        // The result carries BaseDisponivel, Autorizado and Nome, which are the only fields read
        // here.
        var cliente = ValidarClienteTecnicoWhats(telefone);
        if (!cliente.BaseDisponivel)
        {
            // When the client base cannot be checked, neither the sign-up nor the menu runs.
            var erroIndisponivel = await EnviarMensagemSuporteWhatsAsync(telefone, "O cadastro de suporte está temporariamente indisponível. Tente novamente mais tarde.", whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao, empresa);
            return erroIndisponivel;
        }

        if (!cliente.Autorizado)
        {
            // Unauthorized senders never reach the menu below; their message goes straight to the
            // sign-up state machine.
            var erroPosterior = await ProcessarCadastroSuporteWhatsAsync(mensagem, telefone, empresa, whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao);
            return erroPosterior;
        }

        var chaveFluxo = "suporte_fluxo_" + telefone;
        var fluxoAtual = get_sqlite(chaveFluxo);
        // Trimmed but not lowercased; the numeric options compare exactly, while MENU and FIM are
        // compared ignoring case.
        var escolha = (mensagem ?? "").Trim();

        // ── Atalhos reservados para todo o fluxo de suporte MyBI ─────────────
        // MENU / voltar / v (a qualquer momento) → volta pro menu de suporte
        if (escolha.Equals("menu", StringComparison.OrdinalIgnoreCase) ||
            escolha.Equals("voltar", StringComparison.OrdinalIgnoreCase) ||
            escolha.Equals("v", StringComparison.OrdinalIgnoreCase))
        {
            set_sqlite(chaveFluxo, "", "", "");
            set_sqlite("suporte_ultima_pergunta_" + telefone, "", "", "");
            // Only the local copy is reset, so the same message keeps going. "menu" matches no
            // option, so it reaches the internal-ticket attempt and then, unless that handles it,
            // the default menu.
            fluxoAtual = "";
        }

        // FIM / fimm → encerra atendimento de suporte (sem deixar lixo no fluxo)
        if (escolha.Equals("fim", StringComparison.OrdinalIgnoreCase) ||
            escolha.Equals("fimm", StringComparison.OrdinalIgnoreCase))
        {
            // Clears the flow and last-question keys only; it does not touch the sign-up table.
            set_sqlite(chaveFluxo, "", "", "");
            set_sqlite("suporte_ultima_pergunta_" + telefone, "", "", "");
            var erroFim = await EnviarMensagemSuporteWhatsAsync(telefone,
                "Atendimento encerrado. Quando precisar, envie uma nova mensagem.",
                whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao, empresa);
            return erroFim;
        }

        // While in the AI flow, every message is forwarded to ProcessarSuporteAutorizadoAsync.
        // Only the MENU and FIM checks above can get out of it, which is why they come first.
        if (string.Equals(fluxoAtual, CodigoMenuSuporteIA, StringComparison.OrdinalIgnoreCase))
        {
            var erroSuporte = await ProcessarSuporteAutorizadoAsync(mensagem, telefone, empresa, whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao);
            return erroSuporte;
        }

        if (string.Equals(fluxoAtual, CodigoMenuAtendimentoUrgente, StringComparison.OrdinalIgnoreCase))
        {
            // Cliente está aguardando o usuário mandar a descrição — esta mensagem é a descrição.
            var erroUrgente = await ProcessarAtendimentoUrgenteAsync(mensagem, telefone, cliente.Nome, empresa, whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao);
            return erroUrgente;
        }

        if (escolha == "1")
        {
            // The flow is stored before the call, and the empty message lets the handler open the
            // AI flow with its own start reply.
            set_sqlite(chaveFluxo, CodigoMenuSuporteIA, "", "");
            var erroMenuSuporte = await ProcessarSuporteAutorizadoAsync("", telefone, empresa, whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao);
            return erroMenuSuporte;
        }
        if (escolha == "2")
        {
            // Option 2 is a one-shot answer, so the flow is cleared.
            set_sqlite(chaveFluxo, "", "", "");
            var erroChamados = await EnviarMensagemSuporteWhatsAsync(telefone, MontarMensagemAberturaChamados(), whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao, empresa);
            return erroChamados;
        }

        // Operador de chamado interno: a opção 9 abre o chamado interno pelo WhatsApp.
        if (escolha == "9" && get_sqlite("whatsapp_ticket_operador_" + telefone) == "1")
        {
            set_sqlite(chaveFluxo, "", "", "");
            // Called with start false and menuFallback true. If it is not handled, "9" matches
            // none of the later options and falls through to the start:true attempt and then the
            // menu.
            var chamadoOp = await TentarProcessarChamadoInternoAsync(payload, telefone, mensagem, messageId, start: false, menuFallback: true);
            if (chamadoOp.Handled)
            {
                var erroChamadoOp = await EnviarMensagemSuporteWhatsAsync(telefone, chamadoOp.Reply, whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao, empresa);
                return erroChamadoOp;
            }
        }
        if (escolha == "3")
        {
            // The flow is stored before the prompt, so the next message is taken as the urgent
            // description.
            set_sqlite(chaveFluxo, CodigoMenuAtendimentoUrgente, "", "");
            var erroAtendimento = await ProcessarAtendimentoUrgenteAsync("", telefone, cliente.Nome, empresa, whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao);
            return erroAtendimento;
        }

        // ── Atalhos pra manuais (respostas determinísticas, sem IA) ──
        var ehAtalhoManual =
            escolha == "4" ? CodigoManualInteligenciaArtificial :
            escolha == "5" ? CodigoManualWhatsApp :
            escolha == "6" ? CodigoManualLinux :
            escolha == "7" ? CodigoManualWindows :
            escolha == "8" ? CodigoManualOutros : "";
        // Options 4 to 8 map to a manual code, and anything else maps to "". Manuals are sent
        // directly without the AI, and the flow is cleared.
        if (!string.IsNullOrEmpty(ehAtalhoManual))
        {
            set_sqlite(chaveFluxo, "", "", "");
            var erroManual = await EnviarMensagemSuporteWhatsAsync(
                telefone,
                MontarMensagemAtalhoManual(ehAtalhoManual),
                whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao, empresa);
            return erroManual;
        }

        // Any other text may start an internal ticket. When it is handled with a blank reply, ""
        // is returned and nothing is sent.
        var chamadoInterno = await TentarProcessarChamadoInternoAsync(payload, telefone, mensagem, messageId, start: true, menuFallback: false);
        if (chamadoInterno.Handled)
        {
            if (string.IsNullOrWhiteSpace(chamadoInterno.Reply))
            {
                return "";
            }

            var erroChamadoInterno = await EnviarMensagemSuporteWhatsAsync(telefone, chamadoInterno.Reply, whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao, empresa);
            return erroChamadoInterno;
        }

        // Resposta padrão = menu do Suporte MyBI (com nome do cliente)
        var resposta = MontarMenuSuporteMyBI(empresa, telefone, cliente.Nome);

        // Default case: the support menu, shown with the client's name.
        var erroRetorno = await EnviarMensagemSuporteWhatsAsync(telefone, resposta, whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao, empresa);
        return erroRetorno;
    }

    /// <summary>
    /// Callback de validação de certificados SSL
    /// </summary>
    public bool AcceptAllCertifications(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        // aceita apenas certificados sem erros de validação
        return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
    }

    /// <summary>
    /// Faz upload de mídia (PDF, imagem, áudio etc) na Meta e retorna o media ID.
    /// </summary>
    private async Task<string> UploadMetaMedia(
        string phoneNumberId, 
        string accessToken, 
        string apiVersion, 
        string base64Media,
        string mimeType = "application/pdf",
        string nomeArquivo = "analise.pdf")
    {
        // Every failure path, including invalid base64 (FormatException) and network exceptions,
        // is logged and returns "", so callers must treat "" as no media ID.
        try
        {
            // Graph API media endpoint, built from the given version and phone number ID.
            string url = $"https://graph.facebook.com/{apiVersion}/{phoneNumberId}/media";

            // Converte base64 em bytes
            byte[] fileBytes = Convert.FromBase64String(base64Media);

            // A new HttpClient is created for each upload and disposed afterwards.
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = 
                    new AuthenticationHeaderValue("Bearer", accessToken);

                using (var content = new MultipartFormDataContent())
                {
                    var fileContent = new ByteArrayContent(fileBytes);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue(mimeType);

                    // The multipart form carries the file part with its MIME type and name, plus
                    // "type" and "messaging_product" fields.
                    content.Add(fileContent, "file", nomeArquivo);
                    content.Add(new StringContent(mimeType), "type");
                    content.Add(new StringContent("whatsapp"), "messaging_product");

                    HttpResponseMessage resp = await httpClient.PostAsync(url, content);
                    string json = await resp.Content.ReadAsStringAsync();

                    // On a non-success status the response body is logged and no ID is returned.
                    if (!resp.IsSuccessStatusCode)
                    {
                        grava_log_whats("Erro upload mídia Meta", json, "", "", "");
                        return "";
                    }

                    using (var doc = JsonDocument.Parse(json))
                    {
                        // Returns the "id" property of the JSON response, or "" when it is missing
                        // or null.
                        return doc.RootElement.TryGetProperty("id", out var valorId) ? (valorId.GetString() ?? "") : "";
                    }
                }
            }
        }
        catch (Exception ex)
        {
            grava_log_whats("Exceção upload mídia Meta", ex.Message, "", "", "");
            return "";
        }
    }

}
public  partial class envioWhats
{
    /// <summary>
    /// Returns amigavel unless it is null or empty; a whitespace-only value is still returned as it
    /// is.
    /// </summary>
    public string nomeamigo(string amigavel,string cont)
    {
        if (String.IsNullOrEmpty(amigavel))
        {
            return cont;
        }else
        {
            return amigavel;
        }
    }

}
}
