/*
 * Runs once a login has been validated and decides whether the session may go on and where it goes
 * next. Each stop returns null with ViewBag.lmsgboxText set for the caller to show; each pass ends
 * in a redirect. The checks run in a fixed order: activation, the optional permission query, the
 * company block, the password-change flag, and the single-session check. Only after all of them
 * does AddUser register the session. After that come the first-access and password-age redirects
 * and the final choice of destination. Settings come from modulos.ini and config.ini through the
 * shared read, cread and decifrar helpers, and per-user state goes through ContextManager.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using TelleNo.Architecture.Web.Controllers;
using static Microsoft.VisualBasic.Strings;

namespace TelleNo.Architecture.Web.Controllers;

public partial class AccountController : BaseController
{
    /// <summary>
    /// NonAction keeps MVC from routing to this method, so other code must call it. dt1 is read
    /// only for the mudanca, multi and dashweb columns of its first row, and a null or empty table
    /// gives "" for each.
    /// </summary>
    [NonAction]
    public IActionResult apos_validar(string login, DataTable dt1)
    {
        string msg_banco, msg_login;

        if (!string.IsNullOrEmpty(Trim(ContextManager.GetValue("lic"))))
        {
            // With a lic value set, the decrypted <login>_ativacao entry must equal the typed
            // login; any other value, including an empty one, stops the login.
            msg_banco = decifrar(Trim(rread(mpath("") + "//modulos.ini", ViewBag?.txtloginText + "_ativacao")));
            if ((Trim(msg_banco) ?? "") != (Trim(ViewBag?.txtloginText) ?? ""))
            {
                if (ViewBag != null)
                {
                    ViewBag.lmsgboxText = traduz("Usuário não ativado, ative-o no cadastro de usuários!.");
                }
                return null;
            }
        }

        if (decifrar(read(Directory.GetCurrentDirectory() + "//modulos.ini", "perm_querylogin"), false, false, "") == "true")
        {
            try
            {
                var querylogin = decifrar(read(Directory.GetCurrentDirectory() + "//modulos.ini", "perm_query"), false, false, "");
                var vperm_empresa = decifrar(read(Directory.GetCurrentDirectory() + "//modulos.ini", "perm_empresa"), false, false, "");
                var tipo = read(Directory.GetCurrentDirectory() + "//modulos.ini", "perm_tipo");
                var conex = read(Directory.GetCurrentDirectory() + "//modulos.ini", "perm_conexao");

                // The single "&" evaluates all three tests, and they look at the still-encrypted
                // values; tipo and conex are decrypted only after this check.
                if (!string.IsNullOrEmpty(Trim(querylogin)) & !string.IsNullOrEmpty(tipo) & !string.IsNullOrEmpty(conex))
                {
                    tipo = Trim(decifrar(tipo, false, false, ""));
                    conex = Trim(decifrar(conex, false, false, ""));

                    tipo = acha_tipoc(tipo);

                    // The connection, command and reader are handled through dynamic and
                    // reflection, so they work for whatever provider type acha_tipoc returns.
                    dynamic vconexao = oconexao(conex, tipo, "", false);
                    dynamic readr = null;
                    try
                    {
                    dynamic cmd = ocommand(querylogin, vconexao, tipo, "", false);
                    cmd?.GetType().GetProperty("CommandTimeout")?.SetValue(cmd, 99999999);
                    vconexao?.GetType().GetMethod("Open")?.Invoke(vconexao, new object[] { });
                    readr = odatareader(cmd, tipo);
                    cmd?.GetType().GetProperty("CommandTimeout")?.SetValue(cmd, 99999999);
                    dynamic readR = readr?.GetType().GetMethod("Read")?.Invoke(readr, new object[] { });

                    // Read's result is turned into text and parsed; a null reader or method gives
                    // "false", so the check is skipped.
                    if (bool.Parse(readR?.ToString() ?? "false"))
                    {
                        var valor = readr?.GetType().GetMethod("GetValue")?.Invoke(readr, new object[] { 0 }) ?? "";

                        // Only the first column of the first row is read, and it is compared,
                        // trimmed, with the decrypted perm_result.
                        if ((Trim(valor.ToString()) ?? "") == (Trim(decifrar(read(Directory.GetCurrentDirectory() + "//modulos.ini", "perm_result") ?? "", false, false, "")) ?? ""))
                        {
                            var msg_query = Trim(decifrar(read(Directory.GetCurrentDirectory() + "//modulos.ini", "perm_msg"), false, false, ""));
                            // "|" binds tighter than "&&", so this reads: perm_msg is non-empty
                            // and (perm_empresa is blank or equals the session's company).
                            if (!string.IsNullOrEmpty(Trim(msg_query)) && string.IsNullOrEmpty(Trim(vperm_empresa)) | Trim(vperm_empresa) == ContextManager.GetValue("lempresa"))
                            {
                                if (ViewBag != null)
                                {
                                    ViewBag.lmsgboxText = msg_query;
                                }

                                return null;
                            }
                        }

                        vconexao?.GetType().GetMethod("Close")?.Invoke(vconexao, new object[] { });
                    }
                    }
                    finally
                    {
                        // Closes the reader and the connection on every path, including the early
                        // return. An exception anywhere in the block reaches the empty catch, and
                        // login carries on past the permission check.
                        readr?.GetType().GetMethod("Close")?.Invoke(readr, new object[] { });
                        vconexao?.GetType().GetMethod("Close")?.Invoke(vconexao, new object[] { });
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }
        // This bloquear entry is read from the company's own modulos.ini, not the root file, and
        // "sim" stops the login with a generic message.
        if (Trim(read(Directory.GetCurrentDirectory() + "//" + ContextManager.GetValue("lempresa") + "//" + "modulos.ini", "bloquear")) == "sim")
        {
            string lmsgbox_texto = traduz("Algo ocorreu errado, contate seu fornecedor!");
            if (ViewBag != null)
            {
                ViewBag.lmsgboxText = lmsgbox_texto ?? string.Empty;
            }

            return null;
        }

        // A first row with mudanca "true" sets the mudanca flag and sends the user straight to the
        // password-change page, before any session is registered.
        msg_banco = dt1?.Rows.Count > 0 ? snull(dt1.Rows[0]["mudanca"], "") : "";

        if (msg_banco == "true")
        {
            ContextManager.SetValue("mudanca", "sim");
            return RedirectToAction("Modulos_senha", "Modulos_senha", new
            {
                ctx = ContextManager.GetCurrentCtx()
            });
        }

        GarantirEstruturaDashboardWeb(ContextManager.GetValue("lempresa"));

        ContextManager.SetValue("dtdados", null);

        msg_login = dt1?.Rows.Count > 0 ? snull(dt1.Rows[0]["multi"], "") : "";

        ContextManager.SetValue("multi", msg_login);
        // A multi-company user has lempresa cleared, so the restore entries below store an empty
        // company.
        if (ContextManager.GetValue("multi") == "true")
        {
            ContextManager.SetValue("lempresa", "");
        }

        // The path is used only in the final branch, where today's entry is reset.
        string arq = Directory.GetCurrentDirectory() + "//incorretos/" + login + ".ini";

        // Each entry goes into temp/restaura.ini under a section named by the login, with the temp
        // folder passed as the last argument.
        wwrite(Directory.GetCurrentDirectory()
        + "//temp/restaura.ini", ViewBag?.txtloginText, "login",
        Trim(ViewBag?.txtloginText),
        Directory.GetCurrentDirectory() + "//temp");

        wwrite(Directory.GetCurrentDirectory()
        + "//temp/restaura.ini", ViewBag?.txtloginText, "lempresa",
        Trim(ContextManager.GetValue("lempresa")),
        Directory.GetCurrentDirectory() + "//temp");

        wwrite(Directory.GetCurrentDirectory()
        + "//temp/restaura.ini", ViewBag?.txtloginText, "adm",
        Trim(ContextManager.GetValue("adm")),
        Directory.GetCurrentDirectory() + "//temp");

        ativos(0, ViewBag.ctx);

        string username = ViewBag.txtloginText;
        // "&&" binds tighter than "||": the check applies to non-master, non-adm users when
        // laplicacao is "true", or to every user when lic is set.
        if (username != "master" && username != "adm" && Trim(cread(Directory.GetCurrentDirectory() + "//config.ini", "laplicacao")) == "true"
        || !string.IsNullOrEmpty(Trim(ContextManager.GetValue("lic"))))
        {
            Userr user_mem = GetUsername(username);
            if (user_mem != null)
            {
                // With lderruba "true" the earlier session is removed and its context cleared, and
                // this login takes over. Otherwise an earlier session whose heartbeat is expired
                // (Expirado with 35) is dropped, and a live one makes this login fail.
                if (Trim(cread(Directory.GetCurrentDirectory() + "//config.ini", "lderruba")) == "true")
                {
                    UsersLogged.Remove(user_mem);
                    var user_id = user_mem.id;
                    if (!string.IsNullOrEmpty(user_id))
                    {
                        ContextManager.ClearContext(user_id);
                    }
                    ajusta_ativos();
                    HeartbeatUsuarios.Remover(username);
                }
                else if (HeartbeatUsuarios.Expirado(username, 35))
                {
                    UsersLogged.Remove(user_mem);
                    HeartbeatUsuarios.Remover(username);
                }
                else
                {
                    ViewBag.lmsgboxText = traduz("Login está em uso, não é permitido acesso simultâneo!");
                    return null;
                }
            }
        }

        AddUser(ViewBag.txtloginText, ContextManager.GetValue("lempresa"), ViewBag.ctx);

        ContextManager.SetValue("laplicacao", Trim(cread(Directory.GetCurrentDirectory() + "//config.ini", "laplicacao")));
        if (Trim(cread(Directory.GetCurrentDirectory() + "//config.ini", "laplicacao")) == "true" || !string.IsNullOrEmpty(Trim(ContextManager.GetValue("lic"))))
        {
            if (ViewBag != null)
            {
                ViewBag.lmsgboxText = "";
            }
        }

        if (Trim(cread(Directory.GetCurrentDirectory() + "//config.ini", "cbaceite")) == "true")
        {
            // When cbaceite is on and the user has no _primacesso entry, the first such login is
            // recorded in acao only if acao is empty, and the user goes to the password page.
            if (string.IsNullOrEmpty(Trim(cread(Directory.GetCurrentDirectory() + "//config.ini", (ViewBag?.txtloginText ?? string.Empty).ToLower() + "_primacesso"))))
            {
                if (string.IsNullOrEmpty(Trim(cread(Directory.GetCurrentDirectory() + "//config.ini", "acao"))))
                {
                    cwrite(Directory.GetCurrentDirectory() + "//config.ini", "acao", "primeiro acesso: " + ViewBag?.txtloginText, Directory.GetCurrentDirectory());
                }
                return RedirectToAction("Modulos_senha", "Modulos_senha", new
                {
                    ctx = ContextManager.GetCurrentCtx()
                }); // Alterar password for the first time
            }
        }

        string exigirdias = Trim(cread(mpathr() + "/config.ini", "exigirdias"));
        // A non-blank company value replaces the root exigirdias.
        string exigirdiasLocal = reademp("exigirdias", Session("lempresa"));
        if (!string.IsNullOrEmpty(Trim(exigirdiasLocal)))
            exigirdias = exigirdiasLocal;
        if (Microsoft.VisualBasic.Information.IsNumeric(exigirdias))
        {
            string _ultsenha = Trim(cread(mpathr() + "/config.ini", ViewBag.txtloginText + "_ultsenha"));

            // A missing or unreadable _ultsenha leaves the year 1600, so any numeric limit sends
            // the user to change the password. Example: exigirdias "30" and a change 31 days ago
            // gives a redirect, while 29 days ago lets the user through.
            var dultsenha = DateTime.Parse("01/01/1600");
            if (Microsoft.VisualBasic.Information.IsDate(_ultsenha))
            {
                dultsenha = DateTime.Parse(_ultsenha);
            }

            if (DateTime.Now > dultsenha.AddDays(int.Parse(exigirdias)))
            {
                return RedirectToAction("Modulos_senha", "Modulos_senha", new
                {
                    ctx = ContextManager.GetCurrentCtx()
                });
            }
        }

        var urlLocal = cread(Directory.GetCurrentDirectory() + "//config.ini", "urlmodulos");
        // A non-blank urlmodulos replaces the url field for the rest of this method.
        if (!string.IsNullOrEmpty(Trim(urlLocal)))
            url = urlLocal;

        // Users whose adm value is "usuario" always go to the user list, ahead of any url.
        if (ContextManager.GetValue("adm") == "usuario")
        {
            return RedirectToAction("Listar", "Usuarios", new
            {
                ctx = ContextManager.GetCurrentCtx()
            });
        }

        // Creators who are not admins go to Mmodulos before any url is considered.
        if (string.Equals(ContextManager.GetValue("criador"), "sim", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(ContextManager.GetValue("adm"), "sim", StringComparison.OrdinalIgnoreCase))
        {
            return RedirectToAction("Mmodulos", "Mmodulos", new
            {
                ctx = ContextManager.GetCurrentCtx()
            });
        }

        if (!string.IsNullOrEmpty(Trim(url)))
        {
            grava_log("url login", url, "", 0);
            string naurl = cread(Directory.GetCurrentDirectory() + "//config.ini", "naurl");

            string urln = "";
            if (Trim(naurl) == "true")
            {
                // With naurl "true", the login, company and adm values go on the query string, for
                // example "?login=ana&empresa=e1&adm=sim".
                urln = "?login=" + ViewBag?.txtloginText + "&empresa=" + ContextManager.GetValue("lempresa") + "&adm=" + ContextManager.GetValue("adm");
            }

            // The configured urlmodulos is an address; a url asked for in the query stays an action.
            if (url == urlLocal)
                return Redirect(url + urln);
            // Here url plus urln is used as an action name on the current controller.
            return RedirectToAction(url + urln, new
            {
                ctx = ContextManager.GetCurrentCtx()
            });
        }
        else
        {
            string data = DateTime.Now.ToString("yyyyMMdd");
            // The entry key is the current date in yyyyMMdd form followed by "_incorretos", and
            // its stored value is Cifra("0").
            cwrite(arq, data + "_incorretos", Cifra("0", ""), "");

            string dashweb = dt1?.Rows.Count > 0 ? snull(dt1.Rows[0]["dashweb"], "") : "";
            // A first row with dashweb "true" sets the module to Dashboardweb and opens
            // defaultweb, ahead of the admin check.
            if (Trim(dashweb) == "true")
            {
                ContextManager.SetValue("modulo", "Dashboardweb");
                return RedirectToAction("defaultweb", new
                {
                    ctx = ContextManager.GetCurrentCtx()
                });
            }

            // Any adm value other than "sim" goes to Mmodulos; only "sim" reaches Admin.
            if (ContextManager.GetValue("adm") != "sim")
            {
                return RedirectToAction("Mmodulos", "Mmodulos", new
                {
                    ctx = ContextManager.GetCurrentCtx()
                });
            }

            return RedirectToAction("Admin", "Admin", new
            {
                ctx = ContextManager.GetCurrentCtx()
            });
        }
    }
}
