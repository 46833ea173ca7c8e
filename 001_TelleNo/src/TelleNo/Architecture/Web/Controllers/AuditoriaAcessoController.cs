/*
 * Builds the GET AuditoriaAcesso page: display settings from config.ini go into ViewBag, module
 * and login come from the query string, then a licence check runs and the user's logo and name are
 * loaded. Settings are set before the licence check, so the error view gets them too. The "adm"
 * session check comes last and redirects to modulos_sair.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using System.Drawing;
using Microsoft.VisualBasic;
using static TelleNo.Architecture.Web.Controllers.BaseController;

namespace TelleNo.Architecture.Web.Controllers
{
    public class AuditoriaAcessoController : BaseController
    {
        [HttpGet("AuditoriaAcesso")]
        public IActionResult AuditoriaAcesso()
        {
            string modulo = string.Empty;
            string iconabas = "./SystemImages/favicon.ico";
            string login, senha = "";
            string userFinalpath, bdname;
            /*permanentes*/
            string _temp;
            _temp = cread((mpathr() + "//config.ini"), "loadingtransp", "");
            _temp = _temp.Trim();
            if (_temp != "")
            {
                // Dividing by 100.0 keeps the fraction, so "80" becomes 0.8. Text that is not a
                // number makes int.Parse throw.
                ViewBag.transp = int.Parse(_temp) / 100.0;
            }
            _temp = cread((mpathr() + "//config.ini"), "biweb", "BI Web");
            _temp = _temp.Trim();
            ViewBag.LabelmText = _temp;
            _temp = cread((mpathr() + "//config.ini"), "tema", "");
            _temp = _temp.Trim();
            if (_temp != "")
            {
                ViewBag.tema = _temp;
            }


            _temp = cread((mpathr() + "//config.ini"), "cardcolor", "");
            _temp = _temp.Trim();
            if (_temp != "")
            {
                // ColorConverter accepts names or hex strings such as "#FF0000". The blue part is
                // stored as ViewBag.bx.
                var colorConverter = new ColorConverter();
                var color = colorConverter.ConvertFromString(_temp);
                if (color != null)
                {
                    var convertcolor = (Color)color;
                    ViewBag.r = convertcolor.R;
                    ViewBag.g = convertcolor.G;
                    ViewBag.bx = convertcolor.B;
                }
            }

            modulo = Request.Query["modulo"].ToString();
            senha = Request.Query["senha"].ToString();
            login = Request.Query["login"].ToString();

            // When the result is "-2", the view is shown with the message and the user data below
            // is never loaded.
            if (validacao() == "-2")
            {
                this.respwrite("Licenciamento inválido.", false);
                return View();
            }
            // Takes the first non-null of the forked context, the current context, or ViewBag.ctx
            // as text.
            ViewBag.AuditoriaCtx = ContextManager.ForkCurrentContext() ?? ContextManager.GetCurrentCtx() ?? Convert.ToString(ViewBag.ctx) ?? "";
            iconabas = cread(mpathr() + "\\config.ini", "icon_abas", "./SystemImages/favicon.ico");
            iconabas = iconabas.Trim();
            userFinalpath = this.readu("logo", login);
            // A leading "./" becomes "~/", so the path is relative to the application root.
            userFinalpath = userFinalpath.Replace("./", "~/");
            if (ArquivoDoSiteExiste(userFinalpath))
            {
                ViewBag.imgUsuarioImageUrl = userFinalpath;
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
            else
            {
                ViewBag.imgUsuarioImageUrl = "SystemImages/UsuarioLogado.png";
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
            bdname = mpath("");
            string usuarionome = decifrar(readu("amigavel", login), false, false, "");
            ViewBag.Lblusuariotooltip = usuarionome;
            // The full name stays in the tooltip. A 20-character name shows as its first 15
            // characters plus "...".
            if (usuarionome.Length > 15)
            {
                usuarionome = usuarionome.Substring(0, 15) + "...";
            }
            // Strings.Trim turns a null label into "", so an unset label also falls back to the
            // context login.
            if (string.IsNullOrEmpty(Strings.Trim(ViewBag.lblusuarioText)))
            {
                ViewBag.lblusuarioText = ContextManager.GetValue("login");
            }
            if (Session("adm") != "sim")
            {
                ViewBag.MensagemNotificacao = msg("Houve perda de sessão por login com outro usuário, por favor, refaça o login!", "erro");
                return RedirectToAction("modulos_sair", "modulos_sair");
            }
            return View();
        }
    }
}
