/*
 * Serves the password-change page and saves a new password sent as JSON. The GET action resolves
 * the company and login from the query, the context or an encrypted query string, stores the login
 * in ContextManager and sets the terms-acceptance view flags from config.ini. salvarsenha reads
 * that stored login back, so it depends on the page having been opened first. It then checks terms
 * acceptance through stermo, password strength and reuse, updates the usuarios table and the
 * history, and clears the change flags. sair picks a redirect target from the query and the
 * session role.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using Microsoft.Extensions.Configuration;
using System.Net.NetworkInformation;
using Microsoft.VisualBasic;
using Microsoft.AspNetCore.Http;
using System.IO;
using Microsoft.Extensions.Primitives;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using TelleNo.Architecture.Web; // Para acessar o ContextManager
using TelleNo.Architecture.Web.Controllers;

namespace TelleNo.Architecture.Web.Controllers
{
    public class Modulos_senhaController : BaseController
    {
        /// <summary>
        /// Login for the current action: Modulos_senha resolves it, while salvarsenha and stermo
        /// reload it from ContextManager when it is empty.
        /// </summary>
        private string login = "";
        /// <summary>
        /// Assigned only in Modulos_senha; stermo writes whatever value this instance holds into
        /// aceite.csv.
        /// </summary>
        private string vempresa = "";

[HttpGet("Modulos_senha")]
public IActionResult Modulos_senha()
{
    ViewBag.senhaForteDesabilitada = SenhaForteDesabilitada();

    // With no session login, a fresh context id is generated and kept for the view and the request
    // items, and its creation time is recorded in the context.
    if (Session("login") == "")
    {
        string xuuid = Guid.NewGuid().ToString("N");
        ViewBag.ctx = xuuid;
        HttpContext.Items["ctx"] = xuuid;
        ContextManager.SetValue("criadoem", DateTime.Now.ToString("o"));
        ViewBag.ctx = xuuid;
    }

    vempresa = Request.Query["lempresa"] + "";
    if (string.IsNullOrEmpty(vempresa.Trim())) { vempresa = ContextManager.GetValue("lempresa") ?? ""; }
    // The query login is taken only when a session login exists; otherwise it falls back to the
    // value already in the context.
    login = Session("login") != "" ? Request.Query["login"] + "" : "";
    if (string.IsNullOrEmpty(login.Trim())) { login = ContextManager.GetValue("login") ?? ""; }

    // Lógica de decriptografia do login
    string xurl = Microsoft.AspNetCore.Http.Extensions.UriHelper.GetDisplayUrl(HttpContext.Request);
    int xp = xurl.IndexOf("?");
    // Without a login, everything after '?' with "login=" removed is treated as ciphertext:
    // "?login=XYZ" gives "XYZ". Any other parameters in the query stay in that string.
    if (xp > 0 && login == "")
    {
        string velogin = xurl.Substring(xp + 1);
        string vxusernameencript = velogin.Replace("login=", "");
        login = decifrar(vxusernameencript);
        // If decifrar returns its input unchanged, the text was not ciphered, so it is discarded.
        if (login == vxusernameencript) { login = ""; } // só aceita login vindo cifrado
    }
    // Stored even when empty, so salvarsenha never reuses a login left over from an earlier page
    // load.
    ContextManager.SetValue("login", login);

    // Lógica de Aceite/Primeiro Acesso
    string acaosss;
    string cbaceite = cread(mpathr() + "\\config.ini", "cbaceite", "", 0).Trim();
    // The terms flow runs only when cbaceite is exactly "true"; any other value hides the terms.
    if (cbaceite == "true")
    {
        // Primeiro acesso pelo aplicativo (app=true)
        if (Request.Query["username"] != "" && string.Equals(Microsoft.VisualBasic.Strings.Trim(Request.Query["app"]), "true", StringComparison.OrdinalIgnoreCase))
        {
            string vxusename = Request.Query["username"];
            // Both the lower-case and upper-case keys are checked, and the non-short-circuit &
            // always evaluates both reads. The key is written below with the username's original
            // casing.
            if (string.IsNullOrEmpty(cread(mpathr() + "\\config.ini", Microsoft.VisualBasic.Strings.LCase(vxusename) + "_primacesso", "", 0).Trim()) &
                string.IsNullOrEmpty(cread(mpathr() + "\\config.ini", Microsoft.VisualBasic.Strings.UCase(vxusename) + "_primacesso", "", 0).Trim()))
            {
                string vacao = "primeiro acesso: " + vxusename;
                StreamWriter sw = new StreamWriter(mpathr() + "/aceite.csv", true, System.Text.Encoding.Default);
                sw.WriteLine(vempresa + ";" + vxusename + ";" + DateTime.Now.ToString() + ";;" + vacao + ";" + "mobile");
                sw.Close();
                cwrite(mpathr() + "\\config.ini", vxusename + "_primacesso", DateTime.Now.ToString(), mpathr());
                cwrite(mpathr() + "\\config.ini", "acao", "", mpathr());
                // The app path always ends with an empty 204, whether or not this is the first
                // access.
                Response.StatusCode = 204;
                return new EmptyResult();
            }
            Response.StatusCode = 204;
            return new EmptyResult();
        }

        // Primeiro acesso: exibe os termos
        if (string.IsNullOrEmpty(cread(mpathr() + "\\config.ini", login + "_primacesso", "", 0).Trim()))
        {
            // A login without a _primacesso entry sees the terms and has its exit buttons hidden.
            // An empty login looks up the bare key "_primacesso".
            ViewBag.itermoVisible = "block";
            ViewBag.ASPxsairVisible = false;
            ViewBag.ASPxButton1Visible = false;
            ViewBag.Label1Text = "Por favor, aceite nossos termos, ao final, para continuar!";
        }
    }
    else
    {
        ViewBag.itermoVisible = "none"; // Termos não visíveis
        ViewBag.ASPxsairVisible = true;
    }
    // One-time notice: the flag is cleared in the context once it has been shown.
    if (Session("mudanca") == "sim")
    {
        ViewBag.hnotificacao = "Alteração de senha requerida!";
        ContextManager.SetValue("mudanca", "");
    }

    return View();
}

        [HttpPost]
        public ActionResult salvarsenha([FromBody] Isenha xsenha)

        {
            try
            {
                // Comes from the context written by Modulos_senha, not from the request body.
                login = ContextManager.GetValue("login") ?? "";

                // An empty string means acceptance passed; any other text is the error returned to
                // the client.
                string resultStermo = stermo(xsenha.cbaceito, xsenha.itermoVisible);
                if (resultStermo != "")
                {
                    return Json(new { success = false, message = resultStermo });
                }

                // 1. Pega os valores dos campos

                string senhanova = xsenha.senha;

                // 2. Validação Inicial
                if (senhanova == "" || senhanova == null)
                {
                    return Json(new { success = false, message = traduz("Senha requerida!") });
                }

                // 3. Validação da Força da Senha
                bool senhaForteDesabilitada = SenhaForteDesabilitada();
                if (!senhaForteDesabilitada)
                {
                    // Needs 8+ characters, an ASCII letter, a digit, and a character that is
                    // neither ASCII alphanumeric nor whitespace. "abc12345" fails for lack of a
                    // special character; "abc1234!" passes. A non-ASCII letter such as "é" counts
                    // as special.
                    if (senhanova.Length < 8 ||
                                                !System.Text.RegularExpressions.Regex.IsMatch(senhanova, "[A-Za-z]") ||
    !System.Text.RegularExpressions.Regex.IsMatch(senhanova, "[0-9]") ||
    !System.Text.RegularExpressions.Regex.IsMatch(senhanova, "[^a-zA-Z0-9\\s]"))
                    {
                        return Json(new { success = false, message = traduz("A senha deve ter ao menos 8 caracteres, letra, número e caractere especial.") });
                    }
                }

                // 4. Validação de Senha Antiga
                string vopass = "";
                // Doubling quotes keeps a login containing an apostrophe inside the SQL literal.
                DataTable dt = ExecutaSQLDataTable("Select * from usuarios where usuario='" + login.Replace("'", "''") + "'", fconexaou(), "sqlite");
                if (dt != null && dt.Rows.Count > 0)
                {
                    vopass = decifrar(snull(dt.Rows[0]["pass"], ""));
                }

                //CASO CONTENHA UMA SENHA ANTIGA NAO PODE UTILIZAR
                string usadas = read(mpathr() + "\\modulos.ini", Microsoft.VisualBasic.Strings.Trim(login) + "_usadas", "");
                if (!string.IsNullOrEmpty(usadas))
                {
                    usadas = (decifrar(usadas));
                    // The history is comma-separated and starts with a comma: first use stores
                    // ",abc1234!", which splits into "" and "abc1234!". The match is exact and
                    // case-sensitive. The empty element can never match, because empty passwords
                    // were rejected above.
                    string[] usadasxjj = Microsoft.VisualBasic.Strings.Split(
                                             usadas,
                                             ",",
                                             -1,       // todas as ocorrências
                                             Microsoft.VisualBasic.CompareMethod.Binary
                                             );
                    if (usadasxjj.Contains(senhanova))
                    {
                        return Json(new { success = false, message = traduz("Senha já utilizada! Não pode ser repetida!!")});

                    }

                }
                // 5. Atualização do Banco de Dados
                string sql = "Update usuarios set pass='" + Cifra(xsenha.senha).Replace("'", "''") + "' where usuario='" + login.Replace("'", "''") + "'";
                // A non-empty result is treated as the error text.
                string erro = rodascalar(sql, fconexaou(), "sqlite");

                if (erro != "")
                {
                    return Json(new { success = false, message = traduz("Erro ao salvar senha: " + erro) });
                }

                // Appended only after the database update succeeded, so a failed update leaves the
                // history unchanged; the whole list is re-encrypted.
                usadas += "," + xsenha.senha;
                write(mpathr() + "\\modulos.ini", Microsoft.VisualBasic.Strings.Trim(login) + "_usadas", Cifra(usadas), mpathr(), "", "");

                // Apaga arquivo de incorretos (se existir)
                string caminhoInc = mpathr() + "\\incorretos\\" + Path.GetFileName(login) + ".ini";
                // Path.GetFileName drops directory parts of the login, so the path stays inside
                // the incorretos folder.
                if (System.IO.File.Exists(caminhoInc))
                {
                    System.IO.File.Delete(caminhoInc);
                }

                // Flags no modulos.ini
                write(mpathr() + "\\modulos.ini", login + "_mudanca", "False", mpathr(), "", "");

                cwrite(mpathr() + "/config.ini", login + "_ultsenha", DateTime.Now.ToString(), "");

                ViewBag.senhaalteradaValue = "sim";

                // Atualiza flag "mudanca" no banco
                string sqliteN = "Update usuarios set mudanca='' where usuario='" + login.Replace("'", "''") + "'";
                string rodouN = rodascalar(sqliteN, fconexaou(), "sqlite");
                // By this point the password and history are already written; a failure here is
                // still reported as a failed save.
                if (rodouN != "")
                {
                    return Json(new { success = false, message = traduz("Erro ao salvar senha: " + rodouN) });
                }

                // 6. Resposta de Sucesso (formato esperado pelo JS)
                return Json(new { success = true, message = "Senha salva com sucesso!" });

            }
            catch (Exception ex)
            {
                // Trata erros em C#
                return Json(new { success = false, message = $"Houve um erro ao salvar a senha: {ex.Message}" });
            }
        }
                [HttpPost]
        public ActionResult sair()
        {
    // Checks run in order: id=prim wins, then adm "usuario"; any adm other than "sim", including
    // empty, goes to Mmodulos. Only "sim" reaches Admin.
    if (Request.Query["id"] == "prim") {
         

                return RedirectToAction("Login", "Login");
            }
    if (Session("adm") == "usuario")
    {

                return RedirectToAction("ListaUsuario", "ListaUsuario");
            }
    if (Session("adm") != "sim") {
       

                return RedirectToAction("Mmodulos", "Mmodulos");
    }



            return RedirectToAction("Admin", "Admin");
        }
        /// <summary>
        /// Returns "" to let the save continue, or a message that stops it.
        /// </summary>
        public string stermo(string cbaceito, string itermoVisible)
        {
            if (string.IsNullOrEmpty(login)) { login = ContextManager.GetValue("login") ?? ""; }
            // An HTML checkbox posts "on" when ticked; anything else, including null, counts as
            // not accepted.
            if (cbaceito== "on") { cbaceito = "true"; }
            else
                    cbaceito = "false";
            if (ViewBag.senhastatusValue == "nao")
            {
                return ("Erro! A senha necessita ser forte!");
            }
            // Logged on every call, before acceptance is evaluated.
            grava_log("salvo aceite", login, itermoVisible + "//" + cbaceito, 1);
            // Acceptance is enforced only when the client reports the terms as shown ("block", as
            // set by Modulos_senha).
            if (itermoVisible == "block")
            {
                if (cbaceito == "false")
                {
                    return ("Sem o Aceite não é possível acessar o sistema!!");
                }

                    // aceite_novo.db is renamed only when aceite.db is absent, so an existing
                    // aceite.db is never replaced.
                    if (!System.IO.File.Exists(mpathr() + "\\aceite.db") && System.IO.File.Exists(mpathr() + "\\aceite_novo.db"))
                    {
                        System.IO.File.Move(mpathr() + "\\aceite_novo.db", mpathr() + "\\aceite.db");
                    }
                // The pending acao value goes into the CSV line and is cleared below once
                // recorded.
                string vacao = (cread(mpathr() + "\\config.ini", "acao", "", 0)).Trim();
                try
                {
                    StreamWriter sw = new StreamWriter(mpathr() + "\\aceite.csv", true, System.Text.Encoding.Default);
                    sw.WriteLine(vempresa + ";" + login + ";" + System.DateTime.Now.ToString() + ";;" + vacao);
                    sw.Close();

                    // Uses the same key Modulos_senha checks, so the terms are not shown again for
                    // this login.
                    cwrite(mpathr() + "\\config.ini", login + "_primacesso", DateTime.Now.ToString(), mpathr());
                    cwrite(mpathr() + "\\config.ini", "acao","",mpathr());
                    grava_log("salvo aceite", login, "", 0);
                    return ("");

                }
                catch (Exception e)
                {
                    // Write failures are only logged; control falls through to return "", so the
                    // password save still proceeds.
                    grava_log("Erro ao salvar primeiro acesso: ", e.Message, "", 0);
                }
            }
            return ("");
        }
    }
}
