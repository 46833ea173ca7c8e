/*
 * Builds the application page for a logged-in user or answers a mobile app request. A new context
 * id is made when the session has no login, a creation stamp older than ten hours ends the
 * session, and remember-me cookies are written or expired. Company, module, password and login
 * come from the query string, form and session. App requests are checked against an external SQL
 * source or the local usuarios table and end in carrega_app_ordenado. Browser requests get the
 * company dropdown, the table from recarrega and, when a licence file exists, contract and seat
 * details. Exceptions are reported with the stage kept in Posicao.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using Docnet.Core.Models;
using DevExpress.Data;
using DevExpress.Xpo.DB;
using ExcelDataReader;
using iText.Layout.Borders;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Localization;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.FileIO;
using Newtonsoft.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using Microsoft.AspNetCore.Hosting;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ViewAplicativosController : BaseController
    {
        // GET: ViewAplicativosController 
        [HttpGet("ViewAplicativos")]
        public IActionResult ViewAplicativos(string lempresa)
        {
            // aaa and wf are reused in turn for unrelated values: connection text, paths, company
            // lists, config entries and the friendly name.
            string aaa;
            string cc;
            string wf;
            string txtsenha;
            string login;

            // Without a session login a fresh context id is made. The "N" format gives 32 hex
            // digits with no hyphens, and the same value goes to the view, HttpContext.Items and
            // the X-Ctx header, while criadoem starts the idle clock.
            if (string.IsNullOrEmpty(Session("login")))
            {
                Guid g = Guid.NewGuid();
                string hashCode = g.ToString("N");
                ViewBag.ctx = hashCode; HttpContext.Items["ctx"] = hashCode;  // o View Component vai ler isso
                Response.Headers["X-Ctx"] = hashCode;                         // redundância
                ContextManager.SetValue("criadoem", DateTime.Now.ToString("o")); // ISO 8601
            }
            else
            {
                // With a login present, the view reuses the context id already held by
                // ContextManager.
                ViewBag.ctx = ContextManager.GetValue("ctx");
            }
            // The action argument takes effect only here and where it is stored further down. The
            // lempresa variable is later overwritten from the query string.
            if (!string.IsNullOrEmpty(lempresa))
            {
                ContextManager.SetValue("dtdados", null);
                cwrite($"{mpathr()}/config.ini", $"{ContextManager.GetValue("login")}_ultempresa", lempresa);
            }
            // The last company is read back under the session login, while the write just above
            // used ContextManager's login. A blank result leaves the later dropdown choice
            // untouched.
            string lempresau = cread($"{mpathr()}//config.ini", $"{Session("login")}_ultempresa", "");
            // Timeout de sessão simples: se criadoem for mais
            // antigo que 10 horas, expira e pergunta login novamente
            var criadoem = ContextManager.GetValue("criadoem");
            // The stamp is renewed on every visit, so the ten hours count from the last visit: a
            // stamp 9 hours old is refreshed, and one 11 hours old ends the session. A stamp that
            // does not parse skips the check entirely.
            if (!string.IsNullOrEmpty(criadoem) && DateTime.TryParse(criadoem, out var t0))
            {
                if (DateTime.Now > t0.AddHours(10))
                {
                    // forçar novo login
                    ContextManager.SetValue("ctx", null);
                    ContextManager.SetValue("criadoem", null);
                    return this.RedirectToAction("modulos_sair", "modulos_sair",
                                     new { ctx = ContextManager.GetCurrentCtx() });

                }
                else
                {
                    // renova o “ping”
                    ContextManager.SetValue("criadoem", DateTime.Now.ToString("o"));
                }
            }
            string iconabas = "./SystemImages/favicon.ico";
            string modulo = "";
            string txtsenhat = ContextManager.GetValue("senha") ?? string.Empty;
            // These dashboard and filter keys are emptied on each visit, so values from an earlier
            // dashboard do not carry into this page.
            ContextManager.SetValue("dashboardid", "");
            ContextManager.SetValue("cusparam", "");
            ContextManager.SetValue("tfiltro", "");
            ContextManager.SetValue("tfiltro2", "");
            ContextManager.SetValue("tfiltro3", "");
            ContextManager.SetValue("tfiltro4", "");
            ContextManager.SetValue("dt1", "");
            ContextManager.SetValue("dt2", "");
            ContextManager.SetValue("pick1", "");
            ContextManager.SetValue("pick2", "");

            ContextManager.SetValue("dashid", "");


            // When a remember-me user id is waiting in the session, the userid and senha cookies
            // are written for 365 days and the session values are emptied. An empty or missing id
            // expires both cookies by dating them to the day before.
            if (Session("CookieRememberUserId") != null)
            {
                if (Session("CookieRememberUserId")?.ToString() != string.Empty)
                {
                    var cookieOptions = new CookieOptions
                    {
                        Expires = DateTime.UtcNow.AddDays(365), // Expira em 365 dias
                        Path = "/", // Isso garante que o cookie estará disponível em todo o site
                        HttpOnly = true, // Mantém o cookie fora do alcance do JavaScript
                        IsEssential = true,
                    };

                    // If the accessor or its HttpContext is null, the null-conditional calls skip
                    // the cookie write.
                    _httpContextAccessor?.HttpContext?.Response.Cookies.Append("userid", Session("CookieRememberUserId")?.ToString() ?? "", cookieOptions);
                    _httpContextAccessor?.HttpContext?.Response.Cookies.Append("senha", Session("CookieRememberPassword")?.ToString() ?? "", cookieOptions);
                    ContextManager.SetValue("CookieRememberUserId", "");
                    ContextManager.SetValue("CookieRememberPassword", "");
                }
                else
                {
                    var cookieOptions = new CookieOptions
                    {
                        Expires = DateTime.UtcNow.AddDays(-1), // Expira no passado, forçando a remoção
                        Path = "/", // Isso garante que o cookie estará disponível em todo o site
                        HttpOnly = true, // Mantém o cookie fora do alcance do JavaScript
                        IsEssential = true,
                    };

                    _httpContextAccessor?.HttpContext?.Response.Cookies.Append("userid", string.Empty, cookieOptions);
                    _httpContextAccessor?.HttpContext?.Response.Cookies.Append("senha", string.Empty, cookieOptions);
                }

            }
            else//senao tem, apaga os cookies
            {
                var cookieOptions = new CookieOptions
                {
                    Expires = DateTime.UtcNow.AddDays(-1), // Expira no passado, forçando a remoção
                    Path = "/", // Isso garante que o cookie estará disponível em todo o site
                    HttpOnly = true, // Mantém o cookie fora do alcance do JavaScript
                    IsEssential = true,
                };

                _httpContextAccessor?.HttpContext?.Response.Cookies.Append("userid", string.Empty, cookieOptions);
                _httpContextAccessor?.HttpContext?.Response.Cookies.Append("senha", string.Empty, cookieOptions);
            }


            if (!string.IsNullOrEmpty(lempresa))
            {
                ContextManager.SetValue("dtdados", null);
                ContextManager.SetValue("lempresa", lempresa);
            }
            // The dropdown list starts empty. The placeholder and the companies are added after
            // the login checks.
            var items = new List<SelectListItem>(new SelectList(""));

            ContextManager.SetValue("primav", "");
            ContextManager.SetValue("tipomodulo", "");
            ContextManager.SetValue("errocon", "");
            ContextManager.SetValue("nn", "");
            ContextManager.SetValue("dsto", "");
            ContextManager.SetValue("le_conexoes", "");
            ContextManager.SetValue("dashboardid", "");
            // loadingtransp is a percentage turned into a fraction, so "40" gives 0.4. A value
            // that is not a number throws from int.Parse, and this read sits outside the try
            // block.
            wf = Strings.Trim(cread($"{mpathr()}//config.ini", "loadingtransp", "", 0));
            if (wf != "")
            {
                ViewBag.transp = (int.Parse(wf) / 100.0); // lbltransparente
            }
            wf = Strings.Trim(cread($"{mpathr()}//config.ini", "biweb", "BI Web", 0));
            ViewBag.LabelmText = wf;
            // A blank tema leaves ViewBag.tema unset.
            wf = Strings.Trim(cread($"{mpathr()}//config.ini", "tema", "", 0));
            if (wf != "")
            {
                ViewBag.tema = wf;
            }
            // ColorConverter accepts names or hex such as "#204080", which gives R 32, G 64 and B
            // 128.
            wf = Strings.Trim(cread($"{mpathr()}//config.ini", "cardcolor", "", 0));
            if (wf != "")
            {
                ColorConverter cor = new ColorConverter();
                var cc2 = cor.ConvertFromString(wf);
                if (cc2 != null)
                {
                    System.Drawing.Color cc3 = (System.Drawing.Color)cc2;
                    ViewBag.r = cc3.R;
                    ViewBag.g = cc3.G;
                    ViewBag.bx = cc3.B;
                }
            }
            ViewBag.ccVisible = false;
            ViewBag.qtdusuariosVisible = false;
            ViewBag.mconfiguracoesVisible = true;
            ViewBag.mfavVisible = true;
            ViewBag.licencVisible = false;
            // The path of estatistica.mdb is appended straight to the connection prefix read from
            // config.ini.
            aaa = cread(mpathr() + "//config.ini", "conexao32e", "conexao64e", 0);

            aaa = aaa + mpathr() + "//estatistica.mdb";
            // IndexOf returns -1 when the text is absent, so adding 1 and testing above 0 means
            // "62102" appears anywhere in the scheme and host.
            if (String.Format("{0}://{1}", Request.Scheme, Request.Host).IndexOf("62102") + 1 > 0)
            {
                ViewBag.licenc1Href = "licenciamento";
                ViewBag.licenc2Href = "licenciamento";
                ViewBag.A2Href = "Historico";
            }

            // Posicao records the last stage reached and is printed by the catch block, so an
            // error message shows roughly where the failure happened.
            int Posicao = 0;



            try
            {
                // The query string has first say for all four values. The form fills only blanks,
                // and the session fills whatever is still blank afterwards.
                lempresa = Request.Query["lempresa"].ToString();
                modulo = Request.Query["modulo"].ToString();
                txtsenhat = Request.Query["senha"].ToString();
                login = Request.Query["login"].ToString();

                if (Request.HasFormContentType)
                {
                    if (Request.Form != null && Request.Form.Count() > 0)
                    {
                        // The form tries "lempresa" then "hlempresa", and "modulo" then "hmodulo".
                        // The password falls back to the session inside this branch, while the
                        // login falls back to it only further down.
                        if (lempresa.Trim() == "" && !string.IsNullOrEmpty(Request.Form["lempresa"]))
                        {
                            lempresa = Request.Form["lempresa"].ToString();
                        }
                        if (lempresa.Trim() == "" && !string.IsNullOrEmpty(Request.Form["hlempresa"]))
                        {
                            lempresa = Request.Form["hlempresa"].ToString();
                        }
                        if (modulo == "")
                        {
                            modulo = Request.Form["modulo"].ToString();
                        }
                        if (modulo.Trim() == "")
                        {
                            modulo = Request.Form["hmodulo"].ToString();
                        }
                        if (txtsenhat.Trim() == "")
                        {
                            txtsenhat = Request.Form["senha"].ToString();
                        }
                        if (txtsenhat.Trim() == "")
                        {
                            txtsenhat = ContextManager.GetValue("senha") ?? string.Empty;
                        }
                        if (login.Trim() == "")
                        {
                            login = Request.Form["login"].ToString();
                        }
                    }
                };

                // A non-blank company is stored in the session, and a blank one is taken from it.
                if (lempresa.Trim() == "")
                {
                    lempresa = (ContextManager.GetValue("lempresa") ?? string.Empty);
                }
                else
                {
                    ContextManager.SetValue("lempresa", lempresa);
                }
                Posicao = 1;
                // Both log settings are copied from config.ini into the session on every request.
                ContextManager.SetValue("mlog", Strings.Trim(cread(mpathr() + "/\\config.ini", "mlog", "", 0)));
                ContextManager.SetValue("elog", Strings.Trim(cread(mpathr() + "/\\config.ini", "elog", "", 0)));
                // v is set to true here, is not changed afterwards, and gates the app shortcut
                // further down.
                bool v = true;

                if (modulo == "")
                {
                    modulo = (ContextManager.GetValue("modulo") ?? string.Empty);
                }
                if (login.Trim() == "")
                {
                    login = (ContextManager.GetValue("login") ?? string.Empty);
                }

                // Both the raw and the decrypted password are kept, because the local user lookup
                // accepts a stored pass equal to either one.
                txtsenha = decifrar(snull(txtsenhat, ""), key: false, operacao: true);
                // App requests authenticate with the "username" and "password" query keys instead
                // of the values resolved above.
                if (EhRequisicaoApp())
                {
                    txtsenhat = Request.Query["password"].ToString();
                    txtsenha = decifrar(snull(txtsenhat, ""), key: false, operacao: true);
                    Posicao = 2;
                    login = Request.Query["username"];
                    ContextManager.SetValue("dashs", "");
                    string ssqlexterno = obtem_externo("sql_externo", "");
                    string conexao_externo = obtem_externo("conexao_externo", "");
                    string tipo_externo = obtem_externo("tipo_externo", "");
                    // Strings.InStr returns a 1-based position and 0 when the text is absent, so
                    // these tests mean "contains". A connection without its own provider gets one
                    // for PostgreSQL or SQLite. Oracle and MySQL types without "direct" get
                    // Direct=True and the type with "client" removed, so "mysqlclient" appends
                    // ";Direct=True;provider=mysql".
                    if ((Strings.InStr(Strings.LCase(tipo_externo), "postgre", 0) > 0
                        | Strings.InStr(Strings.LCase(tipo_externo), "postgreclient", 0) > 0)
                        & (Strings.InStr(Strings.LCase(conexao_externo), "provider=", 0) == 0))
                    {
                        conexao_externo = conexao_externo + ";provider=postgreSQL";
                    }
                    else if ((Strings.InStr(Strings.LCase(tipo_externo), "sqlite", 0) > 0)
                   & (Strings.InStr(Strings.LCase(conexao_externo), "provider=", 0) == 0))
                    {
                        conexao_externo = conexao_externo + ";provider=SQLite";
                    }
                    else if ((Strings.InStr(Strings.LCase(tipo_externo), "oracle", 0) > 0
                        | Strings.InStr(Strings.LCase(tipo_externo), "oracleclient", 0) > 0
                        | Strings.InStr(Strings.LCase(tipo_externo), "mysql", 0) > 0
                        | Strings.InStr(Strings.LCase(tipo_externo), "mysqlclient", 0) > 0)
                        & (Strings.InStr(Strings.LCase(conexao_externo), "direct", 0) == 0))
                    {
                        conexao_externo = conexao_externo + ";Direct=True;provider=" + Strings.Replace(tipo_externo, "client", "", 1, -1, 0);
                    }
                    ValidaDados(login, 0);
                    ValidaDados(txtsenha, 0);
                    ValidaDados(ssqlexterno, 0);
                    tipo_externo = acha_tipoc(tipo_externo);

                    bool usuarioencontrado = false;
                    string empresa = "";
                    // The external lookup runs only when the SQL, the connection and the type are
                    // all non-blank.
                    if ((!string.IsNullOrEmpty(Strings.Trim(ssqlexterno)))
                   & (!string.IsNullOrEmpty(Strings.Trim(conexao_externo)))
                   & (!string.IsNullOrEmpty(Strings.Trim(tipo_externo))))
                    {
                        // #login# is replaced with the login, with each ' doubled. The logged copy
                        // is taken before #senha# is filled in, so the log holds the login but not
                        // the password text.
                        ssqlexterno = Strings.Replace(ssqlexterno, "#login#", login?.Replace("'", "''"), 1, -1, 0);
                        string ssqlexternolog = ssqlexterno;

                        aaa = obtem_externo("chavecripto", "");
                        // When chavecripto is "true", the placeholder receives
                        // passwordEncryptSHA's result instead of the decrypted password.
                        if (aaa != "true")
                        {
                            ssqlexterno = Strings.Replace(ssqlexterno, "#senha#", txtsenha?.Replace("'", "''"), 1, -1, 0);
                        }
                        else
                        {
                            //gera chave de criptografia SHA1
                            ssqlexterno = Strings.Replace(ssqlexterno, "#senha#", passwordEncryptSHA(txtsenha), 1, -1, 0);
                        }
                        Posicao = 3;
                        grava_log("sql externo-2", ssqlexternolog, aaa);

                        // The text "path" in the connection string is replaced by the value of
                        // mpath("") before the query runs.
                        DataTable dexterno = ExecutaSQLDataTable(ssqlexterno, Strings.Replace(conexao_externo,
                                                          "path", mpath(""), 1, -1, 0), tipo_externo, "");
                        if (dexterno != null)
                        {
                            if (dexterno.Rows.Count > 0)
                            {
                                // Only the first returned row is read, and its empresa becomes the
                                // user's company.
                                empresa = Strings.Trim(snull(dexterno.Rows[0]["empresa"].ToString(), ""));
                                // A result without a dashs column throws here, the error is
                                // ignored, and dashs keeps the empty value set earlier.
                                try
                                {
                                    ContextManager.SetValue("dashs", snull(dexterno.Rows[0]["dashs"], ""));
                                }
                                catch (Exception)
                                {
                                }
                                usuarioencontrado = true;
                            }
                            else
                            {
                                grava_log("sql externo", "nao encontrado", "");
                            }
                        }

                    }

                    // If the external source is not configured or finds nobody, the local usuarios
                    // table is tried with the login and either password form.
                    if (!usuarioencontrado)
                    {
                        DataTable d_usu = ExecutaSQLDataTable("Select empresa from usuarios where usuario='" + login?.Replace("'", "''") + "' and (pass='" + txtsenha?.Replace("'", "''") + "' or pass='" + txtsenhat?.Replace("'", "''") + "')", fconexaou(), "sqlite");
                        if (d_usu != null)
                        {
                            if (d_usu.Rows.Count > 0)
                            {
                                Posicao = 4;
                                empresa = Strings.Trim(snull(d_usu.Rows[0]["empresa"].ToString(), ""));
                                usuarioencontrado = true;
                            }
                            else
                            {
                                usuarioencontrado = false;
                            }
                        }
                    }

                    Posicao = 5;
                    grava_log("usu1a", usuarioencontrado.ToString(), empresa);

                    ViewBag.ddlNomeEmpresa = new SelectList(items, "Value", "Text");
                    // An app login that yields no company is answered with a JSON failure instead
                    // of a view.
                    if (!string.IsNullOrEmpty(Strings.Trim(empresa)))
                    {
                        ContextManager.SetValue("lempresa", Strings.Trim(empresa));
                        lempresa = empresa;
                    }
                    else
                    {
                        grava_log("login mobile inválido", login, "app=true");
                        return Json(new { sucesso = false, status = "false", app = "true", erro = "Senha inválida!", mensagem = "Senha inválida!" });
                    }

                }
                else
                {
                    // Browser requests with no login from any source end at modulos_sair, carrying
                    // the current context id.
                    if (string.IsNullOrEmpty(login))
                    {
                        return this.RedirectToAction("modulos_sair", "modulos_sair", new
                        {
                            ctx = ContextManager.GetCurrentCtx()
                        });
                    }
                }

                Posicao = 6;
                // A licence result of "-2" writes a message and renders the view without the rest
                // of the data.
                if (validacao() == "-2")
                {
                    respwrite("Licenciamento inválido.");
                    return View();
                }

                Posicao = 7;
                iconabas = Strings.Trim(cread(mpathr() + "\\config.ini", "icon_abas", "./SystemImages/favicon.ico", 0));
                // The context id is re-read from ContextManager, replacing the value chosen at the
                // start of the action.
                ViewBag.ctx = Convert.ToString(ContextManager.GetValue("ctx"));
                RegistrarUsuarioAtivoAtual(Session("login"));

                // Users other than adm, master or multi lose the configuration, company and
                // profile menus.
                if (Session("login") != "adm" & (Session("login") != "master") & (Session("multi") != "true"))
                {
                    ViewBag.mconfiguracoesVisible = false;
                    ViewBag.mempresasVisible = false;
                    ViewBag.mperfis = false;
                }
                // The placeholder goes to index 0, and the companies are appended after it.
                items.Insert(0, new SelectListItem() { Value = "Selecione uma empresa", Text = ("Selecione uma empresa") });

                cc = readu("logo", login).Replace("./", "~/");
                if (ArquivoDoSiteExiste(cc))
                {
                    ViewBag.imgUsuarioImageUrl = cc;
                    ViewBag.imgUsuarioWidth = 45;
                    ViewBag.imgUsuarioHeight = 45;
                }
                else
                {
                    ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png";
                    ViewBag.imgUsuarioWidth = 45;
                    ViewBag.imgUsuarioHeight = 45;
                }
                aaa = mpath("");
                // The friendly name is stored encrypted and is decrypted before it becomes the
                // tooltip.
                wf = decifrar(readu("amigavel", login), key: false);
                ViewBag.Lblusuariotooltip = wf;

                if (string.IsNullOrEmpty(Strings.Trim(ViewBag.lblusuarioText)))
                {
                    ViewBag.lblusuarioText = Session("login");
                }

                if (wf.Length > 15)
                {
                    wf = wf.Substring(0, 15) + "...";
                }


                // Browser sessions whose adm and criador flags are both other than "sim" are
                // treated as lost and redirected. App requests skip this check.
                if ((Session("adm") != "sim" & (Session("criador") != "sim") & !EhRequisicaoApp()))
                {
                    ViewBag.MensagemNotificacao = msg("Houve perda de sessão por login com outro usuário, por favor, refaça o login!", "erro");
                    return this.RedirectToAction("modulos_sair", "modulos_sair", new
                    {
                        ctx = ContextManager.GetCurrentCtx()
                    });
                }

                // Restricted users see only their current company instead of the reademps list.
                aaa = reademps();

                if (ContextManager.GetValue("lempresa") != "" & (ContextManager.GetValue("empresas") != "sim") & (ContextManager.GetValue("multi") != "true")
                   & (ContextManager.GetValue("login") != "adm") & (ContextManager.GetValue("login") != "master"))
                {
                    aaa = ContextManager.GetValue("lempresa") ?? string.Empty;
                }

                // Sorting happens before trimming, so a leading space changes an entry's position.
                // Blank entries from ",," or a trailing comma are skipped.
                var items_emps = aaa.Split(",", StringSplitOptions.None);
                Array.Sort(items_emps);
                for (int i = 0; i < items_emps.Length; i++)
                {
                    if (items_emps[i].Trim() != "")
                    {
                        items.Insert(items.Count(), new SelectListItem() { Value = items_emps[i].Trim(), Text = (items_emps[i].Trim()) });
                    }
                };
                ViewBag.ddlNomeEmpresa = new SelectList(items, "Value", "Text");

                // A restricted user with a company already set cannot change it in the dropdown.
                if (ContextManager.GetValue("lempresa") != "" & (ContextManager.GetValue("empresas") != "sim"))
                {
                    if ((ContextManager.GetValue("login") != "adm") & (ContextManager.GetValue("multi") != "true") & (ContextManager.GetValue("login") != "master"))
                    {
                        ViewBag.ddlNomeEmpresaEnabled = false;
                    }
                }
                else if (items.Count > 0 && lempresa != "Selecione uma empresa" && lempresa == "")
                {
                    var selectList = ViewBag.ddlNomeEmpresa as SelectList;
                    var selectedItem = selectList?.First();
                    if (selectedItem != null)
                    {
                        selectedItem.Selected = true;
                    }

                    ViewBag.ddlNomeEmpresa = selectList;

                    lempresa = selectedItem?.Value ?? "";
                    ContextManager.SetValue("lempresa", lempresa);
                }
                // The dropdown entry equal to the current company is marked as selected.
                if (lempresa != null && lempresa != "" && lempresa != "Selecione uma empresa")
                {
                    var selectList = ViewBag.ddlNomeEmpresa as SelectList;
                    var selectedItem = selectList?.Where(x => x.Value == lempresa)?.FirstOrDefault();
                    if (selectedItem != null)
                    {
                        selectedItem.Selected = true;
                    }

                    ViewBag.ddlNomeEmpresa = selectList;
                }
                // A saved last company is used only when it is non-blank. It is kept when the
                // resolved company is blank or equal to it; otherwise the session's company
                // replaces it. The result becomes lempresa, is marked selected and is stored back
                // in the session.
                if (lempresau != "")
                {
                    if (lempresa != lempresau & lempresa != "")
                    {
                        lempresau = ContextManager.GetValue("lempresa") ?? string.Empty;
                    }
                    lempresa = lempresau;
                    var selectList = ViewBag.ddlNomeEmpresa as SelectList;
                    var selectedItem = selectList?.Where(x => x.Value == lempresa)?.FirstOrDefault();
                    if (selectedItem != null)
                    {
                        selectedItem.Selected = true;
                    }

                    ViewBag.ddlNomeEmpresa = selectList;

                    ContextManager.SetValue("lempresa", lempresau);
                    lempresau = "";
                }
                else if (lempresa != null && lempresa != "" && lempresa != "Selecione uma empresa")
                {
                    var selectList = ViewBag.ddlNomeEmpresa as SelectList;
                    var selectedItem = selectList?.Where(x => x.Value == lempresa)?.FirstOrDefault();
                    if (selectedItem != null)
                    {
                        selectedItem.Selected = true;
                    }

                    ViewBag.ddlNomeEmpresa = selectList;
                }
                ViewBag.mfavVisible = true;

                // App requests leave here with carrega_app_ordenado's result. Because v stays
                // true, every app request that reaches this point takes this path.
                if ((EhRequisicaoApp() & v))
                {
                    return carrega_app_ordenado(login, lempresa);
                }

                // Browser requests get the table from recarrega and the user's lprojetos value,
                // which stays empty when no user row is found.
                ViewBag.TableData = recarrega(lempresa, login);
                ViewBag.lprojetos = "";
                DataTable dusuario = ExecutaSQLDataTable("Select * from usuarios where usuario='" + login?.Replace("'", "''") + "'", fconexaou(), "sqlite");
                if (dusuario != null && dusuario.Rows.Count > 0)
                {
                    ViewBag.lprojetos = snull(dusuario.Rows[0]["lprojetos"], "");
                }

                // The licence panel appears only when a licence file named after the session's
                // cnpj exists. That file is opened as an SQLite database, and the newest licenca
                // row by data is read.
                if (System.IO.File.Exists(mpathr() + "@\\licenciamento_" + ContextManager.GetValue("cnpj") + ".dll"))
                {
                    ViewBag.licencVisible = true;
                    string conexaolic = Strings.Trim(cread(mpathr() + "/config.ini", "conexao32", conexao64(0), 0)) + mpathr() + "@\\licenciamento_" + Session("cnpj") + ".dll;Version=3;";
                    string ssqllic = "SELECT * FROM licenca order by data desc";
                    string diversosservidores = "";
                    DataTable dlicenca = ExecutaSQLDataTable(ssqllic, conexaolic, "sqlite");
                    if (dlicenca != null && dlicenca.Rows.Count > 0)
                    {
                        DateTime? proximovencimento = proximoreal(dlicenca.Rows[0]["data_contrato"].ToString());
                        string datacontrato = dlicenca.Rows[0]["data_contrato"].ToString();
                        // A numeric contract date is read as year, month and day digits and shown
                        // as day/month/year. Fewer than eight characters make Substring throw,
                        // which lands in the catch block.
                        if (Information.IsNumeric(datacontrato))
                        {
                            if (datacontrato != null)
                            {
                                datacontrato = datacontrato.Substring(6, 2) + "/" + datacontrato.Substring(4, 2) + "/" + datacontrato.Substring(0, 4);
                            }
                            ViewBag.dtvctoForeColor = System.Drawing.Color.Black;
                            ViewBag.statusForeColor = System.Drawing.Color.Black;
                            ViewBag.dtcontratoText = "Data contrato: " + datacontrato;
                            ViewBag.dtvctoText = "Próximo vencimento: " + proximovencimento.ToString();
                            // The branches are tested in order, and only the first match sets the
                            // status text and colours. TimeSpan.Days truncates, so a due date
                            // later today counts as 0 days.
                            if (proximovencimento.Value < DateAndTime.Now)
                            {
                                ViewBag.dtvctoForeColor = System.Drawing.Color.Red;
                                ViewBag.statusForeColor = System.Drawing.Color.Red;
                                ViewBag.statusText = "Atenção: você tem valores vencidos!<br>em " + (3 - (proximovencimento - DateAndTime.Now).Value.Days).ToString() + " dias você perderá o acesso!";
                            }
                            else if ((proximovencimento - DateAndTime.Now).Value.Days == 0)
                            {
                                ViewBag.statusText = "Aten��o: Fatura fechada, vencimento HOJE!<br>Baixe seu boleto:___";
                                ViewBag.statusForeColor = System.Drawing.Color.Blue;
                            }
                            else if ((proximovencimento - DateAndTime.Now).Value.Days <= 3)
                            {
                                ViewBag.statusText = "Atenção: Fatura fechada, vencimento pr�ximo!<br>Baixe seu boleto:___";
                                ViewBag.statusForeColor = System.Drawing.Color.Blue;
                            }
                            else if ((proximovencimento - DateAndTime.Now).Value.Days > 3)
                            {
                                ViewBag.dtvctoForeColor = System.Drawing.Color.Red;
                                ViewBag.statusForeColor = System.Drawing.Color.Red;
                                ViewBag.statusText = "Atenção: Sistema vencido, verifique suas pendências financeiras e restaure seu acesso!";
                            }
                            // The seat count comes from the qtd column. A contract date that is
                            // not numeric shows 0 licensed users instead.
                            ViewBag.Label2Text = "Usuários licenciados: " + dlicenca?.Rows[0]["qtd"].ToString();
                            ContextManager.SetValue("licenciados", dlicenca?.Rows[0]["qtd"].ToString() ?? string.Empty);
                        }
                        else
                        {
                            ViewBag.Label2Text = "Usuários licenciados: " + 0.ToString();
                            ContextManager.SetValue("licenciados", "0");
                        }
                        // diversosservidores decides below whether users without a server are
                        // stamped or only counted.
                        diversosservidores = dlicenca?.Rows[0]["diversosservidores"].ToString();
                    }
                    // Users whose exclusion date is empty or null are counted as active.
                    ssqllic = "SELECT count(*) FROM licenca_usuarios where data_exclusao='' or data_exclusao is null";
                    dlicenca = ExecutaSQLDataTable(ssqllic, conexaolic, "sqlite");
                    if (dlicenca != null && dlicenca.Rows.Count > 0)
                    {
                        ContextManager.SetValue("ativos", "0");
                    }
                    ViewBag.Label3Text = "Usuários ativos: " + dlicenca?.Rows[0][0].ToString();
                    ContextManager.SetValue("ativos", dlicenca?.Rows[0][0].ToString() ?? string.Empty);
                    // count(*) always yields one row, so this branch runs whenever the query
                    // succeeds. Unless diversosservidores is "true", blank server fields are
                    // filled with the session's gname, and any non-empty result from rodascalar is
                    // returned as a JSON failure.
                    ssqllic = "SELECT count(*) FROM licenca_usuarios where servidor='' or servidor is null";
                    dlicenca = ExecutaSQLDataTable(ssqllic, conexaolic, "sqlite");
                    if (dlicenca != null && dlicenca.Rows.Count > 0)
                    {
                        if (diversosservidores != "true")
                        {
                            ssqllic = "update licenca_usuarios set servidor='" + ContextManager.GetValue("gname")?.Replace("'", "''") + "' where servidor='' or servidor is null";
                            string retorno = rodascalar(ssqllic, conexaolic, "sqlite");
                            if (retorno != "")
                            {
                                return Json(new { sucesso = false, mensagem = retorno });
                            }
                        }
                        else
                        {
                            // With several servers allowed, the count is only shown as inactive
                            // users.
                            ViewBag.Label3Text = ViewBag.Label3Text + "<BR>Usuários inativos: " + dlicenca.Rows[0][0].ToString();
                        }
                    }
                    // Remaining seats are licensed minus active. With 10 licensed and 8 active, 2
                    // remain and the blue message shows them, but 2/10 is 0.2, so the red prompt
                    // to license more users replaces it.
                    if (Information.IsNumeric(Session("ativos")))
                    {
                        if (Information.IsNumeric(Session("licenciados")))
                        {
                            string licenciados = ContextManager.GetValue("Licenciados");
                            string ativos = ContextManager.GetValue("ativos");
                            if (licenciados != null && ativos != null)
                            {
                                int restantes = int.Parse(licenciados) - int.Parse(ativos);
                                if (restantes > 0)
                                {
                                    ViewBag.Label4Text = "Restam " + restantes.ToString() + " licenciamentos.";
                                    ViewBag.Label4ForeColor = System.Drawing.Color.Blue;
                                }
                                if (restantes == 0 || restantes / double.Parse(Session("licenciados")) <= 0.2)
                                {
                                    ViewBag.Label4Text = "Você necessita licenciar novos usuários! Clique aqui.";
                                    ViewBag.Label4ForeColor = System.Drawing.Color.Red;
                                }
                            }
                        }
                    }
                    else
                    {
                        // An active count that is not numeric hides the licence panel.
                        ViewBag.licencVisible = false;
                    }
                }
                else
                {
                    ViewBag.licencVisible = false;
                }
            }

            catch (Exception E)
            {
                // Any exception in the block is written out with its message and the Posicao
                // stage. For example, a failure while running the external SQL reports "posic: 3".
                respwrite("Erro ao abrir: " + E.Message + " posic: " + Posicao);
            }


            return View();
        }
    }
}
