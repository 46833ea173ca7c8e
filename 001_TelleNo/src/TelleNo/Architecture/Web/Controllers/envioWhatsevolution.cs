/*
 * Serves one endpoint in two modes. When the query carries whatsapp, it checks login and senha
 * against an external SQL template or the local usuarios table, then relays the message through an
 * HTTP WhatsApp API and answers with a status code. Otherwise a POSTed webhook message is matched
 * to a user by phone number and drives a numbered-menu session: pick a project, then a dashboard
 * tab, then ask questions. Session state lives under per-number keys (projetos_,
 * projeto_escolhido_, projeto_escolhidoaba_, prompts_, projetosAux_), written with set_sqlite and
 * read with get_sqlite, so each reply depends on what earlier messages stored. Questions go
 * through EnviaIA, which uses geradados to export the chosen dashboard to an xlsx file before
 * calling GetChatGPTResponseAsync_chatgpt, and replies leave through enviawhats.
 */
using TelleNo.Architecture.Web.Controllers;
using System;
using Microsoft.AspNetCore.Mvc;
using System.IO;
using Microsoft.AspNetCore.Http;
using System.Data;
using System.Xml;
using System.Threading.Tasks;
using System.Globalization;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using Hangfire;
using Hangfire.Storage;
using System.Linq;
using DevExpress.DashboardAspNetCore;
using DevExpress.DashboardWeb;
using System.Net;
using System.Net.Security;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.VisualBasic;


namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Index is the entry point and calls enviawhats, get_sqlite and EnviaIA; geradados and the
    /// small helpers further down are reached through those. vbline is the only instance field
    /// declared here.
    /// </summary>
    public class envioWhatsevolution : BaseController
    {
        /// <summary>
        /// Both verbs are accepted because one URL serves two modes. The query-string send mode
        /// works with any verb. The webhook mode is only handled for POST. The body binds to
        /// WhatsAppWebhookDto and stays null when there is none.
        /// </summary>
        [HttpGet]
        [HttpPost]
        public async Task<IActionResult> Index([FromBody] WhatsAppWebhookDto webhook = null)
        {
            // Each query value is null when its parameter is absent. Only whatsapp is turned into
            // an empty string below. The others reach escapaSql, which returns null for null.
            // verificanotificacao equal to "sim" later switches the webhook reply into triggering
            // Hangfire jobs.
            string ver = (string)Request.Query["verificanotificacao"];
            string whatsapp = (string)Request.Query["whatsapp"];
            string texto = (string)Request.Query["message"];
            string login = (string)Request.Query["login"];
            string senha = (string)Request.Query["senha"];
            string lempresa = (string)Request.Query["lempresa"];
            string amigavel = "";
            string grupousuario = "";
            // The API base URL is read from the whatsappapiurl entry of config.ini under mpathr(),
            // passed through decifrar and trimmed. An empty result makes the send mode answer 402
            // further down.
            string whatsAppApiUrlBase = Strings.Trim(decifrar(cread(mpathr() + "\\config.ini", "whatsappapiurl", "", 0)));
            // Stays empty unless a company row supplies whatsappInstanciaKey. It is sent as the
            // apikey header by enviawhats, and the send mode refuses to continue while it is
            // empty.
            string whatsappInstanciaKey = "";


            // Both ALTER statements share one try, so an exception from the first skips the
            // second. Any exception is swallowed, and the request continues whether or not the
            // columns were added.
            try
            {
                string sqlnf = "ALTER TABLE whatsapp ADD COLUMN data TEXT";
                string al = rodascalar(sqlnf, fconexaowhats(), "sqlite");

                sqlnf = "ALTER TABLE whatsapp ADD COLUMN outro TEXT";
                al = rodascalar(sqlnf, fconexaowhats(), "sqlite");
            }

            catch (Exception ex)
            { }
            // numero and mensagem are only filled by the webhook branch, or copied from the query
            // in the send branch. ispostman starts false and can become true only from the webhook
            // payload or form, where it switches replies from the WhatsApp API to the HTTP
            // response.
            string numero = "";
            string mensagem = "";
            bool ispostman = false;

            try
            {

                // The company is looked up by the lempresa query value. In webhook mode lempresa
                // is usually absent here, and the key is looked up again at the company found for
                // the sender's number.
                var dt123 = ExecutaSQLDataTable("Select * from empresas where empresa='" + escapaSql(lempresa) + "'", fconexaoemp(), "sqlite");
                if (dt123 != null)
                {
                    if (dt123.Rows.Count > 0)
                    {
                        whatsappInstanciaKey = decifrar(snull(dt123.Rows[0]["whatsappInstanciaKey"], ""));
                    }
                }

                // whatsapp is normalised so that a missing parameter and an empty one both lead to
                // the webhook branch.
                if (whatsapp == null) { whatsapp = ""; }

                if (whatsapp != "")
                {

                    bool auth = false;
                    string sqlp = obtem_externo("sql_externo", lempresa);
                    string dd = obtem_externo("conexao_externo", lempresa);
                    string tt = obtem_externo("tipo_externo", lempresa);
                    // Adds a provider hint only when the connection string has none. For example,
                    // with tt "mysqlclient" and dd "Server=h", dd becomes
                    // "Server=h;Direct=True;provider=mysql". Strings.Replace compares
                    // case-sensitively by default, so a mixed-case "Client" in tt is kept in the
                    // provider value.
                    if ((Strings.InStr(Strings.LCase(tt), "postgre") > 0 | Strings.InStr(Strings.LCase(tt), "postgreclient") > 0) & Strings.InStr(Strings.LCase(dd), "provider=") == 0)
                    {
                        dd = dd + ";provider=postgreSQL";
                    }
                    else if (Strings.InStr(Strings.LCase(tt), "sqlite") > 0 & Strings.InStr(Strings.LCase(dd), "provider=") == 0)
                    {
                        dd = dd + ";provider=SQLite";
                    }
                    else if ((Strings.InStr(Strings.LCase(tt), "oracle") > 0 | Strings.InStr(Strings.LCase(tt), "oracleclient") > 0 | Strings.InStr(Strings.LCase(tt), "mysql") > 0 | Strings.InStr(Strings.LCase(tt), "mysqlclient") > 0) & Strings.InStr(Strings.LCase(dd), "direct") == 0)
                    {
                        dd = dd + ";Direct=True;provider=" + Strings.Replace(tt, "client", "", 1);
                    }

                    // The emptiness check below uses the value returned by acha_tipoc, not the raw
                    // tipo_externo text, and that converted value is also the provider type passed
                    // to ExecutaSQLDataTable.
                    tt = acha_tipoc(tt);


                    // The external check runs only when the SQL template, connection string and
                    // type are all non-blank. The template's #login# and #senha# placeholders are
                    // filled in place.
                    if (!string.IsNullOrEmpty(Strings.Trim(sqlp)) & !string.IsNullOrEmpty(Strings.Trim(dd)) & !string.IsNullOrEmpty(Strings.Trim(tt)))
                    {
                        sqlp = Strings.Replace(sqlp, "#login#", escapaSql(login));
                        // The chavecripto setting decides how the password goes into the template.
                        // When it is "true", senha is replaced by passwordEncryptSHA(senha).
                        // Otherwise the raw password is inserted with single quotes doubled.
                        string txturl = obtem_externo("chavecripto", "nao");
                        if (txturl != "true")
                        {
                            sqlp = Strings.Replace(sqlp, "#senha#", escapaSql(senha));
                        }
                        else
                        {
                            sqlp = Strings.Replace(sqlp, "#senha#", passwordEncryptSHA(senha));
                        }
                        // Each "path" token in the connection string is replaced with mpath("").
                        // Any returned row counts as authorised. An empty or null table falls
                        // through to the local user check.
                        DataTable dt = ExecutaSQLDataTable(sqlp, Strings.Replace(dd, "path", mpath(""), 1), tt);
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            auth = true;
                        }
                        else
                        {
                            // Writing the message does not end the request. auth stays false, so
                            // the local usuarios table still gets a chance.
                            Response_Write("Usuário não autorizado! (h)");
                        }
                    }

                    // The local check matches user and company. Only rows whose multi column is
                    // not "true" can authorise, by comparing senha with the decifrar result of the
                    // stored pass. A row with multi "true" leaves auth false.
                    if (auth == false)
                    {
                        DataTable dt = ExecutaSQLDataTable("Select * from usuarios where usuario='" + escapaSql(login) + "' and empresa='" + escapaSql(lempresa) + "'", fconexaou(), "sqlite");
                        if (dt != null)
                        {
                            if (dt.Rows.Count > 0)
                            {
                                string multi = snull(dt.Rows[0]["multi"], "");
                                if (multi != "true")
                                {
                                    if (senha != decifrar(snull(dt.Rows[0]["pass"], ""), false, false, ""))
                                    {
                                        auth = false;
                                    }
                                    else
                                    {
                                        auth = true;
                                    }
                                }
                            }
                            else
                            {
                                auth = false;
                            }

                        }
                    }


                    // Any failed login ends the send mode with 422 before logging or sending
                    // anything.
                    if (!auth)
                    {
                        if (!ispostman)
                        {
                            return StatusCode(422, new { message = "Login inválido!" });
                        }
                        else
                        {
                            return StatusCode(422, new { message = numero });
                        }
                    }

                    // Logged only after authentication succeeds, with the login and the text to be
                    // sent.
                    grava_log_whats("Entrou api", login, texto, "", "");

                    numero = whatsapp;
                    mensagem = texto;

                    // The company's instance key and the API URL are both checked after
                    // authentication. A missing one ends the request with 402 and a message naming
                    // what is not configured.
                    if (whatsappInstanciaKey == "")
                    {
                        grava_log_whats("Instancia whats nao configurada no cadastro da empresa: ", lempresa, "", "", "");

                        return StatusCode(402, new { message = "Instancia whats nao configurada no cadastro da empresa: " + lempresa });
                    }
                    
                    if (whatsAppApiUrlBase=="")
                    {
                        grava_log_whats("URL api whats nao configurada em funcionalidades!", "", "", "", "");

                        return StatusCode(402, new { message = "URL api whats nao configurada em funcionalidades!" });
                    }


                    // Blocks until enviawhats finishes. An empty result means no text send came
                    // back with a status other than 200 or 201, which maps to 200 here. Any other
                    // string is appended to the 402 message.
                    string retenv = enviawhats(whatsapp, texto, whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, login, lempresa).Result;
                    if (retenv == "")
                    {                        
                        return StatusCode(200, new { message = "Mensagem enviada com sucesso para: " + whatsapp });
                    }
                    else
                    {
                        return StatusCode(402, new { message = "Erro ao enviar mensagem para: " + whatsapp + ": " + retenv });
                    }
                }

                else if (Request.Method == HttpMethods.Post)
                {


                    // Only text messages with data.message.conversation are handled. Other webhook
                    // payloads leave numero empty and end in the 400 below.
                    if (webhook?.data?.message?.conversation != null)
                    {

                        mensagem = webhook.data.message.conversation;
                        numero = webhook.data.key.remoteJid.Replace("@s.whatsapp.net", "");
                        var sender = webhook.sender?.Replace("@s.whatsapp.net", "");

                        var ispostm = webhook.ispostm;
                        // The postman mode can be switched on by the ispostm field in the JSON
                        // body or by an ispostman form field.
                        if (ispostm == "true")
                        {
                            ispostman = true;
                        }
                        else
                        {
                            try
                            {
                                // Reading Request.Form on a JSON body can throw, which is why this
                                // check sits in its own empty catch.
                                if (Request.Form["ispostman"] == "true")
                                {
                                    ispostman = true;
                                }

                            }
                            catch (Exception ex)
                            { }
                        }

                    }

                    if (string.IsNullOrEmpty(numero))
                    {
                        return BadRequest("Numero em branco");
                    }


                    // Expressão regular para capturar o DDD e o número
                    // Formatos aceitos: 55(2 dígitos)(8 ou 9 dígitos)@c.us, 55(2 dígitos)(8 ou 9 dígitos), (2 dígitos)(8 ou 9 dígitos)
                    var regex = new Regex(@"^55(\d{2})(\d{8,9})@c\.us$");
                    // The patterns are tried from most to least specific. For example,
                    // "5511987654321" fails the @c.us pattern and matches the second one, giving
                    // DDD "11" and local part "987654321". A bare "1187654321" only matches the
                    // third pattern.
                    var match = regex.Match(numero);

                    // Each fallback runs only if the previous pattern failed, so a later pattern
                    // never overrides an earlier match.
                    if (!match.Success)
                    {
                        regex = new Regex(@"^55(\d{2})(\d{8,9})$");
                        match = regex.Match(numero);
                    }

                    if (!match.Success)
                    {
                        regex = new Regex(@"^(\d{2})(\d{8,9})$");
                        match = regex.Match(numero);
                    }

                        // With no match at all, the request ends with 403 "Match inválido".
                        if (match.Success)
                    {
                        // DDD (os 2 primeiros dígitos após o código do país)
                        var ddd = match.Groups[1].Value;
                        // Número restante (8 ou 9 dígitos após o DDD)
                        var numeroSemPais = match.Groups[2].Value;

                        // Four spellings are searched because stored numbers may lack the DDD or
                        // the extra leading 9. For DDD "11" and "987654321" they are
                        // "11987654321", "987654321", "1187654321" and "87654321". For an 8-digit
                        // local part the 9 is added instead of removed.
                        var numerosParaBusca = new[]
                        {
                        // Original com DDD
                        ddd+numeroSemPais,
                        // Original sem DDD
                        numeroSemPais,
                        // Com o 9 (se o original tiver 8 dígitos) ou sem ele (se tiver 9), com DDD
                        ddd+(numeroSemPais.Length == 9 ? numeroSemPais.Substring(1) : "9" + numeroSemPais),
                        // Com ou sem o 9, sem DDD
                        (numeroSemPais.Length == 9 ? numeroSemPais.Substring(1) : "9" + numeroSemPais)
                        };

                        // O comando SQL usa IN para tentar todas as versões
                        var sqlBuild = $@"SELECT usuario, empresa, pass FROM usuarios WHERE whatsapp IN ('{string.Join("', '", numerosParaBusca)}')";
                        // Every session key below uses this DDD plus local part, so a sender
                        // reaches the same keys whether or not the country code or suffix was
                        // present.
                        whatsapp = ddd + numeroSemPais;

                        // The first matching row supplies login, company and password. When
                        // several users share a number, the query's row order decides which one
                        // wins.
                        DataTable dt = ExecutaSQLDataTable(sqlBuild, fconexaou(), "sqlite");
                        if (dt != null && dt.Rows.Count > 0)
                        {
                                login = dt.Rows[0][0].ToString();
                                lempresa = dt.Rows[0][1].ToString();
                                // The password is taken from the pass column as stored. No
                                // decifrar call is made on it here.
                                senha = dt.Rows[0][2].ToString();
                                var mensa = "";

                                // The company row found for the sender replaces any instance key
                                // loaded from the query's lempresa, so replies use the sender's
                                // company instance.
                                var dt1 = ExecutaSQLDataTable("Select * from empresas where empresa='" + escapaSql(lempresa) + "'", fconexaoemp(), "sqlite");
                                if (dt1 != null)
                                {
                                    if (dt1.Rows.Count > 0)
                                    {
                                        whatsappInstanciaKey = decifrar(snull(dt1.Rows[0]["whatsappInstanciaKey"], ""));
                                    }
                                }

                                grava_log_whats("lempresa", lempresa, "", "", "");

                                List<string> listaprompts = new List<string>();
                                List<string> listaProjetos = new List<string>();
                                List<string> listaProjetosAux = new List<string>();

                                // The data column of the projeto_escolhido_ row is read directly
                                // rather than through get_sqlite. It is an expiry check for the
                                // whole session.
                                var sql = "Select data from whatsapp where chave='projeto_escolhido_" + whatsapp + "'";
                                DataTable dtsql = ExecutaSQLDataTable(sql, fconexaowhats(), "sqlite");

                                if (dtsql != null)
                                {
                                    if (dtsql.Rows.Count > 0)
                                    {
                                        string dataval = dtsql.Rows[0]["data"]?.ToString();

                                        // Only a value that parses exactly as yyyy-MM-dd is
                                        // compared. Any other content, or no row, leaves the
                                        // session untouched.
                                        if (DateTime.TryParseExact(dataval, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime limita))
                                        {
                                            // Once that date is in the past, all five session keys
                                            // are reset to empty. The user then starts again from
                                            // the project menu.
                                            if (limita < DateTime.Now)
                                            {
                                                set_sqlite("prompts_" + whatsapp, "", "", "");
                                                set_sqlite("projetos_" + whatsapp, "", "", "");
                                                set_sqlite("projeto_escolhido_" + whatsapp, "", "", "");
                                                set_sqlite("projeto_escolhidoaba_" + whatsapp, "", "", "");
                                                set_sqlite("projeto_escolhidoAux_" + whatsapp, "", "", "");
                                            }
                                        }
                                    }
                                }


                                // Loads the session state. vescolha is the chosen project, dashid
                                // the chosen tab, json the last numbered menu and hc the
                                // suggested-question list. gg will hold the menu number of the
                                // current project.
                                string gg = "";
                                string vescolha = get_sqlite("projeto_escolhido_" + whatsapp);
                                string dashid = get_sqlite("projeto_escolhidoaba_" + whatsapp);
                                string json = get_sqlite("projetos_" + whatsapp);
                                string hc = get_sqlite("prompts_" + whatsapp);
                                // Suggested questions are ignored when no tab is chosen, or when
                                // the message is empty, "v" or "voltar". In those cases the
                                // numbers typed are read as menu choices, not question picks.
                                if (dashid == "" || mensagem == "" || Strings.LCase(mensagem) == "v" || Strings.LCase(mensagem) == "voltar")
                                {
                                    hc = "";
                                }
                                // The prompt list is only deserialised while a tab is active, so
                                // listaprompts.Count > 0 implies a chosen tab.
                                if (!string.IsNullOrEmpty(hc) && dashid!="")
                                {
                                    listaprompts = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(hc);
                                }

                                // projetosAux_ runs parallel to projetos_. The main-menu builder
                                // adds an empty entry for each project, and the single-project
                                // path stores its entry under projeto_escolhidoAux_.
                                var hd = get_sqlite("projetosAux_" + whatsapp);
                                // count stays true while the user is choosing a project. It turns
                                // false once a tab number has been accepted, which later switches
                                // from building the tab menu to loading questions.
                                bool count = true;
                                // novaesc will hold the menu number of the current project.
                                // "voltar" from inside a tab can then re-show that project's tab
                                // list.
                                string novaesc = "";
                                if (!string.IsNullOrEmpty(json))
                                {
                                    listaProjetos = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(json);

                                    // Menu entries are pipe-separated. A project entry is
                                    // "module|tab1|tab2...", and a history entry is
                                    // "historico_|question|module|tab".
                                    for (int i = 0; i <= listaProjetos.Count - 1; i++)
                                    {
                                        if (listaProjetos[i].Split("|")[0] == vescolha)
                                        {
                                            // gg records the 1-based menu position of the chosen
                                            // project. It is used later when the message itself is
                                            // not a menu number.
                                            gg = (i + 1).ToString();
                                            var partes = listaProjetos[i].Split("|");

                                            // Projeto com abas listadas, sem perguntas sugeridas e a mensagem é um número: escolha de aba
                                            if (partes.Length > 1 && listaprompts.Count == 0 && int.TryParse(mensagem, out int prompt))
                                            {
                                                if (prompt >= partes.Length)
                                                {
                                                    mensa = "❌ Opção inválida!" + vbline;
                                                }
                                                else
                                                {
                                                    // A opção escolhida indica o dashboard (aba) do projeto
                                                    dashid =  partes[prompt];                                                    
                                                    // Setting mensagem to the project's menu number
                                                    // makes the selection logic below re-enter the same
                                                    // project with count false. That path stores the tab
                                                    // and loads its questions.
                                                    mensagem = (i+1).ToString();
                                                    count = false;
                                                    break;
                                                }
                                            }
                                            // For an empty message or "v"/"voltar" inside an
                                            // active tab, the project's menu number is remembered
                                            // so the tab list can be shown again.
                                            if (mensagem == "" || Strings.LCase(mensagem) == "v" || Strings.LCase(mensagem) == "voltar")
                                            {
                                                if (dashid != "" && vescolha==listaProjetos[i].Split("|")[0])
                                                {
                                                    novaesc= (i + 1).ToString();
                                                    break;
                                                }
                                            }

                                        }
                                    }
                                }

                                // Handles going back. count is true here unless a tab was just
                                // picked.
                                if (Strings.LCase(mensagem) == "voltar" || Strings.LCase(mensagem) == "v" ||  mensagem.Trim() == "")
                                {
                                    if (count)
                                    {                                    
                                    // Without a tab, going back clears the whole session and
                                    // empties json. The main menu is then rebuilt below.
                                    if (dashid == "")
                                    {
                                        set_sqlite("projetos_" + whatsapp, "", "", "");
                                        set_sqlite("projeto_escolhido_" + whatsapp, "", "", "");
                                        set_sqlite("projeto_escolhidoaba_" + whatsapp, "", "", "");
                                        set_sqlite("prompts_" + whatsapp, "", "", "");
                                        set_sqlite("projeto_escolhidoAux_" + whatsapp, "", "", "");
                                        json = "";
                                    }
                                    else
                                    {
                                        // With a tab, only the tab and its questions are cleared.
                                        // mensagem becomes the project's menu number, so the tab
                                        // list of that project is shown again.
                                        set_sqlite("projeto_escolhidoaba_" + whatsapp, "", "", "");
                                        set_sqlite("prompts_" + whatsapp, "", "", "");
                                        mensagem = novaesc;
                                        hc = "";
                                        dashid = "";
                                        }
                                    }
                                }

                                // "fim" clears the session keys and replies with a closing text.
                                // The menu and question handling in the else branch is skipped for
                                // this message.
                                if (Strings.LCase(mensagem) == "fim")
                                {
                                    set_sqlite("projetos_" + whatsapp, "", "", "");
                                    set_sqlite("prompts_" + whatsapp, "", "", "");
                                    set_sqlite("projeto_escolhido_" + whatsapp, "", "", "");
                                    set_sqlite("projeto_escolhidoAux_" + whatsapp, "", "", "");
                                    texto = "Obrigado! A qualquer momento digita algo para retornar!";

                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(json))
                                    {
                                        // The menu list is deserialised again, after the "voltar"
                                        // handling may have changed json. projetosAux_ is read
                                        // alongside it.
                                        listaProjetos = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(json);
                                        listaProjetosAux = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(hd);

                                        // A number typed while suggested questions are listed
                                        // picks one of them, counted from 1.
                                        if (listaprompts.Count > 0 && int.TryParse(mensagem, out int prompt))
                                        {
                                            // For example, with three suggestions, "2" becomes
                                            // index 1. "4" gives index 3, which is past the end,
                                            // so the list is dropped and the invalid-option prefix
                                            // is shown with the question prompt.
                                            prompt = prompt - 1;
                                            if (prompt > listaprompts.Count - 1)
                                            {
                                                mensa = "❌ Opção inválida!" + vbline;
                                                listaprompts = new List<string>();
                                                hc = "";
                                                mensagem = "";
                                                count = false;
                                            }
                                            else
                                            {
                                                // The chosen suggestion's text, before any "|",
                                                // replaces the message and is then asked as a free
                                                // question. gg is cleared so it is not read as a
                                                // project number.
                                                mensagem = listaprompts[prompt].Split("|")[0];
                                                gg = "";
                                            }
                                        }

                                        // gg stays the current project's number only when a
                                        // project is chosen and neither a tab nor suggestions
                                        // exist. Otherwise the message itself is tried as a menu
                                        // number.
                                        if (gg == "" || listaprompts.Count > 0 || dashid != "")
                                        {
                                            gg = mensagem;
                                        }

                                        // A numeric gg is a menu choice. Anything else falls to
                                        // the free-question branch, where a chosen project and tab
                                        // send the message to EnviaIA.
                                        if (int.TryParse(gg, out int opcv))
                                        {
                                            opcv = opcv - 1;
                                            // Menu numbers start at 1. A value of 0 or above the
                                            // menu size gives the invalid-option prefix and an
                                            // empty json, so the main menu is rebuilt under that
                                            // prefix.
                                            if (opcv >= 0 && opcv < listaProjetos.Count)
                                            {
                                                // The first segment is the module name, or the
                                                // marker historico_ for history entries appended by
                                                // the menu builder.
                                                string pitaux = listaProjetos[opcv].Split("|")[0];                                               
                                                if (pitaux != "historico_")
                                                {
                                                    // Project and tab selection only happen while no
                                                    // suggested questions are active.
                                                    if (listaprompts.Count == 0)
                                                    {
                                                        if (count)
                                                        {
                                                            // A new project choice is stored with the current
                                                            // time as the third set_sqlite argument. A tab
                                                            // choice stores the tab id instead.
                                                            set_sqlite("projeto_escolhido_" + whatsapp, pitaux, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "");
                                                        }
                                                        else
                                                        {
                                                            set_sqlite("projeto_escolhidoaba_" + whatsapp, dashid, "", "");
                                                        }


                                                        // After a tab is picked, its suggested questions are
                                                        // loaded and the user is asked for a question.
                                                        if (count == false)
                                                        {
                                                            Idados idados = new Idados();
                                                            idados.dashid = dashid;
                                                            idados.itemname = "";
                                                            idados.prompts = "";
                                                            idados.lempresa = lempresa;
                                                            idados.login = login;
                                                            idados.whatsapp = whatsapp;
                                                            idados.modulo = pitaux;
                                                            Retornor ret = new Retornor();
                                                            // listaprompts is the list instance serialised right
                                                            // after. Whatever loadprompts adds to it becomes the
                                                            // numbered choices handled on the next message.
                                                            ret = loadprompts(idados, listaprompts, "whats");
                                                            string wprompts = "";
                                                            // When loadprompts returns text in wprompts, it is
                                                            // shown under a heading, and the closing line
                                                            // changes from "Agora a" to "Ou a".
                                                            if (ret.wprompts != "")
                                                            {
                                                                wprompts = "Perguntas sugeridas: " + vbline + ret.wprompts + vbline + "*Ou a ";

                                                            }
                                                            else
                                                            {
                                                                wprompts = "*Agora a ";
                                                            }
                                                            // Single quotes are doubled before the JSON is
                                                            // handed to set_sqlite, the same treatment escapaSql
                                                            // gives other values.
                                                            set_sqlite("prompts_" + whatsapp, Newtonsoft.Json.JsonConvert.SerializeObject(listaprompts).Replace("'", "''"));
                                                            texto = mensa + wprompts + "pergunta que deseja fazer:*" + vbline + "(digite: voltar, para o menu ou digite: fim, para encerrar sessão)";
                                                        }
                                                        else
                                                        {
                                                            // The project was just chosen, so its tab menu is
                                                            // built from the dashboard XML files of that
                                                            // project.
                                                            var path = mpathr();
                                                            var pathwww = mpathr();
                                                            int posi1 = Strings.InStr(pathwww, "DashboardWeb");
                                                            if (posi1 > 0)
                                                            {
                                                                // The application path is cut just before
                                                                // "DashboardWeb". For example,
                                                                // "/srv/app/DashboardWeb" gives InStr 10 and Mid(1,
                                                                // 8) yields "/srv/app", dropping the separator too.
                                                                pathwww = Strings.Mid(pathwww, 1, posi1 - 2);
                                                            }
                                                            string amigavelProjeto = nomeamigo(readap("amigavel", pitaux, lempresa), pitaux);
                                                            texto = "";
                                                            string pasta = pitaux;
                                                            // The folder is
                                                            // pathwww/lempresa/intranet/module/DashboardWeb,
                                                            // with backslashes turned into forward slashes
                                                            // before listing.
                                                            string caminho1 = System.IO.Path.Combine(new string[] { pathwww, lempresa, "intranet", pasta, "DashboardWeb" });
                                                            string pastawww = caminho1.Replace("\\", "/");

                                                            // Each XML file name without its extension is a
                                                            // dashboard id. A missing folder throws, and the
                                                            // outer catch logs the error.
                                                            var arquivosXml = new DirectoryInfo(pastawww)
                                                                                .GetFiles("*.xml", SearchOption.TopDirectoryOnly)
                                                                                .Select(file => Path.GetFileNameWithoutExtension(file.Name))
                                                                                .ToList();

                                                            var pathwww1 = path + "/" + lempresa + "/intranet/" + pasta;
                                                            pathwww1 = pathwww1.Replace("/", "/");
                                                            int todosdash = 0;

                                                            // The entry is reset to the bare module name before
                                                            // tabs are appended, so rebuilding the menu never
                                                            // stacks old tab ids.
                                                            listaProjetos[opcv] = listaProjetos[opcv].Split("|")[0];

                                                            foreach (var dash1 in arquivosXml)
                                                            {                                                                
                                                                // A dashboard is listed when config_dashboard.ini,
                                                                // section module, key
                                                                // "<dashboard>_<login>_permissao" reads exactly
                                                                // "True".
                                                                string pin1 = Strings.Trim(rread1(path + "/" + lempresa + "/config_dashboard.ini", pasta, dash1 + "_" + login + "_permissao"));

                                                                if (pin1.Trim() == "True")
                                                                {
                                                                    string titu = obtenhaTituloDashboard(dash1, pathwww1 + "/DashboardWeb");
                                                                    if (texto != "")
                                                                    {
                                                                        texto = texto + vbline;
                                                                    }
                                                                    // The first listed dashboard replaces texto with the
                                                                    // heading, prefixed by any invalid-option message.
                                                                    // Later ones add a new line and a number.
                                                                    if (todosdash == 0)
                                                                    {
                                                                        texto = mensa + "Agora no projeto " + amigavelProjeto + " escolha qual a informação deseja: " + vbline;
                                                                    }
                                                                    texto = texto + (todosdash + 1) + ". " + titu;
                                                                    // monta o menu de abas do projeto
                                                                    listaProjetos[opcv] = listaProjetos[opcv] + "|" + dash1;
                                                                    todosdash = todosdash + 1;
                                                                }
                                                            }
                                                            // If the user has no explicit permission on any
                                                            // dashboard, the fallback lists every dashboard
                                                            // whose formatacao.ini section has ativarproducao
                                                            // different from "true".
                                                            if(texto == "")
                                                            {
                                                                string[] arq = null;
                                                            string cam = pathwww1 + "/formatacao.ini";
                                                            // Without formatacao.ini, arq stays null and pin1
                                                            // stays empty, so every dashboard is listed in the
                                                            // fallback.
                                                            if (System.IO.File.Exists(cam))
                                                            {
                                                                        arq = System.IO.File.ReadAllLines(cam, System.Text.Encoding.Default);
                                                                    }                                                               
                                                                   

                                                                foreach (var dash1 in arquivosXml)
                                                            {
                                                                    string pin1 = "";
                                                                    if (arq != null)
                                                                    {
                                                                        pin1 = Strings.Trim(rreadv1(arq, dash1.ToString(), "ativarproducao"));
                                                                    }

                                                                    if (pin1.Trim() != "true")
                                                                {
                                                                    string titu = obtenhaTituloDashboard(dash1, pathwww1 + "/DashboardWeb");
                                                                    if (texto != "")
                                                                    {
                                                                        texto = texto + vbline;
                                                                    }
                                                                    if (todosdash == 0)
                                                                    {
                                                                        texto = mensa + "Agora no projeto " + amigavelProjeto + " escolha qual a informação deseja: " + vbline;
                                                                    }
                                                                    texto = texto + (todosdash + 1) + ". " + titu;
                                                                    // monta o menu de abas do projeto
                                                                    listaProjetos[opcv] = listaProjetos[opcv] + "|" + dash1;
                                                                    todosdash = todosdash + 1;
                                                                }
                                                                }
                                                            }

                                                            // The navigation hint is added even when no
                                                            // dashboard was listed.
                                                            texto = texto + Environment.NewLine + "(digite: voltar, para o menu ou digite: fim, para encerrar sessão)";

                                                            // The updated menu, with this project's tab ids
                                                            // appended, is saved so that the next numeric
                                                            // message can pick a tab.
                                                            set_sqlite("projetos_" + whatsapp, Newtonsoft.Json.JsonConvert.SerializeObject(listaProjetos).Replace("'", "''"));

                                                            // With exactly one dashboard there is nothing to
                                                            // choose. Its id is stored as the tab at once and
                                                            // the user is asked for a question directly.
                                                            if (todosdash == 1)
                                                            {
                                                                set_sqlite("projeto_escolhidoaba_" + whatsapp, listaProjetos[opcv].Split("|")[1]);

                                                                texto = "*Agora a pergunta que deseja fazer:*" + Environment.NewLine + "(digite: voltar, para o menu ou digite: fim, para encerrar sessão)";
                                                            }
                                                        }
                                                    }



                                                }
                                                else
                                                {
                                                    // A history entry "historico_|question|module|tab"
                                                    // restores the question, project and tab. json is
                                                    // emptied, so the main-menu block below runs with
                                                    // these values.
                                                    mensagem = listaProjetos[opcv].Split("|")[1];
                                                    pitaux = listaProjetos[opcv].Split("|")[2];
                                                    vescolha = pitaux;
                                                    dashid = listaProjetos[opcv].Split("|")[3];
                                                    json = "";
                                                }

                                            }
                                            else
                                            {
                                                mensa = "❌ Opção inválida!" + vbline;
                                                json = "";
                                            }
                                        }
                                        else if (!string.IsNullOrEmpty(vescolha) && mensagem != "")
                                        {
                                            if (dashid != "")
                                            {

                                                string promptAux = "";
                                                // EnviaIA returns either answer text or, when an
                                                // image was produced, a file path. enviawhats sends
                                                // a message containing ".png" as media.
                                                texto = await EnviaIA(numero, vescolha, mensagem, login, lempresa, amigavel, grupousuario, promptAux, dashid) + vbline + vbline;
                                                string gpt = "";
                                                mensa = texto;
                                                
                                                // Suggested questions are listed again after each
                                                // answer, numbered from 1 to match the parsing at
                                                // 415.
                                                for (int i = 0; i  <= listaprompts.Count - 1; i++)
                                                {
                                                    gpt = gpt + (i + 1) + "." + listaprompts[i].Split("|")[0] + vbline;
                                                }
                                                if (gpt != "")
                                                {
                                                    gpt = "*Perguntas sugeridas: " + vbline + gpt+ vbline+"ou siga fazendo ";
                                                }
                                                else
                                                {
                                                     gpt = "*Siga com novas ";
                                                }
                                                texto = texto + gpt + "perguntas!*" + Environment.NewLine + "(digite: voltar, para o menu ou digite: fim, para encerrar sessão)";
                                                // Each question is logged under a key ending in the
                                                // current time to the second, as
                                                // "question|module|tab". That is the format the
                                                // history menu reads back.
                                                set_sqlite("prompt_" + whatsapp + "_"+DateTime.Now.ToString("yyyyMMddHHmmss"), mensagem + "|" + vescolha + "|" + dashid, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "");
                                            }
                                        }
                                        else
                                        {
                                            // A non-numeric message with no project or tab chosen
                                            // gets this error line. json is non-empty on this
                                            // path, so no menu is built.
                                            texto = "❌ Escolha uma opção válida!" + vbline;
                                        }
                                    }

                                    // An empty json means there is no menu yet, or it was reset by
                                    // going back, an invalid choice or a history pick. The main
                                    // project menu is built from scratch.
                                    if (string.IsNullOrEmpty(json))
                                    {
                                        listaProjetos.Clear();
                                        listaProjetosAux.Clear();
                                        int todos = 0;
                                        bool ok = false;
                                        // The projects listed are those in autorizados for this
                                        // login. Only modules whose tipomodulo is "Dashboard Web"
                                        // count.
                                        DataTable dtaut = ExecutaSQLDataTable("Select * from autorizados where usuario='" + escapaSql(login) + "'", fconexaoup(), "sqlite");
                                        if (dtaut != null)
                                        {
                                            if (dtaut.Rows.Count > 0)
                                            {
                                                mensa = mensa + "Escolha um dos projetos abaixo: " + vbline;
                                                for (int i = 0; i <= dtaut.Rows.Count - 1; i++)
                                                {
                                                    string modulo1 = snull(dtaut.Rows[i]["projeto"], "");
                                                    if (!string.IsNullOrEmpty(modulo1))
                                                    {
                                                        // ok becomes true only when at least one authorised
                                                        // module is a Dashboard Web. Otherwise the
                                                        // company-wide list below is used.
                                                        if (readap("tipomodulo", modulo1, lempresa) == "Dashboard Web")
                                                        {
                                                            ok = true;
                                                            string amigavel1 = readap("amigavel", modulo1, lempresa);
                                                            if (mensa != "")
                                                            {
                                                                mensa = mensa + vbline;
                                                            }
                                                            mensa = mensa + (todos + 1).ToString() + ". " + nomeamigo(amigavel1, modulo1);
                                                            todos = todos + 1;
                                                            listaProjetos.Add(modulo1);
                                                            listaProjetosAux.Add("");
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // The fallback lists every Dashboard Web module registered
                                        // for the company in aplicativos.
                                        if (!ok)
                                        {
                                            mensa = mensa + "Escolha um dos projetos abaixo e faça perguntas livres: " + vbline;
                                            string sql1 = "Select * from aplicativos where empresa='" + escapaSql(lempresa) + "'";
                                            DataTable dta = ExecutaSQLDataTable(sql1, fconexaoap(), "sqlite");
                                            if (dta != null)
                                            {
                                                if (dta.Rows.Count > 0)
                                                {
                                                    for (int i = 0; i <= dta.Rows.Count - 1; i++)
                                                    {
                                                        string modulo1 = snull(dta.Rows[i]["modulo"], "");
                                                        if (readap("tipomodulo", modulo1, lempresa) == "Dashboard Web")
                                                        {
                                                            string amigavel1 = readap("amigavel", modulo1, lempresa);
                                                            if (mensa != "")
                                                            {
                                                                mensa = mensa + vbline;
                                                            }
                                                            mensa = mensa + (todos + 1).ToString() + ". " + nomeamigo(amigavel1, modulo1);
                                                            todos = todos + 1;
                                                            listaProjetos.Add(modulo1);
                                                            listaProjetosAux.Add("");
                                                        }
                                                    }
                                                }
                                            }
                                        }


                                        // histórico
                                        string sql11 = "Select dados from whatsapp where chave like ('prompt_"+ whatsapp + "%') group by dados order by data desc limit 3";
                                        // The history query groups by dados, so a repeated
                                        // question is shown once. It is ordered by the data
                                        // column, newest first, and capped at 3.
                                        DataTable dta1 = ExecutaSQLDataTable(sql11, fconexaowhats(), "sqlite");
                                        if (dta1 != null)
                                        {
                                            if (dta1.Rows.Count > 0)
                                            {
                                                mensa = mensa+vbline+vbline+  "Histórico (últimas 3 perguntas)";
                                                for (int i = 0; i <= dta1.Rows.Count - 1; i++)
                                                {
                                                    string histri = snull(dta1.Rows[i]["dados"], "");
                                                    if (histri != "")
                                                    {
                                                        mensa = mensa + vbline +(todos + 1) + ". " + histri.Split("|")[0];
                                                        // History items are numbered after the projects. For
                                                        // example, with two projects and one history row,
                                                        // "3" selects index 2, whose first segment is
                                                        // historico_.
                                                        listaProjetos.Add("historico_|" + histri);
                                                        todos = todos + 1;
                                                    }
                                                }
                                            }
                                        }
                                        
                                        // The menu and its parallel aux list are saved so that the
                                        // next message's number can be resolved against them.
                                        set_sqlite("projetos_" + whatsapp, Newtonsoft.Json.JsonConvert.SerializeObject(listaProjetos).Replace("'", "''"));
                                        set_sqlite("projetosAux_" + whatsapp, Newtonsoft.Json.JsonConvert.SerializeObject(listaProjetosAux).Replace("'", "''"));

                                        // When the menu has exactly one entry (project or history)
                                        // and the user did not ask to go back, that entry is
                                        // stored as the chosen project and the message is sent to
                                        // EnviaIA.
                                        if (todos == 1 && Strings.LCase(mensagem) != "voltar" && Strings.LCase(mensagem) != "v")
                                        {
                                            string pit = listaProjetos[0];
                                            string ama = readap("amigavel", pit, lempresa);
                                            string aux = listaProjetosAux[0];
                                            set_sqlite("projeto_escolhido_" + whatsapp, pit, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),"");
                                            set_sqlite("projeto_escolhidoAux_" + whatsapp, aux.Replace("'", "''")); 
                                            vescolha = pit;
                                            string dados22 = await EnviaIA(numero, vescolha, mensagem, login, lempresa, amigavel, grupousuario, aux, dashid);
                                            
                                            texto = dados22 + vbline + " O que mais você deseja saber? " + vbline+ "(digite: voltar, para o menu ou digite: fim, para encerrar sessão)";
                                        }
                                        // The closing hint and the menu text become the reply.
                                        mensa = mensa + vbline + "* fim (para finalizar a sessão!)";
                                        texto = mensa;

                                    }

                                    if (string.IsNullOrEmpty(whatsapp))
                                    {
                                        texto = "Não existem projetos autorizados!";
                                    }
                                }

                                // resp marks that a reply may go out. It starts true whenever a
                                // number was resolved.
                                bool resp = false;
                                if (!string.IsNullOrEmpty(whatsapp))
                                {
                                    resp = true;
                                }

                                // This block runs only when whatsapp is empty and an API URL
                                // exists. It repeats the external-then-local login check of the
                                // send mode and also reads amigavel and grupousuario from the user
                                // row.
                                if (string.IsNullOrEmpty(whatsapp) && !string.IsNullOrEmpty(whatsAppApiUrlBase))
                                {
                                    string sqlp1 = obtem_externo("sql_externo", lempresa);
                                    string dd1 = obtem_externo("conexao_externo", lempresa);
                                    string tt1 = obtem_externo("tipo_externo", lempresa);
                                    if ((Strings.InStr(Strings.LCase(tt1), "postgre") > 0 | Strings.InStr(Strings.LCase(tt1), "postgreclient") > 0) & Strings.InStr(Strings.LCase(dd1), "provider=") == 0)
                                    {
                                        dd1 = dd1 + ";provider=postgreSQL";
                                    }
                                    else if (Strings.InStr(Strings.LCase(tt1), "sqlite") > 0 & Strings.InStr(Strings.LCase(dd1), "provider=") == 0)
                                    {
                                        dd1 = dd1 + ";provider=SQLite";
                                    }
                                    else if ((Strings.InStr(Strings.LCase(tt1), "oracle") > 0 | Strings.InStr(Strings.LCase(tt1), "oracleclient") > 0 | Strings.InStr(Strings.LCase(tt1), "mysql") > 0 | Strings.InStr(Strings.LCase(tt1), "mysqlclient") > 0) & Strings.InStr(Strings.LCase(dd1), "direct") == 0)
                                    {
                                        dd1 = dd1 + ";Direct=True;provider=" + Strings.Replace(tt1, "client", "", 1);
                                    }

                                    tt1 = acha_tipoc(tt1);


                                    if (!string.IsNullOrEmpty(Strings.Trim(sqlp1)) & !string.IsNullOrEmpty(Strings.Trim(dd1)) & !string.IsNullOrEmpty(Strings.Trim(tt1)))
                                    {
                                        sqlp1 = Strings.Replace(sqlp1, "#login#", escapaSql(login));
                                        string txturl = obtem_externo("chavecripto", "nao");
                                        if (txturl != "true")
                                        {
                                            sqlp1 = Strings.Replace(sqlp1, "#senha#", escapaSql(senha));
                                        }
                                        else
                                        {
                                            sqlp1 = Strings.Replace(sqlp1, "#senha#", passwordEncryptSHA(senha));
                                        }
                                        DataTable dtExterno = ExecutaSQLDataTable(sqlp1, Strings.Replace(dd1, "path", mpath(""), 1), tt1);
                                        if (dtExterno != null && dtExterno.Rows.Count > 0)
                                        {
                                            resp = true;
                                        }
                                        else
                                        {
                                            Response_Write("Usuário não autorizado! (h)");
                                        }
                                    }

                                    if (!resp)
                                    {
                                        DataTable dt2 = ExecutaSQLDataTable("Select * from usuarios where usuario='" + escapaSql(login) + "' and empresa='" + escapaSql(lempresa) + "'", fconexaou(), "sqlite");
                                        if (dt2 != null)
                                        {
                                            if (dt2.Rows.Count > 0)
                                            {
                                                string multi = snull(dt2.Rows[0]["multi"], "");
                                                amigavel = snull(dt2.Rows[0]["amigavel"], "");
                                                grupousuario = snull(dt2.Rows[0]["grupousuario"], "");
                                                if (multi != "true")
                                                {
                                                    if (senha != decifrar(snull(dt2.Rows[0]["pass"], ""), false, false, ""))
                                                    {
                                                        resp = false;
                                                    }
                                                    else
                                                    {
                                                        resp = true;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                resp = false;
                                            }

                                        }
                                    }


                                    // After a failed check, a normal webhook only rewrites
                                    // mensagem, which is not sent. The postman mode returns 422
                                    // with the number.
                                    if (!resp)
                                    {

                                        if (!ispostman)
                                        {
                                            mensagem = "Numero não cadastrado: " + numero;
                                        }
                                        else
                                        {
                                            return StatusCode(422, new { message = numero });
                                        }
                                    }
                                }

                                if (resp )
                                {
                                    // verificanotificacao=sim turns this webhook call into a
                                    // trigger for every recurring Hangfire job whose id starts
                                    // with ExecuteSendGoalNotification_. No chat reply is sent.
                                    if (ver != null && ver == "sim")
                                    {
                                        using (var co = JobStorage.Current.GetConnection())
                                        {
                                            var rec = co.GetRecurringJobs();
                                            foreach (var job in rec)
                                            {
                                                if (job.Id.StartsWith("ExecuteSendGoalNotification_"))
                                                {
                                                    RecurringJob.Trigger(job.Id);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Normal webhooks send texto back through the API to the
                                        // normalised number with the sender's company instance.
                                        // The postman mode receives the same text as the HTTP
                                        // response instead.
                                        if (!ispostman)
                                        {
                                            enviawhats(whatsapp, texto, whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, login, lempresa);
                                        }
                                        else
                                        {
                                            return Content(texto, "text/plain");
                                        }
                                    }
                                }

                        }
                        else
                        {
                            // A number that matches a pattern but no usuarios row is logged and
                            // answered with 403.
                            grava_log_whats("Numero nao encontrado no cadastro: " + whatsapp, "", "", "", "");
                            texto = "Numero nao encontrado no cadastro: " + whatsapp;
                            return StatusCode(403, new { message = "Numero nao encontrado no cadastro: " + numero });
                        }
                    }
                    else
                    {
                        grava_log_whats("Match inválido: " + numero, "", "", "", "");
                        return StatusCode(403, new { message = "Match inválido: " + numero });
                    }

                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the API URL. Only the postman mode sees the message;
                // other callers get the empty result below.
                grava_log_whats("Erro (SendMessage): " + ex.Message, whatsAppApiUrlBase, "", "", "");

                if (ispostman)
                {
                    return Content("Erro: " + ex.Message, "text/plain");
                }
            }


            // Reached by webhook replies sent through the API, by requests that are neither the
            // send mode nor a POST, and by swallowed errors.
            return new EmptyResult();


        }
        /// <summary>
        /// Environment.NewLine, so line breaks in replies depend on the host platform.
        /// </summary>
        private string vbline = Environment.NewLine;

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal. For example,
        /// "d'agua" becomes "d''agua". null stays null.
        /// </summary>
        private static string escapaSql(string valor)
        {
            return valor == null ? null : valor.Replace("'", "''");
        }

        /// <summary>
        /// Reads the dashboard title from &lt;path&gt;/&lt;dash&gt;.xml, using the Text attribute
        /// of the first Title element in the document.
        /// </summary>
        private string obtenhaTituloDashboard(string dash, string path)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(path + "/" + dash + ".xml");
            // With no Title element the list indexer returns null and the next line throws.
            // Callers inside Index fall to the action's catch.
            XmlNode xmlNode = xmlDocument.DocumentElement.SelectNodes("//Title")[0];
            string titulodash = xmlNode.Attributes["Text"].InnerText;

            return titulodash;
        }

        /// <summary>
        /// Sends one message to each comma-separated number and returns "" unless a text send
        /// fails. Image send failures are only logged.
        /// </summary>
        public async Task<string> enviawhats(string whatsapp, string message, string whatsAppApiUrlBase, bool ispostman, string whatsappInstanciaKey, string login, string lempresa)
        {

            // For example, "(11) 98765-4321,1187654321" yields "11987654321" and "1187654321".
            // Each number gets "55" prefixed in the request body.
            var numeros = whatsapp.Split(",");
            foreach (var inumero in numeros)
            {
                whatsapp = inumero;
                whatsapp = whatsapp.Replace("(", "").Replace(")", "").Replace("-", "").Replace(" ", "");
                // These settings are process-wide ServicePointManager state and are set again on
                // every loop pass. The validation delegate is added with += each time.
                ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(AcceptAllCertifications);

                // A message containing ".png" after its first character is treated as an image
                // path. That is what EnviaIA returns when the answer is an image.
                if (message.IndexOf(".png") > 0)
                {
                    var req = HttpContext.Request;

                    var baseUrl1 = $"{req.Scheme}://{req.Host}";

                    // Only the first line is used as the media address. Backslashes become
                    // slashes, and the local wwwroot prefix from mpathr() is replaced by this
                    // request's scheme and host so the API can fetch the file.
                    var msg1 = message.Split(new[] { "\r\n", "\r", "\n" }, System.StringSplitOptions.None)[0];

                    msg1 = msg1.Replace("\\", "/");
                    msg1 = msg1.Replace(mpathr() + "/wwwroot", baseUrl1);
                    msg1 = msg1.Trim().Replace("\r", "").Replace("\n", "").Replace(@"""", "");



                    // Media requests use the bare "55" + number and a fixed caption asking for the
                    // next question.
                    var m = new
                    {
                        number = "55" + whatsapp,
                        caption = "digite nova pergunta! (ou voltar ou fim)",
                        media = msg1
                    };
                    grava_log_whats("imagem-2b", msg1);
                    using (var httpClient = new HttpClient())
                    {
                        // Both endpoints take the company's instance key as the apikey header and
                        // the company name as the last URL segment.
                        httpClient.DefaultRequestHeaders.Add("apikey", whatsappInstanciaKey);
                        var url = whatsAppApiUrlBase + "/message/sendMedia/" + lempresa;
                        var resp1 = await httpClient.PostAsJsonAsync(url, m);
                        var resp1String = await resp1.Content.ReadAsStringAsync();
                        string body1 = resp1String;

                        // Only 200 and 201 count as success. Other statuses are logged, and the
                        // loop moves on to the next number.
                        if (resp1.StatusCode != System.Net.HttpStatusCode.OK && resp1.StatusCode != System.Net.HttpStatusCode.Created)
                        {
                            grava_log_whats("Erro ao enviar Whats: ", resp1.StatusCode.ToString());
                        }

                    }

                }
                else
                {
                    // Text requests add "@c.us" to the number, unlike media requests.
                    var m = new
                    {
                        number = "55" + whatsapp + "@c.us",
                        text = message
                    };

                    // In postman mode the text is not sent; the caller returns it in the HTTP
                    // response.
                    if (!ispostman)
                    {
                        using (var httpClient = new HttpClient())
                        {
                            httpClient.DefaultRequestHeaders.Add("apikey", whatsappInstanciaKey);
                            var resp1 = await httpClient.PostAsJsonAsync(whatsAppApiUrlBase + "/message/sendText/" + lempresa, m);
                            var resp1String = await resp1.Content.ReadAsStringAsync();

                            string body = resp1String;

                            // A failed text send returns at once with the response body and
                            // status, so numbers after it in the list are not tried.
                            if (resp1.StatusCode != System.Net.HttpStatusCode.OK && resp1.StatusCode != System.Net.HttpStatusCode.Created)
                            {
                                grava_log_whats("Erro ao enviar Whats text: ", login, resp1.StatusCode.ToString() + "//" + lempresa, whatsAppApiUrlBase, whatsapp);
                                return "Erro ao enviar Whats: " + body + " code: " + resp1.StatusCode.ToString();
                            }
                        }
                    }
                }
            }
            return "";
        }

       

        /// <summary>
        /// Returns the decifrar form of the dados column for the key, or "" when there is no row or
        /// the query returns null. Quotes in the key are doubled.
        /// </summary>
        public string get_sqlite(string chave)
        {
            string di = "";

            var dt = ExecutaSQLDataTable("Select dados from whatsapp where chave='" + escapaSql(chave) + "'", fconexaowhats(), "sqlite");
            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                {
                    di = snull(dt.Rows[0][0]);
                    di = decifrar(di);
                }
            }
            return di;
        }

        /// <summary>
        /// Answers a question about one dashboard. geradados first exports the dashboard to an xlsx
        /// file, then its name and the temp folder are handed to GetChatGPTResponseAsync_chatgpt.
        /// </summary>
        public async Task<string> EnviaIA(string numero, string projeto, string mensagem, string login, string lempresa, string amigavel, string grupousuario, string prompt, string dashid)
        {


            string dados = "";
            string path = "";
            // dados is the exported file name, or null when the export failed or there was no
            // dashboard id.
            dados = geradados(lempresa, login, projeto, amigavel, grupousuario, dashid);
            path = mpathr() + "/wwwroot/temp";

            // Both branches make the same call. Only when fchatgpt() is not "true" is an image
            // result turned into a full path under wwwroot/temp/<login>/.
            string direta1 = fchatgpt();
            if (direta1 != "true")
            {


                var retorno = await GetChatGPTResponseAsync_chatgpt(mensagem, login, path, dados, "", "", "", "", lempresa, true);

                respIA respIa = retorno;
                if (!string.IsNullOrEmpty(respIa.resultpuroimg))
                {
                    // The returned path contains ".png" when the image is a PNG, which makes
                    // enviawhats send it as media.
                    return (mpathr() + "/wwwroot/temp/" + login + "/" + respIa.resultpuroimg).Replace("\r\n", "");
                }
                else
                {

                    // Newlines and <br/> tags in the text answer are turned into vbline so the
                    // chat shows line breaks.
                    string resultado = respIa.result.Replace("\n", vbline).ToString();
                    return resultado.Replace("<br/>", vbline);
                }
            }
            else
            {
                var retorno = await GetChatGPTResponseAsync_chatgpt(mensagem, login, path, dados, "", "", "", "", lempresa, true);
                respIA respIa = retorno;
                string resultado = respIa.result.Replace("\n", vbline).ToString();
                return resultado.Replace("<br/>", vbline);
            }

        }

        /// <summary>
        /// Kept out of routing by NonAction. It returns true only when the certificate has no SSL
        /// policy errors.
        /// </summary>
        [NonAction]
        public bool AcceptAllCertifications(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {


            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns the friendly name when it is set and cont otherwise. For example, an empty
        /// amigavel with module "vendas" shows "vendas".
        /// </summary>
        public string nomeamigo(string amigavel, string cont)
        {
            if (string.IsNullOrEmpty(amigavel))
            {
                return cont;
            }
            else
            {
                return amigavel;
            }
        }

        /// <summary>
        /// Loads the dashboard XML, fills its parameters from login tokens, relative-date settings
        /// and query values, then exports it to an xlsx file under wwwroot/temp. It returns the
        /// file name, or null on failure or an empty dashboard id.
        /// </summary>
        private string geradados(string lempresa, string login, string modulo, string amigavel, string grupousuario, string dashboardCurrentId)
        {
            try
            {
                // The empresa member is set here because later lines build pathDash1 and the
                // storage and connection setup from empresa, not from lempresa.
                empresa = lempresa;
                // With no tab chosen, the dashboard at position 1 of the company's ordering is
                // used.
                if (dashboardCurrentId == "")
                {
                    dashboardCurrentId = ObtenhaDashboardIdPelaOrdem(mpathr() + "/" + lempresa, 1);
                }

                string pathDash = mpathr() + "/" + lempresa + "/intranet/" + modulo + "/DashboardWeb/" + dashboardCurrentId + ".xml";
                string pathDash1 = mpathr() + "/" + empresa + "/intranet/" + modulo;

                var dashboard3 = new DevExpress.DashboardCommon.Dashboard();
                dashboard3.LoadFromXml(pathDash);

                // paramConexao.ini of the module holds per-dashboard parameter rules under the
                // section named by the dashboard id.
                string patharq2 = mpath(lempresa) + "/intranet/" + modulo + "/paramConexao.ini";


                int posi = 0;

                // state0 collects only the query-driven parameters. It is passed to the export as
                // the dashboard state.
                DevExpress.DashboardCommon.DashboardState state0 = new DevExpress.DashboardCommon.DashboardState();


                // Each parameter has its own try, so one failing parameter is logged with the last
                // posi marker and the rest still run.
                for (int i22 = 0; i22 <= dashboard3.Parameters.Count - 1; i22++)
                {
                    try
                    {
                        var par = dashboard3.Parameters[i22];

                        try
                        {
                            posi = 2;


                            // Token values must equal the whole token. A parameter value such as
                            // "x#login#" is left unchanged.
                            if (par.Value.ToString() == "#login#")
                            {
                                par.Value = Strings.Replace(par.Value.ToString(), "#login#", login);
                            }

                            if (par.Value.ToString() == "#login_amigavel#")
                            {
                                string nome = amigavel;
                                if (string.IsNullOrEmpty(Strings.Trim(nome)))
                                {
                                    nome = login;
                                }


                                par.Value = Strings.Replace(par.Value.ToString(), "#login_amigavel#", nome);
                                // continue skips the date rules and the query values for this
                                // parameter once the friendly-name token was filled.
                                continue;
                            }
                            // An empty grupousuario leaves the token text in place.
                            if (par.Value.ToString() == "#grupousuario#")
                            {



                                string nome = grupousuario;
                                if (!string.IsNullOrEmpty(nome))
                                {
                                    par.Value = Strings.Replace(par.Value.ToString(), "#grupousuario#", nome);
                                }
                            }
                        }
                        catch (Exception ex) { }

                        posi = 5;
                        // The rule is expected as "code|number", where the number is a day or
                        // month offset used by codes 4 and 5.
                        var valorParam = rread1(patharq2, dashboardCurrentId, string.Format("param_{0}", par.Name), "");
                        if (valorParam != "")
                        {
                            var partesParam = valorParam.ToString().Split("|");
                            if (int.TryParse(partesParam[0], out _))
                            {
                                var ncontod = int.Parse(partesParam[0]);
                                int ndiadiff = 0;
                                if (int.TryParse(partesParam[1], out _))
                                {
                                    ndiadiff = int.Parse(partesParam[1]);
                                }

                                bool devemodificar = false;
                                DateTime data1nova = DateTime.MinValue;

                                // For example, "4|7" sets the date seven days ago and "5|3" the
                                // first day of the month three months back. Unknown codes leave
                                // the value unchanged.
                                switch (ncontod)
                                {
                                    case 0: // Hoje
                                        data1nova = DateTime.Now.Date;
                                        devemodificar = true;
                                        break;
                                    case 1: // Primeiro dia do mês atual
                                        data1nova = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                                        devemodificar = true;
                                        break;
                                    case 2: // Primeiro dia da semana atual
                                        // Weekday counts from 1 for the system's first day of the
                                        // week. On the third day of the week it returns 3, and
                                        // AddDays(-2) reaches the first day.
                                        int diaSemana = DateAndTime.Weekday(DateTime.Today, FirstDayOfWeek.System);
                                        data1nova = DateTime.Now.AddDays(-diaSemana + 1).Date;
                                        devemodificar = true;
                                        break;
                                    case 3: // Primeiro dia do ano atual
                                        data1nova = new DateTime(DateTime.Now.Year, 1, 1);
                                        devemodificar = true;
                                        break;
                                    case 4: // X dias atrás

                                        data1nova = DateTime.Now.AddDays(-ndiadiff).Date;
                                        devemodificar = true;
                                        break;
                                    case 5: // Primeiro dia de X meses atrás
                                        DateTime mesAtras = DateTime.Now.AddMonths(-ndiadiff);
                                        data1nova = new DateTime(mesAtras.Year, mesAtras.Month, 1);
                                        devemodificar = true;
                                        break;
                                    case 6: // Último dia do mês atual
                                        // ultimo_dia supplies the month length, so the current
                                        // month's last day is right in 28, 29, 30 and 31-day
                                        // months.
                                        data1nova = new DateTime(DateTime.Now.Year, DateTime.Now.Month, ultimo_dia(DateTime.Now));
                                        devemodificar = true;
                                        break;
                                    case 7: // Último dia do ano atual
                                        data1nova = new DateTime(DateTime.Now.Year, 12, 31);
                                        devemodificar = true;
                                        break;
                                    case 8: // Primeiro dia do ano passado
                                        DateTime anoPassado = DateTime.Now.AddYears(-1);
                                        data1nova = new DateTime(anoPassado.Year, 1, 1);
                                        devemodificar = true;
                                        break;
                                    case 9: // Último dia do ano passado
                                        DateTime anoPassado1 = DateTime.Now.AddYears(-1);
                                        data1nova = new DateTime(anoPassado1.Year, 12, 31);
                                        devemodificar = true;
                                        break;
                                    case 10: // Último dia do mês passado
                                        DateTime mesPassado = DateTime.Now.AddMonths(-1);
                                        data1nova = new DateTime(mesPassado.Year, mesPassado.Month, ultimo_dia(mesPassado));
                                        devemodificar = true;
                                        break;
                                    case 11: // Último dia da semana atual
                                        DateTime hoje11 = DateTime.Today;
                                        // The start of the week is computed the same way as in
                                        // case 2. Adding 6 days gives the week's last day.
                                        DateTime primeiroDiaSemana = hoje11.AddDays(-DateAndTime.Weekday(DateTime.Today, FirstDayOfWeek.System) + 1);
                                        data1nova = primeiroDiaSemana.AddDays(6);
                                        devemodificar = true;
                                        break;
                                    case 12: // Hoje
                                        data1nova = DateTime.Today;
                                        devemodificar = true;
                                        break;
                                    default:
                                        break;
                                }
                                // Only known codes replace the parameter value, with the computed
                                // DateTime.
                                if (devemodificar)
                                {
                                    par.Value = data1nova;
                                }
                            }
                        }

                        posi = 6;

                        grava_log_whats("gera1");
                        try
                        {
                            string param_direto = "";


                            // parametrosdireto of the module's aplicativos row lists,
                            // comma-separated, the parameter names whose values may come straight
                            // from the query string.
                            var dt = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + escapaSql(modulo) + "' and empresa='" + escapaSql(lempresa) + "'", fconexaoap().ToString(), "sqlite");
                            if (dt != null)
                            {
                                if (dt.Rows.Count > 0)
                                {
                                    param_direto = snull(dt.Rows[0]["parametrosdireto"], "");
                                }
                            }

                            if (!string.IsNullOrEmpty(Strings.Trim(param_direto)))
                            {
                                string[] tnoparam = Strings.Split(param_direto, ",");
                                for (var i = 0; i <= tnoparam.Length - 1; i += 1)
                                {
                                    posi = 66;
                                    if (par.Name == Strings.Trim(tnoparam[i]))
                                    {

                                        // The value comes from this request's query string, under
                                        // the parameter's name.
                                        string valorDireto = (string)Request.Query[tnoparam[i]];
                                        if (!string.IsNullOrEmpty(Strings.Trim(valorDireto)))
                                        {
                                            posi = 67;
                                            // Values that Information.IsDate accepts are stored as
                                            // DateTime. Others are stored as the raw string.
                                            if (Information.IsDate(valorDireto))
                                            {
                                                DateTime mm = DateTime.Parse(valorDireto);
                                                par.Value = mm;
                                            }
                                            else
                                            {
                                                par.Value = valorDireto;
                                            }
                                        }

                                        // The state entry is added for every matching name, even
                                        // when the query value is empty, with the raw string and
                                        // the parameter's type.
                                        state0.Parameters.Add(new DevExpress.DashboardCommon.DashboardParameterState(par.Name, valorDireto, par.Type));
                                    }
                                }
                            }
                            posi = 68;
                        }
                        catch (Exception ex1)
                        {
                            grava_log("Erro em parametros direto..: " + posi, ex1.Message);
                        }


                        posi = 71;
                    }
                    catch (Exception ex) { grava_log("Erro em parametros..: " + posi, ex.Message); }
                }

                // Export happens only when a dashboard id is known, either the chosen tab or the
                // one found by order.
                string tem_img = dashboardCurrentId;


                if (!string.IsNullOrEmpty(tem_img))
                {
                    MemoryStream stream = new MemoryStream();
                    // The temp folder under the working directory is created first, so writing the
                    // xlsx there below does not fail for a missing directory.
                    string dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "wwwroot", "temp"));
                    System.IO.Directory.CreateDirectory(dir);
                    string filePath = System.IO.Path.Combine(dir, dashboardCurrentId + ".xlsx");
                    // The configurator gets the module's DashboardWeb folder as storage and the
                    // company's connections, and custom SQL is allowed, so the exporter can load
                    // and query this dashboard.
                    var cont = new DevExpress.DashboardWeb.DashboardConfigurator();
                    cont.SetDashboardStorage(new UserSpecificDataSourceStorage(mpathr() + "/" + empresa + "/intranet/" + modulo + "/DashboardWeb", empresa, login, modulo, dashboardCurrentId, "", ""));
                    CustomProvider provider = new CustomProvider();
                    CarregaConexoes(cont, empresa, modulo, provider, login);
                    cont.SetConnectionStringsProvider(provider);
                    cont.AllowExecutingCustomSql = true;
                    Dictionary<string, string> dict = provider.GetConnectionDescriptions();
                    DevExpress.DashboardCommon.DashboardSqlDataSource dsource = null;

                    // For each SQL data source, a handler hands the provider's parameters to the
                    // connection with the same name. With several SQL sources, a handler is added
                    // for each.
                    foreach (var fdsource in dashboard3.DataSources)
                    {
                        if (fdsource is DevExpress.DashboardCommon.DashboardSqlDataSource)
                        {
                            var sqlSource = (DevExpress.DashboardCommon.DashboardSqlDataSource)fdsource;
                            dsource = sqlSource;
                            cont.ConfigureDataConnection += (s, e) =>
                            {
                                if (e.ConnectionName == sqlSource.ConnectionName)
                                {
                                    var parameters = provider.GetDataConnectionParameters(e.ConnectionName);

                                    e.ConnectionParameters = parameters;

                                }
                            };
                        }
                    }


                    // The exporter needs the hosting environment, taken from the current request's
                    // services.
                    var hosting = this.HttpContext.RequestServices.GetService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>();

                    var exporter = new AspNetCoreDashboardExporter(cont, hosting);



                    // The export takes the dashboard by id through the configurator's storage and
                    // applies state0, so the query-driven parameters affect the exported data.
                    exporter.ExportToExcel(dashboardCurrentId, stream, state0);

                    // For example, login "ana", module "vendas" and dashboard "d1" give
                    // "ana_vendas_d1_.xlsx" in wwwroot/temp. An older file with that name is
                    // deleted before writing.
                    string j = login + "_" + modulo + "_" + tem_img + "_.xlsx";
                    filePath = Directory.GetCurrentDirectory() + "/wwwroot/temp/" + j;

                    if (System.IO.File.Exists(filePath)) System.IO.File.Delete(filePath);

                    // The export leaves the stream position at the end. Rewinding is needed
                    // because SaveFile copies from the current position.
                    stream.Position = 0;
                    SaveFile(stream, filePath);

                    // Only the file name is returned; EnviaIA passes the temp folder separately.
                    return j;


                }

            }

            catch (Exception ex)
            {
                grava_log("Erro ao processar: " + ex.Message, "");
            }
            // Also reached when dashboardCurrentId is empty, in which case nothing is exported.
            return null;

        }

        /// <summary>
        /// Returns the number of days in the date's month. For example, February of a leap year
        /// gives 29.
        /// </summary>
        public int ultimo_dia(DateTime data)
        {
            return DateTime.DaysInMonth(data.Year, data.Month);
        }

        /// <summary>
        /// Copies the rest of the stream into a newly created file. Any exception is swallowed, so
        /// geradados returns the file name even if writing failed.
        /// </summary>
        private void SaveFile(MemoryStream stream, string path)
        {
            try
            {
                using (FileStream fileStream = System.IO.File.Create(path))
                {
                    stream.CopyTo(fileStream);
                }
            }
            catch { }
        }



    }
}
