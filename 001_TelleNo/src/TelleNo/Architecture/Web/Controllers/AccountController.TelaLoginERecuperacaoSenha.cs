/*
 * Prepares the login page and handles password recovery. setainicio fills ViewData with the icon,
 * colors, background, theme color and label texts, read from ini files through cread, which is
 * given a default for each key. It also sets the thread culture from a configured language.
 * RecoverPassword sends a recovery email for the submitted login and passes the result message to
 * the Login action through TempData across a redirect.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using DevExpress.DashboardAspNetCore;
using DevExpress.XtraReports.Parameters;
using GoogleApi;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using RestSharp;
using System.Net.Mail;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class AccountController : TelleNo.Architecture.Web.Controllers.BaseController
    {
        private void setainicio()
        {
            // Strings.Mid with start 2 drops the first character, so the default
            // "./SystemImages/favicon.ico" becomes "/SystemImages/favicon.ico". An empty or
            // one-character value becomes "", which triggers the config.ini fallback below.
            ViewData.Remove("vicon"); ViewData.Add("vicon", Strings.Mid(cread(mpathr() + @"//config_imagens.ini", "icon_abas", @"./SystemImages/favicon.ico"), 2));
            // ViewBag reads the same ViewData entry set on the line above.
            if ((ViewBag.vicon == ""))
            {
                ViewData.Remove("vicon"); ViewData.Add("vicon", Strings.Trim(cread(mpathr() + @"/config.ini", "icon_abas", "SystemImages/favicon.ico")));
            }
            ViewData.Remove("corlogin"); ViewData.Add("corlogin", Strings.Trim(cread(mpathr() + @"//config.ini", "cardcolorlogin", @"")));
            ViewData.Remove("btransp"); ViewData.Add("btransp", Strings.Trim(cread(mpathr() + @"//config.ini", "btransp", "false")));
            // The comparison is exact and case-sensitive, so only the literal "true" hides the
            // forgot-password button.
            if ((cread(mpathr() + @"//config.ini", "esqueceu", @"") == "true"))
            {
                ViewData.Remove("ASPxButton2Visible"); ViewData.Add("ASPxButton2Visible", false);
            }
            // Every "./" is turned into "/", so "./img/bg.png" becomes "/img/bg.png".
            var backg = Strings.Trim(cread(mpathr() + @"//config_imagens.ini", "backg_login", "")).Replace(@"./", "/");
            ViewData.Remove("backg"); ViewData.Add("backg", backg);
            var tema = Strings.Trim(cread(mpathr() + @"//config.ini", "tema", ""));
            // Red is the default. The theme checks run in order, match substrings
            // case-insensitively, and the first match wins, so "mainAzulClaro" gives "#17a2b8".
            ViewData.Remove("corsvg"); ViewData.Add("corsvg", "#dc3545");
            if (tema.IndexOf("mainAzul", 0, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                ViewData.Remove("corsvg"); ViewData.Add("corsvg", "#17a2b8");
            }
            else if (tema.IndexOf("mainSilver", 0, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                ViewData.Remove("corsvg"); ViewData.Add("corsvg", "#C0C0C0");
            }
            else if (tema.IndexOf("mainVerde", 0, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                ViewData.Remove("corsvg"); ViewData.Add("corsvg", "#009688");
            }
            // The language is read through mpath("") rather than the mpathr() base used for the
            // other keys.
            var idioma = cread(mpath("") + @"/config.ini", "language", "");
            if (!string.IsNullOrEmpty(idioma))
            {
                TelleNo.Architecture.Web.Controllers.ContextManager.SetValue("idioma", idioma);
            }
            // The first check stores any non-empty value, even whitespace only. The culture is
            // changed only when the trimmed value is non-empty.
            if (!string.IsNullOrEmpty(Strings.Trim(idioma)))
            {
                TelleNo.Architecture.Web.Controllers.ContextManager.SetValue("idioma", idioma);
                try
                {
                    // CreateSpecificCulture turns a neutral name such as "pt" into a specific
                    // culture for formatting. An invalid name throws, and both cultures then fall
                    // back to pt-BR.
                    System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(idioma);
                    System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(idioma);
                }
                catch (Exception)
                {
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("pt-BR");
                    System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("pt-BR");
                }
            }
            // The defaults are set first so that the config.ini overrides below can replace them.
            ViewData.Remove("Label2Text"); ViewData.Add("Label2Text", traduz("Usuário:"));
            ViewData.Remove("Label3Text"); ViewData.Add("Label3Text", traduz("Senha:"));
            ViewData.Remove("Label4Text"); ViewData.Add("Label4Text", traduz("Idioma:"));
            ViewData.Remove("Label6Text"); ViewData.Add("Label6Text", traduz("Lembrar neste computador"));
            ViewData.Remove("ASPxButton1Text"); ViewData.Add("ASPxButton1Text", traduz("Acessar"));
            ViewData.Remove("ASPxButton2Text"); ViewData.Add("ASPxButton2Text", traduz("Esqueceu a Senha?"));
            // Substitui labels com valores do config.ini se definidos
            string txtlabellogin = Strings.Trim(cread(mpathr() + @"/config.ini", "txtlabellogin", ""));
            string txtlabelsenha = Strings.Trim(cread(mpathr() + @"/config.ini", "txtlabelsenha", ""));
            // An override is used only when non-blank after trimming, and it is not passed through
            // traduz.
            if (txtlabellogin != "")
            {
                ViewData.Remove("Label2Text"); ViewData.Add("Label2Text", txtlabellogin);
            }
            if (txtlabelsenha != "")
            {
                ViewData.Remove("Label3Text"); ViewData.Add("Label3Text", txtlabelsenha);
            }
        }
        /// <summary>
        /// This action is reachable without authentication. TempData keeps the message for the next
        /// request, so it survives the redirect to Login, which gets the current ctx as a route
        /// value.
        /// </summary>
        [HttpPost("RecoverPassword"), AllowAnonymous]
        public IActionResult RecoverPassword(string txtlogin, string ilogo)
        {
            string assunto = cread(mpathr() + @"//config.ini", "eassunto", "");
            var retorno = enviaemail(txtlogin, assunto, "Troca de senha MyBI");
            TempData["msgRetorno"] = snull(retorno.msgRetorno, "");
            return RedirectToAction("Login", "Account", new { ctx = TelleNo.Architecture.Web.Controllers.ContextManager.GetCurrentCtx() });
        }
    }
}
