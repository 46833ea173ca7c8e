/*
 * Builds the e-mail settings page. It reads display options from config.ini into ViewBag and works
 * out module, password and login from the query string, then the posted form, then the session, in
 * that order. It stops early when there is no login, when `validacao` reports "-2", or when the
 * session flag `adm` is not "sim". Only then does it read the SMTP settings from the SQLite
 * `config` table for the view. The stored password is never sent back to the page.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.VisualBasic;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConfiguracoesController : BaseController
    {
        public IActionResult Email()
        {
            var modulo = string.Empty;
            var caminhobanco = "";
            string login;
            var senha = "";
            var ultempresa = cread(mpathr() + "//config.ini", ContextManager.GetValue("login") + "_ultempresa", "");
            var empresasLista = new SelectList("").ToList();
            if (cread(mpathr() + "//config.ini", "loadingtransp", "").Trim() != "")
            {
                // The setting is a percentage, so "80" gives an opacity of 0.8. A non-numeric
                // value makes `int.Parse` throw.
                ViewBag.transp = int.Parse(cread(mpathr() + "//config.ini", "loadingtransp", "").Trim()) / 100.0;
            }
            ViewBag.LabelmText = cread(mpathr() + "//config.ini", "biweb", "BI Web").Trim();
            if (cread(mpathr() + "//config.ini", "tema", "").Trim() != "")
            {
                ViewBag.tema = cread(mpathr() + "//config.ini", "tema", "").Trim();
            }
            if (cread(mpathr() + "//config.ini", "cardcolor", "").Trim() != "")
            {
                var converter = new ColorConverter();
                // `ColorConverter` accepts named or hex colours. The result is split into R, G and
                // B channels for the view; the blue channel goes in `bx`.
                var cor = converter.ConvertFromString(cread(mpathr() + "//config.ini", "cardcolor", "").Trim());
                if (cor != null)
                {
                    ViewBag.r = ((System.Drawing.Color)cor).R;
                    ViewBag.g = ((System.Drawing.Color)cor).G;
                    ViewBag.bx = ((System.Drawing.Color)cor).B;
                }
            }
            ViewBag.ccVisible = false;
            ViewBag.qtdusuariosVisible = false;
            ViewBag.mconfiguracoesVisible = true;
            ViewBag.mfavVisible = true;
            ViewBag.licencVisible = false;
            // The value of `conexao32e` is read, falling back to the literal "conexao64e", and
            // then has the path of estatistica.mdb appended to it.
            caminhobanco = cread(mpathr() + "//config.ini", "conexao32e", "conexao64e");
            caminhobanco = caminhobanco + mpathr() + "//estatistica.mdb";
            // `IndexOf + 1 > 0` is true whenever "62102" appears anywhere in the scheme-plus-host
            // string. In that case the licensing and history links are pointed at their pages.
            if ((Request.Scheme + "://" + Request.Host).IndexOf("62102") + 1 > 0)
            {
                ViewBag.licenc1Href = "licenciamento";
                ViewBag.licenc2Href = "licenciamento";
                ViewBag.A2Href = "Historico";
            }
            modulo = Request.Query["modulo"].ToString();
            senha = Request.Query["senha"].ToString();
            login = Request.Query["login"].ToString();
            // Form values only fill gaps left by the query string. A password that is still blank
            // after the form falls back to the session value.
            if (Request.HasFormContentType && Request.Form != null && Request.Form.Count() > 0)
            {
                if (modulo == "")
                {
                    modulo = Request.Form["modulo"].ToString();
                }
                if (modulo.Trim() == "")
                {
                    modulo = Request.Form["hmodulo"].ToString();
                }
                if (senha.Trim() == "")
                {
                    senha = Request.Form["senha"].ToString();
                }
                if (senha.Trim() == "")
                {
                    senha = ContextManager.GetValue("senha") ?? string.Empty;
                }
                if (login.Trim() == "")
                {
                    login = Request.Form["login"].ToString();
                }
            }
            if (modulo == "")
            {
                modulo = ContextManager.GetValue("modulo") ?? string.Empty;
            }
            if (login.Trim() == "")
            {
                login = ContextManager.GetValue("login") ?? string.Empty;
            }

            // With no login from the query, the form or the session, the user is sent to the
            // sign-out action before anything else is loaded.
            if (string.IsNullOrEmpty(login))
            {
                return RedirectToAction("Modulos_sair");
            }

            if (validacao() == "-2")
            {
                return Content("Licenciamento inválido.");
            }

            // Users other than "adm" or "master", unless the session marks them as multi, lose the
            // settings and companies menus.
            if (ContextManager.GetValue("login") != "adm" && ContextManager.GetValue("login") != "master" && ContextManager.GetValue("multi") != "true")
            {
                ViewBag.mconfiguracoesVisible = false;
                ViewBag.mempresasVisible = false;
            }

            // Preenche a lista de empresas
            empresasLista.Insert(0, new SelectListItem()
            {
                Value = "Selecione uma empresa",
                Text = "Selecione uma empresa"
            });

            // A "./" prefix on the stored logo path is turned into "~/" so it can be checked as a
            // site file. When that file is missing, the default user image is shown instead.
            var imgfimg = readu("logo", login).Replace("./", "~/");
            if (ArquivoDoSiteExiste(imgfimg))
            {
                ViewBag.imgUsuarioImageUrl = imgfimg;
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
            else
            {
                ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png";
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }

            var diretorio = mpath("");
            var lblusuarionome = decifrar(readu("amigavel", login), false, false, "");
            ViewBag.Lblusuariotooltip = lblusuarionome;
            // The full name stays available as the tooltip, while a 20-character name is cut to
            // its first 15 characters plus "...".
            if (lblusuarionome.Length > 15)
            {
                lblusuarionome = Strings.Left(lblusuarionome, 15) + "...";
            }
            if (string.IsNullOrEmpty(Strings.Trim(ViewBag.lblusuarioText)))
            {
                ViewBag.lblusuarioText = ContextManager.GetValue("login");
            }
            // The session must carry `adm` = "sim". Otherwise an error notice is prepared and the
            // user is redirected to sign out.
            if (Session("adm") != "sim")
            {
                ViewBag.MensagemNotificacao = msg("Houve perda de sessão por login com outro usuário, por favor, refaça o login!", "erro");
                return RedirectToAction("modulos_sair");
            }

            // The comma-separated field names and the "ssl" checkbox name are handed to the view
            // so it can address the inputs.
            var campos = "eservidor,elogin,eporta,esenha,eassunto";
            ViewBag.Campos = campos;
            var ssl = "ssl";
            ViewBag.Ccheck = ssl;
            // Popula Config
            var consconfig = ExecutaSQLDataTable("Select * from config", fconexaoc(), "sqlite");
            // Settings load only when the table has rows. The server name is stored encrypted and
            // decrypted here, while login, port, subject and ssl are read as plain key/value
            // pairs.
            if (consconfig != null && consconfig.Rows.Count > 0)
            {
                ViewBag.eservidor = decifrar(le_config("eservidor", consconfig, "key", "value"), false, false, "");
                ViewBag.elogin = le_config("elogin", consconfig, "key", "value");
                ViewBag.eporta = le_config("eporta", consconfig, "key", "value");
                ViewBag.esenha = "";
                ViewBag.eassunto = le_config("eassunto", consconfig, "key", "value");
                ViewBag.ssl = le_config("ssl", consconfig, "key", "value");
            }
            return View();
        }
    }
}
