/*
 * Handles the login form post. It first makes sure the request has a context id, then reads
 * branding settings (logo, size, title, font, link) from ini files into ViewBag and the shared
 * ContextManager. It applies per-company overrides named by the lempresa query parameter, but only
 * when IsInsideFolder confirms that the company folder lies under mpathr(). It then calls valida2
 * and valida. The result is a JSON reply, the result from valida, or the login view.
 */
using TelleNo.Architecture.Web.Controllers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data.SQLite;
using System.IO;
using System.Text.Json;

namespace TelleNo.Architecture.Web.Controllers;

public partial class AccountController : BaseController
{
    [HttpPost("Login")]
    [AllowAnonymous]
    public IActionResult Login(string txtlogin, string txtsenha, string logincliente, string senhacliente, string aspxButton1, string rememberme, string token)
    {
        // When there is no valid context, a fresh Guid in "N" format (32 hex digits, no hyphens)
        // is published three ways: in HttpContext.Items, in ViewBag and in the X-Ctx response
        // header.
        if (!ContextManager.HasValidContext(HttpContext))
        {
            string ctx = Guid.NewGuid().ToString("N");
            HttpContext.Items["ctx"] = ctx;
            ViewBag.ctx = ctx;
            Response.Headers["X-Ctx"] = ctx;
        }

        // The "o" format gives a round-trip ISO timestamp. lempresa is reset to null here, and is
        // set again below only when the query string carries a non-blank lempresa.
        ContextManager.SetValue("criadoem", DateTime.Now.ToString("o"));
        ContextManager.SetValue("lempresa", null);

        ContextManager.SetValue("log", snull(cread(mpathr() + "//config.ini", "mlog", "", 0), "").Trim());
        setainicio();
        try
        {
            ViewBag.token = token;

            ViewBag.txtloginText = txtlogin?.Trim() ?? "";
            ViewBag.txtsenhaText = txtsenha?.Trim() ?? "";
            ViewBag.loginclienteText = logincliente?.Trim() ?? "";
            ViewBag.senhaclienteText = senhacliente?.Trim() ?? "";
            ViewBag.ASPxButton1Text = aspxButton1;
            // Only the exact string "on" counts as checked, which is what an HTML checkbox without
            // a value attribute submits.
            ViewBag.remembermeChecked = rememberme == "on" ? true : false;

            // Logo
            string slogo = Strings.Trim(cread(mpathr() + "//config.ini", "logo", "", 0));
            // A logo found in config.ini is copied into config_imagens.ini and then blanked in
            // config.ini, so later requests take the other branch. If either write throws, the
            // error is ignored and slogo keeps the value from config.ini.
            if (string.IsNullOrEmpty(Strings.Trim(slogo)))
            {
                slogo = Strings.Trim(cread(mpathr() + "//config_imagens.ini", "logo", "", 0));
            }
            else
            {
                try
                {
                    cwrite(mpathr() + "//config_imagens.ini", "logo", slogo, ContextManager.GetValue("mpath") ?? string.Empty);
                    cwrite(mpathr() + "//config.ini", "logo", "", ContextManager.GetValue("mpath") ?? string.Empty);
                }
                catch (Exception)
                {
                }
            }

            if (!string.IsNullOrEmpty(slogo))
            {
                ViewBag.ilogoSrc = slogo;
            }
            else
            {
                ViewBag.ilogoSrc = "./SystemImages/favicon.ico";
            }
            ContextManager.SetValue("ini", Strings.Trim(cread(mpathr() + "//config.ini", "ini", "", 0)));

            string swlogo, shlogo;
            swlogo = Strings.Trim(cread(mpathr() + "//config.ini", "wlogo", "", 0));
            shlogo = Strings.Trim(cread(mpathr() + "//config.ini", "hlogo", "", 0));
            // Width takes priority over height. With wlogo "120" and hlogo "40", only the width
            // 120 is set. If neither value is numeric, the height defaults to 75.
            if (Information.IsNumeric(swlogo))
            {
                ViewBag.ilogoWidth = swlogo;
            }
            else if (Information.IsNumeric(shlogo))
            {
                ViewBag.ilogoHeight = shlogo;
            }
            else
            {
                ViewBag.ilogoHeight = "75";
            }

            string title;
            title = Strings.Trim(cread(mpathr() + "//config.ini", "title", "Login", 0));
            ViewBag.vtitle = title;
            ContextManager.SetValue("title", title);

            string sfonteprincipal;
            sfonteprincipal = Strings.Trim(cread(mpathr() + "//config.ini", "fonte-geral-sistema", "", 0));
            ViewBag.vFontePrincipal = sfonteprincipal;
            ContextManager.SetValue("fontePrincipal", sfonteprincipal);

            // An empty fonte-geral-sistema setting falls back to a Raleway/Helvetica/Arial font
            // stack.
            if (ViewBag.vFontePrincipal == string.Empty)
            {
                ViewBag.vFontePrincipal = "'Raleway', 'HelveticaNeue', 'Helvetica Neue', Helvetica, Arial, sans-serif;";
            }

            string sslogan;
            sslogan = Strings.Trim(read(mpathr() + "//modulos.ini", "slogan", "", null, 0, null));
        }
        catch (Exception)
        {
        }

        // The url value goes into a member field rather than a local variable.
        url = Request.Query["url"].ToString();
        string lempresa;
        lempresa = Request.Query["lempresa"].ToString();
        if (!string.IsNullOrEmpty(Strings.Trim(lempresa)))
        {
            ContextManager.SetValue("lempresa", lempresa);
            string modulosEmpresa = mpathr() + "//" + lempresa + "//modulos.ini";
            // A lempresa of "../other" resolves outside mpathr() and is rejected, so the company
            // image and linkempresa are read only from subfolders of the root.
            if (IsInsideFolder(mpathr(), modulosEmpresa))
            {
                string simage;
                simage = Strings.Trim(read(modulosEmpresa, "image", "", null, 0, null));
                if (!string.IsNullOrEmpty(Strings.Trim(simage)))
                {
                    ViewBag.ilogoSrc = simage;
                }
                ViewBag.linkempresa = read(modulosEmpresa, "linkempresa", "", null, 0, null);
            }
        }

        string link;
        link = Strings.Trim(cread(mpathr() + "//config.ini", "link", "", 0));
        // A non-blank link in config.ini overrides any linkempresa taken from the company's
        // modulos.ini.
        if (!string.IsNullOrEmpty(Strings.Trim(link)))
        {
            ViewBag.linkempresa = link;
        }

        ViewBag.login = Request.Query["login"];
        ViewBag.senha = Request.Query["senha"];

        // If valida2 fails, the view is returned with the ViewBag values gathered so far, and no
        // login is attempted.
        if (!valida2(true))
            return View();

        // Query-string path: this runs when both login and senha are non-blank and the button text
        // equals the translated "Licenciar". The query credentials are copied into the form fields
        // before valida runs.
        if (!string.IsNullOrEmpty((ViewBag.login + "").Trim()) && !string.IsNullOrEmpty((ViewBag.senha + "").Trim()) && ViewBag.ASPxButton1Text == traduz("Licenciar"))
        {
            grava_log("login5", "", "", 1);

            ViewBag.txtloginText = ViewBag.login;
            ViewBag.txtsenhaText = ViewBag.senha;

            IActionResult _msgValida = valida();
            if (_msgValida != null)
                return _msgValida;
        }

        // Form path: this runs when non-blank form credentials arrive with any button other than
        // "Licenciar".
        if (!string.IsNullOrEmpty(Strings.Trim(txtlogin)) && !string.IsNullOrEmpty(Strings.Trim(txtsenha)) && ViewBag.ASPxButton1Text != traduz("Licenciar"))
        {
            IActionResult _msgValida = valida();
            if (_msgValida != null)
            {

                // When a token is supplied, it is appended to usuarios.idmobile with a ';'
                // separator using SQLite || concatenation. For example, "a" plus token "b" gives
                // "a;b". The reply is then JSON with ok true instead of the result from valida.
                if (token != null)
                {
                    string sqlstr = "Update usuarios set idmobile= idmobile || ';' || @token where usuario=@usuario";

                    using (SQLiteConnection db = new SQLiteConnection(fconexaou()))
                    {
                        db.Open();

                        using (SQLiteCommand comando = db.CreateCommand())
                        {
                            comando.CommandText = sqlstr;
                            comando.Parameters.AddWithValue("@token", token);
                            comando.Parameters.AddWithValue("@usuario", txtlogin);

                            comando.ExecuteNonQuery();

                            db.Close();

                            return Json(new { ok = true, token = $"{token}" });
                        }
                    }
                }
                else
                {
                    return _msgValida;
                }
            }
            else
            {
                // The literal token "need" is answered with ok false when valida returns null.
                if (token == "need")
                {
                    return Json(new { ok = false, token = "" });
                }
            }
        }

        return View();
    }

    /// <summary>
    /// Resolves both paths to absolute form and checks, ignoring case, that the file path starts
    /// with the root folder path.
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string filePath)
    {
        try
        {
            // The root is forced to end with a separator, so a base of "C:\data" cannot match
            // "C:\database\x.ini" by prefix alone.
            string root = Path.GetFullPath((baseFolder ?? string.Empty) + "//");
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(filePath);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Any path that GetFullPath cannot resolve is treated as outside the folder.
            return false;
        }
    }
}
