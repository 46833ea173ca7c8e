/*
 * Builds the statistics page for the logged-in user. It copies display settings from config.ini
 * into ViewBag and takes module, password and login from the query string, then the posted form,
 * then the session context. It then fills a sorted company drop-down and picks its selected item.
 * A requested company is kept only if EmpresaPermitida approves it; otherwise the request is
 * treated as having no company. The session flag "adm" must be "sim", or the user is sent to the
 * logout action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConexoesController : BaseController
    {
        /// <summary>
        /// The remembered company (cempresa) and the session company (lempresa) together decide
        /// which drop-down entry is preselected; the text "Selecione uma empresa" stands for no
        /// choice.
        /// </summary>
        public IActionResult Estatistica(string lempresa)
        {
            string cmodulo = string.Empty;
            string windowIcon = "./SystemImages/favicon.ico";
            string windowTitle = "";
            string clogin;
            string lsenha = "";
            // A rejected company becomes empty, so every later step falls back to the company
            // already in the session.
            if (!string.IsNullOrEmpty(lempresa) && !EmpresaPermitida(lempresa))
            {
                lempresa = string.Empty;
            }
            if (!string.IsNullOrEmpty(lempresa))
            {
                // A new company clears the cached "dtdados" and is saved under the key login +
                // "_ultempresa", so login "u1" writes "u1_ultempresa".
                ContextManager.SetValue("dtdados", null);
                ContextManager.SetValue("lempresa", lempresa);
                cwrite(mpathr() + @"/config.ini", ContextManager.GetValue("login") + "_ultempresa", lempresa, "");
            }

            ContextManager.SetValue("errocon", "");
            ContextManager.SetValue("nn", "");
            ContextManager.SetValue("dsto", "");
            // Read after the write above, so a company accepted in this request is already the
            // remembered one here.
            string cempresa = cread(mpathr() + @"//config.ini", ContextManager.GetValue("login") + "_ultempresa", "", 0);

            List<SelectListItem> lstNomeEmpresa = new SelectList("").ToList();

            string loadingtranspcor = cread(mpathr() + @"//config.ini", "loadingtransp", "", 0).Trim();
            if (loadingtranspcor != "")
            {
                // The setting is a percentage: "40" gives 0.4. int.Parse throws on text that is
                // not a whole number.
                ViewBag.transp = int.Parse(loadingtranspcor) / 100.0;
            }

            loadingtranspcor = cread(mpathr() + @"//config.ini", "biweb", "BI Web", 0).Trim();
            ViewBag.LabelmText = loadingtranspcor;

            loadingtranspcor = cread(mpathr() + @"//config.ini", "cardcolor", "", 0).Trim();
            if (loadingtranspcor != "")
            {
                // ColorConverter accepts color names or hex such as "#FF8000", which gives r=255,
                // g=128, bx=0.
                System.Drawing.ColorConverter colorConverter = new System.Drawing.ColorConverter();

                // Converte para a cor 
                var color = (System.Drawing.Color?)colorConverter.ConvertFromString(loadingtranspcor);

                if (color != null)
                {
                    ViewBag.r = color.Value.R;
                    ViewBag.g = color.Value.G;
                    ViewBag.bx = color.Value.B;
                }
            }

            ViewBag.ccVisible = false;
            ViewBag.qtdusuariosVisible = false;
            ViewBag.mconfiguracoesVisible = true;
            ViewBag.mfavVisible = true;
            ViewBag.licencVisible = false;
            windowTitle = cread(mpathr() + @"//config.ini", "conexao32e", "conexao64e", 0);
            windowTitle = windowTitle + mpathr() + "//estatistica.mdb";
            // valida se o link da licenca está liberado para a empresa
            if (String.Format("{0}://{1}", HttpContext.Request.Scheme, HttpContext.Request.Host).IndexOf("62102") + 1 > 0)
            {
                ViewBag.licenc1Href = "licenciamento";
                ViewBag.licenc2Href = "licenciamento";
                ViewBag.A2Href = "Historico";
            }

            // Query values come first; the form and then the session fill only those left blank.
            cmodulo = HttpContext.Request.Query["modulo"].ToString();
            lsenha = HttpContext.Request.Query["senha"].ToString();
            clogin = HttpContext.Request.Query["login"].ToString();

            ViewBag.s = HttpContext.Request.Query["s"].ToString();

            // Request.Form throws on requests without a form content type, so the form is read
            // only when the request is marked as a form.
            if (HttpContext.Request.HasFormContentType && HttpContext.Request.Form != null && HttpContext.Request.Form.Count() > 0)
            {
                if (cmodulo == "")
                {
                    cmodulo = HttpContext.Request.Form["modulo"].ToString();
                }

                if (cmodulo.Trim() == "")
                {
                    // "hmodulo" is a second form source, used when "modulo" is still blank.
                    cmodulo = HttpContext.Request.Form["hmodulo"].ToString();
                }

                if (lsenha.Trim() == "")
                {
                    lsenha = HttpContext.Request.Form["senha"].ToString();
                }

                if (lsenha.Trim() == "")
                {
                    // The session password is only a fallback inside this form branch; without
                    // form data, lsenha keeps the query value.
                    lsenha = ContextManager.GetValue("senha") ?? string.Empty;
                }

                if (clogin.Trim() == "")
                {
                    clogin = HttpContext.Request.Form["login"].ToString();
                }
            }

            if (lempresa == null || lempresa.Trim() == "")
            {
                lempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            }
            else
            {
                ContextManager.SetValue("lempresa", lempresa);
            }

            if (cmodulo == "")
            {
                cmodulo = ContextManager.GetValue("modulo") ?? string.Empty;
            }

            if (clogin.Trim() == "")
            {
                clogin = ContextManager.GetValue("login") ?? string.Empty;
            }

            // With no login from the query, the form or the session, the user is logged out.
            if (string.IsNullOrEmpty(clogin))
            {
                return RedirectToAction("modulos_sair", "modulos_sair");
            }

            // A result of "-2" from validacao renders the page with the message and skips all
            // drop-down setup.
            if (validacao() == "-2")
            {
                respwrite(
                    "Licenciamento inválido.",
                    false
                    );
                return View();
            }

            windowIcon = cread(mpathr() + @"\config.ini", "icon_abas", "./SystemImages/favicon.ico", 0).Trim();

            // Settings and the companies menu stay visible only for "adm", "master" or a session
            // with multi "true".
            if (ContextManager.GetValue("login") != "adm" & ContextManager.GetValue("login") != "master" & ContextManager.GetValue("multi") != "true")
            {
                ViewBag.mconfiguracoesVisible = false;
                ViewBag.mempresasVisible = false;
            }

            // The placeholder sits at index 0, ahead of every company.
            lstNomeEmpresa.Insert(0, new SelectListItem() { Value = "Selecione uma empresa", Text = "Selecione uma empresa" });
            // A stored "./" logo path is made app-relative with "~/"; if that file is missing, the
            // default user image is used.
            string caminhologo = readu("logo", clogin).Replace("./", "~/");
            if (ArquivoDoSiteExiste(caminhologo))
            {
                ViewBag.imgUsuarioImageUrl = caminhologo;
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
            else
            {
                ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png";
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }

            string cpath = mpath("");
            string msgusu = decifrar(readu("amigavel", clogin), false, false, "");

            // The tooltip gets the full decoded friendly name; only the local copy is cut to 15
            // characters plus "...".
            ViewBag.Lblusuariotooltip = msgusu;
            if (msgusu.Length > 15)
            {
                msgusu = msgusu.Substring(0, 15) + "...";
            }
            if (string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(ViewBag.lblusuarioText)))
            {
                ViewBag.lblusuarioText = ContextManager.GetValue("login");
            }

            if (Session("adm") != "sim")
            {
                ViewBag.MensagemNotificacao = msg("Houve perda de sessão por login com outro usuário, por favor, refaça o login!", "erro");
                return RedirectToAction("modulos_sair", "modulos_sair");
            }

            string empresas = reademps();

            // A restricted user with a session company sees only that company, and it replaces the
            // remembered one.
            if (ContextManager.GetValue("lempresa") != "" && ContextManager.GetValue("empresas") != "sim" && ContextManager.GetValue("login") != "adm" && ContextManager.GetValue("multi") != "true" && ContextManager.GetValue("login") != "master")
            {
                empresas = ContextManager.GetValue("lempresa") ?? string.Empty;
                cempresa = empresas;
            }

            // Companies are comma-separated and sorted before trimming; blank parts are skipped.
            var partes = empresas.Split(",");
            Array.Sort(partes);
            for (int i = 0; i < partes.Length; i++)
            {
                if (partes[i].Trim() != "")
                {
                    lstNomeEmpresa.Insert(lstNomeEmpresa.Count(), new SelectListItem() { Value = partes[i].Trim(), Text = partes[i].Trim() });
                }
            }
            ViewBag.ddlNomeEmpresa = new SelectList(lstNomeEmpresa, "Value", "Text");

            if (lempresa != "" && ContextManager.GetValue("empresas") != "sim")
            {
                if (ContextManager.GetValue("login") != "adm" && ContextManager.GetValue("multi") != "true" && ContextManager.GetValue("login") != "master")
                {
                    // A restricted user with a fixed company cannot change the selection.
                    ViewBag.ddlNomeEmpresaEnabled = false;
                }
            }
            else
            {
                // When nothing is remembered and no company was requested, the first entry, the
                // placeholder, is marked selected.
                if (lstNomeEmpresa.Count > 0 && cempresa == "" && lempresa != "Selecione uma empresa")
                {
                    // pega a lista de empresa no viewbag
                    var lista = ViewBag.ddlNomeEmpresa as SelectList;
                    var primeiroitem = (lista as IEnumerable<SelectListItem>)?.FirstOrDefault();
                    if (primeiroitem != null)
                        primeiroitem.Selected = true;

                    ViewBag.ddlNomeEmpresa = lista;
                    ContextManager.SetValue("lempresa", lempresa);
                }
            }
            if (cempresa != "")
            {
                // If the request named a company other than the remembered one, the session value
                // wins. For example, remembered "A" and requested "B" give "B", since an accepted
                // "B" was already written to the session.
                if (lempresa != cempresa && lempresa != "")
                {
                    cempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
                }
                lempresa = cempresa;

                // The selectedValue argument marks the matching item. The company is then stored
                // in the session, and cempresa is cleared.
                var lista = new SelectList(lstNomeEmpresa, "Value", "Text", lempresa);
                try
                {
                    var selected = (lista as IEnumerable<SelectListItem>)?
                        .Where(x => x.Value == lempresa)
                        .FirstOrDefault();
                    if (selected != null)
                        selected.Selected = true;
                }
                catch { }
                ViewBag.ddlNomeEmpresa = lista;
                ContextManager.SetValue("lempresa", cempresa);
                cempresa = "";
            }
            else
            {
                // The placeholder is never searched for as a selection.
                if (lempresa != null && lempresa != "" && lempresa != "Selecione uma empresa")
                {
                    var lista = ViewBag.ddlNomeEmpresa as SelectList;
                    var selected = (lista as IEnumerable<SelectListItem>)?
                        .Where(x => x.Value == lempresa)
                        .FirstOrDefault();
                    if (selected != null)
                        selected.Selected = true;
                    ViewBag.ddlNomeEmpresa = lista;
                }
            }
            // An empty company is stored in the session as the placeholder text, so later reads
            // see that text rather than "".
            if (lempresa == "")
            {
                lempresa = "Selecione uma empresa";
                ContextManager.SetValue("lempresa", lempresa);
            }
            return View();
        }

        /// <summary>
        /// Requires a login and the "adm" session flag. "adm", "master", multi "true" or empresas
        /// "sim" may pick any company. Otherwise the name must equal the current session company,
        /// or, when the session has none, match a trimmed entry from reademps.
        /// </summary>
        private bool EmpresaPermitida(string empresa)
        {
            string login = ContextManager.GetValue("login");
            if (string.IsNullOrEmpty(login) || Session("adm") != "sim")
                return false;
            if (login == "adm" || login == "master" || ContextManager.GetValue("multi") == "true" || ContextManager.GetValue("empresas") == "sim")
                return true;
            string atual = ContextManager.GetValue("lempresa");
            if (!string.IsNullOrEmpty(atual))
                return atual == empresa;
            return (reademps() ?? string.Empty).Split(",").Any(x => x.Trim() != "" && x.Trim() == empresa.Trim());
        }
    }
}
