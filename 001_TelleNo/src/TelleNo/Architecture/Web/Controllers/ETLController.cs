/*
 * Serves the ETL page by copying appearance settings from config.ini into ViewBag and reading
 * modulo, senha and login from the query string. If validacao returns "-2", it shows a licensing
 * message and stops. Otherwise it sets the user image, the friendly-name tooltip and the login
 * label. A session whose "adm" value is not "sim" is redirected to modulos_sair instead of
 * rendering the view.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;

namespace TelleNo.Architecture.Web.Controllers
{
    public class ETLController : BaseController
    {
        [HttpGet("ETL")]
        public IActionResult ETL()
        {
            string modulo = string.Empty;

            // favicon padrão
            string ico = "./SystemImages/favicon.ico";

            string nr;

            string login; string pathweb; string amigavel;

            string senha = "";

            #region Tema

            string tempo = cread(mpathr() + "//config.ini", "loadingtransp", "", 0).Trim();

            // The setting is a percentage turned into a fraction, so "80" becomes 0.8. int.Parse
            // throws on non-numeric text.
            if (tempo != "") { ViewBag.transp = int.Parse(tempo) / 100.0; }

            tempo = cread(mpathr() + "//config.ini", "biweb", "BI Web", 0).Trim();

            ViewBag.LabelmText = tempo;

            tempo = cread(mpathr() + "//config.ini", "tema", "", 0).Trim();

            if (tempo != "") { ViewBag.tema = tempo; }

            tempo = cread(mpathr() + "//config.ini", "cardcolor", "", 0).Trim();

            if (tempo != "")
            {
                // A colour name or code such as "Red" yields R=255, G=0, B=0. The blue part is
                // stored as bx.
                ColorConverter converter = new ColorConverter();

                // Tenta converter a string em Color  
                //    Se for inválida, retorna null ou lança exceção, dependendo do TypeConverter.  
                object convertedObj = converter.ConvertFromString(tempo);

                if (convertedObj != null)
                {
                    Color color = (Color)convertedObj;

                    ViewBag.r = color.R;
                    ViewBag.g = color.G;
                    ViewBag.bx = color.B;
                }
            }
            #endregion
            modulo = Request.Query["modulo"].ToString();
            senha = Request.Query["senha"].ToString();
            login = Request.Query["login"].ToString();

            // The theme values above are set before this check, so the licensing message view
            // still gets them.
            if (validacao() == "-2")
            {
                respwrite("Licenciamento inválido.", false);
                return View();
            }

            ico = cread(mpathr() + "\\config.ini", "icon_abas", "./SystemImages/favicon.ico", 0).Trim();

            // Turns a relative path into an app-relative one, so "./img/a.png" becomes
            // "~/img/a.png" before its existence is checked.
            pathweb = readu("logo", login).Replace("./", "~/");

            if (ArquivoDoSiteExiste(pathweb))
            {
                ViewBag.imgUsuarioImageUrl = pathweb;
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
            else
            {
                ViewBag.imgUsuarioImageUrl = "SystemImages/UsuarioLogado.png";
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
            nr = mpath("");
            amigavel = decifrar(readu("amigavel", login), false, false, "");

            // The tooltip is set before truncation, so it keeps the full name.
            ViewBag.Lblusuariotooltip = amigavel;

            // A 20-character name keeps its first 15 characters plus "...".
            if (amigavel.Length > 15) amigavel = amigavel.Substring(0, 15) + "...";
            // Falls back to the login stored in ContextManager when the label is blank.
            if (string.IsNullOrEmpty(Strings.Trim(ViewBag.lblusuarioText))) { ViewBag.lblusuarioText = ContextManager.GetValue("login"); }
            if (Session("adm") != "sim")
            {
                ViewBag.MensagemNotificacao = msg("Houve perda de sessão por login com outro usuário, por favor, refaça o login!", "erro");
                return RedirectToAction("modulos_sair", "modulos_sair"); //Vai para sair 
            }
            return View();
        }
    }
}
